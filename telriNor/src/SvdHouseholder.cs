/*
 * Reduces a rows-by-columns matrix to bidiagonal form with Householder reflectors, then rebuilds
 * or applies the orthogonal factors and reads out the bidiagonal. When rows >= columns the result
 * is upper bidiagonal: column reflectors (scales in tauQ) start at the diagonal and row reflectors
 * (scales in tauP) start right of it. Otherwise the result is lower bidiagonal and that offset
 * moves to the column reflectors. The reflectors are stored in place in the reduced matrix, so the
 * factor builders and apply routines must get the same matrix and tau arrays the reduction
 * produced. Two parallel sets exist: one indexes from 0, the other from 1 with row, column and
 * element 0 unused.
 */
using System;


internal  sealed class SvdHouseholder
{
	public static void Bidiagonalize( ref double[,] matrix, int rows, int columns, ref double[] tauQ, ref double[] tauP )
	{
		double[] work = new double[ 0 ];
		double[] vector = new double[ 0 ];
		int maxSize = 0;
		int i = 0;
		double tau = 0d;
		int k = 0;
		int offset = 0;
		// Empty input returns at once, leaving tauQ and tauP as passed in.
		if ( ( columns <= 0 ) | ( rows <= 0 ) )
		{
			return;
		}
		// Scratch vectors are 1-based with slot 0 unused, so they need one element more than the
		// longest reflector.
		maxSize = Math.Max( rows, columns );
		work = new double[ maxSize + 1 ];
		vector = new double[ maxSize + 1 ];
		// Each tau array gets min(rows, columns) entries, one per reduction step.
		if ( rows >= columns )
		{
			tauQ = new double[ columns - 1 + 1 ];
			tauP = new double[ columns - 1 + 1 ];
		}
		else
		{
			tauQ = new double[ rows - 1 + 1 ];
			tauP = new double[ rows - 1 + 1 ];
		}
		if ( rows >= columns )
		{
			i = 0;
			while ( i <= ( columns - 1 ) )
			{
				// Copies column i from row i down into vector[1..rows-i]; e.g. rows 5, i 2 takes
				// rows 2, 3 and 4.
				offset = i - 1;
				k = 1;
				while ( k <= ( rows - i ) )
				{
					vector[ k ] = matrix[ k + offset, i ];
					k++;
				}
				// MakeHouseholder rewrites vector in place and returns the scale in tau; the
				// rewritten vector is copied back into the same column.
				LinearAlgebra.MakeHouseholder( ref vector, rows - i, ref tau );
				tauQ[ i ] = tau;
				offset = 1 - i;
				k = i;
				while ( k <= ( rows - 1 ) )
				{
					matrix[ k, i ] = vector[ k + offset ];
					k++;
				}
				// The update uses the reflector with its first entry forced to 1, while the matrix
				// slot keeps the value MakeHouseholder left there.
				vector[ 1 ] = 1d;
				// Passes rows i..rows-1 and columns i+1..columns-1, so column i, now holding the
				// reflector, is left out of the update.
				LinearAlgebra.RankOneUpdateRows( ref matrix, tau, ref vector, i, rows - 1, i + 1, columns - 1, ref work );
				// The row reflector comes from row i right of the diagonal; the last column has
				// nothing there, so its tauP is 0.
				if ( i < ( columns - 1 ) )
				{
					offset = i + 1 - 1;
					k = 1;
					while ( k <= ( columns - i - 1 ) )
					{
						vector[ k ] = matrix[ i, k + offset ];
						k++;
					}
					LinearAlgebra.MakeHouseholder( ref vector, columns - 1 - i, ref tau );
					tauP[ i ] = tau;
					offset = 1 - ( i + 1 );
					k = i + 1;
					while ( k <= ( columns - 1 ) )
					{
						matrix[ i, k ] = vector[ k + offset ];
						k++;
					}
					vector[ 1 ] = 1d;
					// Starts at row i+1, so row i keeps the row reflector just stored.
					LinearAlgebra.RankOneUpdateColumns( ref matrix, tau, ref vector, i + 1, rows - 1, i + 1, columns - 1, ref work );
				}
				else
				{
					tauP[ i ] = 0d;
				}
				i++;
			}
			return;
		}
		// For rows < columns the roles swap: the row reflector starts at the diagonal and the
		// column reflector one row below it. The result is lower bidiagonal, and the last row's
		// tauQ is 0.
		i = 0;
		while ( i <= ( rows - 1 ) )
		{
			offset = i - 1;
			k = 1;
			while ( k <= ( columns - i ) )
			{
				vector[ k ] = matrix[ i, k + offset ];
				k++;
			}
			LinearAlgebra.MakeHouseholder( ref vector, columns - i, ref tau );
			tauP[ i ] = tau;
			offset = 1 - i;
			k = i;
			while ( k <= ( columns - 1 ) )
			{
				matrix[ i, k ] = vector[ k + offset ];
				k++;
			}
			vector[ 1 ] = 1d;
			LinearAlgebra.RankOneUpdateColumns( ref matrix, tau, ref vector, i + 1, rows - 1, i, columns - 1, ref work );
			if ( i < ( rows - 1 ) )
			{
				offset = i + 1 - 1;
				k = 1;
				while ( k <= ( rows - 1 - i ) )
				{
					vector[ k ] = matrix[ k + offset, i ];
					k++;
				}
				LinearAlgebra.MakeHouseholder( ref vector, rows - 1 - i, ref tau );
				tauQ[ i ] = tau;
				offset = 1 - ( i + 1 );
				k = i + 1;
				while ( k <= ( rows - 1 ) )
				{
					matrix[ k, i ] = vector[ k + offset ];
					k++;
				}
				vector[ 1 ] = 1d;
				LinearAlgebra.RankOneUpdateRows( ref matrix, tau, ref vector, i + 1, rows - 1, i + 1, columns - 1, ref work );
			}
			else
			{
				tauQ[ i ] = 0d;
			}
			i++;
		}
	}

	/// <summary>
	/// Builds the first count columns of the left factor as a rows-by-count matrix: starts from the
	/// identity's first count columns and applies the stored column reflectors from the left.
	/// </summary>
	public static void BuildLeftVectors( ref double[,] matrix, int rows, int columns, ref double[] tauQ, int count, ref double[,] result )
	{
		int i = 0;
		int j = 0;
		// Any zero size or count leaves result as passed in.
		if ( ( ( rows == 0 ) | ( columns == 0 ) ) | ( count == 0 ) )
		{
			return;
		}
		result = new double[ rows - 1 + 1, count - 1 + 1 ];
		i = 0;
		while ( i <= ( rows - 1 ) )
		{
			j = 0;
			while ( j <= ( count - 1 ) )
			{
				if ( i == j )
				{
					result[ i, j ] = 1d;
				}
				else
				{
					result[ i, j ] = 0d;
				}
				j++;
			}
			i++;
		}
		ApplyLeftRotations( ref matrix, rows, columns, ref tauQ, ref result, rows, count, false, false );
	}

	/// <summary>
	/// Multiplies target by the left factor or its transpose, from the left or, with fromRight,
	/// from the right, one stored reflector at a time through rank-one updates. The target must
	/// have at least rows rows for a left product, or rows columns for a right one.
	/// </summary>
	public static void ApplyLeftRotations( ref double[,] matrix, int rows, int columns, ref double[] tau, ref double[,] target, int targetRows, int targetColumns, bool fromRight, bool transpose )
	{
		int i = 0;
		int start = 0;
		int end = 0;
		int step = 0;
		double[] vector = new double[ 0 ];
		double[] work = new double[ 0 ];
		int maxSize = 0;
		int k = 0;
		int offset = 0;
		if ( ( ( rows <= 0 ) | ( columns <= 0 ) ) | ( targetRows <= 0 ) | ( targetColumns <= 0 ) )
		{
			return;
		}
		maxSize = Math.Max( rows, columns );
		maxSize = Math.Max( maxSize, targetRows );
		maxSize = Math.Max( maxSize, targetColumns );
		vector = new double[ maxSize + 1 ];
		work = new double[ maxSize + 1 ];
		// Product order sets reflector order: a left product without transpose runs last to first,
		// e.g. columns 3 gives i = 2, 1, 0. fromRight or transpose reverses that, and the two
		// together restore it.
		if ( rows >= columns )
		{
			if ( !fromRight )
			{
				start = columns - 1;
				end = 0;
				step = -1;
			}
			else
			{
				start = 0;
				end = columns - 1;
				step = 1;
			}
			if ( transpose )
			{
				i = start;
				start = end;
				end = i;
				step = -step;
			}
			i = start;
			// A do-while is enough here because columns is at least 1, so at least one reflector
			// exists.
			do
			{
				offset = i - 1;
				k = 1;
				while ( k <= ( rows - i ) )
				{
					vector[ k ] = matrix[ k + offset, i ];
					k++;
				}
				vector[ 1 ] = 1d;
				if ( fromRight )
				{
					LinearAlgebra.RankOneUpdateColumns( ref target, tau[ i ], ref vector, 0, targetRows - 1, i, rows - 1, ref work );
				}
				else
				{
					LinearAlgebra.RankOneUpdateRows( ref target, tau[ i ], ref vector, i, rows - 1, 0, targetColumns - 1, ref work );
				}
				i = i + step;
			}
			while ( i != ( end + step ) );
			return;
		}
		// For rows < columns the reflectors start one row below the diagonal and there are only
		// rows-1 of them.
		if ( !fromRight )
		{
			start = rows - 2;
			end = 0;
			step = -1;
		}
		else
		{
			start = 0;
			end = rows - 2;
			step = 1;
		}
		if ( transpose )
		{
			i = start;
			start = end;
			end = i;
			step = -step;
		}
		// With a single row there is no reflector, and start would be -1 or the loop would never
		// reach end plus step, so it is skipped.
		if ( ( rows - 1 ) > 0 )
		{
			i = start;
			do
			{
				offset = i + 1 - 1;
				k = 1;
				while ( k <= ( rows - i - 1 ) )
				{
					vector[ k ] = matrix[ k + offset, i ];
					k++;
				}
				vector[ 1 ] = 1d;
				if ( fromRight )
				{
					LinearAlgebra.RankOneUpdateColumns( ref target, tau[ i ], ref vector, 0, targetRows - 1, i + 1, rows - 1, ref work );
				}
				else
				{
					LinearAlgebra.RankOneUpdateRows( ref target, tau[ i ], ref vector, i + 1, rows - 1, 0, targetColumns - 1, ref work );
				}
				i = i + step;
			}
			while ( i != ( end + step ) );
		}
	}

	/// <summary>
	/// Builds count rows of the right factor, in the transposed form the transpose flag asks for,
	/// as a count-by-columns matrix starting from the identity's first count rows.
	/// </summary>
	public static void BuildRightVectors( ref double[,] matrix, int rows, int columns, ref double[] tauP, int count, ref double[,] result )
	{
		int i = 0;
		int j = 0;
		if ( ( ( rows == 0 ) | ( columns == 0 ) ) | ( count == 0 ) )
		{
			return;
		}
		result = new double[ count - 1 + 1, columns - 1 + 1 ];
		i = 0;
		while ( i <= ( count - 1 ) )
		{
			j = 0;
			while ( j <= ( columns - 1 ) )
			{
				if ( i == j )
				{
					result[ i, j ] = 1d;
				}
				else
				{
					result[ i, j ] = 0d;
				}
				j++;
			}
			i++;
		}
		ApplyRightRotations( ref matrix, rows, columns, ref tauP, ref result, count, columns, true, true );
	}

	/// <summary>
	/// Counterpart of ApplyLeftRotations for the row reflectors in tauP, read from rows of the
	/// reduced matrix.
	/// </summary>
	public static void ApplyRightRotations( ref double[,] matrix, int rows, int columns, ref double[] tau, ref double[,] target, int targetRows, int targetColumns, bool fromRight, bool transpose )
	{
		int i = 0;
		double[] vector = new double[ 0 ];
		double[] work = new double[ 0 ];
		int maxSize = 0;
		int start = 0;
		int end = 0;
		int step = 0;
		int k = 0;
		int offset = 0;
		if ( ( ( rows <= 0 ) | ( columns <= 0 ) ) | ( targetRows <= 0 ) | ( targetColumns <= 0 ) )
		{
			return;
		}
		maxSize = Math.Max( rows, columns );
		maxSize = Math.Max( maxSize, targetRows );
		maxSize = Math.Max( maxSize, targetColumns );
		vector = new double[ maxSize + 1 ];
		work = new double[ maxSize + 1 ];
		// The flags work the other way round here: fromRight starts from the last reflector, and
		// the order flips when transpose is false; e.g. columns 4, fromRight, no transpose gives i
		// = 0, 1, 2.
		if ( rows >= columns )
		{
			if ( fromRight )
			{
				start = columns - 2;
				end = 0;
				step = -1;
			}
			else
			{
				start = 0;
				end = columns - 2;
				step = 1;
			}
			if ( !transpose )
			{
				i = start;
				start = end;
				end = i;
				step = -step;
			}
			// With one column there is no row reflector, and the method reaches its end without
			// changes.
			if ( columns - 1 > 0 )
			{
				i = start;
				do
				{
					offset = i + 1 - 1;
					k = 1;
					while ( k <= ( columns - 1 - i ) )
					{
						vector[ k ] = matrix[ i, k + offset ];
						k++;
					}
					vector[ 1 ] = 1d;
					if ( fromRight )
					{
						LinearAlgebra.RankOneUpdateColumns( ref target, tau[ i ], ref vector, 0, targetRows - 1, i + 1, columns - 1, ref work );
					}
					else
					{
						LinearAlgebra.RankOneUpdateRows( ref target, tau[ i ], ref vector, i + 1, columns - 1, 0, targetColumns - 1, ref work );
					}
					i = i + step;
				}
				while ( i != ( end + step ) );
				return;
			}
		}
		else
		{
			// For rows < columns there is one reflector per row, each starting at the diagonal, so
			// no guard is needed.
			if ( fromRight )
			{
				start = rows - 1;
				end = 0;
				step = -1;
			}
			else
			{
				start = 0;
				end = rows - 1;
				step = 1;
			}
			if ( !transpose )
			{
				i = start;
				start = end;
				end = i;
				step = -step;
			}
			i = start;
			do
			{
				offset = i - 1;
				k = 1;
				while ( k <= ( columns - i ) )
				{
					vector[ k ] = matrix[ i, k + offset ];
					k++;
				}
				vector[ 1 ] = 1d;
				if ( fromRight )
				{
					LinearAlgebra.RankOneUpdateColumns( ref target, tau[ i ], ref vector, 0, targetRows - 1, i, columns - 1, ref work );
				}
				else
				{
					LinearAlgebra.RankOneUpdateRows( ref target, tau[ i ], ref vector, i, columns - 1, 0, targetColumns - 1, ref work );
				}
				i = i + step;
			}
			while ( i != ( end + step ) );
		}
	}

	/// <summary>
	/// Copies the main diagonal and the superdiagonal (rows &gt;= columns) or subdiagonal
	/// (otherwise) out of the reduced matrix.
	/// </summary>
	public static void ExtractBidiagonal( ref double[,] matrix, int rows, int columns, ref bool isUpper, ref double[] diagonal, ref double[] offDiagonal )
	{
		int i = 0;
		// Set before the empty check, so isUpper is assigned even when the arrays are not.
		isUpper = ( rows >= columns );
		if ( ( rows <= 0 ) | ( columns <= 0 ) )
		{
			return;
		}
		if ( isUpper )
		{
			diagonal = new double[ columns - 1 + 1 ];
			// Both arrays get min(rows, columns) entries, and the last off-diagonal entry is never
			// written, so it stays 0. E.g. for 3 by 2, diagonal gets [0,0] and [1,1] while
			// offDiagonal[0] gets [0,1].
			offDiagonal = new double[ columns - 1 + 1 ];
			i = 0;
			while ( i <= ( columns - 2 ) )
			{
				diagonal[ i ] = matrix[ i, i ];
				offDiagonal[ i ] = matrix[ i, i + 1 ];
				i++;
			}
			diagonal[ columns - 1 ] = matrix[ columns - 1, columns - 1 ];
			return;
		}
		diagonal = new double[ rows - 1 + 1 ];
		offDiagonal = new double[ rows - 1 + 1 ];
		i = 0;
		while ( i <= ( rows - 2 ) )
		{
			diagonal[ i ] = matrix[ i, i ];
			offDiagonal[ i ] = matrix[ i + 1, i ];
			i++;
		}
		diagonal[ rows - 1 ] = matrix[ rows - 1, rows - 1 ];
	}

	/// <summary>
	/// 1-based version of Bidiagonalize: matrix needs at least rows+1 by columns+1 elements, and
	/// each tau array gets min(rows, columns)+1 entries with slot 0 unused.
	/// </summary>
	public static void BidiagonalizeWithTransforms( ref double[,] matrix, int rows, int columns, ref double[] tauQ, ref double[] tauP )
	{
		double[] work = new double[ 0 ];
		double[] vector = new double[ 0 ];
		int minSize = 0;
		int maxSize = 0;
		int i = 0;
		double tau = 0d;
		int columnLength = 0;
		int rowLength = 0;
		int start = 0;
		int fullRowLength = 0;
		int subColumnLength = 0;
		int k = 0;
		int offset = 0;
		// There is no early return for empty input: with rows or columns 0 the loops do not run,
		// but tauQ and tauP are still replaced by one-element arrays.
		minSize = Math.Min( rows, columns );
		maxSize = Math.Max( rows, columns );
		work = new double[ maxSize + 1 ];
		vector = new double[ maxSize + 1 ];
		tauP = new double[ minSize + 1 ];
		tauQ = new double[ minSize + 1 ];
		if ( rows >= columns )
		{
			i = 1;
			while ( i <= columns )
			{
				// Column i from row i down has rows-i+1 entries; e.g. rows 5, i 2 copies rows 2 to
				// 5.
				columnLength = rows - i + 1;
				offset = i - 1;
				k = 1;
				while ( k <= columnLength )
				{
					vector[ k ] = matrix[ k + offset, i ];
					k++;
				}
				LinearAlgebra.MakeHouseholder( ref vector, columnLength, ref tau );
				tauQ[ i ] = tau;
				offset = 1 - i;
				k = i;
				while ( k <= rows )
				{
					matrix[ k, i ] = vector[ k + offset ];
					k++;
				}
				vector[ 1 ] = 1d;
				LinearAlgebra.RankOneUpdateRows( ref matrix, tau, ref vector, i, rows, i + 1, columns, ref work );
				// As in the zero-based pass, the last column has no row reflector, so
				// tauP[columns] is 0.
				if ( i < columns )
				{
					rowLength = columns - i;
					start = i + 1;
					offset = start - 1;
					k = 1;
					while ( k <= rowLength )
					{
						vector[ k ] = matrix[ i, k + offset ];
						k++;
					}
					LinearAlgebra.MakeHouseholder( ref vector, rowLength, ref tau );
					tauP[ i ] = tau;
					offset = 1 - start;
					k = start;
					while ( k <= columns )
					{
						matrix[ i, k ] = vector[ k + offset ];
						k++;
					}
					vector[ 1 ] = 1d;
					LinearAlgebra.RankOneUpdateColumns( ref matrix, tau, ref vector, i + 1, rows, i + 1, columns, ref work );
				}
				else
				{
					tauP[ i ] = 0d;
				}
				i++;
			}
			return;
		}
		// For rows < columns the row reflector starts at the diagonal and the column reflector at
		// row i+1; the last row gets tauQ 0.
		i = 1;
		while ( i <= rows )
		{
			fullRowLength = columns - i + 1;
			offset = i - 1;
			k = 1;
			while ( k <= fullRowLength )
			{
				vector[ k ] = matrix[ i, k + offset ];
				k++;
			}
			LinearAlgebra.MakeHouseholder( ref vector, fullRowLength, ref tau );
			tauP[ i ] = tau;
			offset = 1 - i;
			k = i;
			while ( k <= columns )
			{
				matrix[ i, k ] = vector[ k + offset ];
				k++;
			}
			vector[ 1 ] = 1d;
			LinearAlgebra.RankOneUpdateColumns( ref matrix, tau, ref vector, i + 1, rows, i, columns, ref work );
			if ( i < rows )
			{
				subColumnLength = rows - i;
				start = i + 1;
				offset = start - 1;
				k = 1;
				while ( k <= subColumnLength )
				{
					vector[ k ] = matrix[ k + offset, i ];
					k++;
				}
				LinearAlgebra.MakeHouseholder( ref vector, subColumnLength, ref tau );
				tauQ[ i ] = tau;
				offset = 1 - start;
				k = start;
				while ( k <= rows )
				{
					matrix[ k, i ] = vector[ k + offset ];
					k++;
				}
				vector[ 1 ] = 1d;
				LinearAlgebra.RankOneUpdateRows( ref matrix, tau, ref vector, i + 1, rows, i + 1, columns, ref work );
			}
			else
			{
				tauQ[ i ] = 0d;
			}
			i++;
		}
	}

	/// <summary>
	/// 1-based builder of the first count columns of the left factor; it applies the reflectors
	/// itself rather than through an apply routine.
	/// </summary>
	public static void AccumulateLeftTransforms( ref double[,] matrix, int rows, int columns, ref double[] tauQ, int count, ref double[,] result )
	{
		int i = 0;
		int j = 0;
		int start = 0;
		double[] vector = new double[ 0 ];
		double[] work = new double[ 0 ];
		int length = 0;
		int k = 0;
		int offset = 0;
		if ( ( ( rows == 0 ) | ( columns == 0 ) ) | ( count == 0 ) )
		{
			return;
		}
		// Sized rows+1 by count+1 so that 1-based indexes up to rows and count fit.
		result = new double[ rows + 1, count + 1 ];
		vector = new double[ rows + 1 ];
		work = new double[ count + 1 ];
		i = 1;
		while ( i <= rows )
		{
			j = 1;
			while ( j <= count )
			{
				if ( i == j )
				{
					result[ i, j ] = 1d;
				}
				else
				{
					result[ i, j ] = 0d;
				}
				j++;
			}
			i++;
		}
		if ( rows >= columns )
		{
			// Reflectors go last to first, each from the left, building H(1)...H(k) times the
			// identity. Reflector j only touches rows j and below, which are still zero in the
			// first count identity columns when j > count, so those reflectors are skipped.
			i = Math.Min( columns, count );
			while ( i >= 1 )
			{
				length = rows - i + 1;
				offset = i - 1;
				k = 1;
				while ( k <= length )
				{
					vector[ k ] = matrix[ k + offset, i ];
					k++;
				}
				vector[ 1 ] = 1d;
				LinearAlgebra.RankOneUpdateRows( ref result, tauQ[ i ], ref vector, i, rows, 1, count, ref work );
				i--;
			}
			return;
		}
		// For rows < columns, reflector i touches rows i+1 and below, so it can matter only when i
		// <= count-1; there are rows-1 of them.
		i = Math.Min( rows - 1, count - 1 );
		while ( i >= 1 )
		{
			length = rows - i;
			start = i + 1;
			offset = start - 1;
			k = 1;
			while ( k <= length )
			{
				vector[ k ] = matrix[ k + offset, i ];
				k++;
			}
			vector[ 1 ] = 1d;
			LinearAlgebra.RankOneUpdateRows( ref result, tauQ[ i ], ref vector, i + 1, rows, 1, count, ref work );
			i--;
		}
	}

	/// <summary>
	/// 1-based version of ApplyLeftRotations with the same flags and order; e.g. columns 3, left
	/// product, no transpose runs i = 3, 2, 1.
	/// </summary>
	public static void ApplyLeftRotationsOneBased( ref double[,] matrix, int rows, int columns, ref double[] tau, ref double[,] target, int targetRows, int targetColumns, bool fromRight, bool transpose )
	{
		int i = 0;
		int next = 0;
		int first = 0;
		int last = 0;
		int step = 0;
		double[] vector = new double[ 0 ];
		double[] work = new double[ 0 ];
		int length = 0;
		int maxSize = 0;
		int k = 0;
		int offset = 0;
		if ( ( ( rows <= 0 ) | ( columns <= 0 ) ) | ( targetRows <= 0 ) | ( targetColumns <= 0 ) )
		{
			return;
		}
		maxSize = Math.Max( rows, columns );
		maxSize = Math.Max( maxSize, targetRows );
		maxSize = Math.Max( maxSize, targetColumns );
		vector = new double[ maxSize + 1 ];
		work = new double[ maxSize + 1 ];
		if ( rows >= columns )
		{
			if ( !fromRight )
			{
				first = columns;
				last = 1;
				step = -1;
			}
			else
			{
				first = 1;
				last = columns;
				step = 1;
			}
			if ( transpose )
			{
				i = first;
				first = last;
				last = i;
				step = -step;
			}
			i = first;
			do
			{
				length = rows - i + 1;
				offset = i - 1;
				k = 1;
				while ( k <= length )
				{
					vector[ k ] = matrix[ k + offset, i ];
					k++;
				}
				vector[ 1 ] = 1d;
				if ( fromRight )
				{
					LinearAlgebra.RankOneUpdateColumns( ref target, tau[ i ], ref vector, 1, targetRows, i, rows, ref work );
				}
				else
				{
					LinearAlgebra.RankOneUpdateRows( ref target, tau[ i ], ref vector, i, rows, 1, targetColumns, ref work );
				}
				i = i + step;
			}
			while ( i != ( last + step ) );
			return;
		}
		if ( !fromRight )
		{
			first = rows - 1;
			last = 1;
			step = -1;
		}
		else
		{
			first = 1;
			last = rows - 1;
			step = 1;
		}
		if ( transpose )
		{
			i = first;
			first = last;
			last = i;
			step = -step;
		}
		// A single row has no reflector below the diagonal; the guard keeps the do-while from
		// starting at first 0.
		if ( ( rows - 1 ) > 0 )
		{
			i = first;
			do
			{
				length = rows - i;
				next = i + 1;
				offset = next - 1;
				k = 1;
				while ( k <= length )
				{
					vector[ k ] = matrix[ k + offset, i ];
					k++;
				}
				vector[ 1 ] = 1d;
				if ( fromRight )
				{
					LinearAlgebra.RankOneUpdateColumns( ref target, tau[ i ], ref vector, 1, targetRows, i + 1, rows, ref work );
				}
				else
				{
					LinearAlgebra.RankOneUpdateRows( ref target, tau[ i ], ref vector, i + 1, rows, 1, targetColumns, ref work );
				}
				i = i + step;
			}
			while ( i != ( last + step ) );
		}
	}

	/// <summary>
	/// 1-based builder of count rows of the right factor as a count-by-columns matrix, applying the
	/// row reflectors in tauP from the right, last to first.
	/// </summary>
	public static void AccumulateRightTransforms( ref double[,] matrix, int rows, int columns, ref double[] tauP, int count, ref double[,] result )
	{
		int i = 0;
		int j = 0;
		int start = 0;
		double[] vector = new double[ 0 ];
		double[] work = new double[ 0 ];
		int length = 0;
		int k = 0;
		int offset = 0;
		if ( ( ( rows == 0 ) | ( columns == 0 ) ) | ( count == 0 ) )
		{
			return;
		}
		result = new double[ count + 1, columns + 1 ];
		vector = new double[ columns + 1 ];
		work = new double[ count + 1 ];
		i = 1;
		while ( i <= count )
		{
			j = 1;
			while ( j <= columns )
			{
				if ( i == j )
				{
					result[ i, j ] = 1d;
				}
				else
				{
					result[ i, j ] = 0d;
				}
				j++;
			}
			i++;
		}
		if ( rows >= columns )
		{
			// Reflector i acts on columns i+1 and up, which are zero in the first count identity
			// rows unless i <= count-1; there are columns-1 reflectors.
			i = Math.Min( columns - 1, count - 1 );
			while ( i >= 1 )
			{
				length = columns - i;
				start = i + 1;
				offset = start - 1;
				k = 1;
				while ( k <= length )
				{
					vector[ k ] = matrix[ i, k + offset ];
					k++;
				}
				vector[ 1 ] = 1d;
				LinearAlgebra.RankOneUpdateColumns( ref result, tauP[ i ], ref vector, 1, count, i + 1, columns, ref work );
				i--;
			}
			return;
		}
		// For rows < columns, reflector i acts on columns i and up, so the start is min(rows,
		// count).
		i = Math.Min( rows, count );
		while ( i >= 1 )
		{
			length = columns - i + 1;
			offset = i - 1;
			k = 1;
			while ( k <= length )
			{
				vector[ k ] = matrix[ i, k + offset ];
				k++;
			}
			vector[ 1 ] = 1d;
			LinearAlgebra.RankOneUpdateColumns( ref result, tauP[ i ], ref vector, 1, count, i, columns, ref work );
			i--;
		}
	}

	/// <summary>
	/// 1-based version of ApplyRightRotations, with the same reversed handling of fromRight and
	/// transpose.
	/// </summary>
	public static void ApplyRightRotationsOneBased( ref double[,] matrix, int rows, int columns, ref double[] tau, ref double[,] target, int targetRows, int targetColumns, bool fromRight, bool transpose )
	{
		int i = 0;
		int next = 0;
		double[] vector = new double[ 0 ];
		double[] work = new double[ 0 ];
		int length = 0;
		int maxSize = 0;
		int first = 0;
		int last = 0;
		int step = 0;
		int k = 0;
		int offset = 0;
		if ( ( ( rows <= 0 ) | ( columns <= 0 ) ) | ( targetRows <= 0 ) | ( targetColumns <= 0 ) )
		{
			return;
		}
		maxSize = Math.Max( rows, columns );
		maxSize = Math.Max( maxSize, targetRows );
		maxSize = Math.Max( maxSize, targetColumns );
		vector = new double[ maxSize + 1 ];
		work = new double[ maxSize + 1 ];
		if ( rows >= columns )
		{
			if ( !fromRight )
			{
				first = 1;
				last = columns - 1;
				step = 1;
			}
			else
			{
				first = columns - 1;
				last = 1;
				step = -1;
			}
			if ( !transpose )
			{
				i = first;
				first = last;
				last = i;
				step = -step;
			}
			// With one column there is no row reflector and the method ends without changes.
			if ( columns - 1 > 0 )
			{
				i = first;
				do
				{
					length = columns - i;
					next = i + 1;
					offset = next - 1;
					k = 1;
					while ( k <= length )
					{
						vector[ k ] = matrix[ i, k + offset ];
						k++;
					}
					vector[ 1 ] = 1d;
					if ( fromRight )
					{
						LinearAlgebra.RankOneUpdateColumns( ref target, tau[ i ], ref vector, 1, targetRows, i + 1, columns, ref work );
					}
					else
					{
						LinearAlgebra.RankOneUpdateRows( ref target, tau[ i ], ref vector, i + 1, columns, 1, targetColumns, ref work );
					}
					i = i + step;
				}
				while ( i != ( last + step ) );
				return;
			}
		}
		else
		{
			// For rows < columns there are rows reflectors, one per row, each starting at the
			// diagonal.
			if ( !fromRight )
			{
				first = 1;
				last = rows;
				step = 1;
			}
			else
			{
				first = rows;
				last = 1;
				step = -1;
			}
			if ( !transpose )
			{
				i = first;
				first = last;
				last = i;
				step = -step;
			}
			i = first;
			do
			{
				length = columns - i + 1;
				offset = i - 1;
				k = 1;
				while ( k <= length )
				{
					vector[ k ] = matrix[ i, k + offset ];
					k++;
				}
				vector[ 1 ] = 1d;
				if ( fromRight )
				{
					LinearAlgebra.RankOneUpdateColumns( ref target, tau[ i ], ref vector, 1, targetRows, i, columns, ref work );
				}
				else
				{
					LinearAlgebra.RankOneUpdateRows( ref target, tau[ i ], ref vector, i, columns, 1, targetColumns, ref work );
				}
				i = i + step;
			}
			while ( i != ( last + step ) );
		}
	}

	/// <summary>
	/// 1-based version of ExtractBidiagonal: the arrays get min(rows, columns)+1 entries, slot 0 is
	/// unused and the last off-diagonal slot stays 0.
	/// </summary>
	public static void ExtractBidiagonalFull( ref double[,] matrix, int rows, int columns, ref bool isUpper, ref double[] diagonal, ref double[] offDiagonal )
	{
		int i = 0;
		isUpper = ( rows >= columns );
		// Only zero sizes return early, after isUpper has already been set.
		if ( ( rows == 0 ) | ( columns == 0 ) )
		{
			return;
		}
		if ( isUpper )
		{
			diagonal = new double[ columns + 1 ];
			offDiagonal = new double[ columns + 1 ];
			i = 1;
			while ( i <= ( columns - 1 ) )
			{
				diagonal[ i ] = matrix[ i, i ];
				offDiagonal[ i ] = matrix[ i, i + 1 ];
				i++;
			}
			diagonal[ columns ] = matrix[ columns, columns ];
		}
		else
		{
			diagonal = new double[ rows + 1 ];
			offDiagonal = new double[ rows + 1 ];
			i = 1;
			while ( i <= ( rows - 1 ) )
			{
				diagonal[ i ] = matrix[ i, i ];
				offDiagonal[ i ] = matrix[ i + 1, i ];
				i++;
			}
			diagonal[ rows ] = matrix[ rows, rows ];
		}
	}
}
