/*
 * Householder QR factorization in two index conventions: zero-based arrays, and a 1-based layout
 * where row and column 0 are unused. QrDecomposeZeroBased and QrDecompose overwrite a with R on
 * and above the diagonal and the reflector vectors below it, and return one tau per reflector.
 * ComputeLeftVectors and IdentityFromVectors rebuild Q from those, and CopyUpperTriangle extracts
 * R. ComputeRangeSpace runs the 1-based chain on a copy of a. Each reflector is formed by
 * LinearAlgebra.MakeHouseholder on a 1-based vector and applied by LinearAlgebra.RankOneUpdateRows
 * over a row and column range.
 */
using System;

internal sealed class LinearAlgebra2
{
    /// <summary>
    /// On non-positive sizes it returns at once and tau is left as passed.
    /// </summary>
    public static void QrDecomposeZeroBased(ref double[,] a, int rows, int cols, ref double[] tau)
    {
        if (rows <= 0 || cols <= 0)
        {
            return;
        }
        int count = Math.Min(rows, cols);
        double[] work = new double[cols];
        // column is 1-based for MakeHouseholder: slots 1 to rows-i hold a[i..rows-1, i]. With rows
        // 4 and i 1, slots 1 to 3 take a[1,1], a[2,1] and a[3,1].
        double[] column = new double[rows + 1];
        tau = new double[count];
        double reflectorTau = 0d;
        for (int i = 0; i < count; i++)
        {
            for (int j = 1; j <= rows - i; j++)
            {
                column[j] = a[j + i - 1, i];
            }
            LinearAlgebra.MakeHouseholder(ref column, rows - i, ref reflectorTau);
            tau[i] = reflectorTau;
            // The reflected column goes back into column i from row i down. This leaves the R
            // diagonal entry at a[i, i] and the reflector tail below it.
            for (int j = i; j <= rows - 1; j++)
            {
                a[j, i] = column[j - i + 1];
            }
            // The leading element is set to 1 for the update while a[i, i] keeps the diagonal
            // value, so the stored reflector has an implicit unit first element.
            column[1] = 1d;
            if (i < cols)
            {
                // The update covers rows i to rows-1 and the columns to the right of i, so columns
                // already finished are untouched.
                LinearAlgebra.RankOneUpdateRows(ref a, tau[i], ref column, i, rows - 1, i + 1, cols - 1, ref work);
            }
        }
    }

    /// <summary>
    /// Builds the rows x columns Q from the reflectors and tau left in a by QrDecomposeZeroBased. It
    /// starts from the identity, and only the first min(rows, cols, columns) reflectors are used.
    /// </summary>
    public static void ComputeLeftVectors(ref double[,] a, int rows, int cols, ref double[] tau, int columns, ref double[,] q)
    {
        if (rows <= 0 || cols <= 0 || columns <= 0)
        {
            return;
        }
        int count = Math.Min(Math.Min(rows, cols), columns);
        q = new double[rows, columns];
        double[] vector = new double[rows + 1];
        double[] work = new double[columns];
        // q starts as the rows by columns identity.
        for (int i = 0; i <= rows - 1; i++)
        {
            for (int j = 0; j <= columns - 1; j++)
            {
                q[i, j] = i == j ? 1d : 0d;
            }
        }
        // Reflectors are applied last to first. Reflector i only reaches rows i and below, which
        // is the row range passed to the update.
        for (int i = count - 1; i >= 0; i--)
        {
            for (int j = 1; j <= rows - i; j++)
            {
                vector[j] = a[j + i - 1, i];
            }
            // a[i, i] holds an R diagonal entry, so the unit leading element is restored before
            // the update.
            vector[1] = 1d;
            LinearAlgebra.RankOneUpdateRows(ref q, tau[i], ref vector, i, rows - 1, 0, columns - 1, ref work);
        }
    }

    /// <summary>
    /// Rows below the diagonal stay zero, and a is copied on and above the diagonal for the first
    /// min(rows, cols) rows. With rows 5 and cols 3, rows 3 and 4 of r are all zero.
    /// </summary>
    public static void CopyUpperTriangle(ref double[,] a, int rows, int cols, ref double[,] r)
    {
        if (rows <= 0 || cols <= 0)
        {
            return;
        }
        int count = Math.Min(rows, cols);
        r = new double[rows, cols];
        for (int j = 0; j <= cols - 1; j++)
        {
            r[0, j] = 0d;
        }
        for (int i = 1; i <= rows - 1; i++)
        {
            for (int j = 0; j <= cols - 1; j++)
            {
                r[i, j] = r[0, j];
            }
        }
        for (int i = 0; i <= count - 1; i++)
        {
            for (int j = i; j <= cols - 1; j++)
            {
                r[i, j] = a[i, j];
            }
        }
    }

    /// <summary>
    /// 1-based twin of QrDecomposeZeroBased: a must be sized [rows+1, cols+1] with row and column 0
    /// unused. With rows=5 and cols=3, tau gets slots 1..3 and tau[0] is unused. There is no guard
    /// for zero sizes.
    /// </summary>
    public static void QrDecompose(ref double[,] a, int rows, int cols, ref double[] tau)
    {
        int count = Math.Min(rows, cols);
        double[] work = new double[cols + 1];
        double[] column = new double[rows + 1];
        tau = new double[count + 1];
        double reflectorTau = 0d;
        for (int i = 1; i <= count; i++)
        {
            // With rows 5, reflector i covers rows i to 5, so its length is 6 - i.
            int length = rows - i + 1;
            for (int j = 1; j <= length; j++)
            {
                column[j] = a[j + i - 1, i];
            }
            LinearAlgebra.MakeHouseholder(ref column, length, ref reflectorTau);
            tau[i] = reflectorTau;
            for (int j = i; j <= rows; j++)
            {
                a[j, i] = column[j - i + 1];
            }
            column[1] = 1d;
            // When cols <= rows the last column has nothing to its right, so no update is made for
            // it.
            if (i < cols)
            {
                LinearAlgebra.RankOneUpdateRows(ref a, tau[i], ref column, i, rows, i + 1, cols, ref work);
            }
        }
    }

    /// <summary>
    /// 1-based twin of ComputeLeftVectors: q is [rows+1, columns+1] with row and column 0 left
    /// zero, and tau is read from slots 1 to count.
    /// </summary>
    public static void IdentityFromVectors(ref double[,] a, int rows, int cols, ref double[] tau, int columns, ref double[,] q)
    {
        if (rows == 0 || cols == 0 || columns == 0)
        {
            return;
        }
        int count = Math.Min(Math.Min(rows, cols), columns);
        q = new double[rows + 1, columns + 1];
        double[] vector = new double[rows + 1];
        double[] work = new double[columns + 1];
        for (int i = 1; i <= rows; i++)
        {
            for (int j = 1; j <= columns; j++)
            {
                q[i, j] = i == j ? 1d : 0d;
            }
        }
        // Last reflector first, as in the zero-based version.
        for (int i = count; i >= 1; i--)
        {
            int length = rows - i + 1;
            for (int j = 1; j <= length; j++)
            {
                vector[j] = a[j + i - 1, i];
            }
            vector[1] = 1d;
            LinearAlgebra.RankOneUpdateRows(ref q, tau[i], ref vector, i, rows, 1, columns, ref work);
        }
    }

    /// <summary>
    /// a is cloned before QrDecompose overwrites it, so the caller's array is unchanged. Q is built
    /// with columns equal to rows, giving the full square Q. With rows 4 and cols 2, q is 5 by 5
    /// and r is 5 by 3, both 1-based.
    /// </summary>
    public static void ComputeRangeSpace(double[,] a, int rows, int cols, ref double[,] q, ref double[,] r)
    {
        double[] tau = new double[0];
        a = (double[,])a.Clone();
        int count = Math.Min(rows, cols);
        // For cols <= 0 it returns before q and r are allocated, leaving them as passed.
        if (cols <= 0)
        {
            return;
        }
        q = new double[rows + 1, rows + 1];
        r = new double[rows + 1, cols + 1];
        QrDecompose(ref a, rows, cols, ref tau);
        // r is zeroed, then rows 1 to min(rows, cols) receive the upper triangle of the factored
        // a.
        for (int j = 1; j <= cols; j++)
        {
            r[1, j] = 0d;
        }
        for (int i = 2; i <= rows; i++)
        {
            for (int j = 1; j <= cols; j++)
            {
                r[i, j] = r[1, j];
            }
        }
        for (int i = 1; i <= count; i++)
        {
            for (int j = i; j <= cols; j++)
            {
                r[i, j] = a[i, j];
            }
        }
        IdentityFromVectors(ref a, rows, cols, ref tau, rows, ref q);
    }
}
