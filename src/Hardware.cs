/*
 * Finds the NVIDIA and AMD cards of this PC through WMI (Win32_VideoController) and turns a typed
 * PCI device id into a manual Gpu. A card counts as having a driver only when its vendor's own
 * driver runs it; a card on the Windows basic display driver gets an empty DriverVersion and its
 * name from the PCI ID list. Where WMI is missing or fails, Gpus logs the failure and returns no
 * cards, and IsLaptop returns false. NvidiaVersion turns a Windows driver version into NVIDIA's.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Management;
using System.Text.RegularExpressions;
using Microsoft.Win32;

namespace NVSlim
{
    internal static class Hardware
    {
        /// <summary>
        /// The installed NVIDIA and AMD cards in WMI order; other adapters are left out. offline
        /// skips the PCI ID list, so a card without its vendor's driver keeps the WMI name.
        /// </summary>
        public static List<Gpu> Gpus(bool offline)
        {
            var list = new List<Gpu>();
            // One try around the whole query, as in GpuInfo.All: a failure keeps the cards found
            // so far, and without WMI (Mono) the list stays empty.
            try
            {
                using (var s = new ManagementObjectSearcher("SELECT Name, PNPDeviceID, DriverVersion, AdapterCompatibility FROM Win32_VideoController"))
                using (var col = s.Get())
                {
                    foreach (ManagementObject o in col)
                    {
                        using (o)
                        {
                            string pnp = o["PNPDeviceID"] as string ?? "";
                            var m = Regex.Match(pnp, @"PCI\\VEN_(10DE|1002)&DEV_([0-9A-F]{4})(?:&SUBSYS_([0-9A-F]{8}))?", RegexOptions.IgnoreCase);
                            if (!m.Success) continue;
                            var g = new Gpu
                            {
                                Vendor = m.Groups[1].Value == "1002" ? "amd" : "nvidia",
                                Name = (o["Name"] as string ?? "").Trim(),
                                DeviceId = m.Groups[2].Value.ToUpperInvariant(),
                                SubSys = m.Groups[3].Value.ToUpperInvariant(),
                                PnpId = pnp
                            };
                            // The basic display driver reports Microsoft's version, which is no
                            // driver of this card's vendor.
                            string maker = o["AdapterCompatibility"] as string ?? "";
                            bool own = g.IsAmd ? maker.IndexOf("Advanced Micro Devices", StringComparison.OrdinalIgnoreCase) >= 0 || maker.StartsWith("ATI", StringComparison.OrdinalIgnoreCase)
                                               : maker.IndexOf("NVIDIA", StringComparison.OrdinalIgnoreCase) >= 0;
                            string drv = o["DriverVersion"] as string ?? "";
                            g.DriverVersion = !own ? "" : g.IsAmd ? AmdVersion(pnp) ?? drv : NvidiaVersion(drv);
                            // e.g. "Microsoft Basic Display Adapter" becomes "NVIDIA GeForce RTX 4090"
                            if (!own && !offline) g.Name = PciNames.Get(m.Groups[1].Value, g.DeviceId) ?? g.Name;
                            list.Add(g);
                        }
                    }
                }
            }
            catch (Exception e)
            {
                Log.Write("GPU detection failed: " + e.Message);
            }
            return list;
        }

        /// <summary>
        /// A card for a typed PCI id: "2684", "0x2684", "10DE:2684", "1002:73BF" or
        /// "PCI\VEN_10DE&amp;DEV_2684[&amp;SUBSYS_...]". Null for anything else, other vendors
        /// included. A bare id counts as NVIDIA unless the PCI ID list knows it only as AMD.
        /// </summary>
        public static Gpu Manual(string pciId)
        {
            var m = Regex.Match((pciId ?? "").Trim(), @"^(?:(?:PCI\\)?VEN_(10DE|1002)&DEV_|(10DE|1002)[:_])?(?:0x)?([0-9A-F]{4})(?:&SUBSYS_([0-9A-F]{8}).*)?$", RegexOptions.IgnoreCase);
            if (!m.Success) return null;
            string dev = m.Groups[3].Value.ToUpperInvariant();
            string ven = (m.Groups[1].Value + m.Groups[2].Value).ToUpperInvariant();
            string name = ven.Length > 0 ? PciNames.Get(ven, dev) : PciNames.Get("10DE", dev);
            if (ven.Length == 0)
            {
                string amdName = name == null ? PciNames.Get("1002", dev) : null;
                ven = amdName != null ? "1002" : "10DE";
                name = name ?? amdName;
            }
            return new Gpu
            {
                Vendor = ven == "1002" ? "amd" : "nvidia",
                Name = name ?? "PCI device",
                DeviceId = dev,
                SubSys = m.Groups[4].Value.ToUpperInvariant(),
                PnpId = "",
                DriverVersion = "",
                Manual = true
            };
        }

        /// <summary>
        /// The graphics part of a Ryzen or other AMD processor (APU), told by its name, e.g. "AMD
        /// Radeon(TM) Graphics", "AMD Radeon 780M Graphics", "Radeon RX Vega 11 Graphics" or the
        /// PCI list's "AMD Radeon 680M". NVIDIA cards are never integrated here.
        /// </summary>
        public static bool IsIntegrated(Gpu g)
        {
            return g.IsAmd && Regex.IsMatch(g.Name ?? "", @"\bGraphics\b|\b\d{3}M\b|Ryzen|\bVega ([1-9]|1[01])\b", RegexOptions.IgnoreCase);
        }

        /// <summary>
        /// True for a portable chassis (laptop, notebook, tablet, convertible and the like); false
        /// when WMI can't say.
        /// </summary>
        public static bool IsLaptop()
        {
            try
            {
                using (var s = new ManagementObjectSearcher("SELECT ChassisTypes FROM Win32_SystemEnclosure"))
                using (var col = s.Get())
                {
                    foreach (ManagementObject o in col)
                    {
                        using (o)
                        {
                            var types = o["ChassisTypes"] as ushort[];
                            if (types != null && types.Any(t => new ushort[] { 8, 9, 10, 11, 14, 30, 31, 32 }.Contains(t))) return true;
                        }
                    }
                }
            }
            catch (Exception e)
            {
                Log.Write("Chassis type not read: " + e.Message);
            }
            return false;
        }

        /// <summary>
        /// The last five digits of the Windows version's last two fields, e.g. 32.0.15.6094 gives
        /// 560.94 and 31.0.15.3623 gives 536.23. Anything else comes back unchanged.
        /// </summary>
        public static string NvidiaVersion(string windowsDriverVersion)
        {
            var m = Regex.Match(windowsDriverVersion ?? "", @"^\d+\.\d+\.(\d+)\.(\d{1,4})$");
            if (!m.Success) return windowsDriverVersion ?? "";
            string digits = m.Groups[1].Value + m.Groups[2].Value.PadLeft(4, '0');
            if (digits.Length < 5) return windowsDriverVersion;
            digits = digits.Substring(digits.Length - 5);
            return digits.Substring(0, 3) + "." + digits.Substring(3);
        }

        // The Adrenalin version (e.g. 24.3.1) AMD's driver writes into the display class key of the
        // card, the same key GpuInfo reads; null when there is none.
        private static string AmdVersion(string pnp)
        {
            string id = Regex.Match(pnp, @"PCI\\VEN_1002&DEV_[0-9A-F]{4}", RegexOptions.IgnoreCase).Value.ToLowerInvariant();
            using (var classes = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Control\Class\{4d36e968-e325-11ce-bfc1-08002be10318}"))
            {
                if (classes == null || id.Length == 0) return null;
                foreach (var adapter in classes.GetSubKeyNames().Where(x => x.Length == 4))
                {
                    try
                    {
                        using (var k = classes.OpenSubKey(adapter))
                        {
                            if (k == null || !Convert.ToString(k.GetValue("MatchingDeviceId", "")).ToLowerInvariant().StartsWith(id)) continue;
                            string v = Convert.ToString(k.GetValue("RadeonSoftwareVersion", "")).Trim();
                            if (v.Length > 0) return v;
                        }
                    }
                    catch (Exception) { }
                }
            }
            return null;
        }
    }
}
