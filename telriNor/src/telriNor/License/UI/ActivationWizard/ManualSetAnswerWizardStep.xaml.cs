/*
 * Takes the answer the user brings back for a manual activation, checks it, and picks the next
 * step from the result. Text reaches AnswerTextBox by typing, through the paste handler, or
 * through the clipboard hyperlink; the last two go through TrySetAnswerString. Each text change
 * recomputes AreIntentsSet, which raises the registered change handlers only when the flag flips,
 * so IsEnabled follows whether any answer text remains. GetParent then sends the cleaned answer to
 * AssemblyBridge.ValidateKey.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Navigation;

namespace telriNor.License.UI.ActivationWizard
{
    internal sealed partial class ManualSetAnswerWizardStep : HyperlinkControl, ISessionNode
    {
        public ManualSetAnswerWizardStep()
        {
            InitializeComponent();
        }

        public static readonly string ACTIVATION_SERVICE_URL = StringLookup.LoadString(-1634234088);

        #region ISessionNode Members

        private bool _areIntentsSet = false;
        private EventHandler _intentsChanged;

        Session ISessionNode.GetSession()
        {
            return Session.Never;
        }

        string ISessionNode.GetLabel()
        {
            if (AssemblyBridge.GetLicense().Licensee == AssemblyBridge.LicenseStatus.Production)
            {
                return StringLookup.LoadString(-1634228441);
            }
            return StringLookup.LoadString(-1634228474);
        }

        void ISessionNode.Refresh()
        {
            this.AnswerTextBox.Focus();
        }

        ISessionNode ISessionNode.GetParent()
        {
            string answer = this.AnswerString;
            if (string.IsNullOrEmpty(answer))
            {
                return null;
            }
            // Key says whether the answer was accepted, and Value is the message handed to the
            // rejected or error step.
            KeyValuePair<bool, string> isAnswerAccepted = AssemblyBridge.ValidateKey(answer);
            if (isAnswerAccepted.Key == true)
            {
                return new DoneWizardStep();
            }
            else if (AssemblyBridge.GetLicense().ShouldTryAgainToSetAnswer() == false)
            {
                return new RejectedWizardStep(isAnswerAccepted.Value);
            }
            else
            {
                return new ErrorWizardStep(isAnswerAccepted.Value);
            }
        }

        bool ISessionNode.IsEnabled()
        {
            return AreIntentsSet;
        }

        void ISessionNode.AddChangedHandler(EventHandler intentsChanged)
        {
            _intentsChanged += intentsChanged;
        }

        void ISessionNode.RemoveChangedHandler(EventHandler intentsChanged)
        {
            _intentsChanged -= intentsChanged;
        }

        #endregion ISessionNode Members

        private void TextBox_Pasting(object sender, DataObjectPastingEventArgs e)
        {
            // The default paste is cancelled, so pasted text replaces the whole box instead of
            // being inserted at the caret; on any failure the box is left unchanged and a beep is
            // played.
            e.Handled = true;
            e.CancelCommand();
            IDataObject dataObject = e.SourceDataObject;
            if ((dataObject != null) && dataObject.GetDataPresent(DataFormats.Text, true))
            {
                if (TrySetAnswerString(() => dataObject.GetData(DataFormats.Text) as string))
                {
                    return;
                }
            }
            Console.Beep();
        }

        private string AnswerString
        {
            get
            {
                // Removes every occurrence of four looked-up strings from the box text; both the
                // enabled state and the validated answer use this cleaned form rather than the raw
                // text.
                return AnswerTextBox.Text.Replace(StringLookup.LoadString(-1634220364), string.Empty).Replace(StringLookup.LoadString(-1634214086), string.Empty).Replace(StringLookup.LoadString(-1634228824), string.Empty).Replace(StringLookup.LoadString(-1634228832), string.Empty);
            }
        }

        private void ActivationStringHyperlink_RequestNavigate(object sender, RequestNavigateEventArgs e)
        {
            e.Handled = true;
            string activationString = AssemblyBridge.GetLicense().ActivationString;
            if (string.IsNullOrEmpty(activationString))
            {
                Console.Beep();
                return;
            }
            // Copies the license's activation string to the clipboard; an empty string only
            // produces a beep.
            Clipboard.SetText(activationString);
        }

        private void hyperlink_RequestNavigate(object sender, RequestNavigateEventArgs e)
        {
            e.Handled = true;
            if (Clipboard.ContainsText())
            {
                if (TrySetAnswerString(Clipboard.GetText))
                {
                    return;
                }
            }
            Console.Beep();
        }

        private bool TrySetAnswerString(Func<string> getAnswerFieldValueString)
        {
            string text = string.Empty;

            // The getter is tried up to three times and its exceptions are swallowed. The first
            // call that returns, even with null, ends the loop. If all three calls throw, the text
            // stays empty and false is returned.
            for (int y = 0; y < 3; y++)
            {
                try
                {
                    text = getAnswerFieldValueString();
                    break;
                }
                catch (Exception)
                {
                }
            }

            if (string.IsNullOrEmpty(text) == false)
            {
                // Whitespace-only input counts as nothing, so "  " returns false and leaves the
                // box untouched.
                text = text.Trim();
                if (string.IsNullOrEmpty(text) == false)
                {
                    // Setting Text raises AnswerTextBox_TextChanged, which updates AreIntentsSet.
                    AnswerTextBox.Text = text;
                    return true;
                }
            }

            return false;
        }

        private void AnswerTextBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            AreIntentsSet = !string.IsNullOrEmpty(AnswerString);
        }

        private bool AreIntentsSet
        {
            get { return _areIntentsSet; }
            set
            {
                if (value != _areIntentsSet)
                {
                    _areIntentsSet = value;
                    if (_intentsChanged != null)
                    {
                        _intentsChanged(this, EventArgs.Empty);
                    }
                }
            }
        }
    }
}
