/*
 * Stops a fixed set of programs and one Windows service, and can start some of them again
 * afterwards. Initialize builds the table of known entries, takes a WMI snapshot of running
 * processes and joins the two by name into the victims list. Terminate, RestartProcesses and
 * GetDisplayNames all read that list, so Initialize must run first, and a process started after
 * the snapshot is not seen. Terminate stops each match by its entry's method: it kills the
 * process, stops the service, or sends a quit request over named pipes and kills the process if it
 * is still running after five seconds. The Terminated flag that Terminate sets on the shared entry
 * decides what RestartProcesses starts again.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Security.Principal;
using System.ServiceProcess;
using System.Management;
using System.Threading;

namespace FirmwareUpdateTool
{
    internal static class ProcessController
    {
        /// <summary>
        /// Fixed table of known programs, rebuilt by Initialize and joined against the WMI results.
        /// </summary>
        private static List<ProcessControlInfo> processList;
        /// <summary>
        /// Running matches in ascending StopPriority order; this is null until Initialize runs, so
        /// Terminate, RestartProcesses and GetDisplayNames fail if called before it.
        /// </summary>
        private static IEnumerable<VictimProcess> victims;

        /// <summary>
        /// One table entry: the process name used to find the program, whether it is listed, how it
        /// is stopped and whether it is relaunched. Terminated is stored here, so every running
        /// instance matched to the entry shares it.
        /// </summary>
        internal class ProcessControlInfo
        {
            /// <summary>
            /// Kill ends the process directly, Service stops a Windows service, and Bagel sends a
            /// quit request over named pipes before killing whatever is still running.
            /// </summary>
            internal enum ControlMethod { Kill, Service, Bagel };

            public string DisplayName { get; set; }
            public string ProcessName { get; set; }
            public string BagelPipeName { get; set; }
            public string DataSubFolder { get; set; }
            public bool IsShown { get; set; }
            public ControlMethod Method { get; set; }
            public bool Relaunch { get; set; }
            /// <summary>
            /// Lower values are stopped first. The table only uses 0 and 100, so every 100 entry is
            /// stopped after all the 0 entries, and equal priorities keep their WMI order.
            /// </summary>
            public ushort StopPriority { get; set; }
            /// <summary>
            /// Set by Terminate and read by RestartProcesses; the constructor starts it at false.
            /// </summary>
            public bool Terminated { get; set; }

            public ProcessControlInfo(string displayName, string processName, bool isShown, ControlMethod method, bool relaunch, ushort priority)
            {
                DisplayName = displayName;
                ProcessName = processName;

                // Pipe name and data subfolder both default to the process name. They can be
                // overwritten after construction, as Initialize does for one pipe name.
                BagelPipeName = ProcessName;
                DataSubFolder = ProcessName;

                IsShown = isShown;

                Method = method;
                Relaunch = relaunch;

                StopPriority = priority;

                Terminated = false;
            }
        }

        /// <summary>
        /// Holds the three Win32_Process fields the join needs, with Name already stripped of its
        /// extension.
        /// </summary>
        internal class WMIProcess
        {
            public string Name { get; private set; }
            public int Id { get; private set; }
            public string ExecutablePath { get; private set; }

            public WMIProcess(string name, int processId, string executablePath)
            {
                Name = name;
                Id = processId;
                ExecutablePath = executablePath;
            }
        }

        /// <summary>
        /// One running process matched to a table entry; two instances of one program produce two
        /// victims that share one ControlInfo.
        /// </summary>
        internal class VictimProcess
        {
            public int ProcessId { get; private set; }
            public ProcessControlInfo ControlInfo { get; private set; }
            public string ExecutablePath { get; private set; }

            public VictimProcess(int processId, ProcessControlInfo controlInfo, string executablePath)
            {
                ProcessId = processId;

                // Service entries keep no executable path, so ExecutablePath stays null for them;
                // they are restarted through the service controller, not by launching a file.
                if (controlInfo.Method != ProcessControlInfo.ControlMethod.Service)
                    ExecutablePath = executablePath;

                ControlInfo = controlInfo;
            }
        }

        /// <summary>
        /// Each call builds a fresh table and snapshot, which also resets every Terminated flag to
        /// false.
        /// </summary>
        public static void Initialize()
        {
            //
            // Create list of processes to control
            //
            processList = new List<ProcessControlInfo>();
            // Arguments: display name, process name without .exe, shown by GetDisplayNames, stop
            // method, relaunch in RestartProcesses, stop priority. Entries with an empty display
            // name have IsShown false.
            processList.Add(new ProcessControlInfo("ColorNavigator 6", "ColorNavigator 6", true, ProcessControlInfo.ControlMethod.Kill, false, 0));
            processList.Add(new ProcessControlInfo("", "cn6_eacore", false, ProcessControlInfo.ControlMethod.Kill, false, 100));
            processList.Add(new ProcessControlInfo("ColorNavigator 7", "ColorNavigator 7", true, ProcessControlInfo.ControlMethod.Bagel, false, 0));
            processList.Add(new ProcessControlInfo("ColorNavigator NX", "ColorNavigator NX", true, ProcessControlInfo.ControlMethod.Kill, false, 0));
            processList.Add(new ProcessControlInfo("", "cnnx_eacore", false, ProcessControlInfo.ControlMethod.Kill, false, 100));
            processList.Add(new ProcessControlInfo("ColorNavigator NetAgent", "CNNetAgent", false, ProcessControlInfo.ControlMethod.Kill, true, 0));
            processList.Add(new ProcessControlInfo("UniColor Pro", "ucpro", true, ProcessControlInfo.ControlMethod.Kill, false, 0));
            processList.Add(new ProcessControlInfo("(RadiCS 4)", "BacklightSaver", false, ProcessControlInfo.ControlMethod.Kill, true, 100));
            // Bagel entry whose pipe name differs from its process name; its DataSubFolder stays
            // the process name.
            var radiCS5Entry = new ProcessControlInfo("(RadiCS 5)", "RadiCS5", false, ProcessControlInfo.ControlMethod.Bagel, false, 0);
            radiCS5Entry.BagelPipeName = "RadiCS";
            processList.Add(radiCS5Entry);
            // The only Service entry. It is still found by matching its process name in the WMI
            // snapshot, so it is handled only if that process is running. Its display name is
            // passed to ServiceController.
            processList.Add(new ProcessControlInfo("RadiCS5 Service", "RadiCS5Service", false, ProcessControlInfo.ControlMethod.Service, true, 100));
            processList.Add(new ProcessControlInfo("ScreenManager Pro", "Lcdctrl", true, ProcessControlInfo.ControlMethod.Kill, false, 0));
            processList.Add(new ProcessControlInfo("Screen InStyle", "ScreenInStyle", true, ProcessControlInfo.ControlMethod.Kill, true, 0));

            //
            // Build a victim list
            //
            SearchProcesses();
        }

        /// <summary>
        /// Keeps only processes whose name exactly matches a table ProcessName; the join uses
        /// default string equality, so the match is case-sensitive. ToList fixes the result, so
        /// later process starts are not seen until Initialize runs again.
        /// </summary>
        static private void SearchProcesses()
        {
            //
            // Get all processes from WMI, to include processes running with
            // administrator privileges.
            //
            var wmiProcesses = new List<WMIProcess>();
            using (var mc = new ManagementClass("Win32_Process"))
            {
                using (var instances = mc.GetInstances())
                {
                    foreach (var instance in instances)
                    {
                        // A process whose executable path is null is skipped, so it can never
                        // become a victim even if its name matches.
                        if (instance["Name"] != null && instance["ProcessId"] != null && instance["ExecutablePath"] != null)
                        {
                            //
                            // Process names on WMI include a extension (*.exe), so
                            // formatting is needed to getting window process name.
                            //
                            string wmiName = Path.GetFileNameWithoutExtension(instance["Name"].ToString());
                            // ProcessId is parsed from its string form to get an int.
                            wmiProcesses.Add(new WMIProcess(wmiName, int.Parse(instance["ProcessId"].ToString()), instance["ExecutablePath"].ToString()));
                        }

                        // Each instance is disposed as soon as it has been read.
                        instance.Dispose();
                    }
                }
            }

            //
            // Retrive only the matched one from processList and copy them to victims
            //
            victims = (from wmiProcess in wmiProcesses
                       join controlInfo in processList on wmiProcess.Name equals controlInfo.ProcessName
                       orderby controlInfo.StopPriority
                       select new VictimProcess(wmiProcess.Id, controlInfo, wmiProcess.ExecutablePath)).ToList();
        }



        /// <summary>
        /// Walks the victims in priority order and stops each one by its entry's method, ignoring
        /// failures so that the remaining victims are still handled. Kill and Bagel victims are
        /// always marked Terminated, even if the process was already gone. A Service victim is
        /// marked only when the service reaches Stopped.
        /// </summary>
        static public void Terminate()
        {
            foreach (var victim in victims)
            {
                switch (victim.ControlInfo.Method)
                {
                    case ProcessControlInfo.ControlMethod.Kill:
                        try
                        {
                            // GetProcessById throws if the id no longer exists, which lands in the
                            // catch below.
                            using var target = Process.GetProcessById(victim.ProcessId);
                            KillProcess(target);
                        }
                        catch (Exception)
                        {
                            //
                            // Process may have terminated, not a problem
                            //
                        }

                        victim.ControlInfo.Terminated = true;

                        break;


                    case ProcessControlInfo.ControlMethod.Service:
                        // Without administrator rights the service is left alone and stays
                        // unmarked, so RestartProcesses will not try to start it.
                        if (IsAdministrator())
                        {
                            // This can block for about 30 seconds while it polls for the Stopped
                            // state.
                            if (ControlService(victim.ControlInfo.DisplayName, false) == true)
                            {
                                victim.ControlInfo.Terminated = true;
                            }
                        }

                        break;

                    case ProcessControlInfo.ControlMethod.Bagel:
                        // The quit request is sent to every pipe first; the process then has five
                        // seconds to exit before it is killed.
                        QuitBagelProcesses(victim.ControlInfo.BagelPipeName, victim.ControlInfo.DataSubFolder);
                        try
                        {
                            using var target = Process.GetProcessById(victim.ProcessId);

                            // if not exited, then enforce close
                            var exited = target.WaitForExit(5 * 1000);
                            if (!exited)
                            {
                                KillProcess(target);
                            }
                        }
                        catch (Exception) { }

                        victim.ControlInfo.Terminated = true;

                        break;
                }
            }
        }


        /// <summary>
        /// True only when the current token is in the built-in Administrators group; under UAC, a
        /// run that is not elevated returns false.
        /// </summary>
        static public bool IsAdministrator()
        {
            WindowsIdentity identity = WindowsIdentity.GetCurrent();
            WindowsPrincipal principal = new WindowsPrincipal(identity);
            return principal.IsInRole(WindowsBuiltInRole.Administrator);
        }

        /// <summary>
        /// Moves a service to Running (start is true) or Stopped and reports whether it got there.
        /// Returns true at once if the service is already in that state; otherwise it sends the
        /// request and checks once a second, up to 30 times. Any exception, such as a missing
        /// service or missing rights, yields false.
        /// </summary>
        static private bool ControlService(string displayName, bool start)
        {
            using (ServiceController service = new ServiceController(displayName))
            {
                try
                {
                    var expectedState = start ? ServiceControllerStatus.Running : ServiceControllerStatus.Stopped;

                    if (service.Status == expectedState)
                        return true;

                    if (start)
                        service.Start();
                    else
                        service.Stop();

                    // Confirm if state has been changed due to asynchronous processing
                    for (uint checkCount = 30; checkCount > 0; checkCount--)
                    {
                        // After 30 checks the loop ends, so a service that needs more than about
                        // 30 seconds makes the method return false.
                        Thread.Sleep(1000);
                        // Refresh is needed because ServiceController caches Status from its last
                        // query.
                        service.Refresh();

                        if (service.Status == expectedState)
                            return true;
                    }
                }
                catch (Exception)
                {
                    //
                    // Service control failed, possibly because of process has already terminated (or permission lack)
                    //
                }
            }

            return false;
        }

        /// <summary>
        /// Errors from Kill, for example when the process has already exited, are ignored, and the
        /// call does not wait for the process to end.
        /// </summary>
        static private void KillProcess(Process process)
        {
            try
            {
                process.Kill();
            }
            catch (Exception) 
            {
                //
                // Process may have terminated, not a problem
                //
            }
        }

        /// <summary>
        /// Sends the quit request to one pipe per file in the entry's lid folder under the common
        /// application data folder, then to the base pipe. For example, pipe name X and a lid file
        /// named 2 give the pipe X_2. Any exception, including a pipe that does not answer, ends
        /// the method without an error.
        /// </summary>
        static private void QuitBagelProcesses(string pipeName, string settingFolder)
        {
            try
            {
                // pipe of each monitor that connected bagel
                var bagelLidFolder = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + @"\EVSATOR\" + settingFolder + @"\lid";
                if (Directory.Exists(bagelLidFolder))
                {
                    // Only the file names are used; the files' contents are not read.
                    string[] files = Directory.GetFiles(bagelLidFolder);
                    foreach (var file in files)
                    {
                        QuitBagelProcess(pipeName + "_" + Path.GetFileName(file));
                    }
                }

                // pipe when connect via session 1 account, or for selected monitor
                QuitBagelProcess(pipeName);
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Connects to a local pipe, waiting at most one second, and writes one JSON request with
        /// method DELETE for the Application uri. Connect throws a TimeoutException if no server
        /// answers in time, and the caller catches it.
        /// </summary>
        static private void QuitBagelProcess(string pipeName)
        {
            using (var pipe = new NamedPipeClientStream(".", pipeName, PipeDirection.InOut,
                    PipeOptions.Asynchronous, TokenImpersonationLevel.None, HandleInheritability.Inheritable))
            {
                pipe.Connect(1000);
                // Disposing the writer flushes the text and closes the pipe; no reply is read.
                using (var sw = new StreamWriter(pipe))
                {
                    string json =
                        "{\"id\": 0," +
                        "\"type\": \"tongs\"," +
                        "\"process\": \"FirmwareUpdateTool\"," +
                        "\"dataType\": \"bridge-cross\"," +
                        "\"target\": \"ApplicationMain\"," +
                        "\"message\": {" +
                        "\"uri\": \"/bagel.evsator.com/Application\"," +
                        "\"settings\": {" +
                        "\"method\":\"DELETE\"}}}";
                    sw.Write(json);
                }
            }

        }
        /// <summary>
        /// Restarts only entries that allow relaunch and were marked Terminated. Kill and Bagel
        /// victims are launched again from their recorded path, once per stopped instance, and the
        /// service is started only with administrator rights.
        /// </summary>
        static public void RestartProcesses()
        {
            foreach (var victim in victims.Where(c => c.ControlInfo.Relaunch == true && c.ControlInfo.Terminated == true))
            {
                switch (victim.ControlInfo.Method)
                {
                    case ProcessControlInfo.ControlMethod.Kill:
                    case ProcessControlInfo.ControlMethod.Bagel:
                        if (!string.IsNullOrEmpty(victim.ExecutablePath))
                        {
                            LaunchProcess(victim.ExecutablePath);
                        }
                        break;


                    case ProcessControlInfo.ControlMethod.Service:
                        if (IsAdministrator())
                        {
                            ControlService(victim.ControlInfo.DisplayName, true);
                        }
                        break;
                }
            }
        }

        /// <summary>
        /// Starts the file with default options, ignores launch errors and disposes the returned
        /// Process at once.
        /// </summary>
        private static void LaunchProcess(string path)
        {
            try
            {
                Process.Start(path)?.Dispose();
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Lazy query over the victims list as it is at this call. It yields one display name per
        /// running instance whose entry has IsShown set, and nothing is evaluated until it is
        /// enumerated.
        /// </summary>
        static public IEnumerable<string> GetDisplayNames()
        {
            return from c in victims
                   where c.ControlInfo.IsShown == true
                   select c.ControlInfo.DisplayName;
        }
    }
}
