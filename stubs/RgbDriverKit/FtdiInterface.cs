// Stand-in for the driver kit's communication interfaces: FTDI D2XX (FtdiInterface) and WinUSB
// (FtdiWinUsbInterface). No FTDI driver or device exists here; both talk to the FTDI device
// stand-ins of FtdiStandIn.cs.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace RgbDriverKit
{
  /// <summary>
  /// A line-based link to one device. ReadLine gives "" when no reply comes (a time-out).
  /// </summary>
  public abstract class CommunicationInterface
  {
    protected FtdiStandIn device;
    private int session;

    public int BaudRate { get; set; }

    protected abstract FtdiStandIn FindDevice();

    public virtual void Open()
    {
      device = FindDevice();
      if (device == null || !device.Attached) throw new DeviceNotFoundException("Device not found.");
      session = device.Open();
    }

    public virtual void Close()
    {
      if (IsOpen) device.Close();
      session = 0;
    }

    /// <summary>
    /// False once the device has been unplugged.
    /// </summary>
    public bool IsOpen { get { return session != 0 && device.IsOpen && device.Session == session; } }

    private FtdiStandIn Link
    {
      get
      {
        if (session != 0 && !device.Attached) throw new DeviceCommunicationException("Device was removed.");
        if (!IsOpen) throw new DeviceCommunicationException("Port is not open.");
        return device;
      }
    }

    public void WriteLine(string line) { Link.ReceiveLine(line); }
    public string ReadLine() { return Link.SendLine(); }
    public void Write(byte[] data, int count) { Link.ReceiveBytes(data, count); }
    public void Purge() { Link.Purge(); }
  }

  public class FtdiInterface : CommunicationInterface
  {
    private readonly string serialNumber;

    public class FT_DEVICE_LIST_INFO_NODE
    {
      /// <summary>
      /// Vendor ID in the upper 16 bits, product ID in the lower 16 bits.
      /// </summary>
      public uint ID;
      public string SerialNumber;
      public string Description;
    }

    public class FT_PROGRAM_DATA
    {
      public ushort VendorId = 0x0403;
      public ushort ProductId = 0x6001;
      public string Manufacturer = "FTDI";
      public string ManufacturerId = "FT";
      public string Description = "USB <-> Serial Converter";
      public string SerialNumber = "";
      public ushort MaxPower = 90;
      public byte SelfPowered, PnP = 1, SerNumEnableR = 1;
      public byte EndpointSize = 64;
      public byte Cbus0, Cbus1, Cbus3, Cbus4;
    }

    public FtdiInterface(string SerialNumber)
    {
      serialNumber = SerialNumber;
    }

    /// <summary>
    /// The attached devices the D2XX driver sees: all but those attached through WinUSB.
    /// </summary>
    public static FT_DEVICE_LIST_INFO_NODE[] GetDevices()
    {
      return FtdiStandIn.Devices.Where(d => d.Attached && !d.WinUsb)
        .Select(d => new FT_DEVICE_LIST_INFO_NODE { ID = d.ID, SerialNumber = d.SerialNumber, Description = d.Description }).ToArray();
    }

    protected override FtdiStandIn FindDevice()
    {
      return FtdiStandIn.Devices.FirstOrDefault(d => !d.WinUsb && d.SerialNumber == serialNumber);
    }

    public FT_PROGRAM_DATA NewEepromData()
    {
      return new FT_PROGRAM_DATA();
    }

    public void WriteEeprom(FT_PROGRAM_DATA Data)
    {
      if (!IsOpen) throw new DeviceCommunicationException("Port is not open.");
      device.Eeprom = Data;
    }

    /// <summary>
    /// Makes the device re-enumerate, so that a newly written EEPROM takes effect, and closes the
    /// port.
    /// </summary>
    public void DisconnectReconnectClose()
    {
      FtdiStandIn d = device;
      Close();
      d.Reenumerate();
    }
  }

  public class FtdiWinUsbInterface : CommunicationInterface
  {
    private readonly string devicePath;

    public FtdiWinUsbInterface(string DevicePath)
    {
      devicePath = DevicePath;
    }

    public bool SoftwareFlowControl { get; set; }

    /// <summary>
    /// The device paths of the attached devices that WinUSB serves.
    /// </summary>
    public static string[] GetDevicePaths()
    {
      return FtdiStandIn.Devices.Where(d => d.Attached && d.WinUsb).Select(d => d.DevicePath).ToArray();
    }

    protected override FtdiStandIn FindDevice()
    {
      return FtdiStandIn.Devices.FirstOrDefault(d => d.WinUsb && d.DevicePath == devicePath);
    }

    public void PurgeQuickly()
    {
      Purge();
    }
  }
}
