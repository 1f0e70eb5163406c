/*
 * Reads an extracted AMD driver package from its install manifest, deletes the folders of
 * components the caller does not keep, and produces the commands that install what remains. Load
 * fills Parts and finds the app installer's folder. Strip then removes folders, Parts entries and
 * manifest entries, and may delete ccc2_install.exe, setting KeptAppFile when the file must stay.
 * Commands reads the Parts and files that are left, so its output reflects any Strip call made
 * before it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace NVSlim
{
    // The AMD driver package (Adrenalin Edition), from its Config\InstallManifest.json,
    // which names every package with its own INF or MSI.
    internal sealed class AmdPackage
    {
        public string Root;
        public string Version;
        /// <summary>
        /// Holds one entry per manifest Packages item, in manifest order. Strip removes entries and
        /// Commands reads what is left.
        /// </summary>
        public readonly List<AmdPart> Parts = new List<AmdPart>();
        private string AppFolder;             // The folder under Packages\Drivers\Display\WT6A_INF that holds ccc2_install.exe.
        public bool KeptAppFile;                 // ccc2_install.exe was left in place because its INF still lists it as a driver file.

        public bool HasApp { get { return File.Exists(AppInstaller); } }
        /// <summary>
        /// When no app folder was found, Path.Combine skips the empty part and this points at
        /// ccc2_install.exe directly in WT6A_INF.
        /// </summary>
        public string AppInstaller { get { return Path.Combine(Root, "Packages\\Drivers\\Display\\WT6A_INF", AppFolder ?? "", "ccc2_install.exe"); } }

        //////////////////////////////////////////////////////////////////////
        // Reading and writing the manifest

        public static bool IsAmd(string root) { return File.Exists(Path.Combine(root, "Config\\InstallManifest.json")); }

        public static AmdPackage Load(string root)
        {
            var p = new AmdPackage { Root = root };
            // The manifest must have BuildInfo and Packages keys, and each Packages entry must
            // hold an Info object, or loading throws.
            var m = Json.Parse(File.ReadAllText(Path.Combine(root, "Config\\InstallManifest.json")));
            var build = m["BuildInfo"] as Dictionary<string, object>;
            p.Version = Json.Str(build, "RadeonSoftwareVersion");
            foreach (var item in Packages(m))
            {
                var info = (item as Dictionary<string, object>)["Info"] as Dictionary<string, object>;
                p.Parts.Add(new AmdPart { Name = Json.Str(info, "productName"), Type = Json.Str(info, "ptype"), Url = Json.Str(info, "url"),
                                          Default = Json.Str(info, "InstallByDefault") == "Yes" });
            }
            var disp = Path.Combine(root, "Packages\\Drivers\\Display\\WT6A_INF");
            // AppFolder is the first subfolder holding ccc2_install.exe, and stays null when there
            // is none.
            if (Directory.Exists(disp)) p.AppFolder = Directory.GetDirectories(disp).Select(Path.GetFileName).FirstOrDefault(d => File.Exists(Path.Combine(disp, d, "ccc2_install.exe")));
            return p;
        }
        private static object[] Packages(Dictionary<string, object> manifest)
        {
            var pkgs = manifest["Packages"] as Dictionary<string, object>;
            // A Package value that is not an array counts as no packages rather than as an error.
            return pkgs["Package"] as object[] ?? new object[0];
        }

        //////////////////////////////////////////////////////////////////////
        // Components

        // Groups the Packages entries into components, the unit that is kept or removed
        // together. "amd-display" is the whole Adrenalin Edition driver.
        public static string ComponentOf(AmdPart p)
        {
            // Order matters: HDMI and HD audio bus are tested before the general audio prefix,
            // which would otherwise claim them. For example, "Drivers/Audio/HDMI/x.inf" becomes
            // "drivers\audio\hdmi\x.inf" and maps to amd-hdmiaudio. An unmatched part becomes its
            // own component keyed by its name.
            var u = p.Url.Replace('/', '\\').ToLowerInvariant();
            if (u.StartsWith("drivers\\display")) return "amd-display";
            if (u.StartsWith("drivers\\audio\\hdmi")) return "amd-hdmiaudio";
            if (u.StartsWith("drivers\\audio\\hdabus")) return "amd-hdabus";
            if (u.StartsWith("drivers\\audio")) return "amd-acp";
            if (u.StartsWith("drivers\\sbdrv")) return "amd-ucsi";
            if (u.StartsWith("drivers\\amdisp")) return "amd-camera";
            if (u.StartsWith("drivers\\amdnpu")) return "amd-npu";
            if (u.StartsWith("apps\\auep")) return "amd-auep";
            if (u.StartsWith("apps\\ryzenmaster")) return "amd-ryzenmaster";
            if (u.StartsWith("apps\\cnbranding") || u.StartsWith("apps\\vc22") || u.StartsWith("apps\\ccc2")) return "amd-app";
            return "pkg:" + p.Name;
        }

        //////////////////////////////////////////////////////////////////////
        // Slimming

        public void Strip(ICollection<string> keep)
        {
            // Copied to a list first, because the loop removes the same items from Parts.
            var removed = Parts.Where(p => !keep.Contains(ComponentOf(p))).ToList();

            foreach (var p in removed)
            {
                var dir = Path.GetDirectoryName(Path.Combine(Root, "Packages", p.Url.TrimStart('\\')));
                // A package in a WT* folder goes with the folder above it; the display driver's folders stay.
                if (dir != null && Path.GetFileName(dir).StartsWith("WT", StringComparison.OrdinalIgnoreCase)) dir = Path.GetDirectoryName(dir);
                // The existence check skips a folder that an earlier part sharing it has already
                // deleted. The Display and WT6A_INF checks keep the display driver's folders even
                // when a removed part lives there.
                if (dir != null && Directory.Exists(dir) && !dir.EndsWith("\\Display", StringComparison.OrdinalIgnoreCase) && !dir.EndsWith("WT6A_INF", StringComparison.OrdinalIgnoreCase))
                {
                    Log.Write("Removing " + p.Name + " (" + dir.Substring(Root.Length).TrimStart('\\', '/') + ")");
                    Paths.DeleteTree(dir);
                }
                // The part leaves Parts even when no folder was deleted, so Commands no longer
                // installs it.
                Parts.Remove(p);
            }

            // The manifests list the packages, and the installer reads them.
            var gone = new HashSet<string>(removed.Select(p => p.Url), StringComparer.OrdinalIgnoreCase);
            foreach (var rel in new[] { "Config\\InstallManifest.json", "Bin64\\cccmanifest_64.json" })
            {
                string file = Path.Combine(Root, rel);
                if (!File.Exists(file)) continue;
                var m = Json.Parse(File.ReadAllText(file));
                var pkgs = m["Packages"] as Dictionary<string, object>;
                var list = (pkgs["Package"] as object[] ?? new object[0]).ToList();
                int before = list.Count;
                // Bin64 lists the app's packages only, so it is emptied when the app goes.
                list.RemoveAll(o => gone.Contains(Json.Str((o as Dictionary<string, object>)["Info"] as Dictionary<string, object>, "url")) );
                if (rel.StartsWith("Bin64") && !keep.Contains("amd-app")) list.Clear();
                if (list.Count != before)
                { pkgs["Package"] = list.ToArray(); File.WriteAllText(file, Json.Write(m)); }
            }

            // ccc2_install.exe is the whole AMD Software: Adrenalin Edition app.
            if (!keep.Contains("amd-app") && HasApp)
            {
                var disp = Path.Combine(Root, "Packages\\Drivers\\Display\\WT6A_INF");
                // This is the app's path relative to WT6A_INF, such as folder\ccc2_install.exe,
                // which is the form in which an INF names it among its source files.
                string app = AppInstaller.Substring(disp.Length).TrimStart('\\', '/');
                // If any INF in WT6A_INF names that file as a source file, deleting it would leave
                // the INF referring to a missing file, so the file is kept and KeptAppFile is set.
                if (Directory.GetFiles(disp, "*.inf").Any(inf => Support.SourceFiles(inf).Contains(app, StringComparer.OrdinalIgnoreCase)))
                {
                    Log.Write("AMD Software is not installed, but ccc2_install.exe stays: this driver's INF lists it as a driver file");
                    KeptAppFile = true;
                }
                else
                {
                    Log.Write("Removing AMD Software: Adrenalin Edition (ccc2_install.exe, " + Paths.Size(new FileInfo(AppInstaller).Length) + ")");
                    File.Delete(AppInstaller);
                }
            }
        }

        //////////////////////////////////////////////////////////////////////
        // Install commands

        // Returns "path\targuments" lines: AMD's Setup.exe when the app is there, otherwise
        // pnputil for each driver INF and msiexec for each MSI.
        public List<string> Commands(bool unattended)
        {
            var list = new List<string>();
            // A tab separates the program from its arguments; without unattended, the arguments
            // are empty. Setup is used only when ccc2_install.exe is present and not merely kept
            // for an INF.
            if (HasApp && !KeptAppFile) { list.Add("{pkg}\\Setup.exe" + (unattended ? "\t-INSTALL" : "\t")); return list; }     // Setup installs the whole package itself.
            string pnp = Path.Combine("{sys}", "pnputil.exe");
            foreach (var p in Parts.Where(x => x.Type == "DRIVER"))
            {
                var url = p.Url.TrimStart('\\');
                // A DRIVER part whose Url is not an INF uses the first INF in its folder. For
                // example, Drivers\Audio\ACP\setup.exe with acp.inf beside it gives
                // Drivers\Audio\ACP\acp.inf. With no INF, an MSI Url gets an msiexec line and
                // anything else is skipped.
                if (!url.EndsWith(".inf", StringComparison.OrdinalIgnoreCase))
                {
                    var dir = Path.Combine(Root, "Packages", Path.GetDirectoryName(url));
                    var inf = Directory.Exists(dir) ? Directory.GetFiles(dir, "*.inf").FirstOrDefault() : null;
                    if (inf == null) { if (url.EndsWith(".msi", StringComparison.OrdinalIgnoreCase)) list.Add(Path.Combine("{sys}", "msiexec.exe") + "\t/i \"{pkg}\\Packages\\" + url + "\" /qn /norestart"); continue; }
                    url = Path.Combine(Path.GetDirectoryName(url), Path.GetFileName(inf));
                }
                list.Add(pnp + "\t/add-driver \"{pkg}\\Packages\\" + url + "\" /install");
            }
            foreach (var p in Parts.Where(x => x.Type == "MSI")) list.Add(Path.Combine("{sys}", "msiexec.exe") + "\t/i \"{pkg}\\Packages\\" + p.Url.TrimStart('\\') + "\" /qn /norestart");
            // Distinct leaves a single command when several parts in one folder resolve to the
            // same INF.
            return list.Distinct().ToList();
        }
    }

    /// <summary>
    /// One Packages entry of the manifest: its product name, package type, path under Packages, and
    /// whether the manifest marks it InstallByDefault.
    /// </summary>
    internal sealed class AmdPart
    {
        public string Name;
        public string Type;        // DRIVER or MSI
        public string Url;
        public bool Default;
    }
}
