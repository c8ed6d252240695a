/*
 * Fits an oriented rectangle to weighted 2D points by trying a fan of rotation angles. For each
 * angle, the points are binned along the rotated axes into histograms spread over the points'
 * unrotated bounding range. GetOptimum then finds, per angle and axis, the heaviest bin on each
 * side of a central excluded band. The angle with the highest summed peaks wins, and its peak bins
 * set the rectangle's sides and center.
 */
using System;
namespace calnoTro
{
	public static class Rectangulator
	{
		private struct OptimumInfo
		{
			public int[] MinValueForAngle;
			public int[] MaxValueForAngle;
			public int[] IndexOfMinValueForAngle;
			public int[] IndexOfMaxValueForAngle;
			public OptimumInfo(int angleDiscretsCount)
			{
				this.MinValueForAngle = new int[angleDiscretsCount];
				this.MaxValueForAngle = new int[angleDiscretsCount];
				this.IndexOfMinValueForAngle = new int[angleDiscretsCount];
				this.IndexOfMaxValueForAngle = new int[angleDiscretsCount];
			}
		}
		private struct Range
		{
			public double MinX;
			public double MaxX;
			public double MinY;
			public double MaxY;
		}
		public struct Rectangle2d
		{
			public Vector2d Center;
			public Vector2d HorizontalAxis;
			public double HorizontalHalfSize;
			public Vector2d VerticalAxis;
			public double VerticalHalfSize;
		}
		public static Rectangulator.Rectangle2d ApplyFor2d(Vector2d[] points, int[] weights, int horizontalDiscretsCount, int verticalDiscretsCount, int angleDeltaInDegrees, int angleStep, double minHorizontalHalfSize, double minVerticalHalfSize)
		{
			Rectangulator.Range range = Rectangulator.GetRange(points);
			// Angles run from -angleDeltaInDegrees to +angleDeltaInDegrees in angleStep steps, so
			// a delta of 10 and a step of 5 give 5 angles: -10, -5, 0, 5 and 10 degrees.
			int angleCount = angleDeltaInDegrees * 2 / angleStep + 1;
			// One extra bin is needed because rounding a value at the range maximum yields index
			// discretsCount.
			int[,] horizontalHistogram = new int[angleCount, horizontalDiscretsCount + 1];
			int[,] verticalHistogram = new int[angleCount, verticalDiscretsCount + 1];
			double horizontalStep = (range.MaxX - range.MinX) / horizontalDiscretsCount;
			double verticalStep = (range.MaxY - range.MinY) / verticalDiscretsCount;
			// The left zone is the bins up to the min index and the right zone the bins from the
			// max index on; with MinX -2, step 0.25 and half size 0.5 these indexes are 6 and 10.
			int horizontalIndexMin = (int)((-minHorizontalHalfSize - range.MinX) / horizontalStep);
			int horizontalIndexMax = (int)((minHorizontalHalfSize - range.MinX) / horizontalStep);
			int verticalIndexMin = (int)((-minVerticalHalfSize - range.MinY) / verticalStep);
			int verticalIndexMax = (int)((minVerticalHalfSize - range.MinY) / verticalStep);
			for (int i = 0; i < angleCount; i++)
			{
				double angle = (i * angleStep - angleDeltaInDegrees) * Math.PI / 180.0;
				Vector2d horizontalAxis = Vector2d.UnitX.Rotate(angle);
				Vector2d verticalAxis = Vector2d.UnitY.Rotate(angle);
				for (int j = 0; j < points.Length; j++)
				{
					Vector2d point = points[j];
					// A null weights array counts each point once.
					int weight = (weights != null) ? weights[j] : 1;
					// The value is offset by MinX, divided by the step and rounded; indexes
					// outside 0 to discretsCount are dropped rather than clamped.
					int horizontalIndex = (int)Math.Round(((point | horizontalAxis) - range.MinX) / horizontalStep);
					if (horizontalIndex >= 0 && horizontalIndex <= horizontalDiscretsCount)
					{
						horizontalHistogram[i, horizontalIndex] += weight;
					}
					int verticalIndex = (int)Math.Round(((point | verticalAxis) - range.MinY) / verticalStep);
					if (verticalIndex >= 0 && verticalIndex <= verticalDiscretsCount)
					{
						verticalHistogram[i, verticalIndex] += weight;
					}
				}
			}
			Rectangulator.OptimumInfo horizontalOptimum = Rectangulator.GetOptimum(horizontalHistogram, horizontalIndexMin, horizontalIndexMax);
			Rectangulator.OptimumInfo verticalOptimum = Rectangulator.GetOptimum(verticalHistogram, verticalIndexMin, verticalIndexMax);
			double bestScore = 0.0;
			int bestAngleIndex = 0;
			for (int i = 0; i < angleCount; i++)
			{
				// MinValueForAngle holds a negated peak, so subtracting it adds the right-zone
				// weight, and the score is the sum of four peak weights.
				int score = horizontalOptimum.MaxValueForAngle[i] - horizontalOptimum.MinValueForAngle[i] + verticalOptimum.MaxValueForAngle[i] - verticalOptimum.MinValueForAngle[i];
				// The strict comparison keeps the first best angle on ties, and an all-zero score
				// leaves index 0, the most negative angle.
				if (score > bestScore)
				{
					bestScore = score;
					bestAngleIndex = i;
				}
			}
			double bestAngle = (bestAngleIndex * angleStep - angleDeltaInDegrees) * Math.PI / 180.0;
			Rectangulator.Rectangle2d result = default(Rectangulator.Rectangle2d);
			result.HorizontalAxis = Vector2d.UnitX.Rotate(bestAngle);
			result.VerticalAxis = Vector2d.UnitY.Rotate(bestAngle);
			// The right peak index minus the left peak index gives the side distance in bins, and
			// half of that times the step is the half size.
			result.HorizontalHalfSize = (horizontalOptimum.IndexOfMinValueForAngle[bestAngleIndex] - horizontalOptimum.IndexOfMaxValueForAngle[bestAngleIndex]) * horizontalStep / 2.0;
			result.VerticalHalfSize = (verticalOptimum.IndexOfMinValueForAngle[bestAngleIndex] - verticalOptimum.IndexOfMaxValueForAngle[bestAngleIndex]) * verticalStep / 2.0;
			// Along each axis, the midpoint of the two peak bins shifted by the range minimum
			// scales that axis, and the two parts are summed.
			result.Center = (range.MinX + (horizontalOptimum.IndexOfMinValueForAngle[bestAngleIndex] + horizontalOptimum.IndexOfMaxValueForAngle[bestAngleIndex]) * horizontalStep / 2.0) * result.HorizontalAxis + (range.MinY + (verticalOptimum.IndexOfMinValueForAngle[bestAngleIndex] + verticalOptimum.IndexOfMaxValueForAngle[bestAngleIndex]) * verticalStep / 2.0) * result.VerticalAxis;
			return result;
		}
		private static Rectangulator.Range GetRange(Vector2d[] points)
		{
			Rectangulator.Range result = new Rectangulator.Range
			{
				MinX = double.MaxValue,
				MaxX = double.MinValue,
				MinY = double.MaxValue,
				MaxY = double.MinValue
			};
			for (int i = 0; i < points.Length; i++)
			{
				Vector2d point = points[i];
				if (point.X < result.MinX)
				{
					result.MinX = point.X;
				}
				if (point.X > result.MaxX)
				{
					result.MaxX = point.X;
				}
				if (point.Y < result.MinY)
				{
					result.MinY = point.Y;
				}
				if (point.Y > result.MaxY)
				{
					result.MaxY = point.Y;
				}
			}
			return result;
		}
		/// <summary>
		/// Left-zone bins keep the largest value by strict comparison, so the lowest index wins
		/// ties and an all-zero zone leaves index 0.
		/// </summary>
		private static Rectangulator.OptimumInfo GetOptimum(int[,] data, int leftIndex, int rigthIndex)
		{
			int angleCount = data.GetLength(0);
			int binCount = data.GetLength(1);
			Rectangulator.OptimumInfo result = new Rectangulator.OptimumInfo(angleCount);
			for (int i = 0; i < angleCount; i++)
			{
				for (int j = 0; j < binCount; j++)
				{
					int value = data[i, j];
					if (j <= leftIndex)
					{
						if (value > result.MaxValueForAngle[i])
						{
							result.MaxValueForAngle[i] = value;
							result.IndexOfMaxValueForAngle[i] = j;
						}
					}
					else if (j >= rigthIndex)
					{
						// Right-zone values are negated and compared with less-or-equal, so the
						// highest index wins ties, even among zeros.
						value *= -1;
						if (value <= result.MinValueForAngle[i])
						{
							result.MinValueForAngle[i] = value;
							result.IndexOfMinValueForAngle[i] = j;
						}
					}
				}
			}
			return result;
		}
	}
}
