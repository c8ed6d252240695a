/*
 * Dense linear algebra helpers over inclusive index ranges of caller-owned arrays: norms,
 * largest-magnitude searches, block copies and transposes, and matrix-vector and matrix-matrix
 * updates. Every range is a first and last index, both inclusive. The copy, transpose and multiply
 * routines return without touching outputs when a range is empty. Work arrays are indexed from 1
 * or from the caller's range as each method notes, and must be large enough for that indexing.
 */
using System;
using System.Linq;

internal sealed class LinearAlgebraKernels
{
	 /// <summary>
	 /// Euclidean norm of x[i1..i2], kept as a running scale (largest magnitude so far) times the
	 /// square root of a sum of squares relative to it, so no single square overflows or
	 /// underflows. For [3, 4]: 3 gives scale 3 and sum 1; 4 rescales the sum to 1 + (3/4)^2 =
	 /// 1.5625 with scale 4; the result is 4 * 1.25 = 5.
	 /// </summary>
	 public static double ScaledVectorNorm(ref double[] x, int i1, int i2)
	{
		double result = 0;
		int count = 0;
		int i = 0;
		double absValue = 0;
		double scale = 0;
		double sum = 0;

		count = i2 - i1 + 1;
		if (count < 1)
		{
			result = 0;
			return result;
		}
		if (count == 1)
		{
			result = Math.Abs(x[i1]);
			return result;
		}
		scale = 0;
		// Starting the sum at 1 leaves it at 1 after the first nonzero entry; if every entry is
		// zero the scale stays 0 and the result is 0.
		sum = 1;
		i = i1;
		while (i <= i2)
		{
			if (x[i] != 0)
			{
				absValue = Math.Abs(x[i]);
				if (scale < absValue)
				{
					sum = 1 + sum * NumericHelpers.Square(scale / absValue);
					scale = absValue;
				}
				else
				{
					sum = sum + NumericHelpers.Square(absValue / scale);
				}
			}
			i = i + 1;
		}
		result = scale * Math.Sqrt(sum);
		return result;
	}
	 /// <summary>
	 /// Returns the first index of the largest |x[i]| in i1..i2; ties keep the earlier index
	 /// because the comparison is strict. x[i1] is read even when i2 &lt; i1, so i1 must be valid.
	 /// </summary>
	 public static int MaxAbsIndexInVector(ref double[] x, int i1, int i2)
	{
		int result = 0;
		int i = 0;

		result = i1;
		Math.Abs(x[result]);
		i = i1 + 1;
		while (i <= i2)
		{
			if (Math.Abs(x[i]) > Math.Abs(x[result]))
			{
				result = i;
			}
			i = i + 1;
		}
		return result;
	}
	 /// <summary>
	 /// Same search down one column, over rows i1..i2.
	 /// </summary>
	 public static int MaxAbsIndexInColumn(ref double[ , ] x, int i1, int i2, int column)
	{
		int result = 0;
		int i = 0;

		result = i1;
		Math.Abs(x[result, column]);
		i = i1 + 1;
		while (i <= i2)
		{
			if (Math.Abs(x[i, column]) > Math.Abs(x[result, column]))
			{
				result = i;
			}
			i = i + 1;
		}
		return result;
	}
	 public static int MaxAbsIndexInRow(ref double[ , ] x, int j1, int j2, int row)
	{
		int result = 0;
		int j = 0;

		result = j1;
		Math.Abs(x[row, result]);
		j = j1 + 1;
		while (j <= j2)
		{
			if (Math.Abs(x[row, j]) > Math.Abs(x[row, result]))
			{
				result = j;
			}
			j = j + 1;
		}
		return result;
	}
	 /// <summary>
	 /// One-norm (largest column sum of magnitudes) of an upper Hessenberg block: row i contributes
	 /// from one column left of its diagonal onward, clamped to j1 for the first row. work[j1..j2]
	 /// receives the column sums and is overwritten.
	 /// </summary>
	 public static double UpperHessenbergOneNorm(ref double[ , ] a, int i1, int i2, int j1, int j2, ref double[] work)
	{
		double result = 0;
		int i = 0;
		int j = 0;

		j = j1;
		while (j <= j2)
		{
			work[j] = 0;
			j = j + 1;
		}
		i = i1;
		while (i <= i2)
		{
			j = Math.Max(j1, j1 + i - i1 - 1);
			while (j <= j2)
			{
				work[j] = work[j] + Math.Abs(a[i, j]);
				j = j + 1;
			}
			i = i + 1;
		}
		result = 0;
		j = j1;
		while (j <= j2)
		{
			result = Math.Max(result, work[j]);
			j = j + 1;
		}
		return result;
	}
	 /// <summary>
	 /// Copies a source block into b from (id1, jd1); rows follow is1..is2, while columns follow
	 /// the destination range jd1..jd2, which sets the width.
	 /// </summary>
	 public static void CopyMatrixBlock(ref double[ , ] a, int is1, int is2, int js1, int js2, ref double[ , ] b, int id1, int id2, int jd1, int jd2)
	{
		int isrc = 0;
		int idst = 0;
		int jdst = 0;
		int shift = 0;

		if (is1 > is2 | js1 > js2)
		{
			return;
		}
		isrc = is1;
		while (isrc <= is2)
		{
			idst = isrc - is1 + id1;
			shift = js1 - jd1;
			jdst = jd1;
			while (jdst <= jd2)
			{
				b[idst, jdst] = a[isrc, jdst + shift];
				jdst = jdst + 1;
			}
			isrc = isrc + 1;
		}
	}
	 /// <summary>
	 /// Transposes a square block in place, row by row: for row i it saves the column below the
	 /// diagonal into work[1..i2 - i], moves the row's entries right of the diagonal down into that
	 /// column, then writes the saved values across the row. work must accept indices up to i2 -
	 /// i1.
	 /// </summary>
	 public static void TransposeMatrixInPlace(ref double[ , ] a, int i1, int i2, int j1, int j2, ref double[] work)
	{
		int i = 0;
		int jcol = 0;
		int inext = 0;
		int jnext = 0;
		int length = 0;
		int k = 0;
		int shift = 0;

		if (i1 > i2 | j1 > j2)
		{
			return;
		}
		i = i1;
		while (i <= i2 - 1)
		{
			jcol = j1 + i - i1;
			inext = i + 1;
			jnext = j1 + inext - i1;
			length = i2 - i;
			shift = inext - 1;
			k = 1;
			while (k <= length)
			{
				work[k] = a[k + shift, jcol];
				k = k + 1;
			}
			shift = jnext - inext;
			k = inext;
			while (k <= i2)
			{
				a[k, jcol] = a[i, k + shift];
				k = k + 1;
			}
			shift = 1 - jnext;
			k = jnext;
			while (k <= j2)
			{
				a[i, k] = work[k + shift];
				k = k + 1;
			}
			i = i + 1;
		}
	}
	 /// <summary>
	 /// Writes the transpose of the source block into b: source row isrc becomes destination column
	 /// jd1 + (isrc - is1), and destination rows id1..id2 read source columns starting at js1.
	 /// </summary>
	 public static void CopyTransposedBlock(ref double[ , ] a, int is1, int is2, int js1, int js2, ref double[ , ] b, int id1, int id2, int jd1, int jd2)
	{
		int isrc = 0;
		int jdst = 0;
		int idst = 0;
		int shift = 0;

		if (is1 > is2 | js1 > js2)
		{
			return;
		}
		isrc = is1;
		while (isrc <= is2)
		{
			jdst = isrc - is1 + jd1;
			shift = js1 - id1;
			idst = id1;
			while (idst <= id2)
			{
				b[idst, jdst] = a[isrc, idst + shift];
				idst = idst + 1;
			}
			isrc = isrc + 1;
		}
	}
	 /// <summary>
	 /// Computes y = beta*y + alpha*A*x, or with A transposed when trans is set. An empty A returns
	 /// before y is scaled, leaving y untouched.
	 /// </summary>
	 public static void MatrixVectorMultiply(ref double[ , ] a, int i1, int i2, int j1, int j2, bool trans, ref double[] x, int ix1, int ix2, double alpha, ref double[] y, int iy1, int iy2, double beta)
	{
		int i = 0;
		double v = 0;
		int j = 0;
		int shift = 0;

		if (!trans)
		{
			if (i1 > i2 | j1 > j2)
			{
				return;
			}

			// beta = 0 assigns zero rather than multiplying, so a NaN or infinity already in y
			// does not survive.
			if (beta == 0)
			{
				i = iy1;
				while (i <= iy2)
				{
					y[i] = 0;
					i = i + 1;
				}
			}
			else
			{
				j = iy1;
				while (j <= iy2)
				{
					y[j] = beta * y[j];
					j = j + 1;
				}
			}
			i = i1;
			while (i <= i2)
			{
				shift = ix1 - j1;
				v = 0;
				j = j1;
				while (j <= j2)
				{
					v = v + a[i, j] * x[j + shift];
					j = j + 1;
				}
				y[iy1 + i - i1] = y[iy1 + i - i1] + alpha * v;
				i = i + 1;
			}
		}
		else
		{
			if (i1 > i2 | j1 > j2)
			{
				return;
			}

			if (beta == 0)
			{
				i = iy1;
				while (i <= iy2)
				{
					y[i] = 0;
					i = i + 1;
				}
			}
			else
			{
				j = iy1;
				while (j <= iy2)
				{
					y[j] = beta * y[j];
					j = j + 1;
				}
			}
			i = i1;
			while (i <= i2)
			{
				v = alpha * x[ix1 + i - i1];
				shift = j1 - iy1;
				j = iy1;
				while (j <= iy2)
				{
					y[j] = y[j] + v * a[i, j + shift];
					j = j + 1;
				}
				i = i + 1;
			}
		}
	}
	 /// <summary>
	 /// Returns sqrt(x^2 + y^2) by factoring out the larger magnitude so no square overflows: for
	 /// (3, 4), 4 * sqrt(1 + 0.5625) = 5. A zero smaller value returns the larger directly, which
	 /// also avoids 0/0 when both are zero.
	 /// </summary>
	 public static double HypotenuseScaled(double x, double y)
	{
		double result = 0;
		double w = 0;
		double xabs = 0;
		double yabs = 0;
		double z = 0;

		xabs = Math.Abs(x);
		yabs = Math.Abs(y);
		w = Math.Max(xabs, yabs);
		z = Math.Min(xabs, yabs);
		if (z == 0)
		{
			result = w;
		}
		else
		{
			result = w * Math.Sqrt(1 + NumericHelpers.Square(z / w));
		}
		return result;
	}
	 /// <summary>
	 /// Computes C = beta*C + alpha*op(A)*op(B), where op transposes when its flag is set; C's
	 /// range must match the product's shape. Any empty operand returns before C is scaled. Each
	 /// flag combination has its own loops, and two of them pick a loop order by comparing operand
	 /// sizes; both orders add the same terms.
	 /// </summary>
	 public static void MatrixMultiplyAccumulate(ref double[ , ] a, int ai1, int ai2, int aj1, int aj2, bool transA, ref double[ , ] b, int bi1, int bi2, int bj1, int bj2, bool transB, double alpha, ref double[ , ] c, int ci1, int ci2, int cj1, int cj2, double beta, ref double[] work)
	{
		int arows = 0;
		int acols = 0;
		int brows = 0;
		int bcols = 0;
		int crows = 0;
		int i = 0;
		int k = 0;
		int m = 0;
		int l = 0;
		int r = 0;
		double v = 0;
		int j = 0;
		int offset = 0;

		if (!transA)
		{
			arows = ai2 - ai1 + 1;
			acols = aj2 - aj1 + 1;
		}
		else
		{
			arows = aj2 - aj1 + 1;
			acols = ai2 - ai1 + 1;
		}

		if (!transB)
		{
			brows = bi2 - bi1 + 1;
			bcols = bj2 - bj1 + 1;
		}
		else
		{
			brows = bj2 - bj1 + 1;
			bcols = bi2 - bi1 + 1;
		}

		if (arows <= 0 | acols <= 0 | brows <= 0 | bcols <= 0)
		{
			return;
		}

		crows = arows;

		i = Math.Max(arows, acols);
		i = Math.Max(brows, i);
		i = Math.Max(i, bcols);
		// Touching work[1] and work at the largest dimension makes an undersized work array throw
		// before C is modified.
		work[1] = 0;
		work[i] = 0;

		if (beta == 0)
		{
			i = ci1;
			while (i <= ci2)
			{
				k = cj1;
				while (k <= cj2)
				{
					c[i, k] = 0;
					k = k + 1;
				}
				i = i + 1;
			}
		}
		else
		{
			i = ci1;
			while (i <= ci2)
			{
				j = cj1;
				while (j <= cj2)
				{
					c[i, j] = beta * c[i, j];
					j = j + 1;
				}
				i = i + 1;
			}
		}
		if (!transA & !transB)
		{
			l = ai1;
			while (l <= ai2)
			{
				r = bi1;
				while (r <= bi2)
				{
					// No transposes: each A[l, k] times alpha adds a multiple of row k of B into
					// row l of C.
					v = alpha * a[l, aj1 + r - bi1];
					m = ci1 + l - ai1;
					offset = bj1 - cj1;
					j = cj1;
					while (j <= cj2)
					{
						c[m, j] = c[m, j] + v * b[r, j + offset];
						j = j + 1;
					}
					r = r + 1;
				}
				l = l + 1;
			}
			return;
		}

		if (!transA & transB)
		{
			if (arows * acols < brows * bcols)
			{
				r = bi1;
				while (r <= bi2)
				{
					l = ai1;
					while (l <= ai2)
					{
						offset = bj1 - aj1;
						v = 0;
						j = aj1;
						while (j <= aj2)
						{
							v = v + a[l, j] * b[r, j + offset];
							j = j + 1;
						}
						c[ci1 + l - ai1, cj1 + r - bi1] = c[ci1 + l - ai1, cj1 + r - bi1] + alpha * v;
						l = l + 1;
					}
					r = r + 1;
				}
				return;
			}
			l = ai1;
			while (l <= ai2)
			{
				r = bi1;
				while (r <= bi2)
				{
					offset = bj1 - aj1;
					v = 0;
					j = aj1;
					while (j <= aj2)
					{
						v = v + a[l, j] * b[r, j + offset];
						j = j + 1;
					}
					c[ci1 + l - ai1, cj1 + r - bi1] = c[ci1 + l - ai1, cj1 + r - bi1] + alpha * v;
					r = r + 1;
				}
				l = l + 1;
			}
			return;
		}

		if (transA & !transB)
		{
			l = aj1;
			while (l <= aj2)
			{
				r = bi1;
				while (r <= bi2)
				{
					v = alpha * a[ai1 + r - bi1, l];
					m = ci1 + l - aj1;
					offset = bj1 - cj1;
					j = cj1;
					while (j <= cj2)
					{
						c[m, j] = c[m, j] + v * b[r, j + offset];
						j = j + 1;
					}
					r = r + 1;
				}
				l = l + 1;
			}
			return;
		}

		if (transA & transB)
		{
			if (arows * acols < brows * bcols)
			{
				r = bi1;
				while (r <= bi2)
				{
					i = 1;
					while (i <= crows)
					{
						work[i] = 0;
						i = i + 1;
					}
					l = ai1;
					while (l <= ai2)
					{
						v = alpha * b[r, bj1 + l - ai1];
						m = cj1 + r - bi1;
						offset = aj1 - 1;
						j = 1;
						while (j <= crows)
						{
							work[j] = work[j] + v * a[l, j + offset];
							j = j + 1;
						}
						l = l + 1;
					}
					offset = 1 - ci1;
					j = ci1;
					while (j <= ci2)
					{
						c[j, m] = c[j, m] + work[j + offset];
						j = j + 1;
					}
					r = r + 1;
				}
				return;
			}
			l = aj1;
			while (l <= aj2)
			{
				m = ai2 - ai1 + 1;
				offset = ai1 - 1;
				j = 1;
				while (j <= m)
				{
					work[j] = a[j + offset, l];
					j = j + 1;
				}
				r = bi1;
				while (r <= bi2)
				{
					offset = bj1 - 1;
					v = 0;
					j = 1;
					while (j <= m)
					{
						v = v + work[j] * b[r, j + offset];
						j = j + 1;
					}
					c[ci1 + l - aj1, cj1 + r - bi1] = c[ci1 + l - aj1, cj1 + r - bi1] + alpha * v;
					r = r + 1;
				}
				l = l + 1;
			}
		}
	}
}
