/*
 * Sends the program's web requests: Get returns a page's text and Request prepares a request that
 * Downloader reads itself. TimeoutSeconds comes from the build options. When the environment
 * variable NVSLIM_WEB_ROOT holds a root URL on this machine (http://127.0.0.1:8765), every request
 * goes there instead, with the original host and path under it, so the local stand-in of the
 * vendors' web services answers; unset, the real address is called.
 */
using System;
using System.IO;
using System.Net;
using System.Text;

namespace NVSlim
{
    internal static class Http
    {
        public static int TimeoutSeconds = 30;

        private static string Target(string url)
        {
            var root = Environment.GetEnvironmentVariable("NVSLIM_WEB_ROOT");
            if (string.IsNullOrEmpty(root)) return url;
            var u = new Uri(url);
            return root.TrimEnd('/') + "/" + u.Host + u.PathAndQuery;
        }

        public static HttpWebRequest Request(string url)
        {
            ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
            var req = (HttpWebRequest)WebRequest.Create(Target(url));
            req.UserAgent = "NVSlim/" + Brand.Version;
            req.Timeout = req.ReadWriteTimeout = TimeoutSeconds * 1000;
            req.AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate;
            return req;
        }

        public static string Get(string url)
        {
            using (var resp = (HttpWebResponse)Request(url).GetResponse())
            using (var r = new StreamReader(resp.GetResponseStream(), Encoding.UTF8))
                return r.ReadToEnd();
        }
    }
}
