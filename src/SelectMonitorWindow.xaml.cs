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
        /// The view model created in XAML as DataContext. It is null if DataContext holds anything
        /// else.
        /// </summary>
        private IWindowMessageHandler VM{
            get{
                return (this.DataContext as IWindowMessageHandler);
            }
        }

        /// <summary>
        /// Read by the caller after the dialog closes. OK is enabled only while a monitor is
        /// selected, so after OK this is non-null.
        /// </summary>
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
