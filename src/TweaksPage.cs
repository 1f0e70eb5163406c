/*
 * Builds the wizard page where driver-installation tweaks are switched on and off and kept in the
 * shared BuildOptions O. The constructor fills one scrolling column with a row per tweak from
 * TweakList.All: ordinary tweaks first, then the expert toggle, then indented expert tweaks with
 * their extra inputs, the compression-thread setting and a closing note. ShowExpert decides which
 * rows are visible from the expert toggle and O.Vendor, and runs again each time the page is
 * activated. Commit copies every control back into O and checks two combinations. Saving a preset
 * calls Commit first, while loading a preset restarts the program instead of refreshing the
 * controls.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Windows.Forms;

namespace NVSlim
{
    // Tweak checkboxes with links to save and load presets.
    internal sealed class TweaksPage : Page
    {
        public override string Title { get { return "Installation Tweaks"; } }

        /// <summary>
        /// Holds every row as a direct child, and ShowExpert walks these children to show or hide
        /// them, so a control placed here outside a FlowLayoutPanel row is left alone by
        /// ShowExpert.
        /// </summary>
        private readonly FlowLayoutPanel scroll = new FlowLayoutPanel
        {
            FlowDirection = FlowDirection.TopDown,
            WrapContents = false,
            AutoScroll = true,
            BackColor = Theme.Page
        };
        private readonly CheckBox expert = new CheckBox { Text = "Show Expert Tweaks", AutoSize = true };
        private readonly CheckBox reboot = new CheckBox { Text = "Allow automatic reboot, if needed", AutoSize = true };
        /// <summary>
        /// Item order matches the lowercase value array used in AddRow and Commit, so index 0
        /// ("Undefined") maps to an empty MsiPriority.
        /// </summary>
        private readonly ComboBox priority = new ComboBox
            { DropDownStyle = ComboBoxStyle.DropDownList, Width = 100 };
        private readonly TextBox pciIds = new TextBox { Width = 300 };
        /// <summary>
        /// Range 1 to 8. The constructor clamps the stored value into this range before assigning
        /// it, because NumericUpDown rejects values outside Minimum and Maximum.
        /// </summary>
        private readonly NumericUpDown threads = new NumericUpDown { Minimum = 1, Maximum = 8, Width = 46 };

        /// <summary>
        /// Maps each tweak Id to its checkbox, and Commit reads them back from here. noreboot has
        /// no entry because the reboot checkbox stands for it.
        /// </summary>
        private readonly Dictionary<string, CheckBox> boxes = new Dictionary<string, CheckBox>();
        /// <summary>
        /// Rows shown only while the expert toggle is on and the vendor is not amd. These are the
        /// expert tweak rows, their priority and PCI ID sub-rows, and the compression-thread row.
        /// </summary>
        private readonly List<FlowLayoutPanel> expertRows = new List<FlowLayoutPanel>();
        /// <summary>
        /// Rows that carry a tweak, used by ShowExpert for the amd filter. Rows absent here (the
        /// toggle, sub-rows, thread setting and note) count as available for every vendor.
        /// </summary>
        private readonly Dictionary<FlowLayoutPanel, Tweak> rowTweak = new Dictionary<FlowLayoutPanel, Tweak>();

        public TweaksPage(Wizard w, BuildOptions o) : base(w, o)
        {
            Label("The options on this page can be used for further customization of the driver installation.",
                  14, 16, 530, false, false);
            Add(scroll, 14, 38, 534, 424);

            LinkLabel presets = Link("Save preset...", 14, 476);
            LinkLabel loadPresets = Link("Load preset...", 100, 476);
            presets.LinkClicked += delegate { SavePreset(); };
            loadPresets.LinkClicked += delegate { LoadPreset(); };

            // noreboot gets no row of its own. AddRow puts the reboot checkbox beside the
            // unattended tweak, and Commit derives noreboot from it.
            foreach (Tweak t in TweakList.All.Where(t => !t.Expert && t.Id != "noreboot"))
                AddRow(t, 0);

            // The toggle row is not an expert row, so it stays visible while the toggle is off.
            // ShowExpert hides it through expert.Parent when the vendor is amd.
            FlowLayoutPanel toggleRow = NewRow(0, false);
            toggleRow.Controls.Add(expert);
            foreach (Tweak t in TweakList.All.Where(t => t.Expert))
                AddRow(t, 16);

            FlowLayoutPanel threadsRow = NewRow(16, true);
            threadsRow.Controls.Add(Caption("Compression threads for \"Save as Setup\":"));
            // Clamped into the control's range: a stored 0 becomes 1 and a stored 12 becomes 8.
            threads.Value = Math.Max(1, Math.Min(8, o.CompressionThreads));
            threadsRow.Controls.Add(threads);

            FlowLayoutPanel noteRow = NewRow(0, false);
            noteRow.Padding = new Padding(0, 6, 0, 0);
            noteRow.Controls.Add(new Label
            {
                Text = "If you have suggestions for additional options, do reach out to us please.",
                ForeColor = Theme.Grey, AutoSize = true
            });

            reboot.Checked = !o.On("noreboot");
            // The expert section starts open when an expert tweak that is off by default is on in
            // O, for example from a loaded preset. This keeps that choice visible and kept by
            // Commit.
            expert.Checked = TweakList.All.Any(t => t.Expert && !t.Default && o.On(t.Id));
            expert.CheckedChanged += delegate { ShowExpert(); };
            // Sets the initial visibility. Later changes come from the toggle's event and from
            // Activate.
            ShowExpert();
        }

        private FlowLayoutPanel NewRow(int indent, bool isExpert)
        {
            // The left margin is the indent, 16 for expert rows, and a bottom margin of 1
            // separates rows.
            FlowLayoutPanel row = new FlowLayoutPanel
            {
                AutoSize = true,
                WrapContents = false,
                BackColor = Theme.Page,
                Margin = new Padding(indent, 0, 0, 1)
            };
            scroll.Controls.Add(row);
            if (isExpert) expertRows.Add(row);
            return row;
        }

        /// <summary>
        /// UseMnemonic false makes an &amp; in the text show literally instead of marking an access
        /// key.
        /// </summary>
        private static Label Caption(string text)
        {
            return new Label
            {
                Text = text,
                AutoSize = true,
                Margin = new Padding(20, 6, 4, 0),
                UseMnemonic = false
            };
        }

        /// <summary>
        /// Builds one tweak row: a checkbox set from the tweak's current value in O, extra controls
        /// for two Ids, then a Help link. The msi and pciids tweaks each add a following sub-row
        /// marked as expert, so that sub-row hides with the expert section.
        /// </summary>
        private void AddRow(Tweak t, int indent)
        {
            FlowLayoutPanel row = NewRow(indent, t.Expert);
            rowTweak[row] = t;
            CheckBox cb = new CheckBox
            {
                Text = Builder.Plain(t.Title),
                Checked = O.On(t.Id),
                AutoSize = true,
                UseMnemonic = false,
                Margin = new Padding(3, 2, 10, 2)
            };
            boxes[t.Id] = cb;
            row.Controls.Add(cb);

            // Only the unattended row hosts the reboot checkbox. Reboot stays disabled while
            // unattended is off, in line with Commit, which sets noreboot only when unattended is
            // on.
            if (t.Id == "unattended")
            {
                reboot.Margin = new Padding(3, 2, 10, 2);
                row.Controls.Add(reboot);
                cb.CheckedChanged += delegate { reboot.Enabled = cb.Checked; };
                reboot.Enabled = cb.Checked;
            }

            LinkLabel help = new LinkLabel
            {
                Text = "Help", AutoSize = true, LinkColor = Theme.Link, Margin = new Padding(0, 5, 0, 0)
            };
            // When t.Signing is set, the message box shows the tweak's help text followed by this
            // signing note.
            string info = t.Help + (t.Signing ? "\r\n\r\nThis tweak changes the driver files, so the package is " +
                                               "re-signed with a certificate made for it." : "");
            help.LinkClicked += delegate
            {
                MessageBox.Show(this, info, Builder.Plain(t.Title), MessageBoxButtons.OK,
                                MessageBoxIcon.Information);
            };
            row.Controls.Add(help);

            if (t.Id == "msi")
            {
                FlowLayoutPanel sub = NewRow(indent, true);
                sub.Controls.Add(Caption("Interrupt priority:"));
                priority.Items.AddRange(new object[] { "Undefined", "Low", "Normal", "High" });
                // An unknown or empty MsiPriority gives IndexOf -1, which Math.Max turns into 0
                // ("Undefined"), while "high" gives index 3.
                priority.SelectedIndex = Math.Max(0, Array.IndexOf(new[] { "", "low", "normal", "high" },
                                                                   O.MsiPriority));
                sub.Controls.Add(priority);
            }
            if (t.Id == "pciids")
            {
                FlowLayoutPanel sub = NewRow(indent, true);
                sub.Controls.Add(Caption("new=existing:"));
                pciIds.Text = O.ExtraPciIds;
                sub.Controls.Add(pciIds);
            }
        }

        /// <summary>
        /// A row is available unless it carries a tweak, the vendor is amd and the tweak's Amd flag
        /// is off. An available row is shown unless it is an expert row, which also needs the
        /// toggle on and a vendor other than amd. For amd, every expert row is hidden whatever the
        /// toggle says, and so is an ordinary tweak without Amd.
        /// </summary>
        private void ShowExpert()
        {
            bool amd = O.Vendor == "amd";
            foreach (Control c in scroll.Controls)
            {
                FlowLayoutPanel row = c as FlowLayoutPanel;
                if (row == null) continue;
                Tweak t;
                bool available = !rowTweak.TryGetValue(row, out t) || !amd || t.Amd;
                row.Visible = available && (!expertRows.Contains(row) || (expert.Checked && !amd));
            }
            // Hides the toggle's own row for amd, where no expert row can be shown anyway.
            expert.Parent.Visible = !amd;
        }

        public override void Activate()
        {
            // Repeated on each activation, so visibility follows O.Vendor as it stands when the
            // page is shown.
            ShowExpert();
        }

        public override bool Commit()
        {
            // An expert tweak is stored as off while the expert section is closed, even if its
            // hidden checkbox is ticked.
            foreach (KeyValuePair<string, CheckBox> p in boxes)
                O.Tweaks[p.Key] = p.Value.Checked && (!TweakList.Get(p.Key).Expert || expert.Checked);
            // Reads unattended back from the value just written above, so with unattended off,
            // noreboot is always false.
            O.Tweaks["noreboot"] = O.On("unattended") && !reboot.Checked;
            // Reverses the mapping in AddRow. A SelectedIndex of -1 (nothing chosen) falls back to
            // the empty value.
            O.MsiPriority = new[] { "", "low", "normal", "high" }[Math.Max(0, priority.SelectedIndex)];
            O.ExtraPciIds = pciIds.Text.Trim();
            O.CompressionThreads = (int)threads.Value;
            // These checks run after every value has been written, so O holds the page's values
            // even when false is returned.
            if (O.On("pciids") && O.ExtraPciIds.Length == 0)
            {
                MessageBox.Show(this, "Enter the PCI IDs to add, or turn the tweak off.", "NVSlim");
                return false;
            }
            if (O.On("containerls") && O.On("ondemand"))
            {
                MessageBox.Show(this, "\"Disable NVIDIA Display Container LS\" and " +
                                      "\"Start NVIDIA services only when needed\" exclude each other.", "NVSlim");
                return false;
            }
            return true;
        }

        private void SavePreset()
        {
            // Commits first, so the preset holds what the page shows. If validation fails, nothing
            // is saved.
            if (!Commit()) return;
            using (SaveFileDialog d = new SaveFileDialog
            { Filter = "NVSlim preset (*.json)|*.json", FileName = "nvslim-preset.json" })
                if (d.ShowDialog(this) == DialogResult.OK)
                {
                    O.Save(d.FileName);
                    Log.Write("Preset saved: " + d.FileName);
                }
        }

        private void LoadPreset()
        {
            using (OpenFileDialog d = new OpenFileDialog { Filter = "NVSlim preset (*.json)|*.json" })
                if (d.ShowDialog(this) == DialogResult.OK)
                {
                    // The page's controls are not updated. Instead, the loaded options are written
                    // to Paths.LastPreset, a new instance of the executable is started and this
                    // wizard closes.
                    BuildOptions loaded = BuildOptions.Load(d.FileName);
                    loaded.Save(Paths.LastPreset);
                    MessageBox.Show(this, "Preset loaded. NVSlim restarts with it.", "NVSlim");
                    Process.Start(Paths.Exe);
                    W.Close();
                }
        }
    }
}
