/*
 * Runs programs and installs a built package. IsAdmin tells whether this process may change the
 * system; Elevated starts this exe again as administrator and waits for its exit code (1223 when
 * the user refuses). Run and Capture start helper programs such as sc.exe and schtasks.exe. Install
 * reads nvslim-package.json and carries out the pre steps, the driver's setup (setup.exe with the
 * package's arguments for NVIDIA, the package's commands for AMD), the post steps, the MSI
 * priority and finally removes the package's signing certificate from the machine's stores.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Microsoft.Win32;
using System.Security.Cryptography.X509Certificates;
using System.Security.Principal;
using System.Threading;

namespace NVSlim
{
    internal static class Installer
    {
        public static bool IsAdmin
        {
            get
            {
                using (var id = WindowsIdentity.GetCurrent())
                    return new WindowsPrincipal(id).IsInRole(WindowsBuiltInRole.Administrator);
            }
        }

        public static int Elevated(string args)
        {
            try
            {
                using (var p = Process.Start(new ProcessStartInfo(Paths.Exe, args) { Verb = "runas", UseShellExecute = true }))
                {
                    p.WaitForExit();
                    return p.ExitCode;
                }
            }
            catch (Win32Exception e) when (e.NativeErrorCode == 1223) { return 1223; }
        }

        public static int Run(string exe, string args, bool wait)
        {
            using (var p = Process.Start(new ProcessStartInfo(exe, args) { UseShellExecute = false, CreateNoWindow = true }))
            {
                if (!wait) return 0;
                p.WaitForExit();
                return p.ExitCode;
            }
        }

        public static string Capture(string exe, string args)
        {
            var psi = new ProcessStartInfo(exe, args) { UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true };
            using (var p = Process.Start(psi))
            {
                var text = p.StandardOutput.ReadToEnd();
                p.WaitForExit();
                return text;
            }
        }

        // Mono has no System folder: %SystemRoot%\System32 is used instead.
        private static string SystemFolder
        {
            get
            {
                var sys = Environment.GetFolderPath(Environment.SpecialFolder.System);
                return sys != "" ? sys : Path.Combine(Environment.GetEnvironmentVariable("SystemRoot") ?? "", "System32");
            }
        }

        /// <summary>Installs the package in dir; confirm answers the questions on the way (false
        /// cancels with 1223). Returns the setup's exit code.</summary>
        public static int Install(string dir, Func<string, bool> confirm, CancellationToken cancel)
        {
            var info = Json.Read<PackageInfo>(File.ReadAllText(Path.Combine(dir, PackageInfo.FileName)));
            Log.Write("Installing " + info.Vendor + " driver " + info.Version);
            if (info.Signed && !confirm("This package was re-signed by NVSlim. Windows will ask to trust its certificate; continue?"))
                return 1223;
            foreach (var s in info.PreSteps) Step(s, dir, info);
            int code = 0;
            if (info.Vendor == "amd")
            {
                var sys = SystemFolder;
                foreach (var c in info.Commands)
                {
                    cancel.ThrowIfCancellationRequested();
                    var line = c.Replace("{pkg}", dir).Replace("{sys}", sys);
                    // A tab separates the program from its arguments (AmdPackage.Commands).
                    int tab = line.IndexOf('\t');
                    code = tab >= 0 ? Run(line.Substring(0, tab), line.Substring(tab + 1), true) : Run(line, "", true);
                    Log.Write("  " + line.Replace('\t', ' ') + " → " + code);
                }
            }
            else
            {
                cancel.ThrowIfCancellationRequested();
                code = Run(Path.Combine(dir, "setup.exe"), string.Join(" ", info.SetupArgs), true);
                Log.Write("Setup finished with code " + code);
            }
            foreach (var s in info.PostSteps) Step(s, dir, info);
            if (info.Signed && info.RemoveCert) RemoveCert(dir);
            return code;
        }

        // The steps that tweaks and Builder put into the package info; an unknown name is logged.
        private static void Step(string name, string dir, PackageInfo info)
        {
            Log.Write("Step: " + name);
            try
            {
                switch (name)
                {
                    case "unlock-state": RegistryUnlock.NvidiaServiceState(); break;
                    case "ondemand": Services.SetupOnDemand(); break;
                    case "containerls":
                        Run("sc.exe", "stop NVDisplay.ContainerLocalSystem", true);
                        Run("sc.exe", "config NVDisplay.ContainerLocalSystem start= disabled", true);
                        break;
                    case "msi": MsiMode(info.MsiPriority); break;
                    // NVDRS power management mode (PREFERRED_PSTATE) set to prefer maximum performance.
                    case "nvcp": Drs.SetGlobal(new Dictionary<uint, uint> { { 0x1057EB71u, 1u } }); break;
                    case "legacy-cpl": ProvisionControlPanel(Path.Combine(dir, @"Display.Driver\NVCPL")); break;
                    case "amd-cleanup": RemoveAmdDrivers(); break;
                    default: Log.Write("  unknown step, skipped"); break;
                }
            }
            catch (Exception e) { Log.Write("  " + name + " failed: " + e.Message); }
        }

        // Turns on message signaled interrupts for every NVIDIA display device; priority is "",
        // "low", "normal" or "high", and "" leaves the device's priority alone.
        private static void MsiMode(string priority)
        {
            using (var pci = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Enum\PCI"))
            {
                if (pci == null) return;
                int level = Array.IndexOf(new[] { "", "low", "normal", "high" }, priority);
                foreach (var dev in pci.GetSubKeyNames().Where(n => n.StartsWith("VEN_10DE&", StringComparison.OrdinalIgnoreCase)))
                    using (var devKey = pci.OpenSubKey(dev))
                        foreach (var inst in devKey.GetSubKeyNames())
                            using (var k = devKey.OpenSubKey(inst))
                            {
                                if (!string.Equals(k.GetValue("Class") as string, "Display", StringComparison.OrdinalIgnoreCase)) continue;
                                var im = @"SYSTEM\CurrentControlSet\Enum\PCI\" + dev + "\\" + inst + @"\Device Parameters\Interrupt Management";
                                using (var msi = Registry.LocalMachine.CreateSubKey(im + @"\MessageSignaledInterruptProperties"))
                                    msi.SetValue("MSISupported", 1, RegistryValueKind.DWord);
                                if (level > 0)
                                    using (var policy = Registry.LocalMachine.CreateSubKey(im + @"\Affinity Policy"))
                                        policy.SetValue("DevicePriority", level, RegistryValueKind.DWord);
                                Log.Write("  MSI mode on for " + dev + "\\" + inst);
                            }
            }
        }

        // Provisions the Control Panel Store app from the package's NVCPL folder with DISM: the
        // largest app file is the app, the others are its dependencies.
        private static void ProvisionControlPanel(string folder)
        {
            if (!Directory.Exists(folder)) return;
            var apps = Directory.GetFiles(folder).Where(f => Regex.IsMatch(f, @"\.(appx|msix)(bundle)?$", RegexOptions.IgnoreCase))
                .OrderByDescending(f => new FileInfo(f).Length).ToList();
            if (apps.Count == 0) return;
            var license = Directory.GetFiles(folder, "*.xml").FirstOrDefault();
            var args = "/Online /Add-ProvisionedAppxPackage /PackagePath:\"" + apps[0] + "\""
                + string.Concat(apps.Skip(1).Select(d => " /DependencyPackagePath:\"" + d + "\""))
                + (license != null ? " /LicensePath:\"" + license + "\"" : " /SkipLicense");
            Log.Write("  dism " + args + " → " + Run(Path.Combine(SystemFolder, "dism.exe"), args, true));
        }

        // Removes the AMD display driver packages that Windows holds (pnputil /enum-drivers lists
        // each with its published name, provider and class), before the new one is installed.
        private static void RemoveAmdDrivers()
        {
            string pnputil = Path.Combine(SystemFolder, "pnputil.exe"), published = null, provider = null;
            foreach (var line in Capture(pnputil, "/enum-drivers").Split('\n').Select(l => l.Trim()))
            {
                var colon = line.IndexOf(':');
                if (colon < 0) continue;
                var key = line.Substring(0, colon).Trim();
                var value = line.Substring(colon + 1).Trim();
                if (key == "Published Name") published = value;
                else if (key == "Provider Name") provider = value;
                else if (key == "Class Name" && value == "Display" && published != null
                         && provider != null && provider.StartsWith("Advanced Micro Devices", StringComparison.OrdinalIgnoreCase))
                    Log.Write("  pnputil /delete-driver " + published + " → " + Run(pnputil, "/delete-driver " + published + " /uninstall /force", true));
            }
        }

        // Takes the certificate that signed the package out of the machine's root and publisher stores.
        private static void RemoveCert(string dir)
        {
            var file = Path.Combine(dir, "nvslim-signing.cer");
            if (!File.Exists(file)) return;
            var cert = new X509Certificate2(file);
            foreach (var name in new[] { StoreName.Root, StoreName.TrustedPublisher })
            {
                try
                {
                    var store = new X509Store(name, StoreLocation.LocalMachine);
                    store.Open(OpenFlags.ReadWrite);
                    foreach (var c in store.Certificates.Find(X509FindType.FindByThumbprint, cert.Thumbprint, false)) store.Remove(c);
                    store.Close();
                }
                catch (Exception e) { Log.Write("Certificate not removed from " + name + ": " + e.Message); }
            }
        }
    }
}
