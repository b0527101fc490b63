using System;

namespace ScienceKit
{
    /// <summary>
    /// Fits y = factor * x^exponent as a straight line in log10-log10 space.
    /// </summary>
    public class PowerLawFit : FitBaseClass
    {
        public PowerLawFit()
        {
            Reset();
        }

        public override void Reset()
        {
            sx = sxx = sy = sxy = 0;
            numPoints = 0;
            done = false;
        }

        public override void AddPoint(double x, double y)
        {
            // Points with a non-positive x or y have no logarithm and are skipped silently, so
            // NumPoints can be lower than the number of calls.
            if (x <= 0 || y <= 0) return;
            double logX = Math.Log10(x);
            double logY = Math.Log10(y);
            sx += logX;
            sxx += logX * logX;
            sy += logY;
            sxy += logX * logY;
            numPoints++;
            done = false;
        }

        void Solve()
        {
            // Fewer than two distinct x values make div zero, so the results are infinity or NaN.
            double div = numPoints * sxx - sx * sx;
            // The line offset is log10(factor). Example: points (1,2), (10,20) give offset log10
            // 2, so factor = 2 and exponent = 1.
            factor = Math.Pow(10, (sxx * sy - sx * sxy) / div);
            exponent = (numPoints * sxy - sx * sy) / div;
        }

        /// <summary>
        /// Factor value (result = factor * x ^ exponent)
        /// </summary>
        public double Factor
        {
            get
            {
                if (!done) Solve();
                return factor;
            }
        }

        /// <summary>
        /// Exponent value (result = factor * x ^ exponent)
        /// </summary>
        public double Exponent
        {
            get
            {
                if (!done) Solve();
                return exponent;
            }
        }

        /// <summary>
        /// Gets coefficients for y = fit(x) formula. 0 - factor, 1 - exponent.
        /// </summary>
        /// <param name="Exponent">0 for factor, 1 for exponent</param>
        public override double Coeff(int Exponent)
        {
            if (Exponent == 0) return Factor;
            return this.Exponent;
        }

        /// <summary>
        /// Makes the reverse calculation: find x from the given y: x = fit^-1(y)
        /// </summary>
        /// <param name="y"></param>
        /// <returns></returns>
        public double InverseFitValue(double y)
        {
            if (!done) Solve();
            return Math.Pow(y / factor, 1 / exponent);
        }

        public override double FitValue(double x)
        {
            if (!done) Solve();
            return factor * Math.Pow(x, exponent);
        }

        bool done;
        double factor;
        double exponent;
        double sx;
        double sxx;
        double sy;
        double sxy;
    }
}
