/*
 * Plots a scrolling chart of y values against x in seconds, drawn through the docked
 * diagramControl1. Each added point moves the x axis so that it ends at that point and spans
 * TimeWindow. Points left of the axis are then dropped, the y axis is fitted to the points that
 * remain, and the whole chart is redrawn. AddTime turns a DateTime into seconds since StartTime
 * before it plots. The chart is also redrawn on resize, and mouse move and leave events from the
 * inner diagram are raised again as this control's own.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

namespace ScienceKit {
    //==============================================================
    //  StripChartControl class
    //==============================================================
    public class StripChartControl : UserControl {
        //--------------------------------------------------------------
        //  Control fields
        //--------------------------------------------------------------
        private IContainer components;
        private DiagramControl diagramControl1;
        /// <summary>
        /// dataX and dataY are parallel lists: index i in both forms one point, and every add or
        /// remove touches both, so their counts stay equal.
        /// </summary>
        private List<Double> dataX = new List<Double>();							// x values
        private List<Double> dataY = new List<Double>();							// data
        /// <summary>
        /// Width of the x axis in seconds. It is read only in AddPoint, so a change takes effect
        /// when the next point arrives.
        /// </summary>
        private TimeSpan timeWindow = TimeSpan.FromSeconds(60.0);					// time window
        /// <summary>
        /// NaN means no reference line. Any other value is drawn by DrawDiagram and can raise MaxY
        /// in AddPoint.
        /// </summary>
        private double referenceLine = Double.NaN;                                  // reference line y position
        /// <summary>
        /// Origin for AddTime, set when the control is constructed unless StartTime is assigned.
        /// </summary>
        private DateTime startTime = DateTime.Now;                                  // time of first point

        //--------------------------------------------------------------
        //  Construction
        //--------------------------------------------------------------
        public StripChartControl() {
            InitializeComponent();
        }

        //--------------------------------------------------------------
        //  Methods
        //--------------------------------------------------------------
        /// <summary>
        /// Time span of displayed data.
        /// </summary>
        public TimeSpan TimeWindow {
            get { return timeWindow; }
            set { timeWindow = value; }
        }

        /// <summary>
        /// Specify whether the y axis should always show zero.
        /// </summary>
        public bool IncludeZero { get; set; }       

        /// <summary>
        /// X axis label.
        /// </summary>
        public string LabelX {
            get { return diagramControl1.AxisLabelX; }
            set { diagramControl1.AxisLabelX = value; }
        }

        /// <summary>
        /// Y axis label.
        /// </summary>
        public string LabelY {
            get { return diagramControl1.AxisLabelY; }
            set { diagramControl1.AxisLabelY = value; }
        }

        /// <summary>
        /// Set the y-coordinate of the reference line.
        /// </summary>
        public Double ReferenceLine {
            get { return referenceLine; }
            set { referenceLine = value; }
        }

        /// <summary>
        /// Clear the diagram.
        /// </summary>
        public void Clear() {
            // Only the points are removed. The axis ranges keep the values from the last AddPoint
            // until another point is added.
            dataX.Clear();
            dataY.Clear();
            DrawDiagram();
        }

        /// <summary>
        /// Add point to diagram.
        /// </summary>
        /// <param name="x">X value.</param>
        /// <param name="y">Y value.</param>
        public void AddPoint(Double x, Double y) {
            // The right edge of the axis is always the newest x. Trimming stops at the first point
            // still inside the window, so a point with a smaller x that follows it in the list
            // stays.
            dataX.Add(x);
            dataY.Add(y);

            // set axis ranges
            diagramControl1.MaxX = (float)x;
            // Example: x = 125 with the default 60 s window gives MaxX 125 and MinX 65.
            diagramControl1.MinX = diagramControl1.MaxX - (float)(timeWindow.TotalSeconds);

            // remove out-of-scale data
            while (dataX.Count > 0 && dataX[0] < diagramControl1.MinX) {
                dataX.RemoveAt(0);
                dataY.RemoveAt(0);
            }

            // find y min and max
            double yMin = Double.MaxValue;
            double yMax = Double.MinValue;
            int n = dataX.Count;
            for (int i = 0; i < n; i++) {
                if (dataY[i] > yMax) yMax = dataY[i];
                if (dataY[i] < yMin) yMin = dataY[i];
            }

            // adjust y range
            if (yMin == yMax) yMax = yMin + 1.0;
            // IncludeZero lowers MinY when every visible value is above zero, and raises MaxY when
            // every one is below.
            if (IncludeZero && yMin > 0.0) {
                diagramControl1.MinY = 0;
            } else {
                diagramControl1.MinY = (float)yMin;
            }
            diagramControl1.MaxY = (IncludeZero && yMax < 0.0) ? 0 : (float)yMax;
            if (!double.IsNaN(referenceLine)) {
                // A reference line above the data lifts the top to 5% above it. For example,
                // reference 10 with MaxY 8 gives MaxY 10.5. MinY is never changed here.
                if (diagramControl1.MaxY < referenceLine * 1.05f) {
                    diagramControl1.MaxY = (float)referenceLine * 1.05f;
                }
            }

            // draw
            DrawDiagram();
        }

        /// <summary>
        /// Repeats the full redraw whenever the control's size changes.
        /// </summary>
        private void StripChartControl_SizeChanged(object sender, EventArgs e) {
            DrawDiagram();
        }

        /// <summary>
        /// Redraw diagram.
        /// </summary>
        public void DrawDiagram() {
            // Each call redraws the axes, zero line, reference line and every stored point between
            // Start and Finish.
            diagramControl1.Start();
            diagramControl1.DrawAxes();

            // draw zero line
            if (diagramControl1.MinY < 0) diagramControl1.DrawHorizontalLine(0.0F, Pens.Gray);

            // draw reference line
            if (!double.IsNaN(referenceLine))
                diagramControl1.DrawHorizontalLine((float)referenceLine, Pens.LightBlue);

            // draw points   
            diagramControl1.DrawLinesFromArray(Pens.Maroon, dataX.ToArray(), dataY.ToArray(), 0, dataX.Count, CurveStyle.PointsAndLines);
            diagramControl1.Finish();
        }



        #region Time plotting

        /// <summary>
        /// Time of first point.
        /// </summary>
        [Browsable(false)]
        public DateTime StartTime {
            get {
                return startTime;
            }
            set {
                // The stored x values were measured from the old start, so they are cleared rather
                // than kept on a shifted scale.
                startTime = value;
                Clear();
            }
        }

        /// <summary>
        /// Plot given value at current time.
        /// </summary>
        /// <param name="y"></param>
        public void AddTime(Double y) {
            // Uses the local clock, which is the same one startTime is initialized from.
            AddTime(DateTime.Now, y);
        }


        /// <summary>
        /// Plot point.
        /// </summary>
        /// <param name="t">Time.</param>
        /// <param name="y">Value.</param>
        public void AddTime(DateTime t, Double y) {
            // A time 90 s after startTime plots at x = 90. A time before startTime gives a
            // negative x.
            AddPoint((t - startTime).TotalSeconds, y);
        }
        #endregion

        #region Wrapper to DiagramControl methods and events

        /// <summary>
        /// See DiagramControl.ScreenToCoordX(int xs).
        /// </summary>
        /// <param name="xs"></param>
        /// <returns></returns>
        public float ScreenToCoordX(int xs) {
            return diagramControl1.ScreenToCoordX(xs);
        }
        /// <summary>
        /// See DigramControl.ScreenToCoordY(int ys);
        /// </summary>
        /// <param name="ys"></param>
        /// <returns></returns>
        public float ScreenToCoordY(int ys) {
            return diagramControl1.ScreenToCoordY(ys);
        }
        /// <summary>
        /// The MouseEventArgs are passed on unchanged, so their coordinates are relative to
        /// diagramControl1, which is docked to fill this control.
        /// </summary>
        private void diagramControl1_MouseMove(object sender, MouseEventArgs e) {
            OnMouseMove(e);
        }

        private void diagramControl1_MouseLeave(object sender, EventArgs e) {
            OnMouseLeave(e);
        }
        #endregion

        //--------------------------------------------------------------
        //  Designer generated code
        //--------------------------------------------------------------
        protected override void Dispose(bool disposing) {
            if (disposing && (components != null)) {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Before any point is added, the axes show -60..0 on x, matching the default time window,
        /// and -1..1 on y.
        /// </summary>
        private void InitializeComponent() {
            this.diagramControl1 = new ScienceKit.DiagramControl();
            ((System.ComponentModel.ISupportInitialize)(this.diagramControl1)).BeginInit();
            this.SuspendLayout();
            // 
            // diagramControl1
            // 
            this.diagramControl1.AxisColor = System.Drawing.Color.Black;
            this.diagramControl1.AxisLabelX = "Time [s]";
            this.diagramControl1.AxisLabelY = "Value";
            this.diagramControl1.BorderBottom = 36;
            this.diagramControl1.BorderLeft = 40;
            this.diagramControl1.BorderRight = 6;
            this.diagramControl1.BorderTop = 6;
            this.diagramControl1.DiagramColor = System.Drawing.Color.White;
            this.diagramControl1.DiagramFont = new System.Drawing.Font("Microsoft Sans Serif", 9F);
            this.diagramControl1.Dock = System.Windows.Forms.DockStyle.Fill;
            this.diagramControl1.GridColor = System.Drawing.Color.FromArgb(230, 230, 230);
            this.diagramControl1.Location = new System.Drawing.Point(0, 0);
            this.diagramControl1.LogX = false;
            this.diagramControl1.LogY = false;
            this.diagramControl1.MaxX = 0F;
            this.diagramControl1.MaxY = 1F;
            this.diagramControl1.MinX = -60F;
            this.diagramControl1.MinY = -1F;
            this.diagramControl1.Name = "diagramControl1";
            this.diagramControl1.Size = new System.Drawing.Size(497, 287);
            this.diagramControl1.TabIndex = 0;
            this.diagramControl1.TabStop = false;
            this.diagramControl1.MouseLeave += new System.EventHandler(this.diagramControl1_MouseLeave);
            this.diagramControl1.MouseMove += new System.Windows.Forms.MouseEventHandler(this.diagramControl1_MouseMove);
            // 
            // StripChartControl
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.Controls.Add(this.diagramControl1);
            this.Name = "StripChartControl";
            this.Size = new System.Drawing.Size(497, 287);
            this.SizeChanged += new System.EventHandler(this.StripChartControl_SizeChanged);
            ((System.ComponentModel.ISupportInitialize)(this.diagramControl1)).EndInit();
            this.ResumeLayout(false);

        }

    }
}
