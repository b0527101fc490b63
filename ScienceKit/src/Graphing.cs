/*
 * Declares the enumerations that graph annotation, curve drawing and color scaling choose from, as
 * named constants with no logic; several names are aliases for another member's value.
 */
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Text;

namespace ScienceKit {
  // ======================================================================
  // Annotation data
  // ======================================================================
  public enum LabelOrientation { Horizontal, Standard = Horizontal, HorizontalCollMoveDown = -1, HorizontalCollMoveUp = -2, VerticalUp = 1, Slanted = 2 };
  /// <summary>
  /// Values run 0 to 5 in declared order.
  /// </summary>
  public enum LabelPosition { Centered, Above, Below, Left, Right, TopLeft };
  /// <summary>
  /// Point shares value 0 with Points and Continuous shares value 1 with Lines, so each pair
  /// compares equal and PointsAndLines is 2.
  /// </summary>
  public enum CurveStyle { Points, Lines, PointsAndLines, Point = Points, Continuous = Lines }

  // ======================================================================
  // Color Scaling
  // ======================================================================
  public enum ColorScaleType { AllColors, BlueGreenRed, GreyScale }
}
