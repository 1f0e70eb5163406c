/*
 * Runs programs and installs a built package. IsAdmin tells whether this process may change the
 * system; Elevated starts this exe again as administrator and waits for its exit code (1223 when
 * the user refuses). Run and Capture start helper programs such as sc.exe and schtasks.exe. Install
 * reads nvslim-package.json and carries out the pre steps, the driver's setup (setup.exe with the
 * package's arguments for NVIDIA, the package's commands for AMD), the post steps, the MSI
 * priority and finally removes the package's signing certificate from the machine's stores.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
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

        /// <summary>Installs the package in dir; confirm answers the questions on the way (false
        /// cancels with 1223). Returns the setup's exit code.</summary>
        public static int Install(string dir, Func<string, bool> confirm, CancellationToken cancel)
        {
            var info = Json.Read<PackageInfo>(File.ReadAllText(Path.Combine(dir, PackageInfo.FileName)));
            Log.Write("Installing " + info.Vendor + " driver " + info.Version);
            if (info.Signed && !confirm("This package was re-signed by NVSlim. Windows will ask to trust its certificate; continue?"))
                return 1223;
            foreach (var s in info.PreSteps) Step(s, dir);
            int code = 0;
            if (info.Vendor == "amd")
            {
                var sys = Environment.GetFolderPath(Environment.SpecialFolder.System);
                foreach (var c in info.Commands)
                {
                    cancel.ThrowIfCancellationRequested();
                    var line = c.Replace("{pkg}", dir).Replace("{sys}", sys);
                    int sp = line.StartsWith("\"") ? line.IndexOf('"', 1) + 1 : line.IndexOf(' ');
                    code = sp > 0 ? Run(line.Substring(0, sp).Trim('"'), line.Substring(sp).Trim(), true) : Run(line.Trim('"'), "", true);
                    Log.Write("  " + line + " → " + code);
                }
            }
            else
            {
                cancel.ThrowIfCancellationRequested();
                code = Run(Path.Combine(dir, "setup.exe"), string.Join(" ", info.SetupArgs), true);
                Log.Write("Setup finished with code " + code);
            }
            foreach (var s in info.PostSteps) Step(s, dir);
            if (info.Signed && info.RemoveCert) RemoveCert(dir);
            return code;
        }

        // The steps that tweaks and Builder put into the package info; an unknown name is logged.
        private static void Step(string name, string dir)
        {
            Log.Write("Step: " + name);
            try
            {
                switch (name)
                {
                    case "ondemand": Services.SetupOnDemand(); break;
                    case "nvcp": case "legacy-cpl": RegistryUnlock.NvidiaServiceState(); break;
                    default: Log.Write("  unknown step, skipped"); break;
                }
            }
            catch (Exception e) { Log.Write("  " + name + " failed: " + e.Message); }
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
