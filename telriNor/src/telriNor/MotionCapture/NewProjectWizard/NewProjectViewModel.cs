/*
 * Holds every choice the new-project wizard collects. It is shared by reference between the dialog
 * and each step page and reaches their XAML through INotifyPropertyChanged. Each settable property
 * compares the new value with the stored one and raises PropertyChanged only on a real change, so
 * repeated sets stay silent. The two numeric properties round on set and also notify their
 * formatted string companions. The auto-detect pair keeps the rule that auto-detection can be on
 * only while it is enabled, and the layout fixed at construction drives the two visibility
 * properties.
 */
using System;
using System.ComponentModel;
using telriNor.CharacterAnimation;

namespace telriNor.MotionCapture.NewProjectWizard
{
    class NewProjectViewModel : INotifyPropertyChanged
    {
        /// <summary>
        /// Never null, since the constructor rejects null. The visibility properties and
        /// LoadSceneStep's camera-count check read it.
        /// </summary>
        public readonly Video.VideoLayout VideoLayout;

        /// <summary>
        /// These initial values are what the pages show before any change. Enum fields without an
        /// initializer start at their type's default.
        /// </summary>
        double actorHeight = 1.7;
        Gender actorGender;
        ClothingModel actorClothingModel;
        ProjectSubKind projectSubKind = ProjectSubKind.Action;
        DepthCalibrationArrangement depthCalibrationArrangement;
        CameraModel cameraModel;
        double cameraFov = 75d;
        bool autoDetectInitialCameraPositions = true;
        bool autoDetectInitialCameraPositionsEnabled = true;
        bool autoAdjustFov = false;
        string scenePath;

        public NewProjectViewModel(Video.VideoLayout videoLayout)
        {
            if (videoLayout == null)
                throw new ArgumentNullException("videoLayout");
            
            this.VideoLayout = videoLayout;
        }
         
        public string ActorHeightAsString
        {
            // Derived, so it has no field, and ActorHeight raises its change. The percent format
            // multiplies by 100, so 1.7 shows as 170 with the culture's decimals and percent sign.
            get { return this.ActorHeight.ToString("p"); }
        }
        public double ActorHeight
        {
            get { return this.actorHeight; }
            set
            {
                // Rounding before the comparison keeps repeated ±0.01 clicks on exact hundredths:
                // 1.7 + 0.01 is stored as 1.71. A set that rounds to the current value, such as
                // 1.704 over 1.70, raises nothing.
                double val = Math.Round(value, 2);
                if (val != this.actorHeight)
                {
                    this.actorHeight = val;
                    NotifyPropertyChanged("ActorHeight");
                    NotifyPropertyChanged("ActorHeightAsString");
                }
            }
        }
        public Gender ActorGender
        {
            get { return this.actorGender; }
            set
            {
                if (value != this.actorGender)
                {
                    this.actorGender = value;
                    NotifyPropertyChanged("ActorGender");
                }
            }
        }
        public ClothingModel ActorClothingModel
        {
            get { return this.actorClothingModel; }
            set
            {
                if (value != this.actorClothingModel)
                {
                    this.actorClothingModel = value;
                    NotifyPropertyChanged("ActorClothingModel");
                }
            }
        }

        public ProjectSubKind ProjectSubKind
        {
            get { return this.projectSubKind; }
            set
            {
                if (value != this.projectSubKind)
                {
                    this.projectSubKind = value;
                    NotifyPropertyChanged("ProjectSubKind");
                }
            }
        }
        public DepthCalibrationArrangement DepthCalibrationArrangement
        {
            get { return this.depthCalibrationArrangement; }
            set
            {
                if (value != this.depthCalibrationArrangement)
                {
                    this.depthCalibrationArrangement = value;
                    NotifyPropertyChanged("DepthCalibrationArrangement");
                }
            }
        }

        public CameraModel CameraModel
        {
            get { return this.cameraModel; }
            set
            {
                if (value != this.cameraModel)
                {
                    this.cameraModel = value;
                    NotifyPropertyChanged("CameraModel");
                }
            }
        }

        public string CameraFovAsString
        {
            // F1 always shows one decimal, so 75 reads as 75.0.
            get { return this.CameraFov.ToString("F1"); }
        }
        public double CameraFov
        {
            get { return this.cameraFov; }
            set
            {
                // Same pattern as ActorHeight at one decimal: 75 − 0.1 is stored as 74.9, and
                // 75.04 counts as no change.
                double val = Math.Round(value, 1);
                if (val != this.cameraFov)
                {
                    this.cameraFov = val;
                    NotifyPropertyChanged("CameraFov");
                    NotifyPropertyChanged("CameraFovAsString");
                }
            }
        }

        public bool AutoDetectInitialCameraPositions
        {
            get { return this.autoDetectInitialCameraPositions; }
            set
            {
                // While the enabled flag is false, a set to true is coerced to false, so the
                // option cannot be switched on in that state.
                if (!this.IsAutoDetectInitialCameraPositionsEnabled)
                {
                    value = false;
                }

                if (value != this.autoDetectInitialCameraPositions)
                {
                    this.autoDetectInitialCameraPositions = value;
                    NotifyPropertyChanged("AutoDetectInitialCameraPositions");
                }
            }
        }
        public bool IsAutoDetectInitialCameraPositionsEnabled
        {
            get { return this.autoDetectInitialCameraPositionsEnabled; }
            set
            {
                if (value != this.autoDetectInitialCameraPositionsEnabled)
                {
                    this.autoDetectInitialCameraPositionsEnabled = value;
                    this.NotifyPropertyChanged("IsAutoDetectInitialCameraPositionsEnabled");

                    // Disabling also clears the option through its setter, which raises its own
                    // notification. Enabling again does not restore an earlier true.
                    if (!this.autoDetectInitialCameraPositionsEnabled)
                    {
                        this.AutoDetectInitialCameraPositions = false;
                    }
                }
            }
        }
        public bool AutoAdjustFov
        {
            get { return this.autoAdjustFov; }
            set
            {
                if (value != this.autoAdjustFov)
                {
                    this.autoAdjustFov = value;
                    NotifyPropertyChanged("AutoAdjustFov");
                }
            }
        }
        public string ScenePath
        {
            get { return this.scenePath; }
            set
            {
                if (value != this.scenePath)
                {
                    this.scenePath = value;
                    NotifyPropertyChanged("ScenePath");
                }
            }
        }

        public System.Windows.Visibility VisibleOnlyForColorVideo
        {
            get
            {
                // Computed from the layout on every read. Neither visibility property ever raises
                // a change notification.
                if (!this.VideoLayout.HasDepth)
                    return System.Windows.Visibility.Visible;

                return System.Windows.Visibility.Collapsed;
            }
        }

        public System.Windows.Visibility VisibleOnlyForDepthVideo
        {
            get
            {
                if (this.VideoLayout.HasDepth)
                    return System.Windows.Visibility.Visible;

                return System.Windows.Visibility.Collapsed;
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;
        private void NotifyPropertyChanged(String propName)
        {
            // Copying the delegate first keeps a listener removed between the null check and the
            // call from causing a null invocation.
            PropertyChangedEventHandler handler = this.PropertyChanged;
            if (handler != null)
            {
                handler(this, new PropertyChangedEventArgs(propName));
            }
        }
    }
}
