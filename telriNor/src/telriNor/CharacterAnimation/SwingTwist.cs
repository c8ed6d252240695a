/*
 * Splits a rotation into a swing, the direction the rotated X axis ends up pointing, and a signed
 * twist about that direction, and can rebuild a quaternion from those angles. Angles are in
 * radians; only ToString converts them to degrees.
 */
using System;
using Microsoft.Xna.Framework;

namespace telriNor.CharacterAnimation
{
    /// <summary>
    /// http://developer.nps.edu/publication/docs/Hollerbach/2000/Ki09.pdf
    /// </summary>
    public struct SwingTwist
    {
        /// <summary>
        /// Swing1 is the X-Z plane angle and Swing2 the X-Y plane angle of the swung X axis, and
        /// Swing is its total angle away from X.
        /// </summary>
        public float Swing, Swing1, Swing2;
        public float Twist;

        public SwingTwist(float swing1, float swing2, float twist)
        {
            // With no quaternion to measure, the total swing is taken as the larger of the two
            // plane angles.
            Swing = Math.Max(swing1, swing2);
            Swing1 = swing1;
            Swing2 = swing2;
            Twist = twist;
        }

        public SwingTwist(Quaternion q)
        {
            Vector3 childDirWorld = Vector3.Transform(Vector3.UnitX, q);
            //get swing latitude and longitude
            Swing2 = (float)Math.Atan2(childDirWorld.Y, childDirWorld.X);
            Swing1 = (float)Math.Atan2(childDirWorld.Z, childDirWorld.X);

            //get swing angle
            Swing = VectorMath.AngleBetween3D(Vector3.UnitX, childDirWorld);

            //get twist angle
            Quaternion swingq = VectorMath.RotationBetween(Vector3.UnitX, childDirWorld);
            // Removing the swing leaves the rotation about the swung axis, and 2·acos(W) turns it
            // into an angle between 0 and 2π.
            Quaternion qu = q * Quaternion.Inverse(swingq);
            qu.Normalize();
            Twist = 2f * (float)Math.Acos(qu.W);
            if (Twist > 0) {
                Vector3 axis = new Vector3(qu.X, qu.Y, qu.Z);
                float length = axis.Length();
                if (length > VectorMath.Epsilon) {
                    axis.Normalize();
                    // Unit vectors are more than 1 apart exactly when the angle between them
                    // exceeds 60 degrees, for example 2 when they are opposite; the twist is then
                    // reported as negative.
                    float axisToChildDirLength = (axis - childDirWorld).Length();
                    if (axisToChildDirLength > 1f) {
                        axis = -axis;
                        Twist = -Twist;
                    }
                }
            }
        }

        public Quaternion ToQuaternion()
        {
            // The swung direction is built from the sines of the plane angles, and X becomes
            // sqrt(1 - len²) through cos(asin). With Swing2 = 30° and Swing1 = 0 this gives
            // (0.866, 0.5, 0), a unit vector. The Swing field is not read.
            Vector3 axis = new Vector3(0f,
                                       (float)Math.Sin(Swing2),
                                       (float)Math.Sin(Swing1)
                                       );
            float length = axis.Length();
            axis.X = (float)Math.Cos(Math.Asin(Math.Min(length, 1f)));

            Quaternion swing = VectorMath.RotationBetween(Vector3.UnitX, axis);
            Vector3 swingAxis = Vector3.Transform(Vector3.UnitX, swing);
            swingAxis.Normalize();

            Quaternion twistq = Quaternion.CreateFromAxisAngle(swingAxis, Twist);
            twistq.Normalize();
            // Twist is placed on the left of swing, the same order in which the constructor
            // separated them.
            return twistq * swing;
        }

        public override string ToString()
        {
            return string.Format("[Swing:{0},Swing1:{1},Swing2:{2},Twist:{3}]",
                MathHelper.ToDegrees(Swing),
                MathHelper.ToDegrees(Swing1),
                MathHelper.ToDegrees(Swing2),
                MathHelper.ToDegrees(Twist));
        }
    }
}
