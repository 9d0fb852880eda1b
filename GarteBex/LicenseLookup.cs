/*
 * Posts a HardwareThumbprint's hashes, plus an optional product id, as JSON to a caller-supplied
 * URL and turns the reply into a LicenseLookupResult. The Lookup and Request overloads all funnel
 * into SendAsync and behave identically. The reply may be a JSON object or a bare true/false body;
 * anything else, including any exception, gives ServerUnavailable. A process-wide speech
 * subscription key is stored only when a reply marks the device licensed and carries a key, and
 * most other outcomes clear it, so the getter reflects the latest call.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Text;
using System.Threading.Tasks;

namespace GarteBex
{
    public static class LicenseLookup
    {
        /// <summary>
        /// Guards every read and write of the stored key, since lookups may complete on different
        /// threads.
        /// </summary>
        private static readonly object _speechKeySync = new object();
        /// <summary>
        /// One shared client for all calls. A request longer than 10 seconds throws, which the
        /// catch in SendAsync turns into ServerUnavailable.
        /// </summary>
        private static readonly HttpClient _httpClient = new HttpClient
        {
            Timeout = TimeSpan.FromSeconds(10)
        };

        /// <summary>
        /// Null means no approved key; it is set only through UpdateApprovedSpeechSubscriptionKey.
        /// </summary>
        private static string _approvedSpeechSubscriptionKey;

        public static string GetApprovedSpeechSubscriptionKey()
        {
            lock (_speechKeySync)
            {
                return _approvedSpeechSubscriptionKey;
            }
        }

        public static void ClearApprovedSpeechSubscriptionKey()
        {
            lock (_speechKeySync)
            {
                _approvedSpeechSubscriptionKey = null;
            }
        }

        /// <summary>
        /// Passes a null product id, so the request's productId field is null.
        /// </summary>
        public static async Task<LicenseLookupResult> LookupLicenseAsync(HardwareThumbprint thumbprint, string url)
        {
            return await LookupLicenseAsync(thumbprint, url, null);
        }

        public static async Task<LicenseLookupResult> LookupLicenseAsync(
            HardwareThumbprint thumbprint,
            string url,
            string productId)
        {
            return await SendAsync(thumbprint, url, productId);
        }

        /// <summary>
        /// Same path as LookupLicenseAsync; both end in the same POST to the given URL.
        /// </summary>
        public static async Task<LicenseLookupResult> RequestLicenseAsync(HardwareThumbprint thumbprint, string url)
        {
            return await RequestLicenseAsync(thumbprint, url, null);
        }

        public static async Task<LicenseLookupResult> RequestLicenseAsync(
            HardwareThumbprint thumbprint,
            string url,
            string productId)
        {
            return await SendAsync(thumbprint, url, productId);
        }

        /// <summary>
        /// Serializes the request, posts it, and interprets the reply in this order: 404 or 501
        /// status, other non-success status, JSON object, bare boolean, then anything else.
        /// </summary>
        private static async Task<LicenseLookupResult> SendAsync(
            HardwareThumbprint thumbprint,
            string url,
            string productId)
        {
            // Thrown before the try block, so this exception reaches the caller and the stored key
            // is left untouched.
            if (string.IsNullOrWhiteSpace(url))
                throw new ArgumentException("A lookup URL is required.", "url");

            try
            {
                // A null thumbprint is accepted and produces version 0 with null hashes.
                var request = LicenseLookupRequest.FromThumbprint(thumbprint, productId);
                string json = SerializeJson(request);

                using (var content = new StringContent(json, Encoding.UTF8, "application/json"))
                {
                    HttpResponseMessage response = await _httpClient
                        .PostAsync(url, content);

                    // This early return does not touch the stored key, unlike the other
                    // ServerUnavailable paths.
                    if (response.StatusCode == HttpStatusCode.NotFound ||
                        response.StatusCode == HttpStatusCode.NotImplemented)
                    {
                        return LicenseLookupResult.ServerUnavailable("License server endpoint is unavailable.");
                    }

                    // Any other non-success status throws here and is handled by the catch below.
                    response.EnsureSuccessStatusCode();

                    string body = (await response.Content.ReadAsStringAsync()).Trim();

                    // DeserializeJson returns null for blank or unparsable bodies, which lets the
                    // bare-boolean check below run.
                    LicenseLookupResponse payload = DeserializeJson<LicenseLookupResponse>(body);
                    if (payload != null)
                    {
                        LicenseLookupResult result = LicenseLookupResult.FromResponse(payload);
                        UpdateApprovedSpeechSubscriptionKey(result);
                        return result;
                    }

                    bool plainValue;
                    // bool.TryParse accepts "true" or "false" in any letter case. Such a result
                    // carries no key, so the update below clears it.
                    if (bool.TryParse(body, out plainValue))
                    {
                        var result = new LicenseLookupResult
                        {
                            IsLicensed = plainValue,
                            Status = plainValue ? LicenseLookupResult.StatusLicensed : LicenseLookupResult.StatusNotLicensed,
                            Message = plainValue ? "This device is licensed." : "This device is not licensed."
                        };

                        UpdateApprovedSpeechSubscriptionKey(result);
                        return result;
                    }

                    // An unrecognized body clears the key before reporting the server as
                    // unavailable.
                    ClearApprovedSpeechSubscriptionKey();
                    return LicenseLookupResult.ServerUnavailable("License server returned an unexpected response.");
                }
            }
            catch
            {
                // Network errors, timeouts and non-success statuses all clear the key and give the
                // same message.
                ClearApprovedSpeechSubscriptionKey();
                return LicenseLookupResult.ServerUnavailable("License server endpoint is unavailable.");
            }
        }

        /// <summary>
        /// Stores the trimmed key only when the result is licensed and the key is non-blank. Any
        /// other result clears it, so an unlicensed reply never leaves an earlier key in place.
        /// </summary>
        private static void UpdateApprovedSpeechSubscriptionKey(LicenseLookupResult result)
        {
            if (result != null && result.IsLicensed && !string.IsNullOrWhiteSpace(result.SpeechSubscriptionKey))
            {
                lock (_speechKeySync)
                {
                    _approvedSpeechSubscriptionKey = result.SpeechSubscriptionKey.Trim();
                }
            }
            else
            {
                ClearApprovedSpeechSubscriptionKey();
            }
        }

        /// <summary>
        /// A null instance serializes as "{}". Otherwise the DataMember names decide the JSON field
        /// names.
        /// </summary>
        private static string SerializeJson<T>(T instance) where T : class
        {
            if (instance == null)
                return "{}";

            var serializer = new DataContractJsonSerializer(typeof(T));
            using (var ms = new MemoryStream())
            {
                serializer.WriteObject(ms, instance);
                return Encoding.UTF8.GetString(ms.ToArray());
            }
        }

        /// <summary>
        /// Returns null for blank input or when the serializer throws, so a malformed body never
        /// escapes as an exception.
        /// </summary>
        private static T DeserializeJson<T>(string json) where T : class
        {
            if (string.IsNullOrWhiteSpace(json))
                return null;

            try
            {
                var serializer = new DataContractJsonSerializer(typeof(T));
                byte[] bytes = Encoding.UTF8.GetBytes(json);
                using (var ms = new MemoryStream(bytes))
                {
                    return serializer.ReadObject(ms) as T;
                }
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// The DataMember names form the wire format the server receives; renaming them changes the
        /// request.
        /// </summary>
        [DataContract]
        private sealed class LicenseLookupRequest
        {
            [DataMember(Name = "thumbprintVersion")]
            public int ThumbprintVersion { get; set; }

            [DataMember(Name = "machineGuidHash")]
            public string MachineGuidHash { get; set; }

            [DataMember(Name = "biosUuidHash")]
            public string BiosUuidHash { get; set; }

            [DataMember(Name = "biosSerialHash")]
            public string BiosSerialHash { get; set; }

            [DataMember(Name = "baseboardSerialHash")]
            public string BaseboardSerialHash { get; set; }

            [DataMember(Name = "cpuIdHash")]
            public string CpuIdHash { get; set; }

            [DataMember(Name = "diskSerialHash")]
            public string DiskSerialHash { get; set; }

            [DataMember(Name = "macAddressHash")]
            public string MacAddressHash { get; set; }

            [DataMember(Name = "compositeThumbprintHash")]
            public string CompositeThumbprintHash { get; set; }

            [DataMember(Name = "productId")]
            public string ProductId { get; set; }

            /// <summary>
            /// A null thumbprint gives version 0 and null hashes. The product id is trimmed and
            /// uppercased, so " ab-1 " becomes "AB-1", and a blank product id becomes null.
            /// </summary>
            public static LicenseLookupRequest FromThumbprint(HardwareThumbprint t, string productId)
            {
                return new LicenseLookupRequest
                {
                    ThumbprintVersion = t == null ? 0 : t.ThumbprintVersion,
                    MachineGuidHash = t == null ? null : t.MachineGuidHash,
                    BiosUuidHash = t == null ? null : t.BiosUuidHash,
                    BiosSerialHash = t == null ? null : t.BiosSerialHash,
                    BaseboardSerialHash = t == null ? null : t.BaseboardSerialHash,
                    CpuIdHash = t == null ? null : t.CpuIdHash,
                    DiskSerialHash = t == null ? null : t.DiskSerialHash,
                    MacAddressHash = t == null ? null : t.MacAddressHash,
                    CompositeThumbprintHash = t == null ? null : t.CompositeThumbprintHash,
                    ProductId = string.IsNullOrWhiteSpace(productId)
                        ? null
                        : productId.Trim().ToUpperInvariant()
                };
            }
        }

        /// <summary>
        /// Nullable members let a missing isLicensed or requestId be told apart from false or zero.
        /// </summary>
        [DataContract]
        internal sealed class LicenseLookupResponse
        {
            [DataMember(Name = "isLicensed")]
            public bool? IsLicensed { get; set; }

            [DataMember(Name = "status")]
            public string Status { get; set; }

            [DataMember(Name = "requestId")]
            public int? RequestId { get; set; }

            [DataMember(Name = "speechSubscriptionKey")]
            public string SpeechSubscriptionKey { get; set; }

            [DataMember(Name = "message")]
            public string Message { get; set; }
        }
    }

    /// <summary>
    /// Status holds one of the constants below or whatever string the server sent; IsLicensed is
    /// kept separately.
    /// </summary>
    public sealed class LicenseLookupResult
    {
        public const string StatusLicensed = "Licensed";
        public const string StatusNotLicensed = "NotLicensed";
        public const string StatusPendingApproval = "PendingApproval";
        public const string StatusRejected = "Rejected";
        public const string StatusSuspended = "Suspended";
        public const string StatusExpired = "Expired";
        public const string StatusServerUnavailable = "ServerUnavailable";

        public bool IsLicensed { get; set; }
        public string Status { get; set; }
        public int? RequestId { get; set; }
        public string SpeechSubscriptionKey { get; set; }
        public string Message { get; set; }

        /// <summary>
        /// Always unlicensed with no key or request id, so the key update clears any stored key.
        /// </summary>
        public static LicenseLookupResult ServerUnavailable(string message)
        {
            return new LicenseLookupResult
            {
                IsLicensed = false,
                Status = StatusServerUnavailable,
                Message = message
            };
        }

        /// <summary>
        /// An explicit status wins; if it is blank, the isLicensed flag fills it in; if both are
        /// missing, the status becomes ServerUnavailable. IsLicensed comes only from the flag:
        /// {"status":"Licensed"} without isLicensed yields IsLicensed false, while
        /// {"isLicensed":true} yields status "Licensed".
        /// </summary>
        internal static LicenseLookupResult FromResponse(LicenseLookup.LicenseLookupResponse response)
        {
            if (response == null)
                return ServerUnavailable("License server returned an unexpected response.");

            string status = response.Status;
            if (string.IsNullOrWhiteSpace(status) && response.IsLicensed.HasValue)
            {
                status = response.IsLicensed.Value
                    ? LicenseLookupResult.StatusLicensed
                    : LicenseLookupResult.StatusNotLicensed;
            }

            return new LicenseLookupResult
            {
                IsLicensed = response.IsLicensed.HasValue && response.IsLicensed.Value,
                Status = string.IsNullOrWhiteSpace(status) ? LicenseLookupResult.StatusServerUnavailable : status,
                RequestId = response.RequestId,
                SpeechSubscriptionKey = response.SpeechSubscriptionKey,
                Message = response.Message
            };
        }
    }
}
