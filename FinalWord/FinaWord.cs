/*
 * Runs a dictation window. Start builds a speech config from the injected factory, starts
 * continuous recognition on a push stream, and then starts microphone capture. Each captured
 * buffer is measured for its peak level, cut into voice-activity frames for the speedometer, and
 * written unchanged to the push stream. Recognized lines are posted to the transcript on the UI
 * thread. Stop, a recognizer cancellation, a failed start and closing the window all end in
 * StopDictationAsync. The VAD model is loaded on the first dictation and disposed when the window
 * finally closes.
 */
using System;
using System.Configuration;
using System.IO;
using System.Threading.Tasks;
using System.Windows.Forms;
using GarteBex;
using Microsoft.CognitiveServices.Speech;
using Microsoft.CognitiveServices.Speech.Audio;
using NAudio.Wave;

namespace FinalWord
{
    public partial class FinaWord : Form
    {
        /// <summary>
        /// Called on each Start click; an InvalidOperationException from it is logged and shown,
        /// and nothing is started.
        /// </summary>
        private readonly Func<SpeechConfig> _createSpeechConfig;
        /// <summary>
        /// Both URLs are read from app settings when the form is built; a missing setting leaves
        /// null.
        /// </summary>
        private readonly string _lookupUrl = ConfigurationManager.AppSettings["LicenseLookupUrl"];
        private readonly string _requestUrl = ConfigurationManager.AppSettings["LicenseRequestUrl"];

        /// <summary>
        /// Created on the first dictation and kept until the window closes.
        /// </summary>
        private SileroVad _vad;
        private PushAudioInputStream _pushStream;
        private SpeechRecognizer _recognizer;
        private WaveInEvent _waveIn;
        /// <summary>
        /// Samples of the VAD frame being filled; a frame can span two captured buffers.
        /// </summary>
        private short[] _frame;
        /// <summary>
        /// Count of samples already in _frame; between buffers it stays below _frame.Length,
        /// because a full frame resets it to 0.
        /// </summary>
        private int _frameFill;

        public FinaWord(Func<SpeechConfig> createSpeechConfig)
        {
            _createSpeechConfig = createSpeechConfig;
            InitializeComponent();
        }

        private async void FinaWord_Load(object sender, EventArgs e)
        {
            // A licensed lookup caches the speech key that CreateSpeechConfig reads.
            bool approved = await LicenseUI.ApprovedAsync(_lookupUrl);
            Log(approved ? "This workstation is licensed." : "This workstation is not licensed.");
        }

        private void btnLicense_Click(object sender, EventArgs e)
        {
            using (var licenseUI = new LicenseUI(_lookupUrl, _requestUrl))
            {
                licenseUI.ShowDialog(this);
            }
        }

        private async void btnStart_Click(object sender, EventArgs e)
        {
            SpeechConfig config;
            try
            {
                config = _createSpeechConfig();
            }
            catch (InvalidOperationException ex)
            {
                Log(ex.Message);
                ShowError(ex.Message);
                return;
            }

            // Start stays disabled until StopDictationAsync re-enables it, so a second click
            // cannot build a second pipeline.
            btnStart.Enabled = false;
            try
            {
                if (_vad == null)
                {
                    _vad = new SileroVad(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, ConfigurationManager.AppSettings["SileroVadModel"]));
                }

                // Resetting the model state and the partial frame keeps audio from an earlier
                // dictation out of the new probabilities.
                _vad.ResetState();
                _frame = new short[_vad.FrameSamples];
                _frameFill = 0;

                _pushStream = AudioInputStream.CreatePushStream(AudioStreamFormat.GetWaveFormatPCM(16000, 16, 1));
                _recognizer = new SpeechRecognizer(config, AudioConfig.FromStreamInput(_pushStream));
                // Handlers are attached before starting, so a cancellation raised during the start
                // still reaches Recognizer_Canceled.
                _recognizer.Recognized += Recognizer_Recognized;
                _recognizer.Canceled += Recognizer_Canceled;
                await _recognizer.StartContinuousRecognitionAsync();

                // Capture starts only after recognition is running, so the first buffers written
                // to the push stream have a reader.
                _waveIn = new WaveInEvent { WaveFormat = new WaveFormat(_vad.SampleRate, 16, 1) };
                _waveIn.DataAvailable += WaveIn_DataAvailable;
                _waveIn.StartRecording();

                btnStop.Enabled = true;
                Log("Dictation started.");
            }
            catch (Exception ex)
            {
                Log("Dictation could not start: " + ex.Message);
                ShowError(ex.Message);
                // Teardown handles whatever was built; if capture failed, the recognizer that had
                // already started is stopped and "Dictation stopped." is logged.
                await StopDictationAsync();
            }
        }

        private async void btnStop_Click(object sender, EventArgs e)
        {
            await StopDictationAsync();
        }

        /// <summary>
        /// Runs on the audio thread: level, voice activity, then the audio to the recognizer.
        /// </summary>
        private void WaveIn_DataAvailable(object sender, WaveInEventArgs e)
        {
            float peak = 0;
            // Walks 16-bit little-endian samples and skips a trailing odd byte; the peak is
            // normalized, so -32768 gives 1.0 and 8192 gives 0.25.
            for (int offset = 0; offset + 1 < e.BytesRecorded; offset += 2)
            {
                short sample = BitConverter.ToInt16(e.Buffer, offset);
                peak = Math.Max(peak, Math.Abs(sample / 32768f));

                // A frame can fill mid-buffer: if FrameSamples were 512, a 1600-sample buffer
                // would complete three frames and leave 64 samples for the next buffer.
                _frame[_frameFill++] = sample;
                if (_frameFill == _frame.Length)
                {
                    // The probability is scaled to percent, so 0.8 shows as 80.
                    vadSpeedo.SetValue(_vad.GetSpeechProbability(_frame) * 100f);
                    _frameFill = 0;
                }
            }

            micLevelMeter.SetLevel(peak);
            // The whole buffer goes to the recognizer whatever the VAD reported.
            _pushStream.Write(e.Buffer, e.BytesRecorded);
        }

        private void Recognizer_Recognized(object sender, SpeechRecognitionEventArgs e)
        {
            if (e.Result.Reason != ResultReason.RecognizedSpeech || string.IsNullOrWhiteSpace(e.Result.Text))
            {
                return;
            }

            string text = e.Result.Text;
            // The event arrives off the UI thread, so the append is posted to it.
            BeginInvoke(new Action(() => txtTranscript.AppendText(text + Environment.NewLine)));
        }

        private void Recognizer_Canceled(object sender, SpeechRecognitionCanceledEventArgs e)
        {
            string details = e.ErrorDetails;
            // Logging and teardown are posted to the UI thread because StopDictationAsync touches
            // controls.
            BeginInvoke(new Action(async () =>
            {
                Log("Recognition canceled: " + details);
                await StopDictationAsync();
            }));
        }

        /// <summary>
        /// Stops whatever a dictation has started, in the order the audio flows.
        /// </summary>
        private async Task StopDictationAsync()
        {
            // The fields are taken and cleared before any await, so a second call, such as Stop
            // plus a cancellation, finds null and tears nothing down twice.
            WaveInEvent waveIn = _waveIn;
            PushAudioInputStream pushStream = _pushStream;
            SpeechRecognizer recognizer = _recognizer;
            _waveIn = null;
            _pushStream = null;
            _recognizer = null;
            btnStop.Enabled = false;

            // Capture stops first so no more writes reach the stream; closing the stream then ends
            // the audio, and awaiting the stop lets the final results arrive before the recognizer
            // is disposed.
            if (waveIn != null)
            {
                waveIn.StopRecording();
                waveIn.Dispose();
            }

            if (pushStream != null)
            {
                pushStream.Close();
            }

            if (recognizer != null)
            {
                await recognizer.StopContinuousRecognitionAsync();
                recognizer.Dispose();
                Log("Dictation stopped.");
            }

            micLevelMeter.SetLevel(0);
            vadSpeedo.SetValue(0);
            btnStart.Enabled = true;
        }

        private async void FinaWord_FormClosing(object sender, FormClosingEventArgs e)
        {
            // A running dictation cancels this close; after it stops, Close raises this event
            // again with _recognizer null, so the VAD is disposed on that second pass.
            if (_recognizer != null)
            {
                // The window closes again once the dictation has stopped.
                e.Cancel = true;
                await StopDictationAsync();
                Close();
                return;
            }

            if (_vad != null)
            {
                _vad.Dispose();
            }
        }

        private void Log(string message)
        {
            // Calls from the audio or recognizer threads are posted to the UI thread.
            if (InvokeRequired)
            {
                BeginInvoke(new Action<string>(Log), message);
                return;
            }

            lstLog.Items.Add(message);
            // Selecting the newest entry keeps it in view.
            lstLog.SelectedIndex = lstLog.Items.Count - 1;
        }

        private void ShowError(string message)
        {
            MessageBox.Show(this, message, Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
    }
}
