using System;

/// <summary>
/// Tracking step whose subclasses give the tracker tolerance squared and the step of the extra
/// per-bone parameters before Initialize runs.
/// </summary>
public abstract class PoseProcessorBase : TrackingPoseFilter
{
    protected double GeometricEpsilonSquared = 0.0001;
    protected float ApproximationFactor;

    public virtual int Order()
    {
        return 0;
    }

    protected override void Initialize(CharacterModel model)
    {
        // A squared tolerance of 0.0001 gives the filter's default tolerance of 0.01.
        Tolerance = (float)Math.Sqrt(GeometricEpsilonSquared);
        base.Initialize(model);
        HeadAngleRadians = ApproximationFactor;
    }
}
