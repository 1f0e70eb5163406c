/*
 * Turns a vendor and device ID into a readable name using the pci.ids list, downloading it into
 * the app data folder when the cached copy is missing or older than 30 days. Load parses the file
 * once and keeps the map in a static field for later calls. Any failure is logged, and Get then
 * returns null.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace NVSlim
{
    // Readable card names (e.g. "NVIDIA GeForce RTX 3060 [Laptop GPU]") from the public PCI ID list,
    // cached for 30 days. Only NVIDIA / AMD cards are looked up.
    internal static class PciNames
    {
        private const string Url = "https://raw.githubusercontent.com/pciutils/pciids/master/pci.ids";
        private static readonly string Cache = Path.Combine(Paths.AppData, "pci.ids");
        private static Dictionary<string, string> names;   // "vendor:device" (lower case) -> readable name

        public static string Get(string vendor, string device)
        {
            try
            {
                var all = Load();
                string name;
                // Keys keep the file's spelling of the IDs, so both IDs are lower-cased before
                // lookup.
                if (all != null && all.TryGetValue(vendor.ToLowerInvariant() + ":" + device.ToLowerInvariant(), out name))
                    return name;
            }
            catch (Exception e)
            {
                Log.Write("PCI name lookup: " + e.Message);
            }
            return null;
        }

        private static Dictionary<string, string> Load()
        {
            if (names != null)
                return names;
            // If the download fails, an older cache stays in use; with no cache at all, Load
            // returns null and Get returns null.
            if (!File.Exists(Cache) || File.GetLastWriteTimeUtc(Cache) < DateTime.UtcNow.AddDays(-30))
            {
                try
                {
                    var text = Http.Get(Url);
                    if (text.Contains("10de  NVIDIA"))     // only cache what looks like the real list
                    {
                        Directory.CreateDirectory(Paths.AppData);
                        File.WriteAllText(Cache, text);
                    }
                }
                catch (Exception e)
                {
                    Log.Write("PCI ID list not loaded: " + e.Message);
                }
            }
            if (!File.Exists(Cache))
                return null;

            var all = new Dictionary<string, string>();
            string vendor = null;
            foreach (var line in File.ReadLines(Cache))
            {
                // An unindented line starts a new vendor. Only 10de and 1002 are kept, so device
                // lines under any other vendor are skipped until the next vendor line.
                if (line.Length >= 6 && line[0] != '\t' && line[0] != '#')
                {
                    var id = line.Substring(0, 4);
                    vendor = id == "10de" || id == "1002" ? id : null;
                    continue;
                }
                // A device line is one tab, four hex digits and two spaces, so the name starts at
                // index 7. Doubly indented subsystem lines are skipped.
                if (vendor == null || line.Length <= 7 || line[0] != '\t' || line[1] == '\t')
                    continue;
                var name = line.Substring(7).Trim();
                var open = name.IndexOf('[');
                var close = name.LastIndexOf(']');
                if (open >= 0 && close > open)            // e.g. NVIDIA GN20-P5B [GeForce GTX ... Max-Q, ...] -> keep the inside only
                    name = name.Substring(open + 1, close - open - 1);
                // A device ID that appears twice keeps the later name.
                all[vendor + ":" + line.Substring(1, 4)] = (vendor == "10de" ? "NVIDIA " : "AMD ") + name;
            }
            names = all;
            return all;
        }
    }
}
