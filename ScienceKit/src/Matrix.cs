/*
 * Holds a dense matrix as one array per row, and offers indexed access, extraction of selected
 * rows over a column range, and a full copy.
 */
namespace ScienceKit
{
    public class Matrix
    {
        public double[][] Data;
        public int Rows, Columns;

        public Matrix(int rows, int columns)
        {
            Rows = rows; Columns = columns;

            Data = new double[rows][];
            for (int r = 0; r < rows; r++)
            {
                Data[r] = new double[columns];
            }
        }

        public double this[int i, int j]
        {
            get { return Data[i][j]; }
            set { Data[i][j] = value; }
        }

        public Matrix Submatrix(int[] r, int j0, int j1)
        {
            Matrix X = new Matrix(r.Length, j1 - j0 + 1);
            double[][] x = X.Data;
            // Rows come out in the order listed in r, and a row may repeat; columns j0..j1 are
            // inclusive, so j0=1, j1=3 gives three columns.
            for (int i = 0; i < r.Length; i++) for (int j = j0; j <= j1; j++) x[i][j - j0] = Data[r[i]][j];
            return X;
        }

        public Matrix Clone()
        {
            Matrix X = new Matrix(Rows, Columns);
            double[][] x = X.Data;
            // Values go into new row arrays, so the copy and the original share no storage.
            for (int i = 0; i < Rows; i++) for (int j = 0; j < Columns; j++) x[i][j] = Data[i][j];
            return X;
        }

    }
}
