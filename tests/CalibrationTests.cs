/*
 * Tests the calibrate-linearity form end to end: each test starts the program on a simulated
 * laser, opens the form from the main menu and runs its steps on the UI thread while a serial
 * meter, or a USB powermeter listed through VISA_STANDIN, reads the emitted power. Calibrate
 * answers expected boxes through a callback, records and dismisses any other box, and rethrows
 * failures raised inside the form. The tests read the form's private fields to check setpoints,
 * measured power, coefficients and what the laser stores. The constructor and Dispose keep the
 * stored calibration empty around each test.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using LaserControl;
using Microsoft.Win32;
using RgbDriverKit;
using ScienceKit;
using Xunit;

namespace Tests
{
  /// <summary>
  /// Device > Calibrate Linearity on the simulated laser, with the Fieldmaster stand-in reading
  /// the power it emits.
  /// </summary>
  public class CalibrationTests : IDisposable
  {
    /// <summary>
    /// Serial meter opened for the whole test; disposing it early, as the last test does, leaves
    /// the form without a meter to find.
    /// </summary>
    readonly SerialLink meter;
    /// <summary>
    /// Laser without coefficients: its SaveUserCalibration overwrites whatever a test stored, both
    /// before and after each test.
    /// </summary>
    readonly SimulatedLaser blank = new SimulatedLaser();

    public CalibrationTests()
    {
      // xUnit builds a new instance per test, so each test points the simulated laser's power file
      // into its own fresh temporary directory.
      Environment.SetEnvironmentVariable("SIMULATED_LASER_POWER_FILE", Path.Combine(Ui.NewTempDir(), "power"));
      meter = SerialLink.StandIn("fieldmaster", "/dev/ttyUSB0");
      blank.SaveUserCalibration();   // no calibration stored
      Ui.ForgetDevice();
    }

    /// <summary>
    /// Undoes the constructor: closes the meter, erases the stored calibration again and clears the
    /// power-file variable so later tests see neither.
    /// </summary>
    public void Dispose()
    {
      meter.Dispose();
      blank.SaveUserCalibration();
      Environment.SetEnvironmentVariable("SIMULATED_LASER_POWER_FILE", null);
    }

    /// <summary>
    /// Reads a private field of a form by name; Click presses a button found that way.
    /// </summary>
    static T Get<T>(object form, string name) { return Ui.Field<T>(form, name); }
    static void Click(object form, string button) { Get<Button>(form, button).PerformClick(); }

    /// <summary>
    /// Opens the form from the main window's menu, runs steps on it, closes it; other boxes go to
    /// answer. Gives the laser.
    /// </summary>
    static SimulatedLaser Calibrate(Action<CalibrateLinearityForm, SimulatedLaser> steps, Func<Form, bool> answer = null)
    {
      SimulatedLaser laser = null;
      // Assertions in the steps fail inside the UI message loop, so the exception is kept here and
      // rethrown once RunProgram returns.
      Exception error = null;
      List<string> unexpected = new List<string>();
      Ui.RunProgram(Ui.OpenSimulatedLaser(f =>
      {
        CalibrateLinearityForm form = f as CalibrateLinearityForm;
        // Any form other than the calibration form goes first to answer; returning true marks it
        // as handled.
        if (form == null && answer != null && answer(f)) return true;
        // The closing box is left to the program by returning false; any other box is recorded
        // with its text and dismissed with OK so the run goes on, and the test fails at the end.
        if (form == null && f.Text != "Closing Ltune")
        {
          unexpected.Add(f.Text + ": " + Ui.Message(f));
          return Ui.Click(f, "OK");
        }
        if (form == null) return false;
        // BeginInvoke queues the steps until after this callback has returned; the form is closed
        // even when a step throws, so RunProgram can finish.
        form.BeginInvoke(new Action(() =>
        {
          try { steps(form, laser); }
          catch (Exception ex) { error = ex; }
          form.Close();
        }));
        return true;
      }), main =>
      {
        // Assigned before the menu click, so the steps queued later always see the laser.
        laser = (SimulatedLaser)Ui.Field<LightSource>(main, "laser");
        Assert.True(Ui.Field<ToolStripMenuItem>(main, "calibrateLinearityMainMenu").Enabled);
        Ui.Field<ToolStripMenuItem>(main, "calibrateLinearityMainMenu").PerformClick();
      });
      // The new exception keeps the original message and carries the failure as its inner
      // exception.
      if (error != null) throw new Exception(error.Message, error);
      Assert.Empty(unexpected);
      return laser;
    }

    /// <summary>
    /// A sweep from 0 to the maximum in steps of step, with the laser already on.
    /// </summary>
    static void Sweep(CalibrateLinearityForm form, SimulatedLaser laser, float step)
    {
      // The laser is switched on here even if the caller left it off.
      laser.Enabled = true;
      Get<FloatTextBox>(form, "IstepsTextBox").Value = step;
      Get<FloatTextBox>(form, "WaitTextBox").Value = 0;
      Click(form, "measureButton");
    }

    [Fact]
    public void PolynomialCalibrationIsMeasuredWrittenAndThenTestsLinear()
    {
      SimulatedLaser laser = Calibrate((form, l) =>
      {
        Assert.False(l.UseLinearityCorrection);   // Measure mode
        Click(form, "OpenPowermeterButton");
        Assert.Equal("SmartSensor Interface Module is ready.", Get<Label>(form, "PowermeterInitStatusLabel").Text);
        Assert.True(Get<Timer>(form, "powermeterTimer").Enabled);
        Assert.Equal("mA steps", Get<Label>(form, "label5").Text);
        Assert.Equal(100, Get<FloatTextBox>(form, "ImaxTextBox").Value);
        // 100 mA in steps of 20 gives six setpoints, 0 to 100, so index 3 of the measured list is
        // the 60 mA point.
        Sweep(form, l, 20);
        Assert.Equal(new[] { 0f, 20, 40, 60, 80, 100 }, Get<List<float>>(form, "laserPower"));
        Assert.Equal(SimulatedLaser.EmittedPower(60), Get<List<float>>(form, "measuredPower")[3], 2);
        Assert.Equal(0.3f, Get<FloatTextBox>(form, "Calibr1TextBox").Value, 3);
        Assert.Equal(0.006f, Get<FloatTextBox>(form, "Calibr2TextBox").Value, 5);
        Assert.Equal(19.6f, Get<DiagramControl>(form, "powerDiagram").MinX, 3);   // the zero setpoint is left out
        // Writing stores the coefficients on the laser; the laser reopened after the form closes
        // checks them.
        Click(form, "WriteCalibrationButton");

        Get<RadioButton>(form, "testRadioButton").Checked = true;
        Assert.True(l.UseLinearityCorrection);
        Assert.Equal("mW steps", Get<Label>(form, "label5").Text);
        Assert.Equal(80, Get<FloatTextBox>(form, "ImaxTextBox").Value, 1);
        // 80 mW in steps of 16 gives 0, 16, 32, 48, 64, 80.
        Sweep(form, l, 16);
        List<float> set = Get<List<float>>(form, "laserPower"), measured = Get<List<float>>(form, "measuredPower");
        // Starts at 1 because the zero setpoint would give 0/0, which fails InRange.
        for (int i = 1; i < set.Count; i++) Assert.InRange(measured[i] / set[i], 0.99, 1.01);
      });
      Assert.False(laser.UseLinearityCorrection);   // restored at closing
      // A fresh laser, opened anew, reads back what the form stored: four coefficients, the third
      // matching the Calibr2 box.
      SimulatedLaser reopened = new SimulatedLaser();
      reopened.Open();
      Assert.Equal(4, reopened.LinearityCoefficients.Length);
      Assert.Equal(0.006f, reopened.LinearityCoefficients[2], 5);
    }

    [Fact]
    public void LookUpTableIsWrittenFromTheSweep()
    {
      SimulatedLaser laser = Calibrate((form, l) =>
      {
        Click(form, "OpenPowermeterButton");
        Get<RadioButton>(form, "lutRadioButton").PerformClick();
        // Steps of 25 give five setpoints, 0 to 100, which become the five stored values; index 3
        // holds the measured power of the 75 setpoint.
        Sweep(form, l, 25);
        Assert.True(Get<Button>(form, "WriteCalibrationButton").Enabled);
        Click(form, "WriteCalibrationButton");
        form.Laser = l;   // the stored correction read back
        // With a stored table the polynomial boxes are disabled and left blank.
        Assert.False(Get<FloatTextBox>(form, "Calibr0TextBox").Enabled);
        Assert.Equal("", Get<FloatTextBox>(form, "Calibr3TextBox").Text);
      });
      Assert.Equal(5, laser.LinearityCoefficients.Length);
      Assert.Equal(SimulatedLaser.EmittedPower(75), laser.LinearityCoefficients[3], 2);
    }

    [Fact]
    public void StoredPolynomialFillsTheBoxesAndSetpointsAreClamped()
    {
      // Three coefficients are stored before the form opens; the form fills its boxes from them,
      // enabling Calibr2 but not Calibr3.
      new SimulatedLaser { LinearityCoefficients = new[] { 0f, 0.8f, 0 } }.SaveUserCalibration();
      Calibrate((form, l) =>
      {
        Assert.Equal(0.8f, Get<FloatTextBox>(form, "Calibr1TextBox").Value);
        Assert.True(Get<FloatTextBox>(form, "Calibr2TextBox").Enabled);
        Assert.False(Get<FloatTextBox>(form, "Calibr3TextBox").Enabled);
        Assert.False(l.UseLinearityCorrection);
        Click(form, "OpenPowermeterButton");
        Sweep(form, l, 33.36f);   // the last step, 100.08, lies within the 0.1 % tolerance
        // 3 × 33.36 = 100.08, which is 0.08 % above 100, so the last setpoint is kept and clamped
        // to exactly 100.
        Assert.Equal(100, Get<List<float>>(form, "laserPower").Last());
      });
    }

    [Fact]
    public void ZeroAdjustIsRefusedForTheFieldmasterAndRestoresTheOutput()
    {
      // Filled by the answer callback, so the test can check that the box appeared exactly once
      // and with this text.
      List<string> messages = new List<string>();
      SimulatedLaser laser = Calibrate((form, l) =>
      {
        Click(form, "OpenPowermeterButton");
        // Set before the zero adjustment, so the check below shows that the output is put back
        // after the refusal.
        l.OutputPower = 42;
        Click(form, "zeroAdjustButton");
        Assert.Equal(42, l.OutputPower, 3);
      }, f =>
      {
        if (f.Text != "Cannot adjust zero") return false;
        messages.Add(Ui.Message(f));
        return Ui.Click(f, "OK");
      });
      Assert.Equal(new[] { "Zero adjustment is not supported for this powermeter" }, messages);
    }

    [Fact]
    public void AttachedPM100USBIsPreferredZeroedAndAveragesTheSweep()
    {
      // InstDir points at the test binaries; VISA_STANDIN then lists a serial resource, which the
      // WMI query skips because it does not match the USB pattern, and the USB resource, listed as
      // one attached device.
      const string key = @"Software\National Instruments\NI-VISA", resource = "USB0::0x1313::0x8072::P2005555::INSTR";
      using (RegistryKey visa = Registry.LocalMachine.CreateSubKey(key)) visa.SetValue("InstDir", AppDomain.CurrentDomain.BaseDirectory);
      Environment.SetEnvironmentVariable("VISA_STANDIN", "ASRL1::INSTR;" + resource);
      dynamic pm100 = PowermeterTests.Meter(resource);
      // The dark power is what the meter reads without light: 500 µW, which on the 50 mW range is
      // the 1.00 % the label shows.
      pm100.DarkPower = 0.0005;
      try
      {
        Calibrate((form, l) =>
        {
          Click(form, "OpenPowermeterButton");
          Assert.Equal("PM100USB is ready.", Get<Label>(form, "PowermeterInitStatusLabel").Text);
          Assert.Equal("Range: 50 mW", Get<Label>(form, "powermeterRangeLabel").Text);
          Assert.Equal("P = 500 µW   (1.00 %)", Get<Label>(form, "PowermeterLabel").Text);
          Click(form, "zeroAdjustButton");   // a box would be unexpected
          // Steps of 50 give 0, 50, 100; the zero setpoint then reads 0 rather than the 500 µW
          // dark power, which shows that the zero adjustment took effect.
          Sweep(form, l, 50);
          Assert.Equal(new[] { 0f, 50, 100 }, Get<List<float>>(form, "laserPower"));
          Assert.Equal(SimulatedLaser.EmittedPower(50), Get<List<float>>(form, "measuredPower")[1], 3);
          Assert.Equal(0, Get<List<float>>(form, "measuredPower")[0], 3);
        });
        // The sweep leaves the meter's Averaging at 1000.
        Assert.Equal(1000, pm100.Averaging);
      }
      finally
      {
        // Restored in finally, so a failing assertion still resets the dark power, the variable
        // and the registry key for other tests; DeleteSubKeyTree with false does not throw when
        // the key is already gone.
        pm100.DarkPower = 0.0;
        Environment.SetEnvironmentVariable("VISA_STANDIN", null);
        Registry.LocalMachine.DeleteSubKeyTree(key, false);
      }
    }

    [Fact]
    public void WithoutMeterTheFormSaysSo()
    {
      // Closing the serial meter first leaves no meter to find; Dispose closes it again at the
      // end.
      meter.Dispose();
      Calibrate((form, l) =>
      {
        Click(form, "OpenPowermeterButton");
        Assert.Equal("No powermeter found.", Get<Label>(form, "PowermeterInitStatusLabel").Text);
        Assert.False(Get<Button>(form, "measureButton").Enabled);
      });
    }
  }
}
