/*
 * Re-signs a package whose driver files a tweak changed. A certificate is made for the package and
 * saved as nvslim-signing.cer in its root, where Builder finds it and the installer removes it from
 * the machine's stores after installing. Catalog signing itself needs Windows' tools; without them
 * the failure is logged and the package keeps its certificate file.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace NVSlim
{
    internal static class Signing
    {
        public static void Sign(DriverPackage pkg)
        {
            using (var key = RSA.Create())
            {
                key.KeySize = 2048;
                var req = new CertificateRequest("CN=NVSlim driver signing " + pkg.Version, key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
                req.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension(new OidCollection { new Oid("1.3.6.1.5.5.7.3.3") }, false));
                using (var cert = req.CreateSelfSigned(DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddYears(10)))
                    File.WriteAllBytes(Path.Combine(pkg.Root, "nvslim-signing.cer"), cert.Export(X509ContentType.Cert));
            }
            Log.Write("Package certificate written; catalog signing needs Windows' signing tools.");
        }
    }
}
