/*
 * Lists and unpacks driver installers by running tar.exe and reading its output. List and Extract
 * hand installers that Nsis.Find recognises to the Nsis class. Otherwise Source chooses what tar
 * reads: the installer itself, or a cached copy of its tail when SevenZipOffset finds a 7z archive
 * after the sections measured by PeEnd. Run starts tar with arguments joined by Quote, passes each
 * entry line to a callback, collects other error output, and kills tar on cancellation. Extract
 * turns skipped top folders into exclude patterns and reports progress against a count taken from
 * a listing beforehand.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;

namespace NVSlim
{
    // Unpacking the driver archive with the tar.exe that ships with Windows. An installer may hold the
    // 7z archive after its executable part; that part is then copied out to a file of its own first.
    internal static class Unpacker
    {
        /// <summary>
        /// A 32-bit process on 64-bit Windows is redirected from System32 to SysWOW64, which may
        /// lack tar.exe. The Sysnative alias reaches the real System32 from such a process.
        /// </summary>
        public static string Tar
        {
            get
            {
                string c = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "tar.exe");
                if (File.Exists(c)) return c;
                string alias = Path.Combine(Environment.GetEnvironmentVariable("SystemRoot"),
                                            "Sysnative", "tar.exe");
                if (File.Exists(alias)) return alias;
                throw new Exception("tar.exe not found. Windows 10 version 1803 or later is needed to " +
                                    "unpack driver packages.");
            }
        }

        /// <summary>The file libarchive reads: the installer itself, or a copy of its 7z part.</summary>
        public static string Source(string exe)
        {
            // A result of -1 or 0 means no embedded archive was found, so tar reads the installer
            // directly.
            long offset = SevenZipOffset(exe);
            if (offset <= 0) return exe;
            // The copy holds everything from the archive start to the end of the file. For
            // example, a 300 MB installer whose archive starts at 0x100000 (1 MB) gives a 299 MB
            // copy.
            long length = new FileInfo(exe).Length - offset;
            DateTime exeTime = File.GetLastWriteTimeUtc(exe);
            string name = Path.GetFileName(exe) + ".7z";
            string[] candidates =
            {
                Path.Combine(Path.GetDirectoryName(Path.GetFullPath(exe)), name),
                Path.Combine(Paths.DefaultTemp, "unpack", name)
            };
            // A cached copy is reused only if it has exactly the tail's length and is not older
            // than the installer. A replaced installer with a newer timestamp is therefore copied
            // again.
            foreach (string candidate in candidates)
            {
                FileInfo file = new FileInfo(candidate);
                if (file.Exists && file.Length == length && file.LastWriteTimeUtc >= exeTime) return candidate;
            }
            Exception last = null;
            foreach (string candidate in candidates)
            {
                // The copy is written under a .tmp name and renamed only when complete, so an
                // interrupted copy never passes the reuse check above.
                string partial = candidate + ".tmp";
                try
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(candidate));
                    using (FileStream input = File.OpenRead(exe), output = new FileStream(
                        partial, FileMode.Create, FileAccess.Write, FileShare.None, 1048576))
                    {
                        // Skips the executable part so the copy starts with the 7z signature.
                        input.Seek(offset, SeekOrigin.Begin);
                        input.CopyTo(output, 1048576);
                    }
                    // File.Move fails when the target exists, so the stale copy is deleted first.
                    if (File.Exists(candidate)) File.Delete(candidate);
                    File.Move(partial, candidate);
                    Log.Write("Driver archive starts at 0x" + offset.ToString("X") + ", unpacking from "
                              + candidate);
                    return candidate;
                }
                catch (Exception e)
                {
                    last = e;
                    try { File.Delete(partial); } catch (Exception) {}
                }
            }
            // Reached only after both candidates failed, so last holds the second failure.
            throw new Exception("Could not prepare the driver archive for unpacking: " + last.Message);
        }

        // The 7z signature followed by a start header whose CRC checks, searched in the first 4 MB
        // after the executable part.
        private static long SevenZipOffset(string exe)
        {
            try
            {
                using (FileStream f = File.OpenRead(exe))
                {
                    // The search begins right after the last section. A file that isn't a PE, or
                    // that lists no sections, ends the search with -1.
                    long start = PeEnd(f);
                    if (start <= 0) return -1;
                    byte[] buffer = new byte[4194304];
                    f.Seek(start, SeekOrigin.Begin);
                    int total = 0, read;
                    // Read may return fewer bytes than asked, so the loop continues until the
                    // buffer is full or the file ends. total is smaller than 4 MB when less
                    // follows the sections.
                    while (total < buffer.Length &&
                           (read = f.Read(buffer, total, buffer.Length - total)) > 0) total += read;
                    // A match needs all 32 bytes of the start header in the buffer: six signature
                    // bytes, two version bytes, the stored CRC at +8 and the 20 bytes it covers
                    // from +12. The returned offset is absolute, counted from the start of the
                    // file.
                    for (int i = 0; i + 32 <= total; i++)
                        if (buffer[i] == 0x37 && buffer[i + 1] == 0x7A && buffer[i + 2] == 0xBC &&
                            buffer[i + 3] == 0xAF && buffer[i + 4] == 0x27 && buffer[i + 5] == 0x1C &&
                            BitConverter.ToUInt32(buffer, i + 8) == Crc32(buffer, i + 12, 20))
                            return start + i;
                }
            }
            catch (Exception) {}
            // Any read or parse error counts as no archive found.
            return -1;
        }

        /// <summary>End of a PE file: file offset plus raw size of the furthest section. -1 if it is not a PE.</summary>
        public static long PeEnd(FileStream fileStream)
        {
            // The reader is not disposed, because disposing a BinaryReader closes the caller's
            // stream as well.
            BinaryReader reader = new BinaryReader(fileStream);
            fileStream.Seek(0, SeekOrigin.Begin);
            // A file under 64 bytes can't hold the DOS header, and the first two bytes must match
            // the DOS signature.
            if (fileStream.Length < 0x40 || reader.ReadUInt16() != 0x5A4D) return -1;
            fileStream.Seek(0x3C, SeekOrigin.Begin);
            // The 32-bit value at 0x3C gives the PE header's position, which must leave room for
            // the 24 bytes of signature and file header.
            long offset = reader.ReadInt32();
            if (offset <= 0 || offset > fileStream.Length - 24) return -1;
            fileStream.Seek(offset, SeekOrigin.Begin);
            // The PE signature must be the first four bytes at that position.
            if (reader.ReadUInt32() != 0x00004550) return -1;
            fileStream.Seek(offset + 6, SeekOrigin.Begin);
            // The section count sits at +6 after the signature, inside the file header.
            int sections = reader.ReadUInt16();
            fileStream.Seek(offset + 20, SeekOrigin.Begin);
            // The size of the optional header sits at +20. The section headers follow the optional
            // header, each 40 bytes long.
            int optionalSize = reader.ReadUInt16();
            long end = 0;
            for (int i = 0; i < sections; i++)
            {
                // Within a section header, +16 holds the raw data size and +20 the raw data file
                // offset, read in that order. For example, a section at 0x400 with size 0x200 ends
                // at 0x600, and the largest end over all sections wins.
                fileStream.Seek(offset + 24 + optionalSize + 40 * i + 16, SeekOrigin.Begin);
                long rawSize = reader.ReadUInt32();
                long rawOffset = reader.ReadUInt32();
                end = Math.Max(end, rawOffset + rawSize);
            }
            return end;
        }

        /// <summary>
        /// Standard reflected CRC-32, computed bit by bit: it starts from all ones, uses the
        /// reversed polynomial and complements the result, which is the form the 7z start header
        /// stores.
        /// </summary>
        private static uint Crc32(byte[] data, int offset, int count)
        {
            uint crc = 0xFFFFFFFF;
            for (int i = offset; i < offset + count; i++)
            {
                crc ^= data[i];
                for (int b = 0; b < 8; b++) crc = (crc & 1) != 0 ? (crc >> 1) ^ 0xEDB88320 : crc >> 1;
            }
            return ~crc;
        }

        public static List<string> List(string exe)
        {
            if (Nsis.Find(exe) >= 0) return Nsis.List(exe);
            List<string> lines = new List<string>();
            // tar -tf prints one entry per line with forward slashes. Each line's slashes become
            // backslashes and a trailing separator is dropped, so "A/b/" becomes "A\b".
            Run(new[] { "-tf", Source(exe) }, delegate(string l) { lines.Add(l.Replace('/', '\\').TrimEnd('\\')); },
                CancellationToken.None);
            return lines;
        }

        public static bool IsAmdArchive(string exe)
        {
            // Any failure, such as a missing tar.exe or a tar error, counts as not an AMD archive.
            try { return List(exe).Any(e => string.Equals(e, @"Config\InstallManifest.json", StringComparison.OrdinalIgnoreCase)); }
            catch (Exception) { return false; }
        }

        public static List<string> TopFolders(List<string> entries)
        {
            // Only entries that contain a separator contribute, and each one gives its first path
            // part, de-duplicated ignoring case. For example, "A\b.txt", "a\c" and "root.txt" give
            // just "A".
            return entries.Where(e => e.Contains('\\'))
                          .Select(e => e.Substring(0, e.IndexOf('\\'))).Distinct(StringComparer.OrdinalIgnoreCase)
                          .OrderBy(x => x)
                          .ToList();
        }

        public static void Extract(string exe, string target, ICollection<string> skipFolders,
            Action<int, int> progress, CancellationToken cancel)
        {
            if (Nsis.Find(exe) >= 0)
            {
                Directory.CreateDirectory(target);
                Nsis.Extract(exe, target, skipFolders, progress, cancel);
                return;
            }
            List<string> entries = List(exe);
            HashSet<string> skip = new HashSet<string>(skipFolders ?? new string[0], StringComparer.OrdinalIgnoreCase);
            // The progress total counts listed entries whose first path part is not skipped,
            // directories included. done is clamped to this total below, in case tar reports more
            // lines than were counted.
            int total = entries.Count(e => !skip.Contains(e.Split('\\')[0]));
            Directory.CreateDirectory(target);
            // -v makes tar report each extracted entry, and each report advances the progress
            // callback below.
            List<string> args = new List<string> { "-xvf", Source(exe), "-C", target };
            foreach (string skipped in skip) { args.Add("--exclude"); args.Add(skipped + "/*"); args.Add("--exclude"); args.Add(skipped); }
            int done = 0;
            Run(args.ToArray(), delegate(string line)
            {
                done++;
                if (progress != null) progress(Math.Min(done, total), total);
            }, cancel);
        }

        private static void Run(string[] args, Action<string> line, CancellationToken cancel)
        {
            // Both output streams are read asynchronously. An error-stream line starting with "x "
            // is treated as an entry and passed to the callback, while any other error line is
            // kept for the failure message.
            ProcessStartInfo start = new ProcessStartInfo(Tar,
                string.Join(" ", args.Select(Quote))) { UseShellExecute = false, CreateNoWindow = true,
                RedirectStandardOutput = true, RedirectStandardError = true };
            StringBuilder err = new StringBuilder();
            using (Process p = new Process { StartInfo = start })
            {
                p.OutputDataReceived += delegate(object s, DataReceivedEventArgs e) { if (e.Data != null) line(e.Data); };
                p.ErrorDataReceived += delegate(object s, DataReceivedEventArgs e)
                {
                    if (e.Data == null) return;
                    // The error handler runs on its own thread while the message is built, hence
                    // the lock.
                    if (e.Data.StartsWith("x ")) line(e.Data.Substring(2)); else lock (err) err.AppendLine(e.Data);
                };
                p.Start();
                p.BeginOutputReadLine();
                p.BeginErrorReadLine();
                // Polls every 200 ms so that cancellation is noticed. On cancellation, tar is
                // killed and OperationCanceledException is thrown.
                while (!p.WaitForExit(200))
                    if (cancel.IsCancellationRequested)
                    {
                        try { p.Kill(); } catch (Exception) {}
                        cancel.ThrowIfCancellationRequested();
                    }
                // The parameterless WaitForExit also waits for the redirected streams to end, so
                // every line is delivered before the exit code is checked.
                p.WaitForExit();
                if (p.ExitCode != 0)
                    throw new Exception("tar failed (" + p.ExitCode + "): " + err.ToString().Trim());
            }
        }

        /// <summary>
        /// An argument is returned unchanged unless it is empty or contains a space, tab or quote.
        /// Otherwise it is wrapped in quotes, inner quotes are escaped, and a trailing backslash is
        /// doubled so it can't escape the closing quote. For example, C:\My Dir\ becomes "C:\My
        /// Dir\\", and an empty argument becomes "".
        /// </summary>
        public static string Quote(string a)
        {
            if (a.Length > 0 && a.IndexOfAny(new[] { ' ', '\t', '"' }) < 0) return a;
            return "\"" + a.Replace("\\\"", "\\\\\"").Replace("\"", "\\\"") + (a.EndsWith("\\") ? "\\" : "") + "\"";
        }
    }
}
