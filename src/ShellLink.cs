/*
 * The shell's ShellLink COM class, which Services.Shortcut creates and fills in through
 * IShellLinkW and saves through IPersistFile. Where COM is absent, creating it throws.
 */
using System.Runtime.InteropServices;

namespace NVSlim
{
    [ComImport]
    [Guid("00021401-0000-0000-C000-000000000046")]
    internal class ShellLink
    {
    }
}
