/*
 * Two-bone reach solving: a bone and its first child act as upper and lower segments, and the
 * target's distance from the parent's position gives joint angles by the laws of cosines and
 * sines.
 */
using telriNor.CharacterAnimation;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using System;

internal sealed class BoneConstraints
{
    private void ApplyLimits(Bone3D bone, double[] parameters)
    {
    }

    private sealed class BoneLimit
    {
        private Bone3D bone;
        private float upperLength;
        private float upperLengthSquared;
        private float lowerLength;
        private float lowerLengthSquared;
        private float maxReach;
        private Matrix[] transforms;

        /// <summary>
        /// Needs at least one child bone; the segment lengths are the offset lengths of the bone
        /// and of its first child.
        /// </summary>
        public BoneLimit(Bone3D limitedBone)
        {
            bone = limitedBone;
            upperLength = limitedBone.Offset.Length();
            upperLengthSquared = limitedBone.Offset.LengthSquared();
            lowerLength = limitedBone.Children[0].Offset.Length();
            lowerLengthSquared = limitedBone.Children[0].Offset.LengthSquared();
            maxReach = upperLength + lowerLength;
        }

        private void Solve(Vector3 target, float angle)
        {
            Vector3 origin = transforms[bone.Parent.Index].Translation;
            Vector3 toTarget = target - origin;
            float distanceSquared = toTarget.LengthSquared();
            float distance = (float)Math.Sqrt((double)distanceSquared);
            if (distance >= maxReach)
            {
                angle = 0;
                return;
            }
            // Law of cosines: upper 3, lower 4 and distance 5 give (16 + 9 - 25) / 24 = 0, which
            // is an elbow angle of 90 degrees.
            float elbowAngle = (float)Math.Acos((double)((lowerLengthSquared + upperLengthSquared - distanceSquared) / (2f * lowerLength * upperLength)));
            // Law of sines: asin(sin 90° * 4 / 5) is about 53.1 degrees.
            double shoulderAngle = Math.Asin(System.Math.Sin((double)elbowAngle) * lowerLength / distance);
        }
    }
}
