/*
 * Draws a diagram onto a PDF page through PdfSharp's XGraphics, overriding the drawing primitives
 * of the base diagram control. A caller first runs one of the Start overloads, which creates a
 * page or adopts a caller's graphics context, stores the page size as the diagram size and clears
 * the label list. The caller then issues drawing calls and ends with FinishPDF to save and
 * dispose, or Finish to dispose without saving. Every primitive maps data coordinates through the
 * inherited CoordToScreenX/Y and draws into gfx. The XGraphicsSystemDrawing extensions turn the
 * System.Drawing pens, brushes and points these methods receive into PdfSharp objects.
 */
using System.Drawing;
using System.Drawing.Drawing2D;
using PdfSharp;
using PdfSharp.Pdf;
using PdfSharp.Drawing;

namespace ScienceKit
{
    /// <summary>
    /// Diagram control with support for drawing into a PDF File.
    /// </summary>
    public class DiagramControlPDF : DiagramControl
    {
        /// <summary>
        /// Null when drawing into a caller's graphics context, so FinishPDF and Finish then neither
        /// save nor dispose a document here.
        /// </summary>
        private PdfDocument pdf;
        /// <summary>
        /// Built in each Start from diagramFont's name and size in regular style; every text
        /// measurement and string in this class uses it.
        /// </summary>
        private XFont font;
        private XGraphics gfx;

        public XGraphics XGraphics { get { return gfx; } }

        /// <summary>
        /// Installs the fallback font resolver only if none is set yet, so a resolver configured
        /// elsewhere is kept. This runs once per process, before any XFont is created in Start.
        /// </summary>
        static DiagramControlPDF()
        {
            if (PdfSharp.Fonts.GlobalFontSettings.FontResolver == null)
                PdfSharp.Fonts.GlobalFontSettings.FontResolver = new PdfSharp.Snippets.Font.FailsafeFontResolver();
        }

        /// <summary>
        /// The default page is 600 by 450 points.
        /// </summary>
        public override void Start()
        {
            Start(600, 450);
        }

        public void Start(float width, float height)
        {
            pdf = new PdfDocument();
            pdf.Info.Title = "Exported diagram";
            PdfPage page = pdf.AddPage();
            page.Orientation = PageOrientation.Landscape;
            // Casting a number to XUnit takes it as points, so one diagram unit is one PDF point.
            page.Width = (XUnit)width;
            page.Height = (XUnit)height;
            gfx = XGraphics.FromPdfPage(page);
            // Truncated to whole points, so a 600.7 point page gives bmWidth 600. The inherited
            // border, tick and line code measures against these two values.
            bmWidth = (int)(double)page.Width;
            bmHeight = (int)(double)page.Height;
            // Clears the recorded label boxes, so DrawLabel's overlap search starts empty on each
            // new page.
            labelsCount = 0;
            SetCoordTransformation();
            font = new XFont(diagramFont.Name, diagramFont.Size, XFontStyleEx.Regular);
        }

        // use this to export to an external PDF document with an existing graphic context
        public void Start(XGraphics graphics)
        {
            // The document belongs to the caller, so clearing pdf makes FinishPDF skip Save and
            // Dispose for it. The diagram size comes from the page the context draws on.
            pdf = null;
            gfx = graphics;
            bmWidth = (int)(double)gfx.PdfPage.Width;
            bmHeight = (int)(double)gfx.PdfPage.Height;
            labelsCount = 0;
            SetCoordTransformation();
            font = new XFont(diagramFont.Name, diagramFont.Size, XFontStyleEx.Regular);
        }

        public void FinishPDF(string filename)
        {
            try
            {
                // When pdf is null, the filename is ignored and nothing is written.
                if (pdf != null) pdf.Save(filename);
            }
            finally
            {
                if (pdf != null) pdf.Dispose();
                // The graphics object is always disposed here, including one that was passed in by
                // the caller, even when saving fails.
                gfx.Dispose();
            }
        }

        /// <summary>
        /// Neither field is set back to null, so a new Start is needed before any further drawing.
        /// </summary>
        public override void Finish()
        {
            if (gfx != null) gfx.Dispose();
            if (pdf != null) pdf.Dispose();
        }

        /// <summary>
        /// XGraphics.DrawString with a point places the text baseline at y. Adding 0.8 of the
        /// measured line height moves the baseline down, so (x, y) works roughly as the text's
        /// top-left corner, as in System.Drawing. For a line height of 15 the baseline lands 12
        /// below y.
        /// </summary>
        private void DrawStringWorkaround(string s, Brush brush, double x, double y)
        {
            gfx.DrawString(s, font, brush, x, y + gfx.MeasureString(s, font).Height * 0.8);
        }

        /// <summary>
        /// Each tick is drawn twice at the same x: inward from the bottom border and inward from
        /// the top border. The label goes 3 units below the bottom border.
        /// </summary>
        protected override void DrawXAxisTick(float xd, float TickLength, string TickLabel)
        {
            float Xs = CoordToScreenX(xd);
            gfx.DrawLine(axisPen, Xs, bmHeight - borderBottom, Xs, bmHeight - borderBottom - TickLength);
            gfx.DrawLine(axisPen, Xs, borderTop, Xs, borderTop + TickLength);
            if (TickLabel != null)
            {
                // Subtracting half the measured width centres the label on the tick.
                DrawStringWorkaround(TickLabel, axisBrush, Xs - gfx.MeasureString(TickLabel, font).Width / 2, bmHeight - borderBottom + 3);
            }
        }

        /// <summary>
        /// Ticks point inward from both the left and right borders. The label is right-aligned 3
        /// units left of the plot and centred on the tick: with a text height of 14, its top sits 7
        /// above Ys.
        /// </summary>
        protected override void DrawYAxisTick(float yd, float TickLength, string TickLabel)
        {
            float Ys = CoordToScreenY(yd);
            gfx.DrawLine(axisPen, borderLeft + TickLength, Ys, borderLeft, Ys);
            gfx.DrawLine(axisPen, bmWidth - borderRight - TickLength, Ys, bmWidth - borderRight, Ys);
            if (TickLabel != null)
            {
                XSize size = gfx.MeasureString(TickLabel, font);
                DrawStringWorkaround(TickLabel, axisBrush, borderLeft - 3 - size.Width, Ys - size.Height * 0.5);
            }
        }

        /// <summary>
        /// Paints the four margin strips around the plot area with the background colour, which
        /// covers anything drawn there. It then frames the plot area with axisPen and writes the
        /// axis captions. A transparent BackColor is painted as white.
        /// </summary>
        protected override void DrawAxisLabelsAndBorder()
        {
            Brush backb;
            if (BackColor == Color.Transparent)
            {
                backb = Brushes.White;
            }
            else
            {
                backb = new SolidBrush(BackColor);
            }
            gfx.DrawRectangle(backb, 0, 0, bmWidth, borderTop);
            gfx.DrawRectangle(backb, 0, bmHeight - borderBottom, bmWidth, borderBottom);
            gfx.DrawRectangle(backb, 0, borderTop, borderLeft, bmHeight - borderTop - borderBottom);
            gfx.DrawRectangle(backb, bmWidth - borderRight, borderTop, borderRight, bmHeight - borderTop - borderBottom);
            // Only a brush created here is disposed; the shared system brush is left alone.
            if (backb != Brushes.White) backb.Dispose();
            gfx.DrawRectangle(axisPen, borderLeft, borderTop, bmWidth - borderLeft - borderRight, bmHeight - borderTop - borderBottom);
            if (axisLabelX != "")
            {
                // The x caption is centred on the midpoint of borderLeft and bmWidth -
                // borderRight. It sits 19 units below the bottom border, under the tick labels,
                // which start at 3.
                DrawStringWorkaround(axisLabelX, axisBrush, (bmWidth - borderRight + borderLeft - gfx.MeasureString(axisLabelX, font).Width) / 2, bmHeight - borderBottom + 19);
            }
            if (axisLabelY != "")
            {
                gfx.Save();
                // After a 270 degree rotation, x' maps to minus the page y and y' maps to page x,
                // so the text reads bottom to top along the left page edge. The x' value below is
                // minus the plot's vertical centre minus half the text width. With bmHeight 450,
                // borderTop 20, borderBottom 40 and a width of 60, x' is -245, so the text runs
                // from page y 245 up to 185.
                gfx.RotateTransform(270);
                DrawStringWorkaround(axisLabelY, axisBrush, (-bmHeight + borderBottom - borderTop - gfx.MeasureString(axisLabelY, font).Width) / 2, 0);
                gfx.Restore();
            }
        }

        /// <summary>
        /// A null pen falls back to red; the line spans the plot height only.
        /// </summary>
        public override void DrawVerticalLine(float xd, Pen pen)
        {
            if (pen == null) pen = Pens.Red;
            int Xs = CoordToScreenX(xd);
            gfx.DrawLine(pen, Xs, borderTop, Xs, bmHeight - borderBottom);
        }

        /// <summary>
        /// A null pen falls back to green; the line spans the plot width only.
        /// </summary>
        public override void DrawHorizontalLine(float yd, Pen pen)
        {
            if (pen == null) pen = Pens.Green;
            int Ys = CoordToScreenY(yd);
            gfx.DrawLine(pen, borderLeft, Ys, bmWidth - borderRight, Ys);
        }

        public override void DrawSelectionBox(float xd1, float xd2)
        {
            int Xs1 = CoordToScreenX(xd1), Xs2 = CoordToScreenX(xd2);
            // The two ends are put in order so the rectangle gets a positive width, and +1
            // includes both end columns. For Xs1 = 100 and Xs2 = 90 the box starts at 90 and is 11
            // wide.
            if (Xs1 < Xs2)
            {
                gfx.DrawRectangle(selectionBoxBrush, Xs1, borderTop, Xs2 - Xs1 + 1, bmHeight - borderTop - borderBottom);
            }
            else
            {
                gfx.DrawRectangle(selectionBoxBrush, Xs2, borderTop, -Xs2 + Xs1 + 1, bmHeight - borderTop - borderBottom);
            }
        }

        public override void DrawVerticalPixelLine(Pen pen, int xs, float yd)
        {
        }

        public override void DrawLine(Pen pen, float xd1, float yd1, float xd2, float yd2)
        {
            gfx.DrawLine(pen, CoordToScreenX(xd1), CoordToScreenY(yd1), CoordToScreenX(xd2), CoordToScreenY(yd2));
        }

        public override void DrawPoint(Brush brush, float xd, float yd)
        {
            // A 5 by 5 square centred on the mapped point.
            gfx.DrawRectangle(brush, CoordToScreenX(xd) - 2, CoordToScreenY(yd) - 2, 5, 5);
        }

        public override void DrawPoint(Brush brush, float xd, float yd, int size)
        {
            // Offsetting by (size - 1) / 2 centres an odd size exactly: size 7 gives offset 3.
            // With an even size such as 4, the offset is 1.5, so the square is centred half a unit
            // right of and below the point.
            gfx.DrawRectangle(brush, CoordToScreenX(xd) - (size - 1) / 2f, CoordToScreenY(yd) - (size - 1) / 2f, size, size);
        }

        // Draws from StartIndex (inclusive) Count poits
        public override void DrawLinesFromArray(Pen pen, double[] ArrayX, double[] ArrayY, int StartIndex, int Count, CurveStyle style)
        {
            // Reads elements StartIndex to StartIndex + Count - 1 of both arrays. Points are whole
            // screen units, because Point holds integers.
            if (Count == 0) return;
            Point[] points = new Point[Count];
            for (int i = 0; i < Count; i++)
            {
                points[i].X = CoordToScreenX((float)ArrayX[i + StartIndex]);
                points[i].Y = CoordToScreenY((float)ArrayY[i + StartIndex]);
            }
            // With PointsAndLines the polyline is drawn first, so the markers lie on top of it.
            if (style == CurveStyle.Lines || style == CurveStyle.PointsAndLines) gfx.DrawLines(pen, points);
            if (style == CurveStyle.Points || style == CurveStyle.PointsAndLines)
            {
                // Markers use a solid brush in the pen's colour, disposed once all markers are
                // drawn.
                Brush brush = new SolidBrush(pen.Color);
                for (int i = 0; i < Count; i++) gfx.DrawRectangle(brush, points[i].X - 2, points[i].Y - 2, 5, 5);
                brush.Dispose();
            }
        }

        // Draws from StartIndex (inclusive) Count poits
        public override void DrawLinesFromArray(Pen pen, float[] ArrayX, float[] ArrayY, int StartIndex, int Count, CurveStyle style)
        {
            // Same as the double overload, without the cast to float.
            if (Count == 0) return;
            Point[] points = new Point[Count];
            for (int i = 0; i < Count; i++)
            {
                points[i].X = CoordToScreenX(ArrayX[i + StartIndex]);
                points[i].Y = CoordToScreenY(ArrayY[i + StartIndex]);
            }
            if (style == CurveStyle.Lines || style == CurveStyle.PointsAndLines) gfx.DrawLines(pen, points);
            if (style == CurveStyle.Points || style == CurveStyle.PointsAndLines)
            {
                Brush brush = new SolidBrush(pen.Color);
                for (int i = 0; i < Count; i++) gfx.DrawRectangle(brush, points[i].X - 2, points[i].Y - 2, 5, 5);
                brush.Dispose();
            }
        }

        // Positions: Above, Below, Left, Right (plus lower half spaced "Over" and "Under" in the GUI)
        // Orientations: Slanted, VerticalUp, Horizontal, HorizontalCollMoveDown, HorizontalCollMoveUp
        public override void DrawLabel(Brush TextBrush, float xd, float yd, float ShiftX, float ShiftY, LabelPosition Position, LabelOrientation Orientation, string LabelText)
        {
            // The measured size drives the position shift, the offsets for rotated text and the
            // collision box.
            XSize textsize = gfx.MeasureString(LabelText, font);
            float Xs = CoordToScreenX(xd) + ShiftX;
            float Ys = CoordToScreenY(yd) + ShiftY;
            // Text is later drawn centred on (Xs, Ys), so each shift moves it half its size off
            // the anchor. For example, Above with height 14 raises the centre 7, putting the
            // text's bottom on the anchor. TopLeft shifts right and down so the text's top-left
            // corner lands on the anchor. Other positions leave the text centred.
            switch (Position)
            {
                case LabelPosition.Above: Ys -= (float)textsize.Height * .5f; break;
                case LabelPosition.Below: Ys += (float)textsize.Height * .5f; break;
                case LabelPosition.Left: Xs -= (float)textsize.Width * .5f; break;
                case LabelPosition.Right: Xs += (float)textsize.Width * .5f; break;
                case LabelPosition.TopLeft: Xs += (float)textsize.Width * .5f; Ys += (float)textsize.Height * .5f; break;
            }
            // A 315 degree rotation makes the text rise at 45 degrees to the upper right. The
            // second translation nudges it by a fraction of the text height. Slanted and vertical
            // labels return without being recorded, so later labels never avoid them.
            if (Orientation == LabelOrientation.Slanted)
            {
                gfx.Save();
                gfx.TranslateTransform(Xs, Ys);
                gfx.RotateTransform(315);
                gfx.TranslateTransform(-textsize.Height * .3f - 1, -textsize.Height * .5 + 1);

                DrawStringWorkaround(LabelText, TextBrush, 0, 0);

                gfx.Restore();
                return;
            }
            if (Orientation == LabelOrientation.VerticalUp)
            {
                gfx.Save();
                gfx.TranslateTransform(Xs, Ys);
                // A 270 degree rotation makes the text read bottom to top, starting near the
                // anchor.
                gfx.RotateTransform(270);
                gfx.TranslateTransform(-textsize.Height * .3f - 2, -textsize.Height * .5);
                DrawStringWorkaround(LabelText, TextBrush, 0, 0);
                gfx.Restore();
                return;
            }
            // The collision box spans (Xs, Ys) to (Xs + width, Ys + height), while the text is
            // drawn centred on (Xs, Ys). Every recorded box has this same offset, so overlap tests
            // between labels stay consistent.
            float left = Xs, right = Xs + (float)textsize.Width, top = Ys, bottom = Ys + (float)textsize.Height;

            // Horizontal labels skip the check but are still recorded. For the two moving
            // orientations, any overlap moves only top and bottom, to just above or below the hit
            // box with a 1 unit gap. The scan then restarts from the first label, since the new
            // place may hit another one. With MoveDown, a hit box from 100 to 115 and height 15,
            // the label moves to 116 to 131.
            if (Orientation != LabelOrientation.Horizontal)
            {
                bool RepeatCheckLabelCollision;
                do
                {
                    RepeatCheckLabelCollision = false;
                    for (int i = 0; i < labelsCount; i++)
                    {
                        if (bottom > labelsTop[i] && top < labelsBottom[i] && right > labelsLeft[i] && left < labelsRight[i])
                        {
                            if (Orientation == LabelOrientation.HorizontalCollMoveUp)
                            {
                                top = labelsTop[i] - (float)textsize.Height - 1;
                                bottom = labelsBottom[i] - (float)textsize.Height - 1;
                            }
                            else // HorizontalCollMoveDown
                            {
                                top = labelsTop[i] + (float)textsize.Height + 1;
                                bottom = labelsBottom[i] + (float)textsize.Height + 1;
                            }
                            RepeatCheckLabelCollision = true;
                            break;
                        }
                    }
                } while (RepeatCheckLabelCollision);
            }
            DrawStringWorkaround(LabelText, TextBrush, left - textsize.Width * .5, top - textsize.Height * .5);
            // Records the final box so later labels can avoid this one.
            labelsTop[labelsCount] = top;
            labelsBottom[labelsCount] = bottom;
            labelsLeft[labelsCount] = left;
            labelsRight[labelsCount] = right;
            labelsCount++;
            // Once the arrays are full, each new label overwrites the last slot.
            if (labelsCount > maxLabels - 1) labelsCount = maxLabels - 1;
        }
    }
}

namespace ScienceKit
{
    /// <summary>
    /// Lets DiagramControlPDF draw with the System.Drawing pens, brushes and points it is given.
    /// </summary>
    internal static class XGraphicsSystemDrawing
    {
        /// <summary>
        /// Only the ARGB colour, alpha included, and the width carry over to the new XPen.
        /// </summary>
        private static XPen X(Pen pen) { return new XPen(XColor.FromArgb(pen.Color.ToArgb()), pen.Width); }
        /// <summary>
        /// A brush other than SolidBrush is replaced by solid black.
        /// </summary>
        private static XBrush X(Brush brush)
        {
            SolidBrush solid = brush as SolidBrush;
            return new XSolidBrush(XColor.FromArgb(solid != null ? solid.Color.ToArgb() : Color.Black.ToArgb()));
        }

        /// <summary>
        /// Each wrapper builds a new PdfSharp pen or brush on every call and passes the rest of the
        /// arguments through unchanged.
        /// </summary>
        public static void DrawLine(this XGraphics gfx, Pen pen, double x1, double y1, double x2, double y2) { gfx.DrawLine(X(pen), x1, y1, x2, y2); }
        public static void DrawLines(this XGraphics gfx, Pen pen, Point[] points)
        {
            // Converts the integer points to XPoint for PdfSharp.
            gfx.DrawLines(X(pen), System.Array.ConvertAll(points, p => new XPoint(p.X, p.Y)));
        }
        public static void DrawRectangle(this XGraphics gfx, Pen pen, double x, double y, double width, double height) { gfx.DrawRectangle(X(pen), x, y, width, height); }
        public static void DrawRectangle(this XGraphics gfx, Brush brush, double x, double y, double width, double height) { gfx.DrawRectangle(X(brush), x, y, width, height); }
        public static void DrawString(this XGraphics gfx, string s, XFont font, Brush brush, double x, double y) { gfx.DrawString(s, font, X(brush), x, y); }
    }
}
