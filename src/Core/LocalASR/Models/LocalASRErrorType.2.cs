using Newtonsoft.Json;
using selnetor.Core.ConfigManager;
using Microsoft.ML.OnnxRuntime;
using Microsoft.ML.OnnxRuntime.Tensors;

namespace selnetor.Core.LocalASR.Models
{
    /// <summary>
    /// Local ASR error types
    /// </summary>
    public enum LocalASRErrorType
    {
        /// <summary>
        /// Add new kinds before Unknown, or give them explicit values, so existing numbers do not
        /// shift if they are stored.
        /// </summary>
        ModelNotFound,
        ModelLoadFailed,
        AudioPreprocessFailed,
        FeatureExtractionFailed,
        InferenceFailed,
        DecodeFailed,
        Unknown
    }
}
