/*
 * Estimates a planar homography between matched 2D point sets and turns it into candidate poses.
 * First, each set is shifted to its centroid and scaled so that its RMS distance from the centroid
 * is the square root of 2. The homography is then computed between the normalized sets and
 * combined with the two normalization transforms, converted to 3-by-3 arrays. HomographyDecomposer
 * derives the pose matrices from the result.
 */
using System;
using Microsoft.Xna.Framework;

internal sealed class ProcrustesAligner
{
    public static Matrix[] Align(Vector2[] source, Vector2[] target)
    {
        double[,] homography = ComputeAlignment(source, target);
        Matrix[] poses = HomographyDecomposer.ComputePoses(homography);
        return poses;
    }

    private static double[,] ToHomogeneousMatrix(Matrix matrix)
    {
        // Keeps only the X and Y scales and the translation, which is all the translate-and-scale
        // matrices from NormalizePoints contain; other entries stay zero.
        double[,] result = new double[3, 3];
        result[0, 0] = matrix.M11;
        result[1, 1] = matrix.M22;
        result[2, 2] = 1;
        result[0, 2] = matrix.Translation.X;
        result[1, 2] = matrix.Translation.Y;
        return result;
    }

    private static Vector2[] TransformPoints(Vector2[] points, double[,] homography)
    {
        Vector2[] result = new Vector2[points.Length];
        for (int i = 0; i < points.Length; i++)
        {
            result[i] = TransformPointByHomography(points[i], homography);
        }
        return result;
    }

    public static double[,] ComputeAlignment(Vector2[] source, Vector2[] target)
    {
        Matrix sourceNormalization;
        Vector2[] normalizedSource = NormalizePoints(source, out sourceNormalization);
        Matrix targetNormalization;
        Vector2[] normalizedTarget = NormalizePoints(target, out targetNormalization);
        double[,] normalizedHomography = HomographyDecomposer.ComputeHomography(normalizedSource, normalizedTarget);
        double[,] sourceMatrix = ToHomogeneousMatrix(sourceNormalization);
        double[,] targetMatrix = ToHomogeneousMatrix(targetNormalization);
        // Combined as the transposed target matrix, then the normalized homography, then the
        // source matrix.
        double[,] homography = MatrixHelper.MultiplyMatrices(MatrixHelper.MultiplyMatrices(MatrixHelper.Transpose(targetMatrix), normalizedHomography), sourceMatrix);
        TransformPoints(source, sourceMatrix);
        TransformPoints(target, targetMatrix);
        return homography;
    }

    public static Vector2[] NormalizePoints(Vector2[] points, out Matrix normalization)
    {
        Vector2 centroid = new Vector2(0f, 0f);
        for (int i = 0; i < points.Length; i++)
        {
            centroid += points[i];
        }
        centroid /= (float)points.Length;
        float sum = 0f;
        for (int i = 0; i < points.Length; i++)
        {
            sum += (points[i] - centroid).LengthSquared();
        }
        float meanSquared = sum / points.Length;
        float deviation = (float)Math.Sqrt(meanSquared);
        // Scales the RMS distance from the centroid to the square root of 2: points (0, 0) and (2,
        // 0) have centroid (1, 0), RMS distance 1 and scale about 1.414, so they become (-1.414,
        // 0) and (1.414, 0).
        float scale = (float)Math.Sqrt(2d) / deviation;
        Matrix translation = Matrix.CreateTranslation(-centroid.X, -centroid.Y, 0f);
        // XNA multiplies row vectors, so this translates first and then scales; its translation
        // row is minus the centroid times the scale.
        normalization = translation * Matrix.CreateScale(scale, scale, 1f);
        return TransformPoints(points, normalization);
    }

    private static Vector2[] TransformPoints(Vector2[] points, Matrix matrix)
    {
        Vector2[] result = new Vector2[points.Length];
        for (int i = 0; i < points.Length; i++)
        {
            result[i] = TransformPoint(points[i], matrix);
        }
        return result;
    }

    public static Vector2 TransformPoint(Vector2 point, Matrix matrix)
    {
        // Vector3.Transform adds the matrix's translation row, so x and y pick up the translation.
        Vector3 position = new Vector3(point, 1f);
        Vector3 transformed = Vector3.Transform(position, matrix);
        return new Vector2(transformed.X, transformed.Y);
    }

    public static Vector2 TransformPointByHomography(Vector2 point, double[,] homography)
    {
        // The point is lifted to (x, y, 1), and the first two components of the product are
        // returned.
        Vector3 position = new Vector3(point, 1f);
        Vector3 transformed = MatrixHelper.TransformVector(position, homography);
        return new Vector2(transformed.X, transformed.Y);
    }
}
