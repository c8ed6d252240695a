/*
 * Shows the license's activation string and lets the user choose automatic or manual submission of
 * the answer. The step is enabled from the start and never reports changes. Its successor depends
 * only on which radio button is checked when Next is pressed.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;

using telriNor.License;

namespace telriNor.License.UI.ActivationWizard
{
	/// <summary>
	/// Interaction logic for ActivationStringWizardStep.xaml
	/// </summary>
	internal partial class ActivationStringWizardStep : HyperlinkControl, ISessionNode
	{
		public ActivationStringWizardStep()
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
                // Full and Commercial get their own titles; Trial and every other status share the
                // trial title.
                switch (AssemblyBridge.GetLicense().Licensee)
                {
                    case AssemblyBridge.LicenseStatus.Full:
                        return "3D-Capture Activation";
                    case AssemblyBridge.LicenseStatus.Commercial:
                        return "Commercial 3D-Capture Activation";
                    case AssemblyBridge.LicenseStatus.Trial:
				    default:
                        return "Complete the Trial Activation";
                }
		}

		/// <summary>
		/// Runs each time the dialog loads this step, reloading the string and putting focus on the
		/// automatic option.
		/// </summary>
		void ISessionNode.Refresh()
		{
			keyTextBox.Text = AssemblyBridge.GetLicense().ActivationString;
			autoRadioButton.Focus();
		}

		ISessionNode ISessionNode.GetParent()
		{
			// Only a checked manual button leads to the manual step; unchecked or indeterminate
			// (null) falls through to the automatic one.
			bool? ischecked = manualRadioButton.IsChecked;
			if (ischecked.GetValueOrDefault() == true && ischecked.HasValue)
			{
				return new ManualSetAnswerWizardStep();
			}
			else
			{
				return new AutoSetAnswerWizardStep();
			}
		}

		bool ISessionNode.IsEnabled()
		{
			return true;
		}

		void ISessionNode.AddChangedHandler(EventHandler value)
		{
			//	Enabled status never changes after construction.
		}

		void ISessionNode.RemoveChangedHandler(EventHandler value)
		{
			//	Enabled status never changes, so ignore this function.
		}

		#endregion
	}
}
