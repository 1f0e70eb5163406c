/*
 * Last wizard page, offering actions on the built package in W.Built: install it, show or save it,
 * or start the stress and memory tests. Install and Save run on background threads and report back
 * through Ui, while Busy disables the buttons and shows the bar until they finish. A saved folder
 * replaces W.Built, so later actions work on it.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using System.Windows.Forms;

namespace NVSlim
{
  internal sealed class FinishedPage : Page
  {
    public override string Title { get { return "Finished"; } }
    public override bool ShowBack { get { return false; } }
    public override bool ShowNext { get { return false; } }

    private readonly Label status = new Label { AutoSize = false, ForeColor = Theme.Grey, UseMnemonic = false };
    private readonly GreenBar bar = new GreenBar { Visible = false };
    /// <summary>
    /// Kept so that Busy can switch all five action buttons together.
    /// </summary>
    private readonly List<Button> buttons = new List<Button>();

    public FinishedPage(Wizard w, BuildOptions o) : base(w, o)
    {
      Label("Your customized installer is ready now.", 16, 22, 400, true, false);
      Label("Please choose the next action:", 16, 58, 400, false, false);
      AddAction(0, "Install", "Installs the driver on this PC", new Action(Install));
      AddAction(1, "Show in Folder", "Opens a new Explorer window, so you can save the files for later", new Action(() => Save("folder")));
      AddAction(2, "Save as Setup", "One self-extracting .exe for other PCs or a USB stick", new Action(() => Save("exe")));
      AddAction(3, "Stress Test", "Starts FurMark to check the new driver under load", new Action(() => FurMark.Start(W)));
      AddAction(4, "VRAM Test", "Starts memtest_vulkan to check the graphics card's memory", new Action(() => MemTest.Start(W)));

      Add(status, 16, 292, 520, 32);
      Add(bar, 16, 328, 400, 10);
      LinkLabel log = Link("Show log", 16, 476);
      log.LinkClicked += (s, e) => W.ShowLog();
    }

    private void AddAction(int i, string text, string note, Action click)
    {
      // Rows are 40 pixels apart and each note sits 5 pixels lower than its button; for example,
      // row 2 has its button at y 166 and its note at 171.
      Button b = Add(Theme.BigButton(text), 16, 86 + i * 40, 95, 26);
      b.Click += (s, e) => click();
      buttons.Add(b);
      Label(note, 120, 91 + i * 40, 420, false, true);
    }

    private void Busy(bool on)
    {
      // Buttons stay disabled while no package is built, even when the page is not busy.
      foreach (Button b in buttons) b.Enabled = !on && W.Built != null;
      bar.Visible = on;
      if (on) bar.Busy = true;
    }

    private void Install()
    {
      if (W.Built == null) return;
      Busy(true);
      status.Text = "Installing the driver...";
      // Read on the UI thread before the worker starts, so the thread does not touch W.Built.
      string root = W.Built;
      new Thread(() =>
      {
        string msg;
        try
        {
          // With admin rights, setup runs in this process and its yes/no questions are shown on
          // the UI thread through W.Invoke; otherwise Installer.Elevated gets --install-package
          // with the quoted folder.
          int code = Installer.IsAdmin ? Installer.Install(root, m => (bool)W.Invoke(new Func<bool>(() => MessageBox.Show(W, m, "NVSlim", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) == DialogResult.Yes)), CancellationToken.None) : Installer.Elevated("--install-package " + Unpacker.Quote(root));
          // Exit code 1223 is reported as cancelled, 1 as finished with a restart needed, 0 as
          // finished, and any other code points to the log.
          msg = code == 1223 ? "Installation cancelled." : code == 1 ? "Installation finished. Please restart Windows." : code == 0 ? "Installation finished." : "NVIDIA setup ended with code " + code + ". See the log.";
        }
        catch (Exception e) { msg = e.Message; Log.Write("Error: " + e.Message); }
        Ui(() => { Busy(false); status.Text = msg; });
      }) { IsBackground = true }.Start();
    }

    // kind: "folder" or "exe"; a saved folder becomes the built one
    private void Save(string kind)
    {
      if (W.Built == null) return;
      Busy(true);
      status.Text = kind == "exe" ? "Building the setup file..." : "Saving...";
      string root = W.Built;
      // A JSON round trip gives a separate copy, so setting Output does not change the page's
      // options.
      BuildOptions o = Json.Read<BuildOptions>(Json.Write(O));
      o.Output = kind;
      // A negative value leaves the bar as it is, and an empty detail leaves the status text
      // unchanged.
      Progress pr = new Progress
      {
        Stage = s => Ui(() => status.Text = s),
        Value = (v, d) => Ui(() => { if (v >= 0) bar.Value = v; if (d.Length > 0) status.Text = d; })
      };
      new Thread(() =>
      {
        string result = null;
        string error = null;
        try
        {
          result = Builder.Save(root, o, pr, CancellationToken.None, true);
        }
        catch (Exception e) { error = e.Message; Log.Write("Error: " + e.Message); }
        Ui(() =>
        {
          // Only a saved folder replaces the built package; a setup .exe is a separate file.
          if (error == null && kind != "exe") W.Built = result;
          Busy(false);
          if (error != null) { status.Text = error; return; }
          status.Text = "Saved: " + result;
          // Explorer opens with the result selected.
          Process.Start("explorer.exe", "/select,\"" + result + "\"");
        });
      }) { IsBackground = true }.Start();
    }
  }
}
