using Newtonsoft.Json;

namespace selnetor.Models.APIModels;

// 文本相关API模型

/// <summary>
/// 文本改写请求模型
/// </summary>
public class RewriteTextRequest
{
    /// <summary>
    /// 待改写的文本（Base64编码）
    /// </summary>
    [JsonProperty("base64_text")]
    public string Base64Text { get; set; }
    
    /// <summary>
    /// 应用标识
    /// </summary>
    [JsonProperty("app_id")]
    public string AppId { get; set; }
    
    /// <summary>
    /// 应用名称
    /// </summary>
    [JsonProperty("app_name")]
    public string AppName { get; set; }
    
    /// <summary>
    /// 操作系统类型
    /// </summary>
    [JsonProperty("os_type")]
    public string OsType { get; set; }
    
    /// <summary>
    /// 输出语言
    /// </summary>
    [JsonProperty("out_language")]
    public string OutLanguage { get; set; }
}

/// <summary>
/// 文本改写响应模型
/// </summary>
public class RewriteTextResponse
{
    /// <summary>
    /// 请求ID
    /// </summary>
    [JsonProperty("id")]
    public string? Id { get; set; }
    
    /// <summary>
    /// 改写后的文本
    /// </summary>
    [JsonProperty("text")]
    public string Text { get; set; }
    
    /// <summary>
    /// 响应消息
    /// </summary>
    [JsonProperty("message")]
    public string? Message { get; set; }
}
