using System;
namespace calnoTro
{
	/// <summary>
	/// Double-precision 3-D vector with mutable components; the | operator is the dot product.
	/// </summary>
	public struct Vector3d
	{
		public double X;
		public double Y;
		public double Z;
		public static Vector3d Zero
		{
			get
			{
				return new Vector3d(0.0, 0.0, 0.0);
			}
		}
		public Vector3d(double x, double y, double z)
		{
			this.X = x;
			this.Y = y;
			this.Z = z;
		}
		/// <summary>
		/// Returns a unit vector in the same direction and leaves this one unchanged. A zero vector
		/// has no direction and gives NaN components.
		/// </summary>
		public Vector3d Normalize()
		{
			return this / Math.Sqrt(this | this);
		}
		/// <summary>
		/// Angle between the two directions in degrees, from 0 to 180. If either vector is zero
		/// (or NaN) the angle is undefined and NaN is returned, so every comparison with it is
		/// false.
		/// </summary>
		public double AngleInDegrees(Vector3d other)
		{
			double cos = (this | other) / Math.Sqrt((this | this) * (other | other));
			// Rounding can push the cosine of (anti)parallel vectors just past 1 in magnitude.
			if (cos > 1.0)
			{
				cos = 1.0;
			}
			else if (cos < -1.0)
			{
				cos = -1.0;
			}
			return Math.Acos(cos) * 180.0 / Math.PI;
		}
		public static double operator |(Vector3d left, Vector3d right)
		{
			return left.X * right.X + left.Y * right.Y + left.Z * right.Z;
		}
		public static Vector3d operator +(Vector3d left, Vector3d right)
		{
			return new Vector3d(left.X + right.X, left.Y + right.Y, left.Z + right.Z);
		}
		public static Vector3d operator -(Vector3d left, Vector3d right)
		{
			return new Vector3d(left.X - right.X, left.Y - right.Y, left.Z - right.Z);
		}
		public static Vector3d operator *(Vector3d vector, double scale)
		{
			return new Vector3d(vector.X * scale, vector.Y * scale, vector.Z * scale);
		}
		public static Vector3d operator *(double scale, Vector3d vector)
		{
			return new Vector3d(scale * vector.X, scale * vector.Y, scale * vector.Z);
		}
		public static Vector3d operator /(Vector3d vector, double divisor)
		{
			return new Vector3d(vector.X / divisor, vector.Y / divisor, vector.Z / divisor);
		}
	}
}
