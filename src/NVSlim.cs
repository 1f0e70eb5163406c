/*
 * Looks up graphics drivers from the vendor's web services, describes the driver parts a user can
 * pick, and checks a selection against the dependencies inside an extracted driver package.
 * Catalog loads a product list (cached on disk), matches a card name to a product, and queries
 * drivers either by product ids or by device id; both answers go through FromAttributes into
 * DriverInfo, and Mirrors offers alternative download hosts. Components holds fixed part
 * descriptions; For fits them to a DriverPackage, and MissingHard and SoftWarnings judge the
 * chosen package names. Page is the base panel for wizard steps, with Ui moving work onto the
 * wizard's UI thread.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;

namespace NVSlim
{
/// <summary>
/// All state is static: the product list is loaded once per process and reused by Find, while each
/// driver query goes to the network again.
/// </summary>
internal static class Catalog
{
    private const string ProductsUrl = "https://www.nvidia.com/Download/API/lookupValueSearch.aspx?TypeID=3";
    private const string LookupUrl = "https://gfwsl.geforce.com/services_toolkit/services/com/nvidia/services/AjaxDriverService.php?func=DriverManualLookup";
    private const string DevidUrl = "https://gfwsl.geforce.com/nvidia_web_services/controller.gfeclientcontent.NG.php/com.nvidia.services.GFEClientContent_NG.getDispDrvrByDevid/";
    /// <summary>
    /// On-disk copy of the product list XML, refreshed when it is three or more days old.
    /// </summary>
    private static readonly string Cache = Path.Combine(Paths.AppData, "products.xml");
    /// <summary>
    /// Null until Products runs the first time; afterwards holds whatever list that run produced.
    /// </summary>
    private static List<Product> products;
    public static List<Product> Products()
    {
        // Once set, even to an empty list, the list is returned without reloading for the rest of
        // the process.
        if (products != null) return products;
        string raw = null;
        // Downloads only when the cache is missing or was last written at least three days ago; a
        // file written two days ago is used as it is.
        if (!File.Exists(Cache) || File.GetLastWriteTimeUtc(Cache) <= DateTime.UtcNow.AddDays(-3))
        {
            try
            {
                // If the request throws, raw stays null and the old cache, if any, is read below;
                // if only the write fails, the downloaded text is still used.
                raw = Http.Get(ProductsUrl);
                Directory.CreateDirectory(Paths.AppData);
                File.WriteAllText(Cache, raw);
            }
            catch (Exception e) { Log.Write("Product list not loaded: " + e.Message); }
        }
        // A stale cache is the fallback when the download failed; with no cache either, the list
        // ends up empty.
        if (raw == null && File.Exists(Cache)) raw = File.ReadAllText(Cache);
        var list = new List<Product>();
        if (raw != null)
        {
            var doc = new System.Xml.XmlDocument();
            doc.LoadXml(raw);
            // Each LookupValue with a Name and an integer Value becomes a product; a missing or
            // non-numeric ParentID gives Psid 0, which Drivers then leaves out of its query.
            foreach (System.Xml.XmlElement e in doc.SelectNodes("//LookupValue"))
            {
                var name = e.SelectSingleNode("Name");
                var val = e.SelectSingleNode("Value");
                if (name != null && val != null && int.TryParse(val.InnerText, out int pfid))
                {
                    int.TryParse(e.GetAttribute("ParentID"), out int psid);
                    list.Add(new Product { Name = name.InnerText.Trim(), Pfid = pfid, Psid = psid });
                }
            }
        }
        products = list;
        return list;
    }

    // "NVIDIA GeForce RTX 4090" and "GeForce RTX 4090" mean the same card.
    private static string Key(string name)
    {
        // Lowercases, drops one leading "nvidia " and turns doubled spaces into single ones, so "
        // NVIDIA  GeForce RTX 4090" becomes "geforce rtx 4090".
        var k = (name ?? "").Trim().ToLowerInvariant();
        if (k.StartsWith("nvidia ")) k = k.Substring(7);
        return k.Replace("  ", " ").Trim();
    }

    public static Product Find(string gpuName)
    {
        var k = Key(gpuName);
        // First product whose normalised name equals the normalised input; null when none matches
        // or the list is empty.
        return Products().FirstOrDefault(p => Key(p.Name) == k);
    }

    /// <summary>
    /// Builds the manual-lookup query from the product ids and the flags, each flag sent as 1 or 0,
    /// and count as the number of results; p must not be null.
    /// </summary>
    public static List<DriverInfo> Drivers(Product p, bool studio, bool dch, bool beta, int count)
    {
        var url = String.Concat(LookupUrl, "&pfid=", p.Pfid, p.Psid > 0 ? "&psid=" + p.Psid : "",
            "&osID=57&languageCode=1033&beta=", beta ? 1 : 0, "&isWHQL=0&dltype=-1&dch=", dch ? 1 : 0,
            "&upCRD=", studio ? 1 : 0, "&qnf=0&sort1=0&numberOfResults=", count);
        var list = new List<DriverInfo>();
        var json = Json.Parse(Http.Get(url));
        object ids;
        // An unparsed response, or one without an IDS array, yields an empty list rather than an
        // error.
        if (json == null || !json.TryGetValue("IDS", out ids) || !(ids is object[])) return list;
        foreach (var item in (object[])ids)
        {
            var entry = item as Dictionary<string, object>;
            if (entry == null || !entry.ContainsKey("downloadInfo")) continue;
            var attr = entry["downloadInfo"] as Dictionary<string, object>;
            // Entries whose downloadInfo does not report Success "1" are skipped.
            if (Json.Str(attr, "Success") != "1") continue;
            var d = FromAttributes(attr);
            // Entries without a version are dropped, and when beta is false any entry flagged beta
            // is dropped too, whatever the service returned.
            if (d != null && (beta || !d.Beta)) list.Add(d);
        }
        return list;
    }

    /// <summary>Latest driver for one device id; the DownloadURLAdmin link is used when the
    /// response has one.</summary>
    public static DriverInfo LatestForDevice(string deviceId, bool dch)
    {
        // The request is a JSON object built by concatenation, carrying the device id, the OS
        // build number, a laptop flag from Hardware.IsLaptop and the dch flag; the whole text is
        // escaped with Uri.EscapeDataString and appended to the lookup path.
        var os = Environment.OSVersion;
        var lookup = "{\"dIDa\":[\"" + deviceId + "_10DE\"],\"osC\":\"10.0\",\"osB\":\""
            + os.Version.Build + "\",\"is6\":\"1\",\"lg\":\"1033\",\"iLp\":\""
            + (Hardware.IsLaptop() ? 1 : 0)
            + "\",\"prvMd\":\"0\",\"gcV\":\"3.28.0.417\",\"gIsB\":\"0\",\"dch\":\""
            + (dch ? 1 : 0) + "\",\"upCRD\":\"0\",\"isCRD\":\"0\"}";
        var json = Json.Parse(Http.Get(DevidUrl + Uri.EscapeDataString(lookup)));
        object value;
        // Returns null when the response cannot be parsed or has no DriverAttributes object.
        if (json == null || !json.TryGetValue("DriverAttributes", out value)) return null;
        var attrs = value as Dictionary<string, object>;
        if (attrs == null) return null;
        var d = FromAttributes(attrs);
        var url = Json.Str(attrs, "DownloadURLAdmin");
        if (d != null && url.Length > 0) d.Url = url;
        return d;
    }

    /// <summary>
    /// Shared by Drivers and LatestForDevice; turns one attribute dictionary into a DriverInfo, or
    /// null when it has no version.
    /// </summary>
    private static DriverInfo FromAttributes(Dictionary<string, object> attrs)
    {
        var version = Json.Str(attrs, "Version");
        // An empty Version means no usable driver, and both callers skip a null result.
        if (version.Length == 0) return null;
        var title = Json.Str(attrs, "Name");
        var when = Json.Str(attrs, "ReleaseDateTime");
        DateTime dt;
        // First tries the exact form "weekday abbreviation, month abbreviation, day, comma,
        // four-digit year", then a general invariant-culture parse; if both fail the date is
        // DateTime.MinValue.
        if (!DateTime.TryParseExact(when, "ddd MMM d, yyyy", System.Globalization.CultureInfo.InvariantCulture, default(System.Globalization.DateTimeStyles), out dt)
            && !DateTime.TryParse(when, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.AdjustToUniversal, out dt))
            dt = DateTime.MinValue;
        // Flags are true only when the attribute is exactly "1"; Studio comes from the title text,
        // and Size stays the text the service sent.
        return new DriverInfo
        {
            Version = version,
            Title = title,
            Date = dt,
            Studio = title.IndexOf("Studio", StringComparison.OrdinalIgnoreCase) >= 0,
            Beta = Json.Str(attrs, "IsBeta") == "1",
            Whql = Json.Str(attrs, "IsWHQL") == "1",
            Dch = Json.Str(attrs, "IsDC") == "1",
            Size = Json.Str(attrs, "DownloadURLFileSize"),
            Url = Json.Str(attrs, "DownloadURL"),
            DetailsUrl = Json.Str(attrs, "DetailsURL"),
        };
    }

    /// <summary>NVIDIA download hosts offered as alternatives by Mirrors.</summary>
    public static readonly string[] Hosts = { "us.download.nvidia.com", "international.download.nvidia.com", "download.nvidia.com" };

    /// <summary>
    /// The given URL is always first; for a host ending in nvidia.com, one URL per other entry of
    /// Hosts follows with the same path and query over https, so a link on download.nvidia.com also
    /// yields its us. and international. variants.
    /// </summary>
    public static List<string> Mirrors(string url)
    {
        var list = new List<string> { url };
        Uri u;
        // A relative or unparseable URL, or another host, gets no alternatives.
        if (!Uri.TryCreate(url, UriKind.Absolute, out u) || !u.Host.EndsWith("nvidia.com", StringComparison.OrdinalIgnoreCase))
            return list;
        foreach (var h in Hosts)
            if (!String.Equals(h, u.Host, StringComparison.OrdinalIgnoreCase))
                list.Add("https://" + h + u.PathAndQuery);
        return list;
    }
}

internal sealed class ChipSpec
{
    public string Model, Chip, Process, Release, DieSize, Transistors, DirectX;
    public int Rops, Tmus, Shaders, BusWidth, BoostMHz;
    public double MemGbps;
    public string MemType;
    public bool RayTracing;
}

/// <summary>
/// One selectable driver part: its package names, help text and flags used for default selections,
/// plus Present and Size filled in by Components.For.
/// </summary>
internal sealed class Component
{
    public string Id, Title, Help;
    public string[] Packages;
    public bool Required, Recommended, LaptopRecommended, NvAppMinimal, VrNeeded;
    /// <summary>
    /// Defaults to true so parts stay listed when no package is known.
    /// </summary>
    public bool Present = true;
    public long Size;
    /// <summary>
    /// List controls that show items through ToString display the title.
    /// </summary>
    public override string ToString() { return Title; }
}

internal static class Components
{
    /// <summary>
    /// Id of the legacy control panel part, which has no packages and is detected by folder
    /// instead.
    /// </summary>
    public const string LegacyCpl = "legacycpl";

    /// <summary>
    /// Builds new instances on each call, so For can set Present and Size without touching lists
    /// other callers hold.
    /// </summary>
    public static List<Component> Known()
    {
        return new List<Component>
        {
            new Component { Id = "display", Title = "Display Driver",
                Packages = new[] { "Display.Driver" }, Required = true, Recommended = true, NvAppMinimal = true, VrNeeded = true,
                Help = "The graphics driver itself: kernel driver, DirectX, Vulkan, OpenGL, CUDA, NVENC/NVDEC, the NVIDIA Display Container service and nvidia-smi. Always installed." },
            new Component { Id = "hdaudio", Title = "HD Audio via HDMI",
                Packages = new[] { "HDAudio.Driver" }, Recommended = true, NvAppMinimal = true, VrNeeded = true,
                Help = "Sound over HDMI and DisplayPort (monitors, TVs, AV receivers, most VR headsets). Skip it only if no display plays audio." },
            new Component { Id = "physx", Title = "PhysX",
                Packages = new[] { "Display.PhysX" }, Recommended = true,
                Help = "GPU physics for older games (mostly 2008-2018). Games that ship their own PhysX runtime don't need it. Small and harmless." },
            new Component { Id = "msvcrt", Title = "Visual C++ Runtimes",
                Packages = new[] { "MSVCRuntime2019", "MSVCRuntime2017" }, Recommended = true, NvAppMinimal = true,
                Help = "Microsoft Visual C++ 2015-2022 runtime used by the NVIDIA App and PhysX. Usually installed anyway by other programs." },
            new Component { Id = "usbc", Title = "USB-C Driver",
                Packages = new[] { "USBC" }, Help = "Driver for the USB-C (VirtualLink) port of some RTX 20 cards. Not needed for USB-C on laptops or for DisplayPort over USB-C." },
            new Component { Id = "nvpcf", Title = "NV Platform Controllers",
                Packages = new[] { "NVPCF" }, LaptopRecommended = true,
                Help = "Should be used with laptops: Dynamic Boost and power sharing between CPU and GPU. Without it some laptops run the GPU at a lower power limit. Not needed on desktops." },
            new Component { Id = "nvapp", Title = "NVIDIA App",
                Packages = new[] { "Display.NvApp" }, NvAppMinimal = true,
                Help = "NVIDIA's settings app (successor of GeForce Experience and the Control Panel): 3D settings, display settings, driver updates, overlay. Needs the MessageBus and the container services." },
            new Component { Id = "messagebus", Title = "NV MessageBus",
                Packages = new[] { "Display.NvApp.MessageBus" }, NvAppMinimal = true,
                Help = "Communication between the NVIDIA App and its services. Required by the NVIDIA App." },
            new Component { Id = "cplbackend", Title = "Control Panel backend",
                Packages = new[] { "Display.NvApp.NvCPL" }, NvAppMinimal = true,
                Help = "nvxd*.dll plugins behind the 3D settings and display pages of the NVIDIA App (NVIDIA calls it Display.NvApp.NvCPL). It is not the legacy Control Panel window. Without it the NVIDIA App's \"Graphics\" and \"Display\" pages stay empty." },
            new Component { Id = "backend", Title = "NV Backend",
                Packages = new[] { "Display.NvApp.NvBackend" },
                Help = "Game scanning, optimal settings and driver-update checks of the NVIDIA App. NVIDIA's files make it require Telemetry; NVSlim drops that link if you deselect Telemetry." },
            new Component { Id = "shadowplay", Title = "ShadowPlay",
                Packages = new[] { "ShadowPlay" },
                Help = "Instant Replay, recording, the Alt+Z overlay, performance overlay and highlights. NVIDIA's files mark it as required by the NVIDIA App; without it the app runs, only recording and the overlay are gone." },
            new Component { Id = "vad", Title = "Virtual Audio Driver",
                Packages = new[] { "VirtualAudio.Driver" },
                Help = "Virtual audio device used by ShadowPlay to record game and microphone sound separately, and by NVIDIA Broadcast. Not needed without ShadowPlay." },
            new Component { Id = "dlisr", Title = "RTX Video (NvDLISR)",
                Packages = new[] { "NvDLISR" },
                Help = "NvDLISR: AI super resolution used by RTX Video and some NVIDIA App filters. NVIDIA's files mark it as required by the NVIDIA App; it is not needed to start it." },
            new Component { Id = "frameview", Title = "FrameView SDK",
                Packages = new[] { "FrameViewSdk" },
                Help = "Frame time and power measurement used by the NVIDIA App's statistics overlay. Not needed for games." },
            new Component { Id = "containers", Title = "NV Container",
                Packages = new[] { "NvContainer", "NvContainer.LocalSystem", "NvContainer.Session", "NvContainer.User", "NvContainer.AIUser", "NvPlugin.Watchdog" },
                Help = "Background services (NvContainerLocalSystem and friends) that host the NVIDIA App's plugins. Needed by the NVIDIA App; can be set to start only while the app is open (see Tweaks)." },
            new Component { Id = "telemetry", Title = "Telemetry",
                Packages = new[] { "NvTelemetry" },
                Help = "NVIDIA's usage and crash reporting client. NVIDIA's files make the NVIDIA App and its backend require it; NVSlim removes that requirement, nothing visible stops working." },
            new Component { Id = LegacyCpl, Title = "Legacy Control Panel",
                Packages = new string[0], Recommended = true,
                Help = "The classic Control Panel window (Store app inside the driver package). Since 610.47 NVIDIA no longer installs it; NVSlim can provision it with DISM after the driver install, without a Microsoft Store account." },
        };
    }

    /// <summary>
    /// A second catalogue with "amd-" ids and the same flags; For works only from Known.
    /// </summary>
    public static List<Component> KnownAmd()
    {
        return new List<Component>
        {
            new Component { Id = "amd-display", Title = "Display Driver",
                Packages = new[] { "amd-display" }, Required = true, Recommended = true, NvAppMinimal = true,
                Help = "The Radeon graphics driver: kernel driver, DirectX, Vulkan, OpenGL, OpenCL, AMF video encoder. Always installed. Without \"AMD Software\" it is installed with Windows' pnputil, like a driver-only install." },
            new Component { Id = "amd-hdmiaudio", Title = "HD Audio via HDMI",
                Packages = new[] { "amd-hdmiaudio" }, Recommended = true, NvAppMinimal = true,
                Help = "Sound over HDMI and DisplayPort from the Radeon card." },
            new Component { Id = "amd-ucsi", Title = "USB-C Driver (UCSI)",
                Packages = new[] { "amd-ucsi" }, Recommended = true,
                Help = "USB Type-C port controller of Radeon cards that have a USB-C output. Small." },
            new Component { Id = "amd-app", Title = "AMD Software: Adrenalin",
                Packages = new[] { "amd-app" }, NvAppMinimal = true,
                Help = "AMD's settings app (Adrenalin) with overlay, recording (ReLive), FSR/Anti-Lag settings and driver updates, installed by AMD's own setup. About 250 MB. Without it you get a driver-only install." },
            new Component { Id = "amd-acp", Title = "Audio CoProcessor drivers",
                Packages = new[] { "amd-acp" }, LaptopRecommended = true,
                Help = "Microphone, speaker and Bluetooth audio drivers of Ryzen APUs (laptops, handhelds). Not used by desktop graphics cards." },
            new Component { Id = "amd-hdabus", Title = "HD Audio Controller",
                Packages = new[] { "amd-hdabus" }, LaptopRecommended = true,
                Help = "AMD's own HD Audio bus driver for APUs. Windows' built-in driver works too." },
            new Component { Id = "amd-camera", Title = "Camera (ISP) drivers",
                Packages = new[] { "amd-camera" }, LaptopRecommended = true,
                Help = "Image processor and camera sensor drivers of Ryzen AI laptops." },
            new Component { Id = "amd-npu", Title = "Ryzen AI NPU drivers",
                Packages = new[] { "amd-npu" },
                Help = "Neural processing unit drivers of Ryzen AI processors. About 490 MB; only for Ryzen AI laptops and desktops." },
            new Component { Id = "amd-ryzenmaster", Title = "Ryzen Master SDK",
                Packages = new[] { "amd-ryzenmaster" },
                Help = "Lets Adrenalin show and tune Ryzen CPU settings. Not needed for graphics." },
            new Component { Id = "amd-auep", Title = "User Experience Program (Telemetry)",
                Packages = new[] { "amd-auep" },
                Help = "AMD's usage data collection. Nothing stops working without it." },
        };
    }

    /// <summary>
    /// Package edges from the package files that the selection may break: IsSoft makes MissingHard
    /// ignore them, and SoftWarnings turns them into messages using Effect.
    /// </summary>
    public static readonly SoftDependency[] Soft = new[]
    {
        new SoftDependency { From = "Display.NvApp", To = "NvTelemetry", Effect = "nothing visible" },
        new SoftDependency { From = "Display.NvApp.NvBackend", To = "NvTelemetry", Effect = "nothing visible" },
        new SoftDependency { From = "Display.NvApp", To = "ShadowPlay", Effect = "recording, Instant Replay and the overlay are unavailable" },
        new SoftDependency { From = "Display.NvApp", To = "NvDLISR", Effect = "RTX Video and AI filters are unavailable" },
        new SoftDependency { From = "Display.NvApp", To = "Display.NvApp.NvCPL", Effect = "the Graphics and Display pages of the NVIDIA App stay empty" },
        new SoftDependency { From = "Display.NvApp", To = "Display.NvApp.NvBackend", Effect = "game optimization and update checks are unavailable" },
        new SoftDependency { From = "Display.NvApp", To = "VirtualAudio.Driver", Effect = "separate microphone tracks in recordings are unavailable" },
    };

    public static bool IsSoft(string from, string to)
    {
        // Case-insensitive match on both package names.
        return Soft.Any(s => String.Equals(s.From, from, StringComparison.OrdinalIgnoreCase)
            && String.Equals(s.To, to, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Marks each known part present or absent in pkg, sizes it, and appends parts for packages not
    /// named in Known; with a null pkg every known part is returned unchanged, including the legacy
    /// panel.
    /// </summary>
    public static List<Component> For(DriverPackage pkg)
    {
        var list = Known();
        // Anything NVIDIA ships that we don't know is added automatically, selected by default.
        var known = new HashSet<string>(list.SelectMany(c => c.Packages), StringComparer.OrdinalIgnoreCase);
        foreach (var c in list)
        {
            if (c.Id == LegacyCpl)
            {
                // The legacy panel counts as present only when the Display.Driver\NVCPL folder
                // exists; its size is that folder tree.
                c.Present = pkg != null && Directory.Exists(pkg.Path(@"Display.Driver\NVCPL"));
                if (c.Present) c.Size = Paths.TreeSize(pkg.Path(@"Display.Driver\NVCPL"));
            }
            else if (pkg != null)
            {
                // A part is present when at least one of its package names is in the package;
                // missing names are ignored.
                var found = c.Packages.Select(pkg.Get).Where(p => p != null).ToList();
                c.Present = found.Count > 0;
                // Sizes the distinct folders holding the found packages' .nvi files, so two
                // packages in one folder are counted once.
                c.Size = found.Select(p => System.IO.Path.GetDirectoryName(pkg.Path(p.NviFile))).Distinct().Sum(d => Paths.TreeSize(d));
            }
        }
        // Names starting with "${{" are skipped; every other unknown package becomes its own part,
        // recommended, with the id "pkg:" plus its name.
        if (pkg != null)
            foreach (var p in pkg.Packages.Where(p => !known.Contains(p.Name) && !p.Name.StartsWith("${{")))
                list.Add(new Component
                {
                    Id = "pkg:" + p.Name,
                    Title = p.Title + " (" + p.Name + ")",
                    Packages = new[] { p.Name },
                    Recommended = true,
                    Help = "A part NVSlim doesn't know yet (new in this driver). Kept by default so the driver works as NVIDIA intends.",
                    Size = Paths.TreeSize(System.IO.Path.GetDirectoryName(pkg.Path(p.NviFile))),
                });
        // Drops absent parts, except when no package is given.
        return list.Where(c => c.Present || pkg == null).ToList();
    }

    /// <summary>Hard package dependencies that are missing for the current selection.</summary>
    public static Dictionary<string, string> MissingHard(DriverPackage pkg, HashSet<string> selected)
    {
        // Keys are case-insensitive; a null package means nothing can be checked and the result is
        // empty.
        var missing = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        if (pkg == null) return missing;
        // Breadth-first walk from the selected names through Requires and Installs, so
        // dependencies of added dependencies are found too.
        var queue = new Queue<string>(selected);
        var all = new HashSet<string>(selected, StringComparer.OrdinalIgnoreCase);
        while (queue.Count > 0)
        {
            var name = queue.Dequeue();
            var p = pkg.Get(name);
            if (p == null) continue;
            foreach (var d in p.Requires.Concat(p.Installs))
            {
                // Skips names already selected or found, edges listed in Soft, and names the
                // package does not contain.
                if (all.Contains(d) || IsSoft(p.Name, d) || pkg.Get(d) == null) continue;
                all.Add(d);
                // Records the first package that pulled the name in: if Display.NvApp listed
                // Display.NvApp.MessageBus in Requires and only Display.NvApp were selected, the
                // entry would read "required by Display.NvApp", and MessageBus's own needs would
                // be checked next.
                missing[d] = "required by " + p.Name;
                queue.Enqueue(d);
            }
        }
        return missing;
    }

    /// <summary>
    /// One message per soft edge whose source is selected, whose target is not, and whose target is
    /// in the package; with Display.NvApp chosen and ShadowPlay not, the message is "Without
    /// ShadowPlay: recording, Instant Replay and the overlay are unavailable.".
    /// </summary>
    public static List<string> SoftWarnings(DriverPackage pkg, HashSet<string> selected)
    {
        var list = new List<string>();
        if (pkg == null) return list;
        foreach (var s in Soft)
            if (selected.Contains(s.From) && !selected.Contains(s.To) && pkg.Get(s.To) != null)
                list.Add("Without " + s.To + ": " + s.Effect + ".");
        return list;
    }
}

/// <summary>
/// Base panel for one wizard step; all pages share the wizard W and the options O they are built
/// with.
/// </summary>
internal abstract class Page : Panel
{
    protected readonly Wizard W;
    protected readonly BuildOptions O;
    public abstract string Title { get; }
    public virtual bool ShowBack { get { return true; } }
    public virtual bool ShowNext { get { return true; } }
    protected Page(Wizard w, BuildOptions o) { W = w; O = o; BackColor = Theme.Page; Font = Theme.Body; }
    public virtual void Activate() { }
    /// <summary>
    /// The base accepts unconditionally; pages override it to check or store their input.
    /// </summary>
    public virtual bool Commit() { return true; }
    /// <summary>
    /// Places a control at fixed coordinates, adds it to the page and returns it typed for further
    /// setup.
    /// </summary>
    protected T Add<T>(T c, int x, int y, int w, int h) where T : Control { c.SetBounds(x, y, w, h); Controls.Add(c); return c; }
    /// <summary>
    /// Height is fixed at 16 and AutoSize is off, so long text is clipped to the width; UseMnemonic
    /// is off so an ampersand shows as written.
    /// </summary>
    protected Label Label(string text, int x, int y, int w, bool bold = false, bool grey = false) { return Add(new Label { Text = text, AutoSize = false, Font = bold ? Theme.Bold : Theme.Body, ForeColor = grey ? Theme.Grey : Theme.Text, UseMnemonic = false }, x, y, w, 16); }
    protected LinkLabel Link(string text, int x, int y) { var l = new LinkLabel { Text = text, AutoSize = true, LinkColor = Theme.Link, ActiveLinkColor = Theme.Link, Location = new Point(x, y) }; Controls.Add(l); return l; }
    /// <summary>
    /// BeginInvoke needs a window handle, so before the wizard's handle exists the action waits for
    /// HandleCreated and then runs on the UI thread.
    /// </summary>
    protected void Ui(Action a) { if (W.IsHandleCreated) W.BeginInvoke(a); else W.HandleCreated += (s, e) => W.BeginInvoke(a); }
}

}
