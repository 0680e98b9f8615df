using System;
using System.IO;
using System.Linq;
using selnetor.Utils.Logger;

namespace selnetor.Core.LocalASR.Management
{
    /// <summary>
    /// 模型路径管理器：本地模型存放在“模型根目录/模型ID/”下
    /// </summary>
    public class ModelPathManager
    {
        private static readonly Lazy<ModelPathManager> _instance = new(() => new ModelPathManager());
        private readonly ILogger _logger = LoggerFactory.GetLogger("ModelPathManager");

        /// <summary>
        /// 单例实例
        /// </summary>
        public static ModelPathManager Shared => _instance.Value;

        private ModelPathManager()
        {
        }

        /// <summary>
        /// 获取模型目录；根目录取配置 /selnetor/local_asr/model_path，未设置时为程序目录下的 Models（与 Storage 并列）
        /// </summary>
        /// <param name="modelId">模型ID</param>
        public string GetModelDirectory(string modelId)
        {
            string root = ConfigManager.ConfigManager.Shared.GetString(
                ConfigManager.ConfigManager.SettingsKeys.LocalASR.LOCAL_MODEL_PATH, "");
            if (string.IsNullOrWhiteSpace(root))
            {
                root = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Models");
            }
            return Path.Combine(root, modelId);
        }

        /// <summary>
        /// 获取模型目录下某个文件的路径
        /// </summary>
        /// <param name="modelId">模型ID</param>
        /// <param name="fileName">文件名</param>
        public string GetModelFilePath(string modelId, string fileName)
        {
            return Path.Combine(GetModelDirectory(modelId), fileName);
        }

        /// <summary>
        /// 模型目录存在且所有必需文件都在时视为已安装
        /// </summary>
        /// <param name="modelId">模型ID</param>
        /// <param name="requiredFiles">必需的文件名</param>
        public bool IsModelInstalled(string modelId, string[] requiredFiles)
        {
            string directory = GetModelDirectory(modelId);
            bool installed = Directory.Exists(directory) &&
                             requiredFiles.All(f => File.Exists(Path.Combine(directory, f)));
            _logger.LogDebug($"[ModelPath] 模型 {modelId} 已安装: {installed}");
            return installed;
        }
    }
}
