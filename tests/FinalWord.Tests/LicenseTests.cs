/*
 * Tests the license dialog, the startup approval check and the lookup client against local
 * TestServer instances that return a fixed status and body. The dialog test runs on Ui.Run's
 * single form thread, clicks buttons and lets MessageBoxAnswerer answer each message box. It pumps
 * the message loop until the check button is enabled again. The answerer's reply decides whether
 * the dialog contacts the request server: No leaves it untouched, while Yes makes it receive the
 * thumbprint hash. The lookup tests call LicenseLookup directly and check which status each HTTP
 * answer maps to.
 */
using System;
using System.Threading.Tasks;
using System.Windows.Forms;
using GarteBex;
using Xunit;

namespace FinalWord.Tests
{
    public class LicenseTests
    {
        /// <summary>
        /// A well-formed answer with isLicensed false, shared by several tests as the case where
        /// the server is reached but refuses.
        /// </summary>
        private const string Refused = "{\"isLicensed\":false,\"status\":\"NotLicensed\",\"message\":\"Not on the list.\"}";

        [Fact]
        public void DialogChecksRequestsAndCopiesDetails()
        {
            Ui.Run(() =>
            {
                // Taken up front so that both the details text and the request body can be checked
                // for it; this relies on Build returning the same composite every time.
                string hash = HardwareThumbprint.Build().CompositeThumbprintHash;
                using (var lookup = new TestServer(200, Refused))
                using (var request = new TestServer(200, "{\"isLicensed\":false,\"status\":\"Rejected\",\"requestId\":7,\"message\":\"No.\"}"))
                using (var answerer = new MessageBoxAnswerer(DialogResult.No))
                using (var dialog = Ui.Show(new LicenseUI(lookup.Url, request.Url)))
                {
                    var check = Ui.Find<Button>(dialog, "button1");
                    var details = Ui.Find<TextBox>(dialog, "txtDetails");

                    check.PerformClick();
                    // The button being enabled again is the sign that the check finished; the test
                    // fails if that takes more than 10 seconds.
                    Assert.True(Ui.Pump(() => check.Enabled, 10000));
                    Assert.StartsWith("License Status: Not Licensed", details.Text);
                    Assert.Contains(hash, details.Text);
                    // With the box answered No, nothing reached the request server, so LastRequest
                    // is still null.
                    Assert.Null(request.LastRequest);

                    // The same answerer's timer is still running, so changing Answer makes it
                    // reply Yes to the next box.
                    answerer.Answer = DialogResult.Yes;
                    check.PerformClick();
                    // Requiring "Rejected" as well keeps the wait from ending while the earlier
                    // result is still shown; the details text becomes the failure message.
                    Assert.True(Ui.Pump(() => check.Enabled && details.Text.Contains("Rejected"), 10000), details.Text);
                    Assert.Contains("Request ID: 7", details.Text);
                    Assert.Contains(hash, request.LastRequest);

                    // Preset so that the equality below can only hold if the copy button wrote the
                    // details.
                    Clipboard.SetText("something else");
                    Ui.Find<Button>(dialog, "btnCopy").PerformClick();
                    Ui.Pump(() => false, 200);
                    Assert.Equal(details.Text, Clipboard.GetText());
                    // The copy raised a message box captioned "Copy Details", which is the last
                    // one the answerer saw.
                    Assert.Equal("Copy Details", answerer.Captions[answerer.Captions.Count - 1]);
                }

                // Unreachable gives ports on which nothing listens, so the dialog must report
                // Server Unavailable; OK answers any box it shows.
                using (new MessageBoxAnswerer(DialogResult.OK))
                using (var dialog = Ui.Show(new LicenseUI(TestServer.Unreachable, TestServer.Unreachable)))
                {
                    var check = Ui.Find<Button>(dialog, "button1");
                    check.PerformClick();
                    Assert.True(Ui.Pump(() => check.Enabled, 15000));
                    Assert.StartsWith("License Status: Server Unavailable", Ui.Find<TextBox>(dialog, "txtDetails").Text);
                }
            });
        }

        [Fact]
        public async Task StartupCheckIsFalseForARefusingOrUnreachableServer()
        {
            using (var server = new TestServer(200, Refused))
            {
                Assert.False(await LicenseUI.ApprovedAsync(server.Url));
            }

            Assert.False(await LicenseUI.ApprovedAsync(TestServer.Unreachable));
        }

        /// <summary>
        /// A non-200 code, including 500 with a valid body, and a body that is not JSON all become
        /// ServerUnavailable. The bare literal false and a body without a status become
        /// NotLicensed, and a status in the body is passed through.
        /// </summary>
        [Theory]
        [InlineData(404, "", "ServerUnavailable")]
        [InlineData(501, "", "ServerUnavailable")]
        [InlineData(500, Refused, "ServerUnavailable")]
        [InlineData(200, "licensed, probably", "ServerUnavailable")]
        [InlineData(200, "false", "NotLicensed")]
        [InlineData(200, "{\"isLicensed\":false}", "NotLicensed")]
        [InlineData(200, "{\"isLicensed\":false,\"status\":\"PendingApproval\",\"requestId\":3}", "PendingApproval")]
        public async Task LookupFoldsEveryAnswerIntoAStatus(int status, string body, string expected)
        {
            using (var server = new TestServer(status, body))
            {
                LicenseLookupResult result = await LicenseLookup.LookupLicenseAsync(HardwareThumbprint.Build(), server.Url);

                Assert.Equal(expected, result.Status);
                Assert.False(result.IsLicensed);
                // No speech subscription key is available after any of these lookups.
                Assert.Null(LicenseLookup.GetApprovedSpeechSubscriptionKey());
            }
        }

        [Fact]
        public async Task LookupNeedsAUrlAndSendsTheProductIdNormalized()
        {
            // A whitespace-only URL must raise ArgumentException; the thumbprint argument is null
            // here.
            await Assert.ThrowsAsync<ArgumentException>(() => LicenseLookup.LookupLicenseAsync(null, " "));

            using (var server = new TestServer(200, Refused))
            {
                await LicenseLookup.LookupLicenseAsync(HardwareThumbprint.Build(), server.Url, "  abc-1 ");
                // The product id is trimmed and upper-cased, so "  abc-1 " is sent as "ABC-1".
                Assert.Contains("\"productId\":\"ABC-1\"", server.LastRequest);
            }
        }
    }
}
