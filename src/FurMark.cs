/*
 * Finds an installed copy of the stress test's executable and launches it, or asks the user
 * whether to open its download page. Find builds a list of candidate paths, puts any install
 * folders read from the registry's uninstall entries ahead of three fixed default folders, and
 * returns the first path that exists. Start calls Find once and uses the result to choose between
 * launching and prompting.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Microsoft.Win32;

namespace NVSlim
{
    /// <summary>
    /// The GPU stress test: Geeks3D FurMark 1. It's free, Geeks3D's own binary and every OpenGL card runs it. We never fetch or ship it,
    /// so it's run from wherever it's installed, or its download page is opened.
    /// </summary>
    internal static class FurMark
    {
        public const string DownloadPage = "https://geeks3d.com/furmark/downloads/";

        /// <summary>
        /// Returns null when no candidate file exists, because FirstOrDefault yields the default
        /// for strings.
        /// </summary>
        public static string Find()
        {
            // These fixed folders are fallbacks, and their order matters because the first
            // existing file wins.
            var knownLocations = new List<string>
            {
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), @"Geeks3D\Benchmarks\FurMark\FurMark.exe"),
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), @"Geeks3D\Benchmarks\FurMark\FurMark.exe"),
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), @"Geeks3D\FurMark1\FurMark.exe")
            };

            //  The uninstall entries name the actual install folder, so those are tried first.
            foreach (string root in new[] { @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall", @"SOFTWARE\WOW6432Node\Microsoft\Windows\CurrentVersion\Uninstall" })
            {
                // Any exception inside one hive ends the scan of that hive, but the second hive is
                // still tried.
                try
                {
                    using (RegistryKey uninstall = Registry.LocalMachine.OpenSubKey(root))
                    {
                        foreach (string sub in uninstall.GetSubKeyNames())
                        using (RegistryKey entry = uninstall.OpenSubKey(sub))
                        {
                            // The empty-string defaults keep name and location non-null when an
                            // entry lacks these values.
                            string name = Convert.ToString(entry.GetValue("DisplayName", ""));
                            string location = Convert.ToString(entry.GetValue("InstallLocation", ""));
                            // The match is a case-insensitive substring test, and an entry without
                            // an install folder is skipped. Insert(0) puts later matches first, so
                            // matches from the second hive come before the first hive's. For
                            // example, matches A then B give the order B, A, then the fixed
                            // folders.
                            if (name.IndexOf("FurMark", StringComparison.OrdinalIgnoreCase) >= 0 && location.Length > 0)
                                knownLocations.Insert(0, Path.Combine(location, "FurMark.exe"));
                        }
                    }
                }
                catch (Exception) { /* No readable uninstall hive: fall back to the known locations. */ }
            }

            return knownLocations.FirstOrDefault(File.Exists);
        }

        /// <summary>
        /// Launches the installed FurMark from its own folder. If it isn't installed, we can't ship it, so we offer its download page.
        /// </summary>
        public static void Start(IWin32Window owner)
        {
            string exe = Find();
            // The working directory is the executable's folder, so the program starts from its own
            // install folder.
            if (exe != null) { Process.Start(new ProcessStartInfo(exe) { WorkingDirectory = Path.GetDirectoryName(exe) }); return; }

            // Only the Yes button opens the page; any other answer returns without doing anything.
            if (MessageBox.Show(owner,
                "FurMark 1 is not installed. It is Geeks3D's free GPU stress test and NVSlim can't ship it.\r\n\r\nOpen its download page?",
                "NVSlim", MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes)
                Process.Start(DownloadPage);
        }
    }
}
