/*
 * The LZMA stream inside solid NSIS installers, decoded by SharpCompress's LzmaStream. The five
 * property bytes come separately; the compressed data is read from the installer's file from its
 * current position on. Position64 counts the decoded bytes read so far.
 */
using System;
using System.IO;
using SharpCompress.Compressors.LZMA;

namespace NVSlim
{
    internal sealed class Lzma : Stream
    {
        private readonly LzmaStream inner;
        private long done;

        public Lzma(Stream input, byte[] properties)
        {
            inner = new LzmaStream(properties, input);
        }

        public long Position64 { get { return done; } }

        public override int Read(byte[] buffer, int offset, int count)
        {
            int n = inner.Read(buffer, offset, count);
            done += n;
            return n;
        }

        public override bool CanRead { get { return true; } }
        public override bool CanSeek { get { return false; } }
        public override bool CanWrite { get { return false; } }
        public override long Length { get { throw new NotSupportedException(); } }
        public override long Position { get { return done; } set { throw new NotSupportedException(); } }
        public override void Flush() { }
        public override long Seek(long offset, SeekOrigin origin) { throw new NotSupportedException(); }
        public override void SetLength(long value) { throw new NotSupportedException(); }
        public override void Write(byte[] buffer, int offset, int count) { throw new NotSupportedException(); }

        protected override void Dispose(bool disposing)
        {
            if (disposing) inner.Dispose();
            base.Dispose(disposing);
        }
    }
}
