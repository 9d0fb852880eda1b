/*
 * Checks whether this workstation is licensed by building a hardware thumbprint and sending it,
 * with an optional product id, to a lookup endpoint. If the machine is not licensed, it can send a
 * license request to a second endpoint. The static Approved methods give non-UI callers a plain
 * true or false. The Check License handler passes the lookup status through a fixed chain of
 * branches: unavailable, licensed, pending, blocked, and otherwise unlicensed with a Yes/No
 * prompt. If the user agrees, the request result goes through a similar chain that ends in a
 * general report. Each branch writes a report built by a Build*Message helper into the read-only
 * text box and shows a message box.
 */
using System;
using System.Windows.Forms;
using System.Threading.Tasks;

namespace GarteBex
{
    public partial class LicenseUI : Form
    {
        /// <summary>
        /// Endpoint queried on every Check License click.
        /// </summary>
        private readonly string _lookupUrl;
        /// <summary>
        /// Endpoint used only after the user answers Yes to the unlicensed prompt.
        /// </summary>
        private readonly string _requestUrl;
        /// <summary>
        /// Already normalized, so it is either null or trimmed upper-case text, and the same form
        /// goes to every lookup, request and report.
        /// </summary>
        private readonly string _productId;

        /// <summary>
        /// Passes a null product id, so no "Product:" line appears in reports and the lookup
        /// receives null.
        /// </summary>
        public LicenseUI(string lookupUrl, string requestUrl) : this(lookupUrl, requestUrl, null)
        {
        }

        public LicenseUI(string lookupUrl, string requestUrl, string productId)
        {
            _lookupUrl = lookupUrl;
            _requestUrl = requestUrl;
            _productId = NormalizeProductId(productId);
            InitializeComponent();
            txtDetails.Text = "Click 'Check License' to verify or request a license for this workstation.";
        }

        /// <summary>
        /// The awaits here use ConfigureAwait(false), so their continuations do not need the
        /// caller's synchronization context while Approved blocks on the result.
        /// </summary>
        public static async Task<bool> ApprovedAsync(string lookupUrl)
        {
            return await ApprovedAsync(lookupUrl, null).ConfigureAwait(false);
        }

        public static async Task<bool> ApprovedAsync(string lookupUrl, string productId)
        {
            // A fresh thumbprint is built on each call; nothing is cached between checks.
            var thumbprint = HardwareThumbprint.Build();
            var lookup = await LicenseLookup.LookupLicenseAsync(thumbprint, lookupUrl, NormalizeProductId(productId)).ConfigureAwait(false);
            // A null lookup means the server could not be reached, and it counts as not approved.
            if (lookup == null) return false;
            // Either signal is enough. IsLicensed false with Status "LICENSED" still returns true,
            // because this comparison ignores case.
            return lookup.IsLicensed || string.Equals(lookup.Status, "Licensed", StringComparison.OrdinalIgnoreCase);
        }

        public static bool Approved(string lookupUrl)
        {
            return Approved(lookupUrl, null);
        }

        public static bool Approved(string lookupUrl, string productId)
        {
            // Blocks the calling thread until the lookup finishes. GetAwaiter().GetResult rethrows
            // the original exception rather than wrapping it in an AggregateException.
            return ApprovedAsync(lookupUrl, productId).GetAwaiter().GetResult();
        }

        private async void button1_Click(object sender, EventArgs e)
        {
            // Disabling the button stops a second click from starting an overlapping lookup while
            // this one is awaited. The finally block re-enables it on every return path and when
            // an exception is thrown.
            button1.Enabled = false;
            txtDetails.Text = "Checking license status...";

            try
            {
                var thumbprint = HardwareThumbprint.Build();

                var lookup = await LicenseLookup.LookupLicenseAsync(thumbprint, _lookupUrl, _productId);
                // A null result and the "ServerUnavailable" status take the same branch. Only the
                // null case needs a built-in message, because the other carries its own.
                if (lookup == null || lookup.Status == "ServerUnavailable")
                {
                    var message = lookup == null ? "License server endpoint is unavailable." : lookup.Message;
                    SetDetails(BuildServerUnavailableMessage(thumbprint, _productId, message));
                    ShowInfo("License Lookup", message);
                    return;
                }

                // These status checks are exact and case-sensitive, unlike ApprovedAsync. A status
                // of "licensed" matches neither this nor the pending branch and ends in the
                // unlicensed prompt.
                if (lookup.Status == "Licensed")
                {
                    var message = string.IsNullOrWhiteSpace(lookup.Message) ? "Licensed: TRUE" : lookup.Message;
                    SetDetails(BuildLicensedMessage(thumbprint, _productId, lookup));
                    ShowInfo("License Lookup", message);
                    return;
                }

                if (lookup.Status == "PendingApproval")
                {
                    var details = BuildPendingMessage(thumbprint, _productId, lookup);
                    SetDetails(details);
                    TryCopyToClipboard(details);
                    ShowInfo("License Lookup", "A license request is already pending. Details were copied to the clipboard.");
                    return;
                }

                // Blocked statuses are matched ignoring case, after the exact-match branches.
                if (IsBlockedStatus(lookup.Status))
                {
                    var details = BuildBlockedMessage(thumbprint, _productId, lookup);
                    SetDetails(details);
                    TryCopyToClipboard(details);
                    ShowInfo("License Lookup", BuildBlockedStatusNotification(lookup.Status));
                    return;
                }

                // Any status left over, including unknown ones, is treated as not licensed. The
                // report ends with "Submit a license request now?", so it doubles as the Yes/No
                // question text.
                var unlicensedDetails = BuildUnlicensedMessage(thumbprint, _productId, lookup);
                SetDetails(unlicensedDetails);
                var submitRequest = MessageBox.Show(
                    unlicensedDetails,
                    "License Lookup",
                    MessageBoxButtons.YesNo,
                    MessageBoxIcon.Question);

                // No, or closing the box, leaves the unlicensed report in the text box and sends
                // no request.
                if (submitRequest != DialogResult.Yes)
                {
                    return;
                }

                txtDetails.Text = "Submitting license request...";
                // The thumbprint from the lookup is reused, so the request describes the same
                // hardware that was checked.
                var requestResult = await LicenseLookup.RequestLicenseAsync(thumbprint, _requestUrl, _productId);
                if (requestResult == null || requestResult.Status == "ServerUnavailable")
                {
                    var message = requestResult == null
                        ? "License request endpoint is unavailable."
                        : requestResult.Message;
                    SetDetails(BuildServerUnavailableMessage(thumbprint, _productId, message));
                    ShowInfo("License Request", message);
                    return;
                }

                // In this chain pending comes before licensed, because a new request normally
                // comes back pending.
                if (requestResult.Status == "PendingApproval")
                {
                    var details = BuildPendingMessage(thumbprint, _productId, requestResult);
                    SetDetails(details);
                    TryCopyToClipboard(details);
                    ShowInfo("License Request", "License request submitted. Details were copied to the clipboard.");
                    return;
                }

                if (requestResult.Status == "Licensed")
                {
                    var message = string.IsNullOrWhiteSpace(requestResult.Message) ? "Licensed: TRUE" : requestResult.Message;
                    SetDetails(BuildLicensedMessage(thumbprint, _productId, requestResult));
                    ShowInfo("License Request", message);
                    return;
                }

                if (IsBlockedStatus(requestResult.Status))
                {
                    var details = BuildBlockedMessage(thumbprint, _productId, requestResult);
                    SetDetails(details);
                    TryCopyToClipboard(details);
                    ShowInfo("License Request", BuildBlockedStatusNotification(requestResult.Status));
                    return;
                }

                // Statuses that match no branch above get a general report showing the raw status,
                // and a generic popup when the server sent no message.
                var fallbackMessage = string.IsNullOrWhiteSpace(requestResult.Message)
                    ? "License request completed."
                    : requestResult.Message;
                SetDetails(BuildGeneralMessage(thumbprint, _productId, requestResult));
                ShowInfo("License Request", fallbackMessage);
            }
            finally
            {
                button1.Enabled = true;
            }
        }

        private void btnCopy_Click(object sender, EventArgs e)
        {
            // Blank or whitespace-only text is ignored silently, and no message box appears.
            if (string.IsNullOrWhiteSpace(txtDetails.Text)) return;
            if (TryCopyToClipboard(txtDetails.Text))
            {
                ShowInfo("Copy Details", "Details copied to clipboard.");
            }
            else
            {
                ShowInfo("Copy Details", "Unable to copy details to the clipboard.");
            }
        }

        private void SetDetails(string message)
        {
            // Null becomes empty so the text box never receives null.
            txtDetails.Text = message ?? string.Empty;
        }

        private static void ShowInfo(string title, string message)
        {
            MessageBox.Show(
                message,
                title,
                MessageBoxButtons.OK,
                MessageBoxIcon.Information);
        }

        private static bool TryCopyToClipboard(string text)
        {
            try
            {
                // The whitespace check keeps empty text from reaching Clipboard.SetText. Any
                // exception from SetText, such as another process holding the clipboard, is turned
                // into false.
                if (string.IsNullOrWhiteSpace(text)) return false;
                Clipboard.SetText(text);
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Report layout: status line, optional product line, optional server message, then the
        /// thumbprint hash. A null thumbprint leaves the hash line blank.
        /// </summary>
        private static string BuildLicensedMessage(HardwareThumbprint thumbprint, string productId, LicenseLookupResult result)
        {
            var sb = new System.Text.StringBuilder();
            sb.AppendLine("License Status: Licensed");
            AppendProductLine(sb, productId);
            sb.AppendLine();
            if (!string.IsNullOrWhiteSpace(result.Message))
            {
                sb.AppendLine(result.Message);
                sb.AppendLine();
            }
            sb.AppendLine("Hardware Thumbprint:");
            sb.AppendLine(thumbprint == null ? string.Empty : thumbprint.CompositeThumbprintHash);
            return sb.ToString();
        }

        private static string BuildUnlicensedMessage(HardwareThumbprint thumbprint, string productId, LicenseLookupResult result)
        {
            var sb = new System.Text.StringBuilder();
            sb.AppendLine("License Status: Not Licensed");
            AppendProductLine(sb, productId);
            sb.AppendLine();
            if (!string.IsNullOrWhiteSpace(result.Message)) sb.AppendLine(result.Message);
            else sb.AppendLine("This device is not yet registered.");
            sb.AppendLine();
            sb.AppendLine("Hardware Thumbprint:");
            sb.AppendLine(thumbprint == null ? string.Empty : thumbprint.CompositeThumbprintHash);
            sb.AppendLine();
            // Append rather than AppendLine, so the question ends the prompt without a trailing
            // blank line.
            sb.Append("Submit a license request now?");
            return sb.ToString();
        }

        private static string BuildPendingMessage(HardwareThumbprint thumbprint, string productId, LicenseLookupResult result)
        {
            var sb = new System.Text.StringBuilder();
            sb.AppendLine("License Status: Pending Approval");
            AppendProductLine(sb, productId);
            sb.AppendLine();
            sb.AppendLine(string.IsNullOrWhiteSpace(result.Message) ? "A license request is already pending approval." : result.Message);
            // RequestId is nullable, and the line is added only when the server returned an id.
            if (result.RequestId.HasValue)
            {
                sb.AppendLine();
                sb.AppendLine("Request ID: " + result.RequestId.Value.ToString());
            }
            sb.AppendLine();
            sb.AppendLine("Hardware Thumbprint:");
            sb.AppendLine(thumbprint == null ? string.Empty : thumbprint.CompositeThumbprintHash);
            sb.AppendLine();
            sb.Append("Please contact technical support.");
            return sb.ToString();
        }

        private static string BuildBlockedMessage(HardwareThumbprint thumbprint, string productId, LicenseLookupResult result)
        {
            var sb = new System.Text.StringBuilder();
            // The label is taken only from the status, and anything other than Suspended or
            // Expired reads "Rejected".
            var statusLabel = GetBlockedStatusLabel(result == null ? null : result.Status);
            sb.AppendLine("License Status: " + statusLabel);
            AppendProductLine(sb, productId);
            sb.AppendLine();
            // A blank server message falls back to the label-specific text, for example "Expired"
            // gives "This license has expired. Please contact technical support."
            sb.AppendLine(string.IsNullOrWhiteSpace(result.Message) ? BuildBlockedStatusMessage(statusLabel) : result.Message);
            if (result.RequestId.HasValue)
            {
                sb.AppendLine();
                sb.AppendLine("Request ID: " + result.RequestId.Value.ToString());
            }
            sb.AppendLine();
            sb.AppendLine("Hardware Thumbprint:");
            sb.AppendLine(thumbprint == null ? string.Empty : thumbprint.CompositeThumbprintHash);
            sb.AppendLine();
            sb.Append("Please contact technical support.");
            return sb.ToString();
        }

        /// <summary>
        /// Takes a plain message rather than a result, because this report is also built when the
        /// endpoint returned no result at all.
        /// </summary>
        private static string BuildServerUnavailableMessage(HardwareThumbprint thumbprint, string productId, string message)
        {
            var sb = new System.Text.StringBuilder();
            sb.AppendLine("License Status: Server Unavailable");
            AppendProductLine(sb, productId);
            sb.AppendLine();
            sb.AppendLine(string.IsNullOrWhiteSpace(message) ? "License server endpoint is unavailable." : message);
            sb.AppendLine();
            sb.AppendLine("Hardware Thumbprint:");
            sb.AppendLine(thumbprint == null ? string.Empty : thumbprint.CompositeThumbprintHash);
            return sb.ToString();
        }

        private static string BuildGeneralMessage(HardwareThumbprint thumbprint, string productId, LicenseLookupResult result)
        {
            var sb = new System.Text.StringBuilder();
            // The raw server status is shown as received, and "Unknown" is used when it is blank.
            sb.AppendLine("License Status: " + (string.IsNullOrWhiteSpace(result.Status) ? "Unknown" : result.Status));
            AppendProductLine(sb, productId);
            sb.AppendLine();
            if (!string.IsNullOrWhiteSpace(result.Message)) sb.AppendLine(result.Message);
            if (result.RequestId.HasValue)
            {
                sb.AppendLine();
                sb.AppendLine("Request ID: " + result.RequestId.Value.ToString());
            }
            sb.AppendLine();
            sb.AppendLine("Hardware Thumbprint:");
            sb.AppendLine(thumbprint == null ? string.Empty : thumbprint.CompositeThumbprintHash);
            return sb.ToString();
        }

        private static void AppendProductLine(System.Text.StringBuilder sb, string productId)
        {
            // No product id means no product line, so reports for the two-argument constructor
            // start straight with the status.
            if (string.IsNullOrWhiteSpace(productId)) return;
            sb.AppendLine("Product: " + productId);
        }

        private static bool IsBlockedStatus(string status)
        {
            // Exactly three statuses count as blocked, with case ignored. For example, "EXPIRED"
            // returns true and "Pending" returns false.
            return string.Equals(status, "Rejected", StringComparison.OrdinalIgnoreCase) ||
                   string.Equals(status, "Suspended", StringComparison.OrdinalIgnoreCase) ||
                   string.Equals(status, "Expired", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Shares its mapping with BuildBlockedStatusMessage and BuildBlockedStatusNotification.
        /// Any status other than Suspended or Expired, including null, gets the Rejected wording.
        /// </summary>
        private static string GetBlockedStatusLabel(string status)
        {
            if (string.Equals(status, "Suspended", StringComparison.OrdinalIgnoreCase)) return "Suspended";
            if (string.Equals(status, "Expired", StringComparison.OrdinalIgnoreCase)) return "Expired";
            return "Rejected";
        }

        private static string BuildBlockedStatusMessage(string status)
        {
            if (string.Equals(status, "Suspended", StringComparison.OrdinalIgnoreCase)) return "This license is suspended. Please contact technical support.";
            if (string.Equals(status, "Expired", StringComparison.OrdinalIgnoreCase)) return "This license has expired. Please contact technical support.";
            return "This license request was rejected.";
        }

        /// <summary>
        /// Short popup text for blocked statuses, kept separate from the report text so the dialog
        /// stays brief. It uses the same case-insensitive mapping.
        /// </summary>
        private static string BuildBlockedStatusNotification(string status)
        {
            if (string.Equals(status, "Suspended", StringComparison.OrdinalIgnoreCase)) return "This license is suspended. Details were copied to the clipboard.";
            if (string.Equals(status, "Expired", StringComparison.OrdinalIgnoreCase)) return "This license has expired. Details were copied to the clipboard.";
            return "This license request was rejected. Details were copied to the clipboard.";
        }

        private static string NormalizeProductId(string productId)
        {
            // Blank or whitespace becomes null, and other values are trimmed and upper-cased: "
            // abc-1 " becomes "ABC-1". The constructor and ApprovedAsync both call it, so both
            // paths send the same form.
            return string.IsNullOrWhiteSpace(productId) ? null : productId.Trim().ToUpperInvariant();
        }
    }
}
