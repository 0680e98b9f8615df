/*
 * Handles sign-in against the backend and keeps the app's signed-in state. One shared instance
 * ties together the API client, which sends the JWT with requests, and ConfigManager, which stores
 * the token and user details; at start it reapplies a saved token to the client. Code login first
 * requests an SMS code, then VerifyCodeLoginAsync stores the returned token, records the phone and
 * login time, sets IsLoggedIn and fills CurrentUser through GetUserInfoV2Async. Logout clears the
 * stored settings and the client token. IsLoggedIn and CurrentUser live only in memory and are not
 * restored at startup.
 */
using System;
using System.Threading.Tasks;
using selnetor.Models.APIModels;
using selnetor.Utils.Logger;
using selnetor.Core;
using selnetor.Core.ConfigManager;

namespace selnetor.Services.AuthService
{
    /// <summary>
    /// 认证服务
    /// </summary>
    public class AuthService
    {
        // 单例模式
        private static readonly Lazy<AuthService> _instance = new Lazy<AuthService>(() => new AuthService());
        /// <summary>
        /// Built lazily and thread-safely on first access, which is also when a saved token is
        /// reapplied to the API client.
        /// </summary>
        public static AuthService Shared => _instance.Value;
        
        private readonly APIClient _apiClient;
        private readonly ILogger _logger;
        private readonly ConfigManager _configManager;
        
        /// <summary>
        /// 是否已登录
        /// </summary>
        public bool IsLoggedIn { get; private set; }
        
        /// <summary>
        /// 当前用户信息
        /// </summary>
        public User? CurrentUser { get; private set; }
        
        /// <summary>
        /// 私有构造函数（单例模式）
        /// </summary>
        private AuthService()
        {
            _apiClient = APIClient.Shared;
            _logger = LoggerFactory.GetLogger("AuthService");
            _configManager = ConfigManager.Shared;
            
            // 加载保存的JWT token
            var savedToken = _configManager.GetJWTToken();
            // A saved token is only attached to the client: IsLoggedIn stays false until a login
            // method runs, and CurrentUser stays null until a login method or GetUserInfoV2Async
            // sets it.
            if (!string.IsNullOrEmpty(savedToken))
            {
                _apiClient.SetJWTToken(savedToken);
                _logger.LogInfo("已加载保存的JWT令牌");
            }
        }
        
        /// <summary>
        /// 发送验证码
        /// </summary>
        /// <param name="phoneNumber">手机号</param>
        /// <returns>API响应</returns>
        public async Task<APIResponse<bool>> SendVerificationCodeAsync(string phoneNumber)
        {
            // Unlike SendSMSCodeAsync, this returns the server reply even when Success is false,
            // leaving that check to the caller, and rethrows every exception unchanged after
            // logging it.
            try
            {
                _logger.LogInfo("AuthService开始发送验证码: " + phoneNumber);
                
                var request = new SendVerificationCodeRequest(phoneNumber);
                _logger.LogInfo("创建验证码请求对象完成，准备调用API");
                
                _logger.LogInfo("调用APIClient.SendJsonRequestAsync，URL: " + APIConfig.Endpoints.SendVerificationCode);
                // ConfigureAwait(false) lets the rest of the method continue on a pool thread
                // instead of the caller's context.
                var response = await _apiClient.SendJsonRequestAsync<bool>(Models.APIModels.HttpMethod.POST, APIConfig.Endpoints.SendVerificationCode, request).ConfigureAwait(false);
                _logger.LogInfo("APIClient.SendJsonRequestAsync调用完成");
                
                if (response.Success)
                {
                    _logger.LogInfo("验证码发送成功: " + phoneNumber);
                }
                else
                {
                    _logger.LogError($"验证码发送失败: {response.Message}, Code: {response.Code}");
                }
                
                return response;
            }
            catch (System.Threading.Tasks.TaskCanceledException ex)
            {
                _logger.LogError("发送验证码请求超时: " + ex.Message);
                _logger.LogError("超时异常堆栈: " + ex.StackTrace);
                throw;
            }
            catch (System.Net.Http.HttpRequestException ex)
            {
                _logger.LogError("发送验证码网络异常: " + ex.Message);
                _logger.LogError("网络异常堆栈: " + ex.StackTrace);
                throw;
            }
            catch (Exception ex)
            {
                _logger.LogError("发送验证码异常: " + ex.Message);
                _logger.LogError("异常类型: " + ex.GetType().Name);
                _logger.LogError("异常堆栈: " + ex.StackTrace);
                throw;
            }
        }
        
        /// <summary>
        /// 发送短信验证码（带详细错误处理）
        /// </summary>
        /// <param name="phoneNumber">手机号</param>
        /// <returns>发送是否成功</returns>
        public async Task<bool> SendSMSCodeAsync(string phoneNumber)
        {
            // Posts to the same endpoint as SendVerificationCodeAsync but with a
            // SendSMSCodeRequest; it turns a failed reply into an exception and returns only the
            // bool payload.
            try
            {
                var request = new SendSMSCodeRequest(phoneNumber);
                var response = await _apiClient.SendJsonRequestAsync<bool>(Models.APIModels.HttpMethod.POST, APIConfig.Endpoints.SendVerificationCode, request);

                if (response.Success)
                {
                    _logger.LogInfo("短信验证码发送成功: " + phoneNumber);
                    return response.Data;
                }
                else
                {
                    _logger.LogError("短信验证码发送失败: " + response.Message);
                    throw new APIResponseException(APIResponseErrorType.ServerError, response.Message, response.Code);
                }
            }
            catch (APIResponseException)
            {
                throw; // 直接抛出API异常
            }
            catch (System.Net.Http.HttpRequestException ex)
            {
                // Transport failures map to NetworkError with code -1, keeping the original
                // message in the text.
                _logger.LogError("短信验证码发送网络异常: " + ex.Message);
                throw new APIResponseException(APIResponseErrorType.NetworkError, "网络请求失败: " + ex.Message, -1);
            }
            catch (System.Threading.Tasks.TaskCanceledException ex) when (ex.InnerException is TimeoutException)
            {
                // Only a cancellation whose inner exception is a TimeoutException maps to Timeout
                // with code -1001; other cancellations fall through to the UnknownError branch
                // with code -1.
                _logger.LogError("短信验证码发送超时: " + ex.Message);
                throw new APIResponseException(APIResponseErrorType.Timeout, "请求超时: 服务器响应时间超过10秒", -1001);
            }
            catch (Exception ex)
            {
                _logger.LogError("短信验证码发送异常: " + ex.Message);
                throw new APIResponseException(APIResponseErrorType.UnknownError, "发送短信验证码异常: " + ex.Message, -1);
            }
        }

        /// <summary>
        /// 验证码登录
        /// </summary>
        /// <param name="phoneNumber">手机号</param>
        /// <param name="verificationCode">验证码</param>
        /// <param name="inviteCode">邀请码（可选）</param>
        /// <returns>登录结果</returns>
        public async Task<LoginResponse> VerifyCodeLoginAsync(string phoneNumber, string verificationCode, string? inviteCode = null)
        {
            // Any failure leaves as APIResponseException: server rejections keep their code, and
            // unexpected exceptions are wrapped as UnknownError with the original inside.
            try
            {
                var request = new VerifyCodeLoginRequest(phoneNumber, verificationCode, inviteCode);
                var response = await _apiClient.SendJsonRequestAsync<LoginResponse>(Models.APIModels.HttpMethod.POST, APIConfig.Endpoints.VerifyCodeLogin, request);
                
                if (response.Success)
                {
                    _logger.LogInfo("登录成功: " + phoneNumber);
                    
                    // 保存JWT令牌
                    if (!string.IsNullOrEmpty(response.Data.Token))
                    {
                        // The token goes to ConfigManager, where the constructor reloads it on the
                        // next start and where token checks such as the AI assistant's look for
                        // it. It also goes to the API client, so the user info call below is
                        // already authenticated.
                        _configManager.SetJWTToken(response.Data.Token);
                        _apiClient.SetJWTToken(response.Data.Token);
                        
                        // 保存用户信息
                        _configManager.SetValue("/user/phone", phoneNumber);
                        _configManager.SetValue("/user/last_login_time", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
                        
                        // If the reply carries an empty token, none of this block runs: the login
                        // data is still returned, but nothing is stored and IsLoggedIn keeps its
                        // previous value.
                        IsLoggedIn = true;

                        // 登录后通过 mev2 接口填充 CurrentUser（含会员状态）；失败只记日志，不影响登录结果
                        try
                        {
                            // GetUserInfoV2Async wraps every failure in APIResponseException, so
                            // this catch covers all of them, and login still succeeds with
                            // CurrentUser left as it was.
                            await GetUserInfoV2Async();
                        }
                        catch (APIResponseException ex)
                        {
                            _logger.LogError("登录后获取用户信息失败: " + ex.Message);
                        }
                    }
                    
                    return response.Data;
                }
                else
                {
                    _logger.LogError("登录失败: " + response.Message);
                    throw new APIResponseException(APIResponseErrorType.ServerError, response.Message, response.Code);
                }
            }
            catch (APIResponseException)
            {
                throw; // 直接抛出API异常
            }
            catch (Exception ex)
            {
                _logger.LogError("登录异常: " + ex.Message);
                throw new APIResponseException(APIResponseErrorType.UnknownError, "登录失败: " + ex.Message, ex);
            }
        }
        
        /// <summary>
        /// 用户名密码登录
        /// </summary>
        /// <param name="username">用户名（手机号）</param>
        /// <param name="password">密码</param>
        /// <returns>登录结果</returns>
        public LoginResponse Login(string username, string password)
        {
            // Makes no network call. It builds a successful reply whose user Id and Username are
            // both the given username, then sets CurrentUser and IsLoggedIn. It stores no token,
            // so the API client sends no JWT and token-based checks still find no user.
            try
            {
                _logger.LogInfo("AuthService开始用户名密码登录: " + username);
                
                // 目前返回模拟结果
                var response = new LoginResponse
                {
                    Success = true,
                    Message = "登录成功",
                    Code = 200,
                    Data = new User
                    {
                        Id = username,
                        Username = username
                    }
                };
                
                if (response.Success)
                {
                    CurrentUser = response.Data;
                    IsLoggedIn = true;
                    _logger.LogInfo("用户名密码登录成功: " + username);
                }
                else
                {
                    _logger.LogError("用户名密码登录失败: " + response.Message);
                }
                
                return response;
            }
            catch (Exception ex)
            {
                _logger.LogError("用户名密码登录异常: " + ex.Message);
                return new LoginResponse
                {
                    Success = false,
                    Message = "登录失败: " + ex.Message,
                    Code = -1
                };
            }
        }
        
        /// <summary>
        /// 用户登录（兼容旧接口）
        /// </summary>
        /// <param name="phoneNumber">手机号</param>
        /// <param name="verificationCode">验证码</param>
        /// <param name="inviteCode">邀请码（可选）</param>
        /// <returns>登录结果</returns>
        public async Task<LoginResponse> LoginAsync(string phoneNumber, string verificationCode, string? inviteCode = null)
        {
            // Both LoginAsync and LoginWithSMSCodeAsync delegate straight to VerifyCodeLoginAsync,
            // so they share its token storage and error behavior.
            return await VerifyCodeLoginAsync(phoneNumber, verificationCode, inviteCode);
        }

        /// <summary>
        /// 短信验证码登录
        /// </summary>
        /// <param name="phoneNumber">手机号</param>
        /// <param name="verificationCode">验证码</param>
        /// <param name="inviteCode">邀请码（可选）</param>
        /// <returns>登录结果</returns>
        public async Task<LoginResponse> LoginWithSMSCodeAsync(string phoneNumber, string verificationCode, string? inviteCode = null)
        {
            return await VerifyCodeLoginAsync(phoneNumber, verificationCode, inviteCode);
        }
        
        /// <summary>
        /// 获取用户信息（V2接口）
        /// </summary>
        /// <returns>用户信息</returns>
        public async Task<User> GetUserInfoV2Async()
        {
            // Relies on the JWT already set on the API client; a null reply, a failure reply and
            // any other exception all surface as APIResponseException.
            try
            {
                // 使用V2接口获取用户信息
                var response = await _apiClient.SendJsonRequestAsync<User>(Models.APIModels.HttpMethod.GET, APIConfig.Endpoints.MeV2);
                
                if (response == null)
                {
                    _logger.LogError("API响应为null，可能是网络错误或反序列化失败");
                    throw new APIResponseException(APIResponseErrorType.UnknownError, "API响应为null", -1);
                }
                
                if (response.Success)
                {
                    _logger.LogInfo("获取用户信息V2成功");
                    // Within this class, only this method, Login and Logout assign CurrentUser.
                    CurrentUser = response.Data;
                    return response.Data;
                }
                else
                {
                    _logger.LogError("获取用户信息V2失败: " + response.Message);
                    throw new APIResponseException(APIResponseErrorType.ServerError, response.Message, response.Code);
                }
            }
            catch (APIResponseException)
            {
                throw; // 直接抛出API异常
            }
            catch (Exception ex)
            {
                _logger.LogError("获取用户信息V2异常: " + ex.Message);
                throw new APIResponseException(APIResponseErrorType.UnknownError, "获取用户信息V2失败: " + ex.Message, ex);
            }
        }
        
        /// <summary>
        /// 设置JWT令牌
        /// </summary>
        /// <param name="token">JWT令牌</param>
        public void SetJWTToken(string token)
        {
            // Only the API client is updated: the token is not written to ConfigManager, and
            // IsLoggedIn is left as it is.
            _apiClient.SetJWTToken(token);
        }
        
        /// <summary>
        /// 登出
        /// </summary>
        public void Logout()
        {
            // Clears the persisted user settings through ConfigManager as well as the client token
            // and the in-memory login state, undoing what VerifyCodeLoginAsync set up.
            _configManager.ClearUserSettings();
            _apiClient.SetJWTToken(null);
            IsLoggedIn = false;
            CurrentUser = null;
            _logger.LogInfo("用户已登出");
        }
    }
}
