/*
 * Calibration problem that also optimizes the sync delay of each optimizable camera except the
 * first. It appends one parameter per such camera after the base parameters and penalizes large
 * delays.
 */
using System;
using telriNor.MotionCapture;
using telriNor.Optics;
using Microsoft.Xna.Framework.Graphics;

internal class SyncDelayCalibration : CalibrationProblem
{
    private float[] initialDelays;
    protected float SyncScale = 0.1f;

    public SyncDelayCalibration(Project project, GraphicsDevice device, int[] cameraIndices)
        : base(project, device, cameraIndices)
    {
        this.cameraPositionOptimizationRangeDelta = 0.05f;
        this.cameraOrientationOptimizationRangeDelta = 0.1f;
        this.initialDelays = new float[this.optimizableCameraIndices.Length];
        for (int i = 0; i < cameraIndices.Length; i++)
        {
            this.initialDelays[i] = project.Cameras[this.optimizableCameraIndices[i]].SyncDelay;
        }
    }

    public override int ActiveCameraCount()
    {
        return base.ActiveCameraCount() + this.optimizableCameraIndices.Length - 1;
    }

    protected override void ApplyParameters(double[] parameters)
    {
        base.ApplyParameters(parameters);
        for (int i = 1; i < this.optimizableCameraIndices.Length; i++)
        {
            // The base count serves as the offset: with a base count of 12, camera 1 reads
            // parameter 12 and camera 2 reads parameter 13. A value of 1 adds 0.1 to the initial
            // delay.
            this.database.Cameras[this.optimizableCameraIndices[i]].SyncDelay = (this.initialDelays[i] + (this.SyncScale * ((float)parameters[(base.ActiveCameraCount() + i) - 1])));
        }
    }

    protected override double CameraPenalty(Camera camera)
    {
        double penalty = base.CameraPenalty(camera);
        if (Math.Abs(camera.SyncDelay) > 2f)
        {
            // Delays beyond 2 in magnitude cost 10000 per unit of excess, so a delay of 2.5 adds
            // 5000.
            penalty += (Math.Abs(camera.SyncDelay) - 2f) * 10000d;
        }
        return penalty;
    }
}
