using System.Linq;
using Microsoft.Xna.Framework;

namespace telriNor.EulerAngles
{
    /// <summary>
    /// Fixed angle in 213 order.
    /// </summary>
    public struct EulerAngles213
    {
        /// <summary>
        /// Created once per type with the axis sequence 2, 1, 3 and this sequence's index map; all
        /// EulerAngles213 values depend on these entries.
        /// </summary>
        static readonly EulerConverter engine = new EulerConverter(2, 1, 3, new EulerConverter.MatrixIndexMap { FirstAtanY = -13, FirstAtanX = 33, SinIndex = 23, SecondAtanY = -21, SecondAtanX = 22, GimbalAtanY = 12, GimbalAtanX = 11 });

        public Angles Angles;

        /// <summary>
        /// Parameters come in 213 order, not x-y-z: new EulerAngles213(0.1f, 0.2f, 0.3f) yields RY
        /// = 0.1, RX = 0.2, RZ = 0.3.
        /// </summary>
        public EulerAngles213(float ry, float rx, float rz)
        {
            Angles.RX = rx;
            Angles.RY = ry;
            Angles.RZ = rz;
        }

        public EulerAngles213(Quaternion q)
        {
            CreateFrom(ref q, out this);
        }

        /// <summary>
        /// Each accessor passes straight through to Angles, and the RXDegrees, RYDegrees and
        /// RZDegrees properties do the same for the degree values, so both unit views stay in step.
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

        public Quaternion ToQuaternion()	{
            Quaternion q;
            ToQuaternion(out q);
            return q;
        }

        public void ToQuaternion(out Quaternion q)	{
            // Passing Angles by ref hands the converter this instance's stored angles without
            // wrapping them in a new value.
            engine.ToQuaternion(ref Angles, out q);
        }

        public override string ToString()
        {
            return engine.FormatAngles(ref Angles);
        }

        /// <summary>
        /// Create the 213 Euler angles from a unit quaternion
        /// </summary>
        /// <param name="q">Unit quaternion as input</param>
        /// <returns>EulerAngles213 object</returns>
        public static EulerAngles213 CreateFrom(Quaternion q) {
            EulerAngles213 angles;
            CreateFrom(ref q, out angles);
            return angles;
        }

        /// <summary>
        /// Create the 213 Euler angles from a unit quaternion
        /// </summary>
        /// <param name="q">Unit quaternion as input</param>
        /// <param name="ea">output: EulerAngles213 object</param>
        public static void CreateFrom(ref Quaternion q, out EulerAngles213 ea) {
			// Filling only ea.Angles is enough to assign ea, because Angles is the struct's single
			// instance field.
			engine.ToEulerAngles(ref q, out ea.Angles);
        }
    }
}
