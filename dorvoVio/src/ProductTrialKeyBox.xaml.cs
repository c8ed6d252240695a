/*
 * Asks for a trial product key and checks it with MocapContext. Pressing Return in the key box and
 * clicking OK run the same check. The check closes the dialog, then saves a valid key, or shows an
 * error and shuts the application down with exit code 2. Hyperlinks open through the shell.
 */
using System.Windows;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Navigation;
using System.Diagnostics;
using telriNor.MotionCapture;

namespace dorvoVio
{
    public partial class ProductTrialKeyBox : Window
    {
        public ProductTrialKeyBox()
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

        void ProductKeyTextBox_KeyDown(object sender, KeyEventArgs e)
        {
            // Return reuses the OK path; KeyEventArgs is passed where RoutedEventArgs is expected.
            if (e.Key == Key.Return)
                OK_Click(sender, e);
        }

        private void OK_Click(object sender, RoutedEventArgs e)
        {
            CheckProductKey();
        }

        private void CheckProductKey()
        {
            string productKey = ProductKeyTextBox.Text;
            bool validKey = MocapContext.IsValidProductKey(productKey);
            // Validity is read before closing; either outcome ends this dialog.
            Close();
            if (validKey)
            {
                MocapContext.SaveProductKey(productKey);
            }
            else
            {
                MessageBox.Show(this, "Product Trial Key is invalid. Application is shutting down.", "Error", MessageBoxButton.OK, MessageBoxImage.Stop, MessageBoxResult.No);
                // Exit code 2 marks a shutdown caused by an invalid key.
                Application.Current.Shutdown(2);
            }
        }
    }
}
