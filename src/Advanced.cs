/*
 * Shows a modal dialog for the less common build options and copies the edited values back into
 * the passed BuildOptions only when OK is pressed and the PCI ID passes its check. The product box
 * is filled from the catalog's GeForce, RTX, Quadro and TITAN names, and the return value tells
 * the caller whether the options were changed.
 */
using System;
using System.Linq;
using System.Windows.Forms;
using System.Drawing;

namespace NVSlim
{
    // Less common settings.
    internal static class Advanced
    {
        public static bool Show(IWin32Window owner, BuildOptions o)
        {
            using (var f = new Form() { Text = "Advanced", FormBorderStyle = FormBorderStyle.FixedDialog, MaximizeBox = false, MinimizeBox = false ,
                ShowInTaskbar = false, StartPosition = FormStartPosition.CenterParent, ClientSize = new Size(470, 268),
                BackColor = Theme.Page, Font = Theme.Body, AutoScaleMode = AutoScaleMode.None })
            {
                // Adds a fixed-size label in the left column, 3 pixels below the row's top, so its
                // text lines up with the 22-pixel-high control placed at x 134 on the same row.
                Action<string, int> row = (t, y) => { var label = new Label() { Text = t, AutoSize = false }; label.SetBounds(12, y + 3, 120, 16); f.Controls.Add(label); };

                var pci = new TextBox() { Text = o.PciId, Name = "pciId", AccessibleName = "PCI device ID" }; row("PCI device ID:", 12); pci.SetBounds(134, 12, 80, 22);
                var pciHint = new Label() { Text = "to build for another PC, e.g. 2684", ForeColor = Theme.Grey, AutoSize = true, Location = new Point(220, 15) };
                var product = new ComboBox() { Name = "product", AccessibleName = "Product", DropDownStyle = ComboBoxStyle.DropDown,
                    AutoCompleteMode = AutoCompleteMode.SuggestAppend, AutoCompleteSource = AutoCompleteSource.ListItems }; row("Product:", 42); product.SetBounds(134, 42, 324, 22);
                // Keeps only names containing GeForce, RTX, Quadro or TITAN, removes duplicates
                // and sorts them; if the catalog throws, the list stays empty and the box still
                // takes typed text.
                try { product.Items.AddRange(Catalog.Products().Where(p => p.Name.Contains("GeForce") || p.Name.Contains("RTX") || p.Name.Contains("Quadro") || p.Name.Contains("TITAN")).Select(p => p.Name).Distinct().OrderBy(n => n).Cast<object>().ToArray()); } catch (Exception) { }
                product.Text = o.Product;
                var dch = new CheckBox() { Text = "DCH driver (all current drivers are DCH)", Checked = o.Dch, AutoSize = true, Location = new Point(134, 72) };
                var beta = new CheckBox() { Text = "Include beta drivers", Checked = o.Beta, AutoSize = true, Location = new Point(134, 94) };
                var temp = new TextBox() { Text = o.Temp, Name = "workFolder", AccessibleName = "Work folder" }; row("Work folder:", 124); temp.SetBounds(134, 124, 324, 22);
                var outFolder = new TextBox() { Text = o.Out, Name = "saveTo", AccessibleName = "Save packages to" }; row("Save packages to:", 154); outFolder.SetBounds(134, 154, 324, 22);
                // NumericUpDown rejects a Value outside Minimum and Maximum, so the stored timeout
                // is clamped first: 600 shows as 300, and 0 shows as 5.
                var timeout = new NumericUpDown() { Minimum = 5, Maximum = 300, Value = Math.Max(5, Math.Min(300, o.TimeoutSeconds)) }; row("Timeout (seconds):", 184); timeout.SetBounds(134, 184, 60, 22);
                var ok = Theme.BigButton("OK"); ok.SetBounds(268, 226, 92, 30); ok.DialogResult = DialogResult.OK;
                var cancel = Theme.BigButton("Cancel"); cancel.SetBounds(366, 226, 92, 30); cancel.DialogResult = DialogResult.Cancel;

                f.Controls.AddRange(new Control[] { pci, pciHint, product, dch, beta, temp, outFolder, timeout, ok, cancel });
                f.AcceptButton = ok; f.CancelButton = cancel;
                // Runs after every control has been added, so all of them are on the form when it
                // is called.
                Theme.ScaleToDpi(f);
                if (f.ShowDialog(owner) != DialogResult.OK) return false;

                // An empty ID skips the check. A non-empty one that Hardware.Manual returns null
                // for shows a message and returns false before anything is written, so every other
                // edit in the dialog is dropped too.
                if (pci.Text.Trim().Length > 0 && Hardware.Manual(pci.Text) == null) { MessageBox.Show(owner, "PCI ID must look like 2684.", "NVSlim"); return false; }
                o.PciId = pci.Text.Trim();
                o.Product = product.Text.Trim();
                o.Dch = dch.Checked;
                o.Beta = beta.Checked;
                o.TempDir = temp.Text.Trim();
                o.OutputDir = outFolder.Text.Trim();
                o.TimeoutSeconds = (int)timeout.Value;
                return true;
            }
        }
    }
}
