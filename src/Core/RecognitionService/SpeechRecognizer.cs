/*
 * Declares an empty recognizer class with only a parameterless constructor.
 */
namespace selnetor.Core.RecognitionService
{
    public class SpeechRecognizer
    {
        public SpeechRecognizer() { }
    }
}
