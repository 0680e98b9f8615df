/*
 * Runs one streaming speech-recognition session at a time. Start sets the state to Recording,
 * starts the shared recorder and connects the WebSocket client at the same time. Microphone chunks
 * wait in a queue until the connection is up, are sent in order by FlushAudioCache, and after that
 * go straight to the socket. Stop switches to Recognizing, waits for the queue to empty, sends the
 * end marker and arms a completion timer. The session completes either from the client's
 * completion callback or from that timer, and a background task disconnects and returns to Idle
 * one second later. Result callbacks merge text segments by index into the current text.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using selnetor.Models;
using selnetor.Utils.Logger;
using selnetor.Core.AudioManager;
using Timer = System.Threading.Timer;

namespace selnetor.Core.RecognitionService
{
    /// <summary>
    /// 实时语音识别服务，基于腾讯云 ASR WebSocket API
    /// 支持边录边识别，实时反馈识别结果
    /// </summary>
    public class RealtimeASRService : IDisposable
    {
        private static readonly ILogger Logger = LoggerFactory.GetLogger("RealtimeASR");

        // 核心组件
        private readonly TencentASRConfig _config;
        /// <summary>
        /// Created once in the constructor and reused across sessions; each session connects it in
        /// Start, and it is disconnected after completion or on cancel.
        /// </summary>
        private TencentASRWebSocketClient? _webSocketClient;
        /// <summary>
        /// Process-wide recorder from AudioRecorder.Shared; this class only starts and stops
        /// streaming and subscribes to samples, so Dispose unsubscribes rather than disposing it.
        /// </summary>
        private AudioRecorder? _audioRecorder;

        // 状态管理
        private RealtimeRecognitionState _currentState = RealtimeRecognitionState.Idle;
        /// <summary>
        /// Guards only _currentState; StateChanged handlers are invoked while this lock is held.
        /// </summary>
        private readonly object _stateLock = new object();
        /// <summary>
        /// Keyed by result Index, so a later result for the same index replaces its text instead of
        /// appending. Example: index 0 "你", then index 0 "你好", then index 1 "世界" combine to "你好世界".
        /// </summary>
        private readonly Dictionary<int, string> _recognitionSegments = new Dictionary<int, string>();
        /// <summary>
        /// Latest join of all segments, including ones that have not ended yet.
        /// </summary>
        private string _currentText = "";
        /// <summary>
        /// Updated on each SegmentEnd result and overwritten with the chosen text at completion.
        /// </summary>
        private string _finalText = "";
        /// <summary>
        /// Set by the completion callback; the completion timer checks it so it does not complete
        /// the session a second time.
        /// </summary>
        private bool _recognitionCompletedViaCallback = false;
        
        // 音频缓存机制
        private readonly Queue<byte[]> _audioCache = new Queue<byte[]>();
        /// <summary>
        /// Guards _audioCache and _isCachingAudio together, so checking the flag and enqueueing a
        /// chunk are one atomic step.
        /// </summary>
        private readonly object _cacheLock = new object();
        /// <summary>
        /// True from recorder start until FlushAudioCache finds the queue empty; while it is true,
        /// incoming chunks are queued instead of being sent.
        /// </summary>
        private bool _isCachingAudio = false;

        // 超时控制
        private Timer? _completionTimer;
        /// <summary>
        /// One-shot timer, armed after a successful start, that calls StopRealtimeRecognitionAsync.
        /// </summary>
        private Timer? _recordingTimeoutTimer;
        /// <summary>
        /// A new source is created for each Start; completion captures its token so a delayed
        /// disconnect is skipped if CancelRecognitionAsync ran in the meantime.
        /// </summary>
        private CancellationTokenSource? _cancellationTokenSource;

        // 配置参数
        private const int CompletionTimeoutMs = 3000; // 识别完成超时
        /// <summary>
        /// 50 s, counted from when StartRecordingTimeout runs, that is, after the connection and
        /// the flush, not from when the microphone started.
        /// </summary>
        private const int MaxRecordingDurationMs = 50000; // 最大录音时长
        /// <summary>
        /// Pause after each cached chunk during the flush, and the polling interval while Stop
        /// waits for the flush.
        /// </summary>
        private const int AudioChunkIntervalMs = 40; // 音频发送模拟时间间隔

        private bool _disposed = false;

        // 实时事件
        public event EventHandler<RealtimeRecognitionState>? StateChanged;
        /// <summary>
        /// Carries the combined text of all segments after each SegmentProgress result.
        /// </summary>
        public event EventHandler<string>? PartialResultReceived;
        public event EventHandler<string>? FinalResultReceived;
        /// <summary>
        /// Raised by HandleRecognitionCompletion, after the state has become Completed.
        /// </summary>
        public event EventHandler<string>? RecognitionCompleted;
        /// <summary>
        /// Raised for every WebSocket error, fatal or not, and for exceptions caught in Start and
        /// Stop.
        /// </summary>
        public event EventHandler<TencentASRError>? ErrorOccurred;

        /// <summary>
        /// 当前识别状态
        /// </summary>
        public RealtimeRecognitionState CurrentState
        {
            get
            {
                lock (_stateLock)
                {
                    return _currentState;
                }
            }
            private set
            {
                lock (_stateLock)
                {
                    // StateChanged fires only on a real change, so assigning the same state twice
                    // raises nothing.
                    if (_currentState != value)
                    {
                        var oldState = _currentState;
                        _currentState = value;
                        Logger.LogDebug($"实时识别状态变更: {oldState} -> {value}");
                        StateChanged?.Invoke(this, value);
                    }
                }
            }
        }

        /// <summary>
        /// 当前识别文本
        /// </summary>
        public string CurrentText => _currentText;

        /// <summary>
        /// 最终识别文本
        /// </summary>
        public string FinalText => _finalText;

        /// <summary>
        /// 是否正在录音
        /// </summary>
        public bool IsRecording => CurrentState == RealtimeRecognitionState.Recording;

        /// <summary>
        /// 是否正在识别
        /// </summary>
        public bool IsRecognizing => CurrentState == RealtimeRecognitionState.Recognizing;

        /// <summary>
        /// 构造实时语音识别服务
        /// </summary>
        public RealtimeASRService(TencentASRConfig config)
        {
            _config = config ?? throw new ArgumentNullException(nameof(config));
            InitializeComponents();
        }

        /// <summary>
        /// 初始化组件
        /// </summary>
        private void InitializeComponents()
        {
            _webSocketClient = new TencentASRWebSocketClient(_config);
            _webSocketClient.ResultReceived += OnResultReceived;
            _webSocketClient.RecognitionCompleted += OnRecognitionCompleted;
            _webSocketClient.ErrorOccurred += OnWebSocketError;

            _audioRecorder = AudioRecorder.Shared;
            _audioRecorder.AudioSamplesReceived += OnAudioSamplesReceived;
        }

        /// <summary>
        /// 开始实时语音识别（使用缓存机制）
        /// </summary>
        public async Task<bool> StartRealtimeRecognitionAsync()
        {
            try
            {
                // Starting is allowed only from Idle. After completion the state stays Completed
                // for about a second until the background disconnect sets Idle, and Error returns
                // to Idle only through CancelRecognitionAsync.
                if (CurrentState != RealtimeRecognitionState.Idle)
                {
                    Logger.LogWarning($"无法开始识别，当前状态: {CurrentState}");
                    return false;
                }

                Logger.LogDebug("开始实时语音识别: 初始化录音与WebSocket并行流程");
                // The state is set before the recorder starts, because OnAudioSamplesReceived
                // drops every chunk unless the state is Recording.
                CurrentState = RealtimeRecognitionState.Recording;
                // The reset clears the queue and turns caching off; StartRecordingWithCache turns
                // caching back on right after.
                ResetRecognitionState();

                // 初始化取消令牌
                _cancellationTokenSource?.Dispose();
                _cancellationTokenSource = new CancellationTokenSource();

                // 1. 立即启动录音并开始缓存
                _ = StartRecordingWithCache();

                // 2. 并行建立WebSocket连接
                var connectionTask = ConnectWebSocket();

                // 3. 等待连接建立
                if (!await connectionTask)
                {
                    // The recorder stops and the state becomes Error; chunks still queued stay
                    // there until the next reset.
                    await StopRecordingAsync();
                    CurrentState = RealtimeRecognitionState.Error;
                    return false;
                }

                // 4. 发送缓存的音频数据
                await FlushAudioCache();

                // Recognizing here means StopRealtimeRecognitionAsync ran during the connect or the
                // flush. It waits for the flush and sends the end marker itself, once.
                if (CurrentState == RealtimeRecognitionState.Recognizing)
                {
                    Logger.LogDebug("连接成功时发现已停止录音，结束标记由停止流程在缓存发完后发送");
                }
                else
                {
                    // 5. 起始超时控制（从开始录音计时，而不是发送结束标记后）
                    StartRecordingTimeout();

                    Logger.LogDebug("实时识别启动成功: 已连接且录音中，开始发送缓存");
                }
                return true;
            }
            catch (Exception ex)
            {
                Logger.LogError("启动实时识别失败: " + ex.Message);
                CurrentState = RealtimeRecognitionState.Error;
                OnError(new TencentASRError { Code = -1, Message = ex.Message, IsFatal = true });
                return false;
            }
        }

        /// <summary>
        /// 停止实时语音识别
        /// </summary>
        public async Task<bool> StopRealtimeRecognitionAsync()
        {
            try
            {
                // The recording timeout also calls this method; it returns false if the user has
                // already stopped.
                if (CurrentState != RealtimeRecognitionState.Recording)
                {
                    Logger.LogWarning($"无法停止识别，当前状态: {CurrentState}");
                    return false;
                }

                Logger.LogDebug("停止实时语音识别");
                // Leaving Recording first makes OnAudioSamplesReceived discard any chunk that
                // arrives after this point.
                CurrentState = RealtimeRecognitionState.Recognizing;

                // 停止录音
                await StopRecordingAsync();

                // 等缓存的音频按录音顺序发完（连接中停止时也等连接结束），结束标记才跟在最后一块之后
                while (Volatile.Read(ref _isCachingAudio) && CurrentState == RealtimeRecognitionState.Recognizing)
                {
                    // The loop also ends if the state leaves Recognizing, for example when a fatal
                    // error sets Error or a cancel sets Idle.
                    await Task.Delay(AudioChunkIntervalMs);
                }

                // 发送结束标识
                if (_webSocketClient?.IsConnected == true)
                {
                    await _webSocketClient.SendEndMarkerAsync();
                }

                // 启动完成超时
                StartCompletionTimeout();

                return true;
            }
            catch (Exception ex)
            {
                Logger.LogError("停止实时识别失败: " + ex.Message);
                OnError(new TencentASRError { Code = -1, Message = ex.Message, IsFatal = true });
                return false;
            }
        }

        /// <summary>
        /// 取消识别
        /// </summary>
        public async Task CancelRecognitionAsync()
        {
            try
            {
                Logger.LogDebug("取消实时识别");

                // Cancelling the token makes any pending post-completion disconnect skip its work.
                // The source is replaced on the next Start.
                _cancellationTokenSource?.Cancel();

                await StopRecordingAsync();

                if (_webSocketClient != null)
                {
                    await _webSocketClient.DisconnectAsync();
                }

                CleanupTimers();
                // Set last, after the disconnect has been awaited and the timers are disposed.
                CurrentState = RealtimeRecognitionState.Idle;
            }
            catch (Exception ex)
            {
                Logger.LogError("取消识别失败: " + ex.Message);
            }
        }

        /// <summary>
        /// 重置识别状态
        /// </summary>
        private void ResetRecognitionState()
        {
            // Segments and texts are cleared without a lock; this runs in Start before any audio
            // is sent for the new session.
            _recognitionSegments.Clear();
            _currentText = "";
            _finalText = "";
            _recognitionCompletedViaCallback = false;
            
            // 清空音频缓存
            lock (_cacheLock)
            {
                _audioCache.Clear();
                _isCachingAudio = false;
            }
        }

        /// <summary>
        /// 启动录音并开始缓存（串行启动录音）
        /// </summary>
        private async Task StartRecordingWithCache()
        {
            try
            {
                // 启用音频缓存
                lock (_cacheLock)
                {
                    _isCachingAudio = true;
                }

                // 启动录音（只访问共享麦克风）——可能会因设备被占用抛出异常
                await Task.Run(() => _audioRecorder!.StartStreaming());
                Logger.LogDebug("开始录音并缓存音频数据");
            }
            catch (Exception ex)
            {
                Logger.LogError("启动录音失败: " + ex.Message);
                throw; // 向上抛出交由调用方处理
            }
        }

        /// <summary>
        /// 建立WebSocket连接
        /// </summary>
        private async Task<bool> ConnectWebSocket()
        {
            try
            {
                Logger.LogDebug("建立WebSocket连接");
                return await _webSocketClient!.ConnectAsync();
            }
            catch (Exception ex)
            {
                Logger.LogError("WebSocket连接失败: " + ex.Message);
                // Exceptions count as a refused connection, and Start then takes its failure path.
                return false;
            }
        }

        /// <summary>
        /// 发送缓存的音频数据
        /// </summary>
        private async Task FlushAudioCache()
        {
            int sent = 0;
            while (true)
            {
                // 每次在锁内取一块，避免在锁内执行 await
                byte[] chunk;
                // Only one chunk is taken per hold of the lock, so the socket send below runs
                // outside it.
                lock (_cacheLock)
                {
                    // Caching stays on until the queue is empty, so chunks received during the
                    // drain join its end and everything goes out in recording order.
                    if (_audioCache.Count == 0)
                    {
                        _isCachingAudio = false;
                        break;
                    }
                    chunk = _audioCache.Dequeue();
                }

                // If the socket has dropped, the dequeued chunk is discarded and the loop keeps
                // draining until the queue is empty.
                if (_webSocketClient?.IsConnected == true)
                {
                    await _webSocketClient.SendAudioDataAsync(chunk);
                    // At 40 ms per chunk, a backlog of 25 chunks takes about one second to send.
                    await Task.Delay(AudioChunkIntervalMs); // 模拟实时发送
                    sent++;
                }
            }

            if (sent > 0)
            {
                Logger.LogDebug($"发送缓存的音频数据: {sent} 个音频块");
            }
        }

        /// <summary>
        /// 停止录音
        /// </summary>
        private async Task StopRecordingAsync()
        {
            try
            {
                // 停止录音时间控制定时器
                _recordingTimeoutTimer?.Dispose();
                _recordingTimeoutTimer = null;

                await Task.Run(() => _audioRecorder!.StopStreaming());
                Logger.LogDebug("录音已停止");
            }
            catch (Exception ex)
            {
                // Failures are only logged, so Start's failure path and Stop still go on to their
                // next steps.
                Logger.LogError("停止录音失败: " + ex.Message);
            }
        }

        /// <summary>
        /// 启动录音时间控制，到期后自动停止
        /// </summary>
        private void StartRecordingTimeout()
        {
            // Fires once (period Timeout.Infinite). The async callback relies on Stop's state
            // check to ignore a session that has already stopped.
            _recordingTimeoutTimer = new Timer(async _ =>
            {
                Logger.LogWarning($"录音超时({MaxRecordingDurationMs}ms)，自动停止");
                await StopRealtimeRecognitionAsync();
            }, null, MaxRecordingDurationMs, Timeout.Infinite);
        }

        /// <summary>
        /// 启动完成超时
        /// </summary>
        private void StartCompletionTimeout()
        {
            _completionTimer = new Timer(_ =>
            {
                if (_recognitionCompletedViaCallback)
                {
                    // 已由回调完成
                    return;
                }

                Logger.LogWarning($"识别完成超时({CompletionTimeoutMs}ms)，使用当前最佳结果。");

                // Prefers _currentText because it also holds segments that have not ended.
                // Example: index 0 ended as "你好" and index 1 is in progress as "世", so the text
                // used is "你好世".
                var fallback = string.IsNullOrEmpty(_currentText) ? _finalText : _currentText;
                if (!string.IsNullOrEmpty(fallback))
                {
                    HandleRecognitionCompletion(fallback);
                }
                else
                {
                    // With no text at all, the session still completes, with an empty string.
                    HandleRecognitionCompletion(string.Empty);
                }
            }, null, CompletionTimeoutMs, Timeout.Infinite);
        }

        /// <summary>
        /// 清理定时器资源
        /// </summary>
        private void CleanupTimers()
        {
            _completionTimer?.Dispose();
            _completionTimer = null;
            _recordingTimeoutTimer?.Dispose();
            _recordingTimeoutTimer = null;
        }

        /// <summary>
        /// 处理识别完成
        /// </summary>
        private void HandleRecognitionCompletion(string finalText)
        {
            try
            {
                Logger.LogDebug($"识别完成，最终文本长度={finalText?.Length ?? 0}, 内容='{TruncateForLog(finalText, 200)}'");
                _finalText = finalText;
                // Completed is set before the event, so handlers see Completed and not
                // Recognizing.
                CurrentState = RealtimeRecognitionState.Completed;

                // 触发完成事件
                Logger.LogDebug("触发 RecognitionCompleted 事件");
                RecognitionCompleted?.Invoke(this, finalText);

                // This may dispose the completion timer whose callback is running this method.
                CleanupTimers();

                // 延迟断开连接（后台执行，不阻塞）；期间取消后可能已开始新会话，不再去断开它
                var sessionToken = _cancellationTokenSource?.Token ?? CancellationToken.None;
                _ = Task.Run(async () =>
                {
                    await Task.Delay(1000); // 等待1秒确保所有结果都已处理
                    if (sessionToken.IsCancellationRequested) return;

                    if (_webSocketClient != null)
                    {
                        Logger.LogDebug("识别完成后断开 WebSocket 连接");
                        await _webSocketClient.DisconnectAsync();
                    }

                    // Returning to Idle is what lets the next StartRealtimeRecognitionAsync
                    // proceed.
                    CurrentState = RealtimeRecognitionState.Idle;
                });
            }
            catch (Exception ex)
            {
                Logger.LogError("处理识别完成时出错: " + ex.Message);
            }
        }

        /// <summary>
        /// 处理音频数据
        /// </summary>
        private async void OnAudioSamplesReceived(byte[] audioData)
        {
            try
            {
                // Chunks in any state other than Recording are dropped, including chunks that
                // arrive after Stop.
                if (CurrentState != RealtimeRecognitionState.Recording)
                    return;

                // 检查是否需要缓存音频数据
                lock (_cacheLock)
                {
                    if (_isCachingAudio)
                    {
                        // 缓存音频数据，等待WebSocket连接建立
                        Logger.LogDebug($"缓存音频块: size={audioData?.Length ?? 0}, cacheCount={_audioCache.Count + 1}");
                        // The check and the enqueue happen under one lock, so each chunk is either
                        // queued before the drain empties the queue or sent directly after it.
                        _audioCache.Enqueue(audioData!);
                        return;
                    }
                }

                // WebSocket已建立，直接发送音频数据
                if (_webSocketClient?.IsConnected == true)
                {
                    // Live chunks are sent as they arrive, with no pacing, unlike the flush.
                    await _webSocketClient.SendAudioDataAsync(audioData!);
                }
                else
                {
                    Logger.LogWarning("WebSocket 未连接，丢弃实时音频块");
                }
            }
            catch (Exception ex)
            {
                Logger.LogError("处理音频数据失败: " + ex.Message);
            }
        }

        /// <summary>
        /// 处理识别结果
        /// </summary>
        private void OnResultReceived(object? sender, TencentASRResult result)
        {
            try
            {
                if (result == null)
                {
                    return;
                }

                // 更新识别分段缓存
                _recognitionSegments[result.Index] = result.VoiceTextStr ?? "";

                // 组合所有分段
                var combinedText = string.Join("", _recognitionSegments
                    .OrderBy(kvp => kvp.Key)
                    .Select(kvp => kvp.Value));

                _currentText = combinedText;

                // Other slice types only update _currentText and raise no event.
                if (result.SliceType == TencentASRResultType.SegmentProgress)
                {
                    // 部分识别结果
                    Logger.LogDebug($"部分识别结果: len={combinedText?.Length ?? 0}, index={result.Index}, type={result.SliceType}, text='{TruncateForLog(combinedText, 200)}'");
                    PartialResultReceived?.Invoke(this, combinedText);
                }
                else if (result.SliceType == TencentASRResultType.SegmentEnd)
                {
                    // 最终识别结果
                    Logger.LogDebug($"最终识别结果: len={combinedText?.Length ?? 0}, index={result.Index}, type={result.SliceType}, text='{TruncateForLog(combinedText, 200)}'");
                    _finalText = combinedText;
                    FinalResultReceived?.Invoke(this, combinedText);
                }
            }
            catch (Exception ex)
            {
                Logger.LogError("处理识别结果失败: " + ex.Message);
            }
        }

        /// <summary>
        /// 处理识别完成
        /// </summary>
        private void OnRecognitionCompleted(object? sender, bool final)
        {
            try
            {
                Logger.LogDebug($"收到识别完成回调: final={final}, currentTextLen={_currentText?.Length ?? 0}, finalTextLen={_finalText?.Length ?? 0}");
                // 完成超时已先完成本次识别时，迟到的回调不再重复完成
                if (CurrentState != RealtimeRecognitionState.Recognizing) return;
                _recognitionCompletedViaCallback = true;
                // Here the ended text is preferred, which is the reverse of the timeout fallback.
                // Example: final "你好" and current "你好世" give "你好".
                string resultText = string.IsNullOrEmpty(_finalText) ? _currentText : _finalText;
                Logger.LogDebug($"回调处理结果文本: '{TruncateForLog(resultText, 200)}'");
                HandleRecognitionCompletion(resultText);
            }
            catch (Exception ex)
            {
                Logger.LogError("处理识别完成回调失败: " + ex.Message);
            }
        }

        /// <summary>
        /// 处理 WebSocket 错误
        /// </summary>
        private void OnWebSocketError(object? sender, TencentASRError error)
        {
            Logger.LogError($"WebSocket错误: {error.Message}");
            
            if (error.IsFatal)
            {
                CurrentState = RealtimeRecognitionState.Error;
                // The cancel runs on the thread pool and ends by setting Idle, so Error lasts only
                // until the disconnect has finished.
                Task.Run(async () => await CancelRecognitionAsync());
            }

            // Raised after the state has changed, so handlers of a fatal error already see Error.
            ErrorOccurred?.Invoke(this, error);
        }

        /// <summary>
        /// 处理错误
        /// </summary>
        private void OnError(TencentASRError error)
        {
            ErrorOccurred?.Invoke(this, error);
        }

        /// <summary>
        /// 释放资源
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// 释放资源
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!_disposed)
            {
                if (disposing)
                {
                    // The token is cancelled before the timers and client are released, so a
                    // pending delayed disconnect skips its work.
                    _cancellationTokenSource?.Cancel();
                    _cancellationTokenSource?.Dispose();
                    
                    CleanupTimers();
                    
                    _webSocketClient?.Dispose();
                    // 录音器是进程共享的，这里只退订，不释放
                    if (_audioRecorder != null) _audioRecorder.AudioSamplesReceived -= OnAudioSamplesReceived;
                }

                _disposed = true;
            }
        }

        /// <summary>
        /// 将长文本截断用于日志显示
        /// </summary>
        private static string TruncateForLog(string? text, int maxLen)
        {
            if (string.IsNullOrEmpty(text)) return text ?? string.Empty;
            // Example: a 250-character text with maxLen 200 becomes its first 200 characters
            // followed by "…"; a null text becomes an empty string.
            return text.Length <= maxLen ? text : text.Substring(0, maxLen) + "…";
        }
    }
}
