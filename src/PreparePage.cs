/*
 * Shows the progress of Builder.Build while it runs on a background thread, routing its stage
 * text, progress values and log lines to the page through Ui. Activate saves the selection and
 * creates the cancellation source that the Cancel button triggers. When the build ends, it clears
 * that source and goes to page 4 on success, or back to page 2 on failure or cancel, showing an
 * error box only for failures.
 */
using System;
using System.Drawing;
using System.Threading;
using System.Windows.Forms;

namespace NVSlim
{
    // Runs Builder off the Ui thread, shows what it's doing, then goes to Install.
    internal sealed class PreparePage : Page
    {
        public override string Title { get { return "Preparing Sources"; } }
        public override bool ShowBack { get { return false; } }
        public override bool ShowNext { get { return false; } }

        private readonly Label stage = new Label { AutoSize = false, UseMnemonic = false };
        private readonly GreenBar bar = new GreenBar();
        private readonly Label detail = new Label { AutoSize = false, ForeColor = Color.FromArgb(90, 90, 90), UseMnemonic = false };
        private readonly Button cancel = Theme.BigButton("Cancel");
        private readonly TextBox log = new TextBox
        {
            Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical,
            BackColor = Color.White, BorderStyle = BorderStyle.None, Font = new Font("Consolas", 7.5f),
            ForeColor = Color.FromArgb(120, 120, 120)
        };

        public PreparePage(Wizard w, BuildOptions o)
            : base(w, o)
        {
            Add(stage, 34, 26, 480, 16);
            Add(bar, 30, 46, 384, 28);
            Add(detail, 34, 80, 258, 16);
            Add(cancel, 296, 82, 118, 32);
            Add(log, 30, 134, 500, 340);
            // Clicking does nothing unless W.Cancel is set, which it is only from Activate until
            // the build ends.
            cancel.Click += delegate { if (W.Cancel != null) W.Cancel.Cancel(); };
            // Log lines may come from the build thread, so they pass through Ui like the other
            // updates.
            Log.Line += line => Ui(() => log.AppendText(line + "\r\n"));
        }

        public override void Activate()
        {
            try        // remembered as the last selection
            {
                O.Save(Paths.LastPreset);
            }
            catch (Exception e)
            {
                Log.Write("Selection not saved: " + e.Message);
            }

            // A new source is made for each run, and its token is taken before the thread starts.
            W.Cancel = new CancellationTokenSource();
            var token = W.Cancel.Token;
            var pr = new Progress
            {
                Stage = s => Ui(() => { stage.Text = s; bar.Busy = true; detail.Text = ""; }),
                Value = (v, d) => Ui(() =>
                {
                    // A negative value means there is no known fraction, so the bar is shown as
                    // busy.
                    if (v < 0)
                        bar.Busy = true;
                    else
                        bar.Value = v;
                    // Example: "2.9 GB of 5.0 GB, 8.9 MB/s" splits at the last ", " into the
                    // detail "2.9 GB of 5.0 GB" and a stage line ending in "8.9 MB/s".
                    var i = d.LastIndexOf(", ");
                    if (d.EndsWith("/s") && i > 0)               // "2.9 GB of …, 8.9 MB/s": the speed goes into the stage line
                    {
                        stage.Text = "Downloading installer files " + d.Substring(i + 2);
                        detail.Text = d.Substring(0, i);
                    }
                    else
                    {
                        detail.Text = d;
                    }
                })
            };
            var gpu = O.PciId.Length == 0 ? W.Gpu : Hardware.Manual(O.PciId);     // a PCI ID given in the selection wins over the detected card
            // The thread is a background thread, so closing the program doesn't wait for a running
            // build.
            new Thread(delegate()
            {
                string error = null;
                try
                {
                    // W.Built is set on the worker thread before the page switch is queued through
                    // Ui.
                    W.Built = Builder.Build(O, gpu, pr, token);
                }
                catch (OperationCanceledException)
                {
                    // A cancel is marked with this text so no error box is shown.
                    error = "cancelled";
                }
                catch (Exception e)
                {
                    error = e.Message;
                    Log.Write("Error: " + e.Message);
                }
                Ui(delegate
                {
                    // Clearing Cancel first makes the Cancel button inert before the page changes.
                    W.Cancel = null;
                    if (error == null)
                    {
                        W.Go(4);
                    }
                    else
                    {
                        if (error != "cancelled")
                            MessageBox.Show(this, error, "NVSlim", MessageBoxButtons.OK, MessageBoxIcon.Error);
                        W.Go(2);          // back to the selection
                    }
                });
            }) { IsBackground = true }.Start();
        }
    }
}
