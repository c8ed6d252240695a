/*
 * Chooses, from a video layout and project sub-kind, a descriptor object whose virtual properties
 * supply the viewer's starting settings (video and depth display, opacities, camera FOV,
 * background) and the WPF visibility of each optional control. Create picks one of eight concrete
 * subclasses or the shared Dummy, and callers then only read properties. The base class holds the
 * defaults that subclasses override, and SkinVideoSeparatorVisibility is derived from two
 * overridable values rather than overridden itself.
 */
using System.Windows;
using Microsoft.Xna.Framework.Graphics;
using telriNor.SceneGraph;
using telriNor.Video;

namespace telriNor.MotionCapture.ProjectDescriptors
{
	public abstract class ProjectDescriptor
	{
		/// <summary>
		/// A single shared instance, returned by Create for every null layout, so all such callers
		/// get the same object.
		/// </summary>
		public static readonly ProjectDescriptor Dummy = new HiddenUiProjectDescriptor();

		/// <summary>
		/// Decision order is depth first, then camera count, then sub-kind. Example: a depth layout
		/// with two cameras and sub-kind Calibration returns CollapsedViewOptions, while the same
		/// layout with one camera returns HiddenCameraControl whatever the sub-kind.
		/// </summary>
		public static ProjectDescriptor Create(VideoLayout videoLayout, ProjectSubKind projectSubKind)
		{
			if (videoLayout == null)
			{
				return Dummy;
			}

			if (videoLayout.HasDepth)
			{
				// True only for the DepthAndColor format, and every depth branch passes this flag
				// to its descriptor.
				var calibrationDataFromVideo = videoLayout.Format == VideoFormat.DepthAndColor;
				if (videoLayout.CamerasCount == 1)
				{
					return new HiddenCameraControl(calibrationDataFromVideo);
				}
				switch (projectSubKind)
				{
					case ProjectSubKind.Action:
						return new HiddenCalibrationPanels(calibrationDataFromVideo);
					case ProjectSubKind.Calibration:
						return new CollapsedViewOptions(calibrationDataFromVideo);
					default:
						return new DisplaySettingsView(calibrationDataFromVideo);
				}
			}
			// Reached only without depth, and these descriptors take no constructor argument.
			if (videoLayout.CamerasCount == 1)
			{
				return new DefaultProjectDescriptor2();
			}
			switch (projectSubKind)
			{
				case ProjectSubKind.Action:
					return new HiddenPanelVisibility();
				case ProjectSubKind.Calibration:
					return new CalibrationViewDefaults();
				default:
					return new DefaultProjectDescriptor();
			}
		}

		/// <summary>
		/// The base describes a plain color video project: no depth, no sensor RGB, video shown at
		/// 0.7 opacity, and thumbnails and depth off.
		/// </summary>
		public virtual bool IsDepthVideo
		{
			get { return false; }
		}

		public virtual bool HasRgbFromDepthSensor
		{
			get { return false; }
		}

		public virtual bool DefaultShowThumbnails
		{
			get { return false; }
		}

		public virtual bool DefaultShowVideo
		{
			get { return true; }
		}

		public virtual bool DefaultShowDepth
		{
			get { return false; }
		}

		public virtual float DefaultDepthOpacity
		{
			get { return 0.0f; }
		}

		public virtual float DefaultVideoOpacity
		{
			get { return 0.7f; }
		}

		public virtual bool DefaultFootTrackingEnabled
		{
			get { return true; }
		}

		public virtual float DefaultCameraFovInDegrees
		{
			get { return Scene.DefaultCameraFOVInDegrees; }
		}

		public virtual float DefaultCameraPixelAspectRatio
		{
			get { return 1f; }
		}

		public virtual float LightVisualizerAlpha
		{
			get { return 1f; }
		}

		public virtual Color DefaultViewportBackgroundColor
		{
			get { return Color.CornflowerBlue; }
		}

		public virtual bool DefaultHideBackground
		{
			get { return false; }
		}

		public virtual bool DefaultAlignColorVideoToDepth
		{
			get { return false; }
		}

		#region UI setup

		/// <summary>
		/// Visibilities default to Collapsed for depth- and calibration-specific controls and
		/// Visible for general ones such as lights, camera manipulation and tracking.
		/// </summary>
		public virtual Visibility ShowVideoThumbnailsVisibility
		{
			get { return Visibility.Collapsed; }
		}

		public virtual Visibility ShowVideoVisibility
		{
			get { return Visibility.Collapsed; }
		}

		/// <summary>
		/// Visible only when both ShowVideoVisibility and ActorDependentVisibility are Visible.
		/// With the base values video is Collapsed, so this stays Collapsed until a subclass makes
		/// video visible.
		/// </summary>
		public Visibility SkinVideoSeparatorVisibility
		{
			get { return ShowVideoVisibility == Visibility.Visible && ActorDependentVisibility == Visibility.Visible ? Visibility.Visible : Visibility.Collapsed; }
		}

		public virtual Visibility ShowDepthVisibility
		{
			get { return Visibility.Collapsed; }
		}

		public virtual Visibility HideBackgroundVisibility
		{
			get { return Visibility.Collapsed; }
		}

		public virtual Visibility ShowDepthFromAllSensorsVisibility
		{
			get { return Visibility.Collapsed; }
		}

		public virtual Visibility ShowBackgroundVisibility
		{
			get { return Visibility.Visible; }
		}

		public virtual Visibility ShowPoseMismatchVisibility
		{
			get { return Visibility.Visible; }
		}

		public virtual Visibility AlignColorVideoToDepthVisibility
		{
			get { return Visibility.Collapsed; }
		}

		public virtual Visibility MarkerCalibrationStatisticsVisibility
		{
			get { return Visibility.Collapsed; }
		}

		public virtual Visibility LightSettingsVisibility
		{
			get { return Visibility.Visible; }
		}

		public virtual Visibility CameraManipulatorVisibility
		{
			get { return Visibility.Visible; }
		}

		public virtual Visibility CameraFovEditorVisibility
		{
			get { return Visibility.Visible; }
		}

		public virtual Visibility DepthCalibrationTabVisibility
		{
			get { return Visibility.Collapsed; }
		}

		public virtual Visibility MarkerCalibrationTabVisibility
		{
			get { return Visibility.Collapsed; }
		}

		public virtual Visibility TrackingTabVisibility
		{
			get { return Visibility.Visible; }
		}

		public virtual Visibility ActorClothingModelVisibility
		{
			get { return Visibility.Collapsed; }
		}

		public virtual Visibility ExportCalibrationPointCloudVisibility
		{
			get { return Visibility.Collapsed; }
		}

		public virtual Visibility ActorDependentVisibility
		{
			get { return Visibility.Visible; }
		}

		public virtual bool IsActorAvailable
		{
			get { return true; }
		}

		public virtual bool IsSaveEnabled
		{
			get { return true; }
		}

		#endregion

		/// <summary>
		/// The base answer is false for both new and existing projects, so the argument only
		/// matters to overrides.
		/// </summary>
		public virtual bool RequiresAutoFloorDetection(bool newProject)
		{
			return false;
		}
	}
}
