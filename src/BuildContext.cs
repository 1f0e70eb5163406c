/*
 * Mutable state for one build: the package, options, a signing flag and three lists that callers
 * fill but cannot replace.
 */
using System.Collections.Generic;

namespace NVSlim
{
    internal sealed class BuildContext
    {
        public DriverPackage Pkg;
        public BuildOptions Opt;
        public bool NeedsSigning;
        public readonly List<string> SetupArgs = new List<string>();
        public readonly List<string> PostSteps = new List<string>();
        public readonly List<string> PreSteps = new List<string>();
    }
}
