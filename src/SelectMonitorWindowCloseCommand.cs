/*
 * Command run when the selection window closes. If a monitor is passed, it sets that monitor's OSD
 * status to non-display, and it then unregisters the device-notification handle stored by the
 * source-initialized command.
 */
using System;
using System.Windows.Input;
using System.Windows.Interop;
using System.Runtime.InteropServices;
using System.Windows;

namespace FirmwareUpdateTool
{
public class SelectMonitorWindowCloseCommand : ICommand
{
	internal class CommandParameter
	{
		public Monitor Monitor { get; set; }
		public IntPtr NotificationHandle { get; set; }
	}

	#region Win32APIs
	[DllImport("user32.dll", SetLastError=true)]
	static extern bool UnregisterDeviceNotification(IntPtr Handle);
	#endregion

	public Monitor SelectedMonitor { get; set; }

	public event EventHandler CanExecuteChanged;

#region ICommand Members
	/// <summary>
	/// Always executable; CanExecuteChanged is never raised.
	/// </summary>
	public bool CanExecute(object parameter)
	{
		return true;
	}

	public void Execute(object parameter)
	{
		var p = parameter as CommandParameter;
		if (p.Monitor != null)
		{
			Libfwupdate.FWMonitorSetOSDStatus(p.Monitor.Handle, (int)FW_OSD_STATUS.FW_OSD_NONDISPLAY);
		}

		UnregisterDeviceNotification(p.NotificationHandle);
	}
#endregion
}
}
