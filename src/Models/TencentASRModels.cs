using System;
using System.Collections.Generic;
using Newtonsoft.Json;

namespace selnetor.Models
{
    /// <summary>
    /// 腾讯云ASR配置
    /// </summary>
    public class TencentASRConfig
    {
        /// <summary>
        /// 应用ID
        /// </summary>
        public string AppId { get; set; } = null!;
        
        /// <summary>
        /// 安全凭证ID (SecretId)
        /// </summary>
        public string SecretId { get; set; } = null!;
        
        /// <summary>
        /// 安全凭证密钥 (SecretKey)
        /// </summary>
        public string SecretKey { get; set; } = null!;
        
        /// <summary>
        /// 引擎模型类型
        /// </summary>
        public string EngineModelType { get; set; } = "16k_zh"; // 实时语音识别为16k_zh
        
        /// <summary>
        /// 语音格式
        /// </summary>
        public int VoiceFormat { get; set; } = 1; // PCM格式
        
        /// <summary>
        /// 音频分片长度（字节）
        /// </summary>
        public int ChunkSize { get; set; } = 1280;
        
        /// <summary>
        /// 热词ID
        /// </summary>
        public string? HotwordId { get; set; }
        
        /// <summary>
        /// 自学习模型ID
        /// </summary>
        public string? CustomizationId { get; set; }
        
        /// <summary>
        /// 是否启用VAD语音活动检测
        /// </summary>
        public bool EnableVAD { get; set; } = true;
        
        /// <summary>
        /// 是否开启脏词过滤
        /// </summary>
        public bool FilterDirty { get; set; } = true;
        
        /// <summary>
        /// 是否过滤语气词
        /// </summary>
        public bool FilterModal { get; set; } = true;
        
        /// <summary>
        /// 是否启用句号
        /// </summary>
        public bool EnablePunctuation { get; set; } = true;
    }
    
    /// <summary>
    /// 腾讯云ASR识别结果
    /// </summary>
    public class TencentASRResult
    {
        /// <summary>
        /// 结果类型：0-中间结果，1-尾部检测到静音停顿结果，2-稳定结果
        /// </summary>
        [JsonProperty("slice_type")]
        public TencentASRResultType SliceType { get; set; }
        
        /// <summary>
        /// 当前结果在当前160ms序号
        /// </summary>
        [JsonProperty("index")]
        public int Index { get; set; }
        
        /// <summary>
        /// 转写结果对应的音频流起始时间MS
        /// </summary>
        [JsonProperty("start_time")]
        public int StartTime { get; set; }
        
        /// <summary>
        /// 转写结果对应的音频流终止时间MS
        /// </summary>
        [JsonProperty("end_time")]
        public int EndTime { get; set; }
        
        /// <summary>
        /// 转写文本
        /// </summary>
        [JsonProperty("voice_text_str")]
        public string VoiceTextStr { get; set; } = null!;
        
        /// <summary>
        /// 词级别结果
        /// </summary>
        [JsonProperty("word_list")]
        public List<TencentASRWord>? WordList { get; set; }
    }
    
    /// <summary>
    /// 词级别结果
    /// </summary>
    public class TencentASRWord
    {
        /// <summary>
        /// 词
        /// </summary>
        [JsonProperty("word")]
        public string Word { get; set; } = null!;
        
        /// <summary>
        /// 开始时间MS
        /// </summary>
        [JsonProperty("start_time")]
        public int StartTime { get; set; }
        
        /// <summary>
        /// 结束时间MS
        /// </summary>
        [JsonProperty("end_time")]
        public int EndTime { get; set; }
        
        /// <summary>
        /// 稳态标记：0-结果还在变化，1-结果已稳定
        /// </summary>
        [JsonProperty("stable_flag")]
        public int StableFlag { get; set; }
    }
}
