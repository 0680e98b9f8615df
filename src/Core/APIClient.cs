/*
 * Sends HTTP requests through one shared HttpClient and turns each JSON reply into an APIResponse
 * of the requested data type. Callers reach the single instance through Shared and may set a
 * bearer token that then goes with every later request. They then call either the JSON sender or
 * the multipart uploader. Both senders log the request and the raw reply, and deserialize the body
 * whatever the status code. Every failure is rethrown as an APIResponseException whose error type
 * separates timeouts and network faults, unreadable replies and anything else.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;
using selnetor.Models.APIModels;
using selnetor.Utils.Logger;

namespace selnetor.Core
{
    /// <summary>
    /// API客户端类，用于统一处理API请求
    /// </summary>
    public class APIClient
    {
        /// <summary>
        /// Lazy creates the instance on first use of Shared; in its default mode the private
        /// constructor runs at most once, even when several threads reach Shared together.
        /// </summary>
        private static readonly Lazy<APIClient> _instance = new Lazy<APIClient>(() => new APIClient());
        /// <summary>
        /// One client is reused for all requests, so its timeout and default headers are shared by
        /// every caller of Shared.
        /// </summary>
        private readonly HttpClient _httpClient;
        /// <summary>
        /// Nullable, and every use goes through ?., so a missing logger only silences logging.
        /// </summary>
        private readonly ILogger? _logger;

        /// <summary>
        /// JWT令牌认证
        /// </summary>
        /// <param name="token">JWT令牌</param>
        public void SetJWTToken(string? token)
        {
            // A null or empty token removes the Authorization header instead of sending an empty
            // bearer value. Either way the change holds for every later request from any caller,
            // not just the next one.
            if (!string.IsNullOrEmpty(token))
            {
                _httpClient.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", token);
            }
            else
            {
                _httpClient.DefaultRequestHeaders.Authorization = null;
            }
        }

        /// <summary>
        /// 获取单例实例
        /// </summary>
        public static APIClient Shared => _instance.Value;

        /// <summary>
        /// 构造函数
        /// </summary>
        private APIClient()
        {
            _httpClient = new HttpClient();
            // The timeout applies to each request of both senders. When it runs out, the send
            // fails with a TaskCanceledException, which the timeout filters below look for.
            _httpClient.Timeout = APIConfig.TimeoutConfig.RequestTimeout;
            _logger = LoggerFactory.GetLogger("APIClient");
        }

        /// <summary>
        /// 发送JSON API请求
        /// </summary>
        /// <typeparam name="TResponse">响应类型</typeparam>
        /// <param name="method">HTTP方法</param>
        /// <param name="url">请求URL</param>
        /// <param name="requestData">请求数据</param>
        /// <param name="headers">请求头</param>
        /// <returns>API响应对象</returns>
        public async Task<APIResponse<TResponse>> SendJsonRequestAsync<TResponse>(
            Models.APIModels.HttpMethod method,
            string url,
            object? requestData = null,
            Dictionary<string, string>? headers = null)
        {
            try
            {
                // The id is cut to 28 characters: the 4-character prefix, the 17-digit millisecond
                // timestamp and the dash make 22, leaving the first 6 hex digits of the GUID. It
                // only ties together the debug log lines of one call.
                string debugTraceId = $"api-{DateTime.Now:yyyyMMddHHmmssfff}-{Guid.NewGuid():N}".Substring(0, 28);
                _logger?.LogInfo($"[Debug][APIClient][{debugTraceId}] SendJsonRequestAsync 进入, method={method}, url={url}, requestType={requestData?.GetType().FullName ?? "null"}, headerCount={headers?.Count ?? 0}");

                using HttpRequestMessage requestMessage = new HttpRequestMessage(GetHttpMethod(method), url);

                // These headers go on this one message, so unlike the token they do not carry over
                // to other requests; validation is skipped, so values are added as given.
                if (headers != null)
                {
                    foreach (KeyValuePair<string, string> header in headers)
                    {
                        requestMessage.Headers.TryAddWithoutValidation(header.Key, header.Value);
                    }
                }

                // Only POST, PUT and DELETE carry a body; requestData passed with GET is dropped
                // and the request goes out without content.
                if (requestData != null && (method == Models.APIModels.HttpMethod.POST || 
                    method == Models.APIModels.HttpMethod.PUT || 
                    method == Models.APIModels.HttpMethod.DELETE))
                {
                    string requestJson = JsonConvert.SerializeObject(requestData);
                    requestMessage.Content = new StringContent(requestJson, 
                        Encoding.UTF8, "application/json");
                    _logger?.LogInfo($"API请求: {method} {url}\n请求参数: {requestJson}");
                }
                else
                {
                    _logger?.LogInfo($"API请求: {method} {url}");
                }

                _logger?.LogInfo($"开始发送HTTP请求: {method} {url}");
                // ConfigureAwait(false) lets the rest of the method resume without the caller's
                // synchronization context.
                HttpResponseMessage response = await _httpClient.SendAsync(requestMessage)
                    .ConfigureAwait(continueOnCapturedContext: false);
                _logger?.LogInfo($"HTTP请求完成，状态码: {response.StatusCode}");
                
                _logger?.LogInfo($"开始读取响应内容");
                string responseJson = await response.Content.ReadAsStringAsync()
                    .ConfigureAwait(continueOnCapturedContext: false);
                _logger?.LogInfo($"响应内容读取完成，长度: {responseJson?.Length ?? 0}");
                _logger?.LogInfo($"[Debug][APIClient][{debugTraceId}] 响应摘要, status={(int)response.StatusCode}, contentNull={responseJson == null}, contentLength={responseJson?.Length ?? 0}, targetType={typeof(TResponse).FullName}");
                _logger?.LogInfo($"API响应: {method} {url}\n状态码: {response.StatusCode}\n响应数据: {responseJson}");

                // The body is parsed whatever the status code, so a non-success reply reaches the
                // caller through the APIResponse fields, or as a ParsingError when it is not JSON.
                // An empty body yields null, which is reported as a ParsingError too.
                APIResponse<TResponse>? apiResponse = JsonConvert.DeserializeObject<APIResponse<TResponse>>(responseJson!);
                _logger?.LogInfo($"[Debug][APIClient][{debugTraceId}] 反序列化完成, apiResponseNull={apiResponse == null}, code={apiResponse?.Code.ToString() ?? "null"}, message='{apiResponse?.Message}', dataType={(apiResponse == null || apiResponse.Data == null ? "null" : apiResponse.Data.GetType().FullName)}");

                return apiResponse ?? throw new JsonException("响应内容为空");
            }
            catch (TaskCanceledException ex) when (ex.InnerException is TimeoutException)
            {
                // Reached only when the cancellation wraps a TimeoutException; any other
                // cancellation falls through to the general catch and becomes UnknownError. A
                // timeout is reported as ServerError.
                _logger?.LogError($"API请求超时: {method} {url} - {ex.Message}");
                throw new APIResponseException(APIResponseErrorType.ServerError, "请求超时: 服务器响应时间超过30秒", ex);
            }
            catch (HttpRequestException httpEx)
            {
                _logger?.LogError($"网络请求失败: {method} {url} - {httpEx.Message}");
                // This comes from the transport, such as a failed connection, not from error
                // status codes, which never throw here; it is reported as ServerError like a
                // timeout.
                throw new APIResponseException(APIResponseErrorType.ServerError, $"网络请求失败: {httpEx.Message}", httpEx);
            }
            catch (JsonException jsonEx)
            {
                _logger?.LogError($"解析响应失败: {method} {url} - {jsonEx.Message}");
                // Newtonsoft reader errors derive from JsonException, so malformed bodies land
                // here along with the null-result case thrown above.
                throw new APIResponseException(APIResponseErrorType.ParsingError, $"解析响应失败: {jsonEx.Message}", jsonEx);
            }
            catch (Exception ex)
            {
                _logger?.LogError($"[Debug][APIClient] 异常类型={ex.GetType().FullName}, message={ex.Message}, inner={ex.InnerException?.GetType().FullName}:{ex.InnerException?.Message}");
                _logger?.LogError($"API请求异常: {method} {url} - {ex.Message}");
                // The original exception is kept as the inner exception so its type and stack
                // survive the wrapping.
                throw new APIResponseException(APIResponseErrorType.UnknownError, $"API请求异常: {ex.Message}", ex);
            }
        }

        /// <summary>
        /// 发送文件上传请求
        /// </summary>
        /// <typeparam name="TResponse">响应类型</typeparam>
        /// <param name="url">请求URL</param>
        /// <param name="formData">表单数据</param>
        /// <param name="fileData">文件数据</param>
        /// <param name="fileName">文件名</param>
        /// <param name="contentType">文件内容类型</param>
        /// <returns>API响应对象</returns>
        public async Task<APIResponse<TResponse>> SendMultipartRequestAsync<TResponse>(
            string url, 
            Dictionary<string, string>? formData = null, 
            byte[]? fileData = null, 
            string? fileName = null, 
            string? contentType = null)
        {
            try
            {
                // Disposing the multipart content also disposes the parts added to it, so the
                // string and byte parts need no using of their own.
                using (MultipartFormDataContent content = new MultipartFormDataContent())
                {
                    if (formData != null)
                    {
                        _logger?.LogInfo($"[APIClient] 添加表单字段，共 {formData.Count} 个:");
                        foreach (KeyValuePair<string, string> item in formData)
                        {
                            // Each form value is logged in full and then added as a text part
                            // named by its key.
                            _logger?.LogInfo($"[APIClient] - {item.Key}: {item.Value}");
                            content.Add(new StringContent(item.Value), item.Key);
                        }
                    }

                    // The file part is added only when both bytes and a name are given; with
                    // either one missing, only the form fields are sent.
                    if (fileData != null && !string.IsNullOrEmpty(fileName))
                    {
                        ByteArrayContent fileContent = new ByteArrayContent(fileData);
                        if (!string.IsNullOrEmpty(contentType))
                        {
                            // A malformed type makes Parse throw a FormatException, which ends in
                            // the UnknownError branch. With no type given, the part gets no
                            // Content-Type of its own.
                            fileContent.Headers.ContentType = MediaTypeHeaderValue.Parse(contentType);
                        }
                        // The part is always named "file", whatever fileName is, so the server
                        // reads the upload under that field.
                        content.Add(fileContent, "file", fileName);
                        _logger?.LogInfo($"[APIClient] 添加文件: {fileName}, 大小: {fileData.Length} bytes, 类型: {contentType ?? "默认"}");
                    }

                    _logger?.LogInfo($"API请求: POST {url}\n请求体: [multipart form data]");
                    // Always sent as POST; as in the JSON sender, the body is deserialized
                    // whatever the status code.
                    HttpResponseMessage response = await _httpClient.PostAsync(url, content);
                    string responseJson = await response.Content.ReadAsStringAsync();
                    
                    _logger?.LogInfo($"API响应: POST {url}\n状态码: {response.StatusCode}\n响应数据: {responseJson}");
                    return JsonConvert.DeserializeObject<APIResponse<TResponse>>(responseJson) ?? throw new JsonException("响应内容为空");
                }
            }
            catch (TaskCanceledException ex) when (ex.InnerException is TimeoutException)
            {
                _logger?.LogError($"API请求超时: POST {url} - {ex.Message}");
                throw new APIResponseException(APIResponseErrorType.ServerError, "请求超时: 服务器响应时间超过30秒", ex);
            }
            catch (HttpRequestException httpEx)
            {
                _logger?.LogError($"网络请求失败: POST {url} - {httpEx.Message}");
                throw new APIResponseException(APIResponseErrorType.ServerError, $"网络请求失败: {httpEx.Message}", httpEx);
            }
            catch (JsonException jsonEx)
            {
                _logger?.LogError($"解析响应失败: POST {url} - {jsonEx.Message}");
                throw new APIResponseException(APIResponseErrorType.ParsingError, $"解析响应失败: {jsonEx.Message}", jsonEx);
            }
            catch (Exception ex)
            {
                _logger?.LogError($"API请求异常: POST {url} - {ex.Message}");
                throw new APIResponseException(APIResponseErrorType.UnknownError, $"API请求异常: {ex.Message}", ex);
            }
        }
        /// <summary>
        /// 将自定义HttpMethod转换为System.Net.Http.HttpMethod
        /// </summary>
        /// <param name="method">自定义HttpMethod枚举</param>
        /// <returns>System.Net.Http.HttpMethod</returns>
        private System.Net.Http.HttpMethod GetHttpMethod(Models.APIModels.HttpMethod method)
        {
            // Values outside the four listed fall back to GET rather than failing.
            switch (method)
            {
                case Models.APIModels.HttpMethod.GET:
                    return System.Net.Http.HttpMethod.Get;
                case Models.APIModels.HttpMethod.POST:
                    return System.Net.Http.HttpMethod.Post;
                case Models.APIModels.HttpMethod.PUT:
                    return System.Net.Http.HttpMethod.Put;
                case Models.APIModels.HttpMethod.DELETE:
                    return System.Net.Http.HttpMethod.Delete;
                default:
                    return System.Net.Http.HttpMethod.Get;
            }
        }

        /// <summary>
        /// Disposing frees the client of the singleton, which is never rebuilt, so later requests
        /// through Shared fail and come back as UnknownError.
        /// </summary>
        public void Dispose()
        {
            _httpClient?.Dispose();
        }
    }
}
