/*
 * Connects the selection window to device-change messages once its Win32 handle exists. The
 * attached property lets XAML give a Window a command; the behavior then subscribes to
 * SourceInitialized and runs that command with the window as its parameter. The command hooks the
 * view model's OnMessage into the window and registers the window for HID device-interface
 * notifications. It stores the returned handle on the view model so that the close command can
 * unregister it.
 */
using System;
using System.Windows;
using System.Windows.Input;
using System.Windows.Interop;
using System.Runtime.InteropServices;

namespace FirmwareUpdateTool
{
    public class SelectMonitorWindowSourceInitializedBehavior
    {
        public static readonly DependencyProperty SourceInitializedProperty =
            DependencyProperty.RegisterAttached("SourceInitialized", typeof(ICommand),
            typeof(SelectMonitorWindowSourceInitializedBehavior),
            new UIPropertyMetadata(SourceInitializedChanged));

        public static ICommand GetSourceInitialized(DependencyObject obj)
        {
            return (ICommand)obj.GetValue(SourceInitializedProperty);
        }

        public static void SetSourceInitialized(DependencyObject obj, ICommand value)
        {
            obj.SetValue(SourceInitializedProperty, value);
        }

        /// <summary>
        /// A non-null command subscribes the window and a null one unsubscribes it; values set on
        /// objects that are not a Window are ignored.
        /// </summary>
        private static void SourceInitializedChanged(DependencyObject target, DependencyPropertyChangedEventArgs e)
        {
            var window = target as Window;
            if (window != null)
            {
                if (e.NewValue != null)
                {
                    window.SourceInitialized += Window_SourceInitialized;
                }
                else
                {
                    window.SourceInitialized -= Window_SourceInitialized;
                }
            }
        }

        /// <summary>
        /// The command is read from the window when the event fires, so the value set most recently
        /// is the one that runs.
        /// </summary>
        private static void Window_SourceInitialized(object sender, EventArgs e)
        {
            var command = GetSourceInitialized(sender as Window);
            if (command != null)
            {
                command.Execute(sender);
            }
        }
    }

    public class SelectMonitorWindowSourceInitializedCommand : ICommand
    {
        #region Constants
        const int DBT_DEVTYP_DEVICEINTERFACE = 0x00000005;
        const UInt32 DEVICE_NOTIFY_WINDOW_HANDLE = 0x00000000;
        #endregion

        #region Win32APIs
        [DllImport("hid.dll", SetLastError = true)]
        private static extern void HidD_GetHidGuid(out Guid Guid);


        [DllImport("user32.dll", SetLastError = true)]
        private static extern IntPtr RegisterDeviceNotification(IntPtr hRecipient, IntPtr NotificationFilter, UInt32 Flags);
        #endregion

        public Monitor SelectedMonitor { get; set; }

        public event EventHandler CanExecuteChanged;

        #region ICommand Members
        public bool CanExecute(object parameter)
        {
            return true;
        }

        /// <summary>
        /// Needs a Window that already has an HwndSource, which is the case once SourceInitialized
        /// has fired; without one, nothing is hooked or registered. The window's DataContext has to
        /// be a SelectMonitorViewModel.
        /// </summary>
        public void Execute(object parameter)
        {
            Window target = parameter as Window;

            // + Windowに常駐するメッセージフックを登録する
            HwndSource handle = PresentationSource.FromVisual(target) as HwndSource;
            if (handle == null)
            {
                return;
            }

            SelectMonitorViewModel selectMonitorViewModel = target.DataContext as SelectMonitorViewModel;
            handle.AddHook(selectMonitorViewModel.OnMessage);

            // + パラをIDEバイスにしてメッセージを受けられるようにする
            Guid hidGuid;
            // The filter uses the HID interface class, so only HID interface notifications arrive;
            // OnDeviceChange then narrows them down by VID.
            HidD_GetHidGuid(out hidGuid);

            SelectMonitorViewModel.DEV_BROADCAST_DEVICEINTERFACE devBroadcastDeviceInterface = new SelectMonitorViewModel.DEV_BROADCAST_DEVICEINTERFACE();
            devBroadcastDeviceInterface.dbcc_size = Marshal.SizeOf(typeof(SelectMonitorViewModel.DEV_BROADCAST_DEVICEINTERFACE));
            devBroadcastDeviceInterface.dbcc_devicetype = DBT_DEVTYP_DEVICEINTERFACE;
            devBroadcastDeviceInterface.dbcc_classguid = hidGuid;

            // The filter is copied into unmanaged memory for the call and freed as soon as the
            // call returns.
            IntPtr param = Marshal.AllocHGlobal(devBroadcastDeviceInterface.dbcc_size);
            Marshal.StructureToPtr(devBroadcastDeviceInterface, param, true);

            IntPtr notificationHandle = RegisterDeviceNotification(handle.Handle, param, DEVICE_NOTIFY_WINDOW_HANDLE);
            Marshal.FreeHGlobal(param);

            // The handle is kept on the view model because the close command reads it from there
            // to unregister it.
            selectMonitorViewModel.NotificationHandle = notificationHandle;
        }
        #endregion
    }
}
