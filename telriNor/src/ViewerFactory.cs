/*
 * A calibration step that forwards its settings to the base and supplies a SyncDelayCalibration
 * built from the project, the host's graphics device and the camera indices.
 */
using telriNor.MotionCapture;

internal sealed class ViewerFactory : CameraCalibrationStep
{
    public ViewerFactory(Project project, CharacterModel host, int frameUpdateInterval, float errorThreshold, int[] cameraIndices)
        : base(project, host, frameUpdateInterval, errorThreshold, cameraIndices)
    {
    }

    protected override CalibrationProblem CreateCalibrationProblem()
    {
        return new SyncDelayCalibration(this.project, this.host.GraphicsDevice, this.cameraIndices);
    }
}
