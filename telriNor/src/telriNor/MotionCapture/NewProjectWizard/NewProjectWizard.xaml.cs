/*
 * Hosts the wizard pages, which all share one NewProjectViewModel, and moves forward and back
 * through a stack of previously shown steps. Next either asks the current step for its successor
 * or, on a last step, closes the dialog with a true result. Back and Escape return to the step on
 * top of the stack, or cancel when the stack is empty. SetCurrentStep is the one place that swaps
 * pages, moves the change listener from the old step to the new one and refreshes the Next button.
 */
using System;
using System.Collections.Generic;
using telriNor.Video;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace telriNor.MotionCapture.NewProjectWizard
{
    public sealed partial class NewProjectWizardDialog : Window
    {
        /// <summary>
        /// Holds the steps behind the current one. The current step is not on it, so an empty stack
        /// means Back cancels.
        /// </summary>
        private readonly Stack<IObservableState> steps = new Stack<IObservableState>();
        private IObservableState currentStep;
        private NewProjectViewModel viewModel;

        public NewProjectWizardDialog()
        {
            InitializeComponent();
            this.PreviewKeyDown += new KeyEventHandler(this.HandleEsc);
        }
        internal NewProjectWizardDialog(VideoLayout videoLayout) :
            this()
        {
            this.SetViewModel(new NewProjectViewModel(videoLayout));

            // With a single camera the sub-kind choice is skipped, and the wizard opens on the
            // actor page, which is also its last.
            bool trivialLayout = videoLayout.CamerasCount == 1;
            this.SetCurrentStep(trivialLayout ? (IObservableState)new ActorStep(this.GetViewModel()) :
                new SubKindStep(this.GetViewModel()));
        }
        #region UI

        private void HandleEsc(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Escape)
            {
                this.Back(this, e);
            }
        }

        internal NewProjectViewModel GetViewModel()
        {
            return this.viewModel;
        }
        private void SetViewModel(NewProjectViewModel value)
        {
            this.viewModel = value;
        }

        private void btnWizardNext_Click(object sender, RoutedEventArgs e)
        {
            // False means the step has a successor. Its CreateNextStep builds the next step, and a null
            // successor only produces a beep.
            if (!this.currentStep.IsLastStep())
            {
                try
                {
                    Mouse.OverrideCursor = Cursors.Wait;
                    this.SetCurrentStep(this.currentStep.CreateNextStep());
                    Mouse.OverrideCursor = null;
                }
                catch (System.Exception ex)
                {
                    // The innermost exception's message is shown, and the wait cursor is also
                    // reset on this path.
                    Exception exToShow = ex;
                    while (exToShow.InnerException != null)
                    {
                        exToShow = exToShow.InnerException;
                    }

                    Mouse.OverrideCursor = null;
                    MessageBox.Show(exToShow.Message, telriNor.Language.Strings.Error,
                        MessageBoxButton.OK, MessageBoxImage.Hand);
                }
            }
            else
            {
                this.DialogResult = true;
                this.Close();
            }
        }

        private void Back(object sender, RoutedEventArgs e)
        {
            // With no earlier step, Back and Escape close the dialog with a false result.
            if (this.steps.Count == 0)
            {
                this.DialogResult = false;
                this.Close();
            }
            else
            {
                // Passing the top of the stack lets SetCurrentStep recognise a backward move and
                // pop it instead of pushing.
                this.SetCurrentStep(this.steps.Peek());
            }
        }

        private IObservableState GetCurrentStep()
        {
            return this.currentStep;
        }
        private void SetCurrentStep(IObservableState value)
        {
            if (value == null)
            {
                System.Console.Beep();
                return;
            }

            if (this.currentStep != null)
            {
                this.currentStep.RemoveChanged(
                    this.HasNextStepChangedListener);

                // Reference equality with the top of the stack is what tells Back from Next: a
                // match pops, anything else pushes the page being left. Going forward again
                // therefore builds a fresh step.
                if (this.steps.Count > 0 && value == this.steps.Peek())
                {
                    this.steps.Pop();
                }
                else
                {
                    this.steps.Push(this.currentStep);
                }
                this.btnBack.Content = this.steps.Count == 0 ? telriNor.Language.Strings.BtnCancelText : telriNor.Language.Strings.BtnBackText;
            }
            this.currentStep = value;
            this.currentStep.AddChanged(
                this.HasNextStepChangedListener);

            this.grdWizardPages.Content = this.currentStep;
            // Reset runs after this every time a step is shown, including on return through Back.
            this.btnWizardNext.IsEnabled = this.currentStep.IsNextEnabled();

            this.currentStep.Reset();
        }
        private void HasNextStepChangedListener(object o, EventArgs e)
        {
            this.btnWizardNext.IsEnabled =
                this.GetCurrentStep().IsNextEnabled();
        }

        #endregion
    }
}
