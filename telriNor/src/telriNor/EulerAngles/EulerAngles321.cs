using System.Linq;
using Microsoft.Xna.Framework;

namespace telriNor.EulerAngles
{
    /// <summary>
    /// Fixed angle in 321 order
    /// </summary>
    public struct EulerAngles321
    {
        /// <summary>
        /// Created once for the type with the axis sequence 3, 2, 1 and the index map that belongs
        /// to this sequence; all 321 conversions depend on these entries.
        /// </summary>
        static readonly EulerConverter engine = new EulerConverter(3, 2, 1, new EulerConverter.MatrixIndexMap { FirstAtanY = -21, FirstAtanX = 11, SinIndex = 31, SecondAtanY = -32, SecondAtanX = 33, GimbalAtanY = 23, GimbalAtanX = 22 });

        public Angles Angles;

        /// <summary>
        /// Parameters come in 321 order, the reverse of x-y-z: new EulerAngles321(0.1f, 0.2f, 0.3f)
        /// gives RZ = 0.1, RY = 0.2, RX = 0.3.
        /// </summary>
        public EulerAngles321(float rz, float ry, float rx)
        {
            Angles.RX = rx;
            Angles.RY = ry;
            Angles.RZ = rz;
        }

        public EulerAngles321(Quaternion q)
        {
            // The out argument lets the converter overwrite the entire struct, which a struct
            // constructor is allowed to do.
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

        public void ToQuaternion(out Quaternion q) {
            // Angles is passed by ref, so the converter works from this instance's own stored
            // angles.
            engine.ToQuaternion(ref Angles, out q);
        }

        public override string ToString()
        {
            return engine.FormatAngles(ref Angles);
        }

        /// <summary>
        /// Create the 321 Euler angles from a unit quaternion
        /// </summary>
        /// <param name="q">Unit quaternion as input</param>
        /// <returns>EulerAngles321 object</returns>
        public static EulerAngles321 CreateFrom(Quaternion q) {
            EulerAngles321 angles;
            CreateFrom(ref q, out angles);
            return angles;
        }

        /// <summary>
        /// Create the 321 Euler angles from a unit quaternion
        /// </summary>
        /// <param name="q">Unit quaternion as input</param>
        /// <param name="ea">output: EulerAngles321 object</param>
        public static void CreateFrom(ref Quaternion q, out EulerAngles321 ea) {
            // Assigning ea.Angles satisfies the out requirement for ea, because Angles is the only
            // instance field.
            engine.ToEulerAngles(ref q, out ea.Angles);
        }
    }
}
