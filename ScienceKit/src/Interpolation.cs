using System;
using System.IO;
using System.Globalization;
using System.IO.Ports;
using System.Windows.Forms;

namespace ScienceKit
{
    /// <summary>
    /// Piecewise linear lookup table. Points must be added in increasing x; values outside the
    /// table are extrapolated with the first or last segment slope.
    /// </summary>
    public class Interpolation
    {
        /// <summary>
        /// Miscellaneous routines for interpolation tables
        /// </summary>
        public Interpolation(int MaxPoints)
        {
            maxPoints = MaxPoints;
            Clear();
        }

        /// <summary>
        /// Clears any data in the interpolation array and prepares it for AddPoint
        /// </summary>
        public void Clear()
        {
            numPoints = 0;
            tableX = new double[maxPoints];
            tableY = new double[maxPoints];
            // slope[i] holds the slope of the segment ending at point i. There is one extra slot
            // so that slope[numPoints+1] can be written when the table is full.
            slope = new double[maxPoints+1];
        }

        /// <summary>
        /// Add a point to the interpolation array. Must be done in order of increasing x
        /// </summary>
        public void AddPoint(double x, double y)
        {
            if(numPoints==maxPoints)
            {
                throw new Exception("Too many points in interpolation");
            }
            tableX[numPoints]=x;
            tableY[numPoints]=y;
            if(numPoints>0)
            {
                double dX=tableX[numPoints]-tableX[numPoints-1];
                // Equal neighbouring x values would give a division by zero. Decreasing x values
                // are not rejected here, but CalcY then searches a wrong segment.
                if(dX==0)
                {
                    throw new Exception("Interpolation table contains identical x values");
                }
                slope[numPoints]=(tableY[numPoints]-tableY[numPoints-1])/dX;
                // With the second point, the first segment's slope is copied into slot 0, which
                // CalcY uses to extrapolate below the first x.
                if(numPoints==1)
                {
                    slope[0]=slope[1];
                }
                // Pre-fills the next slot so that x beyond the last point extrapolates with the
                // last segment's slope. The next AddPoint overwrites it.
                slope[numPoints+1]=slope[numPoints];
            }
            numPoints++;
            // Index of the last point, cached as the upper limit for the search in CalcY.
            numPoints1=numPoints-1;
        }

        /// <summary>
        /// Set up interpolation table from arrays. Values in xArray must be sorted in order of increasing x
        /// </summary>
        public void SetTable(double[] xArray, double[] yArray)
        {
            if (xArray.Length > maxPoints) maxPoints = xArray.Length;
            Clear();
            for (int i = 0; i < xArray.Length; i++) AddPoint(xArray[i], yArray[i]);
        }

        /// <summary>
        /// Calculates the y value from x using linear interpolation
        /// </summary>
        public double CalcY(double x)
        {
            // With a single point the result is constant, because no slope exists yet.
            if(numPoints <2)
            {
                if(numPoints == 0)
                {
                    throw new Exception("No points in interpolation table");
                }
                return tableY[0];
            }

            // Finds the first point with x <= tableX[i], stopping at the last index. Example:
            // table x = {0, 10, 20} and x = 15 gives i = 2, so y = tableY[1] + 5 * slope[2].
            int i=0;
            while (x > tableX[i] & i < numPoints1) i++;
            
            // x is at or below the first point, so it is extrapolated with the slope of the first
            // segment.
            if (i == 0)
            {
                return tableY[0] + (x - tableX[0]) * slope[0];
            }
            return tableY[i - 1] + (x - tableX[i - 1]) * slope[i];
        }

        /// <summary>
        /// Calculates the x value from y using linear interpolation. The y values must rise or fall
        /// monotonically; outside the table the first or last segment is extended.
        /// </summary>
        public double CalcX(double y)
        {
            if (numPoints < 2)
            {
                if (numPoints == 0)
                {
                    throw new Exception("No points in interpolation table");
                }
                return tableX[0];
            }
            bool rising = tableY[numPoints1] > tableY[0];
            int i = 1;
            while (i < numPoints1 && (rising ? y > tableY[i] : y < tableY[i])) i++;
            if (slope[i] == 0)
            {
                throw new Exception("Interpolation table is flat, x cannot be found");
            }
            return tableX[i - 1] + (y - tableY[i - 1]) / slope[i];
        }

        /// <summary>
        /// Load 2-dimensional data from a stream. Colums to be used are specified as parameters (starting at 0)
        /// </summary>
        public void LoadStream(Stream stream, int xColumn, int yColumn)
        {
            string text = new StreamReader(stream).ReadToEnd();
            LoadText(text, xColumn, yColumn);
        }

        /// <summary>
        /// Load 2-dimensional data from a filestream. Colums to be used are specified as parameters (starting at 0)
        /// </summary>
        public void LoadFile(string Filename, int xColumn, int yColumn)
        {
            string text = File.ReadAllText(Filename);
            LoadText(text, xColumn, yColumn);
        }

        /// <summary>
        /// Load 2-dimensional data from a string. Colums to be used are specified as parameters (starting at 0)
        /// </summary>
        public void LoadText(string Text, int xColumn, int yColumn)
        {
            AsciiTable table = new AsciiTable();
            table.LoadText(Text);
            LoadTable(table, xColumn, yColumn);
        }

        /// <summary>
        /// Load 2-dimensional interpolation table from an ascii table. Colums to be used are specified as parameters (starting at 0)
        /// </summary>
        public void LoadTable(AsciiTable table, int xColumn, int yColumn)
        {
            int rows = table.NumDataLines;
            if (table.NumDataColumns < 2 || rows < 2)
                throw new Exception("No suitable data found in interpolation table file");

            if (xColumn < 0 || xColumn >= table.NumDataColumns)
                throw new Exception("xColumn value out of range");
            if (yColumn < 0 || yColumn >= table.NumDataColumns)
                throw new Exception("yColumn value out of range");

            // The capacity grows to fit the file, and this must happen before Clear, which
            // reallocates the arrays with maxPoints.
            if (rows > maxPoints) maxPoints = rows;

            Clear();

            double[,] Data = table.Data;

            for (int row = 0; row < rows; row++)
            {
                // Data is indexed [column, row]. Rows must already be sorted by increasing x, or
                // AddPoint/CalcY give wrong results.
                AddPoint(Data[xColumn, row], Data[yColumn, row]);
            }
        }

        /// <summary>
        /// Write interpolation table to ascii file, one tab-separated x y pair per line
        /// </summary>
        public void SaveTable(string Filename)
        {
            using (StreamWriter w = new StreamWriter(Filename))
            {
                for (int i = 0; i < numPoints; i++)
                {
                    w.WriteLine(tableX[i].ToString("R", CultureInfo.InvariantCulture) + "\t" + tableY[i].ToString("R", CultureInfo.InvariantCulture));
                }
            }
        }

        double[] tableX;
        double[] tableY;
        double[] slope;
        int numPoints;
        int numPoints1;
        int maxPoints;
    }
}
