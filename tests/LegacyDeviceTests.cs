using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using LaserControl;
using RgbDriverKit;
using Xunit;

namespace Tests
{
  /// <summary>
  /// Device > Search For Older Device on FTDI stand-ins with factory settings.
  /// </summary>
  public class LegacyDeviceTests : IDisposable
  {
    /// <summary>
    /// An adapter with factory settings. Its extra fields carry the manufacturer, the ID (DI), the
    /// serial digits (DS) and the model name (DT) that the search looks for.
    /// </summary>
    const string Old = "A1B2C3,FT232R USB UART,0x04036001,d2xx,DM=FenveTro GmbH,DI=ID0103,DS=1234,DT=MINILAS HIRES 488";

    public void Dispose()
    {
      Ui.FtdiDevices(null);
    }

    /// <summary>
    /// Runs the menu item with the given devices; each box is answered with the button its
    /// caption maps to and recorded as "caption: message". Gives the device that was opened next.
    /// </summary>
    static LightSource Search(string devices, Dictionary<string, string> buttons, List<string> boxes, string held = null)
    {
      Ui.FtdiDevices(devices);
      // The held adapter is opened here and never closed, so the search finds it already in use.
      if (held != null) new FtdiInterface(held).Open();   // by another program
      Ui.ForgetDevice();
      LightSource opened = null;
      bool started = false;
      // The device filter accepts a SimulatedLaser until the main-window callback sets started,
      // and after that only an RgbLaser.
      Ui.RunProgram(Ui.OpenDevice(d => started ? d is RgbLaser : d is SimulatedLaser, f =>
      {
        // Only boxes whose caption is in the table are answered and recorded; the handler returns
        // false for any other box.
        if (!buttons.ContainsKey(f.Text)) return false;
        boxes.Add(f.Text + ": " + Ui.Message(f));
        // The mapped button is clicked if the box has one, ignoring & mnemonic marks; otherwise
        // the box is answered with OK.
        bool question = Ui.AllControls(f).OfType<Button>().Any(b => b.Text.Replace("&", "") == buttons[f.Text]);
        return Ui.Click(f, question ? buttons[f.Text] : "OK");
      }), main =>
      {
        started = true;
        Ui.Field<ToolStripMenuItem>(main, "searchForOlderDeviceMainMenu").PerformClick();
        opened = Ui.Field<LightSource>(main, "laser");
        Assert.True(opened == null || opened.IsOpen);
      });
      return opened;
    }

    /// <summary>
    /// Accepts every question: update the settings and truncate a description that is too long.
    /// </summary>
    static readonly Dictionary<string, string> Yes = new Dictionary<string, string>
    {
      { "Update device interface settings", "Yes" }, { "Product description is too long", "Yes" },
      { "Search for older device", "OK" }, { "Cannot update device interface settings", "OK" }
    };

    [Fact]
    public void OldLaserIsFoundRewrittenAndThenOpens()
    {
      List<string> boxes = new List<string>();
      LightSource opened = Search(Old, Yes, boxes);
      FtdiStandIn device = FtdiStandIn.Devices[0];
      FtdiInterface.FT_PROGRAM_DATA e = device.Eeprom;
      Assert.Equal(new object[] { "RalbeTec", "ML", "MiniLas HR 488", "ML001234", (ushort)0x0403, (ushort)0x6001 },
        new object[] { e.Manufacturer, e.ManufacturerId, e.Description, e.SerialNumber, e.VendorId, e.ProductId });
      // The rewritten EEPROM has a max power of 500, bus power, and fixed endpoint and CBUS
      // settings.
      Assert.Equal(new[] { 500, 0, 1, 1, 64, 3, 2, 1, 5 }, new int[] { e.MaxPower, e.SelfPowered, e.PnP, e.SerNumEnableR, e.EndpointSize, e.Cbus0, e.Cbus1, e.Cbus3, e.Cbus4 });
      Assert.Contains("Manufacturer: FenveTro GmbH" + Environment.NewLine + "Model name: MINILAS HIRES 488" + Environment.NewLine + "Serial number: 1234", boxes[0]);
      Assert.StartsWith("Update device interface settings: Device MiniLas HR 488 (s/n: 001234) updated successfully.", boxes[1]);
      // The serial number is the ManufacturerId "ML" followed by the serial digits padded to six
      // places: 1234 becomes ML001234.
      Assert.Equal("ML001234", device.SerialNumber);
      Assert.Equal("ML001234", Assert.IsType<RgbLaser>(opened).FtdiSerialNo);
      boxes.Clear();   // an adapter held by another program and a silent one come first
      // The old adapter comes third, behind a held adapter and a silent one, and is still
      // rewritten.
      Search("X1,FT232R USB UART,0x04036001,d2xx;X2,FT232R USB UART,0x04036001,d2xx,SYNC=READY;" + Old, Yes, boxes, "X1");
      Assert.Equal("ML001234", FtdiStandIn.Devices[2].SerialNumber);
    }

    [Fact]
    public void NothingIsWrittenForOtherDevicesOrAnswers()
    {
      // None of these lists has a matching old device: an empty list, the same adapter with
      // SYNC=READY, another maker, another ID and another USB description.
      foreach (string devices in new[] { "", Old + ",SYNC=READY", Old.Replace("FenveTro GmbH", "Other GmbH"), Old.Replace("ID0103", "ID0999"),
                                         Old.Replace("FT232R USB UART", "LightBox") })
      {
        List<string> boxes = new List<string>();
        Search(devices, Yes, boxes);
        Assert.Equal(new[] { "Search for older device: No older laser found. Please make sure your device is connected. You may need to wait a few seconds for the driver to be installed." }, boxes);
        Assert.True(FtdiStandIn.Devices.All(d => d.Eeprom == null));
      }
      List<string> declined = new List<string>();
      // Answering No to the update writes nothing, records one box and leaves the adapter closed.
      Search(Old, new Dictionary<string, string> { { "Update device interface settings", "No" } }, declined);
      Assert.Single(declined);
      Assert.Null(FtdiStandIn.Devices[0].Eeprom);
      Assert.False(FtdiStandIn.Devices[0].IsOpen);
    }

    [Fact]
    public void TooLongDescriptionIsTruncatedOrAborts()
    {
      string longName = Old.Replace("MINILAS HIRES 488", "LAMBDA BEAM FIBER COUPLED 488 NM LORES VERSION");
      List<string> boxes = new List<string>();
      // Declining to truncate aborts the update, and nothing is written.
      Search(longName, new Dictionary<string, string>(Yes) { ["Product description is too long"] = "No" }, boxes);
      Assert.Equal("Cannot update device interface settings: Product description is too long", boxes.Last());
      Assert.Null(FtdiStandIn.Devices[0].Eeprom);
      boxes.Clear();
      Search(longName, Yes, boxes);
      Assert.Equal("Lambda Beam Fiber COUPLED 488 ", FtdiStandIn.Devices[0].Eeprom.Description);
      // The limit covers the description, manufacturer and serial together: 30 + 8 + 8 = 46
      // characters.
      Assert.Equal(46, FtdiStandIn.Devices[0].Eeprom.Description.Length + "RalbeTec".Length + "ML001234".Length);
    }
  }
}
