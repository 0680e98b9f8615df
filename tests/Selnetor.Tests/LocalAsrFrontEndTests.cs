/*
 * Checks the local recognizer's front end stage by stage on generated input. AudioPreprocessor
 * turns WAV into 16 kHz mono 16-bit audio and NormalizePCM converts it to floats.
 * FbankFeatureExtractor slices the samples into 80-bin mel frames, LFRProcessor stacks those
 * frames, and CMVNNormalizer applies a shift and a scale read from a file. LocalAsrTestData builds
 * WAV bytes and offers a Setting helper that overrides one ConfigManager key until disposed.
 */
using NAudio.Wave;
using selnetor.Core.ConfigManager;
using selnetor.Core.LocalASR.Audio;
using selnetor.Core.LocalASR.Models;
using Xunit;

namespace Selnetor.Tests
{
    public class LocalAsrFrontEndTests
    {
        [Fact]
        public void StereoWavAt44kBecomes16kMonoAndAToneFbankPeaksInItsMelBin()
        {
            // 左声道 1 kHz 正弦（幅度 0.5），右声道静音；fmt 与 data 之间夹着 LIST 块
            byte[] input = LocalAsrTestData.Wav(44100, 2, 1.0, (t, ch) => ch == 0 ? 0.5 * Math.Sin(2 * Math.PI * 1000 * t) : 0);

            // One second of 44.1 kHz stereo input must come out as 16 kHz, 16-bit, mono.
            byte[] wav = AudioPreprocessor.Shared.ProcessAudio(input, "wav");
            using (var reader = new WaveFileReader(new MemoryStream(wav)))
            {
                Assert.Equal(new WaveFormat(16000, 16, 1), reader.WaveFormat);
            }
            float[] samples = AudioPreprocessor.Shared.NormalizePCM(wav);
            // One second at 16 kHz is 16000 samples; the lower bound allows a few samples lost in
            // resampling.
            Assert.InRange(samples.Length, 15900, 16000);
            // A peak near 0.25 rather than 0.5 means the left channel's 0.5-amplitude tone was
            // halved when mixed down with the silent right channel.
            Assert.InRange(samples.Max(), 0.23f, 0.27f);

            float[][] fbank = new FbankFeatureExtractor(16000, 80, 512, 160, 400).ExtractFeatures(samples);
            Assert.All(fbank, f => Assert.Equal(80, f.Length));
            var mean = Enumerable.Range(0, 80).Select(b => fbank.Average(f => f[b])).ToList();
            // 1000 Hz 的梅尔值约 1000，20 Hz 到 8 kHz 均分 81 段后落在第 27 个滤波器的中心
            Assert.Equal(27, mean.IndexOf(mean.Max()));
        }

        [Theory]
        [InlineData(400, 1)]
        [InlineData(559, 1)]
        [InlineData(560, 2)]
        [InlineData(16000, 98)]
        public void FbankFramesAre25msEvery10ms(int samples, int frames)
        {
            var signal = Enumerable.Range(0, samples).Select(i => (float)Math.Sin(i * 0.3) * 0.1f).ToArray();
            // 400 and 160 are a 25 ms window and a 10 ms hop at 16 kHz, so frames = 1 + (n - 400)
            // / 160 rounded down. That gives 400 → 1, 559 → 1 + 159/160 = 1, 560 → 2, and 16000 →
            // 1 + 15600/160 = 98.
            Assert.Equal(frames, new FbankFeatureExtractor(16000, 80, 512, 160, 400).ExtractFeatures(signal).Length);
        }

        [Fact]
        public void FrontEndFailuresRaiseTypedErrors()
        {
            // The bytes start with an ID3 header instead of RIFF, so WAV parsing fails, and it
            // must report AudioPreprocessFailed rather than a raw exception.
            var notWav = System.Text.Encoding.ASCII.GetBytes("ID3\u0004 this is an mp3 tag, not a RIFF file");
            var ex = Assert.Throws<LocalASRException>(() => AudioPreprocessor.Shared.ProcessAudio(notWav, "wav"));
            Assert.Equal(LocalASRErrorType.AudioPreprocessFailed, ex.ErrorType);

            // 399 samples is one short of a 400-sample window, so no frame fits and extraction
            // fails with FeatureExtractionFailed.
            ex = Assert.Throws<LocalASRException>(() => new FbankFeatureExtractor(16000, 80, 512, 160, 400).ExtractFeatures(new float[399]));
            Assert.Equal(LocalASRErrorType.FeatureExtractionFailed, ex.ErrorType);
        }

        [Fact]
        public void LfrStacksSevenFramesEverySixPaddingWithFirstAndLastFrame()
        {
            // Each frame holds a single value equal to its index, so the output shows which frames
            // were stacked.
            var frames = Enumerable.Range(0, 13).Select(i => new float[] { i }).ToArray();

            // With window 7 and stride 6, thirteen frames give three outputs. The first output is
            // padded on the left with three copies of frame 0, the second covers frames 3 to 9,
            // and the third covers 9 to 12 and repeats frame 12 three times to fill the window.
            float[][] lfr = new LFRProcessor(7, 6).Process(frames);

            Assert.Equal(3, lfr.Length);
            Assert.Equal(new float[] { 0, 0, 0, 0, 1, 2, 3 }, lfr[0]);
            Assert.Equal(new float[] { 3, 4, 5, 6, 7, 8, 9 }, lfr[1]);
            Assert.Equal(new float[] { 9, 10, 11, 12, 12, 12, 12 }, lfr[2]);
        }

        [Fact]
        public void CmvnAddsShiftThenScalesAndPassesThroughUntilLoaded()
        {
            string path = Path.GetTempFileName();
            // Text in nnet format: AddShift holds -1 -2 -3 and Rescale holds 2 0.5 1.
            File.WriteAllText(path, "<Nnet>\n<Splice> 3 3\n[ 0 ]\n<AddShift> 3 3\n<LearnRateCoef> 0 [ -1 -2 -3 ]\n"
                + "<Rescale> 3 3\n<LearnRateCoef> 0 [ 2 0.5 1 ]\n</Nnet>\n");
            var input = new[] { new float[] { 1, 2, 3 }, new float[] { 5, 6, 7 } };
            try
            {
                var cmvn = new CMVNNormalizer();
                // Until LoadFromFile is called, the normalizer returns its input unchanged.
                Assert.Equal(input, cmvn.Normalize(input));

                cmvn.LoadFromFile(path);
                var output = cmvn.Normalize(input);

                // Each value becomes (x + shift) * scale. Row 0: (1-1)*2=0, (2-2)*0.5=0,
                // (3-3)*1=0. Row 1: (5-1)*2=8, (6-2)*0.5=2, (7-3)*1=4.
                Assert.Equal(new float[] { 0, 0, 0 }, output[0]);
                Assert.Equal(new float[] { 8, 2, 4 }, output[1]);
            }
            finally
            {
                File.Delete(path);
            }
        }
    }

    /// <summary>
    /// 本地识别测试共用的 WAV 生成与配置改写
    /// </summary>
    internal static class LocalAsrTestData
    {
        /// <summary>
        /// 16 位 PCM WAV，fmt 与 data 之间带一个 LIST 块；sample(t, 声道) 取值 [-1, 1]
        /// </summary>
        public static byte[] Wav(int sampleRate, int channels, double seconds, Func<double, int, double> sample)
        {
            // frames counts sample instants, and each instant holds one 2-byte sample per channel.
            int frames = (int)(sampleRate * seconds);
            int dataBytes = frames * channels * 2;
            using var stream = new MemoryStream();
            using var w = new BinaryWriter(stream);
            // The RIFF size is 48 + dataBytes: "WAVE" is 4 bytes, the fmt chunk 8 + 16, the LIST
            // chunk 8 + 4, and the data header 8, which totals 48, plus the samples.
            w.Write("RIFF"u8); w.Write(48 + dataBytes); w.Write("WAVE"u8);
            w.Write("fmt "u8); w.Write(16); w.Write((short)1); w.Write((short)channels);
            w.Write(sampleRate); w.Write(sampleRate * channels * 2); w.Write((short)(channels * 2)); w.Write((short)16);
            w.Write("LIST"u8); w.Write(4); w.Write("INFO"u8);
            w.Write("data"u8); w.Write(dataBytes);
            // Samples are interleaved: within each instant every channel is written in turn,
            // scaled by 32767 and rounded to a short.
            for (int i = 0; i < frames; i++)
                for (int c = 0; c < channels; c++)
                    w.Write((short)Math.Round(sample((double)i / sampleRate, c) * 32767));
            w.Flush();
            return stream.ToArray();
        }

        /// <summary>
        /// 改写一个配置项，Dispose 时还原（原先没有则删除）
        /// </summary>
        public static IDisposable Setting(string key, object value)
        {
            var config = ConfigManager.Shared;
            // A key that is absent is recorded as null, so disposal removes it instead of writing
            // a value back.
            object? previous = config.ContainsKey(key) ? config.GetValue<object>(key) : null;
            config.SetValue(key, value);
            return new Restore(() =>
            {
                if (previous == null) config.RemoveValue(key);
                else config.SetValue(key, previous);
            });
        }

        /// <summary>
        /// Each Dispose call runs the captured restore action.
        /// </summary>
        private sealed class Restore(Action restore) : IDisposable
        {
            public void Dispose() => restore();
        }
    }
}
