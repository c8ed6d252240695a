using System.Windows;
using System.Windows.Controls;
using Microsoft.Xna.Framework.Graphics;
using telriNor;
using zalleLixVideo;
using telriNor.XnaIntegration;
using telriNor.SceneGraph;

/// <summary>
/// Defaults for depth-sensor projects; the constructor flag decides whether colour video options
/// are shown and enabled.
/// </summary>
internal abstract class KinectProjectDescriptor : telriNor.MotionCapture.ProjectDescriptors.ProjectDescriptor
{
    protected readonly bool rgbFromDepthSensor;

    protected KinectProjectDescriptor(bool sensorSupportsRgb)
    {
        rgbFromDepthSensor = sensorSupportsRgb;
    }

    public override bool IsDepthVideo => true;
    public override bool HasRgbFromDepthSensor => rgbFromDepthSensor;
    public override float DefaultDepthOpacity => 0.7f;

    public override float DefaultCameraFovInDegrees => 68.659f;

    // pixel aspect ratio -- the ratio of pixel width to pixel height
    public override float DefaultCameraPixelAspectRatio => 0.9831f;

    /// <summary>
    /// Background hiding, video display and colour-to-depth alignment default on only when the
    /// sensor supplies RGB.
    /// </summary>
    public override bool DefaultHideBackground => rgbFromDepthSensor;
    public override bool DefaultShowVideo => rgbFromDepthSensor;
    public override bool DefaultShowDepth => true;

    // video opacity
    public override float DefaultVideoOpacity => !rgbFromDepthSensor ? 0f : base.DefaultVideoOpacity;

    public override float LightVisualizerAlpha => 0f;

    public override Color DefaultViewportBackgroundColor => Color.Gray;
    public override Visibility ShowVideoVisibility => !rgbFromDepthSensor ? Visibility.Collapsed : Visibility.Visible;
    public override bool DefaultAlignColorVideoToDepth => rgbFromDepthSensor;
    public override Visibility AlignColorVideoToDepthVisibility => !rgbFromDepthSensor ? Visibility.Collapsed : Visibility.Visible;
    public override Visibility ShowDepthVisibility => Visibility.Visible;
    public override Visibility HideBackgroundVisibility => Visibility.Visible;


    public override Visibility LightSettingsVisibility => Visibility.Collapsed;
    public override Visibility CameraFovEditorVisibility => Visibility.Collapsed;

    /// <summary>
    /// Floor detection follows the user's setting unchanged.
    /// </summary>
    public override bool RequiresAutoFloorDetection(bool isAutoFloorDetectionEnabled)
    {
        return isAutoFloorDetectionEnabled;
    }
}
