/*
 * Runs cloud transcription and the audio assistant against the stub server with silent WAV files.
 * Setup snapshots the over_over and mock-mode settings, turns mock mode off and logs in. Teardown
 * restores or removes those settings, ends the session and deletes the temp file.
 */
using selnetor.Core;
using selnetor.Core.ConfigManager;
using selnetor.Services.AIAssistantService;
using selnetor.Services.QASRService;
using Xunit;

namespace Selnetor.Tests
{
    public class CloudRecognitionTests : IAsyncLifetime
    {
        private const string OverOverKey = "/selnetor/over_over/enable";
        private const string MockModeKey = "/selnetor/ai_assistant/mock_mode";
        private readonly StubSession _session = new();
        private readonly Dictionary<string, object?> _saved = new();
        /// <summary>
        /// A new GUID per instance gives each test its own file.
        /// </summary>
        private readonly string _wavPath = Path.Combine(Path.GetTempPath(), $"selnetor-test-{Guid.NewGuid():N}.wav");

        public async Task InitializeAsync()
        {
            foreach (var key in new[] { OverOverKey, MockModeKey })
                _saved[key] = ConfigManager.Shared.ContainsKey(key) ? ConfigManager.Shared.GetValue<object>(key) : null;
            // Turned off so assistant calls reach the server; AssistantMockModeSendsNothing turns
            // it on for itself.
            ConfigManager.Shared.SetValue(MockModeKey, "false");
            await _session.LoginAsync();
        }

        public Task DisposeAsync()
        {
            foreach (var (key, value) in _saved)
            {
                if (value != null) ConfigManager.Shared.SetValue(key, value);
                else ConfigManager.Shared.RemoveValue(key);
            }
            _session.Dispose();
            File.Delete(_wavPath);
            return Task.CompletedTask;
        }

        /// <summary>
        /// 16 kHz 单声道 16 位 WAV（静音），时长 seconds 秒
        /// </summary>
        private static byte[] Wav(double seconds) => LocalAsrTestData.Wav(16000, 1, seconds, (_, _) => 0);

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public async Task TranscribeReturnsStandInTextAndOverOver(bool overOver)
        {
            ConfigManager.Shared.SetBool(OverOverKey, overOver);
            File.WriteAllBytes(_wavPath, Wav(1.5));

            var response = await QASRService.Shared.TranscribeAudioWithResponseAsync(_wavPath);

            Assert.NotNull(response);
            // The stub divides the WAV data size by the header's byte rate and formats the result
            // as 0.##, so 1.5 s reads "1.5 秒" and 2 s reads "2 秒".
            Assert.Contains("1.5 秒", response!.Text);
            Assert.False(string.IsNullOrEmpty(response.Id));
            // The stub echoes the form's over_over field, so this checks that the setting reaches
            // the request.
            Assert.Equal(overOver, response.OverOver);
        }

        [Fact]
        public async Task WithoutStoredTokenRecognitionRefusesBeforeAnyRequest()
        {
            // 客户端仍带着有效令牌，若真发出请求替身会成功作答；只删配置里的令牌
            ConfigManager.Shared.SetJWTToken(null!);
            File.WriteAllBytes(_wavPath, Wav(1));

            // A missing stored token gives a null result for transcription but an
            // UnauthorizedAccessException for the assistant.
            Assert.Null(await QASRService.Shared.TranscribeAudioWithResponseAsync(_wavPath));
            await Assert.ThrowsAsync<UnauthorizedAccessException>(() => AIAssistantService.Shared.ProcessWithAudioInstructionAsync("wav", Wav(1), "选中的文字"));
        }

        [Theory]
        [InlineData("把这段话改成正式语气")]
        [InlineData(null)]
        public async Task AssistantAnswersFromAudioAndSelectedText(string? selected)
        {
            // The selected! operator lets the null case through; the stub then answers with its
            // text for an instruction with no selection.
            var response = await AIAssistantService.Shared.ProcessWithAudioInstructionAsync("wav", Wav(2), selected!);

            Assert.Contains("2 秒", response.Text);
            if (selected != null) Assert.Contains(selected, response.Text);
            Assert.False(response.OverOver);
        }

        [Fact]
        public async Task AssistantMockModeSendsNothing()
        {
            ConfigManager.Shared.SetJWTToken(null!);
            APIClient.Shared.SetJWTToken(null);
            ConfigManager.Shared.SetValue(MockModeKey, "true");

            var response = await AIAssistantService.Shared.ProcessWithAudioInstructionAsync("wav", Array.Empty<byte>(), "选中的文字");

            // Both tokens are cleared, so any request would fail. An answer that contains the
            // selection and no stub marker must have been built locally.
            Assert.Contains("选中的文字", response.Text);
            Assert.DoesNotContain("替身", response.Text);
        }
    }
}
