/*
 * Builds the wizard page where the user ticks install packages from one of two vendor lists, each
 * held as its own panel of check boxes keyed by package id. Only the list for the chosen vendor is
 * shown, and the rows and boxes properties switch between the two sets by the amd flag, so every
 * helper works on the visible list. Ticks and preset links both flow through Set and Resolve.
 * Resolve pulls in hard dependencies, writes notes about missing optional companions and totals
 * the estimated size, and Commit stores the ticked ids back into the build options.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace NVSlim {
sealed class ComponentsPage : Page {
  readonly Panel listNv = new Panel { AutoScroll = true, BackColor = Color.White, BorderStyle = BorderStyle.FixedSingle };
  readonly Panel listAmd = new Panel { AutoScroll = true, BackColor = Color.White, BorderStyle = BorderStyle.FixedSingle, Visible = false };
  readonly Label desc = new Label { AutoSize = false, UseMnemonic = false };
  readonly Label requiresHead = new Label { Text = "Requires:", Font = Theme.Bold, AutoSize = true, Visible = false };
  readonly FlowLayoutPanel tags = new FlowLayoutPanel { BackColor = Color.White };
  readonly Label notes = new Label { AutoSize = false, ForeColor = Theme.Warn, UseMnemonic = false };
  readonly Label total = new Label { AutoSize = false, ForeColor = Theme.Grey };
  /// <summary>
  /// Both lists and their box dictionaries are filled once in the constructor; a vendor switch only
  /// toggles which panel is visible and re-ticks it.
  /// </summary>
  readonly List<Component> rowsNv = Components.Known();
  readonly List<Component> rowsAmd = Components.KnownAmd();
  readonly Dictionary<string, CheckBox> boxesNv = new Dictionary<string, CheckBox>();
  readonly Dictionary<string, CheckBox> boxesAmd = new Dictionary<string, CheckBox>();
  /// <summary>
  /// Every lookup below goes through these two properties, so amd must be set before Describe, Set
  /// or Resolve runs; Show sets it first for that reason.
  /// </summary>
  List<Component> rows { get { return amd ? rowsAmd : rowsNv; } }
  Dictionary<string, CheckBox> boxes { get { return amd ? boxesAmd : boxesNv; } }
  bool amd;
  /// <summary>
  /// Raised while code sets Checked itself, so the CheckedChanged handlers do not re-enter Resolve
  /// once per box.
  /// </summary>
  bool updating;
  public override string Title { get { return "Select Components To Install"; } }
  // Installed size in MB.
  static readonly Dictionary<string, int> SizeMb = new Dictionary<string, int> {
    {"display", 3070}, {"nvapp", 473}, {"physx", 201}, {"dlisr", 58}, {"msvcrt", 39},
    {"cplbackend", 37}, {"frameview", 29}, {"shadowplay", 25}, {"messagebus", 23}, {"backend", 19},
    {"telemetry", 17}, {"containers", 3}, {"hdaudio", 3}, {"usbc", 3}, {"vad", 1}, {"nvpcf", 1},
    {"legacycpl", 6}, {"amd-display", 1960}, {"amd-app", 236}, {"amd-npu", 489}, {"amd-acp", 92},
    {"amd-camera", 26}, {"amd-hdmiaudio", 2}, {"amd-hdabus", 1}, {"amd-ucsi", 1}, {"amd-ryzenmaster", 1}, {"amd-auep", 2}
  };
  // Depends lines without which the installer refuses to install at all.
  static readonly Dictionary<string, string[]> Hard = new Dictionary<string, string[]> {
    {"nvapp", new[] { "messagebus", "containers", "msvcrt" }},
    {"shadowplay", new[] { "vad", "containers", "messagebus" }},
    {"backend", new[] { "containers" }}, {"messagebus", new[] { "containers" }},
    {"cplbackend", new[] { "containers" }}, {"telemetry", new[] { "containers" }}
  };
  // Optional companions; leaving one out is noted with its effect.
  static readonly Dictionary<string, string[]> SoftUi = new Dictionary<string, string[]> {
    {"nvapp", new[] { "cplbackend", "shadowplay", "telemetry", "dlisr", "backend" }}
  };
  // Packages that belong to the NVIDIA App or AMD Software; they are listed below a separator.
  static readonly HashSet<string> AppGroup = new HashSet<string> {
    "nvapp", "messagebus", "cplbackend", "backend", "shadowplay", "vad", "dlisr", "frameview", "containers", "telemetry",
    "amd-app", "amd-ryzenmaster", "amd-auep"
  };
  readonly LinkLabel appPreset = new LinkLabel { Text = "NVIDIA App (minimal)", AutoSize = true, LinkColor = Theme.Link, Margin = new Padding(0, 0, 8, 0) };

  public ComponentsPage(Wizard w, BuildOptions o) : base(w, o) {
    Add(listNv, 10, 10, 200, 390);
    Add(listAmd, 10, 10, 200, 390);
    Add(desc, 220, 10, 326, 80);
    Add(requiresHead, 220, 94, 80, 16);
    Add(tags, 220, 112, 326, 64);
    Add(notes, 220, 182, 326, 170);
    Add(total, 220, 360, 326, 16);
    FlowLayoutPanel bar = Add(new FlowLayoutPanel { WrapContents = false, BackColor = Theme.Page }, 218, 384, 330, 20);
    // Each link passes its own key ("all", "rec" or "min") to Preset.
    foreach (Tuple<string, string> p in new[] { Tuple.Create("All", "all"), Tuple.Create("Recommended", "rec"), Tuple.Create("Minimum", "min") }) {
      string kind = p.Item2;
      LinkLabel l = new LinkLabel { Text = p.Item1, AutoSize = true, LinkColor = Theme.Link, Margin = new Padding(0, 0, 8, 0) };
      l.LinkClicked += (s, e) => Preset(kind);
      bar.Controls.Add(l);
    }
    appPreset.LinkClicked += (s, e) => Preset("app");
    bar.Controls.Add(appPreset);
    Fill(listNv, rowsNv, boxesNv, "NVIDIA App Components");
    Fill(listAmd, rowsAmd, boxesAmd, "AMD Software Components");
    amd = o.Vendor == "amd";
    Show(amd);
    // A saved selection is restored only if at least one saved id belongs to the current vendor's
    // list; otherwise, including when Components is null, the page starts from the recommended
    // preset.
    if (o.Components != null && o.Components.Any(id => boxes.ContainsKey(id))) Set(new HashSet<string>(o.Components)); else Preset("rec");
  }

  void Show(bool isAmd) {
    amd = isAmd;
    listNv.Visible = !amd;
    listAmd.Visible = amd;
    appPreset.Text = amd ? "AMD Software (minimal)" : "NVIDIA App (minimal)";
    Describe(rows[0]);
  }

  public override void Activate() {
    bool isAmd = O.Vendor == "amd";
    // Nothing is done when the vendor is unchanged, so returning to the page keeps the user's
    // ticks. On a change the list is swapped and refilled from the saved ids or the recommended
    // preset.
    if (isAmd == amd) return;
    Show(isAmd);
    if (O.Components == null || O.Components.All(id => !boxes.ContainsKey(id))) Preset("rec");
    else Set(new HashSet<string>(O.Components));
  }

  void Fill(Panel list, List<Component> rows, Dictionary<string, CheckBox> boxes, string separator) {
    int y = 2; bool separatorPlaced = false;
    // Drivers first, then the app packages
    foreach (Component c in rows.Where(c => !AppGroup.Contains(c.Id)).Concat(rows.Where(c => AppGroup.Contains(c.Id)))) {
      // The separator appears once, just above the first app-group package, and not at all if the
      // app-group package, and not at all if the list has none.
      if (!separatorPlaced && AppGroup.Contains(c.Id)) {
        separatorPlaced = true;
        Label l = new Label { Text = "—— " + separator + " ——", ForeColor = Theme.Grey, TextAlign = ContentAlignment.MiddleCenter, AutoSize = false };
        l.SetBounds(0, y, 180, 20);
        list.Controls.Add(l);
        y += 20;
      }
      // Required packages start ticked and disabled so the user cannot untick them; Set also keeps
      // them ticked.
      CheckBox cb = new CheckBox { Text = c.Title + (c.Required ? " (required)" : ""), AutoSize = false, UseMnemonic = false, Enabled = !c.Required, Checked = c.Required };
      cb.SetBounds(6, y, 176, 20);
      // Only user clicks reach Resolve, because changes made in code are screened out by updating.
      // The id and new state are passed so Resolve can explain a box that it ticks again.
      cb.CheckedChanged += (s, e) => { if (!updating) Resolve(c.Id, cb.Checked); };
      cb.Enter += (s, e) => Describe(c);
      cb.MouseEnter += (s, e) => Describe(c);
      list.Controls.Add(cb);
      boxes[c.Id] = cb;
      y += 20;
    }
  }

  void Describe(Component c) {
    int mb;
    // Sizes of 1000 MB or more are divided by 1024 and shown in GB, so display's 3070 gives 2.998,
    // printed as "3.0 GB". Ids missing from SizeMb get no size suffix.
    desc.Text = c.Help + (SizeMb.TryGetValue(c.Id, out mb) ? "  (" + (mb >= 1000 ? (mb / 1024.0).ToString("0.0") + " GB" : mb + " MB") + ")" : "");
    tags.Controls.Clear();
    List<string> ids = new List<string>();
    string[] h;
    if (Hard.TryGetValue(c.Id, out h)) ids.AddRange(h);
    // A trailing * marks optional companions so the loop below can label them; the * is stripped
    // before the name lookup.
    if (SoftUi.TryGetValue(c.Id, out h)) ids.AddRange(h.Select(d => d + "*"));
    requiresHead.Visible = ids.Count > 0;
    foreach (string d in ids) {
      bool soft = d.EndsWith("*");
      tags.Controls.Add(new Label { Text = NameOf(d.TrimEnd('*')) + (soft ? " (optional)" : ""), AutoSize = true, BackColor = Theme.Tag, BorderStyle = BorderStyle.FixedSingle, Padding = new Padding(3, 1, 3, 1), Margin = new Padding(0, 0, 4, 4), UseMnemonic = false });
    }
  }

  HashSet<string> Checked() { return new HashSet<string>(boxes.Where(kv => kv.Value.Checked).Select(kv => kv.Key)); }

  void Set(HashSet<string> ids) {
    updating = true;
    // Required rows are forced on whatever ids holds. Resolve then runs with no changed id, so it
    // only fills dependencies, notes and the total.
    foreach (Component c in rows) boxes[c.Id].Checked = c.Required || ids.Contains(c.Id);
    updating = false;
    Resolve(null, false);
  }

  void Preset(string kind) {
    bool laptop = Hardware.IsLaptop();
    // Any kind other than min, app or all falls through to the recommended rule. On a laptop, the
    // app and recommended rules also keep laptop-recommended packages.
    Func<Component, bool> keep = kind == "min" ? (Func<Component, bool>)(c => c.Required)
      : kind == "app" ? (Func<Component, bool>)(c => c.NvAppMinimal || laptop && c.LaptopRecommended)
      : kind == "all" ? (Func<Component, bool>)(c => true)
      : (Func<Component, bool>)(c => c.Recommended || laptop && c.LaptopRecommended);
    Set(new HashSet<string>(rows.Where(keep).Select(c => c.Id)));
  }

  void Resolve(string changed, bool on) {
    HashSet<string> sel = Checked();
    List<string> messages = new List<string>();
    bool grew = true;
    // Repeats until a pass adds nothing, so chains are followed. Ticking shadowplay adds vad,
    // containers and messagebus, and messagebus's own need for containers is then already met.
    while (grew) {
      grew = false;
      foreach (string id in sel.ToList()) {
        string[] deps; if (!Hard.TryGetValue(id, out deps)) continue;
        foreach (string d in deps) if (sel.Add(d)) { grew = true; messages.Add(NameOf(d) + " added: required by " + NameOf(id) + "."); }
      }
    }
    if (changed != null && !on) {
      // When the user unticks a package that a selected package hard-requires, the loop above has
      // already put it back. This step only adds a note naming one such package.
      string stay = sel.FirstOrDefault(id => Hard.ContainsKey(id) && Hard[id].Contains(changed));
      if (stay != null) messages.Add(NameOf(changed) + " stays: " + NameOf(stay) + " requires it.");
    }
    foreach (KeyValuePair<string, string[]> kv in SoftUi) {
      if (!sel.Contains(kv.Key)) continue;
      foreach (string d in kv.Value.Where(d => !sel.Contains(d))) {
        // The effect text is matched by the first package name of the missing component against
        // Components.Soft; with no match the note says it is fine.
        SoftDependency s = Components.Soft.FirstOrDefault(x => x.To == rows.First(r => r.Id == d).Packages.FirstOrDefault());
        messages.Add("Without " + NameOf(d) + ": " + (s != null ? s.Effect : "fine") + ".");
      }
    }
    updating = true;
    // Only adds ticks back: boxes the user cleared that nothing requires stay cleared. updating
    // keeps these writes from calling Resolve again.
    foreach (string id in sel) boxes[id].Checked = true;
    updating = false;
    // Distinct drops repeated notes, which arise when one dependency is reached from several
    // packages.
    notes.Text = string.Join("\r\n", messages.Distinct());
    // Ids missing from SizeMb count as zero. For example, nvapp and its three hard dependencies
    // alone give 473+23+3+39 = 538 MB.
    int mb = sel.Sum(id => { int size; return SizeMb.TryGetValue(id, out size) ? size : 0; });
    total.Text = "Selected: about " + (mb >= 1000 ? (mb / 1024.0).ToString("0.0") + " GB" : mb + " MB") + " unpacked";
  }

  /// <summary>
  /// Falls back to the raw id when the current list has no such row, so notes and tags still show
  /// something.
  /// </summary>
  string NameOf(string id) { Component c = rows.FirstOrDefault(r => r.Id == id); return c != null ? c.Title : id; }

  /// <summary>
  /// Saves exactly the ticked ids of the visible list, including required ones and those Resolve
  /// added; it never blocks moving on.
  /// </summary>
  public override bool Commit() { O.Components = Checked().ToList(); return true; }
}
}
