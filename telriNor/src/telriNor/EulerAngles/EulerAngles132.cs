/*
 * Stores a rotation as three angles for the 1-3-2 axis sequence and converts it to and from an XNA
 * Quaternion. The struct only holds an Angles value. Every conversion and its text form go through
 * one static EulerConverter configured for this sequence. Constructors and CreateFrom fill Angles
 * from that converter, and ToQuaternion and ToString read Angles back through the same converter.
 */
using System.Linq;
using Microsoft.Xna.Framework;

namespace telriNor.EulerAngles
{
    /// <summary>
    /// Fixed angle in 132 order.
    /// </summary>
    public struct EulerAngles132
    {
        /// <summary>
        /// Built once for the type and shared by every instance, with the axis sequence 1, 3, 2 and
        /// an index map whose entries differ from sequence to sequence; editing one entry changes
        /// the angles that every 132 conversion produces.
        /// </summary>
        static readonly EulerConverter engine = new EulerConverter(1, 3, 2, new EulerConverter.MatrixIndexMap { FirstAtanY = -32, FirstAtanX = 22, SinIndex = 12, SecondAtanY = -13, SecondAtanX = 11, GimbalAtanY = 31, GimbalAtanX = 33 });

        public Angles Angles;

        /// <summary>
        /// Arguments follow the 132 sequence rather than x-y-z order: new EulerAngles132(0.1f,
        /// 0.2f, 0.3f) stores RX = 0.1, RZ = 0.2 and RY = 0.3.
        /// </summary>
        public EulerAngles132(float rx, float rz, float ry)
        {
            Angles.RX = rx;
            Angles.RY = ry;
            Angles.RZ = rz;
        }

        public EulerAngles132(Quaternion q)
        {
            // A struct constructor may pass this as an out argument, so the converter's output
            // becomes the whole value.
            CreateFrom(ref q, out this);
        }

        /// <summary>
        /// The axis properties read and write the public Angles field, so a change made through
        /// either path shows in both; on a copy of the struct, setting them leaves the original
        /// unchanged.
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

        public void ToQuaternion(out Quaternion q) {
            engine.ToQuaternion(ref Angles, out q);
        }

        public override string ToString()
        {
            return engine.FormatAngles(ref Angles);
        }

        /// <summary>
        /// Create the 132 Euler angles from a unit quaternion
        /// </summary>
        /// <param name="q">Unit quaternion as input</param>
        /// <returns>EulerAngles132 object</returns>
        public static EulerAngles132 CreateFrom(Quaternion q) {
            EulerAngles132 angles;
            CreateFrom(ref q, out angles);
            return angles;
        }

        /// <summary>
        /// Create the 132 Euler angles from a unit quaternion
        /// </summary>
        /// <param name="q">Unit quaternion as input</param>
        /// <param name="ea">output: EulerAngles132 object</param>
        public static void CreateFrom(ref Quaternion q, out EulerAngles132 ea) {
            engine.ToEulerAngles(ref q, out ea.Angles);
        }
    }
}
