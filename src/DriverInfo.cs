/*
 * Holds one driver release listing and derives its label and summary line.
 */
using System;

namespace NVSlim {
sealed class DriverInfo {
  public string Version, Title, Size, Url, DetailsUrl;
  public DateTime Date;
  public bool Studio, Beta, Whql, Dch;
  /// <summary>
  /// Titles with the vendor prefix checked here get their own Beta-dependent labels; otherwise
  /// Studio takes precedence over Beta, and neither gives the default label.
  /// </summary>
  public string Kind {
    get { return (Title ?? "").StartsWith("AMD") ? (Beta ? "Adrenalin Optional" : "Adrenalin") : Studio ? "Studio" : Beta ? "Beta" : "Game Ready"; }
  }
  /// <summary>
  /// The date is left out while it is still DateTime.MinValue.
  /// </summary>
  public override string ToString() { return Version + "  " + Kind + (Whql ? " WHQL" : "") + (Date == DateTime.MinValue ? "" : "  " + Date.ToString("yyyy-MM-dd")); }
}
}
