/*
 * Final step after a successful activation. Its Accept session makes the dialog record the
 * Activate outcome as soon as it is loaded and close on the next press. Refresh fills the message
 * and reveals the notice that fits the current license status.
 */
using System;
using System.Windows;
using System.Windows.Controls;

namespace telriNor.License.UI.ActivationWizard
{
	/// <summary>
	/// Interaction logic for DoneWizardStep.xaml
	/// </summary>
	internal partial class DoneWizardStep : HyperlinkControl, ISessionNode
	{
		public DoneWizardStep()
		{
			InitializeComponent();
		}

		#region ISessionNode implementation

		Session ISessionNode.GetSession()
		{
                return Session.Accept;
		}

		String ISessionNode.GetLabel()
		{
				return @"";
		}

		void ISessionNode.Refresh()
		{
            messageText.Text = ValueWatcher.GetLabel();
            // Free, Trial and Unlicensed each reveal their own notice; Full, Commercial and any
            // unlisted status reveal none.
            switch (AssemblyBridge.GetLicense().Licensee)
            {
                case AssemblyBridge.LicenseStatus.Free:
                    firstNoticeText.Visibility = System.Windows.Visibility.Visible;
                    break;
                case AssemblyBridge.LicenseStatus.Trial:
                    secondNoticeText.Visibility = System.Windows.Visibility.Visible;
                    break;
                case AssemblyBridge.LicenseStatus.Unlicensed:
                    defaultNoticeText.Visibility = System.Windows.Visibility.Visible;
                    break;
                case AssemblyBridge.LicenseStatus.Full:
                case AssemblyBridge.LicenseStatus.Commercial:
                    // nothing
                    break;
            }
        }

		ISessionNode ISessionNode.GetParent()
		{
			// Never reached from the dialog, because Next_Clicked closes the window for Accept
			// steps before asking for a successor.
			throw new NotSupportedException();
        }

		bool ISessionNode.IsEnabled()
		{
			return true;
		}

		void ISessionNode.AddChangedHandler(EventHandler value)
		{
		}

		void ISessionNode.RemoveChangedHandler(EventHandler value)
		{
		}

		#endregion
	}
}
