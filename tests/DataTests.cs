/*
 * Tests the numeric helpers: text tables with guessed delimiter, header and footer; point tables
 * that interpolate and extrapolate; Savitzky-Golay smoothing and slopes; matrix copies; number
 * formatting; and colour scales. Each test builds its input in code or writes it to a fresh
 * temporary directory and compares exact results, so each expected value can be traced by hand.
 */
using System;
using System.Globalization;
using System.IO;
using System.Text;
using System.Threading;
using ScienceKit;
using Xunit;

namespace Tests
{
  public class DataTests
  {
    /// <summary>
    /// Two header lines, the second naming the columns, then three data lines and one trailing text
    /// line, which is read as the footer.
    /// </summary>
    const string TabTable = "Measurement of 2026\nwavelength\tpower\n400\t1.5\n500\t2.5\n600\t3.5\nend of data\n";

    [Fact]
    public void AsciiTableReadsHeaderColumnsDataAndFooter()
    {
      AsciiTable table = new AsciiTable();
      table.LoadText(TabTable);
      Assert.Equal('\t', table.ColumnDelimiter);
      Assert.Equal(new[] { "Measurement of 2026", "wavelength\tpower" }, table.HeaderLines);
      Assert.Equal(new[] { "wavelength", "power" }, table.ColumnHeaders);
      Assert.Equal(new[] { "end of data" }, table.FooterLines);
      Assert.Equal(2, table.NumDataColumns);
      Assert.Equal(3, table.NumDataLines);
      Assert.Equal(500, table.Data[0, 1]);
      Assert.Equal(3.5, table.Data[1, 2]);
      Assert.Contains("Line endings: LF (Unix, Mac)", table.Log);

      string file = Path.Combine(Ui.NewTempDir(), "t.txt");
      File.WriteAllText(file, "1;2,5\r\n2;3,5\r\n3;4,5\r\n");
      table.LoadFile(file);
      Assert.Equal(';', table.ColumnDelimiter);
      Assert.Equal(4.5, table.Data[1, 2]);
      Assert.Null(table.ColumnHeaders);
      Assert.Contains("CR-LF (Windows)", table.Log);

      // Space-delimited, with a text first line that gives the column names.
      table.LoadStream(new MemoryStream(Encoding.UTF8.GetBytes("x y\n1 10\n2 20\n")));
      Assert.Equal(' ', table.ColumnDelimiter);
      Assert.Equal(20, table.Data[1, 1]);
      Assert.Equal(new[] { "x", "y" }, table.ColumnHeaders);

      table.LoadText("1\t2\t3\n4\t5\n6\t7\t8\n");
      Assert.Equal(double.NaN, table.Data[2, 1]);   // missing, not 0
    }

    [Fact]
    public void AsciiTableErrorsAreLoggedAndThrown()
    {
      AsciiTable table = new AsciiTable();
      // Empty text and text without any number each throw with a fixed message; the second is also
      // written to Log with an ERROR prefix.
      Assert.Equal("File is empty.", Assert.Throws<Exception>(() => table.LoadText("")).Message);
      Assert.Equal("No numerical data found in file.", Assert.Throws<Exception>(() => table.LoadText("a\nb\n")).Message);
      Assert.Contains("ERROR: No numerical data found in file.", table.Log);
      // A quote left open throws.
      Assert.Throws<Exception>(() => table.LoadText("1\t\"open\n2\t3\n"));
    }

    [Fact]
    public void InterpolationFromPointsInsideAndOutsideTheTable()
    {
      // Holds at most three points: a fourth AddPoint throws, an empty table makes CalcY throw,
      // and a single point gives its y everywhere.
      Interpolation table = new Interpolation(3);
      Assert.Throws<Exception>(() => table.CalcY(1));
      table.AddPoint(0, 0);
      Assert.Equal(0, table.CalcY(5));
      table.AddPoint(10, 20);
      table.AddPoint(20, 30);
      Assert.Throws<Exception>(() => table.AddPoint(30, 40));
      // Between points the line through the two neighbours is used, and outside the table the end
      // segment is extended: below 0 the slope 2 of (0,0)-(10,20) gives -4 at -2, and above 20 the
      // slope 1 of (10,20)-(20,30) gives 35 at 25. CalcX runs the same lines backwards.
      Assert.Equal(10, table.CalcY(5));
      Assert.Equal(25, table.CalcY(15));
      Assert.Equal(-4, table.CalcY(-2));
      Assert.Equal(35, table.CalcY(25));
      Assert.Equal(15, table.CalcX(25));
      Assert.Equal(5, table.CalcX(10));
      Assert.Equal(-2, table.CalcX(-4));
      Assert.Equal(25, table.CalcX(35));
      // A second point with the same x is refused.
      Interpolation same = new Interpolation(2);
      same.AddPoint(1, 1);
      Assert.Throws<Exception>(() => same.AddPoint(1, 2));
    }

    [Fact]
    public void InterpolationTableFromArraysTextFileAndSaved()
    {
      Interpolation table = new Interpolation(2);
      table.SetTable(new[] { 0.0, 1, 2 }, new[] { 10.0, 8, 4 });
      Assert.Equal(6, table.CalcY(1.5));
      // Falling y still inverts: 6 lies halfway between 8 at x = 1 and 4 at x = 2, so x = 1.5.
      Assert.Equal(1.5, table.CalcX(6));   // falling y
      string file = Path.Combine(Ui.NewTempDir(), "table.txt");
      table.SaveTable(file);
      // SaveTable writes one tab-separated x, y line per point.
      Assert.Equal(new[] { "0\t10", "1\t8", "2\t4" }, File.ReadAllLines(file));

      // Loading replaces the table, and the count of 1 given to the constructor does not stop
      // three points from being read here.
      Interpolation loaded = new Interpolation(1);
      loaded.LoadFile(file, 0, 1);
      Assert.Equal(9, loaded.CalcY(0.5));
      // x comes from column 1 (power) and y from column 0 (wavelength): 2 lies halfway between 1.5
      // and 2.5, so y is 450.
      loaded.LoadText(TabTable, 1, 0);
      Assert.Equal(450, loaded.CalcY(2));
      AsciiTable ascii = new AsciiTable();
      ascii.LoadText(TabTable);
      loaded.LoadTable(ascii, 0, 1);
      Assert.Equal(3, loaded.CalcY(550));
      // The table has only columns 0 and 1.
      Assert.Equal("yColumn value out of range", Assert.Throws<Exception>(() => loaded.LoadTable(ascii, 0, 2)).Message);
    }

    [Fact]
    public void SavitzkyGolaySmoothsAndDifferentiatesPolynomialsExactly()
    {
      double[] quadratic = new double[9], smooth = new double[9], slope = new double[9];
      // 0.5i² − 2i + 3 has slope i − 2; only indices 2 to 6 are checked, as the two points at each
      // end lie within half the window of 5.
      for (int i = 0; i < 9; i++) quadratic[i] = 0.5 * i * i - 2 * i + 3;
      new SavitzkyGolay(5, 0, 2).Apply(quadratic, smooth);
      for (int i = 2; i < 7; i++) Assert.Equal(quadratic[i], smooth[i], 9);
      // With the second argument 1 instead of 0, the output is the slope rather than the smoothed
      // value.
      new SavitzkyGolay(5, 1, 2).Apply(quadratic, slope);
      for (int i = 2; i < 7; i++) Assert.Equal(i - 2.0, slope[i], 9);
      // Input and output must be different arrays, and an input shorter than the window is
      // refused.
      Assert.Throws<ArgumentException>(() => new SavitzkyGolay(5, 0, 2).Apply(quadratic, quadratic));
      Assert.Throws<ArgumentException>(() => new SavitzkyGolay(5, 0, 2).Apply(new double[3], new double[3]));
    }

    [Fact]
    public void MatrixCloneAndSubmatrix()
    {
      Matrix m = new Matrix(3, 2);
      for (int r = 0; r < 3; r++) for (int c = 0; c < 2; c++) m[r, c] = 10 * r + c;
      // Changing the clone leaves the original untouched.
      Matrix clone = m.Clone();
      clone[0, 0] = 99;
      Assert.Equal(0, m[0, 0]);
      // Rows 2 and 0, in that order, from column 1 only: 21 and 1.
      Matrix sub = m.Submatrix(new[] { 2, 0 }, 1, 1);
      Assert.Equal(2, sub.Rows);
      Assert.Equal(1, sub.Columns);
      Assert.Equal(new[] { 21.0, 1 }, new[] { sub[0, 0], sub[1, 0] });
    }
  }

  public class NumberAndColorTests
  {
    public NumberAndColorTests()
    {
      // Formatting follows the thread's culture; the invariant culture makes the decimal separator
      // '.', as the expected strings need.
      Thread.CurrentThread.CurrentCulture = CultureInfo.InvariantCulture;
    }

    [Fact]
    public void FormatFloatKeepsWithinMaxChars()
    {
      // A positive second argument bounds the length: 123456 in 4 characters drops to "1E5". Zero
      // or a negative number instead sets the digits after the point: 0 gives "3", -1 "3.1" and -5
      // "3.14159".
      Assert.Equal("n/a", NumberConversion.FormatFloat(float.NaN, 4));
      Assert.Equal("0", NumberConversion.FormatFloat(0, 6));
      Assert.Equal("3.14", NumberConversion.FormatFloat(3.14159f, 4));
      Assert.Equal("1E5", NumberConversion.FormatFloat(123456, 4));
      Assert.Equal("3.142", NumberConversion.FormatFloat(3.14159f, 5));
      Assert.Equal("1.2E-4", NumberConversion.FormatFloat(0.00012f, 5));
      Assert.Equal("1.23E6", NumberConversion.FormatFloat(1234567, 6));
      Assert.Equal("3.14159", NumberConversion.FormatFloat(3.14159f, 7));
      Assert.Equal("1.235E8", NumberConversion.FormatFloat(123456789, 8));
      Assert.Equal("3", NumberConversion.FormatFloat(3.14159f, 0));
      Assert.Equal("3.1", NumberConversion.FormatFloat(3.14159f, -1));
      Assert.Equal("3.14159", NumberConversion.FormatFloat(3.14159f, -5));
      Assert.Equal("3.14159", NumberConversion.FormatFloat(3.14159f, 12));
    }

    [Fact]
    public void EngineeringUnitsAndTimes()
    {
      // The prefix goes in front of the unit: 0.5 with "mW" becomes 500 µW, and 1e16 lies beyond
      // the prefixes, so it is written with an exponent.
      Assert.Equal("0 ", NumberConversion.FormatFloatEngUnits(0));
      Assert.Equal("4.7 k", NumberConversion.FormatFloatEngUnits(4700));
      Assert.Equal("12.5 ", NumberConversion.FormatFloatEngUnits(12.5f));
      Assert.Equal("1.000E16 ", NumberConversion.FormatFloatEngUnits(1e16f));
      Assert.Equal("4.7 mW", NumberConversion.FormatFloatEngUnits(0.0047f, "W"));
      Assert.Equal("500 µW", NumberConversion.FormatFloatEngUnits(0.5f, "mW"));
      Assert.Equal("5 mA", NumberConversion.FormatFloatEngUnits(5, "mA"));
      // Times take no prefix above one: 3600 stays 3600, while 0.002 becomes 2 m.
      Assert.Equal("3600 ", NumberConversion.FormatFloatEngUnitsTime(3600));
      Assert.Equal("2 m", NumberConversion.FormatFloatEngUnitsTime(0.002f));
    }

    [Fact]
    public void SoftwareVersionToIntAndBack()
    {
      Assert.Equal(16975370, "1.3.6.10".SoftwareVersionToInt());
      Assert.Equal(0x02030000, "2.3".SoftwareVersionToInt());
      Assert.Equal("1.3.6.10", NumberConversion.IntToSoftwareVersion(16975370));
      Assert.Throws<ArgumentException>(() => "1.2.3.4.5".SoftwareVersionToInt());
    }

    [Fact]
    public void ColorScaleTypesAndLimits()
    {
      ColorScale scale = new ColorScale();
      scale.Minimum = 0;
      scale.Maximum = 10;
      // With the default type, values below Minimum give black and values above Maximum give
      // white.
      Assert.Equal(0x000000, scale.GetColorAsInt(-1));
      Assert.Equal(0xFFFFFF, scale.GetColorAsInt(11));
      scale.Type = ColorScaleType.AllColors;
      Assert.Equal(0 * 65536 + 100 * 256 + 128, scale.GetColorAsInt(3));
      Assert.Equal(System.Drawing.Color.FromArgb(255, 128, 0), scale.GetColor(7));
      scale.Type = ColorScaleType.BlueGreenRed;
      Assert.Equal(0x00FF00 + 0, scale.GetColorAsInt(5) & 0xFFFF00);
      Assert.Equal(System.Drawing.Color.FromArgb(0, 51, 204), scale.GetColor(1));
      scale.Type = ColorScaleType.GreyScale;
      Assert.Equal(System.Drawing.Color.FromArgb(128, 128, 128), scale.GetColor(5));
      // Minimum stays below Maximum: a Minimum of 20 over a Maximum of 10 pushes Maximum to 21,
      // and a Maximum of 5 then pulls Minimum down to 4.
      scale.Minimum = 20;
      Assert.Equal(21, scale.Maximum);
      scale.Maximum = 5;
      Assert.Equal(4, scale.Minimum);
    }
  }
}
