using System.Linq;
using Microsoft.Xna.Framework;

namespace telriNor.EulerAngles
{
    /// <summary>
    /// Classic Euler angles in the 312 order.
    /// </summary>
    public struct EulerAngles312
    {
        /// <summary>
        /// Built once and shared by every EulerAngles312, using the axis sequence 3, 1, 2 and that
        /// sequence's index map.
        /// </summary>
        static readonly EulerConverter engine = new EulerConverter(3, 1, 2, new EulerConverter.MatrixIndexMap { FirstAtanY = 12, FirstAtanX = 22, SinIndex = -32, SecondAtanY = 31, SecondAtanX = 33, GimbalAtanY = -13, GimbalAtanX = 11 });

        public Angles Angles;

        /// <summary>
        /// Arguments follow the 312 sequence rather than x-y-z: new EulerAngles312(0.1f, 0.2f,
        /// 0.3f) stores RZ = 0.1, RX = 0.2 and RY = 0.3.
        /// </summary>
        public EulerAngles312(float rz, float rx, float ry)
        {
            Angles.RX = rx;
            Angles.RY = ry;
            Angles.RZ = rz;
        }

        public EulerAngles312(Quaternion q)
        {
            CreateFrom(ref q, out this);
        }

        /// <summary>
        /// These accessors and the degree properties both work on the public Angles field, so a
        /// value written through one is read back through the others.
        /// </summary>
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

        /// <summary>
        /// Convenience overload that returns the quaternion; the out overload does the conversion.
        /// </summary>
        public Quaternion ToQuaternion()	{
            Quaternion q;
            ToQuaternion(out q);
            return q;
        }

        public void ToQuaternion(out Quaternion q) {
            engine.ToQuaternion(ref Angles, out q);
        }

        public override string ToString()
        {
            return engine.FormatAngles(ref Angles);
        }

        /// <summary>
        /// Create the 312 Euler angles from a unit quaternion
        /// </summary>
        /// <param name="q">Unit quaternion as input</param>
        /// <returns>EulerAngles312 object</returns>
        public static EulerAngles312 CreateFrom(Quaternion q) {
            // Wraps the ref/out overload so callers can pass a quaternion by value and get the
            // angles back as a return value.
            EulerAngles312 angles;
            CreateFrom(ref q, out angles);
            return angles;
        }

        /// <summary>
        /// Create the 312 Euler angles from a unit quaternion
        /// </summary>
        /// <param name="q">Unit quaternion as input</param>
        /// <param name="ea">output: EulerAngles312 object</param>
        public static void CreateFrom(ref Quaternion q, out EulerAngles312 ea) {
            engine.ToEulerAngles(ref q, out ea.Angles);
        }
    }
}
