using System;
using System.Collections.Generic;
using System.Windows.Forms;
using LaserControl;
using LaserControl.Properties;
using RgbDriverKit;
using Xunit;

namespace Tests
{
  public class MainFormTests
  {
    [Fact]
    public void ProgramStartShowsMainWindowWithSimulatedLaserOffered()
    {
      Settings.Default.FirstProgramStart = true;
      List<string> boxes = new List<string>();
      Ui.RunProgram(Ui.OpenSimulatedLaser(f => { boxes.Add(f.Text); return false; }), main =>
      {
        Assert.Equal("Ltune", main.Text);
        Assert.True(main.Visible);
        Assert.IsType<SimulatedLaser>(Ui.Field<LightSource>(main, "laser"));
        Assert.Equal("Simulated laser (s/n: SIM0001) initialized.", Ui.Field<Label>(main, "InitStatusLabel").Text);
      });
      Assert.Empty(boxes);
      Assert.False(Settings.Default.FirstProgramStart);
    }
  }
}
