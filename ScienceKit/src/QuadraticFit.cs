/*
 * Fits y = a·x² + b·x + c by least squares while keeping only running sums, so adding a point
 * costs constant time. Each coefficient is recomputed from those sums on every call by Cramer's
 * rule on the 3×3 normal equations. Raw points are kept up to maxPoints, and only RSquared reads
 * them.
 */
using System;

/// <summary>
/// Least-Squares fit of a quadratic polynomial.
/// </summary>

namespace ScienceKit {
	public class QuadraticFit : FitBaseClass {
    /// <summary>
    /// Running sums over all added points: Sx2y is Σx²y, Sx4 is Σx⁴, and so on; numPoints serves as
    /// Σ1.
    /// </summary>
    double Sx, Sy, Sx2, Sx3, Sx4, Sxy, Sx2y;

		public QuadraticFit(int MaxPoints) {
			maxPoints = MaxPoints;
			pointArrayX = new double[MaxPoints];
			pointArrayY = new double[MaxPoints];
			Reset();
		}

		/// Rejects the (x,y) data pairs that were added
		public override void Reset() {
			// Only the sums and the count are cleared; stored points are overwritten as new ones
			// are added.
			numPoints = 0;
			Sx = 0;
			Sy = 0;
			Sx2 = 0;
			Sx3 = 0;
			Sx4 = 0;
			Sxy = 0;
			Sx2y = 0;
		}

		/// Stores the (x,y) coordinates in an array and adds each to the summation
		public override void AddPoint(double x, double y) {
			double xx=x*x;

			Sx +=x;
			Sy +=y;
			Sx2 +=xx;
			Sx3 +=xx*x;
			Sx4 +=xx*xx;
			Sxy +=x*y;
			Sx2y +=xx*y;

			// Points past capacity still enter the sums, so the coefficients use them, but
			// RSquared will then throw.
			if (numPoints < maxPoints) {
				pointArrayX[numPoints]= x;
				pointArrayY[numPoints]= y;
			}

			numPoints++;
		}

    public double aTerm() {
      if (numPoints < 3) {
        throw new InvalidOperationException("Insufficient pairs of co-ordinates");
      }
      // The shared denominator is the determinant of the normal matrix; with every x equal (e.g.
      // three points at x=1) each bracket is 0, so the result is NaN rather than an exception.
      return
        (Sx2y * (Sx2 * numPoints - Sx * Sx) - Sxy * (Sx3 * numPoints - Sx * Sx2) +
        Sy * (Sx3 * Sx - Sx2 * Sx2)) /
        (Sx4 * (Sx2 * numPoints - Sx * Sx) - Sx3 * (Sx3 * numPoints - Sx * Sx2) +
        Sx2 * (Sx3 * Sx - Sx2 * Sx2));
    }

    public double bTerm() {
      if (numPoints < 3) {
        throw new InvalidOperationException("Insufficient pairs of co-ordinates");
      }
      return
        (Sx4 * (Sxy * numPoints - Sy * Sx) - Sx3 * (Sx2y * numPoints - Sy * Sx2) +
        Sx2 * (Sx2y * Sx - Sxy * Sx2)) /
        (Sx4 * (Sx2 * numPoints - Sx * Sx) - Sx3 * (Sx3 * numPoints - Sx * Sx2) +
        Sx2 * (Sx3 * Sx - Sx2 * Sx2));
    }

    public double cTerm() {
      if (numPoints < 3) {
        throw new InvalidOperationException("Insufficient pairs of co-ordinates");
      }
      return
        (Sx4 * (Sx2 * Sy - Sx * Sxy) - Sx3 * (Sx3 * Sy - Sx * Sx2y) +
        Sx2 * (Sx3 * Sxy - Sx2 * Sx2y)) /
        (Sx4 * (Sx2 * numPoints - Sx * Sx) - Sx3 * (Sx3 * numPoints - Sx * Sx2) +
        Sx2 * (Sx3 * Sx - Sx2 * Sx2));
    }

    /// <summary>
    /// Exponent 2 gives a and 1 gives b; any other value, including 0, gives the constant c.
    /// </summary>
    public override double Coeff(int Exponent) {
      switch (Exponent) {
        case 1:
          return bTerm();
        case 2:
          return aTerm();
      }
      return cTerm();
    }

		/// <summary>
		/// R^2 value of the fit: (Max = 1.000)
		/// </summary>
		/// <returns></returns>
    public virtual double RSquared() {
      if (numPoints < 3) {
        throw new InvalidOperationException("Insufficient pairs of co-ordinates");
      }
      if (numPoints > maxPoints)
        throw new Exception("More points added than MaxPoints.");

      double SumSq = 0;
      double SumY = Sy / numPoints;
      double Sumresid = 0;
      double xval, yval;
      double resid;

      double aValue = aTerm();
      double bValue = bTerm();
      double cValue = cTerm();

      for (int loopv = 0; loopv < numPoints; loopv++) {
        xval = pointArrayX[loopv];
        yval = pointArrayY[loopv];
        resid = yval - SumY;
        SumSq += (resid * resid);

        // Evaluate the polynomial to column 1 of the figures
        resid = yval - (aValue * xval * xval + bValue * xval + cValue);
        Sumresid = Sumresid + (resid * resid);
      }
      // SumSq is zero when every y is equal, so the ratio is not finite.
      return 1 - (Sumresid / SumSq);
    }

    public override double FitValue(double x) {
      return aTerm() * x * x + bTerm() * x + cTerm();
    }
	}
}
