/*
 * Computes weighted principal-axis statistics of a point set: the weighted centroid, then a
 * covariance matrix split into three axes with a spread along each. ComputeStatistics gathers
 * weighted sums and second moments in one pass. It turns them into a covariance, the mean of each
 * product minus the product of means. It then passes the symmetric 3×3 matrix to SvdDecomposition
 * and reads axes from its columns.
 */
using System;
using calnoTro;

internal static class PointStatistics
{
    public struct StatisticsResult
    {
        public double WeightSum;
        public Vector3d Centroid;
        public Vector3d Axis1;
        public double Spread1;
        public Vector3d Axis2;
        public double Spread2;
        public Vector3d Axis3;
        public double Spread3;

        private static readonly double sqrt3 = Math.Sqrt(3d);

        /// <summary>
        /// Multiplies by the square root of three; e.g. 2 gives about 3.464.
        /// </summary>
        public static double ScaleBySqrtThree(double eigenValue1)
        {
            return eigenValue1 * sqrt3;
        }
    }

    public static StatisticsResult ComputeStatistics(Vector3d[] points, double[] weights, int count)
    {
        if (points == null)
            throw new ArgumentNullException("points");
        // Only the first count entries are used; weights may be null, meaning every point weighs
        // 1, but when given they must be at least count long.
        if (count < 0 || (count > points.Length || (weights != null && count > weights.Length)))
            throw new ArgumentOutOfRangeException("count");

        StatisticsResult state = new StatisticsResult();
        double[,] cov = new double[3, 3];
        for (int i = 0; i < count; i++)
        {
            Vector3d p = points[i];

            double weight = (weights == null) ? 1d : weights[i];

            state.WeightSum += weight;
            state.Centroid += p * weight;
            cov[0, 0] += p.X * p.X * weight;
            cov[1, 1] += p.Y * p.Y * weight;
            cov[2, 2] += p.Z * p.Z * weight;
            // Only the lower triangle is summed here; the symmetric upper entries are filled in
            // after normalization.
            cov[1, 0] += p.Y * p.X * weight;
            cov[2, 0] += p.Z * p.X * weight;
            cov[2, 1] += p.Z * p.Y * weight;
        }

        state.Centroid /= state.WeightSum;
        // Each entry becomes the weighted mean of the product minus the product of means; e.g.
        // unit-weight x values 1 and 3 give 10/2 − 2·2 = 1. With count 0 the weight sum is 0 and
        // these divisions give NaN.
        cov[0, 0] = cov[0, 0] / state.WeightSum - state.Centroid.X * state.Centroid.X;
        cov[1, 1] = cov[1, 1] / state.WeightSum - state.Centroid.Y * state.Centroid.Y;
        cov[2, 2] = cov[2, 2] / state.WeightSum - state.Centroid.Z * state.Centroid.Z;
        cov[0, 1] = cov[1, 0] = cov[1, 0] / state.WeightSum - state.Centroid.Y * state.Centroid.X;
        cov[0, 2] = cov[2, 0] = cov[2, 0] / state.WeightSum - state.Centroid.Z * state.Centroid.X;
        cov[1, 2] = cov[2, 1] = cov[2, 1] / state.WeightSum - state.Centroid.Z * state.Centroid.Y;

        double[,] m = new double[3, 3];
        double[,] s = new double[3, 3];
        double[] eigenValues = new double[3];
        SvdDecomposition.DecomposeZeroBased(cov, 3, 3, 2, 2, 2, ref eigenValues, ref m, ref s);

        state.Axis1 = new Vector3d(m[0, 0], m[1, 0], m[2, 0]);
        // Each spread is the square root of the matching returned value, so it is in the same
        // units as the points; the axis is the matching column of m.
        state.Spread1 = Math.Sqrt(eigenValues[0]);
        state.Axis2 = new Vector3d(m[0, 1], m[1, 1], m[2, 1]);
        state.Spread2 = Math.Sqrt(eigenValues[1]);
        state.Axis3 = new Vector3d(m[0, 2], m[1, 2], m[2, 2]);
        state.Spread3 = Math.Sqrt(eigenValues[2]);

        return state;
    }
}
