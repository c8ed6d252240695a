using telriNor.CharacterAnimation;

/// <summary>
/// A limit that allows everything: no rotation has a cost.
/// </summary>
public sealed class FreeJointLimit : JointLimit3D
{
    /// <summary>
    /// Keeps the frame of the limit it replaces.
    /// </summary>
    public FreeJointLimit(JointLimit3D limit)
    {
        Orientation = limit.Orientation;
        BoneDirection = limit.BoneDirection;
        DefaultRotation = limit.DefaultRotation;
    }

    public override double GetCostOfRotation(Microsoft.Xna.Framework.Quaternion rotation)
    {
        return 0.0;
    }

    /// <summary>
    /// Every rotation is allowed, so it is returned as given.
    /// </summary>
    public override Microsoft.Xna.Framework.Quaternion Clamp(Microsoft.Xna.Framework.Quaternion rotation)
    {
        return rotation;
    }

    public override Microsoft.Xna.Framework.Vector3 GetMaxSwingFromX(float x)
    {
        return new Microsoft.Xna.Framework.Vector3(1f, 0f, 0f);
    }
}
