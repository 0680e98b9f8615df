/*
 * Shapes the JSON for text-correction groups. A group holds a name, a prompt, a preset flag and
 * the apps it applies to. The create and update requests carry the editable fields, and only
 * create names an OS type.
 */
using System.Collections.Generic;
using Newtonsoft.Json;

namespace selnetor.Models.APIModels
{
    public class TextCorrectionGroupApp
    {
        [JsonProperty("app_id")]
        public string? AppId { get; set; }

        [JsonProperty("app_name")]
        public string? AppName { get; set; }

        [JsonProperty("os_type")]
        public string? OsType { get; set; }
    }

    public class TextCorrectionGroup
    {
        [JsonProperty("id")]
        public string? Id { get; set; }

        [JsonProperty("name")]
        public string? Name { get; set; }

        [JsonProperty("prompt")]
        public string? Prompt { get; set; }

        [JsonProperty("is_preset")]
        public bool IsPreset { get; set; }

        /// <summary>
        /// The same app shape, with id, name and OS type, is reused in the group and in both
        /// requests.
        /// </summary>
        [JsonProperty("apps")]
        public List<TextCorrectionGroupApp>? Apps { get; set; }

        /// <summary>
        /// These three are computed from IsPreset and Apps for display; with Apps null, the count
        /// text shows 0.
        /// </summary>
        public bool CanDelete => !IsPreset;
        public string TypeText => IsPreset ? "系统预设" : "自定义";
        public string AppCountText => $"{Apps?.Count ?? 0} 个应用";
    }

    public class CreateTextCorrectionGroupRequest
    {
        [JsonProperty("name")]
        public string? Name { get; set; }

        [JsonProperty("prompt")]
        public string? Prompt { get; set; }

        [JsonProperty("os_type")]
        public string? OsType { get; set; }

        [JsonProperty("apps")]
        public List<TextCorrectionGroupApp>? Apps { get; set; }
    }

    public class UpdateTextCorrectionGroupRequest
    {
        [JsonProperty("name")]
        public string? Name { get; set; }

        [JsonProperty("prompt")]
        public string? Prompt { get; set; }

        [JsonProperty("apps")]
        public List<TextCorrectionGroupApp>? Apps { get; set; }
    }
}
