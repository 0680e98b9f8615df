using System;

namespace selnetor.Core.LocalASR.Audio
{
    /// <summary>
    /// 低帧率（LFR）处理：每 n 帧取一次，把相邻 m 帧拼成一帧
    /// </summary>
    public class LFRProcessor
    {
        private readonly int _lfrM;
        private readonly int _lfrN;

        /// <summary>
        /// 创建 LFR 处理器
        /// </summary>
        /// <param name="lfrM">拼接的帧数</param>
        /// <param name="lfrN">步长（帧）</param>
        public LFRProcessor(int lfrM, int lfrN)
        {
            _lfrM = lfrM;
            _lfrN = lfrN;
        }

        /// <summary>
        /// 输出 ceil(T/n) 帧，每帧 m×维度；开头补 (m-1)/2 份首帧，结尾不足时补末帧
        /// </summary>
        /// <param name="features">[T][维度] 的特征</param>
        /// <returns>[ceil(T/n)][m×维度] 的特征</returns>
        public float[][] Process(float[][] features)
        {
            int frames = features.Length;
            if (frames == 0)
            {
                return features;
            }

            int dim = features[0].Length;
            int leftPadding = (_lfrM - 1) / 2;
            var result = new float[(frames + _lfrN - 1) / _lfrN][];
            for (int i = 0; i < result.Length; i++)
            {
                var stacked = new float[_lfrM * dim];
                for (int j = 0; j < _lfrM; j++)
                {
                    int source = Math.Clamp(i * _lfrN + j - leftPadding, 0, frames - 1);
                    Array.Copy(features[source], 0, stacked, j * dim, dim);
                }
                result[i] = stacked;
            }
            return result;
        }
    }
}
