/*
 * Removes Windows autostart entries for an application: Run and RunOnce registry values, a
 * Startup-folder shortcut, matching scheduled tasks and services, and two fixed executables in the
 * all-users Startup folder. RunAll calls the five routines in that order, each isolated so that a
 * failure in one does not stop the next. Tasks and services are handled through schtasks.exe and
 * sc.exe child processes, waited on one at a time.
 */
using static NordeRia.AppLogger;
using Microsoft.Win32;
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.ServiceProcess;

namespace NordeRia.Library.Update
{
    public static class StartupCleaner
    {
        /// <summary>
        /// Runs *all* cleanup routines for your app name.
        /// </summary>
        public static void RunAll(string appName = "TALTETRA Capture")
        {
            // Exceptions are swallowed here without logging; only the task and service routines
            // log their own warnings.
            try { RemoveRegistryRunEntries(appName); } catch (Exception) { }
            try { RemoveStartupFolderShortcut(appName); } catch (Exception) { }
            try { RemoveScheduledTasks(appName); } catch (Exception) { }
            try { RemoveServices(appName); } catch (Exception) { }
            try { RemoveExecutablesFromSystemStartup(); } catch (Exception) { }
        }

        //-----------------------------------
        // 1) HKCU/HKLM Run & RunOnce keys
        //-----------------------------------
        private static void RemoveRegistryRunEntries(string appName)
        {
            // OpenSubKey returns null when the key does not exist, which ?. skips, and DeleteValue
            // with false ignores a missing value. Opening an HKLM key for writing without
            // administrator rights throws, which ends this method early and leaves the later keys
            // untouched.
            using (var runUser = Registry.CurrentUser.OpenSubKey(
                       @"Software\Microsoft\Windows\CurrentVersion\Run", true))
                runUser?.DeleteValue(appName, false);

            using (var runMach = Registry.LocalMachine.OpenSubKey(
                       @"Software\Microsoft\Windows\CurrentVersion\Run", true))
                runMach?.DeleteValue(appName, false);

            using (var once = Registry.CurrentUser.OpenSubKey(
                       @"Software\Microsoft\Windows\CurrentVersion\RunOnce", true))
                once?.DeleteValue(appName, false);

            using (var onceMach = Registry.LocalMachine.OpenSubKey(
                       @"Software\Microsoft\Windows\CurrentVersion\RunOnce", true))
                onceMach?.DeleteValue(appName, false);
        }

        //----------------------------------------
        // 2) Any .lnk in the per-user Startup folder
        //----------------------------------------
        private static void RemoveStartupFolderShortcut(string name)
        {
            var startup = Environment.GetFolderPath(
                              Environment.SpecialFolder.Startup);
            // Only an exact file name is removed; the default name gives "TALTETRA Capture.lnk".
            var lnk = Path.Combine(startup, name + ".lnk");
            if (File.Exists(lnk))
                File.Delete(lnk);
        }

        //-----------------------------------------
        // 3) Scheduled Tasks that mention our prefix
        //-----------------------------------------
        private static void RemoveScheduledTasks(string prefix)
        {
            try
            {
                // Query all tasks in verbose list format
                var psi = new ProcessStartInfo("schtasks.exe", "/Query /FO LIST /V");
                {
                    // The surrounding braces are an ordinary statement block that sets properties,
                    // not an object initializer.
                    psi.UseShellExecute = false;
                    psi.RedirectStandardOutput = true;
                };
                var p = Process.Start(psi);
                // Output is read to the end before WaitForExit, so the child cannot stall on a
                // full output pipe.
                var outp = p.StandardOutput.ReadToEnd();
                p.WaitForExit();

                // list of task names
                var taskNames = outp
                    .Split(new[] { Environment.NewLine }, StringSplitOptions.RemoveEmptyEntries)
                    .Where(l => l.StartsWith("TaskName:", StringComparison.OrdinalIgnoreCase))
                    .Select(l => l.Split(new[] { ':' }, 2)[1].Trim())
                    .Where(n => n.IndexOf(prefix, StringComparison.OrdinalIgnoreCase) >= 0);

                foreach (var name in taskNames)
                {
                    var del = new ProcessStartInfo("schtasks.exe");
                    {
                        // ArgumentList quotes each entry, so a task name containing spaces reaches
                        // schtasks as one argument; /F skips the confirmation prompt.
                        del.ArgumentList.Add("/Delete");
                        del.ArgumentList.Add("/TN");
                        del.ArgumentList.Add(name);
                        del.ArgumentList.Add("/F");
                        del.UseShellExecute = false;
                    };
                    Process.Start(del)?.WaitForExit();
                }
            }
            catch
            {
                Logger.Warning($"Failed to remove scheduled tasks");
            }
        }

        //--------------------------------
        // 4) Installed services (with prefix)
        //--------------------------------
        private static void RemoveServices(string prefix)
        {
            // find any service whose name starts with the prefix
            var services = ServiceController
                .GetServices()
                .Where(s => s.ServiceName
                           .StartsWith(prefix, StringComparison.OrdinalIgnoreCase));

            // Matching here is a case-insensitive prefix test on the service name.
            foreach (var svc in services)
            {
                try
                {
                    // 1) Stop if still running
                    if (svc.Status != ServiceControllerStatus.Stopped)
                    {
                        svc.Stop();
                        // WaitForStatus throws if the service has not stopped within 10 seconds;
                        // that is caught and logged, and the delete below still runs.
                        svc.WaitForStatus(
                            ServiceControllerStatus.Stopped,
                            TimeSpan.FromSeconds(10)
                        );
                    }
                }
                catch
                {
                    Logger.Warning($"Failed to remove services");
                }

                // 2) Now issue the 'sc delete' against the *real* service name
                var psi = new ProcessStartInfo("sc.exe");
                {
                    psi.ArgumentList.Add("delete");
                    psi.ArgumentList.Add(svc.ServiceName);
                    psi.UseShellExecute = false;
                };
                // sc delete is issued whether or not the stop succeeded, and its exit code is not
                // checked.
                Process.Start(psi)?.WaitForExit();
            }
        }


        //------------------------------------------------
        // 5) Any Capture.exe/TestCapture.exe in all-users Startup
        //------------------------------------------------
        private static void RemoveExecutablesFromSystemStartup()
        {
            // Combining a one-element array just yields the CommonStartup folder path itself.
            var dir = Path.Combine(new[]
            {
            Environment.GetFolderPath(Environment.SpecialFolder.CommonStartup)
        });
            foreach (var exeName in new[] { "Capture.exe", "TestCapture.exe" })
            {
                var path = Path.Combine(dir, exeName);
                // If the first delete throws, for example without administrator rights, the second
                // name is not tried and RunAll absorbs the exception.
                if (File.Exists(path)) File.Delete(path);
            }
        }

    }
}
