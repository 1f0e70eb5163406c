/*
 * Tells whether a file carries an Authenticode signature from NVIDIA or AMD: the signer
 * certificate is read out of the file, its chain must build to a trusted root, and its subject
 * must name one of the two companies. Any failure, an unsigned file included, gives false.
 */
using System;
using System.Security.Cryptography.X509Certificates;
using System.Text.RegularExpressions;

namespace NVSlim
{
    internal static class Signature
    {
        public static bool IsDriverVendor(string file)
        {
            try
            {
                using (var cert = new X509Certificate2(X509Certificate.CreateFromSignedFile(file)))
                {
                    var chain = new X509Chain();
                    // Signatures are timestamped, so an older driver stays valid after its signing
                    // certificate has expired; every other chain error still fails.
                    chain.ChainPolicy.VerificationFlags = X509VerificationFlags.IgnoreNotTimeValid;
                    chain.ChainPolicy.RevocationFlag = X509RevocationFlag.ExcludeRoot;
                    if (!chain.Build(cert))
                    {
                        Log.Write("Signature of " + file + " not trusted: " + string.Join(", ", Array.ConvertAll(chain.ChainStatus, s => s.StatusInformation.Trim())));
                        return false;
                    }
                    // e.g. "CN=NVIDIA Corporation, O=NVIDIA Corporation, L=Santa Clara, ..." or
                    // O="Advanced Micro Devices, Inc."
                    return Regex.IsMatch(cert.Subject, @"(^|,\s*)O=""?(NVIDIA Corporation|Advanced Micro Devices)\b");
                }
            }
            catch (Exception e)
            {
                Log.Write("No valid signature on " + file + ": " + e.Message);
                return false;
            }
        }
    }
}
