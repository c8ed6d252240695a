/*
 * Householder-style triangular factorizations of dense matrices, worked row by row. Each
 * decomposition builds a reflector from the tail of one row with MakeHouseholder, stores it back
 * into that row and applies it to the rows below. This leaves the triangular factor in the lower
 * triangle and one tau value per reflector. Each accumulation method rebuilds the reflectors from
 * the stored rows and applies them, last to first, to an identity matrix. The first pair and
 * CopyTruncated index from 0, while ComputeLqDecomposition, ComputeLqFactors and
 * ComputeFactorization index from 1 and leave row and column 0 unused, so their arrays need one
 * extra row and column.
 */
using System;
using System.Linq;

internal sealed class MatrixDecompositions
{
    public static void ComputeQrDecomposition(ref double[,] a, int m, int n, ref double[] tau)
    {
        double[] work = new double[0];
        double[] t = new double[0];
        int i = 0;
        int minmn = 0;
        int k = 0;
        double tmp = 0;
        int j = 0;
        int offset = 0;
        // tau gets one entry per reflector, min(m, n); t is indexed from 1, hence its size of n +
        // 1.
        k = Math.Min(m, n);
        work = new double[m + 1];
        t = new double[n + 1];
        tau = new double[k];
        minmn = Math.Min(m, n);
        for (i = 0; i <= minmn - 1; i++)
        {
            offset = i - 1;
            // Copies row i from column i onward into t[1..n-i]; for i = 2 and n = 5, t[1..3] =
            // a[2, 2..4].
            for (j = 1; j <= n - i; j++)
            {
                t[j] = a[i, j + offset];
            }
            LinearAlgebra.MakeHouseholder(ref t, n - i, ref tmp);
            tau[i] = tmp;
            // The reversed offset writes t[1..n-i] back to a[i, i..n-1], so the row now holds what
            // MakeHouseholder produced.
            offset = 1 - i;
            for (j = i; j <= n - 1; j++)
            {
                a[i, j] = t[j + offset];
            }
            // The leading 1 is set only in t, so the stored row keeps its value while the update
            // uses a vector that starts with 1.
            t[1] = 1;
            if (i < n)
            {
                // Applies the reflector to rows i+1 through m-1, columns i through n-1; rows above
                // are already final.
                LinearAlgebra.RankOneUpdateColumns(ref a, tau[i], ref t, i + 1, m - 1, i, n - 1, ref work);
            }
        }
    }

    public static void ComputeQAccumulation(ref double[,] a, int m, int n, ref double[] tau, int qrows, ref double[,] q)
    {
        int i = 0;
        int j = 0;
        int k = 0;
        int minmn = 0;
        double[] v = new double[0];
        double[] work = new double[0];
        int offset = 0;
        // Leaves q untouched when any size is zero or negative.
        if (m <= 0 || (n <= 0 || qrows <= 0))
        {
            return;
        }
        minmn = Math.Min(m, n);
        // Only the first k reflectors are applied, and k never exceeds the requested row count.
        k = Math.Min(minmn, qrows);
        q = new double[qrows, n];
        v = new double[n + 1];
        work = new double[qrows + 1];
        // q starts as the first qrows rows of the n-by-n identity.
        for (i = 0; i <= qrows - 1; i++)
        {
            for (j = 0; j <= n - 1; j++)
            {
                if (i == j)
                {
                    q[i, j] = 1;
                }
                else
                {
                    q[i, j] = 0;
                }
            }
        }
        // Reflectors are applied from last to first, each rebuilt from row i of a with its leading
        // entry forced to 1.
        for (i = k - 1; i >= 0; i--)
        {
            offset = i - 1;
            for (j = 1; j <= n - i; j++)
            {
                v[j] = a[i, j + offset];
            }
            v[1] = 1;
            LinearAlgebra.RankOneUpdateColumns(ref q, tau[i], ref v, 0, qrows - 1, i, n - 1, ref work);
        }
    }

    public static void CopyTruncated(ref double[,] a, int m, int n, ref double[,] result)
    {
        int i = 0;
        int limit = 0;
        int j = 0;
        // Leaves result untouched when m or n is not positive.
        if (m <= 0 || n <= 0)
        {
            return;
        }
        result = new double[m, n];
        // Row 0 is zeroed and then copied to every other row, giving an m-by-n zero matrix before
        // the triangle is copied in.
        for (i = 0; i <= n - 1; i++)
        {
            result[0, i] = 0;
        }
        for (i = 1; i <= m - 1; i++)
        {
            for (j = 0; j <= n - 1; j++)
            {
                result[i, j] = result[0, j];
            }
        }
        for (i = 0; i <= m - 1; i++)
        {
            // Copies only the diagonal and below: row 0 takes column 0, and row 3 with n = 2 takes
            // columns 0 and 1.
            limit = Math.Min(i, n - 1);
            for (j = 0; j <= limit; j++)
            {
                result[i, j] = a[i, j];
            }
        }
    }

    public static void ComputeLqDecomposition(ref double[,] a, int m, int n, ref double[] tau)
    {
        double[] work = new double[0];
        double[] t = new double[0];
        int i = 0;
        int minmn = 0;
        int count = 0;
        int k = 0;
        double tmp = 0;
        int j = 0;
        int offset = 0;
        k = Math.Min(m, n);
        work = new double[m + 1];
        t = new double[n + 1];
        // Indexed from 1: tau[1..k] is filled and tau[0] stays zero.
        tau = new double[k + 1];
        minmn = Math.Min(m, n);
        for (i = 1; i <= minmn; i++)
        {
            // Row i has n - i + 1 entries from column i onward; for i = 2 and n = 5, t[1..4] =
            // a[2, 2..5].
            count = n - i + 1;
            offset = i - 1;
            for (j = 1; j <= count; j++)
            {
                t[j] = a[i, j + offset];
            }
            LinearAlgebra.MakeHouseholder(ref t, count, ref tmp);
            tau[i] = tmp;
            offset = 1 - i;
            for (j = i; j <= n; j++)
            {
                a[i, j] = t[j + offset];
            }
            t[1] = 1;
            if (i < n)
            {
                // Updates rows i+1 through m and columns i through n, in 1-based indices.
                LinearAlgebra.RankOneUpdateColumns(ref a, tau[i], ref t, i + 1, m, i, n, ref work);
            }
        }
    }

    public static void ComputeLqFactors(ref double[,] a, int m, int n, ref double[] tau, int qrows, ref double[,] q)
    {
        int i = 0;
        int j = 0;
        int k = 0;
        int minmn = 0;
        double[] v = new double[0];
        double[] work = new double[0];
        int count = 0;
        int offset = 0;
        // Only exact zeros return early, leaving q unchanged.
        if (m == 0 || (n == 0 || qrows == 0))
        {
            return;
        }
        minmn = Math.Min(m, n);
        k = Math.Min(minmn, qrows);
        // Row and column 0 stay zero; the result lives in q[1..qrows, 1..n].
        q = new double[qrows + 1, n + 1];
        v = new double[n + 1];
        work = new double[qrows + 1];
        for (i = 1; i <= qrows; i++)
        {
            for (j = 1; j <= n; j++)
            {
                if (i == j)
                {
                    q[i, j] = 1;
                }
                else
                {
                    q[i, j] = 0;
                }
            }
        }
        for (i = k; i >= 1; i--)
        {
            count = n - i + 1;
            offset = i - 1;
            for (j = 1; j <= count; j++)
            {
                v[j] = a[i, j + offset];
            }
            v[1] = 1;
            LinearAlgebra.RankOneUpdateColumns(ref q, tau[i], ref v, 1, qrows, i, n, ref work);
        }
    }

    public static void ComputeFactorization(double[,] a, int m, int n, ref double[,] l, ref double[,] q)
    {
        int i = 0;
        int j = 0;
        double[] tau = new double[0];
        // Works on a copy, so the decomposition does not overwrite the caller's matrix.
        a = (double[,])a.Clone();
        // With no columns, l and q are left as they were passed in.
        if (n <= 0)
        {
            return;
        }
        q = new double[n + 1, n + 1];
        l = new double[m + 1, n + 1];
        ComputeLqDecomposition(ref a, m, n, ref tau);
        for (i = 1; i <= m; i++)
        {
            for (j = 1; j <= n; j++)
            {
                // Entries above the diagonal are zeroed; the diagonal and the entries below it
                // come from the decomposed copy of a.
                if (j > i)
                {
                    l[i, j] = 0;
                }
                else
                {
                    l[i, j] = a[i, j];
                }
            }
        }
        // Asks for n rows, so the full n-by-n orthogonal factor is built.
        ComputeLqFactors(ref a, m, n, ref tau, n, ref q);
    }
}
