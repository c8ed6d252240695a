using System;
namespace calnoTro
{
	/// <summary>
	/// Double-precision 2-D vector; the | operator is the dot product.
	/// </summary>
	public struct Vector2d
	{
		public double X;
		public double Y;
		public static Vector2d Zero
		{
			get
			{
				return new Vector2d(0.0, 0.0);
			}
		}
		public static Vector2d UnitX
		{
			get
			{
				return new Vector2d(1.0, 0.0);
			}
		}
		public static Vector2d UnitY
		{
			get
			{
				return new Vector2d(0.0, 1.0);
			}
		}
		public double Length
		{
			get
			{
				return Math.Sqrt(this.X * this.X + this.Y * this.Y);
			}
		}
		public Vector2d(double x, double y)
		{
			this.X = x;
			this.Y = y;
		}
		/// <summary>
		/// Rotates counter-clockwise (from +X towards +Y) by the angle in radians, e.g. UnitX
		/// rotated by pi/2 gives UnitY.
		/// </summary>
		public Vector2d Rotate(double angle)
		{
			double cos = Math.Cos(angle);
			double sin = Math.Sin(angle);
			return new Vector2d(this.X * cos - this.Y * sin, this.X * sin + this.Y * cos);
		}
		/// <summary>
		/// Rounds each component to the nearest integer with Math.Round (halves go to the even
		/// neighbour).
		/// </summary>
		public Point2d Round()
		{
			return new Point2d((int)Math.Round(this.X), (int)Math.Round(this.Y));
		}
		public static double operator |(Vector2d left, Vector2d right)
		{
			return left.X * right.X + left.Y * right.Y;
		}
		public static Vector2d operator +(Vector2d left, Vector2d right)
		{
			return new Vector2d(left.X + right.X, left.Y + right.Y);
		}
		public static Vector2d operator -(Vector2d left, Vector2d right)
		{
			return new Vector2d(left.X - right.X, left.Y - right.Y);
		}
		public static Vector2d operator *(double scale, Vector2d vector)
		{
			return new Vector2d(scale * vector.X, scale * vector.Y);
		}
	}
}
