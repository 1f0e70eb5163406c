/*
 * Reads the file list and file data out of NSIS installers without running them. Find looks for
 * the installer signature after the executable image. Open reads the first header found there,
 * starts one LZMA stream right after it and decodes the whole NSIS header, pairing each SetOutPath
 * folder with the File entries that follow it. Extract then reads that single stream forward only,
 * so files are handled in order of their offset and gaps are decoded and thrown away. Only solid
 * LZMA packages are handled; anything else raises InvalidDataException.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using SharpCompress.Compressors.LZMA;

namespace NVSlim
{
    // Unpacks NSIS installers without running them: the NSIS header says where the files are and LZMA unpacks them
    internal static class Nsis
    {
        /// <summary>
        /// An end of 0 or less from PeEnd, no match within the search range, or any exception while
        /// reading gives -1, so callers only have to test for a negative result.
        /// </summary>
        public static long Find(string exe)            // offset of the data block or -1, without loading the file
        {
            try
            {
                using (var fs = File.OpenRead(exe))
                {
                    var end = Unpacker.PeEnd(fs);
                    if (end <= 0)
                        return -1;

                    var magic = new byte[28];
                    // The search starts on the 512-byte boundary at or below end and steps 512
                    // bytes at a time, up to 4 MB past end and never so close to the file's end
                    // that the 28-byte read could come up short. Example: end 0x1234A starts the
                    // search at 0x12200.
                    for (long at = end & -512L; at < Math.Min(fs.Length - magic.Length, end + (4 << 20)); at += 512)
                    {
                        fs.Seek(at, SeekOrigin.Begin);
                        if (fs.Read(magic, 0, magic.Length) == magic.Length &&
                            BitConverter.ToUInt32(magic, 4) == 0xDEADBEEF &&
                            Encoding.ASCII.GetString(magic, 8, 12) == "NullsoftInst")
                        {
                            return at;
                        }
                    }
                }
            }
            catch (Exception)
            {
            }
            return -1;
        }

        /// <summary>
        /// Several File entries can carry the same path, so repeats are dropped, ignoring case as
        /// Windows paths do.
        /// </summary>
        public static List<string> List(string exe)                // every file that can be unpacked
        {
            using (var fs = File.OpenRead(exe))
            {
                LzmaStream lzma;
                return Open(fs, exe, out lzma).Select(i => i.Path).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            }
        }

        /// <summary>
        /// Writes every file whose first path part is not in skipFolders under target, checking
        /// cancel between files and between 1 MB chunks. Progress is reported as (files done,
        /// distinct files). A cancel or error leaves the files already written in place.
        /// </summary>
        public static void Extract(string exe, string target, ICollection<string> skipFolders, Action<int, int> progress, System.Threading.CancellationToken cancel)
        {
            var skip = new HashSet<string>(skipFolders ?? new string[0], StringComparer.OrdinalIgnoreCase);
            using (var fs = File.OpenRead(exe))
            {
                LzmaStream lzma;
                // Sorting by offset is required because the LZMA stream only moves forward; Skip
                // throws if a wanted offset lies behind the current position.
                var items = Open(fs, exe, out lzma).Where(i => !skip.Contains(i.Path.Split('\\')[0])).OrderBy(i => i.Offset).ToList();
                var total = items.Select(i => i.Path).Distinct(StringComparer.OrdinalIgnoreCase).Count();
                var done = 0;
                var buf = new byte[1 << 20];
                // Each pass handles all entries that share one offset, and so one stored copy of
                // the data.
                for (var i = 0; i < items.Count; )
                {
                    cancel.ThrowIfCancellationRequested();
                    var at = items[i].Offset;
                    var duplicates = new List<string>();
                    while (i < items.Count && items[i].Offset == at)
                    {
                        if (!duplicates.Contains(items[i].Path, StringComparer.OrdinalIgnoreCase))
                            duplicates.Add(items[i].Path);
                        i++;
                    }

                    // Each file is stored as its length followed by its data
                    Skip(lzma, at - lzma.Position, buf, cancel);
                    // A length with its top bit set is rejected; only plain lengths are copied.
                    var size = U32(lzma);
                    if ((size & 0x80000000L) != 0)
                        throw new InvalidDataException("Unsupported NSIS package (compressed file inside a solid block).");

                    var writers = new List<FileStream>();
                    try
                    {
                        foreach (var rel in duplicates)              // identical copies share the packed data
                        {
                            var path = Path.Combine(target, rel);
                            Directory.CreateDirectory(Path.GetDirectoryName(path));
                            // File.Create replaces a file that already exists at that path.
                            writers.Add(File.Create(path));
                        }
                        while (size > 0)
                        {
                            cancel.ThrowIfCancellationRequested();
                            // Fill either returns exactly the number asked for or throws
                            // EndOfStreamException, so a truncated package stops with an error
                            // instead of producing a short file.
                            var n = Fill(lzma, buf, (int)Math.Min(buf.Length, size));
                            foreach (var w in writers)
                                w.Write(buf, 0, n);
                            size -= (uint)n;
                        }
                    }
                    finally
                    {
                        foreach (var w in writers)
                            w.Dispose();
                    }
                    // One path can sit at two offsets and be counted twice, so the reported count
                    // is capped at total.
                    done += duplicates.Count;
                    if (progress != null)
                        progress(Math.Min(done, total), total);
                }
            }
        }

        /// <summary>
        /// Offset is the position in the unpacked stream where the file's length word starts.
        /// </summary>
        private sealed class Item { public string Path; public long Offset; }

        /// <summary>
        /// Returns lzma already positioned just past the NSIS header, so callers continue reading
        /// file data from there.
        /// </summary>
        private static List<Item> Open(FileStream fs, string exe, out LzmaStream lzma)
        {
            var start = Find(exe);
            if (start < 0)
                throw new InvalidDataException("Not an NSIS installer.");

            // first header: flags (4), magic (16), header size (4), data size (4); the LZMA properties follow
            fs.Seek(start + 20, SeekOrigin.Begin);
            var b = new byte[16];
            // Reads the header size and the data size, keeping only the header size for the check
            // below.
            fs.Read(b, 0, 8);
            var declared = BitConverter.ToInt32(b, 0);
            // The next bytes hold the 5 LZMA property bytes: the first must be below 0xE1, the
            // next four must be a dictionary size IsDict accepts, and b[5], the first byte after
            // them, must be 0.
            fs.Read(b, 0, 16);
            var plain = b[0] < 0xE1 && b[5] == 0 && IsDict(BitConverter.ToUInt32(b, 1));
            if (!plain)
                throw new InvalidDataException("Unsupported NSIS package (only solid LZMA packages can be unpacked).");

            // The property bytes are passed separately, so decoding starts right after them at
            // start + 33.
            fs.Seek(start + 28 + 5, SeekOrigin.Begin);
            lzma = new LzmaStream(b.Take(5).ToArray(), fs);
            // The unpacked stream begins with the header's own length, which must match the size
            // declared in the first header.
            var headerSize = (int)U32(lzma);
            if (headerSize != declared || headerSize < 300)
                throw new InvalidDataException("Damaged NSIS package (header size).");
            var header = new byte[headerSize];
            Fill(lzma, header, headerSize);

            // The header value at offset 20 gives where the 28-byte entries start, 24 how many
            // there are, and 28 and 36 the bounds of the string table.
            var strs = new Strings(header, BitConverter.ToInt32(header, 28), BitConverter.ToInt32(header, 36));
            var entriesOffset = BitConverter.ToInt32(header, 20);
            var entryCount = BitConverter.ToInt32(header, 24);
            var items = new List<Item>();
            // Stays null until a usable SetOutPath is seen, and File entries met while it is null
            // are dropped.
            string folder = null;
            for (var s = 0; s < entryCount; s++)
            {
                var p = entriesOffset + 28 * s;
                var which = BitConverter.ToInt32(header, p);
                // A folder that Relative rejects sets folder back to null, so the File entries
                // after it are dropped until the next accepted SetOutPath.
                if (which == 11 && BitConverter.ToInt32(header, p + 8) == 1)   // SetOutPath
                {
                    folder = Relative(strs.Get(BitConverter.ToInt32(header, p + 4)));
                }
                else if (which == 20 && folder != null)                        // File
                {
                    var name = strs.Get(BitConverter.ToInt32(header, p + 8));
                    // Names holding a variable marker or invalid file name characters, and the
                    // names "." and "..", are skipped.
                    if (name.IndexOf('\uffff') >= 0 || name.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0 || name == ".." || name == ".")
                        continue;
                    var path = folder.Length > 0 ? folder + "\\" + name : name;
                    // The joined path is checked again, and any path with a ".." part or a root is
                    // dropped.
                    if (path.Split('\\', '/').Contains("..") || Path.IsPathRooted(path))
                        continue;
                    // Entry offsets count from the end of the header, so headerSize + 4 adds the
                    // header and its length word. Example: a 4000-byte header and entry offset 0
                    // give stream position 4004.
                    items.Add(new Item { Path = path, Offset = BitConverter.ToInt32(header, p + 12) + (long)headerSize + 4 });
                }
            }
            if (items.Count == 0)
                throw new InvalidDataException("Unsupported NSIS package (no files found).");
            return items;
        }

        private static string Relative(string path)    // "$INSTDIR\x\..." -> "x\..."
        {
            // Only paths that start with a variable marker are accepted, and a bare marker gives
            // "", which places files directly in target.
            if (path.Length == 0 || path[0] != '\uffff')
                return null;
            var p = path.Substring(1).Replace('/', '\\').TrimStart('\\');
            if (p.IndexOf('\uffff') >= 0 || p.IndexOfAny(Path.GetInvalidPathChars()) >= 0 || p.Contains(':'))
                return null;
            return p.TrimEnd('\\');
        }

        /// <summary>
        /// Accepts only 2^i or 3 * 2^(i-1) for i from 12 to 30. Example: 1 &lt;&lt; 23 (8 MB) and 3
        /// &lt;&lt; 22 (12 MB) pass, while 10,000,000 fails.
        /// </summary>
        private static bool IsDict(uint d)
        {
            for (var i = 12; i <= 30; i++)
            {
                if (d == (1u << i) || d == (3u << (i - 1)))
                    return true;
            }
            return false;
        }

        private static uint U32(Stream s)
        {
            var b = new byte[4];
            Fill(s, b, 4);
            return BitConverter.ToUInt32(b, 0);
        }

        /// <summary>
        /// Loops because Read may return fewer bytes than asked; it returns count so Skip can
        /// subtract it directly.
        /// </summary>
        private static int Fill(Stream s, byte[] buf, int count)
        {
            var read = 0;
            while (read < count)
            {
                var n = s.Read(buf, read, count - read);
                if (n <= 0)
                    throw new EndOfStreamException("NSIS package ends early.");
                read += n;
            }
            return count;
        }

        private static void Skip(Stream s, long count, byte[] buf, System.Threading.CancellationToken cancel)
        {
            // A negative count means the wanted offset lies behind the stream's current position,
            // which a forward-only decoder can't reach.
            if (count < 0)
                throw new InvalidDataException("Damaged NSIS package (file order).");
            while (count > 0)
            {
                cancel.ThrowIfCancellationRequested();
                count -= Fill(s, buf, (int)Math.Min(buf.Length, count));
            }
        }

        /// <summary>
        /// Reads zero-terminated strings from the header's string table in single-byte or UTF-16
        /// form. index counts characters, so it is doubled for UTF-16.
        /// </summary>
        private sealed class Strings
        {
            private readonly byte[] h;
            private readonly int start, end;
            private readonly bool unicode;

            public Strings(byte[] header, int start, int end)
            {
                h = header;
                this.start = start;
                this.end = Math.Min(end, header.Length);
                // UTF-16 form is recognised by the table starting with two zero bytes.
                unicode = end - start > 2 && header[start] == 0 && header[start + 1] == 0;
            }

            public string Get(int index)
            {
                var sb = new StringBuilder();
                if (unicode)
                {
                    for (var i = start + index * 2; i + 1 < end; )
                    {
                        var c = BitConverter.ToUInt16(h, i);
                        i += 2;
                        if (c == 0)
                            break;
                        if (c >= 1 && c <= 3)      // language strings, shell constants and variables ($INSTDIR...)
                        {
                            // The two bytes after the code are skipped.
                            i += 2;                // become a single marker
                            sb.Append('\uffff');
                        }
                        else
                        {
                            if (c == 4 && i + 1 < end)    // skip code: the next char is taken as it is
                            {
                                c = BitConverter.ToUInt16(h, i);
                                i += 2;
                            }
                            sb.Append((char)c);
                        }
                    }
                }
                else
                {
                    // The decoder keeps a lead byte until its trail byte, for double-byte code pages.
                    var ansi = Encoding.Default.GetDecoder();
                    var one = new char[2];
                    for (var i = start + index; i < end; )
                    {
                        var c = h[i++];
                        if (c == 0)
                            break;
                        // In single-byte form, codes 253 to 255 likewise become one marker, and
                        // the two bytes after each code are skipped.
                        if (c >= 253)
                        {
                            i += 2;
                            sb.Append('\uffff');
                        }
                        else
                        {
                            if (c == 252 && i < end)
                                c = h[i++];
                            // Other bytes are decoded with Encoding.Default, which on .NET
                            // Framework is the system ANSI code page.
                            sb.Append(one, 0, ansi.GetChars(new[] { c }, 0, 1, one, 0));
                        }
                    }
                }
                return sb.ToString();
            }
        }
    }
}
