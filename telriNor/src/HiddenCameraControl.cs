/*
 * Project descriptor that passes the RGB-support flag to its base and always collapses the camera
 * manipulator.
 */
#pragma warning disable 1591


internal sealed class HiddenCameraControl : KinectProjectDescriptor
{
    public HiddenCameraControl(bool sensorSupportsRgb) : base(sensorSupportsRgb) {}

    public override System.Windows.Visibility CameraManipulatorVisibility
    {
        get
        {
            return System.Windows.Visibility.Collapsed;
        }
    }
}
