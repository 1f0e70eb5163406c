/*
 * Builds one GpuDetails per display controller that WMI lists and fills it from several sources in
 * a fixed order. The WMI name and PCI hardware id come first, then the spec table, the display
 * class registry key (memory and BIOS), the cfgmgr32 PCI link properties and the runtime DLL
 * checks. For NVIDIA cards, nvidia-smi output comes last and may overwrite or fill earlier fields.
 * Sensors is a separate entry point for live readings: it queries nvidia-smi for NVIDIA cards and
 * Windows GPU performance counters otherwise. Failures mostly end in empty strings or skipped
 * fields rather than exceptions.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Management;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Win32;

namespace NVSlim {
    // curated per-GPU data a card can not report through WMI,
    // model lookup is a whole-word match on the adapter name
    internal static class GpuInfo {

        // { model, chip, process, release, die size, transistors, rops, tmus, shaders,
        //   memory type, bus width, gbps, boost mhz, direct x, ray tracing }
        private static ChipSpec S(string model, string chip, string process, string release, string die, string transistors,
                                  int rops, int tmus, int shaders, string memType, int bus, double gbps, int boost,
                                  string dx, bool rt) {
            // plain field copy in the same order as the S arguments, so each row of Specs must
            // list its fifteen values in that order or they land in the wrong columns
            return new ChipSpec {
                Model = model, Chip = chip, Process = process, Release = release, DieSize = die,
                Transistors = transistors, Rops = rops, Tmus = tmus, Shaders = shaders, MemType = memType,
                BusWidth = bus, MemGbps = gbps, BoostMHz = boost, DirectX = dx, RayTracing = rt
            };
        }

        /// <summary>
        /// rows are looked up only through FindSpec, and BoostMHz is read later by FromNvidiaSmi
        /// for DefaultBoost, so a new model only needs a row here to gain both
        /// </summary>
        private static readonly ChipSpec[] Specs = new[] {
            S("RTX 5090", "GB202", "5 nm", "Jan 30, 2025", "750 mm²", "92200M", 176, 680, 21760, "GDDR7", 512, 28, 2407, "12 (12_2)", true),
            S("RTX 5080", "GB203", "5 nm", "Jan 30, 2025", "378 mm²", "45600M", 112, 336, 10752, "GDDR7", 256, 30, 2617, "12 (12_2)", true),
            S("RTX 5070 Ti", "GB203", "5 nm", "Feb 20, 2025", "378 mm²", "45600M", 96, 280, 8960, "GDDR7", 256, 28, 2452, "12 (12_2)", true),
            S("RTX 5070", "GB205", "5 nm", "Mar 5, 2025", "263 mm²", "31100M", 64, 192, 6144, "GDDR7", 192, 28, 2512, "12 (12_2)", true),
            S("RTX 5060 Ti", "GB206", "5 nm", "Apr 16, 2025", "181 mm²", "21900M", 48, 144, 4608, "GDDR7", 128, 28, 2572, "12 (12_2)", true),
            S("RTX 5060", "GB206", "5 nm", "May 19, 2025", "181 mm²", "21900M", 48, 120, 3840, "GDDR7", 128, 28, 2497, "12 (12_2)", true),
            S("RTX 4090", "AD102", "5 nm", "Oct 12, 2022", "609 mm²", "76300M", 176, 512, 16384, "GDDR6X", 384, 21, 2520, "12 (12_2)", true),
            S("RTX 4080 SUPER", "AD103", "5 nm", "Jan 31, 2024", "379 mm²", "45900M", 112, 320, 10240, "GDDR6X", 256, 23, 2550, "12 (12_2)", true),
            S("RTX 4080", "AD103", "5 nm", "Nov 16, 2022", "379 mm²", "45900M", 112, 304, 9728, "GDDR6X", 256, 22.4, 2505, "12 (12_2)", true),
            S("RTX 4070 Ti SUPER", "AD103", "5 nm", "Jan 24, 2024", "379 mm²", "45900M", 96, 264, 8448, "GDDR6X", 256, 21, 2610, "12 (12_2)", true),
            S("RTX 4070 Ti", "AD104", "5 nm", "Jan 3, 2023", "294 mm²", "35800M", 80, 240, 7680, "GDDR6X", 192, 21, 2610, "12 (12_2)", true),
            S("RTX 4070 SUPER", "AD104", "5 nm", "Jan 17, 2024", "294 mm²", "35800M", 80, 224, 7168, "GDDR6X", 192, 21, 2475, "12 (12_2)", true),
            S("RTX 4070", "AD104", "5 nm", "Apr 13, 2023", "294 mm²", "35800M", 64, 184, 5888, "GDDR6X", 192, 21, 2475, "12 (12_2)", true),
            S("RTX 4060 Ti", "AD106", "5 nm", "May 24, 2023", "188 mm²", "22900M", 48, 136, 4352, "GDDR6", 128, 18, 2535, "12 (12_2)", true),
            S("RTX 4060", "AD107", "5 nm", "Jun 29, 2023", "159 mm²", "18900M", 48, 96, 3072, "GDDR6", 128, 17, 2460, "12 (12_2)", true),
            S("RTX 3090", "GA102", "8 nm", "Sep 24, 2020", "628 mm²", "28300M", 112, 328, 10496, "GDDR6X", 384, 19.5, 1695, "12 (12_2)", true),
            S("RTX 3080", "GA102", "8 nm", "Sep 17, 2020", "628 mm²", "28300M", 96, 272, 8704, "GDDR6X", 320, 19, 1710, "12 (12_2)", true),
            S("RTX 3070", "GA104", "8 nm", "Oct 29, 2020", "392 mm²", "17400M", 96, 184, 5888, "GDDR6", 256, 14, 1725, "12 (12_2)", true),
            S("RTX 3060 Ti", "GA104", "8 nm", "Dec 2, 2020", "392 mm²", "17400M", 80, 152, 4864, "GDDR6", 256, 14, 1665, "12 (12_2)", true),
            S("RTX 3060", "GA106", "8 nm", "Feb 25, 2021", "276 mm²", "12000M", 48, 112, 3584, "GDDR6", 192, 15, 1777, "12 (12_2)", true),
            S("RTX 2080 Ti", "TU102", "12 nm", "Sep 27, 2018", "754 mm²", "18600M", 88, 272, 4352, "GDDR6", 352, 14, 1545, "12 (12_2)", true),
            S("RTX 2080", "TU104", "12 nm", "Sep 20, 2018", "545 mm²", "13600M", 64, 184, 2944, "GDDR6", 256, 14, 1710, "12 (12_2)", true),
            S("RTX 2060", "TU106", "12 nm", "Jan 15, 2019", "445 mm²", "10800M", 48, 120, 1920, "GDDR6", 192, 14, 1680, "12 (12_2)", true),
            S("GTX 1080 Ti", "GP102", "16 nm", "Mar 10, 2017", "471 mm²", "11800M", 88, 224, 3584, "GDDR5X", 352, 11, 1582, "12 (12_1)", false),
            S("RX 9070 XT", "Navi 48", "4 nm", "Mar 6, 2025", "357 mm²", "53900M", 128, 256, 4096, "GDDR6", 256, 20, 2970, "12 (12_2)", true),
            S("RX 9070", "Navi 48", "4 nm", "Mar 6, 2025", "357 mm²", "53900M", 128, 224, 3584, "GDDR6", 256, 20, 2520, "12 (12_2)", true),
            S("RX 7900 XTX", "Navi 31", "5 nm", "Dec 13, 2022", "529 mm²", "57700M", 192, 384, 6144, "GDDR6", 384, 20, 2500, "12 (12_2)", true),
            S("RX 7900 XT", "Navi 31", "5 nm", "Dec 13, 2022", "529 mm²", "57700M", 192, 336, 5376, "GDDR6", 320, 20, 2400, "12 (12_2)", true),
            S("RX 7800 XT", "Navi 32", "5 nm", "Sep 6, 2023", "346 mm²", "28100M", 96, 240, 3840, "GDDR6", 256, 19.5, 2430, "12 (12_2)", true),
            S("RX 7700 XT", "Navi 32", "5 nm", "Sep 6, 2023", "346 mm²", "28100M", 96, 216, 3456, "GDDR6", 192, 18, 2544, "12 (12_2)", true),
            S("RX 7600", "Navi 33", "6 nm", "May 25, 2023", "204 mm²", "13300M", 64, 128, 2048, "GDDR6", 128, 18, 2655, "12 (12_2)", true),
            S("RX 6900 XT", "Navi 21", "7 nm", "Dec 8, 2020", "520 mm²", "26800M", 128, 320, 5120, "GDDR6", 256, 16, 2250, "12 (12_2)", true),
            S("RX 6800 XT", "Navi 21", "7 nm", "Nov 18, 2020", "520 mm²", "26800M", 128, 288, 4608, "GDDR6", 256, 16, 2250, "12 (12_2)", true),
            S("RX 6800", "Navi 21", "7 nm", "Nov 18, 2020", "520 mm²", "26800M", 96, 240, 3840, "GDDR6", 256, 16, 2105, "12 (12_2)", true),
            S("RX 6700 XT", "Navi 22", "7 nm", "Mar 18, 2021", "335 mm²", "17200M", 64, 160, 2560, "GDDR6", 192, 16, 2581, "12 (12_2)", true),
            S("RX 6600 XT", "Navi 23", "7 nm", "Aug 11, 2021", "237 mm²", "11060M", 64, 128, 2048, "GDDR6", 128, 16, 2589, "12 (12_2)", true),
            S("RX 6600", "Navi 23", "7 nm", "Oct 13, 2021", "237 mm²", "11060M", 64, 112, 1792, "GDDR6", 128, 14, 2491, "12 (12_2)", true),
        };

        // PCI subsystem vendor codes of board makers
        private static readonly Dictionary<string, string> SubVendors =
            new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase) {
                {"10DE", "NVIDIA"}, {"1002", "AMD"}, {"1043", "ASUS"}, {"1458", "Gigabyte"},
                {"1462", "MSI"}, {"3842", "EVGA"}, {"19DA", "Zotac"}, {"1569", "Palit"},
                {"10B0", "Gainward"}, {"196E", "PNY"}, {"1DA2", "Sapphire"}, {"148C", "PowerColor"},
                {"1682", "XFX"}, {"1849", "ASRock"}, {"1B4C", "KFA2/Galax"}, {"7377", "Colorful"},
                {"1028", "Dell"}, {"103C", "HP"}, {"17AA", "Lenovo"}, {"1025", "Acer"},
                {"1D05", "Tongfang"}, {"1558", "Clevo"}, {"106B", "Apple"}, {"174B", "PC Partner"},
                {"1EAE", "XFX"}
            };

        public static ChipSpec FindSpec(string name) {
            // whitespace runs collapse to one space, the text is upper cased and a space is added
            // on each side, so a null name becomes two spaces and matches nothing, giving null
            string n = " " + Regex.Replace(name ?? "", @"\s+", " ").ToUpperInvariant() + " ";
            // each model is wrapped in spaces too, so only whole words match, and "RTX 4070"
            // cannot hit "RTX 40700"; for "GeForce RTX 4070 Ti SUPER" the rows RTX 4070, RTX 4070
            // Ti and RTX 4070 Ti SUPER all match, and the longest model name wins
            return Specs.Where(s => n.Contains(" " + s.Model.ToUpperInvariant() + " "))
                        .OrderByDescending(s => s.Model.Length)
                        .FirstOrDefault();
        }

        public static List<GpuDetails> All() {
            var result = new List<GpuDetails>();
            // one try wraps the whole loop, so an exception on any adapter logs a message and
            // returns only the adapters already added
            try {
                using (var s = new ManagementObjectSearcher(
                           "SELECT Name, PNPDeviceID, DriverVersion, DriverDate, AdapterRAM FROM Win32_VideoController"))
                using (var col = s.Get()) {
                    foreach (ManagementObject o in col) {
                        using (o) {
                            string pnp = o["PNPDeviceID"] as string ?? "";
                            // vendor, device, subsystem and revision out of the PCI hardware id
                            var pci = Regex.Match(pnp, @"PCI\\VEN_([0-9A-F]{4})&DEV_([0-9A-F]{4})(?:&SUBSYS_([0-9A-F]{4})([0-9A-F]{4}))?(?:&REV_([0-9A-F]{2}))?", RegexOptions.IgnoreCase);
                            // without a PCI match the DeviceId is the PnP id up to its last
                            // backslash, or the whole id when it has none, and Revision stays
                            // empty
                            var d = new GpuDetails {
                                Name = o["Name"] as string ?? "",
                                PnpId = pnp,
                                DeviceId = pci.Success
                                    ? pci.Groups[1].Value.ToUpperInvariant() + " " + pci.Groups[2].Value.ToUpperInvariant()
                                    : (pnp.LastIndexOf('\\') > 0 ? pnp.Substring(0, pnp.LastIndexOf('\\')) : pnp),
                                Revision = pci.Success ? pci.Groups[5].Value.ToUpperInvariant() : ""
                            };
                            string vid = pci.Success ? pci.Groups[1].Value.ToUpperInvariant() : "";
                            // known vendor ids give a fixed vendor name; any other id falls back
                            // to the first word of the adapter name, and later NVIDIA-only steps
                            // compare against this exact string
                            d.Vendor = vid == "10DE" ? "NVIDIA" : vid == "1002" ? "AMD" : vid == "8086" ? "Intel"
                                : (d.Name.Split(' ').FirstOrDefault() ?? "");
                            if (pci.Success && pci.Groups[3].Success) {
                                // the last four hex digits of SUBSYS are the key into SubVendors;
                                // for SUBSYS_87C11043 this gives "1043", so SubSys is "1043 87C1"
                                // and SubVendor is ASUS, while unknown codes show as the raw hex
                                var sub = pci.Groups[4].Value.ToUpperInvariant();
                                d.SubSys = sub + " " + pci.Groups[3].Value.ToUpperInvariant();
                                d.DeviceId += " - " + d.SubSys;
                                d.SubVendor = SubVendors.TryGetValue(sub, out string v) ? v : sub;
                            }
                            string drv = o["DriverVersion"] as string ?? "";
                            string nvVersion = d.Vendor == "NVIDIA" ? " (NVIDIA " + Hardware.NvidiaVersion(drv) + ")" : "";
                            string branch = Dch() ? "DCH" : "";
                            string winName = WindowsName();
                            // the result reads as version, then the NVIDIA part for NVIDIA cards,
                            // then the DCH tag when Dch returns true, then a slash and the Windows
                            // name from WindowsName
                            d.DriverVersion = drv + nvVersion + " " + branch + " / " + winName;
                            string dd = o["DriverDate"] as string ?? "";
                            // only the first eight characters of the WMI date string are parsed as
                            // yyyyMMdd and reformatted as abbreviated month, day and year; shorter
                            // or unparsable values leave DriverDate untouched
                            if (dd.Length >= 8 && DateTime.TryParseExact(dd.Substring(0, 8), "yyyyMMdd",
                                    CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime dt))
                                d.DriverDate = dt.ToString("MMM d, yyyy", CultureInfo.InvariantCulture);
                            // order matters from here: Spec must be set before FromNvidiaSmi reads
                            // BoostMHz, the class key memory size must come first so nvidia-smi
                            // only fills it when empty, and Bus must run before nvidia-smi can
                            // replace BusInterface
                            d.Spec = FindSpec(d.Name);
                            FromClassKey(d);  // 64 bit adapter memory and bios come from the display class key
                            d.BusInterface = Bus(pnp);
                            Apis(d);
                            if (d.Vendor == "NVIDIA") FromNvidiaSmi(d);
                            result.Add(d);
                        }
                    }
                }
            } catch (Exception ex) {
                Log.Write("GPU info: " + ex.Message);
            }
            return result;
        }

        // DCH drivers keep nvlddmkm.sys in the driver store instead of System32\drivers
        private static bool Dch() {
            // true whenever the driver file is missing from the System32 drivers folder, whatever
            // the vendor
            return !File.Exists(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), @"drivers\nvlddmkm.sys"));
        }

        // real friendly os name, CurrentVersion is frozen on 10 on win11
        private static string WindowsName() {
            // only the build number decides: 22000 or above reads as Win11, so build 19045 on a 64
            // bit system gives "Win10 64"
            int build = Environment.OSVersion.Version.Build;
            return (build >= 22000 ? "Win11" : "Win10") + " " + (Environment.Is64BitOperatingSystem ? "64" : "32");
        }

        private static readonly Guid PciKeys = new Guid("3ab22e31-8264-4b4e-9af5-a8d2d8e33e62");

        [DllImport("cfgmgr32.dll", CharSet = CharSet.Unicode)]
        private static extern int CM_Locate_DevNodeW(out uint dev, string id, int flags);
        [DllImport("cfgmgr32.dll")]
        private static extern int CM_Get_DevNode_PropertyW(uint dev, ref DEVPROPKEY key, out uint type, byte[] buffer, ref int size, int flags);
        [StructLayout(LayoutKind.Sequential)]
        private struct DEVPROPKEY { public Guid fmtid; public uint pid; }

        // PCI link property of the device node
        private static uint? PciProp(uint dev, uint pid) {
            var key = new DEVPROPKEY { fmtid = PciKeys, pid = pid };
            byte[] b = new byte[4];
            int size = 4;
            // a nonzero return from cfgmgr32 means the property could not be read, so it yields
            // null; otherwise the first four bytes of the buffer are read as a uint and the
            // reported type is not checked
            if (CM_Get_DevNode_PropertyW(dev, ref key, out uint type, b, ref size, 0) != 0) return null;
            return BitConverter.ToUInt32(b, 0);
        }

        private static string Bus(string pnp) {
            try {
                if (CM_Locate_DevNodeW(out uint dev, pnp, 0) != 0) return "";
                // properties 7 to 10 of the PCI key set are read; 8 and 10 are required, while 7
                // and 9 may be missing and then show as "?" through Gen
                uint? maxGen = PciProp(dev, 7), maxWidth = PciProp(dev, 8), curGen = PciProp(dev, 9), curWidth = PciProp(dev, 10);
                if (!maxWidth.HasValue || !curWidth.HasValue) return "";
                // the string uses the same layout as the nvidia-smi branch of FromNvidiaSmi, for
                // example values 16, 4, 16 and 4 give "PCIe x16 4.0 @ x16 4.0"
                return "PCIe x" + maxWidth + " " + Gen(maxGen) + " @ x" + curWidth + " " + Gen(curGen);
            } catch (Exception) { return ""; }
        }

        private static string Gen(uint? speed) {
            // a missing value or zero gives "?", any other value gets ".0" appended, so 3 becomes
            // "3.0"
            return !speed.HasValue || speed.Value <= 0 ? "?" : speed.Value + ".0";
        }

        // full 64 bit adapter memory and bios string straight out of the display class key
        private static void FromClassKey(GpuDetails d) {
            using (var classes = Registry.LocalMachine.OpenSubKey(
                       @"SYSTEM\CurrentControlSet\Control\Class\{4d36e968-e325-11ce-bfc1-08002be10318}")) {
                if (classes == null) return;
                // only the lower cased vendor and device prefix is kept, for example
                // "pci\ven_10de&dev_2684", so any MatchingDeviceId that starts with it counts,
                // whatever subsystem or revision follows
                string id = Regex.Match(d.PnpId, @"PCI\\VEN_[0-9A-F]{4}&DEV_[0-9A-F]{4}", RegexOptions.IgnoreCase)
                                 .Value.ToLowerInvariant();
                if (id.Length == 0 && d.PnpId.LastIndexOf('\\') > 0) id = d.PnpId.Substring(0, d.PnpId.LastIndexOf('\\')).ToLowerInvariant();
                // only four character subkey names are tried, since adapter instance keys are
                // named this way; subkeys that cannot be opened are skipped, and the first match
                // fills the details and ends the loop
                foreach (var adapter in classes.GetSubKeyNames().Where(x => x.Length == 4)) {
                    RegistryKey k;
                    try { k = classes.OpenSubKey(adapter); } catch (Exception) { continue; }
                    if (k == null) continue;
                    using (k) {
                        string match = Convert.ToString(k.GetValue("MatchingDeviceId", "")).ToLowerInvariant();
                        if (id.Length == 0 || !match.StartsWith(id)) continue;
                        d.ClassKey = k.Name;
                        object qw = k.GetValue("HardwareInformation.qwMemorySize") ?? k.GetValue("HardwareInformation.MemorySize");
                        long bytes = 0;
                        // a QWORD comes back as long, a DWORD as int, and binary data is read as
                        // Int64 when it has at least eight bytes or as UInt32 when it has four to
                        // seven
                        if (qw is long) bytes = (long)qw;
                        else if (qw is int) bytes = (int)qw;
                        else if (qw is byte[] && ((byte[])qw).Length >= 4)
                            bytes = ((byte[])qw).Length >= 8 ? BitConverter.ToInt64((byte[])qw, 0) : BitConverter.ToUInt32((byte[])qw, 0);
                        // sizes are shown in whole MB, for example 8589934592 bytes / 1048576 =
                        // 8192 MB; zero or negative values leave MemorySize as it was, which is
                        // what lets nvidia-smi fill it later
                        if (bytes > 0) d.MemorySize = (bytes / 1048576) + " MB";
                        var bios = k.GetValue("HardwareInformation.BiosString");
                        // binary data is decoded as UTF-16 with trailing NULs removed, a multi
                        // string is joined with spaces, and any other type is converted with
                        // ToString
                        if (bios is byte[]) d.BiosVersion = Encoding.Unicode.GetString((byte[])bios).TrimEnd('\0').Trim();
                        else if (bios is string[]) d.BiosVersion = string.Join(" ", (string[])bios).Trim();
                        else if (bios != null) d.BiosVersion = Convert.ToString(bios).Trim();
                        if (d.Vendor == "NVIDIA") d.BiosVersion = NvBios(d.BiosVersion);
                        break;
                    }
                }
            }
        }

        // nvidia bios version as five dotted hex pairs
        private static string NvBios(string s) {
            // the first field must have exactly two hex digits and the other four one or two, so
            // "Version 94.4.71.0.d2" matches
            Match m = Regex.Match(s, @"([0-9a-fA-F]{2})\.([0-9a-fA-F]{1,2})\.([0-9a-fA-F]{1,2})\.([0-9a-fA-F]{1,2})\.([0-9a-fA-F]{1,2})");
            // each field is upper cased and padded to two digits, giving "94.04.71.00.D2"; without
            // a match the word "Version" is removed and the rest trimmed
            return m.Success ? string.Join(".", Enumerable.Range(1, 5).Select(i => m.Groups[i].Value.ToUpperInvariant().PadLeft(2, '0'))) : s.Replace("Version", "").Trim();
        }

        // which api runtimes are installed
        private static void Apis(GpuDetails d) {
            string sys = Environment.GetFolderPath(Environment.SpecialFolder.System);
            // these flags only check whether the runtime DLL is present in the System folder; CUDA
            // and PhysX are also limited to NVIDIA cards
            d.OpenCL = File.Exists(Path.Combine(sys, "OpenCL.dll"));
            d.Cuda = d.Vendor == "NVIDIA" && File.Exists(Path.Combine(sys, "nvcuda.dll"));
            d.Vulkan = File.Exists(Path.Combine(sys, "vulkan-1.dll"));
            d.PhysX = d.Vendor == "NVIDIA" && Directory.Exists(Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), @"NVIDIA Corporation\PhysX"));
        }

        // clocks, memory size, pcie link and resizable bar as reported by nvidia-smi
        private static void FromNvidiaSmi(GpuDetails d) {
            string exe = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "nvidia-smi.exe");
            if (!File.Exists(exe)) return;
            // column order matters: index 1 to 5 are the clocks, 6 total memory, 7 and 8 current
            // and max link generation, 9 and 10 current and max link width
            string res = Run(exe, "--query-gpu=pci.bus_id,clocks.gr,clocks.mem,clocks.max.gr,clocks.default_applications.gr,clocks.default_applications.mem,memory.total,pcie.link.gen.current,pcie.link.gen.max,pcie.link.width.current,pcie.link.width.max --format=csv,noheader,nounits");
            string first = res.Split('\n').FirstOrDefault() ?? "";
            string[] p = first.Split(',').Select(x => x.Trim()).ToArray();
            // only the first output line is read, and fewer than eleven fields, as with empty
            // output from a failed Run, leaves every field as it was
            if (p.Length < 11) return;
            d.GpuClock = Mhz(p[1]); d.MemClock = Mhz(p[2]); d.BoostClock = Mhz(p[3]);
            d.DefaultClock = Mhz(p[4]); d.DefaultMem = Mhz(p[5]);
            // official boost clock from the spec table first
            d.DefaultBoost = d.Spec != null ? d.Spec.BoostMHz + " MHz" : d.BoostClock;
            if (d.MemorySize.Length == 0 && p[6].Length > 0) d.MemorySize = p[6] + " MB";
            if (p[7].Length > 0) d.BusInterface = "PCIe x" + p[10] + " " + p[8] + ".0 @ x" + p[9] + " " + p[7] + ".0";
            string mem = Run(exe, "-q -d MEMORY");
            var b = Regex.Match(mem, @"BAR1 Memory Usage\s+Total\s+:\s+(\d+)");
            long total; long.TryParse(p[6], out total);
            // resizable BAR counts as enabled when BAR1 total is at least 90% of memory.total, for
            // example BAR1 8192 against 8192 MB gives Enabled, while 256 gives Disabled
            if (b.Success) d.ReBar = long.Parse(b.Groups[1].Value) >= total * 0.9 ? "Enabled" : "Disabled";
        }

        /// <summary>
        /// empty values and the literal "[N/A]" that nvidia-smi prints become empty strings;
        /// anything else gets " MHz"
        /// </summary>
        private static string Mhz(string v) { return v.Length > 0 && v != "[N/A]" ? v + " MHz" : ""; }

        public static string Run(string exe, string args) {
            try {
                var psi = new ProcessStartInfo(exe, args) { UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true };
                // output is read to the end before waiting, so a full pipe cannot block the child;
                // any exception, including a missing exe, returns an empty string
                using (var p = Process.Start(psi)) { string o = p.StandardOutput.ReadToEnd(); p.WaitForExit(10000); return o; }
            } catch (Exception) { return ""; }
        }

        // live readings, nvidia-smi when present or the
        // windows gpu performance counters for every other card
        public static List<Tuple<string, string>> Sensors(GpuDetails d) {
            var r = new List<Tuple<string, string>>();
            string exe = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "nvidia-smi.exe");
            if (d.Vendor == "NVIDIA" && File.Exists(exe)) {
                string res = Run(exe, "--query-gpu=clocks.gr,clocks.mem,temperature.gpu,fan.speed,memory.used,utilization.gpu,utilization.memory,power.draw,clocks_throttle_reasons.active --format=csv,noheader,nounits");
                // Split always yields at least one element, so First cannot throw; with empty
                // output the loop adds a single row with an empty value plus its unit
                string[] cols = res.Split('\n').First().Split(',').Select(x => x.Trim()).ToArray();
                string[] keys = { "GPU Clock", "Memory Clock", "GPU Temperature", "Fan Speed (%)", "Memory Used", "GPU Load", "Memory Controller Load", "Board Power Draw", "PerfCap Reason" };
                string[] unit = { " MHz", " MHz", " °C", " %", " MB", " %", " %", " W", "" };
                // keys and unit are parallel arrays in the order of the query columns, and the
                // loop stops at the shorter of keys and the returned columns
                for (int i = 0; i < keys.Length && i < cols.Length; i++) r.Add(Tuple.Create(keys[i], cols[i] + unit[i]));
                return r;
            }
            try {
                float load = 0f; long mem = 0;
                var eng = new PerformanceCounterCategory("GPU Engine");
                foreach (string inst in eng.GetInstanceNames().Where(i => i.Contains("engtype_3D")))
                    using (var c = new PerformanceCounter("GPU Engine", "Utilization Percentage", inst)) { c.NextValue(); System.Threading.Thread.Sleep(50); load += c.NextValue(); }
                var mcat = new PerformanceCounterCategory("GPU Adapter Memory");
                foreach (string inst in mcat.GetInstanceNames())
                    using (var c = new PerformanceCounter("GPU Adapter Memory", "Dedicated Usage", inst)) mem = Math.Max(mem, (long)c.NextValue());
                // the summed load is capped at 100 %, and memory is the largest dedicated usage of
                // any adapter instance converted from bytes to MB
                r.Add(Tuple.Create("GPU Load", Math.Min(100, (int)load) + " %"));
                r.Add(Tuple.Create("Memory Used", (mem / 1048576) + " MB"));
            } catch (Exception x) {
                // any counter failure, such as a missing category, replaces the readings with a
                // single row carrying the exception message
                r.Add(Tuple.Create("Sensors", "not available (" + x.Message + ")"));
            }
            return r;
        }
    }
}
