using System;
namespace calnoTro
{
	/// <summary>
	/// Weighted least-squares regression fits.
	/// </summary>
	public static class LeastSquareRoot
	{
		/// <summary>
		/// Slopes of the fitted plane z = CoeffX * x + CoeffY * y + c.
		/// </summary>
		public struct Regression3dZ
		{
			public double CoeffX;
			public double CoeffY;
		}
		/// <summary>
		/// Fits the plane z = CoeffX * x + CoeffY * y + c to the first count points, minimising the
		/// weighted sum of squared Z residuals. Null weights count every point as 1. When the X/Y
		/// positions do not span a plane (fewer than three points off one line, or a zero weight
		/// sum) the slopes are undefined and both coefficients are NaN.
		/// </summary>
		public static LeastSquareRoot.Regression3dZ ApplyFor3dZ(Vector3d[] points, double[] weights, int count)
		{
			if (points == null)
			{
				throw new ArgumentNullException("points");
			}
			if (count < 0 || count > points.Length || (weights != null && count > weights.Length))
			{
				throw new ArgumentOutOfRangeException("count");
			}
			double weightSum = 0.0;
			Vector3d mean = Vector3d.Zero;
			for (int i = 0; i < count; i++)
			{
				double weight = (weights != null) ? weights[i] : 1.0;
				weightSum += weight;
				mean += points[i] * weight;
			}
			mean /= weightSum;
			// Sums over centred coordinates, so the constant c drops out of the normal equations.
			double sxx = 0.0;
			double sxy = 0.0;
			double syy = 0.0;
			double sxz = 0.0;
			double syz = 0.0;
			for (int i = 0; i < count; i++)
			{
				double weight = (weights != null) ? weights[i] : 1.0;
				Vector3d d = points[i] - mean;
				sxx += weight * d.X * d.X;
				sxy += weight * d.X * d.Y;
				syy += weight * d.Y * d.Y;
				sxz += weight * d.X * d.Z;
				syz += weight * d.Y * d.Z;
			}
			// Normal equations [sxx sxy; sxy syy] [a; b] = [sxz; syz], solved by Cramer's rule.
			// A determinant that is zero relative to its terms means collinear X/Y positions.
			double determinant = sxx * syy - sxy * sxy;
			LeastSquareRoot.Regression3dZ result = default(LeastSquareRoot.Regression3dZ);
			if (!(determinant > 1E-12 * sxx * syy))
			{
				result.CoeffX = double.NaN;
				result.CoeffY = double.NaN;
				return result;
			}
			result.CoeffX = (sxz * syy - syz * sxy) / determinant;
			result.CoeffY = (syz * sxx - sxz * sxy) / determinant;
			return result;
		}
	}
}
