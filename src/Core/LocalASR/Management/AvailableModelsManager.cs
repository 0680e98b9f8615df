/*
 * Loads the list of downloadable speech models from a JSON file in the application directory,
 * keeps it in memory, and answers lookups and install checks against it. GetAvailableModels is the
 * single loading path, and the other public methods all go through it. After a successful parse
 * the file is not read again until ReloadConfig clears the cache. Install state is not stored
 * here: each check asks the shared ModelPathManager, passing the required file names listed for
 * the model.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using selnetor.Core.LocalASR.Models;
using selnetor.Utils.Logger;

namespace selnetor.Core.LocalASR.Management
{
    /// <summary>
    /// 可用模型管理器
    /// 从 models.json 读取可下载的模型列表
    /// </summary>
    public class AvailableModelsManager
    {
        /// <summary>
        /// Lazy builds one instance per process on first use of Shared, and the private constructor
        /// keeps it the only one.
        /// </summary>
        private static readonly Lazy<AvailableModelsManager> _instance = new(() => new AvailableModelsManager());
        private readonly ILogger _logger;
        private readonly ModelPathManager _pathManager;
        /// <summary>
        /// Stays null until a file parses to a non-null object, and while it is null each
        /// GetAvailableModels call searches for and reads the file again.
        /// </summary>
        private ModelsConfig? _cachedConfig;

        public static AvailableModelsManager Shared => _instance.Value;

        private AvailableModelsManager()
        {
            _logger = LoggerFactory.GetLogger("AvailableModelsManager");
            _pathManager = ModelPathManager.Shared;
        }

        /// <summary>
        /// 获取可用的模型列表
        /// </summary>
        public List<AvailableModel> GetAvailableModels()
        {
            // Once cached, the same list object is handed to every caller, so changes a caller
            // makes to it are seen by later calls.
            if (_cachedConfig != null)
            {
                return _cachedConfig.Models ?? new List<AvailableModel>();
            }

            // A missing file is not cached, so a file added later is picked up on the next call
            // without ReloadConfig.
            var configPath = FindConfigFile();
            if (string.IsNullOrEmpty(configPath))
            {
                _logger.LogWarning("[AvailableModels] 未找到模型配置文件");
                return new List<AvailableModel>();
            }

            try
            {
                var json = File.ReadAllText(configPath);
                // A config whose Models entry is null is still cached here, and later calls then
                // get a new empty list from the check above.
                _cachedConfig = JsonConvert.DeserializeObject<ModelsConfig>(json);

                if (_cachedConfig == null || _cachedConfig.Models == null)
                {
                    _logger.LogWarning("[AvailableModels] 配置文件解析失败或为空");
                    return new List<AvailableModel>();
                }

                _logger.LogInfo($"[AvailableModels] 加载了 {_cachedConfig.Models.Count} 个模型配置");
                return _cachedConfig.Models;
            }
            catch (Exception ex)
            {
                // Read or parse errors leave the cache as it was and return an empty list instead
                // of throwing.
                _logger.LogError($"[AvailableModels] 加载配置文件失败: {ex.Message}");
                return new List<AvailableModel>();
            }
        }

        /// <summary>
        /// 根据模型 ID 获取模型信息
        /// </summary>
        public AvailableModel? GetModelById(string modelId)
        {
            var models = GetAvailableModels();
            // Ids are compared with exact, case-sensitive equality, and if ids repeat the first
            // match in file order wins.
            return models.FirstOrDefault(m => m.Id == modelId);
        }

        /// <summary>
        /// 检查模型是否已下载
        /// </summary>
        public bool IsModelDownloaded(string modelId)
        {
            // An id absent from the config counts as not downloaded, whatever is on disk.
            var model = GetModelById(modelId);
            if (model == null) return false;

            // Only the names of files marked Required are passed on, so optional files play no
            // part in the check.
            var requiredFiles = model.Files
                .Where(f => f.Required)
                .Select(f => f.Name)
                .ToArray();

            return _pathManager.IsModelInstalled(modelId, requiredFiles);
        }

        /// <summary>
        /// 获取模型安装路径
        /// </summary>
        public string GetModelInstallPath(string modelId)
        {
            return _pathManager.GetModelDirectory(modelId);
        }

        /// <summary>
        /// 查找配置文件
        /// </summary>
        private string? FindConfigFile()
        {
            var baseDir = AppDomain.CurrentDomain.BaseDirectory;

            // These are checked in this order and the first existing file wins: if both
            // Resources/LocalASR/models.json and models.json in the base directory exist, the one
            // under Resources is used.
            var possiblePaths = new[]
            {
                Path.Combine(baseDir, "Resources", "LocalASR", "models.json"),
                Path.Combine(baseDir, "models.json"),
                Path.Combine(baseDir, "Resources", "LocalASR", "AvailableModels.json"),
                Path.Combine(baseDir, "AvailableModels.json")
            };

            foreach (var path in possiblePaths)
            {
                if (File.Exists(path))
                {
                    _logger.LogInfo($"[AvailableModels] 找到配置文件: {path}");
                    return path;
                }
            }

            _logger.LogWarning("[AvailableModels] 未找到配置文件");
            return null;
        }

        /// <summary>
        /// 获取已安装的模型列表
        /// </summary>
        public List<AvailableModel> GetInstalledModels()
        {
            var allModels = GetAvailableModels();
            var installedModels = new List<AvailableModel>();

            // Each IsModelDownloaded call looks the model up again by id, and after the first load
            // that lookup is served from the cached list.
            foreach (var model in allModels)
            {
                if (IsModelDownloaded(model.Id))
                {
                    installedModels.Add(model);
                }
            }

            _logger.LogInfo($"[AvailableModels] 找到 {installedModels.Count} 个已安装的模型");
            return installedModels;
        }

        /// <summary>
        /// 重新加载配置
        /// </summary>
        public void ReloadConfig()
        {
            // Clearing first forces a new search and read; if that fails, the cache stays empty
            // and later calls retry.
            _cachedConfig = null;
            GetAvailableModels();
        }
    }
}
