using Microsoft.Xna.Framework;
using System;
using System.Linq;
using System.Windows;

/// <summary>
/// Provides an interface for performing common matrix opertions
/// </summary>
internal sealed class MatrixHelper
{
    #region Methods (6)

    /// <summary>
    /// Multiplies the vector by the matrix.
    /// </summary>
    /// <param name="vect">The vector.</param>
    /// <param name="matrix">The matrix.</param>
    /// <returns>The resultant vector.</returns>
    public static double[] MultiplyVector(double[] vect, double[,] matrix)
    {
        // The result has vect.Length entries, so the matrix's row count must equal it.
        double[] result = new double[vect.GetLength(0)];

        LinearAlgebraKernels.MatrixVectorMultiply(ref matrix, 0, matrix.GetLength(0) - 1, 0, matrix.GetLength(1) - 1, false, ref vect, 0, vect.Length - 1, 1.0, ref result, 0, result.Length - 1, 0.0);
        return result;
    }

    /// <summary>
    /// Multiplies the Vector3 by the Matrix
    /// </summary>
    /// <param name="v">The Vector3.</param>
    /// <param name="matrix">The Matrix.</param>
    /// <returns>The resultant Vector3</returns>
    public static Vector3 TransformVector(Vector3 v, double[,] matrix)
    {
        double[] vect;
        vect = new double[] { v.X, v.Y, v.Z };

        double[] res = new double[3];

        // The matrix must be 3 by 3 to match the three-element vector and result.
        LinearAlgebraKernels.MatrixVectorMultiply(ref matrix, 0, matrix.GetLength(0) - 1, 0, matrix.GetLength(1) - 1, false, ref vect, 0, vect.Length - 1, 1.0, ref res, 0, res.Length - 1, 0.0);

        // Narrowed back to float, so any precision beyond float is lost.
        return new Vector3((float)res[0], (float)res[1], (float)res[2]);
    }

    /// <summary>
    /// Finds the transpose of the matrix.
    /// </summary>
    /// <param name="matrix">The matrix.</param>
    /// <returns>The transpose of the matrix</returns>
    public static double[,] Transpose(double[,] matrix)
    {
        // Both loops use the row count, so only square matrices are handled. Extra columns are
        // dropped, and fewer columns throw IndexOutOfRangeException.
        int size = matrix.GetLength(0);
        double[,] transpose = new double[size, size];

        for (int row = 0; row < size; row++)
            for (int column = 0; column < size; column++)
                transpose[column, row] = matrix[row, column];

        return transpose;
    }

    /// <summary>
    /// Multiplies the matrix by another matrix.
    /// </summary>
    /// <param name="matrix">The matrix.</param>
    /// <param name="by">The by.</param>
    /// <returns>The original matrix multiplied by the specified matrix.</returns>
    public static double[,] MultiplyMatrices(double[,] matrix, double[,] by)
    {
        // The result takes the first matrix's dimensions. That equals the product's size only when
        // both matrices are square and the same size.
        double[,] result = new double[matrix.GetLength(0), matrix.GetLength(1)];
        double[] tmp = new double[Math.Max(matrix.GetLength(0), matrix.GetLength(1)) + 1];
        LinearAlgebraKernels.MatrixMultiplyAccumulate(ref matrix, 0, matrix.GetLength(0) - 1, 0, matrix.GetLength(1) - 1, false,
        ref by, 0, by.GetLength(0) - 1, 0, by.GetLength(1) - 1, false,
        1.0, ref result, 0, result.GetLength(0) - 1, 0, result.GetLength(1) - 1, 0.0, ref tmp);

        return result;
    }

    /// <summary>
    /// Finds the trace of the matrix.
    /// </summary>
    /// <param name="matrix">The matrix.</param>
    /// <returns>The trace of the matrix</returns>
    public static double Trace(double[,] matrix)
    {
        double trace = 0;
        // Sums the diagonal over the row count. An empty matrix gives 0.
        int dimension = matrix.GetLength(0);
        for (int i = 0; i < dimension; i++)
            trace += matrix[i, i];
        return trace;
    }

    /// <summary>
    /// Gets the Frobenius norm of the matrix.
    /// </summary>
    /// <param name="matrix">The matrix.</param>
    /// <returns>The square root of the trace of the transpose multiplied by the matrix.</returns>
    public static double FrobeniusNorm(double[,] matrix)
    {
        // The trace of the transpose times the matrix is the sum of the squared entries:
        // [[1,2],[3,4]] gives sqrt(30), about 5.48. Only square input works, as Transpose
        // requires.
        return Math.Sqrt(Trace(MultiplyMatrices(Transpose(matrix), (matrix))));
    }

    #endregion Methods
}
