/*
 * Collects a name, an email, a company and an automatic option for starting a trial, checks them,
 * and passes them to AssemblyBridge.FormatMessage before returning an activation string step.
 * GetParent takes a snapshot of the boxes in ActivationInput. On the first failed check, the
 * message is shown in ErrorText, the faulty box is selected and focused, and null is returned so
 * no new step is produced.
 */
using System;
using System.Windows;

namespace telriNor.License.UI.ActivationWizard
{
    internal sealed partial class StartTrialActivationWizardStep : HyperlinkControl, ISessionNode
    {
        public StartTrialActivationWizardStep()
        {
            InitializeComponent();
        }

        #region ISessionNode Members

        Session ISessionNode.GetSession()
        {
            return Session.Never;
        }

        string ISessionNode.GetLabel()
        {
            return StringLookup.LoadString(-1634228577);
        }

        void ISessionNode.Refresh()
        {
            this.NameBox.Focus();
        }

        ISessionNode ISessionNode.GetParent()
        {
            ActivationInput data = new ActivationInput(this);
            string errorMessage = data.Validate();
            if (!string.IsNullOrEmpty(errorMessage))
            {
                this.ErrorText.Text = errorMessage;
                this.ErrorText.Visibility = Visibility.Visible;
                return null;
            }
            // FormatMessage is called only after every check has passed.
            AssemblyBridge.FormatMessage(data.IsAutoSetChecked, data.Email, data.Name, data.Company);
            return new ActivationStringWizardStep();
        }

        bool ISessionNode.IsEnabled()
        {
            return true;
        }

        void ISessionNode.AddChangedHandler(EventHandler intentsChanged)
        {
        }

        void ISessionNode.RemoveChangedHandler(EventHandler intentsChanged)
        {
        }

        #endregion ISessionNode Members

        private class ActivationInput
        {
            private readonly StartTrialActivationWizardStep _reference;

            public readonly bool IsAutoSetChecked;
            public readonly string Name;
            public readonly string Email;
            public readonly string Company;

            public ActivationInput(StartTrialActivationWizardStep reference)
            {
                _reference = reference;
                bool? autoSetQuery = reference.AutoSetCheckBox.IsChecked;
                // A null check state and a false check state both give false.
                this.IsAutoSetChecked = autoSetQuery.GetValueOrDefault() && autoSetQuery.HasValue;
                // Values are trimmed here, so the length and pattern checks ignore surrounding
                // spaces.
                this.Name = reference.NameBox.Text.Trim();
                this.Email = reference.EmailBox.Text.Trim();
                this.Company = reference.CompanyBox.Text.Trim();
            }

            public string Validate()
            {
                // Checks run in order and stop at the first failure. A name must have at least two
                // characters after trimming, so " A " fails because it becomes "A", of length 1.
                if (string.IsNullOrEmpty(this.Name) || (this.Name.Length < 2))
                {
                    _reference.NameBox.SelectAll();
                    _reference.NameBox.Focus();
                    return StringLookup.LoadString(-1634228269);
                }
                if (string.IsNullOrEmpty(this.Email) || (ReservedKeywords.MatchesKeywordPattern(this.Email) == false))
                {
                    _reference.EmailBox.SelectAll();
                    _reference.EmailBox.Focus();
                    return StringLookup.LoadString(-1634228728);
                }
                // This check applies only when the automatic option is checked; the same email
                // passes when it is not.
                if (this.IsAutoSetChecked && ReservedKeywords.StartsWithKeyword(this.Email))
                {
                    _reference.EmailBox.SelectAll();
                    _reference.EmailBox.Focus();
                    return StringLookup.LoadString(-1634228657);
                }
                return null;
            }
        }
    }
}
