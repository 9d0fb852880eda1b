/*
 * Drives the dictation window end to end through the Ui helper, with capture reading the WAV named
 * by FINALWORD_MIC_WAV. The tests either inject a speech config factory or use
 * Program.CreateSpeechConfig. One run dictates a recording and checks the transcript, both meters
 * and the log, and that closing mid-dictation leaves no engine process. The other two check that a
 * refused key starts nothing and that a missing microphone is reported and torn down.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Microsoft.CognitiveServices.Speech;
using Xunit;

namespace FinalWord.Tests
{
    public class DictationTests
    {
        /// <summary>
        /// Joins the log entries with newlines so Contains checks and failure messages see the
        /// whole log.
        /// </summary>
        private static string LogText(FinaWord form)
        {
            return string.Join("\n", Ui.Find<galvonexListBox>(form, "lstLog").Items.Cast<object>());
        }

        [Fact]
        public void DictationPutsSpokenTextIntoTheTranscriptWhileBothMetersMove()
        {
            Ui.Run(() =>
            {
                // Set before Start, because capture reads the variable when recording starts.
                Environment.SetEnvironmentVariable("FINALWORD_MIC_WAV", Path.Combine(Ui.DataDir, "phrases.wav"));
                // Behind the license check: the test hands the window its own configuration.
                using (var form = Ui.Show(new FinaWord(() => SpeechConfig.FromEndpoint(new Uri("http://localhost/"), "test"))))
                {
                    var transcript = Ui.Find<galvonexTextBox>(form, "txtTranscript");
                    var speedo = Ui.Find<VADSpeedo>(form, "vadSpeedo");
                    var meter = Ui.Find<MicLevelMeter>(form, "micLevelMeter");
                    float maxVad = 0, maxLevel = 0;

                    Ui.Find<Button>(form, "btnStart").PerformClick();
                    // Returning false keeps the pump running for the full 6 s while the highest
                    // meter readings are recorded.
                    Ui.Pump(() =>
                    {
                        maxVad = Math.Max(maxVad, speedo.Value);
                        maxLevel = Math.Max(maxLevel, meter.Level);
                        return false;
                    }, 6000);
                    Ui.Find<Button>(form, "btnStop").PerformClick();
                    // The stop message is logged only after recognition has ended, so the
                    // transcript is complete by then.
                    Assert.True(Ui.Pump(() => LogText(form).Contains("Dictation stopped."), 15000), LogText(form));

                    Assert.NotEqual(string.Empty, transcript.Text.Trim());
                    // The speedometer shows percent, so a value above 50 means some frame had a
                    // speech probability over 0.5.
                    Assert.True(maxVad > 50, "VAD peaked at " + maxVad);
                    Assert.True(maxLevel > 0);
                    Assert.True(Ui.Find<Button>(form, "btnStart").Enabled);

                    // Closing the window stops a running dictation first.
                    Ui.Find<Button>(form, "btnStart").PerformClick();
                    form.Close();
                    // Disposal shows that the second Close ran after the dictation stopped; the
                    // engine process must be gone as well.
                    Assert.True(Ui.Pump(() => form.IsDisposed, 15000));
                    Assert.Empty(Process.GetProcessesByName("pocketsphinx_continuous"));
                }
            });
        }

        [Fact]
        public void StartWithoutAnApprovedKeyStartsNothing()
        {
            Ui.Run(() =>
            {
                using (var answerer = new MessageBoxAnswerer(DialogResult.OK))
                using (var form = Ui.Show(new FinaWord(Program.CreateSpeechConfig)))
                {
                    // The start-up check finds no license server and approves nothing.
                    Assert.True(Ui.Pump(() => LogText(form).Contains("This workstation is not licensed."), 15000), LogText(form));
                    Ui.Find<Button>(form, "btnStart").PerformClick();
                    Ui.Pump(() => false, 300);

                    Assert.Contains("No approved Azure Speech subscription key is available.", LogText(form));
                    // Exactly one message box, the warning from the refused start.
                    Assert.Single(answerer.Captions);
                    Assert.True(Ui.Find<Button>(form, "btnStart").Enabled);
                    Assert.False(Ui.Find<Button>(form, "btnStop").Enabled);
                }
            });
        }

        [Fact]
        public void MissingMicrophoneIsLoggedAndLeavesNothingRunning()
        {
            Ui.Run(() =>
            {
                // Without the variable, capture throws after recognition has started, which takes
                // the failed-start path.
                Environment.SetEnvironmentVariable("FINALWORD_MIC_WAV", null);
                using (var answerer = new MessageBoxAnswerer(DialogResult.OK))
                using (var form = Ui.Show(new FinaWord(() => SpeechConfig.FromEndpoint(new Uri("http://localhost/"), "test"))))
                {
                    Ui.Find<Button>(form, "btnStart").PerformClick();
                    // "Dictation stopped." appears because teardown finds the recognizer that
                    // started before capture failed.
                    Assert.True(Ui.Pump(() => LogText(form).Contains("Dictation stopped."), 10000), LogText(form));

                    Assert.Contains("Dictation could not start: No microphone", LogText(form));
                    Assert.Single(answerer.Captions);
                    Assert.Empty(Process.GetProcessesByName("pocketsphinx_continuous"));
                    Assert.True(Ui.Find<Button>(form, "btnStart").Enabled);
                    Assert.False(Ui.Find<Button>(form, "btnStop").Enabled);
                }
            });
        }
    }
}
