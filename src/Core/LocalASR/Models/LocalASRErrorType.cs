using System;

namespace selnetor.Core.LocalASR.Models
{
    public enum LocalASRErrorType
    {
        ModelLoadFailed,
        InferenceFailed,
        DecodeFailed,
        InvalidAudio,
        Unknown
    }

    /// <summary>
    /// ErrorType lets callers tell the load, inference and decode stages apart without parsing the
    /// message.
    /// </summary>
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
