// Stand-in for the driver kit's RgbLaser: the driver of the maker's lasers over FTDI D2XX (or
// WinUSB), speaking the text protocol that LinearizedLightBox, LaserSettings and
// MainForm.UpdateLegacyDevice show: "X?" answered "0 value", "X=v" answered "0", an error digit
// otherwise.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace RgbDriverKit
{
  public class RgbLaser : AdjustableLightSource, ITemperatureControlled
  {
    /// <summary>
    /// Serial number prefixes of the maker's laser families, as UpdateLegacyDevice gives them.
    /// </summary>
    private static readonly string[] serialPrefixes = { "NC", "NB", "ML", "MB", "LM", "LB" };
    private static readonly string[] errorTexts = { "laser head temperature too high", "laser head temperature too low",
      "temperature sensor cable broken", "temperature sensor shortened", "laser driver temperature too high",
      "TEC controller temperature too high", "laser current too high", "fatal internal error" };
    /// <summary>
    /// The texts of the reply error digits 1 to 8.
    /// </summary>
    private static readonly string[] replyErrors = { "Invalid command", "Parameter error", "Invalid value", "Invalid code",
      "Device locked", "Function not supported", "Communication time out", "Value not available" };

    private readonly string ftdiSerialNo;
    private readonly string devicePath;
    private CommunicationInterface port;
    private string modelID = "";
    private string lastcmd;
    private float minTemperature, maxTemperature, defaultTemperature;
    private LightSourceType type = LightSourceType.Laser;

    public static RgbLaser[] SearchDevices()
    {
      List<RgbLaser> lasers = new List<RgbLaser>();
      foreach (FtdiInterface.FT_DEVICE_LIST_INFO_NODE node in FtdiInterface.GetDevices())
        if ((node.ID >> 16) == 0x0403 && node.SerialNumber.Length > 2 && serialPrefixes.Contains(node.SerialNumber.Substring(0, 2)))
          lasers.Add(new RgbLaser(node.SerialNumber, node.Description, null));
      foreach (string path in FtdiWinUsbInterface.GetDevicePaths())
        lasers.Add(new RgbLaser(path.Substring(path.LastIndexOf('#') + 1), "Laser", path));
      return lasers.ToArray();
    }

    /// <summary>
    /// A null DevicePath opens the laser through D2XX by its FTDI serial number.
    /// </summary>
    public RgbLaser(string FtdiSerialNo, string ModelName, string DevicePath)
    {
      ftdiSerialNo = FtdiSerialNo;
      devicePath = DevicePath;
      modelName = ModelName;
      serialNo = FtdiSerialNo;
      portName = DevicePath ?? FtdiSerialNo;
    }

    public string FtdiSerialNo { get { return ftdiSerialNo; } }
    public string DevicePath { get { return devicePath; } }

    public override void Open()
    {
      Close();
      port = devicePath == null ? (CommunicationInterface)new FtdiInterface(ftdiSerialNo) : new FtdiWinUsbInterface(devicePath);
      port.BaudRate = 57600;
      port.Open();
      isOpen = true;
      try
      {
        try { WriteString("INIT", ""); }
        catch (DeviceCommunicationException) { throw new DeviceNotFoundException("Device does not respond."); }
        manufacturer = ReadString("DM");
        serialNo = ReadString("DS");
        modelName = ReadString("DT");
        modelID = ReadString("DI");
        maxOutputPower = ReadFloat("LP");
        defaultTemperature = ReadFloat("TD");
        minTemperature = ReadFloat("LTN");
        maxTemperature = ReadFloat("LTP");
        type = ReadString("DF").Contains("F") ? LightSourceType.FiberCoupled : LightSourceType.Laser;
        int modes = ReadInt("MA");
        for (int i = 0; i < modulationModeAvailable.Length; i++) modulationModeAvailable[i] = (modes & (1 << i)) != 0;
      }
      catch
      {
        Close();
        throw;
      }
    }

    public override void Close()
    {
      if (!isOpen) return;
      try { port.WriteLine("BYE"); } catch { }
      try { port.Close(); } catch { }
      isOpen = false;
    }

    public override bool CheckDeviceRemoved()
    {
      if (!isOpen || port.IsOpen) return false;
      isOpen = false;
      return true;
    }

    public override bool IsSameDeviceAs(Device OtherDevice)
    {
      if (OtherDevice == null) throw new NullReferenceException();
      return (OtherDevice is RgbLaser) && (OtherDevice as RgbLaser).FtdiSerialNo == FtdiSerialNo;
    }

    public override bool Enabled
    {
      get { return ReadInt("O") == 1; }
      set { WriteString("O", value ? "1" : "0"); OnEnabledChanged(); }
    }

    /// <summary>
    /// Status bits: 0x01 key switch locked, 0x02 interlock open, 0x08 error (details in E).
    /// </summary>
    public override LightSourceStatusFlags Status
    {
      get
      {
        int s = ReadInt("S");
        LightSourceStatusFlags flags = LightSourceStatusFlags.NONE;
        if (!Enabled) flags |= LightSourceStatusFlags.Off;
        if ((s & 0x01) != 0) flags |= LightSourceStatusFlags.KEYLOCK;
        if ((s & 0x02) != 0) flags |= LightSourceStatusFlags.INTERLOCK;
        if ((s & 0x08) != 0) flags |= LightSourceStatusFlags.ERROR;
        return flags;
      }
    }

    public override LightSourceType Type { get { return type; } }

    public override TimeSpan TotalOperatingTime
    {
      get
      {
        string[] hm = ReadString("R").Split(':');
        return new TimeSpan(int.Parse(hm[0], CultureInfo.InvariantCulture), int.Parse(hm[1], CultureInfo.InvariantCulture), 0);
      }
    }

    /// <summary>
    /// In mW.
    /// </summary>
    public override float OutputPower
    {
      get { return ReadFloat("P"); }
      set
      {
        if (value < 0 || value > maxOutputPower) throw new ArgumentException("Output power out of range.");
        WriteString("P", value.ToString("0.000", CultureInfo.InvariantCulture));
        OnOutputPowerChanged();
      }
    }

    public override ModulationModes ModulationMode
    {
      get { return (ModulationModes)ReadInt("M"); }
      set
      {
        if (!ModulationModeAvailable(value)) throw new ArgumentException("This device does not support this modulation mode.");
        WriteString("M", ((int)value).ToString(CultureInfo.InvariantCulture));
      }
    }

    public event EventHandler TargetTemperatureChanged;

    public float ActualTemperature { get { return ReadFloat("T"); } }
    public bool CanSetTargetTemperature { get { return true; } }
    public float TargetTemperature
    {
      get { return ReadFloat("TT"); }
      set
      {
        WriteString("TT", value.ToString("0.00", CultureInfo.InvariantCulture));
        if (TargetTemperatureChanged != null) TargetTemperatureChanged(this, EventArgs.Empty);
      }
    }
    public float MinTemperature { get { return minTemperature; } }
    public float MaxTemperature { get { return maxTemperature; } }
    public float DefaultTemperature { get { return defaultTemperature; } }
    public bool TargetTemperatureReached { get { return Math.Abs(ActualTemperature - TargetTemperature) < 0.5f; } }

    public string SoftwareVersion { get { return ReadString("DO"); } }
    public string ModelID { get { return modelID; } }

    /// <summary>
    /// The texts of the bits set in the error register E, comma separated; "" without error.
    /// </summary>
    public string OperationErrorString
    {
      get
      {
        int err = ReadInt("E");
        return string.Join(", ", errorTexts.Where((text, bit) => (err & (1 << bit)) != 0));
      }
    }

    /// <summary>
    /// Starts the LPC ISP bootloader for a firmware update. The connection is closed afterwards.
    /// </summary>
    public void StartIspBootloader(string password)
    {
      WriteString("UPDATE", password);
      port.Purge();
      port.Close();
      isOpen = false;
    }

    private float ReadFloat(string command)
    {
      return float.Parse(ReadString(command), CultureInfo.InvariantCulture);
    }

    private int ReadInt(string command)
    {
      string s = ReadString(command);
      return s.StartsWith("0x", StringComparison.Ordinal) ? Convert.ToInt32(s, 16) : int.Parse(s, CultureInfo.InvariantCulture);
    }

    public string ReadString(string command)
    {
      if (!isOpen) throw new InvalidOperationException("Device connection is closed.");
      lastcmd = command + "?";
      port.WriteLine(lastcmd);
      return ReadReply();
    }

    /// <summary>
    /// An empty value sends the bare command, as INIT needs.
    /// </summary>
    public void WriteString(string command, string value)
    {
      if (!isOpen) throw new InvalidOperationException("Device connection is closed.");
      lastcmd = string.IsNullOrEmpty(value) ? command : command + "=" + value;
      port.WriteLine(lastcmd);
      string reply = ReadReply();
      if (reply != "") throw new DeviceCommunicationException("Unexpected reply from device: '" + reply + "'");
    }

    /// <summary>
    /// "0" or "0 value" is success; digits 1 to 8 are the device's error codes.
    /// </summary>
    private string ReadReply()
    {
      string reply = port.ReadLine();
      if (reply == "") throw new DeviceCommunicationException("No reply from device.");
      if (reply[0] == '0') return reply.Length > 2 ? reply.Substring(2) : "";
      int code = reply[0] - '1';
      if (code < 0 || code >= replyErrors.Length) throw new DeviceCommunicationException("Unknown error '" + reply[0] + "' when sending command '" + lastcmd + "'");
      if (code == 6) throw new DeviceCommunicationException(replyErrors[code] + " when sending command '" + lastcmd + "'");
      throw new InvalidOperationException(replyErrors[code] + " when sending command '" + lastcmd + "'");
    }
  }
}
