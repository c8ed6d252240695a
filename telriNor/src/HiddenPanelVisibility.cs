/*
 * Keeps the default project descriptor but collapses the marker calibration tab, the camera
 * field-of-view editor and the camera manipulator.
 */
using System.Windows.Controls;
using System.Windows;

internal sealed class HiddenPanelVisibility : DefaultProjectDescriptor
{
    public override Visibility MarkerCalibrationTabVisibility { get { return Visibility.Collapsed; } }
    public override Visibility CameraFovEditorVisibility { get { return Visibility.Collapsed; } }
    public override Visibility CameraManipulatorVisibility { get { return Visibility.Collapsed; } }
}
