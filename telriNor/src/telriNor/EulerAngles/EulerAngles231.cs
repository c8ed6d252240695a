using System.Linq;
using Microsoft.Xna.Framework;

namespace telriNor.EulerAngles
{
    /// <summary>
    /// Fixed angle in 231 order
    /// </summary>
    public struct EulerAngles231
    {
        /// <summary>
        /// Set up once for the type with the axis sequence 2, 3, 1 and the index map for that
        /// sequence; changing any entry alters every conversion in this struct.
        /// </summary>
        static readonly EulerConverter engine = new EulerConverter(2, 3, 1, new EulerConverter.MatrixIndexMap { FirstAtanY = 31, FirstAtanX = 11, SinIndex = -21, SecondAtanY = 23, SecondAtanX = 22, GimbalAtanY = -32, GimbalAtanX = 33 });

        public Angles Angles;

        /// <summary>
        /// Argument order follows the 231 sequence: new EulerAngles231(0.1f, 0.2f, 0.3f) sets RY =
        /// 0.1, RZ = 0.2, RX = 0.3.
        /// </summary>
        public EulerAngles231( float ry, float rz, float rx)
        {
            Angles.RX = rx;
            Angles.RY = ry;
            Angles.RZ = rz;
        }

        public EulerAngles231(Quaternion q)
        {
            // Assigning this through an out argument lets the converter's result replace the whole
            // struct value.
            CreateFrom(ref q, out this);
        }


        public float RX
        {
            get { return Angles.RX; }
            set { Angles.RX = value; }
        }
        public float RY
        {
            get { return Angles.RY; }
            set { Angles.RY = value; }
        }
        public float RZ
        {
            get { return Angles.RZ; }
            set { Angles.RZ = value; }
        }

        // Degree-based properties
        public float RXDegrees { get { return Angles.RXDegrees; } set { Angles.RXDegrees = value; } }
        public float RYDegrees { get { return Angles.RYDegrees; } set { Angles.RYDegrees = value; } }
        public float RZDegrees { get { return Angles.RZDegrees; } set { Angles.RZDegrees = value; } }

        public Quaternion ToQuaternion()	{
            Quaternion q;
            ToQuaternion(out q);
            return q;
        }

        public void ToQuaternion(out Quaternion q)	{
            // The converter reads the stored angles by reference and writes the quaternion
            // straight into q.
            engine.ToQuaternion(ref Angles, out q);
        }

        public override string ToString()
        {
            // The text layout is whatever the shared converter produces for these angles.
            return engine.FormatAngles(ref Angles);
        }

        /// <summary>
        /// Create the 231 Euler angles from a unit quaternion
        /// </summary>
        /// <param name="q">Unit quaternion as input</param>
        /// <returns>EulerAngles231 object</returns>
        public static EulerAngles231 CreateFrom(Quaternion q) {
            EulerAngles231 angles;
            CreateFrom(ref q, out angles);
            return angles;
        }

        /// <summary>
        /// Create the 231 Euler angles from a unit quaternion
        /// </summary>
        /// <param name="q">Unit quaternion as input</param>
        /// <param name="ea">output: EulerAngles231 object</param>
        public static void CreateFrom(ref Quaternion q, out EulerAngles231 ea) {
            engine.ToEulerAngles(ref q, out ea.Angles);
        }
    }
}
