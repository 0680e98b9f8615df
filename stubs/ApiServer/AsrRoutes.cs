// 本地替身：实时语音识别服务的 stand-in（见 ../shared/asr-protocol.md），不是真实服务。
// 签名按真实规则校验；识别是替身：文字由收到的 PCM 算出（每句有声音频的时长，按静音分句）。
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

/// <summary>
/// 实时语音识别 websocket 的替身路由
/// </summary>
public static class AsrRoutes
{
    private const int FrameBytes = 3200;      // 100 ms，16 kHz 单声道 16-bit
    private const int VoicedRms = 500;        // 高于此均方根即为有声
    private const int SentenceEndSilenceMs = 500;

    // 仅供测试：最近一次通过签名校验的会话所带的 hotword_list
    private static string _lastHotwordList = "";
    // 仅供测试：下一次握手（HTTP 101 应答）推迟的毫秒数，模拟就绪较慢的连接
    private static int _holdHandshakeMs;
    // 仅供测试：下一次 final=1 应答推迟的毫秒数，模拟迟到的完成回复
    private static int _holdFinalMs;

    /// <summary>
    /// 注册实时识别路由
    /// </summary>
    public static void Map(WebApplication app)
    {
        // 接受的密钥对：环境变量或命令行 --SELNETOR_STUB_ASR_SECRET_ID=... --SELNETOR_STUB_ASR_SECRET_KEY=...
        var secretId = app.Configuration["SELNETOR_STUB_ASR_SECRET_ID"] ?? "stub-secret-id";
        var secretKey = app.Configuration["SELNETOR_STUB_ASR_SECRET_KEY"] ?? "stub-secret-key";

        app.MapGet("/_stub/asr/hotword_list", () => _lastHotwordList);
        app.MapPost("/_stub/asr/hold_handshake/{ms:int}", (int ms) => _holdHandshakeMs = ms);
        app.MapPost("/_stub/asr/hold_final/{ms:int}", (int ms) => _holdFinalMs = ms);

        app.Map("/asr/v2/{appId}", async (HttpContext ctx, string appId) =>
        {
            if (!ctx.WebSockets.IsWebSocketRequest) return Results.BadRequest();
            var q = ctx.Request.Query;
            var signed = string.Join("&", q.Where(p => p.Key != "signature")
                .OrderBy(p => p.Key, StringComparer.Ordinal).Select(p => $"{p.Key}={p.Value}"));
            using var hmac = new HMACSHA1(Encoding.UTF8.GetBytes(secretKey));
            var expected = Convert.ToBase64String(hmac.ComputeHash(
                Encoding.UTF8.GetBytes($"{ctx.Request.Host.Value}{ctx.Request.Path.Value}?{signed}")));
            string voiceId = q["voice_id"].ToString();

            await Task.Delay(Interlocked.Exchange(ref _holdHandshakeMs, 0));
            using var ws = await ctx.WebSockets.AcceptWebSocketAsync();
            string? error = q["secretid"] != secretId || q["signature"] != expected ? "鉴权失败：签名不匹配"
                : !long.TryParse(q["expired"], out var expired) || expired < DateTimeOffset.UtcNow.ToUnixTimeSeconds() ? "鉴权失败：签名已过期"
                : null;
            if (error != null)
            {
                await Send(ws, new { code = 4002, message = error, voice_id = voiceId });
                await ws.CloseOutputAsync(WebSocketCloseStatus.PolicyViolation, "auth", CancellationToken.None);
                return Results.Empty;
            }
            _lastHotwordList = q["hotword_list"].ToString();
            await Send(ws, new { code = 0, message = "success", voice_id = voiceId });
            try { await new Session(ws, voiceId).Run(); }
            catch (WebSocketException) { } // 客户端未完成关闭握手就断开（如程序取消接收后直接丢弃连接）
            return Results.Empty;
        });
    }

    private static Task Send(WebSocket ws, object message) =>
        ws.SendAsync(JsonSerializer.SerializeToUtf8Bytes(message), WebSocketMessageType.Text, true, CancellationToken.None);

    /// <summary>
    /// 一次识别会话：按 100 ms 分帧判断有声/静音，句内推送 slice_type 0/1，静音满 500 ms 推送 2
    /// </summary>
    private sealed class Session(WebSocket ws, string voiceId)
    {
        private readonly List<byte> _pending = new();
        private long _samples;          // 已处理的采样数
        private int _index;
        private bool _inSentence;
        private long _startMs, _lastVoicedMs, _voicedMs;
        private int _messageNo;

        public async Task Run()
        {
            var buffer = new byte[8192];
            var message = new List<byte>();
            while (ws.State == WebSocketState.Open)
            {
                var r = await ws.ReceiveAsync(buffer, CancellationToken.None);
                if (r.MessageType == WebSocketMessageType.Close) return;
                message.AddRange(buffer.Take(r.Count));
                if (!r.EndOfMessage) continue;
                if (r.MessageType == WebSocketMessageType.Binary)
                {
                    _pending.AddRange(message);
                    while (_pending.Count >= FrameBytes)
                    {
                        await Frame(_pending.Take(FrameBytes).ToArray());
                        _pending.RemoveRange(0, FrameBytes);
                    }
                }
                else if (Encoding.UTF8.GetString(message.ToArray()).Contains("\"end\""))
                {
                    if (_pending.Count >= 2) await Frame(_pending.ToArray());
                    if (_inSentence) await Result(2);
                    await Task.Delay(Interlocked.Exchange(ref _holdFinalMs, 0));
                    await Send(ws, new { code = 0, message = "success", voice_id = voiceId, message_id = $"{voiceId}_{_messageNo++}", final = 1 });
                    await ws.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "final", CancellationToken.None);
                    return;
                }
                message.Clear();
            }
        }

        private async Task Frame(byte[] pcm)
        {
            double sum = 0;
            for (int i = 0; i + 1 < pcm.Length; i += 2)
            {
                double v = BitConverter.ToInt16(pcm, i);
                sum += v * v;
            }
            long count = pcm.Length / 2;
            long startMs = _samples / 16, endMs = (_samples + count) / 16;
            _samples += count;

            if (Math.Sqrt(sum / count) >= VoicedRms)
            {
                _voicedMs += endMs - startMs;
                _lastVoicedMs = endMs;
                if (!_inSentence)
                {
                    _inSentence = true;
                    _startMs = startMs;
                    await Result(0);
                }
                else await Result(1);
            }
            else if (_inSentence && endMs - _lastVoicedMs >= SentenceEndSilenceMs)
            {
                await Result(2);
            }
        }

        private async Task Result(int sliceType)
        {
            await Send(ws, new
            {
                code = 0, message = "success", voice_id = voiceId, message_id = $"{voiceId}_{_messageNo++}", final = 0,
                result = new
                {
                    slice_type = sliceType, index = _index, start_time = _startMs, end_time = _lastVoicedMs,
                    voice_text_str = $"语音{_voicedMs}毫秒", word_size = 0, word_list = Array.Empty<object>()
                }
            });
            if (sliceType == 2)
            {
                _inSentence = false;
                _voicedMs = 0;
                _index++;
            }
        }
    }
}
