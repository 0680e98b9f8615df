namespace selnetor.Models.APIModels;

/// <summary>
/// 语音识别请求模型
/// </summary>
public class RecognitionRequest
{
    /// <summary>
    /// 音频数据
    /// </summary>
    public byte[] AudioData { get; set; }
    
    /// <summary>
    /// 识别语言，默认为default
    /// </summary>
    public string Language { get; set; } = "default";
    
    /// <summary>
    /// 识别模型，默认为whisper-1
    /// </summary>
    public string Model { get; set; } = "whisper-1";
    
    /// <summary>
    /// 是否启用文本纠错
    /// </summary>
    public bool EnableCorrection { get; set; } = true;
}

/// <summary>
/// 语音识别响应模型
/// </summary>
public class RecognitionResponse
{
    /// <summary>
    /// 识别是否成功
    /// </summary>
    public bool Success { get; set; }
    
    /// <summary>
    /// 识别结果文本
    /// </summary>
    public string Text { get; set; }
    
    /// <summary>
    /// 识别置信度
    /// </summary>
    public double Confidence { get; set; }
    
    /// <summary>
    /// 错误信息
    /// </summary>
    public string ErrorMessage { get; set; }
    
    /// <summary>
    /// 处理时间
    /// </summary>
    public TimeSpan ProcessingTime { get; set; }
}

/// <summary>
/// 认证请求模型
/// </summary>
public class AuthRequest
{
    /// <summary>
    /// 用户名
    /// </summary>
    public string Username { get; set; }
    
    /// <summary>
    /// 密码
    /// </summary>
    public string Password { get; set; }
    
    /// <summary>
    /// 设备ID
    /// </summary>
    public string DeviceId { get; set; }
}

/// <summary>
/// 认证响应模型
/// </summary>
public class AuthResponse
{
    /// <summary>
    /// 认证是否成功
    /// </summary>
    public bool Success { get; set; }
    
    /// <summary>
    /// 认证令牌
    /// </summary>
    public string Token { get; set; }
    
    /// <summary>
    /// 令牌过期时间
    /// </summary>
    public DateTime ExpiresAt { get; set; }
    
    /// <summary>
    /// 错误信息
    /// </summary>
    public string ErrorMessage { get; set; }
}

/// <summary>
/// 热词管理请求模型
/// </summary>
public class HotwordRequest
{
    /// <summary>
    /// 操作类型 (add, remove, list, clear)
    /// </summary>
    public string Action { get; set; }
    
    /// <summary>
    /// 原词
    /// </summary>
    public string Word { get; set; }
    
    /// <summary>
    /// 替换词
    /// </summary>
    public string Replacement { get; set; }
    
    /// <summary>
    /// 分类
    /// </summary>
    public string Category { get; set; }
}

/// <summary>
/// 热词管理响应模型
/// </summary>
public class HotwordResponse
{
    /// <summary>
    /// 操作是否成功
    /// </summary>
    public bool Success { get; set; }
    
    /// <summary>
    /// 热词列表
    /// </summary>
    public List<Hotword> Hotwords { get; set; }
    
    /// <summary>
    /// 错误信息
    /// </summary>
    public string ErrorMessage { get; set; }
}
