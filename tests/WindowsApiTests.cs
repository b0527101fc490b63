/*
 * Exercises the Windows-facing helpers: IniFile reading and writing, DeviceNotification
 * registration and message decoding, DriveTools drive queries, and the main form's handling of a
 * device-removal message. The INI tests write through the class, compare the raw file lines, then
 * read the values back. The decoding test builds a notification buffer by hand with the local
 * struct, so no device needs to arrive. Environment and device-list settings made by a test are
 * cleared at its end so later tests start from an empty state.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using DeviceSupport;
using LaserControl;
using RgbDriverKit;
using ScienceKit;
using Xunit;

namespace Tests
{
  public class WindowsApiTests
  {
    [Fact]
    public void IniFileWritesAndReadsBackAsWindowsDoes()
    {
      string file = Path.Combine(Ui.NewTempDir(), "settings.ini");
      IniFile ini = new IniFile(file);
      ini.WriteString("Main", "Name", "laser one");
      ini.WriteInt("Main", "Count", -3);
      // 4000000000 is above int.MaxValue (2147483647), so it round-trips only through the unsigned
      // methods.
      ini.WriteUInt("Other", "Mask", 4000000000);
      ini.WriteFloat("Main", "Power", 2.5f);
      // Section and key match without regard to case: this overwrites Main/Name in place, keeping
      // its spelling and position, as the expected lines show.
      ini.WriteString("main", "name", "laser two");
      Assert.Equal(new[] { "[Main]", "Name=laser two", "Count=-3", "Power=2.5", "[Other]", "Mask=4000000000" }, File.ReadAllLines(file));
      Assert.Equal("laser two", ini.ReadString("Main", "Name", ""));
      Assert.Equal(-3, ini.ReadInt("Main", "Count", 0));
      Assert.Equal(4000000000u, ini.ReadUInt("Other", "Mask", 0));
      Assert.Equal(2.5f, ini.ReadFloat("Main", "Power", 0));
    }

    [Fact]
    public void IniFileReadRules()
    {
      string dir = Ui.NewTempDir();
      File.WriteAllLines(Path.Combine(dir, "parent.ini"), new[] { "[A]", "FromParent=7", "Key=parent" });
      // Child names parent.ini through [NestedIniFile] ParentFilename, resolved beside the child
      // file.
      File.WriteAllLines(Path.Combine(dir, "child.ini"), new[] { "; comment", "[NestedIniFile]", "ParentFilename=parent.ini",
        "[A]", "Key = first ; note", "Key=second", "Hex=0x1F", "Empty=" });
      IniFile ini = new IniFile(Path.Combine(dir, "child.ini"));
      // The spaces around the value and the trailing "; note" are dropped, and the first of two
      // Key lines wins.
      Assert.Equal("first", ini.ReadString("A", "Key", ""));
      // 0x1F is read as hex, giving 31.
      Assert.Equal(31, ini.ReadInt("A", "Hex", 0));
      Assert.Equal(31u, ini.ReadUInt("A", "Hex", 0));
      // A key present with an empty value returns "" rather than the default.
      Assert.Equal("", ini.ReadString("A", "Empty", "default"));
      Assert.Equal(7, ini.ReadInt("A", "FromParent", 0));
      Assert.Equal("none", ini.ReadString("B", "Key", "none"));
      // Own keys come in file order, with the duplicate listed once; parent keys follow only if
      // absent, so the parent's Key is not repeated.
      Assert.Equal(new[] { "Key", "Hex", "Empty", "FromParent" }, ini.GetKeysInSection("A"));
      // A file that does not exist yields the default.
      Assert.Equal(5, new IniFile(Path.Combine(dir, "missing.ini")).ReadInt("A", "Key", 5));
    }

    /// <summary>
    /// Count compared before and after registration to check that Dispose undoes it.
    /// </summary>
    [DllImport("user32.dll")]
    static extern int StandInRegisteredNotifications();

    /// <summary>
    /// Hand-built notification layout; the name is an inline buffer of 255 characters, so its
    /// marshaled size is fixed.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
    struct DEV_BROADCAST_DEVICEINTERFACE
    {
      /// <summary>
      /// Set from Marshal.SizeOf so it covers the whole name buffer.
      /// </summary>
      public int dbcc_size;
      public int dbcc_devicetype;
      public int dbcc_reserved;
      public Guid dbcc_classguid;
      [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 255)]
      public string dbcc_name;
    }

    [Fact]
    public void DeviceNotificationRegistersWithWindowAndUnregistersOnDispose()
    {
      using (Form form = new Form())
      {
        int before = StandInRegisteredNotifications();
        DeviceNotification notification = new DeviceNotification(form.Handle, Guid.NewGuid(), true);
        Assert.Equal(before + 1, StandInRegisteredNotifications());
        notification.Dispose();
        Assert.Equal(before, StandInRegisteredNotifications());
        // Assert.Throws needs the exact type Exception, not a subclass.
        Assert.Throws<Exception>(() => new DeviceNotification(IntPtr.Zero, Guid.Empty, true));
      }
    }

    [Fact]
    public void DeviceNotificationDecodesArrivalOfDeviceInterface()
    {
      Guid guid = Guid.NewGuid();
      DEV_BROADCAST_DEVICEINTERFACE arrival = new DEV_BROADCAST_DEVICEINTERFACE
      {
        dbcc_size = Marshal.SizeOf(typeof(DEV_BROADCAST_DEVICEINTERFACE)), dbcc_devicetype = 5, dbcc_classguid = guid, dbcc_name = @"\\?\usb#vid_0403&pid_6014#ML001234"
      };
      IntPtr buffer = Marshal.AllocHGlobal(arrival.dbcc_size);
      try
      {
        // fDeleteOld is false because the buffer is freshly allocated and holds nothing to
        // release.
        Marshal.StructureToPtr(arrival, buffer, false);
        Message m = Message.Create(IntPtr.Zero, DeviceNotification.WM_DEVICECHANGE, (IntPtr)DeviceNotification.DBT_DEVICEARRIVAL, buffer);
        Assert.Equal(guid, DeviceNotification.GetInterfaceClassGuid(m));
        Assert.Equal(@"\\?\usb#vid_0403&pid_6014#ML001234", DeviceNotification.GetDevicePath(m));
        Assert.Equal("DEVICEARRIVAL DEVTYP_DEVICEINTERFACE InterfaceClass=" + guid + @" Name=\\?\usb#vid_0403&pid_6014#ML001234", DeviceNotification.DebugString(m));
      }
      finally
      {
        // Freed even when an assertion fails.
        Marshal.FreeHGlobal(buffer);
      }
      // Event 7 carries no buffer, so the decoders return Guid.Empty and null.
      Message nodes = Message.Create(IntPtr.Zero, DeviceNotification.WM_DEVICECHANGE, (IntPtr)7, IntPtr.Zero);
      Assert.Equal(Guid.Empty, DeviceNotification.GetInterfaceClassGuid(nodes));
      Assert.Null(DeviceNotification.GetDevicePath(nodes));
      Assert.Equal("DEVNODES_CHANGED", DeviceNotification.DebugString(nodes));
      // Unrecognised codes print in decimal: 0x18 is 24.
      Assert.Equal("Device-change event 24", DeviceNotification.DebugString(Message.Create(IntPtr.Zero, 0x219, (IntPtr)0x18, IntPtr.Zero)));
    }

    [Fact]
    public void DriveToolsReadIdsEjectAndRefuseToFormatHere()
    {
      // Declares one volume on drive E, with vendor, product and serial separated by commas.
      Environment.SetEnvironmentVariable("VOLUME_STANDIN", "E,ACME,USB Stick,4C5300012345");
      try
      {
        string vendor, product, serial;
        Assert.True(DriveTools.GetScsiDeviceIDs('E', out vendor, out product, out serial));
        Assert.Equal(new[] { "ACME", "USB Stick", "4C5300012345" }, new[] { vendor, product, serial });
        Assert.True(DriveTools.EjectDrive('E'));
        // After ejecting, the same drive no longer reports IDs.
        Assert.False(DriveTools.GetScsiDeviceIDs('E', out vendor, out product, out serial));
        Assert.False(DriveTools.EjectDrive('Q'));
        Assert.False(DriveTools.GetScsiDeviceIDs('Q', out vendor, out product, out serial));
        // On failure the out values are empty strings, so their concatenation is "".
        Assert.Equal("", vendor + product + serial);
        string output;
        Exception ex = Assert.Throws<Exception>(() => DriveTools.FormatDriveFat('E', true, "LABEL", out output));
        Assert.Equal("Formatting is only supported for Windows NT and later.", ex.Message);
      }
      finally
      {
        // Cleared so the volume does not leak into other tests.
        Environment.SetEnvironmentVariable("VOLUME_STANDIN", null);
      }
    }

    static void RemovalMessage(MainForm main)
    {
      // Delivers the message straight to the form's window procedure with an empty payload.
      Ui.Call(main, "WndProc", Message.Create(main.Handle, 0x0219, (IntPtr)0x8004, IntPtr.Zero));
    }

    [Fact]
    public void RemovedLaserIsReportedAndTheDisplayReset()
    {
      Ui.FtdiDevices("ML001234,MiniLas 488,0x04036014,d2xx");
      Ui.ForgetDevice();
      Ui.RunProgram(Ui.OpenDevice(d => d is RgbLaser, f => false), main =>
      {
        Assert.IsType<RgbLaser>(Ui.Field<LightSource>(main, "laser"));
        // Detaching the listed device before the message is what makes the form treat its own
        // laser as removed.
        FtdiStandIn.Devices[0].Attached = false;
        RemovalMessage(main);
        Assert.Null(Ui.Field<LightSource>(main, "laser"));
        Assert.Equal("Light source was removed.", Ui.Field<Label>(main, "InitStatusLabel").Text);
        Assert.False(Ui.Field<System.Windows.Forms.Timer>(main, "laserUpdateTimer").Enabled);
      });
      // Resets the device list that the next test would otherwise see.
      Ui.FtdiDevices(null);
    }

    [Fact]
    public void RemovalOfAnotherDeviceChangesNothing()
    {
      Ui.ForgetDevice();
      Ui.RunProgram(Ui.OpenSimulatedLaser(f => false), main =>
      {
        LightSource laser = Ui.Field<LightSource>(main, "laser");
        RemovalMessage(main);
        // A simulated laser survives the message: same instance, status text unchanged.
        Assert.Same(laser, Ui.Field<LightSource>(main, "laser"));
        Assert.Equal("Simulated laser (s/n: SIM0001) initialized.", Ui.Field<Label>(main, "InitStatusLabel").Text);
      });
    }
  }
}
