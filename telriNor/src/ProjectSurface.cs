using Microsoft.Xna.Framework.Graphics;
using telriNor.MotionCapture;

internal sealed class ProjectSurface : CalibrationProblem
{
    public ProjectSurface(Project project, GraphicsDevice device, int[] cameraIndices)
        : base(project, device, cameraIndices)
    {
        // Replaces the base values of cameraPositionOptimizationRangeDelta and cameraOrientationOptimizationRangeDelta after the base constructor has run.
        cameraPositionOptimizationRangeDelta = 0.1f;
        cameraOrientationOptimizationRangeDelta = 0.1f;
    }
}
