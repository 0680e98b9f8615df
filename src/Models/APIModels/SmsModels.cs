namespace selnetor.Models.APIModels;

/// <summary>
/// 发送短信验证码请求模型
/// </summary>
public class SendSMSCodeRequest
{
    /// <summary>
    /// 手机号
    /// </summary>
    public string Phone { get; set; }

    /// <summary>
    /// Stores the number exactly as given, with no trimming or format check. The property has no
    /// JsonProperty, so it serializes as "Phone".
    /// </summary>
    public SendSMSCodeRequest(string phoneNumber)
    {
        Phone = phoneNumber;
    }
}

/// <summary>
/// 发送短信验证码响应模型
/// </summary>
public class SendSMSCodeResponse
{
    /// <summary>
    /// 是否成功
    /// </summary>
    public bool Success { get; set; }
    
    /// <summary>
    /// 响应消息
    /// </summary>
    public string? Message { get; set; }
}
