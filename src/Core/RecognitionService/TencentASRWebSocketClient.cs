/*
 * Streams 16 kHz PCM audio to Tencent Cloud's real-time speech recognition over a WebSocket and
 * raises events for results, completion, errors and state changes. ConnectAsync opens a signed
 * URL, then starts a background receive loop and a heartbeat timer that fires every 30 seconds.
 * Callers send binary audio with SendAudioDataAsync and finish with SendEndMarkerAsync, which only
 * sends once the first successful server message has moved the state to Ready. The receive loop
 * puts fragmented frames back together, parses each text message as JSON and turns both v1 results
 * and v2 sentences into TencentASRResult events. Connection failures, unexpected drops and stalled
 * connections lead to AutoReconnect, with up to three attempts in a row and growing delays, unless
 * the session has already ended or the caller has disconnected.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using selnetor.Models;
using selnetor.Utils.Logger;
using ILogger = selnetor.Utils.Logger.ILogger;

namespace selnetor.Core.RecognitionService
{
    /// <summary>
    /// 腾讯云实时语音识别 WebSocket 客户端
    /// 
    /// 音频数据格式：
    /// - 格式: PCM
    /// - 采样率: 16kHz
    /// - 声道: 单声道
    /// - 位深: 16-bit
    /// </summary>
    public class TencentASRWebSocketClient : IDisposable
    {
        private static readonly ILogger Logger = selnetor.Utils.Logger.LoggerFactory.GetLogger("TencentASR");

        private readonly TencentASRConfig _config;
        /// <summary>
        /// Replaced on every connect; the previous socket is disposed first.
        /// </summary>
        private ClientWebSocket _webSocket;
        /// <summary>
        /// One source per connection; cancelling it stops the receive loop and pending sends, and
        /// AutoReconnect checks it after its delay.
        /// </summary>
        private CancellationTokenSource _cancellationTokenSource;
        private TencentASRConnectionState _connectionState;
        private readonly object _stateLock = new object();

        /// <summary>
        /// Reset to zero only after a connection opens, so failed attempts in a row add up toward
        /// MaxReconnectAttempts.
        /// </summary>
        private int _reconnectAttempts;
        private const int MaxReconnectAttempts = 3;
        /// <summary>
        /// The delay grows with the attempt number: 2000, 4000 and then 6000 ms.
        /// </summary>
        private const int ReconnectDelayMs = 2000;
        private System.Threading.Timer _heartbeatTimer;
        /// <summary>
        /// Refreshed by each successful send and each complete received message; CheckHeartbeat
        /// measures the silence from it.
        /// </summary>
        private DateTime _lastMessageTime = DateTime.Now;
        private bool _disposed;
        /// <summary>
        /// 收到 final=1 或错误码后置位：此后服务端关闭连接即会话结束，不重连
        /// </summary>
        private bool _sessionEnded;

        /// <summary>
        /// 连接状态变更事件
        /// </summary>
        public event EventHandler<TencentASRConnectionState> ConnectionStateChanged;

        /// <summary>
        /// 识别结果接收事件
        /// </summary>
        public event EventHandler<TencentASRResult> ResultReceived;

        /// <summary>
        /// 识别完成事件（收到final=1时触发）
        /// </summary>
        public event EventHandler<bool> RecognitionCompleted;

        /// <summary>
        /// 错误发生事件
        /// </summary>
        public event EventHandler<TencentASRError> ErrorOccurred;

        /// <summary>
        /// 当前连接状态
        /// </summary>
        public TencentASRConnectionState ConnectionState
        {
            get
            {
                lock (_stateLock)
                {
                    return _connectionState;
                }
            }
            // Only a real change raises ConnectionStateChanged, and handlers run inside _stateLock
            // on the thread that made the change.
            private set
            {
                lock (_stateLock)
                {
                    if (_connectionState != value)
                    {
                        _connectionState = value;
                        ConnectionStateChanged?.Invoke(this, value);
                        Logger.LogDebug($"ASR连接状态变更: {value}");
                    }
                }
            }
        }

        /// <summary>
        /// 是否已连接
        /// </summary>
        public bool IsConnected => ConnectionState == TencentASRConnectionState.Connected ||
                                   ConnectionState == TencentASRConnectionState.Ready;

        /// <summary>
        /// 初始化ASR客户端
        /// </summary>
        /// <param name="config">ASR配置</param>
        public TencentASRWebSocketClient(TencentASRConfig config)
        {
            _config = config ?? throw new ArgumentNullException(nameof(config));
        }

        /// <summary>
        /// 连接到腾讯云ASR服务
        /// </summary>
        public async Task<bool> ConnectAsync()
        {
            try
            {
                // Connected or Ready returns at once without a new socket, even when the socket
                // has stalled; the heartbeat handles that case by aborting.
                if (IsConnected)
                {
                    Logger.LogWarning("ASR WebSocket已经连接");
                    return true;
                }

                ConnectionState = TencentASRConnectionState.Connecting;

                _webSocket?.Dispose();
                _webSocket = new ClientWebSocket();
                _cancellationTokenSource?.Dispose();
                _cancellationTokenSource = new CancellationTokenSource();
                // Cleared for each new connection, so a drop on this connection reconnects again
                // until a final result or error code arrives.
                _sessionEnded = false;

                var uri = BuildWebSocketUrl();
                Logger.LogDebug($"连接ASR服务: {uri.GetLeftPart(UriPartial.Path)}");

                await _webSocket.ConnectAsync(uri, _cancellationTokenSource.Token);

                ConnectionState = TencentASRConnectionState.Connected;
                // ReceiveLoop reads the token source field on each pass rather than capturing this
                // token.
                _ = Task.Run(ReceiveLoop, _cancellationTokenSource.Token);
                StartHeartbeat();

                // Reset only after the socket is open and the loop and heartbeat have started.
                _reconnectAttempts = 0;
                Logger.LogDebug("ASR WebSocket连接成功，启动接收循环与心跳");
                return true;
            }
            catch (Exception ex)
            {
                Logger.LogError("ASR WebSocket连接失败: " + ex.Message);
                ConnectionState = TencentASRConnectionState.Disconnected;
                // A failed connect, including one started by AutoReconnect, schedules the next
                // attempt itself: initial failure, then retries after 2 s, 4 s and 6 s, and if the
                // third retry also fails, the fourth AutoReconnect call reports a fatal error
                // instead of retrying.
                _ = Task.Run(AutoReconnect);
                return false;
            }
        }

        /// <summary>
        /// 断开连接
        /// </summary>
        public async Task DisconnectAsync()
        {
            try
            {
                // Disconnected is set before the cancel, so the receive loop's finally block sees
                // it and does not schedule a reconnect.
                ConnectionState = TencentASRConnectionState.Disconnected;

                _heartbeatTimer?.Dispose();
                _heartbeatTimer = null;

                // CloseAsync below uses CancellationToken.None, so this cancel does not abort the
                // close handshake.
                _cancellationTokenSource?.Cancel();

                if (_webSocket?.State == WebSocketState.Open)
                {
                    await _webSocket.CloseAsync(WebSocketCloseStatus.NormalClosure,
                                               "主动断开", CancellationToken.None);
                }

                Logger.LogDebug("ASR WebSocket连接已断开");
            }
            catch (Exception ex)
            {
                Logger.LogError("断开ASR WebSocket连接时出错: " + ex.Message);
            }
        }

        /// <summary>
        /// 发送音频数据
        /// </summary>
        /// <param name="audioData">PCM音频数据（16kHz, 单声道, 16-bit）</param>
        /// <returns>是否发送成功</returns>
        public async Task<bool> SendAudioDataAsync(byte[] audioData)
        {
            try
            {
                // Both the tracked state and the socket's own state must allow sending; otherwise
                // it returns false without raising an error.
                if (!IsConnected || _webSocket?.State != WebSocketState.Open)
                {
                    Logger.LogWarning("WebSocket未连接，无法发送音频数据");
                    return false;
                }

                var buffer = new ArraySegment<byte>(audioData);
                // Each call sends exactly one complete binary message, so the caller decides how
                // the audio is split into chunks.
                await _webSocket.SendAsync(buffer, WebSocketMessageType.Binary, true, _cancellationTokenSource.Token);

                _lastMessageTime = DateTime.Now;
                return true;
            }
            catch (Exception ex)
            {
                Logger.LogError("发送音频数据失败: " + ex.Message);
                // A failed send is reported as fatal with code -1, but it does not change the
                // state or start a reconnect here.
                OnError(new TencentASRError { Code = -1, Message = ex.Message, IsFatal = true });
                return false;
            }
        }

        /// <summary>
        /// 发送结束标记
        /// </summary>
        public async Task<bool> SendEndMarkerAsync()
        {
            // Ready is reached only after a successful server message on this connection, so an
            // end marker sent right after connecting returns false without sending.
            if (ConnectionState != TencentASRConnectionState.Ready ||
                _webSocket == null || _webSocket.State != WebSocketState.Open)
            {
                return false;
            }

            try
            {
                var endMsg = "{\"type\": \"end\"}";
                var data = Encoding.UTF8.GetBytes(endMsg);
                var buffer = new ArraySegment<byte>(data);
                await _webSocket.SendAsync(buffer, WebSocketMessageType.Text, true, _cancellationTokenSource.Token);
                return true;
            }
            catch (Exception ex)
            {
                Logger.LogError("发送结束标记失败: " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// 构建WebSocket连接URL（根据官方文档）
        /// 签名规则：HMAC-SHA1，签名在URL末尾
        /// </summary>
        private Uri BuildWebSocketUrl()
        {
            // A new voice id is generated for each connection, reconnects included.
            var voiceId = TencentASRVoiceIdGenerator.Generate();
            var url = TencentASRSignature.BuildWebSocketUrl(_config, voiceId);
            Logger.LogDebug($"构建WebSocket连接URL完成: {url.GetLeftPart(UriPartial.Path)}");
            return url;
        }

        /// <summary>
        /// 接收消息循环
        /// </summary>
        private async Task ReceiveLoop()
        {
            // Reads arrive in chunks of at most 4096 bytes and collect in messageBuffer until
            // EndOfMessage, so a 10000-byte message takes at least three reads.
            var buffer = new byte[4096];
            var messageBuffer = new List<byte>();

            try
            {
                while (_webSocket.State == WebSocketState.Open &&
                       !_cancellationTokenSource.Token.IsCancellationRequested)
                {
                    var result = await _webSocket.ReceiveAsync(new ArraySegment<byte>(buffer),
                                                              _cancellationTokenSource.Token);

                    if (result.MessageType == WebSocketMessageType.Close)
                    {
                        Logger.LogWarning("服务器主动关闭WebSocket连接");
                        break;
                    }

                    messageBuffer.AddRange(buffer.Take(result.Count));

                    if (result.EndOfMessage)
                    {
                        // Complete binary messages are dropped; only text is parsed.
                        if (result.MessageType == WebSocketMessageType.Text)
                        {
                            var message = Encoding.UTF8.GetString(messageBuffer.ToArray());
                            await ProcessTextMessage(message);
                        }

                        messageBuffer.Clear();
                        // Only complete messages refresh the heartbeat time, so a message that
                        // stays partial counts as silence.
                        _lastMessageTime = DateTime.Now;
                    }
                }
            }
            catch (OperationCanceledException)
            {
                // Cancellation comes from a disconnect or dispose and raises no error event.
                Logger.LogDebug("接收循环被取消");
            }
            catch (Exception ex)
            {
                Logger.LogError("接收消息时出错: " + ex.Message);
                OnError(new TencentASRError { Code = -1, Message = ex.Message, IsFatal = true });
            }
            finally
            {
                // Any exit other than an explicit disconnect, such as a server close, a receive
                // error or a disposed socket, schedules a reconnect, unless the session already
                // ended with the final result or an error: then the close ends the session.
                if (ConnectionState != TencentASRConnectionState.Disconnected)
                {
                    ConnectionState = TencentASRConnectionState.Disconnected;
                    if (_sessionEnded)
                    {
                        // The heartbeat stops here because no reconnect follows an ended session.
                        _heartbeatTimer?.Dispose();
                        _heartbeatTimer = null;
                    }
                    else
                    {
                        _ = Task.Run(AutoReconnect);
                    }
                }
            }
        }

        /// <summary>
        /// 处理文本消息
        /// </summary>
        private async Task ProcessTextMessage(string message)
        {
            try
            {
                var msgLen = message?.Length ?? 0;
                var preview = TruncateForLog(message, 500);
                Logger.LogDebug($"收到ASR消息: len={msgLen}, text='{preview}'");

                // Malformed JSON, a null message or one that parses to null ends up in the catch
                // below as a non-fatal error with code -1.
                var response = JsonConvert.DeserializeObject<TencentASRResponse>(message);

                // Any non-zero code is fatal and ends the session; an error message carries no
                // result and does not move the state to Ready.
                if (response.Code != 0)
                {
                    _sessionEnded = true;
                    var error = new TencentASRError
                    {
                        Code = response.Code,
                        Message = response.Message,
                        IsFatal = true
                    };
                    OnError(error);
                    return;
                }

                // Only the first successful message changes the state; later ones leave Ready as
                // it is.
                if (ConnectionState == TencentASRConnectionState.Connected)
                {
                    ConnectionState = TencentASRConnectionState.Ready;
                }

                // A v1 result takes precedence, so a message carrying both forms raises only the
                // v1 event.
                if (response.Result != null)
                {
                    var textLength = response.Result.VoiceTextStr?.Length ?? 0;
                    Logger.LogDebug($"识别结果[V1]: len={textLength}, type={response.Result.SliceType}, text='{TruncateForLog(response.Result.VoiceTextStr, 200)}'");
                    ResultReceived?.Invoke(this, response.Result);
                }
                else if (response.Sentences != null)
                {
                    // A v2 sentence of either SentenceType carries finished text, so it ends its segment.
                    var result = new TencentASRResult
                    {
                        Index = response.Sentences.SentenceId,
                        SliceType = TencentASRResultType.SegmentEnd,
                        VoiceTextStr = response.Sentences.ActualText,
                        StartTime = response.Sentences.StartTime,
                        EndTime = response.Sentences.EndTime
                    };

                    var textLength = result.VoiceTextStr?.Length ?? 0;
                    Logger.LogDebug($"识别结果[V2]: len={textLength}, type={result.SliceType}, text='{TruncateForLog(result.VoiceTextStr, 200)}'");
                    ResultReceived?.Invoke(this, result);
                }

                // Checked after the results, so the final text is delivered before
                // RecognitionCompleted fires.
                if (response.IsFinal)
                {
                    _sessionEnded = true;
                    Logger.LogDebug("收到最终结果标志，触发 RecognitionCompleted 事件");
                    RecognitionCompleted?.Invoke(this, true);
                }
            }
            catch (Exception ex)
            {
                Logger.LogError("处理ASR消息失败: " + ex.Message);
                OnError(new TencentASRError { Code = -1, Message = ex.Message, IsFatal = false });
            }
        }

        /// <summary>
        /// 启动心跳检测
        /// </summary>
        private void StartHeartbeat()
        {
            Logger.LogDebug("启动 WebSocket 心跳检测");
            // 重连后换新定时器，旧的先释放，免得几个定时器同时排定重连
            _heartbeatTimer?.Dispose();
            // A 30-second period against the 60-second limit below means a stall is noticed
            // somewhere between about 60 and 90 seconds after the last message.
            _heartbeatTimer = new System.Threading.Timer(
                CheckHeartbeat,
                null,
                TimeSpan.FromSeconds(30),  // 首次 30s
                TimeSpan.FromSeconds(30)  // 每 30s
            );
        }

        /// <summary>
        /// 检查心跳
        /// </summary>
        private void CheckHeartbeat(object state)
        {
            try
            {
                var timeSinceLastMessage = DateTime.Now - _lastMessageTime;
                if (timeSinceLastMessage.TotalSeconds > 60)
                {
                    Logger.LogWarning("WebSocket连接心跳超时，准备重连");
                    // The stalled socket still counts as connected, so a connect would return at
                    // once. Aborting it ends the receive loop, whose finally block schedules the
                    // reconnect as for any dropped connection.
                    _webSocket?.Abort();
                }
                else
                {
                    Logger.LogDebug($"心跳正常，距上次消息 {timeSinceLastMessage.TotalSeconds:F1}s");
                }
            }
            catch (Exception ex)
            {
                Logger.LogError("心跳检查失败: " + ex.Message);
            }
        }

        /// <summary>
        /// 自动重连
        /// </summary>
        private async Task AutoReconnect()
        {
            // The limit counts attempts since the last successful connect, not over the client's
            // lifetime.
            if (_reconnectAttempts >= MaxReconnectAttempts)
            {
                Logger.LogError($"达到最大重连次数({MaxReconnectAttempts})，停止重连");
                OnError(new TencentASRError
                {
                    Code = -1,
                    Message = "连接失败，已达到最大重连次数",
                    IsFatal = true
                });
                return;
            }

            // Incremented before the delay, so attempt n waits n × 2000 ms.
            _reconnectAttempts++;
            Logger.LogDebug($"第{_reconnectAttempts}次重连ASR服务，延迟 {ReconnectDelayMs * _reconnectAttempts}ms...");

            // 等待期间调用方主动断开或释放（取消了本次连接的令牌）时不再重连
            var token = _cancellationTokenSource.Token;
            await Task.Delay(ReconnectDelayMs * _reconnectAttempts);
            if (token.IsCancellationRequested) return;
            // A failure here schedules the next attempt from ConnectAsync's catch block.
            await ConnectAsync();
        }

        /// <summary>
        /// 触发错误事件
        /// </summary>
        private void OnError(TencentASRError error)
        {
            Logger.LogError($"ASR错误 - Code: {error.Code}, Message: {error.Message}, Fatal: {error.IsFatal}");
            // Handlers run on whichever thread reported the error: the caller, the receive loop or
            // a timer thread.
            ErrorOccurred?.Invoke(this, error);
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            if (_disposed) return;

            if (disposing)
            {
                // Like DisconnectAsync, Disconnected is set before the cancel, so the receive
                // loop's finally block does not schedule a reconnect on a disposed client.
                ConnectionState = TencentASRConnectionState.Disconnected;
                _heartbeatTimer?.Dispose();
                // The token is cancelled before the socket is disposed, so a pending receive ends
                // through cancellation, and AutoReconnect skips its connect after the delay.
                _cancellationTokenSource?.Cancel();
                _cancellationTokenSource?.Dispose();
                _webSocket?.Dispose();
            }

            // Later Dispose calls return at once.
            _disposed = true;
        }

        /// <summary>
        /// 截断日志文本
        /// </summary>
        private static string TruncateForLog(string text, int maxLen)
        {
            // Null becomes an empty string, and longer text is cut: with maxLen 500, a
            // 600-character text logs as its first 500 characters plus an ellipsis.
            if (string.IsNullOrEmpty(text)) return text ?? string.Empty;
            if (text.Length <= maxLen) return text;
            return text.Substring(0, maxLen) + "…";
        }
    }
}
