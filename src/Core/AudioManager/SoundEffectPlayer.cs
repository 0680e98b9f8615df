/*
 * Plays short notification sounds through one NAudio output device held in waveOut, trying a chain
 * of fallbacks: a sound file found beside the assembly, then the ber.mov manifest resource copied
 * to a temporary file, then a 200 ms 1 kHz sine beep built in memory. Each playback path first
 * stops and disposes the device in waveOut, so a new sound cuts off the previous one instead of
 * mixing with it. The public Play methods check the EnableSoundEffects setting of the shared
 * SettingsService before choosing a source, and the Start, Stop and Success methods forward to
 * them. Readers, devices and temp files are released in each device's PlaybackStopped handler, or
 * in catch blocks when playback never starts.
 */
using System;
using System.IO;
using System.Reflection;
using NAudio.Wave;
using NAudio.Wave.SampleProviders;

namespace selnetor.Core.AudioManager
{
    /// <summary>
    /// 音效播放器类
    /// </summary>
    public class SoundEffectPlayer
    {
        #region 单例模式
        /// <summary>
        /// Constructed once, on the first read of Shared.
        /// </summary>
        private static readonly Lazy<SoundEffectPlayer> _instance = new(() => new SoundEffectPlayer());
        public static SoundEffectPlayer Shared => _instance.Value;
        #endregion

        #region 私有字段
        private readonly selnetor.Utils.Logger.ILogger _logger;
        /// <summary>
        /// The settings object is read on every Play call, so turning sound effects on or off takes
        /// effect from the next sound.
        /// </summary>
        private readonly selnetor.Core.ConfigManager.SettingsService _settingsService;
        /// <summary>
        /// The device currently playing, or null; each new sound replaces it after stopping the old
        /// one.
        /// </summary>
        private WaveOutEvent? waveOut;
        #endregion

        #region 构造函数
        private SoundEffectPlayer()
        {
            _logger = selnetor.Utils.Logger.LoggerFactory.GetLogger("SoundEffectPlayer");
            _settingsService = selnetor.Core.ConfigManager.SettingsService.Shared;
        }
        #endregion

        #region 公共方法
        /// <summary>
        /// 播放指定的音效文件
        /// </summary>
        /// <param name="filePath">音效文件路径</param>
        public void PlaySoundEffect(string filePath)
        {
            WaveStream? waveStream = null;
            try
            {
                // The file-backed Play methods pass only paths that existed when they were looked
                // up, so this branch mainly runs for callers passing their own path, or if the
                // file vanishes in between.
                if (!File.Exists(filePath))
                {
                    _logger.LogWarning($"音效文件不存在: {filePath}");
                    // 文件缺失时尝试将嵌入资源写入临时文件并播放
                    var embeddedStream = GetEmbeddedBerMovStream();
                    if (embeddedStream != null)
                    {
                        _logger.LogInfo("尝试播放嵌入音效资源作为回退（文件缺失）");
                        // PlaySoundEffectFromStream takes ownership of the resource stream and
                        // disposes it on every path.
                        PlaySoundEffectFromStream(embeddedStream);
                    }
                    else
                    {
                        _logger.LogWarning("嵌入资源也不可用，回退为合成哔声");
                        PlayFallbackBeep();
                    }
                    return;
                }

                // 停止当前播放
                StopCurrentPlayback();

                // 根据扩展名选择合适的读取器
                string? ext = Path.GetExtension(filePath)?.ToLowerInvariant();
                // These container and Windows Media extensions are opened with
                // MediaFoundationReader; any other extension, .wav included, goes to
                // AudioFileReader.
                if (ext == ".mov" || ext == ".mp4" || ext == ".m4a" || ext == ".wma")
                {
                    waveStream = new MediaFoundationReader(filePath);
                }
                else
                {
                    waveStream = new AudioFileReader(filePath);
                }
                waveOut = new WaveOutEvent();
                waveOut.Init(waveStream);
                // Each handler captures its own waveStream and releases its own device (the
                // sender), so the reader is released whenever playback ends, including an early
                // stop, and a newer sound in the field keeps playing.
                waveOut.PlaybackStopped += (sender, e) =>
                {
                    waveStream?.Dispose();
                    (sender as WaveOutEvent)?.Dispose();
                    if (ReferenceEquals(waveOut, sender)) waveOut = null;
                };
                // Play returns at once and the sound continues on the device's own thread, so this
                // method ends long before playback does.
                waveOut.Play();

                _logger.LogInfo($"播放音效: {filePath}");
            }
            catch (Exception ex)
            {
                _logger.LogError($"播放音效失败: {ex.Message}");
                // The reader is released before falling back, so a failure while opening the file
                // or setting up the device does not leave the file open.
                waveStream?.Dispose();
                // 兜底：尝试嵌入音效资源播放
                var embeddedStream = GetEmbeddedBerMovStream();
                if (embeddedStream != null)
                {
                    _logger.LogInfo("尝试播放嵌入音效资源作为回退");
                    PlaySoundEffectFromStream(embeddedStream);
                }
                else
                {
                    _logger.LogWarning("嵌入资源不可用或失败，回退为合成哔声");
                    PlayFallbackBeep();
                }
            }
        }

        /// <summary>
        /// 从音频流播放音效（使用临时文件避免Stream生命周期问题）
        /// </summary>
        /// <param name="audioStream">音效流</param>
        private void PlaySoundEffectFromStream(Stream audioStream)
        {
            // 将流保存为临时文件，再通过文件读取器播放
            string tempPath = Path.Combine(Path.GetTempPath(), $"selnetor_sound_{Guid.NewGuid():N}.mov");
            // Declared outside the try so the catch can dispose a reader that opened before the
            // failure.
            MediaFoundationReader? waveStream = null;
            try
            {
                // 停止当前播放
                StopCurrentPlayback();

                // The using block closes the temporary file before MediaFoundationReader opens it
                // by path.
                using (var fs = File.Create(tempPath))
                {
                    // Copies from the stream's current position; a freshly opened manifest
                    // resource stream starts at its beginning.
                    audioStream.CopyTo(fs);
                }

                waveStream = new MediaFoundationReader(tempPath);
                waveOut = new WaveOutEvent();
                waveOut.Init(waveStream);
                // The temporary file can be deleted only after the reader has been disposed, so
                // this handler disposes things in that order and tolerates each step failing.
                waveOut.PlaybackStopped += (sender, e) =>
                {
                    try { waveStream?.Dispose(); } catch { }
                    try { audioStream?.Dispose(); } catch { }
                    try { (sender as WaveOutEvent)?.Dispose(); } catch { }
                    if (ReferenceEquals(waveOut, sender)) waveOut = null;
                    // 清理临时文件
                    try { if (File.Exists(tempPath)) File.Delete(tempPath); } catch { }
                };
                waveOut.Play();

                _logger.LogInfo($"播放嵌入音效资源（通过临时文件）");
            }
            catch (Exception ex)
            {
                _logger.LogError($"播放嵌入音效失败: {ex.Message}");
                // No PlaybackStopped handler will run, so the stream, reader and temp file are
                // released here.
                audioStream?.Dispose();
                waveStream?.Dispose();
                // A failed start leaves no temporary file behind, and the synthesised beep is the
                // last resort.
                try { if (File.Exists(tempPath)) File.Delete(tempPath); } catch { }
                PlayFallbackBeep();
            }
        }

        /// <summary>
        /// 播放快捷键触发音效
        /// </summary>
        public void PlayHotkeySound()
        {
            // PlaySoundEffect and the fallbacks do not check this setting themselves, so this
            // check is what keeps them silent when sound effects are off.
            if (!_settingsService.CurrentSettings.EnableSoundEffects)
            {
                _logger.LogDebug("音效已禁用，跳过热键音效");
                return;
            }

            // 优先从文件播放 - 支持多种路径
            string? soundFilePath = GetHotkeySoundFilePath();
            // The returned path is one that existed at lookup, so PlaySoundEffect normally opens
            // it directly.
            if (!string.IsNullOrEmpty(soundFilePath))
            {
                PlaySoundEffect(soundFilePath);
                _logger.LogInfo("播放录音开始音效");
                return;
            }

            // 文件不存在时回退到嵌入资源
            var embeddedStream = GetEmbeddedBerMovStream();
            // Reached only when neither sound file exists on disk.
            if (embeddedStream != null)
            {
                PlaySoundEffectFromStream(embeddedStream);
                _logger.LogInfo("播放录音开始音效（嵌入资源回退）");
                return;
            }

            // Unlike PlaySoundEffect's own fallback, this path plays no synthesised beep when both
            // the file and the resource are missing.
            _logger.LogWarning("热键音效资源不存在");
        }

        /// <summary>
        /// 播放识别完成音效
        /// </summary>
        public void PlayRecognitionCompleteSound()
        {
            if (!_settingsService.CurrentSettings.EnableSoundEffects)
            {
                _logger.LogDebug("音效已禁用，跳过识别完成音效");
                return;
            }

            // 优先从文件播放 - 支持多种路径
            string? soundFilePath = GetRecognitionCompleteSoundFilePath();
            if (!string.IsNullOrEmpty(soundFilePath))
            {
                PlaySoundEffect(soundFilePath);
                _logger.LogInfo("播放识别完成音效");
                return;
            }

            // 文件不存在时回退到嵌入资源
            var embeddedStream = GetEmbeddedBerMovStream();
            if (embeddedStream != null)
            {
                PlaySoundEffectFromStream(embeddedStream);
                _logger.LogInfo("播放识别完成音效（嵌入资源回退）");
                return;
            }

            _logger.LogWarning("识别完成音效资源不存在");
        }

        /// <summary>
        /// 播放识别开始录音提示音（别名）
        /// </summary>
        public void PlayRecognitionStartSound()
        {
            // Shares the hotkey sound's setting check, file lookup and resource fallback.
            PlayHotkeySound();
        }

        /// <summary>
        /// 播放开始录音提示音
        /// </summary>
        public void PlayStartSound()
        {
            // 使用相同的资源与逻辑（ber.mov）播放开始录音提示音
            PlayRecognitionStartSound();
        }
        /// <summary>
        /// 播放停止录音提示音（别名）
        /// </summary>
        public void PlayStopSound()
        {
            // Stop, Success and Complete all play the same sound through the same checks.
            PlayRecognitionCompleteSound();
        }

        /// <summary>
        /// 播放识别成功音效（别名方法，与识别完成音效相同）
        /// </summary>
        public void PlayRecognitionSuccessSound()
        {
            PlayRecognitionCompleteSound();
        }

        /// <summary>
        /// 播放识别失败音效
        /// </summary>
        public void PlayRecognitionFailedSound()
        {
            if (!_settingsService.CurrentSettings.EnableSoundEffects)
            {
                _logger.LogDebug("音效已禁用，跳过识别失败音效");
                return;
            }
            
            // 优先从文件播放 - 支持多种路径
            string? soundFilePath = GetRecognitionFailedSoundFilePath();
            if (!string.IsNullOrEmpty(soundFilePath))
            {
                PlaySoundEffect(soundFilePath);
                _logger.LogInfo("播放识别失败音效");
                return;
            }
            
            // 文件不存在时回退到嵌入资源
            var embeddedStream = GetEmbeddedBerMovStream();
            // If the resource is also missing, the call to PlayRecognitionCompleteSound below
            // repeats the same ber.mov lookups, which fail again, so the method ends by logging a
            // warning without playing a sound.
            if (embeddedStream != null)
            {
                PlaySoundEffectFromStream(embeddedStream);
                _logger.LogInfo("播放识别失败音效（嵌入资源回退）");
                return;
            }
            // 直接回退到完成音效
            PlayRecognitionCompleteSound();
        }

        /// <summary>
        /// 停止当前音效播放
        /// </summary>
        private void StopCurrentPlayback()
        {
            try
            {
                // Stopping makes the device raise PlaybackStopped, and that handler releases the
                // sound's reader; the field is cleared here, so the handler's ReferenceEquals
                // check leaves a newer device in place.
                if (waveOut != null)
                {
                    waveOut.Stop();
                    waveOut.Dispose();
                    waveOut = null;
                }
            }
            catch (Exception ex)
            {
                _logger.LogError($"停止播放失败: {ex.Message}");
            }
        }

        /// <summary>
        /// 获取热键音效文件路径
        /// </summary>
        /// <returns>音效文件路径</returns>
        private string? GetHotkeySoundFilePath()
        {
            try
            {
                var assemblyLocation = Assembly.GetExecutingAssembly().Location;
                string appRoot = Path.GetDirectoryName(assemblyLocation)!;

                // 优先查找 .mov 文件（项目现有格式）
                string movPath = Path.Combine(appRoot, "Resources", "Sounds", "ber.mov");
                // 回退到旧路径
                if (!File.Exists(movPath))
                    movPath = Path.Combine(appRoot, "audio", "ber.mov");
                
                // By this point movPath holds the fallback audio-folder path whenever the
                // Resources path was missing.
                if (File.Exists(movPath))
                {
                    return movPath;
                }

                // The logged path is the audio-folder one, because movPath has already been
                // switched to it.
                _logger.LogWarning($"热键音效文件不存在: {movPath}");
                return null;
            }
            catch (Exception ex)
            {
                _logger.LogError($"获取热键音效资源失败: {ex.Message}");
                return null;
            }
        }

        /// <summary>
        /// 获取识别完成音效文件路径
        /// </summary>
        /// <returns>音效文件路径</returns>
        private string? GetRecognitionCompleteSoundFilePath()
        {
            try
            {
                var assemblyLocation = Assembly.GetExecutingAssembly().Location;
                string appRoot = Path.GetDirectoryName(assemblyLocation)!;

                // 优先查找 .mov 文件（项目现有格式，保持兼容性）
                string movPath = Path.Combine(appRoot, "Resources", "Sounds", "ber.mov");
                // 回退到旧路径
                if (!File.Exists(movPath))
                    movPath = Path.Combine(appRoot, "audio", "ber.mov");
                
                // The lookup order matches GetHotkeySoundFilePath, so both sounds end up on the
                // same ber.mov file.
                if (File.Exists(movPath))
                {
                    return movPath;
                }

                _logger.LogWarning($"识别完成音效文件不存在: {movPath}");
                return null;
            }
            catch (Exception ex)
            {
                _logger.LogError($"获取识别完成音效资源失败: {ex.Message}");
                return null;
            }
        }
        
        /// <summary>
        /// Returns whatever the completion lookup finds.
        /// </summary>
        private string? GetRecognitionSuccessSoundFilePath()
        {
            return GetRecognitionCompleteSoundFilePath();
        }

        /// <summary>
        /// 获取识别失败音效文件路径
        /// </summary>
        /// <returns>音效文件路径</returns>
        private string? GetRecognitionFailedSoundFilePath()
        {
            try
            {
                var assemblyLocation = Assembly.GetExecutingAssembly().Location;
                string appRoot = Path.GetDirectoryName(assemblyLocation)!;

                // 优先查找专属的失败音效文件
                string failedWavPath = Path.Combine(appRoot, "audio", "failed.wav");
                // failed.wav is searched for only in the audio folder, and it takes priority over
                // both ber.mov locations.
                if (File.Exists(failedWavPath))
                {
                    return failedWavPath;
                }

                // 回退到项目现有格式（ber.mov）
                string movPath = Path.Combine(appRoot, "Resources", "Sounds", "ber.mov");
                if (!File.Exists(movPath))
                    movPath = Path.Combine(appRoot, "audio", "ber.mov");
                if (File.Exists(movPath))
                {
                    return movPath;
                }

                // The warning reports the failed.wav path even though both ber.mov locations were
                // also checked.
                _logger.LogWarning($"识别失败音效文件不存在: {failedWavPath}");
                return null;
            }
            catch (Exception ex)
            {
                _logger.LogError($"获取识别失败音效资源失败: {ex.Message}");
                return null;
            }
        }
        #endregion

        #region 资源管理
        /// <summary>
        /// 释放资源
        /// </summary>
        public void Dispose()
        {
            // Stops and releases only the device in waveOut.
            StopCurrentPlayback();
        }
        #endregion
        #region 私有方法 - 嵌入资源与回退
        /// <summary>
        /// 从嵌入程序集资源获取 ber.mov 音效的 Stream
        /// </summary>
        /// <returns>ber.mov 音效资源流，如果不存在则返回 null</returns>
        private Stream? GetEmbeddedBerMovStream()
        {
            try
            {
                // The resource is looked up in the assembly that contains this class.
                var assembly = typeof(SoundEffectPlayer).Assembly;
                // The manifest name joins the default namespace and the folder path with dots; if
                // nothing has this exact name, GetManifestResourceStream returns null instead of
                // throwing.
                string resourceName = "Selnetor.WPF.Resources.Sounds.ber.mov";
                var stream = assembly.GetManifestResourceStream(resourceName);
                if (stream == null)
                {
                    _logger.LogWarning($"嵌入音效资源未找到: {resourceName}");
                }
                // The caller owns the returned stream and must dispose it.
                return stream;
            }
            catch (Exception ex)
            {
                _logger.LogError($"获取嵌入音效资源失败: {ex.Message}");
                return null;
            }
        }

        /// <summary>
        /// 生成一个简短的 1kHz 哔声 WAV 文件（16-bit PCM）
        /// 如文件已存在则直接覆盖以确保统一时长与音量
        /// </summary>
        private void GenerateBeepWav(string audioFilePath)
        {
            try
            {
                var sampleRate = 44100;
                var beepDuration = TimeSpan.FromMilliseconds(200);
                var frequency = 1000.0; // 1kHz
                var gain = 0.2;         // 音量

                // SignalGenerator produces an endless sine at gain 0.2; the Take below limits it
                // to 200 ms, so the file write ends.
                var generator = new SignalGenerator(sampleRate, 1)
                {
                    Gain = gain,
                    Frequency = frequency,
                    Type = SignalGeneratorType.Sin
                };
                var offset = new OffsetSampleProvider(generator)
                {
                    Take = beepDuration
                };

                // 写入 16-bit PCM WAV
                // 200 ms at 44100 Hz mono gives 8820 samples, or 17640 data bytes at 16 bits. A
                // gain of 0.2 peaks near 6553.
                WaveFileWriter.CreateWaveFile16(audioFilePath, offset);
                _logger.LogInfo($"已生成回退哔声 WAV: {audioFilePath}");
            }
            catch (Exception ex)
            {
                _logger.LogError($"生成回退哔声 WAV 失败: {ex.Message}");
            }
        }

        /// <summary>
        /// 纯代码合成的 1kHz 哔声回退播放（不依赖外部文件）
        /// </summary>
        private void PlayFallbackBeep()
        {
            try
            {
                // Cuts off any sound still playing, so the beep replaces it.
                StopCurrentPlayback();
                
                var sampleRate = 44100;
                var beepDuration = TimeSpan.FromMilliseconds(200);
                var frequency = 1000.0;
                var gain = 0.2;

                var generator = new SignalGenerator(sampleRate, 1)
                {
                    Gain = gain,
                    Frequency = frequency,
                    Type = SignalGeneratorType.Sin
                };
                var offset = new OffsetSampleProvider(generator)
                {
                    Take = beepDuration
                };

                // Converts the float sample stream into an IEEE-float wave provider that
                // WaveOutEvent can play.
                var waveProvider = new SampleToWaveProvider(offset);

                waveOut = new WaveOutEvent();
                waveOut.Init(waveProvider);
                // The beep is generated in memory, so only the device needs releasing when it
                // ends.
                waveOut.PlaybackStopped += (s, e) =>
                {
                    (s as WaveOutEvent)?.Dispose();
                    if (ReferenceEquals(waveOut, s)) waveOut = null;
                };
                waveOut.Play();

                _logger.LogInfo("播放合成哔声作为回退");
            }
            catch (Exception ex)
            {
                // There is no further fallback; if this fails, the only trace is the log entry.
                _logger.LogError($"播放合成哔声失败: {ex.Message}");
            }
        }
        #endregion
    }
}
