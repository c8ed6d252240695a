/*
 * Camera calibration step that adjusts fields of view through a CameraFovAdjuster and can then
 * align every camera to a reference camera.
 */
using telriNor.MotionCapture;
using telriNor.Optics;

internal sealed class CustomScene : CameraCalibrationStep {

    public enum FieldOfViewMode {
        Keep,
        Reference,
        Average
    }

    private readonly FieldOfViewMode fieldOfViewMode;

    public CustomScene(Project project, CharacterModel model, int frameUpdateInterval, float errorThreshold, int[] cameraIndices, FieldOfViewMode fieldOfViewMode)
        : base(project, model, frameUpdateInterval, errorThreshold, cameraIndices) {
        this.fieldOfViewMode = fieldOfViewMode;
    }

    /// <summary>
    /// The reference is the first listed camera index. Average moves each camera halfway to it, so
    /// 50 with a reference of 40 becomes 45; Reference copies it. This happens before base
    /// completion.
    /// </summary>
    protected override void OnCompleted() {
        if (fieldOfViewMode != FieldOfViewMode.Keep) {
            float referenceFov = project.Cameras[cameraIndices[0]].FieldOfView;
            foreach (Camera camera in project.Cameras) {
                float fov = fieldOfViewMode == FieldOfViewMode.Average
                    ? (camera.FieldOfView + referenceFov) / 2.0f
                    : referenceFov;
                camera.FieldOfView = fov;
            }
        }
        base.OnCompleted();
    }

    protected override CalibrationProblem CreateCalibrationProblem() {
        return new CameraFovAdjuster(project, host.GraphicsDevice, cameraIndices);
    }
}
