// Stand-in for the Azure Speech SDK's audio input (not served by the package registry here): only
// the members FinaWord calls. A push stream hands its PCM on to the speech engine that
// SpeechRecognizer starts.
using System.IO;

namespace Microsoft.CognitiveServices.Speech.Audio
{
    public sealed class AudioStreamFormat
    {
        private AudioStreamFormat(uint samplesPerSecond)
        {
            SamplesPerSecond = samplesPerSecond;
        }

        internal uint SamplesPerSecond { get; }

        /// <summary>
        /// The engine reads raw 16-bit mono PCM, so only the rate is kept.
        /// </summary>
        public static AudioStreamFormat GetWaveFormatPCM(uint samplesPerSecond, byte bitsPerSample, byte channels)
        {
            return new AudioStreamFormat(samplesPerSecond);
        }
    }

    public abstract class AudioInputStream
    {
        internal AudioInputStream(AudioStreamFormat format)
        {
            Format = format;
        }

        internal AudioStreamFormat Format { get; }

        public static PushAudioInputStream CreatePushStream(AudioStreamFormat format)
        {
            return new PushAudioInputStream(format);
        }
    }

    public sealed class PushAudioInputStream : AudioInputStream
    {
        private readonly object _sync = new object();
        private Stream _sink;
        private bool _closed;

        internal PushAudioInputStream(AudioStreamFormat format) : base(format)
        {
        }

        public void Write(byte[] dataBuffer, int size)
        {
            lock (_sync)
            {
                // Audio before recognition starts, or after the stream is closed, has no reader.
                if (_closed || _sink == null)
                    return;

                _sink.Write(dataBuffer, 0, size);
                _sink.Flush();
            }
        }

        /// <summary>
        /// Ends the audio: the engine recognizes what is left and stops.
        /// </summary>
        public void Close()
        {
            lock (_sync)
            {
                _closed = true;
                if (_sink != null)
                    _sink.Close();
            }
        }

        internal void Attach(Stream sink)
        {
            lock (_sync)
            {
                _sink = sink;
            }
        }
    }

    public sealed class AudioConfig
    {
        private AudioConfig(PushAudioInputStream stream)
        {
            Stream = stream;
        }

        internal PushAudioInputStream Stream { get; }

        public static AudioConfig FromStreamInput(AudioInputStream audioStream)
        {
            return new AudioConfig((PushAudioInputStream)audioStream);
        }
    }
}
