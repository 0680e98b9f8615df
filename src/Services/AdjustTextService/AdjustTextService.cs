/*
 * Sends recognized text to the backend for proofreading and hands back an AdjustTextResult instead
 * of throwing. AdjustTextAsync Base64-encodes the text and posts it as JSON with optional app and
 * language context. On any failure it returns the original text with Success false. AdjustText
 * wraps that call for callback-style callers on a thread-pool task, and the request, response
 * payload and result types are plain data classes beside it.
 */
using System;
using System.Threading.Tasks;
using System.Collections.Generic;
using Newtonsoft.Json;
using selnetor.Models.APIModels;
using selnetor.Utils.Logger;
using selnetor.Core;

namespace selnetor.Services.AdjustTextService
{
    /// <summary>
    /// 文本校对服务 - 用于校对识别结果
    /// </summary>
    public class AdjustTextService
    {
        /// <summary>
        /// Created once on first use of Shared; the service keeps no per-call state, so concurrent
        /// calls share only the API client and logger.
        /// </summary>
        private static readonly Lazy<AdjustTextService> _instance = new Lazy<AdjustTextService>(() => new AdjustTextService());
        public static AdjustTextService Shared => _instance.Value;
        
        private readonly APIClient _apiClient;
        private readonly ILogger _logger;
        
        private AdjustTextService()
        {
            _apiClient = APIClient.Shared;
            _logger = LoggerFactory.GetLogger("AdjustTextService");
        }
        
        /// <summary>
        /// 校对文本
        /// </summary>
        /// <param name="text">需要校对的文本</param>
        /// <param name="appID">应用ID</param>
        /// <param name="appName">应用名称</param>
        /// <param name="osType">操作系统类型</param>
        /// <param name="outLanguage">输出语言</param>
        /// <returns>校对结果</returns>
        public async Task<AdjustTextResult> AdjustTextAsync(string text, string? appID = null, 
            string? appName = null, string osType = "Windows", string? outLanguage = null)
        {
            // Every path returns a result: empty input, a failed reply and any exception all yield
            // the original text with Success false, so callers should check Success before
            // trusting AdjustedText.
            try
            {
                // Null or empty text skips the request and sets no ErrorMessage, which tells this
                // case apart from a failed request.
                if (string.IsNullOrEmpty(text))
                {
                    _logger.LogWarning("文本为空，跳过校对");
                    return new AdjustTextResult
                    {
                        OriginalText = text,
                        AdjustedText = text,
                        Success = false
                    };
                }

                // The text is sent as Base64 of its UTF-8 bytes, e.g. "你好" is 6 bytes and becomes
                // 8 Base64 characters, while the result keeps the plain text.
                _logger.LogInfo("开始文本校对: " + text);

                // Base64编码文本
                var encodedText = Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(text));

                // 构建请求
                // 注意: JWT通过Header自动添加（APIClient.SetJWTToken），无需在body中传递
                var request = new AdjustTextRequest
                {
                    Text = encodedText,
                    AppID = appID,
                    AppName = appName,
                    OSType = osType,
                    OutLanguage = outLanguage
                };

                var response = await _apiClient.SendJsonRequestAsync<AdjustTextResponse>(
                    Models.APIModels.HttpMethod.POST, 
                    APIConfig.Endpoints.AdjustText, 
                    request
                );
                
                // Success needs a non-null response, a success flag and a payload; a reply marked
                // successful but without data still takes the fallback branch.
                if (response != null && response.Success && response.Data != null)
                {
                    var adjustedText = response.Data.AdjustedText;
                    _logger.LogInfo("文本校对成功: " + text + " -> " + adjustedText);
                    
                    return new AdjustTextResult
                    {
                        OriginalText = text,
                        AdjustedText = adjustedText,
                        Success = true,
                        Confidence = response.Data.Confidence,
                        Suggestions = response.Data.Suggestions
                    };
                }
                else
                {
                    // With no response at all the message falls back to a fixed text; Confidence
                    // stays 0 and Suggestions null on this path.
                    var errorMessage = response?.Message ?? "API返回为空或请求失败(500)";
                    _logger.LogError("文本校对失败: " + errorMessage);
                    
                    return new AdjustTextResult
                    {
                        OriginalText = text,
                        AdjustedText = text, // 返回原文
                        Success = false,
                        ErrorMessage = errorMessage
                    };
                }
            }
            catch (Exception ex)
            {
                // Exceptions from the request, such as network errors, are logged and turned into
                // a failure result instead of propagating.
                _logger.LogError("文本校对异常: " + ex.Message);
                
                return new AdjustTextResult
                {
                    OriginalText = text,
                    AdjustedText = text, // 返回原文
                    Success = false,
                    ErrorMessage = ex.Message
                };
            }
        }
        
        /// <summary>
        /// 回调方式的校对文本（兼容旧接口）
        /// </summary>
        /// <param name="text">需要校对的文本</param>
        /// <param name="completion">完成回调</param>
        /// <param name="appID">应用ID</param>
        /// <param name="appName">应用名称</param>
        /// <param name="osType">操作系统类型</param>
        /// <param name="outLanguage">输出语言</param>
        public Task<System.Net.Http.HttpResponseMessage> AdjustText(string text, Action<AdjustTextResult> completion,
            string? appID = null, string? appName = null, string osType = "Windows", string? outLanguage = null)
        {
            // Runs on the thread pool, so completion is invoked on a pool thread rather than the
            // caller's; the returned status is OK whenever AdjustTextAsync completes, even if its
            // result has Success false.
            return Task.Run(async () =>
            {
                try
                {
                    var result = await AdjustTextAsync(text, appID, appName, osType, outLanguage);
                    completion?.Invoke(result);
                    return new System.Net.Http.HttpResponseMessage(System.Net.HttpStatusCode.OK);
                }
                catch (Exception ex)
                {
                    // AdjustTextAsync catches its own exceptions, so this path is reached when
                    // completion itself throws; completion is then called again with a failure
                    // result and the task yields status 500.
                    _logger.LogError("回调方式文本校对失败: " + ex.Message);
                    completion?.Invoke(new AdjustTextResult
                    {
                        OriginalText = text,
                        AdjustedText = text,
                        Success = false,
                        ErrorMessage = ex.Message
                    });
                    return new System.Net.Http.HttpResponseMessage(System.Net.HttpStatusCode.InternalServerError);
                }
            });
        }
    }
    
    /// <summary>
    /// 文本校对请求
    /// </summary>
    public class AdjustTextRequest
    {
        /// <summary>
        /// Property names map to snake_case JSON keys; Text holds the Base64 form, not the raw
        /// text.
        /// </summary>
        [JsonProperty("text")]
        public string Text { get; set; }
        
        [JsonProperty("app_id")]
        public string? AppID { get; set; }
        
        [JsonProperty("app_name")]
        public string? AppName { get; set; }
        
        [JsonProperty("os_type")]
        public string? OSType { get; set; }
        
        [JsonProperty("out_language")]
        public string? OutLanguage { get; set; }
    }
    
    /// <summary>
    /// 文本校对响应
    /// </summary>
    public class AdjustTextResponse
    {
        /// <summary>
        /// Payload read from the API response's Data; AdjustTextAsync copies AdjustedText,
        /// Confidence and Suggestions from it into the result.
        /// </summary>
        [JsonProperty("adjusted_text")]
        public string AdjustedText { get; set; }
        
        [JsonProperty("confidence")]
        public double Confidence { get; set; }
        
        [JsonProperty("suggestions")]
        public List<string>? Suggestions { get; set; }
    }
    
    /// <summary>
    /// 文本校对结果
    /// </summary>
    public class AdjustTextResult
    {
        /// <summary>
        /// OriginalText is always the input as given; AdjustedText equals it on every failure path.
        /// </summary>
        public string OriginalText { get; set; }
        public string AdjustedText { get; set; }
        public bool Success { get; set; }
        public string? ErrorMessage { get; set; }
        public double Confidence { get; set; }
        public List<string>? Suggestions { get; set; }
    }
}
