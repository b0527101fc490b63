/*
 * Main window of a laser control program. It lets the user pick a light source through a device
 * selection dialog, opens it into the single field laser, and mirrors the device's state into two
 * sets of controls: a full view and a compact view. DriverChanged rebuilds every control from
 * laser after the device is opened, closed or lost, while updatingUI keeps the control events it
 * raises from being sent back to the device. A 500 ms timer polls status flags and temperature,
 * and user edits go straight to the device, with two shared handlers choosing between a retry
 * message and closing the connection. On first start it migrates saved settings, and a menu
 * command can rewrite the USB adapter settings of older modules.
 */
using System;
using System.IO;
using System.Windows.Forms;
using System.Threading;
using System.Drawing;
using System.Configuration;

using RgbDriverKit;
using Microsoft.Win32;
using ScienceKit;
using DeviceSupport;
using LaserControl.Properties;
using FtdiInterface = RgbDriverKit.FtdiInterface;

namespace LaserControl
{
  /// <summary>
  /// Holds at most one light source in laser. Opening a device, closing it, a removed device and a
  /// display error each end in DriverChanged so the controls match laser again.
  /// </summary>
  public class MainForm : Form
  {
    /// <summary>
    /// Selection dialog limited to the two listed device types. Its SelectedDevice is what
    /// initializeLaser opens, and CurrentDevice is set before showing it so the dialog knows which
    /// device is already open.
    /// </summary>
    ScienceKit.DeviceSelectForm configForm1 = new DeviceSelectForm(typeof(RgbLaser), typeof(SimulatedLaser));
    /// <summary>
    /// Null when no device is chosen. It can also be non-null but closed, so most checks test
    /// IsOpen as well.
    /// </summary>
    RgbDriverKit.LightSource laser;
    /// <summary>
    /// Screen pixel density, measured once in the constructor and only shown in the system
    /// information box.
    /// </summary>
    int dpi = 96;
    /// <summary>
    /// Multiplier from device power units to slider units, set by DriverChanged. Sliders show power
    /// times this factor, and writes divide by it, so both directions must use the same value.
    /// </summary>
    float displayFactor = 1;
    /// <summary>
    /// True while DriverChanged writes into controls. Handlers return early when it is set, so
    /// values loaded from the device are not written back to it.
    /// </summary>
    bool updatingUI = false;
    /// <summary>
    /// Set only by the -debug command line switch. It turns on the error log file and enables the
    /// firmware menu whatever the firmware version.
    /// </summary>
    bool debugFeatures = false;
    /// <summary>
    /// Path of the error log, or null when logging is off. It is cleared after a failed write so
    /// later ticks stop trying.
    /// </summary>
    string errorLogFile;
    /// <summary>
    /// Backing field for PanelCollapsed. Besides the view, it decides which power button
    /// AskToTurnOff switches.
    /// </summary>
    bool panelCollapsed;

    /// <summary>
    /// Window message and event codes compared in WndProc to detect a device being unplugged.
    /// </summary>
    const int WM_DEVICECHANGE         = 0x0219;
    const int DBT_DEVICEREMOVECOMPLETE   = 0x8004;    // device was removed
    const int DBT_DEVNODES_CHANGED       = 0x0007;

    /// <summary>
    /// Display names indexed by the numeric value of ModulationModes. DriverChanged casts the loop
    /// index i to a mode and uses name i for it, so the order here must follow the enum values 0 to
    /// 5.
    /// </summary>
    string[] modulationModeNames = new string[] { "Internal Constant"
                                                , "Internal Pulse Generator"
                                                , "Internal Triggered"
                                                , "External Digital"
                                                , "External Analog"
                                                , "External Combined"
                                                };

    /// <summary>
    /// Must equal the length of modulationModeNames, because DriverChanged indexes that array up to
    /// this count.
    /// </summary>
    const int numModulationModes = 6;
    /// <summary>
    /// Maps combo box index to mode, because modes the device lacks are skipped. With only modes 0
    /// and 3 available, index 0 holds mode 0 and index 1 holds mode 3.
    /// </summary>
    ModulationModes[] comboBoxItems = new ModulationModes[numModulationModes];

    public MainForm()
    {
      InitializeComponent();

      // Rounds the vertical DPI to the nearest integer, so 119.6 becomes 120 and 96.4 becomes 96.
      using (Graphics G = this.CreateGraphics())
        dpi = (int)(G.DpiY + 0.5f);

      label3.BackColor = Color.Transparent;
      label3.ForeColor = Color.White;
      compactViewDeviceNameLabel.BackColor = Color.Transparent;
      compactViewDeviceNameLabel.ForeColor = Color.White;
      label4.BackColor = Color.Transparent;
      label4.ForeColor = Color.White;
      // Goes through the setter, which shows the full view, sizes the window and subscribes the
      // full-view slider and power button. Removing a handler that was never added does nothing,
      // so this first call is harmless.
      PanelCollapsed = false;

      this.Text = "Ltune";
      // Starts with an empty list and no selection, so the handler called next returns at once on
      // the negative index.
      modulationModeComboBox.Items.Clear();
      modulationModeComboBox.SelectedIndex = -1;
      comboBox1_SelectedIndexChanged(this, EventArgs.Empty);

      configForm1.WindowTitle = "Select laser";
    }

    /// <summary>
    /// Command line handling runs before the form is shown. Element 0 is the program path, so
    /// parsing starts at 1.
    /// </summary>
    private void MainForm_Load(object sender, EventArgs e)
    {
      string[] args = Environment.GetCommandLineArgs();
      for (int i = 1; i < args.Length; i++)
      {
        // Compared in lower case, so "-DEBUG" and "-Debug" also match.
        if (args[i].ToLower() == "-debug")
        {
          debugFeatures = true; // may do unsafe things, but allows to fix devices of unknown type
        }
        else
        {
          // The first unknown argument stops parsing. Later arguments are ignored, and
          // debugFeatures keeps whatever earlier arguments set.
          MessageBox.Show("Unknown command line parameter: " + Environment.NewLine + args[i], "Error parsing command line", MessageBoxButtons.OK, MessageBoxIcon.Error);
          return;
        }
      }
    }

    /// <summary>
    /// Runs once the window is visible. It handles first start migration, opens the debug log, then
    /// opens a device or asks for one.
    /// </summary>
    private void MainForm_Shown(object sender, EventArgs e)
    {
      // Paints the form before the lengthy migration and the dialogs below run.
      this.Update();
      // The flag stays true until it is saved as false at the end of this block, so migration runs
      // on a start without saved settings.
      if (Settings.Default.FirstProgramStart)
      {
        try
        {
          // if a user with .NET 4.5 launches the version of the product that has a later version than his own user.config file
          // then settings need to ported to the new version, if the old version is present on the local machine

          // migrate settings from "RGB_Lasersysteme_GmbH" to "RGB_Photonics_GmbH" directory (for 3.2.0 update)
          string folder1 = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "RGB_Lasersysteme_GmbH");
          string folder2 = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "RGB_Photonics_GmbH");
          // Copies only when the new folder does not exist yet, so nothing is overwritten and the
          // copy runs at most once. Folders are created first so every File.Copy target directory
          // exists.
          if (Directory.Exists(folder1) && !Directory.Exists(folder2))
          {
            foreach (string dirPath in Directory.GetDirectories(folder1, "*", SearchOption.AllDirectories))
              Directory.CreateDirectory(dirPath.Replace(folder1, folder2));
            foreach (string filePath in Directory.GetFiles(folder1, "*.*", SearchOption.AllDirectories))
              File.Copy(filePath, filePath.Replace(folder1, folder2));
          }

          // Pulls values from the user.config of an earlier version if the settings framework
          // finds one. If the earlier file had the flag false, the flag becomes false here.
          Settings.Default.Upgrade();
          // get the path \...\Local\Ltune.exe_Url_1wns2rgfny35uywr4fa10f33zqh2hoeb\1.6.0.0
          // the AppSettingsSection of System.Configuration tells where the original user.config is stored
          // get last version (alphanumerically) of old user.config from 1.x and start this as base for upgrade

          if (Settings.Default.FirstProgramStart) // upgrade was unsuccessful
          {
            // example filepath we are looking for: ...RGB_Photonics_GmbH\Ltune_Url_<random>\3.10.2.0\user.config
            if (Directory.Exists(folder2))
            {
              string configFilepath = null;
              string configVersion = "0.0.0.0";
              foreach (string filePath in Directory.GetFiles(folder2, "user.config", SearchOption.AllDirectories))
              { // find highest configuration version number of old configuration files
                try
                {
                  if (filePath.IndexOf(@"\Ltune.exe_Url_") > 0)
                  {
                    // extract version number for this config path
                    string folderName = Path.GetFileName(Path.GetDirectoryName(filePath));
                    if (new Version(folderName).CompareTo(new Version(configVersion)) > 0)
                    { // replace this config file with the highest version number
                      configVersion = folderName;
                      configFilepath = filePath;
                    }
                  }
                }
                catch
                { // ignore errors and try other config files
                }
              }
              if (configFilepath != null)
              { // copy last set of config data into appropriate folder for version number
                // The current user.config sits in a version folder, so two GetDirectoryName calls
                // climb to the per-application folder. The old file is placed there under its own
                // version folder, where the next Upgrade finds it as a previous version.
                string oldConfigFolder = Path.GetDirectoryName(
                  Path.GetDirectoryName(ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.PerUserRoamingAndLocal).FilePath));
                string newConfigFilePath = Path.Combine(oldConfigFolder, configVersion + Path.DirectorySeparatorChar + "user.config");
                // need to create folder and all intermediate folders
                var fileInfo = new FileInfo(newConfigFilePath);
                fileInfo.Directory.Create();
                // File.Copy does not overwrite, so an existing target throws. The outer catch then
                // reports it and keeps default settings.
                File.Copy(configFilepath, newConfigFilePath);
              }
              Settings.Default.Upgrade();
            }
          }
        }
        catch (Exception exception)
        {
          MessageBox.Show("Cannot import previous application settings (" + exception.Message + "). Using default settings instead.", "Cannot import application settings", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
        // Runs after success or failure, so the migration is not retried on the next start. The
        // About box opens once on first start.
        Settings.Default.FirstProgramStart = false;
        Settings.Default.Save();
        AboutMainMenu_Click(this, EventArgs.Empty);
      }

      // Debug only: creates the log folder and starts a fresh log, because append is false. Any
      // failure turns logging off.
      if (debugFeatures)
      {
        try
        {
          string folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), Path.Combine("RGB_Photonics_GmbH", "Ltune"));
          if (!Directory.Exists(folder))
            Directory.CreateDirectory(folder);
          errorLogFile = Path.Combine(folder, "LtuneErrorLog.log");
          using (StreamWriter writer = new StreamWriter(errorLogFile, false))
            writer.WriteLine(DateTime.Now + " Application Ltune opened.");
        }
        catch
        {
          errorLogFile = null;
        }
      }

      // If the dialog already has a device selected after refreshing its list, it is opened
      // directly. Otherwise the user is asked to choose one.
      configForm1.UpdateList();
      if (configForm1.SelectedDevice != null)
        initializeLaser();
      else
        openDeviceMainMenu_Click(this, EventArgs.Empty);
    }

    /// <summary>
    /// OK opens the chosen device through initializeLaser, which first closes the current one.
    /// Cancel leaves an open device as it is. With nothing open, it resets the status text and
    /// disables the controls.
    /// </summary>
    private void openDeviceMainMenu_Click(object sender, EventArgs e)
    {
      configForm1.CurrentDevice = laser;
      configForm1.UpdateList();

      if (configForm1.ShowDialog() == DialogResult.OK)
        initializeLaser();
      else
      {
        if ((laser == null) || !laser.IsOpen)
        {
          InitStatusLabel.Text = "Light source not initialized.";
          DriverChanged();
        }
      }
    }

    /// <summary>
    /// Opens configForm1.SelectedDevice and ends with DriverChanged on success and on failure, so
    /// the controls match the outcome either way.
    /// </summary>
    private void initializeLaser()
    {
      Cursor.Current = Cursors.WaitCursor;
      try
      {
        // Releases the previous device before the new one is opened. CloseDriver also runs
        // DriverChanged.
        CloseDriver();

        // now initialize driver and tell user if this fails
        laser = (AdjustableLightSource)configForm1.SelectedDevice;
        if (laser == null)
        {
          // A missing selection is raised as an exception so it takes the same message path as a
          // failed Open.
          throw new Exception("No device selected");
        }
        laser.Open();

        InitStatusLabel.Text = laser.DetailedDeviceName + " initialized.";
        Cursor.Current = Cursors.Default;
      }
      catch (Exception e)
      {
        Cursor.Current = Cursors.Default;
        // Drops whatever was partly opened, so laser is null before the error is shown.
        CloseDriver();

        MessageBox.Show(e.Message, "Can't initialize laser", MessageBoxButtons.OK, MessageBoxIcon.Error);
      }
      DriverChanged();
    }

    /// <summary>
    /// Reacts only to a completed device removal while a device is open. CheckDeviceRemoved is
    /// asked because the message comes for any device, not just this one.
    /// </summary>
    protected override void WndProc(ref Message m)
    { // check for user unplugging light source
      if (m.Msg == WM_DEVICECHANGE)
        if ((int)m.WParam == DBT_DEVICEREMOVECOMPLETE)
          if ((laser != null) && laser.IsOpen)
            if (laser.CheckDeviceRemoved())
            {
              InitStatusLabel.Text = "Light source was removed.";
              // Clearing laser makes the following DriverChanged show no device and stop the
              // status timer.
              laser = null;
              DriverChanged();
            }
      // Always passed on, so other window messages are handled as usual.
      base.WndProc(ref m);
    }

    private void CloseDriverMainMenu_Click(object sender, EventArgs e)
    {
      // AskToTurnOff returns true only when the user picks Cancel, and then the connection stays
      // open.
      if (!AskToTurnOff("Closing device connection"))
        CloseDriver();
    }

    /// <summary>
    /// Does nothing when no device is set. Otherwise it closes the device, clears laser and runs
    /// DriverChanged, which disables the device controls and the status timer.
    /// </summary>
    public void CloseDriver()
    {
      if (laser != null)
      {
        laser.Close();
        InitStatusLabel.Text = "Light source not initialized.";
        laser = null;
        DriverChanged();
      }
    }

    private void MainForm_FormClosing(object sender, FormClosingEventArgs e)
    {
      // Closing is cancelled when the user picks Cancel. Otherwise the timer stops so no status
      // poll runs during shutdown.
      e.Cancel = AskToTurnOff("Closing Ltune");
      if (!e.Cancel)
        laserUpdateTimer.Enabled = false;
    }

    /// <summary>
    /// Asks whether to switch the laser off before closing. It returns true only for Cancel, which
    /// tells the caller to abort. No device, a laser already off, Yes, No, or an error while
    /// reading Enabled all return false.
    /// </summary>
    private bool AskToTurnOff(string contextMessage)
    {
      if (laser != null)
      {
        try
        {
          if (laser.Enabled)
          { // ask user to turn it off
            switch (MessageBox.Show("The laser is still switched on." + Environment.NewLine
                                + Environment.NewLine + "Do you want to turn it off?", contextMessage, MessageBoxButtons.YesNoCancel, MessageBoxIcon.Question))
            {
              case DialogResult.No: // leave switched on
                break;
              case DialogResult.Yes:
                (panelCollapsed ? powerButtonControl2 : powerButtonControl1).SwitchedOn = false;
                break;
              default: // try again
                return true; // form should not close
            }
          }
        }
        catch (Exception e)
        {
          // A failed status read is only reported, and closing goes on because the method then
          // returns false.
          MessageBox.Show(e.Message + Environment.NewLine + Environment.NewLine + "Please check laser status", "Error while " + contextMessage, MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
      }
      return false;
    }

    private void MainForm_FormClosed(object sender, FormClosedEventArgs e)
    {
      // Releases the device and saves settings. When logging is on, a closing line is appended to
      // the log.
      CloseDriver();
      if (laser != null)
        laser.Close();
      Settings.Default.Save();
      if (errorLogFile != null)
      {
        try
        {
          using (StreamWriter writer = new StreamWriter(errorLogFile, true))
            writer.WriteLine(DateTime.Now + " Application Ltune closed.");
        }
        catch
        {
          // ignore
        }
      }
    }

    /// <summary>
    /// Rebuilds every device control from laser. It first works out four levels: device open, power
    /// adjustable, temperature readable, and target temperature settable. Any exception closes the
    /// device and shows a message. CloseDriver runs DriverChanged again with laser null, and that
    /// second pass turns everything off.
    /// </summary>
    public void DriverChanged()
    {
      // Control changes below raise their events, and the handlers check this flag so they do not
      // write back to the device.
      updatingUI = true;

      try
      {
        bool laserAvailable = (laser != null) && laser.IsOpen;
        bool laserAdjustable = laserAvailable && (laser is AdjustableLightSource);
        bool laserTCable = laserAvailable && (laser is ITemperatureControlled);
        bool laserTCable_enabled = laserTCable && (laser as ITemperatureControlled).CanSetTargetTemperature;

        deviceInformationMainMenu.Enabled = laserAvailable;

        // Lists only the modes the device supports, fills comboBoxItems in step, and selects the
        // device's current mode. Setting SelectedIndex runs comboBox1_SelectedIndexChanged, which
        // adjusts the power sliders but does not write while updatingUI is set.
        modulationModeComboBox.Items.Clear();
        modulationModeComboBox.Enabled = laserAdjustable;
        if (laserAdjustable)
        {
          for (int i = 0; i < numModulationModes; i++)
            if ((laser as AdjustableLightSource).ModulationModeAvailable((ModulationModes)i))
            {
              modulationModeComboBox.Items.Add(modulationModeNames[i]);
              comboBoxItems[modulationModeComboBox.Items.Count - 1] = (ModulationModes)i;
              if ((laser as AdjustableLightSource).ModulationMode == (ModulationModes)i)
                modulationModeComboBox.SelectedIndex = modulationModeComboBox.Items.Count - 1;
            }
        }

        if (laserAdjustable)
        {
          // For power units the first character of the unit string is replaced by a smaller prefix
          // based on the maximum. If the string is "mW" and MaxOutputPower is 5, the label becomes
          // "µW", the factor is 1000, and a power of 2 shows as 2000. A maximum of 0.005 gives
          // "nW" with a factor of 1000000.
          string uString = AdjustableLightSource.LightIntensityUnitString[(int)(laser as AdjustableLightSource).OutputPowerUnit];
          LightIntensityUnits unit = (laser as AdjustableLightSource).OutputPowerUnit;

          if (unit == LightIntensityUnits.W
              || unit == LightIntensityUnits.mW
              || unit == LightIntensityUnits.muW
              || unit == LightIntensityUnits.quanta_per_s)
          { // correct possible prefix for small units
            if ((laser as AdjustableLightSource).MaxOutputPower < 0.01)
            {
              uString = "n" + uString.Substring(1);
              displayFactor = 1.0e6f;
            }
            else if ((laser as AdjustableLightSource).MaxOutputPower < 10)
            {
              uString = "µ" + uString.Substring(1);
              displayFactor = 1.0e3f;
            }
            else
              displayFactor = 1; // assuming input values are W
          }
          else
            displayFactor = 1; // for other units we don't change the display prefix
          outputPowerValueSlider1.Unit = uString;
          outputPowerValueSlider1.Maximum = (float)(laser as AdjustableLightSource).MaxOutputPower * displayFactor;
          outputPowerValueSlider1.Value = (laser as AdjustableLightSource).OutputPower * displayFactor;
        }
        else
        {
          // A device without adjustable power gets an empty unit and a zero range.
          outputPowerValueSlider1.Unit = "";
          outputPowerValueSlider1.Maximum = 0;
          outputPowerValueSlider1.Value = 0;
        }
        // update compact view unit after unit might have been updated for upper panel
        outputPowerValueSlider2.Unit = outputPowerValueSlider1.Unit;
        outputPowerValueSlider2.Maximum = outputPowerValueSlider1.Maximum;
        outputPowerValueSlider2.Value = outputPowerValueSlider1.Value;

        outputPowerValueSlider1.Enabled = laserAvailable;
        outputPowerValueSlider2.Enabled = laserAvailable;
        powerButtonControl1.Enabled = laserAvailable;
        powerButtonControl2.Enabled = laserAvailable;
        // Shows the device's switch state, and off when no device is open.
        powerButtonControl1.SwitchedOn = laserAvailable ? laser.Enabled : false;
        powerButtonControl2.SwitchedOn = powerButtonControl1.SwitchedOn;

        tempGauge1.Enabled = laserTCable;
        temperatureValueSlider.Enabled = laserTCable_enabled;
        DefaultTemperatureMainMenu.Enabled = laserTCable_enabled;
        // When the target cannot be set, the slider range and value drop to zero.
        temperatureValueSlider.Minimum = laserTCable_enabled ? (laser as ITemperatureControlled).MinTemperature : 0;
        temperatureValueSlider.Maximum = laserTCable_enabled ? (laser as ITemperatureControlled).MaxTemperature : 0;
        temperatureValueSlider.Value = laserTCable_enabled ? (laser as ITemperatureControlled).TargetTemperature : 0;
        temperatureLoopToolStripMenuItem.Enabled = laserTCable_enabled;
        // Unchecking raises CheckedChanged, which also stops temperatureLoopTimer.
        if (!laserTCable_enabled)
          temperatureLoopToolStripMenuItem.Checked = false;

        if (laserTCable)
        {
          // The green band follows the device limits but is clamped to 8..64. Limits of 5..70 give
          // 8..64, and limits of 15..35 stay 15..35.
          tempGauge1.GreenAreaMin = (laser as ITemperatureControlled).MinTemperature;
          if (tempGauge1.GreenAreaMin < 8) tempGauge1.GreenAreaMin = 8;
          tempGauge1.GreenAreaMax = (laser as ITemperatureControlled).MaxTemperature;
          if (tempGauge1.GreenAreaMax > 64) tempGauge1.GreenAreaMax = 64;
        }
        else
        {
          tempGauge1.GreenAreaMin = 0;
          tempGauge1.GreenAreaMax = 0;
        }

        compactViewDeviceNameLabel.Text = laserAvailable ? (laser.ModelName + " (s/n: " + laser.SerialNo + ")") : "";
        // Called even when laser is null, with the picture box width.
        pictureBox1.Image = DeviceInformationForm.GetDevicePicture(laser, pictureBox1.Width);

        // With a device, one immediate tick fills the indicators without waiting 500 ms for the
        // timer. Without one, the indicators and gauge are reset by hand because no tick will run.
        laserUpdateTimer.Enabled = laserAvailable;
        if (laserAvailable)
          laserUpdateTimer_Tick(this, EventArgs.Empty); // refresh status
        else
        { // hide status
          keylockRedControl.State = IndicatorState.Off;
          interlockRedControl.State = IndicatorState.Off;
          keylockGreenControl.State = IndicatorState.Off;
          interlockGreenControl.State = IndicatorState.Off;
          OutputIndicatorControl1.State = IndicatorState.Off;
          OutputIndicatorControl2.State = IndicatorState.Off;
          tempGauge1.ValueColor = Color.Transparent;
          tempGauge1.Temperature = 8;
          errorLabel.Text = "";
        }

        // if the currently selected device offers a firmware update, decide if enable it, depending on device type and firmware version
        if (laser is RgbLaser)
        {
          // The menu is enabled when the device firmware is older than the firmware bundled for
          // its model group. An unlisted model ID leaves availableVersion at 0, so only debug mode
          // enables the menu for it.
          int currentVersion = ((RgbLaser)laser).SoftwareVersion.SoftwareVersionToInt();
          int availableVersion = 0;
          switch (((RgbLaser)laser).ModelID)
          {
            case "ID0101":
            case "ID9001":
            case "ID0112":
              availableVersion = DeviceUpdateWizard.PowerControllerEmbeddedFirmwareVersion.SoftwareVersionToInt();
              break;
            case "ID0102":
            case "ID9003":
            case "ID0113":
              availableVersion = DeviceUpdateWizard.PowerBoxEmbeddedFirmwareVersion.SoftwareVersionToInt();
              break;
            case "ID0111":
            case "ID9002":
            case "ID0103":
            case "ID0104":
            case "ID0107":
            case "ID0110":
              availableVersion = DeviceUpdateWizard.MiniLasEmbeddedFirmwareVersion.SoftwareVersionToInt();
              break;
          }
          firmwareUpdateMainMenu.Enabled = (currentVersion < availableVersion) || debugFeatures;
        }
        else
        {
          firmwareUpdateMainMenu.Enabled = false;
        }
        calibrateLinearityMainMenu.Enabled = (laser is LinearizedLightSource);
      }
      catch (Exception e)
      {
        CloseDriver();

        MessageBox.Show(e.Message, "Error while initializing display", MessageBoxButtons.OK, MessageBoxIcon.Error);
      }
      updatingUI = false;
    }

    /// <summary>
    /// Polls the device every 500 ms and is also called right after a device change or a power
    /// switch. Status is read once, so all indicators come from the same snapshot.
    /// </summary>
    private void laserUpdateTimer_Tick(object sender, EventArgs e)
    {
      try
      {
        LightSourceStatusFlags status = laser.Status;

        // update interlock / keylock indicators
        if ((status & LightSourceStatusFlags.KEYLOCK) != 0)
        {
          keylockRedControl.State = IndicatorState.Red;
          keylockGreenControl.State = IndicatorState.Off;
        }
        else
        {
          keylockRedControl.State = IndicatorState.Off;
          keylockGreenControl.State = IndicatorState.Green;
        }
        if ((status & LightSourceStatusFlags.INTERLOCK) != 0)
        {
          interlockRedControl.State = IndicatorState.Red;
          interlockGreenControl.State = IndicatorState.Off;
        }
        else
        {
          interlockRedControl.State = IndicatorState.Off;
          interlockGreenControl.State = IndicatorState.Green;
        }

        if (laser is ITemperatureControlled)
        {
          // Value shown in black once the target is reached, and in red while still moving toward
          // it.
          if ((laser as ITemperatureControlled).TargetTemperatureReached)
            tempGauge1.ValueColor = Color.Black;
          else
            tempGauge1.ValueColor = Color.Red;
          tempGauge1.Temperature = (laser as ITemperatureControlled).ActualTemperature;
        }

        powerButtonControl1.SwitchedOn = laser.Enabled;
        powerButtonControl2.SwitchedOn = powerButtonControl1.SwitchedOn;

        // update "light on" indicator
        if (status == LightSourceStatusFlags.NONE)
        {
          OutputIndicatorControl1.State = IndicatorState.Red;
          OutputIndicatorControl2.State = IndicatorState.Red;
          if (laser.Type == LightSourceType.FiberCoupled)
            LaserWarningPictureBox.Visible = true;
        }
        else
        {
          OutputIndicatorControl1.State = IndicatorState.Off;
          OutputIndicatorControl2.State = IndicatorState.Off;
          LaserWarningPictureBox.Visible = false;
        }

        //  interpret error codes
        string oldErrorText = errorLabel.Text;
        // Only an RgbLaser gives a readable error text. Other sources show a bare "ERROR".
        if ((status & LightSourceStatusFlags.ERROR) == 0)
        {
          errorLabel.Text = "No error";
        }
        else if (laser is RgbLaser)
        {
          errorLabel.Text = "ERROR: " + (laser as RgbLaser).OperationErrorString;
        }
        else
        { // this should never happen
          errorLabel.Text = "ERROR";
        }

        // logfile
        if (  (errorLabel.Text != oldErrorText)
          && ((status & LightSourceStatusFlags.ERROR) != 0)
          && (errorLogFile != null)
          )
        {
          try
          {
            using (StreamWriter writer = new StreamWriter(errorLogFile, true))
              writer.WriteLine(DateTime.Now + " " + errorLabel.Text);
          }
          catch
          { // ignore errors
            errorLogFile = null; // avoid further tries
          }
        }
      }
      catch (InvalidOperationException ioe)
      {
        errorLabel.Text = "ERROR: " + ioe.Message; // ignore silently because it's probably only a timeout
      }
      catch (Exception ex)
      {
        HandleGeneralException(ex.Message, "updating status display");
      }
    }

    private void deviceInformationMainMenu_Click(object sender, EventArgs e)
    {
      // Modal. The form is disposed when the dialog closes.
      using (DeviceInformationForm diForm = new DeviceInformationForm())
      {
        diForm.Lightsource = laser;
        diForm.ShowDialog();
      }
    }

    private void AboutMainMenu_Click(object sender, EventArgs e)
    {
      new AboutBox1().ShowDialog();
    }

    private void searchForOlderDeviceMainMenu_Click(object sender, EventArgs e)
    { // for some reason access to older devices is blocked, even if the user is an admin
      // therefore we need to add this feature so users can update their old devices to be used with the new software
      UpdateLegacyDevice();
      // Opens the selection dialog afterwards so a device can be picked.
      openDeviceMainMenu_Click(this, EventArgs.Empty);
    }

    /// <summary>
    /// Looks for older modules behind USB serial adapters. For each adapter with a matching
    /// description and ID it opens a line protocol session, reads manufacturer, model, serial
    /// number and product name, asks the user, and rewrites the adapter's stored USB settings. Any
    /// check that fails skips to the next adapter. The finally block closes the port on every path.
    /// </summary>
    private void UpdateLegacyDevice()
    {
      FtdiInterface.FT_DEVICE_LIST_INFO_NODE[] devices = FtdiInterface.GetDevices();
      bool notFound = true;
      foreach (FtdiInterface.FT_DEVICE_LIST_INFO_NODE node in devices)
      { // check if device has default serial number and is not already initialized
        // Only adapters still reporting one of these two descriptions are tried.
        if ((node.Description == "FT232R USB UART") || (node.Description == "USB <-> Serial Converter"))
        {
          if (node.ID == 0x04036001)
          { // this may be an old device: try to detect by manufacturer and product model name
            // add mimimum necessary information from eeprom and rewrite
            FtdiInterface fi = new FtdiInterface(node.SerialNumber);
            fi.BaudRate = 57600;
            int serialNo;
            string model, manufacturer, ID;
            try
            {
              try
              {
                // The baud rate is set before Open. An adapter that cannot be opened, e.g. one
                // held by another program, is skipped like one that does not answer.
                fi.Open();
                fi.WriteLine("?");
                if (fi.ReadLine() != "SYNCHRONIZE")
                  continue;
                fi.WriteLine("SYNCHRONIZE");
                if (fi.ReadLine() != "OK")
                  continue;
                fi.WriteLine("DM?");
                manufacturer = fi.ReadLine();
                // Replies start with a two-character "0 " prefix that later code strips with
                // Substring(2). Only the listed manufacturer replies continue.
                if ((manufacturer != "0 FenveTro GmbH") && (manufacturer != "0 FENVETRO")
                  && (manufacturer != "0 PelroTec") && (manufacturer != "0 PELROTEC")
                  && (manufacturer != "0 RalbeTec") && (manufacturer != "0 RALBETEC")
                  && (manufacturer != "0 RALVEFEN") && (manufacturer != "0 Ralvefen")
                  )
                  continue;
              }
              catch
              {
                continue;
              }

              fi.WriteLine("DI?");
              model = fi.ReadLine();
              // Maps the model reply to the two-letter ID that becomes ManufacturerId and the
              // serial number prefix. Unlisted models get null and are skipped.
              switch (model)
              {
                case "0 ID0101":
                  ID = "NC";
                  break;
                case "0 ID0102":
                  ID = "NB";
                  break;
                case "0 ID0103":
                  ID = "ML";
                  break;
                case "0 ID0104":
                  ID = "ML";
                  break;
                case "0 ID0109":
                  ID = "MB";
                  break;
                case "0 ID9001":
                  ID = "NC";
                  break;
                case "0 ID9002":
                  ID = "ML";
                  break;
                case "0 ID9003":
                  ID = "NB";
                  break;
                case "0 ID9009":
                  ID = "NB";
                  break;
                case "0 ID0110":
                  ID = "LM";
                  break;
                case "0 ID0111":
                  ID = "LM";
                  break;
                case "0 ID0112":
                  ID = "LB";
                  break;
                case "0 ID0113":
                  ID = "LB";
                  break;
                case "0 ID0114":
                  ID = "LB";
                  break;
                default:
                  ID = null;
                  break;
              }
              if (ID == null)
                continue;

              fi.WriteLine("DS?");
              // Drops the "0 " prefix before parsing. A non-numeric serial skips the adapter,
              // while a reply shorter than two characters throws and goes to the error message in
              // the catch below.
              if (!int.TryParse(fi.ReadLine().Substring(2), out serialNo))
                continue;
              fi.WriteLine("DT?");
              string productName = fi.ReadLine().Substring(2);
              // Cleared before the question, so declining still suppresses the "No older laser
              // found" message.
              notFound = false;
              if (MessageBox.Show("A laser module was found connected to this computer:" + Environment.NewLine
                          + "Manufacturer: " + manufacturer.Substring(2) + Environment.NewLine
                          + "Model name: " + productName + Environment.NewLine
                          + "Serial number: " + serialNo + Environment.NewLine
                          + Environment.NewLine
                          + "In order to use your device with this software, you need to update its USB interface settings. This will not affect compatibility with existing software." + Environment.NewLine
                          + Environment.NewLine
                          + "Do you want to update this device now?", "Update device interface settings", MessageBoxButtons.YesNo, MessageBoxIcon.Information) == DialogResult.No)
              {
                continue;
              }
              // OK - update eeprom
              FtdiInterface.FT_PROGRAM_DATA eeprom = fi.NewEepromData(); // retrieve default set of values
              eeprom.VendorId = 0x0403;
              // ProductId is the low 16 bits of the matched adapter ID.
              eeprom.ProductId = (ushort)(node.ID % 0x10000);
              // The first two reply pairs keep their own name. Any other accepted reply gets the
              // third name.
              if ((manufacturer == "0 RALVEFEN") || (manufacturer == "0 Ralvefen"))
              { // do not change the name of the manufacturer
                eeprom.Manufacturer = "Ralvefen";
              }
              else if ((manufacturer == "0 PelroTec") || (manufacturer == "0 PELROTEC"))
              {
                eeprom.Manufacturer = "PelroTec";
              }
              else
              {
                eeprom.Manufacturer = "RalbeTec";
              }
              eeprom.ManufacturerId = ID;

              // Product name words are turned from upper case into the mixed case listed. Replace
              // changes every occurrence. " EVO " and " FIBER " match only between spaces, not at
              // the start or end.
              if (productName.StartsWith("MINILAS"))
              { // get mdix for devices
                productName = productName.Replace("MINILAS", "MiniLas");
              }
              else if (productName.StartsWith("NOVAPRO"))
              {
                productName = productName.Replace("NOVAPRO", "NovaPro");
              }
              else if (productName.StartsWith("LAMBDA MINI"))
              {
                productName = productName.Replace("LAMBDA MINI", "Lambda Mini");
              }
              else if (productName.StartsWith("LAMBDA BEAM"))
              {
                productName = productName.Replace("LAMBDA BEAM", "Lambda Beam");
              }
              // capitalize relevant letters
              productName = productName.Replace("HIRES", "HR");
              productName = productName.Replace("HiRes", "HR");
              productName = productName.Replace("LORES", "LR");
              productName = productName.Replace("LoRes", "LR");
              productName = productName.Replace(" EVO ", " Evo ");
              productName = productName.Replace(" FIBER ", " Fiber ");

              eeprom.Description = productName;
              // ID plus a six-digit serial: ID "ML" with serial 42 gives "ML000042".
              eeprom.SerialNumber = ID + serialNo.ToString("000000"); // serial number
              // Description, manufacturer and serial share 46 characters. With lengths 40, 8 and 8
              // the total is 56, so the description is cut to 46 - 8 - 8 = 30 characters.
              // Declining throws, so the catch reports it and nothing is written.
              if (eeprom.Description.Length + eeprom.Manufacturer.Length + eeprom.SerialNumber.Length > 46)
              { // device can only hold 46 Byte and that includes the manufacturer and the serial number as well
                string newDescription = eeprom.Description.Substring(0, 46 - eeprom.Manufacturer.Length - eeprom.SerialNumber.Length);
                if (MessageBox.Show("The combined length of the product description, manufacturer and serial number cannot be more than 46 characters." + Environment.NewLine
                                    + Environment.NewLine + "Do you want to truncate the product description in the FTDI chip to " + Environment.NewLine + "\"" + newDescription + "\"?",
                    "Product description is too long", MessageBoxButtons.YesNo, MessageBoxIcon.Error) == DialogResult.Yes)
                {
                  eeprom.Description = newDescription;
                }
                else
                {
                  throw new Exception("Product description is too long");
                }
              }
              eeprom.SerNumEnableR = 1;
              // Two IDs get a MaxPower value and are marked bus powered. All other IDs are marked
              // self powered.
              if ((ID == "ML") || (ID == "LM"))
              {
                eeprom.MaxPower = 500;
                eeprom.SelfPowered = 0;
              }
              else
              { // not self powered
                eeprom.SelfPowered = 1;
              }
              eeprom.PnP = 1;
              eeprom.EndpointSize = 64;

              eeprom.Cbus0 = 3;
              eeprom.Cbus1 = 2;
              eeprom.Cbus3 = 1;
              eeprom.Cbus4 = 5;

              // The new settings are written, then the adapter is disconnected and reconnected, so
              // the user must replug before using the device.
              fi.WriteEeprom(eeprom);
              fi.DisconnectReconnectClose();
              MessageBox.Show("Device " + productName + " (s/n: " + serialNo.ToString("000000") + ") updated successfully." + Environment.NewLine
                              + Environment.NewLine + "Please disconnect and reconnect your laser now. Afterwards, you may need to wait a few seconds for the device driver to be installed.",
                                  "Update device interface settings", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            catch (Exception ex)
            {
              MessageBox.Show(ex.Message, "Cannot update device interface settings", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            finally
            {
              // Runs on every exit from the try, including continue and exceptions, so the port is
              // closed either way.
              fi.Close();
            }
          }
        }
      }
      // Shown only when no adapter passed every check up to the serial number.
      if (notFound)
      {
        MessageBox.Show("No older laser found. Please make sure your device is connected. You may need to wait a few seconds for the driver to be installed.", "Search for older device", MessageBoxButtons.OK, MessageBoxIcon.Error);
      }
    }

    /// <summary>
    /// Used for InvalidOperationException from user actions. A removed device only refreshes the
    /// display. Otherwise the status timer is paused while the modal message is open and then set
    /// back to its previous state, so polling does not run behind the dialog.
    /// </summary>
    private void HandleRecoverableException(string message, string context)
    {
      if (laser.CheckDeviceRemoved())
      {
        InitStatusLabel.Text = "Light source was removed.";
        DriverChanged();
      }
      else
      {
        bool tempEnabled = laserUpdateTimer.Enabled;
        laserUpdateTimer.Enabled = false;

        MessageBox.Show(message, "Error while " + context, MessageBoxButtons.OK, MessageBoxIcon.Error);

        laserUpdateTimer.Enabled = tempEnabled;
      }
    }

    /// <summary>
    /// Used for other exceptions. A removed device refreshes the display. A closed port or any
    /// other failure stops the timer, shows the message, and closes the connection through
    /// CloseDriver, which disables the controls.
    /// </summary>
    private void HandleGeneralException(string message, string context)
    {
      if (laser.CheckDeviceRemoved())
      {
        InitStatusLabel.Text = "Light source was removed.";
        DriverChanged();
      }
      else if (!laser.IsOpen)
      { // when USB cable gets unplugged
        laserUpdateTimer.Enabled = false;

        MessageBox.Show(message + Environment.NewLine
            + Environment.NewLine + "The communication port has closed."
            + Environment.NewLine + "This may happen if you unplug the device.", "Error while " + context, MessageBoxButtons.OK, MessageBoxIcon.Error);
        CloseDriver();
      }
      else
      {
        laserUpdateTimer.Enabled = false;

        MessageBox.Show(message + Environment.NewLine
            + Environment.NewLine + "Connection to device will be closed.", "Error while " + context, MessageBoxButtons.OK, MessageBoxIcon.Error);

        CloseDriver();
      }
    }

    /// <summary>
    /// Maps the combo index to a mode through comboBoxItems. The power sliders are disabled for the
    /// two external analog and combined modes, even during DriverChanged. The device is written
    /// only on a user change.
    /// </summary>
    private void comboBox1_SelectedIndexChanged(object sender, EventArgs e)
    {
      // No selection (-1), for example after Items.Clear, does nothing.
      if (modulationModeComboBox.SelectedIndex < 0) return;

      ModulationModes modMode = comboBoxItems[modulationModeComboBox.SelectedIndex];
      outputPowerValueSlider1.Enabled = (modMode != ModulationModes.EXTERNAL_ANALOG) && (modMode != ModulationModes.EXTERNAL_COMBINED);
      outputPowerValueSlider2.Enabled = outputPowerValueSlider1.Enabled;
      if (updatingUI) return;
      if (laser.IsOpen && (laser is AdjustableLightSource))
      {
        try
        {
          (laser as AdjustableLightSource).ModulationMode = modMode;
        }
        catch (InvalidOperationException invalidOperationException)
        {
          this.HandleRecoverableException(invalidOperationException.Message, "setting modulation mode");
        }
        catch (Exception ex)
        {
          HandleGeneralException(ex.Message, "setting modulation mode");
        }
      }
    }

    /// <summary>
    /// Shared by both power buttons. The device is switched from the sender's state, then the other
    /// button is updated to match. This does not loop back, because PanelCollapsed keeps only one
    /// button subscribed.
    /// </summary>
    private void powerButtonControl1_SwitchedOnChanged(object sender, EventArgs e)
    {
      if (updatingUI) return;
      try
      {
        if (sender == powerButtonControl1)
        {
          laser.Enabled = powerButtonControl1.SwitchedOn;
          powerButtonControl2.SwitchedOn = powerButtonControl1.SwitchedOn;
        }
        else
        {
          laser.Enabled = powerButtonControl2.SwitchedOn;
          powerButtonControl1.SwitchedOn = powerButtonControl2.SwitchedOn;
        }
        // query laser status
        laserUpdateTimer_Tick(this, EventArgs.Empty);
      }
      catch (InvalidOperationException ioe)
      {
        HandleRecoverableException(ioe.Message, "switching laser on or off");
      }
      catch (Exception ex)
      {
        HandleGeneralException(ex.Message, "switching laser on or off");
      }
    }

    /// <summary>
    /// Shared by both power sliders. Slider values are divided by displayFactor to get device
    /// units: with a factor of 1000, a slider value of 2500 sends 2.5. The other slider is then set
    /// to the same value.
    /// </summary>
    private void outputPowerValueSlider_ValueChangedByUser(object sender, EventArgs e)
    {
      if (updatingUI) return;
      if (laser != null) // to avoid exception if device gets closed while display is updating
      {
        try
        {
          if (sender == outputPowerValueSlider1)
          {
            (laser as AdjustableLightSource).OutputPower = outputPowerValueSlider1.Value / displayFactor;
            outputPowerValueSlider2.Value = outputPowerValueSlider1.Value; // along
          }
          else
          {
            (laser as AdjustableLightSource).OutputPower = outputPowerValueSlider2.Value / displayFactor;
            outputPowerValueSlider1.Value = outputPowerValueSlider2.Value; // along
          }
        }
        catch (InvalidOperationException ioe)
        {
          HandleRecoverableException(ioe.Message, "setting laser power");
        }
        catch (Exception ex)
        {
          HandleGeneralException(ex.Message, "setting laser power");
        }
      }
    }

    /// <summary>
    /// Writes the slider value as the new target only when the device accepts a target.
    /// </summary>
    private void temperatureValueSlider_ValueChangedByUser(object sender, EventArgs e)
    {
      if (updatingUI) return;
      if ((laser != null) && laser is ITemperatureControlled && (laser as ITemperatureControlled).CanSetTargetTemperature)
        try
        {
          (laser as ITemperatureControlled).TargetTemperature = temperatureValueSlider.Value;
        }
        catch (InvalidOperationException ioe)
        {
          HandleRecoverableException(ioe.Message, "setting temperature");
        }
        catch (Exception ex)
        {
          HandleGeneralException(ex.Message, "setting temperature");
        }
    }

    /// <summary>
    /// Sets the device's own default target, then reloads the slider from the device so both agree.
    /// </summary>
    private void DefaultTemperatureButton_Click(object sender, EventArgs e)
    {
      if ((laser != null) && laser is ITemperatureControlled && (laser as ITemperatureControlled).CanSetTargetTemperature)
      {
        try
        {
          (laser as ITemperatureControlled).TargetTemperature = (laser as ITemperatureControlled).DefaultTemperature;
        }
        catch (InvalidOperationException ioe)
        {
          HandleRecoverableException(ioe.Message, "setting temperature");
        }
        catch (Exception ex)
        {
          HandleGeneralException(ex.Message, "setting temperature");
        }
        // A general error closes or drops the device, and then there is no target to show.
        if ((laser != null) && laser.IsOpen)
          temperatureValueSlider.Value = (laser as ITemperatureControlled).TargetTemperature;
      }
    }

    /// <summary>
    /// Toggles between the full and compact views.
    /// </summary>
    private void button5_Click(object sender, EventArgs e)
    {
      PanelCollapsed = !panelCollapsed;
    }

    /// <summary>
    /// The setter switches views. Compact shows only the header and panel7, keeps the window on
    /// top, and shrinks the window to fit. It also moves the slider and power button subscriptions
    /// to the visible pair, so only controls the user can see reach the handlers.
    /// </summary>
    private bool PanelCollapsed
    {
      get
      {
        return panelCollapsed;
      }
      set
      {
        panelCollapsed = value;
        TopMost = panelCollapsed;
        panel1.Visible = !panelCollapsed;
        panel3.Visible = !panelCollapsed;
        panel5.Visible = !panelCollapsed;
        menuStrip1.Visible = !panelCollapsed;
        panel7.Visible = panelCollapsed;
        compactViewDeviceNameLabel.Visible = panelCollapsed;

        // With the layout values in InitializeComponent, 46 - 24 = 22, which puts panel7 just
        // below the 21-pixel header.
        panel7.Top = panel3.Top - menuStrip1.Height; // either menuStrip or panel3 is visible
        if (panelCollapsed)
        {
          button5.Image = Resources.ExpandDown;
          // In compact view the header moves to the top, and the window height is panel7's bottom
          // plus the title bar and border height.
          panel4.Top = 0;
          this.Height = panel7.Bottom + (this.Height - this.ClientSize.Height); // fit to lower panel
          label3.Text = "Compact view";
          outputPowerValueSlider2.ValueChanged += new EventHandler(this.outputPowerValueSlider_ValueChangedByUser);
          outputPowerValueSlider1.ValueChanged -= new EventHandler(this.outputPowerValueSlider_ValueChangedByUser);
          powerButtonControl2.SwitchedOnChanged += new EventHandler(this.powerButtonControl1_SwitchedOnChanged);
          powerButtonControl1.SwitchedOnChanged -= new EventHandler(this.powerButtonControl1_SwitchedOnChanged);
        }
        else
        {
          // In full view the header sits under the menu, and the window ends at panel1's bottom,
          // which is 227 + 105 = 332 with the layout values.
          panel4.Top = menuStrip1.Height;
          label3.Text = "Status";
          button5.Image = Resources.ExpandUp;
          this.Height = panel1.Bottom + (this.Height - this.ClientSize.Height); // fit to upper panel
          outputPowerValueSlider2.ValueChanged -= new EventHandler(this.outputPowerValueSlider_ValueChangedByUser);
          outputPowerValueSlider1.ValueChanged += new EventHandler(this.outputPowerValueSlider_ValueChangedByUser);
          powerButtonControl2.SwitchedOnChanged -= new EventHandler(this.powerButtonControl1_SwitchedOnChanged);
          powerButtonControl1.SwitchedOnChanged += new EventHandler(this.powerButtonControl1_SwitchedOnChanged);
        }
      }
    }

    /// <summary>
    /// Shared paint handler for both header panels, drawing a vertical gradient over the area being
    /// repainted. A zero-width area returns first because a gradient brush cannot be built from it.
    /// </summary>
    private void panel4_Paint(object sender, PaintEventArgs e)
    {
      if (e.ClipRectangle.Width == 0) return;
      // need to fill the panel manually (panel backcolor property insufficient): not efficient, but required for gradient brush
      // we paint here directly on panel that is part of the form, and therefore does not need to be instantiated every time

      using (System.Drawing.Drawing2D.LinearGradientBrush brush = new System.Drawing.Drawing2D.LinearGradientBrush(e.ClipRectangle, Color.FromArgb(114, 142, 193), Color.FromArgb(73, 98, 142), 90))
        e.Graphics.FillRectangle(brush, e.ClipRectangle);
    }

    private void FirmwareUpdateButton_Click(object sender, EventArgs e)
    {
      // The update wizard takes only RgbLaser devices.
      if (!(laser is RgbLaser))
      {
        MessageBox.Show("This feature is only available for RGB laser modules.", "Cannot write firmware", MessageBoxButtons.OK, MessageBoxIcon.Error);
        return;
      }

      // Polling is paused while the wizard is open and restored afterwards. Holding Shift when the
      // menu is chosen passes true to the wizard.
      bool tempEnabled = laserUpdateTimer.Enabled;
      laserUpdateTimer.Enabled = false;

      using (DeviceUpdateWizard duWiz = new DeviceUpdateWizard(laser, ModifierKeys == Keys.Shift))
      {
        duWiz.ShowDialog(); // we return here when wizard dialog is closed

        // The wizard may hand back a different device object, so laser is taken from it after the
        // dialog closes.
        laser = duWiz.Device as LightSource;
      }
      laserUpdateTimer.Enabled = tempEnabled;
    }

    private void temperatureLoopToolStripMenuItem_CheckedChanged(object sender, EventArgs e)
    {
      // The loop timer runs only while the menu item is checked.
      temperatureLoopTimer.Enabled = temperatureLoopToolStripMenuItem.Checked;
    }

    /// <summary>
    /// Every 1000 ms, once the actual temperature is within 1.5 degrees of the target, the target
    /// flips to the other end of the range. Example: limits 10..40 give midpoint 25. A target of 38
    /// that is reached becomes 13, or TempLoopMinTemperature if that setting is higher.
    /// </summary>
    private void temperatureLoopTimer_Tick(object sender, EventArgs e)
    {
      if ((laser != null) && laser.IsOpen && (laser is ITemperatureControlled))
      {
        ITemperatureControlled tc = laser as ITemperatureControlled;
        if (Math.Abs(tc.TargetTemperature - tc.ActualTemperature) < 1.5)
        {
          float newTemp;
          if (tc.TargetTemperature > (tc.MaxTemperature + tc.MinTemperature) / 2)
          { // want to guarantee to make it switch in the next cycle, but stay within device limits
            newTemp = tc.MinTemperature + 3;
            if (Settings.Default.TempLoopMinTemperature > newTemp)
              newTemp = Settings.Default.TempLoopMinTemperature;

            // Setting Value in code does not write the device, so the slider handler is called by
            // hand to send the new target.
            temperatureValueSlider.Value = newTemp;
            temperatureValueSlider_ValueChangedByUser(this, EventArgs.Empty); // update laser
          }
          else
          {
            // Lower half: the new target is 3 below the maximum, lowered to TempLoopMaxTemperature
            // if that setting is smaller.
            newTemp = tc.MaxTemperature - 3; // want to guarantee to make it switch in the next cycle, but stay within device limits
            if (Settings.Default.TempLoopMaxTemperature < newTemp)
              newTemp = Settings.Default.TempLoopMaxTemperature;
            temperatureValueSlider.Value = newTemp;
            temperatureValueSlider_ValueChangedByUser(this, EventArgs.Empty); // update laser
          }
        }
      }
    }

    private void wavelengthControlMainMenu_CheckedChanged(object sender, EventArgs e)
    {
    }

    const float wavelengthTemperatureCoefficient = 0.225f; // [nm/°C] "A wavelength shift of 0.2 to 0.25 nm per degree Celsius can be achieved by heating the crystal."

    private void systemInformationMainMenu_Click(object sender, EventArgs e)
    {
      string niVisaKey;
      // The registry key name depends on whether the process runs as 64-bit. A missing key or
      // value is reported as not installed.
      if (SystemProperties.RunningAs64Bit )
        niVisaKey = @"Software\National Instruments\NI-VISA";
      else
        niVisaKey = @"Software\National Instruments\NI-VISA for Windows 95/NT";
      string niVisaVersion = GetRegKey(RegistryHive.LocalMachine, niVisaKey, "CurrentVersion");
      if (niVisaVersion == null) niVisaVersion = "not installed.";
      else niVisaVersion = "version " + niVisaVersion + " installed.";

      // The percentage is relative to 96 dpi, so 120 dpi shows as 125 %.
      MessageBox.Show(SystemProperties.DetailedSystemInformation + Environment.NewLine
                      + "Application pixel density: " + dpi + " dpi (" + (dpi / 96f * 100f).ToString("0") + " %)" + Environment.NewLine
                      + Environment.NewLine + "Local calibration data path:" + Environment.NewLine
                      + Environment.NewLine + "NI-VISA runtime " + niVisaVersion,
      "System Information", MessageBoxButtons.OK, MessageBoxIcon.Information);
    }

    /// <summary>
    /// Reads one value from the given hive in the default registry view. Both keys are disposed on
    /// return, and a value that is not a string is returned through ToString.
    /// </summary>
    private static string GetRegKey(RegistryHive RegHive, string KeyName, string PropertyName)
    {
      // Opens the local registry. A missing key or value returns null.
      using (RegistryKey rk = RegistryKey.OpenBaseKey(RegHive, RegistryView.Default))
      using (RegistryKey key = rk.OpenSubKey(KeyName))
      {
        if (key == null) return null;

        object RegPropertyValue = key.GetValue(PropertyName);
        if (RegPropertyValue == null) return null;
        return RegPropertyValue.ToString();
      }
    }

    /// <summary>
    /// Polling stops while the modal calibration form is open. Afterwards DriverChanged reloads
    /// every control and restarts the timer if the device is still open.
    /// </summary>
    private void calibrateLinearityMainMenu_Click(object sender, EventArgs e)
    {
      if (laser is LinearizedLightSource)
      {
        using (CalibrateLinearityForm calibrateLinearityForm = new CalibrateLinearityForm())
        {
          laserUpdateTimer.Enabled = false;
          calibrateLinearityForm.Laser = laser as LinearizedLightSource;
          calibrateLinearityForm.ShowDialog();
          DriverChanged();
        }
      }
    }

    /// <summary>
    /// Clean up any resources being used.
    /// </summary>
    protected override void Dispose(bool disposing)
    {
      // Disposes the designer components, including both timers, before the base form cleans up.
      if (disposing && (components != null))
      {
        components.Dispose();
      }
      base.Dispose(disposing);
    }

    #region Windows Form Designer generated code

    /// <summary>
    /// Required method for Designer support - do not modify
    /// the contents of this method with the code editor.
    /// </summary>
    private void InitializeComponent()
    {
      this.components = new System.ComponentModel.Container();
      System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(LaserControl.MainForm));
      this.label1 = new System.Windows.Forms.Label();
      this.panel1 = new System.Windows.Forms.Panel();
      this.temperatureValueSlider = new ValueSlider();
      this.outputPowerValueSlider1 = new ValueSlider();
      this.label2 = new System.Windows.Forms.Label();
      this.modulationModeComboBox = new System.Windows.Forms.ComboBox();
      this.LaserWarningPictureBox = new System.Windows.Forms.PictureBox();
      this.outputLabel = new System.Windows.Forms.Label();
      this.interlockLabel = new System.Windows.Forms.Label();
      this.keylockLabel = new System.Windows.Forms.Label();
      this.panel3 = new System.Windows.Forms.Panel();
      this.errorLabel = new System.Windows.Forms.Label();
      this.InitStatusLabel = new System.Windows.Forms.Label();
      this.tempGauge1 = new TempGauge();
      this.pictureBox1 = new System.Windows.Forms.PictureBox();
      this.OutputIndicatorControl1 = new IndicatorControl();
      this.powerButtonControl1 = new PowerButtonControl();
      this.keylockGreenControl = new IndicatorControl();
      this.interlockGreenControl = new IndicatorControl();
      this.keylockRedControl = new IndicatorControl();
      this.interlockRedControl = new IndicatorControl();
      this.label3 = new System.Windows.Forms.Label();
      this.panel4 = new System.Windows.Forms.Panel();
      this.compactViewDeviceNameLabel = new System.Windows.Forms.Label();
      this.button5 = new System.Windows.Forms.Button();
      this.button2 = new System.Windows.Forms.Button();
      this.label4 = new System.Windows.Forms.Label();
      this.panel5 = new System.Windows.Forms.Panel();
      this.button3 = new System.Windows.Forms.Button();
      this.panel7 = new System.Windows.Forms.Panel();
      this.OutputIndicatorControl2 = new IndicatorControl();
      this.powerButtonControl2 = new PowerButtonControl();
      this.outputPowerValueSlider2 = new ValueSlider();
      this.temperatureLoopTimer = new System.Windows.Forms.Timer(this.components);
      this.laserUpdateTimer = new System.Windows.Forms.Timer(this.components);
      this.menuStrip1 = new System.Windows.Forms.MenuStrip();
      this.deviceToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
      this.openDeviceToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
      this.closeDeviceToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
      this.toolStripMenuItem1 = new System.Windows.Forms.ToolStripSeparator();
      this.deviceInformationMainMenu = new System.Windows.Forms.ToolStripMenuItem();
      this.toolStripMenuItem2 = new System.Windows.Forms.ToolStripSeparator();
      this.searchForOlderDeviceMainMenu = new System.Windows.Forms.ToolStripMenuItem();
      this.firmwareUpdateMainMenu = new System.Windows.Forms.ToolStripMenuItem();
      this.calibrateLinearityMainMenu = new System.Windows.Forms.ToolStripMenuItem();
      this.operationToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
      this.DefaultTemperatureMainMenu = new System.Windows.Forms.ToolStripMenuItem();
      this.toolStripMenuItem3 = new System.Windows.Forms.ToolStripSeparator();
      this.temperatureLoopToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
      this.helpToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
      this.aboutToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
      this.systemInformationMainMenu = new System.Windows.Forms.ToolStripMenuItem();
      this.panel1.SuspendLayout();
      ((System.ComponentModel.ISupportInitialize)(this.LaserWarningPictureBox)).BeginInit();
      this.panel3.SuspendLayout();
      ((System.ComponentModel.ISupportInitialize)(this.pictureBox1)).BeginInit();
      this.panel4.SuspendLayout();
      this.panel5.SuspendLayout();
      this.panel7.SuspendLayout();
      this.menuStrip1.SuspendLayout();
      this.SuspendLayout();
      // 
      // label1
      // 
      this.label1.AutoSize = true;
      this.label1.Location = new System.Drawing.Point(12, 9);
      this.label1.Name = "label1";
      this.label1.Size = new System.Drawing.Size(0, 13);
      this.label1.TabIndex = 2;
      // 
      // panel1
      // 
      this.panel1.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left)
                  | System.Windows.Forms.AnchorStyles.Right)));
      this.panel1.Controls.Add(this.temperatureValueSlider);
      this.panel1.Controls.Add(this.outputPowerValueSlider1);
      this.panel1.Controls.Add(this.label2);
      this.panel1.Controls.Add(this.modulationModeComboBox);
      this.panel1.Location = new System.Drawing.Point(0, 227);
      this.panel1.Name = "panel1";
      this.panel1.Size = new System.Drawing.Size(443, 105);
      this.panel1.TabIndex = 3;
      // 
      // temperatureValueSlider
      // 
      this.temperatureValueSlider.DecimalPlaces = 1;
      this.temperatureValueSlider.Increment = new decimal(new int[] {
            1,
            0,
            0,
            65536});
      this.temperatureValueSlider.Location = new System.Drawing.Point(6, 65);
      this.temperatureValueSlider.Maximum = 0F;
      this.temperatureValueSlider.Minimum = 0F;
      this.temperatureValueSlider.Name = "temperatureValueSlider";
      this.temperatureValueSlider.Size = new System.Drawing.Size(427, 21);
      this.temperatureValueSlider.TabIndex = 8;
      this.temperatureValueSlider.Unit = "°C";
      this.temperatureValueSlider.Value = 0F;
      this.temperatureValueSlider.ValueName = "Temperature:";
      this.temperatureValueSlider.ValueChangedByUser += new System.EventHandler(this.temperatureValueSlider_ValueChangedByUser);
      // 
      // outputPowerValueSlider1
      // 
      this.outputPowerValueSlider1.DecimalPlaces = 1;
      this.outputPowerValueSlider1.Increment = new decimal(new int[] {
            1,
            0,
            0,
            0});
      this.outputPowerValueSlider1.Location = new System.Drawing.Point(6, 38);
      this.outputPowerValueSlider1.Maximum = 0F;
      this.outputPowerValueSlider1.Minimum = 0F;
      this.outputPowerValueSlider1.Name = "outputPowerValueSlider1";
      this.outputPowerValueSlider1.Size = new System.Drawing.Size(427, 21);
      this.outputPowerValueSlider1.TabIndex = 4;
      this.outputPowerValueSlider1.Unit = "mW";
      this.outputPowerValueSlider1.Value = 0F;
      this.outputPowerValueSlider1.ValueName = "Output power:";
      this.outputPowerValueSlider1.ValueChangedByUser += new System.EventHandler(this.outputPowerValueSlider_ValueChangedByUser);
      // 
      // label2
      // 
      this.label2.AutoSize = true;
      this.label2.Location = new System.Drawing.Point(16, 13);
      this.label2.Name = "label2";
      this.label2.Size = new System.Drawing.Size(91, 13);
      this.label2.TabIndex = 1;
      this.label2.Text = "Modulation mode:";
      // 
      // modulationModeComboBox
      // 
      this.modulationModeComboBox.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
      this.modulationModeComboBox.FormattingEnabled = true;
      this.modulationModeComboBox.Location = new System.Drawing.Point(113, 10);
      this.modulationModeComboBox.Name = "modulationModeComboBox";
      this.modulationModeComboBox.Size = new System.Drawing.Size(171, 21);
      this.modulationModeComboBox.TabIndex = 2;
      this.modulationModeComboBox.SelectedIndexChanged += new System.EventHandler(this.comboBox1_SelectedIndexChanged);
      // 
      // LaserWarningPictureBox
      // 
      this.LaserWarningPictureBox.Image = global::LaserControl.Properties.Resources.LaserWarning_48px;
      this.LaserWarningPictureBox.Location = new System.Drawing.Point(129, 64);
      this.LaserWarningPictureBox.Name = "LaserWarningPictureBox";
      this.LaserWarningPictureBox.Size = new System.Drawing.Size(54, 48);
      this.LaserWarningPictureBox.TabIndex = 18;
      this.LaserWarningPictureBox.TabStop = false;
      this.LaserWarningPictureBox.Visible = false;
      // 
      // outputLabel
      // 
      this.outputLabel.AutoSize = true;
      this.outputLabel.Location = new System.Drawing.Point(192, 80);
      this.outputLabel.Name = "outputLabel";
      this.outputLabel.Size = new System.Drawing.Size(51, 13);
      this.outputLabel.TabIndex = 11;
      this.outputLabel.Text = "Emission:";
      // 
      // interlockLabel
      // 
      this.interlockLabel.AutoSize = true;
      this.interlockLabel.Location = new System.Drawing.Point(192, 44);
      this.interlockLabel.Name = "interlockLabel";
      this.interlockLabel.Size = new System.Drawing.Size(51, 13);
      this.interlockLabel.TabIndex = 10;
      this.interlockLabel.Text = "Interlock:";
      // 
      // keylockLabel
      // 
      this.keylockLabel.AutoSize = true;
      this.keylockLabel.Location = new System.Drawing.Point(192, 21);
      this.keylockLabel.Name = "keylockLabel";
      this.keylockLabel.Size = new System.Drawing.Size(48, 13);
      this.keylockLabel.TabIndex = 9;
      this.keylockLabel.Text = "Keylock:";
      // 
      // panel3
      // 
      this.panel3.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left)
                  | System.Windows.Forms.AnchorStyles.Right)));
      this.panel3.Controls.Add(this.errorLabel);
      this.panel3.Controls.Add(this.InitStatusLabel);
      this.panel3.Controls.Add(this.tempGauge1);
      this.panel3.Controls.Add(this.pictureBox1);
      this.panel3.Controls.Add(this.OutputIndicatorControl1);
      this.panel3.Controls.Add(this.powerButtonControl1);
      this.panel3.Controls.Add(this.keylockGreenControl);
      this.panel3.Controls.Add(this.interlockGreenControl);
      this.panel3.Controls.Add(this.keylockLabel);
      this.panel3.Controls.Add(this.interlockLabel);
      this.panel3.Controls.Add(this.LaserWarningPictureBox);
      this.panel3.Controls.Add(this.outputLabel);
      this.panel3.Controls.Add(this.keylockRedControl);
      this.panel3.Controls.Add(this.interlockRedControl);
      this.panel3.Location = new System.Drawing.Point(0, 46);
      this.panel3.Name = "panel3";
      this.panel3.Size = new System.Drawing.Size(443, 160);
      this.panel3.TabIndex = 5;
      // 
      // errorLabel
      // 
      this.errorLabel.AutoSize = true;
      this.errorLabel.Location = new System.Drawing.Point(10, 137);
      this.errorLabel.Name = "errorLabel";
      this.errorLabel.Size = new System.Drawing.Size(48, 13);
      this.errorLabel.TabIndex = 25;
      this.errorLabel.Text = "No error.";
      // 
      // InitStatusLabel
      // 
      this.InitStatusLabel.AutoSize = true;
      this.InitStatusLabel.Location = new System.Drawing.Point(10, 120);
      this.InitStatusLabel.Name = "InitStatusLabel";
      this.InitStatusLabel.Size = new System.Drawing.Size(131, 13);
      this.InitStatusLabel.TabIndex = 24;
      this.InitStatusLabel.Text = "Light source not initialized.";
      // 
      // tempGauge1
      // 
      this.tempGauge1.GreenAreaMax = 0F;
      this.tempGauge1.GreenAreaMin = 0F;
      this.tempGauge1.Location = new System.Drawing.Point(310, 11);
      this.tempGauge1.Name = "tempGauge1";
      this.tempGauge1.Size = new System.Drawing.Size(120, 120);
      this.tempGauge1.TabIndex = 20;
      this.tempGauge1.Temperature = 8F;
      this.tempGauge1.ValueColor = System.Drawing.Color.Transparent;
      // 
      // pictureBox1
      // 
      this.pictureBox1.Location = new System.Drawing.Point(11, 18);
      this.pictureBox1.Name = "pictureBox1";
      this.pictureBox1.Size = new System.Drawing.Size(100, 90);
      this.pictureBox1.SizeMode = System.Windows.Forms.PictureBoxSizeMode.CenterImage;
      this.pictureBox1.TabIndex = 5;
      this.pictureBox1.TabStop = false;
      // 
      // OutputIndicatorControl1
      // 
      this.OutputIndicatorControl1.BackColor = System.Drawing.Color.Transparent;
      this.OutputIndicatorControl1.Location = new System.Drawing.Point(246, 76);
      this.OutputIndicatorControl1.Name = "OutputIndicatorControl1";
      this.OutputIndicatorControl1.Size = new System.Drawing.Size(23, 23);
      this.OutputIndicatorControl1.State = LaserControl.IndicatorState.Off;
      this.OutputIndicatorControl1.TabIndex = 23;
      // 
      // powerButtonControl1
      // 
      this.powerButtonControl1.BackColor = System.Drawing.Color.Transparent;
      this.powerButtonControl1.Location = new System.Drawing.Point(129, 14);
      this.powerButtonControl1.Name = "powerButtonControl1";
      this.powerButtonControl1.Size = new System.Drawing.Size(50, 50);
      this.powerButtonControl1.SwitchedOn = false;
      this.powerButtonControl1.TabIndex = 14;
      // 
      // keylockGreenControl
      // 
      this.keylockGreenControl.BackColor = System.Drawing.Color.Transparent;
      this.keylockGreenControl.Location = new System.Drawing.Point(272, 17);
      this.keylockGreenControl.Name = "keylockGreenControl";
      this.keylockGreenControl.Size = new System.Drawing.Size(23, 23);
      this.keylockGreenControl.State = LaserControl.IndicatorState.Off;
      this.keylockGreenControl.TabIndex = 22;
      // 
      // interlockGreenControl
      // 
      this.interlockGreenControl.BackColor = System.Drawing.Color.Transparent;
      this.interlockGreenControl.Location = new System.Drawing.Point(272, 40);
      this.interlockGreenControl.Name = "interlockGreenControl";
      this.interlockGreenControl.Size = new System.Drawing.Size(23, 23);
      this.interlockGreenControl.State = LaserControl.IndicatorState.Off;
      this.interlockGreenControl.TabIndex = 21;
      // 
      // keylockRedControl
      // 
      this.keylockRedControl.BackColor = System.Drawing.Color.Transparent;
      this.keylockRedControl.Location = new System.Drawing.Point(246, 17);
      this.keylockRedControl.Name = "keylockRedControl";
      this.keylockRedControl.Size = new System.Drawing.Size(23, 23);
      this.keylockRedControl.State = LaserControl.IndicatorState.Off;
      this.keylockRedControl.TabIndex = 16;
      // 
      // interlockRedControl
      // 
      this.interlockRedControl.BackColor = System.Drawing.Color.Transparent;
      this.interlockRedControl.Location = new System.Drawing.Point(246, 40);
      this.interlockRedControl.Name = "interlockRedControl";
      this.interlockRedControl.Size = new System.Drawing.Size(23, 23);
      this.interlockRedControl.State = LaserControl.IndicatorState.Off;
      this.interlockRedControl.TabIndex = 15;
      // 
      // label3
      // 
      this.label3.AutoSize = true;
      this.label3.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
      this.label3.ForeColor = System.Drawing.SystemColors.ActiveCaptionText;
      this.label3.Location = new System.Drawing.Point(21, 4);
      this.label3.Name = "label3";
      this.label3.Size = new System.Drawing.Size(43, 13);
      this.label3.TabIndex = 0;
      this.label3.Text = "Status";
      // 
      // panel4
      // 
      this.panel4.BackColor = System.Drawing.SystemColors.GradientActiveCaption;
      this.panel4.Controls.Add(this.compactViewDeviceNameLabel);
      this.panel4.Controls.Add(this.button5);
      this.panel4.Controls.Add(this.button2);
      this.panel4.Controls.Add(this.label3);
      this.panel4.Location = new System.Drawing.Point(0, 24);
      this.panel4.Name = "panel4";
      this.panel4.Size = new System.Drawing.Size(443, 21);
      this.panel4.TabIndex = 6;
      this.panel4.Paint += new System.Windows.Forms.PaintEventHandler(this.panel4_Paint);
      // 
      // compactViewDeviceNameLabel
      // 
      this.compactViewDeviceNameLabel.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
      this.compactViewDeviceNameLabel.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
      this.compactViewDeviceNameLabel.ForeColor = System.Drawing.SystemColors.ActiveCaptionText;
      this.compactViewDeviceNameLabel.Location = new System.Drawing.Point(151, 4);
      this.compactViewDeviceNameLabel.Name = "compactViewDeviceNameLabel";
      this.compactViewDeviceNameLabel.Size = new System.Drawing.Size(289, 13);
      this.compactViewDeviceNameLabel.TabIndex = 3;
      this.compactViewDeviceNameLabel.Text = "...";
      this.compactViewDeviceNameLabel.TextAlign = System.Drawing.ContentAlignment.TopRight;
      // 
      // button5
      // 
      this.button5.BackColor = System.Drawing.SystemColors.Control;
      this.button5.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
      this.button5.Image = global::LaserControl.Properties.Resources.ExpandUp;
      this.button5.Location = new System.Drawing.Point(4, 3);
      this.button5.Name = "button5";
      this.button5.Size = new System.Drawing.Size(15, 15);
      this.button5.TabIndex = 2;
      this.button5.TextAlign = System.Drawing.ContentAlignment.TopLeft;
      this.button5.UseVisualStyleBackColor = false;
      this.button5.Click += new System.EventHandler(this.button5_Click);
      // 
      // button2
      // 
      this.button2.BackColor = System.Drawing.SystemColors.Control;
      this.button2.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
      this.button2.Location = new System.Drawing.Point(4, 3);
      this.button2.Name = "button2";
      this.button2.Size = new System.Drawing.Size(0, 0);
      this.button2.TabIndex = 1;
      this.button2.TextAlign = System.Drawing.ContentAlignment.TopLeft;
      this.button2.UseVisualStyleBackColor = false;
      // 
      // label4
      // 
      this.label4.AutoSize = true;
      this.label4.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
      this.label4.ForeColor = System.Drawing.SystemColors.ActiveCaptionText;
      this.label4.Location = new System.Drawing.Point(21, 4);
      this.label4.Name = "label4";
      this.label4.Size = new System.Drawing.Size(53, 13);
      this.label4.TabIndex = 0;
      this.label4.Text = "Settings";
      // 
      // panel5
      // 
      this.panel5.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left)
                  | System.Windows.Forms.AnchorStyles.Right)));
      this.panel5.BackColor = System.Drawing.SystemColors.GradientActiveCaption;
      this.panel5.Controls.Add(this.button3);
      this.panel5.Controls.Add(this.label4);
      this.panel5.Location = new System.Drawing.Point(0, 205);
      this.panel5.Name = "panel5";
      this.panel5.Size = new System.Drawing.Size(443, 21);
      this.panel5.TabIndex = 2;
      this.panel5.Paint += new System.Windows.Forms.PaintEventHandler(this.panel4_Paint);
      // 
      // button3
      // 
      this.button3.BackColor = System.Drawing.SystemColors.Control;
      this.button3.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
      this.button3.Location = new System.Drawing.Point(4, 3);
      this.button3.Name = "button3";
      this.button3.Size = new System.Drawing.Size(0, 0);
      this.button3.TabIndex = 1;
      this.button3.TextAlign = System.Drawing.ContentAlignment.TopLeft;
      this.button3.UseVisualStyleBackColor = false;
      // 
      // panel7
      // 
      this.panel7.Controls.Add(this.OutputIndicatorControl2);
      this.panel7.Controls.Add(this.powerButtonControl2);
      this.panel7.Controls.Add(this.outputPowerValueSlider2);
      this.panel7.Location = new System.Drawing.Point(0, 434);
      this.panel7.Name = "panel7";
      this.panel7.Size = new System.Drawing.Size(443, 57);
      this.panel7.TabIndex = 6;
      // 
      // OutputIndicatorControl2
      // 
      this.OutputIndicatorControl2.BackColor = System.Drawing.Color.Transparent;
      this.OutputIndicatorControl2.Location = new System.Drawing.Point(69, 16);
      this.OutputIndicatorControl2.Name = "OutputIndicatorControl2";
      this.OutputIndicatorControl2.Size = new System.Drawing.Size(23, 23);
      this.OutputIndicatorControl2.State = LaserControl.IndicatorState.Off;
      this.OutputIndicatorControl2.TabIndex = 24;
      // 
      // powerButtonControl2
      // 
      this.powerButtonControl2.BackColor = System.Drawing.Color.Transparent;
      this.powerButtonControl2.Location = new System.Drawing.Point(7, 3);
      this.powerButtonControl2.Name = "powerButtonControl2";
      this.powerButtonControl2.Size = new System.Drawing.Size(50, 50);
      this.powerButtonControl2.SwitchedOn = false;
      this.powerButtonControl2.TabIndex = 0;
      // 
      // outputPowerValueSlider2
      // 
      this.outputPowerValueSlider2.DecimalPlaces = 1;
      this.outputPowerValueSlider2.Increment = new decimal(new int[] {
            1,
            0,
            0,
            0});
      this.outputPowerValueSlider2.Location = new System.Drawing.Point(77, 18);
      this.outputPowerValueSlider2.Maximum = 0F;
      this.outputPowerValueSlider2.Minimum = 0F;
      this.outputPowerValueSlider2.Name = "outputPowerValueSlider2";
      this.outputPowerValueSlider2.Size = new System.Drawing.Size(366, 21);
      this.outputPowerValueSlider2.TabIndex = 9;
      this.outputPowerValueSlider2.Unit = "mW";
      this.outputPowerValueSlider2.Value = 0F;
      this.outputPowerValueSlider2.ValueName = "Output power:";
      this.outputPowerValueSlider2.ValueChangedByUser += new System.EventHandler(this.outputPowerValueSlider_ValueChangedByUser);
      // 
      // temperatureLoopTimer
      // 
      this.temperatureLoopTimer.Interval = 1000;
      this.temperatureLoopTimer.Tick += new System.EventHandler(this.temperatureLoopTimer_Tick);
      // 
      // laserUpdateTimer
      // 
      this.laserUpdateTimer.Interval = 500;
      this.laserUpdateTimer.Tick += new System.EventHandler(this.laserUpdateTimer_Tick);
      // 
      // menuStrip1
      // 
      this.menuStrip1.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.deviceToolStripMenuItem,
            this.operationToolStripMenuItem,
            this.helpToolStripMenuItem});
      this.menuStrip1.Location = new System.Drawing.Point(0, 0);
      this.menuStrip1.Name = "menuStrip1";
      this.menuStrip1.Size = new System.Drawing.Size(443, 24);
      this.menuStrip1.TabIndex = 8;
      this.menuStrip1.Text = "menuStrip1";
      // 
      // deviceToolStripMenuItem
      // 
      this.deviceToolStripMenuItem.DropDownItems.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.openDeviceToolStripMenuItem,
            this.closeDeviceToolStripMenuItem,
            this.toolStripMenuItem1,
            this.deviceInformationMainMenu,
            this.toolStripMenuItem2,
            this.searchForOlderDeviceMainMenu,
            this.firmwareUpdateMainMenu,
            this.calibrateLinearityMainMenu});
      this.deviceToolStripMenuItem.Name = "deviceToolStripMenuItem";
      this.deviceToolStripMenuItem.Size = new System.Drawing.Size(54, 20);
      this.deviceToolStripMenuItem.Text = "Device";
      // 
      // openDeviceToolStripMenuItem
      // 
      this.openDeviceToolStripMenuItem.Name = "openDeviceToolStripMenuItem";
      this.openDeviceToolStripMenuItem.ShortcutKeys = ((System.Windows.Forms.Keys)((System.Windows.Forms.Keys.Control | System.Windows.Forms.Keys.H)));
      this.openDeviceToolStripMenuItem.Size = new System.Drawing.Size(212, 22);
      this.openDeviceToolStripMenuItem.Text = "Open Device...";
      this.openDeviceToolStripMenuItem.Click += new System.EventHandler(this.openDeviceMainMenu_Click);
      // 
      // closeDeviceToolStripMenuItem
      // 
      this.closeDeviceToolStripMenuItem.Name = "closeDeviceToolStripMenuItem";
      this.closeDeviceToolStripMenuItem.Size = new System.Drawing.Size(212, 22);
      this.closeDeviceToolStripMenuItem.Text = "Close Device";
      this.closeDeviceToolStripMenuItem.Click += new System.EventHandler(this.CloseDriverMainMenu_Click);
      // 
      // toolStripMenuItem1
      // 
      this.toolStripMenuItem1.Name = "toolStripMenuItem1";
      this.toolStripMenuItem1.Size = new System.Drawing.Size(209, 6);
      // 
      // deviceInformationMainMenu
      // 
      this.deviceInformationMainMenu.Name = "deviceInformationMainMenu";
      this.deviceInformationMainMenu.ShortcutKeys = ((System.Windows.Forms.Keys)((System.Windows.Forms.Keys.Control | System.Windows.Forms.Keys.I)));
      this.deviceInformationMainMenu.Size = new System.Drawing.Size(212, 22);
      this.deviceInformationMainMenu.Text = "Device Information";
      this.deviceInformationMainMenu.Click += new System.EventHandler(this.deviceInformationMainMenu_Click);
      // 
      // toolStripMenuItem2
      // 
      this.toolStripMenuItem2.Name = "toolStripMenuItem2";
      this.toolStripMenuItem2.Size = new System.Drawing.Size(209, 6);
      // 
      // searchForOlderDeviceMainMenu
      // 
      this.searchForOlderDeviceMainMenu.Name = "searchForOlderDeviceMainMenu";
      this.searchForOlderDeviceMainMenu.Size = new System.Drawing.Size(212, 22);
      this.searchForOlderDeviceMainMenu.Text = "Search For Older Device...";
      this.searchForOlderDeviceMainMenu.Click += new System.EventHandler(this.searchForOlderDeviceMainMenu_Click);
      // 
      // firmwareUpdateMainMenu
      // 
      this.firmwareUpdateMainMenu.Enabled = false;
      this.firmwareUpdateMainMenu.Name = "firmwareUpdateMainMenu";
      this.firmwareUpdateMainMenu.Size = new System.Drawing.Size(212, 22);
      this.firmwareUpdateMainMenu.Text = "Firmware Update...";
      this.firmwareUpdateMainMenu.Click += new System.EventHandler(this.FirmwareUpdateButton_Click);
      // 
      // calibrateLinearityMainMenu
      // 
      this.calibrateLinearityMainMenu.Enabled = false;
      this.calibrateLinearityMainMenu.Name = "calibrateLinearityMainMenu";
      this.calibrateLinearityMainMenu.Size = new System.Drawing.Size(212, 22);
      this.calibrateLinearityMainMenu.Text = "Calibrate Linearity...";
      this.calibrateLinearityMainMenu.Click += new System.EventHandler(this.calibrateLinearityMainMenu_Click);
      // 
      // operationToolStripMenuItem
      // 
      this.operationToolStripMenuItem.DropDownItems.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.DefaultTemperatureMainMenu,
            this.toolStripMenuItem3,
            this.temperatureLoopToolStripMenuItem});
      this.operationToolStripMenuItem.Name = "operationToolStripMenuItem";
      this.operationToolStripMenuItem.Size = new System.Drawing.Size(72, 20);
      this.operationToolStripMenuItem.Text = "Operation";
      // 
      // DefaultTemperatureMainMenu
      // 
      this.DefaultTemperatureMainMenu.Name = "DefaultTemperatureMainMenu";
      this.DefaultTemperatureMainMenu.Size = new System.Drawing.Size(214, 22);
      this.DefaultTemperatureMainMenu.Text = "Set Temperature to Default";
      this.DefaultTemperatureMainMenu.Click += new System.EventHandler(this.DefaultTemperatureButton_Click);
      // 
      // toolStripMenuItem3
      // 
      this.toolStripMenuItem3.Name = "toolStripMenuItem3";
      this.toolStripMenuItem3.Size = new System.Drawing.Size(211, 6);
      // 
      // temperatureLoopToolStripMenuItem
      // 
      this.temperatureLoopToolStripMenuItem.CheckOnClick = true;
      this.temperatureLoopToolStripMenuItem.Enabled = false;
      this.temperatureLoopToolStripMenuItem.Name = "temperatureLoopToolStripMenuItem";
      this.temperatureLoopToolStripMenuItem.Size = new System.Drawing.Size(214, 22);
      this.temperatureLoopToolStripMenuItem.Text = "Temperature loop";
      this.temperatureLoopToolStripMenuItem.CheckedChanged += new System.EventHandler(this.temperatureLoopToolStripMenuItem_CheckedChanged);
      // 
      // helpToolStripMenuItem
      // 
      this.helpToolStripMenuItem.DropDownItems.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.aboutToolStripMenuItem,
            this.systemInformationMainMenu});
      this.helpToolStripMenuItem.Name = "helpToolStripMenuItem";
      this.helpToolStripMenuItem.Size = new System.Drawing.Size(44, 20);
      this.helpToolStripMenuItem.Text = "Help";
      // 
      // aboutToolStripMenuItem
      // 
      this.aboutToolStripMenuItem.Name = "aboutToolStripMenuItem";
      this.aboutToolStripMenuItem.Size = new System.Drawing.Size(178, 22);
      this.aboutToolStripMenuItem.Text = "About";
      this.aboutToolStripMenuItem.Click += new System.EventHandler(this.AboutMainMenu_Click);
      // 
      // systemInformationMainMenu
      // 
      this.systemInformationMainMenu.Name = "systemInformationMainMenu";
      this.systemInformationMainMenu.Size = new System.Drawing.Size(178, 22);
      this.systemInformationMainMenu.Text = "System Information";
      this.systemInformationMainMenu.Click += new System.EventHandler(this.systemInformationMainMenu_Click);
      // 
      // MainForm
      // 
      this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
      this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
      this.ClientSize = new System.Drawing.Size(443, 502);
      this.Controls.Add(this.panel7);
      this.Controls.Add(this.panel5);
      this.Controls.Add(this.panel4);
      this.Controls.Add(this.panel3);
      this.Controls.Add(this.panel1);
      this.Controls.Add(this.label1);
      this.Controls.Add(this.menuStrip1);
      this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedSingle;
      this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
      this.MainMenuStrip = this.menuStrip1;
      this.MaximizeBox = false;
      this.Name = "MainForm";
      this.Text = "Form1";
      this.FormClosing += new System.Windows.Forms.FormClosingEventHandler(this.MainForm_FormClosing);
      this.FormClosed += new System.Windows.Forms.FormClosedEventHandler(this.MainForm_FormClosed);
      this.Load += new System.EventHandler(this.MainForm_Load);
      this.Shown += new System.EventHandler(this.MainForm_Shown);
      this.panel1.ResumeLayout(false);
      this.panel1.PerformLayout();
      ((System.ComponentModel.ISupportInitialize)(this.LaserWarningPictureBox)).EndInit();
      this.panel3.ResumeLayout(false);
      this.panel3.PerformLayout();
      ((System.ComponentModel.ISupportInitialize)(this.pictureBox1)).EndInit();
      this.panel4.ResumeLayout(false);
      this.panel4.PerformLayout();
      this.panel5.ResumeLayout(false);
      this.panel5.PerformLayout();
      this.panel7.ResumeLayout(false);
      this.menuStrip1.ResumeLayout(false);
      this.menuStrip1.PerformLayout();
      this.ResumeLayout(false);
      this.PerformLayout();

    }
    #endregion

    private System.ComponentModel.IContainer components = null;
    private System.Windows.Forms.Label label1;
    private System.Windows.Forms.Panel panel1;
    private System.Windows.Forms.Label label2;
    private System.Windows.Forms.ComboBox modulationModeComboBox;
    /// <summary>
    /// Full-view power slider. It is kept in step with outputPowerValueSlider2 by the handlers and
    /// by DriverChanged.
    /// </summary>
    private ValueSlider outputPowerValueSlider1;
    private ValueSlider temperatureValueSlider;
    private System.Windows.Forms.Label outputLabel;
    private System.Windows.Forms.Label interlockLabel;
    private System.Windows.Forms.Label keylockLabel;
    private System.Windows.Forms.Panel panel3;
    /// <summary>
    /// Full-view power button. powerButtonControl2 is its compact-view twin, and PanelCollapsed
    /// subscribes only one of the two at a time.
    /// </summary>
    private PowerButtonControl powerButtonControl1;
    private IndicatorControl keylockRedControl;
    private IndicatorControl interlockRedControl;
    private System.Windows.Forms.PictureBox LaserWarningPictureBox;
    private TempGauge tempGauge1;
    private IndicatorControl OutputIndicatorControl1;
    private IndicatorControl keylockGreenControl;
    private IndicatorControl interlockGreenControl;
    private System.Windows.Forms.Label label3;
    private System.Windows.Forms.Panel panel4;
    private System.Windows.Forms.Button button2;
    private System.Windows.Forms.Label label4;
    private System.Windows.Forms.Panel panel5;
    private System.Windows.Forms.Button button3;
    private System.Windows.Forms.PictureBox pictureBox1;
    private System.Windows.Forms.Button button5;
    private System.Windows.Forms.Panel panel7;
    private PowerButtonControl powerButtonControl2;
    private ValueSlider outputPowerValueSlider2;
    private IndicatorControl OutputIndicatorControl2;
    private System.Windows.Forms.Label compactViewDeviceNameLabel;
    /// <summary>
    /// Ticks every 1000 ms while the temperature loop menu item is checked.
    /// </summary>
    private System.Windows.Forms.Timer temperatureLoopTimer;
    /// <summary>
    /// Ticks every 500 ms and is enabled by DriverChanged only while a device is open.
    /// </summary>
    private System.Windows.Forms.Timer laserUpdateTimer;
    private System.Windows.Forms.MenuStrip menuStrip1;
    private System.Windows.Forms.ToolStripMenuItem deviceToolStripMenuItem;
    private System.Windows.Forms.ToolStripMenuItem openDeviceToolStripMenuItem;
    private System.Windows.Forms.ToolStripMenuItem closeDeviceToolStripMenuItem;
    private System.Windows.Forms.ToolStripMenuItem helpToolStripMenuItem;
    private System.Windows.Forms.ToolStripSeparator toolStripMenuItem2;
    private System.Windows.Forms.ToolStripMenuItem firmwareUpdateMainMenu;
    private System.Windows.Forms.ToolStripMenuItem aboutToolStripMenuItem;
    private System.Windows.Forms.ToolStripMenuItem operationToolStripMenuItem;
    private System.Windows.Forms.ToolStripMenuItem DefaultTemperatureMainMenu;
    private System.Windows.Forms.ToolStripSeparator toolStripMenuItem1;
    private System.Windows.Forms.ToolStripMenuItem deviceInformationMainMenu;
    private System.Windows.Forms.ToolStripSeparator toolStripMenuItem3;
    private System.Windows.Forms.ToolStripMenuItem temperatureLoopToolStripMenuItem;
    private System.Windows.Forms.Label errorLabel;
    private System.Windows.Forms.Label InitStatusLabel;
    private System.Windows.Forms.ToolStripMenuItem calibrateLinearityMainMenu;
    private System.Windows.Forms.ToolStripMenuItem systemInformationMainMenu;
    private System.Windows.Forms.ToolStripMenuItem searchForOlderDeviceMainMenu;
  }
}
