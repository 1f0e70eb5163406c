/*
 * Looks up command-line options by exact, case-insensitive token match; Value returns the token
 * after the first match.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace NVSlim
{
    internal sealed class Args
    {
        readonly List<string> tokens;
        public Args(string[] argv) { tokens = argv.ToList(); }

        public bool Has(string name)
        {
            return tokens.Any(x => string.Equals(x, name, StringComparison.OrdinalIgnoreCase));
        }

        // A missing or option-shaped value is an error, not a silent default.
        public string Value(string name)
        {
            int i = tokens.FindIndex(x => string.Equals(x, name, StringComparison.OrdinalIgnoreCase));
            // Throws when the option is absent, last, or followed by a token starting with --,
            // e.g. --out --fast.
            if (i < 0 || i + 1 >= tokens.Count || tokens[i + 1].StartsWith("--"))
                throw new ArgumentException(name + " needs a value.");
            return tokens[i + 1];
        }
    }
}
