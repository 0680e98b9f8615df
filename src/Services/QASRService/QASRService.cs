/*
 * Sends recorded audio to the speech-recognition endpoint and returns the recognized text, through
 * a shared instance that is created lazily. RecognizeAudioFileAsync is the core path: it checks
 * that a JWT token is stored, validates its input, builds the multipart form fields and turns any
 * failure into an exception. RecognizeAudioAsync, TranscribeAudioAsync and
 * TranscribeAudioWithResponseAsync all call it with a fixed "Windows" OS type and the over_over
 * setting from configuration. The two Transcribe methods also read a file from disk and the
 * configured output language, and swallow every error into an empty string or null.
 * UpdateRecognizeRecordAsync separately posts follow-up details for an earlier recognition,
 * identified by its record id.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading.Tasks;
using selnetor.Core;
using selnetor.Core.ConfigManager;
using selnetor.Models.APIModels;
using selnetor.Utils.Logger;

namespace selnetor.Services.QASRService
{
    /// <summary>
    /// QASR语音识别服务类
    /// 处理语音识别相关的API调用
    /// </summary>
    public class QASRService
    {
        /// <summary>
        /// Construction can throw, and a Lazy&lt;T&gt; in its default thread-safe mode caches an
        /// exception thrown by its factory. A failed first access therefore makes every later read
        /// of Shared rethrow that same exception.
        /// </summary>
        private static readonly Lazy<QASRService> _instance = new(() => new QASRService());
        public static QASRService Shared => _instance.Value;

        private readonly APIClient _apiClient;
        private readonly ILogger _logger;

        private QASRService()
        {
            _apiClient = APIClient.Shared;
            _logger = LoggerFactory.GetLogger("QASRService");

            // Failing here makes a missing client or logger show up on first use of Shared, not as
            // a null dereference in the middle of a request.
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
        /// 语音识别文件上传
        /// </summary>
        /// <param name="fileType">音频文件格式</param>
        /// <param name="audioData">音频文件数据</param>
        /// <param name="appID">应用ID（可选）</param>
        /// <param name="appName">应用名称（可选）</param>
        /// <param name="osType">操作系统类型（可选）</param>
        /// <param name="outLanguage">输出语言类型（可选）</param>
        /// <param name="overOver">超长音频识别（可选）</param>
        /// <returns>语音识别响应</returns>
        public async Task<RecognizeAudioFileResponse> RecognizeAudioFileAsync(
            string fileType,
            byte[] audioData,
            string? appID = null,
            string? appName = null,
            string? osType = null,
            string? outLanguage = null,
            bool? overOver = null)
        {
            // 检查用户是否已登录
            if (!IsUserLoggedIn())
            {
                // This check sits outside the try, so the UnauthorizedAccessException reaches the
                // caller unwrapped and is not turned into an APIResponseException.
                _logger.LogWarning("用户未登录，跳过音频识别");
                throw new UnauthorizedAccessException("用户未登录，请先登录后再使用语音识别功能");
            }

            try
            {
                _logger.LogInfo($"[QASR] 开始语音识别，参数:");
                _logger.LogInfo($"[QASR] - fileType: {fileType}");
                _logger.LogInfo($"[QASR] - appID: {appID ?? "null"}");
                _logger.LogInfo($"[QASR] - appName: {appName ?? "null"}");
                _logger.LogInfo($"[QASR] - osType: {osType ?? "null"}");
                _logger.LogInfo($"[QASR] - outLanguage: {outLanguage ?? "null"}");
                _logger.LogInfo($"[QASR] - overOver: {overOver?.ToString() ?? "null"}");
                // This runs before validation, so a null array is logged as 0 bytes instead of
                // throwing at this point.
                _logger.LogInfo($"[QASR] - audioData length: {audioData?.Length ?? 0} bytes");

                // These ArgumentExceptions are caught below, logged a second time and rethrown
                // unchanged, not wrapped.
                if (audioData == null || audioData.Length == 0)
                {
                    throw new ArgumentException("音频数据不能为空");
                }

                if (string.IsNullOrEmpty(fileType))
                {
                    throw new ArgumentException("文件类型不能为空");
                }

                // 构建表单数据（根据 QASR API 文档）
                var formData = new Dictionary<string, string>
                {
                    ["file_type"] = fileType,
                    ["version"] = "v2"  // 固定值
                };
                
                _logger.LogInfo($"[QASR] 初始表单数据: file_type={fileType}, version=v2");

                // 可选参数
                if (!string.IsNullOrEmpty(appID))
                {
                    // Optional fields are added only when non-empty, so null and "" both leave the
                    // key out, and the form ends up with 2 to 7 fields. For example, fileType
                    // "wav", osType "Windows", overOver true and the rest null give file_type,
                    // version, os_type and over_over, a count of 4.
                    formData["app_id"] = appID;
                    _logger.LogInfo($"[QASR] 添加 app_id: {appID}");
                }

                if (!string.IsNullOrEmpty(appName))
                {
                    formData["app_name"] = appName;
                    _logger.LogInfo($"[QASR] 添加 app_name: {appName}");
                }

                if (!string.IsNullOrEmpty(osType))
                {
                    formData["os_type"] = osType;
                    _logger.LogInfo($"[QASR] 添加 os_type: {osType}");
                }

                if (!string.IsNullOrEmpty(outLanguage))
                {
                    formData["out_language"] = outLanguage;
                    _logger.LogInfo($"[QASR] 添加 out_language: {outLanguage}");
                }

                // 如果有值，添加 over_over 参数
                if (overOver.HasValue)
                {
                    // bool.ToString gives "True" or "False", so the value is lowercased to send
                    // "true" or "false".
                    var overOverValue = overOver.Value.ToString().ToLower();
                    formData["over_over"] = overOverValue;
                    _logger.LogInfo($"[QASR] ✅ 添加 over_over 参数: {overOverValue}");
                }
                else
                {
                    _logger.LogInfo($"[QASR] ⚠️ over_over 参数为 null，不添加到请求中");
                }
                
                // The file part is named after fileType, used exactly as passed: "wav" gives the
                // file name audio.wav and the content type audio/wav.
                _logger.LogInfo($"[QASR] 最终表单字段数量: {formData.Count}");

                // 发送multipart请求
                var response = await _apiClient.SendMultipartRequestAsync<RecognizeAudioFileResponse>(
                    APIConfig.Endpoints.QASRRecognize,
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

                // On success Data is returned as is. Callers guard it with ?. because it can be
                // null, and RecognizeAudioAsync and the Transcribe methods turn that case into an
                // empty string or pass it on.
                if (response.Success)
                {
                    _logger.LogInfo($"语音识别成功: {response.Data?.Text}");
                    _logger.LogInfo($"[QASR] 响应OverOver字段: {response.Data?.OverOver?.ToString() ?? "null"}");
                    return response.Data;
                }

                _logger.LogError($"语音识别失败: {response.Message}");

                // When the server sends no message, a fixed fallback text is used, so the
                // exception always carries a message.
                var errorMessage = response.Message ?? "未知错误";
                throw new APIResponseException(
                    APIResponseErrorType.ServerError,
                    errorMessage,
                    response.Code
                );
            }
            catch (APIResponseException)
            {
                throw;
            }
            catch (ArgumentException ex)
            {
                _logger.LogError($"参数错误: {ex.Message}");
                throw;
            }
            catch (Exception ex)
            {
                _logger.LogError($"语音识别异常: {ex.Message}");
                // Any exception not caught above is wrapped as UnknownError, with the original
                // kept as the inner exception.
                throw new APIResponseException(APIResponseErrorType.UnknownError, $"语音识别失败: {ex.Message}", ex);
            }
        }

        /// <summary>
        /// 检查用户是否已登录
        /// </summary>
        private bool IsUserLoggedIn()
        {
            // This only checks that a non-empty token is stored; whether the token is still valid
            // is not checked here.
            var jwtToken = ConfigManager.Shared.GetJWTToken();
            return !string.IsNullOrEmpty(jwtToken);
        }

        /// <summary>
        /// 语音识别 - 简化版本
        /// </summary>
        /// <param name="audioData">音频文件数据</param>
        /// <param name="fileType">音频文件格式，默认 wav</param>
        /// <returns>识别的文本</returns>
        public async Task<string> RecognizeAudioAsync(byte[] audioData, string fileType = "wav")
        {
            // 检查用户是否已登录
            if (!IsUserLoggedIn())
            {
                // The check is repeated here so the call fails before the OverOver setting is
                // read, with the same exception RecognizeAudioFileAsync would throw.
                _logger.LogWarning("用户未登录，跳过音频识别");
                throw new UnauthorizedAccessException("用户未登录，请先登录后再使用语音识别功能");
            }

            var enableOverOver = ConfigManager.Shared.GetEnableOverOver();
            _logger.LogInfo($"[RecognizeAudio] 传递 OverOver: {(enableOverOver ? "true" : "null")}");
            // Passes true or null, never false, so over_over is either sent as "true" or left out.
            // Unlike the Transcribe methods, no output language is passed, and exceptions from
            // this call are not caught.
            var response = await RecognizeAudioFileAsync(
                fileType,
                audioData,
                null,
                null,
                "Windows",
                null,
                enableOverOver ? true : null
            );
            // A null response becomes an empty string rather than null.
            return response?.Text ?? string.Empty;
        }

        /// <summary>
        /// 更新识别记录
        /// </summary>
        /// <param name="id">识别记录ID（必填）</param>
        /// <param name="appId">应用ID（可选）</param>
        /// <param name="appName">当前聚焦程序名称（可选）</param>
        /// <param name="textInputMethod">文本输入方式（可选）</param>
        /// <param name="osType">操作系统（可选）</param>
        /// <returns>更新是否成功</returns>
        public async Task<bool> UpdateRecognizeRecordAsync(
            string id,
            string? appId = null,
            string? appName = null,
            string? textInputMethod = null,
            string? osType = null)
        {
            // 检查用户是否已登录
            if (!IsUserLoggedIn())
            {
                _logger.LogWarning("用户未登录，跳过更新识别记录");
                throw new UnauthorizedAccessException("用户未登录，请先登录后再使用此功能");
            }

            try
            {
                _logger.LogInfo($"[QASR] 开始更新语音识别记录，参数:");
                _logger.LogInfo($"[QASR] - id: {id}");
                _logger.LogInfo($"[QASR] - appId: {appId ?? "null"}");
                _logger.LogInfo($"[QASR] - appName: {appName ?? "null"}");
                _logger.LogInfo($"[QASR] - textInputMethod: {textInputMethod ?? "null"}");
                _logger.LogInfo($"[QASR] - osType: {osType ?? "null"}");

                // The id check sits inside the try, so its ArgumentException is logged by the
                // catch below before it is rethrown.
                if (string.IsNullOrEmpty(id))
                {
                    throw new ArgumentException("识别记录ID不能为空");
                }

                var request = new UpdateRecognizeRecordRequest
                {
                    Id = id,
                    AppId = appId,
                    AppName = appName,
                    TextInputMethod = textInputMethod,
                    OsType = osType
                };

                var response = await _apiClient.SendJsonRequestAsync<bool>(
                    HttpMethod.POST,
                    APIConfig.Endpoints.QASRUpdateRecord,
                    request
                );

                if (response == null)
                {
                    _logger.LogError("更新识别记录API响应为空");
                    throw new APIResponseException(APIResponseErrorType.ServerError, "API响应为空");
                }

                if (response.Success)
                {
                    _logger.LogInfo($"更新语音识别记录成功: {id}");
                    return response.Data;
                }

                // Unlike RecognizeAudioFileAsync, a failure reported by the server returns false
                // instead of throwing. Callers therefore get false both here and from a successful
                // call whose Data is false.
                _logger.LogError($"更新语音识别记录失败: {response.Message}");
                return false;
            }
            catch (APIResponseException)
            {
                throw;
            }
            catch (ArgumentException ex)
            {
                _logger.LogError($"参数错误: {ex.Message}");
                throw;
            }
            catch (Exception ex)
            {
                _logger.LogError($"更新语音识别记录异常: {ex.Message}");
                throw new APIResponseException(APIResponseErrorType.UnknownError, $"更新识别记录失败: {ex.Message}", ex);
            }
        }

        /// <summary>
        /// 录音转写 - 保持向后兼容
        /// </summary>
        /// <param name="audioFilePath">音频文件路径</param>
        /// <returns>识别的文本</returns>
        public async Task<string> TranscribeAudioAsync(string audioFilePath)
        {
            try
            {
                // Any failure from here on is logged and turned into an empty string: a missing or
                // unreadable file, a user who is not logged in, or an APIResponseException.
                // Callers cannot tell such a failure from an empty transcription.
                var audioData = await File.ReadAllBytesAsync(audioFilePath);
                // The extension without its dot becomes the file type. "rec\a.mp3" gives "mp3",
                // while a path with no extension gives "", which falls back to "wav".
                var extension = Path.GetExtension(audioFilePath).TrimStart('.');
                if (string.IsNullOrEmpty(extension))
                {
                    extension = "wav"; // 默认wav格式
                }

                // 获取用户配置的输出语言
                var outLanguage = ConfigManager.Shared.GetString("/selnetor/output/language", "zh-CN");
                // 转换语言代码格式，如果是"default"则设为null让服务端使用默认值
                var serviceLanguage = (outLanguage == "default" || string.IsNullOrEmpty(outLanguage)) ? null : outLanguage;
                // Uses the same true-or-null mapping as RecognizeAudioAsync.
                var enableOverOver = ConfigManager.Shared.GetEnableOverOver();
                _logger.LogInfo($"[Transcribe] 传递 OverOver: {(enableOverOver ? "true" : "null")}");

                var response = await RecognizeAudioFileAsync(
                    extension,
                    audioData,
                    null,
                    null,
                    "Windows",
                    serviceLanguage,
                    enableOverOver ? true : null
                );

                return response?.Text ?? string.Empty;
            }
            catch (Exception ex)
            {
                _logger.LogError($"转录音频文件失败: {ex.Message}");
                return string.Empty;
            }
        }

        /// <summary>
        /// 录音转写 - 支持 OverOver 标志
        /// </summary>
        public async Task<RecognizeAudioFileResponse?> TranscribeAudioWithResponseAsync(string audioFilePath)
        {
            try
            {
                // Follows the same steps as TranscribeAudioAsync but returns the whole response,
                // so callers can read OverOver along with Text. Any failure yields null instead of
                // an empty string.
                var audioData = await File.ReadAllBytesAsync(audioFilePath);
                var extension = Path.GetExtension(audioFilePath).TrimStart('.');
                if (string.IsNullOrEmpty(extension))
                {
                    extension = "wav";
                }

                var outLanguage = ConfigManager.Shared.GetString("/selnetor/output/language", "zh-CN");
                var serviceLanguage = (outLanguage == "default" || string.IsNullOrEmpty(outLanguage)) ? null : outLanguage;
                var enableOverOver = ConfigManager.Shared.GetEnableOverOver();
                _logger.LogInfo($"[TranscribeWithResponse] 传递 OverOver: {(enableOverOver ? "true" : "null")}");

                var response = await RecognizeAudioFileAsync(
                    extension,
                    audioData,
                    null,
                    null,
                    "Windows",
                    serviceLanguage,
                    enableOverOver ? true : null
                );

                // The HasValue == true test treats a null response and a missing OverOver alike
                // and logs "null" for both.
                _logger.LogInfo($"[TranscribeWithResponse] 服务器返回 OverOver: {(response?.OverOver.HasValue == true ? (response.OverOver.Value ? "true" : "false") : "null")}");

                return response;
            }
            catch (Exception ex)
            {
                _logger.LogError($"转录音频文件(完整响应)失败: {ex.Message}");
                return null;
            }
        }
    }
}
