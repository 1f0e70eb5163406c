/*
 * Re-signs a package whose driver files a tweak changed. Sign makes a self-signed code-signing
 * certificate for the package and saves its public part as nvslim-signing.cer in the root, where
 * Builder finds it and the installer trusts it for setup and removes it afterwards; the private key
 * lives only while Sign runs. Every INF that is newer than the catalog it names (or whose catalog
 * is gone) gets a new catalog: Windows PowerShell's New-FileCatalog hashes the driver folder and
 * the catalog is signed here with SignedCms. Without PowerShell (not Windows) the failure is logged
 * and the package keeps only its certificate; where no certificate can be made (Mono lacks
 * CertificateRequest) that is logged too and the package stays unsigned.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Security.Cryptography.Pkcs;
using System.Security.Cryptography.X509Certificates;
using System.Text.RegularExpressions;

namespace NVSlim
{
    internal static class Signing
    {
        public static void Sign(DriverPackage pkg)
        {
            X509Certificate2 made;
            try { made = NewCertificate(pkg.Version); }
            catch (Exception e)
            {
                // Mono has no CertificateRequest: the package then stays unsigned.
                Log.Write("  no certificate made, the package is not re-signed: " + e.Message);
                return;
            }
            using (X509Certificate2 cert = made)
            {
                File.WriteAllBytes(pkg.Path("nvslim-signing.cer"), cert.Export(X509ContentType.Cert));
                Log.Write("  certificate \"" + cert.Subject + "\" (" + cert.Thumbprint + ")");
                foreach (string inf in Directory.GetFiles(pkg.Root, "*.inf", SearchOption.AllDirectories))
                {
                    Match m = Regex.Match(File.ReadAllText(inf), @"^[ \t]*CatalogFile(\.\w+)?[ \t]*=[ \t]*([^\s;]+)",
                        RegexOptions.Multiline | RegexOptions.IgnoreCase);
                    if (!m.Success) continue;
                    string cat = Path.Combine(Path.GetDirectoryName(inf), m.Groups[2].Value);
                    // A catalog written after its INF still matches it: no tweak touched that driver.
                    if (File.Exists(cat) && File.GetLastWriteTimeUtc(cat) >= File.GetLastWriteTimeUtc(inf)) continue;
                    string rel = cat.Substring(pkg.Root.Length).TrimStart('\\', '/');
                    try
                    {
                        Catalog(Path.GetDirectoryName(inf), cat, cert);
                        Log.Write("  signed " + rel);
                    }
                    catch (Exception e)
                    {
                        Log.Write("  " + rel + " not re-signed (a new catalog needs Windows PowerShell): " + e.Message);
                    }
                }
            }
        }

        // A code-signing certificate only, so trusting it for the install trusts it for nothing
        // else; the private key stays inside the returned certificate.
        private static X509Certificate2 NewCertificate(string version)
        {
            using (RSA key = RSA.Create(2048))
            {
                var req = new CertificateRequest("CN=NVSlim driver package " + version, key,
                    HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
                req.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension(
                    new OidCollection { new Oid("1.3.6.1.5.5.7.3.3") }, true));
                return req.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(10));
            }
        }

        // New-FileCatalog writes an unsigned catalog of every file below dir; it is made outside dir
        // so it does not list itself, then signed and put in place of the old one.
        private static void Catalog(string dir, string cat, X509Certificate2 cert)
        {
            string tmp = Path.Combine(Path.GetTempPath(), "nvslim-" + Guid.NewGuid().ToString("N") + ".cat");
            try
            {
                int code = Installer.Run("powershell.exe", "-NoProfile -NonInteractive -Command \"New-FileCatalog -Path '" +
                    dir.Replace("'", "''") + "' -CatalogFilePath '" + tmp.Replace("'", "''") + "' -CatalogVersion 2.0 | Out-Null\"", true);
                if (code != 0 || !File.Exists(tmp)) throw new Exception("New-FileCatalog ended with code " + code);
                SignedCms cms = new SignedCms();
                cms.Decode(File.ReadAllBytes(tmp));
                cms.ComputeSignature(new CmsSigner(SubjectIdentifierType.IssuerAndSerialNumber, cert)
                    { DigestAlgorithm = new Oid("2.16.840.1.101.3.4.2.1") });
                File.WriteAllBytes(cat, cms.Encode());
            }
            finally { if (File.Exists(tmp)) File.Delete(tmp); }
        }
    }
}
