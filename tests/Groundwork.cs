/*
 * Tests for three foundations: BuildOptions presets saved and loaded through a JSON file,
 * including the upgrade applied to presets older than version 2; Json.Parse and Json.Str on
 * objects, missing keys, null and non-object input; and Nsis reading an installer built on the
 * spot with makensis. The NSIS test is ignored unless makensis is found at its fixed path.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using NUnit.Framework;

namespace NVSlim.Tests
{
    // Presets, JSON and NSIS unpacking: the groundwork every build rests on.
    public class Groundwork
    {
        [Test]
        public void PresetRoundTripsAndMigratesOldVersions()
        {
            // One fixed temp path serves both saves, so the second save overwrites the first.
            var file = Path.Combine(Path.GetTempPath(), "nvslim-test-preset.json");
            // Version 2 means no migration applies on load, so a saved unattended of false should
            // come back false.
            var o = new BuildOptions { PresetVersion = 2, MsiPriority = "High" };
            o.Tweaks["clean"] = true;
            o.Tweaks["unattended"] = false;
            o.Save(file);
            var back = BuildOptions.Load(file);
            Assert.AreEqual("High", back.MsiPriority);
            Assert.IsTrue(back.Tweaks["clean"]);
            Assert.IsFalse(back.Tweaks["unattended"]);

            // A preset from before version 2 gets unattended switched on.
            o.PresetVersion = 1;
            // The same options saved as version 1 still say false, so a true on load can only come
            // from the migration.
            o.Save(file);
            Assert.IsTrue(BuildOptions.Load(file).Tweaks["unattended"]);
        }

        [Test]
        public void JsonParseGivesObjectsArraysAndEmptyForMissing()
        {
            // Arrays inside a parsed object come back as object[].
            var d = Json.Parse("{\"IDS\":[{\"a\":1}],\"s\":\"x\"}");
            Assert.IsInstanceOf<object[]>(d["IDS"]);
            Assert.AreEqual("x", Json.Str(d, "s"));
            // Str gives an empty string both for a missing key and for a null dictionary.
            Assert.AreEqual("", Json.Str(d, "none"));
            Assert.AreEqual("", Json.Str(null, "s"));
            // Only a top-level object parses; an array or invalid text gives null.
            Assert.IsNull(Json.Parse("[1,2]"));
            Assert.IsNull(Json.Parse("not json"));
        }

        [Test]
        public void NsisInstallerListsAndUnpacks()
        {
            if (!File.Exists("/usr/bin/makensis")) Assert.Ignore("makensis is not installed");
            // The "N" format gives 32 hex digits with no dashes, one fresh folder per run.
            var dir = Path.Combine(Path.GetTempPath(), "nvslim-nsis-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Path.Combine(dir, "src", "Display.Driver"));
            var data = new byte[70000];
            // A fixed seed gives the same 70000 bytes on every run.
            new Random(5).NextBytes(data);
            File.WriteAllText(Path.Combine(dir, "src", "setup.cfg"), "<setup/>");
            File.WriteAllBytes(Path.Combine(dir, "src", "Display.Driver", "nv.sys"), data);
            // Solid LZMA with two SetOutPath calls, so nv.sys is stored under Display.Driver and
            // is listed with a backslash separator.
            File.WriteAllText(Path.Combine(dir, "t.nsi"), "SetCompressor /SOLID lzma\nOutFile \"t.exe\"\nSection\nSetOutPath \"$INSTDIR\"\n"
                + "File \"src/setup.cfg\"\nSetOutPath \"$INSTDIR\\Display.Driver\"\nFile \"src/Display.Driver/nv.sys\"\nSectionEnd\n");
            // The test waits for makensis to finish before reading t.exe.
            var p = Process.Start(new ProcessStartInfo("makensis", "-V1 t.nsi") { WorkingDirectory = dir, UseShellExecute = false });
            p.WaitForExit();
            var exe = Path.Combine(dir, "t.exe");

            Assert.Greater(Nsis.Find(exe), 0);
            // AreEquivalent ignores order; names are relative to $INSTDIR.
            CollectionAssert.AreEquivalent(new[] { "setup.cfg", "Display.Driver\\nv.sys" }, Nsis.List(exe));
            var target = Path.Combine(dir, "out");
            Nsis.Extract(exe, target, new List<string>(), null, CancellationToken.None);
            // Comparing every byte shows the solid LZMA stream was fully decompressed.
            CollectionAssert.AreEqual(data, File.ReadAllBytes(Path.Combine(target, "Display.Driver", "nv.sys")));
        }
    }
}
