/*
 * Holds one set of build settings, stored as JSON through Json.Write and Json.Read. Load repairs a
 * file after reading it: it fills in missing tweaks, clamps the thread count and migrates older
 * presets. LoadLastOrDefault falls back to fresh defaults that turn on each default tweak, and
 * Temp and Out replace empty folders with the Paths defaults.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace NVSlim
{
    // what to take, what to tweak and where to save it
    internal sealed class BuildOptions
    {
        // nvidia, amd
        public string Vendor = "nvidia";
        // best, folder, file
        public string Source = "best";
        public string Version = "";
        public string File = "";
        // device id
        public string PciId = "";
        public string Product = "";
        public bool Studio;
        public bool Dch = true;
        public bool Beta;
        public bool OtherMirrors = true;
        public string TempDir = "";
        public string OutputDir = "";
        public int TimeoutSeconds = 30;
        public Dictionary<string, bool> Tweaks = new Dictionary<string, bool>();
        // component ids to keep; null means the recommended ones
        public List<string> Components;
        public string MsiPriority = "";
        // extra device ids
        public string ExtraPciIds = "";
        // threads for compressing the setup exe; Load keeps it between 1 and 8
        public int CompressionThreads = 4;
        // "exe" saves the package as a setup exe, anything else as a folder
        public string Output = "install";
        // presets below version 2 get the unattended tweak turned on when loaded
        public int PresetVersion;

        public bool On(string tweak)
        {
            bool v;
            // A tweak missing from the dictionary counts as off.
            return Tweaks.TryGetValue(tweak, out v) && v;
        }

        public string Temp { get { return !String.IsNullOrEmpty(TempDir) ? TempDir : Paths.DefaultTemp; } }
        public string Out { get { return !String.IsNullOrEmpty(OutputDir) ? OutputDir : Paths.DefaultOutput; } }

        public void Save(string file)
        {
            // GetFullPath gives a bare file name a directory, so CreateDirectory has a path to
            // work with.
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(file)));
            System.IO.File.WriteAllText(file, Json.Write(this));
        }

        public static BuildOptions Load(string file)
        {
            BuildOptions o = Json.Read<BuildOptions>(System.IO.File.ReadAllText(file));
            if (o.Tweaks == null) o.Tweaks = new Dictionary<string, bool>();
            // For example, 0 becomes 1 and 16 becomes 8.
            o.CompressionThreads = Math.Max(1, Math.Min(8, o.CompressionThreads));
            if (o.PresetVersion < 2)
            {
                o.Tweaks["unattended"] = true;
                // Raising the version means that once the preset is saved again, the migration is
                // not repeated and a later choice to turn unattended off survives.
                o.PresetVersion = 2;
            }
            return o;
        }

        // the settings of the last launch, or the recommended ones
        public static BuildOptions LoadLastOrDefault()
        {
            try
            {
                // Any error while reading is logged, and the defaults are used instead.
                if (System.IO.File.Exists(Paths.LastPreset)) return Load(Paths.LastPreset);
            }
            catch (Exception x) { Log.Write("Last selection not loaded: " + x.Message); }

            BuildOptions o = new BuildOptions();
            // Fresh defaults are already at version 2, so a later load does not force the
            // unattended tweak on.
            o.PresetVersion = 2;
            foreach (Tweak t in TweakList.All) if (t.Default) o.Tweaks[t.Id] = true;
            return o;
        }
    }
}
