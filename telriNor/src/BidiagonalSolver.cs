using System;

/// <summary>
/// Singular values of an n-by-n bidiagonal matrix B = Q·S·Pᵀ (d the diagonal, e the upper or lower
/// off-diagonal) by implicit-shift QR sweeps. d gets the singular values in descending order;
/// u (nru rows) becomes u·Q, c (ncc columns) becomes Qᵀ·c and vt (ncvt columns) becomes Pᵀ·vt.
/// </summary>
internal static class BidiagonalSolver
{
    public static bool SolveZeroBased(ref double[] d, double[] e, int n, bool isUpper, bool fractionalAccuracy, ref double[,] u, int nru, ref double[,] c, int ncc, ref double[,] vt, int ncvt)
    {
        return Solve(0, d, e, n, isUpper, u, nru, c, ncc, vt, ncvt);
    }

    public static bool SolveOneBased(ref double[] d, double[] e, int n, bool isUpper, bool fractionalAccuracy, ref double[,] u, int nru, ref double[,] c, int ncc, ref double[,] vt, int ncvt)
    {
        return Solve(1, d, e, n, isUpper, u, nru, c, ncc, vt, ncvt);
    }

    private static bool Solve(int o, double[] d, double[] e, int n, bool isUpper, double[,] u, int nru, double[,] c, int ncc, double[,] vt, int ncvt)
    {
        if (n == 0)
            return true;
        double[,] b = new double[n, n];
        double norm = 0;
        for (int i = 0; i < n; i++)
        {
            b[i, i] = d[o + i];
            if (i < n - 1)
            {
                if (isUpper) b[i, i + 1] = e[o + i]; else b[i + 1, i] = e[o + i];
            }
            norm = Math.Max(norm, Math.Abs(d[o + i]) + (i < n - 1 ? Math.Abs(e[o + i]) : 0));
        }
        const double eps = 5E-16;
        // A lower bidiagonal matrix is made upper by rotations from the left.
        for (int i = 0; !isUpper && i < n - 1; i++)
            RotateRows(b, n, i, i + 1, b[i, i], b[i + 1, i], o, u, nru, c, ncc);
        int iterations = 0;
        while (true)
        {
            for (int i = 0; i < n - 1; i++)
                if (Math.Abs(b[i, i + 1]) <= eps * (Math.Abs(b[i, i]) + Math.Abs(b[i + 1, i + 1])) || Math.Abs(b[i, i + 1]) <= eps * eps * norm)
                    b[i, i + 1] = 0;
            int m = n - 1;
            while (m > 0 && b[m - 1, m] == 0)
                m--;
            if (m == 0)
                break;
            if (++iterations > 75 * n * n)
                return false;
            int p = m - 1;
            while (p > 0 && b[p - 1, p] != 0)
                p--;
            int zero = -1;
            for (int i = p; i <= m; i++)
                if (Math.Abs(b[i, i]) <= eps * norm) { b[i, i] = 0; zero = i; break; }
            if (zero >= 0 && zero < m)
            {
                // A zero on the diagonal: its row's off-diagonal is chased to the right and out.
                for (int j = zero + 1; j <= m; j++)
                    RotateRows(b, n, j, zero, b[j, j], b[zero, j], o, u, nru, c, ncc);
                continue;
            }
            if (zero == m)
            {
                // A zero at the end of the block: its column is chased upward and out.
                for (int j = m - 1; j >= p; j--)
                    RotateColumns(b, n, j, m, b[j, j], b[j, m], o, vt, ncvt);
                continue;
            }
            // Wilkinson shift from the trailing 2x2 block of BᵀB.
            double ta = b[m - 1, m - 1] * b[m - 1, m - 1] + (m - 1 > p ? b[m - 2, m - 1] * b[m - 2, m - 1] : 0);
            double tb = b[m - 1, m - 1] * b[m - 1, m];
            double tc = b[m, m] * b[m, m] + b[m - 1, m] * b[m - 1, m];
            double half = (ta - tc) / 2;
            double mu = tc - tb * tb / (half + (half >= 0 ? 1 : -1) * Math.Sqrt(half * half + tb * tb) + (half == 0 && tb == 0 ? 1 : 0));
            double y = b[p, p] * b[p, p] - mu;
            double z = b[p, p] * b[p, p + 1];
            for (int k = p; k < m; k++)
            {
                RotateColumns(b, n, k, k + 1, y, z, o, vt, ncvt);
                RotateRows(b, n, k, k + 1, b[k, k], b[k + 1, k], o, u, nru, c, ncc);
                if (k < m - 1)
                {
                    y = b[k, k + 1];
                    z = b[k, k + 2];
                }
            }
        }
        for (int i = 0; i < n; i++)
        {
            d[o + i] = Math.Abs(b[i, i]);
            if (b[i, i] < 0)
                for (int j = o; j < o + ncvt; j++)
                    vt[o + i, j] = -vt[o + i, j];
        }
        // Sorts in descending order, moving the matching vectors along.
        for (int i = 0; i < n - 1; i++)
        {
            int max = i;
            for (int j = i + 1; j < n; j++)
                if (d[o + j] > d[o + max])
                    max = j;
            if (max == i)
                continue;
            double t = d[o + i]; d[o + i] = d[o + max]; d[o + max] = t;
            for (int r = o; r < o + nru; r++) { t = u[r, o + i]; u[r, o + i] = u[r, o + max]; u[r, o + max] = t; }
            for (int r = o; r < o + ncc; r++) { t = c[o + i, r]; c[o + i, r] = c[o + max, r]; c[o + max, r] = t; }
            for (int r = o; r < o + ncvt; r++) { t = vt[o + i, r]; vt[o + i, r] = vt[o + max, r]; vt[o + max, r] = t; }
        }
        return true;
    }

    // Rotates rows i and k of b so that (x, y) becomes (r, 0); Q takes the same rotation.
    private static void RotateRows(double[,] b, int n, int i, int k, double x, double y, int o, double[,] u, int nru, double[,] c, int ncc)
    {
        double r = LinearAlgebraKernels.HypotenuseScaled(x, y);
        if (r == 0)
            return;
        double cs = x / r, sn = y / r;
        for (int j = 0; j < n; j++)
            Rotate(ref b[i, j], ref b[k, j], cs, sn);
        for (int j = o; j < o + nru; j++)
            Rotate(ref u[j, o + i], ref u[j, o + k], cs, sn);
        for (int j = o; j < o + ncc; j++)
            Rotate(ref c[o + i, j], ref c[o + k, j], cs, sn);
    }

    // Rotates columns i and k of b so that (x, y) becomes (r, 0); P takes the same rotation.
    private static void RotateColumns(double[,] b, int n, int i, int k, double x, double y, int o, double[,] vt, int ncvt)
    {
        double r = LinearAlgebraKernels.HypotenuseScaled(x, y);
        if (r == 0)
            return;
        double cs = x / r, sn = y / r;
        for (int j = 0; j < n; j++)
            Rotate(ref b[j, i], ref b[j, k], cs, sn);
        for (int j = o; j < o + ncvt; j++)
            Rotate(ref vt[o + i, j], ref vt[o + k, j], cs, sn);
    }

    private static void Rotate(ref double a, ref double b, double cs, double sn)
    {
        double t = cs * a + sn * b;
        b = cs * b - sn * a;
        a = t;
    }
}
