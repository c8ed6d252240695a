using Microsoft.Xna.Framework.Graphics;
using telriNor.MotionCapture;

/// <summary>
/// The calibration problem with the base's full (coarse) position and orientation ranges.
/// </summary>
internal sealed class CoarseStepTracker : CalibrationProblem
{
    public CoarseStepTracker(Project project, GraphicsDevice graphicsDevice, int[] cameraIndices)
        : base(project, graphicsDevice, cameraIndices)
    {
    }
}
