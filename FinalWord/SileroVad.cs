/*
 * Scores fixed-size frames of 16-bit PCM for speech with an ONNX Runtime voice activity model that
 * carries recurrent state between calls. The constructor checks the sample rate, picks the frame
 * length and starts with a zeroed state buffer. Each GetSpeechProbability call scales the samples
 * to floats and runs the model with the current state and rate. It then keeps the returned state
 * for the next call, so frames must arrive in stream order. ResetState zeroes that state before an
 * unrelated stream.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.ML.OnnxRuntime;
using Microsoft.ML.OnnxRuntime.Tensors;

namespace FinalWord
{
    internal sealed class SileroVad : IDisposable
    {
        private const int BatchSize = 1;
        /// <summary>
        /// State tensor shape is StateLayers x BatchSize x StateHiddenSize, so 2 x 1 x 128 = 256
        /// floats.
        /// </summary>
        private const int StateLayers = 2;
        private const int StateHiddenSize = 128;

        private readonly InferenceSession _session;
        private readonly int _sampleRate;
        private readonly int _frameSamples;
        private float[] _state;

        public SileroVad(string modelPath, int sampleRate = 16000)
        {
            if (string.IsNullOrWhiteSpace(modelPath))
            {
                throw new ArgumentException(
                    "Model path is required.",
                    "modelPath");
            }

            switch (sampleRate)
            {
                case 8000:
                case 16000:
                    _sampleRate = sampleRate;
                    // Both rates give 32 ms frames: 512 / 16000 = 256 / 8000 = 0.032 s.
                    _frameSamples = sampleRate == 16000
                        ? 512
                        : 256;
                    break;
                default:
                    throw new ArgumentOutOfRangeException(
                        "sampleRate",
                        "Silero VAD expects 8000 or 16000 Hz.");
            }

            _state = new float[StateLayers * BatchSize * StateHiddenSize];
            _session = new InferenceSession(modelPath);
        }

        public int SampleRate
        {
            get { return _sampleRate; }
        }

        public int FrameSamples
        {
            get { return _frameSamples; }
        }

        public float GetSpeechProbability(short[] pcmSamples)
        {
            if (pcmSamples == null)
            {
                throw new ArgumentNullException("pcmSamples");
            }

            if (pcmSamples.Length != _frameSamples)
            {
                throw new ArgumentException(
                    string.Format(
                        "Expected exactly {0} PCM samples per frame.",
                        _frameSamples),
                    "pcmSamples");
            }

            var input = new DenseTensor<float>(
                new[] { BatchSize, _frameSamples });
            for (var index = 0; index < pcmSamples.Length; index++)
            {
                // Dividing by 32768 maps the short range onto -1.0 up to just under 1.0; for
                // example 16384 becomes 0.5.
                input[0, index] = pcmSamples[index] / 32768.0f;
            }

            var state = new DenseTensor<float>(
                _state,
                new[]
                {
                    StateLayers,
                    BatchSize,
                    StateHiddenSize
                });
            // The empty shape array makes the sample rate a scalar tensor rather than a
            // one-element vector.
            var sampleRate = new DenseTensor<long>(
                new long[] { _sampleRate },
                new int[0]);

            var inputs = new List<NamedOnnxValue>
            {
                NamedOnnxValue.CreateFromTensor("input", input),
                NamedOnnxValue.CreateFromTensor("state", state),
                NamedOnnxValue.CreateFromTensor("sr", sampleRate)
            };

            using (var results = _session.Run(inputs))
            {
                // Results are looked up by output name, so First throws if the model lacks an
                // "output" or "stateN" output.
                var probability = results
                    .First(result => result.Name == "output")
                    .AsTensor<float>();

                var nextState = results
                    .First(result => result.Name == "stateN")
                    .AsTensor<float>();
                // The state is copied out before the using block disposes the results; skipped or
                // reordered frames would change later scores.
                _state = nextState.ToArray();

                return probability[0, 0];
            }
        }

        public void ResetState()
        {
            // Clears in place, so the next frame is scored as the start of a new stream.
            Array.Clear(_state, 0, _state.Length);
        }

        public void Dispose()
        {
            _session.Dispose();
        }
    }
}
