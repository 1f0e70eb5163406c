/*
 * Enable registers or removes a daily Task Scheduler job that runs a copy of the executable kept
 * in Paths.AppData, and Enabled reports whether schtasks can find that job. Check, the work that
 * job does, picks a driver for the first GPU using the last saved options. It notifies only when
 * that driver is newer than the GPU's driver version and differs from the version stored in
 * notified-version.txt. It then runs a message loop until the balloon is clicked or closed, or
 * until 30 seconds pass.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows.Forms;

namespace NVSlim
{
    // Checking for new drivers, daily via Task Scheduler calling NVSlim.exe --check-update. A
    // notification pops up when the picked driver is newer than the installed one, at most once
    // per driver version.
    internal static class Updater
    {
        private static readonly string Seen = Path.Combine(Paths.AppData, "notified-version.txt");
        private const string TaskName = "NVSlim driver check";

        public static bool Enabled
        {
            get { return Installer.Run("schtasks.exe", "/query /tn \"" + TaskName + "\"", true) == 0; }
        }

        public static void Enable(bool on)
        {
            if (on)
            {
                string exe = Path.Combine(Paths.AppData, "NVSlim.exe");
                Directory.CreateDirectory(Paths.AppData);
                // Copying is skipped when the program already runs from the target path, since a
                // file can't be copied onto itself.
                if (!string.Equals(Path.GetFullPath(Paths.Exe), exe, StringComparison.OrdinalIgnoreCase))
                    File.Copy(Paths.Exe, exe, true);
                // The escaped quotes inside /tr keep a path with spaces together as one program
                // name for the task.
                Installer.Run("schtasks.exe", "/create /f /tn \"" + TaskName + "\" /sc daily /st 18:00 " +
                                              "/tr \"\\\"" + exe + "\\\" --check-update\"", false);
            }
            else Installer.Run("schtasks.exe", "/delete /f /tn \"" + TaskName + "\"", true);
        }

        /// <summary>The scheduled check: compares versions and notifies.</summary>
        public static int Check()
        {
            Gpu gpu = Hardware.Gpus(false).FirstOrDefault();
            if (gpu == null || gpu.DriverVersion.Length == 0) return 0;
            BuildOptions last = BuildOptions.LoadLastOrDefault();
            DriverInfo latest;
            try
            {
                // Only Studio, Dch and Product carry over from the last options. Any failure to
                // pick a driver ends the check quietly with 0.
                latest = Builder.PickDriver(new BuildOptions
                    { Studio = last.Studio, Dch = last.Dch, Product = last.Product }, gpu);
            }
            catch (Exception) { return 0; }
            if (latest == null || Compare(latest.Version, gpu.DriverVersion) <= 0) return 0;
            string seen = File.Exists(Seen) ? File.ReadAllText(Seen).Trim() : "";
            if (seen == latest.Version) return 0;
            // The version is recorded before the balloon shows, so an ignored notification isn't
            // repeated on the next daily run.
            File.WriteAllText(Seen, latest.Version);
            using (NotifyIcon icon = new NotifyIcon { Icon = System.Drawing.Icon.ExtractAssociatedIcon(Paths.Exe),
                                                      Visible = true, Text = "NVSlim" })
            {
                bool clicked = false;
                icon.BalloonTipClicked += delegate
                {
                    clicked = true;
                    Process.Start(Paths.Exe);
                    Application.ExitThread();
                };
                icon.BalloonTipClosed += delegate { Application.ExitThread(); };
                icon.ShowBalloonTip(15000, "NVIDIA GeForce Drivers " + latest.Version + " are available now",
                                    "Install with NVSlim (installed: " + gpu.DriverVersion + ")",
                                    ToolTipIcon.Info);
                // This Windows Forms timer ticks on this thread's message loop. It ends the loop
                // if neither balloon event arrives.
                Timer fallback = new Timer { Interval = 30000 };
                fallback.Tick += delegate { Application.ExitThread(); };
                fallback.Start();
                // With no form, this loop exists only to deliver the balloon and timer events, and
                // each handler ends it with ExitThread. The method returns 1 only after a click.
                Application.Run();
                fallback.Dispose();
                return clicked ? 1 : 0;
            }
        }

        public static int Compare(string a, string b)
        {
            Version x, y;
            // Versions that parse compare number by number, so "1.2.10" is newer than "1.2.9",
            // whereas the ordinal fallback would rank it lower.
            if (!Version.TryParse(a, out x) || !Version.TryParse(b, out y)) return string.CompareOrdinal(a, b);
            return x.CompareTo(y);
        }
    }
}
