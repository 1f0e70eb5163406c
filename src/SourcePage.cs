/*
 * Builds the wizard page that decides where the driver comes from and writes that choice into the
 * shared options object when the page commits. On first activation it detects GPUs on a background
 * thread and picks one. ShowGpu then fills the status labels and calls Reload. Reload queries the
 * AMD or NVIDIA catalog on another background thread and fills the best-driver label and the
 * version list. A counter drops results from lookups that a newer Reload has replaced, and Commit
 * maps the radio buttons to a source string and refuses to advance when that source is incomplete.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;

namespace NVSlim
{
    // Where the driver comes from: best for hardware, manual pick, local files
    sealed class SourcePage : Page
    {
        readonly Label hw = new Label();
        readonly LinkLabel pick = new LinkLabel();
        /// <summary>
        /// GPUs from the latest detection; the Change GPU menu is built from this list each time it
        /// opens.
        /// </summary>
        List<Gpu> gpus = new List<Gpu>();
        readonly Label drvVer = new Label();
        readonly Label dch = new Label();
        readonly Label x64 = new Label();
        readonly Label mobile = new Label();
        readonly Label studioNow = new Label();
        readonly RadioButton rBest = new RadioButton { Text = "Install best driver for my hardware", AutoSize = true };
        readonly Label best = new Label { ForeColor = Theme.Grey, AutoEllipsis = true, UseMnemonic = false };
        readonly RadioButton rManual = new RadioButton { Text = "Manually select a driver version", AutoSize = true };
        readonly CheckBox showAll = new CheckBox { Text = "Show all versions", AutoSize = true };
        readonly ComboBox versions = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Name = "versions" };
        readonly RadioButton rFile = new RadioButton { Text = "Use driver files on disk", AutoSize = true };
        readonly TextBox file = new TextBox { Name = "driverFile" };
        readonly RadioButton rFolder = new RadioButton { Text = "Use an unpacked driver folder", AutoSize = true };
        readonly TextBox folder = new TextBox { Name = "driverFolder" };
        readonly CheckBox studio = new CheckBox { Text = "Studio driver", AutoSize = true };
        readonly CheckBox cdn = new CheckBox { Text = "Bypass Cloudflare CDN (use other NVIDIA download hosts if one is blocked)", AutoSize = true };
        readonly CheckBox periodic = new CheckBox { Text = "Periodically check for driver updates in background", AutoSize = true };

        /// <summary>
        /// Kept in the same order as the versions combo items, since Reload adds one item per
        /// entry, so a combo index can be used directly as an index into this list.
        /// </summary>
        List<DriverInfo> list = new List<DriverInfo>();
        bool laptop;
        DriverInfo bestDriver;
        /// <summary>
        /// Bumped by each Reload and captured by its worker. If Reload runs twice quickly (ids 1
        /// and 2), the first result arrives with id 1 while the field holds 2, so it is ignored.
        /// </summary>
        int loadId;
        /// <summary>
        /// Detection runs automatically only on the first Activate; Rescan and Advanced call Detect
        /// directly.
        /// </summary>
        bool started;

        public override string Title { get { return "Select Driver Version To Install"; } }
        public override bool ShowBack { get { return false; } }

        /// <summary>
        /// Adds a bold caption and then the value label to a row; gap is the right margin after the
        /// value, which separates it from the next pair.
        /// </summary>
        static void Pair(FlowLayoutPanel row, string caption, Label value, int gap)
        {
            row.Controls.Add(new Label { Text = caption, Font = Theme.Bold, AutoSize = true, Margin = new Padding(0, 0, 6, 0), UseMnemonic = false });
            value.AutoSize = true; value.UseMnemonic = false; value.Margin = new Padding(0, 0, gap, 0);
            row.Controls.Add(value);
        }

        public SourcePage(Wizard w, BuildOptions o) : base(w, o)
        {
            var hardwareRow = Add(new FlowLayoutPanel { WrapContents = false, BackColor = Theme.Page }, 12, 18, 530, 20);
            var driverRow = Add(new FlowLayoutPanel { WrapContents = false, BackColor = Theme.Page }, 12, 42, 530, 20);
            Pair(hardwareRow, "Graphics Hardware:", hw, 12);
            pick.Text = "Change GPU..."; pick.AutoSize = true; pick.Visible = false;
            pick.Margin = new Padding(0);
            // Lists every detected GPU with its PCI id and driver state, ticks the current one and
            // switches to a GPU when it is clicked, which also reloads the driver list.
            // Each click replaces the menu shown by the one before, which is disposed then.
            ContextMenuStrip menu = null;
            pick.LinkClicked += delegate
            {
                if (menu != null) menu.Dispose();
                menu = new ContextMenuStrip();
                foreach (var g in gpus)
                {
                    var item = new ToolStripMenuItem(g.Name + "  [" + g.PciId + "]  " + (g.DriverVersion.Length > 0 ? "driver " + g.DriverVersion : "no driver"));
                    // Only the very instance held in W.Gpu is ticked.
                    item.Checked = g == W.Gpu;
                    item.Click += delegate { ShowGpu(g); };
                    menu.Items.Add(item);
                }
                menu.Show(pick, new Point(0, pick.Height));
            };
            hardwareRow.Controls.Add(pick);
            var rescan = new LinkLabel { Text = "Rescan", AutoSize = true, Margin = new Padding(8, 0, 0, 0) };
            rescan.LinkClicked += delegate { Detect(); };
            hardwareRow.Controls.Add(rescan);

            Pair(driverRow, "Current Driver:", drvVer, 18);
            Pair(driverRow, "DCH:", dch, 14);
            Pair(driverRow, "64-Bit:", x64, 14);
            Pair(driverRow, "Mobile:", mobile, 14);
            Pair(driverRow, "Studio:", studioNow, 0);

            file.AccessibleName = "Driver file";
            folder.AccessibleName = "Driver folder";
            versions.AccessibleName = "Driver version";

            Add(rBest, 18, 85, 210, 20);
            Add(best, 230, 88, 316, 16);

            Add(rManual, 18, 121, 220, 20);
            Add(showAll, 290, 121, 140, 20);
            Add(versions, 34, 141, 334, 22);
            var whats = Link("What's new", 374, 144);
            Add(studio, 450, 143, 100, 20);

            Add(rFile, 18, 182, 220, 20);
            Add(file, 34, 202, 352, 22);
            var browseFile = Add(Theme.BigButton("Browse..."), 390, 201, 72, 24);

            Add(rFolder, 18, 240, 220, 20);
            Add(folder, 34, 260, 352, 22);
            var browseFolder = Add(Theme.BigButton("Browse..."), 390, 259, 72, 24);

            Add(cdn, 18, 300, 520, 20);

            var advanced = Link("Advanced...", 18, 328);
            var info = Link("GPU Info...", 100, 328);
            var vram = Link("VRAM Test...", 180, 328);
            vram.LinkClicked += delegate { MemTest.Start(this); };
            info.LinkClicked += delegate { GpuZForm.ShowFor(W); };

            Add(periodic, 18, 477, 300, 20);
            Label("(daily, notification only)", 312, 480, 200, false, true);

            // A saved source of "update" also selects the best-driver option; a source matching
            // none of these leaves every radio unchecked.
            rBest.Checked = o.Source == "best" || o.Source == "update";
            rManual.Checked = o.Source == "specific";
            rFile.Checked = o.Source == "file";
            rFolder.Checked = o.Source == "folder";
            if (o.Source == "file") file.Text = o.File;
            if (o.Source == "folder") folder.Text = o.File;
            studio.Checked = o.Studio;
            cdn.Checked = o.OtherMirrors;
            // If reading the updater state throws, the box stays unchecked; the handler is
            // attached afterwards, so setting the initial value does not call Enable.
            try { periodic.Checked = Updater.Enabled; } catch (Exception) { }
            periodic.CheckedChanged += delegate
            {
                // On failure the error is shown, but the checkbox keeps its new state.
                try { Updater.Enable(periodic.Checked); }
                catch (Exception ex) { MessageBox.Show(this, ex.Message, "NVSlim"); }
            };
            // Both boxes are lookup filters, so changing either reruns the catalog query.
            showAll.CheckedChanged += delegate { Reload(); };
            studio.CheckedChanged += delegate { Reload(); };
            versions.SelectionChangeCommitted += delegate { rManual.Checked = true; };
            whats.LinkClicked += delegate
            {
                var d = Selected();
                if (d != null && d.DetailsUrl.Length > 0) Process.Start(d.DetailsUrl);
            };
            browseFile.Click += delegate { var f = Wizard.Browse(this, file.Text, false, "NVIDIA or AMD driver (*.exe)|*.exe"); if (f != null) { file.Text = f; rFile.Checked = true; } };
            // Files dragged over the page are accepted as a copy; anything else is refused.
            DragEventHandler enter = delegate (object s, DragEventArgs e) { e.Effect = e.Data.GetDataPresent(DataFormats.FileDrop) ? DragDropEffects.Copy : DragDropEffects.None; };
            // Only the first dropped path is used: a directory fills the folder box, an .exe fills
            // the file box and anything else is ignored.
            DragEventHandler drop = delegate (object s, DragEventArgs e)
            {
                var p = e.Data.GetData(DataFormats.FileDrop) as string[];
                if (p == null || p.Length == 0) return;
                if (Directory.Exists(p[0])) { folder.Text = p[0]; rFolder.Checked = true; }
                else if (p[0].EndsWith(".exe", StringComparison.OrdinalIgnoreCase)) { file.Text = p[0]; rFile.Checked = true; }
            };
            // Declared first as null so the delegate can call itself, then walks the page and
            // every child control that exists now; controls added later do not get drop handling.
            Action<Control> allow = null;
            allow = delegate (Control c)
            {
                c.AllowDrop = true; c.DragEnter += enter; c.DragDrop += drop;
                foreach (Control ch in c.Controls) allow(ch);
            };
            allow(this);
            browseFolder.Click += delegate { var f = Wizard.Browse(this, folder.Text, true, null); if (f != null) { folder.Text = f; rFolder.Checked = true; } };
            // Typing selects the matching source, but clearing the box does not change the
            // selection.
            file.TextChanged += delegate { if (file.Text.Length > 0) rFile.Checked = true; };
            folder.TextChanged += delegate { if (folder.Text.Length > 0) rFolder.Checked = true; };
            // Advanced may change the PCI id or product, so hardware is detected again when it
            // returns true.
            advanced.LinkClicked += delegate { if (Advanced.Show(this, O)) Detect(); };
        }

        public override void Activate()
        {
            if (started) return;
            started = true;
            Detect();
        }

        /// <summary>
        /// Runs the hardware queries off the UI thread, then applies the results through Ui. A
        /// manual PCI id wins. Otherwise the first non-integrated GPU with no driver installed is
        /// chosen, falling back to the first GPU or null. For example, with an integrated GPU that
        /// has a driver and a discrete one without, the discrete one is picked. The picker appears
        /// only when more than one GPU was found and no manual id is set.
        /// </summary>
        void Detect()
        {
            hw.Text = "detecting...";
            new Thread(delegate ()
            {
                var g = Hardware.Gpus(false);
                var laptop = Hardware.IsLaptop();
                var chosen = O.PciId.Length > 0 ? Hardware.Manual(O.PciId) : (g.FirstOrDefault(x => x.DriverVersion.Length == 0 && !Hardware.IsIntegrated(x)) ?? g.FirstOrDefault());
                Ui(delegate { gpus = g; this.laptop = laptop; pick.Visible = g.Count > 1 && O.PciId.Length == 0; ShowGpu(chosen); });
            }) { IsBackground = true }.Start();
        }

        /// <summary>
        /// Vendor is updated only for a non-null GPU, so with no GPU the previous vendor stays in
        /// effect for Reload. Studio is disabled for AMD, and DCH always reads Yes for AMD.
        /// </summary>
        void ShowGpu(Gpu g)
        {
            W.Gpu = g;
            if (g != null) O.Vendor = g.Vendor;
            studio.Enabled = g == null || !g.IsAmd;
            bool has = g != null && g.DriverVersion.Length > 0;
            // A manual GPU shows the saved product name, or "PCI device" when none is set.
            if (g == null) hw.Text = "No NVIDIA or AMD GPU found (use Advanced... to build for another PC)";
            else hw.Text = (g.Manual ? (O.Product.Length > 0 ? O.Product : "PCI device") : g.Name) + " (" + g.DeviceId + ")";
            drvVer.Text = has ? g.DriverVersion : "none";
            dch.Text = has ? ((g.IsAmd || IsDchInstalled()) ? "Yes" : "No") : "-";
            x64.Text = Environment.Is64BitOperatingSystem ? "Yes" : "No";
            mobile.Text = laptop ? "Yes" : "No";
            studioNow.Text = has && !g.IsAmd ? StudioInstalled() : "-";
            Reload();
        }

        /// <summary>
        /// DCH is inferred from the absence of nvlddmkm.sys in the system drivers folder; it is
        /// only consulted when a driver is installed.
        /// </summary>
        static bool IsDchInstalled()
        {
            return !File.Exists(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "drivers\\nvlddmkm.sys"));
        }

        /// <summary>
        /// A CustomerType value of 2 means Yes, a missing key or any other value means No, and a
        /// registry error gives "?".
        /// </summary>
        static string StudioInstalled()
        {
            try
            {
                using (var k = Microsoft.Win32.Registry.LocalMachine.OpenSubKey("SOFTWARE\\NVIDIA Corporation\\Global\\NVTweak"))
                    return k != null && Convert.ToInt32(k.GetValue("CustomerType", 0)) == 2 ? "Yes" : "No";
            }
            catch (Exception) { return "?"; }
        }

        /// <summary>
        /// The control and option values are copied before the thread starts, so the worker reads
        /// only these copies, except for O.Vendor.
        /// </summary>
        void Reload()
        {
            var g = W.Gpu;
            var prodName = O.Product;
            var wantStudio = studio.Checked;
            var all = showAll.Checked;
            var wantDch = O.Dch;
            var beta = O.Beta;
            var id = ++loadId;
            best.Text = "(looking up...)";
            versions.Items.Clear();
            new Thread(delegate ()
            {
                var found = new List<DriverInfo>();
                DriverInfo top = null;
                string error = null, matched = null;
                try
                {
                    // The AMD catalog is used for an AMD GPU, or when no GPU exists and the vendor
                    // is amd. It gets the real GPU name unless the GPU is manual (then the
                    // product), and a device id only for an AMD GPU. Beta drivers are removed
                    // unless show-all or beta is on.
                    if ((g != null && g.IsAmd) || (g == null && O.Vendor == "amd"))
                    {
                        found = AmdCatalog.Drivers(g != null && !g.Manual ? g.Name : prodName, g != null && g.IsAmd ? g.DeviceId : null, all || beta);
                        if (!all && !beta) found = found.Where(x => !x.Beta).ToList();
                        top = found.FirstOrDefault();
                    }
                    else
                    {
                        // For NVIDIA, the product is matched by exact name when the GPU is manual
                        // or absent, otherwise by GPU name through Catalog.Find. Up to 100 drivers
                        // are requested with show-all and 20 without. If none are found and Studio
                        // is off, the latest driver for the device id becomes the best choice.
                        Product p = prodName.Length > 0 && (g == null || g.Manual) ? Catalog.Products().FirstOrDefault(x => x.Name == prodName) : null;
                        if (p == null && g != null && !g.Manual) p = Catalog.Find(g.Name);
                        if (p != null)
                        {
                            found = Catalog.Drivers(p, wantStudio, wantDch, beta || all, all ? 100 : 20);
                            matched = p.Name;
                        }
                        if (found.Count > 0) top = found[0];
                        else if (g != null && !wantStudio) top = Catalog.LatestForDevice(g.DeviceId, wantDch);
                    }
                }
                catch (Exception ex) { error = ex.Message; }
                Ui(delegate
                {
                    // A newer Reload has started since this one, so its results are discarded.
                    if (id != loadId) return;
                    list = found;
                    bestDriver = top;
                    // Remembers the catalog product matched for a manual GPU, but only when no
                    // product name was set.
                    if (matched != null && O.Product.Length == 0 && g != null && g.Manual) O.Product = matched;
                    best.Text = error != null ? "(lookup failed: " + error + ")"
                              : top != null ? FileName(top) : "(no driver found)";
                    // Each item reads version, then Adrenalin (with Optional for beta) for AMD
                    // titles or the driver kind, then WHQL if certified, then the date if known,
                    // then the size.
                    foreach (var d in found) versions.Items.Add(d.Version + "   " + (d.Title.StartsWith("AMD") ? "Adrenalin" + (d.Beta ? " Optional" : "") : d.Kind) + (d.Whql ? " WHQL" : "")
                        + (d.Date > DateTime.MinValue ? "   " + d.Date.ToString("yyyy-MM-dd") : "") + "   " + d.Size);
                    // The saved version is reselected only when the saved source was a manual
                    // pick.
                    int i = found.FindIndex(x => x.Version == O.Version);
                    if (i >= 0 && O.Source == "specific") versions.SelectedIndex = i;
                });
            }) { IsBackground = true }.Start();
        }

        /// <summary>
        /// Uses the URL's last path segment without its extension, so a URL ending in /driver-x.exe
        /// gives "driver-x", and falls back to the version when that is empty.
        /// </summary>
        static string FileName(DriverInfo d)
        {
            var n = Path.GetFileNameWithoutExtension(new Uri(d.Url).LocalPath);
            return n.Length > 0 ? n : d.Version;
        }

        DriverInfo Selected()
        {
            // A manual pick with a selection wins; otherwise the best driver is used, which may be
            // null.
            if (rManual.Checked && versions.SelectedIndex >= 0) return list[versions.SelectedIndex];
            return bestDriver;
        }

        public override bool Commit()
        {
            // The options are written before validation, so a rejected Commit still leaves them
            // updated. Studio is saved only while enabled, so it is always false for AMD. The
            // vendor comes from the archive when the file exists, or from the folder contents.
            O.Source = rBest.Checked ? "best" : rManual.Checked ? "specific" : rFile.Checked ? "file" : "folder";
            O.Version = rManual.Checked && versions.SelectedIndex >= 0 ? list[versions.SelectedIndex].Version : "";
            O.File = rFile.Checked ? file.Text.Trim() : rFolder.Checked ? folder.Text.Trim() : "";
            O.Studio = studio.Checked && studio.Enabled;
            O.OtherMirrors = cdn.Checked;
            if (rFile.Checked && File.Exists(O.File)) O.Vendor = Unpacker.IsAmdArchive(O.File) ? "amd" : "nvidia";
            if (rFolder.Checked) O.Vendor = AmdPackage.IsAmd(O.File) ? "amd" : "nvidia";
            if (rManual.Checked && O.Version.Length == 0) { MessageBox.Show(this, "Please select a driver version.", "NVSlim"); return false; }
            if (rFile.Checked && !File.Exists(O.File)) { MessageBox.Show(this, "Driver file not found.", "NVSlim"); return false; }
            // A folder is accepted if it has setup.cfg or is recognised as an AMD package.
            if (rFolder.Checked && !File.Exists(Path.Combine(O.File, "setup.cfg")) && !AmdPackage.IsAmd(O.File))
            { MessageBox.Show(this, "That folder is not an unpacked NVIDIA or AMD driver.", "NVSlim"); return false; }
            if (rBest.Checked && bestDriver == null) { MessageBox.Show(this, "No driver found for this hardware yet. Use Advanced... to enter a PCI ID or product, or use driver files on disk.", "NVSlim"); return false; }
            return true;
        }
    }
}
