/*
 * Sends a recorded voice instruction to the backend assistant endpoint as a multipart upload,
 * along with optional source text and app context, and returns the parsed reply. A single shared
 * instance holds the API client and logger. ProcessWithAudioInstructionAsync first checks for a
 * login token in ConfigManager. It then either hands off to GenerateMockResponseAsync or validates
 * input, builds the form fields and posts them. The mock switch is a config value read on every
 * access, so changing it takes effect on the next call.
 */
using System;
using System.Threading.Tasks;
using System.Collections.Generic;
using selnetor.Models;
using selnetor.Models.APIModels;
using selnetor.Utils.Logger;
using selnetor.Core;
using selnetor.Core.ConfigManager;

namespace selnetor.Services.AIAssistantService
{
    /// <summary>
    /// AI助手服务 - 简化版
    /// </summary>
    public class AIAssistantService
    {
        // 单例模式
        private static readonly Lazy<AIAssistantService> _instance = new Lazy<AIAssistantService>(() => new AIAssistantService());
        /// <summary>
        /// Lazy's default mode builds the instance once even under concurrent first access; if the
        /// constructor throws, that exception is cached and rethrown on every later read of Shared.
        /// </summary>
        public static AIAssistantService Shared => _instance.Value;
        
        private readonly APIClient _apiClient;
        private readonly ILogger _logger;
        
        /// <summary>
        /// 私有构造函数（单例模式）
        /// </summary>
        private AIAssistantService()
        {
            // Both dependencies come from other shared instances; the null checks below make a
            // missing one fail when Shared is first read, rather than at first use.
            _apiClient = APIClient.Shared;
            _logger = LoggerFactory.GetLogger("AIAssistantService");
            
            // 简化初始化检查
            if (_apiClient == null)
            {
                throw new InvalidOperationException("APIClient初始化失败");
            }
            if (_logger == null)
            {
                throw new InvalidOperationException("Logger初始化失败");
            }
        }
        
        /// <summary>
        /// Reads /selnetor/ai_assistant/mock_mode each time, defaulting to "false"; only "true" in
        /// any letter case enables mock mode, so "TRUE" does but "1" or "yes" do not.
        /// </summary>
        private bool UseMockMode
        {
            get
            {
                var value = ConfigManager.Shared.GetValue<string>("/selnetor/ai_assistant/mock_mode", "false");
                return value.ToLower() == "true";
            }
        }
        
        /// <summary>
        /// fileType is used for the file_type field and also to build the upload name and MIME
        /// type; optional arguments left null or empty are omitted from the form, and overOver is
        /// sent only when it has a value.
        /// </summary>
        public async Task<RecognizeAudioAssistantResponse> ProcessWithAudioInstructionAsync(
            string fileType,
            byte[] audioData,
            string sourceText = null,
            string appID = null,
            string appName = null,
            string osType = null,
            string outLanguage = null,
            bool? overOver = null)
        {
            // The login check sits outside the try block, so its UnauthorizedAccessException
            // reaches the caller as is instead of being wrapped by the general catch; in mock mode
            // no token is needed.
            if (!UseMockMode && !IsUserLoggedIn())
            {
                _logger.LogWarning("用户未登录，跳过AI助手处理");
                throw new System.UnauthorizedAccessException("用户未登录，请先登录后再使用AI助手功能");
            }
            
            try
            {
                _logger.LogInfo("[AIAssistant] 开始AI助手处理，参数:");
                _logger.LogInfo($"[AIAssistant] - fileType: {fileType}");
                _logger.LogInfo($"[AIAssistant] - sourceText: {sourceText ?? "null"}");
                _logger.LogInfo($"[AIAssistant] - appID: {appID ?? "null"}");
                _logger.LogInfo($"[AIAssistant] - appName: {appName ?? "null"}");
                _logger.LogInfo($"[AIAssistant] - osType: {osType ?? "null"}");
                _logger.LogInfo($"[AIAssistant] - outLanguage: {outLanguage ?? "null"}");
                _logger.LogInfo($"[AIAssistant] - overOver: {overOver?.ToString() ?? "null"}");
                _logger.LogInfo($"[AIAssistant] - audioData length: {audioData?.Length ?? 0} bytes");
                _logger.LogInfo($"[AIAssistant] - Mock模式: {UseMockMode}");
                
                // Mock mode returns before the audio and file type checks, so it accepts null or
                // empty audio.
                if (UseMockMode)
                {
                    _logger.LogInfo("[AIAssistant] 使用Mock模式，生成模拟响应");
                    return await GenerateMockResponseAsync(sourceText, audioData);
                }
                
                if (audioData == null || audioData.Length == 0)
                {
                    throw new ArgumentException("音频数据不能为空");
                }
                
                if (string.IsNullOrEmpty(fileType))
                {
                    throw new ArgumentException("文件类型不能为空");
                }
                
                // version is always v2; the remaining keys are added only when the caller supplies
                // them.
                var formData = new Dictionary<string, string>
                {
                    ["file_type"] = fileType,
                    ["version"] = "v2"
                };
                
                _logger.LogInfo($"[AIAssistant] 初始表单数据: file_type={fileType}, version=v2");
                
                if (!string.IsNullOrEmpty(sourceText))
                {
                    formData["source_text"] = sourceText;
                    _logger.LogInfo($"[AIAssistant] 添加 source_text: {sourceText}");
                }
                
                if (!string.IsNullOrEmpty(appID))
                {
                    formData["app_id"] = appID;
                    _logger.LogInfo($"[AIAssistant] 添加 app_id: {appID}");
                }
                
                if (!string.IsNullOrEmpty(appName))
                {
                    formData["app_name"] = appName;
                    _logger.LogInfo($"[AIAssistant] 添加 app_name: {appName}");
                }
                
                if (!string.IsNullOrEmpty(osType))
                {
                    formData["os_type"] = osType;
                    _logger.LogInfo($"[AIAssistant] 添加 os_type: {osType}");
                }
                
                if (!string.IsNullOrEmpty(outLanguage))
                {
                    formData["out_language"] = outLanguage;
                    _logger.LogInfo($"[AIAssistant] 添加 out_language: {outLanguage}");
                }
                
                if (overOver.HasValue)
                {
                    // bool.ToString gives "True" or "False", so lowering it sends "true" or
                    // "false".
                    var overOverStr = overOver.Value.ToString().ToLower();
                    formData["over_over"] = overOverStr;
                    _logger.LogInfo($"[AIAssistant] ✅ 添加 over_over 参数: {overOverStr}");
                }
                else
                {
                    _logger.LogInfo($"[AIAssistant] ⚠️ over_over 参数为 null，不添加到请求中");
                }
                
                _logger.LogInfo($"[AIAssistant] 最终表单字段数量: {formData.Count}");
                
                // For fileType "wav" the audio part is named audio.wav with content type
                // audio/wav; fileType is not checked against any list.
                var response = await _apiClient.SendMultipartRequestAsync<RecognizeAudioAssistantResponse>(
                    APIConfig.Endpoints.QASRRecognizeAssistant,
                    formData,
                    audioData,
                    $"audio.{fileType}",
                    $"audio/{fileType}"
                );
                
                if (response == null)
                {
                    _logger.LogError("API响应为空");
                    throw new APIResponseException(APIResponseErrorType.ServerError, "API响应为空");
                }

                // On success the payload is returned as is; a failure reply becomes an
                // APIResponseException carrying the server message, or a fixed fallback text, and
                // the server code.
                if (response.Success)
                {
                    _logger.LogInfo($"AI助手处理成功: {response.Data?.Text}");
                    _logger.LogInfo($"[AIAssistant] 响应OverOver字段: {response.Data?.OverOver?.ToString() ?? "null"}");
                    return response.Data;
                }
                else
                {
                    _logger.LogError($"AI助手处理失败: {response.Message}");
                    throw new APIResponseException(
                        APIResponseErrorType.ServerError,
                        response.Message ?? "未知错误",
                        response.Code
                    );
                }
            }
            catch (APIResponseException)
            {
                // API errors already built above or by the client pass through unchanged, so their
                // type and code survive.
                throw;
            }
            catch (ArgumentException ex)
            {
                _logger.LogError($"参数错误: {ex.Message}");
                // Validation errors are logged and rethrown unwrapped, so callers can tell bad
                // input from service failures.
                throw;
            }
            catch (Exception ex)
            {
                _logger.LogError($"AI助手处理异常: {ex.Message}");
                // Anything else, such as a transport error from the multipart call, is wrapped as
                // UnknownError with the original as inner exception.
                throw new APIResponseException(
                    APIResponseErrorType.UnknownError,
                    $"AI助手处理失败: {ex.Message}",
                    ex
                );
            }
        }
        
        /// <summary>
        /// 生成Mock模式下的模拟响应
        /// </summary>
        private async Task<RecognizeAudioAssistantResponse> GenerateMockResponseAsync(string sourceText, byte[] audioData)
        {
            // Waits 500 ms before building the reply, so mock calls take a noticeable time like
            // real ones.
            await Task.Delay(500);
            
            var response = new RecognizeAudioAssistantResponse
            {
                Id = Guid.NewGuid().ToString(),
                OverOver = false
            };
            
            // The canned text depends on whether source text is present and on audio size: above
            // 1000 bytes, above 500, or otherwise. For example, source text with 800 bytes of
            // audio yields the rewrite text.
            if (!string.IsNullOrEmpty(sourceText))
            {
                _logger.LogInfo($"[AIAssistant-Mock] 文本处理模式，源文本: {sourceText}");
                
                if (audioData != null && audioData.Length > 1000)
                {
                    response.Text = $"Translation: {sourceText} (mock)";
                    _logger.LogInfo($"[AIAssistant-Mock] 模拟翻译: {response.Text}");
                }
                else if (audioData != null && audioData.Length > 500)
                {
                    response.Text = $"改写后：{sourceText}（已优化，这是Mock模式）";
                    _logger.LogInfo($"[AIAssistant-Mock] 模拟改写: {response.Text}");
                }
                else
                {
                    // A 45-character source text is cut to its first 30 characters plus "..."; 30
                    // characters or fewer stay whole.
                    var summary = sourceText.Length > 30 ? sourceText.Substring(0, 30) + "..." : sourceText;
                    response.Text = $"总结：{summary}（这是总结，Mock模式）";
                    _logger.LogInfo($"[AIAssistant-Mock] 模拟总结: {response.Text}");
                }
            }
            else
            {
                _logger.LogInfo("[AIAssistant-Mock] 内容生成模式");
                
                if (audioData != null && audioData.Length > 1000)
                {
                    response.Text = "尊敬的XX：\n\n感谢您的支持。\n\n此致\n敬礼\n\n（这是Mock模式生成的邮件）";
                    _logger.LogInfo($"[AIAssistant-Mock] 模拟生成邮件");
                }
                else if (audioData != null && audioData.Length > 500)
                {
                    response.Text = $"// Mock模式生成的示例代码\npublic void Example() {{\n    Console.WriteLine(\"Hello World\");\n}}";
                    _logger.LogInfo($"[AIAssistant-Mock] 模拟生成代码");
                }
                else
                {
                    response.Text = "这是AI助手的Mock模式响应，实际内容将由后端AI处理生成。";
                    _logger.LogInfo($"[AIAssistant-Mock] 模拟默认响应");
                }
            }
            
            return response;
        }
        
        private bool IsUserLoggedIn()
        {
            // Here "logged in" means only that ConfigManager returns a non-empty JWT token; the
            // token's content is not examined.
            var token = ConfigManager.Shared.GetJWTToken();
            return !string.IsNullOrEmpty(token);
        }
    }
}
