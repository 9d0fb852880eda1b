/*
 * Collects seven machine identifiers, normalizes each one, and hashes each with SHA-256 under a
 * fixed salt and a per-component tag. The identifiers are the registry machine GUID, four single
 * WMI properties, a chosen disk serial and a chosen MAC address. Build is the only way to get an
 * instance: it fills the hashes, then joins them in a fixed order into a composite string whose
 * salted hash becomes CompositeThumbprintHash. Every collector catches its own exceptions and
 * returns an empty string, so a missing component gives an empty hash instead of failing the
 * build. ToDebugReport prints the unhashed normalized values next to the hashes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Management;
using System.Net.NetworkInformation;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Win32;

namespace GarteBex
{
    /// <summary>
    /// The constructor is implicit and no property has a public setter, so callers get a filled
    /// instance only through Build.
    /// </summary>
    public sealed class HardwareThumbprint
    {
        /// <summary>
        /// Prefixed to every hash input, both per component and composite. Changing it changes
        /// every thumbprint this class produces, so any stored thumbprint would stop matching.
        /// </summary>
        private const string ProductSalt = "LorraNex.FinalWord.HardwareThumbprint.v1";

        /// <summary>
        /// Unhashed normalized identifiers keyed by a display label. Build is the only writer and
        /// ToDebugReport the only reader.
        /// </summary>
        private readonly Dictionary<string, string> _rawDebugValues = new Dictionary<string, string>();

        /// <summary>
        /// Build sets this to 1, and the lookup request sends it as thumbprintVersion.
        /// </summary>
        public int ThumbprintVersion { get; private set; }
        /// <summary>
        /// Each component hash is 64 uppercase hex characters, or an empty string when that
        /// identifier could not be read or was rejected as a placeholder.
        /// </summary>
        public string MachineGuidHash { get; private set; }
        public string BiosUuidHash { get; private set; }
        public string BiosSerialHash { get; private set; }
        public string BaseboardSerialHash { get; private set; }
        public string CpuIdHash { get; private set; }
        public string DiskSerialHash { get; private set; }
        public string MacAddressHash { get; private set; }
        public string CompositeThumbprintHash { get; private set; }

        public static HardwareThumbprint Build()
        {
            var thumbprint = new HardwareThumbprint();
            thumbprint.ThumbprintVersion = 1;

            // Values are normalized before they are stored and hashed, so the same hardware hashes
            // the same regardless of case, stray whitespace or NUL padding.
            string machineGuid = NormalizeIdentifier(GetWindowsMachineGuid());
            string biosUuid = NormalizeIdentifier(GetWmiSingleValue("Win32_ComputerSystemProduct", "UUID"));
            string biosSerial = NormalizeIdentifier(GetWmiSingleValue("Win32_BIOS", "SerialNumber"));
            string baseboardSerial = NormalizeIdentifier(GetWmiSingleValue("Win32_BaseBoard", "SerialNumber"));
            string cpuId = NormalizeIdentifier(GetWmiSingleValue("Win32_Processor", "ProcessorId"));
            string diskSerial = NormalizeIdentifier(GetPrimaryDiskSerial());
            string macAddress = NormalizeIdentifier(GetPrimaryMacAddress());

            thumbprint._rawDebugValues["MachineGuid"] = machineGuid;
            thumbprint._rawDebugValues["BIOS UUID"] = biosUuid;
            thumbprint._rawDebugValues["BIOS Serial"] = biosSerial;
            thumbprint._rawDebugValues["Baseboard Serial"] = baseboardSerial;
            thumbprint._rawDebugValues["CPU ID"] = cpuId;
            thumbprint._rawDebugValues["Disk Serial"] = diskSerial;
            thumbprint._rawDebugValues["MAC Address"] = macAddress;

            // The tag keeps equal values from different sources apart: if the BIOS serial and the
            // baseboard serial are both "ABC123", the inputs differ by "BIOS" and "BOARD", so the
            // two hashes differ.
            thumbprint.MachineGuidHash = HashComponent("MG", machineGuid);
            thumbprint.BiosUuidHash = HashComponent("UUID", biosUuid);
            thumbprint.BiosSerialHash = HashComponent("BIOS", biosSerial);
            thumbprint.BaseboardSerialHash = HashComponent("BOARD", baseboardSerial);
            thumbprint.CpuIdHash = HashComponent("CPU", cpuId);
            thumbprint.DiskSerialHash = HashComponent("DISK", diskSerial);
            thumbprint.MacAddressHash = HashComponent("MAC", macAddress);

            // An empty component still contributes its label, for example "|MG=" with nothing
            // after it, so the layout stays fixed. Reordering or relabelling these parts changes
            // every composite hash.
            string composite =
                "FW1" +
                "|" + "MG=" + thumbprint.MachineGuidHash +
                "|" + "UUID=" + thumbprint.BiosUuidHash +
                "|" + "BIOS=" + thumbprint.BiosSerialHash +
                "|" + "BOARD=" + thumbprint.BaseboardSerialHash +
                "|" + "CPU=" + thumbprint.CpuIdHash +
                "|" + "DISK=" + thumbprint.DiskSerialHash +
                "|" + "MAC=" + thumbprint.MacAddressHash;

            // The salt is applied again here, on top of the already-salted component hashes.
            thumbprint.CompositeThumbprintHash = Sha256Hex(ProductSalt + "|" + composite);

            return thumbprint;
        }

        /// <summary>
        /// Builds a plain-text report with three blocks: normalized raw values, component hashes
        /// and the composite hash. Blank entries show as "(not available)".
        /// </summary>
        public string ToDebugReport()
        {
            var sb = new StringBuilder();

            sb.AppendLine("Final Word Hardware Thumbprint");
            sb.AppendLine("------------------------------");
            sb.AppendLine("Thumbprint Version: " + ThumbprintVersion.ToString());
            sb.AppendLine();

            sb.AppendLine("Raw normalized values:");
            foreach (var kvp in _rawDebugValues)
            {
                sb.AppendLine(kvp.Key + ": " + DisplayValue(kvp.Value));
            }

            sb.AppendLine();
            sb.AppendLine("Component hashes:");
            sb.AppendLine("MachineGuidHash:     " + DisplayValue(MachineGuidHash));
            sb.AppendLine("BiosUuidHash:        " + DisplayValue(BiosUuidHash));
            sb.AppendLine("BiosSerialHash:      " + DisplayValue(BiosSerialHash));
            sb.AppendLine("BaseboardSerialHash: " + DisplayValue(BaseboardSerialHash));
            sb.AppendLine("CpuIdHash:           " + DisplayValue(CpuIdHash));
            sb.AppendLine("DiskSerialHash:      " + DisplayValue(DiskSerialHash));
            sb.AppendLine("MacAddressHash:      " + DisplayValue(MacAddressHash));

            sb.AppendLine();
            sb.AppendLine("CompositeThumbprintHash:");
            sb.AppendLine(DisplayValue(CompositeThumbprintHash));

            return sb.ToString();
        }

        /// <summary>
        /// Maps null, empty or whitespace to the placeholder text, so an unavailable component is
        /// visible in the report instead of appearing as an empty line.
        /// </summary>
        private static string DisplayValue(string value)
        {
            return string.IsNullOrWhiteSpace(value) ? "(not available)" : value;
        }

        /// <summary>
        /// A blank value returns an empty string instead of a hash. Absent components therefore
        /// stay recognizably empty rather than hashing to a constant that would look like a real
        /// identifier.
        /// </summary>
        private static string HashComponent(string componentName, string value)
        {
            if (string.IsNullOrWhiteSpace(value))
                return string.Empty;

            return Sha256Hex(ProductSalt + "|" + componentName + "|" + value);
        }

        /// <summary>
        /// Null input is hashed as an empty string. Bytes are formatted lowercase with "x2" and
        /// then uppercased, so byte 0xAB becomes "AB", and the 32-byte digest always yields 64
        /// characters.
        /// </summary>
        private static string Sha256Hex(string text)
        {
            using (var sha = SHA256.Create())
            {
                byte[] bytes = Encoding.UTF8.GetBytes(text ?? string.Empty);
                byte[] hash = sha.ComputeHash(bytes);

                var sb = new StringBuilder(hash.Length * 2);
                foreach (byte b in hash)
                    sb.Append(b.ToString("x2"));

                return sb.ToString().ToUpperInvariant();
            }
        }

        /// <summary>
        /// The 64-bit registry view is tried first; the 32-bit view is read only when the first one
        /// gives a blank value.
        /// </summary>
        private static string GetWindowsMachineGuid()
        {
            string value = ReadMachineGuidFromView(RegistryView.Registry64);
            if (!string.IsNullOrWhiteSpace(value))
                return value;

            // Fallback for unusual 32-bit view contexts.
            return ReadMachineGuidFromView(RegistryView.Registry32);
        }

        /// <summary>
        /// Opens HKLM in the requested view and reads the key read-only. A missing key, a missing
        /// value or any exception all produce an empty string.
        /// </summary>
        private static string ReadMachineGuidFromView(RegistryView view)
        {
            try
            {
                using (RegistryKey baseKey = RegistryKey.OpenBaseKey(
                    RegistryHive.LocalMachine,
                    view))
                using (RegistryKey cryptoKey = baseKey.OpenSubKey(
                    @"SOFTWARE\Microsoft\Cryptography",
                    false))
                {
                    object value = cryptoKey == null
                        ? null
                        : cryptoKey.GetValue("MachineGuid");

                    return value == null ? string.Empty : value.ToString();
                }
            }
            catch
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// Returns the first non-blank value among all returned instances. For example, with two
        /// processors the first instance with a non-empty ProcessorId wins. It returns an empty
        /// string when no instance has one or when the query throws.
        /// </summary>
        private static string GetWmiSingleValue(string className, string propertyName)
        {
            try
            {
                // Safe app-chosen class/property names only.
                string query = "SELECT " + propertyName + " FROM " + className;

                using (var searcher = new ManagementObjectSearcher(query))
                using (ManagementObjectCollection results = searcher.Get())
                {
                    foreach (ManagementObject mo in results)
                    {
                        // Each ManagementObject is disposed as soon as it has been read, including
                        // when the loop skips it or returns early.
                        using (mo)
                        {
                            object value = mo[propertyName];
                            if (value == null)
                                continue;

                            string text = value.ToString();
                            if (!string.IsNullOrWhiteSpace(text))
                                return text;
                        }
                    }
                }
            }
            catch
            {
            }

            return string.Empty;
        }

        /// <summary>
        /// Scores every disk with a non-blank normalized serial: +20 if the interface type does not
        /// contain "USB", +10 if the media type contains "Fixed", and +5 if the model does not
        /// contain "USB". An internal fixed SATA disk scores 35, while a USB drive with "USB" in
        /// its model scores at most 10. Ties go to the lowest serial in sort order, so the choice
        /// does not depend on enumeration order. It returns an empty string when there is no
        /// candidate or on any exception.
        /// </summary>
        private static string GetPrimaryDiskSerial()
        {
            try
            {
                using (var searcher = new ManagementObjectSearcher(
                    "SELECT SerialNumber, InterfaceType, MediaType, Model FROM Win32_DiskDrive"))
                using (ManagementObjectCollection results = searcher.Get())
                {
                    var candidates = new List<DiskCandidate>();

                    foreach (ManagementObject mo in results)
                    {
                        using (mo)
                        {
                            string serial = Convert.ToString(mo["SerialNumber"]);
                            string interfaceType = Convert.ToString(mo["InterfaceType"]);
                            string mediaType = Convert.ToString(mo["MediaType"]);
                            string model = Convert.ToString(mo["Model"]);

                            // Normalizing here lets placeholder serials drop out before scoring.
                            // Build normalizes the result again, which leaves an
                            // already-normalized value unchanged.
                            serial = NormalizeIdentifier(serial);
                            if (string.IsNullOrWhiteSpace(serial))
                                continue;

                            // The weights are chosen so the interface test dominates: a non-USB
                            // disk always outranks a USB-interface disk, whatever the other two
                            // tests give.
                            int score = 0;
                            if (!ContainsIgnoreCase(interfaceType, "USB")) score += 20;
                            if (ContainsIgnoreCase(mediaType, "Fixed")) score += 10;
                            if (!ContainsIgnoreCase(model, "USB")) score += 5;

                            candidates.Add(new DiskCandidate
                            {
                                Serial = serial,
                                Score = score
                            });
                        }
                    }

                    DiskCandidate best = candidates
                        .OrderByDescending(x => x.Score)
                        .ThenBy(x => x.Serial)
                        .FirstOrDefault();

                    return best == null ? string.Empty : best.Serial;
                }
            }
            catch
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// Skips interfaces whose physical address is not exactly 6 bytes, loopback and tunnel
        /// interfaces, and any whose name or description looks virtual. The rest are scored: +30 if
        /// up, +20 for Ethernet, +10 for Wi-Fi. An up Ethernet adapter scores 50, an up Wi-Fi
        /// adapter 40 and a down Ethernet adapter 20. Because operational status counts, the chosen
        /// MAC can change when adapters go up or down. Ties go to the lowest MAC string.
        /// </summary>
        private static string GetPrimaryMacAddress()
        {
            try
            {
                NetworkInterface[] all = NetworkInterface.GetAllNetworkInterfaces();
                var candidates = new List<MacCandidate>();

                foreach (NetworkInterface nic in all)
                {
                    if (nic == null)
                        continue;

                    byte[] bytes = nic.GetPhysicalAddress()?.GetAddressBytes();
                    if (bytes == null || bytes.Length != 6)
                        continue;

                    if (nic.NetworkInterfaceType == NetworkInterfaceType.Loopback)
                        continue;

                    if (nic.NetworkInterfaceType == NetworkInterfaceType.Tunnel)
                        continue;

                    string description = nic.Description ?? string.Empty;
                    string name = nic.Name ?? string.Empty;

                    if (LooksVirtualNetworkAdapter(description) || LooksVirtualNetworkAdapter(name))
                        continue;

                    // Hex pairs joined without separators, for example bytes 00 1A 2B 3C 4D 5E
                    // give "001A2B3C4D5E".
                    string mac = BitConverter.ToString(bytes).Replace("-", string.Empty);

                    int score = 0;
                    if (nic.OperationalStatus == OperationalStatus.Up) score += 30;
                    if (nic.NetworkInterfaceType == NetworkInterfaceType.Ethernet) score += 20;
                    if (nic.NetworkInterfaceType == NetworkInterfaceType.Wireless80211) score += 10;

                    candidates.Add(new MacCandidate
                    {
                        Mac = mac,
                        Score = score
                    });
                }

                MacCandidate best = candidates
                    .OrderByDescending(x => x.Score)
                    .ThenBy(x => x.Mac)
                    .FirstOrDefault();

                return best == null ? string.Empty : best.Mac;
            }
            catch
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// Substring match on the uppercased text, so any name merely containing one of these
        /// words, such as a VPN client adapter, is excluded. Blank text never counts as virtual.
        /// </summary>
        private static bool LooksVirtualNetworkAdapter(string text)
        {
            if (string.IsNullOrWhiteSpace(text))
                return false;

            string t = text.ToUpperInvariant();

            return
                t.Contains("VIRTUAL") ||
                t.Contains("VMWARE") ||
                t.Contains("VBOX") ||
                t.Contains("VIRTUALBOX") ||
                t.Contains("HYPER-V") ||
                t.Contains("TAP-WINDOWS") ||
                t.Contains("VPN") ||
                t.Contains("WAN MINIPORT") ||
                t.Contains("BLUETOOTH");
        }

        /// <summary>
        /// Ordinal, case-insensitive substring test. It returns false when either string is null or
        /// empty, so a disk with no reported interface type earns the non-USB bonus.
        /// </summary>
        private static bool ContainsIgnoreCase(string source, string value)
        {
            if (string.IsNullOrEmpty(source) || string.IsNullOrEmpty(value))
                return false;

            return source.IndexOf(value, StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// Trims, uppercases and removes spaces, tabs, CR, LF and NUL characters, then blanks the
        /// result if it is a placeholder. For example, " abc 12\0" becomes "ABC12".
        /// </summary>
        private static string NormalizeIdentifier(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
                return string.Empty;

            string v = value.Trim().ToUpperInvariant();

            v = v.Replace(" ", string.Empty);
            v = v.Replace("\t", string.Empty);
            v = v.Replace("\r", string.Empty);
            v = v.Replace("\n", string.Empty);
            v = v.Replace("\0", string.Empty);

            if (IsBadPlaceholderValue(v))
                return string.Empty;

            return v;
        }

        /// <summary>
        /// A value counts as a placeholder if it is shorter than 3 characters, exactly matches a
        /// listed filler string, or consists only of '0', '-' and '_'. For example, "00-00" and
        /// "__" are rejected.
        /// </summary>
        private static bool IsBadPlaceholderValue(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
                return true;

            string v = value.Trim().ToUpperInvariant();

            if (v.Length < 3)
                return true;

            string[] bad =
            {
                "TOBEFILLEDBYO.E.M.",
                "TOBEFILLEDBYOEM",
                "DEFAULTSTRING",
                "SYSTEMSERIALNUMBER",
                "SYSTEMSERIAL",
                "NONE",
                "UNKNOWN",
                "NULL",
                "N/A",
                "NA",
                "OEM",
                "0000000000000000",
                "00000000-0000-0000-0000-000000000000",
                "FFFFFFFF-FFFF-FFFF-FFFF-FFFFFFFFFFFF"
            };

            foreach (string b in bad)
            {
                if (v == b)
                    return true;
            }

            // Reject strings made only of zeros, dashes and underscores.
            bool allZero = true;
            foreach (char c in v)
            {
                if (c != '0' && c != '-' && c != '_')
                {
                    allZero = false;
                    break;
                }
            }

            return allZero;
        }

        /// <summary>
        /// Holds a disk serial with its score for the sort in GetPrimaryDiskSerial.
        /// </summary>
        private sealed class DiskCandidate
        {
            public string Serial { get; set; }
            public int Score { get; set; }
        }

        /// <summary>
        /// Holds a MAC string with its score for the sort in GetPrimaryMacAddress.
        /// </summary>
        private sealed class MacCandidate
        {
            public string Mac { get; set; }
            public int Score { get; set; }
        }
    }
}
