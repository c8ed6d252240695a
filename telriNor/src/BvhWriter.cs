/*
 * Exports a character's bone hierarchy and a sequence of poses as BVH text. ExportAnimation
 * optionally rotates the character and every pose, then WriteBvh temporarily rescales Scale,
 * writes the hierarchy by recursing from the chosen root, and writes one motion row per pose. Each
 * row holds the scaled root translation, then one Euler rotation per non-end-site bone, in the
 * same depth-first order in which WriteJoint declared the joints, so the two recursions must visit
 * children identically. GetRotationChannels and WriteRotation both switch on EulerAnglesType and
 * must agree on axis order; any other type throws NotSupportedException.
 */
using System;
using System.Globalization;
using System.IO;
using Microsoft.Xna.Framework;
using telriNor.CharacterAnimation;
using telriNor.EulerAngles;

namespace telriNor.BVH;

/// <summary>
/// Writes a character and its animation as a BVH motion file.
/// </summary>
internal sealed class BvhWriter : AnimationExporterBase
{
    public override void ExportAnimation(string path, Character3D character, Pose3D[] poses, TimeSpan frameTime)
    {
        Character3D target;
        Pose3D[] targetPoses;
        // The same quaternion transforms the character and each pose so the skeleton and its
        // motion stay consistent; without Rotation the inputs are written unchanged.
        if (Rotation.HasValue)
        {
            Quaternion rotation = Rotation.Value;
            target = character.Transform(rotation);
            targetPoses = new Pose3D[poses.Length];
            targetPoses[0] = target.BindPose;
            for (int i = 0; i < poses.Length; i++)
                targetPoses[i] = character.Transform(poses[i], rotation);
        }
        else
        {
            target = character;
            targetPoses = poses;
        }
        WriteBvh(path, target, targetPoses, frameTime);
    }

    private string GetRotationChannels()
    {
        if (EulerAnglesType == typeof(EulerAngles321))
            return StringLookup.LoadString(-1634214911);
        if (EulerAnglesType == typeof(EulerAngles123))
            return StringLookup.LoadString(-1634214803);
        if (EulerAnglesType == typeof(EulerAngles132))
            return StringLookup.LoadString(-1634214839);
        throw new NotSupportedException();
    }

    private void WriteBvh(string path, Character3D character, Pose3D[] poses, TimeSpan frameTime)
    {
        var savedScale = Scale;
        // Every offset and translation below uses this adjusted Scale; e.g. Scale 1 and
        // importScale 0.01 give 100, so an offset of 0.1 is written as 10. The saved value is
        // restored after the file is closed.
        Scale /= BvhCharacterLoader.importScale;
        Bone3D root = FindRootBone(character);

        StreamWriter writer = new StreamWriter(path);
        writer.WriteLine(StringLookup.LoadString(-1634214731));
        writer.WriteLine(StringLookup.LoadString(-1634214779), root.Name);
        writer.WriteLine(StringLookup.LoadString(-1634217445));
        WriteOffset(Scale * root.Offset, writer);
        writer.WriteLine(StringLookup.LoadString(-1634214764) + GetRotationChannels());
        foreach (Bone3D child in root.Children)
            WriteJoint(child, 1, writer);
        writer.WriteLine(StringLookup.LoadString(-1634217373));

        writer.WriteLine(StringLookup.LoadString(-1634214715));
        // Frame count and frame duration in seconds use the invariant culture, so decimal
        // separators don't depend on the machine's locale.
        writer.WriteLine(string.Format(CultureInfo.InvariantCulture.NumberFormat, StringLookup.LoadString(-1634214698), poses.Length));
        writer.WriteLine(string.Format(CultureInfo.InvariantCulture.NumberFormat, StringLookup.LoadString(-1634214108), frameTime.TotalSeconds));
        foreach (Pose3D pose in poses)
        {
            WriteVector(Scale * pose.Translation, writer);
            WriteBoneRotations(root, pose, writer);
            writer.WriteLine(string.Empty);
        }
        writer.Close();
        Scale = savedScale;
    }

    /// <summary>
    /// Starts from character.Root and replaces it with any bone that has no parent and at least one
    /// child; if several qualify, the last one in Bones wins, and if none does, Root stays.
    /// </summary>
    private Bone3D FindRootBone(Character3D character)
    {
        Bone3D root = character.Root;
        for (int i = 0; i < character.Bones.Count; i++)
        {
            if (character.Bones[i].Parent == null && character.Bones[i].Children.Count > 0)
                root = character.Bones[i];
        }
        return root;
    }

    private void WriteJoint(Bone3D bone, int depth, TextWriter writer)
    {
        string indent = string.Empty;
        for (int i = 0; i < depth; i++)
            indent += StringLookup.LoadString(-1634214086);

        // End-site bones write only an end-site block with their scaled offset and declare no
        // channels, which is why WriteBoneRotations skips them as well.
        if (bone.IsEndSite)
        {
            WriteEndSite(writer, indent, Scale * bone.Offset);
            return;
        }

        writer.Write(indent);
        writer.WriteLine(StringLookup.LoadString(-1634214142), bone.Name);
        writer.Write(indent);
        writer.WriteLine(StringLookup.LoadString(-1634217445));
        writer.Write(indent);
        WriteOffset(Scale * bone.Offset, writer);
        writer.Write(indent);
        writer.WriteLine(StringLookup.LoadString(-1634214126) + GetRotationChannels());
        foreach (Bone3D child in bone.Children)
            WriteJoint(child, depth + 1, writer);
        // A regular joint without children still gets an end-site block one level deeper, offset
        // by 0.01 times its own scaled offset; e.g. a scaled offset of (0, 20, 0) gives (0, 0.2,
        // 0).
        if (bone.Children.Count == 0)
            WriteEndSite(writer, indent + StringLookup.LoadString(-1634214086), 0.01f * Scale * bone.Offset);
        writer.Write(indent);
        writer.WriteLine(StringLookup.LoadString(-1634217373));
    }

    private void WriteEndSite(TextWriter writer, string indent, Vector3 offset)
    {
        writer.Write(indent);
        writer.WriteLine(StringLookup.LoadString(-1634214047));
        writer.Write(indent);
        writer.WriteLine(StringLookup.LoadString(-1634217445));
        writer.Write(indent);
        WriteOffset(offset, writer);
        writer.Write(indent);
        writer.WriteLine(StringLookup.LoadString(-1634217373));
    }

    private void WriteOffset(Vector3 offset, TextWriter writer)
    {
        writer.Write(StringLookup.LoadString(-1634214032));
        WriteVector(offset, writer);
        writer.WriteLine(string.Empty);
    }

    private void WriteVector(Vector3 vector, TextWriter writer)
    {
        writer.Write(string.Format(CultureInfo.InvariantCulture.NumberFormat, StringLookup.LoadString(-1634214078),
            vector.X, vector.Y, vector.Z));
    }

    /// <summary>
    /// The angles are written in degrees, but their order differs per convention: X, Y, Z for 321;
    /// Z, Y, X for 123; Y, Z, X for 132. This order must match the channel order from
    /// GetRotationChannels.
    /// </summary>
    private void WriteRotation(Quaternion rotation, TextWriter writer)
    {
        if (EulerAnglesType == typeof(EulerAngles321))
        {
            EulerAngles321 angles = new EulerAngles321(rotation);
            writer.Write(string.Format(CultureInfo.InvariantCulture.NumberFormat, StringLookup.LoadString(-1634213978),
                angles.RXDegrees, angles.RYDegrees, angles.RZDegrees));
            return;
        }
        if (EulerAnglesType == typeof(EulerAngles123))
        {
            EulerAngles123 angles = new EulerAngles123(rotation);
            writer.Write(string.Format(CultureInfo.InvariantCulture.NumberFormat, StringLookup.LoadString(-1634213978),
                angles.RZDegrees, angles.RYDegrees, angles.RXDegrees));
            return;
        }
        if (EulerAnglesType == typeof(EulerAngles132))
        {
            EulerAngles132 angles = new EulerAngles132(rotation);
            writer.Write(string.Format(CultureInfo.InvariantCulture.NumberFormat, StringLookup.LoadString(-1634213978),
                angles.RYDegrees, angles.RZDegrees, angles.RXDegrees));
            return;
        }
        throw new NotSupportedException();
    }

    /// <summary>
    /// Visits children in the same order WriteJoint declares them and writes the pose rotation
    /// stored at each bone's Index, so each value lines up with its declared channels.
    /// </summary>
    private void WriteBoneRotations(Bone3D bone, Pose3D pose, TextWriter writer)
    {
        if (bone.IsEndSite)
            return;

        WriteRotation(pose.Rotations[bone.Index], writer);
        foreach (Bone3D child in bone.Children)
            WriteBoneRotations(child, pose, writer);
    }
}
