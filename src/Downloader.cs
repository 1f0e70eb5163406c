/*
 * Downloads one file into a folder, reusing an earlier copy that passes the signature check. Get
 * walks the mirror list for the URL up to three times. Each attempt calls Fetch, which appends to
 * a shared .part file, so a later mirror or pass resumes where the last one stopped. A finished
 * part is renamed to the final name and must pass the signature check, or it is deleted and the
 * next mirror is tried.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Threading;

namespace NVSlim {
static class Downloader {
  // Tries every mirror, three passes over the list, keeping partial downloads between attempts.
  public static string Get(string url, string dir, Action<long, long, double> progress, CancellationToken cancel) {
    Directory.CreateDirectory(dir);
    // The local name comes from the last path segment of the given URL, so it stays the same
    // whichever mirror serves it.
    string file = Path.Combine(dir, Path.GetFileName(new Uri(url).LocalPath));
    if (File.Exists(file) && Signature.IsDriverVendor(file)) { Log.Write("Using the earlier download " + file); return file; }
    string part = file + ".part";
    Exception last = null;
    List<string> sources = Catalog.Mirrors(url);
    for (int pass = 0; pass < 3; pass++) {
      foreach (string src in sources) {
        cancel.ThrowIfCancellationRequested();
        try {
          Log.Write("Downloading " + src);
          Fetch(src, part, progress, cancel);
          // A final file exists here only if it failed the check above; deleting it lets File.Move
          // succeed.
          if (File.Exists(file)) File.Delete(file);
          File.Move(part, file);
          if (!Signature.IsDriverVendor(file)) { File.Delete(file); throw new Exception("The downloaded file has no valid NVIDIA or AMD signature."); }
          return file;
        } catch (OperationCanceledException) { throw; }
        catch (Exception e) { last = e; Log.Write("Download from " + new Uri(src).Host + " failed: " + e.Message); }
      }
      // Waits 2, 4 and then 6 seconds after each full pass over the mirrors.
      Thread.Sleep(2000 * (pass + 1));
    }
    throw new Exception("Download failed: " + (last != null ? last.Message : "unknown error"), last);
  }

  // Resume: keep bytes already on disk and ask for the rest with a Range request.
  static void Fetch(string url, string part, Action<long, long, double> progress, CancellationToken cancel) {
    long have = File.Exists(part) ? new FileInfo(part).Length : 0;
    HttpWebRequest req = Http.Request(url);
    // If the server ignores the range and answers 200, have resets to zero and the part file is
    // recreated from the start.
    if (have > 0) req.AddRange(have);
    using (HttpWebResponse resp = (HttpWebResponse)req.GetResponse()) {
      bool resumed = resp.StatusCode == HttpStatusCode.PartialContent;
      if (!resumed) have = 0;
      // A 206 reply's ContentLength counts only the remaining bytes, so the bytes already on disk
      // are added. A value of -1 means unknown and disables the truncation check.
      long total = resp.ContentLength > 0 ? resp.ContentLength + have : -1;
      if (resumed) Log.Write("Resuming at " + Paths.Size(have));
      using (Stream net = resp.GetResponseStream())
      using (FileStream write = new FileStream(part, resumed ? FileMode.Append : FileMode.Create, FileAccess.Write, FileShare.Read, 1 << 20)) {
        byte[] buf = new byte[256 << 10]; int r;
        DateTime start = DateTime.UtcNow, last = start;
        long startAt = have;
        while ((r = net.Read(buf, 0, buf.Length)) > 0) {
          cancel.ThrowIfCancellationRequested();
          write.Write(buf, 0, r);
          have += r;
          DateTime now = DateTime.UtcNow;
          if (progress != null && (now - last).TotalMilliseconds > 250) {
            last = now;
            double sec = Math.Max(0.001, (now - start).TotalSeconds);
            // Progress is reported at most every 250 ms. Speed counts only the bytes read by this
            // request: 40 MB in 8 s gives 5 MB/s.
            progress(have, total, (have - startAt) / sec);
          }
        }
      }
      // TLS alerts and truncated transfers can end the read loop quietly
      if (total > 0 && have < total) throw new IOException("Connection closed at " + Paths.Size(have) + " of " + Paths.Size(total));
    }
  }
}
}
