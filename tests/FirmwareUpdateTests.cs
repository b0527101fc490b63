/*
 * Tests firmware updates of the laser, both through the program's wizard and directly through the
 * bootloader class, on devices described by Ui.FtdiDevices. Update opens the program on the laser,
 * clicks the wizard's buttons from a queued action, and returns the wizard's log together with the
 * laser the main window holds afterwards. Other tests put the device into its bootloader and drive
 * block writes and error replies by hand. Dispose clears the device list after every test.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using DeviceSupport;
using LaserControl;
using RgbDriverKit;
using Xunit;

namespace Tests
{
  /// <summary>
  /// Device > Firmware Update on the FTDI device stand-in.
  /// </summary>
  public class FirmwareUpdateTests : IDisposable
  {
    public void Dispose()
    {
      Ui.FtdiDevices(null);
    }

    /// <summary>
    /// Opens the laser, runs the wizard from the menu and clicks Update; gives the wizard's log and
    /// the laser the main window uses afterwards.
    /// </summary>
    static string Update(string device, out LightSource after)
    {
      Ui.FtdiDevices(device);
      Ui.ForgetDevice();
      string log = null;
      LightSource used = null;
      // Only the wizard is handled; any other box is left to the program.
      Ui.RunProgram(Ui.OpenDevice(d => d is RgbLaser, f =>
      {
        if (!(f is DeviceUpdateWizard)) return false;
        // Queued so the clicks happen once the wizard is shown; the wizard's only text box is read
        // between the two clicks to capture the update log.
        f.BeginInvoke(new Action(() =>
        {
          Ui.Click(f, "Update");
          log = Ui.AllControls(f).OfType<TextBox>().Single().Text;
          Ui.Click(f, "Close");
        }));
        return true;
      }), main =>
      {
        ToolStripMenuItem menu = Ui.Field<ToolStripMenuItem>(main, "firmwareUpdateMainMenu");
        Assert.True(menu.Enabled);   // 1.0.0 is older than the bundled MiniLas firmware
        menu.PerformClick();
        // Read after the menu click, so this is the laser the main window holds once the click has
        // been handled.
        used = Ui.Field<LightSource>(main, "laser");
        Assert.True(used.IsOpen);
      });
      after = used;
      return log;
    }

    static byte[] Image
    {
      // Read from the firmware folder beside the test binaries each time the property is used.
      get { return File.ReadAllBytes(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "firmware", "MiniLas.bin")); }
    }

    [Fact]
    public void FirmwareIsWrittenThroughD2xxAndTheLaserOpensAgain()
    {
      LightSource after;
      string log = Update("ML001234,MiniLas 488,0x04036014,d2xx", out after);
      // Flash is compared only over the image's length; the log must also contain the update
      // command with value 1 and the command sent afterwards.
      FtdiStandIn device = FtdiStandIn.Devices[0];
      Assert.Contains("Firmware update finished.", log);
      Assert.Equal(Image, device.Flash.Take(Image.Length));
      Assert.False(device.InBootloader);
      Assert.Contains("UPDATE=1", device.Log);
      Assert.Contains("G 0 T", device.Log);
      // After the update the main window holds a laser with the same serial, so the device was
      // found and opened again.
      Assert.Equal("ML001234", Assert.IsType<RgbLaser>(after).FtdiSerialNo);
    }

    [Fact]
    public void FirmwareIsWrittenThroughWinUsb()
    {
      LightSource after;
      string log = Update("ML005678,MiniLas 488,0x04036014,winusb", out after);
      Assert.Contains("Firmware update finished.", log);
      Assert.Equal(Image, FtdiStandIn.Devices[0].Flash.Take(Image.Length));
      // Over winusb the reopened laser is matched by its device path.
      Assert.Equal(FtdiStandIn.Devices[0].DevicePath, ((RgbLaser)after).DevicePath);
    }

    [Fact]
    public void WizardOffersTheUpdateOnlyForOlderFirmwareUnlessShiftIsHeld()
    {
      // The device reports the bundled firmware's own version, so its firmware is not older.
      Ui.FtdiDevices("ML001234,MiniLas 488,0x04036014,d2xx,DO=" + DeviceUpdateWizard.MiniLasEmbeddedFirmwareVersion);
      RgbLaser laser = RgbLaser.SearchDevices().Single();
      laser.Open();
      // With false, the Update button is disabled for an equal version; with true, it is enabled
      // and the wizard works on the laser it was given.
      using (DeviceUpdateWizard wizard = new DeviceUpdateWizard(laser, false))
        Assert.False(Ui.AllControls(wizard).OfType<Button>().Single(b => b.Text == "Update").Enabled);
      using (DeviceUpdateWizard wizard = new DeviceUpdateWizard(laser, true))
      {
        Assert.True(Ui.AllControls(wizard).OfType<Button>().Single(b => b.Text == "Update").Enabled);
        Assert.Same(laser, wizard.Device);
      }
      laser.Close();
    }

    /// <summary>
    /// A device of the stand-in, put into its ISP bootloader.
    /// </summary>
    static FtdiStandIn InBootloader()
    {
      Ui.FtdiDevices("ML001234,MiniLas 488,0x04036014,d2xx");
      RgbLaser laser = RgbLaser.SearchDevices().Single();
      laser.Open();
      // Puts the device into its bootloader; the string passed becomes the UPDATE= value in the
      // device log.
      laser.StartIspBootloader("1");
      return FtdiStandIn.Devices[0];
    }

    [Fact]
    public void BootloaderWritesAnImageAndPadsItsLastBlock()
    {
      // 2500 = 2 × 1024 + 452, so the third 1 kB block is 572 bytes short; adding i/256 keeps each
      // 256-byte run different from the others.
      byte[] image = new byte[2500];   // two whole blocks of 1 kB and a short one
      for (int i = 0; i < image.Length; i++) image[i] = (byte)(i * 7 + i / 256);
      FtdiStandIn device = InBootloader();
      LPCBootLoaderD2XX boot = new LPCBootLoaderD2XX("ML001234");
      boot.Open();
      boot.ProgramFlash(image, null);
      boot.Close();
      Assert.Equal(image, device.Flash.Take(image.Length));
      // The 3 × 1024 − 2500 = 572 bytes after the image must read 0xff.
      Assert.Equal(Enumerable.Repeat((byte)0xff, 3 * 1024 - image.Length), device.Flash.Skip(image.Length).Take(3 * 1024 - image.Length));
      Assert.False(device.InBootloader);
    }

    [Fact]
    public void BootloaderErrorPaths()
    {
      Ui.FtdiDevices("ML001234,MiniLas 488,0x04036014,d2xx");
      LPCBootLoaderD2XX boot = new LPCBootLoaderD2XX("ML001234");
      Assert.Equal("Wrong reply to '?': 'SYNCHRONIZE'", Assert.Throws<Exception>(() => boot.Open()).Message);   // not in the bootloader
      boot.Close();
      Ui.FtdiDevices("ML001234,MiniLas 488,0x04036014,d2xx,SYNC=Synchronized");   // firmware that answers "?" like the bootloader
      Assert.Equal("Wrong echo to 'Synchronized': '0'", Assert.Throws<Exception>(() => boot.Open()).Message);
      boot.Close();

      FtdiStandIn device = InBootloader();
      boot = new LPCBootLoaderD2XX("ML001234");
      boot.Open();
      Assert.True(boot.IsOpen);
      // An error reply names its code and the command that caused it.
      Assert.Equal("ISP bootloader error '4' when sending command 'U 1'", Assert.Throws<Exception>(() => boot.WriteStringBootloader("U 1")).Message);
      boot.WriteStringBootloader("W 268435968 4");
      // The device fails the next three checksums: the third failure makes SendDataBootloader give
      // up with this message, and the following send succeeds.
      device.ChecksumFailures = 3;
      Assert.Equal("Data checksum failed three times", Assert.Throws<InvalidOperationException>(() => boot.SendDataBootloader(new byte[] { 1, 2, 3, 4 }, 10)).Message);
      boot.SendDataBootloader(new byte[] { 1, 2, 3, 4 }, 10);
      // No block is expected now, so the checksum line is echoed as a command.
      Assert.Equal("Unexpected reply from device '10' to data checksum", Assert.Throws<Exception>(() => boot.SendDataBootloader(new byte[] { 1 }, 10)).Message);
      boot.Close();
      Assert.False(boot.IsOpen);
    }
  }
}
