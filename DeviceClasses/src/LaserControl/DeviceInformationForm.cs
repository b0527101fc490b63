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
      InitializeComponent();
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

    private void InitializeComponent()
    {
      this.pictureBox = new System.Windows.Forms.PictureBox();
      this.infoTextBox = new System.Windows.Forms.TextBox();
      this.okButton = new System.Windows.Forms.Button();
      this.SuspendLayout();
      // 
      // pictureBox
      // 
      this.pictureBox.Location = new System.Drawing.Point(12, 12);
      this.pictureBox.Name = "pictureBox";
      this.pictureBox.Size = new System.Drawing.Size(120, 90);
      this.pictureBox.SizeMode = System.Windows.Forms.PictureBoxSizeMode.CenterImage;
      // 
      // infoTextBox
      // 
      this.infoTextBox.Location = new System.Drawing.Point(144, 12);
      this.infoTextBox.Multiline = true;
      this.infoTextBox.Name = "infoTextBox";
      this.infoTextBox.ReadOnly = true;
      this.infoTextBox.ScrollBars = System.Windows.Forms.ScrollBars.Vertical;
      this.infoTextBox.Size = new System.Drawing.Size(284, 240);
      // 
      // okButton
      // 
      this.okButton.DialogResult = System.Windows.Forms.DialogResult.OK;
      this.okButton.Location = new System.Drawing.Point(353, 264);
      this.okButton.Name = "okButton";
      this.okButton.Size = new System.Drawing.Size(75, 23);
      this.okButton.Text = "OK";
      // 
      // DeviceInformationForm
      // 
      this.AcceptButton = this.okButton;
      this.CancelButton = this.okButton;
      this.ClientSize = new System.Drawing.Size(440, 300);
      this.Controls.Add(this.pictureBox);
      this.Controls.Add(this.infoTextBox);
      this.Controls.Add(this.okButton);
      this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
      this.MaximizeBox = false;
      this.MinimizeBox = false;
      this.Name = "DeviceInformationForm";
      this.ShowInTaskbar = false;
      this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
      this.Text = "Device Information";
      this.ResumeLayout(false);
    }
  }
}
