/*
 * The install window: RunFolder installs a package folder (--install-package without --silent)
 * with a busy bar and the log; RunPayload is the saved setup exe started by itself, which first
 * unpacks its payload into a temp folder with progress and then installs it the same way.
 */
using System;
using System.Drawing;
using System.IO;
using System.Threading;
using System.Windows.Forms;

namespace NVSlim
{
    internal static class InstallForm
    {
        public static int RunFolder(string dir) { return Show(null, dir); }

        public static int RunPayload()
        {
            return Show(Paths.Exe, Path.Combine(Path.GetTempPath(), "NVSlim-setup-" + Guid.NewGuid().ToString("N")));
        }

        private static int Show(string payload, string dir)
        {
            int code = 1;
            var f = new Form { Text = "NVSlim setup", ClientSize = new Size(520, 300), BackColor = Theme.Page, Font = Theme.Body,
                StartPosition = FormStartPosition.CenterScreen, FormBorderStyle = FormBorderStyle.FixedSingle, MaximizeBox = false };
            var bar = new GreenBar { Busy = true };
            bar.SetBounds(16, 16, 488, 8);
            var log = new TextBox { Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical, BackColor = Color.White };
            log.SetBounds(16, 36, 488, 248);
            f.Controls.Add(bar);
            f.Controls.Add(log);
            Action<string> line = l => f.BeginInvoke(new Action(() => log.AppendText(l + "\r\n")));
            Log.Line += line;
            f.Shown += (s, e) => new Thread(() =>
            {
                try
                {
                    if (payload != null)
                        Archive.Extract(payload, dir, (done, total) => f.BeginInvoke(new Action(() => { if (total > 0) bar.Value = (double)done / total; })), CancellationToken.None);
                    // The payload keeps no Unix file modes: under Mono the extracted programs are made runnable.
                    if (payload != null && Environment.OSVersion.Platform == PlatformID.Unix) Installer.Run("chmod", "-R u+x \"" + dir + "\"", true);
                    f.BeginInvoke(new Action(() => bar.Busy = true));
                    code = Installer.Install(dir, m => (bool)f.Invoke(new Func<bool>(() =>
                        MessageBox.Show(f, m, "NVSlim", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) == DialogResult.Yes)), CancellationToken.None);
                    Log.Write(code == 0 || code == 1 ? "Installed." : "Setup ended with code " + code + ".");
                }
                catch (Exception ex) { Log.Write("Install failed: " + ex.Message); }
                f.BeginInvoke(new Action(() => { bar.Value = 1; }));
            }) { IsBackground = true }.Start();
            Application.Run(f);
            Log.Line -= line;
            return code == 0 || code == 1 ? 0 : code;
        }
    }
}
