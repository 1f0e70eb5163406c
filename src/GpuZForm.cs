/*
 * Shows the graphics card details window: a grid of caption and value labels filled from one
 * GpuDetails of GpuInfo.All, its ChipSpec and the card's name from the PCI ID list, plus a sensor
 * grid that a two-second timer refreshes from GpuInfo.Sensors. Cards are read and sensors polled on
 * pool threads, and results come back through BeginInvoke, so slow WMI or nvidia-smi calls never
 * freeze the window. A combo picks the card when there are several; with none the window says so.
 * RunAlone makes the window the whole program (--gpuinfo), ShowFor opens it over the wizard.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Windows.Forms;

namespace NVSlim
{
    internal sealed class GpuZForm : Form
    {
        /// <summary>
        /// Sensor slots made up front: nvidia-smi gives nine readings, the Windows counters two.
        /// </summary>
        private const int SensorSlots = 10;

        private readonly ComboBox pick = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList };
        private readonly Label status = new Label { AutoSize = false, Font = Theme.Bold, UseMnemonic = false };
        private readonly Panel grid = new Panel { Visible = false };
        /// <summary>
        /// Each detail value label with the function that gives its text for a card, its spec (may
        /// be null) and its PCI ID list name.
        /// </summary>
        private readonly List<Tuple<Label, Func<GpuDetails, ChipSpec, string, string>>> cells = new List<Tuple<Label, Func<GpuDetails, ChipSpec, string, string>>>();
        private readonly List<Label[]> sensors = new List<Label[]>();
        private readonly System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer { Interval = 2000 };
        private List<GpuDetails> cards = new List<GpuDetails>();
        private List<string> pciNames = new List<string>();
        /// <summary>
        /// Set while a sensor read runs, so a slow read makes the next ticks skip instead of piling up.
        /// </summary>
        private int reading;
        /// <summary>
        /// Grid row the next cell goes on, and whether its left half is already taken.
        /// </summary>
        private int row;
        private bool cellRight;

        /// <summary>
        /// The window as the whole program: returns when it is closed.
        /// </summary>
        public static void RunAlone()
        {
            Application.Run(new GpuZForm { StartPosition = FormStartPosition.CenterScreen });
        }

        /// <summary>
        /// Opens the window beside the wizard without blocking it; it is disposed when closed.
        /// </summary>
        public static void ShowFor(IWin32Window owner)
        {
            new GpuZForm { StartPosition = FormStartPosition.CenterScreen }.Show(owner);
        }

        private GpuZForm()
        {
            Text = "GPU Info - NVSlim";
            Font = Theme.Body;
            BackColor = Theme.Page;
            ForeColor = Theme.Text;
            AutoScaleMode = AutoScaleMode.None;
            FormBorderStyle = FormBorderStyle.FixedSingle;
            MaximizeBox = false;
            ClientSize = new Size(560, 648);
            try { Icon = Icon.ExtractAssociatedIcon(Paths.Exe); }
            catch (Exception) { }

            status.Text = "Reading graphics cards...";
            status.SetBounds(12, 14, 536, 20);
            pick.SetBounds(12, 12, 536, 24);
            pick.Visible = false;
            pick.SelectedIndexChanged += delegate { ShowCard(); };
            grid.SetBounds(0, 44, 560, 556);

            // Two cells per row, or one wide cell; the value texts follow the order of GpuDetails.
            Cell("Name", true, (d, s, p) => d.Name);
            Cell("PCI ID Name", true, (d, s, p) => p);
            Cell("GPU", false, (d, s, p) => s == null ? "" : s.Chip); Cell("Revision", false, (d, s, p) => d.Revision);
            Cell("Technology", false, (d, s, p) => s == null ? "" : s.Process); Cell("Die Size", false, (d, s, p) => s == null ? "" : s.DieSize);
            Cell("Release Date", false, (d, s, p) => s == null ? "" : s.Release); Cell("Transistors", false, (d, s, p) => s == null ? "" : s.Transistors);
            Cell("BIOS Version", true, (d, s, p) => d.BiosVersion);
            Cell("Vendor", false, (d, s, p) => d.Vendor); Cell("Subvendor", false, (d, s, p) => d.SubVendor);
            Cell("Device ID", false, (d, s, p) => d.DeviceId); Cell("Bus Interface", false, (d, s, p) => d.BusInterface);
            Cell("ROPs / TMUs", false, (d, s, p) => s == null ? "" : s.Rops + " / " + s.Tmus); Cell("Shaders", false, (d, s, p) => s == null ? "" : s.Shaders.ToString());
            Cell("DirectX Support", false, (d, s, p) => s == null ? "" : s.DirectX); Cell("Resizable BAR", false, (d, s, p) => d.ReBar);
            Cell("Memory Type", false, (d, s, p) => s == null ? "" : s.MemType); Cell("Bus Width", false, (d, s, p) => s == null ? "" : s.BusWidth + " bit");
            Cell("Memory Size", false, (d, s, p) => d.MemorySize);
            // Bandwidth is the data rate per pin times the bus width in bytes, e.g. 21 Gbps x 384 / 8 = 1008 GB/s.
            Cell("Bandwidth", false, (d, s, p) => s == null ? "" : (s.MemGbps * s.BusWidth / 8).ToString("0.#", CultureInfo.InvariantCulture) + " GB/s");
            Cell("Driver Version", true, (d, s, p) => d.DriverVersion);
            Cell("Driver Date", false, (d, s, p) => d.DriverDate); Cell("Digital Signature", false, (d, s, p) => d.Signature);
            Cell("GPU Clock", false, (d, s, p) => d.GpuClock); Cell("Default Clock", false, (d, s, p) => d.DefaultClock);
            Cell("Memory Clock", false, (d, s, p) => d.MemClock); Cell("Default Memory", false, (d, s, p) => d.DefaultMem);
            Cell("Boost Clock", false, (d, s, p) => d.BoostClock); Cell("Default Boost", false, (d, s, p) => d.DefaultBoost);
            Cell("Computing", true, (d, s, p) => Flags(new[] { "OpenCL", "CUDA", "DirectCompute", "DirectML" }, d.OpenCL, d.Cuda, d.DirectCompute, d.DirectML));
            Cell("Technologies", true, (d, s, p) => Flags(new[] { "Vulkan", "Ray Tracing", "PhysX", "OpenGL" }, d.Vulkan, s != null && s.RayTracing, d.PhysX, d.OpenGL));

            var head = new Label { Text = "Sensors", Font = Theme.Bold, AutoSize = false };
            head.SetBounds(12, row * 22 + 8, 200, 18);
            grid.Controls.Add(head);
            row++;
            for (int i = 0; i < SensorSlots; i++)
                sensors.Add(Pair(i % 2 == 1, row + i / 2, 150, 112));

            var close = Theme.BigButton("Close");
            close.SetBounds(456, 608, 92, 30);
            close.Click += delegate { Close(); };
            CancelButton = close;
            Controls.AddRange(new Control[] { status, pick, grid, close });
            Theme.ScaleToDpi(this);

            timer.Tick += delegate { ReadSensors(); };
            FormClosed += delegate { timer.Stop(); timer.Dispose(); };
            Load += delegate { ThreadPool.QueueUserWorkItem(delegate { ReadCards(); }); };
        }

        /// <summary>
        /// Adds one detail cell: a narrow cell fills the left half and then the right half of a row,
        /// a wide one takes a row of its own.
        /// </summary>
        private void Cell(string caption, bool wide, Func<GpuDetails, ChipSpec, string, string> value)
        {
            bool right = !wide && cellRight;
            if (wide && cellRight) { row++; cellRight = false; }
            Label[] l = Pair(right, row, 104, wide ? 432 : 158);
            l[0].Text = caption;
            cells.Add(Tuple.Create(l[1], value));
            if (wide || right) { row++; cellRight = false; }
            else cellRight = true;
        }

        /// <summary>
        /// A grey caption and a framed value label on a 22-pixel row of the grid.
        /// </summary>
        private Label[] Pair(bool right, int r, int captionWidth, int valueWidth)
        {
            int x = right ? 286 : 12, y = r * 22 + 4;
            var caption = new Label { AutoSize = false, ForeColor = Theme.Grey, UseMnemonic = false, TextAlign = ContentAlignment.MiddleLeft };
            var value = new Label { AutoSize = false, ForeColor = Theme.Text, UseMnemonic = false, TextAlign = ContentAlignment.MiddleLeft,
                BorderStyle = BorderStyle.FixedSingle, BackColor = Theme.Footer, AutoEllipsis = true };
            caption.SetBounds(x, y, captionWidth, 20);
            value.SetBounds(x + captionWidth, y, valueWidth, 20);
            grid.Controls.Add(caption);
            grid.Controls.Add(value);
            return new[] { caption, value };
        }

        /// <summary>
        /// Lists the supported names, then the missing ones with "no", e.g. "OpenCL, CUDA (no DirectML)".
        /// </summary>
        private static string Flags(string[] names, params bool[] on)
        {
            string yes = string.Join(", ", names.Where((n, i) => on[i]));
            string no = string.Join(", ", names.Where((n, i) => !on[i]));
            return (yes.Length > 0 ? yes : "none") + (no.Length > 0 ? "   (no " + no + ")" : "");
        }

        /// <summary>
        /// Runs on a pool thread: WMI, the registry, nvidia-smi and the PCI ID list can all be slow.
        /// </summary>
        private void ReadCards()
        {
            var list = GpuInfo.All();
            // Only NVIDIA and AMD ids are in the name list; the vendor and device ids are the first
            // two words of DeviceId, e.g. "10DE 2684 - 1043 87C1".
            var names = list.Select(d =>
            {
                string[] id = d.DeviceId.Split(' ');
                return id.Length >= 2 && (id[0] == "10DE" || id[0] == "1002") ? PciNames.Get(id[0], id[1]) ?? "" : "";
            }).ToList();
            Post(() =>
            {
                cards = list;
                pciNames = names;
                if (cards.Count == 0) { status.Text = "No graphics card detected."; return; }
                // One card shows its name in the top line, several get the combo there instead.
                status.Visible = cards.Count == 1;
                pick.Visible = cards.Count > 1;
                if (cards.Count > 1) { pick.Items.AddRange(cards.Cast<object>().ToArray()); pick.SelectedIndex = 0; }
                else ShowCard();
                grid.Visible = true;
                timer.Start();
            });
        }

        private GpuDetails Current { get { return cards.Count == 0 ? null : cards[Math.Max(0, pick.SelectedIndex)]; } }

        private void ShowCard()
        {
            GpuDetails d = Current;
            if (d == null) return;
            string pci = pciNames[cards.IndexOf(d)];
            // A card without its driver shows a generic WMI name, so the spec falls back to the
            // PCI ID list name.
            ChipSpec spec = d.Spec ?? GpuInfo.FindSpec(pci);
            status.Text = d.Name;
            foreach (var c in cells)
            {
                string v = c.Item2(d, spec, pci);
                c.Item1.Text = v;
                c.Item1.ForeColor = v.Length > 0 ? Theme.Text : Theme.Grey;
            }
            foreach (var s in sensors) s[0].Text = s[1].Text = "";
            ReadSensors();
        }

        private void ReadSensors()
        {
            GpuDetails d = Current;
            if (d == null || Interlocked.Exchange(ref reading, 1) == 1) return;
            ThreadPool.QueueUserWorkItem(delegate
            {
                List<Tuple<string, string>> r;
                try { r = GpuInfo.Sensors(d); }
                catch (Exception e) { r = new List<Tuple<string, string>> { Tuple.Create("Sensors", "not available (" + e.Message + ")") }; }
                Post(() =>
                {
                    reading = 0;
                    // A reading for a card no longer picked is dropped.
                    if (d != Current) return;
                    for (int i = 0; i < sensors.Count; i++)
                    {
                        sensors[i][0].Text = i < r.Count ? r[i].Item1 : "";
                        sensors[i][1].Text = i < r.Count ? r[i].Item2 : "";
                        sensors[i][1].Visible = i < r.Count;
                    }
                });
            });
        }

        /// <summary>
        /// Runs the action on the window's thread; after the window is closed it is dropped.
        /// </summary>
        private void Post(Action a)
        {
            try { if (!IsDisposed) BeginInvoke(a); }
            catch (InvalidOperationException) { }
        }
    }
}
