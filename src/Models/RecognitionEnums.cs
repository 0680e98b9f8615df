using Selnetor.WPF.Views;

namespace selnetor.Models
{
    public enum RealtimeRecognitionState
    {
        Idle,           // 空闲状态
        Recording,      // 录音中
        Recognizing,    // 识别中（最终结果）
        Completed,      // 识别完成
        Error          // 识别错误
    }

    /// <summary>
    /// Audio may only be sent once Ready is reached; Connected alone is not enough.
    /// </summary>
    public enum TencentASRConnectionState
    {
        Disconnected,    // 未连接
        Connecting,      // 连接中
        Connected,       // 已连接
        Ready,          // 就绪（可以发送音频）
    }

    // 腾讯云ASR结果类型
    public enum TencentASRResultType
    {
        /// <summary>
        /// A segment's text is final only at SegmentEnd; progress results may still be revised.
        /// </summary>
        SegmentStart,    // 语音段开始
        SegmentProgress, // 识别进度
        SegmentEnd      // 语音段结束
    }
}
