// Stand-in for the FTDI-attached devices themselves (lasers, light boxes, factory-fresh legacy
// lasers). The devices are listed in the environment variable FTDI_STANDIN, entries separated by
// ';', fields by ',':
//   serial number, description, VID/PID (as 0x04036014), d2xx or winusb[, REGISTER=value ...]
// e.g. FTDI_STANDIN="ML001234,MiniLas 488,0x04036014,d2xx,DI=ID0103". Unset: no devices.
// Each device plays its firmware from its own state: the text protocol (X? reads register X as
// "0 value", X=v writes it and answers "0"; a register holding "!d" answers error digit d, an
// unknown one "1"), the legacy "?"/"SYNCHRONIZE" handshake (its reply to "?" is register SYNC),
// its USB EEPROM, and after UPDATE= the LPC ISP bootloader with its RAM and flash.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace RgbDriverKit
{
  public class FtdiStandIn
  {
    private static List<FtdiStandIn> devices;

    /// <summary>
    /// Read from FTDI_STANDIN on first use; Reload reads it again.
    /// </summary>
    public static List<FtdiStandIn> Devices
    {
      get { if (devices == null) Reload(); return devices; }
    }

    public static void Reload()
    {
      devices = new List<FtdiStandIn>();
      string spec = Environment.GetEnvironmentVariable("FTDI_STANDIN");
      if (string.IsNullOrEmpty(spec)) return;
      foreach (string entry in spec.Split(';'))
      {
        string[] f = entry.Split(',').Select(s => s.Trim()).ToArray();
        if (f.Length < 4) continue;
        FtdiStandIn d = new FtdiStandIn(f[0], f[1], Convert.ToUInt32(f[2], 16), f[3].ToLowerInvariant() == "winusb");
        for (int i = 4; i < f.Length; i++)
        {
          int eq = f[i].IndexOf('=');
          if (eq > 0) d.Registers[f[i].Substring(0, eq)] = f[i].Substring(eq + 1);
        }
        devices.Add(d);
      }
    }

    public string SerialNumber { get; private set; }
    public string Description { get; private set; }
    public uint ID { get; private set; }
    public bool WinUsb { get; private set; }
    private bool attached = true;
    /// <summary>
    /// False once unplugged, which ends the open session.
    /// </summary>
    public bool Attached
    {
      get { return attached; }
      set { attached = value; if (!value) IsOpen = false; }
    }
    public bool IsOpen { get; private set; }
    /// <summary>
    /// Counts the sessions, so that a handle from before an unplugging stays closed.
    /// </summary>
    internal int Session { get; private set; }
    public Dictionary<string, string> Registers = new Dictionary<string, string>();
    /// <summary>
    /// Every line received, in order.
    /// </summary>
    public List<string> Log = new List<string>();
    /// <summary>
    /// Null until an EEPROM is written.
    /// </summary>
    public FtdiInterface.FT_PROGRAM_DATA Eeprom;
    public bool InBootloader { get; private set; }
    public byte[] Flash = Enumerable.Repeat((byte)0xff, 0x80000).ToArray();
    private readonly byte[] ram = new byte[0x8000];
    private const uint RamBase = 0x10000000;
    /// <summary>
    /// The next this many data blocks are answered RESEND, as after a transmission error.
    /// </summary>
    public int ChecksumFailures;

    private readonly Queue<string> output = new Queue<string>();
    private int ispState;                 // 0: waits for "?", 1: for "Synchronized", 2: for the frequency, 3: commands
    private uint writeAddress;
    private int dataRemaining, blockStart, blockLength;
    private bool unlocked, prepared;

    public FtdiStandIn(string serialNumber, string description, uint id, bool winUsb)
    {
      SerialNumber = serialNumber;
      Description = description;
      ID = id;
      WinUsb = winUsb;
      string digits = new string(serialNumber.SkipWhile(c => !char.IsDigit(c)).ToArray()).TrimStart('0');
      foreach (var r in new[] {
        "DM=RalbeTec", "DT=" + description, "DS=" + (digits == "" ? "0" : digits), "DI=ID0103", "DO=1.0.0", "DH=1.0",
        "DN=", "DF=A", "DW=488", "LP=50", "P=0", "O=0", "M=0", "MA=0x3F", "S=0", "E=0", "R=0:00",
        "T=25.0", "TT=25.0", "TD=25.0", "LTN=15.0", "LTP=40.0", "SYNC=SYNCHRONIZE" })
        Registers[r.Substring(0, r.IndexOf('='))] = r.Substring(r.IndexOf('=') + 1);
    }

    public string DevicePath
    {
      get { return @"\\?\usb#vid_" + (ID >> 16).ToString("x4") + "&pid_" + (ID & 0xffff).ToString("x4") + "#" + SerialNumber; }
    }

    internal int Open()
    {
      if (IsOpen) throw new DeviceCommunicationException("Device is in use by another program.");
      IsOpen = true;
      output.Clear();
      return ++Session;
    }

    internal void Close()
    {
      IsOpen = false;
    }

    /// <summary>
    /// Lists the device anew from its EEPROM, as after unplugging and plugging it in.
    /// </summary>
    internal void Reenumerate()
    {
      if (Eeprom == null) return;
      SerialNumber = Eeprom.SerialNumber;
      Description = Eeprom.Description;
      ID = ((uint)Eeprom.VendorId << 16) | Eeprom.ProductId;
    }

    internal void Purge()
    {
      output.Clear();
    }

    internal string SendLine()
    {
      return output.Count > 0 ? output.Dequeue() : "";
    }

    internal void ReceiveLine(string line)
    {
      Log.Add(line);
      if (InBootloader) IspLine(line); else FirmwareLine(line);
    }

    private void FirmwareLine(string line)
    {
      if (line == "?") { output.Enqueue(Registers["SYNC"]); return; }
      if (line == "SYNCHRONIZE") { output.Enqueue("OK"); return; }
      if (line == "BYE" || line == "") return;
      if (line == "INIT") { output.Enqueue("0"); return; }
      if (line.StartsWith("UPDATE=", StringComparison.Ordinal))
      {
        output.Enqueue("0");
        InBootloader = true;
        ispState = 0;
        unlocked = prepared = false;
        return;
      }
      if (line.EndsWith("?", StringComparison.Ordinal))
      {
        string value;
        if (!Registers.TryGetValue(line.Substring(0, line.Length - 1), out value)) output.Enqueue("1");
        else if (value.StartsWith("!", StringComparison.Ordinal)) output.Enqueue(value.Substring(1));
        else output.Enqueue("0 " + value);
        return;
      }
      int eq = line.IndexOf('=');
      string name = eq < 0 ? line : line.Substring(0, eq);
      Registers[name] = eq < 0 ? "" : line.Substring(eq + 1);
      if (name == "TT") Registers["T"] = Registers["TT"];
      output.Enqueue("0");
    }

    private void IspLine(string line)
    {
      if (blockLength > 0)
      {
        // the checksum line after a data block
        int sum = 0;
        for (int i = 0; i < blockLength; i++) sum += ram[blockStart + i];
        if (ChecksumFailures > 0 || line != sum.ToString(CultureInfo.InvariantCulture))
        {
          if (ChecksumFailures > 0) ChecksumFailures--;
          dataRemaining += blockLength;
          writeAddress -= (uint)blockLength;
          blockLength = 0;
          output.Enqueue("RESEND");
        }
        else
        {
          blockLength = 0;
          output.Enqueue("OK");
        }
        return;
      }
      switch (ispState)
      {
        case 0:
          if (line == "?") { output.Enqueue("Synchronized"); ispState = 1; }
          return;
        case 1:
          output.Enqueue(line);
          if (line == "Synchronized") { output.Enqueue("OK"); ispState = 2; }
          return;
        case 2:
          output.Enqueue(line);
          output.Enqueue("OK");
          ispState = 3;
          return;
      }
      string[] a = line.Split(' ');
      output.Enqueue(line);   // echo
      try
      {
        uint[] n = a.Skip(1).Select(s => uint.Parse(s == "T" || s == "A" ? "0" : s, CultureInfo.InvariantCulture)).ToArray();
        switch (a[0])
        {
          case "U": unlocked = n[0] == 23130; output.Enqueue(unlocked ? "0" : "4"); break;   // 4: invalid code
          case "P": prepared = true; output.Enqueue("0"); break;
          case "E":
            if (!TakePrepare()) break;
            for (uint s = n[0]; s <= n[1]; s++)
              for (int i = 0; i < SectorSize(s); i++) Flash[SectorStart(s) + i] = 0xff;
            output.Enqueue("0");
            break;
          case "W":
            writeAddress = n[0] - RamBase;
            dataRemaining = (int)n[1];
            output.Enqueue("0");
            break;
          case "C":
            if (!TakePrepare()) break;
            Array.Copy(ram, n[1] - RamBase, Flash, n[0], n[2]);
            output.Enqueue("0");
            break;
          case "G":
            InBootloader = false;   // the firmware starts, no reply
            output.Dequeue();
            break;
          default: output.Enqueue("1"); break;   // invalid command
        }
      }
      catch (Exception)
      {
        output.Enqueue("2");   // parameter error
      }
    }

    /// <summary>
    /// Erase and copy need the unlock and use up the prepare before them; otherwise status 15
    /// (locked) or 9 (not prepared) is sent.
    /// </summary>
    private bool TakePrepare()
    {
      if (unlocked && prepared) { prepared = false; return true; }
      output.Enqueue(unlocked ? "9" : "15");
      return false;
    }

    /// <summary>
    /// LPC17xx flash: sixteen 4 kB sectors, then 32 kB sectors.
    /// </summary>
    private static int SectorStart(uint s) { return s < 16 ? (int)s * 0x1000 : 0x10000 + ((int)s - 16) * 0x8000; }
    private static int SectorSize(uint s) { return s < 16 ? 0x1000 : 0x8000; }

    internal void ReceiveBytes(byte[] data, int count)
    {
      if (!InBootloader || dataRemaining == 0) return;   // the firmware ignores stray bytes
      if (blockLength == 0) blockStart = (int)writeAddress;
      int n = Math.Min(count, dataRemaining);
      Array.Copy(data, 0, ram, writeAddress, n);
      writeAddress += (uint)n;
      dataRemaining -= n;
      blockLength += n;
    }
  }
}
