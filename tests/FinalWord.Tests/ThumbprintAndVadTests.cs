/*
 * Tests the hardware thumbprint's debug report and the SileroVad wrapper. The report must list
 * each raw component and each per-component hash, and the composite hash must be 64 uppercase hex
 * characters that repeat across builds. The VAD tests load silero_vad.onnx from the test output
 * directory. They check argument validation and frame size, then score whole frames of a recorded
 * WAV read by Ui.ReadSamples.
 */
using System;
using System.IO;
using System.Linq;
using GarteBex;
using Xunit;

namespace FinalWord.Tests
{
    public class ThumbprintAndVadTests
    {
        private static readonly string Model = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "silero_vad.onnx");

        [Fact]
        public void DebugReportListsEveryComponentAndAStableComposite()
        {
            HardwareThumbprint thumbprint = HardwareThumbprint.Build();
            string report = thumbprint.ToDebugReport();

            // Each raw label must start a line and be followed by ": " and at least one non-space
            // character.
            foreach (string raw in new[] { "MachineGuid", "BIOS UUID", "BIOS Serial", "Baseboard Serial", "CPU ID", "Disk Serial", "MAC Address" })
            {
                Assert.Matches("(?m)^" + raw + ": \\S", report);
            }

            var hashes = new[]
            {
                Tuple.Create("MachineGuidHash", thumbprint.MachineGuidHash),
                Tuple.Create("BiosUuidHash", thumbprint.BiosUuidHash),
                Tuple.Create("BiosSerialHash", thumbprint.BiosSerialHash),
                Tuple.Create("BaseboardSerialHash", thumbprint.BaseboardSerialHash),
                Tuple.Create("CpuIdHash", thumbprint.CpuIdHash),
                Tuple.Create("DiskSerialHash", thumbprint.DiskSerialHash),
                Tuple.Create("MacAddressHash", thumbprint.MacAddressHash)
            };
            foreach (var hash in hashes)
            {
                // An empty hash is expected to appear in the report as "(not available)".
                string shown = hash.Item2 == string.Empty ? "(not available)" : hash.Item2;
                // The value is escaped because "(not available)" holds regex metacharacters.
                // "\r?$" accepts CRLF endings, since in multiline mode $ matches only before "\n".
                Assert.Matches("(?m)^" + hash.Item1 + ": +" + System.Text.RegularExpressions.Regex.Escape(shown) + "\r?$", report);
            }

            // Without WMI and the registry these components are missing here.
            Assert.Contains("MachineGuid: (not available)", report);
            // 64 hex digits are 32 bytes.
            Assert.Matches("^[0-9A-F]{64}$", thumbprint.CompositeThumbprintHash);
            Assert.Contains(thumbprint.CompositeThumbprintHash, report);
            // A second Build on the same machine must give the same composite.
            Assert.Equal(thumbprint.CompositeThumbprintHash, HardwareThumbprint.Build().CompositeThumbprintHash);
        }

        [Fact]
        public void VadRejectsBadArguments()
        {
            Assert.Throws<ArgumentException>(() => new SileroVad(" "));
            Assert.Throws<ArgumentOutOfRangeException>(() => new SileroVad(Model, 44100));

            using (var vad = new SileroVad(Model, 8000))
            {
                // At 8000 Hz a frame is 256 samples, and a buffer of any other length, such as
                // 512, is rejected.
                Assert.Equal(256, vad.FrameSamples);
                Assert.Throws<ArgumentException>(() => vad.GetSpeechProbability(new short[512]));
            }
        }

        [Fact]
        public void VadScoresSpeechAboveSilenceAndResetStartsAfresh()
        {
            short[] samples = Ui.ReadSamples("phrases.wav");
            using (var vad = new SileroVad(Model))
            {
                int frame = vad.FrameSamples;
                // Only whole frames are scored; with 256-sample frames, 1000 samples give 3 frames
                // and the last 232 samples are dropped.
                float[] scores = Enumerable.Range(0, samples.Length / frame)
                    .Select(i => vad.GetSpeechProbability(samples.Skip(i * frame).Take(frame).ToArray()))
                    .ToArray();
                // An all-zero frame stands for silence.
                float silence = vad.GetSpeechProbability(new short[frame]);

                Assert.True(scores.Max() > 0.8f, "speech peaked at " + scores.Max());
                Assert.True(silence < 0.2f, "silence scored " + silence);

                short[] first = samples.Skip(5 * frame).Take(frame).ToArray();
                vad.ResetState();
                float afterReset = vad.GetSpeechProbability(first);
                using (var fresh = new SileroVad(Model))
                {
                    // After ResetState the score must exactly equal a new instance's score for the
                    // same frame, so no earlier state may remain.
                    Assert.Equal(fresh.GetSpeechProbability(first), afterReset);
                }
            }
        }
    }
}
