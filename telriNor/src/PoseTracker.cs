/*
 * Maps a flat parameter vector onto a character pose. Up to three translation axes, each enabled
 * by a positive scale, come first, followed by the parameters of each added bone limit in AddBone
 * order. axisCount totals these so callers can size the vector, and BuildPose consumes it in that
 * same order. The base pose is captured from the character's current pose at construction, so
 * later changes to the character don't move it.
 */
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using telriNor.CharacterAnimation;

public sealed class PoseTracker
{
    private Character3D character;

    private Pose3D basePose;

    /// <summary>
    /// Counts positive scales plus each limit's active limits; with scales of 0.01 on all axes and
    /// no bones it is 3.
    /// </summary>
    private int axisCount;

    private double scaleX;

    private double scaleY;

    private double scaleZ;

    private List<BoneSwingTwistLimit> limits = new List<BoneSwingTwistLimit>();

    public PoseTracker(Character3D character, double scaleX, double scaleY, double scaleZ)
    {
        this.character = character;
        this.scaleX = scaleX;
        this.scaleY = scaleY;
        this.scaleZ = scaleZ;
        axisCount = 0;
        // A zero or negative scale disables that axis, and it consumes no parameter.
        if (scaleX > 0d)
        {
            axisCount++;
        }
        if (scaleY > 0d)
        {
            axisCount++;
        }
        if (scaleZ > 0d)
        {
            axisCount++;
        }
        basePose = character.CurrentPose.Clone();
    }

    public Character3D GetCharacter()
    {
        return character;
    }

    public Pose3D GetPose()
    {
        return basePose;
    }

    public int GetAxisCount()
    {
        return axisCount;
    }

    public void AddBone(Bone3D bone, float x, float y, float z)
    {
        BoneSwingTwistLimit limit = new BoneSwingTwistLimit(character, bone, x, y, z);
        limits.Add(limit);
        axisCount += limit.CountActiveLimits();
    }

    /// <summary>
    /// Translation parameters are read first; with scales (0.01, 0, 0.01), parameters[0] × 0.01 is
    /// added to X, parameters[1] × 0.01 to Z, and the first limit starts reading at index 2.
    /// </summary>
    public Pose3D BuildPose(double[] parameters)
    {
        Pose3D pose = basePose.Clone();
        int index = 0;

        if (scaleX > 0d)
        {
            pose.Translation.X += Scale(parameters[index++], scaleX);
        }

        if (scaleY > 0d)
        {
            pose.Translation.Y += Scale(parameters[index++], scaleY);
        }

        if (scaleZ > 0d)
        {
            pose.Translation.Z += Scale(parameters[index++], scaleZ);
        }

        for (int i = 0; i < limits.Count; i++)
        {
            Quaternion rotation = limits[i].ComputeRotation(parameters, ref index);
            int boneIndex = limits[i].GetBoneIndex();
            // The limit's rotation is combined with the bone's existing rotation instead of
            // replacing it, so two limits on one bone compose in AddBone order.
            pose.Rotations[boneIndex] = rotation * pose.Rotations[boneIndex];
        }

        return pose;
    }

    public Matrix[] GetAbsolutePose(Pose3D pose)
    {
        return character.ToAbsolutePose(pose);
    }

    /// <summary>
    /// Multiplies in double and narrows only at the end; value 2 with scale 0.01 gives 0.02f.
    /// </summary>
    public static float Scale(double value, double scale)
    {
        value *= scale;
        return (float)value;
    }
}
