/*
 * Builds the saved form of a character: its appearance, one joint header per bone and a scale.
 * ToJointHeaders copies each bone of a live Character3D, together with its bind-pose rotation,
 * into a JointHeader array. Frames are left out of serialization.
 */
using System;


using telriNor.Optics;
using telriNor.Video;
using telriNor.CharacterAnimation;

using Quaternion = calnoTro.Quaternion;
using Color = Microsoft.Xna.Framework.Graphics.Color;
using calnoTro;

namespace telriNor.MotionCapture.Persistence
{
    [System.Serializable]
	public class CharacterHeader
    {
        public ActorAppearance Appearance;
        public JointHeader[] Joints;

        /// <summary>
        /// Frames is not serialized and has no initializer, so a deserialized header has Frames
        /// null.
        /// </summary>
        [System.NonSerialized]
        public AnimationFrame[] Frames;
		public float Scale = 1.0f;

		public static JointHeader[] ToJointHeaders( Character3D character )
		{
			// One header per bone, in bone order; a character with no bones yields an empty array.
			JointHeader[] jointHeaders = new JointHeader[character.Bones.Count];

			for( int i = 0; i < character.Bones.Count; i++ )
			{
				Bone3D bone = character.Bones[i];
				JointHeader jointHeader = new JointHeader();

				jointHeader.Name = bone.Name;
				// A root bone has no parent, so its ParentName is null.
				jointHeader.ParentName = (bone.Parent == null ? null : bone.Parent.Name);
				jointHeader.IsSerializable = bone.IsSerializable;
				jointHeader.DefaultOffset = bone.DefaultOffset;
				jointHeader.LocalScale = bone.LocalScale;
				jointHeader.ExtraOffset = bone.ExtraOffset;
				jointHeader.Offset = bone.Offset;
				// Index i pairs bone i with rotation i, so BindPose.Rotations must follow the same
				// order as Bones and hold at least as many entries.
				jointHeader.RotationInTPose = character.BindPose.Rotations[i];
				jointHeader.Morph = bone.Morph;

				jointHeaders[i] = jointHeader;
			}

			return jointHeaders;
		}
    }
}
