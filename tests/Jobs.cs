using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using NUnit.Framework;

namespace NVSlim.Tests
{
    // The command-line jobs, run as a user runs them: NVSlim.exe under Mono, with the stand-ins of
    // stubs/ on PATH keeping their state in a folder of the test's own.
    public class Jobs
    {
        static readonly string Repo = Path.GetFullPath(Path.Combine(TestContext.CurrentContext.TestDirectory, "../../../.."));
        static readonly string Driver = Path.Combine(Repo, "tests/data/driver");
        string work;

        [SetUp]
        public void MakeWork()
        {
            work = Path.Combine(Path.GetTempPath(), "nvslim-test-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(work);
        }

        [TearDown]
        public void DropWork() { Directory.Delete(work, true); }

        ProcessStartInfo Mono(string exe, string args, bool redirect)
        {
            var psi = new ProcessStartInfo("mono", "\"" + exe + "\" " + args)
            { UseShellExecute = false, RedirectStandardOutput = redirect, RedirectStandardError = redirect };
            psi.EnvironmentVariables["PATH"] = Path.Combine(Repo, "stubs") + ":" + Environment.GetEnvironmentVariable("PATH");
            psi.EnvironmentVariables["NVSLIM_STUB_STATE"] = Path.Combine(work, "state");
            psi.EnvironmentVariables["NVSLIM_WEB_ROOT"] = "http://127.0.0.1:9";
            psi.EnvironmentVariables["SystemRoot"] = Path.Combine(Repo, "stubs");
            return psi;
        }

        int Run(string args, out string output)
        {
            using (var p = Process.Start(Mono(typeof(Installer).Assembly.Location, args, true)))
            {
                var err = p.StandardError.ReadToEndAsync();
                output = p.StandardOutput.ReadToEnd() + err.Result;
                p.WaitForExit();
                return p.ExitCode;
            }
        }

        string Build(string args)
        {
            string output;
            Assert.AreEqual(0, Run("--build --folder \"" + Driver + "\" --output folder --out \"" + Path.Combine(work, "out") + "\" " + args, out output), output);
            return Directory.GetDirectories(Path.Combine(work, "out")).Single();
        }

        [Test]
        public void BuildWithTweaksThenSilentInstallRunsSetupAndSteps()
        {
            File.WriteAllText(Path.Combine(work, "preset.json"),
                "{\"Tweaks\":{\"unattended\":true,\"clean\":true,\"notelemetry\":true,\"containerls\":true,\"pciids\":true},\"ExtraPciIds\":\"2705=2684\"}");
            string pkg = Build("--pci 2705 --preset \"" + Path.Combine(work, "preset.json") + "\"");
            Assert.IsFalse(Directory.Exists(Path.Combine(pkg, "NvTelemetry")));
            StringAssert.DoesNotContain("NvTelemetry", File.ReadAllText(Path.Combine(pkg, "setup.cfg")));
            StringAssert.Contains(@"PCI\VEN_10DE&DEV_2705", File.ReadAllText(Path.Combine(pkg, "Display.Driver/nv_disp.inf")));
            var info = Json.Read<PackageInfo>(File.ReadAllText(Path.Combine(pkg, PackageInfo.FileName)));
            CollectionAssert.AreEqual(new[] { "-s", "-clean" }, info.SetupArgs);
            CollectionAssert.AreEqual(new[] { "unlock-state" }, info.PreSteps);
            CollectionAssert.Contains(info.PostSteps, "containerls");

            string output;
            Assert.AreEqual(0, Run("--install-package \"" + pkg + "\" --silent", out output), output);
            var installed = Json.Parse(File.ReadAllText(Path.Combine(work, "state/nvidia-driver.json")));
            Assert.AreEqual("560.94", installed["version"]);
            CollectionAssert.AreEqual(new object[] { "-s", "-clean" }, (object[])installed["args"]);
            StringAssert.Contains("\"start\": \"disabled\"", File.ReadAllText(Path.Combine(work, "state/sc.json")));
        }

        [Test]
        public void SavedSetupExeStartedByItselfInstallsItsPayload()
        {
            string output;
            Assert.AreEqual(0, Run("--build --pci 2684 --folder \"" + Driver + "\" --output exe --out \"" + Path.Combine(work, "out") + "\"", out output), output);
            string exe = Directory.GetFiles(Path.Combine(work, "out"), "*-setup.exe").Single();
            Assert.IsTrue(Archive.HasPayload(exe));
            // The install window stays open when done; the test waits for the setup's work and closes it.
            string installed = Path.Combine(work, "state/nvidia-driver.json");
            using (var p = Process.Start(Mono(exe, "", false)))
            {
                for (int i = 0; i < 60 && !File.Exists(installed); i++) System.Threading.Thread.Sleep(500);
                if (!p.HasExited) p.Kill();
            }
            Assert.AreEqual("560.94", Json.Parse(File.ReadAllText(installed))["version"]);
        }

        [Test]
        public void BuildFromADriverInstallerUnpacksItsArchive()
        {
            // An installer as NVIDIA ships it: a Windows executable with the driver's 7z archive after it.
            string archive = Path.Combine(work, "driver.7z"), installer = Path.Combine(work, "560.94-desktop-win10-win11-64bit-international-dch-whql.exe");
            using (var p = Process.Start(new ProcessStartInfo("bsdtar", "--format 7zip -L -cf \"" + archive + "\" -C \"" + Driver + "\" .") { UseShellExecute = false }))
                p.WaitForExit();
            File.WriteAllBytes(installer, File.ReadAllBytes(typeof(Installer).Assembly.Location).Concat(File.ReadAllBytes(archive)).ToArray());
            string output;
            Assert.AreEqual(0, Run("--build --pci 2684 --file \"" + installer + "\" --output folder --out \"" + Path.Combine(work, "out") + "\"", out output), output);
            string pkg = Directory.GetDirectories(Path.Combine(work, "out")).Single();
            Assert.IsTrue(File.Exists(Path.Combine(pkg, "Display.Driver/nv_disp.inf")));
        }

        [Test]
        public void AmdCleanInstallReplacesOnlyTheDisplayDriver()
        {
            File.WriteAllText(Path.Combine(work, "preset.json"), "{\"Vendor\":\"amd\",\"Tweaks\":{\"unattended\":true,\"clean\":true}}");
            string output;
            Assert.AreEqual(0, Run("--build --pci 1002:744C --preset \"" + Path.Combine(work, "preset.json") + "\" --folder \"" + Path.Combine(Repo, "tests/data/amd") + "\" --output folder --out \"" + Path.Combine(work, "out") + "\"", out output), output);
            string pkg = Directory.GetDirectories(Path.Combine(work, "out")).Single();
            for (int i = 0; i < 2; i++)
                Assert.AreEqual(0, Run("--install-package \"" + pkg + "\" --silent", out output), output);
            var classes = Json.Read<System.Collections.Generic.List<System.Collections.Generic.Dictionary<string, string>>>(
                File.ReadAllText(Path.Combine(work, "state/pnputil.json"))).Select(d => d["class"]).ToList();
            Assert.AreEqual(1, classes.Count(c => c == "Display"), output);
            Assert.AreEqual(2, classes.Count(c => c == "MEDIA"), output);
        }

        [Test]
        public void BuildForACardTheDriverLacksFailsAndBadPciIdIsAUsageError()
        {
            string output;
            Assert.AreEqual(1, Run("--build --pci 1234 --folder \"" + Driver + "\" --output folder --out \"" + work + "\"", out output));
            StringAssert.Contains("does not support", output);
            Assert.AreEqual(2, Run("--build --pci zz --folder \"" + Driver + "\"", out output));
        }
    }
}
