using System;
using System.Windows.Input;

namespace FirmwareUpdateTool
{
    /// <summary>
    /// What SelectMonitorWindow needs from its DataContext to run the close command.
    /// </summary>
    public interface IWindowMessageHandler
    {
        ICommand SelectMonitorWindowClosedCommand { get; }
        IntPtr NotificationHandle { get; }
    }
}
