/*
 * Describes one package entry by name, title and .nvi file, with two lists of package names;
 * ToString returns Name, so lists display it.
 */
using System.Collections.Generic;

namespace NVSlim
{
    // One .nvi file inside an nvp package.
    internal sealed class NviPackage
    {
        public string Name, Title, NviFile;
        public List<string> Requires = new List<string>();     // packages that have to be installed too
        public List<string> Installs = new List<string>();

        public override string ToString()
        {
            return Name;
        }
    }
}
