/*
 * Reads a driver folder into memory and trims it on disk. Load checks for setup.cfg and setup.exe
 * and takes the version and DCH flag from setup.cfg. It then parses every .nvi below the root into
 * a package with its requires and installs names, and adds the dependencies that setup.cfg lists
 * per sub-package. Remove deletes package folders, except files that setup.cfg's manifest names,
 * then rewrites the remaining .nvi files and setup.cfg without references to the removed names;
 * RemoveFiles does the same for single files. Check only reads the in-memory lists, which Remove
 * keeps in step with the disk.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace NVSlim
{
  // the whole package and everything in it, read from a driver folder
  internal sealed class DriverPackage
  {
    /// <summary>
    /// Filled by Load in the order the .nvi files are found; Remove takes entries out, so later
    /// lookups and Check only see what is left on disk.
    /// </summary>
    public readonly List<NviPackage> Packages = new List<NviPackage>();
    /// <summary>
    /// Every NviFile path is relative to this folder and is joined back to it through Path().
    /// </summary>
    public string Root;
    public string Version;
    /// <summary>
    /// True when the text isDCHPackage appears anywhere in setup.cfg, not only as an attribute.
    /// </summary>
    public bool Dch;

    public NviPackage Get(string name)
    {
      // Case-insensitive; returns the first match, or null when no package has that name.
      return Packages.FirstOrDefault(p => string.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase));
    }

    public string Path(string rel)
    {
      return System.IO.Path.Combine(Root, rel);
    }

    public static DriverPackage Load(string root)
    {
      string cfg = System.IO.Path.Combine(root, "setup.cfg");
      if (!File.Exists(cfg) || !File.Exists(System.IO.Path.Combine(root, "setup.exe")))
      {
        throw new Exception("No NVIDIA driver package in " + root + " (setup.cfg or setup.exe missing).");
      }

      DriverPackage p = new DriverPackage();
      p.Root = root;
      string text = File.ReadAllText(cfg);
      // Only the version attribute of the setup element counts; without it Version stays an empty
      // string.
      Match versionMatch = Regex.Match(text, "<setup[^>]*\\bversion=\"([0-9.]+)\"");
      p.Version = versionMatch.Success ? versionMatch.Groups[1].Value : "";
      p.Dch = text.Contains("isDCHPackage");

      // Files whose text has no nvi element are skipped, since ParseNvi returns null for them.
      foreach (string nvi in Directory.GetFiles(root, "*.nvi", SearchOption.AllDirectories))
      {
        NviPackage pk = ParseNvi(nvi, root);
        if (pk != null) p.Packages.Add(pk);
      }

      // Sub-package names with no matching parsed .nvi are ignored; for the others, the names are
      // added as written in setup.cfg, without placeholder expansion, next to those the .nvi
      // itself lists.
      foreach (Match sp in Regex.Matches(text, "<sub-package name=\"([^\"]+)\"[^>]*>(.*?)</sub-package>", RegexOptions.Singleline))
      {
        NviPackage pk = p.Get(sp.Groups[1].Value);
        if (pk == null) continue;
        // The lookahead skips any entry whose attributes after the package name contain
        // when="uninstall", so only install-time dependencies are collected.
        foreach (Match d in Regex.Matches(sp.Groups[2].Value, @"<package type=""(requires|installs)"" package=""([^""]+)""(?![^>]*when=""uninstall"")"))
        {
          (d.Groups[1].Value == "requires" ? pk.Requires : pk.Installs).Add(d.Groups[2].Value);
        }
      }

      return p;
    }

    private static NviPackage ParseNvi(string file, string root)
    {
      string text = File.ReadAllText(file);
      Match header = Regex.Match(text, @"<nvi\b([^>]*)>", RegexOptions.Singleline);
      if (!header.Success) return null;

      // the first value of a name wins
      Dictionary<string, string> strings = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
      foreach (Match s in Regex.Matches(text, "<string\\s+name=\"([^\"]+)\"\\s+value=\"([^\"]*)\""))
      {
        if (!strings.ContainsKey(s.Groups[1].Value)) strings[s.Groups[1].Value] = s.Groups[2].Value;
      }

      // Replaces ${{name}} placeholders with values from this file's string table, in up to five
      // passes so that a value which itself holds a placeholder is resolved too; unknown names
      // stay as they are. Example: with a = "${{b}}" and b = "x", "${{a}}" becomes "${{b}}" and
      // then "x".
      Func<string, string> expand = x =>
      {
        for (int pass = 0; pass < 5 && x.Contains("${{"); pass++)
        {
          x = Regex.Replace(x, @"\$\{\{([^}]+)\}\}", m => strings.ContainsKey(m.Groups[1].Value) ? strings[m.Groups[1].Value] : m.Value);
        }
        return x;
      };

      Match name = Regex.Match(header.Groups[1].Value, "\\bname\\s*=\\s*\"([^\"]+)\"");
      Match title = Regex.Match(header.Groups[1].Value, "\\btitle\\s*=\\s*\"([^\"]+)\"");
      NviPackage pk = new NviPackage();
      // The header's name attribute is used, or else the file name without extension, in both
      // cases after expansion.
      pk.Name = expand(name.Success ? name.Groups[1].Value : System.IO.Path.GetFileNameWithoutExtension(file));
      pk.Title = expand(title.Success ? title.Groups[1].Value : "");
      // Stored relative to root so Path() can rebuild it; for example, root C:\pkg and file
      // C:\pkg\A\a.nvi give A\a.nvi.
      pk.NviFile = file.Substring(root.Length).TrimStart('\\', '/');
      // A title that still holds a placeholder after expansion falls back to the name.
      if (pk.Title.Contains("${{")) pk.Title = pk.Name;

      // Only the first dependencies block is read, and its names are expanded, unlike those Load
      // takes from setup.cfg.
      Match deps = Regex.Match(text, "<dependencies>(.*?)</dependencies>", RegexOptions.Singleline);
      if (deps.Success)
      {
        foreach (Match d in Regex.Matches(deps.Groups[1].Value, @"<package type=""(requires|installs)"" package=""([^""]+)""(?![^>]*when=""uninstall"")"))
        {
          (d.Groups[1].Value == "requires" ? pk.Requires : pk.Installs).Add(expand(d.Groups[2].Value));
        }
      }
      return pk;
    }

    // takes the selected packages out of the folder
    public void Remove(ICollection<string> names)
    {
      // Matching ignores case, like Get.
      HashSet<string> gone = new HashSet<string>(names, StringComparer.OrdinalIgnoreCase);
      foreach (NviPackage p in Packages.Where(x => gone.Contains(x.Name)).ToList())
      {
        string nvi = Path(p.NviFile);
        string dir = System.IO.Path.GetDirectoryName(nvi);
        // Taken out of the list first, so the checks below only look at the packages that remain.
        Packages.Remove(p);

        // a directory two packages share would take both of them out
        if (Packages.Any(o => string.Equals(System.IO.Path.GetDirectoryName(Path(o.NviFile)), dir, StringComparison.OrdinalIgnoreCase) || Path(o.NviFile).StartsWith(dir + "\\", StringComparison.OrdinalIgnoreCase))) { Log.Write("Removing " + p.Name + " (" + p.NviFile + ")"); File.Delete(nvi); continue; }
        // A package whose .nvi sits directly in the root loses only that file, never the whole
        // root.
        if (string.Equals(dir, Root.TrimEnd('\\'), StringComparison.OrdinalIgnoreCase)) { Log.Write("Removing " + p.Name + " (" + p.NviFile + ")"); File.Delete(nvi); continue; }

        Log.Write("Removing " + p.Name + " (" + dir.Substring(Root.Length).TrimStart('\\', '/') + ")");

        // files setup.cfg lists have to stay
        List<string> keep = ManifestFiles().Where(f => f.StartsWith(dir + "\\", StringComparison.OrdinalIgnoreCase)).ToList();
        // When no manifest file lies in the folder, the whole tree is deleted at once.
        if (keep.Count == 0) { Paths.DeleteTree(dir); continue; }

        foreach (string f in Directory.GetFiles(dir, "*", SearchOption.AllDirectories))
        {
          // Attributes are reset first so that read-only files can be deleted too; the kept list
          // is compared without case.
          if (!keep.Contains(f, StringComparer.OrdinalIgnoreCase)) { File.SetAttributes(f, FileAttributes.Normal); File.Delete(f); }
        }
        // Longest paths come first, so a subfolder is emptied and removed before its parent is
        // tested; the package folder itself is not in this list and stays with the kept files.
        foreach (string d in Directory.GetDirectories(dir, "*", SearchOption.AllDirectories).OrderByDescending(d => d.Length))
        {
          if (!Directory.EnumerateFileSystemEntries(d).Any()) Directory.Delete(d);
        }
        Log.Write("  kept " + keep.Count + " license files setup.exe needs");
      }

      // references to the removed packages are taken out of every remaining .nvi and setup.cfg
      List<string> files = Packages.Select(p => Path(p.NviFile)).ToList();
      // setup.cfg is cleaned along with the remaining .nvi files.
      files.Add(Path("setup.cfg"));
      foreach (string f in files) DropReferences(f, gone);

      // The in-memory lists are pruned to match the rewritten files, so Check does not report the
      // removed names as missing.
      foreach (NviPackage p in Packages)
      {
        p.Requires.RemoveAll(gone.Contains);
        p.Installs.RemoveAll(gone.Contains);
      }
    }

    // every file setup.cfg lists; a name that does not resolve is added to missing
    public List<string> ManifestFiles()
    {
      return ManifestFiles(null);
    }

    /// <summary>
    /// Returns full paths of existing files, resolved against Root, so they compare directly with
    /// paths built by Path().
    /// </summary>
    public List<string> ManifestFiles(List<string> missing)
    {
      string cfg = Path("setup.cfg");
      List<string> files = new List<string>();
      if (!File.Exists(cfg)) return files;
      string text = File.ReadAllText(cfg);

      // setup.cfg's own string table, where the first value of a name wins, as in ParseNvi.
      Dictionary<string, string> strings = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
      foreach (Match s in Regex.Matches(text, "<string\\s+name=\"([^\"]+)\"\\s+value=\"([^\"]*)\""))
      {
        if (!strings.ContainsKey(s.Groups[1].Value)) strings[s.Groups[1].Value] = s.Groups[2].Value;
      }

      Match manifest = Regex.Match(text, "<manifest>(.*?)</manifest>", RegexOptions.Singleline);
      // Without a manifest block the list is empty, and Remove then keeps no files.
      if (!manifest.Success) return files;

      foreach (Match m in Regex.Matches(manifest.Groups[1].Value, "<file\\s+name=\"([^\"]+)\""))
      {
        string f = m.Groups[1].Value;
        for (int pass = 0; pass < 5 && f.Contains("${{"); pass++)
        {
          // LocaleName becomes the wildcard *, so one entry can match a file for every locale;
          // other names come from the string table, and unknown ones stay so the entry is skipped
          // below.
          f = Regex.Replace(f, @"\$\{\{(\w+)\}\}", mm => mm.Groups[1].Value.Equals("LocaleName", StringComparison.OrdinalIgnoreCase) ? "*" : (strings.TryGetValue(mm.Groups[1].Value, out string value) ? value : mm.Value));
        }
        // Entries that still hold a placeholder after five passes are left out of both lists.
        if (!f.Contains("${{"))
        {
          // Forward slashes become backslashes and leading dots and backslashes are trimmed, so
          // ./a/b.txt becomes a\b.txt before it is joined to Root.
          string path = Path(f.Replace('/', '\\').TrimStart('.', '\\'));
          string dir = System.IO.Path.GetDirectoryName(path);
          // The file name part is used as a search pattern, so a * from LocaleName can match
          // several files, or none.
          string[] found = Directory.Exists(dir) ? Directory.GetFiles(dir, System.IO.Path.GetFileName(path)) : new string[0];
          files.AddRange(found);
          // Only literal names that match nothing count as missing; a wildcard entry that matches
          // nothing is not reported.
          if (found.Length == 0 && missing != null && !path.Contains("*")) missing.Add(f);
          continue;
        }
      }
      return files;
    }

    // removing a package from the list is not enough, because packages refer to each other by name
    private static void DropReferences(string file, HashSet<string> gone)
    {
      string text = File.ReadAllText(file);
      Dictionary<string, string> strings = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
      foreach (Match s in Regex.Matches(text, "<string\\s+name=\"([^\"]+)\"\\s+value=\"([^\"]*)\""))
      {
        if (!strings.ContainsKey(s.Groups[1].Value)) strings[s.Groups[1].Value] = s.Groups[2].Value;
      }
      // Matches a whole self-closing package line with its indentation and line break, so a
      // dropped entry leaves no blank line; after entries are handled here too, unlike in Load.
      string result = Regex.Replace(text, @"[ \t]*<package type=""(requires|installs|after)"" package=""([^""]+)""[^>]*/>[ \t]*\r?\n?", m =>
      {
        string n = m.Groups[2].Value;
        // A name written as a single ${{x}} placeholder is looked up in this file's string table
        // before comparing; other names are compared as written.
        Match v = Regex.Match(n, @"^\$\{\{([^}]+)\}\}$");
        if (v.Success && strings.ContainsKey(v.Groups[1].Value)) n = strings[v.Groups[1].Value];
        if (!gone.Contains(n)) return m.Value;
        // "after" lines are dropped without a log entry
        if (m.Groups[1].Value != "after") Log.Write("  " + System.IO.Path.GetFileName(file) + ": dropped \"" + m.Groups[1].Value + " " + n + "\"");
        return "";
      });
      // The file is rewritten only when something was dropped.
      if (result != text) WriteSame(file, text, result);
    }

    // keeps the encoding the file was written in
    public static void WriteSame(string file, string oldText, string newText)
    {
      // Reads the first three bytes: EF BB BF gives UTF-8 with a byte order mark, FF FE gives
      // UTF-16 little endian, and anything else is written as UTF-8 without a mark.
      byte[] bom = new byte[3];
      using (FileStream f = File.OpenRead(file)) f.Read(bom, 0, 3);
      Encoding enc;
      if (bom[0] == 0xEF && bom[1] == 0xBB && bom[2] == 0xBF) enc = new UTF8Encoding(true);
      else if (bom[0] == 0xFF && bom[1] == 0xFE) enc = Encoding.Unicode;
      else enc = new UTF8Encoding(false);
      File.WriteAllText(file, newText, enc);
    }

    // deletes files of a package and drops them from its .nvi
    public void RemoveFiles(string package, IEnumerable<string> relFiles)
    {
      NviPackage p = Get(package);
      // An unknown package name does nothing.
      if (p == null) return;
      string nvi = Path(p.NviFile);
      string dir = System.IO.Path.GetDirectoryName(nvi);
      string text = File.ReadAllText(nvi);
      string result = text;
      foreach (string f in relFiles)
      {
        // Names are relative to the folder that holds the package's .nvi, not to Root.
        string full = System.IO.Path.Combine(dir, f);
        if (File.Exists(full)) File.Delete(full);
        // The entry is removed from the .nvi even when the file was already gone; the name is
        // escaped and matched without regard to case.
        result = Regex.Replace(result, @"<file name=""" + Regex.Escape(f) + @"""[^>]*/>", "", RegexOptions.IgnoreCase);
      }
      if (result != text) WriteSame(nvi, text, result);
    }

    // dependencies that are no longer in the package, and deselected packages that still are
    public List<string> Check(ICollection<string> unwanted)
    {
      List<string> issues = new List<string>();
      // Names are compared without case, like Get.
      HashSet<string> names = new HashSet<string>(Packages.Select(p => p.Name), StringComparer.OrdinalIgnoreCase);
      foreach (NviPackage p in Packages)
      {
        foreach (string d in p.Requires.Concat(p.Installs))
        {
          // Both requires and installs entries are checked; names that still hold a placeholder
          // cannot be resolved and are not reported.
          if (!names.Contains(d) && !d.Contains("${{")) issues.Add(p.Name + " requires " + d + ", which is not in the package");
        }
      }
      foreach (string n in unwanted)
      {
        // Catches an unwanted package that Remove did not take out.
        if (names.Contains(n)) issues.Add(n + " was deselected but is still in the package");
      }
      return issues;
    }

    /// <summary>
    /// Computed by walking the tree on every read, not cached.
    /// </summary>
    public long Size { get { return Paths.TreeSize(Root); } }
  }
}
