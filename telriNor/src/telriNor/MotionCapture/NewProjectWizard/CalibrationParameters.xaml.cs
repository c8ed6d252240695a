/*
 * A final wizard page for calibration projects without depth video, where the camera field of view
 * is nudged through the shared view model. It is the last step and Next is always enabled, so
 * pressing Next finishes the dialog. The Add/RemoveChanged methods are empty because nothing here
 * ever changes whether Next is allowed.
 */
using System;
using telriNor.Video;
using System.Windows;
using System.Windows.Controls;

namespace telriNor.MotionCapture.NewProjectWizard
{
    public sealed partial class CalibrationParameters : WizardStepBase, IObservableState
    {
        private NewProjectViewModel viewModel;

        public CalibrationParameters()
        {
            InitializeComponent();
        }

        internal CalibrationParameters(NewProjectViewModel viewModel) : this()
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

        private void FovMinusButtonClick(object sender, RoutedEventArgs e)
        {
            // Steps of 0.1 match the one-decimal rounding in CameraFov, so 75.0 becomes 74.9 and
            // the F1 text refreshes. No range limit is enforced here.
            this.GetViewModel().CameraFov -= .1;
        }

        private void FovPlusButtonClick(object sender, RoutedEventArgs e)
        {
            this.GetViewModel().CameraFov += .1;
        }
        #endregion
    }
}
