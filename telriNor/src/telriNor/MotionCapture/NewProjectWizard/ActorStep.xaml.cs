/*
 * The final page of the wizard, where the actor's height is adjusted on the shared
 * NewProjectViewModel that the dialog and the earlier steps pass along. It reports itself as the
 * last step and always allows Next, so pressing Next here closes the dialog with a true result. It
 * never raises change notifications, which is why its listener methods are empty.
 */
using System;
using telriNor.Video;
using System.Windows;
using System.Windows.Controls;
using telriNor.CharacterAnimation;

namespace telriNor.MotionCapture.NewProjectWizard
{
    public sealed partial class ActorStep : WizardStepBase, IObservableState
    {
        private NewProjectViewModel viewModel;

        public ActorStep()
        {
            InitializeComponent();
        }

        internal ActorStep(NewProjectViewModel viewModel) : this()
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
        /// <summary>
        /// Never reached, because IsLastStep always returns true. A null here would make the dialog
        /// beep and stay on this step.
        /// </summary>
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

        private void MinusButtonClick(object sender, RoutedEventArgs e)
        {
            // Each click moves the height by 0.01, and the view model rounds to two decimals, so
            // 1.70 becomes 1.69 without floating-point drift. No lower or upper bound is applied
            // here.
            this.GetViewModel().ActorHeight -= .01;
        }

        private void PlusButtonClick(object sender, RoutedEventArgs e)
        {
            this.GetViewModel().ActorHeight += .01;
        }
        #endregion
    }
}
