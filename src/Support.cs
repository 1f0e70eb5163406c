/*
 * Checks an unpacked driver against the card it is built for, and reads the driver files INFs
 * name. Check looks for the card's PCI\VEN_xxxx&DEV_xxxx id in the package's INFs (or among the
 * new ids the PCI ID tweak adds) and fails the build when the card is not covered, before anything
 * is removed. SourceFiles lists an INF's SourceDisksFiles as paths relative to the INF's folder,
 * and MissingFiles names those that are not on disk.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace NVSlim
{
    internal static class Support
    {
        /// <summary>
        /// Without a target card (a file or folder build for no particular PC) there is nothing to
        /// check. A card of the other vendor, or one no INF lists, stops the build with a message
        /// that points to the PCI ID of the card to build for.
        /// </summary>
        public static void Check(string root, bool amd, string version, Gpu gpu, BuildOptions o)
        {
            if (gpu == null) return;
            string driver = (amd ? "The AMD driver " : "The NVIDIA driver ") + version;
            string fix = " Pick a driver for this card, or give the PCI ID of the card to build for (Advanced, or --pci).";
            if (gpu.IsAmd != amd) throw new Exception(driver + " is not for " + gpu.Name + " (" + gpu.PciId + ")." + fix);
            string id = @"PCI\VEN_" + (amd ? "1002" : "10DE") + "&DEV_" + gpu.DeviceId;
            bool listed = Directory.GetFiles(root, "*.inf", SearchOption.AllDirectories)
                .Any(f => File.ReadAllText(f).IndexOf(id, StringComparison.OrdinalIgnoreCase) >= 0);
            // The pciids tweak adds "new=existing" ids to the INF later in the build, so a card
            // among the new ids is covered too.
            if (!listed && o.On("pciids"))
                listed = o.ExtraPciIds.Split(new[] { ',', ';', ' ', '\t', '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries)
                    .Any(p => Regex.IsMatch(p.Split('=')[0], "(?<![0-9A-F])" + gpu.DeviceId + "(?![0-9A-F])", RegexOptions.IgnoreCase));
            if (!listed) throw new Exception(driver + " does not support " + gpu.Name + " (" + gpu.PciId + ")." + fix);
            Log.Write(driver.Substring(4) + " supports " + gpu.Name + " (" + gpu.PciId + ")");
        }

        /// <summary>
        /// The source files of an INF, or of every INF in a folder, that are not on disk next to
        /// it, as the INF names them.
        /// </summary>
        public static List<string> MissingFiles(string dir)
        {
            string[] infs = Directory.Exists(dir) ? Directory.GetFiles(dir, "*.inf") : new[] { dir };
            return infs.SelectMany(inf => SourceFiles(inf).Where(f => !File.Exists(Path.Combine(Path.GetDirectoryName(inf), f))))
                .Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        }

        /// <summary>
        /// The files [SourceDisksFiles] and [SourceDisksFiles.amd64] list, each joined to its
        /// disk's path from [SourceDisksNames] and its own subfolder, relative to the INF's folder:
        /// "a.sys = 1,B123" with disk 1 at "." gives "B123\a.sys".
        /// </summary>
        public static List<string> SourceFiles(string inf)
        {
            var disks = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            var entries = new List<KeyValuePair<string, string>>();
            string section = "";
            foreach (string raw in File.ReadAllLines(inf))
            {
                // A semicolon outside quotes starts a comment.
                string line = Regex.Replace(raw, @"^((?:[^;""]|""[^""]*"")*);.*$", "$1").Trim();
                if (line.StartsWith("[")) { section = line.Trim('[', ']', ' ').ToLowerInvariant(); continue; }
                if (line.Length == 0) continue;
                int eq = line.IndexOf('=');
                string key = Unquote(eq < 0 ? line : line.Substring(0, eq));
                string value = eq < 0 ? "" : line.Substring(eq + 1);
                if (section == "sourcedisksnames" || section == "sourcedisksnames.amd64")
                {
                    // diskid = description[,tag file[,unused[,path]]]
                    string[] f = value.Split(',');
                    disks[key] = f.Length > 3 ? Unquote(f[3]) : "";
                }
                else if (section == "sourcedisksfiles" || section == "sourcedisksfiles.amd64")
                {
                    entries.Add(new KeyValuePair<string, string>(key, value));
                }
            }
            var files = new List<string>();
            foreach (var e in entries)
            {
                // file = diskid[,subdir[,size]]
                string[] f = e.Value.Split(',');
                string disk;
                disks.TryGetValue(Unquote(f[0]), out disk);
                string rel = Path.Combine(Clean(disk), Clean(f.Length > 1 ? Unquote(f[1]) : ""), e.Key);
                files.Add(rel.TrimStart('\\'));
            }
            return files.Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        }

        private static string Unquote(string s) { return s.Trim().Trim('"').Trim(); }

        // "." and "\" mean the INF's own folder; other paths lose their leading ".\" and "\".
        private static string Clean(string path)
        {
            path = (path ?? "").Replace('/', '\\');
            while (path.StartsWith(".\\") || path.StartsWith("\\")) path = path.Substring(path.StartsWith("\\") ? 1 : 2);
            return path == "." ? "" : path.TrimEnd('\\');
        }
    }
}
