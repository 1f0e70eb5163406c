/*
 * Finds the AMD Adrenalin driver builds for a card by fetching AMD's driver download pages and
 * scraping their installer links. Drivers builds an ordered list of candidate pages: first the
 * GPU-family page chosen from the device ID by Branch, then the series page derived from the
 * card's name by ProductPath, then a fixed fallback. It stops at the first page that Parse turns
 * into at least one build. Parse pairs each installer link with the release label text elsewhere
 * on the page to set the WHQL and beta flags, and returns the builds newest first.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace NVSlim
{
    // The list of AMD drivers, from AMD's own download pages. The device ID picks the page
    // of its GPU family (GCN, Polaris/Vega, RDNA 1/2, RDNA 3/4); the product page (by name)
    // and a fixed page are the fallbacks, for cards NVSlim has not seen.
    internal static class AmdCatalog
    {
        // Branch -> the device IDs it covers.
        static readonly Dictionary<string, string> BranchIds = new Dictionary<string, string>
        {
            { "legacy", "1309 130A 130B 130C 130D 130E 130F 1313 1315 1316 1318 6600 6601 6604 6605 6606 6607 6610 6611 6613 6617 6640 6646 6647 6658 665C 665D 665F 6660 6663 6664 6665 6667 666F 6798 679A 679B 679E 67B0 67B1 67B9 6800 6801 6810 6811 6818 6819 6820 6821 6822 6823 6825 6827 682B 682D 682F 6835 6837 683D 683F 6900 6901 6907 6920 6921 6938 6939 7300 9830 9832 9834 9836 9838 9839 983D 9850 9851 9852 9853 9854 9855 9856 9874 98E4" },
            { "polaris", "15D8 15DD 15E7 1636 1638 164C 66A1 66AF 67C0 67C2 67C4 67C7 67DF 67E0 67E3 67E8 67EB 67EF 67FF 6861 6862 6863 6864 6867 6868 687F 6981 6985 6987 6995 699F 6FDF" },
            { "rdna12", "13C0 1506 164E 1681 7312 731F 7340 7341 7347 73A3 73A5 73AF 73BF 73DF 73E0 73E1 73E3 73EF 73FF 7421 7422 7423 7424 743F" },
            { "rdna34", "1114 150E 1586 15BF 15C8 1900 1901 1902 7448 7449 744A 744B 744C 745E 7470 747E 7480 7481 7483 7489 748B 7499 7550 7551 7590" },
        };
        /// <summary>
        /// Maps each branch key to its download page path. It needs a key for every branch in
        /// BranchIds, because Drivers indexes it with whatever Branch returns.
        /// </summary>
        static readonly Dictionary<string, string> BranchPages = new Dictionary<string, string>
        {
            { "legacy", "radeon-hd/radeon-hd-7000-series/amd-radeon-hd-7970" },
            { "polaris", "radeon-600-500-400/radeon-rx-500-series/radeon-rx-580" },
            { "rdna12", "radeon-rx/radeon-rx-6000-series/amd-radeon-rx-6800-xt" },
            { "rdna34", "radeon-rx/radeon-rx-7000-series/amd-radeon-rx-7900-xtx" },
        };
        // A card NVSlim has not seen gets the RX 7900 XTX page rather than nothing.
        const string Fallback = "radeon-rx/radeon-rx-7000-series/amd-radeon-rx-7900-xtx";

        /// <summary>
        /// Returns the branch whose ID list holds the device ID. It returns null for an ID that is
        /// not exactly four characters after trimming, or that is in no list. The lookup ignores
        /// case, so "67df" becomes "67DF" and gives "polaris".
        /// </summary>
        public static string Branch(string deviceId)
        {
            var id = (deviceId ?? "").Trim().ToUpperInvariant();
            if (id.Length != 4) return null;
            foreach (var b in BranchIds)
                if (b.Value.Split(' ').Contains(id)) return b.Key;
            return null;
        }
        /// <summary>
        /// Any value other than the three named branches, null included, gets the RX 7000/9000
        /// text.
        /// </summary>
        public static string BranchTitle(string branch)
        {
            if (branch == "legacy") return "Adrenalin 22.6.1, the last driver for Radeon HD 7000/8000, R5/R7/R9 200/300 and Fury";
            if (branch == "polaris") return "the Adrenalin driver for Radeon RX 400/500, Vega and Radeon VII";
            if (branch == "rdna12") return "the Adrenalin driver for Radeon RX 5000/6000";
            return "the Adrenalin driver for Radeon RX 7000/9000";
        }

        // "AMD Radeon RX 9070 XT" -> "radeon-rx/radeon-rx-9000-series/amd-radeon-rx-9070-xt"
        public static string ProductPath(string gpuName)
        {
            var s = (gpuName ?? "").ToLowerInvariant().Replace("(tm)", "").Trim();
            // Needs four digits after "rx" and captures the first one as the series. For example,
            // "amd radeon rx 9070 xt" gives 9 and the path
            // "radeon-rx/radeon-rx-9000-series/amd-radeon-rx-9070-xt", with every run of other
            // characters turned into one hyphen.
            var m = Regex.Match(s, @"rx\s*(\d)(\d)\d\d");
            if (!m.Success) return null;                                // Radeon RX 580 and others differ.
            if (!s.StartsWith("amd ")) s = "amd " + s;
            var page = Regex.Replace(s, @"[^a-z0-9]+", "-").Trim('-');
            return "radeon-rx/radeon-rx-" + m.Groups[1].Value + "000-series/" + page;
        }

        // All driver builds visible for the card, newest first.
        public static List<DriverInfo> Drivers(string gpuName, bool all)
        {
            return Drivers(gpuName, null, all);
        }
        // all: also read AMD's Previous Drivers page.
        public static List<DriverInfo> Drivers(string gpuName, string deviceId, bool all)
        {
            var branch = Branch(deviceId);
            if (branch == null && deviceId != null) Log.Write("AMD device " + deviceId + " is not in NVSlim's list, looking it up by name.");
            var pages = new List<string>();
            if (branch != null) pages.Add(BranchPages[branch]);             // The page that should have it.
            var product = ProductPath(gpuName);
            if (product != null) pages.Add(product);                        // The matching series, by name.
            pages.Add(Fallback);                                            // A card NVSlim has not seen.
            var found = new List<DriverInfo>();
            // Distinct drops repeated pages, such as an RDNA 3/4 card whose branch page is the
            // same 7900 XTX page as the fallback.
            foreach (var page in pages.Distinct())
            {
                try
                {
                    var html = Http.Get("https://www.amd.com/en/support/downloads/drivers.html/graphics/" + page + ".html");
                    // The previous drivers page is appended to the same text, so one Parse sees
                    // both. If only that request fails, the failure is logged and the current page
                    // is still parsed.
                    if (all)
                        try { html += Http.Get("https://www.amd.com/en/support/downloads/previous-drivers.html/graphics/" + page + ".html"); }
                        catch (Exception ex) { Log.Write("AMD previous drivers page " + page + ": " + ex.Message); }
                    found = Parse(html);
                    // A page that fails or yields no builds moves the loop on to the next page; if
                    // no page yields any build, an empty list is returned.
                    if (found.Count > 0) break;                             // Got drivers, done.
                }
                catch (Exception ex) { Log.Write("AMD driver page " + page + ": " + ex.Message); }
            }
            return found;
        }

        // Parses the page. Builds that AMD labels optional count as beta; the minimal setup and the Windows 7/8 downloads are skipped.
        public static List<DriverInfo> Parse(string html)
        {
            var notes = new Dictionary<string, string>();
            // Maps each version to the text in parentheses after its release label, and the first
            // occurrence wins. For example, "Adrenalin Edition 24.3.1 (Optional)" gives
            // notes["24.3.1"] = "Optional".
            foreach (Match m in Regex.Matches(html, @"Adrenalin (?:Edition )?(\d+\.\d+\.\d+) \(([^)]*)\)")) if (!notes.ContainsKey(m.Groups[1].Value)) notes[m.Groups[1].Value] = m.Groups[2].Value;

            var found = new List<DriverInfo>();
            foreach (Match m in Regex.Matches(html, @"https://drivers\.amd\.com/drivers/(whql-)?(?:amd|radeon)-software-adrenalin-(?:edition|20\d\d)-(\d+\.\d+\.\d+)-[a-z0-9.\-]+\.exe", RegexOptions.IgnoreCase))
            {
                var version = m.Groups[2].Value;
                var url = m.Value.ToLowerInvariant();
                if (url.Contains("minimalsetup") || url.Contains("win7") || url.Contains("win8")) continue;
                if (found.Any(d => d.Version == version)) continue;         // A build can be linked more than once.
                string note; notes.TryGetValue(version, out note);
                // WHQL comes from a "whql-" link prefix, a note containing WHQL, or a legacy link.
                // The page gives no size or date here, so Size is empty and Date is MinValue.
                found.Add(new DriverInfo
                {
                    Version = version,
                    Title = "AMD Software: Adrenalin Edition",
                    Url = m.Value,
                    Dch = true,
                    Whql = m.Groups[1].Success || (note ?? "").Contains("WHQL") || url.Contains("legacy"),
                    Beta = (note ?? "").Contains("Optional"),
                    Size = "",
                    DetailsUrl = "https://www.amd.com/en/resources/support-articles/release-notes/RN-RAD-WIN-" + version.Replace('.', '-') + ".html",
                    Date = DateTime.MinValue
                });
            }
            // Sorting with System.Version compares the parts as numbers, so 24.10.1 comes before
            // 24.9.1, an order a string sort would reverse. The link regex guarantees the three
            // numeric parts that Version needs.
            return found.OrderByDescending(d => new Version(d.Version)).ToList();
        }
    }
}
