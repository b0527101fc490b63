using System;

namespace ScienceKit
{
    /// <summary>
    /// Fits y = slope * x by averaging the individual y/x ratios, not by least squares.
    /// </summary>
    public class ProportionalFit : FitBaseClass
    {
        public ProportionalFit()
        {
            Reset();
        }

        public override void Reset()
        {
            sum = 0;
            numPoints = 0;
        }

        public override void AddPoint(double x, double y)
        {
            // Points at x = 0 have no ratio and are skipped, so NumPoints counts only the points
            // that were used.
            if (x != 0)
            {
                sum += y/x;
                numPoints++;
            }
        }

        /// <summary>
        /// Slope value (result = slope * x)
        /// </summary>
        public double Slope
        {
            get
            {
                // With no points this returns NaN, from dividing 0 by 0.
                return sum / numPoints;
            }
        }

        /// <summary>
        /// Gets coefficients for y = fit(x) formula.
        /// </summary>
        /// <param name="Exponent">0 for slope</param>
        public override double Coeff(int Exponent)
        {
            if (Exponent != 0) throw new ArgumentException();
            return Slope;
        }

        /// <summary>
        /// Makes the reverse calculation: find x from the given y: x = fit^-1(y)
        /// </summary>
        /// <param name="y"></param>
        /// <returns></returns>
        public double InverseFitValue(double y)
        {
            // A zero slope gives infinity or NaN.
            return y / Slope;
        }

        public override double FitValue(double x)
        {
            return x * Slope;
        }

        double sum;
    }
}
