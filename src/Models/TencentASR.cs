/*
 * Json.NET models for recognition messages from the Tencent speech service, plus in-app types for
 * errors, outgoing audio packets and realtime recognition events. The response holds an optional
 * Sentences block, and IsFinal is derived from the numeric final flag.
 */
using Newtonsoft.Json;

namespace selnetor.Models;

// 腾讯语音识别响应模型
public class TencentASRResponse
{
    [JsonProperty("code")]
    public int Code { get; set; }
    
    [JsonProperty("message")]
    public string? Message { get; set; }
    
    [JsonProperty("voice_id")]
    public string? VoiceId { get; set; }
    
    [JsonProperty("message_id")]
    public string? MessageId { get; set; }
    
    [JsonProperty("result")]
    public TencentASRResult? Result { get; set; }
    
    [JsonProperty("sentences")]
    public TencentASRSentences? Sentences { get; set; }
    
    /// <summary>
    /// IsFinal is true only when this is exactly 1. A value of 0, a missing key or any other number
    /// all count as not final.
    /// </summary>
    [JsonProperty("final")]
    public int Final { get; set; }
    
    // 便捷属性
    [JsonIgnore]
    public bool IsFinal => Final == 1;
}

public class TencentASRSentences
{
    [JsonProperty("speaker_id")]
    public int SpeakerId { get; set; }
    
    /// <summary>
    /// ActualText prefers this field and falls back to Sentence only when this one is null or
    /// empty.
    /// </summary>
    [JsonProperty("text")]
    public string? Text { get; set; }
    
    [JsonProperty("sentence")]
    public string? Sentence { get; set; }
    
    [JsonProperty("sentence_id")]
    public int SentenceId { get; set; }
    
    [JsonProperty("start_time")]
    public int StartTime { get; set; }
    
    [JsonProperty("end_time")]
    public int EndTime { get; set; }
    
    [JsonProperty("sentence_type")]
    public int SentenceType { get; set; }
    
    // 获取实际文本内容（优先使用text字段，如果为空则使用sentence字段）
    [JsonIgnore]
    public string? ActualText => string.IsNullOrEmpty(Text) ? Sentence : Text;
}

// 腾讯ASR错误信息
public class TencentASRError
{
    public int Code { get; set; }
    public string? Message { get; set; }
    public bool IsFatal { get; set; }
    /// <summary>
    /// Defaults to local time when the object is constructed, not to a time taken from the service.
    /// </summary>
    public DateTime Timestamp { get; set; } = DateTime.Now;
}

// 音频数据包
public class AudioDataPacket
{
    public byte[] Data { get; set; }
    public long Timestamp { get; set; }
    public int SequenceNumber { get; set; }
    public bool IsLast { get; set; }
}

// 实时识别事件
public class RealtimeRecognitionEventArgs : EventArgs
{
    public TencentASRResult? Result { get; set; }
    public string? CompleteText { get; set; }
    public RealtimeRecognitionState State { get; set; }
    public TencentASRError? Error { get; set; }
}
