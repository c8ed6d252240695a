/*
 * A page that lets the user pick a scene file, checks it against the current video layout and
 * records its path in the shared view model before moving on to ActorStep. Next stays disabled
 * until ScenePath holds a non-empty value. The step listens to the view model's PropertyChanged
 * and turns a ScenePath change into its own HasNextStepChanged event. The dialog subscribes to
 * that event through AddChanged while this step is current and uses it to query IsNextEnabled
 * again.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using System.Xml.XPath;
using telriNor.Video;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using Microsoft.Win32;
using telriNor.Optics;
using calnoTro;

namespace telriNor.MotionCapture.NewProjectWizard
{
    public sealed partial class LoadSceneStep : WizardStepBase, IObservableState
    {
        private NewProjectViewModel viewModel;

        public LoadSceneStep()
        {
            InitializeComponent();
        }

        internal LoadSceneStep(NewProjectViewModel viewModel) : this()
        {
            this.SetViewModel(viewModel);
            this.DataContext = viewModel;
            // Because of this subscription, any write to ScenePath, including the one in
            // LoadScene, reaches the dialog's Next button.
            this.GetViewModel().PropertyChanged += ViewModel_PropertyChanged;
        }
        void ViewModel_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            if (e.PropertyName == "ScenePath")
            {
                EventHandler handler = HasNextStepChanged;
                if (handler != null)
                {
                    handler(this, EventArgs.Empty);
                }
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
        #region UI

        /// <summary>
        /// False means Next asks CreateNextStep for the following step rather than finishing the wizard.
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
            return new ActorStep(this.GetViewModel());
        }
        bool IObservableState.IsNextEnabled()
        {
            return !String.IsNullOrEmpty(this.GetViewModel().ScenePath);
        }
        event EventHandler HasNextStepChanged;
        void IObservableState.AddChanged(EventHandler listener)
        {
            this.HasNextStepChanged += listener;
        }
        void IObservableState.RemoveChanged(EventHandler listener)
        {
            this.HasNextStepChanged -= listener;
        }

        private void ButtonClick(object sender, RoutedEventArgs e)
        {
            var dialog = new OpenFileDialog
            {
                Title = "Import a scene .ascene file",
                RestoreDirectory = true,
                Filter = "Scene files (*.ascene)|*.ascene",
                DefaultExt = "ascene",
                CheckFileExists = true,
            };
            // ShowDialog returns a nullable bool, and comparing with true treats cancel and a null
            // result alike, leaving the path unchanged.
            if (dialog.ShowDialog(Window.GetWindow(this)) == true)
            {
                LoadScene(dialog.FileName);
            }
        }

        private void LoadScene(string path)
        {
            try
            {
                // Load scene.
                XPathDocument sceneDocument;
                // DTDs are ignored and no resolver is set, so the reader fetches no external
                // entities or documents while parsing.
                XmlReaderSettings settings = new XmlReaderSettings { DtdProcessing = DtdProcessing.Ignore, XmlResolver = null };
                using (XmlReader reader = XmlReader.Create(path, settings))
                {
                    sceneDocument = new XPathDocument(reader);
                }
                // The parsed cameras serve only the count check below, and only the path is kept.
                List<Camera> cameras = Camera.Deserialize(sceneDocument);

                // Validate scene.
                if (cameras.Count != this.GetViewModel().VideoLayout.CamerasCount)
                {
                    // For example, a scene with three cameras on a four-camera layout is rejected
                    // here, before ScenePath is touched.
                    throw new Exception("The selected scene does not match this setup.");
                }

                // Assigned only after parsing and validation succeed, so a failed import leaves
                // any earlier path and the Next button as they were.
                this.GetViewModel().ScenePath = path;
            }
            catch (Exception ex)
            {
                // Any failure ends here with its message: file access, malformed XML,
                // deserialization or the count mismatch. The wizard then stays on this page.
                MessageBox.Show(Window.GetWindow(this), ex.Message, "Import failed");
            }
        }
        #endregion
    }
}
