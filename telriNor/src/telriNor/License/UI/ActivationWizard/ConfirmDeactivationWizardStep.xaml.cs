/*
 * Asks the user to confirm deactivation. On Next it calls AssemblyBridge.GetVersion and moves on
 * to the activation string step; the step is enabled from the start.
 */
using System;
using System.Windows;
using System.Windows.Controls;

namespace telriNor.License.UI.ActivationWizard
{
	/// <summary>
	/// Interaction logic for ConfirmDeactivationWizardStep.xaml
	/// </summary>
	internal partial class ConfirmDeactivationWizardStep : HyperlinkControl, ISessionNode
	{
		public ConfirmDeactivationWizardStep()
		{
			InitializeComponent();
		}

		#region ISessionNode implementation

		Session ISessionNode.GetSession()
		{
			return Session.NextVisible;
		}

		String ISessionNode.GetLabel()
		{
			return "License deactivation";
		}

		void ISessionNode.Refresh()
		{
            
		}

		ISessionNode ISessionNode.GetParent()
		{
			AssemblyBridge.GetVersion();

			// Leads into the same step that ShowActivationStringDialog starts with.
			return new ActivationStringWizardStep();
		}

		bool ISessionNode.IsEnabled()
		{
			return true;
		}

		void ISessionNode.AddChangedHandler(EventHandler value)
		{
			_enabledChanged += value;
		}

		void ISessionNode.RemoveChangedHandler(EventHandler value)
		{
			_enabledChanged -= value;
		}

		#endregion

		EventHandler _enabledChanged = null;
	}
}
