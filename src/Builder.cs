/*
 * Builds a slimmed driver package in a timestamped work folder under the temp directory, and later
 * saves that folder. Build first gets the driver in one of three ways: it copies an unpacked
 * folder, takes a given file, or picks a driver with PickDriver and downloads it. A file is
 * signature-checked and then unpacked, skipping the folders of unchosen components. The unpacked
 * tree then decides the path: AMD packages go to BuildAmd, while NVIDIA packages are parsed,
 * pruned, tweaked, checked and possibly re-signed. Both paths end in Finish, whose
 * nvslim-package.json Save reads back, so Save needs a folder that Build produced; MatchVendor may
 * set the caller's o.Components to null.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;

namespace NVSlim
{
    // Turns a parsed driver package into a stripped package: removes the selected
    // components, installs and applies the tweaks, and saves it as a folder or an exe
    internal static class Builder
    {
        // the driver entry for the options: a file's own entry, or the one from .\Drivers
        // or the NVIDIA search that matches the options
        public static DriverInfo PickDriver(BuildOptions o, Gpu gpu)
        {
            // The AMD path is taken when the detected card is AMD, or when the options ask for AMD
            // even with no card. A detected, non-manual card's name wins over o.Product, and betas
            // join the search when a version is pinned or beta is on.
            if ((gpu != null && gpu.IsAmd) || o.Vendor == "amd")
            {
                List<DriverInfo> amdList = AmdCatalog.Drivers(gpu != null && !gpu.Manual ? gpu.Name : o.Product,
                    gpu != null && gpu.IsAmd ? gpu.DeviceId : null, o.Version.Length > 0 || o.Beta);
                // Without beta, beta entries are dropped unless they are exactly the pinned
                // version, so pinning a beta version still finds it.
                if (!o.Beta) amdList = amdList.Where(d => !d.Beta || d.Version == o.Version).ToList();
                // This gives null when the pinned version is not listed.
                return o.Version.Length > 0 ? amdList.FirstOrDefault(d => d.Version == o.Version) : amdList.FirstOrDefault();
            }
            Product product = null;
            // A product picked by the user counts only when no card was detected or the card was
            // set manually.
            if (o.Product.Length > 0 && (gpu == null || gpu.Manual))
            {
                product = Catalog.Products().FirstOrDefault(x => x.Name == o.Product);
            }
            // If the product name matched nothing, the detected card's name is looked up instead.
            if (product == null && gpu != null && !gpu.Manual)
            {
                product = Catalog.Find(gpu.Name);
            }

            if (product != null)
            {
                List<DriverInfo> list = Catalog.Drivers(product, o.Studio, o.Dch, o.Beta, 60);
                // With a pinned version, a miss returns null here and never reaches the device-id
                // fallback below.
                if (o.Version.Length > 0) return list.FirstOrDefault(d => d.Version == o.Version);
                if (list.Count > 0) return list[0];
            }

            // last resort: the latest driver for the card's device id
            if (gpu != null && o.Version.Length == 0 && !o.Studio)
            {
                // This is reached only with no pinned version and Studio off, so a Studio request
                // with no product match ends in null.
                return Catalog.LatestForDevice(gpu.DeviceId, o.Dch);
            }
            return null;
        }

        /// <summary>
        /// Returns the work folder holding the finished package. The HTTP timeout is static and is
        /// set before any lookup or download.
        /// </summary>
        public static string Build(BuildOptions o, Gpu gpu, Progress pr, CancellationToken cancel)
        {
            Http.TimeoutSeconds = o.TimeoutSeconds;
            Directory.CreateDirectory(o.Temp);

            string work;
            // An unpacked folder is copied as it is, with no signature check and no skipped
            // folders.
            if (o.Source == "folder")
            {
                pr.Stage("Copying the unpacked driver");
                work = NewWorkDir(o);
                CopyTree(o.File, work, cancel);
            }
            else
            {
                string source;
                bool downloaded = false;
                if (o.Source == "file")
                {
                    source = o.File;
                }
                else
                {
                    pr.Stage("Looking up the driver");
                    DriverInfo di = PickDriver(o, gpu);
                    if (di == null) throw new Exception("No matching driver found" +
                        (o.Version.Length > 0 ? " (version " + o.Version + ")" : "") + ". Pick a product or a driver file.");
                    Log.Write("Driver " + di + " " + di.Url);
                    pr.Stage("Downloading driver " + di.Version);
                    source = Downloader.Get(di.Url, Path.Combine(o.Temp, "downloads"),
                        delegate(long have, long total, double speed)
                        {
                            // Progress is the downloaded fraction, for example 50 MB of 200 MB
                            // gives 0.25. When the size is unknown (total 0 or less), -1 is
                            // passed, the same value used later to show no measured progress.
                            pr.Value(total > 0 ? (double)have / total : -1, Paths.Size(have) +
                                (total > 0 ? " of " + Paths.Size(total) : "") + ", " + Paths.Size((long)speed) + "/s");
                        }, cancel);
                    downloaded = true;
                }
                if (!File.Exists(source)) throw new Exception("Driver file not found: " + source);
                if (!Signature.IsDriverVendor(source))
                {
                    // An unsigned download is deleted before the build fails, while a file chosen
                    // by the user only logs a warning and the build goes on.
                    if (downloaded)
                    {
                        try { File.Delete(source); }
                        catch (Exception x) { Log.Write("Could not delete " + source + ": " + x.Message); }
                        throw new Exception("The downloaded driver " + source + " has no valid NVIDIA or AMD signature.");
                    }
                    Log.Write("Warning: " + source + " has no valid NVIDIA or AMD signature.");
                }

                pr.Stage("Unpacking");
                work = NewWorkDir(o);
                // SkipFolders can set o.Components to null through MatchVendor, and it does this
                // before anything is extracted.
                List<string> skipped = SkipFolders(source, o);
                if (skipped.Count > 0) Log.Write("Not unpacked: " + string.Join(", ", skipped));
                Unpacker.Extract(source, work, skipped, delegate(int done, int total)
                {
                    // Math.Max keeps the division defined when the archive reports 0 files.
                    pr.Value(done / (double)Math.Max(1, total), done + " of " + total + " files");
                }, cancel);
            }

            pr.Stage("Removing components");
            pr.Value(-1, "");

            // the loaded driver decides which package info is used
            MatchVendor(o, AmdPackage.IsAmd(work));
            if (AmdPackage.IsAmd(work))
            {
                Support.Check(work, true, AmdPackage.Load(work).Version, gpu, o);
                return BuildAmd(o, work);
            }

            DriverPackage parsed = DriverPackage.Load(work);
            Support.Check(work, false, parsed.Version, gpu, o);
            Log.Write("Driver package " + parsed.Version + (parsed.Dch ? " (DCH)" : " (Standard)") +
                ", " + parsed.Packages.Count + " parts");
            List<Component> rows = Components.For(parsed);
            // Keep compares names case-insensitively. Every package whose name is not in it is
            // removed.
            HashSet<string> keep = SelectedPackages(o, parsed, rows);
            List<string> remove = parsed.Packages.Select(p => p.Name).Where(n => !keep.Contains(n)).ToList();
            parsed.Remove(remove);

            // the legacy Control Panel app is a component of its own inside Display.Driver
            bool legacyCpl = o.Components == null || o.Components.Contains(Components.LegacyCpl);
            if (!legacyCpl && Directory.Exists(parsed.Path("Display.Driver\\NVCPL")))
            {
                Log.Write("Removing the legacy Control Panel app from Display.Driver");
                // File names are made relative to Display.Driver, as "NVCPL\name". They leave the
                // package's file list before the folder is deleted.
                List<string> appFiles = Directory.GetFiles(parsed.Path("Display.Driver\\NVCPL")).Select(f => "NVCPL\\" + Path.GetFileName(f)).ToList();
                parsed.RemoveFiles("Display.Driver", appFiles);
                Paths.DeleteTree(parsed.Path("Display.Driver\\NVCPL"));
            }

            foreach (string w in Components.SoftWarnings(parsed, keep)) Log.Write("Note: " + w);

            // tweaks
            pr.Stage("Applying tweaks");
            BuildContext ctx = new BuildContext();
            ctx.Pkg = parsed;
            ctx.Opt = o;
            // Tweaks run in TweakList order. Unavailable returns a reason to skip, or null. Pre
            // and post steps are collected in the same order.
            foreach (Tweak t in TweakList.All)
            {
                if (!o.On(t.Id)) continue;
                string why = t.Unavailable(parsed);
                if (why != null) { Log.Write("Skipped \"" + Plain(t.Title) + "\": " + why); continue; }
                Log.Write("Tweak: " + Plain(t.Title));
                t.Build(ctx);
                if (t.Post != null) ctx.PostSteps.Add(t.Post);
                if (t.Pre != null) ctx.PreSteps.Add(t.Pre);
            }
            // Because this is added after the loop, legacy-cpl runs after every tweak's post step.
            if (legacyCpl) ctx.PostSteps.Add("legacy-cpl");

            // Any problem, including a file that setup.cfg names, aborts the build before signing
            // and before the package info is written.
            List<string> problems = parsed.Check(remove);
            List<string> manifest = new List<string>();
            parsed.ManifestFiles(manifest);
            problems.AddRange(manifest.Select(f => "setup.cfg needs " + f));
            if (problems.Count > 0) throw new Exception("The stripped package is inconsistent:\r\n" + string.Join("\r\n", problems));

            // Signing comes after all tweaks and the consistency check.
            if (ctx.NeedsSigning)
            {
                pr.Stage("Re-signing the driver");
                Signing.Sign(parsed);
            }

            PackageInfo info = new PackageInfo();
            info.Version = parsed.Version;
            info.BuiltWith = "NVSlim " + Brand.Version;
            info.Built = DateTime.Now;
            // A row counts as kept when any of its packages survived. Legacycpl has its own rule,
            // because its files sit inside Display.Driver.
            info.Components = rows.Where(r => r.Packages.Any(keep.Contains) || (r.Id == Components.LegacyCpl && legacyCpl)).Select(r => r.Id).ToList();
            // Distinct drops duplicate setup arguments from several tweaks and keeps the first
            // occurrence in order.
            info.SetupArgs = ctx.SetupArgs.Distinct().ToList();
            info.PreSteps = ctx.PreSteps;
            info.PostSteps = ctx.PostSteps;
            // Signed is also true when the folder already carries nvslim-signing.cer.
            info.Signed = ctx.NeedsSigning || File.Exists(parsed.Path("nvslim-signing.cer"));
            info.RemoveCert = o.On("removecert");
            info.MsiPriority = o.MsiPriority;

            Finish(work, info);
            Log.Write("Package ready: " + Paths.Size(parsed.Size) + " in " + work);
            return work;
        }

        private static void Finish(string root, PackageInfo info)
        {
            // Finish overwrites any earlier copy of the exe. Install.cmd passes "%~dp0." because
            // %~dp0 ends in a backslash, and a backslash before the closing quote would escape
            // that quote when the arguments are parsed.
            File.WriteAllText(Path.Combine(root, PackageInfo.FileName), Json.Write(info));
            File.Copy(Paths.Exe, Path.Combine(root, "NVSlim.exe"), true);
            File.WriteAllText(Path.Combine(root, "Install.cmd"),
                "@echo off\r\nrem Installs this driver package built by NVSlim (asks for administrator rights).\r\n\"%~dp0NVSlim.exe\" --install-package \"%~dp0.\"\r\n");
        }

        // AMD Software: Adrenalin drivers install through AMD's own installer, so
        // the package is the extracted folder with the platform folders stripped
        // out for the chosen settings, plus the command that installs it
        private static string BuildAmd(BuildOptions o, string root)
        {
            AmdPackage pkg = AmdPackage.Load(root);
            Log.Write("AMD package " + pkg.Version + ", " + pkg.Parts.Count + " parts" + (pkg.HasApp ? ", with AMD Software" : ""));

            // Whether the machine is a laptop changes which components are recommended when no
            // selection is saved.
            bool laptop = Hardware.IsLaptop();
            List<Component> rows = Components.KnownAmd();
            // This uses the same rule as SelectedPackages, except that AMD keeps component ids
            // rather than package names.
            HashSet<string> keep = new HashSet<string>(rows.Where(c => c.Required ||
                (o.Components != null ? o.Components.Contains(c.Id) : c.Recommended || (laptop && c.LaptopRecommended)))
                .Select(c => c.Id));
            // No telemetry removes amd-auep even when it is required or was chosen.
            if (o.On("notelemetry")) keep.Remove("amd-auep");
            // Default DRIVER or MSI parts with a "pkg:" component id are kept whatever the
            // selection is.
            foreach (AmdPart x in pkg.Parts.Where(x => AmdPackage.ComponentOf(x).StartsWith("pkg:") &&
                x.Default && (x.Type == "DRIVER" || x.Type == "MSI")))
            {
                keep.Add(AmdPackage.ComponentOf(x));
            }
            pkg.Strip(keep);

            PackageInfo info = new PackageInfo();
            info.Vendor = "amd";
            info.Version = pkg.Version;
            info.BuiltWith = "NVSlim " + Brand.Version;
            info.Built = DateTime.Now;
            info.Components = rows.Where(r => keep.Contains(r.Id)).Select(r => r.Id).ToList();
            info.Commands = pkg.Commands(o.On("unattended"));
            // AMD tweaks only add pre and post steps. Build is never called on them.
            foreach (Tweak t in TweakList.All.Where(t => t.Amd && o.On(t.Id)))
            {
                Log.Write("Tweak: " + Plain(t.Title));
                if (t.Pre != null) info.PreSteps.Add(t.Pre);
                if (t.Post != null) info.PostSteps.Add(t.Post);
            }
            // amd-cleanup goes after the tweaks' pre steps.
            if (o.On("clean")) info.PreSteps.Add("amd-cleanup");
            foreach (string c in info.Commands)
            {
                // Tabs inside a command are shown as spaces in the log.
                Log.Write("  install: " + c.Replace('\t', ' '));
                // This checks each driver the commands will add. For example, /add-driver
                // "{pkg}\a\b.inf" gives "a\b.inf", and its missing files fail the build, naming at
                // most five of them.
                int addDriverAt = c.IndexOf("/add-driver \"{pkg}\\", StringComparison.Ordinal);
                if (addDriverAt >= 0)
                {
                    string infPath = c.Substring(addDriverAt + "/add-driver \"{pkg}\\".Length);
                    infPath = infPath.Substring(0, infPath.IndexOf('"'));
                    List<string> gone = Support.MissingFiles(Path.Combine(root, infPath));
                    if (gone.Count > 0) throw new Exception("The stripped package is inconsistent: " + infPath + " needs " + string.Join(", ", gone.Take(5)));
                }
            }

            Finish(root, info);
            Log.Write("Package ready: " + Paths.Size(Paths.TreeSize(root)) + " in " + root);
            return root;
        }

        // a saved component selection for the other vendor's drivers falls back
        // to the recommended components
        private static void MatchVendor(BuildOptions o, bool amd)
        {
            // A selection is treated as the other vendor's when no id has this vendor's form. For
            // AMD that means no "amd-" id, and for NVIDIA it means all ids are "amd-". For
            // example, ["amd-auep"] on an NVIDIA driver becomes null, while a single matching id
            // keeps the whole list, and an empty list is left as it is.
            if (o.Components != null && o.Components.Count > 0 &&
                !o.Components.Any(c => c.StartsWith("amd-") == amd))
            {
                Log.Write("The saved component selection is for " + (amd ? "NVIDIA" : "AMD") +
                    " drivers; using the recommended components.");
                o.Components = null;
            }
        }

        // top folders of components that are not chosen, so that they are
        // left out of the unpacking entirely
        private static List<string> SkipFolders(string exe, BuildOptions o)
        {
            // With no saved selection, the recommended set is used and everything is unpacked.
            if (o.Components == null) return new List<string>();

            List<string> files = Unpacker.List(exe);
            // The vendor is taken from the archive listing: Config\InstallManifest.json marks an
            // AMD package.
            MatchVendor(o, files.Any(f => String.Equals(f, "Config\\InstallManifest.json", StringComparison.OrdinalIgnoreCase)));
            // MatchVendor may just have cleared the selection.
            if (o.Components == null) return new List<string>();

            // These are the only top folders that can be skipped, each mapped to the component id
            // that keeps it. The folder names match in any case.
            Dictionary<string, string> skippable = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
            {
                { "HDAudio", "hdaudio" }, { "PhysX", "physx" }, { "PPC", "usbc" },
                { "NVPCF", "nvpcf" }, { "FrameViewSDK", "frameview" }
            };
            List<string> tops = Unpacker.TopFolders(files);
            // For example, a selection without "physx" leaves the PhysX folder out.
            return tops.Where(f => skippable.ContainsKey(f) && !o.Components.Contains(skippable[f])).ToList();
        }

        // the package names of the chosen components, plus those they cannot do without
        public static HashSet<string> SelectedPackages(BuildOptions o, DriverPackage pkg, List<Component> rows)
        {
            // The laptop check only matters when no selection is saved.
            bool laptop = Hardware.IsLaptop();
            HashSet<string> keep = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (Component c in rows)
            {
                bool pick = c.Required || (o.Components != null ? o.Components.Contains(c.Id)
                    : (c.Recommended || (laptop && c.LaptopRecommended)));
                if (pick) foreach (string p in c.Packages) keep.Add(p);
            }
            // MissingHard returns pairs of a package name and the reason it is needed. Each one is
            // logged and added to keep.
            foreach (KeyValuePair<string, string> kv in Components.MissingHard(pkg, keep))
            {
                Log.Write("Keeping " + kv.Key + " (" + kv.Value + ")");
                keep.Add(kv.Key);
            }
            return keep;
        }

        private static string NewWorkDir(BuildOptions o)
        {
            // The name has second resolution. A folder left by a build in the same second is
            // deleted first.
            string work = Path.Combine(o.Temp, "build-" + DateTime.Now.ToString("yyyyMMdd-HHmmss"));
            if (Directory.Exists(work)) Paths.DeleteTree(work);
            Directory.CreateDirectory(work);
            return work;
        }

        private static void CopyTree(string from, string to, CancellationToken cancel)
        {
            // Directories are created first, so empty folders are copied and every file's parent
            // exists. Relative paths come from cutting off the source prefix and its leading
            // backslash.
            foreach (string d in Directory.GetDirectories(from, "*", SearchOption.AllDirectories))
                Directory.CreateDirectory(Path.Combine(to, d.Substring(from.Length).TrimStart('\\', '/')));
            foreach (string f in Directory.GetFiles(from, "*", SearchOption.AllDirectories))
            {
                // Cancellation is checked before each file and not while directories are created.
                // Existing files are overwritten.
                cancel.ThrowIfCancellationRequested();
                File.Copy(f, Path.Combine(to, f.Substring(from.Length).TrimStart('\\', '/')), true);
            }
        }

        // saves the stripped package as the output folder or as a setup exe
        public static string Save(string root, BuildOptions o, Progress pr, CancellationToken cancel)
        {
            return Save(root, o, pr, cancel, false);
        }

        public static string Save(string root, BuildOptions o, Progress pr, CancellationToken cancel, bool keepRoot)
        {
            // This reads the nvslim-package.json that Finish wrote. The output name has minute
            // resolution.
            PackageInfo info = Json.Read<PackageInfo>(File.ReadAllText(Path.Combine(root, PackageInfo.FileName)));
            Directory.CreateDirectory(o.Out);
            string name = "NVSlim-" + info.Version + "-" + DateTime.Now.ToString("yyyyMMdd-HHmm");

            if (o.Output == "exe")
            {
                pr.Stage("Building the setup file");
                string exe = Path.Combine(o.Out, name + "-setup.exe");
                Archive.Create(root, exe, o.CompressionThreads,
                    delegate(int done, int total) { pr.Value(done / (double)total, done + " of " + total + " files"); }, cancel);
                Log.Write("Saved " + exe + " (" + Paths.Size(new FileInfo(exe).Length) + ")");
                // The work folder is deleted after the exe is written unless keepRoot is set.
                if (!keepRoot) Paths.DeleteTree(root);
                return exe;
            }

            string folder = Path.Combine(o.Out, name);
            pr.Stage("Saving the package folder");
            // On the same drive root, the folder is renamed with Directory.Move. Otherwise it is
            // copied and then deleted. In both cases the work folder is gone afterwards, whatever
            // keepRoot says.
            if (Path.GetPathRoot(Path.GetFullPath(root)).Equals(Path.GetPathRoot(Path.GetFullPath(folder)), StringComparison.OrdinalIgnoreCase))
            {
                Directory.Move(root, folder);
            }
            else
            {
                CopyTree(root, folder, cancel);
                Paths.DeleteTree(root);
            }
            Log.Write("Saved " + folder);
            return folder;
        }

        public static string Plain(string title)
        {
            // Turns the doubled ampersand that Windows Forms shows as a literal "&" back into one,
            // for example "A && B" becomes "A & B".
            return title.Replace("&&", "&");
        }
    }
}
