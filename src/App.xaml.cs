using System.Linq;
using System.Windows;

namespace FirmwareUpdateTool
{
    /// <summary>
    /// Opens the dialogs one after another and stops and restarts the monitor programs between
    /// them. Every path ends in Shutdown, since the application shuts down only explicitly.
    /// </summary>
    public partial class App : Application
    {
        private void Application_Startup(object sender, StartupEventArgs e)
        {
            if (new PreWarningWindow().ShowDialog() == true)
            {
                // ProcessWindow lists the programs found here; it is shown only when there is any.
                ProcessController.Initialize();
                if (!ProcessController.GetDisplayNames().Any() || new ProcessWindow().ShowDialog() == true)
                {
                    // Stopped before SelectMonitorViewModel builds the monitor list.
                    ProcessController.Terminate();
                    bool? monitorSelected = new SelectMonitorWindow().ShowDialog();
                    ProcessController.RestartProcesses();

                    if (monitorSelected == true)
                    {
                        new PostWarningWindow().ShowDialog();
                    }
                }
            }

            Shutdown();
        }
    }
}
