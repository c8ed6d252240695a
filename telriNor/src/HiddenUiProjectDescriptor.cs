/*
 * Project settings that hide the video by default at zero opacity and collapse the background,
 * light settings, tracking tab and pose-mismatch controls. They also disable saving, and every
 * property not overridden here keeps the ProjectDescriptor behavior.
 */
using System.Windows;
using System.Windows.Controls;
using telriNor.MotionCapture.ProjectDescriptors;

sealed class HiddenUiProjectDescriptor : ProjectDescriptor
{
	// Properties
	public override bool DefaultShowVideo
	{
		get
		{
			return false;
		}
	}
	
	public override float DefaultVideoOpacity
	{
		get
		{
			return 0f;
		}
	}
	
	public override Visibility ShowBackgroundVisibility
	{
		get
		{
			return Visibility.Collapsed;
		}
	}
	
	public override Visibility LightSettingsVisibility
	{
		get
		{
			return Visibility.Collapsed;
		}
	}
	
	public override Visibility TrackingTabVisibility
	{
		get
		{
			return Visibility.Collapsed;
		}
	}
	
	public override Visibility ShowPoseMismatchVisibility
	{
		get
		{
			return Visibility.Collapsed;
		}
	}
	
	public override bool IsSaveEnabled
	{
		get
		{
			return false;
		}
	}
}
