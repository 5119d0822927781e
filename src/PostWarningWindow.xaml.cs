/*
 * Shows a warning window whose OK button ends the whole application.
 */
using System.Windows;

namespace FirmwareUpdateTool
{
    public partial class PostWarningWindow : Window
    {
        public PostWarningWindow()
        {
            InitializeComponent();
        }

        private void OKButton_Click(object sender, RoutedEventArgs e)
        {
            // This closes every window and exits the process, not just this dialog.
            Application.Current.Shutdown();
        }
    }
}
