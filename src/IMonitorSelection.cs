namespace FirmwareUpdateTool
{
    /// <summary>
    /// The selection that SelectMonitorWindow reads from its DataContext.
    /// </summary>
    public interface IMonitorSelection
    {
        Monitor SelectedMonitor { get; }
    }
}
