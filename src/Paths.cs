/*
 * Gathers the program's fixed locations under the user's application data, temp and documents
 * folders, with helpers to delete, measure and size-format folder trees.
 */
using System;
using System.IO;
using System.Linq;

namespace NVSlim
{
    internal static class Paths
    {
        public static string Exe { get { return System.Reflection.Assembly.GetExecutingAssembly().Location; } }

        public static readonly string AppData = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "NVSlim");
        public static readonly string Settings = Path.Combine(AppData, "settings.json");
        public static readonly string LastPreset = Path.Combine(AppData, "last-preset.json");
        public static readonly string DefaultTemp = Path.Combine(Path.GetTempPath(), "NVSlim");
        public static readonly string DefaultOutput = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), "NVSlim");

        public static void DeleteTree(string dir)     // read-only files would be in the way otherwise
        {
            if (!Directory.Exists(dir))
                return;
            // Attributes are cleared in every subfolder before Directory.Delete removes the whole
            // tree recursively.
            foreach (var f in Directory.GetFiles(dir, "*", SearchOption.AllDirectories))
                File.SetAttributes(f, FileAttributes.Normal);
            Directory.Delete(dir, true);
        }

        public static long TreeSize(string dir)       // bytes inside a folder (0 when it doesn't exist)
        {
            if (!Directory.Exists(dir))
                return 0;
            // Counts files in all subfolders, not just the top level.
            return Directory.GetFiles(dir, "*", SearchOption.AllDirectories).Sum(f => new FileInfo(f).Length);
        }

        public static string Size(long bytes)         // file size text, one or two decimals
        {
            // Example: 1,610,612,736 bytes gives "1.50 GB", 5,000,000 gives "4.8 MB", and 300
            // gives "1 KB", because anything under 1 KB is shown as 1. The decimal separator
            // follows the current culture.
            if (bytes >= 1L << 30)
                return (bytes / 1073741824.0).ToString("0.00") + " GB";
            if (bytes >= 1 << 20)
                return (bytes / 1048576.0).ToString("0.0") + " MB";
            return Math.Max(1, bytes >> 10) + " KB";
        }
    }
}
