/*
 * Extends the calibration problem with one more parameter: a field of view shared by every camera
 * being optimized.
 */
using telriNor.MotionCapture;
using Microsoft.Xna.Framework.Graphics;

internal sealed class CameraFovAdjuster : CalibrationProblem
{
    public CameraFovAdjuster(
        Project project,
        GraphicsDevice graphicsDevice,
        int[] optimizableCameraIndices)
        : base(project, graphicsDevice, optimizableCameraIndices)
    {
        this.cameraPositionOptimizationRangeDelta = 0.1f;
        this.cameraOrientationOptimizationRangeDelta = 0.1f;
    }

    public override int ActiveCameraCount()
    {
        // The extra slot is the last entry of the parameter vector, which ApplyParameters reads.
        return base.ActiveCameraCount() + 1;
    }

    protected override void ApplyParameters(double[] parameters)
    {
        base.ApplyParameters(parameters);

        float originalValue =
            this.capturingCameras[0].FieldOfView;

        // For example, a first capturing camera's field of view of 1.0 and a parameter of 0.5 give
        // 1.0 + 0.3 × 0.5 = 1.15. That value is written to every optimizable camera.
        float newValue = originalValue + 0.3f * (float)parameters[ActiveCameraCount() - 1];

        for (int i = 0; i < this.optimizableCameraIndices.Length; i++)
        {
            this.database.Cameras[this.optimizableCameraIndices[i]].FieldOfView = newValue;
        }
    }
}
