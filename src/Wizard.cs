/*
 * Runs the five-page wizard window: a header shows the current page's title, a body panel stacks
 * all pages at the same bounds with only one visible, and a footer holds Back and Next. Next asks
 * the current page to Commit and moves on only if it agrees, while Go swaps visibility, applies
 * the page's Back/Next flags and calls Activate. Every page gets this form and the same options
 * object loaded at startup. A non-null, uncancelled Cancel makes closing ask for confirmation
 * first.
 */
using System;
using System.Drawing;
using System.IO;
using System.Windows.Forms;

namespace NVSlim
{
    // Five-page wizard: Source -> Components -> Tweaks -> Prepare -> Finished.
    internal sealed class Wizard : Form
    {
        private readonly BuildOptions opt;
        private readonly Label title = new Label();
        private readonly Panel body = new Panel();
        private readonly Button back = Theme.BigButton("Back");
        private readonly Button next = Theme.BigButton("Next");
        private readonly System.Collections.Generic.List<Page> pages = new System.Collections.Generic.List<Page>();
        /// <summary>
        /// Index into pages of the visible page; it starts at 0, so the first Go(0) hides page 0
        /// and then shows it again.
        /// </summary>
        private int current;

        internal Gpu Gpu;
        /// <summary>
        /// Non-null while there is a preparation that closing can stop; the FormClosing handler
        /// reads it.
        /// </summary>
        internal System.Threading.CancellationTokenSource Cancel;
        internal string Built;

        public Wizard()
        {
            opt = BuildOptions.LoadLastOrDefault();
            Text = "NVSlim v" + Brand.Version;
            Font = Theme.Body;
            AutoScaleMode = AutoScaleMode.None;
            FormBorderStyle = FormBorderStyle.FixedSingle;
            MaximizeBox = false;
            BackColor = Theme.Page;
            ForeColor = Theme.Text;
            ClientSize = new Size(556, 636);
            StartPosition = FormStartPosition.CenterScreen;
            // If the icon can't be extracted the exception is swallowed and the default form icon
            // stays.
            try { Icon = Icon.ExtractAssociatedIcon(Paths.Exe); }
            catch (Exception) { }

            // Header with the page title and a hairline underneath.
            var header = new Panel { Dock = DockStyle.Top, Height = 71, BackColor = Theme.Page };
            title.Font = Theme.Title;
            title.AutoSize = true;
            title.Location = new Point(16, 26);
            header.Controls.Add(title);
            header.Paint += (s, e) => { using (var p = new Pen(Theme.Line)) e.Graphics.DrawLine(p, 0, header.Height - 1, header.Width, header.Height - 1); };

            var footer = new Panel { Dock = DockStyle.Bottom, Height = 58, BackColor = Theme.Footer };
            footer.Paint += (s, e) => { using (var p = new Pen(Theme.Line)) e.Graphics.DrawLine(p, 0, 0, footer.Width, 0); };
            var note = new Label
            {
                Text = "Trademarks used are properties\r\nof their respective owners",
                ForeColor = Theme.Grey,
                TextAlign = ContentAlignment.MiddleCenter,
                Font = new Font("Segoe UI", 7.5f)
            };
            note.SetBounds(150, 12, 256, 34);
            back.SetBounds(8, 12, 117, 34);
            // On the first page this asks for index -1, which Go ignores, so Back never wraps
            // around.
            back.Click += (s, e) => Go(current - 1);
            next.SetBounds(431, 12, 117, 34);
            // Commit lets a page refuse to be left; on the last page Go(5) is out of range and
            // nothing happens.
            next.Click += (s, e) => { if (pages[current].Commit()) Go(current + 1); };
            footer.Controls.AddRange(new Control[] { note, back, next });

            body.Dock = DockStyle.Fill;
            body.BackColor = Theme.Page;
            // The fill panel is added before the docked header and footer so they claim their
            // edges first and the body takes only the space between them.
            Controls.Add(body);
            Controls.Add(footer);
            Controls.Add(header);

            pages.Add(new SourcePage(this, opt));
            pages.Add(new ComponentsPage(this, opt));
            pages.Add(new TweaksPage(this, opt));
            pages.Add(new PreparePage(this, opt));
            pages.Add(new FinishedPage(this, opt));
            foreach (var p in pages)
            {
                // 636 client height minus the 71 header and 58 footer leaves 507, so each page
                // exactly fills the body.
                p.SetBounds(0, 0, 556, 507);
                p.Visible = false;
                body.Controls.Add(p);
            }

            Theme.ScaleToDpi(this);
            Go(0);
            FormClosing += (s, e) =>
            {
                // With no token, or one already cancelled, the form closes without asking;
                // answering No keeps it open and leaves the work running.
                if (Cancel != null && !Cancel.IsCancellationRequested
                    && MessageBox.Show(this, "The driver package is being prepared. Stop it?", "NVSlim",
                        MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.No)
                { e.Cancel = true; return; }
                // Reached on Yes or an already cancelled token, so the running work is told to
                // stop as the form closes.
                if (Cancel != null) Cancel.Cancel();
            };
        }

        internal void Go(int i)
        {
            // Out-of-range requests are dropped silently rather than clamped.
            if (i < 0 || i >= pages.Count) return;
            pages[current].Visible = false;
            current = i;
            var p = pages[i];
            title.Text = p.Title;
            p.Visible = true;
            back.Visible = p.ShowBack;
            next.Visible = p.ShowNext;
            // Called last, after the title and buttons are set and the page is visible.
            p.Activate();
        }

        internal void ShowLog()
        {
            var f = new Form { Text = "NVSlim log", Size = new Size(820, 520), StartPosition = FormStartPosition.CenterParent, Font = Theme.Body };
            // The text box shows Log.Text as it was when the window opened, but Save writes
            // Log.Text at click time, which can include later lines.
            var t = new TextBox
            {
                Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Both, WordWrap = false,
                Dock = DockStyle.Fill, Font = new Font("Consolas", 9f), Text = Log.Text, BackColor = Color.White
            };
            var save = new Button { Text = "Save log...", Dock = DockStyle.Bottom, Height = 30 };
            save.Click += (s, e) =>
            {
                using (var d = new SaveFileDialog { Filter = "Text (*.txt)|*.txt", FileName = "nvslim-log.txt" })
                    if (d.ShowDialog(f) == DialogResult.OK) File.WriteAllText(d.FileName, Log.Text);
            };
            // The fill box is added before the bottom-docked button so the button keeps its strip.
            f.Controls.Add(t); f.Controls.Add(save);
            using (f) f.ShowDialog(this);
        }

        /// <summary>
        /// Returns the chosen path, or null if the dialog is cancelled; filter is ignored when
        /// folder is true.
        /// </summary>
        internal static string Browse(IWin32Window owner, string current, bool folder, string filter)
        {
            if (folder)
            {
                using (var d = new FolderBrowserDialog { SelectedPath = current })
                    return d.ShowDialog(owner) == DialogResult.OK ? d.SelectedPath : null;
            }
            using (var d = new OpenFileDialog { Filter = filter, FileName = current })
                return d.ShowDialog(owner) == DialogResult.OK ? d.FileName : null;
        }
    }
}
