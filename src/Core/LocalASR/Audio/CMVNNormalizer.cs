using System;
using System.Globalization;
using System.IO;
using System.Linq;
using selnetor.Utils.Logger;

namespace selnetor.Core.LocalASR.Audio
{
    /// <summary>
    /// 倒谱均值方差归一化（CMVN），参数来自 am.mvn 的 &lt;AddShift&gt; 与 &lt;Rescale&gt;
    /// </summary>
    public class CMVNNormalizer
    {
        private readonly ILogger _logger = LoggerFactory.GetLogger("CMVNNormalizer");
        private float[]? _shift;
        private float[]? _scale;

        /// <summary>
        /// 从 am.mvn（Kaldi nnet 文本格式）读取平移与缩放
        /// </summary>
        /// <param name="path">am.mvn 路径</param>
        public void LoadFromFile(string path)
        {
            var lines = File.ReadAllLines(path);
            float[]? shift = null;
            float[]? scale = null;
            for (int i = 0; i + 1 < lines.Length; i++)
            {
                string line = lines[i].TrimStart();
                if (line.StartsWith("<AddShift>"))
                {
                    shift = ParseVector(lines[i + 1]);
                }
                else if (line.StartsWith("<Rescale>"))
                {
                    scale = ParseVector(lines[i + 1]);
                }
            }

            if (shift == null || scale == null)
            {
                throw new InvalidDataException($"CMVN 文件缺少 <AddShift> 或 <Rescale>: {path}");
            }

            _shift = shift;
            _scale = scale;
            _logger.LogInfo($"[CMVN] 已加载 {path}，维度: {shift.Length}");
        }

        /// <summary>
        /// 对每帧计算 (x + shift) * scale；未加载参数时原样返回
        /// </summary>
        /// <param name="features">[帧数][维度] 的特征</param>
        /// <returns>归一化后的特征</returns>
        public float[][] Normalize(float[][] features)
        {
            if (_shift == null || _scale == null)
            {
                return features;
            }

            var result = new float[features.Length][];
            for (int t = 0; t < features.Length; t++)
            {
                var frame = new float[features[t].Length];
                for (int j = 0; j < frame.Length; j++)
                {
                    frame[j] = (features[t][j] + _shift[j]) * _scale[j];
                }
                result[t] = frame;
            }
            return result;
        }

        /// <summary>
        /// 取出一行中方括号内的数值，如 "&lt;LearnRateCoef&gt; 0 [ -8.3 -8.6 ]"
        /// </summary>
        private static float[] ParseVector(string line)
        {
            int open = line.IndexOf('[');
            int close = line.LastIndexOf(']');
            return line.Substring(open + 1, close - open - 1)
                .Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(v => float.Parse(v, CultureInfo.InvariantCulture))
                .ToArray();
        }
    }
}
