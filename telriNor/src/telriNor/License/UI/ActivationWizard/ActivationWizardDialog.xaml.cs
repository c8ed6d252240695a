/*
 * Hosts a chain of ISessionNode steps in one modal window and reports how the chain ended. Each
 * static Show method creates the dialog, loads a first step, blocks in ShowDialog and then reads
 * the outcome. Pressing the primary button asks the current step for its successor through
 * GetParent and loads it. A step whose session is Accept or Cancel records the outcome when loaded
 * and closes the window on the next press. Steps report changes through their changed handler, so
 * the dialog can re-enable its button or, for steps without a Next button, advance on its own.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace telriNor.License.UI.ActivationWizard
{
    /// <summary>
    /// Interaction logic for ActivationWizardDialog.xaml
    /// </summary>
    internal partial class ActivationWizardDialog : Window
    {
        public ActivationWizardDialog()
        {
            InitializeComponent();
        }

        #region Public API

        /// <summary>
        /// Shows activation wizard starting with the key entry step.
        /// </summary>
        /// <returns>Returns true if the wizard ended with activation.</returns>
        internal static bool ShowEnterLicenseKeyDialog(Window owner)
        {
            var dialog = new ActivationWizardDialog();
            dialog.Owner = owner;
            dialog.StartWithWizardStep(new EnterLicenseKeyStep());
            dialog.ShowDialog();

            return dialog.GetOutcome() == WizardOutcome.Activate;
        }

        /// <summary>
        /// Shows activation wizard starting with the trial step.
        /// </summary>
        /// <returns>Returns true if the wizard ended with activation.</returns>
        internal static bool ShowStartTrialDialog(Window owner)
        {
			var dialog = new ActivationWizardDialog();
			dialog.Owner = owner;
			dialog.StartWithWizardStep(new StartTrialActivationWizardStep());
			dialog.ShowDialog();

			return dialog.GetOutcome() == WizardOutcome.Activate;
		}

		/// <summary>
		/// Shows activation wizard starting with the deactivation step.
		/// </summary>
		/// <returns>Returns true if the wizard ended with activation.</returns>
		internal static bool ShowConfirmDeactivationDialog(Window owner)
		{
			var dialog = new ActivationWizardDialog();
			dialog.Owner = owner;
			dialog.StartWithWizardStep(new ConfirmDeactivationWizardStep());
			dialog.ShowDialog();

			return dialog.GetOutcome() == WizardOutcome.Activate;
        }
        
		/// <summary>
		/// Unlike the other Show methods, this returns the outcome itself, so callers can tell
		/// Cancel from None (window closed before any Accept or Cancel step was loaded).
		/// </summary>
		internal static WizardOutcome ShowActivationStringDialog(Window owner)
        {
			var dialog = new ActivationWizardDialog();
			dialog.Owner = owner;
			dialog.StartWithWizardStep(new ActivationStringWizardStep());
			dialog.ShowDialog();

            return dialog.GetOutcome();
        }
        
        public WizardOutcome GetOutcome()
        {
            return _dialogResult;
        }

        #endregion Public API

        #region Private members

        void SetDialogResult(WizardOutcome value)
        {
            _dialogResult = value;
        }

        void Next_Clicked(object sender, RoutedEventArgs e)
        {
            // Accept and Cancel steps are final: the press only closes the window, so their
            // GetParent is never called from here and the outcome set on load stands.
            if (CurrentStep.GetSession() == Session.Accept ||
                CurrentStep.GetSession() == Session.Cancel)
            {
                Close();
                return;
            }

            try
            {
				Mouse.OverrideCursor = Cursors.Wait;
                // GetParent may throw; a null result leaves the current step in place (see
                // StartWithWizardStep), and a throw lands in the catch below with the step
                // unchanged.
                StartWithWizardStep(CurrentStep.GetParent());
				Mouse.OverrideCursor = null;
			}
            catch (Exception ex)
            {
                //	The bottom most exception is (hopefully) more descriptive then the
                //	exceptions that bubble up.
                var iex = ex;
                while (iex.InnerException != null)
                    iex = iex.InnerException;

                // Reset here because the reset after StartWithWizardStep was skipped by the throw.
                Mouse.OverrideCursor = null;

				MessageBox.Show(iex.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Stop);
			}
        }

        ISessionNode CurrentStep
        {
            get
            {
                return _currentStep;
            }
        }

        /// <summary>
        /// Moves the changed handler from the old step to the new one, hosts it, and sets the title
        /// and primary button from its label, enabled state and session. Refresh comes last because
        /// a step may start work in Refresh whose completion raises the changed event, which needs
        /// the handler attached. A null step only beeps and leaves the current step in place.
        /// </summary>
        void StartWithWizardStep(ISessionNode step)
        {
            if (step == null)
            {
                Console.Beep();
                return;
            }

            if (_currentStep != null)
                _currentStep.RemoveChangedHandler(WizardStep_EnabledChanged);

            _currentStep = step;
            _currentStep.AddChangedHandler(WizardStep_EnabledChanged);

            stepHost.Content = _currentStep;
            titleText.Text = _currentStep.GetLabel();
            primaryButton.IsEnabled = _currentStep.IsEnabled();

            // Accept and Cancel fix the outcome as soon as the step is shown. NextNotAvailable
            // hides the primary button and relies on WizardStep_EnabledChanged to advance.
            switch (_currentStep.GetSession())
            {
                case Session.NextVisible:
                    primaryButton.Visibility = Visibility.Visible;
                    primaryButton.Content = "Next";
                    secondaryButton.Visibility = Visibility.Visible;
                    break;
                case Session.Accept:
                    SetDialogResult(WizardOutcome.Activate);
                    primaryButton.Visibility = Visibility.Visible;
                    primaryButton.Content = "Accept";
                    secondaryButton.Visibility = Visibility.Collapsed;
                    break;
                case Session.Cancel:
                    SetDialogResult(WizardOutcome.Cancel);
                    primaryButton.Visibility = Visibility.Visible;
                    primaryButton.Content = "Cancel";
                    secondaryButton.Visibility = Visibility.Collapsed;
                    break;
                case Session.NextNotAvailable:
                    primaryButton.Visibility = Visibility.Collapsed;
                    secondaryButton.Visibility = Visibility.Visible;
                    break;
                default:
                    // Any other Session value throws here, after the step has already been hosted
                    // and its handler attached.
                    throw new NotSupportedException();
            }

            _currentStep.Refresh();
        }

        void WizardStep_EnabledChanged(object sender, EventArgs e)
        {
            //	A step without a next button moves on by itself
            //	as soon as it becomes enabled.
            if (CurrentStep.GetSession() != Session.NextNotAvailable)
            {
                // Steps with a visible button just mirror their enabled state onto it.
                primaryButton.IsEnabled = CurrentStep.IsEnabled();
            }
            else
            {
                if (CurrentStep.IsEnabled())
                {
                    // Reuses the button handler, so the automatic advance goes through the same
                    // GetParent call and error handling as a click.
                    Next_Clicked(primaryButton, new RoutedEventArgs());
                }
            }
        }

        ISessionNode _currentStep = null;
        /// <summary>
        /// Starts as None, the enum's first member, and changes only when an Accept or Cancel step
        /// is loaded.
        /// </summary>
        WizardOutcome _dialogResult;

        #endregion Private members
    }

    /// <summary>
    /// How the wizard ended; None while no Accept or Cancel step has been shown.
    /// </summary>
    internal enum WizardOutcome { None, Activate, Cancel }
}
