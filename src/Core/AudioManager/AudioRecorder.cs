/*
 * Captures 16 kHz mono 16-bit microphone audio through one shared NAudio input device, in one of
 * two exclusive modes: file recording, which writes each buffer to a WAV file, or streaming, which
 * passes copies of the raw PCM bytes to a subscriber. In both modes, device buffers go through
 * OnDataAvailable, which also turns each buffer into a 12-value RMS level vector for any listener
 * of OnAudioSamplesReceived. The isRecording and isStreaming flags decide whether a start or stop
 * is allowed, and writerLock keeps buffer writes from overlapping the writer's close in
 * StopRecording. CleanupRecording tears down the device and writer; it is reached from start and
 * stop failures, from the device's RecordingStopped event and from Dispose. Static helpers name
 * timestamped WAV files in an audio folder under the program's base directory and prune older
 * ones.
 */
using System;
using System.IO;
using System.Linq;
using NAudio.Wave;
using selnetor.Utils.Logger;

namespace selnetor.Core.AudioManager
{
    /// <summary>
    /// 录音服务类
    /// </summary>
    public class AudioRecorder
    {
        #region 单例模式
        /// <summary>
        /// Lazy defers construction until Shared is first read, and its default mode builds exactly
        /// one instance even if several threads read Shared at once.
        /// </summary>
        private static readonly Lazy<AudioRecorder> _instance = new(() => new AudioRecorder());
        public static AudioRecorder Shared => _instance.Value;
        #endregion

        #region 私有字段
        private readonly ILogger _logger;
        /// <summary>
        /// The single live capture device; each successful start replaces it, and CleanupRecording
        /// disposes it and sets it back to null.
        /// </summary>
        private NAudio.Wave.WaveInEvent? waveIn;
        /// <summary>
        /// Set only by StartRecording; it stays null in streaming mode, so the write in
        /// OnDataAvailable has nothing to do there.
        /// </summary>
        private NAudio.Wave.WaveFileWriter? waveFileWriter;
        private string? currentRecordingPath;
        private bool isRecording = false;
        private bool isStreaming = false;
        /// <summary>
        /// WaveInEvent raises DataAvailable on its own capture thread, so this lock stops a buffer
        /// write from running while StopRecording flushes and disposes the writer.
        /// </summary>
        private readonly object writerLock = new object();
        #endregion

        #region 属性
        /// <summary>
        /// 音频数据回调 - 12维RMS特征向量
        /// </summary>
        public Action<float[]>? OnAudioSamplesReceived { get; set; }
        
        /// <summary>
        /// 音频数据回调（用于WebSocket流式VAD）- PCM16字节数据
        /// </summary>
        public Action<byte[]>? AudioSamplesReceived { get; set; }
        #endregion

        #region 构造函数
        private AudioRecorder()
        {
            _logger = LoggerFactory.GetLogger("AudioRecorder");
        }
        #endregion

        #region 公共方法 - 录音控制
        /// <summary>
        /// 开始录音
        /// </summary>
        /// <param name="outputFilePath">输出文件路径</param>
        /// <returns>是否成功开始录音</returns>
        public bool StartRecording(string outputFilePath)
        {
            try
            {
                // Like StartStreaming, either active mode blocks a start, so the running device
                // is not replaced.
                if (isRecording || isStreaming)
                {
                    _logger.LogWarning("录音已在进行中，无法重复开始");
                    return false;
                }

                // The path is stored before any device work so StopRecording can return it after
                // the writer is gone.
                currentRecordingPath = outputFilePath;
                
                // 确保输出目录存在
                string? outputDir = Path.GetDirectoryName(outputFilePath);
                // GetDirectoryName gives an empty or null result for a bare file name, so a file
                // in the current directory skips directory creation.
                if (!string.IsNullOrEmpty(outputDir) && !Directory.Exists(outputDir))
                {
                    Directory.CreateDirectory(outputDir);
                }

                // 创建波形输入设备
                waveIn = new NAudio.Wave.WaveInEvent
                {
                    WaveFormat = new NAudio.Wave.WaveFormat(16000, 1) // 16kHz 单声道
                };

                // 创建波形文件写入器
                var fileStream = new FileStream(outputFilePath, FileMode.Create, FileAccess.Write);
                // The writer takes ownership of the FileStream; disposing the writer closes the
                // stream and writes the final data lengths into the WAV header, so the file is
                // complete only after that dispose.
                waveFileWriter = new NAudio.Wave.WaveFileWriter(fileStream, waveIn.WaveFormat);

                // 订阅数据可用事件
                waveIn.DataAvailable += OnDataAvailable;
                waveIn.RecordingStopped += OnRecordingStopped;

                // 开始录音
                waveIn.StartRecording();
                // The flag is set only after the device has started, so a throw from
                // StartRecording leaves both flags false and goes to the catch.
                isRecording = true;

                _logger.LogInfo($"开始录音: {outputFilePath}");
                return true;
            }
            catch (Exception ex)
            {
                _logger.LogError($"开始录音失败: {ex.Message}");
                // Disposes whatever writer and device were built before the failure and clears
                // both flags, so a later start is not blocked.
                CleanupRecording();
                return false;
            }
        }

        /// <summary>
        /// 停止录音
        /// </summary>
        /// <returns>录音文件路径</returns>
        public string? StopRecording()
        {
            try
            {
                if (!isRecording)
                {
                    _logger.LogWarning("当前没有进行录音");
                    return null;
                }

                // Captured before teardown, because a failure further down runs CleanupRecording
                // and the method then returns null instead of this path.
                string? recordingPath = currentRecordingPath;
                
                // 停止录音设备
                waveIn?.StopRecording();
                // Clearing the flag first makes OnDataAvailable skip new buffers; a buffer already
                // past that check waits at the lock and then finds the writer null.
                isRecording = false;

                // 确保文件写入器正确关闭；锁住写入器，等正在写入的缓冲写完
                lock (writerLock)
                {
                    // Flush and Dispose run under the same lock as the write, so the WAV header is
                    // finalised only after the last pending buffer is in the file.
                    waveFileWriter?.Flush();
                    waveFileWriter?.Dispose();
                    waveFileWriter = null;
                }
                
                // 等待文件完全释放
                System.Threading.Thread.Sleep(100);

                _logger.LogInfo($"停止录音: {recordingPath}");
                return recordingPath;
            }
            catch (Exception ex)
            {
                _logger.LogError($"停止录音失败: {ex.Message}");
                CleanupRecording();
                return null;
            }
        }

        /// <summary>
        /// 读取音频文件字节数据
        /// </summary>
        /// <param name="filePath">音频文件路径</param>
        /// <returns>音频字节数据</returns>
        public byte[]? ReadAudioFile(string filePath)
        {
            try
            {
                if (!File.Exists(filePath))
                {
                    _logger.LogError($"音频文件不存在: {filePath}");
                    return null;
                }

                // Returns the whole file, WAV header included, not only the PCM samples.
                return File.ReadAllBytes(filePath);
            }
            catch (Exception ex)
            {
                _logger.LogError($"读取音频文件失败: {ex.Message}");
                return null;
            }
        }

        /// <summary>
        /// 获取录音状态
        /// </summary>
        public bool IsRecording => isRecording;
        
        /// <summary>
        /// 获取流式识别状态
        /// </summary>
        public bool IsStreaming => isStreaming;
        #endregion

        #region 私有方法
        /// <summary>
        /// 音频数据可用事件处理
        /// </summary>
        private void OnDataAvailable(object? sender, NAudio.Wave.WaveInEventArgs e)
        {
            try
            {
                // 写入音频数据到文件（普通录音模式）
                if (isRecording && !isStreaming)
                {
                    // Only in file mode; streaming buffers are never written to the file.
                    lock (writerLock) waveFileWriter?.Write(e.Buffer, 0, e.BytesRecorded);
                }
                
                // 流式识别模式：发送原始PCM数据
                if (isStreaming && AudioSamplesReceived != null && e.BytesRecorded > 0)
                {
                    // 复制数据以避免缓冲区被覆盖
                    byte[] audioBytes = new byte[e.BytesRecorded];
                    // NAudio reuses e.Buffer for later captures, so the subscriber gets its own
                    // array of exactly BytesRecorded bytes.
                    Array.Copy(e.Buffer, audioBytes, e.BytesRecorded);
                    AudioSamplesReceived?.Invoke(audioBytes);
                }
                
                // 12维特征向量回调
                if (OnAudioSamplesReceived != null && e.BytesRecorded > 0)
                {
                    // 将原始字节数据转换为float数组
                    float[] audioSamples = new float[e.BytesRecorded / 2];
                    // Two bytes per sample: a 3200-byte buffer gives 1600 samples, which is 100 ms
                    // at 16 kHz.
                    for (int i = 0; i < audioSamples.Length; i++)
                    {
                        // 将16位PCM数据转换为float (-1.0 到 1.0)
                        short sample16 = (short)((e.Buffer[i * 2 + 1] << 8) | e.Buffer[i * 2]);
                        // Little-endian 16-bit: bytes 0x00,0x80 give -32768 and map to -1.0; bytes
                        // 0xFF,0x7F give 32767 and map to about 0.99997.
                        audioSamples[i] = sample16 / 32768.0f; // 归一化到 -1.0 到 1.0
                    }
                    
                    // 取各分段的RMS值作为特征向量
                    float[] featureVector = DownsampleTo12(audioSamples);
                    OnAudioSamplesReceived?.Invoke(featureVector);
                }
            }
            catch (Exception ex)
            {
                // Exceptions thrown by either subscriber callback also end here and are only
                // logged, so the capture device keeps delivering buffers.
                _logger.LogError($"处理音频数据失败: {ex.Message}");
            }
        }

        /// <summary>
        /// 录音停止事件处理
        /// </summary>
        private void OnRecordingStopped(object? sender, NAudio.Wave.StoppedEventArgs e)
        {
            // This is the only place the device is disposed after StopStreaming, so both flags and
            // waveIn are reset here. A late event from a device that a new start has already
            // replaced only releases that old device.
            if (sender == waveIn) CleanupRecording();
            else (sender as IDisposable)?.Dispose();
            
            if (e.Exception != null)
            {
                _logger.LogError($"录音过程中发生错误: {e.Exception.Message}");
            }
        }

        /// <summary>
        /// 清理录音资源
        /// </summary>
        private void CleanupRecording()
        {
            try
            {
                if (waveFileWriter != null)
                {
                    waveFileWriter.Dispose();
                    waveFileWriter = null;
                }

                if (waveIn != null)
                {
                    waveIn.Dispose();
                    waveIn = null;
                }

                // Both flags are cleared together, whichever mode was active.
                isRecording = false;
                isStreaming = false;
            }
            catch (Exception ex)
            {
                _logger.LogError($"清理录音资源失败: {ex.Message}");
            }
        }
        
        /// <summary>
        /// 将音频数据下采样到12维特征向量（快速调用版本）
        /// </summary>
        private float[] DownsampleTo12(float[] samples)
        {
            // 简化版本：直接计算RMS值作为特征向量
            if (samples.Length <= 12)
            {
                // Twelve or fewer samples are copied as raw values and padded with zeros, not
                // turned into RMS; for example, 5 samples fill slots 0 to 4 and slots 5 to 11 stay
                // 0.
                float[] vector = new float[12];
                Array.Copy(samples, vector, Math.Min(samples.Length, 12));
                return vector;
            }
            
            float[] result = new float[12];
            // Integer division drops the remainder: 1600 samples give segments of 133, covering
            // samples 0 to 1595, and the last 4 samples are not used.
            int segmentSize = samples.Length / 12;
            
            for (int i = 0; i < 12; i++)
            {
                int start = i * segmentSize;
                int end = Math.Min((i + 1) * segmentSize, samples.Length);
                
                float rms = 0;
                int count = 0;
                for (int j = start; j < end; j++)
                {
                    rms += samples[j] * samples[j];
                    count++;
                }
                
                // Each segment holds at least one sample here, since the input is longer than 12;
                // for a segment of 0.5 and -0.5 the result is sqrt(0.5 / 2) = 0.5.
                result[i] = count > 0 ? (float)Math.Sqrt(rms / count) : 0;
            }
            
            return result;
        }

        /// <summary>
        /// 生成录音文件路径
        /// </summary>
        /// <returns>录音文件路径</returns>
        public static string GenerateAudioFilePath()
        {
            string audioDir = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "audio");
            if (!Directory.Exists(audioDir))
            {
                Directory.CreateDirectory(audioDir);
            }
            
            // The name resolves to the millisecond, so two calls in the same millisecond return
            // the same path, and StartRecording's FileMode.Create would overwrite that file.
            string timestamp = DateTime.Now.ToString("yyyyMMdd_HHmmss_fff");
            return Path.Combine(audioDir, $"recording_{timestamp}.wav");
        }
        
        /// <summary>
        /// 开始流式录音（用于实时ASR）
        /// </summary>
        /// <returns>是否成功开始流式录音</returns>
        public bool StartStreaming()
        {
            try
            {
                if (isRecording || isStreaming)
                {
                    _logger.LogWarning("录音已在进行中，无法重复开始");
                    return false;
                }

                // 创建波形输入设备 (不写入文件，只提供音频数据回调)
                waveIn = new NAudio.Wave.WaveInEvent
                {
                    WaveFormat = new NAudio.Wave.WaveFormat(16000, 1) // 16kHz 单声道
                };

                // 订阅数据可用事件
                waveIn.DataAvailable += OnDataAvailable;
                waveIn.RecordingStopped += OnRecordingStopped;

                // 开始录音
                waveIn.StartRecording();
                // The same rule as in StartRecording: the flag is set only once the device is
                // running.
                isStreaming = true;

                _logger.LogInfo("开始流式录音");
                return true;
            }
            catch (Exception ex)
            {
                _logger.LogError($"开始流式录音失败: {ex.Message}");
                CleanupRecording();
                return false;
            }
        }
        
        /// <summary>
        /// 停止流式录音
        /// </summary>
        /// <returns>是否成功停止流式录音</returns>
        public bool StopStreaming()
        {
            try
            {
                if (!isStreaming)
                {
                    _logger.LogWarning("当前没有进行流式录音");
                    return false;
                }

                // 停止录音设备
                waveIn?.StopRecording();
                // With the flag cleared, OnDataAvailable stops forwarding PCM bytes for any buffer
                // that arrives before the device has fully halted.
                isStreaming = false;

                _logger.LogInfo("停止流式录音");
                return true;
            }
            catch (Exception ex)
            {
                _logger.LogError($"停止流式录音失败: {ex.Message}");
                CleanupRecording();
                return false;
            }
        }

        /// <summary>
        /// 清理旧的录音文件 - 只保留最新的指定数量文件
        /// </summary>
        /// <param name="keepCount">保留的文件数量</param>
        public static void CleanupOldAudioFiles(int keepCount = 10)
        {
            try
            {
                string audioDir = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "audio");
                if (!Directory.Exists(audioDir))
                    return;

                // Newest first by creation time, so with the default keepCount of 10, indexes 0 to
                // 9 are kept and every later file is deleted; a keepCount of 0 deletes every
                // match.
                var files = Directory.GetFiles(audioDir, "recording_*.wav")
                    .Select(f => new FileInfo(f))
                    .OrderByDescending(f => f.CreationTime)
                    .ToArray();

                // 删除超出保留数量的文件
                for (int i = keepCount; i < files.Length; i++)
                {
                    try
                    {
                        // Each delete has its own guard, so a file that is locked or in use does
                        // not stop the rest from being removed.
                        files[i].Delete();
                    }
                    catch
                    {
                        // 忽略删除失败的文件
                    }
                }
            }
            catch
            {
                // 忽略清理过程中的错误
            }
        }
        #endregion

        #region 资源管理
        /// <summary>
        /// 释放资源
        /// </summary>
        public void Dispose()
        {
            // Releases the device and writer and clears both mode flags.
            CleanupRecording();
        }
        #endregion
    }
}
