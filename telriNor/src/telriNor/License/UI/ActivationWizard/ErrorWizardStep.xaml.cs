/*
 * Shows an error message in a wizard step and lets the user choose how to continue after a failed
 * answer. The constructor puts the given message in DetailText. Refresh sets the heading from the
 * license status. GetParent turns the checked option into a new step node: the automatic answer
 * step, the manual answer step, or, for the reject option, a rejected step built after
 * AssemblyBridge.Reset.
 */
using System;
using System.Windows.Controls;

namespace telriNor.License.UI.ActivationWizard
{
    internal sealed partial class ErrorWizardStep : HyperlinkControl, ISessionNode
    {
        public ErrorWizardStep(string message)
        {
            InitializeComponent();
            DetailText.Text = message;
        }

        #region ISessionNode Members

        Session ISessionNode.GetSession()
        {
            return Session.Never;
        }

        string ISessionNode.GetLabel()
        {
            return StringLookup.LoadString(-1634231365);
        }

        void ISessionNode.Refresh()
        {
            // Production licenses get one heading string and every other status gets the other.
            if (AssemblyBridge.GetLicense().Licensee == AssemblyBridge.LicenseStatus.Production)
            {
                this.MessageText.Text = StringLookup.LoadString(-1634229215);
            }
            else
            {
                this.MessageText.Text = StringLookup.LoadString(-1634229217);
            }
        }

        ISessionNode ISessionNode.GetParent()
        {
            if (this.AutoSetOption.IsChecked == true)
            {
                return new AutoSetAnswerWizardStep();
            }
            if (this.ManualSetOption.IsChecked == true)
            {
                return new ManualSetAnswerWizardStep();
            }
            if (this.RejectOption.IsChecked == true)
            {
                // Reset runs before the status is read, so the rejected message reflects the
                // status as it is after the reset.
                AssemblyBridge.Reset();
                switch (AssemblyBridge.GetLicense().Licensee)
                {
                    case AssemblyBridge.LicenseStatus.Production:
                        return new RejectedWizardStep(StringLookup.LoadString(-1634229129));
                    default:
                        return new RejectedWizardStep(StringLookup.LoadString(-1634229068));
                }
            }
            // With no option checked, no new step is returned.
            return null;
        }

        bool ISessionNode.IsEnabled()
        {
            return true;
        }

        /// <summary>
        /// Handlers are dropped because IsEnabled is a constant true, so there is never a change to
        /// report.
        /// </summary>
        void ISessionNode.AddChangedHandler(EventHandler intentsChanged)
        {
        }

        void ISessionNode.RemoveChangedHandler(EventHandler intentsChanged)
        {
        }

        #endregion ISessionNode Members
    }
}
