using Microsoft.Xna.Framework;
using System;
using Angles = telriNor.EulerAngles.Angles;

// Converting Euler angles to quaternions and backwards.
// The order of the rotation axes is given to the constructor, and the
// matrix elements used to extract the angles are given with the
// parameter struct MatrixIndexMap.
internal sealed class EulerConverter
{
    /// <summary>
    /// Indexed by zero-based axis (0 = X, 1 = Y, 2 = Z), the same values that AxisOrder holds.
    /// </summary>
    static readonly String[] EulerAngleLabel = {"X", "Y", "Z"};

    /// <summary>
    /// Same axis indexing as EulerAngleLabel.
    /// </summary>
    static readonly Vector3[] UnitVectors = {Vector3.UnitX, Vector3.UnitY, Vector3.UnitZ};

    // Matrix element indices as row * 10 + column.
    // A negative index inverts the sign of the element.
    public struct MatrixIndexMap
    {
        public int FirstAtanY;
        public int FirstAtanX;
        public int SinIndex;
        public int SecondAtanY;
        public int SecondAtanX;
        public int GimbalAtanY;
        public int GimbalAtanX;
    }

    /// <summary>
    /// Zero-based axes in rotation order. Position 0 is the first angle, and each entry is the axis
    /// it rotates about.
    /// </summary>
    readonly int[] AxisOrder;

    readonly MatrixIndexMap data;

    // Axis order: 1-X, 2-Y, 3-Z; the three axes must be different.
    public EulerConverter(int first, int second, int third, MatrixIndexMap args)
    {
        // Together these checks force a permutation of 1..3. Any other value would index past
        // UnitVectors and EulerAngleLabel.
        if (first < 1 || first > 3)
            throw new ArgumentOutOfRangeException("Izbira osi pri zaporedju osi za pretvorbo je 1 do 3.");
        if (second < 1 || second > 3 || second == first)
            throw new ArgumentOutOfRangeException("Izbira osi pri zaporedju osi za pretvorbo je 1 do 3. Prva in druga os ne smeta biti enaki.");
        if (third < 1 || third > 3 || third == second || third == first)
            throw new ArgumentOutOfRangeException("Izbira osi pri zaporedju osi za pretvorbo je 1 do 3. Prva, druga in tretja os morajo biti razlicne.");
        this.data = args;
        // Converts the 1-based constructor arguments to 0-based array indices.
        this.AxisOrder = new int[3] { first - 1, second - 1, third - 1 };
    }

    // Get string representation of Euler angles.
    public string FormatAngles(ref Angles eangles)
    {
        return String.Format("{0}={1}, {2}={3}, {4}={5}",
            this.EAngleAxisLabel(0), this.GetEAngleDegree(ref eangles, 0),
            this.EAngleAxisLabel(1), this.GetEAngleDegree(ref eangles, 1),
            this.EAngleAxisLabel(2), this.GetEAngleDegree(ref eangles, 2)); 
    }

    // Converts Euler angles to quaternions.
    public void ToQuaternion(ref Angles eangles, out Quaternion outvalue)
    {
        // The product starts with the third axis, then multiplies in the second and then the
        // first. Reordering changes the result whenever two or more angles are non-zero.
        outvalue = Quaternion.CreateFromAxisAngle(UnitVectors[AxisOrder[2]], this.GetEAngleRadians(ref eangles, 2));
        Quaternion qang;
        Quaternion.CreateFromAxisAngle(UnitVectors[this.AxisOrder[1]], this.GetEAngleRadians(ref eangles, 1), out qang);
        Quaternion.Multiply(ref outvalue, ref qang, out outvalue);
        Quaternion.CreateFromAxisAngle(UnitVectors[this.AxisOrder[0]], this.GetEAngleRadians(ref eangles, 0), out qang);
        Quaternion.Multiply(ref outvalue, ref qang, out outvalue);
        // Removes the small length drift left by the two float multiplications.
        outvalue.Normalize();
    }

    // Converts quaternions to euler angles.
    public void ToEulerAngles(ref Quaternion quater, out Angles outvalue)
    {
        outvalue = new Angles();
        Matrix m;
        Matrix.CreateFromQuaternion(ref quater, out m);
        // The sine of the middle angle, taken from the matrix element that SinIndex names.
        float quatproj = this.ComponentElement(ref m, this.data.SinIndex);
        // IsNearGimbalLock is true near gimbal lock. There the first and third axes coincide and only their
        // combination is determined, so the first angle is fixed at 0.
        if (this.IsNearGimbalLock(quatproj))
        {
            this.SizeEAngle(ref outvalue, 0, 0);
            // Here quatproj has magnitude above 0.99999, so Math.Sign returns +1 or -1, never 0.
            this.SizeEAngle(ref outvalue, 1, (float)Math.Sign(quatproj) * ((float)Math.PI / 2));
            this.SizeEAngle(ref outvalue, 2, this.ArcTangent(ref m, this.data.GimbalAtanY, this.data.GimbalAtanX));
        }
        else
        {
            this.SizeEAngle(ref outvalue, 0, this.ArcTangent(ref m, this.data.FirstAtanY, this.data.FirstAtanX));
            // Math.Asin limits the middle angle to [-pi/2, pi/2].
            this.SizeEAngle(ref outvalue, 1, (float)Math.Asin(quatproj));
            this.SizeEAngle(ref outvalue, 2, this.ArcTangent(ref m, this.data.SecondAtanY, this.data.SecondAtanX));
        }
    }
    
    // Arc tangent by index of matrix elements. If the index is negative,
    // the sign of the element is inverted.
    private float ArcTangent(ref Matrix m, int index1, int index2)
    {
        float val1 = this.ComponentElement(ref m, index1);
        float val2 = this.ComponentElement(ref m, index2);
        return (float)Math.Atan2(val1, val2);
    }
    
    private float ComponentElement(ref Matrix m, int index)
    {
        // A negated index returns the negated element. Any index other than 11..44 with a column
        // of 1..4 throws.
        if (index < 0)
            return -(this.ComponentElement(ref m, -index));
        switch (index)
        {
            case 11: return m.M11;
            case 12: return m.M12;
            case 13: return m.M13;
            case 14: return m.M14;
            case 21: return m.M21;
            case 22: return m.M22;
            case 23: return m.M23;
            case 24: return m.M24;
            case 31: return m.M31;
            case 32: return m.M32;
            case 33: return m.M33;
            case 34: return m.M34;
            case 41: return m.M41;
            case 42: return m.M42;
            case 43: return m.M43;
            case 44: return m.M44;
        }
        throw new ArgumentOutOfRangeException("Error in class EulerAngleController, method ComponentElement: provided angle index not in the valid box.");
    }

    /// <summary>
    /// The index is a position in the rotation order, and AxisOrder maps it to the X/Y/Z field. The
    /// stored value is used as radians.
    /// </summary>
    private float GetEAngleRadians(ref Angles eangles, int index)
    {
        return ReadFromEAngles(ref eangles, AxisOrder[index]);
    }

    private float GetEAngleDegree(ref Angles eangles, int index)
    {
        return MathHelper.ToDegrees(this.GetEAngleRadians(ref eangles, index));
    }

    private static float ReadFromEAngles(ref Angles e, int angle)
    {
        switch (angle)
        {
            case 0: return e.RX;
            case 1: return e.RY;
            case 2: return e.RZ;
        }
        throw new ArgumentOutOfRangeException("Error in class EulerAngleController, private method ReadFromEAngles: angle for Euler angles is not in the valid box.");
    }

    private static void WriteToEAngles(ref Angles e, int angle, float value)
    {
        switch (angle)
        {
            case 0:
                e.RX = value; 
                break;
            case 1: 
                e.RY = value;
                break;
            case 2:
                e.RZ = value;
                break;
            default:
                throw new ArgumentOutOfRangeException("Error in class EulerAngleController, private method WriteToEAngles: angle for Euler angles is not in the valid box.");
        }
    }

    // Detects sine values too close to +-1 for a stable Math.Asin result.
    private bool IsNearGimbalLock(double sinevalue)
    {
        // 0.99999 means the middle angle is within about 0.0045 rad (about 0.26 degrees) of +-90
        // degrees.
        return Math.Abs(sinevalue) > 0.99999;
    }

    // Submit angle at Euler angle index of value.
    private void SizeEAngle(ref Angles eangles, int index, float value)
    {
        // The index is a position in the rotation order, not an axis.
        WriteToEAngles(ref eangles, this.AxisOrder[index], value);
    }

    // Return the axis label of the Euler angle at the index.
    private string EAngleAxisLabel(int index)
    {
        return EulerAngleLabel[this.AxisOrder[index]];
    }
}
