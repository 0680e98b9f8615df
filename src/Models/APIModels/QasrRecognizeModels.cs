using Newtonsoft.Json;

namespace selnetor.Models.APIModels;

// QASR API 数据模型

/// <summary>
/// 语音识别请求模型
/// </summary>
public class RecognizeAudioFileRequest
{
    /// <summary>
    /// 音频文件格式
    /// </summary>
    public string FileType { get; set; }
    
    /// <summary>
    /// 应用ID
    /// </summary>
    public string? AppID { get; set; }
    
    /// <summary>
    /// 应用名称
    /// </summary>
    public string? AppName { get; set; }
    
    /// <summary>
    /// 操作系统类型
    /// </summary>
    public string? OsType { get; set; }
    
    /// <summary>
    /// 输出语言
    /// </summary>
    public string? OutLanguage { get; set; }
    
    /// <summary>
    /// 版本号，默认v2
    /// </summary>
    public string? Version { get; set; }
    
    /// <summary>
    /// 是否执行改写
    /// </summary>
    public bool? OverOver { get; set; }
    
    /// <summary>
    /// 音频数据
    /// </summary>
    public byte[] AudioData { get; set; }

    /// <summary>
    /// This constructor leaves Version and OverOver null and AudioData unset. It does not apply the
    /// "v2" default that the other constructor does.
    /// </summary>
    public RecognizeAudioFileRequest()
    {
    }

    /// <summary>
    /// Only fileType and audioData are required. version defaults to "v2". overOver stays null
    /// unless given, and null is kept distinct from false, so a value can be left unset. The
    /// properties have no JsonProperty names, so this type is presumably sent field by field rather
    /// than as a JSON body.
    /// </summary>
    public RecognizeAudioFileRequest(string fileType, byte[] audioData, string? appID = null, string? appName = null, 
                                   string? osType = null, string? outLanguage = null, string? version = "v2", 
                                   bool? overOver = null)
    {
        FileType = fileType;
        AudioData = audioData;
        AppID = appID;
        AppName = appName;
        OsType = osType;
        OutLanguage = outLanguage;
        Version = version;
        OverOver = overOver;
    }
}

/// <summary>
/// 更新语音识别记录请求
/// </summary>
public class UpdateRecognizeRecordRequest
{
    /// <summary>
    /// 记录ID
    /// </summary>
    [JsonProperty("id")]
    public string Id { get; set; }

    /// <summary>
    /// 应用ID
    /// </summary>
    [JsonProperty("app_id")]
    public string AppId { get; set; }
    
    /// <summary>
    /// 应用名称
    /// </summary>
    [JsonProperty("app_name")]
    public string AppName { get; set; }
    
    /// <summary>
    /// 文本输入方式
    /// </summary>
    [JsonProperty("text_input_method")]
    public string TextInputMethod { get; set; }
    
    /// <summary>
    /// 操作系统类型
    /// </summary>
    [JsonProperty("os_type")]
    public string OsType { get; set; }


}


/// <summary>
/// 语音识别请求模型（助手模式）
/// </summary>
public class RecognizeAudioAssistantRequest
{
    /// <summary>
    /// 音频文件格式
    /// </summary>
    public string FileType { get; set; }
    
    /// <summary>
    /// 应用ID
    /// </summary>
    public string? AppID { get; set; }
    
    /// <summary>
    /// 应用名称
    /// </summary>
    public string? AppName { get; set; }
    
    /// <summary>
    /// 操作系统类型
    /// </summary>
    public string? OsType { get; set; }
    
    /// <summary>
    /// 输出语言
    /// </summary>
    public string? OutLanguage { get; set; }
    
    /// <summary>
    /// 版本号，默认v2
    /// </summary>
    public string? Version { get; set; }
    
    /// <summary>
    /// 是否执行改写
    /// </summary>
    public bool? OverOver { get; set; }
    
    /// <summary>
    /// 源文本（助手模式专用）
    /// </summary>
    public string? SourceText { get; set; }
    
    /// <summary>
    /// 音频数据
    /// </summary>
    public byte[] AudioData { get; set; }

    /// <summary>
    /// Same as the file request: nothing is defaulted, and Version stays null.
    /// </summary>
    public RecognizeAudioAssistantRequest()
    {
    }

    /// <summary>
    /// sourceText is the third positional parameter here. That shifts appID and the later
    /// parameters by one place compared with RecognizeAudioFileRequest, so positional calls must
    /// not be copied between the two types.
    /// </summary>
    public RecognizeAudioAssistantRequest(string fileType, byte[] audioData, string? sourceText = null, string? appID = null, string? appName = null, 
                                         string? osType = null, string? outLanguage = null, string? version = "v2", 
                                         bool? overOver = null)
    {
        FileType = fileType;
        AudioData = audioData;
        SourceText = sourceText;
        AppID = appID;
        AppName = appName;
        OsType = osType;
        OutLanguage = outLanguage;
        Version = version;
        OverOver = overOver;
    }
}

/// <summary>
/// 语音识别响应（qasr/recognize 的 data）
/// </summary>
public class RecognizeAudioFileResponse
{
    /// <summary>
    /// 识别记录ID
    /// </summary>
    [JsonProperty("id")]
    public string? Id { get; set; }

    /// <summary>
    /// 识别文本
    /// </summary>
    [JsonProperty("text")]
    public string? Text { get; set; }

    /// <summary>
    /// 是否在输入后按下结束键
    /// </summary>
    [JsonProperty("over_over")]
    public bool? OverOver { get; set; }
}

/// <summary>
/// 语音识别响应（助手模式，qasr/recognize_assistant 的 data）
/// </summary>
public class RecognizeAudioAssistantResponse : RecognizeAudioFileResponse
{
}
