/*
 * Shows a license agreement dialog and stores the user's answer in the current user's registry
 * under Software\<owner assembly name>, value "Accepted1". AskForAgreement is the entry point. It
 * shows the window when the stored value is not "Yes", or when the app is a network deployment on
 * its first run. Before showing it modally, it sets Owner and loads the RTF text from the owner
 * assembly's resources. The window cannot be closed until Agree writes "Yes"; Disagree writes "No"
 * and shuts the application down.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Markup;
using System.Windows.Resources;
using Microsoft.Win32;
using System.Reflection;
using System.Deployment.Application;

namespace telriNor.Controls
{
    /// <summary>
    /// Interaction logic for EULA.xaml
    /// </summary>
    public partial class EULA : Window
    {
        /// <summary>
        /// Checked in Window_Closing; while it is true, every close attempt is cancelled, including
        /// the title-bar button.
        /// </summary>
        private bool disableClose = true;

        public EULA()
        {
            InitializeComponent();
        }

        static private string valueName = "Accepted1";

        /// <summary>
        /// Owner must be set first, because the pack URI is built from the owner's assembly name,
        /// in the form /&lt;name&gt;;component/Tools/EULA.rtf.
        /// </summary>
        void LoadRTF()
        {
            string s = Owner.GetType().Assembly.GetName().Name;
            string uri = "/" + s + ";component/Tools/EULA.rtf";
            Uri rtfUri = new Uri(uri, UriKind.Relative);
            StreamResourceInfo resourceInfo = 
              Application.GetResourceStream(rtfUri);
            TextRange textrange =
              new TextRange(richTB.Document.ContentStart, 
                            richTB.Document.ContentEnd);
            textrange.Load(resourceInfo.Stream, DataFormats.Rtf);
            resourceInfo.Stream.Close();
        }

        void ShowEULA()
        {
            LoadRTF();
            disableClose = true;
            ShowDialog();
        }

        static string GetKeyName(Window owner)
        {
            string name = owner.GetType().Assembly.GetName().Name;
            // Registry.CurrentUser.Name is "HKEY_CURRENT_USER", so this yields a full key path
            // that the static Registry.GetValue and SetValue accept.
            string keyname = Registry.CurrentUser.Name + "\\Software\\" + name;
            return keyname;
        }

        public static void AskForAgreement(Window owner)
        {
            string keyname = GetKeyName(owner);
            // GetValue returns the null default when the key or value is missing, so a first
            // launch counts as not accepted.
            object val = Registry.GetValue(keyname, valueName, null);
            bool acceptedEula = false;
            if (val != null)
                acceptedEula = ((string)val) == "Yes";

            bool showEULA = ApplicationDeployment.IsNetworkDeployed &&
              ApplicationDeployment.CurrentDeployment.IsFirstRun;
            showEULA = showEULA || (!acceptedEula);

            if (showEULA)
            {
                EULA eula = new EULA();
                eula.Owner = owner;
                eula.ShowEULA();
            }
        }

        private void Agree_Click(object sender, RoutedEventArgs e)
        {
            string keyname = GetKeyName(this.Owner);
            Registry.SetValue(keyname, valueName, "Yes", RegistryValueKind.String);
            disableClose = false;
            Close();
        }

        private void Disagree_Click(object sender, RoutedEventArgs e)
        {
            string keyname = GetKeyName(this.Owner);
            Registry.SetValue(keyname, valueName, "No", RegistryValueKind.String);
            Application.Current.Shutdown(3);
        }

        private void Window_Closing(object sender, 
          System.ComponentModel.CancelEventArgs e)
        {
          e.Cancel = disableClose;
        }
    }
}
