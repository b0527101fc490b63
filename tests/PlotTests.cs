/*
 * Tests the diagram controls: the bitmap DiagramControl, the caller-drawn DiagramControlGraphic,
 * the PDF-writing DiagramControlPDF and StripChartControl. OpenDiagram and OpenPdfDiagram subclass
 * them to reach protected tick, label and mouse members. Drawing follows the order Start, draw
 * calls, then Finish or FinishPDF. The tests call Start, which scales MinX..MaxX and MinY..MaxY to
 * the control size, before any coordinate transform.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Text;
using System.Windows.Forms;
using PdfSharp.Pdf;
using PdfSharp.Pdf.IO;
using ScienceKit;
using Xunit;

namespace Tests
{
  /// <summary>
  /// Reaches DiagramControl's protected parts.
  /// </summary>
  class OpenDiagram : DiagramControl
  {
    public float[] Ticks(float min, float max, bool log, float pixelWidth) { return GetAxisTicks(min, max, log, pixelWidth); }
    public float LabelTop(int i) { return labelsTop[i]; }
    public float LabelLeft(int i) { return labelsLeft[i]; }
    public int Labels { get { return labelsCount; } }
    /// <summary>
    /// Builds a left-button event with one click and passes it to the protected handler; any word
    /// other than down or move counts as the button's release.
    /// </summary>
    public void Mouse(string what, int x, int y)
    {
      MouseEventArgs e = new MouseEventArgs(MouseButtons.Left, 1, x, y, 0);
      if (what == "down") OnMouseDown(e); else if (what == "move") OnMouseMove(e); else OnMouseUp(e);
    }
  }

  /// <summary>
  /// Reaches the label boxes that the PDF export records.
  /// </summary>
  class OpenPdfDiagram : DiagramControlPDF
  {
    public PointF LabelCorner(int i) { return new PointF(labelsLeft[i], labelsTop[i]); }
  }

  public class PlotTests
  {
    static OpenDiagram NewDiagram()
    {
      // A 250 by 150 pixel plot of 0..200 by 0..100 keeps coordinates easy to check.
      OpenDiagram d = new OpenDiagram { Width = 250, Height = 150, MinX = 0, MaxX = 200, MinY = 0, MaxY = 100 };
      return d;
    }

    [Fact]
    public void DiagramDrawsGridAxesLinesAndPointsIntoItsBitmap()
    {
      OpenDiagram d = NewDiagram();
      d.Start();
      d.DrawGrid();
      d.DrawLinesFromArray(new Pen(Color.Red), new[] { 0f, 200 }, new[] { 50f, 50 }, 0, 2, CurveStyle.Lines);
      d.DrawLinesFromArray(new Pen(Color.Blue), new[] { 100.0 }, new[] { 80.0 }, 0, 1, CurveStyle.Point);
      d.DrawAxes();
      d.Finish();
      Assert.Same(d.bm, d.Image);
      Assert.Equal(new Size(250, 150), d.bm.Size);
      // x = 150 lies inside the red segment from 0 to 200 at y = 50, so the pixel tests the drawn
      // line and not an endpoint.
      Assert.Equal(Color.Red.ToArgb(), d.bm.GetPixel(d.CoordToScreenX(150), d.CoordToScreenY(50)).ToArgb());
      Assert.Equal(Color.Blue.ToArgb(), d.bm.GetPixel(d.CoordToScreenX(100), d.CoordToScreenY(80)).ToArgb());
      Assert.Equal(Color.Black.ToArgb(), d.bm.GetPixel(d.BorderLeft, 60).ToArgb());   // axis frame
      // Keeps the shown bitmap so that it can be checked after Start and Finish have replaced it.
      Bitmap shown = d.bm;
      d.Start();
      d.Finish();
      // Reading Width of a disposed System.Drawing Bitmap throws ArgumentException.
      Assert.Throws<ArgumentException>(() => shown.Width);   // released once replaced
    }

    [Fact]
    public void CoordinateTransformsAndTheirInverse()
    {
      OpenDiagram d = NewDiagram();
      d.Start();
      Assert.Equal(d.BorderLeft, d.CoordToScreenX(0));
      Assert.Equal(250 - d.BorderRight, d.CoordToScreenX(200));
      Assert.Equal(150 - d.BorderBottom, d.CoordToScreenY(0));
      Assert.Equal(d.BorderTop, d.CoordToScreenY(100));
      // The inverse must return 100 to zero decimals after the round trip through whole pixels.
      Assert.Equal(100, d.ScreenToCoordX(d.CoordToScreenX(100)), 0);
      d.LogX = true;
      d.MinX = 1;
      d.MaxX = 1000;
      d.Start();
      // The log axis 1..1000 spans three decades, so 10 lies one third of the plot width from the
      // left border; ±1 pixel allows for rounding.
      Assert.InRange(d.CoordToScreenX(10) - (d.BorderLeft + (250 - d.BorderLeft - d.BorderRight) / 3), -1, 1);
      Assert.True(d.CoordToScreenX(-5) < 0);   // no logarithm: off the plot to the left
      // Log scaling and pixel rounding leave a round-trip error of up to 3 on 100.
      Assert.InRange(d.ScreenToCoordX(d.CoordToScreenX(100)), 97, 103);
    }

    [Fact]
    public void EmptyReversedAndNonPositiveLogRangesAreRepaired()
    {
      OpenDiagram d = NewDiagram();
      d.MinX = d.MaxX = 5;
      d.MinY = 3;
      d.MaxY = 1;
      d.Start();
      // An empty range 5..5 is widened by 1 on each side, giving 4..6; the reversed Y range 3..1
      // keeps its minimum 3 and becomes 3..3.1.
      Assert.Equal(new[] { 4f, 6 }, new[] { d.MinX, d.MaxX });
      Assert.Equal(3, d.MinY);
      Assert.Equal(3.1f, d.MaxY, 4);
      d.LogY = true;
      d.MinY = -1;
      d.MaxY = 5;
      d.Start();
      // On a log axis MinY −1 cannot be shown; with MaxY 5 it becomes 0.0005.
      Assert.Equal(0.0005f, d.MinY, 6);
      d.LogX = true;
      d.MinX = d.MaxX = 10;
      d.Start();
      // An empty log range 10..10 is widened by 1 on each side, as on a linear axis.
      Assert.Equal(new[] { 9f, 11 }, new[] { d.MinX, d.MaxX });
    }

    [Fact]
    public void AxisTicksLinearAndLog()
    {
      OpenDiagram d = NewDiagram();
      // 0..7 yields every whole number; -0.3..0.7 yields steps of 0.2 from -0.2, the first step
      // inside the range, rounded because float steps drift.
      Assert.Equal(new[] { 0f, 1, 2, 3, 4, 5, 6, 7 }, d.Ticks(0, 7, false, 0.02f));
      Assert.Equal(new[] { -0.2, 0, 0.2, 0.4, 0.6 }, Array.ConvertAll(d.Ticks(-0.3f, 0.7f, false, 0.01f), v => Math.Round(v, 5)));
      // On a log axis only the powers of ten inside 0.5..500 become ticks.
      Assert.Equal(new[] { 1f, 10, 100 }, d.Ticks(0.5f, 500, true, 1));
    }

    [Fact]
    public void LabelsMoveOutOfEachOthersWayUnlessStandard()
    {
      OpenDiagram d = NewDiagram();
      d.Start();
      d.DrawLabel(Brushes.Black, 100, 50, 0, 0, LabelPosition.Centered, LabelOrientation.HorizontalCollMoveDown, "first");
      d.DrawLabel(Brushes.Black, 100, 50, 0, 0, LabelPosition.Centered, LabelOrientation.HorizontalCollMoveDown, "second");
      d.DrawLabel(Brushes.Black, 100, 50, 0, 0, LabelPosition.Centered, LabelOrientation.HorizontalCollMoveUp, "third");
      d.DrawLabel(Brushes.Black, 100, 50, 0, 0, LabelPosition.Centered, LabelOrientation.Standard, "fourth");
      d.DrawLabel(Brushes.Black, 100, 50, 0, 0, LabelPosition.TopLeft, LabelOrientation.Standard, "fifth");
      d.DrawLabel(Brushes.Black, 100, 50, 0, 0, LabelPosition.Centered, LabelOrientation.VerticalUp, "vertical");
      // Six labels are drawn but only five are recorded; the VerticalUp label is not counted.
      Assert.Equal(5, d.Labels);
      // The second label overlaps the first and moves down, the third moves up, and the Standard
      // label stays where the first was.
      Assert.True(d.LabelTop(1) > d.LabelTop(0));
      Assert.True(d.LabelTop(2) < d.LabelTop(0));
      Assert.Equal(d.LabelTop(0), d.LabelTop(3));
      Assert.True(d.LabelTop(4) > d.LabelTop(3) && d.LabelLeft(4) > d.LabelLeft(3));   // TopLeft: moved right and down
    }

    [Fact]
    public void DraggingTheXAxisSlidesTheRange()
    {
      OpenDiagram d = NewDiagram();
      d.DragAxisX = DiagramControl.DragAxisStyle.Slide;
      d.Start();
      int dragged = 0;
      d.AxisDraggedX += (s, e) => dragged++;
      // Half the bottom border's height below the plot hits the X axis area.
      int y = 150 - d.BorderBottom / 2;
      d.Mouse("down", d.CoordToScreenX(100), y);
      d.Mouse("move", d.CoordToScreenX(150), y);
      d.Mouse("up", d.CoordToScreenX(150), y);
      Assert.Equal(1, dragged);
      // Dragging from 100 to 150 slides the range by −50, so 0..200 becomes −50..150, and one drag
      // raises AxisDraggedX once.
      Assert.Equal(-50, d.MinX, 0);
      Assert.Equal(150, d.MaxX, 0);
      d.DragAxisY = DiagramControl.DragAxisStyle.Max;
      d.Mouse("down", 5, d.CoordToScreenY(50));
      d.Mouse("move", 5, d.CoordToScreenY(25));
      // With style Max, dragging the Y axis value 50 to where 25 was (half the height) doubles
      // MaxY, from 100 to 200.
      Assert.Equal(200, d.MaxY, 0);
    }

    [Fact]
    public void GraphicDiagramDrawsOnTheCallersSurface()
    {
      using (Bitmap bitmap = new Bitmap(200, 100))
      using (Graphics g = Graphics.FromImage(bitmap))
      {
        g.SetClip(new Rectangle(0, 0, 200, 100));   // as in a paint handler
        DiagramControlGraphic d = new DiagramControlGraphic { MinX = 0, MaxX = 10, MinY = 0, MaxY = 10 };
        // Without a Graphics the control cannot draw, so parameterless Start throws.
        Assert.Throws<NotSupportedException>(() => d.Start());
        d.Start(g);
        d.DrawLine(new Pen(Color.Green), 0, 5, 10, 5);
        d.Finish();
        // The green line at y = 5 appears on the caller's bitmap, and the control makes no Image
        // of its own.
        Assert.Equal(Color.Green.ToArgb(), bitmap.GetPixel(100, d.CoordToScreenY(5)).ToArgb());
        Assert.Null(d.Image);
      }
    }

    [Fact]
    public void DiagramExportsToPdf()
    {
      string file = Path.Combine(Ui.NewTempDir(), "diagram.pdf");
      OpenPdfDiagram d = new OpenPdfDiagram { MinX = 0, MaxX = 10, MinY = 0, MaxY = 100, AxisLabelX = "Current [mA]", AxisLabelY = "Power [mW]" };
      d.Start();
      d.DrawGrid();
      d.DrawAxes();
      d.DrawLinesFromArray(Pens.Red, new[] { 0f, 5, 10 }, new[] { 0f, 30, 90 }, 0, 3, CurveStyle.PointsAndLines);
      d.DrawLabel(Brushes.Blue, 5, 30, 0, 0, LabelPosition.Centered, LabelOrientation.Horizontal, "measured");
      d.DrawLabel(Brushes.Blue, 5, 30, 0, 0, LabelPosition.TopLeft, LabelOrientation.Horizontal, "fit");
      d.FinishPDF(file);
      // PDF labels keep the TopLeft offset used on screen: right of and below the centered label.
      Assert.True(d.LabelCorner(1).X > d.LabelCorner(0).X && d.LabelCorner(1).Y > d.LabelCorner(0).Y);   // TopLeft as on screen
      PdfDocument pdf = PdfReader.Open(file, PdfDocumentOpenMode.Import);
      // CreateSingleContent joins the page's content streams; UnfilteredValue gives the
      // decompressed operators as ASCII text to match.
      string content = Encoding.ASCII.GetString(pdf.Pages[0].Contents.CreateSingleContent().Stream.UnfilteredValue);
      Assert.Matches(@"\sl\s+S\s", content);    // lines: axis ticks and the curve
      Assert.Matches(@"\sre\s+S\s", content);   // the plot frame
      Assert.Matches(@"\sre\s+f\s", content);   // filled: margins and points
      Assert.Matches(@"\sTj\s", content);        // text
    }

    [Fact]
    public void StripChartKeepsTheTimeWindow()
    {
      StripChartControl chart = new StripChartControl { Width = 300, Height = 200, TimeWindow = TimeSpan.FromSeconds(10), IncludeZero = true, ReferenceLine = 40 };
      DiagramControl d = Ui.Field<DiagramControl>(chart, "diagramControl1");
      // 21 points at t = 0..20 with a 10 s window leave only t = 10..20, that is 11 points and an
      // X range of 10..20.
      for (int t = 0; t <= 20; t++) chart.AddPoint(t, 10 + t);
      Assert.Equal(new[] { 10f, 20 }, new[] { d.MinX, d.MaxX });
      Assert.Equal(11, Ui.Field<List<double>>(chart, "dataX").Count);
      Assert.Equal(0, d.MinY);
      Assert.Equal(42, d.MaxY, 3);
      chart.IncludeZero = false;
      chart.ReferenceLine = double.NaN;
      chart.AddPoint(21, 31);
      // Without zero or a reference line, the Y range fits the kept values 21..31 exactly.
      Assert.Equal(21, d.MinY);
      Assert.Equal(31, d.MaxY);
      chart.StartTime = DateTime.Now;
      // Setting StartTime empties the data.
      Assert.Empty(Ui.Field<List<double>>(chart, "dataX"));
    }
  }
}
