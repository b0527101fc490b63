using System;

namespace ScienceKit {
    /// <summary>
    /// Degree-3 fit that evaluates the polynomial as explicit terms instead of a loop.
    /// </summary>
    public class CubicFit : PolynomialFit {

        /// <summary>
        /// Specialized least-squares fitting for cubic equations
        /// </summary>

        public CubicFit(int MaxPoints)
            : base(MaxPoints, 3) {
        }

        /// <summary>
        /// Returns the y-axis value of the polynomial at coordinate x
        /// </summary>
        /// <param name="x">X-axis position to calculate the polynomial</param>
        /// <returns>computed y value of the polynomial</returns>
        public override double FitValue(double x) {
            if (Finished == false) {
                Solve();
            }
            // Same value as the base loop, written out for the four coefficients C[0] to C[3].
            return C[3] * x * x * x + C[2] * x * x + C[1] * x + C[0];
        }


        /// <summary>
        /// Returns the R-square statistic corresponding to the cofficient of
        /// determination of the polynomial fit to the set of 2-D points.
        /// </summary>
        /// <remarks>R = 1.00 is ideal.  (Max = 1.000)</remarks>

        public override double RSquared() {
            if (numPoints > maxPoints) {
                throw new Exception("More points added than MaxPoints.");
            }
            if (Finished == false) {
                Solve();
            }
            int loopv;
            double SumTotVar = 0;
            double SumSqVariation = 0;
            double yMean = SumYX[0] / numPoints;
            double Xvalue, Yvalue, diff_Y;

            for (loopv = 0; loopv < numPoints; loopv++) {
                Xvalue = pointArrayX[loopv];
                Yvalue = pointArrayY[loopv];
                diff_Y = Yvalue - yMean;
                SumTotVar += diff_Y * diff_Y;
                // Residual against the fitted cubic, reusing diff_Y after the total-variation
                // term.
                diff_Y = Yvalue - C[3] * Xvalue * Xvalue * Xvalue - C[2] * Xvalue * Xvalue - C[1] * Xvalue - C[0];
                SumSqVariation += diff_Y * diff_Y;
            }
            return 1 - (SumSqVariation / SumTotVar);
        }

        /// <summary>
        /// Calculate the standard deviation error associated with the
        /// polyomial curve-fit of this set of points.
        /// </summary>
        /// <returns>standard error of the fit to the point set</returns>
        /// <remarks>
        /// This statistical estimate varies with the degree of the fit
        /// and over arbitrary intervals along the independent variable (X)
        /// of the data set.
        /// </remarks>

        public double StdDev() {
            if (numPoints > maxPoints) {
                throw new Exception("More points added than MaxPoints.");
            }
            if (Finished == false) {
                Solve();
            }

            double SumSqVariation = 0;

            for (int loopv = 0; loopv < numPoints; loopv++) {
                double Xvalue = pointArrayX[loopv];
                double diff_Y = pointArrayY[loopv] - C[3] * Xvalue * Xvalue * Xvalue - C[2] * Xvalue * Xvalue - C[1] * Xvalue - C[0];
                SumSqVariation += diff_Y * diff_Y;
            }
            // Divides by numPoints rather than numPoints - 4, so this is the root-mean-square
            // residual without a degrees-of-freedom correction.
            return Math.Sqrt(SumSqVariation / numPoints);
        }
    }
}
