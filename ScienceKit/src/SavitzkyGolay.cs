using System;

namespace ScienceKit
{
    /// <summary>
    /// Applying the SG filter to an array
    /// </summary>
    /// <example>
    /// To smooth an array X (containing 100 datapoints) using a 9 point filter, do
    ///     
    ///     SavitzkyGolay sg = new SavitzkyGolay(9, 0, 2);
    ///     
    ///     sg.Apply(X, Y);
    /// 
    /// where the smoothed result is stored in array Y.
    /// </example>
    public class SavitzkyGolay
    {
        double[] sgcoeff;

        /// <summary>
        /// Constructs a SavitzkyGolay object
        /// 
        /// http://www.scholarpedia.org/article/Savitzky-Golay_filter
        /// </summary>
        /// <param name="numPoints">size of the filter</param>
        /// <param name="derivativeOrder">derivative order, zero for smoothing</param>
        /// <param name="polynomialOrder">polynomial order used for filtering</param>
        public SavitzkyGolay(int numPoints, int derivativeOrder, int polynomialOrder)
        {

            // These checks run before rounding to odd. Rounding only raises numPoints, so the
            // order limits still hold.
            if (numPoints <= 1) throw new ArgumentException("numPoints too small");
            if (polynomialOrder >= numPoints) throw new ArgumentException("polynomial order is not smaller than number of points");
            if (derivativeOrder > polynomialOrder) throw new ArgumentException("derivative order is greater than polynomial order");

            // filter shaped must be odd
            numPoints = 1 + 2 * (numPoints / 2);

            // numPoints is now odd: 8 becomes 9, and 9 stays 9. Offsets run from -half to +half.
            int half_numPoints = (numPoints - 1) / 2;

            /*
              Set up the basic linear equations:
              | b0  b1  b2  b3  b4 |  /A0\  |B0|
              | b1  b2  b3  b4 .   |  |A1|  |B1|
              | b2  b3  b4  .  .   |  |A2|  |B2|
              | b3  b4  .   .  .   |  |A3|  |B3|
              | b4  .   .   .  .   |  |A4|  |B4|
            */

            sgcoeff = new double[numPoints];
            // Moment matrix: entry [r, c] is the sum of z^(r+c) over the offsets z. For 5 points,
            // the sums for powers 0, 1 and 2 are 5, 0 and 10.
            Matrix rhs = new Matrix(polynomialOrder + 1, polynomialOrder + 1);
            double[] sgc = new double[numPoints];


            for (int j = 0; j < numPoints; j++) sgc[j] = 1.0;

            // Fill the anti-diagonals for powers 0..P, leaving sgc at the next power.
            for (int row = 0; row <= polynomialOrder; row++)
            {
                double val = 0.0;
                for (int j = 0; j < numPoints; j++) val += sgc[j];
                for (int col = 0; col <= row; col++) rhs[row - col, col] = val;

                for (int j = 0; j < numPoints; j++) sgc[j] *= j - half_numPoints;
            }

            // Continue with powers P+1..2P for the lower-right anti-diagonals.
            for (int row = polynomialOrder - 1; row >= 0; row--)
            {
                double val = 0.0;
                for (int j = 0; j < numPoints; j++) val += sgc[j];
                for (int col = 0; col <= row; col++) rhs[polynomialOrder - col, polynomialOrder - row + col] = val;

                for (int j = 0; j < numPoints; j++) sgc[j] *= j - half_numPoints;
            }
            /*
            *  Solve the system of equations for AO ... An
            */

            LuDecomposition lud = new LuDecomposition(rhs);
            Matrix lhs = new Matrix(polynomialOrder + 1, 1);
            // This unit vector selects the derivativeOrder-th polynomial coefficient.
            lhs[derivativeOrder, 0] = 1.0;

            Matrix _X = lud.Solve(lhs);

            /*
              SetSGFilter the (numPoints = 2*half_numPoints + 1) SG Filter Coefficients
              C-1 = sum[-m..m] { X(i) * z^i }
            */
            for (int j = -half_numPoints; j <= half_numPoints; j++)
            {
                // The weight at offset j is the solution evaluated as a polynomial in j. For 5
                // points, order 2, smoothing, the weights are (-3, 12, 17, 12, -3)/35. A
                // derivative filter gives the raw coefficient of z^d per sample step, with no d!
                // factor or spacing applied.
                double val = 0;
                double z = 1;
                for (int i = 0; i <= polynomialOrder; i++)
                {
                    val += _X[i, 0] * z;
                    z *= j;
                }
                sgcoeff[j + half_numPoints] = val;
            }
        }

        public void Apply(double[] array, double[] result)
        {
            int numPoints = sgcoeff.Length;
            int half_numPoints = (numPoints - 1) / 2;

            // Outputs are written while neighbouring inputs are still needed, so result must not
            // be the input array. result must be at least as long as the input.
            if (array == result) throw new ArgumentException("Input array and result are identical.");
            if (array.Length < numPoints) throw new ArgumentException("Input array too small.");

            for (int i = 0, len = array.Length; i < len; ++i)
            {
                double val = 0;
                for (int k = -half_numPoints; k <= half_numPoints; k++)
                {
                    // Beyond either end, the first or last sample is repeated.
                    if (i + k < 0)
                    {
                        val += array[0] * sgcoeff[k + half_numPoints];
                    }
                    else if (i + k >= len)
                    {
                        val += array[len - 1] * sgcoeff[k + half_numPoints];
                    }
                    else
                    {
                        val += array[i + k] * sgcoeff[k + half_numPoints];
                    }
                }
                result[i] = val;
            }
        }
    }
}
