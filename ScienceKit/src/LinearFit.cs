namespace ScienceKit
{
    /// <summary>
    /// Least-squares straight line y = slope * x + offset, accumulated from running sums so that no
    /// points are stored.
    /// </summary>
    public class LinearFit : FitBaseClass
    {
        public LinearFit()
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
            sx += x;
            sxx += x * x;
            sy += y;
            sxy += x * y;
            numPoints++;
            done = false;
        }

        void Solve()
        {
            // This is zero when there are no points or all x values are equal. The fit then
            // returns 0 for both coefficients.
            double div = numPoints * sxx - sx * sx;
            if (div == 0)
            {
                offset = 0;
                slope = 0;
            }
            else
            {
                // Example: points (0,1), (1,3) give n=2, sx=1, sxx=1, sy=4, sxy=3, div=1, so
                // offset=1 and slope=2.
                offset = (sxx * sy - sx * sxy) / div;
                slope = (numPoints * sxy - sx * sy) / div;
            }
        }

        /// <summary>
        /// Offset value (result = slope * x + offset)
        /// </summary>
        public double Offset
        {
            get
            {
                if (!done) Solve();
                return offset;
            }
        }

        /// <summary>
        /// Slope value (result = slope * x + offset)
        /// </summary>
        public double Slope
        {
            get
            {
                if (!done) Solve();
                return slope;
            }
        }

        /// <summary>
        /// Gets coefficients for y = fit(x) formula. 0 - offset, 1 - slope.
        /// </summary>
        /// <param name="Exponent">0 for offset, 1 for slope</param>
        public override double Coeff(int Exponent)
        {
            if (Exponent == 0) return Offset;
            return Slope;
        }

        /// <summary>
        /// Makes the reverse calculation: find x from the given y: x = fit^-1(y)
        /// </summary>
        /// <param name="y"></param>
        /// <returns></returns>
        public double InverseFitValue(double y)
        {
            if (!done) Solve();
            // A flat line has no unique inverse, so 0 is returned.
            if (slope == 0) return 0;
            return (y - offset) / slope;
        }

        public override double FitValue(double x)
        {
            if (!done) Solve();
            return x * slope + offset;
        }

        bool done;
        double offset;
        double slope;
        double sx;
        double sxx;
        double sy;
        double sxy;
    }
}
