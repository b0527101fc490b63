/*
 * Tests lasers and light boxes, described by strings given to Ui.FtdiDevices, both through the
 * main window and through the device classes directly, and checks what reaches each device:
 * Registers holds the value last set or preset per command, and Log holds the commands in order. A
 * description is a serial, a model name, a hex number and an interface, followed by KEY=value
 * pairs that preset registers. The laser tests act on window controls and timers, the light box
 * tests call the class, and the settings tests read, store and write back the laser's
 * configuration items.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using DeviceClasses;
using DeviceSupport;
using LaserControl;
using RgbDriverKit;
using ScienceKit;
using Xunit;

namespace Tests
{
  /// <summary>
  /// Lasers and light boxes on the FTDI device stand-in.
  /// </summary>
  public class FtdiDeviceTests : IDisposable
  {
    const string Laser = "ML001234,MiniLas 488,0x04036014,d2xx,LP=50,DF=AF,MA=0x13";
    const string Box = "LB000077,LightBox 405,0x04036014,d2xx,DO=1.3,DI=ID0107,DW=405,LP=5.0,R=1234:56,TD=30,LTN=20,LTP=35";

    public void Dispose()
    {
      Ui.FtdiDevices(null);
    }

    [Fact]
    public void LaserIsListedOpenedAndControlledFromTheMainWindow()
    {
      Ui.FtdiDevices(Laser);
      Ui.ForgetDevice();
      FtdiStandIn device = FtdiStandIn.Devices[0];
      string log = Path.Combine(Ui.NewTempDir(), "error.log");
      Ui.RunProgram(Ui.OpenDevice(d => d is RgbLaser, f => false), main =>
      {
        RgbLaser laser = Assert.IsType<RgbLaser>(Ui.Field<LightSource>(main, "laser"));
        // The serial ML001234 is shown as s/n 1234.
        Assert.Equal("MiniLas 488 (s/n: 1234) initialized.", Ui.Field<Label>(main, "InitStatusLabel").Text);
        ComboBox modes = Ui.Field<ComboBox>(main, "modulationModeComboBox");
        Assert.Equal(new[] { "Internal Constant", "Internal Pulse Generator", "External Analog" }, modes.Items.Cast<string>());
        modes.SelectedIndex = 1;
        // Index 1 of the mode list writes 1 to register M.
        Assert.Equal("1", device.Registers["M"]);
        Ui.Call(Ui.Field<PowerButtonControl>(main, "powerButtonControl1"), "OnClick", EventArgs.Empty);
        Assert.Equal("1", device.Registers["O"]);
        Assert.Equal(IndicatorState.Red, Ui.Field<IndicatorControl>(main, "OutputIndicatorControl1").State);
        Assert.True(Ui.Field<PictureBox>(main, "LaserWarningPictureBox").Visible);   // fibre-coupled
        // UserSets acts as a user moving the slider; power is sent with three decimals and
        // temperature with two.
        Ui.UserSets(Ui.Field<ValueSlider>(main, "outputPowerValueSlider1"), 12.5f);
        Assert.Equal("12.500", device.Registers["P"]);
        Ui.UserSets(Ui.Field<ValueSlider>(main, "temperatureValueSlider"), 30);
        Assert.Equal("30.00", device.Registers["TT"]);
        Ui.SetField(main, "errorLogFile", log);   // as -debug starts it
        // The next timer tick reads status 9 and error 0x41, shows both error texts, turns the
        // keylock indicator red and writes the text to the log file checked after closing.
        device.Registers["S"] = "9";
        device.Registers["E"] = "0x41";
        Ui.Call(main, "laserUpdateTimer_Tick", main, EventArgs.Empty);
        Assert.Equal("ERROR: laser head temperature too high, laser current too high", Ui.Field<Label>(main, "errorLabel").Text);
        Assert.Equal(IndicatorState.Red, Ui.Field<IndicatorControl>(main, "keylockRedControl").State);
        device.Registers["S"] = "0";
      });
      Assert.Contains("ERROR: laser head temperature too high, laser current too high", File.ReadAllText(log));
      Assert.Equal("0", device.Registers["O"]);   // switched off at closing
      // BYE is the last command sent to the device when the program closes.
      Assert.Equal("BYE", device.Log.Last());
    }

    [Fact]
    public void ClosingInTheCompactViewWithYesTurnsTheLaserOff()
    {
      Ui.FtdiDevices(Laser);
      Ui.ForgetDevice();
      FtdiStandIn device = FtdiStandIn.Devices[0];
      Ui.RunProgram(Ui.OpenDevice(d => d is RgbLaser, f => false), main =>
      {
        Ui.Call(Ui.Field<PowerButtonControl>(main, "powerButtonControl1"), "OnClick", EventArgs.Empty);
        Ui.Field<Button>(main, "button5").PerformClick();   // compact view
        Assert.Equal("1", device.Registers["O"]);
      });
      // Closing from the compact view still switches the output off.
      Assert.Equal("0", device.Registers["O"]);
      Assert.Equal("BYE", device.Log.Last());
    }

    [Fact]
    public void DefaultTemperatureOnAnUnpluggedLaserClosesIt()
    {
      Ui.FtdiDevices(Laser);
      Ui.ForgetDevice();
      // The error box raised by the failing menu command is answered with OK, after which the main
      // window no longer holds a laser.
      Ui.RunProgram(Ui.OpenDevice(d => d is RgbLaser, f => f.Text.StartsWith("Error while") && Ui.Click(f, "OK")), main =>
      {
        FtdiStandIn.Devices[0].Attached = false;
        Ui.Field<ToolStripMenuItem>(main, "DefaultTemperatureMainMenu").PerformClick();
        Assert.Null(Ui.Field<LightSource>(main, "laser"));   // closed after the error
      });
    }

    [Fact]
    public void LaserAtAMaximumPowerOffTheSliderGridOpens()
    {
      // A maximum of 12.35 does not fall on the slider's step grid; the slider must still show
      // 12.35 as both value and maximum.
      Ui.FtdiDevices("ML001235,MiniLas 520,0x04036014,d2xx,LP=12.35,P=12.35");
      Ui.ForgetDevice();
      Ui.RunProgram(Ui.OpenDevice(d => d is RgbLaser, f => false), main =>
      {
        Assert.Equal("MiniLas 520 (s/n: 1235) initialized.", Ui.Field<Label>(main, "InitStatusLabel").Text);
        ValueSlider slider = Ui.Field<ValueSlider>(main, "outputPowerValueSlider1");
        Assert.Equal(new[] { 12.35f, 12.35f }, new[] { slider.Value, slider.Maximum });
        Assert.Equal("mW", slider.Unit);
      });
    }

    [Fact]
    public void LightBoxIsFoundOpenedAndCorrected()
    {
      Ui.FtdiDevices(Box + ";" + Laser);
      LinearizedLightBox box = LinearizedLightBox.SearchDevices().Single();
      Assert.Equal("Linearized LightBox 405", box.ModelName);
      // The calibration is saved under the serial before Open, which reads it: with a slope of 2,
      // the raw maximum of 5 becomes 10, and asking for 5 sends 2.5 to register P.
      new LinearizedLightBox("LB000077", "LightBox 405") { LinearityCoefficients = new[] { 0f, 2f } }.SaveUserCalibration();
      box.Open();
      try
      {
        Assert.Equal("INIT", FtdiStandIn.Devices[0].Log[0]);
        Assert.Equal("Linearized LightBox 405", box.ModelName);
        Assert.Equal("77", box.SerialNo);
        Assert.Equal(LightSourceType.Unknown, box.Type);   // ID0107 above 100 nm
        Assert.True(box.UseLinearityCorrection);
        Assert.Equal(LightIntensityUnits.mW, box.OutputPowerUnit);
        Assert.Equal(10, box.MaxOutputPower);
        box.OutputPower = 5;
        Assert.Equal("2.5", FtdiStandIn.Devices[0].Registers["P"]);
        Assert.Equal(5, box.OutputPower);
        // Anything above the corrected maximum of 10 is refused.
        Assert.Throws<ArgumentException>(() => box.OutputPower = 11);
        // R=1234:56 is read as 1234 hours and 56 minutes.
        Assert.Equal(new TimeSpan(1234, 56, 0), box.TotalOperatingTime);
        Assert.Equal(30, box.DefaultTemperature);
        Assert.False(box.CanSetTargetTemperature);
        // Sameness is decided by the serial; the model name differs here.
        Assert.True(box.IsSameDeviceAs(new LinearizedLightBox("LB000077", "x")));
        Assert.False(box.IsSameDeviceAs(new LinearizedLightBox("LB000078", "x")));
      }
      finally
      {
        box.Close();
        // Saving an empty calibration under the serial removes the one stored above, so later
        // tests do not see it.
        new LinearizedLightBox("LB000077", "LightBox 405").SaveUserCalibration();
      }
    }

    [Fact]
    public void LightBoxStatusErrorsAndReplies()
    {
      Ui.FtdiDevices(Box + ",S=0,T=!8,E=0x05,IE=17");
      LinearizedLightBox box = LinearizedLightBox.SearchDevices().Single();
      box.Open();
      FtdiStandIn device = FtdiStandIn.Devices[0];
      // S=0 reads as Off, and after switching on the status reads as Starting.
      Assert.Equal(LightSourceStatusFlags.Off, box.Status);
      box.Enabled = true;
      Assert.Equal(LightSourceStatusFlags.Starting, box.Status);
      // Status 14 gives maximum temperature while error is 5, and minimum temperature once error
      // is 2.
      device.Registers["S"] = "14";
      Assert.Equal(LightSourceStatusFlags.Fault | LightSourceStatusFlags.Warning | LightSourceStatusFlags.TemperatureMax, box.Status);
      device.Registers["E"] = "2";
      Assert.Equal(LightSourceStatusFlags.Fault | LightSourceStatusFlags.Warning | LightSourceStatusFlags.TemperatureMin, box.Status);
      device.Registers["E"] = "0x84";
      // While an error is set, reading the temperature throws the error text; once the error is
      // cleared, the "!8" reply to T? throws its own message.
      Assert.Equal("temperature sensor cable broken, fatal internal error 17", box.OperationErrorString);
      Assert.Equal("temperature sensor cable broken, fatal internal error 17", Assert.Throws<InvalidOperationException>(() => box.ActualTemperature).Message);
      device.Registers["E"] = "0";
      Assert.Equal("Value not available when sending command 'T?'", Assert.Throws<InvalidOperationException>(() => box.ActualTemperature).Message);
      // An unreadable R reply gives zero time; replies starting with "!" carry a code, where 5 and
      // 7 map to their own exceptions and any other code, such as 9, maps to a generic one.
      device.Registers["R"] = "unknown";
      Assert.Equal(TimeSpan.Zero, box.TotalOperatingTime);
      device.Registers["R"] = "!5";
      Assert.Equal("Device locked when sending command 'R?'", Assert.Throws<InvalidOperationException>(() => box.ReadString("R")).Message);
      device.Registers["R"] = "!7";
      Assert.Throws<DeviceCommunicationException>(() => box.ReadString("R"));
      device.Registers["R"] = "!9";
      Assert.Equal("Unknown error '9' when sending command 'R?'", Assert.Throws<Exception>(() => box.ReadString("R")).Message);
      Assert.Throws<ArgumentException>(() => box.ModulationMode = ModulationModes.EXTERNAL_DIGITAL);
      // Detaching the device makes CheckDeviceRemoved report it and close the box.
      device.Attached = false;
      Assert.True(box.CheckDeviceRemoved());
      Assert.False(box.IsOpen);
      device.Attached = true;
      box.Open();
      // The string passed appears as UPDATE= in the log, and the box is closed.
      box.StartIspBootloader("secret");
      Assert.False(box.IsOpen);
      Assert.True(device.InBootloader);
      Assert.Contains("UPDATE=secret", device.Log);
    }

    [Fact]
    public void LightBoxWithOldFirmwareIsRefused()
    {
      // The same box with DO=1.10 in place of 1.3 fails to open, and BYE is still sent to the
      // device.
      Ui.FtdiDevices(Box.Replace("DO=1.3", "DO=1.10"));
      LinearizedLightBox box = LinearizedLightBox.SearchDevices().Single();
      Assert.Throws<InvalidFirmwareException>(() => box.Open());
      Assert.False(box.IsOpen);
      Assert.Equal("BYE", FtdiStandIn.Devices[0].Log.Last());
    }

    /// <summary>
    /// Configuration values for ReadFromDevice; C_VERSION=x and DW=4x88 do not parse and come back
    /// as SettingParseError.
    /// </summary>
    const string Settings = Laser + ",C_LASERVOLTAGE=5000,C_BASE_NTC_B_VALUE=3988,C_DH=1.2,C_VERSION=x,TD=25.4567,C_DN=PN-7,C_DM=RalbeTec,C_DT=MiniLas 488,C_DC=PID,C_PRODUCTION_DATE=01.02.2026,DW=4x88";

    /// <summary>
    /// Opens the only laser and reads its settings; the laser stays open for the caller.
    /// </summary>
    static LaserSettings ReadSettings()
    {
      Ui.FtdiDevices(Settings);
      RgbLaser laser = RgbLaser.SearchDevices().Single();
      laser.Open();
      LaserSettings settings = new LaserSettings { Laser = laser };
      settings.ReadFromDevice();
      return settings;
    }

    [Fact]
    public void LaserSettingsAreReadFromTheDevice()
    {
      LaserSettings settings = ReadSettings();
      Assert.Equal(1234u, settings.GetItem("SerialNumber"));
      Assert.Equal(5000u, settings[(int)LaserSettingsItems.LaserVoltage]);
      // C_DH=1.2 is stored as 1·256 + 2 = 258.
      Assert.Equal(258u, settings.GetItem("HardwareVersion"));
      Assert.Equal(LaserSettings.SettingParseError, settings.GetItem("CalibrationVersion"));
      Assert.Equal(103u, settings.GetItem("DeviceID"));
      // TD=25.4567 becomes 25457: the value times 1000, rounded.
      Assert.Equal(25457u, settings.GetItem("LaserDefaultTemperature"));
      Assert.Equal(LaserSettings.SettingNotImplemented, settings.GetItem("OpticalFeatures"));
      Assert.Equal(LaserSettings.SettingNotAvailable, settings.GetItem("ThresholdCurrent"));
      Assert.Equal(LaserSettings.SettingParseError, settings.GetItem("Wavelength"));
      Assert.Equal("PN-7", settings.PartNumber);
      Assert.Equal("01.02.2026", settings.ProductionDate);
      settings.SetItem("MaxPower", 70);
      // Index 17 is MaxPower, so SetItem by name and the indexer reach the same item.
      Assert.Equal(70u, settings[17]);
      // Names are matched case-sensitively.
      Assert.Throws<ArgumentException>(() => settings.GetItem("maxpower"));
      // The indexer needs a laser to be set.
      Assert.Throws<InvalidOperationException>(() => new LaserSettings()[0]);
      Assert.Equal(31, settings.NumItems);
      Assert.Equal("Max. Power [mW]", settings.ItemDisplayNames[17]);
    }

    [Fact]
    public void LaserSettingsRoundTripThroughIniFiles()
    {
      LaserSettings settings = ReadSettings();
      string file = Path.Combine(Ui.NewTempDir(), "laser.ini");
      // Written into a section named Laser and read back, text items included.
      settings.SaveToIniFile(new IniFile(file), "Laser");
      LaserSettings loaded = new LaserSettings { Laser = settings.Laser };
      loaded.LoadFromIniFile(new IniFile(file), "Laser");
      Assert.Equal(5000u, loaded.GetItem("LaserVoltage"));
      Assert.Equal(0u, loaded.GetItem("SerialNumber"));   // not kept in the section
      Assert.Equal("RalbeTec", loaded.Manufacturer);
      Assert.Equal("PID", loaded.LoopControlType);
      // SaveToFile names its section after the device, as the Contains below checks, and
      // LoadFromFile restores the serial too.
      settings.SaveToFile(file);
      LaserSettings whole = new LaserSettings { Laser = settings.Laser };
      whole.LoadFromFile(file);
      Assert.Equal(1234u, whole.GetItem("SerialNumber"));
      Assert.Equal(25457u, whole.GetItem("LaserDefaultTemperature"));
      Assert.Contains("[MiniLas 488 (s/n: 1234)]", File.ReadAllText(file));
      whole.SaveToIniFile(new IniFile(file), "Laser");   // texts unset by LoadFromFile: their keys go
      IniFile ini = new IniFile(file);
      Assert.Equal(25457u, ini.ReadUInt("Laser", "LaserDefaultTemperature", 0));
      Assert.DoesNotContain("PartNumber", ini.GetKeysInSection("Laser"));
    }

    [Fact]
    public void LaserSettingsAreWrittenToTheDeviceInOrder()
    {
      LaserSettings settings = ReadSettings();
      FtdiStandIn device = FtdiStandIn.Devices[0];
      // Changed items are written in the device's formats: ID 7 as ID0007, hardware version 258 as
      // 0102, and today's date as dd.MM.yyyy.
      settings.SetItem("DeviceID", 7);
      settings.SetItem("Wavelength", 520);
      settings.SerialNumber = "4321";
      // Cleared so the log shows only this write: INIT, the erase, then the items, ending with the
      // save command.
      device.Log.Clear();
      settings.WriteToDevice();
      Assert.Equal(new[] { "INIT", "C_DELETE_EEPROM=1", "C_VERSION=0100", "C_DH=0102", "C_DC=PID" }, device.Log.Take(5));
      Assert.Equal("C_SAVE=1", device.Log.Last());
      Assert.Equal("ID0007", device.Registers["C_DI"]);
      Assert.Equal("520", device.Registers["C_DW"]);
      Assert.Equal("4321", device.Registers["C_DS"]);
      Assert.Equal(DateTime.Today.ToString("dd.MM.yyyy"), device.Registers["C_PRODUCTION_DATE"]);
      // Both strings are written unchanged to their registers.
      settings.WriteCalibrationToDevice("350", "0;10;20");
      Assert.Equal("350", device.Registers["C_IOP_CW"]);
      Assert.Equal("0;10;20", device.Registers["C_IOP_POWERTABLE"]);
    }
  }
}
