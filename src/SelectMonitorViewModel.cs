/*
 * Backs the monitor selection window. It keeps the monitors found through the Libmctrl calls
 * together with the current selection, and it rebuilds that list when a device whose name contains
 * one of three listed VID strings arrives or is removed. Selecting a monitor sets its OSD status
 * to display and sets the previously selected monitor to non-display. The window's
 * source-initialized command hooks OnMessage into the window and stores the device-notification
 * handle in NotificationHandle; the close command later clears the OSD and unregisters that
 * handle.
 */
using Emdriver;

using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Windows.Input;

namespace FirmwareUpdateTool
{
    public class SelectMonitorViewModel : INotifyPropertyChanged, IWindowMessageHandler, IMonitorSelection
    {
        /// <summary>
        /// These are the standard Windows message and broadcast codes; only arrival, removal and
        /// the device-interface type are acted on.
        /// </summary>
        const int WM_DEVICECHANGE = 0x219;
        const int DBT_DEVNODES_CHANGED = 0x7;
        const int DBT_DEVICEARRIVAL = 0x8000;
        const int DBT_DEVICEREMOVECOMPLETE = 0x8004;
        const int DBT_DEVTYP_DEVICEINTERFACE = 5;

        private Monitor selectedMonitor;

        private ObservableCollection<Monitor> monitors = new ObservableCollection<Monitor>();

        private SelectMonitorWindowSourceInitializedCommand sourceInitializedCommand = new SelectMonitorWindowSourceInitializedCommand();
        private SelectMonitorWindowCloseCommand closedCommand = new SelectMonitorWindowCloseCommand();

        public Monitor SelectedMonitor
        {
            get
            {
                return selectedMonitor;
            }
            set
            {
                Monitor oldMonitor = selectedMonitor;
                selectedMonitor = value;
                // The close command receives each new selection, although its Execute uses the
                // monitor passed in its parameter.
                closedCommand.SelectedMonitor = selectedMonitor;
                OnPropertyChanged("SelectedMonitor");

                // The old monitor is switched to non-display before the new one is switched to
                // display. Setting the same monitor again switches it off and then on, and setting
                // null only switches the old one off.
                if (oldMonitor != null)
                    Libfwupdate.FWMonitorSetOSDStatus(oldMonitor.Handle, (int)FW_OSD_STATUS.FW_OSD_NONDISPLAY);

                if (selectedMonitor != null)
                    Libfwupdate.FWMonitorSetOSDStatus(selectedMonitor.Handle, (int)FW_OSD_STATUS.FW_OSD_DISPLAY);
            }
        }

        public ObservableCollection<Monitor> Monitors
        {
            get
            {
                return monitors;
            }

            set
            {
                monitors = value;
            }
        }

        public IntPtr NotificationHandle { get; set; }

        
        /// <summary>
        /// The list is built during construction, so a first monitor, if any, is already selected
        /// with its OSD set to display.
        /// </summary>
        public SelectMonitorViewModel()
        {
            this.CreateMonitorList();
        }

        /// <summary>
        /// Also runs on every matching device arrival or removal. The old selection is remembered
        /// by serial and product, not by reference, because new Monitor objects are created each
        /// time.
        /// </summary>
        private void CreateMonitorList()
        {
            // Save the previous selection before refreshing the list
            string selectedSerial = SelectedMonitor?.Serial;
            string selectedProduct = SelectedMonitor?.Product;

            // Cancel serialization in case program terminated during monitor control
            Libmctrl.EmReleaseEx(1);
            Thread.Sleep(500);

            // Build itemsource
            monitors.Clear();

            // Select monitor connected via normal interface
            var numberOfMonitors = Libmctrl.EmFindEx(1);

            // Indexes run from 0 up to the count from EmFindEx. A monitor whose serial and product
            // cannot be read is left out, so the list can be shorter than that count.
            for (int index = 0; index < numberOfMonitors; index++)
            {
                UIntPtr emHandle = UIntPtr.Zero;
                Libmctrl.EmRetrieveEx(1, index, ref emHandle);

                // Get monitor serial number and product name
                StringBuilder serialNumber = new StringBuilder(9);
                StringBuilder productName = new StringBuilder(17);

                if (EmError.EmSUCCEEDED(Libfwupdate.FWMonitorGetSerialProduct(emHandle, serialNumber, productName)))
                {
                    monitors.Add(new Monitor(serialNumber.ToString(), productName.ToString(), emHandle));
                }
            }

            // Restore the previous selection or use the first monitor
            if (string.IsNullOrEmpty(selectedSerial) || string.IsNullOrEmpty(selectedProduct))
            {
                // With no previous selection, the first monitor is chosen, or null if the list is
                // empty.
                SelectedMonitor = monitors.FirstOrDefault();
            }
            else
            {
                // Both serial and product must match; if that monitor is gone, the selection
                // becomes null.
                SelectedMonitor = monitors.FirstOrDefault(m =>
                    m.Serial == selectedSerial && m.Product == selectedProduct);
            }

            // Notify UI to update the ComboBox selection
            OnPropertyChanged("SelectedMonitor");
        }

        public ICommand SelectMonitorWindowClosedCommand
        {
            get
            {
                return closedCommand;
            }
        }

        public ICommand SelectMonitorWindowSourceInitializedCommand
        {
            get
            {
                return sourceInitializedCommand;
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;

        protected virtual void OnPropertyChanged(string name)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(name));
            }
        }

        /// <summary>
        /// Window hook that handles only WM_DEVICECHANGE. It never sets handled, so WPF ignores the
        /// returned value and the message goes on to normal processing.
        /// </summary>
        public IntPtr OnMessage(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
        {
            if (msg == WM_DEVICECHANGE)
            {
                OnDeviceChange(wParam, lParam);
            }
            return (IntPtr)1;
        }

        /// <summary>
        /// Managed layout of the Win32 device-interface broadcast, with the name marshaled inline
        /// as a fixed 255-character string. Marshal.SizeOf of this layout also supplies dbcc_size
        /// when the window registers for notifications.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
        public struct DEV_BROADCAST_DEVICEINTERFACE
        {
            public int dbcc_size;
            public int dbcc_devicetype;
            public int dbcc_reserved;
            public Guid dbcc_classguid;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 255)]
            public string dbcc_name;
        }

        /// <summary>
        /// Rebuilds the list only for device-interface arrivals and removals. Broadcasts with no
        /// data in lParam, of another device type, or without one of the three VID strings are
        /// ignored.
        /// </summary>
        void OnDeviceChange(IntPtr wParam, IntPtr lParam)
        {
            if (lParam == IntPtr.Zero)
            {
                return;
            }

            DEV_BROADCAST_DEVICEINTERFACE deviceInterface = (DEV_BROADCAST_DEVICEINTERFACE)Marshal.PtrToStructure(lParam, typeof(DEV_BROADCAST_DEVICEINTERFACE));
            if (deviceInterface.dbcc_devicetype != DBT_DEVTYP_DEVICEINTERFACE)
            {
                return;
            }

            // Upper-casing makes the VID check ignore the case used in the device name.
            string uName = deviceInterface.dbcc_name?.ToUpper();

            if(!uName.Contains("VID_056D") && !uName.Contains("VID_0440") && !uName.Contains("VID_05E7"))
            {
                return;
            }

            switch ((int)wParam)
            {
                case DBT_DEVICEARRIVAL:
                case DBT_DEVICEREMOVECOMPLETE:
                    this.CreateMonitorList();
                    break;

                default: break;
            }
        }
    }
}
