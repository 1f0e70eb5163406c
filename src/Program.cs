/*
 * Decides from the arguments whether to open the wizard, run an attached payload, or carry out one
 * command-line action, and returns the exit code listed in Usage. Commands that open windows are
 * dispatched first. The rest attach to the parent console and set Log.Console, which also decides
 * whether an error ends in a message box. System-changing commands go through Elevate, which runs
 * them here when already administrator and otherwise re-issues the same arguments through
 * Installer.Elevated. Build merges a preset with the switches, picks the target through TargetGpu,
 * and then either saves the package or installs it.
 */
using System;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;

namespace NVSlim
{
    static class Program
    {
        /// <summary>
        /// {0} receives Brand.Version and {1} the indented Services.Help text, so the --launch and
        /// menu commands print between the main commands and the exit codes; doubled quotes in this
        /// verbatim string print as single quotes.
        /// </summary>
        const string Usage = @"NVSlim {0}: builds a customized NVIDIA driver installer.

Without arguments the wizard opens. Command line:

  NVSlim --build [options]          build a package (no window)
      --preset <file.json>          selection saved in the wizard (Tweaks page: Save preset)
      --driver latest|<version>     driver to download (default: latest for this PC)
      --file <driver.exe>           use a downloaded NVIDIA driver instead
      --folder <dir>                use an unpacked driver folder instead
      --pci <XXXX>                  build for another GPU (PCI device ID, e.g. 2684)
      --product ""<name>""            product as nvidia.com names it, e.g. ""NVIDIA GeForce RTX 4090""
                                    (needed with --pci for Studio drivers and older versions)
      --studio                      Studio instead of Game Ready driver
      --output install|folder|exe   install now, or save a folder / one setup .exe (default: folder)
      --out <dir>                   where to save (default: Documents\NVSlim)
      --temp <dir>                  work folder (default: %TEMP%\NVSlim)
      --silent                      install without questions (accepts the certificate prompt)
  NVSlim --list [--pci <XXXX>] [--product <name>] [--studio]   list available drivers
  NVSlim --install-package <dir>    install a saved package folder
  NVSlim --check-update             notify if a newer driver is out (used by the daily task)
  NVSlim --unblock-hosts            remove the telemetry hosts block again
  NVSlim --gpuinfo                  graphics card details (GPU-Z style window)
  NVSlim --furmark                  start FurMark 1 (or open its download page)
  NVSlim --memtest                  video memory test (memtest_vulkan, or open its download page)
{1}
Exit codes: 0 done, 1 error, 2 wrong arguments, 1223 cancelled.";

        /// <summary>
        /// A pid of -1 attaches to the console of the parent process, so output reaches the shell
        /// that started this windowed program; the result is not checked.
        /// </summary>
        [DllImport("kernel32.dll")] static extern bool AttachConsole(int pid);

        /// <summary>
        /// Windows Forms windows, message boxes and the shell link COM object need a
        /// single-threaded apartment.
        /// </summary>
        [STAThread]
        static int Main(string[] argv)
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            var a = new Args(argv);
            try
            {
                // With no arguments, an executable for which Archive.HasPayload reports a payload
                // installs that payload instead of opening the wizard.
                if (argv.Length == 0)
                {
                    if (Archive.HasPayload(Paths.Exe)) return InstallForm.RunPayload();
                    Application.Run(new Wizard());
                    return 0;
                }
                // Window-only commands are handled before AttachConsole, so they write nothing to
                // the starting console, and an error from them ends in a message box.
                if (a.Has("--launch")) return Services.Launch(a.Value("--launch"), a.Has("--tray"));
                if (a.Has("--gpuinfo")) { GpuZForm.RunAlone(); return 0; }
                if (a.Has("--memtest")) { MemTest.Start(null); return 0; }
                if (a.Has("--furmark")) { FurMark.Start(null); return 0; }
                if (a.Has("--check-update")) return Updater.Check();
                // Without --silent the package folder is installed through a window; with it,
                // output goes to the console and the install may need elevation.
                if (a.Has("--install-package"))
                {
                    if (!a.Has("--silent")) return InstallForm.RunFolder(a.Value("--install-package"));
                    try { AttachConsole(-1); } catch (Exception) { }   // no kernel32 outside Windows
                    Log.Console = true;
                    // The confirmation callback returns true for every message, so each question
                    // the installer asks is accepted.
                    return Elevate(argv, () => Installer.Install(a.Value("--install-package"),
                        msg => true, CancellationToken.None));
                }

                try { AttachConsole(-1); } catch (Exception) { }
                Console.WriteLine();
                // From here on Log writes to the console, and the catch block below shows no
                // message box.
                Log.Console = true;
                if (a.Has("--help") || a.Has("-h") || a.Has("/?"))
                {
                    Console.WriteLine(Usage, Brand.Version, Indent(Services.Help));
                    return 0;
                }
                // These act on the system, so they need administrator rights like any install
                if (a.Has("--install-menu"))
                    return Elevate(argv, () => { Services.Install(true, true); return 0; });
                // --repair runs the same full setup as --install-menu.
                if (a.Has("--repair"))
                    return Elevate(argv, () => { Services.Install(true, true); return 0; });
                // These two only narrow which entries Install writes; both still copy the program
                // and set the services to manual.
                if (a.Has("--shortcut"))
                    return Elevate(argv, () => { Services.Install(true, false); return 0; });
                if (a.Has("--context-menu"))
                    return Elevate(argv, () => { Services.Install(false, true); return 0; });
                if (a.Has("--uninstall"))
                    return Elevate(argv, () => { Services.Uninstall(); return 0; });
                if (a.Has("--unblock-hosts"))
                    return Elevate(argv, () => { Hosts.Unblock(); Log.Write("Hosts block removed."); return 0; });
                if (a.Has("--list")) return List(a);
                if (a.Has("--build")) return Build(a);
                // Unknown arguments print the usage and return 2, the wrong-arguments code.
                Console.WriteLine(Usage, Brand.Version, Indent(Services.Help));
                return 2;
            }
            catch (Exception e)
            {
                // An ArgumentException (wrong arguments) gives exit code 2, any other exception 1,
                // with a message box only while Log.Console is still false.
                Log.Write("Error: " + e.Message);
                if (!Log.Console)
                    MessageBox.Show(e.Message, "NVSlim", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return e is ArgumentException ? 2 : 1;
            }
        }

        /// <summary>
        /// Each line gets two leading spaces: "a\nb\n" becomes "  a\n  b\r\n". TrimEnd drops the
        /// final newline first, so no indented empty line follows.
        /// </summary>
        static string Indent(string text)
        {
            return "  " + text.TrimEnd().Replace("\n", "\n  ") + "\r\n";
        }

        // Any command that changes the system runs this instead when not yet elevated
        static int Elevate(string[] argv, Func<int> body)
        {
            // Already elevated: the body runs in this process and its result is the exit code.
            if (Installer.IsAdmin) return body();
            // Otherwise each argument is quoted by Unpacker.Quote and rejoined, so the elevated
            // instance enters Main with the same arguments and reaches this same branch again.
            return Installer.Elevated(string.Join(" ", argv.Select(Unpacker.Quote)));
        }

        // The system the driver will go on: an override via --pci, otherwise the present GPU.
        // Preferred is a GPU without a driver yet that is not the integrated graphics of a CPU;
        // otherwise the first one found.
        static Gpu TargetGpu(Args a)
        {
            if (a.Has("--pci"))
            {
                // A null result from Hardware.Manual ends the command with an argument error.
                var o = Hardware.Manual(a.Value("--pci"));
                if (o == null) throw new ArgumentException("--pci expects a PCI device ID like 2684.");
                return o;
            }
            var all = Hardware.Gpus(false);
            // Example: with an integrated GPU that has a driver and a card without one, the card
            // is chosen. If every GPU already has a driver, the first listed is used, and with
            // none found the result is null.
            return all.FirstOrDefault(x => x.DriverVersion.Length == 0 && !Hardware.IsIntegrated(x))
                ?? all.FirstOrDefault();
        }

        /// <summary>
        /// AMD GPUs list Adrenalin releases directly. NVIDIA needs a product, taken from --product
        /// or from the detected GPU's name via Catalog.Find; without one, only the newest driver
        /// for the device ID is shown.
        /// </summary>
        static int List(Args a)
        {
            var gpu = TargetGpu(a);
            if (gpu != null && gpu.IsAmd)
            {
                Console.WriteLine("GPU: " + gpu);
                // --product counts only for a manual --pci entry; a detected AMD GPU is always
                // queried by its own name.
                var product = gpu.Manual && a.Has("--product") ? a.Value("--product") : gpu.Name;
                foreach (var d in AmdCatalog.Drivers(product, gpu.DeviceId, true))
                    Console.WriteLine(d.Version + "  Adrenalin" + (d.Whql ? " WHQL" : "") + (d.Beta ? " Optional" : "") + "  " + d.Url);
                return 0;
            }
            // A manual --pci GPU has no product name of its own, so without --product,
            // nvidiaProduct stays null.
            Product nvidiaProduct = a.Has("--product") ? ProductArg(a)
                : gpu != null && !gpu.Manual ? Catalog.Find(gpu.Name) : null;
            // This throws only when neither a GPU nor a product is known, so below it gpu is
            // non-null wherever nvidiaProduct is null.
            if (gpu == null && nvidiaProduct == null)
                throw new Exception("No NVIDIA or AMD GPU found. Use --pci <XXXX> or --product <name>.");

            Console.WriteLine((gpu != null ? "GPU: " + gpu : "")
                + (nvidiaProduct != null ? "  product: " + nvidiaProduct.Name + " (pfid " + nvidiaProduct.Pfid + ")" : ""));
            // Without a product, only the device-ID lookup is possible, and it gives just the
            // newest driver.
            if (nvidiaProduct == null)
            {
                var nv = Catalog.LatestForDevice(gpu.DeviceId, true);
                Console.WriteLine(nv != null ? "Newest: " + nv + "  " + nv.Url : "No driver found for this device.");
                Console.WriteLine(@"For Studio drivers and older versions add --product ""<name as on nvidia.com>"".");
                return 0;
            }
            foreach (var d in Catalog.Drivers(nvidiaProduct, a.Has("--studio"), true, false, 40))
                Console.WriteLine(d + "  " + d.Size);
            return 0;
        }

        /// <summary>
        /// An exact match via Catalog.Find comes first. Otherwise the first product whose name
        /// contains the text, ignoring case, is used, so "rtx 4090" matches "NVIDIA GeForce RTX
        /// 4090" unless an earlier listed name also contains it.
        /// </summary>
        static Product ProductArg(Args a)
        {
            var name = a.Value("--product");
            var p = Catalog.Find(name)
                ?? Catalog.Products().FirstOrDefault(x =>
                    x.Name.IndexOf(name, StringComparison.OrdinalIgnoreCase) >= 0);
            if (p == null) throw new ArgumentException("No product named \"" + name + "\" on nvidia.com.");
            return p;
        }

        static int Build(Args a)
        {
            // Options start from the --preset file or from BuildOptions.LoadLastOrDefault, and
            // each switch below overrides one field.
            var opt = a.Has("--preset") ? BuildOptions.Load(a.Value("--preset")) : BuildOptions.LoadLastOrDefault();
            // Command line switches add to or override whatever the preset file said
            if (a.Has("--driver")) { opt.Source = "specific"; opt.Version = a.Value("--driver") == "latest" ? "" : a.Value("--driver"); }
            // --file and --folder share opt.File; if both are given, --folder is applied last and
            // wins.
            if (a.Has("--file")) { opt.Source = "file"; opt.File = a.Value("--file"); }
            if (a.Has("--folder")) { opt.Source = "folder"; opt.File = a.Value("--folder"); }
            if (a.Has("--studio")) opt.Studio = true;
            // The catalog's full name is stored, so a partial --product text is replaced by the
            // matched name.
            if (a.Has("--product")) opt.Product = ProductArg(a).Name;
            if (a.Has("--pci")) opt.PciId = a.Value("--pci");
            if (a.Has("--out")) opt.OutputDir = a.Value("--out");
            if (a.Has("--temp")) opt.TempDir = a.Value("--temp");
            // The preset's output is kept only when a preset file was given; otherwise the default
            // is "folder", whatever the last-used options said.
            opt.Output = a.Has("--output") ? a.Value("--output")
                : a.Has("--preset") ? opt.Output : "folder";

            // This is only a notice: elevation itself happens after the build.
            if (opt.Output == "install" && !Installer.IsAdmin && !a.Has("--silent"))
                Console.WriteLine("Note: the install step will ask for administrator rights.");

            // A file or folder build and a plain product query need no GPU at all
            Gpu gpu = (opt.Source == "file" || opt.Source == "folder") && !a.Has("--pci")
                ? null : TargetGpu(a);
            // A GPU is required unless the build uses a file or folder or a product name came from
            // the preset or --product.
            if (gpu == null && opt.Source != "file" && opt.Source != "folder" && opt.Product.Length == 0)
                throw new Exception("No NVIDIA or AMD GPU found. Use --pci <XXXX>, --file or --folder.");

            var progress = new Progress();
            int lastPct = -1;
            // Each new stage resets lastPct, so band counting starts afresh.
            progress.Stage = s => { Log.Write(s); lastPct = -1; };
            // Prints at most one line per 10% band. lastPct = -1 is band 0 in integer division, so
            // after a stage starts the first line appears at 10%; for example, 0.12 prints 12%,
            // 0.19 prints nothing and 0.25 prints 25%. Negative values print nothing.
            progress.Value = (v, detail) =>
            {
                int pct = v < 0 ? -1 : (int)(v * 100);
                if (pct >= 0 && pct / 10 != lastPct / 10)
                {
                    lastPct = pct;
                    Console.WriteLine("   " + pct + "%  " + detail);
                }
            };
            // The package is a path, which is later quoted and passed to Save, Install or the
            // elevated --install-package run.
            var package = Builder.Build(opt, gpu, progress, CancellationToken.None);
            // Both folder and exe outputs are handed to Builder.Save, which uses the options to
            // decide what to write.
            if (opt.Output != "install") { Builder.Save(package, opt, progress, CancellationToken.None); return 0; }

            // When not elevated, a new instance runs --install-package on the built package, and
            // --silent is passed on so it installs unattended instead of showing the install
            // window. When elevated, the install runs here and asks Yes/No for each installer
            // message unless --silent is set.
            int r = !Installer.IsAdmin
                ? Installer.Elevated("--install-package " + Unpacker.Quote(package) + (a.Has("--silent") ? " --silent" : ""))
                : Installer.Install(package, msg => a.Has("--silent")
                    || MessageBox.Show(msg, "NVSlim", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) == DialogResult.Yes,
                    CancellationToken.None);
            // Installer results 0 and 1 both become exit code 0; any other value passes through
            // unchanged.
            return r == 0 || r == 1 ? 0 : r;
        }
    }

    /// <summary>
    /// Receives stage names and fractional progress from Builder.Build and Save. The no-op defaults
    /// let a caller set only the callbacks it needs, and let both be invoked without null checks.
    /// </summary>
    sealed class Progress
    {
        public Action<string> Stage = _ => { };
        public Action<double, string> Value = (_, __) => { };
    }
}
