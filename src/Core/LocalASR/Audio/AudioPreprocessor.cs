using System;
using System.Collections.Generic;
using System.IO;
using NAudio.Wave;
using NAudio.Wave.SampleProviders;
using selnetor.Core.LocalASR.Models;
using selnetor.Utils.Logger;

namespace selnetor.Core.LocalASR.Audio
{
    /// <summary>
    /// 音频预处理器：把录音统一为 16kHz 单声道 16 位 WAV，并取出采样点
    /// </summary>
    public class AudioPreprocessor
    {
        /// <summary>
        /// 模型要求的采样率
        /// </summary>
        private const int TARGET_SAMPLE_RATE = 16000;

        private static readonly Lazy<AudioPreprocessor> _instance = new(() => new AudioPreprocessor());
        private readonly ILogger _logger = LoggerFactory.GetLogger("AudioPreprocessor");

        /// <summary>
        /// 单例实例
        /// </summary>
        public static AudioPreprocessor Shared => _instance.Value;

        private AudioPreprocessor()
        {
        }

        /// <summary>
        /// 把音频转换为 16kHz 单声道 16 位 PCM 的 WAV（按 RIFF 块读取，立体声取平均，其他采样率重采样）
        /// </summary>
        /// <param name="audioData">原始音频数据</param>
        /// <param name="format">音频格式，只支持 "wav"</param>
        /// <returns>转换后的 WAV 数据</returns>
        public byte[] ProcessAudio(byte[] audioData, string format)
        {
            try
            {
                if (!string.Equals(format, "wav", StringComparison.OrdinalIgnoreCase))
                {
                    throw new NotSupportedException($"不支持的音频格式: {format}");
                }

                using var reader = new WaveFileReader(new MemoryStream(audioData));
                _logger.LogInfo($"[AudioPreprocessor] 输入格式: {reader.WaveFormat}");

                ISampleProvider samples = reader.ToSampleProvider();
                if (samples.WaveFormat.Channels == 2)
                {
                    samples = samples.ToMono();
                }
                if (samples.WaveFormat.SampleRate != TARGET_SAMPLE_RATE)
                {
                    samples = new WdlResamplingSampleProvider(samples, TARGET_SAMPLE_RATE);
                }

                using var output = new MemoryStream();
                WaveFileWriter.WriteWavFileToStream(output, new SampleToWaveProvider16(samples));
                return output.ToArray();
            }
            catch (Exception ex)
            {
                _logger.LogError("[AudioPreprocessor] 音频预处理失败: " + ex.Message);
                throw new LocalASRException(LocalASRErrorType.AudioPreprocessFailed, "音频预处理失败: " + ex.Message, ex);
            }
        }

        /// <summary>
        /// 读出 WAV 的采样点，归一化到 [-1, 1)
        /// </summary>
        /// <param name="wavData">ProcessAudio 输出的 WAV 数据</param>
        /// <returns>采样点</returns>
        public float[] NormalizePCM(byte[] wavData)
        {
            try
            {
                using var reader = new WaveFileReader(new MemoryStream(wavData));
                ISampleProvider provider = reader.ToSampleProvider();
                var samples = new List<float>();
                var buffer = new float[4096];
                int read;
                while ((read = provider.Read(buffer)) > 0)
                {
                    samples.AddRange(new ArraySegment<float>(buffer, 0, read));
                }
                return samples.ToArray();
            }
            catch (Exception ex)
            {
                _logger.LogError("[AudioPreprocessor] PCM 归一化失败: " + ex.Message);
                throw new LocalASRException(LocalASRErrorType.AudioPreprocessFailed, "PCM 归一化失败: " + ex.Message, ex);
            }
        }
    }
}
