/*
 * Lets the user pick a license choice from buttons in a modal window laid over its owner. Choose
 * returns the picked button's text, or null when the window closes without a pick.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace telriNor.License.UI
{
    internal sealed partial class DebugLicenseStrategyChooser : Window
    {
        public DebugLicenseStrategyChooser()
        {
            InitializeComponent();
        }

        private string _licenseIntentText;

        public static string Choose(Window owner)
        {
            DebugLicenseStrategyChooser window = new DebugLicenseStrategyChooser()
            {
                Owner = owner,
                Left = owner.Left,
                Width = owner.ActualWidth,
                Top = owner.Top,
                Height = owner.ActualHeight
            };
            if (window.ShowDialog() == true)
            {
                return window._licenseIntentText;
            }
            return null;
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            DefaultButton.Focus();
        }

        private void CommandBinding_Execute(object sender, ExecutedRoutedEventArgs e)
        {
            Button button = e.OriginalSource as Button;
            if (button != null)
            {
                // Only commands raised from a Button count. Its content text, with a looked-up
                // string removed, becomes the result, and setting DialogResult to true makes
                // ShowDialog return true.
                _licenseIntentText = button.Content.ToString().Replace(StringLookup.LoadString(-1634220364), string.Empty);
                DialogResult = true;
                this.Close();
            }
        }
    }
}
