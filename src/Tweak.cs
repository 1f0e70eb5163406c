/*
 * One switch on the Tweaks page and what it does to a package, and TweakList, which holds every
 * tweak in page and build order. Build changes the unpacked NVIDIA driver at build time (files,
 * setup.cfg, setup arguments, steps) and sets NeedsSigning when it changes driver files; Pre and
 * Post name one step each that the installer runs before and after setup, and are all an AMD
 * package takes from a tweak marked Amd. Unavailable gives a reason why a package can't take the
 * tweak, or null. Signing marks tweaks whose Build changes driver files, for the page's Help text.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace NVSlim
{
    internal sealed class Tweak
    {
        public string Id, Title, Help, Pre, Post;
        public bool Expert, Default, Amd, Signing;
        public Func<DriverPackage, string> Unavailable = p => null;
        public Action<BuildContext> Build = c => { };
    }

    internal static class TweakList
    {
        // Ordinary tweaks first, then the expert ones, in the order the page shows and the build
        // applies them. noreboot gets no row of its own: the page's reboot box stands for it.
        public static readonly Tweak[] All =
        {
            new Tweak { Id = "unattended", Title = "Unattended installation", Default = true, Amd = true,
                Help = "The driver installs silently, without NVIDIA's or AMD's setup windows and questions.",
                Build = c => c.SetupArgs.Add("-s") },
            new Tweak { Id = "noreboot", Title = "No automatic reboot", Default = true,
                Help = "Setup does not restart Windows by itself; restart when it suits you.",
                Build = c => c.SetupArgs.Add("-noreboot") },
            new Tweak { Id = "clean", Title = "Clean installation", Amd = true,
                Help = "Removes the installed driver and its settings before the new one is installed.",
                Build = c => { c.SetupArgs.Add("-clean"); c.PreSteps.Add("unlock-state"); } },
            new Tweak { Id = "notelemetry", Title = "Remove telemetry", Default = true, Amd = true,
                Help = "Leaves NVIDIA's telemetry (NvTelemetry) or AMD's User Experience Program out of the package, even when a component asks for it.",
                Unavailable = p => p.Get("NvTelemetry") == null ? "the package has no telemetry part" : null,
                Build = c => c.Pkg.Remove(new[] { "NvTelemetry" }) },
            new Tweak { Id = "removecert", Title = "Remove the signing certificate after installation", Default = true,
                Help = "A package whose driver files a tweak changed is signed with a certificate made for it. This takes that certificate out of Windows' certificate stores again once the driver is installed." },
            new Tweak { Id = "ondemand", Title = "Start NVIDIA services only when needed",
                Help = "Sets the NVIDIA container services to manual start and adds Start menu and desktop context menu entries that start them, open the NVIDIA Control Panel or App, and stop them when it is closed.",
                Post = "ondemand" },
            new Tweak { Id = "containerls", Title = "Disable NVIDIA Display Container LS", Expert = true,
                Help = "Disables the NVDisplay.ContainerLocalSystem service after installation. The NVIDIA Control Panel and the NVIDIA App no longer open; the driver itself works.",
                Post = "containerls" },
            new Tweak { Id = "msi", Title = "Enable MSI mode (Message Signaled Interrupts)", Expert = true,
                Help = "Switches the graphics card to message signaled interrupts and sets its interrupt priority after installation. Takes effect after a restart.",
                Post = "msi" },
            new Tweak { Id = "pciids", Title = "Add PCI device IDs", Expert = true, Signing = true,
                Help = "Adds device IDs to the driver's INF as new=existing pairs (for example 2704=2684): the card with the new ID gets the entries of the existing one. Separate pairs with commas or spaces.",
                Unavailable = p => Directory.GetFiles(p.Root, "*.inf", SearchOption.AllDirectories).Length == 0 ? "the package has no INF" : null,
                Build = AddPciIds },
            new Tweak { Id = "nvcp", Title = "Prefer maximum performance (global 3D setting)", Expert = true,
                Help = "After installation, sets the global \"Power management mode\" of the NVIDIA Control Panel to \"Prefer maximum performance\", so the card does not clock down under load.",
                Post = "nvcp" },
        };

        public static Tweak Get(string id)
        {
            return All.FirstOrDefault(t => t.Id == id);
        }

        // Each INF line naming PCI\VEN_10DE&DEV_<existing> is followed by a copy naming the new id,
        // so the driver installs on that device with the existing one's settings; the changed INF no
        // longer matches its catalog, hence NeedsSigning.
        private static void AddPciIds(BuildContext c)
        {
            var pairs = c.Opt.ExtraPciIds.Split(new[] { ',', ';', ' ', '\t', '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(p => p.ToUpperInvariant().Split('=')).ToLookup(p => p.Length == 2 && p.All(x => Regex.IsMatch(x, "^[0-9A-F]{4}$")));
            foreach (var bad in pairs[false])
                Log.Write("  ignored \"" + string.Join("=", bad) + "\" (expected new=existing, four hex digits each)");
            foreach (string inf in Directory.GetFiles(c.Pkg.Root, "*.inf", SearchOption.AllDirectories))
            {
                string text = File.ReadAllText(inf), result = text;
                foreach (var p in pairs[true])
                {
                    int n = 0;
                    result = Regex.Replace(result, @"^[^\r\n]*PCI\\VEN_10DE&DEV_" + p[1] + @"(?![0-9A-F])[^\r\n]*(\r?\n|$)", m =>
                    {
                        string line = m.Value.TrimEnd('\r', '\n');
                        string added = Regex.Replace(line, @"(PCI\\VEN_10DE&DEV_)" + p[1], "${1}" + p[0], RegexOptions.IgnoreCase);
                        // A line already there for the new id is not added twice.
                        if (result.IndexOf(added, StringComparison.OrdinalIgnoreCase) >= 0) return m.Value;
                        n++;
                        string end = m.Groups[1].Value;
                        return line + (end.Length > 0 ? end : "\r\n") + added + end;
                    }, RegexOptions.Multiline | RegexOptions.IgnoreCase);
                    if (n > 0) Log.Write("  " + inf.Substring(c.Pkg.Root.Length).TrimStart('\\', '/') + ": " + p[0] + " as " + p[1] + " (" + n + " lines)");
                }
                if (result == text) continue;
                DriverPackage.WriteSame(inf, text, result);
                c.NeedsSigning = true;
            }
        }
    }
}
