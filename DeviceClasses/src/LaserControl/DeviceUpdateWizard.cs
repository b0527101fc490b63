using System;
using System.Collections.Generic;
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
      InitializeComponent();
      device = Device;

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
          bootloader.ProgramFlash(image, new Action<int>(this.bootloader_Progress));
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

    private void bootloader_Progress(int percent)
    {
      progressBar.Value = percent;
      Application.DoEvents();
    }

    private void InitializeComponent()
    {
      this.infoLabel = new System.Windows.Forms.Label();
      this.progressBar = new System.Windows.Forms.ProgressBar();
      this.logTextBox = new System.Windows.Forms.TextBox();
      this.startButton = new System.Windows.Forms.Button();
      this.closeButton = new System.Windows.Forms.Button();
      this.SuspendLayout();
      // 
      // infoLabel
      // 
      this.infoLabel.Location = new System.Drawing.Point(12, 12);
      this.infoLabel.Name = "infoLabel";
      this.infoLabel.Size = new System.Drawing.Size(396, 60);
      // 
      // progressBar
      // 
      this.progressBar.Location = new System.Drawing.Point(12, 80);
      this.progressBar.Name = "progressBar";
      this.progressBar.Size = new System.Drawing.Size(396, 20);
      // 
      // logTextBox
      // 
      this.logTextBox.Location = new System.Drawing.Point(12, 108);
      this.logTextBox.Multiline = true;
      this.logTextBox.Name = "logTextBox";
      this.logTextBox.ReadOnly = true;
      this.logTextBox.ScrollBars = System.Windows.Forms.ScrollBars.Vertical;
      this.logTextBox.Size = new System.Drawing.Size(396, 150);
      // 
      // startButton
      // 
      this.startButton.Location = new System.Drawing.Point(252, 266);
      this.startButton.Name = "startButton";
      this.startButton.Size = new System.Drawing.Size(75, 23);
      this.startButton.Text = "Update";
      this.startButton.Click += new System.EventHandler(this.startButton_Click);
      // 
      // closeButton
      // 
      this.closeButton.DialogResult = System.Windows.Forms.DialogResult.Cancel;
      this.closeButton.Location = new System.Drawing.Point(333, 266);
      this.closeButton.Name = "closeButton";
      this.closeButton.Size = new System.Drawing.Size(75, 23);
      this.closeButton.Text = "Close";
      // 
      // DeviceUpdateWizard
      // 
      this.CancelButton = this.closeButton;
      this.ClientSize = new System.Drawing.Size(420, 300);
      this.Controls.Add(this.infoLabel);
      this.Controls.Add(this.progressBar);
      this.Controls.Add(this.logTextBox);
      this.Controls.Add(this.startButton);
      this.Controls.Add(this.closeButton);
      this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
      this.MaximizeBox = false;
      this.MinimizeBox = false;
      this.Name = "DeviceUpdateWizard";
      this.ShowInTaskbar = false;
      this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
      this.Text = "Firmware Update";
      this.ResumeLayout(false);
    }
  }
}
