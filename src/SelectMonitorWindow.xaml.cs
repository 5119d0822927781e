/*
 * Code-behind for the monitor selection dialog. All its state lives in the view model set as
 * DataContext, which has to implement both IWindowMessageHandler and IMonitorSelection.
 * SelectedMonitor reads the view model's current choice, and OK or Cancel close the dialog with
 * the matching DialogResult.
 */
using System;
using System.Windows;
using System.Windows.Interop;

namespace FirmwareUpdateTool
{
    /// <summary>
    /// SelectMonitorWindow.xaml の相互作用ロジック
    /// </summary>
    public partial class SelectMonitorWindow : Window
    {
        /// <summary>
        /// Null when the DataContext does not implement IWindowMessageHandler.
        /// </summary>
        private IWindowMessageHandler VM{
            get{
                return (this.DataContext as IWindowMessageHandler);
            }
        }

        public Monitor SelectedMonitor
        {
            get
            {
                return (this.DataContext as IMonitorSelection).SelectedMonitor;
            }
        }

        public SelectMonitorWindow()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Runs the view model's close command: it clears the marker on the selected monitor and
        /// unregisters the device notification.
        /// </summary>
        protected override void OnClosed(EventArgs e)
        {
            base.OnClosed(e);

            VM.SelectMonitorWindowClosedCommand.Execute(new SelectMonitorWindowCloseCommand.CommandParameter
            {
                Monitor = SelectedMonitor,
                NotificationHandle = VM.NotificationHandle
            });
        }

        private void OKButton_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = true;
        }

        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
        }
    }
}
