/*
 * A DisplaySettingsView variant that keeps the depth calibration tab, camera field-of-view editor
 * and camera manipulator collapsed. It never asks for automatic floor detection, whatever the
 * calibration state, and still passes the RGB support flag to the base view.
 */
using telriNor.MotionCapture;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework;

internal sealed class HiddenCalibrationPanels : DisplaySettingsView
{
    public HiddenCalibrationPanels(bool sensorSupportsRgb) : base(sensorSupportsRgb) {}

    public override System.Windows.Visibility DepthCalibrationTabVisibility
    {
        get { return System.Windows.Visibility.Collapsed; }
    }
    public override System.Windows.Visibility CameraFovEditorVisibility
    {
        get { return System.Windows.Visibility.Collapsed; }
    }
    public override System.Windows.Visibility CameraManipulatorVisibility
    {
        get { return System.Windows.Visibility.Collapsed; }
    }
    public override bool RequiresAutoFloorDetection(bool calibrated)
    {
        return false;
    }
}
