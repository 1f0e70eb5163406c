/*
 * Turns two NVIDIA container services into on-demand services tied to the programs that need them.
 * Install copies the running executable to Program Files, sets each present service to manual
 * start and lets interactive users start and stop it. It then adds Start menu shortcuts and
 * desktop background menu entries that run that copy with --launch and a target id, and Uninstall
 * removes them and restores automatic start. Launch, guarded by a named mutex per target, starts
 * the needed services that are not running, opens the program, waits for its process to appear and
 * exit, and then stops only the services it started.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.ServiceProcess;
using System.Threading;
using Microsoft.Win32;

namespace NVSlim
{
    // The two services behind the NVIDIA Control Panel and the NVIDIA App are set to manual
    // and run only while one of the programs is open: a desktop context menu or Start menu
    // entry starts them, opens the program and stops them again once it has closed.
    static partial class Services
    {
        /// <summary>
        /// Id is the --launch value; Process is the process name without extension, used to watch
        /// the program; Services lists the services it needs running.
        /// </summary>
        sealed class Target { public string Id, Title, Process; public string[] Services; }

        /// <summary>
        /// The NVIDIA App needs both container services, while the Control Panel needs only the
        /// display one.
        /// </summary>
        static readonly Target[] Targets = {
            new Target { Id = "nvcp", Title = "NVIDIA Control Panel", Process = "nvcplui",
                Services = new[] { DisplayLS } },
            new Target { Id = "nvapp", Title = "NVIDIA App", Process = "NVIDIA app",
                Services = new[] { DisplayLS, AppLS } }
        };

        /// <summary>
        /// Install and Uninstall act on these two names directly, while Launch uses each target's
        /// own list.
        /// </summary>
        const string DisplayLS = "NVDisplay.ContainerLocalSystem";
        const string AppLS = "NvContainerLocalSystem";
        /// <summary>
        /// Explorer opens this AppsFolder path to start the Control Panel as a packaged app.
        /// </summary>
        const string CplAumid = @"shell:AppsFolder\NVIDIACorp.NVIDIAControlPanel_56jybvy8sckqj!NVIDIACorp.NVIDIAControlPanel";

        static string InstallDir
        {
            get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "NVSlim"); }
        }
        /// <summary>
        /// This is the all-users Start menu Programs folder, so the shortcuts show for every
        /// account.
        /// </summary>
        static string StartMenu
        {
            get { return Environment.GetFolderPath(Environment.SpecialFolder.CommonPrograms); }
        }

        /// <summary>
        /// The text is appended to Program's usage after two-space indenting, which lines its
        /// commands up with the main command list.
        /// </summary>
        public static string Help
        {
            get
            {
                return
@"NVSlim --launch nvcp|nvapp   start the services, open the program, stop the services when it closes
              [--tray]       show a tray icon while it waits
NVSlim --install-menu        services to manual, Start menu and desktop context menu entries
NVSlim --shortcut            only the Start menu entries
NVSlim --context-menu        only the desktop context menu entries
NVSlim --repair              set everything up again (after a driver update)
NVSlim --uninstall           remove entries, services back to automatic
";
            }
        }

        // Setting the services to manual and adding the entries needs administrator rights
        public static void SetupOnDemand() { Install(true, true); }

        /// <summary>
        /// shortcuts and contextMenu only choose which entries are written; the copy and the
        /// service changes happen in every case.
        /// </summary>
        public static void Install(bool shortcuts, bool contextMenu)
        {
            Directory.CreateDirectory(InstallDir);
            // The entries point to a copy of the program in Program Files
            var installedExe = Path.Combine(InstallDir, "NVSlim.exe");
            // Full paths are compared ignoring case, so a program already running from the copy is
            // not copied onto itself.
            if (!string.Equals(Path.GetFullPath(Paths.Exe), installedExe, StringComparison.OrdinalIgnoreCase))
                File.Copy(Paths.Exe, installedExe, true);

            foreach (var name in new[] { DisplayLS, AppLS })
            {
                // Services that are not installed are logged and skipped, and the rest of the
                // setup continues.
                if (!Exists(name)) { Log.Write("  service " + name + " not installed"); continue; }
                // sc.exe requires the space after "start="; demand means manual start.
                Installer.Run("sc.exe", "config " + name + " start= demand", false);
                AllowUsers(name);
            }
            foreach (var t in Targets)
            {
                // The shortcut name "<Title> (NVSlim).lnk" is the same one that Uninstall deletes.
                if (shortcuts)
                    Shortcut(Path.Combine(StartMenu, t.Title + " (NVSlim).lnk"), installedExe,
                        "--launch " + t.Id, t.Title + ", NVIDIA services only while it is open");
                if (contextMenu)
                {
                    // Directory\Background\shell holds the menu shown on right-clicking empty
                    // space in a folder or on the desktop; Uninstall removes this same NVSlim.<id>
                    // key.
                    using (var key = Registry.ClassesRoot.CreateSubKey(@"Directory\Background\shell\NVSlim." + t.Id))
                    {
                        // The default value is the menu text, Icon takes the icon from the copied
                        // executable, and Position "Bottom" puts the entry at the end of the menu.
                        key.SetValue("", t.Title + " (NVSlim)");
                        key.SetValue("Icon", installedExe);
                        key.SetValue("Position", "Bottom");
                        // The executable path is quoted because Program Files contains a space.
                        using (var cmd = key.CreateSubKey("command"))
                            cmd.SetValue("", "\"" + installedExe + "\" --launch " + t.Id);
                    }
                }
            }
            Log.Write("  on-demand services set up in " + InstallDir);
        }

        public static void Uninstall()
        {
            // Absent entries are no error: File.Exists guards the delete, and DeleteSubKeyTree is
            // told not to throw for a missing key.
            foreach (var t in Targets)
            {
                var lnk = Path.Combine(StartMenu, t.Title + " (NVSlim).lnk");
                if (File.Exists(lnk)) File.Delete(lnk);
                Registry.ClassesRoot.DeleteSubKeyTree(@"Directory\Background\shell\NVSlim." + t.Id, false);
            }
            foreach (var name in new[] { DisplayLS, AppLS })
                if (Exists(name))
                {
                    // Each present service goes back to automatic start and is also started right
                    // away rather than at the next boot.
                    Installer.Run("sc.exe", "config " + name + " start= auto", false);
                    Installer.Run("sc.exe", "start " + name, true);
                }
            Log.Write("On-demand services removed, services back to automatic.");
        }

        static bool Exists(string name)
        {
            // Compared ignoring case against every installed service; where the service list
            // can't be read (Mono has no ServiceController), sc.exe is asked instead.
            try
            {
                return ServiceController.GetServices().Any(s =>
                    string.Equals(s.ServiceName, name, StringComparison.OrdinalIgnoreCase));
            }
            catch (NotImplementedException) { return Installer.Run("sc.exe", "query " + name, true) == 0; }
        }

        // Interactive users gain rights to start, stop and query the service; the rest is unchanged.
        static void AllowUsers(string service)
        {
            // sdshow prints the service's security descriptor in SDDL, and Trim removes the
            // surrounding line breaks. An empty result, or one that already holds the ACE, leaves
            // the service unchanged, so repeated Install runs add the ACE only once.
            var sd = Installer.Capture("sc.exe", "sdshow " + service).Trim();
            const string ace = "(A;;RPWPLCLO;;;IU)";
            if (sd.Length == 0 || sd.Contains(ace)) return;
            // The ACE has to go into the DACL, which ends where the SACL part "S:" begins:
            // "D:(A;;CC;;;SY)S:(AU;FA;WP;;;WD)" becomes
            // "D:(A;;CC;;;SY)(A;;RPWPLCLO;;;IU)S:(AU;FA;WP;;;WD)". With no "S:" after the start,
            // the ACE is appended at the end.
            int saclStart = sd.IndexOf("S:", StringComparison.Ordinal);
            var updated = saclStart > 0 ? sd.Substring(0, saclStart) + ace + sd.Substring(saclStart) : sd + ace;
            Installer.Run("sc.exe", "sdset " + service + " " + updated, false);
        }

        // ---- launching ----

        public static int Launch(string id, bool tray)
        {
            // Unknown ids return 2, the same code as for wrong arguments.
            var t = Targets.FirstOrDefault(x => x.Id == id);
            if (t == null)
            {
                ShowMessage("Unknown program \"" + id + "\". Use nvcp or nvapp.");
                return 2;
            }
            bool first;
            // The mutex, named per target id, is owned by the first launcher. A second click while
            // that launcher waits only opens the program and leaves starting and stopping to the
            // first.
            using (var guard = new Mutex(true, "NVSlim.Launch." + id, out first))
            {
                if (!first)
                {
                    // Already running: just open the program
                    Open(t);
                    return 0;
                }
                var started = new List<string>();
                foreach (var name in t.Services)
                {
                    try
                    {
                        using (var sc = new ServiceController(name))
                        {
                            // Only services that were not running are added to started, so
                            // services already running beforehand are left running at the end.
                            if (sc.Status != ServiceControllerStatus.Running)
                            {
                                sc.Start();
                                // A service not running within 30 seconds makes WaitForStatus
                                // throw, which lands in the catch below.
                                sc.WaitForStatus(ServiceControllerStatus.Running, TimeSpan.FromSeconds(30));
                                started.Add(name);
                            }
                        }
                    }
                    catch (Exception e)
                    {
                        System.Windows.Forms.MessageBox.Show("Service " + name + " could not be started: " + e.Message
                            + "\r\n\r\nRun \"NVSlim --repair\" as administrator once.", "NVSlim",
                            System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Warning);
                        // Exit code 1 after the warning; the program is not opened, and services
                        // started for it are stopped again.
                        Stop(started);
                        return 1;
                    }
                }
                // A 1.5-second pause follows any service start before the program opens; when
                // every service was already running there is no pause.
                if (started.Count > 0)
                    Thread.Sleep(1500);

                Open(t);

                System.Windows.Forms.NotifyIcon trayIcon = null;
                // The tray icon exists only while this method waits and is disposed in the finally
                // block even if the waiting throws.
                if (tray)
                {
                    trayIcon = new System.Windows.Forms.NotifyIcon
                    {
                        Icon = System.Drawing.Icon.ExtractAssociatedIcon(Paths.Exe),
                        Text = "NVSlim: " + t.Title + " open",
                        Visible = true
                    };
                }
                try
                {
                    // The program can take a few seconds to appear after its icon was clicked
                    var deadline = DateTime.UtcNow.AddSeconds(60);
                    // Polls once a second for up to 60 seconds. If the process never appears, the
                    // next loop ends at once and the started services are stopped.
                    while (!Running(t))
                    {
                        if (DateTime.UtcNow >= deadline) break;
                        Thread.Sleep(1000);
                    }
                    // Then polls every 2 seconds until no process with the target's name remains,
                    // which also covers a copy opened by a second click, and no other target that
                    // needs a service started here is still open.
                    while (Running(t) || Targets.Any(o => o != t && o.Services.Any(started.Contains) && Running(o)))
                        Thread.Sleep(2000);
                }
                finally { if (trayIcon != null) trayIcon.Dispose(); }

                Stop(started);
                return 0;
            }
        }

        static void Stop(List<string> started)
        {
            // Stop errors are swallowed, so a service that is already stopping or gone does
            // not change the result.
            foreach (var name in started)
            {
                try
                {
                    using (var sc = new ServiceController(name))
                        if (sc.Status == ServiceControllerStatus.Running) sc.Stop();
                }
                catch (Exception) { }
            }
        }

        static bool Running(Target t)
        {
            // Only the count is needed; each Process object holds a handle, so all are disposed
            // before returning.
            var procs = Process.GetProcessesByName(t.Process);
            foreach (var p in procs) p.Dispose();
            return procs.Length > 0;
        }

        static void Open(Target t)
        {
            if (t.Id == "nvcp")
            {
                Process.Start("explorer.exe", CplAumid);
                return;
            }
            // The NVIDIA App starts from its fixed path under Program Files. When that file is
            // absent, a message replaces the launch, and Launch then waits out its 60 seconds
            // before stopping the services.
            var exe = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
                @"NVIDIA Corporation\NVIDIA app\CEF\NVIDIA app.exe");
            if (File.Exists(exe)) Process.Start(exe);
            else ShowMessage("The NVIDIA App is not installed.");
        }

        static void ShowMessage(string text)
        {
            System.Windows.Forms.MessageBox.Show(text, "NVSlim");
        }

        // ---- shortcut writing via the shell ----

        [System.Runtime.InteropServices.ComImport]
        [System.Runtime.InteropServices.InterfaceType(System.Runtime.InteropServices.ComInterfaceType.InterfaceIsIUnknown)]
        [System.Runtime.InteropServices.Guid("000214F9-0000-0000-C000-000000000046")]
        interface IShellLinkW
        {
            /// <summary>
            /// The members follow the interface's vtable order after IUnknown. COM calls them by
            /// slot, so the order must stay as is even though only SetPath, SetArguments,
            /// SetDescription and SetIconLocation are called.
            /// </summary>
            void GetPath(IntPtr pszFile, int cch, IntPtr pfd, int fFlags);
            void GetIDList(out IntPtr ppidl);
            void SetIDList(IntPtr pidl);
            void GetDescription(IntPtr pszName, int cch);
            void SetDescription([System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.LPWStr)] string pszName);
            void GetWorkingDirectory(IntPtr pszDir, int cch);
            void SetWorkingDirectory([System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.LPWStr)] string pszDir);
            void GetArguments(IntPtr pszArgs, int cch);
            void SetArguments([System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.LPWStr)] string pszArgs);
            void GetHotkey(out short pwHotkey);
            void SetHotkey(short wHotkey);
            void GetShowCmd(out int piShowCmd);
            void SetShowCmd(int iShowCmd);
            void GetIconLocation(IntPtr pszIconPath, int cch, out int piIcon);
            void SetIconLocation([System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.LPWStr)] string pszIconPath, int iIcon);
            void SetRelativePath([System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.LPWStr)] string pszPathRel, int dwReserved);
            void Resolve(IntPtr hwnd, int fFlags);
            void SetPath([System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.LPWStr)] string pszFile);
        }

        public static void Shortcut(string lnk, string target, string args, string description)
        {
            // The created object is filled in through IShellLinkW, then cast to IPersistFile,
            // which writes the .lnk file at lnk.
            var link = (IShellLinkW)new ShellLink();
            link.SetPath(target);
            link.SetArguments(args);
            link.SetDescription(description);
            // Icon index 0 is the first icon in the target file.
            link.SetIconLocation(target, 0);
            ((System.Runtime.InteropServices.ComTypes.IPersistFile)link).Save(lnk, false);
        }
    }
}
