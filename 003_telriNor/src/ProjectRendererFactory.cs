/// <summary>
/// The calibration problem is a CameraFovAdjuster over the project and the selected cameras.
/// </summary>
internal sealed class ProjectRendererFactory : CameraCalibrationStep
{
    protected override CalibrationProblem CreateProblem()
    {
        return new CameraFovAdjuster(project, host.GraphicsDevice, cameraIndices);
    }
}
