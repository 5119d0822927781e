using System.Windows;
using System.Windows.Interop;

namespace FirmwareUpdateTool
{
    /// <summary>
    /// ProcessWindow.xaml の相互作用ロジック
    /// </summary>
    public partial class ProcessWindow : Window
    {
        /// <summary>
        /// Lists the programs that will be closed. OK closes the dialog with true and Cancel with
        /// false.
        /// </summary>
        public ProcessWindow()
        {
            InitializeComponent();

            //
            // Build terminated process list from itemsource
            //
            // The query runs when the list box enumerates it, so ProcessController.Initialize must
            // have run first.
            this.ProcessListBox.ItemsSource = ProcessController.GetDisplayNames();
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
