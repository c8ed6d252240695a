/*
 * Householder reflection helpers that use 1-based arrays, so index 0 is never touched.
 * MakeHouseholder turns a vector into a reflector H = I - tau·v·vᵀ, with v[1] taken as 1, and
 * returns tau in s. RankOneUpdateRows applies H from the left to a block of rows, and
 * RankOneUpdateColumns applies it from the right to a block of columns. Both use dwork as scratch
 * space indexed like the matrix.
 */
using System;
using System.Linq;

sealed class LinearAlgebra
{
    /// <summary>
    /// On return, vec[1] holds beta, vec[2..vlen] hold the tail of v, and s holds tau. Example with
    /// x = (3, 4): beta is -5, tau is 1.6 and the tail becomes 0.5, and H·x = (-5, 0).
    /// </summary>
    public static void MakeHouseholder(ref double[] vec, int vlen, ref double s)
    {
        int i;
        double f;
        double tailNorm;
        double scaler;
        double maxElem;

        // A vector of length 0 or 1 needs no reflection, so tau is 0 and H is the identity.
        if (vlen <= 1)
        {
            s = 0;
            return;
        }

        f = vec[1];
        // The tail is scaled by its largest entry before squaring to avoid overflow. For a tail of
        // (3, 4): 0.75² + 1² = 1.5625, the square root is 1.25, and 1.25 × 4 = 5.
        maxElem = 0;
        for (i = 2; i <= vlen; i++)
        {
            maxElem = Math.Max(Math.Abs(vec[i]), maxElem);
        }

        tailNorm = 0;
        if (maxElem != 0)
        {
            for (i = 2; i <= vlen; i++)
            {
                tailNorm += NumericHelpers.Square(vec[i] / maxElem);
            }

            tailNorm = Math.Sqrt(tailNorm) * maxElem;
        }

        // A zero tail is already a multiple of e1, so no reflection is needed.
        if (tailNorm == 0)
        {
            s = 0;
            return;
        }

        maxElem = Math.Max(Math.Abs(f), Math.Abs(tailNorm));
        // Beta gets the sign opposite to f, which keeps f - beta from cancelling. When f is 0,
        // beta is negative.
        double beta = -(maxElem * Math.Sqrt(NumericHelpers.Square(f / maxElem) + NumericHelpers.Square(tailNorm / maxElem)));
        if (f < 0)
        {
            beta = -beta;
        }

        s = (beta - f) / beta;
        scaler = 1 / (f - beta);

        for (i = 2; i <= vlen; i++)
        {
            vec[i] = scaler * vec[i];
        }

        vec[1] = beta;
    }

    /// <summary>
    /// Computes A := (I - tau·v·vᵀ)·A on rows a1..a2 and columns a3..a4. v[1] pairs with row a1.
    /// The first pass stores vᵀA per column in dwork and the second pass subtracts tau·v·dwork.
    /// </summary>
    public static void RankOneUpdateRows(ref double[,] a, double tau, ref double[] vecv, int a1, int a2, int a3, int a4, ref double[] dwork)
    {
        double t = 0;
        int p1 = 0;
        int p2 = 0;

        // A tau of 0 or an empty row or column range leaves A unchanged.
        if (tau == 0 || a3 > a4 || a1 > a2)
        {
            return;
        }

        p2 = a3;
        while (p2 <= a4)
        {
            dwork[p2] = 0;
            p2 = p2 + 1;
        }

        p1 = a1;
        while (p1 <= a2)
        {
            t = vecv[p1 + 1 - a1];
            p2 = a3;
            while (p2 <= a4)
            {
                dwork[p2] = dwork[p2] + t * a[p1, p2];
                p2 = p2 + 1;
            }
            p1 = p1 + 1;
        }

        p1 = a1;
        while (p1 <= a2)
        {
            t = vecv[p1 - a1 + 1] * tau;
            p2 = a3;
            while (p2 <= a4)
            {
                a[p1, p2] = a[p1, p2] - t * dwork[p2];
                p2 = p2 + 1;
            }
            p1 = p1 + 1;
        }
    }

    /// <summary>
    /// Computes A := A·(I - tau·v·vᵀ) on rows n1..n2 and columns n3..n4. v[1] pairs with column n3,
    /// and dwork holds A·v per row.
    /// </summary>
    public static void RankOneUpdateColumns(ref double[,] a, double tau, ref double[] v, int n1, int n2, int n3, int n4, ref double[] dwork)
    {
        int i = 0;
        double t = 0;
        int delta = 0;

        if (tau == 0 || n3 > n4 || n1 > n2)
        {
            return;
        }

        i = n1;
        while (i <= n2)
        {
            delta = 1 - n3;
            t = 0;
            int j = n3;
            while (j <= n4)
            {
                t += a[i, j] * v[j + delta];
                j = j + 1;
            }
            dwork[i] = t;
            i = i + 1;
        }

        i = n1;
        while (i <= n2)
        {
            t = dwork[i] * tau;
            delta = 1 - n3;
            int j = n3;
            while (j <= n4)
            {
                a[i, j] = a[i, j] - t * v[j + delta];
                j = j + 1;
            }
            i = i + 1;
        }
    }
}
