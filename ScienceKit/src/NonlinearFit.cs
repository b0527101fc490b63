using System;

namespace ScienceKit
{
    /// <summary>
    /// Generic non-linear fitting routine using Levenberg-Marquardt method.
    /// </summary>
    public class NonlinearFit : FitBaseClass
    {
        /// <summary>
        /// Must return the model value at x for coefficients a, and write the partial derivative
        /// for each coefficient into dyda, indexed from 0 like a. mrqcof reads dyda for every
        /// varied coefficient.
        /// </summary>
        public delegate double FitFunction(double x, double[] a, ref double[] dyda);

        /// <summary>
        /// Coefficients set to false are held at their current value. All start as true.
        /// </summary>
        public bool[] varyCoeff;
        private double[] coeff;
        public double chisq;
        private int mfit;
        private double[] atry, beta, da;
        private double ochisq;
        private double[,] oneda;

        /// <summary>
        /// Per-point standard deviations, in the same order as the points. When null, every point
        /// gets weight 1.
        /// </summary>
        public double[] sigma;

        private int maxIterations = 2000;

        private int numParameters;
        private bool done;

        FitFunction function;

        double[] dydadummy;

        /// <summary>
        /// covar, alpha, beta and da are indexed from 1 up to the number of varied coefficients, so
        /// index 0 is unused.
        /// </summary>
        double[,] covar;
        double[,] alpha;

        #region constructor

        public NonlinearFit(int MaxPoints, FitFunction Function, int NumParameters)
        {
            function = Function;
            numParameters = NumParameters;
            coeff = new double[numParameters];
            varyCoeff = new bool[numParameters];
            for (int i = 0; i < numParameters; ++i) varyCoeff[i] = true;

            atry = new double[numParameters];
            beta = new double[numParameters + 1];
            da = new double[numParameters + 1];
            covar = new double[numParameters + 1, numParameters + 1];
            alpha = new double[numParameters + 1, numParameters + 1];
            dydadummy = new double[numParameters];

            if (MaxPoints > 0)
            {
                maxPoints = MaxPoints;
                pointArrayX = new double[MaxPoints];
                pointArrayY = new double[MaxPoints];
            }

            Reset();
        }

        #endregion

        public override void Reset()
        {
            numPoints = 0;
            done = false;
        }

        public override void AddPoint(double x, double y)
        {
            // maxPoints is the capacity. After SetData it equals the supplied length, so any
            // further AddPoint call throws.
            if (numPoints == maxPoints) throw new Exception("Maximum number of points for fit reached.");

            pointArrayX[numPoints] = x;
            pointArrayY[numPoints] = y;
            ++numPoints;
        }

        /// <summary>
        /// Read in (x, y) values to be fitted.
        /// </summary>
        /// <param name="x">An Nx1 matrix of x values.</param>
        /// <param name="y">An Nx1 matrix of y values.</param>
        public override void SetData(double[] x, double[] y)
        {
            // The caller's arrays are used directly, not copied.
            pointArrayX = x;
            pointArrayY = y;
            numPoints = x.Length;
            maxPoints = x.Length;
        }

        /// <summary>
        /// Solve for the fit coefficients.
        /// </summary>
        public void Solve()
        {
            // A negative lambda makes the first mrqmin call initialize. The loop stops once lambda
            // reaches 10, and only rejected steps raise it: from 0.001, roughly four rejections in
            // a row with no accepted step get there.
            double l = -1.0;

            for (int i = 0; i < maxIterations && l < 10.0; ++i) mrqmin(pointArrayX, pointArrayY, sigma, numPoints, function, ref l);

            done = true;
        }


        public override double Coeff(int Parameter)
        {
            // Solves lazily on the first request. Reset clears the flag, so the next read fits
            // again.
            if (!done) Solve();
            return coeff[Parameter];
        }

        /// <summary>
        /// Sets the starting guess for coefficient Exponent. Coefficients never set start at 0.
        /// </summary>
        public void SetInitialCoeff(int Exponent, double val)
        {
            coeff[Exponent] = val;
        }

        /// <summary>
        /// Returns the fit value at x
        /// </summary>
        /// <param name="x"></param>
        /// <returns></returns>
        public override double FitValue(double x)
        {
            // Uses the current coefficients without calling Solve, so before fitting this
            // evaluates the initial guess. The derivatives written to dydadummy are ignored.
            return function(x, coeff, ref dydadummy);
        }

        public int MaxIterations
        {
            get { return maxIterations; }
            set { maxIterations = value; }
        }

        /// <summary>
        /// This routine solves the n equations 
        /// <I>A</I><b /><I>X</I> = B, where A is a square matrix of dimension
        /// <I>N</I> and B is an M by <I>N</I> matrix. On exit, A will have been replaced by its
        /// matrix inverse and B by <I>X</I>, our solution vector. The arrays IPIV, INDXR,
        /// and INDXC are scratch arrays for bookkeeping and are of dimension N.
        /// </summary>
        /// <param name="a">The A matrix in the equation</param>
        /// <param name="n">Matrix dimensions</param>
        /// <param name="b"> The B matrix</param>
        /// <param name="m"></param>
        private void gaussj(double[,] a, int n, double[,] b, int m)
        {
            // Arrays are 1-based: rows and columns 1..n of a and columns 1..m of b. IPIV marks
            // columns already used as pivots.
            int[] IPIV = new int[n + 1],  // Scratch lists
                indxr = new int[n + 1],
                indxc = new int[n + 1];

            int j, k;
            for (int t = 1; t <= n; t++) IPIV[t] = 0;  // zero out the IPIV list
            for (int p = 1; p <= n; p++)
            {
                // This is the main loop over the columns to be reduced.

                double big = 0.0;

                // search for a pivot element
                k = -1;
                j = -1;
                // Full pivoting takes the largest magnitude among rows and columns not yet
                // pivoted. k is the pivot row and j its column.
                for (int q = 1; q <= n; q++)
                {
                    // This is the outer loop of the search for a pivot element
                    if (IPIV[q] != 1)
                    {
                        for (int r = 1; r <= n; r++)
                        {
                            // This is the inner loop of the search for a pivot element
                            if (IPIV[r] == 0 && Math.Abs(a[q, r]) >= big)
                            {
                                big = Math.Abs(a[q, r]);
                                k = q;
                                j = r;
                            }
                        }
                    }
                }
                // We now have the pivot element, so we interchange rows, if needed, to put the
                // pivot element on the diagonal. The columns are not physically interchanged,
                // only relabeled: indxc[i], the column of the ith pivot element, is the ith
                // column that is reduced, while indxr[i] is the row in which that pivot element
                // was originally located. If indxr[i] != indxc[i] there is an implied column
                // interchange. With this form of bookkeeping, the solution b’s will end up in
                // the correct order, and the inverse matrix will be scrambled by columns.


                ++(IPIV[j]);
                // We are now ready to divide the pivot row by the
                // pivot element, located at irow and icol.

                if (k != j)
                {
                    // interchange pivot row
                    for (int q = 1; q <= n; q++)
                    {
                        double swap = a[k, q];
                        a[k, q] = a[j, q];
                        a[j, q] = swap;
                    }
                    for (int q = 1; q <= m; q++)
                    {
                        double swap = b[k, q];
                        b[k, q] = b[j, q];
                        b[j, q] = swap;
                    }
                }

                indxr[p] = k;
                indxc[p] = j;

                if (a[j, j] == 0.0) throw new Exception("Singular matrix in fit."); //matrix is singular

                double pivinv = 1.0 / a[j, j];
                // Setting the diagonal to 1 before scaling leaves 1/pivot there. This is how the
                // inverse builds up in place of a.
                a[j, j] = 1.0;

                for (int q = 1; q <= n; q++) a[j, q] = a[j, q] * pivinv;
                for (int q = 1; q <= m; q++) b[j, q] = b[j, q] * pivinv;


                for (int r = 1; r <= n; r++)
                {
                    // next we reduce the rows
                    if (r != j)
                    {
                        // but not the pivot rows
                        double swap = a[r, j];
                        // Zeroing the pivot column first means the update leaves -a[r,j]/pivot in
                        // it, which is the matching column of the inverse.
                        a[r, j] = 0.0;
                        for (int q = 1; q <= n; q++) a[r, q] = a[r, q] - a[j, q] * swap;
                        for (int q = 1; q <= m; q++) b[r, q] = b[r, q] - b[j, q] * swap;
                    }
                }
            }  // end main loop over columns of reduction.

            //It only remains to unscramble the solution in view of the column
            //interchanges. We do this by interchanging columns in the reverse order
            //that the permutation was built up.

            for (int q = n; q >= 1; q--)
            {
                // Undo the column relabelings, last first, so the inverse columns come back in
                // order.
                if (indxr[q] != indxc[q])
                {
                    for (int p = 1; p <= n; p++)
                    {
                        double swap = a[p, indxr[q]];
                        a[p, indxr[q]] = a[p, indxc[q]];
                        a[p, indxc[q]] = swap;
                    }
                }
            }  // And we are done
        }

        /// <summary>
        /// Does the work
        /// </summary>
        /// <param name="x">Array of x values</param>
        /// <param name="y">Array of y values</param>
        /// <param name="sig">Standard deviations for each data point</param>
        /// <param name="ndata"># data points</param>
        /// <param name="a"></param>
        /// <param name="alpha"></param>
        /// <param name="beta"></param>
        /// <param name="funcs"></param>
        public void mrqcof(double[] x, double[] y, double[] sig, int ndata, double[] a, double[,] alpha, double[] beta, FitFunction funcs)
        {
            int i, j, k, l, m;
            int mfit = 0;
            double ymod, sig2i, dy;

            // This local mfit hides the field. Both count the varied coefficients.
            double[] dyda = new double[numParameters];

            for (j = 0; j < numParameters; ++j)
            {
                if (varyCoeff[j]) mfit++;
            }

            // Initialize the (symmetric) matrix.
            for (j = 1; j <= mfit; ++j)
            {
                // Only the lower triangle is accumulated. It is mirrored after the sum.
                for (k = 1; k <= j; ++k) alpha[j, k] = 0.0;
                beta[j] = 0.0;
            }
            // Summation loop over all data.
            chisq = 0.0;
            for (i = 1; i <= ndata; ++i)
            {
                ymod = funcs(x[i - 1], a, ref dyda);
                // sig2i is the weight 1/sigma^2. A zero sigma makes it infinite.
                if (sig == null) sig2i = 1.0; else sig2i = 1.0 / (sig[i - 1] * sig[i - 1]);

                dy = y[i - 1] - ymod;
                j = 0;

                // j counts only varied coefficients, so alpha and beta rows are packed. alpha sums
                // dyda_l*dyda_m/sigma^2 and beta sums dy*dyda_l/sigma^2.
                for (l = 1; l <= numParameters; ++l)
                {
                    if (varyCoeff[l - 1])
                    {
                        double wt = dyda[l - 1] * sig2i;
                        ++j;
                        k = 0;
                        for (m = 1; m <= l; ++m)
                        {
                            if (varyCoeff[m - 1]) alpha[j, ++k] += wt * dyda[m - 1];
                        }
                        beta[j] += dy * wt;
                    }
                } // end of loop over paramters
                // chisq is the sum of squared residuals over sigma^2. For example, residuals 1 and
                // 2 with unit sigma give 5.
                chisq += dy * dy * sig2i;
            } // End of the summation loop.
            // Copy the lower triangle to the upper, so gaussj gets the full symmetric matrix.
            for (j = 2; j <= mfit; j++)
                for (k = 1; k <= j - 1; k++) alpha[k, j] = alpha[j, k];
        }


        /// <summary>
        /// Levenberg-Marquardt method, attempting to reduce the value chi2 of a fit between
        /// a set of data points x[1..ndata], y[1..ndata] with individual standard deviations 
        /// sig[1..ndata], and a nonlinear fuction dependent on ma coefficients a[1..ma]. The input
        /// array ia[1..ma] indicates by nonzero entries those components of a that should be
        /// fitted for, and by zero entries those components that should be held fixed at their
        /// input values. The program returns current best-fit values for the parameters
        /// a[1..ma], and chi2 = &chi;<sup>2</sup>. The subroutine mrqcof(x,y,sig,ndata,a,ia,ma,alpha,
        /// beta, nalp,&chi;<sup>2</sup>, funcs) evaluates the matrix alpha = [&alpha;k,l] and vector beta as in
        /// (15.5.8), and calculates &chi;<sup>2</sup>. On the first call provide an initial guess for the
        /// parameters a, and set alamda &lt; 0 for initialization (which then sets alamda= .001).
        /// If a step succeeds chi2 will decrease and alamda will be decreased by a factor 
        /// of 10. If a step fails alamda will grow by a factor of 10. You must call this routine
        /// repeatedly until convergence is achieved. Then, make one final call with alamda = 0, 
        /// so that covar[1..ma][1..ma] returns the convariance matrix, and alpha the curvature matrix.)
        /// </summary>
        /// <param name="x"></param>
        /// <param name="y"></param>
        /// <param name="sig"></param>
        /// <param name="ndata"></param>
        /// <param name="funcs"></param>
        /// <param name="alamda"></param>
        public void mrqmin(double[] x, double[] y, double[] sig, int ndata, FitFunction funcs, ref double alamda)
        {
            int j, l;

            if (alamda < 0.0)
            { // Initialization.
                mfit = 0;

                for (j = 0; j < numParameters; ++j)
                {
                    if (varyCoeff[j]) mfit++;
                }

                // Column 1 holds the right-hand side. gaussj uses 1-based columns, so column 0
                // stays unused.
                oneda = new double[mfit + 1, 2];

                // Start with a small damping factor, which gives close to a Gauss-Newton step.
                alamda = 0.001;
                mrqcof(x, y, sig, ndata, coeff, alpha, beta, funcs);
                ochisq = chisq;
                // Fixed coefficients keep this copied value in atry for every later trial.
                for (j = 0; j < numParameters; ++j) atry[j] = coeff[j];
            }
            for (j = 1; j <= mfit; ++j)
            {
                for (l = 1; l <= mfit; ++l) covar[j, l] = alpha[j, l];
                // Damp the diagonal: with lambda 0.001 each diagonal entry grows by 0.1%. A large
                // lambda shortens the step towards scaled steepest descent.
                covar[j, j] = alpha[j, j] * (1.0 + alamda);
                oneda[j, 1] = beta[j];
            }
            // After this call, covar holds the inverse of the damped matrix and oneda holds the
            // step.
            gaussj(covar, mfit, oneda, 1);
            for (j = 1; j <= mfit; j++) da[j] = oneda[j, 1];
            
            j = 0;
            // Map the packed step back onto the full coefficient list. Fixed entries are skipped.
            for (l = 0; l < numParameters; ++l)
            {
                if (varyCoeff[l])
                {
                    ++j;
                    atry[l] = coeff[l] + da[j];
                }
            }
            // The trial curvature and gradient go into covar and da, so alpha and beta stay at the
            // last accepted point if the step is rejected. This call also overwrites chisq.
            mrqcof(x, y, sig, ndata, atry, covar, da, funcs);
            // Chi-square must be strictly lower. An equal value counts as a rejection.
            if (chisq < ochisq)
            { // Success, accept the new solution.
                alamda *= 0.1;
                ochisq = chisq;

                for (j = 1; j <= mfit; ++j)
                {
                    for (l = 1; l <= mfit; ++l) alpha[j, l] = covar[j, l];
                    beta[j] = da[j];
                }

                for (l = 0; l < numParameters; ++l) coeff[l] = atry[l];
            }
            else
            { // Failure, increase alamda & return.
                alamda *= 10.0;
                // Restore chisq so it reports the best accepted value.
                chisq = ochisq;
            }
        }
    }
}
