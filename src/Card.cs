using System;
using System.Text.RegularExpressions;
using Microsoft.Win32;

namespace OceanDrive {
    // The graphics card: the display adapter in the registry with the most memory.
    internal class Card {
        const string Adapters = @"SYSTEM\CurrentControlSet\Control\Class\{4d36e968-e325-11ce-bfc1-08002be10318}";
        // "" and 0 when no adapter was found.
        public string Name = "";
        public double Gb;

        public bool Nvidia { get { return Name.IndexOf("NVIDIA", StringComparison.OrdinalIgnoreCase) >= 0; } }
        public bool Amd { get { return Regex.IsMatch(Name, @"\bAMD\b|Radeon", RegexOptions.IgnoreCase); } }
        public bool Rtx50 { get { return Regex.IsMatch(Name, @"RTX\s*50\d\d", RegexOptions.IgnoreCase); } }

        public static Card Detect() {
            Card best = new Card();
            using (RegistryKey all = Registry.LocalMachine.OpenSubKey(Adapters)) {
                if (all == null) return best;
                // 0000, 0001, ...: one key an adapter, with its name and its memory in bytes.
                foreach (string sub in all.GetSubKeyNames()) {
                    // Windows lets no one open the Properties subkey (OpenSubKey throws SecurityException); key names ignore case.
                    if (string.Equals(sub, "Properties", StringComparison.OrdinalIgnoreCase)) continue;
                    using (RegistryKey adapter = all.OpenSubKey(sub)) {
                        if (adapter == null) continue;
                        object name = adapter.GetValue("DriverDesc"), memory = adapter.GetValue("HardwareInformation.qwMemorySize");
                        if (name == null || memory == null) continue;
                        double gb = (memory is byte[] ? BitConverter.ToInt64((byte[])memory, 0) : Convert.ToInt64(memory)) / 1073741824.0;
                        if (gb > best.Gb) { best.Name = name.ToString(); best.Gb = gb; }
                    }
                }
            }
            return best;
        }
    }
}
