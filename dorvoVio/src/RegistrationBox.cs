/*
 * Shows a window where the user enters an unlock key for a license and sees whether it is valid.
 * Assigning License fills the text box and reports the key's status, and each later edit of the
 * box stores the trimmed text as the license's unlock key and re-checks it. The status label turns
 * green for a valid key and red otherwise, and it is hidden while the key is null or empty.
 * Pressing Enter or OK closes the window, and hyperlinks open in the default browser.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Navigation;
using System.Windows.Documents;
using System.Windows.Input;
using System.Diagnostics;

namespace dorvoVio
{
    /// <summary>
    /// Interaction logic for RegistrationBox.xaml
    /// </summary>
    public partial class RegistrationBox : Window
    {
        private Cylarel.Licensing.License license = null;

        public Cylarel.Licensing.License License
        {
            get { return license; }
            set { 
                license = value;
                // Setting the text raises TextChanged when the text differs, so EnterUnlockKey may
                // run and store the trimmed text back before the check below.
                this.UnlockKeyTextBox.Text = license.UnlockKey;
                CheckUnlockKey();
            }
        }

        public RegistrationBox()
        {
            InitializeComponent();
            this.UnlockKeyTextBox.TextChanged += new TextChangedEventHandler(UnlockKeyTextBox_TextChanged);
        }

        private void UnlockKeyTextBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            EnterUnlockKey();
        }

        private void EnterUnlockKey()
        {
            string newKey = this.UnlockKeyTextBox.Text.Trim();
            license.ClearUnlockKeys();
            license.UnlockKey = newKey;
            CheckUnlockKey();
        }

        private void CheckUnlockKey()
        {
            
            if (license.IsValid)
            {
                UnlockKeyStatus.Text = "Key is valid.";
                UnlockKeyStatus.Foreground = Brushes.Green;
            }
            else
            {
                UnlockKeyStatus.Text = "Key is invalid.";
                UnlockKeyStatus.Foreground = Brushes.Red;
            }
            
            UnlockKeyStatus.Visibility = System.Windows.Visibility.Visible;
            // This runs after the label is made visible, so a null or empty key hides it whatever
            // the validity result; clearing the box therefore shows no red message.
            if (license.UnlockKey == null || license.UnlockKey == String.Empty)
            {
                UnlockKeyStatus.Visibility = System.Windows.Visibility.Hidden;
            }
        }



        private void OK_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private void Unlock_Enter(object sender, KeyEventArgs e)
        {
            if (e.Key == System.Windows.Input.Key.Enter)
            {
                // KeyEventArgs derives from RoutedEventArgs, so the key event can be passed
                // straight to OK_Click.
                OK_Click(sender, e);
            }
        }

        private void Link_RequestNavigate(object sender, RequestNavigateEventArgs e)
        {
            Hyperlink hlink = (Hyperlink)sender;
            string uri = hlink.NavigateUri.ToString();
            // Shell execution opens the URL in the default browser; it is not the default on
            // .NET Core and later, so it is set here.
            Process.Start(new ProcessStartInfo(uri) { UseShellExecute = true });
            // Marking the event handled stops the hyperlink from also trying to navigate itself.
            e.Handled = true;
        }



    }
}
