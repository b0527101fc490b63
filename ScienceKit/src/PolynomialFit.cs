using System;

namespace ScienceKit {
    /// <summary>
    /// Least-Squares fit of a polynomial of any degree.
    /// </summary>
    public class PolynomialFit : FitBaseClass {
        /// <summary>
        /// Degree of the polynomial; the number of coefficients is degree + 1.
        /// </summary>
        protected int degree;
        /// <summary>
        /// Cached degree + 1, used as the coefficient count and as the index of the right-hand-side
        /// column of M.
        /// </summary>
        protected int degree1;
        /// <summary>
        /// Cleared by every change to the sums and set only when GaussSolve completes, so the
        /// coefficients in C are recomputed lazily.
        /// </summary>
        protected bool Finished;

        /// <summary>
        /// Holds the processed values of the sums, Sum of X, sum of x^2,
        /// sum of x^3 ... and sum of y*x, sum of y*x^2, ...
        /// </summary>
        protected double[] SumX;
        protected double[] SumYX;
        /// <summary>
        /// Augmented normal-equation matrix: degree1 rows, degree + 2 columns, last column holding
        /// SumYX.
        /// </summary>
        protected double[,] M;
        protected double[] C;
        public int Degree {
            get {
                return degree;
            }
        }
        /// <summary>
        /// Degree 0 through 100 is accepted; MaxPoints only bounds how many points are kept for
        /// RSquared, not how many can be summed.
        /// </summary>
        public PolynomialFit(int MaxPoints, int Degree) {
            if (Degree < 0 || Degree > 100) {
                throw new Exception("Invalid degree value");
            }

            degree = Degree;
            degree1 = degree + 1;

            // Normal equations need sums of x^0 through x^(2*degree), so 2 * degree1 slots; for
            // degree 3 that is 8 slots, indices 0 to 7.
            SumX = new double[2 * degree1];
            SumYX = new double[degree1];

            M = new double[degree1, degree + 2];
            C = new double[degree1];

            maxPoints = MaxPoints;
            pointArrayX = new double[MaxPoints];
            pointArrayY = new double[MaxPoints];

            Reset();
        }

        /// <summary>
        /// Rejects the (x,y) data pairs that were added
        /// </summary>
        public override void Reset() {
            int loopv;
            Finished = false;
            for (loopv = 0; loopv < 2 * degree1; loopv++) {
                SumX[loopv] = 0;
            }
            for (loopv = 0; loopv < degree1; loopv++) {
                SumYX[loopv] = 0F;
                C[loopv] = 0;
            }
            numPoints = 0;
        }

        /// <summary>
        /// Adds a data pair to the statistics
        /// </summary>
        /// <param name="x"></param>
        /// <param name="y"></param>
        public override void AddPoint(double x, double y) {
            int loopv;
            double xp = 1;
            double degree2 = 2 * degree;

            Finished = false;
            // SumX[0] is the sum of x^0, which equals the point count.
            SumX[0]++;
            SumYX[0] = SumYX[0] + y;
            for (loopv = 1; loopv <= degree; loopv++) {
                xp *= x;
                SumX[loopv] = SumX[loopv] + xp;
                SumYX[loopv] = SumYX[loopv] + y * xp;
            }

            // Continues the same running power xp past x^degree, so the higher sums need no fresh
            // multiplication from 1.
            for (loopv = degree+1; loopv <= degree2; loopv++) {
                xp *= x;
                SumX[loopv] = SumX[loopv] + xp;
            }

            /* Store point for R calculation if there's room */
            if ( numPoints < maxPoints) {
                pointArrayX[numPoints] = x;
                pointArrayY[numPoints] = y;
            }
            numPoints++;
        }

        /// <summary>
        /// Feed data to the analysis routine in one block of data arrays.
        /// Similar to AddPoint calls with x[] and y[] arrays.
        /// </summary>
        public override void SetData(float[] x, float[] y) {
            Reset();          // this also sets numPoints = 0
            // Assumes y is at least as long as x; x.Length decides how many pairs are read.
            numPoints = x.Length;
            // Set once for the whole block instead of incrementing per point as AddPoint does.
            SumX[0] = numPoints;

            for (int i = 0; i != numPoints; ++i) {

                double a = 1;
                SumYX[0] = SumYX[0] + y[i];
                for (int j = 1; j <= degree; j++) {
                    a *= x[i];
                    SumX[j] = SumX[j] + a;
                    SumYX[j] = SumYX[j] + y[i] * a;
                }
                int f = 2 * degree;
                for (int j = degree + 1; j <= f; j++) {
                    a *= x[i];
                    SumX[j] = SumX[j] + a;
                }
                if (i < maxPoints) {
                    pointArrayX[i] = x[i];
                    pointArrayY[i] = y[i];
                }
            }
        }

        /// <summary>
        /// Returns the polynomial coefficient corresponding to x^Parameter.
        /// Internally, this will call Solve() first.
        /// </summary>
        public override double Coeff(int Parameter) {
            if (Finished == false) {
                Solve();
            }
            // Parameter must be between 0 and degree or the array index throws.
            return C[Parameter];
        }

        /// <summary>
        /// Calls GaussSolve if there are enough points, otherwise throws an exception.
        /// </summary>
        protected void Solve() {
            int loopv;

            // A degree-n polynomial needs at least n + 1 points; e.g. a cubic needs 4.
            if (numPoints <= degree) {
                throw new Exception("Not enough points");
            }

            for (loopv = 0; loopv <= degree; loopv++) {
                for (int loopv2 = 0; loopv2 <= degree; loopv2++) {
                    // M[i,j] = sum of x^(i+j), giving the symmetric Hankel form of the normal
                    // equations.
                    M[loopv, loopv2] = SumX[loopv + loopv2];
                }
                M[loopv, degree1] = SumYX[loopv];
            }

            try {
                GaussSolve();
            } catch {
                // Unfortunately, the Gauss solution has failed.  It's usually because not all points
                // are unique when graphed; i.e. the x coordinate is a constant.  Try a lower-order equation.
                int deg = degree;
                // This branch only reloads the right-hand side for a lower degree and does not
                // solve again, so Finished stays false and C keeps whatever GaussSolve had
                // written.
                if (deg > 1) {
                    C[0] = 0F;
                    deg--;
                    for (int loopv2 = 0; loopv2 <= deg; loopv2++) {
                        M[loopv2, deg + 1] = SumYX[loopv2];
                    }
                }
            }
        }

        /// <summary>
        /// Calculates the polynomial coefficients of the computed solution.
        /// </summary>
        protected void GaussSolve() {
            int loop1, loop2, loop3, FirstPivot;
            double Pivot;

            // Forward elimination with partial pivoting: picking the largest absolute pivot in
            // each column limits rounding growth.
            for (loop1 = 0; loop1 <= degree; loop1++) {
                // Find largest candidate for nonzero pivot.
                FirstPivot = loop1;
                Pivot = Math.Abs(M[FirstPivot, loop1]);
                for (loop2 = loop1 + 1; loop2 <= degree; loop2++) {
                    if (Pivot < Math.Abs(M[loop2, loop1])) {
                        FirstPivot = loop2;
                        Pivot = Math.Abs(M[loop2, loop1]);
                    }
                }

                // swap first_row for present row.
                if (loop1 < FirstPivot) {
                    // Swap starts at column loop1 because the columns to its left are already zero
                    // in both rows.
                    for (loop3 = loop1; loop3 <= degree1; loop3++) {
                        Pivot = M[loop1, loop3];
                        M[loop1, loop3] = M[FirstPivot, loop3];
                        M[FirstPivot, loop3] = Pivot;
                    }
                }

                for (loop2 = loop1 + 1; loop2 <= degree; loop2++) {
                    // reduce all lower equations.
                    Pivot = M[loop2, loop1] / M[loop1, loop1];
                    M[loop2, loop1] = 0;
                    for (loop3 = loop1 + 1; loop3 <= degree1; loop3++) {
                        M[loop2, loop3] = M[loop2, loop3] - M[loop1, loop3] * Pivot;
                    }
                }      // loop2
            }          // loop1

            // Back substitution from the last row up; each row uses C values already solved in
            // later rows.
            for (loop2 = degree; loop2 >= 0; loop2--) {
                // solve the polynomial
                Pivot = M[loop2, degree1];
                for (loop3 = loop2 + 1; loop3 <= degree; loop3++) {
                    Pivot -= M[loop2, loop3] * C[loop3];
                }
                // Solve for the unknown
                C[loop2] = Pivot / M[loop2, loop2];
            }

            Finished = true;  
        }

        /// <summary>
        /// Calculates Y at a particular X-value, using the coefficients
        /// of the least-squares fit.
        /// </summary>
        /// <returns>the computed y-value</returns>
        public override double FitValue(double x) {
            double retVal = 0;
            double xPwr = 1;
            int loopv;

            if (Finished == false) {
                Solve();
            }
            // Sums C[k]*x^k, building x^k by repeated multiplication, so no Math.Pow is needed.
            for (loopv = 0; loopv <= degree; loopv++) {
                retVal += C[loopv] * xPwr;
                xPwr *= x;
            }
            return retVal;
        }

        /// <summary>
        /// R^2 value of the fit: (Max = 1.000)
        /// </summary>
        /// <returns></returns>
        public virtual double RSquared() {
            // Only the first maxPoints points are stored, so residuals cannot be computed once
            // more were added.
            if (numPoints > maxPoints)
                throw new Exception("More points added than MaxPoints.");

            if (Finished == false)
                Solve();

            double ValueWeight = 1;
            double SumSq = 0;
            // SumYX[0] is the sum of y, so this is the mean of y.
            double SumY = SumYX[0] / numPoints;
            double Sumresid = 0;

            for (int loopv = 0; loopv < numPoints; loopv++) {
                double xval = pointArrayX[loopv];
                double yval = pointArrayY[loopv];
                double resid = yval - SumY;
                SumSq += (resid * resid);

                // Evaluate the polynomial to column 1 of the figures
                resid = yval;
                ValueWeight = 1;
                for (int col = 0; col <= degree; col++) {
                    resid -= C[col] * ValueWeight;
                    ValueWeight = ValueWeight * xval;
                }
                Sumresid = Sumresid + (resid * resid);
            }
            // 1 minus residual over total sum of squares; e.g. residual 2 and total 10 gives 0.8.
            // All equal y values make the total zero and the result NaN or infinite.
            return 1 - (Sumresid / SumSq);
        }
    }
}
