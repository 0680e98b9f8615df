/*
 * Coordinates one realtime speech session through a lazily created singleton that hooks itself to
 * a new realtime ASR service on each Initialize call. The start, stop and cancel calls drive the
 * floating window and sound effects, and the service's events do the same. Those events can arrive
 * off the UI thread, so window updates and most sound calls go through the WPF dispatcher.
 * Completed text is adjusted, may then be rewritten by the correction service, and is finally
 * typed through the text input manager; each stage falls back to the earlier text when it fails.
 * The _isRecognitionActive flag is shared by the public calls and the event handlers, and it
 * blocks overlapping sessions.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using Selnetor.WPF.Views;
using selnetor.Models;
using selnetor.Core.AudioManager;
using selnetor.Core.TextInputManager;
using selnetor.Services.AdjustTextService;
using selnetor.Services.TextCorrectionService;
using selnetor.Core.ConfigManager;
using selnetor.Utils.Logger;

namespace selnetor.Core
{
    /// <summary>
    /// 实时识别管理器
    /// 负责协调实时识别流程、悬浮窗、音效、文本输入
    /// </summary>
    public class RealtimeRecognitionManager
    {
        // 单例实例
        private static readonly Lazy<RealtimeRecognitionManager> _instance = 
            new Lazy<RealtimeRecognitionManager>(() => new RealtimeRecognitionManager());
        /// <summary>
        /// Lazy creates the instance once, on first access, and its default mode makes that
        /// creation thread-safe.
        /// </summary>
        public static RealtimeRecognitionManager Shared => _instance.Value;
        
        // 核心组件
        private readonly ILogger _logger;
        private readonly SoundEffectPlayer _soundPlayer;
        private readonly WpfTextInputManager _textInputManager;
        private readonly AdjustTextService _adjustTextService;
        private readonly TextCorrectionService _textCorrectionService;
        private readonly SettingsService _settingsService;
        
        // UI组件
        private readonly FloatingWindow _floatingWindow;
        
        // 实时识别服务
        private selnetor.Core.RecognitionService.RealtimeASRService? _realtimeService;
        
        // 识别状态
        private bool _isRecognitionActive = false;

        /// <summary>
        /// 私有构造函数
        /// </summary>
        private RealtimeRecognitionManager()
        {
            // The constructor only takes other shared singletons. The realtime service stays null
            // until Initialize runs, so start, stop and cancel calls made before that fail inside
            // their catch blocks.
            _logger = selnetor.Utils.Logger.LoggerFactory.GetLogger("RealtimeRecognitionManager");
            _soundPlayer = SoundEffectPlayer.Shared;
            _textInputManager = WpfTextInputManager.Shared;
            _adjustTextService = AdjustTextService.Shared;
            _textCorrectionService = TextCorrectionService.Shared;
            _settingsService = SettingsService.Shared;
            _floatingWindow = FloatingWindow.Instance;
        }

        /// <summary>
        /// 初始化实时识别管理器
        /// </summary>
        public void Initialize(TencentASRConfig config)
        {
            // Failures are only logged here, so the caller gets no sign that initialization did
            // not complete.
            try
            {
                // 每次按键都换新服务：先退订旧服务，它稍后的 Idle/错误事件不得重置新会话
                if (_realtimeService != null)
                {
                    _realtimeService.StateChanged -= OnStateChanged;
                    _realtimeService.PartialResultReceived -= OnPartialResultReceived;
                    _realtimeService.FinalResultReceived -= OnFinalResultReceived;
                    _realtimeService.RecognitionCompleted -= OnRecognitionCompleted;
                    _realtimeService.ErrorOccurred -= OnErrorOccurred;
                }

                // Every call builds a new service from the given config, so settings changed
                // between sessions reach the next session.
                _realtimeService = new selnetor.Core.RecognitionService.RealtimeASRService(config);

                // 订阅实时识别服务事件
                _realtimeService.StateChanged += OnStateChanged;
                _realtimeService.PartialResultReceived += OnPartialResultReceived;
                _realtimeService.FinalResultReceived += OnFinalResultReceived;
                _realtimeService.RecognitionCompleted += OnRecognitionCompleted;
                _realtimeService.ErrorOccurred += OnErrorOccurred;

                _logger.LogInfo("实时识别管理器初始化完成");
            }
            catch (Exception ex)
            {
                _logger.LogError($"实时识别管理器初始化失败: {ex.Message}");
            }
        }

        /// <summary>
        /// 开始实时识别
        /// </summary>
        public async Task<bool> StartRealtimeRecognitionAsync()
        {
            try
            {
                // A second start while a session is active is refused with false. It does not
                // restart the session.
                if (_isRecognitionActive)
                {
                    _logger.LogWarning("实时识别已在进行中");
                    return false;
                }

                _logger.LogInfo("开始实时识别");

                // The flag is set before the first await, so a start call that arrives while the
                // service is still starting is already refused.
                _isRecognitionActive = true;

                // 先重置悬浮窗到初始状态
                ResetRecognitionState();

                // 播放热键音效
                _soundPlayer.PlayHotkeySound();

                // 启动悬浮窗显示
                _floatingWindow.StartRealtimeRecognizing();

                // 启动实时识别服务
                var result = await _realtimeService.StartRealtimeRecognitionAsync();
                // When the service reports it could not start, the window reset and failure sound
                // undo the UI changes made just above.
                if (!result)
                {
                    _isRecognitionActive = false;
                    // 重置悬浮窗到初始状态
                    _floatingWindow.ResetToInitialState();
                    _soundPlayer.PlayRecognitionFailedSound();
                    _logger.LogError("启动实时识别服务失败");
                    return false;
                }

                return true;
            }
            catch (Exception ex)
            {
                // This catch also handles a start made before Initialize. The flag is cleared so a
                // later start is not blocked.
                _isRecognitionActive = false;
                _logger.LogError($"开始实时识别失败: {ex.Message}");
                // 重置悬浮窗到初始状态
                _floatingWindow.ResetToInitialState();
                _soundPlayer.PlayRecognitionFailedSound();
                return false;
            }
        }

        /// <summary>
        /// 停止实时识别
        /// </summary>
        public async Task<bool> StopRealtimeRecognitionAsync()
        {
            try
            {
                // Stop returns false when no session is active, for example after an Error or Idle
                // event has already cleared the flag.
                if (!_isRecognitionActive)
                {
                    _logger.LogWarning("没有正在进行的实时识别");
                    return false;
                }

                _logger.LogInfo("准备停止实时识别，收集尾音...");

                // 切换悬浮窗到处理尾音状态
                _floatingWindow.ShowProcessingTailSound();

                // 等待300ms收集尾音
                await Task.Delay(300);

                _logger.LogInfo("停止实时识别");

                // The flag is not cleared here. It is cleared when the service later raises a
                // Completed, Error or Idle state, a completion or an error.
                return await _realtimeService.StopRealtimeRecognitionAsync();
            }
            catch (Exception ex)
            {
                _logger.LogError($"停止实时识别失败: {ex.Message}");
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
                _logger.LogInfo("取消实时识别");

                // The flag is cleared before the service call, so a new start is accepted even if
                // cancelling throws.
                _isRecognitionActive = false;

                await _realtimeService.CancelRecognitionAsync();

                // 重置悬浮窗到初始状态
                _floatingWindow.ResetToInitialState();
            }
            catch (Exception ex)
            {
                _logger.LogError($"取消识别失败: {ex.Message}");
            }
        }

        /// <summary>
        /// 重置识别状态到初始状态
        /// </summary>
        private void ResetRecognitionState()
        {
            try
            {
                // 重置悬浮窗到初始状态
                _floatingWindow.ResetToInitialState();
                
                _logger.LogInfo("识别状态已重置");
            }
            catch (Exception ex)
            {
                _logger.LogError($"重置识别状态失败: {ex.Message}");
            }
        }

        #region 实时识别服务事件处理

        /// <summary>
        /// The raising thread is blocked by Dispatcher.Invoke until the UI work finishes, which
        /// keeps state updates in the order they arrive.
        /// </summary>
        private void OnStateChanged(object? sender, RealtimeRecognitionState state)
        {
            try
            {
                _logger.LogInfo($"识别状态变化: {state}");

                // 在 UI 线程上处理 UI 更新
                Application.Current.Dispatcher.Invoke(() =>
                {
                    switch (state)
                    {
                        case RealtimeRecognitionState.Recording:
                            // Start already switched the window to this mode. A repeated Recording
                            // state only shows it again.
                            _floatingWindow.StartRealtimeRecognizing();
                            break;
                        case RealtimeRecognitionState.Completed:
                            // Completed, Error and Idle each end the session by clearing the flag,
                            // which lets the next start be accepted.
                            _isRecognitionActive = false;
                            _floatingWindow.CompleteRecognition();
                            break;
                        case RealtimeRecognitionState.Error:
                            _isRecognitionActive = false;
                            _floatingWindow.ResetToInitialState();
                            _soundPlayer.PlayRecognitionFailedSound();
                            break;
                        case RealtimeRecognitionState.Idle:
                            _isRecognitionActive = false;
                            _floatingWindow.ResetToInitialState();
                            break;
                    }
                });
            }
            catch (Exception ex)
            {
                _logger.LogError($"处理状态变化事件失败: {ex.Message}");
            }
        }

        private void OnPartialResultReceived(object? sender, string partialText)
        {
            try
            {
                // The log shows the real length, but the text is cut to 80 characters by
                // TruncateForLog.
                _logger.LogDebug($"部分识别结果(len={partialText?.Length ?? 0}): {TruncateForLog(partialText)}");

                // 更新悬浮窗显示实时识别文本
                Application.Current.Dispatcher.Invoke(() =>
                {
                    // The false argument marks this text as not final. The final-result handler
                    // passes true for the same call.
                    _floatingWindow.UpdateRealtimeText(partialText, false);
                });
            }
            catch (Exception ex)
            {
                _logger.LogError($"处理部分识别结果失败: {ex.Message}");
            }
        }

        private void OnFinalResultReceived(object? sender, string finalText)
        {
            try
            {
                _logger.LogInfo($"最终识别结果(len={finalText?.Length ?? 0}): {TruncateForLog(finalText)}");

                // 更新悬浮窗显示最终识别文本
                Application.Current.Dispatcher.Invoke(() =>
                {
                    _floatingWindow.UpdateRealtimeText(finalText, true);
                });
            }
            catch (Exception ex)
            {
                _logger.LogError($"处理最终识别结果失败: {ex.Message}");
            }
        }

        /// <summary>
        /// This handler is async void because event signatures need void. The whole body sits in
        /// try/catch because an exception escaping an async void method is not seen by the caller.
        /// </summary>
        private async void OnRecognitionCompleted(object? sender, string recognizedText)
        {
            try
            {
                _logger.LogInfo($"识别完成: {recognizedText}");

                // The flag is cleared before the text is adjusted and typed, so a new session can
                // start while the previous text is still being processed.
                _isRecognitionActive = false;

                // 播放识别成功音效
                Application.Current.Dispatcher.Invoke(() =>
                {
                    _soundPlayer.PlayRecognitionCompleteSound();
                    _floatingWindow.CompleteRecognition();
                });

                // 智能文本处理：先校对，再输入
                if (!string.IsNullOrWhiteSpace(recognizedText))
                {
                    // The adjust-and-input step runs after the Invoke returns, on the thread that
                    // raised the event and not on the UI thread.
                    await AdjustAndInputRealtimeTextAsync(recognizedText);
                }
                else
                {
                    // Null, empty and whitespace-only results are never typed. Only the completion
                    // sound and window state change.
                    _logger.LogInfo("识别结果为空，跳过文本处理");
                }
            }
            catch (Exception ex)
            {
                _logger.LogError($"处理识别完成事件失败: {ex.Message}");

                Application.Current.Dispatcher.Invoke(() =>
                {
                    _soundPlayer.PlayRecognitionFailedSound();
                });
            }
        }

        private void OnErrorOccurred(object? sender, TencentASRError error)
        {
            try
            {
                _logger.LogError($"识别错误: {error.Message}");

                // An error ends the session the same way the Error state does. If both arrive, the
                // reset and failure sound happen twice.
                _isRecognitionActive = false;

                // 播放错误音效
                Application.Current.Dispatcher.Invoke(() =>
                {
                    _soundPlayer.PlayRecognitionFailedSound();

                    // 重置悬浮窗到初始状态
                    _floatingWindow.ResetToInitialState();
                });
            }
            catch (Exception ex)
            {
                _logger.LogError($"处理识别错误失败: {ex.Message}");
            }
        }

        #endregion

        #region 文本处理

        /// <summary>
        /// 调整实时识别文本并输入
        /// </summary>
        private async Task AdjustAndInputRealtimeTextAsync(string originalText)
        {
            try
            {
                _logger.LogInfo($"开始调整和输入文本: {originalText}");

                // 获取当前应用信息
                var appInfo = _textInputManager.GetCurrentAppInfo();
                // 若 processName 不含扩展名，追加 .exe 以便匹配白名单
                var appName = appInfo?.ProcessName; // 可能为 null
                // A process name gets an .exe suffix unless it already ends with one, in any
                // letter case. For example, "notepad" becomes "notepad.exe", "Code.EXE" stays as
                // it is, and null or empty becomes null.
                var appIdForMatch = string.IsNullOrEmpty(appName)
                    ? null
                    : (appName.EndsWith(".exe", StringComparison.OrdinalIgnoreCase) ? appName : appName + ".exe");
                // The adjust call gets "Windows", while the correction calls further down pass the
                // lower-case "windows".
                var osType = "Windows";
                var outLanguage = _settingsService.CurrentSettings.OutputLanguage;
                _logger.LogDebug($"文本校对上下文 - appIdForMatch: {appIdForMatch ?? "null"}, appName: {appName ?? "null"}, osType: {osType}, outLanguage: {outLanguage ?? "null"}");

                // The text starts as the original, so a failed or throwing adjust step falls
                // through with the recognized text unchanged.
                var afterAdjustText = originalText;
                try
                {
                    var adjustResult = await _adjustTextService.AdjustTextAsync(originalText, appIdForMatch, appName, osType, outLanguage);
                    // An unsuccessful result is not treated as an exception. It only logs the
                    // error message and keeps the original text.
                    if (adjustResult.Success)
                    {
                        afterAdjustText = adjustResult.AdjustedText;
                        _logger.LogInfo($"文本校对成功: {originalText} -> {afterAdjustText}");
                    }
                    else
                    {
                        _logger.LogWarning($"文本校对失败，使用原始文本: {adjustResult.ErrorMessage}");
                    }
                }
                catch (Exception exAdjust)
                {
                    _logger.LogError($"文本校对异常，降级使用原始文本: {exAdjust.Message}");
                    afterAdjustText = originalText;
                }

                // 串联智能润色：字典 AI 自动润色（开关）
                var finalText = afterAdjustText;
                // The rewrite stage runs only when the correction service's switch is on.
                // Otherwise the adjusted text is typed.
                if (_textCorrectionService.IsEnabled())
                {
                    try
                    {
                        // ConfigureAwait(false) lets the code after this await, including the
                        // typing step, continue on a thread-pool thread.
                        var match = await _textCorrectionService.MatchGroupForAppAsync(appIdForMatch, appName, "windows").ConfigureAwait(false);
                        // The rewrite is called only when a group matches this app. With no
                        // matching group, the adjusted text is kept.
                        if (match != null)
                        {
                            _logger.LogInfo($"[TextCorrection] 命中分组 '{match.Name}'，开始调用 Rewrite API");
                            var rewrite = await _textCorrectionService.RewriteTextAsync(afterAdjustText, appIdForMatch, appName, "windows", outLanguage).ConfigureAwait(false);
                            // A null, empty or whitespace-only rewrite is dropped, so finalText
                            // keeps the adjusted text.
                            if (!string.IsNullOrWhiteSpace(rewrite))
                            {
                                finalText = rewrite;
                                _logger.LogInfo($"[TextCorrection] 智能润色成功: {afterAdjustText} -> {finalText}");
                            }
                            else
                            {
                                _logger.LogWarning("[TextCorrection] Rewrite 返回空，保持标点润色文本");
                            }
                        }
                        else
                        {
                            _logger.LogInfo("[TextCorrection] 未匹配到任何分组，跳过 Rewrite");
                        }
                    }
                    catch (Exception exRewrite)
                    {
                        _logger.LogError($"[TextCorrection] 智能润色异常，降级: {exRewrite.Message}");
                        finalText = afterAdjustText;
                    }
                }
                else
                {
                    _logger.LogDebug("[TextCorrection] 开关未启用，跳过 Rewrite");
                }

                // The app info read before adjusting is passed along only as a fallback for
                // logging. The input manager reports its own target.
                await PerformRealtimeTextInputAsync(finalText, appInfo);
            }
            catch (Exception ex)
            {
                // Only an exception outside the inner try blocks reaches here. It reads the app
                // info again and types the unadjusted original text.
                _logger.LogError($"调整和输入文本失败: {ex.Message}");

                // 如果调整失败，尝试输入原始文本
                try
                {
                    var appInfo = _textInputManager.GetCurrentAppInfo();
                    await PerformRealtimeTextInputAsync(originalText, appInfo);
                }
                catch (Exception inputEx)
                {
                    _logger.LogError($"输入原始文本也失败: {inputEx.Message}");
                }
            }
        }

        /// <summary>
        /// 执行实时识别文本输入
        /// </summary>
        private async Task PerformRealtimeTextInputAsync(string text, AppInfo appInfo)
        {
            try
            {
                _logger.LogInfo($"开始输入文本: {text}");

                // 增加输入延迟，确保识别结果完全显示后再输入
                await Task.Delay(100);

                // TextInputMethod.Unknown is the only value treated as failure.
                var (inputMethod, targetAppInfo) = await _textInputManager.InputTextWithRetryAsync(text, 3, 200);

                if (inputMethod != TextInputMethod.Unknown)
                {
                    _logger.LogInfo($"文本输入成功，使用方法: {inputMethod}");
                    // The log prefers the app reported by the input manager, then the app info
                    // captured earlier, and finally the literal "未知".
                    _logger.LogDebug($"输入目标应用: {targetAppInfo?.ProcessName ?? appInfo?.ProcessName ?? "未知"} (PID: {targetAppInfo?.ProcessId.ToString() ?? appInfo?.ProcessId.ToString() ?? "未知"})");

                    // 记录输入统计
                    LogInputStatistics(text, inputMethod, targetAppInfo ?? appInfo);
                }
                else
                {
                    _logger.LogError("文本输入失败");

                    // 播放输入失败音效
                    _soundPlayer.PlayRecognitionFailedSound();
                }
            }
            catch (Exception ex)
            {
                _logger.LogError($"执行文本输入失败: {ex.Message}");

                _soundPlayer.PlayRecognitionFailedSound();
            }
        }
        #endregion


        #region 日志优化辅助，减少日志输出长度，提升可读性
        /// <summary>
        /// Example: a 100-character text is logged as its first 80 characters plus "...", 83
        /// characters in total. Null or empty text gives "", and text of 80 characters or fewer is
        /// returned unchanged.
        /// </summary>
        private string TruncateForLog(string? text, int maxLength = 80)
        {
            try
            {
                if (string.IsNullOrEmpty(text)) return "";
                return text.Length <= maxLength ? text : text.Substring(0, maxLength) + "...";
            }
            catch { return text ?? ""; }
        }
        #endregion

        /// <summary>
        /// 记录输入统计
        /// </summary>
        private void LogInputStatistics(string text, TextInputMethod inputMethod, AppInfo appInfo)
        {
            try
            {
                // Only the length of the text is logged here, not its content.
                _logger.LogInfo($"输入统计 - 文本长度: {text.Length}, 方法: {inputMethod}, 应用: {appInfo?.ProcessName ?? "未知"}");
            }
            catch (Exception ex)
            {
                _logger.LogError($"记录输入统计失败: {ex.Message}");
            }
        }

        /// <summary>
        /// 是否处于识别状态
        /// </summary>
        public bool IsRecognitionActive => _isRecognitionActive;

        /// <summary>
        /// 更新音频样本（用于频谱显示）
        /// </summary>
        public void UpdateAudioSamples(float[] samples)
        {
            // Each float is widened to a double, one element at a time. An empty array sends an
            // empty array to the window, and a null array throws and is logged.
            try
            {
                // 将 float[] 转换为 double[]
                var doubleSamples = new double[samples.Length];
                for (int i = 0; i < samples.Length; i++)
                {
                    doubleSamples[i] = samples[i];
                }
                _floatingWindow.UpdateAudioSamples(doubleSamples);
            }
            catch (Exception ex)
            {
                _logger.LogError($"更新音频样本失败: {ex.Message}");
            }
        }

        /// <summary>
        /// 释放资源
        /// </summary>
        public void Dispose()
        {
            try
            {
                // Only the current realtime service is disposed. The null check makes this a no-op
                // if Initialize never ran.
                _realtimeService?.Dispose();


                _logger.LogInfo("实时识别管理器已释放");
            }
            catch (Exception ex)
            {
                _logger.LogError($"释放实时识别管理器失败: {ex.Message}");
            }
        }
    }
}
