/*
 * Defines the categories of local speech recognition failure and an exception that carries one of
 * them, so callers can branch on ErrorType rather than on message text. Both constructors set the
 * category, and the second also keeps the underlying exception as InnerException.
 */
using System;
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
        ModelNotFound,
        ModelLoadFailed,
        AudioPreprocessFailed,
        FeatureExtractionFailed,
        InferenceFailed,
        DecodeFailed,
        InvalidAudio,
        Unknown
    }

    public class LocalASRException : Exception
    {
        public LocalASRErrorType ErrorType { get; }

        public LocalASRException(LocalASRErrorType errorType, string message) : base(message)
        {
            ErrorType = errorType;
        }

        public LocalASRException(LocalASRErrorType errorType, string message, Exception innerException) : base(message, innerException)
        {
            ErrorType = errorType;
        }
    }
}
