/*
 * Starts the Windows Forms app with the main form and hands it CreateSpeechConfig as a delegate,
 * so the key lookup runs only when the form calls it, not at startup.
 */
using System;
using System.Windows.Forms;

namespace FinalWord
{
    static class Program
    {
        [STAThread]
        static void Main()
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new FinaWord(CreateSpeechConfig));
        }

        /// <summary>
        /// Throws instead of building a config when the lookup returns null, empty or whitespace.
        /// </summary>
        internal static Microsoft.CognitiveServices.Speech.SpeechConfig CreateSpeechConfig()
        {
            string key = GarteBex.LicenseLookup.GetApprovedSpeechSubscriptionKey();
            if (string.IsNullOrWhiteSpace(key))
            {
                throw new InvalidOperationException("No approved Azure Speech subscription key is available. Re-run the license check.");
            }

            return Microsoft.CognitiveServices.Speech.SpeechConfig.FromEndpoint(
                new Uri("https://speech-resource.example/"),
                key);
        }
    }
}
