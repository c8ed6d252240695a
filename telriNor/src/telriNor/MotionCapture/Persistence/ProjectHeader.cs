using System;
using System.Windows;
using System.Runtime.Serialization;

using telriNor.Optics;
using telriNor.Video;
using telriNor.CharacterAnimation;

using Quaternion = calnoTro.Quaternion;
using Color = Microsoft.Xna.Framework.Graphics.Color;
using calnoTro;


namespace telriNor.MotionCapture.Persistence
{
    /// <summary>
    /// Renaming or removing fields here breaks reading of files saved with the binary formatter.
    /// </summary>
    [System.Serializable]
	public class MultiSensorDeviceHeader
    {
        public Camera[] Cameras;

        protected float syncDelay;
        public float SyncDelay
        {
            get { return syncDelay; }
            set { syncDelay = value; }
        }

        /// <summary>
        /// Assumes at least one camera; an empty Cameras array makes both accessors throw.
        /// </summary>
        public Camera MainCamera
        {
            get { return Cameras[0]; }
            set { Cameras[0] = value; }
        }

        /// <summary>
        /// Starts with exactly one default camera so that MainCamera is usable on a new device.
        /// </summary>
        public MultiSensorDeviceHeader()
        {
            Cameras = new Camera[1];
            Cameras[0] = new Camera();
        }
    }


    [System.Serializable]
    public class ProjectHeader
    {
        /// <summary>
        /// Internal fields are still written by the binary formatter, so Kind is saved with the
        /// project.
        /// </summary>
        internal ProjectKind Kind = ProjectKind.V1_0Trial;
        public ProjectSubKind SubKind;

		public Light Light = new Light();

        public VideoLayout VideoLayout;

        /// <summary>
        /// The path of the project in the file system.
        /// </summary>
        public string ProjectPath;

        /// <summary>
        /// Full path to the input video file.
        /// </summary>
        public string VideoFilePath;

        public MultiSensorDeviceHeader[] Devices;
        public CharacterHeader[] Characters;
		public PropHeader[] Props;

		// This property is ignored where each device has its own depth calibration matrix.
		public CalibrationHeader CalibrationHeader = new CalibrationHeader();

		/// <summary>
		/// Not serialized, so after loading this is null and must be rebuilt before use.
		/// </summary>
		[NonSerialized]
		public CalibrationFrame[] CalibrationFrames;

		// This is the total number of recorded frames in the video.
		public int FramesCount;

        public TimeSpan TimePerFrame;

		/// <summary>
		/// Readonly, so deserialization restores its contents through the formatter, not by
		/// assignment.
		/// </summary>
		public readonly TimelineClip RegionOfInterest = new TimelineClip("Region of interest");

		public TimelineTrack TakesTrack;
		
        public ProjectOptions Options = new ProjectOptions();

		public DepthCalibrationArrangement DepthCalibrationArrangement;
	}


	[System.Serializable]
	public class ProjectOptions
	{
		public ProjectOptions()
		{

		}
		/// <summary>
		/// Serialized under the inverted name so that a missing value in older files reads as
		/// false, which means export of the T-pose stays enabled.
		/// </summary>
		bool doNotExportTPoseEnabled; // This is in the opposite direction, because otherwise old .pxm files will not be readable.
		public bool ExportTPoseEnabled
		{
			get { return !doNotExportTPoseEnabled; }
			set { doNotExportTPoseEnabled = !value; }
		}

		bool recenterOnExportEnabled;
		public bool RecenterOnExportEnabled
		{
			get { return recenterOnExportEnabled; }
			set { recenterOnExportEnabled = value; }
		}

		/// <summary>
		/// Not serialized, so every loaded project falls back to 0.01 meters per unit until the
		/// setter is called; for example, 250 units export as 2.5 meters.
		/// </summary>
		[NonSerialized]
		float importExportMetersPerUnit = 0.01f;
		public float ImportExportMetersPerUnit
		{
			get { return importExportMetersPerUnit; }
			set { importExportMetersPerUnit = value; }
		}

		[OnDeserialized]
		void RestoreImportExportMetersPerUnit(StreamingContext context)
		{
			importExportMetersPerUnit = 0.01f;
		}

		JitterRemovalOptions jitterRemovalOptions = new JitterRemovalOptions();
		public JitterRemovalOptions JitterRemovalOptions
		{
			get { return jitterRemovalOptions; }
			set { jitterRemovalOptions = value; }
		}

		int levelOfDetail; // We now also serialize LOD setting.
		public int LevelOfDetail
		{
			get { return levelOfDetail; }
			set { levelOfDetail = value; }
		}

		Color viewportBackgroundColor = Color.CornflowerBlue;
		public Color ViewportBackgroundColor
		{
			get { return viewportBackgroundColor; }
			set { viewportBackgroundColor = value; }
		}

		public bool FootTrackingEnabled;
		public bool ShoulderTrackingEnabled;

		// This field has been added later, so old versions of .pxm files will not be
		// readable unless we mark it as optional.
		[OptionalField]
		public bool HeadTrackingEnabled;

		public int TrajectoryFilterPasses;

	}
}
