using Microsoft.Xna.Framework.Graphics;
using telriNor.MotionCapture;

internal sealed class ProjectSurface : CalibrationProblem
{
    public ProjectSurface(Project project, GraphicsDevice device, int[] cameraIndices)
        : base(project, device, cameraIndices)
    {
        // Replaces the base values of gjz and gka after the base constructor has run.
        gjz = 0.1f;
        gka = 0.1f;
    }
}
