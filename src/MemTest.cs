/*
 * Finds an unpacked copy of the video memory test's executable and launches it, or asks the user
 * whether to open its download page. The test has no installer, so Find tries the folders a user
 * unpacks it to: this program's own folder, the PATH folders, and any "memtest_vulkan*" folder
 * (the release archives unpack to such a folder) in Downloads, the desktop, the program folders
 * and NVSlim's app data folder. Start calls Find once and uses the result to choose between
 * launching and prompting.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows.Forms;

namespace NVSlim
{
    /// <summary>
    /// The video memory test: memtest_vulkan, a free open-source program that fills and checks the
    /// card's memory through Vulkan. We never fetch or ship it, so it's run from wherever it was
    /// unpacked, or its download page is opened.
    /// </summary>
    internal static class MemTest
    {
        public const string DownloadPage = "https://github.com/GpuZelenograd/memtest_vulkan/releases";
        private const string ExeName = "memtest_vulkan.exe";

        /// <summary>
        /// Returns null when no candidate file exists.
        /// </summary>
        public static string Find()
        {
            // Folders that may hold the executable itself, tried in this order; the first existing
            // file wins.
            var dirs = new List<string> { Path.GetDirectoryName(Paths.Exe) };
            dirs.AddRange((Environment.GetEnvironmentVariable("PATH") ?? "").Split(Path.PathSeparator).Where(p => p.Trim().Length > 0));
            string home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
            foreach (string root in new[] { Path.Combine(home, "Downloads"), Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory),
                Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), Paths.AppData })
            {
                // A missing or unreadable folder only skips that folder; newer unpacked versions
                // (higher names) come first.
                try { dirs.AddRange(Directory.GetDirectories(root, "memtest_vulkan*").OrderByDescending(d => d, StringComparer.OrdinalIgnoreCase)); }
                catch (Exception) { }
            }
            foreach (string dir in dirs)
            {
                // A PATH entry with characters a path can't hold is skipped.
                try { string exe = Path.Combine(dir.Trim(), ExeName); if (File.Exists(exe)) return exe; }
                catch (ArgumentException) { }
            }
            return null;
        }

        /// <summary>
        /// Launches the unpacked memtest_vulkan from its own folder (it opens its own console window
        /// and runs until closed). If it isn't there, we can't ship it, so we offer its download page.
        /// </summary>
        public static void Start(IWin32Window owner)
        {
            string exe = Find();
            if (exe != null) { Process.Start(new ProcessStartInfo(exe) { WorkingDirectory = Path.GetDirectoryName(exe) }); return; }

            // Only the Yes button opens the page; any other answer returns without doing anything.
            if (MessageBox.Show(owner,
                "memtest_vulkan was not found. It is a free video memory test that NVSlim can't ship.\r\n\r\n" +
                "Download it, unpack it next to NVSlim or into your Downloads folder, and start the test again.\r\n\r\nOpen its download page?",
                "NVSlim", MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes)
                Process.Start(DownloadPage);
        }
    }
}
