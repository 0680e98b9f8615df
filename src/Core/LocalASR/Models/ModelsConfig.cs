/*
 * Root object that the JSON model list is parsed into; Models starts as an empty list before
 * parsing fills it.
 */
using System.Collections.Generic;

namespace selnetor.Core.LocalASR.Models
{
    /// <summary>
    /// 模型配置根对象
    /// </summary>
    public class ModelsConfig
    {
        /// <summary>
        /// 所有可用模型列表
        /// </summary>
        public List<AvailableModel> Models { get; set; }

        public ModelsConfig()
        {
            Models = new List<AvailableModel>();
        }
    }
}
