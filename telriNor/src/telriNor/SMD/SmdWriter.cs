using System;
using System.Globalization;
using System.IO;
using Microsoft.Xna.Framework;
using telriNor.CharacterAnimation;
using telriNor.EulerAngles;

namespace telriNor.SMD;

/// <summary>
/// Writes a character and its animation as a Valve Source Engine SMD file (version 1): the nodes,
/// then a skeleton with one time block per pose. SMD holds no frame rate, so frameTime is not
/// written, and its rotation order is fixed (X, then Y, then Z), so EulerAnglesType is not used.
/// </summary>
internal sealed class SmdWriter : AnimationExporterBase
{
    public override void ExportAnimation(string path, Character3D character, Pose3D[] poses, TimeSpan frameTime)
    {
        float scale = Scale / SmdCharacterLoader.importScale;
        using (StreamWriter writer = new StreamWriter(path))
        {
            writer.WriteLine("version 1");
            writer.WriteLine("nodes");
            foreach (Bone3D bone in character.Bones)
                writer.WriteLine(string.Format(CultureInfo.InvariantCulture, "{0} \"{1}\" {2}", bone.Index, bone.Name, bone.Parent == null ? -1 : bone.Parent.Index));
            writer.WriteLine("end");
            writer.WriteLine("skeleton");
            for (int frame = 0; frame < poses.Length; frame++)
            {
                writer.WriteLine("time " + frame);
                // Each line holds the bone's local translation and rotation in radians; a bone
                // without parent is moved by the pose's translation, as in ToAbsolutePose.
                foreach (Bone3D bone in character.Bones)
                {
                    Vector3 position = scale * (bone.Parent == null ? bone.Offset + poses[frame].Translation : bone.Offset);
                    EulerAngles123 angles = new EulerAngles123(poses[frame].Rotations[bone.Index]);
                    writer.WriteLine(string.Format(CultureInfo.InvariantCulture, "{0} {1} {2} {3} {4} {5} {6}",
                        bone.Index, position.X, position.Y, position.Z, angles.RX, angles.RY, angles.RZ));
                }
            }
            writer.WriteLine("end");
        }
    }
}
