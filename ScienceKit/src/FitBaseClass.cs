using System;

namespace ScienceKit
{
    /// <summary>
    /// Base class for fit functions
    /// </summary>
    public abstract class FitBaseClass
    {
        protected int numPoints;                // Number of valid data points
        protected double[] pointArrayX;          // Array of value pairs for fit
        protected double[] pointArrayY;          // Array of value pairs for fit
        protected int maxPoints;                // Length of arrays pointArrayX, pointArrayY

        /// <summary>
        /// Reset all data values
        /// </summary>
        public abstract void Reset();

        /// <summary>
        /// Add a new point to the fit
        /// </summary>
        public abstract void AddPoint(double x, double y);

        /// <summary>
        /// Number of points added using AddPoint
        /// </summary>
        public int NumPoints
        {
            get { return numPoints; }
        }

        /// <summary>
        /// Gets coefficients for y = fit(x) formula.
        /// </summary>
        /// <param name="Parameter">Index of the coefficient</param>
        public abstract double Coeff(int Parameter);

        /// <summary>
        /// Calculate the fitted function at x
        /// </summary>
        public abstract double FitValue(double x);

        /// <summary>
        /// Reset all data and add new data points.
        /// </summary>
        /// <param name="x"></param>
        /// <param name="y"></param>
        public virtual void SetData(double[] x, double[] y)
        {
            // Reset comes first, so earlier points do not remain in the fit.
            Reset();
            // Only x.Length decides the count. A shorter y array throws IndexOutOfRangeException.
            int j = x.Length;
            for (int i = 0; i < j; i++)
            {
                AddPoint(x[i], y[i]);
            }
        }

        /// <summary>
        /// Reset all data and add new data points.
        /// </summary>
        /// <param name="x"></param>
        /// <param name="y"></param>
        public virtual void SetData(float[] x, float[] y)
        {
            Reset();
            int j = x.Length;
            for (int i = 0; i < j; i++)
            {
                AddPoint(x[i], y[i]);
            }
        }
    }
}
