using System;
using Microsoft.Xna.Framework;

public sealed class HomographyDecomposer
{
    /// <summary>
    /// Runs both stages in sequence, feeding the matrix from ComputeHomography straight into
    /// ComputePoses; pV1[i] is paired with pV2[i].
    /// </summary>
    public static Matrix[] DecomposeHomography(Vector2[] pV1, Vector2[] pV2)
    {
        var mxBySvd = ComputeHomography(pV1, pV2);

        return ComputePoses(mxBySvd);
    }

    public static double[,] ComputeHomography(Vector2[] arrPoint1, Vector2[] arrPoint2)
    {
        // A has one row per point pair and nine columns; only Vt from its decomposition is used.
        double[,] arrA = ConstructA(arrPoint1, arrPoint2);

        double[,] U, Vt;
        double[] S;

        DecomposeSVD(arrA, out U, out S, out Vt);

        return ExtractHomography(Vt);
    }

    public static Matrix[] ComputePoses(double[,] pMatrix)
    {
        double[,] U; double[] S; double[,] Vt;
        DecomposeSVD(pMatrix, out U, out S, out Vt);

        // For a 3×3 input this holds rows (0,-1,0), (1,0,0), (0,0,1); pMatrix must be at least 3×3
        // or these writes throw.
        double[,] y_my = new double[pMatrix.GetLength(0), pMatrix.GetLength(1)];
        y_my[0, 1] = -1;
        y_my[1, 0] = 1;
        y_my[2, 2] = 1;

        double[,] y_my_t = MatrixHelper.Transpose(y_my);

        double[,] u_yt_vt = MatrixHelper.MultiplyMatrices(MatrixHelper.MultiplyMatrices(U, y_my_t), Vt);
        double[,] u_y_vt = MatrixHelper.MultiplyMatrices(MatrixHelper.MultiplyMatrices(U, y_my), Vt);

        // The third column of U serves as the translation, and each of the two rotations is paired
        // with both its sign and its negation, giving four poses.
        Vector3 translation = new Vector3((float)U[0, 2], (float)U[1, 2], (float)U[2, 2]);

        return new Matrix[]{ BuildPose(u_yt_vt, translation),
                             BuildPose(u_y_vt, translation),
                             BuildPose(u_yt_vt, -translation),
                             BuildPose(u_y_vt, -translation) };
    }

    private static Matrix BuildPose(double[,] mxRotation, Vector3 translation)
    {
        Matrix mxXna = ToMatrix(mxRotation);
        // ToMatrix leaves M44 at zero, so it is set here before Translation fills M41–M43.
        mxXna.M44 = 1.0f;
        mxXna.Translation = translation;

        return mxXna;
    }

    public static Matrix ToMatrix(double[,] pMatrix)
    {
        Matrix mxXna = default(Matrix);
        mxXna.M11 = (float)pMatrix[0, 0];
        mxXna.M12 = (float)pMatrix[0, 1];
        mxXna.M13 = (float)pMatrix[0, 2];
        mxXna.M21 = (float)pMatrix[1, 0];
        mxXna.M22 = (float)pMatrix[1, 1];
        mxXna.M23 = (float)pMatrix[1, 2];
        mxXna.M31 = (float)pMatrix[2, 0];
        mxXna.M32 = (float)pMatrix[2, 1];
        mxXna.M33 = (float)pMatrix[2, 2];

        // The transpose moves pMatrix[i,j] to M(j+1)(i+1), so array rows become Matrix columns.
        return Matrix.Transpose(mxXna);
    }

    private static double[,] ExtractHomography(double[,] pVt)
    {
        double[,] H = new double[3, 3];
        // Row 8, the last row of the 9×9 Vt, is reshaped row-major into H.
        H[0, 0] = pVt[8, 0];
        H[0, 1] = pVt[8, 1];
        H[0, 2] = pVt[8, 2];
        H[1, 0] = pVt[8, 3];
        H[1, 1] = pVt[8, 4];
        H[1, 2] = pVt[8, 5];
        H[2, 0] = pVt[8, 6];
        H[2, 1] = pVt[8, 7];
        H[2, 2] = pVt[8, 8];

        return H;
    }

    private static void DecomposeSVD(double[,] pA, out double[,] pU, out double[] pS, out double[,] pVt)
    {
        pU = new double[pA.GetLength(0), pA.GetLength(0)];
        // U is rows×rows, Vt is columns×columns and S holds the smaller dimension.
        pS = new double[Math.Min(pA.GetLength(0), pA.GetLength(1))];
        pVt = new double[pA.GetLength(1), pA.GetLength(1)];

        SvdDecomposition.DecomposeZeroBased(pA, pA.GetLength(0), pA.GetLength(1), 2, 2, 2, ref pS, ref pU, ref pVt);
    }

    private static double[,] ConstructA(Vector2[] arrPoint1, Vector2[] arrPoint2)
    {
        // arrPoint2 must be at least as long as arrPoint1, and its extra entries are ignored.
        double[,] A = new double[arrPoint1.Length, 9];

        for (int i = 0; i < arrPoint1.Length; i++)
        {
            double[] AA = ConstructAA(arrPoint1[i], arrPoint2[i]);

            for (int j = 0; j < AA.Length; j++)
                A[i, j] = AA[j];
        }

        return A;
    }

    /// <summary>
    /// pTo comes from arrPoint1 and pFrom from arrPoint2, so the pair (1,2),(3,4) gives
    /// 3,6,3,4,8,4,1,2,1.
    /// </summary>
    private static double[] ConstructAA(Vector2 pTo, Vector2 pFrom)
    {
        return new double[]{
                (double)pFrom.X * pTo.X,
                (double)pFrom.X * pTo.Y,
                pFrom.X,
                (double)pFrom.Y * pTo.X,
                (double)pFrom.Y * pTo.Y,
                pFrom.Y,
                (double)pTo.X,
                (double)pTo.Y,
                1
            };
    }
}
