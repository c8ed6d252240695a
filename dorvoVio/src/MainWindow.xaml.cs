/*
 * Hosts the main window of a motion-capture editor. It wires the animation editor control to a
 * single MocapContext and turns menu and toolbar clicks into calls on that context. On load it
 * checks the graphics hardware, creates the context, binds the panels and event handlers, and then
 * queues the license check and the opening of any file passed on the command line. Most handlers
 * call one context method and then invalidate the editor so the viewport redraws. Opening a
 * project, loading cameras, or running the startup file rebuilds the camera toolbar, which also
 * decides which calibration and correction controls are shown for the current camera count.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using System.Diagnostics;

using telriNor;
using telriNor.AnimationEditor;
using telriNor.Controls;
using telriNor.SceneGraph;
using telriNor.CharacterAnimation;
using telriNor.BVH;
using telriNor.SMD;
using telriNor.Video;
using telriNor.MotionCapture;
using telriNor.XnaIntegration;

using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework;

namespace dorvoVio
{
	/// <summary>
	/// Interaction logic for MainWindow.xaml
	/// </summary>
	public partial class MainWindow : Window
	{
		/// <summary>
		/// Created only in MainWindow_Loaded, and only when the hardware check passes and the
		/// editor has a scene; otherwise it stays null. Most handlers below dereference it without
		/// checking, so they assume loading finished normally.
		/// </summary>
		MocapContext context;
		
		public MainWindow()
		{
			// Loaded fires after construction, so the handler can rely on the named XAML elements
			// that InitializeComponent creates.
			this.Loaded += new RoutedEventHandler(MainWindow_Loaded);
			
			InitializeComponent();
			Closed += new EventHandler(MainWindow_Closed);			
		}
		
		void MainWindow_Closed(object sender, EventArgs e)
		{
		}
		
		/// <summary>
		/// Returns true only when both the pixel and vertex shader major versions are at least 3
		/// and FP32 blending is supported. Any other result, including an exception while querying
		/// the device, shows a fatal message and requests shutdown with exit code 1 before
		/// returning false.
		/// </summary>
		bool IsCompatible()
		{
			try
			{
				int versionPS = animationEditor.GraphicsDevice.GraphicsDeviceCapabilities.PixelShaderVersion.Major;
				int versionVS = animationEditor.GraphicsDevice.GraphicsDeviceCapabilities.VertexShaderVersion.Major;

				int requiredVersion = 3;

				// Both versions must pass: for example, pixel 3 with vertex 2 skips the blending
				// check and falls through to the error path.
				if (versionPS >= requiredVersion && versionVS >= requiredVersion)
				{
					FP32BlendingCaps caps = new FP32BlendingCaps(animationEditor.GraphicsDevice);

					if (caps.IsSupported())
						return true;
				}
				
				MessageBox.Show(this, "Your videocard does not support Shader Model 4.0. This application can only run on SM4.0 capable hardware.", Title + " - Fatal Error");
				
				Application.Current.Shutdown(1);
                return false;
			}
			catch (Exception e)
			{
				MessageBox.Show(this, e.ToString(), Title + " - Fatal Error");

				Application.Current.Shutdown(1);
                return false;
            }
		}

		/// <summary>
		/// Lets parameterless methods such as CheckLicense and OpenFileOnStartup be queued through
		/// Dispatcher.BeginInvoke.
		/// </summary>
		delegate void NoArgDelegate();

        /// <summary>
        /// Runs after loading has finished, as a queued dispatcher call. The EULA prompt comes
        /// first, the trial or product key dialog is shown only when there is neither a valid full
        /// license nor a valid product key, and an expired license only produces a warning, so the
        /// application keeps running.
        /// </summary>
        void CheckLicense()
        {
            EULA.AskForAgreement(this);

            if (!context.FullLicenseIsValid && !context.IsValidProductKey())
            {
                ProductTrialKeyBox box = new ProductTrialKeyBox();
                box.Owner = this;
                box.ShowDialog();
            }

            if (context.LicenseIsExpired)
            {                
                MessageBox.Show(
                    this,
                    "The trial period for this version has expired. Application will continue working but animation export will be disabled.",
                    Title + " - License",
                    MessageBoxButton.OK,
                    MessageBoxImage.Exclamation);
            }
        }

        /// <summary>
        /// The context is built only when the hardware is compatible and the editor has a scene.
        /// Both follow-up actions are queued rather than called directly, so they run after this
        /// handler returns and the window is on screen.
        /// </summary>
        void MainWindow_Loaded(object sender, RoutedEventArgs e)
        {
            bool compatible = IsCompatible();

            if (compatible)
            {
                if (animationEditor.Scene != null)
                {
                    // The event subscriptions that follow route context time, property and
                    // strobe-range changes to editor redraws, and editor pose edits back to the
                    // context.
                    context = new MocapContext(animationEditor.Scene);
                    context.AnimationEditor = animationEditor;
                    context.CurrentTimeInvalidated += new EventHandler(player_CurrentTimeInvalidated);
                    context.PropertyChanged += new System.ComponentModel.PropertyChangedEventHandler(context_PropertyChanged);
                    context.Scene.Character3DVisualizer.StrobeRange.PropertyChanged += new System.ComponentModel.PropertyChangedEventHandler(Strobe_PropertyChanged);

                    animationEditor.PoseChanged += new EventHandler(animationEditor_PoseChanged);

                    this.DataContext = context;

                    // Each panel gets its own DataContext, which overrides the window-level
                    // context set just above.
                    characterProperties.DataContext = animationEditor.Scene.Character3D;
                    RecognitionPassTimelineTrackControl.DataContext = context.MainTimelineTrack;
                    StrobeControl.DataContext = context.Scene.Character3DVisualizer.StrobeRange;

                    LightOrbit.Scene = context.Scene;

                    // Builds the camera buttons for the newly loaded scene before any file is
                    // opened.
                    ResetCameraToolbar();
                    LongSleeveShirt.IsChecked = true;

                    // Both calls are queued at Normal priority in this order, so the license
                    // prompts run before the startup file is opened.
                    Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Normal, new NoArgDelegate(CheckLicense));
                }

                // This is queued even when no context was created, which is why OpenFileOnStartup
                // checks the context for null.
                Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Normal, new NoArgDelegate(OpenFileOnStartup));
			}
		}

		void animationEditor_PoseChanged(object sender, EventArgs e)
		{
			context.OnCurrentPoseChanged();
		}

		/// <summary>
		/// Does nothing unless a file name came from the command line and the context exists. The
		/// camera toolbar is rebuilt after opening because the file can change the number of
		/// cameras.
		/// </summary>
		void OpenFileOnStartup()
		{
			if (App.FileNameArg != null && context != null)
			{
				context.Open(App.FileNameArg);

				ResetCameraToolbar();				
				context.Play();
			}
		}

		/// <summary>
		/// Only a change to Duration causes a redraw; other strobe-range property changes are
		/// ignored here.
		/// </summary>
		void Strobe_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
		{
			if (e.PropertyName == "Duration")
			{
				animationEditor.Invalidate();
			}
		}

		void context_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
		{
			animationEditor.Invalidate();
		}

		void player_CurrentTimeInvalidated(object sender, EventArgs e)
		{
			animationEditor.Invalidate();
		}

		#region UserCommands
		
		/// <summary>
		/// Each of the stepping commands pauses playback first, so the frame set afterwards is not
		/// moved on by running playback.
		/// </summary>
		void OnClickRewind(object sender, RoutedEventArgs e)
		{
			context.Pause();
			context.CurrentFrame = 0;
		}
		void OnClickStepBack(object sender, RoutedEventArgs e)
		{
			context.Pause();
			// The frame is changed by plain arithmetic on CurrentFrame; any clamping at the first
			// or last frame is left to the context.
			context.CurrentFrame--;
		}

		void OnClickPlay(object sender, RoutedEventArgs e)
		{
			context.Play();
		}
		/// <summary>
		/// Pause stops both video playback and any tracking pass that is running.
		/// </summary>
		void OnClickPause(object sender, RoutedEventArgs e)
		{
			context.Pause();
			context.PauseTracking();
		}

		void OnClickStepFwd(object sender, RoutedEventArgs e)
		{
			context.Pause();
			context.CurrentFrame++;
		}
		void OnClickJumpToEnd(object sender, RoutedEventArgs e)
		{
			context.Pause();
			// The last frame is FramesCount minus one: for example, 120 frames jump to frame 119.
			context.CurrentFrame = context.FramesCount - 1;
		}

		void OnTrackForwardCoarse(object sender, RoutedEventArgs e)
		{
			context.StartTracking();
		}

		/// <summary>
		/// Unlike the coarse tracking command, the fine pass reports a thrown error in a message
		/// box instead of letting it propagate.
		/// </summary>
		void OnTrackForwardFine(object sender, RoutedEventArgs e)
		{
			try
			{
				context.StartTrackingFine();
			}
			catch (Exception ex)
			{
				MessageBox.Show(this, ex.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Hand);
			}
		}
		
		void Rotate_Click(object sender, RoutedEventArgs e)
		{
			animationEditor.RotateTool.IsChecked = true;
		}

		/// <summary>
		/// This is the only tool selector that checks for a missing editor.
		/// </summary>
		void Select_Click(object sender, RoutedEventArgs e)
		{
			if (animationEditor != null)
			{
				animationEditor.SelectTool.IsChecked = true;
			}
		}

		void Move_Click(object sender, RoutedEventArgs e)
		{
			animationEditor.MoveTool.IsChecked = true;
		}

		private void ResetCamera_Click(object sender, RoutedEventArgs e)
		{
			animationEditor.OrbitTool.Reset();
		}
		
		void OnLearnAppearance(object sender, RoutedEventArgs e)
		{
			context.LearnAppearance();
		}
		
		void OnRefitPose(object sender, RoutedEventArgs e)
		{
			context.RefitPose();
		}

		void OnRefitPoseFine(object sender, RoutedEventArgs e)
		{
			context.RefitPoseFine();
		}

		/// <summary>
		/// Each filter entry is a description and a pattern list separated by a pipe, and the
		/// entries are joined with further pipes. The first entry combines video clips and project
		/// files.
		/// </summary>
		void OnOpen(object sender, RoutedEventArgs e)
		{
			Microsoft.Win32.OpenFileDialog dlg = new Microsoft.Win32.OpenFileDialog();
			dlg.Title = "Open File";
			dlg.RestoreDirectory = true;
			dlg.InitialDirectory = "../..";
			dlg.Filter = "Supported Files (*.avi;*.mpg;*.wmv;*.zalleLixMocap;*.zalleLixMocapTrial)|*.avi;*.mpg;*.wmv;*.zalleLixMocap;*.zalleLixMocapTrial";
			dlg.Filter += "|Video Clip (*.avi;*.mpg;*.wmv)|*.avi;*.mpg;*.wmv";
			dlg.Filter += "|Motion Capture Project (*.zalleLixMocap;*.zalleLixMocapTrial)|*.zalleLixMocap;*.zalleLixMocapTrial";
			dlg.DefaultExt = ".avi";
			
			bool? result = dlg.ShowDialog(this);
			if (result == true)
			{
				try
				{
					context.Open(dlg.FileName);
					ResetCameraToolbar();

					// When the opened video cannot be seeked accurately, the user gets two
					// messages and the application is asked to shut down with exit code 4.
					if (!context.SupportsAccurateSeeking)
					{						
						MessageBox.Show(
							this,
							"Cannot open video: incorrect video frame indexing. Please fix indexing or convert the video to uncompressed AVI.",
							"Error", MessageBoxButton.OK, MessageBoxImage.Hand);                        
						
						MessageBox.Show(
							this,
							"Application will shut down now because of unrecoverable error.",
							"Error", MessageBoxButton.OK, MessageBoxImage.Asterisk);
						
						Application.Current.Shutdown(4);
					}

                    context.Play();
                }
				catch (System.IO.FileNotFoundException exception)
				{
					string msg = String.Format("Cannot open file '{0}'.\n{1}", exception.FileName, exception.Message);
					MessageBox.Show(this, msg, "Cannot open file", MessageBoxButton.OK, MessageBoxImage.Hand);
				}
				catch (Exception exception)
				{
					string msg = String.Format("Cannot open file '{0}'.\n{1}", dlg.FileName, exception.Message);
					MessageBox.Show(this, msg, "Cannot open file", MessageBoxButton.OK, MessageBoxImage.Hand);
				}
			}
		}


		/// <summary>
		/// Rebuilds the camera toolbar from the scene's camera list and selects camera 0. At least
		/// one camera is required, because indexing Items[0] throws when the list is empty. The
		/// camera count then decides which controls appear. With two or more cameras, calibration
		/// and foot tracking are shown and balance is turned off. With one camera, foot tracking
		/// and balance switch the other way, and the Z correction buttons appear only when video is
		/// loaded. Three or more cameras also show the FOV auto-adjust option.
		/// </summary>
		void ResetCameraToolbar()
		{
			// The toolbar is hidden while its items are replaced and shown again once they are in
			// place.
			CameraToolbar.Visibility = Visibility.Hidden;
			CameraToolbar.Items.Clear();
			
			for (int c=0; c < context.Scene.Cameras.Count; c++)
			{
				RadioButton button = new RadioButton();
				button.Content = "Camera "+(c+1);
				// The zero-based camera index is stored in DataContext and read back in
				// CameraButton_Click, while the label counts from one: index 0 shows as "Camera
				// 1".
				button.DataContext = c; //index of camera
				button.Click +=new RoutedEventHandler(CameraButton_Click);
				CameraToolbar.Items.Add(button);
			}

			((RadioButton)CameraToolbar.Items[0]).IsChecked = true;			
			context.SelectCamera(0);

			CameraToolbar.Visibility = Visibility.Visible;

			// The camera manipulation controls are pointed at the current scene on every rebuild,
			// so they follow a newly opened project.
			CameraPan.Scene = context.Scene;
			CameraOrbit.Scene = context.Scene;
			CameraZoom.Scene = context.Scene;
			CameraMove.Scene = context.Scene;

			if (context.Scene.Cameras.Count >= 2)
			{
				CalibrationTab.Visibility = Visibility.Visible;
				FootTrackingCheckBox.Visibility = Visibility.Visible;

				context.BalanceEnabled = false;
				ZCorrectButton.Visibility = Visibility.Hidden;
				ZReflectButton.Visibility = Visibility.Hidden;
			}
			else
			{
				context.Scene.FootTrackingEnabled = false;
				CalibrationTab.Visibility = Visibility.Hidden;
				FootTrackingCheckBox.Visibility = Visibility.Hidden;

				context.BalanceEnabled = true;

				if (context.VideoTexture != null)
				{
					ZCorrectButton.Visibility = Visibility.Visible;
					ZReflectButton.Visibility = Visibility.Visible;
				}
				else
				{
					ZCorrectButton.Visibility = Visibility.Hidden;
					ZReflectButton.Visibility = Visibility.Hidden;
				}
			}

			if (context.Scene.Cameras.Count >= 3)
			{
				AutoAdjustFOVCheckBox.Visibility = Visibility.Visible;
			}
			else
			{
				AutoAdjustFOVCheckBox.Visibility = Visibility.Hidden;
			}

			LongSleeveShirt.IsChecked = true;
			animationEditor.OrbitTool.Reset();
		}

		/// <summary>
		/// Clears every toolbar button, then checks the one that was clicked and selects the camera
		/// whose index it stores. The clearing loop uses the project's camera count, so it relies
		/// on that count matching the number of buttons built from the scene's cameras.
		/// </summary>
		void CameraButton_Click(object sender, RoutedEventArgs e)
		{
			if (context.Project.Cameras != null)
			{
				for (int c = 0; c < context.Project.Cameras.Count; c++)
				{
					RadioButton btn = (RadioButton)CameraToolbar.Items[c];

					btn.IsChecked = false;
				}
			}

			RadioButton thisBtn = (RadioButton) sender;
			thisBtn.IsChecked = true;

			// DataContext holds a boxed int set in ResetCameraToolbar, so the direct unboxing cast
			// matches it.
			int cameraIndex = (int)thisBtn.DataContext;
			context.SelectCamera(cameraIndex);

			animationEditor.OrbitTool.Reset();
		}

        /// <summary>
        /// Uses only the function name in the message, for example "Project saving is not available
        /// in evaluation version."; the exception's own text is not shown.
        /// </summary>
        void ShowLicenseExeption(System.ComponentModel.LicenseException e, string function)
        {
            string message = function + " is not available in evaluation version.";
            MessageBox.Show(this, message, "License Error", MessageBoxButton.OK, MessageBoxImage.Hand);
        }

		/// <summary>
		/// A project that has never been saved has no path, so the command falls back to Save As.
		/// Errors from that branch are handled inside OnSaveAs itself.
		/// </summary>
		void OnSave(object sender, RoutedEventArgs e)
		{
            try
            {
                if (context.Project.ProjectPath == null)
                {
                    OnSaveAs(sender, e);
                }
                else
                {
                    context.Save();
                }
            }
            catch (System.ComponentModel.LicenseException ex)
            {
                ShowLicenseExeption(ex, "Project saving");
            }
            catch (Exception exception)
            {
                MessageBox.Show(this, exception.Message, "Cannot save project", MessageBoxButton.OK, MessageBoxImage.Hand);
            }
		}
		
		void OnSaveAs(object sender, RoutedEventArgs e)
		{
            try
            {
                Microsoft.Win32.SaveFileDialog dlg = new Microsoft.Win32.SaveFileDialog();
                dlg.Title = "Save Motion Capture Project";
                dlg.RestoreDirectory = true;
                dlg.InitialDirectory = "../..";
                // The extension comes from the project, and the filter is built from it. For
                // example, ".ext" gives "Motion Capture Project (*.ext)|*.ext".
                dlg.DefaultExt = context.Project.GetDefaultExtensionForProjectFile();
                dlg.Filter = "Motion Capture Project (*" + dlg.DefaultExt + ")|*" + dlg.DefaultExt;
                dlg.FileName = context.Project.SuggestProjectName();

                bool? result = dlg.ShowDialog(this);
                if (result == true)
                {
                    context.Save(dlg.FileName);
                }
            }
            catch (System.ComponentModel.LicenseException ex)
            {
                ShowLicenseExeption(ex, "Project saving");
            }
            catch (Exception exception)
            {
                MessageBox.Show(this, exception.Message, "Cannot save project", MessageBoxButton.OK, MessageBoxImage.Hand);
            }
		}
        
		/// <summary>
		/// Opens a BVH or SMD animation and starts playback. The last three filter entries reuse
		/// the same patterns under different descriptions, so the chosen entry only changes the
		/// label shown in the dialog.
		/// </summary>
		void OnImport(object sender, RoutedEventArgs e)
		{
			Microsoft.Win32.OpenFileDialog dlg = new Microsoft.Win32.OpenFileDialog();
			dlg.Title = "Import Animation";
			dlg.RestoreDirectory = true;
			dlg.InitialDirectory = "../..";
			dlg.Filter = "Animation Files (*.bvh;*.smd)|*.bvh;*.smd";
			dlg.Filter += "|HalfLife 2 (Valve Source Engine .SMD) Character|*.smd";
			dlg.Filter += "|Poser Character (.BVH)|*.bvh";
			dlg.Filter += "|Endorphine Default Character (.BVH)|*.bvh";
			dlg.DefaultExt = ".bvh";

			bool? result = dlg.ShowDialog(this);
			if (result == true)
			{
				try
				{
					context.Import(dlg.FileName);
					context.Play();
				}
				catch (Exception exception)
				{
					string msg = String.Format("Cannot open file '{0}'.\n{1}", dlg.FileName, exception.Message);
					MessageBox.Show(this, msg, "Cannot open file", MessageBoxButton.OK, MessageBoxImage.Hand);
				}
			}
		}
		/// <summary>
		/// Works like OnImport but loads a target character. The editor is invalidated before
		/// playback starts so the new character is drawn.
		/// </summary>
		void OnImportTargetCharacter(object sender, RoutedEventArgs e)
		{
			Microsoft.Win32.OpenFileDialog dlg = new Microsoft.Win32.OpenFileDialog();
			dlg.Title = "Import Target Character";
			dlg.RestoreDirectory = true;
			dlg.InitialDirectory = "../..";
			dlg.Filter = "Animation Files (*.bvh;*.smd)|*.bvh;*.smd";
			dlg.Filter += "|HalfLife 2 (Valve Source Engine .SMD) Character|*.smd";
			dlg.Filter += "|Poser Character (.BVH)|*.bvh";
			dlg.Filter += "|Endorphine Default Character (.BVH)|*.bvh";
			dlg.DefaultExt = ".bvh";

			bool? result = dlg.ShowDialog(this);
			if (result == true)
			{
				try
				{
					context.ImportTargetCharacter(dlg.FileName);
					animationEditor.Invalidate();
					context.Play();
				}
				catch (Exception exception)
				{
					string msg = String.Format("Cannot open file '{0}'.\n{1}", dlg.FileName, exception.Message);
					MessageBox.Show(this, msg, "Cannot open file", MessageBoxButton.OK, MessageBoxImage.Hand);
				}
			}
		}
		
		/// <summary>
		/// Falls back from the project file name to the video file name to "My Animation". For
		/// example, an empty project name with video "run.avi" gives "run".
		/// Path.GetFileNameWithoutExtension returns null for a null path, which is why both null
		/// and empty are tested.
		/// </summary>
		string SuggestFileNameForAnimationExport()
		{
			string suggestedName = Path.GetFileNameWithoutExtension(context.Project.ProjectFileName);

			if (suggestedName == null || suggestedName == "")
			{
				suggestedName = Path.GetFileNameWithoutExtension(context.Project.VideoFileName);
			}
			if (suggestedName == null || suggestedName == "")
			{
				suggestedName = "My Animation";
			}

			return suggestedName;
		}
		
		/// <summary>
		/// The license is checked before the dialog opens, so an evaluation copy is stopped before
		/// the user picks a file. Errors during the export itself are caught by the inner handler
		/// and reported as export errors, even if they are license exceptions.
		/// </summary>
		void OnExport(object sender, RoutedEventArgs e)
		{
            try
            {
                context.CheckLicense();

                Microsoft.Win32.SaveFileDialog dlg = new Microsoft.Win32.SaveFileDialog();
                dlg.Title = "Export Animation";
                dlg.RestoreDirectory = true;
                dlg.InitialDirectory = "../..";
                dlg.Filter = "Biovision .BVH Animation|*.bvh";
                dlg.Filter += "|Valve Source Engine Animation SMD|*.smd";
                dlg.Filter += "|COLLADA (.dae)|*.dae";
                dlg.DefaultExt = ".bvh";

                string suggestedName = SuggestFileNameForAnimationExport();

                // The suggested name always ends in .bvh, whichever format filter the user then
                // picks.
                dlg.FileName = suggestedName + ".bvh";

                bool? result = dlg.ShowDialog(this);
                if (result == true)
                {
                    try
                    {
                        context.ExportAnimation(dlg.FileName);
                    }
                    catch (Exception exception)
                    {
                        string msg = String.Format("Cannot export '{0}'.\n{1}", dlg.FileName, exception.Message);
                        MessageBox.Show(this, msg, "Export Error", MessageBoxButton.OK, MessageBoxImage.Hand);
                    }
                }
            }
            catch (System.ComponentModel.LicenseException ex)
            {
                ShowLicenseExeption(ex, "Animation export");
            }
		}

		/// <summary>
		/// Follows the same license-then-dialog sequence as OnExport, but offers only the BVH
		/// variant and calls the matching export method.
		/// </summary>
		void OnExport_3DMAX_Biped(object sender, RoutedEventArgs e)
		{
            try
            {
                context.CheckLicense();

                Microsoft.Win32.SaveFileDialog dlg = new Microsoft.Win32.SaveFileDialog();
                dlg.Title = "Export Animation";
                dlg.RestoreDirectory = true;
                dlg.InitialDirectory = "../..";
                dlg.Filter = "3D MAX Biped .BVH Animation|*.bvh";
                dlg.DefaultExt = ".bvh";

                string suggestedName = SuggestFileNameForAnimationExport();

                dlg.FileName = suggestedName + ".bvh";

                bool? result = dlg.ShowDialog(this);
                if (result == true)
                {
                    try
                    {
                        context.ExportAnimation_3DMAX_Biped(dlg.FileName);
                    }
                    catch (Exception exception)
                    {
                        string msg = String.Format("Cannot export '{0}'.\n{1}", dlg.FileName, exception.Message);
                        MessageBox.Show(this, msg, "Export Error", MessageBoxButton.OK, MessageBoxImage.Hand);
                    }
                }
            }
            catch (System.ComponentModel.LicenseException ex)
            {
                ShowLicenseExeption(ex, "Animation export");
            }
		}

		/// <summary>
		/// Has no license check. The suggested name comes from the project path, so "walk" becomes
		/// "walk_export.avi", with "My Video" as the fallback. The editor's handle is passed along
		/// to the export call.
		/// </summary>
		void OnExportVideo(object sender, RoutedEventArgs e)
		{
			Microsoft.Win32.SaveFileDialog dlg = new Microsoft.Win32.SaveFileDialog();
			dlg.Title = "Export Video";
			dlg.InitialDirectory = "../..";
			dlg.RestoreDirectory = true;
			dlg.Filter = "AVI files|*.avi";
			dlg.DefaultExt = ".avi";

			string suggestedName = Path.GetFileNameWithoutExtension(context.Project.ProjectPath);

			if (suggestedName == null || suggestedName == "")
			{
				suggestedName = "My Video";
			}

			dlg.FileName = suggestedName + "_export.avi";

			bool? result = dlg.ShowDialog(this);
			if (result == true)
			{
				try
				{
					context.ExportVideo(dlg.FileName, animationEditor.Handle);
				}
				catch (Exception exception)
				{
					string msg = String.Format("Cannot export '{0}'.\n{1}", dlg.FileName, exception.Message);
					MessageBox.Show(this, msg, "Export Error", MessageBoxButton.OK, MessageBoxImage.Hand);
				}
			}
		}
		void OnExit(object sender, RoutedEventArgs e)
		{
			Application.Current.Shutdown();
		}

		/// <summary>
		/// Copy has no visible effect, so unlike paste it does not redraw.
		/// </summary>
		void OnCopyPose(object sender, RoutedEventArgs e)
		{
			context.CopyPose();
		}
		void OnPastePose(object sender, RoutedEventArgs e)
		{
			context.PastePose();
			animationEditor.Invalidate();
		}

		void ZReflect_Click(object sender, RoutedEventArgs e)
		{
			context.ZReflect();
			animationEditor.Invalidate();
		}
		void SmoothTrajectories_Click(object sender, RoutedEventArgs e)
		{
			context.SmoothTrajectories();
			animationEditor.Invalidate();
		}
		void BlurTrajectories_Click(object sender, RoutedEventArgs e)
		{
			context.BlurTrajectories();
			animationEditor.Invalidate();
		}

		void SmoothTrajectory_Click(object sender, RoutedEventArgs e)
		{
			context.SmoothTrajectory();
			animationEditor.Invalidate();
		}
		void BlurTrajectory_Click(object sender, RoutedEventArgs e)
		{
			context.BlurTrajectory();
			animationEditor.Invalidate();
		}

		void CopyVideoFrame_Click(object sender, RoutedEventArgs e)
		{
			// Copies the video frame of the currently selected camera to the clipboard as a WPF
			// bitmap.
			BitmapSource img = XnaBitmapConverter.Convert(context.VideoTexture[context.Scene.CurrentCameraIndex]);
			System.Windows.Clipboard.SetImage(img);
		}
		void CopyBg_Click(object sender, RoutedEventArgs e)
		{
			// Copies the background image for the current camera, instead of the live video frame,
			// to the clipboard.
			BitmapSource img = XnaBitmapConverter.Convert(context.Scene.PrimaryBackground[context.Scene.CurrentCameraIndex]);
			System.Windows.Clipboard.SetImage(img);
		}
		void ZCorrect_Click(object sender, RoutedEventArgs e)
		{
			animationEditor.ZCorrectTool.IsChecked = true;
		}
		void IKMove_Click(object sender, RoutedEventArgs e)
		{
			animationEditor.IKMoveTool.IsChecked = true;
		}

		private void FOV_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
		{
			if (e.Key == System.Windows.Input.Key.Return)
			{
				TextBox box = (TextBox)sender;
				// float.TryParse uses the current culture and text it cannot parse is ignored. After
				// the field of view changes, the scene projection is copied from the default
				// camera.
				float fieldOfView;
				if (float.TryParse(box.Text, out fieldOfView))
				{
					context.Scene.DefaultCamera.FieldOfView = fieldOfView;
					context.Scene.Projection = context.Scene.DefaultCamera.Projection;
					animationEditor.Invalidate();
				}
			}
		}

		/// <summary>
		/// The about and registration dialogs both receive the context's License2 object and are
		/// shown modally, owned by this window.
		/// </summary>
		private void HelpAbout_Click(object sender, RoutedEventArgs e)
		{
			AboutBox aboutWin = new AboutBox();
			aboutWin.Owner = this;
			aboutWin.License = context.License2;
			aboutWin.ShowDialog();
		}

        private void Unlock_Click(object sender, RoutedEventArgs e)
        {
            // An already valid full license only produces a notice; otherwise the registration
            // dialog opens.
            if (context.FullLicenseIsValid)
            {
                MessageBox.Show(
                    this, 
                    "This product has already been registered.",
                    Title + " - Registration",
                    MessageBoxButton.OK,
                    MessageBoxImage.Asterisk);
            }
            else
            {
                RegistrationBox box = new RegistrationBox();
                box.Owner = this;
                box.License = context.License2;
                box.ShowDialog();
            }
        }

		void OnTrackMarker(object sender, RoutedEventArgs e)
		{
			context.StartTrackingMarker();
		}

		/// <summary>
		/// The two camera reset commands differ only in the flag passed to ResetCameraPositions.
		/// </summary>
		void OnResetCameras_Click(object sender, RoutedEventArgs e)
		{
			context.ResetCameraPositions(false);
			animationEditor.Invalidate();
		}

		void OnResetCameras_Reverse_Click(object sender, RoutedEventArgs e)
		{
			context.ResetCameraPositions(true);
			animationEditor.Invalidate();
		}

		void MarkAsInlier_Click(object sender, RoutedEventArgs e)
		{
			context.MarkAsInlier();
			animationEditor.Invalidate();
		}

		void MarkAsOutlier_Click(object sender, RoutedEventArgs e)
		{
			context.MarkAsOutlier();
			animationEditor.Invalidate();
		}

		/// <summary>
		/// Saves the camera and light setup, with the name suggested from the project path. A name
		/// ending in ".xml", compared without regard to case, goes to the XML writer with the flag
		/// set to false, and any other name goes to SaveCamerasAndLight.
		/// </summary>
		void SaveCameraArray_Click(object sender, RoutedEventArgs e)
		{
			Microsoft.Win32.SaveFileDialog dlg = new Microsoft.Win32.SaveFileDialog();
			dlg.Title = "Save Scene";
			dlg.InitialDirectory = "../..";
			dlg.RestoreDirectory = true;
			dlg.Filter = "XML files|*.xml";
			dlg.DefaultExt = ".scene.xml";

			string suggestedName = Path.GetFileNameWithoutExtension(context.Project.ProjectPath);

			if (suggestedName == null || suggestedName == "")
			{
				suggestedName = "My Video";
			}

			dlg.FileName = suggestedName + "." + dlg.DefaultExt;

			bool? result = dlg.ShowDialog(this);
			if (result == true)
			{
				try
				{
                    if (dlg.FileName.ToLowerInvariant().EndsWith(".xml"))
                    {
					    context.Project.SaveCamerasAndLightAsXml(dlg.FileName, false);
                    }
                    else
                    {
					    context.Project.SaveCamerasAndLight(dlg.FileName);
                    }
				}
				catch (Exception exception)
				{
					string msg = String.Format("Cannot open file '{0}'.\n{1}", dlg.FileName, exception.Message);
					MessageBox.Show(this, msg, "Cannot save scene", MessageBoxButton.OK, MessageBoxImage.Hand);
				}
			}
		}
		/// <summary>
		/// The filter is appended to the dialog's initially empty Filter, giving an XML entry and a
		/// .MoCapScene entry. The loader is chosen by whether the name ends in ".xml", ignoring
		/// case.
		/// </summary>
		void LoadCameraArray_Click(object sender, RoutedEventArgs e)
		{
			Microsoft.Win32.OpenFileDialog dlg = new Microsoft.Win32.OpenFileDialog();
			dlg.Title = "Load Scene";
			dlg.RestoreDirectory = true;
			dlg.InitialDirectory = "../..";
			dlg.Filter += "XML files|*.xml";
			dlg.Filter += "|MoCap Scene files|*.MoCapScene";
			dlg.DefaultExt = ".xml";

			bool? result = dlg.ShowDialog(this);
			if (result == true)
			{
				try
				{
                    if (dlg.FileName.ToLowerInvariant().EndsWith(".xml"))
                    {
                        context.LoadCamerasAndLightFromXML(dlg.FileName);
                    }
                    else
                    {
                        context.LoadCamerasAndLight(dlg.FileName);
                    }

					// A loaded scene can change the camera count, so the toolbar and the controls
					// that depend on the count are rebuilt.
					ResetCameraToolbar();
				}
				catch (Exception exception)
				{
					string msg = String.Format("Cannot open file '{0}'.\n{1}", dlg.FileName, exception.Message);
					MessageBox.Show(this, msg, "Cannot open file", MessageBoxButton.OK, MessageBoxImage.Hand);
				}
			}
		}

		void MarkAsGround_Click(object sender, RoutedEventArgs e)
		{
			context.MarkAsGround();
			animationEditor.Invalidate();
		}
		void UnmarkGround_Click(object sender, RoutedEventArgs e)
		{
			context.UnmarkGround();
			animationEditor.Invalidate();
		}
		void ClearAllGroundPoints_Click(object sender, RoutedEventArgs e)
		{
			context.ClearAllGroundPoints();
			animationEditor.Invalidate();
		}
		void FindAdditionalGroundPoints_Click(object sender, RoutedEventArgs e)
		{
			context.FindAdditionalGroundPoints();
			animationEditor.Invalidate();
		}

		private void AmbientLightIntencity_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
		{
			animationEditor.Invalidate();
		}
		/// <summary>
		/// The context is null until the window has loaded, so field-of-view changes before that
		/// are ignored. Afterwards the projection is refreshed from the default camera, the editor
		/// is redrawn, and the scene is notified of the camera change.
		/// </summary>
		private void FieldOfView_Changed(object sender, RoutedPropertyChangedEventArgs<double> e)
		{
			if (context != null)
			{
				context.Scene.Projection = context.Scene.DefaultCamera.Projection;
				animationEditor.Invalidate();

				context.Scene.OnCameraChanged();
			}
		}

		/// <summary>
		/// The actor file name is built the same way as in the scene save. The default extension
		/// already starts with a dot, and another dot is added between it and the name.
		/// </summary>
		void SaveActor_Click(object sender, RoutedEventArgs e)
		{
			Microsoft.Win32.SaveFileDialog dlg = new Microsoft.Win32.SaveFileDialog();
			dlg.Title = "Save Actor";
			dlg.InitialDirectory = "../..";
			dlg.RestoreDirectory = true;
			dlg.Filter = "MoCap Actor files|*.Actor";
			dlg.DefaultExt = ".Actor";

			string suggestedName = Path.GetFileNameWithoutExtension(context.Project.ProjectPath);

			if (suggestedName == null || suggestedName == "")
			{
				suggestedName = "My Video";
			}

			dlg.FileName = suggestedName + "." + dlg.DefaultExt;

			bool? result = dlg.ShowDialog(this);
			if (result == true)
			{
				// As with loading, a failed save is reported in a message box.
				try
				{
					context.ActorProperties.Save(dlg.FileName);
				}
				catch (Exception exception)
				{
					string msg = String.Format("Cannot save file '{0}'.\n{1}", dlg.FileName, exception.Message);
					MessageBox.Show(this, msg, "Cannot save actor", MessageBoxButton.OK, MessageBoxImage.Hand);
				}
			}
		}
		/// <summary>
		/// Loads actor properties into the context; a failure leaves them to whatever Load does and
		/// shows the error.
		/// </summary>
		void LoadActor_Click(object sender, RoutedEventArgs e)
		{
			Microsoft.Win32.OpenFileDialog dlg = new Microsoft.Win32.OpenFileDialog();
			dlg.Title = "Load Actor";
			dlg.RestoreDirectory = true;
			dlg.InitialDirectory = "../..";
			dlg.Filter = "MoCap Actor files|*.Actor";
			dlg.DefaultExt = ".Actor";

			bool? result = dlg.ShowDialog(this);
			if (result == true)
			{
				try
				{
					context.ActorProperties.Load(dlg.FileName);
				}
				catch (Exception exception)
				{
					string msg = String.Format("Cannot open file '{0}'.\n{1}", dlg.FileName, exception.Message);
					MessageBox.Show(this, msg, "Cannot open file", MessageBoxButton.OK, MessageBoxImage.Hand);
				}
			}
		}

		/// <summary>
		/// GetFullPath resolves the relative help path against the current working directory. With
		/// UseShellExecute set, the file opens in whatever application is associated with its type.
		/// </summary>
		private void HelpContents_Click(object sender, RoutedEventArgs e)
		{
			string htmlPath = System.IO.Path.GetFullPath("Help/dorvoVioHelp.html");

			ProcessStartInfo info = new ProcessStartInfo(htmlPath) { UseShellExecute = true };

			Process.Start(info);
		}
		/// <summary>
		/// Shell execution of a web address opens it in the system's default browser.
		/// </summary>
		private void HelpCommunity_Click(object sender, RoutedEventArgs e)
		{
			string htmlPath = "http://www.community.example/forum";
			
			ProcessStartInfo info = new ProcessStartInfo(htmlPath) { UseShellExecute = true };
			
			Process.Start(info);
		}
		private void Help_VideoTutorials_Click(object sender, RoutedEventArgs e)
		{
			string htmlPath = "http://www.community.example/forum/viewforum.php?f=3";

			ProcessStartInfo info = new ProcessStartInfo(htmlPath) { UseShellExecute = true };

			Process.Start(info);
		}
		
		private void Help_ReleaseNotes_Click(object sender, RoutedEventArgs e)
		{
			string htmlPath = System.IO.Path.GetFullPath("Help/ReleaseNotes.txt");

			ProcessStartInfo info = new ProcessStartInfo(htmlPath) { UseShellExecute = true };
			
			Process.Start(info);
		}
		
		void TestRANSAC_Click(object sender, RoutedEventArgs e)
		{
			context.Test8PointsRANSAC();

			animationEditor.Invalidate();
		}

		/// <summary>
		/// One handler covers all three clothing options, checked in order: T-shirt first, then
		/// T-shirt over long sleeves, and long sleeves whenever neither of the others is checked.
		/// </summary>
		void ClothingModel_Checked(object sender, RoutedEventArgs e)
		{
			if (TShirt.IsChecked == true)
			{
				context.ActorProperties.ClothingModel = telriNor.CharacterAnimation.ClothingModel.TShirt;
			}
			else if (TShirtOverLongSleeveShirt.IsChecked == true)
			{
				context.ActorProperties.ClothingModel = telriNor.CharacterAnimation.ClothingModel.TShirtOverLongSleeveShirt;
			}
			else
			{
				context.ActorProperties.ClothingModel = telriNor.CharacterAnimation.ClothingModel.LongSleeveShirt;
			}

			animationEditor.Invalidate();
		}
		
		void RecenterCoordinateSystemOnCharacter_Click(object sender, RoutedEventArgs e)
		{
			// The matrix returned by the recentring is passed to the orbit tool so the view is
			// adjusted to match the new origin.
			Matrix camTransform = context.RecenterCoordinateSystemOnCharacter();
			animationEditor.OrbitTool.Adjust(camTransform);
			animationEditor.Invalidate();
		}
		
		/// <summary>
		/// The filtering commands do not invalidate the editor here; any redraw depends on change
		/// events raised by the context.
		/// </summary>
		void IncreaseTrajectoryFiltering_Click(object sender, RoutedEventArgs e)
		{
			context.IncreaseTrajectoryFiltering();
		}

		void DecreaseTrajectoryFiltering_Click(object sender, RoutedEventArgs e)
		{
			context.DecreaseTrajectoryFiltering();
		}
		
		void JitterRemoval_CalculateTrajectories_Click(object sender, RoutedEventArgs e)
		{
			context.JitterRemoval_CalculateTrajectories();
			animationEditor.Invalidate();			
		}
		void JitterRemoval_RefitFrame_Click(object sender, RoutedEventArgs e)
		{
			context.JitterRemoval_RefitFrame();
		}

		/// <summary>
		/// Starting jitter removal can throw, and the error is shown in a message box; the other
		/// jitter-removal commands have no such handling.
		/// </summary>
		void JitterRemoval_Start_Click(object sender, RoutedEventArgs e)
		{
			try
			{
				context.JitterRemoval_Start();
			}
			catch (Exception ex)
			{
				MessageBox.Show(this, ex.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Hand);
			}
		}		
		#endregion

	}
}
