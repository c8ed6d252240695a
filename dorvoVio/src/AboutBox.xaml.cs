/*
 * Shows the running version and a license status in a window. Window_Loaded picks the version, a
 * fixed value replaced by the deployment's own version when network-deployed, and then makes the
 * window its own DataContext so bindings can read Version. Each assignment to License rewrites the
 * status controls at once. Hyperlinks open through the shell's default handler, and OK closes the
 * window.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Navigation;
using System.Diagnostics;
using System.Deployment.Application;
using Cylarel.Licensing;

namespace dorvoVio
{
    public partial class AboutBox : Window
    {
        private Version version;
        private License license;
        public string Version { get { return version.ToString(); } }
        /// <summary>
        /// Setting License updates the status text immediately, so the named controls must already
        /// exist.
        /// </summary>
        public License License { get { return license; } set { license = value; SetLicenseDisplay(); } }

        public AboutBox()
        {
            InitializeComponent();
        }

        void Link_RequestNavigate(object sender, RequestNavigateEventArgs e)
        {
            Hyperlink link = (Hyperlink)sender;
            string navigateUri = link.NavigateUri.ToString();
            Process.Start(new ProcessStartInfo(navigateUri) { UseShellExecute = true });
            e.Handled = true;
        }

        private void OK_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // Fallback version, used when the app is not running as a network deployment.
            version = new Version("1.0.0.98");
            if (ApplicationDeployment.IsNetworkDeployed)
            {
                version = ApplicationDeployment.CurrentDeployment.CurrentVersion;
            }
            // Set only after the version is chosen, so bindings read the final value.
            DataContext = this;
        }

        private void SetLicenseDisplay()
        {
            // Reset on every call so a previously hidden expiration date reappears when the
            // license changes.
            ExpirationDate.Visibility = Visibility.Visible;
            // Evaluation is tested first, so an evaluation license reports evaluation mode even if
            // IsValid is also true.
            if (license.IsEvaluation)
            {
                LicenseStatus.Text = "Evaluation mode.";
            }
            else if (license.IsValid)
            {
                LicenseStatus.Text = "License is valid.";
                // Hidden keeps the element's layout space while it is not shown.
                ExpirationDate.Visibility = Visibility.Hidden;
            }
            else
            {
                LicenseStatus.Text = "License is invalid.";
            }
        }
    }
}
