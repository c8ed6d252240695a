/// <summary>
/// CameraCalibrationStep whose calibration problem is a CameraFovAdjuster built from project, the
/// host's graphics device and cameraIndices; everything else comes from the base class.
/// </summary>
internal sealed class ProjectRendererFactory : CameraCalibrationStep
{
    public ProjectRendererFactory(telriNor.MotionCapture.Project project, CharacterModel host, int frameUpdateInterval, float errorThreshold, bool prefilterFrames)
        : base(project, host, frameUpdateInterval, errorThreshold, prefilterFrames)
    {
    }

    protected override CalibrationProblem CreateCalibrationProblem()
    {
        return new CameraFovAdjuster(project, host.GraphicsDevice, cameraIndices);
    }
}
