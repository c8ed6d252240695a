/*
 * Modal warning window that shows a given text and reports whether the user confirmed it with OK.
 */
using System.Windows;
using System.Windows.Controls;

namespace telriNor.Controls {
	/// <summary>
	/// Interaction logic for RestrictionWarningDialog.xaml
	/// </summary>
	public sealed partial class RestrictionWarningDialog : Window {
		public RestrictionWarningDialog() {
			InitializeComponent();
		}

		/// <summary>
		/// Closing the window without OK leaves DialogResult not true, so the result is false.
		/// </summary>
		internal static bool ShowRestrictionWarning(Window owner, string text) {
			var d = new RestrictionWarningDialog { Owner = owner, MessageText = { Text = text } };
			return d.ShowDialog() == true;
		}
		private void Button_Click_OK(object sender, RoutedEventArgs e) {
			this.DialogResult = true;
			this.Close();
		}
	}
}
