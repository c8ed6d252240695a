/*
 * Descriptor settings for a depth-sensor project. Video thumbnails are visible, and on by default,
 * only when the sensor supplies RGB. The depth-from-all-sensors option and the depth calibration
 * tab are always visible.
 */
using System.Xml.Serialization;
using System.Windows.Controls.Primitives;
using System.Windows;
using System.Windows.Controls;
using telriNor.CharacterAnimation;
using telriNor.MotionCapture;
using telriNor.Optics;

internal class DisplaySettingsView : KinectProjectDescriptor
{
    public DisplaySettingsView(bool sensorSupportsRgb) : base(sensorSupportsRgb) {}

    public override bool DefaultShowThumbnails
    {
        get { return rgbFromDepthSensor; }
    }

    public override Visibility ShowVideoThumbnailsVisibility
    {
        get { return rgbFromDepthSensor ? Visibility.Visible : Visibility.Collapsed; }
    }

    public override Visibility ShowDepthFromAllSensorsVisibility
    {
        get { return Visibility.Visible; }
    }

    public override Visibility DepthCalibrationTabVisibility
    {
        get { return Visibility.Visible; }
    }
}
