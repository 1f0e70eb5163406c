/*
 * Keeps the program's log: Write stamps a line with the time, keeps it in memory for Text, appends
 * it to log.txt under Paths.AppData, raises Line for the Prepare page and, while Console is set by
 * the command line, prints it too.
 */
using System;
using System.IO;
using System.Text;

namespace NVSlim
{
    internal static class Log
    {
        private static readonly StringBuilder all = new StringBuilder();
        private static readonly object sync = new object();

        public static event Action<string> Line;
        public static bool Console;

        public static string Text { get { lock (sync) return all.ToString(); } }

        public static void Write(string text)
        {
            var line = DateTime.Now.ToString("HH:mm:ss") + "  " + text;
            lock (sync)
            {
                all.AppendLine(line);
                // A log file that can't be written (folder missing, file locked) loses the line
                // on disk only.
                try
                {
                    Directory.CreateDirectory(Paths.AppData);
                    File.AppendAllText(Path.Combine(Paths.AppData, "log.txt"), line + Environment.NewLine);
                }
                catch (IOException) { }
                catch (UnauthorizedAccessException) { }
            }
            if (Console)
                System.Console.WriteLine(text);
            var handler = Line;
            if (handler != null)
                handler(line);
        }
    }
}
