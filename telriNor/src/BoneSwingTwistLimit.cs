/*
 * Turns normalized values into a rotation for one bone within its joint limits. The constructor
 * caps the bone's twist and two swing limits at caller maxima, converts them to radians, and
 * derives the three axes from the limit orientation. CountActiveLimits tells a caller how many
 * values ComputeRotation will read. ComputeRotation reads them from a shared array in the order
 * swing2, swing1, twist, advancing the caller's index as it goes.
 */
#pragma warning disable 1591

using System;

public sealed class BoneSwingTwistLimit
{
    private telriNor.CharacterAnimation.Bone3D bone;

    private float twistLimit;

    private float swing1Limit;

    private float swing2Limit;

    private bool hasTwist;

    private bool hasSwing1;

    private bool hasSwing2;

    private Microsoft.Xna.Framework.Vector3 twistAxis;

    private Microsoft.Xna.Framework.Vector3 swing1Axis;

    private Microsoft.Xna.Framework.Vector3 swing2Axis;

    public BoneSwingTwistLimit(telriNor.CharacterAnimation.Character3D character, telriNor.CharacterAnimation.Bone3D limitedBone, float maxTwist, float maxSwing1, float maxSwing2)
    {
        bone = limitedBone;
        // Each limit is the smaller of the bone's own size and the caller's cap. For example, a
        // bone twist of 60 and maxTwist 45 gives 45 degrees, which becomes about 0.785 radians
        // below.
        twistLimit = System.Math.Min(limitedBone.Limit.TwistSizeInDegrees, maxTwist);
        swing1Limit = System.Math.Min(limitedBone.Limit.Swing1SizeInDegrees, maxSwing1);
        swing2Limit = System.Math.Min(limitedBone.Limit.Swing2SizeInDegrees, maxSwing2);
        twistLimit = Microsoft.Xna.Framework.MathHelper.ToRadians(twistLimit);
        swing1Limit = Microsoft.Xna.Framework.MathHelper.ToRadians(swing1Limit);
        swing2Limit = Microsoft.Xna.Framework.MathHelper.ToRadians(swing2Limit);
        // A limit of zero or less turns off that degree of freedom, so ComputeRotation reads no
        // value for it.
        hasTwist = twistLimit > 0f;
        hasSwing1 = swing1Limit > 0f;
        hasSwing2 = swing2Limit > 0f;
        Microsoft.Xna.Framework.Quaternion orientation = limitedBone.Limit.Orientation;
        // Rotating local X, Y and Z by the limit orientation gives the twist, swing1 and swing2
        // axes, in that order.
        twistAxis = Microsoft.Xna.Framework.Vector3.Transform(Microsoft.Xna.Framework.Vector3.UnitX, orientation);
        swing1Axis = Microsoft.Xna.Framework.Vector3.Transform(Microsoft.Xna.Framework.Vector3.UnitY, orientation);
        swing2Axis = Microsoft.Xna.Framework.Vector3.Transform(Microsoft.Xna.Framework.Vector3.UnitZ, orientation);
    }

    public int GetBoneIndex()
    {
        return bone.Index;
    }

    /// <summary>
    /// Applies the same positive-limit tests as the has flags, so the count equals the number of
    /// values ComputeRotation reads for this bone.
    /// </summary>
    public int CountActiveLimits()
    {
        int count = 0;
        if (twistLimit > 0f)
        {
            count++;
        }
        if (swing1Limit > 0f)
        {
            count++;
        }
        if (swing2Limit > 0f)
        {
            count++;
        }
        return count;
    }

    /// <summary>
    /// Each value is multiplied by its limit, so 1 gives the full limit angle, -1 its negative and
    /// 0 no rotation. index ends past the last value read, which lets several bones walk one array
    /// in turn. With no active limits the identity is returned and index is unchanged.
    /// </summary>
    public Microsoft.Xna.Framework.Quaternion ComputeRotation(double[] values, ref int index)
    {
        Microsoft.Xna.Framework.Quaternion rotation;
        if (hasSwing2)
        {
            rotation = Microsoft.Xna.Framework.Quaternion.CreateFromAxisAngle(swing2Axis, (float)(values[index++] * swing2Limit));
            rotation.Normalize();
        }
        else
        {
            rotation = Microsoft.Xna.Framework.Quaternion.Identity;
        }
        Microsoft.Xna.Framework.Quaternion swing1;
        Microsoft.Xna.Framework.Quaternion twist;
        if (hasSwing1)
        {
            swing1 = Microsoft.Xna.Framework.Quaternion.CreateFromAxisAngle(swing1Axis, (float)(values[index++] * swing1Limit));
            swing1.Normalize();
            // Quaternion products do not commute; the result is composed as swing2 * swing1 *
            // twist.
            rotation *= swing1;
        }
        if (hasTwist)
        {
            twist = Microsoft.Xna.Framework.Quaternion.CreateFromAxisAngle(twistAxis, (float)(values[index++] * twistLimit));
            twist.Normalize();
            rotation *= twist;
        }
        // Renormalizing after the products keeps the result a unit quaternion despite float drift.
        rotation.Normalize();
        return rotation;
    }
}
