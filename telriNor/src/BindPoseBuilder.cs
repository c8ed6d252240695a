/*
 * Builds a mapping from source bones to names, and before the base constructor runs it resets the
 * target character's bind pose. The static helper sets up the target's bind translation, footsteps
 * bone and per-bone offsets, then clears every bind rotation. It returns the dictionary that the
 * base BoneMapping constructor receives.
 */
using System.Collections.Generic;

using telriNor.CharacterAnimation;
using XnaVector3 = Microsoft.Xna.Framework.Vector3;
using XnaMatrix = Microsoft.Xna.Framework.Matrix;
using XnaQuaternion = Microsoft.Xna.Framework.Quaternion;

public sealed class BindPoseBuilder : BoneMapping
{
    public BindPoseBuilder(Character3D source, Character3D target)
        : base(source, target, CreateBoneNameMap(source, target))
    {
    }

    /// <summary>
    /// Runs as an argument to the base constructor, so the target is already changed when
    /// BoneMapping first sees it; it both changes the target and returns the map.
    /// </summary>
    private static Dictionary<Bone3D, string> CreateBoneNameMap(Character3D source, Character3D target)
    {
        target.BindPose.Translation = target.Root.Offset;
        target.Footsteps = target[StringLookup.LoadString(-1634208784)];
        target.Root.DefaultOffset = XnaVector3.Zero;

        // The absolute pose is taken while the original bind rotations are still in place, so the
        // offsets below reflect the posed positions.
        XnaMatrix[] absolutePose = target.ToAbsolutePose(target.BindPose);
        for (int i = 0; i < absolutePose.Length; i++)
        {
            Bone3D bone = target.Bones[i];
            bone.Index = i;
            if (bone.Parent != null)
            {
                // The offset is the plain difference of absolute translations, e.g. parent at
                // (0,1,0) and bone at (0,1.5,0.2) gives (0,0.5,0.2); the root has no parent and
                // keeps the zero offset set above.
                bone.DefaultOffset = absolutePose[bone.Index].Translation - absolutePose[bone.Parent.Index].Translation;
            }
            // Rotations are cleared only after their effect was captured in absolutePose, which
            // was computed before the loop.
            target.BindPose.Rotations[i] = XnaQuaternion.Identity;
        }

        // Each key is a source bone and each value is a string resolved at run time; if two of
        // these properties returned the same bone, the collection initializer would throw on the
        // duplicate key.
        return new Dictionary<Bone3D, string>()
        {
            { source.Root, StringLookup.LoadString(-1634208822) },
            { source.LowerSpine, StringLookup.LoadString(-1634208807) },
            { source.MiddleSpine, StringLookup.LoadString(-1634209225) },
            { source.Chest, StringLookup.LoadString(-1634209278) },
            { source.Head, StringLookup.LoadString(-1634209263) },
            { source.LThigh, StringLookup.LoadString(-1634209170) },
            { source.LShin, StringLookup.LoadString(-1634209158) },
            { source.LFoot, StringLookup.LoadString(-1634209207) },
            { source.LToe, StringLookup.LoadString(-1634209116) },
            { source.RThigh, StringLookup.LoadString(-1634209101) },
            { source.RShin, StringLookup.LoadString(-1634209137) },
            { source.RFoot, StringLookup.LoadString(-1634209126) },
            { source.RToe, StringLookup.LoadString(-1634209047) },
            { source.LShoulder, StringLookup.LoadString(-1634209084) },
            { source.LForearm, StringLookup.LoadString(-1634209057) },
            { source.LHand, StringLookup.LoadString(-1634206423) },
            { source.RShoulder, StringLookup.LoadString(-1634206460) },
            { source.RForearm, StringLookup.LoadString(-1634206433) },
            { source.RHand, StringLookup.LoadString(-1634206359) }
        };
    }
}
