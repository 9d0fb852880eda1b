// Stand-in for NAudio.WinMM's WaveInEvent, the microphone, which needs Windows' winmm and a
// device. StartRecording plays the WAV named by the environment variable FINALWORD_MIC_WAV in real
// time, in BufferMilliseconds chunks, then silence until StopRecording.
using System;
using System.Diagnostics;
using System.Threading;

namespace NAudio.Wave
{
    public class WaveInEvent : IWaveIn
    {
        private Thread _thread;
        private volatile bool _stopping;

        public WaveInEvent()
        {
            WaveFormat = new WaveFormat(8000, 16, 1);
            BufferMilliseconds = 100;
        }

        public event EventHandler<WaveInEventArgs> DataAvailable;

        public event EventHandler<StoppedEventArgs> RecordingStopped;

        public WaveFormat WaveFormat { get; set; }

        public int BufferMilliseconds { get; set; }

        /// <summary>
        /// No variable, no file or another format throws, as a missing device does.
        /// </summary>
        public void StartRecording()
        {
            if (_thread != null)
                throw new InvalidOperationException("Already recording");

            string path = Environment.GetEnvironmentVariable("FINALWORD_MIC_WAV");
            if (string.IsNullOrWhiteSpace(path))
                throw new InvalidOperationException("No microphone: FINALWORD_MIC_WAV names no WAV file.");

            var reader = new WaveFileReader(path);
            if (!reader.WaveFormat.Equals(WaveFormat))
            {
                reader.Dispose();
                throw new InvalidOperationException("The microphone's WAV is " + reader.WaveFormat + ", not " + WaveFormat + ".");
            }

            _stopping = false;
            _thread = new Thread(() => Record(reader)) { IsBackground = true };
            _thread.Start();
        }

        public void StopRecording()
        {
            _stopping = true;
            // The capture thread ends after the buffer in hand, so no DataAvailable follows.
            Thread thread = _thread;
            if (thread != null && thread != Thread.CurrentThread)
                thread.Join();
        }

        public void Dispose()
        {
            StopRecording();
        }

        private void Record(WaveFileReader reader)
        {
            int blockAlign = WaveFormat.BlockAlign;
            int chunkBytes = Math.Max(blockAlign, WaveFormat.AverageBytesPerSecond * BufferMilliseconds / 1000 / blockAlign * blockAlign);
            var clock = Stopwatch.StartNew();
            Exception error = null;
            try
            {
                for (long chunk = 1; !_stopping; chunk++)
                {
                    var buffer = new byte[chunkBytes];
                    int read = 0, n;
                    while (read < chunkBytes && (n = reader.Read(buffer, read, chunkBytes - read)) > 0)
                        read += n;

                    // Each chunk is delivered when it would have been recorded.
                    int wait = (int)(chunk * BufferMilliseconds - clock.ElapsedMilliseconds);
                    if (wait > 0)
                        Thread.Sleep(wait);
                    if (!_stopping)
                        DataAvailable?.Invoke(this, new WaveInEventArgs(buffer, chunkBytes));
                }
            }
            catch (Exception ex)
            {
                error = ex;
            }
            finally
            {
                reader.Dispose();
                _thread = null;
            }

            RecordingStopped?.Invoke(this, new StoppedEventArgs(error));
        }
    }
}
