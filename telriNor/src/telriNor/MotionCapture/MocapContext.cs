using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Windows.Threading;
using Microsoft.Xna.Framework;
using telriNor.BVH;
using telriNor.CharacterAnimation;
using telriNor.SceneGraph;
using telriNor.SMD;

namespace telriNor.MotionCapture
{
	/// <summary>
	/// The hub of the program: plays the open project's video and poses, and runs its jobs (tracking,
	/// calibration, filtering, import and export) on the scene. The running job is told of every frame
	/// change.
	/// </summary>
	public class MocapContext : CombinedPlayer
	{
		private MocapFilterTask task;
		private Pose3D copiedPose;
		private static Cylarel.Licensing.License license;
		private Project project;
		private telriNor.AnimationEditor.AnimationEditor animationEditor;

		public MocapContext( CharacterModel scene ) : base( scene.Character3D, scene.GraphicsDevice, Dispatcher.CurrentDispatcher )
		{
			Scene = scene;
			Project = new Project( null ) { Cameras = scene.Cameras, Light = scene.Light };
			ActorProperties = new ActorProperties( scene );
		}

		public CharacterModel Scene { get; private set; }

		/// <summary>
		/// The trajectory and strobe views show the open project's poses; the markers and the bone
		/// trail its frames.
		/// </summary>
		public Project Project
		{
			get { return project; }
			private set
			{
				project = value;
				Scene.Character3DVisualizer.Trajectory.poseSequence = value.Poses3D;
				Scene.Character3DVisualizer.Frames = value.Frames;
				Scene.WorldNode.project = value;
				Scene.TargetMarkers.MotionProject = value;
				Scene.TargetMarkers.Character = Scene.Character3D;
			}
		}

		public ActorProperties ActorProperties { get; private set; }
		/// <summary>
		/// Picking a marker in the editor goes to its frame.
		/// </summary>
		public telriNor.AnimationEditor.AnimationEditor AnimationEditor
		{
			get { return animationEditor; }
			set
			{
				animationEditor = value;
				animationEditor.GoToFrameAction = Seek;
			}
		}
		public TimelineTrack Takes { get { return Project.TakesTrack ?? ( Project.TakesTrack = new TimelineTrack() ); } }
		public TimelineTrack MainTimelineTrack { get { return Takes; } }
		public bool BalanceEnabled { get { return Scene.BalanceEnabled; } set { Scene.BalanceEnabled = value; } }
		public int TrajectoryFilterPasses { get { return Project.Options.TrajectoryFilterPasses; } set { Project.Options.TrajectoryFilterPasses = value; } }
		public TimeSpan ProcessingTimePerFrame { get; set; }
		public int Evaluations { get; set; }
		public double EvaluationsPerSecond { get; set; }

		#region Licence
		/// <summary>
		/// One licence per run: creating a licence counts as a use of it.
		/// </summary>
		private static Cylarel.Licensing.License GetLicense()
		{
			return license ?? ( license = (Cylarel.Licensing.License) new Cylarel.Licensing.EvaluationLicenseProvider().GetLicense( LicenseManager.CurrentContext, typeof( MocapContext ), null, false ) );
		}

		public Cylarel.Licensing.License License2 { get { return GetLicense(); } }
		public bool FullLicenseIsValid { get { return License2 != null && License2.IsValid && !License2.IsEvaluation; } }
		// The licence provider gives no licence when the licence has expired.
		public bool LicenseIsExpired { get { return License2 == null || License2.IsExpired; } }
		public bool IsValidProductKey() { return License2 != null && License2.IsValid; }

		/// <summary>
		/// A product key is the licence's unlock key: the licence validator decides.
		/// </summary>
		public static bool IsValidProductKey( string key )
		{
			Cylarel.Licensing.License l = GetLicense();
			if( l == null )
				return false;
			l.UnlockKey = key;
			return l.IsValid;
		}

		public static void SaveProductKey( string key )
		{
			Cylarel.Licensing.License l = GetLicense();
			l.UnlockKey = key;
			l.Write();
		}

		/// <summary>
		/// Project saving and animation export need a full licence.
		/// </summary>
		public void CheckLicense()
		{
			if( !FullLicenseIsValid )
				throw new LicenseException( typeof( MocapContext ), this );
		}
		#endregion

		#region Project
		/// <summary>
		/// Opens a project file with its video, or a video as a new project with one pose per frame.
		/// </summary>
		public override void Open( string fileName )
		{
			bool isProject = Project.IsFileNameOfProject( fileName );
			if( !isProject && !Video.VideoPlayer.IsFileSupported( fileName ) )
				throw new NotSupportedException( Path.GetExtension( fileName ) );
			PauseTracking();
			Project project = isProject ? Project.Load( fileName, null ) : new Project( null ) { VideoFilePath = fileName };
			base.Open( project.VideoFilePath );
			IVideoSource video = GetVideoPlayer();
			if( !isProject )
			{
				project.VideoLayout = VideoLayout;
				project.TimePerFrame = TimePerFrame;
				project.Resize( FramesCount, Character3D.BindPose );
				project.RegionOfInterest.SetEndFrame( project.MaxFrameIndex );
				project.Light = Scene.Light;
			}
			Scene.ApplyProjectDescriptor( video != null ? video.PrimaryVideoWidth : Scene.DefaultCamera.ResolutionWidth, video != null ? video.PrimaryVideoHeight : Scene.DefaultCamera.ResolutionHeight,
				isProject ? project.Cameras.Count : VideoLayout.CamerasCount, project.ProjectDescriptor );
			if( !isProject )
				project.Cameras = Scene.Cameras;
			Scene.PrimaryForeground = video?.PrimaryVideoTextures;
			Scene.PrimaryBackground = video?.PrimaryBackgroundTextures;
			Scene.SecondaryForeground = video?.SecondaryVideoTextures;
			Scene.SecondaryBackground = video?.SecondaryBackgroundTextures;
			Scene.SetDepthToColorApproximations( video?.DepthToColorApproximations );
			if( isProject )
			{
				Scene.Character3DVisualizer.Skin.SetAppearance( project.ActorAppearance );
				ActorProperties.OnChanged();
			}
			Project = project;
			GetAnimationPlayer().SetPoses( project.Frames, project.TimePerFrame );
			ShowProjectCameras();
			if( !isProject && Scene.IsDepthVideo )
				new MocapSceneInitializer( this ).Start();
		}

		public void Play()
		{
			Play( null );
		}

		public void Save()
		{
			CheckLicense();
			Project.ActorAppearance = Scene.Character3DVisualizer.Skin.GetAppearance();
			if( Project.CanSave )
				Project.Save( Character3D );
		}

		public void Save( string path )
		{
			CheckLicense();
			Project.ProjectPath = path;
			Save();
		}

		/// <summary>
		/// Jobs save their progress here; it does nothing for a project never saved or without a full
		/// licence.
		/// </summary>
		public void AutoSave()
		{
			if( Project.ProjectPath != null && FullLicenseIsValid )
				Save();
		}

		protected override void OnCurrentTimeInvalidated()
		{
			Project.CurrentFrame = CurrentFrame;
			// The video player builds new texture arrays for each frame.
			Scene.PrimaryForeground = GetVideoPlayer()?.PrimaryVideoTextures;
			Scene.SecondaryForeground = GetVideoPlayer()?.SecondaryVideoTextures;
			// The editing tools take the strobe's first frame as the frame being edited.
			TimelineClip strobe = Scene.Character3DVisualizer.StrobeRange;
			strobe.BeginTime = TimeSpan.FromTicks( strobe.TimePerFrame.Ticks * CurrentFrame );
			base.OnCurrentTimeInvalidated();
			if( task != null )
				task.OnFrameChanged();
		}
		#endregion

		#region Import and export
		private ImporterBase LoadCharacter( string path )
		{
			ImporterBase loader = Path.GetExtension( path ).ToLowerInvariant() == ".smd" ? new SmdCharacterLoader() : (ImporterBase) new BvhCharacterLoader();
			loader.LoadFromFile( path, GraphicsDevice );
			return loader;
		}

		/// <summary>
		/// Opens an animation of a skeleton like the scene's as a new project without video.
		/// </summary>
		public void Import( string path )
		{
			ImporterBase loader = LoadCharacter( path );
			if( !loader.GetCharacter().IsCompatible( Character3D ) )
				throw new NotSupportedException( "The animation's skeleton differs from the character's." );
			PauseTracking();
			DetachVideoPlayer();
			Project imported = new Project( null ) { Cameras = Scene.Cameras, Light = Scene.Light, TimePerFrame = loader.GetFrameInterval() };
			imported.Frames = loader.GetPoses().Select( p => new AnimationFrame { pose = p, blendPose = p.Clone() } ).ToArray();
			imported.RegionOfInterest.SetEndFrame( imported.MaxFrameIndex );
			Project = imported;
			GetAnimationPlayer().SetPoses( Project.Frames, Project.TimePerFrame );
		}

		public void ImportTargetCharacter( string path )
		{
			ImporterBase loader = LoadCharacter( path );
			Scene.SetTargetCharacter( loader.GetCharacter(), loader.GetTracks() );
		}

		private Pose3D[] GetRegionPoses()
		{
			int begin = Project.RegionOfInterest.BeginFrame;
			return Project.Frames.Skip( begin ).Take( Math.Min( Project.RegionOfInterest.EndFrame, Project.MaxFrameIndex ) - begin + 1 ).Select( f => f.pose ).ToArray();
		}

		/// <summary>
		/// Writes the poses of the region of interest, in the format of the file's extension.
		/// </summary>
		public void ExportAnimation( string path )
		{
			CheckLicense();
			string extension = Path.GetExtension( path ).ToLowerInvariant();
			AnimationExporterBase exporter = extension == ".bvh" ? new BvhWriter() : extension == ".smd" ? new SmdWriter() : extension == ".dae" ? (AnimationExporterBase) new AnimationExporter() : null;
			if( exporter == null )
				throw new NotSupportedException( extension );
			exporter.ExportAnimation( path, Character3D, GetRegionPoses(), Project.TimePerFrame );
		}

		/// <summary>
		/// 3D MAX is Z-up: the character and poses are turned from Y-up before they are written.
		/// </summary>
		public void ExportAnimation_3DMAX_Biped( string path )
		{
			CheckLicense();
			new BvhWriter { Rotation = Quaternion.CreateFromAxisAngle( Vector3.UnitX, MathHelper.PiOver2 ) }.ExportAnimation( path, Character3D, GetRegionPoses(), Project.TimePerFrame );
		}

		public void ExportVideo( string path, IntPtr ownerHandle )
		{
			VideoRecorder.ShowCodecDialog( ownerHandle );
			Run( new VideoFrameExporter( this, path, null ) );
		}
		#endregion

		#region Pose editing
		/// <summary>
		/// Keeps the pose edited on the character as the current frame's pose.
		/// </summary>
		public void OnCurrentPoseChanged()
		{
			if( CurrentFrame >= Project.Frames.Length )
				return;
			Project.Frames[CurrentFrame].targetPose = Character3D.CurrentPose.Clone();
			Project.Frames[CurrentFrame].pose = Character3D.CurrentPose.Clone();
		}

		public void CopyPose()
		{
			copiedPose = Character3D.CurrentPose.Clone();
		}

		public void PastePose()
		{
			if( copiedPose == null )
				return;
			Character3D.CurrentPose = copiedPose.Clone();
			OnCurrentPoseChanged();
		}

		/// <summary>
		/// Mirrors the selected bone's depth as seen from the camera.
		/// </summary>
		public void ZReflect()
		{
			if( Character3D.Selection == null )
				return;
			Character3D.ZReflect( Scene.DefaultCamera.Position );
			OnCurrentPoseChanged();
		}

		/// <summary>
		/// The translation and turn about the vertical axis that bring the pose's root to the origin,
		/// facing forward.
		/// </summary>
		public void ComputeRecenterRotation( Pose3D pose, out Vector3 position, out Quaternion rotation )
		{
			position = new Vector3( -pose.Translation.X, 0, -pose.Translation.Z );
			Vector3 forward = Vector3.Transform( Vector3.UnitZ, pose.Rotations[0] );
			rotation = Quaternion.CreateFromAxisAngle( Vector3.Up, -(float)Math.Atan2( forward.X, forward.Z ) );
		}

		/// <summary>
		/// Moves the world so that the character stands at the origin facing forward, and returns the
		/// transform so that the view can follow.
		/// </summary>
		public Matrix RecenterCoordinateSystemOnCharacter()
		{
			Vector3 position;
			Quaternion rotation;
			ComputeRecenterRotation( Character3D.CurrentPose, out position, out rotation );
			Matrix transform = Matrix.CreateTranslation( position ) * Matrix.CreateFromQuaternion( rotation );
			// The character's pose may be one of the frames' poses: each pose is moved once.
			foreach( Pose3D pose in Project.Frames.SelectMany( f => new[] { f.pose, f.blendPose, f.targetPose } ).Concat( new[] { Character3D.CurrentPose } ).Where( p => p != null ).Distinct() )
				pose.Transform( transform, rotation );
			foreach( var camera in Scene.Cameras )
			{
				Vector3 target = Vector3.Transform( camera.Target, transform );
				camera.Position = Vector3.Transform( camera.Position, transform );
				camera.Target = target;
			}
			Scene.OnCameraChanged();
			return transform;
		}
		#endregion

		#region Cameras and calibration
		public void SelectCamera( int index )
		{
			Project.CurrentCameraIndex = index;
			Scene.SelectCamera( index );
		}

		private void ShowProjectCameras()
		{
			Scene.Cameras = Project.Cameras;
			Scene.Light = Project.Light;
			SelectCamera( Math.Min( Project.CurrentCameraIndex, Project.Cameras.Count - 1 ) );
		}

		/// <summary>
		/// More than four cameras are spread over a full circle, fewer over a half circle.
		/// </summary>
		public void ResetCameraPositions( bool reverse )
		{
			Scene.ResetCameraPositions( Scene.Cameras.Count > 4 ? ( reverse ? ResetCameraPositionsMode.FullCircleReverse : ResetCameraPositionsMode.FullCircle )
				: ( reverse ? ResetCameraPositionsMode.HalfCircleReverse : ResetCameraPositionsMode.HalfCircle ) );
			Project.Light = Scene.Light;
			SelectCamera( Project.CurrentCameraIndex );
		}

		public void LoadCamerasAndLight( string path )
		{
			Project.LoadCamerasAndLight( path );
			ShowProjectCameras();
		}

		public void LoadCamerasAndLightFromXML( string path )
		{
			Project.LoadCamerasAndLightFromXML( path );
			ShowProjectCameras();
		}

		/// <summary>
		/// The current frame's marker; a blank one while no marker has been tracked.
		/// </summary>
		private CalibrationFrame CurrentCalibrationFrame
		{
			get { return Project.CalibrationFrames == null ? new CalibrationFrame() : Project.CalibrationFrames[CurrentFrame]; }
		}

		// Ground points are the active, locked markers.
		public void MarkAsGround() { CurrentCalibrationFrame.IsLocked = true; }
		public void UnmarkGround() { CurrentCalibrationFrame.IsLocked = false; }
		public void MarkAsInlier() { CurrentCalibrationFrame.IsActive = true; }
		public void MarkAsOutlier() { CurrentCalibrationFrame.IsActive = false; }

		public void ClearAllGroundPoints()
		{
			foreach( CalibrationFrame frame in Project.CalibrationFrames ?? new CalibrationFrame[0] )
				frame.IsLocked = false;
		}

		public void FindAdditionalGroundPoints()
		{
			new GroundPlaneCalibrator( Project, Scene, delegate { } ).CalibrateFromFrames();
		}

		/// <summary>
		/// Marks the markers that cameras 0 and 1 see consistently as inliers.
		/// </summary>
		public void Test8PointsRANSAC()
		{
			CameraCalibrator.ComputeInlierRatio( Project, 0, 1, 0.01f );
		}
		#endregion

		#region Tracking
		/// <summary>
		/// Stops the running job and starts the given one; it then advances with the current frame.
		/// </summary>
		private void Run( MocapFilterTask newTask )
		{
			PauseTracking();
			Pause();
			task = newTask;
			newTask.Run();
			newTask.OnFrameChanged();
		}

		public void StartTracking() { Run( new KeyframeInterpolator( this ) ); }
		public void StartTrackingFine() { Run( new CameraAwareRefinementJob( this ) ); }
		public void StartTrackingMarker() { Run( new MarkerCalibrationStage( this ) ); }

		public void PauseTracking()
		{
			if( task != null )
				task.Stop();
			task = null;
		}

		/// <summary>
		/// Solves the current frame alone with the given items and hands on that frame and the result.
		/// </summary>
		private void RunOnCurrentFrame( Action<FrameSequenceRunner> addItems, Action<AnimationFrame, AnimationFrame> store )
		{
			int frame = CurrentFrame;
			FrameSequenceRunner runner = new FrameSequenceRunner( Scene, Dispatcher );
			addItems( runner );
			runner.FrameCounter = frame;
			runner.Completed = sender => store( Project.Frames[frame], runner.GetResult() );
			runner.Start();
		}

		private static void StoreFittedPose( AnimationFrame frame, AnimationFrame result )
		{
			frame.blendPose = result.pose.Clone();
			frame.targetPose = null;
			frame.pose = result.pose.Clone();
		}

		public void RefitPose()
		{
			RunOnCurrentFrame( runner => MocapSceneRules.ApplyCameraRules( runner, this ), StoreFittedPose );
		}

		/// <summary>
		/// Several cameras add the foot tracking steps; a single camera fits the pose only.
		/// </summary>
		public void RefitPoseFine()
		{
			RunOnCurrentFrame( runner =>
			{
				if( Scene.Cameras.Count > 1 )
				{
					runner.AddItem( new FootIkPoseModifier() );
					runner.AddItem( new FootTrackingProfile() );
					runner.AddItem( new FootTrackingStep() );
					runner.AddItem( new SettingsBase() );
					runner.AddItem( new CostWeightBase() );
				}
				else
					runner.AddItem( new PoseFitSetup() );
			}, StoreFittedPose );
		}

		/// <summary>
		/// Fits the colours of head, shirt, arms, pants, shoes, hair and hands in turn to the current
		/// frame.
		/// </summary>
		public void LearnAppearance()
		{
			ActorProperties actor = ActorProperties;
			RunOnCurrentFrame( runner =>
			{
				runner.AddItem( new ActorAppearanceColorer( actor.HandsColorSameAsFace ) );
				runner.AddItem( new ClothingColorizer() );
				if( actor.ClothingModel == ClothingModel.TShirtOverLongSleeveShirt )
					runner.AddItem( new ArmsColorSetter() );
				runner.AddItem( new PantsColorModifier() );
				runner.AddItem( new ShoeColorApplier() );
				runner.AddItem( new HairColorAdjuster() );
				if( !actor.HandsColorSameAsFace )
					runner.AddItem( new HandsColorSetter() );
			}, ( frame, result ) =>
			{
				Scene.Character3DVisualizer.Skin.SetAppearance( result.appearance );
				actor.OnChanged();
			} );
		}

		/// <summary>
		/// Poses further apart than this break a trajectory.
		/// </summary>
		public bool HasDiscontinuity( Pose3D a, Pose3D b )
		{
			if( ( a.Translation - b.Translation ).Length() > 0.25f )
				return true;
			for( int i = 0; i < a.Rotations.Length; i++ )
				if( SplineSmoother.GetShortestAngleBetween( a.Rotations[i], b.Rotations[i] ) > SplineSmoother.QuarterPi )
					return true;
			return false;
		}

		public bool IsLowFPS()
		{
			return TimePerFrame > TimeSpan.FromSeconds( 1.0 / 20 );
		}
		#endregion

		#region Trajectory filtering
		/// <summary>
		/// Smooths one bone's rotations over the frames begin to end (exclusive); fewer than 4 frames
		/// are left as they are.
		/// </summary>
		public void FilterRotations( int boneIndex, SplineSmoother filter, int begin, int end )
		{
			if( end - begin < 4 )
				return;
			Quaternion[] rotations = Project.Frames.Skip( begin ).Take( end - begin ).Select( f => f.pose.Rotations[boneIndex] ).ToArray();
			rotations = SplineSmoother.TrimRotations( filter.SmoothRotations( SplineSmoother.ExtendRotations( rotations, 2 ) ), 2 );
			for( int f = begin; f < end; f++ )
				Project.Frames[f].pose.Rotations[boneIndex] = rotations[f - begin];
		}

		public void FilterTorsoTranslation( SplineSmoother filter, int begin, int end )
		{
			if( end - begin < 4 )
				return;
			Vector3[] positions = Project.Frames.Skip( begin ).Take( end - begin ).Select( f => f.pose.Translation ).ToArray();
			positions = SplineSmoother.TrimPositions( filter.SmoothPositions( SplineSmoother.ExtendPositions( positions, 2 ) ), 2 );
			for( int f = begin; f < end; f++ )
				Project.Frames[f].pose.Translation = positions[f - begin];
		}

		private void Filter( SplineSmoother filter, IEnumerable<Bone3D> bones, int begin, int end )
		{
			FilterTorsoTranslation( filter, begin, end );
			foreach( Bone3D bone in bones )
				FilterRotations( bone.Index, filter, begin, end );
		}

		/// <summary>
		/// Restarts the frames begin to end (inclusive) from their target, or else tracked, poses and
		/// smooths them TrajectoryFilterPasses times.
		/// </summary>
		public void FilterTrajectoriesAroundRegion( int begin, int end )
		{
			begin = Math.Max( begin, 0 );
			end = Math.Min( end + 1, Project.Frames.Length );
			for( int f = begin; f < end; f++ )
			{
				Pose3D source = Project.Frames[f].targetPose ?? Project.Frames[f].blendPose;
				if( source != null )
					Project.Frames[f].pose = source.Clone();
			}
			for( int i = 0; i < TrajectoryFilterPasses; i++ )
				Filter( new CatmullRomInterpolator(), Character3D.Bones, begin, end );
		}

		public void FilterTrajectoriesAroundCurrentFrame()
		{
			FilterTrajectoriesAroundRegion( CurrentFrame - 5, CurrentFrame + 5 );
		}

		public void IncreaseTrajectoryFiltering()
		{
			TrajectoryFilterPasses++;
			FilterTrajectoriesAroundRegion( Project.RegionOfInterest.BeginFrame, Project.RegionOfInterest.EndFrame );
		}

		public void DecreaseTrajectoryFiltering()
		{
			TrajectoryFilterPasses = Math.Max( 0, TrajectoryFilterPasses - 1 );
			FilterTrajectoriesAroundRegion( Project.RegionOfInterest.BeginFrame, Project.RegionOfInterest.EndFrame );
		}

		private int RegionEnd { get { return Math.Min( Project.RegionOfInterest.EndFrame + 1, Project.Frames.Length ); } }

		// Trajectories: all bones over the region of interest; trajectory: the selected bone's.
		public void SmoothTrajectories() { Filter( new CatmullRomInterpolator(), Character3D.Bones, Project.RegionOfInterest.BeginFrame, RegionEnd ); }
		public void BlurTrajectories() { Filter( new FivePointSmoother( 1f ), Character3D.Bones, Project.RegionOfInterest.BeginFrame, RegionEnd ); }
		public void SmoothTrajectory() { FilterRotations( Character3D.Selection.Index, new CatmullRomInterpolator(), Project.RegionOfInterest.BeginFrame, RegionEnd ); }
		public void BlurTrajectory() { FilterRotations( Character3D.Selection.Index, new FivePointSmoother( 1f ), Project.RegionOfInterest.BeginFrame, RegionEnd ); }
		#endregion

		#region Jitter removal
		public void JitterRemoval_CalculateTrajectories()
		{
			JitterRemover.RemoveJitter( this );
			Scene.ShowTrajectoryTargets = true;
		}

		public void JitterRemoval_RefitFrame()
		{
			RunOnCurrentFrame( runner =>
			{
				runner.AddItem( new PoseSolver3() );
				runner.AddItem( new PoseRefiner() );
			}, ( frame, result ) =>
			{
				frame.targetPose = result.pose.Clone();
				frame.pose = result.pose.Clone();
			} );
		}

		/// <summary>
		/// Needs a tracked pose in every frame of the region of interest.
		/// </summary>
		public void JitterRemoval_Start()
		{
			int missingFrame;
			if( !JitterRemover.AreFramesComplete( Project, out missingFrame ) )
				throw new InvalidOperationException( "Frame " + missingFrame + " has not been tracked." );
			Run( new TrajectoryFilterStage( this ) );
		}
		#endregion
	}
}
