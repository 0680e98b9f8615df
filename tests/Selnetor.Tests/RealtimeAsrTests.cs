/*
 * Drives TencentASRWebSocketClient and RealtimeASRService against the recognition server named by
 * SELNETOR_ASR_URL. For each test, the constructor saves the three credential keys and writes an
 * app id plus a secret id and key taken from environment variables; Dispose writes the saved
 * values back or removes keys that were absent. ProgramConfig builds the client config from those
 * keys, and SpeechPcm produces tone-and-silence PCM in 100 ms chunks. Recorder gathers client
 * events into lists and TaskCompletionSources, which the tests await with a limit, and StubPost
 * switches the server into delayed behaviours.
 */
using selnetor.Core.AudioManager;
using selnetor.Core.ConfigManager;
using selnetor.Core.RecognitionService;
using selnetor.Models;
using selnetor.Services.HotwordService;
using Xunit;
using static selnetor.Models.TencentASRConnectionState;

namespace Selnetor.Tests
{
    /// <summary>
    /// 实时识别客户端经 .ci/run 启动的替身服务（SELNETOR_ASR_URL）运行
    /// </summary>
    public class RealtimeAsrTests : IDisposable
    {
        /// <summary>
        /// Upper bound on every awaited event, so a missing event fails the test instead of hanging
        /// it.
        /// </summary>
        private static readonly TimeSpan Timeout = TimeSpan.FromSeconds(10);
        private static readonly string[] Keys =
        {
            ConfigManager.SettingsKeys.TencentCloud.APP_ID,
            ConfigManager.SettingsKeys.TencentCloud.SECRET_ID,
            ConfigManager.SettingsKeys.TencentCloud.SECRET_KEY
        };
        private readonly ConfigManager _config = ConfigManager.Shared;
        /// <summary>
        /// Null marks a key that was absent, so Dispose removes it instead of writing it.
        /// </summary>
        private readonly Dictionary<string, string?> _saved = new();

        public RealtimeAsrTests()
        {
            foreach (var key in Keys) _saved[key] = _config.ContainsKey(key) ? _config.GetString(key) : null;
            _config.SetTencentCloudAppId("1300000000");
            _config.SetTencentCloudSecretId(Env("SELNETOR_STUB_ASR_SECRET_ID"));
            _config.SetTencentCloudSecretKey(Env("SELNETOR_STUB_ASR_SECRET_KEY"));
        }

        public void Dispose()
        {
            foreach (var (key, value) in _saved)
            {
                if (value == null) _config.RemoveValue(key); else _config.SetString(key, value);
            }
        }

        [Fact]
        public async Task SessionGivesResultsInIndexOrderCompletesAndDoesNotReconnectAfterServerClose()
        {
            using var client = new TencentASRWebSocketClient(ProgramConfig());
            var rec = new Recorder(client);

            Assert.True(await client.ConnectAsync());
            // Audio is only sent once the client reports Ready.
            await rec.Ready.Task.WaitAsync(Timeout);
            foreach (var chunk in SpeechPcm()) Assert.True(await client.SendAudioDataAsync(chunk));
            Assert.True(await client.SendEndMarkerAsync());
            // Completed carries the result count at the moment of completion; comparing it with
            // the final count shows no result arrived afterwards.
            var resultsAtCompletion = await rec.Completed.Task.WaitAsync(Timeout);
            await rec.Closed.Task.WaitAsync(Timeout);
            // Waiting 2.5 s gives any reconnect time to add a Connecting state to the list.
            await Task.Delay(2500); // 首次重连会在 2 s 后

            // One pass through the states, with no reconnect after the server closed.
            Assert.Equal(new[] { Connecting, Connected, Ready, Disconnected }, rec.States);
            var results = rec.Results;
            Assert.Equal(results.Count, resultsAtCompletion);
            // Indexes must already arrive in ascending order.
            Assert.Equal(results.Select(r => r.Index).Order(), results.Select(r => r.Index));
            // Two tones give two segments, indexed 0 and 1, each started exactly once.
            Assert.Equal(new[] { 0, 1 }, results.Where(r => r.SliceType == TencentASRResultType.SegmentStart).Select(r => r.Index));
            Assert.Contains(results, r => r.SliceType == TencentASRResultType.SegmentProgress);
            Assert.Equal(new[] { "语音600毫秒", "语音1000毫秒" },
                results.Where(r => r.SliceType == TencentASRResultType.SegmentEnd).Select(r => r.VoiceTextStr));
            Assert.Equal(TencentASRResultType.SegmentEnd, results[^1].SliceType);
        }

        [Fact]
        public async Task WrongSecretKeyIsFatalAndEndsTheSessionWithoutReconnect()
        {
            // A secret key that differs from the server's makes it reject the session after the
            // socket opens, so Ready never appears.
            _config.SetTencentCloudSecretKey("wrong-secret-key");
            using var client = new TencentASRWebSocketClient(ProgramConfig());
            var rec = new Recorder(client);

            Assert.True(await client.ConnectAsync());
            await rec.Closed.Task.WaitAsync(Timeout);
            await Task.Delay(2500);

            // A single fatal error with a positive code, and a state list that ends without Ready
            // or a second Connecting.
            var error = Assert.Single(rec.Errors);
            Assert.True(error.IsFatal);
            Assert.True(error.Code > 0);
            Assert.Equal(new[] { Connecting, Connected, Disconnected }, rec.States);
        }

        [Fact]
        public async Task CachedHotwordsAreSignedAndSent()
        {
            // Logs in a fresh session for the hotword service; disposing it ends that session when
            // the test returns.
            using var session = await new StubSession().LoginAsync();
            var hotwords = HotwordService.Shared;
            await hotwords.GetHotwordListAsync(); // 新用户：缓存随之清空
            await hotwords.AddHotwordAsync("腕表", 5);
            await hotwords.AddHotwordAsync("Selnetor", 8);
            try
            {
                using var client = new TencentASRWebSocketClient(ProgramConfig());
                var rec = new Recorder(client);
                Assert.True(await client.ConnectAsync());
                await rec.Ready.Task.WaitAsync(Timeout); // 带热词的签名通过了替身的校验

                using var http = new HttpClient();
                // The WebSocket address switched to http, plus a route that returns the hotword
                // list the server received.
                var url = Env("SELNETOR_ASR_URL").Replace("ws://", "http://") + "/_stub/asr/hotword_list";
                // Both cached words, in insertion order, with their weights.
                Assert.Equal("腕表|5,Selnetor|8", await http.GetStringAsync(url));
                await client.DisconnectAsync();
            }
            finally
            {
                // Deleting in finally removes the words for later tests even when an assertion
                // fails.
                await hotwords.DeleteHotwordAsync("腕表", 5);
                await hotwords.DeleteHotwordAsync("Selnetor", 8);
            }
        }

        [Fact]
        public async Task RealtimeServiceStartAndStopCompleteAndReturnToIdle()
        {
            using var service = new RealtimeASRService(ProgramConfig());
            var states = new List<RealtimeRecognitionState>();
            // RunContinuationsAsynchronously keeps awaiting code off the thread that raises the
            // event.
            var idle = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
            var completed = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
            // The list is locked because state events can be raised from threads other than the
            // test's.
            service.StateChanged += (_, s) => { lock (states) states.Add(s); if (s == RealtimeRecognitionState.Idle) idle.TrySetResult(); };
            service.RecognitionCompleted += (_, text) => completed.TrySetResult(text);

            Assert.True(await service.StartRealtimeRecognitionAsync());
            // 这里打不开麦克风：像录音设备那样经 AudioRecorder 的回调交出 PCM
            foreach (var chunk in SpeechPcm())
            {
                // Each 100 ms chunk is followed by a 20 ms pause.
                AudioRecorder.Shared.AudioSamplesReceived?.Invoke(chunk);
                await Task.Delay(20);
            }
            Assert.True(await service.StopRealtimeRecognitionAsync());

            // The completed text joins both segment results in recording order.
            Assert.Equal("语音600毫秒语音1000毫秒", await completed.Task.WaitAsync(Timeout));
            await idle.Task.WaitAsync(Timeout);
            Assert.Equal(new[] { RealtimeRecognitionState.Recording, RealtimeRecognitionState.Recognizing,
                RealtimeRecognitionState.Completed, RealtimeRecognitionState.Idle }, states);
        }

        [Fact]
        public async Task AudioHeldDuringASlowConnectIsSentInRecordingOrderBeforeTheEndMarker()
        {
            // Asks the server to hold the handshake for 800 ms, so audio is captured before the
            // connection is ready.
            await StubPost("hold_handshake/800");
            using var service = new RealtimeASRService(ProgramConfig());
            var completed = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
            service.RecognitionCompleted += (_, text) => completed.TrySetResult(text);

            // Deliberately not awaited: chunks are fed while the connection is still being made,
            // and start is awaited only after stop.
            var start = service.StartRealtimeRecognitionAsync();
            // 两句话每 50 ms 交出一块，在连接就绪后不久说完并松开：此时缓存还没发完
            foreach (var chunk in SpeechPcm((200, false), (200, true), (500, false), (800, true), (200, false)))
            {
                // 1.9 s of audio in 19 chunks of 100 ms, handed over every 50 ms, which is faster
                // than real time, so buffered chunks are still pending when stop is called.
                AudioRecorder.Shared.AudioSamplesReceived?.Invoke(chunk);
                await Task.Delay(50);
            }
            Assert.True(await service.StopRealtimeRecognitionAsync());
            Assert.True(await start);

            // Both tone results in order show the held chunks were sent ahead of the end marker.
            Assert.Equal("语音200毫秒语音800毫秒", await completed.Task.WaitAsync(Timeout));
        }

        [Fact]
        public async Task FinalArrivingAfterTheCompletionTimeoutDoesNotCompleteAgain()
        {
            // Holds the final result for 3.5 s, which is longer than the completion timeout.
            await StubPost("hold_final/3500"); // 完成超时为 3 s
            using var service = new RealtimeASRService(ProgramConfig());
            var completions = new List<string>();
            var idle = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
            service.StateChanged += (_, s) => { if (s == RealtimeRecognitionState.Idle) idle.TrySetResult(); };
            // Collects every completion instead of only the first, so a second one would be
            // caught.
            service.RecognitionCompleted += (_, text) => { lock (completions) completions.Add(text); };

            Assert.True(await service.StartRealtimeRecognitionAsync());
            foreach (var chunk in SpeechPcm())
            {
                AudioRecorder.Shared.AudioSamplesReceived?.Invoke(chunk);
                await Task.Delay(20);
            }
            Assert.True(await service.StopRealtimeRecognitionAsync());

            await idle.Task.WaitAsync(Timeout); // 超时完成 1 s 后断开，迟到的 final 在这之前
            // Exactly one completion, carrying the text of both segments.
            Assert.Equal(new[] { "语音600毫秒语音1000毫秒" }, completions);
        }

        [Fact]
        public async Task NoReconnectAfterADisconnectDuringTheRetryWaitOrADisposeWhileConnected()
        {
            // 未配置 AppId：握手地址无此路由，连接失败后排定 2 s 后重连，等待期间主动断开
            var config = ProgramConfig();
            config.AppId = "";
            using var waiting = new TencentASRWebSocketClient(config);
            var waitingRec = new Recorder(waiting);
            // ConnectAsync reports false, and DisconnectAsync during the retry wait must cancel
            // the scheduled reconnect.
            Assert.False(await waiting.ConnectAsync());
            await waiting.DisconnectAsync();

            var disposed = new TencentASRWebSocketClient(ProgramConfig());
            var disposedRec = new Recorder(disposed);
            Assert.True(await disposed.ConnectAsync());
            await disposedRec.Ready.Task.WaitAsync(Timeout);
            // Disposed explicitly, not by using, so it happens while the client is connected; its
            // states must end at Disconnected with no reconnect.
            disposed.Dispose();

            // One 2.5 s wait covers the retry delay of both clients.
            await Task.Delay(2500);
            Assert.Equal(new[] { Connecting, Disconnected }, waitingRec.States);
            Assert.Equal(new[] { Connecting, Connected, Ready, Disconnected }, disposedRec.States);
        }

        /// <summary>
        /// 替身的测试专用路由
        /// </summary>
        private static async Task StubPost(string route)
        {
            using var http = new HttpClient();
            // Same host as the WebSocket URL, switched to http.
            var url = Env("SELNETOR_ASR_URL").Replace("ws://", "http://") + "/_stub/asr/" + route;
            (await http.PostAsync(url, null)).EnsureSuccessStatusCode();
        }

        /// <summary>
        /// 与 WpfHotkeyService 一样从配置读出凭证
        /// </summary>
        private TencentASRConfig ProgramConfig() => new()
        {
            AppId = _config.GetTencentCloudAppId(),
            SecretId = _config.GetTencentCloudSecretId(),
            SecretKey = _config.GetTencentCloudSecretKey()
        };

        private static string Env(string name) =>
            Environment.GetEnvironmentVariable(name) ?? throw new InvalidOperationException($"{name} 未设置，请用 .ci/run 运行");

        /// <summary>
        /// 16 kHz 单声道 16 位 PCM（默认 0.6 s 与 1 s 的音调，中间 0.7 s 静音），按 100 ms 一块交出
        /// </summary>
        private static List<byte[]> SpeechPcm(params (int Ms, bool Tone)[] parts)
        {
            // Default: 200 ms silence, 600 ms tone, 700 ms silence, 1000 ms tone and 200 ms
            // silence, which is 2.7 s or 27 chunks.
            if (parts.Length == 0) parts = new[] { (200, false), (600, true), (700, false), (1000, true), (200, false) };
            var pcm = new List<byte>();
            foreach (var (ms, tone) in parts)
            {
                // 16 samples per millisecond at 16 kHz. Tones are 440 Hz at 30% of full scale, and
                // silence is zero.
                for (int i = 0; i < ms * 16; i++)
                    pcm.AddRange(BitConverter.GetBytes((short)(tone ? short.MaxValue * 0.3 * Math.Sin(2 * Math.PI * 440 * i / 16000.0) : 0)));
            }
            // 3200 bytes is 1600 16-bit samples, which is 100 ms; the last chunk is shorter when
            // the total is not a multiple of that.
            return pcm.Chunk(3200).ToList();
        }

        private sealed class Recorder
        {
            /// <summary>
            /// Each list is appended under its own lock from the client's event handlers.
            /// </summary>
            public readonly List<TencentASRConnectionState> States = new();
            public readonly List<TencentASRResult> Results = new();
            public readonly List<TencentASRError> Errors = new();
            public readonly TaskCompletionSource Ready = new(TaskCreationOptions.RunContinuationsAsynchronously);
            public readonly TaskCompletionSource Closed = new(TaskCreationOptions.RunContinuationsAsynchronously);
            /// <summary>完成时已收到的结果数</summary>
            public readonly TaskCompletionSource<int> Completed = new(TaskCreationOptions.RunContinuationsAsynchronously);

            public Recorder(TencentASRWebSocketClient client)
            {
                // Subscribed in the constructor, before any ConnectAsync, so the first Connecting
                // state is captured.
                client.ConnectionStateChanged += (_, s) =>
                {
                    lock (States) States.Add(s);
                    if (s == TencentASRConnectionState.Ready) Ready.TrySetResult();
                    if (s == Disconnected) Closed.TrySetResult();
                };
                client.ResultReceived += (_, r) => { lock (Results) Results.Add(r); };
                client.ErrorOccurred += (_, e) => { lock (Errors) Errors.Add(e); };
                // Captures how many results had arrived at completion, so later arrivals show up
                // as a mismatch in the tests.
                client.RecognitionCompleted += (_, _) => Completed.TrySetResult(Results.Count);
            }
        }
    }
}
