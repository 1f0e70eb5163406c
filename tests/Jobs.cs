/*
 * Runs NVSlim's command-line jobs as a separate mono process. Each test gets a fresh work folder.
 * The process's PATH, HOME, SystemRoot, stub state folder and web root all point into the
 * repository's stubs folder or into that work folder. Results are checked through the JSON state
 * files the stubs write under work/state, through the package folders the build produces, and
 * through exit codes and output. Some jobs start commands without waiting, so several tests poll a
 * file for a bounded time before asserting.
 */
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
        /// <summary>
        /// Four levels above the test output folder is the repository root, which holds stubs/ and
        /// the tests/data fixtures.
        /// </summary>
        static readonly string Repo = Path.GetFullPath(Path.Combine(TestContext.CurrentContext.TestDirectory, "../../../.."));
        static readonly string Driver = Path.Combine(Repo, "tests/data/driver");
        /// <summary>
        /// webRoot is passed to every child as NVSLIM_WEB_ROOT; only the list and download test
        /// points it at a running server.
        /// </summary>
        string work, webRoot = "http://127.0.0.1:9";

        [SetUp]
        public void MakeWork()
        {
            // SetUp creates this folder for each test, and TearDown deletes it recursively.
            work = Path.Combine(Path.GetTempPath(), "nvslim-test-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(work);
        }

        [TearDown]
        public void DropWork() { Directory.Delete(work, true); }

        ProcessStartInfo Mono(string exe, string args, bool redirect)
        {
            // The exe path is quoted so that paths containing spaces stay one argument.
            var psi = new ProcessStartInfo("mono", "\"" + exe + "\" " + args)
            { UseShellExecute = false, RedirectStandardOutput = redirect, RedirectStandardError = redirect, WorkingDirectory = work };
            // stubs/ goes first, joined with a Unix colon, so its commands are found before the
            // system's.
            psi.EnvironmentVariables["PATH"] = Path.Combine(Repo, "stubs") + ":" + Environment.GetEnvironmentVariable("PATH");
            psi.EnvironmentVariables["NVSLIM_STUB_STATE"] = Path.Combine(work, "state");
            psi.EnvironmentVariables["NVSLIM_WEB_ROOT"] = webRoot;
            // HOME inside the work folder keeps anything the job writes under the home folder, and
            // the Downloads folder the memtest job searches, per test.
            psi.EnvironmentVariables["HOME"] = Path.Combine(work, "home");
            psi.EnvironmentVariables["SystemRoot"] = Path.Combine(Repo, "stubs");
            return psi;
        }

        int Run(string args, out string output)
        {
            // Runs the NVSlim assembly that the test project references.
            using (var p = Process.Start(Mono(typeof(Installer).Assembly.Location, args, true)))
            {
                // Stderr is read asynchronously while stdout is read to the end; reading both
                // synchronously could block if the child fills the stderr pipe.
                var err = p.StandardError.ReadToEndAsync();
                // Output is all of stdout followed by all of stderr, not interleaved.
                output = p.StandardOutput.ReadToEnd() + err.Result;
                p.WaitForExit();
                // Mono sometimes aborts its timer thread mid-sort while the process exits after a
                // registry write (its registry saves on a timer); the job is run once more then.
                if (p.ExitCode != 0 && output.Contains("Timer+Scheduler.RunSchedulerLoop"))
                    return Run(args, out output);
                return p.ExitCode;
            }
        }

        string Build(string args)
        {
            string output;
            // A nonzero exit fails with the job's output as the message.
            Assert.AreEqual(0, Run("--build --folder \"" + Driver + "\" --output folder --out \"" + Path.Combine(work, "out") + "\" " + args, out output), output);
            // Single throws unless the build made exactly one package folder.
            return Directory.GetDirectories(Path.Combine(work, "out")).Single();
        }

        [Test]
        public void BuildWithTweaksThenSilentInstallRunsSetupAndSteps()
        {
            // PhysX is absent from Components, while telemetry is listed even though the
            // notelemetry tweak is on.
            File.WriteAllText(Path.Combine(work, "preset.json"),
                "{\"Tweaks\":{\"unattended\":true,\"clean\":true,\"notelemetry\":true,\"containerls\":true,\"pciids\":true},\"Components\":[\"display\",\"hdaudio\",\"telemetry\"],\"ExtraPciIds\":\"2705=2684\"}");
            // With ExtraPciIds mapping 2705 to 2684, the built inf gains the 2705 device ID, as
            // checked below.
            string pkg = Build("--pci 2705 --preset \"" + Path.Combine(work, "preset.json") + "\"");
            // Telemetry is dropped despite being listed, and PhysX because it is unlisted.
            Assert.IsFalse(Directory.Exists(Path.Combine(pkg, "NvTelemetry")));
            Assert.IsFalse(Directory.Exists(Path.Combine(pkg, "PhysX")));
            Assert.IsTrue(Directory.Exists(Path.Combine(pkg, "HDAudio")));
            StringAssert.DoesNotContain("NvTelemetry", File.ReadAllText(Path.Combine(pkg, "setup.cfg")));
            StringAssert.Contains(@"PCI\VEN_10DE&DEV_2705", File.ReadAllText(Path.Combine(pkg, "Display.Driver/nv_disp.inf")));
            var info = Json.Read<PackageInfo>(File.ReadAllText(Path.Combine(pkg, PackageInfo.FileName)));
            // unattended and clean become -s and -clean, in that order.
            CollectionAssert.AreEqual(new[] { "-s", "-clean" }, info.SetupArgs);
            CollectionAssert.AreEqual(new[] { "unlock-state" }, info.PreSteps);
            CollectionAssert.Contains(info.PostSteps, "containerls");

            string output;
            Assert.AreEqual(0, Run("--install-package \"" + pkg + "\" --silent", out output), output);
            // The stub setup records the installed version and the arguments it received.
            var installed = Json.Parse(File.ReadAllText(Path.Combine(work, "state/nvidia-driver.json")));
            Assert.AreEqual("560.94", installed["version"]);
            CollectionAssert.AreEqual(new object[] { "-s", "-clean" }, (object[])installed["args"]);
            // The containerls post-step leaves the container service disabled.
            StringAssert.Contains("\"start\": \"disabled\"", File.ReadAllText(Path.Combine(work, "state/sc.json")));
        }

        [Test]
        public void SavedSetupExeStartedByItselfInstallsItsPayload()
        {
            string output;
            // An exe build names its output *-setup.exe.
            Assert.AreEqual(0, Run("--build --pci 2684 --folder \"" + Driver + "\" --output exe --out \"" + Path.Combine(work, "out") + "\"", out output), output);
            string exe = Directory.GetFiles(Path.Combine(work, "out"), "*-setup.exe").Single();
            Assert.IsTrue(Archive.HasPayload(exe));
            // The install window stays open when done; the test waits for the setup's work and closes it.
            string installed = Path.Combine(work, "state/nvidia-driver.json");
            // Started with no arguments and no redirection; the state file is polled up to 60
            // times at 500 ms, about 30 s.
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
            // -C makes archive paths relative to the driver folder; -L stores what symlinks point
            // to.
            using (var p = Process.Start(new ProcessStartInfo("bsdtar", "--format 7zip -L -cf \"" + archive + "\" -C \"" + Driver + "\" .") { UseShellExecute = false }))
                p.WaitForExit();
            // The NVSlim assembly serves as a Windows executable, with the 7z archive appended
            // after its bytes.
            File.WriteAllBytes(installer, File.ReadAllBytes(typeof(Installer).Assembly.Location).Concat(File.ReadAllBytes(archive)).ToArray());
            string output;
            // --file takes the installer in place of --folder.
            Assert.AreEqual(0, Run("--build --pci 2684 --file \"" + installer + "\" --output folder --out \"" + Path.Combine(work, "out") + "\"", out output), output);
            string pkg = Directory.GetDirectories(Path.Combine(work, "out")).Single();
            Assert.IsTrue(File.Exists(Path.Combine(pkg, "Display.Driver/nv_disp.inf")));
        }

        [Test]
        public void AmdCleanInstallReplacesOnlyTheDisplayDriver()
        {
            File.WriteAllText(Path.Combine(work, "preset.json"), "{\"Vendor\":\"amd\",\"Tweaks\":{\"unattended\":true,\"clean\":true}}");
            string output;
            // The PCI ID may be given as vendor:device.
            Assert.AreEqual(0, Run("--build --pci 1002:744C --preset \"" + Path.Combine(work, "preset.json") + "\" --folder \"" + Path.Combine(Repo, "tests/data/amd") + "\" --output folder --out \"" + Path.Combine(work, "out") + "\"", out output), output);
            string pkg = Directory.GetDirectories(Path.Combine(work, "out")).Single();
            // Installs the same package twice, so the pnputil log gathers both runs.
            for (int i = 0; i < 2; i++)
                Assert.AreEqual(0, Run("--install-package \"" + pkg + "\" --silent", out output), output);
            var classes = Json.Read<System.Collections.Generic.List<System.Collections.Generic.Dictionary<string, string>>>(
                File.ReadAllText(Path.Combine(work, "state/pnputil.json"))).Select(d => d["class"]).ToList();
            // Across both installs, Display appears once and MEDIA twice.
            Assert.AreEqual(1, classes.Count(c => c == "Display"), output);
            Assert.AreEqual(2, classes.Count(c => c == "MEDIA"), output);
        }

        [Test]
        public void ExitCodesForHelpUsageErrorsAndACardTheDriverLacks()
        {
            string output;
            Assert.AreEqual(0, Run("--help", out output), output);
            StringAssert.Contains("--install-menu", output);
            // Exit code 2 marks usage errors: an unknown job here, an unparsable PCI ID below.
            Assert.AreEqual(2, Run("--no-such-job", out output), output);
            // Exit code 1, with "does not support", for a card the driver lacks.
            Assert.AreEqual(1, Run("--build --pci 1234 --folder \"" + Driver + "\" --output folder --out \"" + work + "\"", out output));
            StringAssert.Contains("does not support", output);
            Assert.AreEqual(2, Run("--build --pci zz --folder \"" + Driver + "\"", out output));
        }

        [Test]
        public void ListShowsTheNewestDriverAndADownloadResumesThenMeetsTheSignatureCheck()
        {
            // The vendors' web services: stubs/web.py answering from a driver folder made here.
            string web = Path.Combine(work, "web"), file = "566.36-desktop-win10-win11-64bit-international-dch-whql.exe";
            Directory.CreateDirectory(Path.Combine(web, "files"));
            // Device 2684 maps to pfid 995, which two releases list; 566.36 is the newer.
            File.WriteAllText(Path.Combine(web, "drivers.json"), "{\"products\":[{\"name\":\"NVIDIA GeForce RTX 4090\",\"pfid\":995,\"psid\":129,\"devices\":[\"2684\"]}],\"nvidia\":["
                + "{\"version\":\"565.90\",\"date\":\"2024-10-22\",\"file\":\"old.exe\",\"dch\":1,\"whql\":1,\"products\":[995]},"
                + "{\"version\":\"566.36\",\"date\":\"2024-12-05\",\"file\":\"" + file + "\",\"dch\":1,\"whql\":1,\"products\":[995]}]}");
            // 2 << 20 is 2,097,152 bytes: an MZ header followed by zeros, which carries no
            // signature.
            var bytes = new byte[2 << 20];
            bytes[0] = (byte)'M'; bytes[1] = (byte)'Z';
            File.WriteAllBytes(Path.Combine(web, "files", file), bytes);
            string downloads = Path.Combine(work, "temp/downloads");
            Directory.CreateDirectory(downloads);
            // The .part file holds the first 1 << 20 = 1,048,576 bytes, so the download resumes at
            // half the file.
            File.WriteAllBytes(Path.Combine(downloads, file + ".part"), bytes.Take(1 << 20).ToArray());

            var free = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
            // Binding to port 0 lets the OS pick a free port, which is freed again for the server
            // to take.
            free.Start();
            int port = ((System.Net.IPEndPoint)free.LocalEndpoint).Port;
            free.Stop();
            webRoot = "http://127.0.0.1:" + port;
            using (var server = Process.Start(new ProcessStartInfo("python3", "\"" + Path.Combine(Repo, "stubs/web.py") + "\" " + port + " \"" + web + "\"")
                { UseShellExecute = false, RedirectStandardError = true }))
            {
                // Stderr is drained with an empty handler so the server's log does not fill the
                // pipe.
                server.ErrorDataReceived += delegate { };
                server.BeginErrorReadLine();
                try
                {
                    string output = "";
                    // Retries --list up to 50 times at 200 ms while the server starts.
                    for (int i = 0; i < 50 && Run("--list --pci 2684", out output) != 0; i++) System.Threading.Thread.Sleep(200);
                    StringAssert.Contains("Newest: 566.36", output);
                    // The build exits 1: the download resumes, fails the signature check, and
                    // leaves the downloads folder empty.
                    Assert.AreEqual(1, Run("--build --pci 2684 --output folder --out \"" + Path.Combine(work, "out") + "\" --temp \"" + Path.Combine(work, "temp") + "\"", out output), output);
                    StringAssert.Contains("Resuming at", output);
                    StringAssert.Contains("no valid NVIDIA or AMD signature", output);
                    CollectionAssert.IsEmpty(Directory.GetFiles(downloads));
                }
                finally { server.Kill(); }
            }
        }

        // The service as sc.exe keeps it, once its state file holds every text: some sc.exe calls are
        // not waited for (Installer.Run with wait false) and may end after the program.
        static System.Collections.Generic.Dictionary<string, object> Service(string sc, params string[] texts)
        {
            // Polls sc.json up to 40 times at 250 ms, about 10 s, until every text is present.
            // After that, it returns whatever entry is there.
            for (int i = 0; i < 40 && !texts.All(File.ReadAllText(sc).Contains); i++) System.Threading.Thread.Sleep(250);
            return (System.Collections.Generic.Dictionary<string, object>)Json.Parse(File.ReadAllText(sc))["NVDisplay.ContainerLocalSystem"];
        }

        [Test]
        public void ContextMenuPutsServicesOnDemandAndUninstallTurnsThemBack()
        {
            Directory.CreateDirectory(Path.Combine(work, "state"));
            string sc = Path.Combine(work, "state/sc.json"), output;
            // Starts from auto start, stopped, with one existing access entry and an audit part.
            File.WriteAllText(sc, "{\"NVDisplay.ContainerLocalSystem\":{\"start\":\"auto\",\"state\":\"STOPPED\",\"binPath\":\"\",\"sd\":\"D:(A;;CCLCSWLOCRRC;;;IU)S:(AU;FA;WP;;;WD)\"}}");
            Assert.AreEqual(0, Run("--context-menu", out output), output);
            var service = Service(sc, "demand", "RPWPLCLO");
            Assert.AreEqual("demand", service["start"]);
            // The new entry is added after the existing ones in the D: part, ahead of S:.
            Assert.AreEqual("D:(A;;CCLCSWLOCRRC;;;IU)(A;;RPWPLCLO;;;IU)S:(AU;FA;WP;;;WD)", service["sd"]);
            using (var key = Microsoft.Win32.Registry.ClassesRoot.OpenSubKey(@"Directory\Background\shell\NVSlim.nvcp\command"))
                StringAssert.EndsWith("NVSlim.exe\" --launch nvcp", (string)key.GetValue(""));

            // Uninstall returns the service to auto start and running, and removes the menu key.
            Assert.AreEqual(0, Run("--uninstall", out output), output);
            service = Service(sc, "auto", "RUNNING");
            Assert.AreEqual("auto", service["start"]);
            Assert.AreEqual("RUNNING", service["state"]);
            Assert.IsNull(Microsoft.Win32.Registry.ClassesRoot.OpenSubKey(@"Directory\Background\shell\NVSlim.nvcp"));
        }

        [Test]
        public void DailyCheckBoxCreatesAndRemovesTheScheduledTask()
        {
            // The Source page's box calls Updater.Enable; schtasks.exe is the stand-in on PATH.
            string path = Environment.GetEnvironmentVariable("PATH");
            // Updater runs in this process, so the test's own environment is changed and restored
            // in finally.
            Environment.SetEnvironmentVariable("PATH", Path.Combine(Repo, "stubs") + ":" + path);
            Environment.SetEnvironmentVariable("NVSLIM_STUB_STATE", Path.Combine(work, "state"));
            try
            {
                Updater.Enable(true);
                // Creating the task is not waited for (Installer.Run with wait false).
                for (int i = 0; i < 20 && !Updater.Enabled; i++) System.Threading.Thread.Sleep(250);
                Assert.IsTrue(Updater.Enabled);
                var task = (System.Collections.Generic.Dictionary<string, object>)Json.Parse(File.ReadAllText(Path.Combine(work, "state/schtasks.json")))["NVSlim driver check"];
                // The task runs the AppData copy with --check-update.
                Assert.AreEqual("\"" + Path.Combine(Paths.AppData, "NVSlim.exe") + "\" --check-update", task["run"]);
                Updater.Enable(false);
                // Disabling is checked at once, without polling.
                Assert.IsFalse(Updater.Enabled);
            }
            finally
            {
                Environment.SetEnvironmentVariable("PATH", path);
                Environment.SetEnvironmentVariable("NVSLIM_STUB_STATE", null);
            }
        }

        [Test]
        public void MemtestStartsAnUnpackedCopyFromItsOwnFolder()
        {
            // Unpacked into Downloads, as the page that MemTest offers tells the user.
            string dir = Path.Combine(work, "home/Downloads/memtest_vulkan-v0.5.0"), ran = Path.Combine(work, "ran");
            Directory.CreateDirectory(dir);
            // A shell script named as the exe records its working directory in ran; chmod makes it
            // executable.
            File.WriteAllText(Path.Combine(dir, "memtest_vulkan.exe"), "#!/bin/sh\npwd > \"" + ran + "\"\n");
            Process.Start("chmod", "+x \"" + Path.Combine(dir, "memtest_vulkan.exe") + "\"").WaitForExit();
            string output;
            Assert.AreEqual(0, Run("--memtest", out output), output);
            for (int i = 0; i < 20 && !File.Exists(ran); i++) System.Threading.Thread.Sleep(250);
            // The job must start the program with its own unpacked folder as the working
            // directory.
            Assert.AreEqual(dir, File.ReadAllText(ran).Trim());
        }
    }
}
