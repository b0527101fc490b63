using System.Drawing;
using System.Resources;

namespace LaserControl.Properties
{
  /// <summary>
  /// The program's images, from Resources.resx.
  /// </summary>
  internal static class Resources
  {
    private static ResourceManager resourceManager = new ResourceManager("LaserControl.Properties.Resources", typeof(Resources).Assembly);

    internal static Bitmap ExpandUp { get { return (Bitmap)resourceManager.GetObject("ExpandUp"); } }
    internal static Bitmap ExpandDown { get { return (Bitmap)resourceManager.GetObject("ExpandDown"); } }
    internal static Bitmap LaserWarning_48px { get { return (Bitmap)resourceManager.GetObject("LaserWarning_48px"); } }
  }
}
