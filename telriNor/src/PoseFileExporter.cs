/*
 * Writes an animation as text. It writes a header, then one line per bone with its index, name and
 * parent index, then one block per pose giving each bone's position and Euler angles. Positions
 * are multiplied by Scale, and the root bone's translation and orientation are also rotated by
 * Rotation, which the constructor sets to a quarter turn about negative X. Numbers use
 * invariant-culture formatting, so the output does not depend on the machine's locale.
 */
using System;
using System.Globalization;
using System.IO;
using telriNor.CharacterAnimation;
using telriNor.EulerAngles;
using Microsoft.Xna.Framework;

internal sealed class PoseFileExporter : AnimationExporterBase {
    public PoseFileExporter() {
        this.Rotation = Quaternion.CreateFromAxisAngle(-Vector3.UnitX, MathHelper.PiOver2);
        this.Rotation.Value.Normalize();
    }

    public override void ExportAnimation(string path, Character3D character, Pose3D[] poses, TimeSpan frameTime) {
        // A null Rotation falls back to identity.
        if (!this.Rotation.HasValue) {
            this.Rotation = Quaternion.Identity;
        }
        StreamWriter writer = new StreamWriter(path);
        writer.WriteLine(StringLookup.LoadString(-1634211409));
        writer.WriteLine(StringLookup.LoadString(-1634211393));
        foreach (Bone3D bone in character.Bones) {
            // -1 marks a bone that has no parent.
            int parentIndex = -1;
            if (bone.Parent != null) {
                parentIndex = bone.Parent.Index;
            }
            writer.WriteLine(StringLookup.LoadString(-1634211453), bone.Index, bone.Name, parentIndex);
        }
        writer.WriteLine(StringLookup.LoadString(-1634211427));
        writer.WriteLine(StringLookup.LoadString(-1634212292));
        // Rotations are read by list position i, and each bone line starts with that bone's Index.
        // An empty poses array still writes the header and the bone list.
        for (int frame = 0; frame < poses.Length; frame++) {
            writer.WriteLine(StringLookup.LoadString(-1634211357), frame);
            for (int i = 0; i < character.Bones.Count; i++) {
                writer.Write(StringLookup.LoadString(-1634211342), character.Bones[i].Index);
                Vector3 position = character.Bones[i].Offset;
                EulerAngles123 angles = new EulerAngles123(poses[frame].Rotations[i]);
                angles.ToQuaternion();
                // Only a root bone writes the frame's translation, rotated by Rotation. Other
                // bones write their fixed Offset.
                if (character.Bones[i].Parent == null) {
                    position = Vector3.Transform(poses[frame].Translation, this.Rotation.Value);
                    // Rotation is applied to the root orientation as well as its position, so
                    // the whole skeleton is reoriented.
                    angles = new EulerAngles123(this.Rotation.Value * poses[frame].Rotations[i]);
                }
                // Scale applies to every bone, whether the position is a root translation or a
                // fixed offset.
                position *= this.Scale;
                writer.Write(string.Format(CultureInfo.InvariantCulture.NumberFormat, StringLookup.LoadString(-1634211386), position.X, position.Y, position.Z));
                writer.WriteLine(string.Format(CultureInfo.InvariantCulture.NumberFormat, StringLookup.LoadString(-1634211386), angles.RX, angles.RY, angles.RZ));
            }
        }
        writer.WriteLine(StringLookup.LoadString(-1634211427));
        writer.Close();
    }
}
