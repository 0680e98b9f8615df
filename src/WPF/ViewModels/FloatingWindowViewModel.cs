/*
 * Holds the display state of a floating recording and recognition window and moves it through
 * idle, recording, recognizing, and result or error phases. Each public method sets the flags,
 * status text and recognition text together, so a caller switches phase with a single call.
 * Results and errors start a five-second DispatcherTimer whose tick returns everything to the idle
 * state through Reset. Starting a recording, starting recognition or calling Reset stops that
 * timer. Every assignment replaces RecognitionText rather than appending to it.
 */
using System;
using System.Windows.Threading;
using selnetor.Utils.Logger;

namespace Selnetor.WPF.ViewModels
{
    /// <summary>
    /// Floating window ViewModel - manages floating window state and UI logic
    /// Supports each event passing complete text content independently, no text concatenation
    /// </summary>
    public class FloatingWindowViewModel : ViewModelBase
    {
        private readonly ILogger _logger;

        private string _statusText = "准备就绪";
        private string _recognitionText = "";
        /// <summary>
        /// Created in the constructor and set to null only by Cleanup; after that the
        /// null-conditional calls in the start and stop helpers do nothing.
        /// </summary>
        private DispatcherTimer? _autoCloseTimer;

        private bool _isRecording = false;
        private bool _showWaveform = false;
        private bool _isRecognizing = false;

        // Status text
        public string StatusText
        {
            get => _statusText;
            set => SetProperty(ref _statusText, value);
        }

        // Recognition text - complete content, no concatenation
        public string RecognitionText
        {
            get => _recognitionText;
            set => SetProperty(ref _recognitionText, value);
        }

        // Recording state
        public bool IsRecording
        {
            get => _isRecording;
            set => SetProperty(ref _isRecording, value);
        }

        // Show waveform
        public bool ShowWaveform
        {
            get => _showWaveform;
            set => SetProperty(ref _showWaveform, value);
        }

        // Recognizing state
        public bool IsRecognizing
        {
            get => _isRecognizing;
            set => SetProperty(ref _isRecognizing, value);
        }

        public FloatingWindowViewModel()
        {
            _logger = LoggerFactory.GetLogger("FloatingWindow");
            InitializeAutoCloseTimer();
        }

        private void InitializeAutoCloseTimer()
        {
            // The timer ticks on the dispatcher of the thread that builds the view model, so Reset
            // runs there. The tick stops the timer first, so the timer fires once per start
            // instead of every five seconds.
            _autoCloseTimer = new DispatcherTimer
            {
                Interval = TimeSpan.FromSeconds(5)
            };
            _autoCloseTimer.Tick += (s, e) =>
            {
                _autoCloseTimer.Stop();
                Reset();
            };
        }

        // Start recording
        public void StartRecording()
        {
            IsRecording = true;
            ShowWaveform = true;
            StatusText = "正在录音...";
            // Clearing here drops a result or error left from the previous cycle, and stopping the
            // timer keeps a pending tick from resetting the state mid-recording.
            RecognitionText = "";
            StopAutoCloseTimer();
            _logger.LogInfo("Started recording");
        }

        // Stop recording
        public void StopRecording()
        {
            // Unlike the other phase methods, this leaves RecognitionText, IsRecognizing and the
            // timer unchanged.
            IsRecording = false;
            ShowWaveform = false;
            StatusText = "录音结束";
            _logger.LogInfo("Stopped recording");
        }

        // Start recognition
        public void ShowRecognizing()
        {
            IsRecognizing = true;
            IsRecording = false;
            ShowWaveform = false;
            StatusText = "正在识别...";
            RecognitionText = "";
            StopAutoCloseTimer();
            _logger.LogInfo("Recognition started");
        }

        // Recognition result - passing complete text
        public void ShowResult(string text)
        {
            IsRecognizing = false;
            IsRecording = false;
            ShowWaveform = false;
            StatusText = "识别成功";
            RecognitionText = text;
            // The countdown starts after the text is set, so a result shown at 0 s is cleared by
            // Reset at about 5 s.
            StartAutoCloseTimer();
            _logger.LogInfo($"Recognition completed: {text}");
        }

        // Recognition error
        public void ShowError(string error)
        {
            IsRecognizing = false;
            IsRecording = false;
            ShowWaveform = false;
            StatusText = "识别失败";
            RecognitionText = error;
            StartAutoCloseTimer();
            _logger.LogError($"Recognition error: {error}");
        }

        // Reset status
        public void Reset()
        {
            IsRecording = false;
            IsRecognizing = false;
            ShowWaveform = false;
            StatusText = "准备就绪";
            RecognitionText = "";
            StopAutoCloseTimer();
        }

        private void StartAutoCloseTimer()
        {
            _autoCloseTimer?.Start();
        }

        private void StopAutoCloseTimer()
        {
            _autoCloseTimer?.Stop();
        }

        public override void Cleanup()
        {
            // The timer is stopped before the reference is dropped, so no tick fires on a timer
            // the field can no longer reach.
            StopAutoCloseTimer();
            _autoCloseTimer = null;
            base.Cleanup();
        }
    }
}
