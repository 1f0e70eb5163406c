/*
 * Builds and reads a self-extracting package. Create compresses each file under a folder in
 * parallel into index-named temporary parts, then appends them in order after a copy of the
 * running executable, followed by a directory and trailer. HasPayload checks only the trailing
 * magic bytes. Extract reads the trailer and directory, then decompresses each entry through a
 * bounded Slice over one shared stream and checks its length.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace NVSlim
{
    //
    // A packed exe = this program's own bytes followed by one deflate stream
    // per file, a directory and a trailer.
    //
    // Format: [PE][ per-file deflate, compressed in parallel ]
    //         [ directory: i32 count, then path, offset, packed, size per entry ]
    //         [ i64 directory offset ][ magic "NVSLIMP1" ]
    //
    internal static class Archive
    {
        static readonly byte[] Magic = Encoding.ASCII.GetBytes("NVSLIMP1");

        // ---------------------------------------------------------- build

        public static void Create(string folder, string exe, int threads,
                                  Action<int, int> progress, CancellationToken cancel)
        {
            var files = Directory.GetFiles(folder, "*", SearchOption.AllDirectories);
            var work = exe + ".parts";
            Directory.CreateDirectory(work);
            try
            {
                int done = 0;
                // Worker count is clamped to 1..8, so threads = 0 gives 1 and threads = 16 gives
                // 8.
                var opt = new ParallelOptions { MaxDegreeOfParallelism = Math.Max(1, Math.Min(8, threads)), CancellationToken = cancel };
                Parallel.For(0, files.Length, opt, i =>
                {
                    // Each file gets its own part named by its index, so the pass below appends
                    // parts in the original file order whichever worker finished first.
                    using (var src = File.OpenRead(files[i]))
                    using (var part = File.Create(Path.Combine(work, i + ".z")))
                    using (var def = new DeflateStream(part, CompressionLevel.Optimal))
                        src.CopyTo(def, 1 << 20);
                    // Interlocked gives each finished file a distinct count from 1 to the total,
                    // but progress runs on the compressing threads and the calls may arrive out of
                    // order.
                    int n = Interlocked.Increment(ref done);
                    if (progress != null) progress(n, files.Length);
                });

                var entries = new List<Entry>();
                using (var outf = new FileStream(exe, FileMode.Create, FileAccess.Write, FileShare.None, 1 << 20))
                {
                    // The running executable is copied first, so every offset recorded below is an
                    // absolute position in the output file.
                    using (var self = File.OpenRead(Paths.Exe)) self.CopyTo(outf);

                    for (int i = 0; i < files.Length; i++)
                    {
                        cancel.ThrowIfCancellationRequested();
                        var p = Path.Combine(work, i + ".z");
                        // The path is made relative to the folder, e.g. folder C:\pkg and file
                        // C:\pkg\bin\a.dll give bin\a.dll; Size keeps the uncompressed length that
                        // Extract checks after unpacking.
                        var e = new Entry
                        {
                            Path = files[i].Substring(folder.Length).TrimStart('\\', '/'),
                            Offset = outf.Position,
                            Size = new FileInfo(files[i]).Length
                        };
                        using (var part = File.OpenRead(p)) part.CopyTo(outf);
                        // Packed is the count of compressed bytes just appended, which Extract
                        // uses to bound reading for this entry.
                        e.Packed = outf.Position - e.Offset;
                        File.Delete(p);
                        entries.Add(e);
                    }

                    long dirOffset = outf.Position;
                    var bw = new BinaryWriter(outf, Encoding.UTF8);
                    // Strings are written length-prefixed in UTF-8, matching the ReadString calls
                    // in Extract.
                    bw.Write(entries.Count);
                    foreach (var e in entries)
                    {
                        bw.Write(e.Path);
                        bw.Write(e.Offset);
                        bw.Write(e.Packed);
                        bw.Write(e.Size);
                    }
                    bw.Write(dirOffset);
                    bw.Write(Magic);
                    bw.Flush();
                }
            }
            finally { Paths.DeleteTree(work); }
        }

        // ---------------------------------------------------------- run

        public static bool HasPayload(string exe)
        {
            try
            {
                using (var s = File.OpenRead(exe))
                {
                    // Anything shorter than the 16-byte trailer cannot hold a payload, and any I/O
                    // failure also counts as no payload.
                    if (s.Length < 16) return false;
                    s.Seek(-8, SeekOrigin.End);
                    var m = new byte[8];
                    s.Read(m, 0, 8);
                    return m.SequenceEqual(Magic);
                }
            }
            catch { return false; }
        }

        public static void Extract(string exe, string target, Action<long, long> progress, CancellationToken cancel)
        {
            using (var src = File.OpenRead(exe))
            {
                // Sixteen bytes from the end is the directory offset written by Create, just
                // before the magic.
                src.Seek(-16, SeekOrigin.End);
                var br = new BinaryReader(src, Encoding.UTF8);
                long dirOffset = br.ReadInt64();
                src.Seek(dirOffset, SeekOrigin.Begin);
                int n = br.ReadInt32();
                var entries = new List<Entry>();
                for (int i = 0; i < n; i++)
                    entries.Add(new Entry { Path = br.ReadString(), Offset = br.ReadInt64(), Packed = br.ReadInt64(), Size = br.ReadInt64() });

                // done counts decompressed bytes across all entries, so files of 3 MB and 1 MB
                // report (3 MB, 4 MB) then (4 MB, 4 MB).
                long totalSize = entries.Sum(e => e.Size), done = 0;
                var buf = new byte[1 << 20];
                foreach (var e in entries)
                {
                    cancel.ThrowIfCancellationRequested();
                    // Any entry path containing two dots ends extraction with an exception before
                    // anything is written for it.
                    if (e.Path.Contains("..")) throw new Exception("Damaged package (path " + e.Path + ").");
                    string dest = Path.Combine(target, e.Path);
                    Directory.CreateDirectory(Path.GetDirectoryName(dest));
                    src.Seek(e.Offset, SeekOrigin.Begin);
                    using (var slice = new Slice(src, e.Packed))
                    using (var def = new DeflateStream(slice, CompressionMode.Decompress))
                    using (var dst = File.Create(dest))
                    {
                        int read;
                        while ((read = def.Read(buf, 0, buf.Length)) > 0) { dst.Write(buf, 0, read); done += read; }
                    }
                    // The check runs after the using block has closed dst, comparing the written
                    // length with the size recorded by Create.
                    if (new FileInfo(dest).Length != e.Size) throw new Exception("Damaged package (" + e.Path + ").");
                    if (progress != null) progress(done, totalSize);
                }
            }
        }

        sealed class Entry { public string Path; public long Offset, Packed, Size; }

        // Reads at most `length` bytes from the underlying stream.
        sealed class Slice : Stream
        {
            readonly Stream s;
            long left;
            public Slice(Stream s, long length) { this.s = s; left = length; }
            public override int Read(byte[] buffer, int offset, int count)
            {
                if (left <= 0) return 0;
                // The request is capped at the bytes left, so DeflateStream sees end of input at
                // the entry's end even though the stream continues with the next entry.
                int n = s.Read(buffer, offset, (int)Math.Min(count, left));
                left -= n;
                return n;
            }
            public override bool CanRead { get { return true; } }
            public override bool CanSeek { get { return false; } }
            public override bool CanWrite { get { return false; } }
            public override long Length { get { throw new NotSupportedException(); } }
            public override long Position { get { throw new NotSupportedException(); } set { throw new NotSupportedException(); } }
            public override void Flush() { }
            public override long Seek(long offset, SeekOrigin origin) { throw new NotSupportedException(); }
            public override void SetLength(long value) { throw new NotSupportedException(); }
            public override void Write(byte[] buffer, int offset, int count) { throw new NotSupportedException(); }
            /// <summary>
            /// Disposing does nothing, so the using around the DeflateStream leaves the shared
            /// source stream open for the next entry.
            /// </summary>
            protected override void Dispose(bool disposing) { }
        }
    }
}
