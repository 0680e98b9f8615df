using System;
using selnetor.Core.LocalASR.Models;
using selnetor.Utils.Logger;

namespace selnetor.Core.LocalASR.Audio
{
    /// <summary>
    /// 与 Kaldi 一致的对数梅尔滤波器组（Fbank）特征提取器：
    /// 16 位幅度的采样点，汉明窗，去直流，预加重 0.97，功率谱，梅尔滤波，取对数
    /// </summary>
    public class FbankFeatureExtractor
    {
        private const double PREEMPHASIS = 0.97;
        private const double LOW_FREQ = 20.0;
        // 对数前能量的下限（float 的机器精度）
        private const double ENERGY_FLOOR = 1.1920928955078125e-07;

        private readonly ILogger _logger = LoggerFactory.GetLogger("FbankFeatureExtractor");
        private readonly int _numMelBins;
        private readonly int _fftSize;
        private readonly int _frameShift;
        private readonly int _frameLength;
        private readonly double[] _window;
        /// <summary>
        /// 每个梅尔滤波器在 0 到 fftSize/2-1 号频点上的权重
        /// </summary>
        private readonly double[][] _melBanks;

        /// <summary>
        /// 创建特征提取器
        /// </summary>
        /// <param name="sampleRate">采样率</param>
        /// <param name="numMelBins">梅尔滤波器个数</param>
        /// <param name="fftSize">FFT 点数（2 的幂，不小于帧长）</param>
        /// <param name="frameShift">帧移（采样点）</param>
        /// <param name="frameLength">帧长（采样点）</param>
        public FbankFeatureExtractor(int sampleRate, int numMelBins, int fftSize, int frameShift, int frameLength)
        {
            _numMelBins = numMelBins;
            _fftSize = fftSize;
            _frameShift = frameShift;
            _frameLength = frameLength;

            _window = new double[frameLength];
            for (int i = 0; i < frameLength; i++)
            {
                _window[i] = 0.54 - 0.46 * Math.Cos(2 * Math.PI * i / (frameLength - 1));
            }

            int numFftBins = fftSize / 2;
            double binWidth = (double)sampleRate / fftSize;
            double melLow = MelScale(LOW_FREQ);
            double melHigh = MelScale(sampleRate / 2.0);
            double melDelta = (melHigh - melLow) / (numMelBins + 1);
            _melBanks = new double[numMelBins][];
            for (int m = 0; m < numMelBins; m++)
            {
                double left = melLow + m * melDelta;
                double center = left + melDelta;
                double right = center + melDelta;
                _melBanks[m] = new double[numFftBins];
                for (int k = 0; k < numFftBins; k++)
                {
                    double mel = MelScale(binWidth * k);
                    if (mel > left && mel < right)
                    {
                        _melBanks[m][k] = mel <= center ? (mel - left) / (center - left) : (right - mel) / (right - center);
                    }
                }
            }
        }

        /// <summary>
        /// 提取特征
        /// </summary>
        /// <param name="samples">归一化到 [-1, 1) 的 16kHz 采样点</param>
        /// <returns>[帧数][梅尔滤波器个数] 的对数能量</returns>
        public float[][] ExtractFeatures(float[] samples)
        {
            try
            {
                if (samples.Length < _frameLength)
                {
                    throw new ArgumentException($"音频太短: {samples.Length} 个采样点不足一帧");
                }

                int numFrames = 1 + (samples.Length - _frameLength) / _frameShift;
                var features = new float[numFrames][];
                var re = new double[_fftSize];
                var im = new double[_fftSize];

                for (int f = 0; f < numFrames; f++)
                {
                    int start = f * _frameShift;
                    double mean = 0;
                    for (int i = 0; i < _frameLength; i++)
                    {
                        re[i] = samples[start + i] * 32768.0;
                        mean += re[i];
                    }
                    mean /= _frameLength;
                    for (int i = 0; i < _frameLength; i++)
                    {
                        re[i] -= mean;
                    }
                    // 从后往前预加重，首个采样点与自身相减
                    for (int i = _frameLength - 1; i > 0; i--)
                    {
                        re[i] -= PREEMPHASIS * re[i - 1];
                    }
                    re[0] -= PREEMPHASIS * re[0];
                    for (int i = 0; i < _frameLength; i++)
                    {
                        re[i] *= _window[i];
                    }
                    Array.Clear(re, _frameLength, _fftSize - _frameLength);
                    Array.Clear(im, 0, _fftSize);

                    FFT(re, im);

                    var feature = new float[_numMelBins];
                    for (int m = 0; m < _numMelBins; m++)
                    {
                        double energy = 0;
                        double[] bank = _melBanks[m];
                        for (int k = 0; k < bank.Length; k++)
                        {
                            energy += bank[k] * (re[k] * re[k] + im[k] * im[k]);
                        }
                        feature[m] = (float)Math.Log(Math.Max(energy, ENERGY_FLOOR));
                    }
                    features[f] = feature;
                }

                return features;
            }
            catch (Exception ex)
            {
                _logger.LogError("[Fbank] 特征提取失败: " + ex.Message);
                throw new LocalASRException(LocalASRErrorType.FeatureExtractionFailed, "特征提取失败: " + ex.Message, ex);
            }
        }

        private static double MelScale(double freq)
        {
            return 1127.0 * Math.Log(1.0 + freq / 700.0);
        }

        /// <summary>
        /// 原地基 2 FFT（长度须为 2 的幂）
        /// </summary>
        private static void FFT(double[] re, double[] im)
        {
            int n = re.Length;
            for (int i = 1, j = 0; i < n; i++)
            {
                int bit = n >> 1;
                for (; (j & bit) != 0; bit >>= 1)
                {
                    j ^= bit;
                }
                j ^= bit;
                if (i < j)
                {
                    (re[i], re[j]) = (re[j], re[i]);
                    (im[i], im[j]) = (im[j], im[i]);
                }
            }

            for (int len = 2; len <= n; len <<= 1)
            {
                double angle = -2 * Math.PI / len;
                int half = len / 2;
                for (int k = 0; k < half; k++)
                {
                    double wr = Math.Cos(angle * k);
                    double wi = Math.Sin(angle * k);
                    for (int i = k; i < n; i += len)
                    {
                        int j = i + half;
                        double xr = re[j] * wr - im[j] * wi;
                        double xi = re[j] * wi + im[j] * wr;
                        re[j] = re[i] - xr;
                        im[j] = im[i] - xi;
                        re[i] += xr;
                        im[i] += xi;
                    }
                }
            }
        }
    }
}
