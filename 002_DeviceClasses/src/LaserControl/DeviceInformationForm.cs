using System;
using System.Drawing;
using System.Text;
using System.Windows.Forms;
using RgbDriverKit;

namespace LaserControl
{
  /// <summary>
  /// Shows the details of the open light source.
  /// </summary>
  public class DeviceInformationForm : Form
  {
    private TextBox infoTextBox;
    private PictureBox pictureBox;
    private Button okButton;
    private LightSource lightsource;

    public DeviceInformationForm()
    {
      Text = "Device Information";
      ClientSize = new Size(440, 300);
      FormBorderStyle = FormBorderStyle.FixedDialog;
      MaximizeBox = MinimizeBox = ShowInTaskbar = false;
      StartPosition = FormStartPosition.CenterParent;
      pictureBox = new PictureBox { Location = new Point(12, 12), Size = new Size(120, 90), SizeMode = PictureBoxSizeMode.CenterImage };
      infoTextBox = new TextBox { Location = new Point(144, 12), Size = new Size(284, 240), Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical };
      okButton = new Button { Text = "OK", Location = new Point(353, 264), Size = new Size(75, 23), DialogResult = DialogResult.OK };
      Controls.AddRange(new Control[] { pictureBox, infoTextBox, okButton });
      AcceptButton = CancelButton = okButton;
    }

    public LightSource Lightsource
    {
      get { return lightsource; }
      set
      {
        lightsource = value;
        pictureBox.Image = GetDevicePicture(value, pictureBox.Width);
        infoTextBox.Text = Describe(value);
      }
    }

    private static string Describe(LightSource source)
    {
      if (source == null) return "No device open.";
      StringBuilder s = new StringBuilder();
      Action<string, Func<object>> line = (name, read) =>
      {
        string text;
        try { text = Convert.ToString(read()); }
        catch (Exception ex) { text = "(" + ex.Message + ")"; }
        s.AppendLine(name + ": " + text);
      };
      line("Model", () => source.ModelName);
      line("Manufacturer", () => source.Manufacturer);
      line("Serial number", () => source.SerialNo);
      line("Port", () => source.PortName);
      line("Type", () => source.Type);
      line("Total operating time", () => source.TotalOperatingTime);
      AdjustableLightSource adjustable = source as AdjustableLightSource;
      if (adjustable != null)
        line("Maximum output power", () => adjustable.MaxOutputPower + " " + AdjustableLightSource.LightIntensityUnitString[(int)adjustable.OutputPowerUnit]);
      if (source is LinearizedLightSource)
        line("Wavelength", () => (source as LinearizedLightSource).Wavelength + " nm");
      ITemperatureControlled tc = source as ITemperatureControlled;
      if (tc != null)
        line("Temperature range", () => tc.MinTemperature + " to " + tc.MaxTemperature + " °C (default " + tc.DefaultTemperature + " °C)");
      RgbLaser laser = source as RgbLaser;
      if (laser != null)
      {
        line("Model ID", () => laser.ModelID);
        line("Firmware version", () => laser.SoftwareVersion);
      }
      return s.ToString();
    }

    /// <summary>
    /// A picture of the device, width pixels wide; null without a device. The maker's device
    /// pictures cannot be had: every device gets a blank placeholder.
    /// </summary>
    public static Image GetDevicePicture(LightSource Device, int width)
    {
      if (Device == null || width <= 0) return null;
      Bitmap picture = new Bitmap(width, width * 3 / 4);
      using (Graphics g = Graphics.FromImage(picture)) g.Clear(Color.WhiteSmoke);
      return picture;
    }
  }
}
