/*
 * Tests the fit classes on data that lie exactly on each model, so coefficients, fitted values and
 * inverses can be traced by hand, along with how the fits handle too few, too many or unusable
 * points. Close compares arrays of coefficients element by element within a tolerance.
 */
using System;
using ScienceKit;
using Xunit;

namespace Tests
{
  public class FitTests
  {
    [Fact]
    public void LinearFitFindsLineAndInverse()
    {
      LinearFit fit = new LinearFit();
      // The points (0,1), (1,3) and (2,5) lie on y = 1 + 2x, which gives 7 at x = 3 and x = 3 back
      // from 7.
      fit.SetData(new[] { 0.0, 1, 2 }, new[] { 1.0, 3, 5 });
      Assert.Equal(1, fit.Coeff(0), 9);
      Assert.Equal(2, fit.Coeff(1), 9);
      Assert.Equal(7, fit.FitValue(3), 9);
      Assert.Equal(3, fit.InverseFitValue(7), 9);
      fit.Reset();
      fit.AddPoint(2, 5);
      Assert.Equal(1, fit.NumPoints);
      Assert.Equal(0, fit.Slope);   // one point: no line
      Assert.Equal(0, fit.InverseFitValue(1));
    }

    [Fact]
    public void ProportionalFitAveragesRatiosAndSkipsZeroX()
    {
      ProportionalFit fit = new ProportionalFit();
      // The point with x = 0 is skipped, and the other two give the ratios 2 and 3, whose mean is
      // 2.5; index 1 is refused.
      fit.SetData(new[] { 1f, 2, 0 }, new[] { 2f, 6, 5 });
      Assert.Equal(2, fit.NumPoints);
      Assert.Equal(2.5, fit.Slope, 9);
      Assert.Equal(5, fit.FitValue(2), 9);
      Assert.Equal(2, fit.InverseFitValue(5), 9);
      Assert.Throws<ArgumentException>(() => fit.Coeff(1));
    }

    [Fact]
    public void QuadraticFitOnExactData()
    {
      QuadraticFit fit = new QuadraticFit(10);
      // Asking for a coefficient before any data throws.
      Assert.Throws<InvalidOperationException>(() => fit.Coeff(2));
      fit.SetData(new[] { -1.0, 0, 1, 2, 3 }, new[] { 6.0, 1, 0, 3, 10 });   // 2x² - 3x + 1
      Assert.Equal(2, fit.Coeff(2), 9);
      Assert.Equal(-3, fit.Coeff(1), 9);
      Assert.Equal(1, fit.Coeff(0), 9);
      // 2·16 − 12 + 1 = 21.
      Assert.Equal(21, fit.FitValue(4), 9);
      Assert.Equal(1, fit.RSquared(), 9);
    }

    [Fact]
    public void CubicAndPolynomialFitOnExactData()
    {
      double[] x = { -2, -1, 0, 1, 2, 3 };
      double[] y = Array.ConvertAll(x, v => v * v * v - 2 * v + 4);
      CubicFit cubic = new CubicFit(10);
      cubic.SetData(x, y);
      // Coefficients come lowest power first: 4 − 2x + 0x² + x³.
      Assert.Equal(new[] { 4.0, -2, 0, 1 }, new[] { cubic.Coeff(0), cubic.Coeff(1), cubic.Coeff(2), cubic.Coeff(3) }, new Close(1e-9));
      Assert.Equal(4 * 4 * 4 - 8 + 4, cubic.FitValue(4), 9);
      Assert.Equal(1, cubic.RSquared(), 9);
      Assert.Equal(0, cubic.StdDev(), 9);

      // At most 2 points and degree 1; a single point is too few to fit.
      PolynomialFit line = new PolynomialFit(2, 1);
      line.AddPoint(1, 1);
      Assert.Equal("Not enough points", Assert.Throws<Exception>(() => line.Coeff(0)).Message);
      line.AddPoint(2, 3);
      line.AddPoint(3, 4);   // beyond MaxPoints: counts in the fit, not in RSquared
      // Least squares over (1,1), (2,3), (3,4): mean x is 2, Sxy = 3 and Sxx = 2, so the slope is
      // 1.5.
      Assert.Equal(1.5, line.Coeff(1), 9);
      Assert.Equal("More points added than MaxPoints.", Assert.Throws<Exception>(() => line.RSquared()).Message);

      PolynomialFit quadratic = new PolynomialFit(10, 2);
      // The second differences, 2 and 1, are not constant, so the parabola misses slightly and R²
      // stays below 1.
      quadratic.SetData(new[] { 0f, 1, 2, 3 }, new[] { 1f, 2, 5, 9 });
      Assert.InRange(quadratic.RSquared(), 0.99, 0.99999);
    }

    [Fact]
    public void PowerLawFitSkipsNonPositivePoints()
    {
      PowerLawFit fit = new PowerLawFit();
      // (−1,5) and (3,0) are skipped; the other points lie on y = 3x², which gives 3·25 = 75 at x
      // = 5.
      fit.SetData(new[] { 1.0, 2, 4, -1, 3 }, new[] { 3.0, 12, 48, 5, 0 });
      Assert.Equal(3, fit.NumPoints);
      Assert.Equal(3, fit.Coeff(0), 9);
      Assert.Equal(2, fit.Coeff(1), 9);
      Assert.Equal(75, fit.FitValue(5), 9);
      Assert.Equal(5, fit.InverseFitValue(75), 9);
    }

    [Fact]
    public void NonlinearFitFindsExponentialDecay()
    {
      // The model returns its value and fills dyda with the partial derivative by each
      // coefficient; the fit uses both.
      NonlinearFit.FitFunction decay = (double x, double[] a, ref double[] dyda) =>
      {
        double e = Math.Exp(-a[1] * x);
        dyda[0] = e;
        dyda[1] = -a[0] * x * e;
        return a[0] * e;
      };
      NonlinearFit fit = new NonlinearFit(20, decay, 2);
      for (int i = 0; i < 10; i++) fit.AddPoint(i, 5 * Math.Exp(-0.5 * i));
      // Starting from the guesses 3 and 0.2, the fit converges to 5 and 0.5.
      fit.SetInitialCoeff(0, 3);
      fit.SetInitialCoeff(1, 0.2);
      Assert.Equal(5, fit.Coeff(0), 4);
      Assert.Equal(0.5, fit.Coeff(1), 4);
      Assert.Equal(5 * Math.Exp(-5), fit.FitValue(10), 4);

      fit.Reset();
      fit.SetData(new[] { 0.0, 1, 2 }, new[] { 2.0, 2 * Math.Exp(-1), 2 * Math.Exp(-2) });
      // With varyCoeff false, the coefficient keeps its initial value 1 and only the amplitude is
      // fitted.
      fit.varyCoeff[1] = false;
      fit.SetInitialCoeff(1, 1);
      Assert.Equal(2, fit.Coeff(0), 4);
      Assert.Equal(1, fit.Coeff(1));
      Assert.Throws<Exception>(() => fit.AddPoint(3, 0));

      fit.Reset();   // a fixed coefficient before the varied one
      fit.SetData(new[] { 0.0, 1, 2 }, new[] { 200.0, 200 * Math.Exp(-1), 200 * Math.Exp(-2) });
      // The fixed amplitude of 200 is right, so only the rate moves from 0.5 to 1.
      fit.varyCoeff[0] = false;
      fit.varyCoeff[1] = true;
      fit.SetInitialCoeff(0, 200);
      fit.SetInitialCoeff(1, 0.5);
      Assert.Equal(1, fit.Coeff(1), 4);
    }
  }

  /// <summary>
  /// Compares doubles within a tolerance.
  /// </summary>
  class Close : System.Collections.Generic.IEqualityComparer<double>
  {
    private readonly double tolerance;
    public Close(double tolerance) { this.tolerance = tolerance; }
    public bool Equals(double a, double b) { return Math.Abs(a - b) <= tolerance; }
    /// <summary>
    /// Every value gets the same hash: values within the tolerance must compare equal, so they
    /// cannot be given different hashes.
    /// </summary>
    public int GetHashCode(double a) { return 0; }
  }
}
