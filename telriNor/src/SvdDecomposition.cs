/*
 * Computes a singular value decomposition of a rows×columns matrix, giving singular values and, on
 * request, left vectors u and transposed right vectors vt. DecomposeZeroBased works on arrays
 * indexed from 0, and DecomposeOneBased runs the same steps on arrays indexed from 1 using the
 * one-based helper variants. Each method copies its input, sizes the outputs and picks a path by
 * shape. A triangular pre-factorization runs when one dimension exceeds 1.6 times the other;
 * otherwise the matrix is bidiagonalized directly. Householder transforms then build the vector
 * matrices, and BidiagonalSolver finishes the work and supplies the return value.
 */
#pragma warning disable 1591

using System;

internal sealed class SvdDecomposition
{
    /// <summary>
    /// leftVectorsNeeded and rightVectorsNeeded take 0 for none, 1 for the first minSize vectors
    /// and 2 for all of them. Any other value leaves u or vt as the caller passed it.
    /// additionalMemory chooses between in-place updates and a temporary matrix plus a multiply.
    /// </summary>
    public static bool DecomposeZeroBased(double[,] matrix, int rows, int columns, int leftVectorsNeeded, int rightVectorsNeeded, int additionalMemory, ref double[] singularValues, ref double[,] u, ref double[,] vt)
    {
        bool result = false;
        double[] tauQ = new double[0];
        double[] tauP = new double[0];
        double[] tau = new double[0];
        double[] superDiagonal = new double[0];
        double[] work = new double[0];
        double[,] temp = new double[0, 0];
        bool isUpper = false;
        int minSize = 0;
        int uColumns = 0;
        int vtRows = 0;
        int uRows = 0;
        int vtColumns = 0;
        int i = 0;
        int j = 0;
        // Cloning keeps the caller's matrix intact, since every later step overwrites this copy in
        // place.
        matrix = (double[,])matrix.Clone();
        result = true;
        // An empty matrix returns true at once without allocating singularValues, u or vt, so they
        // keep whatever the caller passed.
        if (rows == 0 | columns == 0)
        {
            return result;
        }
        minSize = System.Math.Min(rows, columns);
        // The array has one slot more than minSize; for a 10×4 input its length is 5.
        singularValues = new double[minSize + 1];
        uColumns = 0;
        uRows = 0;
        // Mode 1 makes u rows×minSize and mode 2 makes it rows×rows. For a 10×4 input that is 10×4
        // or 10×10.
        if (leftVectorsNeeded == 1)
        {
            uRows = rows;
            uColumns = minSize;
            u = new double[uRows - 1 + 1, uColumns - 1 + 1];
        }
        if (leftVectorsNeeded == 2)
        {
            uRows = rows;
            uColumns = rows;
            u = new double[uRows - 1 + 1, uColumns - 1 + 1];
        }
        vtRows = 0;
        vtColumns = 0;
        // Mode 1 makes vt minSize×columns and mode 2 makes it columns×columns; for a 10×4 input
        // both are 4×4.
        if (rightVectorsNeeded == 1)
        {
            vtRows = minSize;
            vtColumns = columns;
            vt = new double[vtRows - 1 + 1, vtColumns - 1 + 1];
        }
        if (rightVectorsNeeded == 2)
        {
            vtRows = columns;
            vtColumns = columns;
            vt = new double[vtRows - 1 + 1, vtColumns - 1 + 1];
        }
        // Tall case: for 10×4, 10 > 6.4, so a QR step first shrinks the work to a columns×columns
        // triangle. A 6×4 input falls through because 6 < 6.4.
        if (rows > 1.6 * columns)
        {
            if (leftVectorsNeeded == 0)
            {
                LinearAlgebra2.QrDecomposeZeroBased(ref matrix, rows, columns, ref tau);
                // Zeroing below the diagonal of the leading columns×columns block leaves an upper
                // triangle, which is then bidiagonalized.
                i = 0;
                for (; i <= columns - 1; i++)
                {
                    j = 0;
                    for (; j <= i - 1; j++)
                    {
                        matrix[i, j] = 0.0;
                    }
                }
                SvdHouseholder.Bidiagonalize(ref matrix, columns, columns, ref tauQ, ref tauP);
                SvdHouseholder.BuildRightVectors(ref matrix, columns, columns, ref tauP, vtRows, ref vt);
                SvdHouseholder.ExtractBidiagonal(ref matrix, columns, columns, ref isUpper, ref singularValues, ref superDiagonal);
                // u is passed with a row count of 0, so the solver updates only the singular
                // values and vt.
                result = BidiagonalSolver.SolveZeroBased(ref singularValues, superDiagonal, columns, isUpper, false, ref u, 0, ref matrix, 0, ref vt, vtColumns);
                return result;
            }
            else
            {
                LinearAlgebra2.QrDecomposeZeroBased(ref matrix, rows, columns, ref tau);
                // ComputeLeftVectors reads matrix and tau, so it must run before the loop below
                // overwrites the lower part of matrix.
                LinearAlgebra2.ComputeLeftVectors(ref matrix, rows, columns, ref tau, uColumns, ref u);
                i = 0;
                for (; i <= columns - 1; i++)
                {
                    j = 0;
                    for (; j <= i - 1; j++)
                    {
                        matrix[i, j] = 0.0;
                    }
                }
                SvdHouseholder.Bidiagonalize(ref matrix, columns, columns, ref tauQ, ref tauP);
                SvdHouseholder.BuildRightVectors(ref matrix, columns, columns, ref tauP, vtRows, ref vt);
                SvdHouseholder.ExtractBidiagonal(ref matrix, columns, columns, ref isUpper, ref singularValues, ref superDiagonal);
                // additionalMemory below 1 applies the bidiagonal's left transforms to u in place.
                // Otherwise the transforms go into a columns×columns temp, the solver updates
                // temp, and one multiply rebuilds u.
                if (additionalMemory < 1)
                {
                    SvdHouseholder.ApplyLeftRotations(ref matrix, columns, columns, ref tauQ, ref u, rows, columns, true, false);
                    result = BidiagonalSolver.SolveZeroBased(ref singularValues, superDiagonal, columns, isUpper, false, ref u, rows, ref matrix, 0, ref vt, vtColumns);
                }
                else
                {
                    // Scratch space of max(rows, columns) + 1 entries for the transposes and the
                    // multiply.
                    work = new double[System.Math.Max(rows, columns) + 1];
                    SvdHouseholder.BuildLeftVectors(ref matrix, columns, columns, ref tauQ, columns, ref temp);
                    // The current u is saved into matrix because the multiply below writes matrix
                    // × tempᵀ back over u.
                    LinearAlgebraKernels.CopyMatrixBlock(ref u, 0, rows - 1, 0, columns - 1, ref matrix, 0, rows - 1, 0, columns - 1);
                    // temp is transposed before the solver, and the multiply reads it transposed
                    // again, so the product uses temp in its original orientation.
                    LinearAlgebraKernels.TransposeMatrixInPlace(ref temp, 0, columns - 1, 0, columns - 1, ref work);
                    result = BidiagonalSolver.SolveZeroBased(ref singularValues, superDiagonal, columns, isUpper, false, ref u, 0, ref temp, columns, ref vt, vtColumns);
                    LinearAlgebraKernels.MatrixMultiplyAccumulate(ref matrix, 0, rows - 1, 0, columns - 1, false, ref temp, 0, columns - 1, 0, columns - 1, true, 1.0, ref u, 0, rows - 1, 0, columns - 1, 0.0, ref work);
                }
                return result;
            }
        }
        // Wide case: for 3×5, 5 > 4.8, so the matrix is first reduced to a rows×rows block.
        // Otherwise, for 4×5, it falls through to direct bidiagonalization.
        if (columns > 1.6 * rows)
        {
            if (rightVectorsNeeded == 0)
            {
                MatrixDecompositions.ComputeQrDecomposition(ref matrix, rows, columns, ref tau);
                i = 0;
                // Zeroing above the diagonal of the leading rows×rows block keeps only its lower
                // triangle for bidiagonalization.
                for (; i <= rows - 1; i++)
                {
                    j = i + 1;
                    for (; j <= rows - 1; j++)
                    {
                        matrix[i, j] = 0.0;
                    }
                }
                SvdHouseholder.Bidiagonalize(ref matrix, rows, rows, ref tauQ, ref tauP);
                SvdHouseholder.BuildLeftVectors(ref matrix, rows, rows, ref tauQ, uColumns, ref u);
                SvdHouseholder.ExtractBidiagonal(ref matrix, rows, rows, ref isUpper, ref singularValues, ref superDiagonal);
                // u is transposed around the solver call and transposed back afterwards, restoring
                // its rows×columns layout.
                work = new double[rows + 1];
                LinearAlgebraKernels.TransposeMatrixInPlace(ref u, 0, uRows - 1, 0, uColumns - 1, ref work);
                // matrix fills the solver's first vector slot with 0 rows, and vt is passed with 0
                // columns, so only the singular values and u change.
                result = BidiagonalSolver.SolveZeroBased(ref singularValues, superDiagonal, rows, isUpper, false, ref matrix, 0, ref u, uRows, ref vt, 0);
                LinearAlgebraKernels.TransposeMatrixInPlace(ref u, 0, uRows - 1, 0, uColumns - 1, ref work);
                return result;
            }
            else
            {
                MatrixDecompositions.ComputeQrDecomposition(ref matrix, rows, columns, ref tau);
                // ComputeQAccumulation reads matrix, so vt is built before the loop below
                // overwrites part of it.
                MatrixDecompositions.ComputeQAccumulation(ref matrix, rows, columns, ref tau, vtRows, ref vt);
                i = 0;
                for (; i <= rows - 1; i++)
                {
                    j = i + 1;
                    for (; j <= rows - 1; j++)
                    {
                        matrix[i, j] = 0.0;
                    }
                }
                SvdHouseholder.Bidiagonalize(ref matrix, rows, rows, ref tauQ, ref tauP);
                SvdHouseholder.BuildLeftVectors(ref matrix, rows, rows, ref tauQ, uColumns, ref u);
                SvdHouseholder.ExtractBidiagonal(ref matrix, rows, rows, ref isUpper, ref singularValues, ref superDiagonal);
                work = new double[System.Math.Max(rows, columns) + 1];
                LinearAlgebraKernels.TransposeMatrixInPlace(ref u, 0, uRows - 1, 0, uColumns - 1, ref work);
                // additionalMemory below 1 applies the right transforms to vt in place. Otherwise
                // temp receives them, the solver updates temp, and vt becomes temp × the saved vt.
                if (additionalMemory < 1)
                {
                    SvdHouseholder.ApplyRightRotations(ref matrix, rows, rows, ref tauP, ref vt, rows, columns, false, true);
                    result = BidiagonalSolver.SolveZeroBased(ref singularValues, superDiagonal, rows, isUpper, false, ref matrix, 0, ref u, uRows, ref vt, columns);
                }
                else
                {
                    SvdHouseholder.BuildRightVectors(ref matrix, rows, rows, ref tauP, rows, ref temp);
                    result = BidiagonalSolver.SolveZeroBased(ref singularValues, superDiagonal, rows, isUpper, false, ref matrix, 0, ref u, uRows, ref temp, rows);
                    // vt is saved into matrix because the multiply then writes temp × matrix back
                    // over vt.
                    LinearAlgebraKernels.CopyMatrixBlock(ref vt, 0, rows - 1, 0, columns - 1, ref matrix, 0, rows - 1, 0, columns - 1);
                    LinearAlgebraKernels.MatrixMultiplyAccumulate(ref temp, 0, rows - 1, 0, rows - 1, false, ref matrix, 0, rows - 1, 0, columns - 1, false, 1.0, ref vt, 0, rows - 1, 0, columns - 1, 0.0, ref work);
                }
                // Restores u from the transposed layout it had during the solve.
                LinearAlgebraKernels.TransposeMatrixInPlace(ref u, 0, uRows - 1, 0, uColumns - 1, ref work);
                return result;
            }
        }
        // Neither side exceeds 1.6 times the other, so the full matrix is bidiagonalized without a
        // pre-factorization, and minSize is the bidiagonal size.
        if (rows <= columns)
        {
            SvdHouseholder.Bidiagonalize(ref matrix, rows, columns, ref tauQ, ref tauP);
            SvdHouseholder.BuildLeftVectors(ref matrix, rows, columns, ref tauQ, uColumns, ref u);
            SvdHouseholder.BuildRightVectors(ref matrix, rows, columns, ref tauP, vtRows, ref vt);
            SvdHouseholder.ExtractBidiagonal(ref matrix, rows, columns, ref isUpper, ref singularValues, ref superDiagonal);
            work = new double[rows + 1];
            // As in the wide case, u is transposed only for the duration of the solver call.
            LinearAlgebraKernels.TransposeMatrixInPlace(ref u, 0, uRows - 1, 0, uColumns - 1, ref work);
            result = BidiagonalSolver.SolveZeroBased(ref singularValues, superDiagonal, minSize, isUpper, false, ref matrix, 0, ref u, uRows, ref vt, vtColumns);
            LinearAlgebraKernels.TransposeMatrixInPlace(ref u, 0, uRows - 1, 0, uColumns - 1, ref work);
            return result;
        }
        else
        {
            // Tall matrices under the 1.6 ratio, such as 6×4, are handled here.
            SvdHouseholder.Bidiagonalize(ref matrix, rows, columns, ref tauQ, ref tauP);
            SvdHouseholder.BuildLeftVectors(ref matrix, rows, columns, ref tauQ, uColumns, ref u);
            SvdHouseholder.BuildRightVectors(ref matrix, rows, columns, ref tauP, vtRows, ref vt);
            SvdHouseholder.ExtractBidiagonal(ref matrix, rows, columns, ref isUpper, ref singularValues, ref superDiagonal);
            // The non-short-circuit | evaluates both sides. Only when additionalMemory is at least
            // 2 and left vectors are wanted does u go through a minSize×rows transposed copy.
            if (additionalMemory < 2 | leftVectorsNeeded == 0)
            {
                result = BidiagonalSolver.SolveZeroBased(ref singularValues, superDiagonal, minSize, isUpper, false, ref u, uRows, ref matrix, 0, ref vt, vtColumns);
            }
            else
            {
                temp = new double[minSize - 1 + 1, rows - 1 + 1];
                LinearAlgebraKernels.CopyTransposedBlock(ref u, 0, rows - 1, 0, minSize - 1, ref temp, 0, minSize - 1, 0, rows - 1);
                result = BidiagonalSolver.SolveZeroBased(ref singularValues, superDiagonal, minSize, isUpper, false, ref u, 0, ref temp, rows, ref vt, vtColumns);
                // Copies the updated transposed block back into u's rows×minSize area.
                LinearAlgebraKernels.CopyTransposedBlock(ref temp, 0, minSize - 1, 0, rows - 1, ref u, 0, rows - 1, 0, minSize - 1);
            }
            return result;
        }
    }

    /// <summary>
    /// Same steps as DecomposeZeroBased for arrays whose used elements start at index 1. Every
    /// output gets an extra leading row and column, and loops run from 1 through the count
    /// inclusive.
    /// </summary>
    public static bool DecomposeOneBased(double[,] matrix, int rows, int columns, int leftVectorsNeeded, int rightVectorsNeeded, int additionalMemory, ref double[] singularValues, ref double[,] u, ref double[,] vt)
    {
        bool result = false;
        double[] tauQ = new double[0];
        double[] tauP = new double[0];
        double[] tau = new double[0];
        double[] superDiagonal = new double[0];
        double[] work = new double[0];
        double[,] temp = new double[0, 0];
        bool isUpper = false;
        int minSize = 0;
        int uColumns = 0;
        int vtRows = 0;
        int uRows = 0;
        int vtColumns = 0;
        int i = 0;
        int j = 0;
        matrix = (double[,])matrix.Clone();
        result = true;
        // An empty matrix returns true with nothing allocated, as in the zero-based form.
        if (rows == 0 | columns == 0)
        {
            return result;
        }
        minSize = System.Math.Min(rows, columns);
        singularValues = new double[minSize + 1];
        uColumns = 0;
        uRows = 0;
        if (leftVectorsNeeded == 1)
        {
            uRows = rows;
            uColumns = minSize;
            // Dimensions are count + 1 so that index count is valid; a thin request on a 10×4
            // input gives an 11×5 array.
            u = new double[uRows + 1, uColumns + 1];
        }
        if (leftVectorsNeeded == 2)
        {
            uRows = rows;
            uColumns = rows;
            u = new double[uRows + 1, uColumns + 1];
        }
        vtRows = 0;
        vtColumns = 0;
        if (rightVectorsNeeded == 1)
        {
            vtRows = minSize;
            vtColumns = columns;
            vt = new double[vtRows + 1, vtColumns + 1];
        }
        if (rightVectorsNeeded == 2)
        {
            vtRows = columns;
            vtColumns = columns;
            vt = new double[vtRows + 1, vtColumns + 1];
        }
        // Same 1.6 ratio test; a 5×3 input (5 > 4.8) takes this QR path.
        if (rows > 1.6 * columns)
        {
            if (leftVectorsNeeded == 0)
            {
                LinearAlgebra2.QrDecompose(ref matrix, rows, columns, ref tau);
                // The loop starts at row 2 because row 1 has nothing below the diagonal in
                // one-based numbering.
                i = 2;
                for (; i <= columns; i++)
                {
                    j = 1;
                    for (; j <= i - 1; j++)
                    {
                        matrix[i, j] = 0.0;
                    }
                }
                SvdHouseholder.BidiagonalizeWithTransforms(ref matrix, columns, columns, ref tauQ, ref tauP);
                SvdHouseholder.AccumulateRightTransforms(ref matrix, columns, columns, ref tauP, vtRows, ref vt);
                SvdHouseholder.ExtractBidiagonalFull(ref matrix, columns, columns, ref isUpper, ref singularValues, ref superDiagonal);
                result = BidiagonalSolver.SolveOneBased(ref singularValues, superDiagonal, columns, isUpper, false, ref u, 0, ref matrix, 0, ref vt, vtColumns);
                return result;
            }
            else
            {
                LinearAlgebra2.QrDecompose(ref matrix, rows, columns, ref tau);
                // IdentityFromVectors reads matrix and tau, so it runs before the loop below
                // clears the lower part of matrix.
                LinearAlgebra2.IdentityFromVectors(ref matrix, rows, columns, ref tau, uColumns, ref u);
                i = 2;
                for (; i <= columns; i++)
                {
                    j = 1;
                    for (; j <= i - 1; j++)
                    {
                        matrix[i, j] = 0.0;
                    }
                }
                SvdHouseholder.BidiagonalizeWithTransforms(ref matrix, columns, columns, ref tauQ, ref tauP);
                SvdHouseholder.AccumulateRightTransforms(ref matrix, columns, columns, ref tauP, vtRows, ref vt);
                SvdHouseholder.ExtractBidiagonalFull(ref matrix, columns, columns, ref isUpper, ref singularValues, ref superDiagonal);
                // additionalMemory below 1 updates u in place over all rows rows. Otherwise temp
                // and a final multiply rebuild u, as in the zero-based form.
                if (additionalMemory < 1)
                {
                    SvdHouseholder.ApplyLeftRotationsOneBased(ref matrix, columns, columns, ref tauQ, ref u, rows, columns, true, false);
                    result = BidiagonalSolver.SolveOneBased(ref singularValues, superDiagonal, columns, isUpper, false, ref u, rows, ref matrix, 0, ref vt, vtColumns);
                }
                else
                {
                    work = new double[System.Math.Max(rows, columns) + 1];
                    SvdHouseholder.AccumulateLeftTransforms(ref matrix, columns, columns, ref tauQ, columns, ref temp);
                    // u is saved into matrix because the multiply below writes matrix × tempᵀ back
                    // into rows 1..rows of u.
                    LinearAlgebraKernels.CopyMatrixBlock(ref u, 1, rows, 1, columns, ref matrix, 1, rows, 1, columns);
                    LinearAlgebraKernels.TransposeMatrixInPlace(ref temp, 1, columns, 1, columns, ref work);
                    result = BidiagonalSolver.SolveOneBased(ref singularValues, superDiagonal, columns, isUpper, false, ref u, 0, ref temp, columns, ref vt, vtColumns);
                    LinearAlgebraKernels.MatrixMultiplyAccumulate(ref matrix, 1, rows, 1, columns, false, ref temp, 1, columns, 1, columns, true, 1.0, ref u, 1, rows, 1, columns, 0.0, ref work);
                }
                return result;
            }
        }
        // Wide path; a 3×5 input (5 > 4.8) is reduced to a rows×rows block first.
        if (columns > 1.6 * rows)
        {
            if (rightVectorsNeeded == 0)
            {
                MatrixDecompositions.ComputeLqDecomposition(ref matrix, rows, columns, ref tau);
                i = 1;
                // The outer loop stops at rows - 1 because the last row has nothing above the
                // diagonal inside the rows×rows block.
                for (; i <= rows - 1; i++)
                {
                    j = i + 1;
                    for (; j <= rows; j++)
                    {
                        matrix[i, j] = 0.0;
                    }
                }
                SvdHouseholder.BidiagonalizeWithTransforms(ref matrix, rows, rows, ref tauQ, ref tauP);
                SvdHouseholder.AccumulateLeftTransforms(ref matrix, rows, rows, ref tauQ, uColumns, ref u);
                SvdHouseholder.ExtractBidiagonalFull(ref matrix, rows, rows, ref isUpper, ref singularValues, ref superDiagonal);
                // Transpose scratch of rows + 1 entries.
                work = new double[rows + 1];
                LinearAlgebraKernels.TransposeMatrixInPlace(ref u, 1, uRows, 1, uColumns, ref work);
                // With 0 rows for matrix and 0 columns for vt, the solver updates only the
                // singular values and u.
                result = BidiagonalSolver.SolveOneBased(ref singularValues, superDiagonal, rows, isUpper, false, ref matrix, 0, ref u, uRows, ref vt, 0);
                LinearAlgebraKernels.TransposeMatrixInPlace(ref u, 1, uRows, 1, uColumns, ref work);
                return result;
            }
            else
            {
                MatrixDecompositions.ComputeLqDecomposition(ref matrix, rows, columns, ref tau);
                // ComputeLqFactors reads matrix, so vt is filled before the loop below overwrites
                // part of it.
                MatrixDecompositions.ComputeLqFactors(ref matrix, rows, columns, ref tau, vtRows, ref vt);
                i = 1;
                for (; i <= rows - 1; i++)
                {
                    j = i + 1;
                    for (; j <= rows; j++)
                    {
                        matrix[i, j] = 0.0;
                    }
                }
                SvdHouseholder.BidiagonalizeWithTransforms(ref matrix, rows, rows, ref tauQ, ref tauP);
                SvdHouseholder.AccumulateLeftTransforms(ref matrix, rows, rows, ref tauQ, uColumns, ref u);
                SvdHouseholder.ExtractBidiagonalFull(ref matrix, rows, rows, ref isUpper, ref singularValues, ref superDiagonal);
                work = new double[System.Math.Max(rows, columns) + 1];
                LinearAlgebraKernels.TransposeMatrixInPlace(ref u, 1, uRows, 1, uColumns, ref work);
                // additionalMemory below 1 applies the right transforms to vt directly. Otherwise
                // temp receives them and a final multiply rebuilds vt.
                if (additionalMemory < 1)
                {
                    SvdHouseholder.ApplyRightRotationsOneBased(ref matrix, rows, rows, ref tauP, ref vt, rows, columns, false, true);
                    result = BidiagonalSolver.SolveOneBased(ref singularValues, superDiagonal, rows, isUpper, false, ref matrix, 0, ref u, uRows, ref vt, columns);
                }
                else
                {
                    SvdHouseholder.AccumulateRightTransforms(ref matrix, rows, rows, ref tauP, rows, ref temp);
                    result = BidiagonalSolver.SolveOneBased(ref singularValues, superDiagonal, rows, isUpper, false, ref matrix, 0, ref u, uRows, ref temp, rows);
                    // vt is saved into matrix so the product temp × matrix can be written back
                    // into vt.
                    LinearAlgebraKernels.CopyMatrixBlock(ref vt, 1, rows, 1, columns, ref matrix, 1, rows, 1, columns);
                    LinearAlgebraKernels.MatrixMultiplyAccumulate(ref temp, 1, rows, 1, rows, false, ref matrix, 1, rows, 1, columns, false, 1.0, ref vt, 1, rows, 1, columns, 0.0, ref work);
                }
                // Undoes the transpose of u made before the solver.
                LinearAlgebraKernels.TransposeMatrixInPlace(ref u, 1, uRows, 1, uColumns, ref work);
                return result;
            }
        }
        // Direct bidiagonalization when neither side exceeds 1.6 times the other, for example 4×5.
        if (rows <= columns)
        {
            SvdHouseholder.BidiagonalizeWithTransforms(ref matrix, rows, columns, ref tauQ, ref tauP);
            SvdHouseholder.AccumulateLeftTransforms(ref matrix, rows, columns, ref tauQ, uColumns, ref u);
            SvdHouseholder.AccumulateRightTransforms(ref matrix, rows, columns, ref tauP, vtRows, ref vt);
            SvdHouseholder.ExtractBidiagonalFull(ref matrix, rows, columns, ref isUpper, ref singularValues, ref superDiagonal);
            work = new double[rows + 1];
            LinearAlgebraKernels.TransposeMatrixInPlace(ref u, 1, uRows, 1, uColumns, ref work);
            result = BidiagonalSolver.SolveOneBased(ref singularValues, superDiagonal, minSize, isUpper, false, ref matrix, 0, ref u, uRows, ref vt, vtColumns);
            LinearAlgebraKernels.TransposeMatrixInPlace(ref u, 1, uRows, 1, uColumns, ref work);
            return result;
        }
        else
        {
            SvdHouseholder.BidiagonalizeWithTransforms(ref matrix, rows, columns, ref tauQ, ref tauP);
            SvdHouseholder.AccumulateLeftTransforms(ref matrix, rows, columns, ref tauQ, uColumns, ref u);
            SvdHouseholder.AccumulateRightTransforms(ref matrix, rows, columns, ref tauP, vtRows, ref vt);
            SvdHouseholder.ExtractBidiagonalFull(ref matrix, rows, columns, ref isUpper, ref singularValues, ref superDiagonal);
            // | evaluates both operands. A transposed temp copy is used only when additionalMemory
            // is 2 or more and left vectors are requested.
            if (additionalMemory < 2 | leftVectorsNeeded == 0)
            {
                result = BidiagonalSolver.SolveOneBased(ref singularValues, superDiagonal, minSize, isUpper, false, ref u, uRows, ref matrix, 0, ref vt, vtColumns);
            }
            else
            {
                // temp is (minSize + 1)×(rows + 1) so the one-based transposed block fits at
                // indices 1..minSize by 1..rows.
                temp = new double[minSize + 1, rows + 1];
                LinearAlgebraKernels.CopyTransposedBlock(ref u, 1, rows, 1, minSize, ref temp, 1, minSize, 1, rows);
                result = BidiagonalSolver.SolveOneBased(ref singularValues, superDiagonal, minSize, isUpper, false, ref u, 0, ref temp, rows, ref vt, vtColumns);
                // Writes the solver's updated block back into u, transposed to rows×minSize.
                LinearAlgebraKernels.CopyTransposedBlock(ref temp, 1, minSize, 1, rows, ref u, 1, rows, 1, minSize);
            }
            return result;
        }
    }
}
