/*
 * Waits for an asynchronous answer to the license's activation string, then chooses the next step
 * from it. Refresh subscribes a callback and starts the carousel. When the callback arrives, it
 * records the result on the UI thread and raises the changed event, which makes IsEnabled true so
 * the dialog advances without a Next button. GetParent turns the recorded result and a further
 * ValidateKey check into a Done, Rejected or Error step.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;

using telriNor.License;

namespace telriNor.License.UI.ActivationWizard
{
	/// <summary>
	/// Interaction logic for AutoSetAnswerWizardStep.xaml
	/// </summary>
	internal partial class AutoSetAnswerWizardStep : HyperlinkControl, ISessionNode
	{
		public AutoSetAnswerWizardStep()
		{
			InitializeComponent();
		}

		#region Button handler

		private void OK_Clicked(object sender, RoutedEventArgs e)
		{
			carousel.Stop();

			// Before Refresh has run there is no action, and the button only stops the carousel.
			if (OnOk_ != null)
			{
				OnOk_();
			}
		}

		#endregion Button handler

		#region ISessionNode implementation

		Session ISessionNode.GetSession()
		{
			return Session.NextNotAvailable;
		}

		String ISessionNode.GetLabel()
		{
			return "Rating activation code";
		}

		void ISessionNode.Refresh()
		{
			// The action returned by Subscribe is kept for the OK button; each time the dialog
			// loads this step, it subscribes again.
			OnOk_ = AssemblyBridge.Subscribe(AssemblyBridge.GetLicense().ActivationString, AutoAnswer_Callback);
			carousel.Start();
		}

		ISessionNode ISessionNode.GetParent()
		{
			// A null or false result both lead to the error step; the dialog only gets here after
			// the callback has set a value.
			if (activationOk != true)
			{
				return new ErrorWizardStep(errorMessage);
			}
			else
			{
				// Key tells whether validation succeeded; Value carries the message handed to the
				// Rejected or Error step.
				var activationResult = AssemblyBridge.ValidateKey(errorMessage);
				if (activationResult.Key)
				{
                    return new DoneWizardStep();
				}
				else
				{
					// Without a local license file the failure is shown as a rejection; with one,
					// as an error.
					if (!AssemblyBridge.GetLicense().HasLocalLicenseFile())
					{
						return new RejectedWizardStep(activationResult.Value);
					}
					else
					{
						return new ErrorWizardStep(activationResult.Value);
					}
				}
			}
		}

		bool ISessionNode.IsEnabled()
		{
			return activationOk != null;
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

        Action OnOk_ = null;

		private void AutoAnswer_Callback(bool ok, string message)
		{
			// Dispatcher.Invoke runs the update on the control's thread and waits for it, so the
			// callback can come from any thread.
			Dispatcher.Invoke(
				new Action(delegate
				{
					carousel.Stop();
					activationOk = ok;
					errorMessage = message;

					if (_enabledChanged != null)
					{
						_enabledChanged(this, EventArgs.Empty);
					}
				}));
		}

		/// <summary>
		/// Null while waiting for the callback; IsEnabled becomes true once it holds true or false.
		/// </summary>
		bool? activationOk = null;
		String errorMessage = null;

		EventHandler _enabledChanged = null;
	}
}
