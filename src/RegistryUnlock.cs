/*
 * Gives the built-in Administrators group ownership and full control of the nvlddmkm\State
 * registry key and every key below it. NvidiaServiceState returns at once when the key is missing.
 * Otherwise it enables two privileges in this process's token and calls Grant, which changes one
 * key, recurses into its subkeys and returns how many keys it changed. Any failure is logged
 * rather than thrown, so the caller carries on.
 */
using System;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Principal;
using Microsoft.Win32;

namespace NVSlim
{
    // Administrators take over nvlddmkm\State and its subkeys so NVIDIA setup can remove them
    static class RegistryUnlock
    {
        const string Key = @"SYSTEM\CurrentControlSet\Services\nvlddmkm\State";

        public static void NvidiaServiceState()
        {
            try
            {
                // The key is opened only to test that it exists and is disposed at once.
                using (var probe = Registry.LocalMachine.OpenSubKey(Key)) { if (probe == null) return; }
                // SeTakeOwnershipPrivilege allows taking ownership whatever the key's DACL says,
                // and SeRestorePrivilege allows setting another SID, here Administrators, as
                // owner.
                Enable("SeTakeOwnershipPrivilege");
                Enable("SeRestorePrivilege");
                var admins = new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null);
                int changed = Grant(Registry.LocalMachine, Key, admins);
                Log.Write("  nvlddmkm\\State: Administrators may now change " + changed
                    + " keys (NVIDIA setup needs to remove them)");
            }
            catch (Exception e)
            {
                Log.Write("  nvlddmkm\\State not unlocked: " + e.Message);
            }
        }

        /// <summary>
        /// Ownership comes first because an owner may always change a key's DACL, and the second
        /// open relies on that.
        /// </summary>
        static int Grant(RegistryKey hive, string path, SecurityIdentifier admins)
        {
            using (var key = hive.OpenSubKey(path, RegistryKeyPermissionCheck.ReadWriteSubTree,
                RegistryRights.TakeOwnership))
            {
                // The fresh security object carries only the owner.
                var sec = new RegistrySecurity();
                sec.SetOwner(admins);
                key.SetAccessControl(sec);
            }
            using (var key = hive.OpenSubKey(path, RegistryKeyPermissionCheck.ReadWriteSubTree,
                RegistryRights.ReadPermissions | RegistryRights.ChangePermissions))
            {
                // The existing DACL is read and extended, so the rules already on the key stay in
                // place.
                var sec = key.GetAccessControl(AccessControlSections.Access);
                // ContainerInherit passes the rule on to subkeys created later. Existing subkeys
                // are handled by the recursion below, and ownership is never inherited in any
                // case.
                sec.AddAccessRule(new RegistryAccessRule(admins, RegistryRights.FullControl,
                    InheritanceFlags.ContainerInherit, PropagationFlags.None, AccessControlType.Allow));
                key.SetAccessControl(sec);
            }
            // Counts this key plus every key below it: a key with two subkeys that have no
            // children of their own returns 3.
            int n = 1;
            string[] names;
            // The names are read after the grant, using read access that the new Administrators
            // rule covers.
            using (var key = hive.OpenSubKey(path))
                names = key.GetSubKeyNames();
            foreach (var sub in names)
                n += Grant(hive, path + @"\" + sub, admins);
            return n;
        }

        // AdjustTokenPrivileges reports a missing privilege only through GetLastError
        static void Enable(string privilege)
        {
            // 0x20 | 0x8 requests TOKEN_ADJUST_PRIVILEGES and TOKEN_QUERY.
            if (!OpenProcessToken(GetCurrentProcess(), 0x20 | 0x8, out var token))
                throw new System.ComponentModel.Win32Exception();
            try
            {
                // One privilege entry with attribute 0x2, SE_PRIVILEGE_ENABLED.
                var tp = new TokenPrivileges { Count = 1, Attributes = 0x2 };
                if (!LookupPrivilegeValue(null, privilege, out tp.Luid))
                    throw new System.ComponentModel.Win32Exception();
                // The second GetLastWin32Error call hands the same code to the exception, such as
                // ERROR_NOT_ALL_ASSIGNED when the account does not hold the privilege.
                if (!AdjustTokenPrivileges(token, false, ref tp, 0, IntPtr.Zero, IntPtr.Zero)
                    || Marshal.GetLastWin32Error() != 0)
                    throw new System.ComponentModel.Win32Exception(
                        Marshal.GetLastWin32Error(), privilege + " not available");
            }
            finally { CloseHandle(token); }
        }

        [System.Runtime.InteropServices.DllImport("kernel32.dll")]
        static extern IntPtr GetCurrentProcess();
        [System.Runtime.InteropServices.DllImport("kernel32.dll")]
        static extern bool CloseHandle(IntPtr handle);
        [System.Runtime.InteropServices.DllImport("advapi32.dll", SetLastError = true)]
        static extern bool OpenProcessToken(IntPtr process, uint access, out IntPtr token);
        [System.Runtime.InteropServices.DllImport("advapi32.dll", SetLastError = true, CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
        static extern bool LookupPrivilegeValue(string system, string name, out long luid);
        /// <summary>
        /// SetLastError = true is what makes this call's error code readable through
        /// Marshal.GetLastWin32Error.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("advapi32.dll", SetLastError = true)]
        static extern bool AdjustTokenPrivileges(IntPtr token, bool disableAll, ref TokenPrivileges state, int length, IntPtr previous, IntPtr returnLength);
        /// <summary>
        /// Pack = 4 matches TOKEN_PRIVILEGES, whose LUID is two 4-byte halves: Luid sits at offset
        /// 4 and Attributes at 12, 16 bytes in all, whereas default packing would move Luid to
        /// offset 8.
        /// </summary>
        [System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Sequential, Pack = 4)]
        struct TokenPrivileges { public int Count; public long Luid; public int Attributes; }
    }
}
