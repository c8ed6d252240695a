/*
 * Code-behind for a modal license window. Both static entry points create a dialog, set its owner
 * and show it modally, and they return true only when the OK handler set DialogResult to true.
 * Hyperlinks open in the system shell, and the purchase button ends the whole process.
 */
namespace telriNor.License.UI
{
    using System;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Controls.Primitives;
    using System.Windows.Navigation;

    /// <summary>
    /// Interaction logic for LicenseDialog.xaml
    /// </summary>
    sealed partial class LicenseDialog : Window
    {
        public LicenseDialog()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Lazily yields only the Image elements among ImageGrid's children and skips every other
        /// child type.
        /// </summary>
        private IEnumerable<Image> Images()
        {
            foreach (var element in ImageGrid.Children)
            {
                var image = element as Image;
                if (null != image)
                {
                    yield return image;
                }
            }
        }

        internal static bool ValidateWindowAccess(Window owner, ItemContext scene)
        {
            var wnd = new LicenseDialog();

            wnd.Owner = owner;

            return wnd.ShowDialog() == true;
        }

        private static Visibility GetVisibility(ItemContext scene, FileType required)
        {
            FileType licenses = scene.GetPriority();
            // Flag test: the element is Visible when the scene's flags and the required flags
            // share at least one set bit, and Collapsed when their overlap is zero.
            return (licenses & required) != 0
                ? Visibility.Visible
                : Visibility.Collapsed;
        }

        internal static bool ApplyWindowSetting(Window owner, bool weAllow)
        {
            var wnd = new LicenseDialog();

            wnd.Owner = owner;

            return wnd.ShowDialog() == true;
        }

        private void NavigateToExternalWebSite(object sender, RequestNavigateEventArgs e)
        {
            string navigateUri = e.Uri.ToString();

            try
            {
                // UseShellExecute hands the URI to the shell's default handler instead of treating
                // it as an executable path.
                Process.Start(new ProcessStartInfo(navigateUri) { UseShellExecute = true });
            }
            catch (Exception)
            {
                // if failed to run the process ignore it silently
            }

            // Marking the event handled stops WPF from also navigating the hyperlink inside the
            // window itself.
            e.Handled = true;
        }

        private void OnPurchase(object sender, RoutedEventArgs e)
        {
            // Ends the process at once with exit code 1, so ShowDialog never returns to its
            // caller.
            Environment.Exit(1);
        }

        private void OnOK(object sender, RoutedEventArgs e)
        {
            // Setting DialogResult on a modal window closes it, and ShowDialog returns this value
            // to the static entry points.
            DialogResult = true;
        }

        private void OnCancel(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
        }
    }
}
