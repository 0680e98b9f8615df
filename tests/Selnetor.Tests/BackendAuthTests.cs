/*
 * StubSession gives each test a brand-new account on the stub backend. Its constructor snapshots
 * the five user config keys. LoginAsync requests an SMS code, reads it back from the stub's inbox
 * route and logs in. Dispose logs out, restores those keys and re-syncs APIClient.
 */
using selnetor.Core;
using selnetor.Core.ConfigManager;
using selnetor.Models.APIModels;
using selnetor.Services.AuthService;
using selnetor.Services.HotwordService;
using Xunit;

namespace Selnetor.Tests
{
    /// <summary>
    /// 用一个新手机号经本地替身后端登录；Dispose 时登出并恢复原有的登录配置与令牌
    /// </summary>
    internal sealed class StubSession : IDisposable
    {
        private static readonly string[] UserKeys = { "/user/jwt", "/user/phone", "/user/last_login_time", "/user/id", "/user/name" };
        private readonly Dictionary<string, object> _saved = new();

        /// <summary>
        /// "139" plus exactly eight random digits gives an 11-digit number such as 13912345678,
        /// almost surely new to the stub, so the account starts with no hotwords and no membership.
        /// </summary>
        public string Phone { get; } = "139" + Random.Shared.Next(10000000, 100000000);

        public StubSession()
        {
            foreach (var key in UserKeys)
                if (ConfigManager.Shared.ContainsKey(key)) _saved[key] = ConfigManager.Shared.GetValue<object>(key);
        }

        /// <summary>
        /// Requires SELNETOR_API_URL; if it is missing, the Uri constructor throws. A base path
        /// without a trailing slash loses its last segment when the relative path is resolved.
        /// </summary>
        public static Uri Url(string path) => new(new Uri(Environment.GetEnvironmentVariable("SELNETOR_API_URL")!), path);

        /// <summary>读取替身为本手机号发出的最近一条验证码</summary>
        public async Task<string> ReadSmsCodeAsync()
        {
            using var http = new HttpClient();
            return await http.GetStringAsync(Url("_stub/sms/" + Phone));
        }

        public async Task<StubSession> LoginAsync(bool vip2 = false)
        {
            // Membership must be set before login. The stub builds the user details in the login
            // reply at that moment, so setting it later would not show in CurrentUser.
            if (vip2)
            {
                using var http = new HttpClient();
                (await http.PostAsync(Url("_stub/vip2/" + Phone), null)).EnsureSuccessStatusCode();
            }
            // The code must be sent first. The inbox route answers 404 for a phone with no pending
            // code, and GetStringAsync then throws.
            Assert.True(await AuthService.Shared.SendSMSCodeAsync(Phone));
            await AuthService.Shared.LoginAsync(Phone, await ReadSmsCodeAsync());
            return this;
        }

        public void Dispose()
        {
            AuthService.Shared.Logout();
            foreach (var key in UserKeys)
            {
                // A key that was absent before the session is removed again, so nothing a login
                // wrote is left behind.
                if (_saved.TryGetValue(key, out var value)) ConfigManager.Shared.SetValue(key, value);
                else ConfigManager.Shared.RemoveValue(key);
            }
            // Logout clears the client's token, so the restored config token is pushed back onto
            // APIClient for later tests.
            APIClient.Shared.SetJWTToken(ConfigManager.Shared.GetJWTToken());
        }
    }

    public class BackendAuthTests
    {
        [Fact]
        public async Task SmsLoginStoresTokenAndFillsUserThenLogoutLocksProtectedCalls()
        {
            using var session = new StubSession();
            var auth = AuthService.Shared;

            Assert.True(await auth.SendSMSCodeAsync(session.Phone));
            var result = await auth.LoginAsync(session.Phone, await session.ReadSmsCodeAsync());

            Assert.True(result.Success);
            Assert.False(string.IsNullOrEmpty(result.Token));
            Assert.Equal(result.Token, ConfigManager.Shared.GetJWTToken());
            Assert.Equal(session.Phone, ConfigManager.Shared.GetUserPhone());
            Assert.Equal(session.Phone, auth.CurrentUser?.Phone);
            Assert.False(auth.CurrentUser!.IsVIP);
            // 令牌也已放到 APIClient 上：受保护的接口可用
            Assert.Empty(await HotwordService.Shared.GetHotwordListAsync());

            ServiceManager.Shared.Initialize();
            ServiceManager.Shared.LogoutUser();

            Assert.Null(ConfigManager.Shared.GetJWTToken());
            Assert.False(auth.IsLoggedIn);
            Assert.Null(auth.CurrentUser);
            // With no token the stub answers code 401, which surfaces as APIResponseException.
            var ex = await Assert.ThrowsAsync<APIResponseException>(() => HotwordService.Shared.GetHotwordListAsync());
            Assert.NotEqual(0, ex.ErrorCode);
        }

        [Fact]
        public async Task WrongCodeFailsAndKeepsStoredToken()
        {
            using var session = new StubSession();
            var before = ConfigManager.Shared.GetJWTToken();
            await AuthService.Shared.SendSMSCodeAsync(session.Phone);
            var code = await session.ReadSmsCodeAsync();
            // Always differs from the real code: 123456, unless that is the real one, then 654321.
            var wrong = code == "123456" ? "654321" : "123456";

            var ex = await Assert.ThrowsAsync<APIResponseException>(() => AuthService.Shared.LoginAsync(session.Phone, wrong));

            // The stub sends code 1001 inside the JSON body, and the client classifies it as a
            // server error.
            Assert.Equal(APIResponseErrorType.ServerError, ex.ErrorType);
            Assert.NotEqual(0, ex.ErrorCode);
            Assert.Equal(before, ConfigManager.Shared.GetJWTToken());
        }

        [Fact]
        public async Task MemberReadsAsActiveVip2AfterLogin()
        {
            using var session = new StubSession();
            await session.LoginAsync(vip2: true);

            var user = AuthService.Shared.CurrentUser!;

            Assert.Equal(session.Phone, user.Phone);
            // For a member, the stub reports status active with an end time thirty days ahead.
            Assert.True(user.Vip2!.Active);
        }
    }
}
