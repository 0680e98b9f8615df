/*
 * Sends text through the adjust and rewrite services to the stub server, which decodes the Base64
 * it receives and echoes it back. xUnit builds a new instance for each test, so each test logs in
 * with a fresh phone number first and logs out afterwards.
 */
using selnetor.Core;
using selnetor.Models.APIModels;
using selnetor.Services.AdjustTextService;
using selnetor.Services.TextCorrectionService;
using Xunit;

namespace Selnetor.Tests
{
    public class AdjustAndRewriteTests : IAsyncLifetime
    {
        /// <summary>
        /// Mixes Chinese, an emoji outside the Basic Multilingual Plane and ASCII, so an exact echo
        /// shows that every UTF-8 byte, surrogate pair included, survived the Base64 round trip.
        /// </summary>
        private const string Text = "今天下午三点开会 🙂 ok";
        private readonly StubSession _session = new();

        public async Task InitializeAsync() => await _session.LoginAsync();

        public Task DisposeAsync()
        {
            _session.Dispose();
            return Task.CompletedTask;
        }

        [Fact]
        public async Task AdjustCarriesBase64AndReturnsReplyText()
        {
            // 替身把收到的 Base64 解码后原样返回；不是有效 Base64 时报错，Success 为 false
            var result = await AdjustTextService.Shared.AdjustTextAsync(Text, "WeChat.exe", "微信");

            Assert.True(result.Success);
            Assert.Equal(Text, result.AdjustedText);
        }

        [Fact]
        public async Task RewriteCarriesBase64AndReturnsReplyText()
        {
            Assert.Equal(Text, await TextCorrectionService.Shared.RewriteTextAsync(Text, "WeChat.exe", "微信"));
        }

        [Fact]
        public async Task FailuresFallBackAsCoded()
        {
            var empty = await AdjustTextService.Shared.AdjustTextAsync("");
            Assert.False(empty.Success);
            Assert.Null(empty.ErrorMessage);

            // Clears the token on APIClient only; the config token stays, and StubSession.Dispose
            // copies it back to the client.
            APIClient.Shared.SetJWTToken(null);

            var adjusted = await AdjustTextService.Shared.AdjustTextAsync(Text);
            Assert.False(adjusted.Success);
            // Without a token the stub answers code 401 in the JSON body. Here AdjustTextAsync
            // falls back to the input and reports an error, while RewriteTextAsync throws.
            Assert.Equal(Text, adjusted.AdjustedText);
            Assert.False(string.IsNullOrEmpty(adjusted.ErrorMessage));

            var rewrite = await Assert.ThrowsAsync<APIResponseException>(() => TextCorrectionService.Shared.RewriteTextAsync(Text));
            Assert.Equal(APIResponseErrorType.ServerError, rewrite.ErrorType);
            Assert.NotEqual(0, rewrite.ErrorCode);
        }
    }
}
