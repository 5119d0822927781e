/*
 * Code-behind for a modal confirmation dialog: OK sets DialogResult to true and Cancel sets it to
 * false, which closes the window and returns that result to the ShowDialog caller.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;

namespace FirmwareUpdateTool
{
	/// <summary>
	/// PreWarningWindow.xaml の相互作用ロジック
	/// </summary>
	public partial class PreWarningWindow : Window
	{
		public PreWarningWindow()
		{
			this.InitializeComponent();
		}

		private void OKButton_Click(object sender, RoutedEventArgs e)
		{
            DialogResult = true;
        }

		private void CancelButton_Click(object sender, RoutedEventArgs e)
		{
			this.DialogResult = false;
		}
	}
}
