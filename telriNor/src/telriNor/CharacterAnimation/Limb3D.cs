using System;
using Microsoft.Xna.Framework;

namespace telriNor.CharacterAnimation
{
    /// <summary>
    /// A two-bone limb: the parent joint, the child joint and the end effector EndBone, solved
    /// analytically with the law of cosines.
    /// </summary>
    public sealed class Limb3D
    {
        #region Fields
        // The model this limb belongs to
        private Character3D character;

        // The bone structure of this limb
        public Bone3D ParentBone;
        public Bone3D ChildBone;
        public Bone3D EndBone;

        // The transform matrix which transforms from the coordinate system of our parent
        // bone to our own coordinate system with the parent bone being the root.
        private Matrix xFormFullToChild;

        // The direction our parent bone points in
        private Vector3 parentDir;

        // The rotation axis we would need to perform to rotate the childs direction vector
        // to point towards our limit direction.
        private Vector3 childLimitAxis;

        // The rotation axis of the parent bone towards the child limit direction
        private Vector3 limbParentRotAxis;

        // The lengths of the various offsets
        private float childOffsetLength;
        private float childOffsetLengthSquared;
        private float endOffsetLength;
        private float endOffsetLengthSquared;

        private float midThreshold;

        // The bone length of the entire limb - valid only for our bind pose.
        private float boneFullLength;
        private float boneFullLengthSquared;
        #endregion
        #region Constructor
        /// <summary>
        /// A limb from parentBone down its first children: the child joint and the end effector.
        /// </summary>
        public Limb3D(Bone3D parentBone)
            : this(parentBone, parentBone.Children[0], parentBone.Children[0].Children[0])
        {
        }

        /// <summary>
        /// Create a new pair of parent-child bone which form a limb
        /// </summary>
        /// <param name="parentBone">Parent bone index</param>
        /// <param name="childBone">Child bone index</param>
        /// <param name="endBone">Offset of the end of effector</param>
        public Limb3D(Bone3D parentBone, Bone3D childBone, Bone3D endBone)
        {
            // character must be set before ResetOffsets, which reads the bind pose through it.
            character = parentBone.Character;
            this.ParentBone = parentBone;
            this.ChildBone = childBone;
            this.EndBone = endBone;
            this.xFormFullToChild = Matrix.Identity;
            ResetOffsets();
            parentDir = Vector3.Transform(this.ParentBone.Limit.BoneDirection,
                character.BindPose.Rotations[this.ParentBone.Index]);
            parentDir.Normalize();
            Vector3 childDir = Vector3.Transform(this.ChildBone.Limit.BoneDirection,
                character.BindPose.Rotations[this.ChildBone.Index]);
            // This is the axis for bending the child away from its bind direction. The child's
            // bind direction must not be parallel to its limit direction, or the cross product is
            // zero.
            childLimitAxis = Vector3.Cross(childDir, this.ChildBone.Limit.LimitDirection);
            childLimitAxis.Normalize();
            Vector3 pDir = Vector3.Transform(this.ChildBone.Limit.LimitDirection,
                character.BindPose.Rotations[this.ParentBone.Index]);
            pDir.Normalize();
            // The sign of this axis decides which way the limb bends.
            limbParentRotAxis = -Vector3.Cross(parentDir, pDir);
            limbParentRotAxis.Normalize();
        }
        #endregion
        #region Properties
        /// <summary>
        /// The maximum reach of this limb, regardless of pose
        /// </summary>
        public float MaxFullLength
        {
            get { return boneFullLength; }
        }

        /// <summary>
        /// The rotation axis the child bone would need to rotate about to rotate from
        /// its bind pose to it's limit pose
        /// </summary>
        public Vector3 ChildAxis
        {
            get { return childLimitAxis; }
        }
        #endregion
        #region Public Methods

        /// <summary>
        /// Converts offset vectors to lengths. Should be called everytime we update bind pose
        /// </summary>
        public void ResetOffsets()
        {
            // Places the parent joint in its parent's frame without the parent rotation.
            // Multiplying by the grandparent's absolute matrix gives the limb root frame.
            xFormFullToChild.Translation = ParentBone.Offset;
            childOffsetLength = ChildBone.Offset.Length();
            // 0.1 * childOffsetLen is the threshold value we use to determine if the end-effector is at the
            // same position as the child joint
            midThreshold = 0.1f * childOffsetLength;
            childOffsetLengthSquared = ChildBone.Offset.LengthSquared();
            endOffsetLength = EndBone.Offset.Length();
            endOffsetLengthSquared = EndBone.Offset.LengthSquared();

            Matrix[] bindAbsolute = character.ToAbsolutePose(character.BindPose);

            Vector3 parentTrans = bindAbsolute[ParentBone.Index].Translation;
            Vector3 temp = bindAbsolute[EndBone.Index].Translation;
            Vector3 totalPos = temp - parentTrans;
            // This is the straight-line bind-pose distance from the parent joint to the end. Set
            // treats anything at or beyond it as out of reach. Call again whenever the bind pose
            // changes.
            boneFullLength = totalPos.Length();
            boneFullLengthSquared = totalPos.LengthSquared();
        }


        /// <summary>
        /// Gets the current world space position of the end of effector
        /// </summary>
        public Vector3 EndPoint
        {
            // Every read builds a full absolute pose.
            get { return GetEndpoint(character.ToAbsolutePose(character.CurrentPose)); }
        }



        /// <summary>
        /// Current twist for the joint
        /// </summary>
        public float TwistInDegrees
        {
            get { return MathHelper.ToDegrees(TwistInRadians); }
        }

        public float TwistInRadians
        {
            get { return GetTwistInRadians(); }
        }
        #endregion
        #region Limb Editing
        /// <summary>
        /// Rotate the bones to enforce our constraints
        /// </summary>
        /// <param name="pose">The pose to constrain</param>
        public void Clamp(Pose3D pose)
        {
            ClampBone(pose,this.ParentBone);
            ClampBone(pose, this.ChildBone);
        }

        private void ClampBone(Pose3D pose, Bone3D bone)
        {
            pose.Rotations[bone.Index] = bone.Limit.Clamp(pose.Rotations[bone.Index]);
        }

        /// <summary>
        /// Returns the absolute position of the limb end effector
        /// </summary>
        /// <param name="absPose">Character bone tranformations</param>
        /// <returns>Absolute position of end effector</returns>
        public Vector3 GetEndpoint(Matrix[] absPose)
        {
            return absPose[EndBone.Index].Translation;
        }

        public float GetTwistInRadians()
        {
            Pose3D pose = character.CurrentPose;
            return GetTwistInRadians(pose);
        }

        public float GetTwistInRadians(Pose3D pose)
        {
            Matrix[] absPose = character.ToAbsolutePose(pose);
            return GetTwistInRadians(pose, absPose);
        }

        public float GetTwistInRadians(Pose3D pose,Matrix[] absPose)
        {
            // The transformation matrix that takes us into our parents local space
            Matrix xFormFullToLocal = xFormFullToChild * absPose[ParentBone.Parent.Index];
            // The endpoint in our parents local space.
            Vector3 dirFromParentToChild = Vector3.Transform(GetEndpoint(absPose),
                Matrix.Invert(xFormFullToLocal));
            Vector3 normalizedDirFromParentToChild=dirFromParentToChild;
            normalizedDirFromParentToChild.Normalize();
            // The rotation that takes the parent direction onto the direction to the endpoint.
            Quaternion postAdjustChildRotation = VectorMath.RotationBetween(parentDir, dirFromParentToChild);
            float distanceParentToChild = dirFromParentToChild.Length();

            // Calculate the twist angle
            Vector3 normalizedCurrentChildAxis = Vector3.Transform(
                ParentBone.Limit.BoneDirection, pose.Rotations[ParentBone.Index]);
            Vector3 twistRotationAxis = Vector3.Cross(normalizedDirFromParentToChild, normalizedCurrentChildAxis);
            
            float twist = 0.0f;
            // When the end point lies along the parent bone, the twist axis is undefined and twist
            // stays 0.
            if (twistRotationAxis.LengthSquared() > double.Epsilon)
            {
                twistRotationAxis.Normalize();
                Vector3 rotateLimitAxis = Vector3.Transform(
                    this.limbParentRotAxis, postAdjustChildRotation);
                twist = VectorMath.SignedAngleAroundAxis(rotateLimitAxis, twistRotationAxis, normalizedDirFromParentToChild);
            }
            // Near full extension the end-point geometry gives no reliable twist, so the parent's
            // own twist is returned. With a child offset of 0.3 and an end offset of 0.25, this
            // applies from a distance of 0.52.
            if (distanceParentToChild + 0.1f * this.childOffsetLength >= this.endOffsetLength + this.childOffsetLength)
            {
                return this.ParentBone.SwingTwist.Twist;
            }
            return twist;
        }

        bool IsMid(float distanceFromBindPose)
        {
            return (distanceFromBindPose < this.midThreshold);
        }

        /// <summary>
        /// Generates a quaternion given an axis and an angle.
        /// </summary>
        void AngleAxisToQuaternion(ref Vector3 axis, float angle, out Quaternion quaternion)
        {
            // The axis must be unit length; Normalize only absorbs rounding.
            float halfAngle = angle / 2.0f;
            float sinHalfAngle = (float)Math.Sin(halfAngle);
            quaternion.X = axis.X * sinHalfAngle;
            quaternion.Y = axis.Y * sinHalfAngle;
            quaternion.Z = axis.Z * sinHalfAngle;
            quaternion.W = (float)Math.Cos(halfAngle);
            quaternion.Normalize();
        }

        // Given a target end-effector position, an absolute pose and limb constraints, attempts to calculate
        // a new pose that will move the end-effector to the target position while still enforcing all of the constraints.
        public void Set(
            Vector3 targetEndPoint,
            float twistInRadians, 
            Pose3D poseInOut,
            Matrix[] absPoseIn)
        {
            /////////////////////////////////////////////////////////////////////////////////
            // Calculate the direction the child should be pointing

            // Calculate the transformation matrix that transforms the full coordinate system
            // to our local coordinate system. The parents parent absolute pose is passed into
            // this function. No need to recalculate all pose xforms again.
            Matrix xFormFullToLocal = Matrix.Invert(
                xFormFullToChild * absPoseIn[ParentBone.Parent.Index]);

            // Calculate the vector from parent to target end-point in our system
            Vector3 dirParentToTargetEndPoint = Vector3.Transform(
                targetEndPoint, xFormFullToLocal);

            // Get the length of dirParentToTarget and normalize it
            float lengthDirParentToTargetEndPoint;
            Vector3 normalizedDirParentToTargetEndPoint;
            lengthDirParentToTargetEndPoint = dirParentToTargetEndPoint.Length();
            // A target this close to the root has no usable direction, so the bind direction is
            // used and the length is taken as midThreshold.
            if (lengthDirParentToTargetEndPoint < midThreshold)
            {
                normalizedDirParentToTargetEndPoint = this.parentDir;
                lengthDirParentToTargetEndPoint = this.midThreshold;
            }
            else
            {
                normalizedDirParentToTargetEndPoint = dirParentToTargetEndPoint / lengthDirParentToTargetEndPoint;
            }
            float distanceParentToTargetEndPoint2 = lengthDirParentToTargetEndPoint * lengthDirParentToTargetEndPoint;

            // Calculate quaternion that rotates the parent bone from its bind pose into its new pose
            Quaternion parentDir2TargetEndPoint = VectorMath.RotationFromTo(parentDir, normalizedDirParentToTargetEndPoint);


            // Convert twist in radians to quaternion
            Quaternion twistQ;
            // Twist is applied about the line from the root to the target.
            AngleAxisToQuaternion(ref normalizedDirParentToTargetEndPoint,
                twistInRadians, out twistQ);

            // Test if target position is unreachable
            if (lengthDirParentToTargetEndPoint >= boneFullLength)
            {
                //Both childbone and parent bone pointing towards target
                poseInOut.Rotations[ChildBone.Index]
                    = character.BindPose.Rotations[ChildBone.Index];
                poseInOut.Rotations[ParentBone.Index]
                    = twistQ * parentDir2TargetEndPoint
                    * character.BindPose.Rotations[ParentBone.Index];
                return;
            }

            ////////////////////////////////////////////////////////////////////////////
            //  Calculate child orientation
            
            // Calculate the angle to rotate the child bone away from its current constraint
            // so that it becomes just long enough to reach all the way from the root joint
            // to the target end-point.

            // Calculate the angle between the parent bone and the child bone.
            // 3.14159-arccos((b^2+c^2-a^2)/(2bc))
            float cosA = (endOffsetLengthSquared + childOffsetLengthSquared
                - distanceParentToTargetEndPoint2) / (2.0f * endOffsetLength * childOffsetLength);
            if (cosA > 1) cosA = 1;
            if (cosA < -1) cosA = -1;
            float angleBetweenChildDirAndLine = MathHelper.Pi - (float)Math.Acos(cosA);

            // Convert this value to angle-axis form.
            Quaternion childParentDir2TargetEndPoint;
            AngleAxisToQuaternion(
                ref childLimitAxis,
                angleBetweenChildDirAndLine,
                out childParentDir2TargetEndPoint);

            /////////////////////////////////////////////////////////////////
            //  Calculate parent orientation

            // Calculate the angle to rotate the parent bone towards the target position.
            // arcCos((a2 + b2 - c2) / 2ab)
            float cosB = (distanceParentToTargetEndPoint2
              + childOffsetLengthSquared - endOffsetLengthSquared) / (2.0f * lengthDirParentToTargetEndPoint * childOffsetLength);
            if (cosB > 1) cosB = 1;
            if (cosB < -1) cosB = -1;
            float angleToRotFromLastDirToTargetEndPoint = (float)Math.Acos(cosB);

            // Convert this value to angle-axis form and multiply it with the rotation
            // that causes the bone to move by this amount.
            Quaternion childTargetEndPointRotAxis;
            AngleAxisToQuaternion(ref limbParentRotAxis,
                angleToRotFromLastDirToTargetEndPoint, out childTargetEndPointRotAxis);


            ////////////////////////////////////////////////////////////////
            // Combine Child Rotations
            poseInOut.Rotations[ChildBone.Index]
                = childParentDir2TargetEndPoint * character.BindPose.Rotations[ChildBone.Index];
            // Rightmost factors apply first: bind pose, then the bend about limbParentRotAxis,
            // then the aim at the target, then the twist.
            poseInOut.Rotations[ParentBone.Index]
                = twistQ * parentDir2TargetEndPoint * childTargetEndPointRotAxis
                * character.BindPose.Rotations[ParentBone.Index];
            // Renormalizing keeps products of several quaternions from drifting off unit length.
            poseInOut.Rotations[ChildBone.Index].Normalize();
            poseInOut.Rotations[ParentBone.Index].Normalize();
        }
        #endregion
    }
}
