/*
 * Factors a square matrix once into a unit lower L and an upper U stored in one array, with the
 * row swaps recorded in piv, so Solve can reuse them for any right-hand side. Solve reorders B by
 * piv, then substitutes forward through L and backward through U. It throws on a zero pivot.
 */
using System;

namespace ScienceKit
{
    /// <summary>
    /// LU decomposition with partial pivoting of a square matrix, for solving A * X = B.
    /// </summary>
    public class LuDecomposition
    {
        private Matrix lu;
        private int[] piv;

        public LuDecomposition(Matrix A)
        {
            lu = A.Clone();
            int n = A.Rows;
            double[][] a = lu.Data;
            piv = new int[n];
            for (int i = 0; i < n; i++) piv[i] = i;
            for (int k = 0; k < n; k++)
            {
                int p = k;
                // Partial pivoting picks the largest magnitude at or below the diagonal: for
                // column values 2, -5, 3, the row holding -5 is chosen.
                for (int i = k + 1; i < n; i++) if (Math.Abs(a[i][k]) > Math.Abs(a[p][k])) p = i;
                if (p != k)
                {
                    double[] row = a[p]; a[p] = a[k]; a[k] = row;
                    // piv[k] ends as the original index of the row now at position k.
                    int t = piv[p]; piv[p] = piv[k]; piv[k] = t;
                }
                if (a[k][k] == 0) continue;
                for (int i = k + 1; i < n; i++)
                {
                    // The multiplier is stored where the eliminated entry was, building L below
                    // the diagonal; L's unit diagonal is implied.
                    a[i][k] /= a[k][k];
                    for (int j = k + 1; j < n; j++) a[i][j] -= a[i][k] * a[k][j];
                }
            }
        }

        private bool IsNonsingular
        {
            get
            {
                for (int j = 0; j < lu.Columns; j++) if (lu[j, j] == 0) return false;
                return true;
            }
        }

        /// <summary>
        /// Returns X with A * X = B.
        /// </summary>
        public Matrix Solve(Matrix B)
        {
            if (B.Rows != lu.Rows) throw new ArgumentException("Matrix row dimensions must agree.");
            if (!IsNonsingular) throw new InvalidOperationException("Matrix is singular.");
            int n = lu.Rows, nx = B.Columns;
            // Row i of X is row piv[i] of B, matching the factorisation's swaps.
            Matrix X = B.Submatrix(piv, 0, nx - 1);
            double[][] x = X.Data, a = lu.Data;
            for (int k = 0; k < n; k++)
                for (int i = k + 1; i < n; i++)
                    for (int j = 0; j < nx; j++) x[i][j] -= x[k][j] * a[i][k];
            for (int k = n - 1; k >= 0; k--)
            {
                for (int j = 0; j < nx; j++) x[k][j] /= a[k][k];
                for (int i = 0; i < k; i++)
                    for (int j = 0; j < nx; j++) x[i][j] -= x[k][j] * a[i][k];
            }
            return X;
        }
    }
}
