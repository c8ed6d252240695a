/*
 * The first page for layouts with more than one camera, where the project sub-kind is chosen on
 * the shared view model. Next is always enabled and never changes. CreateNextStep reads the choice
 * at the moment Next is pressed to build the following page.
 */
using System;
using telriNor.Video;
using System.Windows;
using System.Windows.Controls;

namespace telriNor.MotionCapture.NewProjectWizard
{
    public sealed partial class SubKindStep : WizardStepBase, IObservableState
    {
        private NewProjectViewModel viewModel;

        public SubKindStep()
        {
            InitializeComponent();
        }

        internal SubKindStep(NewProjectViewModel viewModel) : this()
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

        /// <summary>
        /// Always false, so Next uses CreateNextStep to choose the next page from the selected project
        /// sub-kind.
        /// </summary>
        bool IObservableState.IsLastStep()
        {
            return false;
        }
        void IObservableState.Reset()
        {

        }
        IObservableState IObservableState.CreateNextStep()
        {
            // Calibration goes to CalibrationParameters without depth video and to
            // DepthArrangementStep with it, and both are final pages. Every other sub-kind,
            // including the default Action, goes to LoadSceneStep and then ActorStep.
            if (this.GetViewModel().ProjectSubKind == ProjectSubKind.Calibration)
            {
                if (!this.GetViewModel().VideoLayout.HasDepth)
                    return new CalibrationParameters(this.GetViewModel());

                return new DepthArrangementStep(this.GetViewModel());
            }

            return new LoadSceneStep(this.GetViewModel());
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
