/*
 * Tests the laser program's main window with xUnit. Each test starts the program with
 * Ui.RunProgram or Ui.RunEntryPoint. It answers the modal boxes with a Func<Form, bool> built on
 * Ui.OpenSimulatedLaser, then reads or operates the window's private controls by field name
 * through Ui.Field. Settings.Default and the remembered device choice persist between runs, so
 * several tests start the program twice and depend on what the first run leaves behind, such as a
 * cleared FirstProgramStart or a saved device. One test instead runs a separate mono process with
 * its own XDG_DATA_HOME and polls for the files it writes.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using LaserControl;
using LaserControl.Properties;
using RgbDriverKit;
using Xunit;

namespace Tests
{
  public class MainFormTests
  {
    /// <summary>
    /// Reads the window's private laser field by reflection; after a cancelled device selection it
    /// is null, so callers that cast it assume a device was opened.
    /// </summary>
    static LightSource Laser(MainForm main) { return Ui.Field<LightSource>(main, "laser"); }
    static T Get<T>(MainForm main, string name) { return Ui.Field<T>(main, name); }
    /// <summary>
    /// PerformClick runs the item's Click handler synchronously, so when that handler shows a modal
    /// box this call blocks until Ui's box timer has answered it.
    /// </summary>
    static void Menu(MainForm main, string name) { Get<ToolStripMenuItem>(main, name).PerformClick(); }

    /// <summary>
    /// Answers the message box with the given caption by clicking button, and records its text.
    /// </summary>
    static Func<Form, bool> Box(string caption, string button, List<string> messages)
    {
      return f =>
      {
        // Returning false leaves other forms unanswered, so the caller's fallback handles them and
        // they are offered again on later timer ticks.
        if (f.Text != caption) return false;
        // The text is read before the click, because the click closes the box.
        messages.Add(Ui.Message(f));
        // Ui.Click returns true or throws when no such button exists, so a matching box is always
        // marked answered.
        return Ui.Click(f, button);
      };
    }

    [Fact]
    public void ProgramStartShowsMainWindowWithSimulatedLaserOffered()
    {
      // Forces the first-start path so the end of the test can check that the start clears the
      // flag.
      Settings.Default.FirstProgramStart = true;
      List<string> boxes = new List<string>();
      // The inner answer records the caption of every form OpenSimulatedLaser passes on, a closing
      // question included, and declines it; the empty list at the end shows the start raised no
      // other box. RunEntryPoint runs the script only once laserUpdateTimer is enabled.
      Ui.RunEntryPoint(Ui.OpenSimulatedLaser(f => { boxes.Add(f.Text); return false; }), main =>
      {
        Assert.Equal("Ltune", main.Text);
        Assert.True(main.Visible);
        Assert.IsType<SimulatedLaser>(Laser(main));
        Assert.Equal("Simulated laser (s/n: SIM0001) initialized.", Get<Label>(main, "InitStatusLabel").Text);
        Assert.Equal("Simulated laser (s/n: SIM0001)", Get<Label>(main, "compactViewDeviceNameLabel").Text);
        Assert.NotNull(Get<PictureBox>(main, "pictureBox1").Image);
      });
      Assert.Empty(boxes);
      Assert.False(Settings.Default.FirstProgramStart);
    }

    [Fact]
    public void AboutBoxShowsOnlyOnFirstStart()
    {
      Settings.Default.FirstProgramStart = true;
      int abouts = 0;
      // Counts About boxes across both runs and then lets OpenSimulatedLaser click OK; the first
      // run clears FirstProgramStart, so the second run adds none and the count stays 1.
      Func<Form, bool> counting = f => { if (f is AboutBox1) abouts++; return Ui.OpenSimulatedLaser(g => false)(f); };
      Ui.RunProgram(counting, main => { });
      Assert.Equal(1, abouts);
      Ui.RunProgram(counting, main => { });
      Assert.Equal(1, abouts);
    }

    [Fact]
    public void UnknownCommandLineArgumentIsReported()
    {
      List<string> messages = new List<string>();
      // The first run leaves FirstProgramStart cleared and a device remembered; in the second run
      // Single() requires exactly one command-line report.
      Ui.RunProgram(Ui.OpenSimulatedLaser(f => false), main => { });
      Ui.RunProgram(f =>
      {
        if (f.Text == "Error parsing command line") { messages.Add(Ui.Message(f)); return Ui.Click(f, "OK"); }
        return Ui.OpenSimulatedLaser(g => false)(f);
      }, main => { });
      // The program runs inside the test host's process, so it sees the host's own arguments;
      // index 1 is the first of them.
      Assert.Contains(Environment.GetCommandLineArgs()[1], messages.Single());
    }

    /// <summary>
    /// Runs the program in a process of its own with the given user data folder until file
    /// exists.
    /// </summary>
    static void RunProcessUntil(string arguments, string data, string file)
    {
      // Starts the program's executable from the test output folder under mono; redirecting
      // standard error lets an early exit report what it printed.
      ProcessStartInfo si = new ProcessStartInfo("mono", "LaserControl.exe " + arguments)
      {
        UseShellExecute = false, RedirectStandardError = true,
        WorkingDirectory = AppDomain.CurrentDomain.BaseDirectory
      };
      // XDG_DATA_HOME gives the child process a private data folder, under which the searched
      // files appear.
      si.EnvironmentVariables["XDG_DATA_HOME"] = data;
      using (Process p = Process.Start(si))
      {
        // Polls at most 300 times, 100 ms apart, about 30 s, and stops early when the process
        // exits or a matching file appears anywhere under data.
        for (int i = 0; i < 300 && !p.HasExited && !Directory.GetFiles(data, file, SearchOption.AllDirectories).Any(); i++) System.Threading.Thread.Sleep(100);
        // An exit before the file appears fails the test with the program's error output; a
        // time-out without the file falls through to Kill and leaves the failure to the caller's
        // assertions.
        if (p.HasExited) throw new Exception("The program ended: " + p.StandardError.ReadToEnd());
        // The program keeps running with its window open, so it is killed once the file exists.
        p.Kill();
      }
    }

    [Fact]
    public void DebugArgumentInAnyCaseStartsTheErrorLog()
    {
      // Both runs share one data folder, so the second run is not a first start.
      string data = Ui.NewTempDir();
      RunProcessUntil("-DeBuG", data, "user.config");   // the first start, which shows the About box
      RunProcessUntil("-DeBuG", data, "LtuneErrorLog.log");
      // The mixed-case argument checks that the option is matched without regard to case; the log
      // is read from the folder the program created under data.
      Assert.Contains("Application Ltune opened.", File.ReadAllText(Path.Combine(data, "RGB_Photonics_GmbH", "Ltune", "LtuneErrorLog.log")));
    }

    [Fact]
    public void CancelledSelectionWithoutDeviceSaysNotInitialized()
    {
      // Deleting the saved choice makes the device selection appear at start.
      Ui.ForgetDevice();
      Ui.RunProgram(f => f is ScienceKit.DeviceSelectForm ? Ui.Click(f, "Cancel") : Ui.OpenSimulatedLaser(g => false)(f), main =>
      {
        Assert.Null(Laser(main));
        Assert.Equal("Light source not initialized.", Get<Label>(main, "InitStatusLabel").Text);
        Assert.False(Get<ValueSlider>(main, "outputPowerValueSlider1").Enabled);
        Assert.False(Get<ToolStripMenuItem>(main, "deviceInformationMainMenu").Enabled);
      });
    }

    [Fact]
    public void CancelledSelectionKeepsTheOpenDevice()
    {
      Ui.RunProgram(Ui.OpenSimulatedLaser(f => f is ScienceKit.DeviceSelectForm && Ui.Click(f, "Cancel")), main =>
      {
        LightSource laser = Laser(main);
        // The menu's handler shows the selection dialog modally; Ui's timer answers it while
        // PerformClick waits.
        Get<ToolStripMenuItem>(main, "openDeviceToolStripMenuItem").PerformClick();
        Assert.Same(laser, Laser(main));
        Assert.True(laser.IsOpen);
      });
    }

    [Fact]
    public void ChosenDeviceIsOpenedWithoutDialogAtNextStart()
    {
      int dialogs = 0;
      // This run saves the chosen device; the second run counts selection dialogs, and zero shows
      // the saved device was opened directly.
      Ui.RunProgram(Ui.OpenSimulatedLaser(f => false), main => { });
      Ui.RunProgram(f => { if (f is ScienceKit.DeviceSelectForm) dialogs++; return Ui.OpenSimulatedLaser(g => false)(f); },
        main => Assert.True(Laser(main).IsOpen));
      Assert.Equal(0, dialogs);
    }

    [Fact]
    public void StatusPollingShowsIndicatorsWarningSignAndTemperature()
    {
      Ui.RunProgram(Ui.OpenSimulatedLaser(f => false), main =>
      {
        // laserUpdateTimer drives the polling that sets the indicators and the gauge.
        Assert.True(Get<Timer>(main, "laserUpdateTimer").Enabled);
        Assert.Equal(IndicatorState.Green, Get<IndicatorControl>(main, "keylockGreenControl").State);
        Assert.Equal(IndicatorState.Off, Get<IndicatorControl>(main, "keylockRedControl").State);
        Assert.Equal(IndicatorState.Green, Get<IndicatorControl>(main, "interlockGreenControl").State);
        Assert.Equal(IndicatorState.Off, Get<IndicatorControl>(main, "OutputIndicatorControl1").State);
        Assert.Equal("No error", Get<Label>(main, "errorLabel").Text);
        TempGauge gauge = Get<TempGauge>(main, "tempGauge1");
        // The gauge's green area matches the simulated laser's temperature range of 15 to 40 °C,
        // which the information box also reports.
        Assert.Equal(15, gauge.GreenAreaMin);
        Assert.Equal(40, gauge.GreenAreaMax);

        Laser(main).Enabled = true;
        ((ITemperatureControlled)Laser(main)).TargetTemperature = 35;
        // Wait pumps messages, so the polling timer can tick and update the indicators for the new
        // emission state and target.
        Ui.Wait(700);
        Assert.Equal(IndicatorState.Red, Get<IndicatorControl>(main, "OutputIndicatorControl1").State);
        Assert.Equal(IndicatorState.Red, Get<IndicatorControl>(main, "OutputIndicatorControl2").State);
        Assert.True(Get<PictureBox>(main, "LaserWarningPictureBox").Visible);
        Assert.True(Get<PowerButtonControl>(main, "powerButtonControl1").SwitchedOn);
        Assert.Equal(System.Drawing.Color.Red, gauge.ValueColor);
        // Requires a reading strictly below the 35 °C target, so 700 ms of polling has not yet
        // reached it.
        Assert.InRange(gauge.Temperature, 25.1f, 34.9f);
      });
    }

    [Fact]
    public void PowerButtonsSwitchEmissionInFullAndCompactView()
    {
      Ui.RunProgram(Ui.OpenSimulatedLaser(f => false), main =>
      {
        PowerButtonControl full = Get<PowerButtonControl>(main, "powerButtonControl1");
        PowerButtonControl compact = Get<PowerButtonControl>(main, "powerButtonControl2");
        // Ui.Call invokes the protected OnClick by reflection, as a user's click on the custom
        // control does; the compact view's button must follow the state.
        Ui.Call(full, "OnClick", EventArgs.Empty);
        Assert.True(Laser(main).Enabled);
        Assert.True(compact.SwitchedOn);
        // button5 switches to compact view, where the second power button switches emission off
        // and the full view's button must follow.
        Get<Button>(main, "button5").PerformClick();
        Ui.Call(compact, "OnClick", EventArgs.Empty);
        Assert.False(Laser(main).Enabled);
        Assert.False(full.SwitchedOn);
      });
    }

    [Fact]
    public void OutputPowerSliderTakesRangeAndUnitAndSetsPower()
    {
      Ui.RunProgram(Ui.OpenSimulatedLaser(f => false), main =>
      {
        ValueSlider slider = Get<ValueSlider>(main, "outputPowerValueSlider1");
        Assert.Equal("mA", slider.Unit);
        Assert.Equal(100, slider.Maximum);
        // UserSets types into the slider's number box; the laser's power must follow to three
        // decimals, and the compact view's slider must show the same value.
        Ui.UserSets(slider, 40);
        Assert.Equal(40, ((AdjustableLightSource)Laser(main)).OutputPower, 3);
        Assert.Equal(40, Get<ValueSlider>(main, "outputPowerValueSlider2").Value);
      });
    }

    /// <summary>
    /// A calibration of 0.05 mW/mA gives a maximum of 5 mW, shown in µW; one of 5e-5 mW/mA gives
    /// 0.005 mW, shown in nW.
    /// </summary>
    [Fact]
    public void SmallPowersAreShownWithMicroAndNanoPrefix()
    {
      // Worked cases: 0.05 mW/mA times 100 mA is 5 mW, shown as 5000 µW, and setting 1000 µW gives
      // 1000/1e3 = 1 mW; 5e-5 mW/mA times 100 mA is 0.005 mW, or 5000 nW, and 1000 nW gives
      // 1000/1e6 = 0.001 mW.
      foreach (var c in new[] { new { slope = 0.05f, unit = "µW", max = 5000f, factor = 1e3f }, new { slope = 5e-5f, unit = "nW", max = 5000f, factor = 1e6f } })
      {
        // A separate instance saves the user calibration (offset 0, given slope); the laser the
        // program opens then shows the calibrated unit and range.
        SimulatedLaser calibrated = new SimulatedLaser { LinearityCoefficients = new[] { 0f, c.slope } };
        calibrated.SaveUserCalibration();
        try
        {
          Ui.RunProgram(Ui.OpenSimulatedLaser(f => false), main =>
          {
            ValueSlider slider = Get<ValueSlider>(main, "outputPowerValueSlider1");
            Assert.Equal(c.unit, slider.Unit);
            Assert.Equal(c.max, slider.Maximum, 1);
            Ui.UserSets(slider, 1000);
            Assert.Equal(1000 / c.factor, ((AdjustableLightSource)Laser(main)).OutputPower, 5);
          });
        }
        finally
        {
          // Clearing and saving again even after a failed assertion keeps later tests on the
          // uncalibrated mA slider.
          calibrated.LinearityCoefficients = null;
          calibrated.SaveUserCalibration();
        }
      }
    }

    [Fact]
    public void ModulationListHoldsTheDeviceModesAndSetsTheChoice()
    {
      Ui.RunProgram(Ui.OpenSimulatedLaser(f => false), main =>
      {
        ComboBox modes = Get<ComboBox>(main, "modulationModeComboBox");
        Assert.Equal(new[] { "Internal Constant", "Internal Pulse Generator", "External Digital", "External Analog" }, modes.Items.Cast<string>());
        Assert.Equal(0, modes.SelectedIndex);
        // Setting SelectedIndex raises the change handler at once, so the laser's mode can be
        // checked on the next line.
        modes.SelectedIndex = 2;
        Assert.Equal(ModulationModes.EXTERNAL_DIGITAL, ((AdjustableLightSource)Laser(main)).ModulationMode);
        Assert.True(Get<ValueSlider>(main, "outputPowerValueSlider1").Enabled);
        modes.SelectedIndex = 3;
        Assert.Equal(ModulationModes.EXTERNAL_ANALOG, ((AdjustableLightSource)Laser(main)).ModulationMode);
        // In External Analog mode both power sliders are disabled, while External Digital leaves
        // them enabled.
        Assert.False(Get<ValueSlider>(main, "outputPowerValueSlider1").Enabled);
        Assert.False(Get<ValueSlider>(main, "outputPowerValueSlider2").Enabled);
      });
    }

    [Fact]
    public void TemperatureSliderAndDefaultMenuSetTheTarget()
    {
      Ui.RunProgram(Ui.OpenSimulatedLaser(f => false), main =>
      {
        ITemperatureControlled tc = (ITemperatureControlled)Laser(main);
        ValueSlider slider = Get<ValueSlider>(main, "temperatureValueSlider");
        Assert.Equal(15, slider.Minimum);
        Assert.Equal(40, slider.Maximum);
        Ui.UserSets(slider, 30);
        Assert.Equal(30, tc.TargetTemperature);
        // The default menu sets the target to 25 °C and moves the slider to match.
        Menu(main, "DefaultTemperatureMainMenu");
        Assert.Equal(25, tc.TargetTemperature);
        Assert.Equal(25, slider.Value);
      });
    }

    /// <summary>
    /// Range 15..40: a reached target below the middle goes to 37, bounded by the loop maximum; one
    /// above goes to 18, bounded by the loop minimum.
    /// </summary>
    [Fact]
    public void TemperatureLoopSwapsTargetWithinItsBounds()
    {
      // Narrows the loop bounds inside the laser's 15 to 40 range so that the first swaps go to
      // exactly 35 and 20.
      Settings.Default.TempLoopMaxTemperature = 35;
      Settings.Default.TempLoopMinTemperature = 20;
      try
      {
        Ui.RunProgram(Ui.OpenSimulatedLaser(f => false), main =>
        {
          ITemperatureControlled tc = (ITemperatureControlled)Laser(main);
          Get<ToolStripMenuItem>(main, "temperatureLoopToolStripMenuItem").PerformClick();
          // The first swap gets 3 s; later ones get 15 s, since each waits for the simulated
          // temperature to reach the current target.
          Assert.True(Ui.WaitUntil(() => tc.TargetTemperature == 35, 3000));
          Assert.True(Ui.WaitUntil(() => tc.TargetTemperature == 20, 15000));
          // Widening the bounds while the loop runs shows that the settings are read again at each
          // swap, since the next targets change to 37 and 18.
          Settings.Default.TempLoopMaxTemperature = 50;
          Settings.Default.TempLoopMinTemperature = 10;
          Assert.True(Ui.WaitUntil(() => tc.TargetTemperature == 37, 15000));
          Assert.True(Ui.WaitUntil(() => tc.TargetTemperature == 18, 15000));
          Get<ToolStripMenuItem>(main, "temperatureLoopToolStripMenuItem").PerformClick();
          // The second click stops the loop, and its timer must be disabled.
          Assert.False(Get<Timer>(main, "temperatureLoopTimer").Enabled);
        });
      }
      finally
      {
        // Resets the shared settings even when an assertion fails, since Settings.Default persists
        // into later tests.
        Settings.Default.TempLoopMaxTemperature = 50;
        Settings.Default.TempLoopMinTemperature = 10;
      }
    }

    [Fact]
    public void CompactViewCollapsesAndRestoresTheWindow()
    {
      Ui.RunProgram(Ui.OpenSimulatedLaser(f => false), main =>
      {
        // Keeps the full view's height, which restoring must bring back exactly.
        int height = main.Height;
        Get<Button>(main, "button5").PerformClick();
        Assert.False(Get<Panel>(main, "panel1").Visible);
        Assert.True(Get<Panel>(main, "panel7").Visible);
        Assert.True(main.TopMost);
        // In compact view the window shrinks so that its client area ends at the bottom of panel7.
        Assert.Equal(Get<Panel>(main, "panel7").Bottom, main.ClientSize.Height);
        Assert.Equal("Compact view", Get<Label>(main, "label3").Text);
        Get<Button>(main, "button5").PerformClick();
        Assert.True(Get<Panel>(main, "panel1").Visible);
        Assert.False(main.TopMost);
        Assert.Equal(height, main.Height);
      });
    }

    [Fact]
    public void InformationAboutAndSystemInformationBoxes()
    {
      List<string> shown = new List<string>();
      // With the first start already done, the only About box is the one opened from the menu, and
      // each box is recorded in the order the menu clicks open them.
      Settings.Default.FirstProgramStart = false;
      Func<Form, bool> start = Ui.OpenSimulatedLaser(f => false);
      Ui.RunProgram(f =>
      {
        // The device information box shows its text in its single TextBox; the three recorded
        // boxes are then closed with OK.
        if (f is DeviceInformationForm) shown.Add(Ui.AllControls(f).OfType<TextBox>().Single().Text);
        else if (f is AboutBox1) shown.Add("About");
        else if (f.Text == "System Information") shown.Add(Ui.Message(f));
        else return start(f);
        return Ui.Click(f, "OK");
      }, main =>
      {
        Menu(main, "deviceInformationMainMenu");
        Menu(main, "aboutToolStripMenuItem");
        Menu(main, "systemInformationMainMenu");
      });
      Assert.Contains("Serial number: SIM0001", shown[0]);
      Assert.Contains("Temperature range: 15 to 40 °C", shown[0]);
      Assert.Equal("About", shown[1]);
      Assert.Contains("NI-VISA runtime not installed.", shown[2]);
    }

    [Fact]
    public void CloseDeviceAsksToTurnOffAnEmittingLaser()
    {
      List<string> asked = new List<string>();
      SimulatedLaser laser = null;
      // Box clicks Cancel on the close question; when the script ends, the still-enabled laser
      // raises the window's own closing question, which OpenSimulatedLaser answers with Yes.
      Ui.RunProgram(Ui.OpenSimulatedLaser(Box("Closing device connection", "Cancel", asked)), main =>
      {
        laser = (SimulatedLaser)Laser(main);
        laser.Enabled = true;
        Menu(main, "closeDeviceToolStripMenuItem");
        Assert.True(laser.IsOpen);   // Cancel keeps it open
      });
      Assert.Single(asked);
      // Answering No still closes the connection without switching the laser off first; the window
      // shows no device afterwards.
      Ui.RunProgram(Ui.OpenSimulatedLaser(Box("Closing device connection", "No", asked)), main =>
      {
        laser = (SimulatedLaser)Laser(main);
        laser.Enabled = true;
        Menu(main, "closeDeviceToolStripMenuItem");
        Assert.Null(Laser(main));
        Assert.Equal("Light source not initialized.", Get<Label>(main, "InitStatusLabel").Text);
      });
      // One close question per run.
      Assert.Equal(2, asked.Count);
    }

    [Fact]
    public void ClosingWindowAsksToTurnOffAndCancelKeepsItOpen()
    {
      List<string> asked = new List<string>();
      string button = "Cancel";
      SimulatedLaser laser = null;
      // Box is built inside the lambda on each call, so it reads the current button; setting it to
      // Yes inside the script changes the answer to the second closing question.
      Ui.RunProgram(Ui.OpenSimulatedLaser(f => f.Text == "Closing Ltune" && Box("Closing Ltune", button, asked)(f)), main =>
      {
        laser = (SimulatedLaser)Laser(main);
        laser.Enabled = true;
        // Cancel keeps both the window and the emission; after the script, RunProgram closes the
        // window again, and Yes switches the laser off and closes it.
        main.Close();
        Assert.True(main.Visible);
        Assert.True(laser.Enabled);
        button = "Yes";
      });
      Assert.Equal(2, asked.Count);
      Assert.Contains("The laser is still switched on.", asked[0]);
      Assert.False(laser.Enabled);
      Assert.False(laser.IsOpen);
    }
  }
}
