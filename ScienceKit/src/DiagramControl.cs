/*
 * Draws a two-axis diagram into an off-screen bitmap and shows it in a picture box. Callers run
 * Start to size the bitmap, fill the plot area and compute the linear or base-10 log mapping from
 * data to pixels. They then call DrawGrid, DrawAxes and the line, point and label methods, which
 * all map through m11, m22, dx and dy, and finally call Finish to display the bitmap. Range and
 * log settings take effect at the next Start. Dragging the left or bottom margin slides, stretches
 * or zooms that axis by changing its limits and raising an event, but the control does not redraw
 * itself.
 */
using System;
using System.Drawing;
using System.ComponentModel;
using System.Windows.Forms;
using System.Windows;
using System.Drawing.Imaging;

namespace ScienceKit
{
	public class DiagramControl : PictureBox
	{
		#region Private datas

		/// <summary>
		/// Margins in pixels between the bitmap edge and the plot frame; the left and bottom
		/// margins hold the tick labels and axis labels.
		/// </summary>
		protected int borderTop = 10, borderBottom = 40, borderLeft = 40, borderRight = 10;
		/// <summary>
		/// Data ranges shown on each axis; SetCoordTransformation may widen, reorder or push them
		/// positive before use.
		/// </summary>
		protected float minX = -1, minY = -1, maxX = 1, maxY = 1;
		protected  bool logX, logY;

		protected Color diagramColor = Color.White;
		protected Color axisColor = Color.Black;
		/// <summary>
		/// Kept in step with axisColor by the AxisColor setter; the defaults are shared system
		/// objects.
		/// </summary>
		protected Pen  axisPen = Pens.Black;
		protected Brush axisBrush = Brushes.Black;
		protected Font diagramFont = new Font("Microsoft Sans Serif", 9);
		protected string axisLabelX = "";
		protected string axisLabelY = "";
		
		protected Color gridColor = Color.FromArgb(230,230,230);

		/// <summary>
		/// Drawing target created by Start and handed to Image by Finish.
		/// </summary>
		public Bitmap bm;
		protected Graphics gr;

		protected int bmWidth, bmHeight, dWidth, dHeight;

		/// <summary>
		/// Mapping from data to pixels: screen x = m11 * x + dx, using log10(x) on a log axis, and
		/// likewise for y with m22 and dy. m22 is negative so larger data values appear higher.
		/// </summary>
		protected float m11, m22, dx, dy;

		/// <summary>
		/// Screen boxes of the labels placed so far, used by DrawLabel to avoid overlaps; Start
		/// resets the count.
		/// </summary>
		protected const int maxLabels = 100;
		protected float[] labelsTop = new float[maxLabels];
		protected float[] labelsBottom = new float[maxLabels];
		protected float[] labelsLeft = new float[maxLabels];
		protected float[] labelsRight = new float[maxLabels];
		protected int labelsCount;

		/// <summary>
		/// Bounds that CoordToScreenX and CoordToScreenY clamp their results to.
		/// </summary>
		private const int screenMinValue = -8388608;
		const int screenMaxValue = 8388607;

		protected Brush selectionBoxBrush = new SolidBrush(Color.FromArgb(210, 210, 220));

		private System.ComponentModel.IContainer components;

		#endregion

		#region Properties

		public int BorderTop { get { return borderTop; } set { borderTop = value; } }
		public int BorderBottom { get { return borderBottom; } set { borderBottom = value; } }
		public int BorderLeft { get { return borderLeft; } set { borderLeft = value; } }
		public int BorderRight { get { return borderRight; } set { borderRight = value; } }
		public float MinX { get { return minX; } set { minX = value; } }
		public float MinY { get { return minY; } set { minY = value; } }
		public float MaxX { get { return maxX; } set { maxX = value; } }
		public float MaxY { get { return maxY; } set { maxY = value; } }

		public bool LogX { get { return logX; } set { logX = value; } }
		public bool LogY { get { return logY; } set { logY = value; } }

		/// <summary>
		/// Gets or sets the background color for the whole diagram
		/// </summary>
		[
		Description("Diagram background color"),
		Category("Diagram"),
		DefaultValue(0xffffff),
		Browsable(true)
		]
		public Color DiagramColor
		{
			get { return diagramColor; }
			set { diagramColor = value; }
		}

		public Color AxisColor
		{
			get { return axisColor; }
			// Pen and brush are rebuilt here so that later drawing uses the new color.
			set
			{
				axisColor = value;
				axisPen = new Pen(axisColor);
				axisBrush = new SolidBrush(axisColor);
			}
		}

		public Font DiagramFont
		{
			get { return diagramFont; }
			set { diagramFont = value; }
		}
		
		public string AxisLabelX
		{
			get { return axisLabelX; }
			set { axisLabelX = value; }
		}

		public string AxisLabelY
		{
			get { return axisLabelY; }
			set { axisLabelY = value; }
		}
		
		/// <summary>
		/// Gets or sets the color of interior lines
		/// </summary>
		[
		Description("Color of interior grid"),
		Category("Diagram"),
		DefaultValue(0xffe6e6e6L),
		Browsable(true)
		]
		public Color GridColor
		{
			get { return gridColor; }
			set { gridColor = value; }
		}

		#endregion

		public DiagramControl()
		{
			InitializeComponent();
			SizeMode = System.Windows.Forms.PictureBoxSizeMode.Normal;
		}

		public virtual void Start()
		{
			// Enlarges the bitmap so the plot area is at least 2 pixels each way; for example, a
			// width of 30 with margins of 40 and 10 becomes 52.
			int w = this.Width, h = this.Height;
			if (w < borderLeft + borderRight + 2) w = borderLeft + borderRight + 2;
			if (h < borderTop + borderBottom + 2) h = borderTop + borderBottom + 2;

			// The previous bitmap is not released here because it may still be the displayed
			// Image; Finish releases it.
			bm = new Bitmap(w, h, PixelFormat.Format32bppPArgb);
			if (gr!=null) gr.Dispose();
			gr = Graphics.FromImage(bm);

			// Only the plot area is filled; DrawAxisLabelsAndBorder paints the margins.
			using (SolidBrush brush = new SolidBrush(diagramColor))
				gr.FillRectangle(brush, borderLeft, borderTop, w - borderLeft - borderRight, h - borderTop - borderBottom);
			bmWidth = (int)gr.VisibleClipBounds.Width;
			bmHeight = (int)gr.VisibleClipBounds.Height;

			labelsCount = 0;
			// Must run after bmWidth and bmHeight are set, because the mapping is derived from
			// them.
			SetCoordTransformation();
		}

		public virtual void Finish()
		{
			if (bm == null) return;
			// The bitmap shown until now is released once the new one replaces it.
			Image old = Image;
			Image = bm;
			if (old != null && old != bm) old.Dispose();
			Refresh();
		}

		protected void SetCoordTransformation()
		{
			// A zero-width range is widened. On a linear axis, 5..5 becomes 4..6; on a log axis it
			// becomes 4.5..5.5.
			if (maxX == minX) 
			{
				if (logX)
				{
					maxX *= 1.1f;
					minX *= 0.9f;
				}
				else
				{
					maxX++;
					minX--;
				}
			}
			if (maxY == minY)
			{
				if (logY)
				{
					maxY *= 1.1f;
					minY *= 0.9f;
				}
				else
				{
					maxY++;
					minY--;
				}
			}
			// A reversed range becomes a 0.1-wide range starting at minX; for example, min 3 and
			// max 2 give 3..3.1.
			if (maxX <= minX)
			{
				maxX = minX + 0.1f;
				minX = maxX - 0.1f;
			}
			if (maxY <= minY)
			{
				maxY = minY + 0.1f;
				minY = maxY - 0.1f;
			}
			// Logarithms need positive limits, so a non-positive max becomes 1 and a non-positive
			// min becomes max / 10000, which is four decades.
			if (logX)
			{
				if (maxX <= 0)
				{
					maxX = 1;
				}
				if (minX <= 0)
				{
					minX = maxX * 0.0001f;
				}
			}
			if (logY)
			{
				if (maxY <= 0)
				{
					maxY = 1;
				}
				if (minY <= 0)
				{
					minY = maxY * 0.0001f;
				}
			}
			// Linear example: bmWidth 400 with margins 40 and 10 gives dWidth 350. For -1..1, m11
			// = 175 and dx = 215, so -1 maps to pixel 40 and 1 maps to pixel 390.
			dWidth = bmWidth - borderLeft - borderRight;
			dHeight = bmHeight - borderTop - borderBottom;
			if (logX)
			{
				m11 = dWidth / (float)(Math.Log10(maxX) - Math.Log10(minX));
				dx = borderLeft - ((float)Math.Log10(minX)) * m11;
			}
			else
			{
				m11 = dWidth / (maxX - minX);
				dx = borderLeft - minX * m11;
			}
			if (logY)
			{
				// The negative scale sends minY to the bottom frame line at dHeight + borderTop
				// and maxY to borderTop.
				m22 = -dHeight / (float)(Math.Log10(maxY) - Math.Log10(minY));
				dy = dHeight + borderTop - ((float)Math.Log10(minY)) * m22;
			}
			else
			{
				m22 = -dHeight / (float)(maxY - minY);
				dy = dHeight + borderTop - minY * m22;
			}
		}

		public virtual void DrawGrid()
		{
			Pen pen = new Pen(gridColor);
			// 1 / m11 is data units per pixel, which lets GetAxisTicks keep the spacing between 30
			// and 130 pixels; the y axis negates it because m22 is negative.
			float[] vals = GetAxisTicks(minX, maxX, logX, 1/m11);
			for (int i=0; i<vals.Length; i++) DrawVerticalLine(vals[i], pen);

			vals = GetAxisTicks(minY, maxY, logY, -1/m22);
			for (int i=0; i<vals.Length; i++) DrawHorizontalLine(vals[i], pen);
			pen.Dispose();
		}

		/// <summary>
		/// Returns the major tick values. On a log axis these are the powers of ten inside
		/// min..max, so 0.5..200 gives 1, 10 and 100, and a range containing none gives an empty
		/// array. On a linear axis the step is the power of ten at or below half the range, doubled
		/// if under 30 pixels and halved if over 130. Ticks start at the first multiple of the step
		/// at or above min. Example: 0..10 over 350 pixels gives step 1 and ticks 0 through 10.
		/// </summary>
		protected float[] GetAxisTicks(float min, float max, bool log, float pixelwidth)
		{
			float[] vals;
			if (log)
			{
				int startexp = (int)Math.Ceiling(Math.Log10(min));
				int noofticks = (int)Math.Floor(Math.Log10(max)) - startexp + 1;

				vals = new float[noofticks];

				for (int i = 0; i < noofticks; i++)
				{
					vals[i] = (float)Math.Pow(10, startexp + i);
				}
			}
			else
			{
				float tickdistance = (float)Math.Pow(10, Math.Floor(Math.Log10((max - min) / 2)));
				if (tickdistance < 30 * pixelwidth) tickdistance *= 2;
				else if (tickdistance > 130 * pixelwidth) tickdistance /= 2;

				float xvalue0 = (float)Math.Ceiling(min / tickdistance) * tickdistance;

				int noofticks = (int)((max - xvalue0) / tickdistance + 1);
				vals = new float[noofticks];

				for (int iTick = 0; iTick < noofticks; iTick++)
				{
					vals[iTick] = xvalue0 + iTick * tickdistance;
				}
			}

			return vals;
		}

		/// <summary>
		/// The frame and margins are painted first, then labeled major ticks (length 4, or 5 on a
		/// log axis). On log axes, unlabeled length-2 minor ticks are added at 2 to 9 times each
		/// decade.
		/// </summary>
		public virtual void DrawAxes()
		{
			DrawAxisLabelsAndBorder();
			float[] vals;
			int i;
			float f;
			vals = GetAxisTicks(minX, maxX, logX, 1/m11);
			float f1 = logX ? 5 : 4;
			if (logX)
			{
				// f is the decade below the first labeled power of ten, so minor ticks below that
				// power are also drawn. For minX 0.3, f is 0.1 and ticks appear at 0.9 down to
				// 0.3.
				f = (float)Math.Pow(10, Math.Ceiling(Math.Log10(minX))) / 10;
				for (i = 9; i > 1; i--)
				{
					float d = f * i;
					if (d < minX) break;
					if (d < maxX) DrawXAxisTick(d, 2, null);
				}
			}
			for (i = 0; i < vals.Length; i++)
			{
				f = vals[i];
				DrawXAxisTick(f, f1, FloatToStringDisplay(f));
				if (logX)
				{
					// Adds the multiples of this power of ten up to maxX as minor ticks.
					for (int iVal = 1; iVal < 10; iVal++)
					{
						if (f * iVal > maxX) break;
						DrawXAxisTick(f * iVal, 2, null);
					}
				}
			}
			vals = GetAxisTicks(minY, maxY, logY, -1/m22);
			f1 = logY ? 5 : 4;
			if (logY)
			{
				f = (float)Math.Pow(10, Math.Ceiling(Math.Log10(minY))) / 10;
				for (i = 9; i > 1; i--)
				{
					float d = f * i;
					if (d < minY) break;
					if (d < maxY) DrawYAxisTick(d, 2, null);
				}
			}

				
			for (i = 0; i < vals.Length; i++)
			{
				f = vals[i];
				DrawYAxisTick(f, f1, FloatToStringDisplay(f));
				if (logY)
				{
					for (int iVal = 1; iVal < 10; iVal++)
					{
						if (f * iVal > maxY) break;
						DrawYAxisTick(f * iVal, 2, null);
					}
				}
			}
		}


		/// <summary>
		/// Values with magnitude in [0.001, 100000) print with up to five decimals, such as "0.5";
		/// others print in scientific form, such as "2.50E5" for 250000.
		/// </summary>
		protected static string FloatToStringDisplay(float f)
		{
			if (f == 0) return "0";
			if (Math.Abs(f) < 100000 && Math.Abs(f) >= 0.001) return f.ToString("0.#####"); else return f.ToString("0.00E0");
		}


		/// <summary>
		/// Adding 0.5 before the int conversion rounds positive positions to the nearest pixel.
		/// Non-positive values on a log axis go to the far left. The result is clamped so huge
		/// values still give a drawable int.
		/// </summary>
		public int CoordToScreenX(float xd)
		{
			float xs;
			if (logX)
			{
				if (xd > 0) xs = (float)Math.Log10(xd) * m11 + dx+0.5f; else xs = screenMinValue;
			}
			else
			{
				xs = xd * m11 + dx+0.5f;
			}
			if (xs < screenMinValue) return screenMinValue;
			if (xs < screenMaxValue) return (int)xs;
			return screenMaxValue;
		}

		public int CoordToScreenY(float yd)
		{
			float ys;
			if (logY)
			{
				// A non-positive value on a log axis goes to the far bottom, since screen y grows
				// downward.
				if (yd > 0) ys = (float)Math.Log10(yd) * m22 + dy+0.5f; else ys = screenMaxValue;
			}
			else
			{
				ys = yd * m22 + dy+0.5f;
			}
			if (ys < screenMinValue) return screenMinValue;
			if (ys < screenMaxValue) return (int)ys;
			return screenMaxValue;
		}

		/// <summary>
		/// Inverse of CoordToScreenX without the half-pixel shift; OnMouseDown and OnMouseMove use
		/// it to read the data value under the pointer.
		/// </summary>
		public float ScreenToCoordX(int xs)
		{
			if (logX) return (float)(Math.Pow(10,(xs-dx)/m11));
			else return (xs - dx) / m11;
		}

		public float ScreenToCoordY(int ys)
		{
			if (logY) return (float)(Math.Pow(10, (ys - dy) / m22));
			else return (ys - dy) / m22;
		}

		/// <summary>
		/// Draws the tick on both the bottom and top frame lines, pointing inward. The label is
		/// centered horizontally 3 pixels below the plot area.
		/// </summary>
		protected virtual void DrawXAxisTick(float xd, float TickLength, string TickLabel)
		{
			float xs = CoordToScreenX(xd);
			gr.DrawLine(axisPen, xs, bmHeight - borderBottom, xs, bmHeight - borderBottom - TickLength);
			gr.DrawLine(axisPen, xs, borderTop, xs, borderTop + TickLength);
			

			if (TickLabel != null) gr.DrawString(TickLabel, diagramFont, axisBrush, xs - gr.MeasureString(TickLabel, diagramFont).Width / 2, bmHeight - borderBottom + 3);
		}

		/// <summary>
		/// Draws the tick on both the left and right frame lines. The label is right-aligned 1
		/// pixel left of the frame and centered vertically on the tick.
		/// </summary>
		protected virtual void DrawYAxisTick(float yd, float TickLength, string TickLabel)
		{
			float ys = CoordToScreenY(yd);
			gr.DrawLine(axisPen, borderLeft + TickLength, ys, borderLeft, ys);
			gr.DrawLine(axisPen, bmWidth - borderRight - TickLength, ys, bmWidth - borderRight, ys);
			

			if (TickLabel != null)
			{
				SizeF size = gr.MeasureString(TickLabel, diagramFont);
				gr.DrawString(TickLabel, diagramFont, axisBrush, borderLeft - 1 - size.Width, ys - size.Height * 0.5f);
			}
		}

		protected virtual void DrawAxisLabelsAndBorder()
		{
			// Walks up the parent chain to the first non-transparent BackColor so the margins
			// match the visible surroundings, falling back to the system control color.
			Control c = this;
			Brush bgBrush;
			while (true)
			{
				if (c.BackColor != Color.Transparent)
				{
					bgBrush = new SolidBrush(c.BackColor);
					break;
				}
				if (c.Parent == null)
				{
					bgBrush = SystemBrushes.Control;
					break;
				}
				c = c.Parent;
			}
			// Filling the four margin strips covers anything drawn there earlier, so parts of
			// curves drawn before DrawAxes that run outside the frame are hidden.
			gr.FillRectangle(bgBrush, 0, 0, bmWidth, borderTop);
			gr.FillRectangle(bgBrush, 0, bmHeight - borderBottom, bmWidth, borderBottom);
			gr.FillRectangle(bgBrush, 0, borderTop, borderLeft, bmHeight - borderTop - borderBottom);
			gr.FillRectangle(bgBrush, bmWidth - borderRight, borderTop, borderRight, bmHeight - borderTop - borderBottom);
			// Only a brush made above is released, not the shared system brush.
			if (c.BackColor != Color.Transparent) bgBrush.Dispose();
			gr.DrawRectangle(axisPen, borderLeft, borderTop, bmWidth - borderLeft - borderRight, bmHeight - borderTop - borderBottom);

			// The x axis label is centered under the plot area, 19 pixels below it and below the
			// tick labels.
			if (axisLabelX != "") gr.DrawString(axisLabelX, diagramFont, axisBrush, (bmWidth - borderRight + borderLeft - gr.MeasureString(axisLabelX, diagramFont).Width) / 2, bmHeight - borderBottom + 19);

			if (axisLabelY != "")
			{
				System.Drawing.Drawing2D.Matrix m = gr.Transform;
				// After a 270-degree rotation, drawing x runs up the screen and equals the negated
				// screen y. The negative x therefore centers the text along the plot height, and y
				// is the distance from the left edge. The saved transform is restored afterwards.
				gr.RotateTransform(270);
				gr.DrawString(axisLabelY, diagramFont, axisBrush, (-bmHeight + borderBottom - borderTop - gr.MeasureString(axisLabelY, diagramFont).Width) / 2, Math.Max(0, borderLeft-60));
				gr.Transform = m;
			}
		}

		public virtual void DrawVerticalLine(float xd, Pen pen)
		{
			// A null pen falls back to blue here and to green in DrawHorizontalLine.
			if (pen == null) pen = Pens.Blue;
			int xs = CoordToScreenX(xd);
			gr.DrawLine(pen, xs, borderTop, xs, bmHeight - borderBottom);
		}

		public virtual void DrawHorizontalLine(float yd, Pen pen)
		{
			if (pen == null) pen = Pens.Green;
			int ys = CoordToScreenY(yd);
			gr.DrawLine(pen, borderLeft, ys, bmWidth - borderRight, ys);
		}

		/// <summary>
		/// Shades the full plot height between two x values given in either order; the +1 includes
		/// both edge pixel columns.
		/// </summary>
		public virtual void DrawSelectionBox(float xd1, float xd2)
		{
			int xs1 = CoordToScreenX(xd1);
			int xs2 = CoordToScreenX(xd2);
			if (xs1<xs2) gr.FillRectangle(this.selectionBoxBrush, xs1, borderTop, xs2 - xs1+1, bmHeight - borderTop - borderBottom);
			else gr.FillRectangle(this.selectionBoxBrush, xs2, borderTop, xs1 - xs2+1, bmHeight - borderTop - borderBottom);
		}

		/// <summary>
		/// Draws from the bottom frame line up to yd at a raw pixel column rather than a data x.
		/// </summary>
		public virtual void DrawVerticalPixelLine(Pen pen, int xs, float yd)
		{
			int ys = CoordToScreenY(yd);
			gr.DrawLine(pen, xs, bmHeight - borderBottom, xs, ys);
		}

		public virtual void DrawLine(Pen pen, float xd1, float yd1, float xd2, float yd2)
		{
			gr.DrawLine(pen, CoordToScreenX(xd1), CoordToScreenY(yd1), CoordToScreenX(xd2), CoordToScreenY(yd2));
		}

		public virtual void DrawPoint(Brush brush, float xd, float yd)
		{
			gr.FillRectangle(brush, CoordToScreenX(xd)-2, CoordToScreenY(yd)-2, 5, 5);
		}

		/// <summary>
		/// The (size-1)/2 offset centers odd sizes exactly on the point.
		/// </summary>
		public virtual void DrawPoint(Brush brush, float xd, float yd, int size)
		{
			gr.FillRectangle(brush, CoordToScreenX(xd) - (size-1) / 2f, CoordToScreenY(yd) - (size-1) / 2f, size, size);
		}

		/// <summary>
		/// Reads Count values starting at StartIndex, so the caller must keep StartIndex + Count
		/// within both arrays. Lines need two or more points, while a single point can still be
		/// drawn as a 5x5 square in the pen color.
		/// </summary>
		public virtual void DrawLinesFromArray(Pen pen, double[] ArrayX, double[] ArrayY, int StartIndex, int Count, CurveStyle style)
		{
			if (Count <= 0) return;
			Point[] points = new Point[Count];
			for (int i = 0; i < Count; i++)
			{
				points[i].X = CoordToScreenX((float)ArrayX[i + StartIndex]);
				points[i].Y = CoordToScreenY((float)ArrayY[i + StartIndex]);
			}
			if ((style == CurveStyle.Lines) || (style == CurveStyle.PointsAndLines))
			{
				if (Count > 1) gr.DrawLines(pen, points);
			}
			if ((style == CurveStyle.Points) || (style == CurveStyle.PointsAndLines))
			{
				SolidBrush brush = new SolidBrush(pen.Color);
				for (int i = 0; i < Count; i++)
					gr.FillRectangle(brush, points[i].X - 2, points[i].Y - 2, 5, 5);
				brush.Dispose();
			}
		}

		public virtual void DrawLinesFromArray(Pen pen, float[] ArrayX, float[] ArrayY, int StartIndex, int Count, CurveStyle style)
		{
			// Unlike the double overload, this returns for fewer than two points, so a single
			// point is not drawn even in Points style.
			if (Count <= 1) return;
			Point[] points = new Point[Count];
			for (int i = 0; i < Count; i++)
			{
				points[i].X = CoordToScreenX(ArrayX[i + StartIndex]);
				points[i].Y = CoordToScreenY(ArrayY[i + StartIndex]);
			}
			if ((style == CurveStyle.Lines) || (style == CurveStyle.PointsAndLines))
			{
				gr.DrawLines(pen, points);
			}
			if ((style == CurveStyle.Points) || (style == CurveStyle.PointsAndLines))
			{
				SolidBrush brush = new SolidBrush(pen.Color);
				for (int i = 0; i < Count; i++)
					gr.FillRectangle(brush, points[i].X - 2, points[i].Y - 2, 5, 5);
				brush.Dispose();
			}
		}

		/// <summary>
		/// The Position shifts the anchor by half the text size; for example, Above moves it up
		/// half a line. Non-rotated text is drawn centered on that anchor. Slanted and VerticalUp
		/// labels are rotated to 315 and 270 degrees and are not recorded for collision checks.
		/// Other orientations record their box in the label arrays.
		/// </summary>
		public virtual void DrawLabel(Brush TextBrush, float xd, float yd, float ShiftX, float ShiftY, LabelPosition Position, LabelOrientation Orientation,
			string LabelText)
		{
			SizeF size = gr.MeasureString(LabelText, diagramFont);
			float xs = CoordToScreenX(xd) + ShiftX;
			float ys = CoordToScreenY(yd) + ShiftY;
			switch (Position)
			{
				case LabelPosition.Above: ys -= size.Height * 0.5f; break;
				case LabelPosition.Below: ys += size.Height * 0.5f; break;
				case LabelPosition.Left: xs -= size.Width * 0.5f; break;
				case LabelPosition.Right: xs += size.Width * 0.5f; break;
				case LabelPosition.TopLeft: xs += size.Width * 0.5f; ys += size.Height * 0.5f; break;
			}
			if (Orientation == LabelOrientation.Slanted)
			{
				System.Drawing.Drawing2D.Matrix m = gr.Transform;
				gr.TranslateTransform(xs, ys);
				gr.RotateTransform(315f);
				gr.TranslateTransform(-size.Height * 0.3f-1, -size.Height * 0.5f+1);
				gr.DrawString(LabelText, diagramFont, TextBrush, 0, 0);
				gr.Transform = m;
			}
			else if (Orientation == LabelOrientation.VerticalUp)
			{
				System.Drawing.Drawing2D.Matrix m = gr.Transform;
				gr.TranslateTransform(xs, ys);
				gr.RotateTransform(270f);
				gr.TranslateTransform(-size.Height * 0.3f-2, -size.Height * 0.5f);
				gr.DrawString(LabelText, diagramFont, TextBrush, 0, 0);
				gr.Transform = m;
			}
			else
			{
				float xsLeft = xs, xsRight = xs + size.Width, ysTop = ys, ysBottom = ys + size.Height;
				// Standard labels are drawn where asked. The collision modes rescan every recorded
				// box after each move and shift the new box until it overlaps none.
				if (Orientation != LabelOrientation.Standard)
				{
					while (true)
					{
						bool collision = false;
						for (int i = 0; i < labelsCount; i++)
						{
							if ((ysBottom > labelsTop[i]) && (ysTop < labelsBottom[i]) && (xsRight > labelsLeft[i]) && (xsLeft < labelsRight[i]))
							{
								if (Orientation == LabelOrientation.HorizontalCollMoveUp)
								{
									// Puts the box just above the hit box with a 1-pixel gap; for
									// example, height 14 against a box spanning 100..114 gives
									// 85..99.
									ysTop = labelsTop[i] - size.Height - 1;
									ysBottom = labelsBottom[i] - size.Height - 1;
								}
								else
								{
									ysTop = labelsTop[i] + size.Height + 1;
									ysBottom = labelsBottom[i] + size.Height + 1;
								}
								collision = true;
								break;
							}
						}
						if (!collision) break;
					}
				}
				gr.DrawString(LabelText, diagramFont, TextBrush, xsLeft - size.Width * 0.5f, ysTop - size.Height * 0.5f);
				labelsTop[labelsCount] = ysTop;
				labelsBottom[labelsCount] = ysBottom;
				labelsLeft[labelsCount] = xsLeft;
				labelsRight[labelsCount] = xsRight;
				labelsCount += 1;
				// Only maxLabels slots exist. When full, the last slot is overwritten again and again,
				// so only the newest label there is remembered.
				if (labelsCount > maxLabels - 1) labelsCount = maxLabels - 1;
			}
		}

		#region Dragging of axes

		/// <summary>
		/// Gets or sets whether dragging of axes with the mouse is allowed
		/// </summary>
		[
		Description("Allow rescaling x axis by dragging axis with mouse"),
		Category("Misc"),
		DefaultValue(DragAxisStyle.None),
		Browsable(true)
		]
		public DragAxisStyle DragAxisX
		{
			get { return dragAxisX; }
			set { dragAxisX = value; }
		}

		/// <summary>
		/// Gets or sets whether dragging of axes with the mouse is allowed
		/// </summary>
		[
		Description("Allow rescaling y axis by dragging axis with mouse"),
		Category("Misc"),
		DefaultValue(DragAxisStyle.None),
		Browsable(true)
		]
		public DragAxisStyle DragAxisY
		{
			get { return dragAxisY; }
			set { dragAxisY = value; }
		}

		DragAxisStyle dragAxisX = DragAxisStyle.None, dragAxisY = DragAxisStyle.None;

		/// <summary>
		/// Occurs when the x axis is dragged
		/// </summary>
		[
		Description("Occurs when the x axis is dragged"),
		Category("Action"),
		Browsable(true)
		]
		public event EventHandler AxisDraggedX;

		/// <summary>
		/// Occurs when the y axis is dragged
		/// </summary>
		[
		Description("Occurs when the y axis is dragged"),
		Category("Action"),
		Browsable(true)
		]
		public event EventHandler AxisDraggedY;

		public enum DragAxisStyle
		{
			None,
			Slide,
			Max,
			Min,
			MaxShiftSlideAltZoom,
			SlideAltZoom
		}

		enum DragAxis
		{
			None,
			X,
			Y
		}

		DragAxis drag = DragAxis.None;

		float mouseDownCoordinate;

		protected override void OnMouseDown(MouseEventArgs e)
		{
			// A press in the left margin within the plot height starts a y drag, and a press in
			// the bottom margin within the plot width starts an x drag. Each records the data
			// value under the pointer as the anchor. The base handler, and so the MouseDown event,
			// runs only when no drag starts.
			if ((dragAxisY != DragAxisStyle.None) && (e.X < borderLeft) && (e.Y > borderTop) && (e.Y < bmHeight - borderBottom))
			{
				mouseDownCoordinate = ScreenToCoordY(e.Y);
				drag = DragAxis.Y;
			}
			else if ((dragAxisX != DragAxisStyle.None) && (e.Y > bmHeight - borderBottom) && (e.X > borderLeft) && (e.X < bmWidth - borderRight))
			{
				mouseDownCoordinate = ScreenToCoordX(e.X);
				drag = DragAxis.X;
			}
			else
			{
				base.OnMouseDown(e);
			}
		}

		protected override void OnMouseMove(MouseEventArgs e)
		{
			// During a left-button drag, each move changes the axis limits and raises the axis
			// event on every move, even when nothing changed. Only that event lets the caller
			// redraw with the new range.
			if (e.Button == System.Windows.Forms.MouseButtons.Left)
			{
				switch (drag)
				{
					case DragAxis.X:
						float x = ScreenToCoordX(e.X);
						// Modifier keys are compared for equality, so Alt or Shift count only when
						// pressed alone. With Alt, the limits move apart or together by the
						// pointer shift and the anchor is reset, so each move zooms by its own
						// step.
						if (((dragAxisX==DragAxisStyle.SlideAltZoom) || (dragAxisX==DragAxisStyle.MaxShiftSlideAltZoom))  && (ModifierKeys == System.Windows.Forms.Keys.Alt))
						{
							maxX = maxX - x + mouseDownCoordinate;
							minX = minX + x - mouseDownCoordinate;
							mouseDownCoordinate = x;
						}
						else if ((dragAxisX==DragAxisStyle.Slide) ||
							(dragAxisX==DragAxisStyle.SlideAltZoom) ||
							((dragAxisX==DragAxisStyle.MaxShiftSlideAltZoom) && (ModifierKeys == System.Windows.Forms.Keys.Shift)))
						{
							// Shifts both limits by anchor minus pointer value. On a linear axis,
							// if the caller redraws through Start on each event, the grabbed value
							// stays under the pointer.
							maxX = maxX - x + mouseDownCoordinate;
							minX = minX - x + mouseDownCoordinate;
						}
						else if ((dragAxisX == DragAxisStyle.Max) || (dragAxisX ==DragAxisStyle.MaxShiftSlideAltZoom))
						{
							// Keeps minX and scales maxX so the anchor lands at the pointer. For
							// 0..10 with anchor 5 dragged to 4, maxX becomes 12.5.
							if (x > minX && mouseDownCoordinate>minX) 
								maxX = (minX + (maxX - minX) / (x - minX) * (mouseDownCoordinate - minX));
						}
						else if ((dragAxisX == DragAxisStyle.Min) && (x < maxX) && (mouseDownCoordinate<maxX))
						{
							// Mirror of the Max case: maxX stays fixed and minX moves.
							minX = (maxX - ((maxX - minX) / (maxX - x) * (maxX - mouseDownCoordinate)));
						}
						if (AxisDraggedX != null) AxisDraggedX(this, EventArgs.Empty);
						break;
					case DragAxis.Y:
						float y = ScreenToCoordY(e.Y);
						if (((dragAxisY==DragAxisStyle.SlideAltZoom) || (dragAxisY == DragAxisStyle.MaxShiftSlideAltZoom)) && (ModifierKeys == System.Windows.Forms.Keys.Alt))
						{
							maxY = maxY - y + mouseDownCoordinate;
							minY = minY + y - mouseDownCoordinate;
							mouseDownCoordinate = y;
						}
						else if ((dragAxisY==DragAxisStyle.Slide) ||
							(dragAxisY==DragAxisStyle.SlideAltZoom) ||
							((dragAxisY == DragAxisStyle.MaxShiftSlideAltZoom) && (ModifierKeys == System.Windows.Forms.Keys.Shift)))
						{
							maxY = maxY - y + mouseDownCoordinate;
							minY = minY - y + mouseDownCoordinate;
						}
						else if ((dragAxisY == DragAxisStyle.Max) || (dragAxisY == DragAxisStyle.MaxShiftSlideAltZoom))
						{
							if (y > minY && mouseDownCoordinate>minY)
								maxY = (minY + (maxY - minY) / (y - minY) * (mouseDownCoordinate - minY));
						}
						else if ((dragAxisY == DragAxisStyle.Min) && (y < maxY) && (mouseDownCoordinate < maxY) )
						{
							minY = (maxY - ((maxY - minY) / (maxY - y) * (maxY - mouseDownCoordinate)));
						}
						if (AxisDraggedY != null) AxisDraggedY(this, EventArgs.Empty);
						break;
					default:
						base.OnMouseMove(e);
						break;
				}
			}
			else
			{
				// Without a drag, the cursor shows resize arrows over the draggable margins, a
				// cross over the plot area, and the default elsewhere.
				if ((dragAxisY!=DragAxisStyle.None) && (e.X < borderLeft) && (e.Y > borderTop) && (e.Y < bmHeight - borderBottom))
				{
					Cursor = Cursors.SizeNS;
				}
				else if ((dragAxisX!=DragAxisStyle.None) && (e.Y > bmHeight - borderBottom) && (e.X > borderLeft) && (e.X < bmWidth - borderRight))
				{
					Cursor = Cursors.SizeWE;
				}
				else if ((e.X >= borderLeft) && (e.X <= bmWidth - borderRight) && (e.Y >= borderTop) && (e.Y < bmHeight - borderBottom))
				{
					Cursor= Cursors.Cross;
				}
				else
				{
					Cursor = Cursors.Default;
				}
				base.OnMouseMove(e);
			}
		}

		protected override void OnMouseUp(MouseEventArgs e)
		{
			// Any button release ends the drag.
			drag = DragAxis.None;
			base.OnMouseUp(e);
		}

		#endregion

		/// <summary>
		/// Clean up any resources being used.
		/// </summary>
		protected override void Dispose(bool disposing)
		{
            if (disposing && components != null)
            {
                components.Dispose();
            }
			base.Dispose(disposing);
		}
		#region Component Designer generated code

		private void InitializeComponent()
		{
			this.components = new System.ComponentModel.Container();
		}
		#endregion
	}
}
