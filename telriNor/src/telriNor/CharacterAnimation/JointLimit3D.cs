/*
 * Models a joint's rotation limit as swing and twist ranges around a configurable limit frame,
 * leaving cost, clamping and maximum swing to subclasses. The setters cache derived state:
 * Orientation stores the normalized limit frame, its inverse and its X and Y axes, BoneDirection
 * stores the bone's rest frame, and the size setters convert degrees to radians and sines through
 * OnChanged. Every setter of Orientation, BoneDirection or DefaultRotation recomputes defaultTwist
 * from current values, so the final state does not depend on the order they are set in.
 */
using telriNor.EulerAngles;
using System;
using Microsoft.Xna.Framework;

namespace telriNor.CharacterAnimation
{
    public abstract class JointLimit3D
    {
        public abstract double GetCostOfRotation(Quaternion localRotation);
        public abstract Quaternion Clamp(Quaternion localRotation);
        public abstract Vector3 GetMaxSwingFromX(float azimuth);

        /// <summary>
        /// Field initializers have already set each size to 180 degrees, so this fills the caches
        /// with π and a sine near 0; defaultTwist stays 0 until Orientation, BoneDirection or
        /// DefaultRotation is set.
        /// </summary>
        public JointLimit3D()
        {
            OnChanged();
        }

        public Vector3 LimitDirection { get { return limitDirection; } }

        protected Vector3 limitDirection = Vector3.UnitX;
        protected Vector3 limitDirectionY=Vector3.UnitY;
        /// <summary>
        /// About 0.001745 radians, the margin ClampRadians keeps between a clamped angle and its
        /// limit.
        /// </summary>
        public static readonly float AngleEpsilonInRadians = MathHelper.ToRadians(0.1f);

        public Quaternion Orientation
        {
            get { return orientation; }
            set
            {
                // The frame, its inverse and its rotated axes are cached because
                // GetSwingQuaternion, GetSwing and GetTwist read them on every call.
                orientation = value;
                orientation.Normalize();
                orientationInverse = Quaternion.Inverse(orientation);
                orientationInverse.Normalize();
                this.limitDirection = Vector3.Transform(Vector3.UnitX, orientation);
                this.limitDirection.Normalize();
                this.limitDirectionY = Vector3.Transform(Vector3.UnitY, orientation);
                this.limitDirectionY.Normalize();
                // Called with a zero offset so it holds the raw twist of DefaultRotation in the
                // new frame.
                defaultTwist = GetTwist(defaultRotation, 0.0f);
            }
        }

 

        protected Quaternion orientation = Quaternion.Identity;
        protected Quaternion orientationInverse = Quaternion.Identity;

        public Vector3 BoneDirection
        {
            get { return boneDirection; }
            set
            {
                // boneOrientation rotates the X axis onto the bone, and boneDirectionY is the Y
                // axis carried along by it, the bone's reference up direction for twist.
                boneDirection = value;
                boneDirection.Normalize();
                boneOrientation = VectorMath.RotationBetween(
                    Vector3.UnitX, boneDirection);
                boneOrientation.Normalize();
                this.boneDirectionY = Vector3.Transform(Vector3.UnitY, boneOrientation);
                this.boneDirectionY.Normalize();
                defaultTwist = GetTwist(defaultRotation, 0.0f);
            }
        }

        protected Quaternion boneOrientation = Quaternion.Identity;
        protected Vector3 boneDirection = Vector3.UnitX;
        protected Vector3 boneDirectionY = Vector3.UnitY;

        protected Quaternion defaultRotation = Quaternion.Identity;

        public Quaternion DefaultRotation
        {
            get { return defaultRotation; }
            set { defaultRotation = value; 
                // GetTwist subtracts this value, so DefaultRotation itself reads as zero twist.
                defaultTwist = GetTwist(defaultRotation, 0.0f);
            }
        }

        protected float swing1SizeInDegrees = 180.0f;
        protected float swing1SizeInRadians;
        protected float swing1SizeSin;

        protected float swing2SizeInDegrees = 180.0f;
        protected float swing2SizeInRadians;
        protected float swing2SizeSin;

        protected float twistSizeInDegrees = 180.0f;
        protected float twistSizeInRadians;

        protected float defaultTwist;

        public float Swing1SizeInDegrees
        {
            get { return swing1SizeInDegrees; }
            set
            {
                swing1SizeInDegrees = value;
                OnChanged();
            }
        }

        public float Swing1SizeInRadians { get { return swing1SizeInRadians; } }

        public float Swing2SizeInDegrees
        {
            get { return swing2SizeInDegrees; }
            set
            {
                swing2SizeInDegrees = value;
                OnChanged();
            }
        }

        public float Swing2SizeInRadians { get { return swing2SizeInRadians; } }

        public float TwistSizeInDegrees
        {
            get { return twistSizeInDegrees; }
            set
            {
                twistSizeInDegrees = value;
                OnChanged();
            }
        }

        public float TwistSizeInRadians { get { return twistSizeInRadians; } }

        public SwingTwist Size
        {
            // All three components are radians taken from the caches OnChanged fills.
            get { return new SwingTwist(swing1SizeInRadians, swing2SizeInRadians, twistSizeInRadians); }

        }

        /// <summary>
        /// Runs after every degree setter; 90 degrees gives π/2 radians and a sine of 1. An
        /// override that skips this base call leaves Size and the radian getters stale.
        /// </summary>
        protected virtual void OnChanged()
        {
            swing1SizeInRadians = MathHelper.ToRadians(swing1SizeInDegrees);
            swing1SizeSin = (float)Math.Sin(swing1SizeInRadians);

            swing2SizeInRadians = MathHelper.ToRadians(swing2SizeInDegrees);
            swing2SizeSin = (float)Math.Sin(swing2SizeInRadians);

            twistSizeInRadians = MathHelper.ToRadians(twistSizeInDegrees);
        }

        public override string ToString()
        {
            EulerAngles123 angles = new EulerAngles123(this.Orientation);
            return "JointLimit " + angles.ToString();
        }

        /// <summary>
        /// Zero inside the range and |angle / maxAngle| outside it, so cost jumps from 0 to just
        /// over 1 at the limit; angle 1.5 with maxAngle 1.0 gives 1.5, and -0.5 gives 0.
        /// </summary>
        protected double GetCostOfRotation(double angle, double maxAngle)
        {
            if (Math.Abs(angle) > maxAngle)
            {
                return Math.Abs(angle / maxAngle) * 1.0;
            }
            return 0;
        }
        /// <summary>
        /// With max = π/2 (about 1.5708), an input of 2.0 becomes about 1.5690.
        /// </summary>
        protected float ClampRadians(float value, float max)
        {
            float result = value;
            result = Math.Min(result, max - AngleEpsilonInRadians);
            result = Math.Max(result, -max + AngleEpsilonInRadians);
            return result;
        }

        /// <summary>
        /// Returns the swing and twist of a given quaternion.
        /// </summary>
        /// <param name="localRotation">local rotation</param>
        public SwingTwist GetSwingTwist(Quaternion localRotation)
        {
            Quaternion swingQ = GetSwingQuaternion(localRotation);
            SwingTwist result = new SwingTwist(swingQ);
            result.Twist = GetTwist(localRotation);
            return result;
        }

        Quaternion GetSwingQuaternion(Quaternion localRotation)
        {
            // The inverse limit orientation expresses the rotated bone direction in the limit
            // frame, where the limit direction is X, so the swing is the rotation from X onto it.
            Vector3 direction = Vector3.Transform(
                this.boneDirection,
                this.orientationInverse * localRotation);
            Quaternion result = VectorMath.RotationBetween(Vector3.UnitX, direction);
            return result;
        }

        /// <summary>
        /// Returns the twist around the bone of a given quaternion.
        /// twist in radians between -Pi and Pi.
        /// </summary>
        /// <param name="localRotation">local rotation as quaternion</param>
        public float GetTwist(Quaternion localRotation)
        {
            return GetTwist(localRotation, this.defaultTwist);
        }

        /// <summary>
        /// Returns the swing. That is the rotation of the local Y.
        /// The returned value is a number between -Pi and Pi.
        /// </summary>
        /// <param name="localRotation">local rotation as quaternion</param>
        public float GetSwing(Quaternion localRotation)
        {
            Vector3 bone = Vector3.Transform(this.boneDirection,
                this.orientationInverse * localRotation);
            return VectorMath.AngleBetween3D(Vector3.UnitX, bone);
        }

        float GetTwist(Quaternion localRotation, float defaultTwist)
        {
            // The bone is swung straight from limitDirection onto its rotated direction with
            // limitDirectionY carried along as a twist-free reference; the angle from that
            // reference to the bone's actual rotated Y, measured around the bone, is the twist.
            Vector3 bone = Vector3.Transform(this.boneDirection, localRotation);
            bone.Normalize();
            Quaternion swing = VectorMath.RotationBetween(limitDirection, bone);
            Vector3 boneY = Vector3.Transform(this.limitDirectionY, swing);
            boneY.Normalize();
            Vector3 localBoneY = Vector3.Transform(
                this.boneDirectionY, localRotation);
            localBoneY.Normalize();
            float rotation = VectorMath.SignedAngleAroundAxis(boneY, localBoneY, bone);
            return rotation - defaultTwist;
        }


    }
}
