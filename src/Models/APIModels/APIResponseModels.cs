using Newtonsoft.Json;

namespace selnetor.Models.APIModels;

/// <summary>
/// API响应基础包装类
/// </summary>
public class APIResponse<T>
{
    /// <summary>
    /// 状态码，0表示成功
    /// </summary>
    [JsonProperty("code")]
    public int Code { get; set; }
    
    /// <summary>
    /// 状态消息
    /// </summary>
    [JsonProperty("msg")]
    public string Message { get; set; }
    
    /// <summary>
    /// 响应数据
    /// </summary>
    [JsonProperty("data")]
    public T Data { get; set; }
    
    /// <summary>
    /// 是否成功
    /// </summary>
    public bool Success => Code == 0;
    
    /// <summary>
    /// 错误信息（如果失败）
    /// </summary>
    public APIErrorResponse Error => !Success ? new APIErrorResponse { Code = Code, Message = Message ?? "Unknown error" } : null;
}

/// <summary>
/// API错误响应
/// </summary>
public class APIErrorResponse
{
    /// <summary>
    /// 错误码
    /// </summary>
    public int Code { get; set; }
    
    /// <summary>
    /// 错误消息
    /// </summary>
    public string Message { get; set; }
}

/// <summary>
/// 空响应（用于DELETE等不需要返回数据的接口）
/// </summary>
public class EmptyResponse
{
}

/// <summary>
/// API响应异常
/// </summary>
public class APIResponseException : Exception
{
    /// <summary>
    /// 异常类型
    /// </summary>
    public APIResponseErrorType ErrorType { get; }
    
    /// <summary>
    /// 错误码
    /// </summary>
    public int ErrorCode { get; }

    /// <summary>
    /// errorCode defaults to 0, which APIResponse treats as success. Here 0 only means that no
    /// server code was given.
    /// </summary>
    public APIResponseException(APIResponseErrorType errorType, string message, int errorCode = 0) 
        : base(message)
    {
        ErrorType = errorType;
        ErrorCode = errorCode;
    }
    
    /// <summary>
    /// Keeps the original exception as InnerException so its stack and type survive the wrap.
    /// </summary>
    public APIResponseException(APIResponseErrorType errorType, string message, Exception innerException, int errorCode = 0) 
        : base(message, innerException)
    {
        ErrorType = errorType;
        ErrorCode = errorCode;
    }
}
