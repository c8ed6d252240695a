/*
 * Supplies fixed-weight smoothing kernels for rotations and positions to SplineSmoother.
 */
using telriNor.CharacterAnimation;
using Microsoft.Xna.Framework;

public sealed class CatmullRomInterpolator : SplineSmoother
{
    protected override Quaternion SmoothRotationAt(int index, Quaternion rotation, Vector3[] angularSteps)
    {
        // Turns rotation by weights -1, -5, 5, 1 over 16 on steps index-2 through index+1, so
        // index must be at least 2.
        return rotation * SplineSmoother.ToQuaternion(0.0625f * (((-angularSteps[index - 2] - (5f * angularSteps[index - 1])) + (5f * angularSteps[index])) + angularSteps[index + 1]));
    }

    protected override Vector3 SmoothPositionAt(int index, Vector3[] positions)
    {
        // Weights 1, 4, 6, 4, 1 over 16 sum to 1, so a constant sequence is unchanged; it reads
        // index-2 through index+2.
        return ((((0.0625f * positions[index - 2]) + (0.25f * positions[index - 1])) + (0.375f * positions[index])) + (0.25f * positions[index + 1])) + (0.0625f * positions[index + 2]);
    }
}
