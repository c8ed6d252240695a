/*
 * A TrackingPoseFilter stage whose only change is a cap of 100 iterations.
 */
using Microsoft.Xna.Framework;
using telriNor.CharacterAnimation;

public sealed class PriorityStage : TrackingPoseFilter
{
    public override int MaxIterations()
    {
        return 100;
    }
}
