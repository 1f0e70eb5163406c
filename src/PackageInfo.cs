/*
 * Holds the details of a built package: version, build time, chosen components, setup arguments,
 * steps run before and after, and commands. RemoveCert defaults to true, MsiPriority to an empty
 * string and Vendor to "nvidia".
 */
using System;
using System.Collections.Generic;

namespace NVSlim
{
    internal sealed class PackageInfo
    {
        public const string FileName = "nvslim-package.json";
        public string Version, BuiltWith;
        public DateTime Built;
        public bool Signed;
        public List<string> Components = new List<string>();
        public List<string> SetupArgs = new List<string>();
        public List<string> PreSteps = new List<string>(), PostSteps = new List<string>();
        public bool RemoveCert = true;
        public string MsiPriority = "";
        public string Vendor = "nvidia";
        public List<string> Commands = new List<string>();
    }
}
