using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using DeviceSupport;
using RgbDriverKit;
using ScienceKit;

namespace LaserControl
{
  /// <summary>
  /// Writes the firmware bundled for the laser's ModelID group through the LPC ISP bootloader,
  /// then opens the laser again and hands it back through Device.
  /// </summary>
  public class DeviceUpdateWizard : Form
  {
    public static string PowerControllerEmbeddedFirmwareVersion = "2.3.0";
    public static string PowerBoxEmbeddedFirmwareVersion = "2.3.0";
    public static string MiniLasEmbeddedFirmwareVersion = "3.1.0";

    /// <summary>
    /// The ModelID groups of MainForm.DriverChanged, each with its bundled image and version.
    /// </summary>
    private static readonly Dictionary<string, string[]> families = new Dictionary<string, string[]>();

    static DeviceUpdateWizard()
    {
      foreach (string id in new[] { "ID0101", "ID9001", "ID0112" }) families[id] = new[] { "PowerController", PowerControllerEmbeddedFirmwareVersion };
      foreach (string id in new[] { "ID0102", "ID9003", "ID0113" }) families[id] = new[] { "PowerBox", PowerBoxEmbeddedFirmwareVersion };
      foreach (string id in new[] { "ID0111", "ID9002", "ID0103", "ID0104", "ID0107", "ID0110" }) families[id] = new[] { "MiniLas", MiniLasEmbeddedFirmwareVersion };
    }

    private Device device;
    private string firmwareFile;
    private Label infoLabel;
    private ProgressBar progressBar;
    private TextBox logTextBox;
    private Button startButton, closeButton;

    public DeviceUpdateWizard(LightSource Device, bool ShiftHeld)
    {
      device = Device;
      Text = "Firmware Update";
      ClientSize = new Size(420, 300);
      FormBorderStyle = FormBorderStyle.FixedDialog;
      MaximizeBox = MinimizeBox = ShowInTaskbar = false;
      StartPosition = FormStartPosition.CenterParent;
      infoLabel = new Label { Location = new Point(12, 12), Size = new Size(396, 60) };
      progressBar = new ProgressBar { Location = new Point(12, 80), Size = new Size(396, 20) };
      logTextBox = new TextBox { Location = new Point(12, 108), Size = new Size(396, 150), Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical };
      startButton = new Button { Text = "Update", Location = new Point(252, 266), Size = new Size(75, 23) };
      closeButton = new Button { Text = "Close", Location = new Point(333, 266), Size = new Size(75, 23), DialogResult = DialogResult.Cancel };
      startButton.Click += startButton_Click;
      Controls.AddRange(new Control[] { infoLabel, progressBar, logTextBox, startButton, closeButton });
      CancelButton = closeButton;

      RgbLaser laser = Device as RgbLaser;
      string[] family;
      if (laser == null || !laser.IsOpen || !families.TryGetValue(laser.ModelID, out family))
      {
        infoLabel.Text = "No firmware is available for this device.";
        startButton.Enabled = false;
        return;
      }
      string installed = laser.SoftwareVersion;
      firmwareFile = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "firmware", family[0] + ".bin");
      infoLabel.Text = "Device: " + laser.DetailedDeviceName + Environment.NewLine
        + "Installed firmware version: " + installed + Environment.NewLine
        + "Bundled firmware version: " + family[1];
      // The update is offered for newer firmware only, unless Shift was held.
      startButton.Enabled = ShiftHeld || installed.SoftwareVersionToInt() < family[1].SoftwareVersionToInt();
      if (!startButton.Enabled) Log("The installed firmware is up to date.");
    }

    /// <summary>
    /// The light source to use after the wizard: the reopened laser after an update.
    /// </summary>
    public Device Device { get { return device; } }

    private void Log(string text)
    {
      logTextBox.AppendText(text + Environment.NewLine);
    }

    private void startButton_Click(object sender, EventArgs e)
    {
      RgbLaser laser = (RgbLaser)device;
      startButton.Enabled = closeButton.Enabled = false;
      Cursor.Current = Cursors.WaitCursor;
      try
      {
        byte[] image = File.ReadAllBytes(firmwareFile);
        Log("Starting the bootloader ...");
        laser.StartIspBootloader("1");
        LPCBootloader bootloader = laser.DevicePath == null ? (LPCBootloader)new LPCBootLoaderD2XX(laser.FtdiSerialNo) : new LPCBootloaderWinUSB(laser.DevicePath);
        try
        {
          bootloader.Open();
          Log("Writing " + image.Length + " bytes ...");
          bootloader.ProgramFlash(image, percent => { progressBar.Value = percent; Application.DoEvents(); });
        }
        finally
        {
          bootloader.Close();
        }
        Log("Opening the device again ...");
        RgbLaser updated = new RgbLaser(laser.FtdiSerialNo, laser.ModelName, laser.DevicePath);
        updated.Open();
        device = updated;
        Log("Firmware update finished. Firmware version: " + updated.SoftwareVersion);
      }
      catch (Exception ex)
      {
        Log("ERROR: " + ex.Message);
      }
      Cursor.Current = Cursors.Default;
      closeButton.Enabled = true;
    }
  }
}
