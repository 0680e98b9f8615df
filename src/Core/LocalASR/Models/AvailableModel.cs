using System.Collections.Generic;

namespace selnetor.Core.LocalASR.Models
{
    /// <summary>
    /// 可用模型信息（从 models.json 读取）
    /// </summary>
    public class AvailableModel
    {
        /// <summary>
        /// 模型ID
        /// </summary>
        public string Id { get; set; }

        /// <summary>
        /// 模型名称
        /// </summary>
        public string Name { get; set; }

        /// <summary>
        /// 模型描述
        /// </summary>
        public string Description { get; set; }

        /// <summary>
        /// 版本
        /// </summary>
        public string Version { get; set; }

        /// <summary>
        /// 语言
        /// </summary>
        public string Language { get; set; }

        /// <summary>
        /// 模型大小(MB)
        /// </summary>
        public int SizeMB { get; set; }

        /// <summary>
        /// 准确度
        /// </summary>
        public string Accuracy { get; set; }

        /// <summary>
        /// 速度
        /// </summary>
        public string Speed { get; set; }

        /// <summary>
        /// 文件列表
        /// </summary>
        public List<ModelFile> Files { get; set; }

        /// <summary>
        /// 安装路径
        /// </summary>
        public string InstallPath { get; set; }

        /// <summary>
        /// 系统要求
        /// </summary>
        public ModelRequirements Requirements { get; set; }

        /// <summary>
        /// Files and Requirements start non-null so code reading them does not have to null-check
        /// when the JSON leaves them out.
        /// </summary>
        public AvailableModel()
        {
            Files = new List<ModelFile>();
            Requirements = new ModelRequirements();
        }
    }

    /// <summary>
    /// 模型文件信息
    /// </summary>
    public class ModelFile
    {
        /// <summary>
        /// 文件名
        /// </summary>
        public string Name { get; set; }

        /// <summary>
        /// 下载URL
        /// </summary>
        public string Url { get; set; }

        /// <summary>
        /// 文件大小(MB)
        /// </summary>
        public double SizeMB { get; set; }

        /// <summary>
        /// 是否必需
        /// </summary>
        public bool Required { get; set; }
    }

    /// <summary>
    /// 模型系统要求
    /// </summary>
    public class ModelRequirements
    {
        /// <summary>
        /// 最低Windows版本
        /// </summary>
        public string MinWindows { get; set; }

        /// <summary>
        /// 最低内存(GB)
        /// </summary>
        public int MinRamGB { get; set; }
    }
}
