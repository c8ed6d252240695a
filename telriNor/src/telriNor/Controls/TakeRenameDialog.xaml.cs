/*
 * Modal dialog that edits a take name and returns the edited text, or the original name if the
 * user does not confirm.
 */
using System.Windows;
using System.Windows.Controls;

namespace telriNor.Controls {
	/// <summary>
	/// Interaction logic for TakeRenameDialog.xaml
	/// </summary>
	public sealed partial class TakeRenameDialog : Window {
		public TakeRenameDialog() {
			InitializeComponent();
		}

		public static string ShowRenameDialog(string name) {
			var dialog = new TakeRenameDialog();
			dialog.NameTextBox.Text = name;
			bool? ret = dialog.ShowDialog();
			return ret.HasValue && ret.Value ? dialog.NameTextBox.Text : name;
		}
		private void Button_Click_OK(object sender, RoutedEventArgs e) {
			// Setting DialogResult on a modal window also closes it and ends ShowDialog.
			this.DialogResult = true;
		}
	}
}
