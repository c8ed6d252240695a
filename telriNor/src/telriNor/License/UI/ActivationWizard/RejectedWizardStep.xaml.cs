/*
 * Final wizard step that shows the rejection reason it is given and offers no way forward. It
 * reports Session.Always, is always enabled, stores no change handlers and throws if asked for a
 * next step.
 */
using System;

namespace telriNor.License.UI.ActivationWizard
{
    internal sealed partial class RejectedWizardStep : HyperlinkControl, ISessionNode
    {
        public RejectedWizardStep(string reason)
        {
            InitializeComponent();
            // The reason comes from the caller, such as ErrorWizardStep's looked-up text or the
            // validator's message from ManualSetAnswerWizardStep.
            ReasonText.Text = reason;
        }

        #region ISessionNode Members

        /// <summary>
        /// Session.Always here, unlike the other steps.
        /// </summary>
        Session ISessionNode.GetSession()
        {
            return Session.Always;
        }

        string ISessionNode.GetLabel()
        {
            return StringLookup.LoadString(-1634228298);
        }

        void ISessionNode.Refresh()
        {
        }

        /// <summary>
        /// This is the last step: asking it for a next step throws.
        /// </summary>
        ISessionNode ISessionNode.GetParent()
        {
            throw new NotSupportedException();
        }

        bool ISessionNode.IsEnabled()
        {
            return true;
        }

        /// <summary>
        /// Nothing is stored, as IsEnabled never changes.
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
