namespace selnetor.Models.APIModels;

/// <summary>
/// API配置静态类
/// </summary>
public static class APIConfig{
    
    /// <summary>
    /// API基础URL（设置了环境变量 SELNETOR_API_URL 时以它为准）
    /// </summary>
    public static readonly string BaseURL = Environment.GetEnvironmentVariable("SELNETOR_API_URL") is { Length: > 0 } url ? url.TrimEnd('/') : "https://api.selnetor.example";
    
    /// <summary>
    /// API基础URL，带结尾斜杠
    /// </summary>
    public static string BaseURLWithSlash => $"{BaseURL}/";
    
    /// <summary>
    /// API接口端点
    /// </summary>
    public static class Endpoints
    {
        /// <summary>
        /// 登录接口
        /// </summary>
        public static readonly string Login = $"{BaseURLWithSlash}auth/login";
        
        /// <summary>
        /// 注册接口
        /// </summary>
        public static readonly string Register = $"{BaseURLWithSlash}auth/register";
        
        /// <summary>
        /// 用户信息接口
        /// </summary>
        public static readonly string Profile = $"{BaseURLWithSlash}user/profile";

        /// <summary>
        /// 发送验证码接口
        /// </summary>
        public static readonly string SendVerificationCode = $"{BaseURLWithSlash}auth/sms/code";
        
        /// <summary>
        /// 验证码登录接口
        /// </summary>
        public static readonly string VerifyCodeLogin = $"{BaseURLWithSlash}auth/login/sms";

        /// <summary>
        /// 获取用户信息
        /// </summary>
        public static readonly string MeV2 = $"{BaseURLWithSlash}auth/mev2";
        
        /// <summary>
        /// 语音识别接口
        /// </summary>
        public static readonly string SpeechToText = $"{BaseURLWithSlash}speech/transcribe";
        
        /// <summary>
        /// 文字转语音接口
        /// </summary>
        public static readonly string TextToSpeech = $"{BaseURLWithSlash}speech/synthesize";

        /// <summary>
        /// 语音识别接口
        /// </summary>
        public static readonly string QASRRecognize = $"{BaseURLWithSlash}qasr/recognize";

        public static readonly string QASRRecognizeAssistant = $"{BaseURLWithSlash}qasr/recognize_assistant";

          /// <summary>
          /// 更新记录
          /// </summary>
        public static readonly string QASRUpdateRecord = $"{BaseURLWithSlash}qasr/recognize/update";

        /// <summary>
        /// 文本纠错接口
        /// </summary>
        public static readonly string AdjustText = $"{BaseURLWithSlash}qasr/adjust";
        
        /// <summary>
        /// 文本改写接口
        /// </summary>
        public static readonly string RewriteText = $"{BaseURLWithSlash}qasr/rewrite";
        
        /// <summary>
        /// 获取文本纠错词组接口
        /// </summary>
        public static readonly string TextCorrectionGroups = $"{BaseURLWithSlash}textcorrection/groups";
        // Qasr
        public static readonly string AddHotword = $"{BaseURLWithSlash}qasr/hotword";

        /// <summary>
        /// 删除热词
        /// </summary>
        public static readonly string DeleteHotword = $"{BaseURLWithSlash}qasr/hotword";

        /// <summary>
        /// 获取热词列表
        /// </summary>
        public static readonly string HotwordList = $"{BaseURLWithSlash}qasr/hotwordlist";

        /// <summary>
        /// 设置接口
        /// </summary>
        public static readonly string Settings = $"{BaseURLWithSlash}settings";

       #region 反馈与应用
        /// <summary>
        /// 提交反馈接口
        /// </summary>
        public static readonly string Feedback = $"{BaseURLWithSlash}feedback";
        
        /// <summary>
        /// 检查更新接口
        /// </summary>
        public static readonly string CheckUpdate = $"{BaseURLWithSlash}app/check";
        #endregion
    }
    
    /// <summary>
    /// 请求头常量
    /// </summary>
    public static class Headers
    {
        /// <summary>
        /// 内容类型
        /// </summary>
        public static readonly string ContentType = "application/json";
        
        /// <summary>
        /// 授权头前缀
        /// </summary>
        public static readonly string Authorization = "Bearer ";
        
        /// <summary>
        /// 多媒体表单内容类型
        /// </summary>
        public static readonly string MultipartFormData = "multipart/form-data";
    }
    
    /// <summary>
    /// 超时配置
    /// </summary>
    public static class TimeoutConfig
    {
        /// <summary>
        /// 请求超时时间
        /// </summary>
        public static readonly TimeSpan RequestTimeout = TimeSpan.FromSeconds(30);
        
        /// <summary>
        /// 资源超时时间
        /// </summary>
        public static readonly TimeSpan ResourceTimeout = TimeSpan.FromSeconds(60);
    }
}
