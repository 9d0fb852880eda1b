// Stand-in for the Azure Speech SDK (not served by the package registry here): only the members
// FinaWord and Program call. Recognition is handed to Debian's pocketsphinx_continuous, which reads
// the pushed PCM on stdin and prints one line per utterance as soon as a pause ends it.
using System;
using System.Diagnostics;
using System.Threading.Tasks;
using Microsoft.CognitiveServices.Speech.Audio;

namespace Microsoft.CognitiveServices.Speech
{
    public sealed class SpeechConfig
    {
        private SpeechConfig()
        {
        }

        /// <summary>
        /// The local engine needs neither the endpoint nor the key.
        /// </summary>
        public static SpeechConfig FromEndpoint(Uri endpoint, string subscriptionKey)
        {
            return new SpeechConfig();
        }
    }

    public enum ResultReason
    {
        RecognizedSpeech
    }

    public sealed class SpeechRecognitionResult
    {
        internal SpeechRecognitionResult(string text)
        {
            Text = text;
        }

        public string Text { get; }

        public ResultReason Reason
        {
            get { return ResultReason.RecognizedSpeech; }
        }
    }

    public class SpeechRecognitionEventArgs : EventArgs
    {
        internal SpeechRecognitionEventArgs(SpeechRecognitionResult result)
        {
            Result = result;
        }

        public SpeechRecognitionResult Result { get; }
    }

    public sealed class SpeechRecognitionCanceledEventArgs : EventArgs
    {
        internal SpeechRecognitionCanceledEventArgs(string errorDetails)
        {
            ErrorDetails = errorDetails;
        }

        public string ErrorDetails { get; }
    }

    public sealed class SpeechRecognizer : IDisposable
    {
        private readonly PushAudioInputStream _stream;
        private Process _engine;
        private Task _reading = Task.CompletedTask;

        public SpeechRecognizer(SpeechConfig speechConfig, AudioConfig audioConfig)
        {
            _stream = audioConfig.Stream;
        }

        public event EventHandler<SpeechRecognitionEventArgs> Recognized;

        public event EventHandler<SpeechRecognitionCanceledEventArgs> Canceled;

        public Task StartContinuousRecognitionAsync()
        {
            try
            {
                _engine = Process.Start(new ProcessStartInfo(
                    "pocketsphinx_continuous",
                    "-infile /dev/stdin -samprate " + _stream.Format.SamplesPerSecond + " -logfn /dev/null")
                {
                    UseShellExecute = false,
                    RedirectStandardInput = true,
                    RedirectStandardOutput = true
                });
            }
            catch (Exception ex)
            {
                Canceled?.Invoke(this, new SpeechRecognitionCanceledEventArgs("The speech engine could not be started: " + ex.Message));
                return Task.CompletedTask;
            }

            _stream.Attach(_engine.StandardInput.BaseStream);
            var output = _engine.StandardOutput;
            // Each line is an utterance, raised as soon as the engine prints it.
            _reading = Task.Run(() =>
            {
                string line;
                while ((line = output.ReadLine()) != null)
                {
                    string text = line.Trim();
                    if (text.Length > 0)
                        Recognized?.Invoke(this, new SpeechRecognitionEventArgs(new SpeechRecognitionResult(text)));
                }
            });
            return Task.CompletedTask;
        }

        /// <summary>
        /// Ends the audio and completes once the engine has printed its last lines.
        /// </summary>
        public Task StopContinuousRecognitionAsync()
        {
            _stream.Close();
            return _reading;
        }

        public void Dispose()
        {
            if (_engine == null)
                return;

            if (!_engine.HasExited)
                _engine.Kill();
            _engine.WaitForExit();
            _engine.Dispose();
        }
    }
}
