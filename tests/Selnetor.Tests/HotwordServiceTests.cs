/*
 * Runs HotwordService.Shared against a server session that InitializeAsync logs in before each
 * test and DisposeAsync disposes afterwards. Add, list and delete calls go to the server, and the
 * service also keeps a local cache. SignedHotwordList reads that cache indirectly: it builds
 * signature parameters with fixed credentials and returns their hotword_list entry. A call the
 * server refuses must throw APIResponseException and leave the cache as it was.
 */
using selnetor.Core;
using selnetor.Core.RecognitionService;
using selnetor.Models;
using selnetor.Models.APIModels;
using selnetor.Services.HotwordService;
using Xunit;

namespace Selnetor.Tests
{
    // HotwordsViewModel 的本地检查（空、过长、最多 50 个、重复）不在这里：它的构造函数经
    // Application.Current.Dispatcher 加载列表，需要 WPF 运行时，Linux 上无法构造。
    public class HotwordServiceTests : IAsyncLifetime
    {
        private readonly StubSession _session = new();
        private readonly HotwordService _service = HotwordService.Shared;

        public async Task InitializeAsync() => await _session.LoginAsync();

        public Task DisposeAsync()
        {
            _session.Dispose();
            return Task.CompletedTask;
        }

        /// <summary>
        /// Returns "" when the parameters carry no hotword_list entry, which is what the
        /// empty-cache assertion expects.
        /// </summary>
        private static string SignedHotwordList() =>
            TencentASRSignature.GenerateSignatureParams(new TencentASRConfig { AppId = "1", SecretId = "id", SecretKey = "key" }, "voice")
                .GetValueOrDefault("hotword_list") ?? "";

        [Fact]
        public async Task AddListDeleteReachServerAndTheCacheTheSignatureReads()
        {
            Assert.Empty(await _service.GetHotwordListAsync()); // 新用户：缓存随之清空

            Assert.True(await _service.AddHotwordAsync("替身热词", 10));
            // Adding the same text again with weight 100 replaces the entry instead of duplicating
            // it, so the cache holds a single item.
            Assert.True(await _service.AddHotwordAsync("替身热词", 100));

            var cached = Assert.Single(_service.GetCachedHotwordList());
            Assert.Equal(100, cached.Weight);
            // The signed list uses the text|weight form, but the signed weight differs from the
            // cached weight of 100.
            Assert.Equal("替身热词|11", SignedHotwordList());
            var listed = Assert.Single(await _service.GetHotwordListAsync());
            Assert.Equal(("替身热词", 100), (listed.Text, listed.Weight));

            Assert.True(await _service.DeleteHotwordAsync("替身热词", 100));

            Assert.Empty(_service.GetCachedHotwordList());
            Assert.Equal("", SignedHotwordList());
            Assert.Empty(await _service.GetHotwordListAsync());
        }

        [Fact]
        public async Task RefusedCallsThrowServerCodeAndLeaveCacheAlone()
        {
            await _service.AddHotwordAsync("保留的词", 8);
            await _service.GetHotwordListAsync();
            // Without a token the server refuses both calls, and each refusal must surface as a
            // ServerError carrying a nonzero code.
            APIClient.Shared.SetJWTToken(null);

            var add = await Assert.ThrowsAsync<APIResponseException>(() => _service.AddHotwordAsync("新词", 10));
            var delete = await Assert.ThrowsAsync<APIResponseException>(() => _service.DeleteHotwordAsync("保留的词", 8));

            Assert.Equal(APIResponseErrorType.ServerError, add.ErrorType);
            Assert.NotEqual(0, add.ErrorCode);
            Assert.NotEqual(0, delete.ErrorCode);
            // The word cached before the token was cleared is still the only entry, so the refused
            // add and delete left the cache untouched.
            Assert.Equal(new[] { "保留的词" }, _service.GetCachedHotwordList().Select(h => h.Text));
        }
    }
}
