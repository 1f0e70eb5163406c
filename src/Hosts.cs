/*
 * Removes the lines of the Windows hosts file that point NVIDIA's download hosts (Catalog.Hosts)
 * nowhere, keeping every other line as it was.
 */
using System;
using System.IO;
using System.Linq;

namespace NVSlim
{
    internal static class Hosts
    {
        public static string File
        {
            get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "drivers", "etc", "hosts"); }
        }

        public static void Unblock()
        {
            var lines = System.IO.File.ReadAllLines(File);
            var kept = lines.Where(l => !Catalog.Hosts.Any(h =>
                l.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries).Skip(1).Contains(h, StringComparer.OrdinalIgnoreCase))).ToArray();
            if (kept.Length != lines.Length) System.IO.File.WriteAllLines(File, kept);
        }
    }
}
