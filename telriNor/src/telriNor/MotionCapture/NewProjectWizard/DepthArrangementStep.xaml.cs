/*
 * The final wizard page for calibration projects whose video layout has depth, as chosen by
 * SubKindStep.CreateNextStep. It only binds its view to the shared view model and adds no logic.
 * It is always the last step and Next is always enabled, so Next finishes the dialog, and because
 * it raises no change events the Next button never changes while it is shown.
 */
using System;
using telriNor.Video;
using System.Windows;
using System.Windows.Controls;

namespace telriNor.MotionCapture.NewProjectWizard
{
    public sealed partial class DepthArrangementStep : WizardStepBase, IObservableState
    {
        private NewProjectViewModel viewModel;

        public DepthArrangementStep()
        {
            InitializeComponent();
        }

        internal DepthArrangementStep(NewProjectViewModel viewModel) : this()
        {
            this.SetViewModel(viewModel);
            this.DataContext = viewModel;
        }
        internal NewProjectViewModel GetViewModel()
        {
            return this.viewModel;
        }
        private void SetViewModel(NewProjectViewModel value)
        {
            this.viewModel = value;
        }
        #region UI

        bool IObservableState.IsLastStep()
        {
            return true;
        }
        void IObservableState.Reset()
        {
        }

        IObservableState IObservableState.CreateNextStep()
        {
            return null;
        }

        bool IObservableState.IsNextEnabled()
        {
            return true;
        }

        void IObservableState.AddChanged(EventHandler listener)
        {
        }

        void IObservableState.RemoveChanged(EventHandler listener)
        {
        }
        #endregion
    }
}
