/*
 * One switch on the Tweaks page and what it does to a package. Build changes the unpacked driver
 * at build time; Pre and Post name steps that the installer runs before and after setup.
 * Unavailable gives a reason why a package can't take the tweak, or null. Signing marks tweaks
 * that change driver files, so the package has to be re-signed. TweakList holds them in page and
 * build order.
 */
using System;
using System.IO;
using System.Linq;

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
        public static readonly Tweak[] All =
        {
            new Tweak { Id = "unattended", Title = "Install without questions", Default = true, Amd = true,
                Help = "Setup runs silently with the package's choices.", Build = c => c.SetupArgs.Add("-s") },
            new Tweak { Id = "noreboot", Title = "Don't restart after installing", Default = true,
                Help = "Setup does not restart Windows by itself.", Build = c => c.SetupArgs.Add("-noreboot") },
            new Tweak { Id = "clean", Title = "Clean installation", Amd = true,
                Help = "Removes the previous driver's settings before installing.", Build = c => c.SetupArgs.Add("-clean") },
            new Tweak { Id = "notelemetry", Title = "No telemetry", Default = true,
                Help = "Leaves the telemetry parts out of the package." },
            new Tweak { Id = "ondemand", Title = "NVIDIA services on demand",
                Help = "The NVIDIA services start only when the control panel or app is opened.", Post = "ondemand" },
            new Tweak { Id = "removecert", Title = "Remove the signing certificate after install", Default = true, Expert = true,
                Help = "Takes NVSlim's certificate out of the machine's stores once the driver is installed." },
            new Tweak { Id = "pciids", Title = "Add PCI device ids", Expert = true, Signing = true,
                Help = "Adds devices to the driver's INF as new=existing device id pairs.",
                Unavailable = p => Directory.GetFiles(p.Root, "*.inf", SearchOption.AllDirectories).Length == 0 ? "the package has no INF" : null,
                Build = AddPciIds },
        };

        public static Tweak Get(string id)
        {
            return All.First(t => t.Id == id);
        }

        // Every INF line naming an existing device id is repeated with the new id, so the driver
        // installs on that device too.
        private static void AddPciIds(BuildContext c)
        {
            var pairs = (c.Opt.ExtraPciIds ?? "").Split(new[] { ',', ';', ' ' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(p => p.Split('=')).Where(p => p.Length == 2).ToList();
            if (pairs.Count == 0) return;
            foreach (var inf in Directory.GetFiles(c.Pkg.Root, "*.inf", SearchOption.AllDirectories))
            {
                var lines = File.ReadAllLines(inf).ToList();
                var added = lines.SelectMany(l => pairs.Where(p => l.IndexOf("DEV_" + p[1].Trim(), StringComparison.OrdinalIgnoreCase) >= 0)
                    .Select(p => new { At = l, New = l.Replace("DEV_" + p[1].Trim(), "DEV_" + p[0].Trim().ToUpperInvariant()) })).ToList();
                foreach (var a in added) lines.Insert(lines.IndexOf(a.At) + 1, a.New);
                if (added.Count > 0) { File.WriteAllLines(inf, lines); c.NeedsSigning = true; }
            }
        }
    }
}
