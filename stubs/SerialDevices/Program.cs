// Stand-in for serial instruments that cannot be had here: on standard input and output it answers
// as one of them, chosen by the first argument:
//   fieldmaster [id]     Coherent Fieldmaster power meter; reads the power that SimulatedLaser
//                        emits from the file named by SIMULATED_LASER_POWER_FILE (0 without it)
//   newport [maker]      Newport laser diode controller (maker: the first word of its *IDN?)
//   bisynch [address]    Eurotherm-style Bisynch controller (default address 1)
//   modbus [address]     Modbus RTU device with 256 holding registers (default address 1)
// serial-standin puts it behind a pty with socat, so that Mono's SerialPort.GetPortNames lists it.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;

class Program
{
  static Stream output;

  static void Send(string text)
  {
    byte[] b = Encoding.ASCII.GetBytes(text);
    output.Write(b, 0, b.Length);
    output.Flush();
  }

  static void Send(byte[] b)
  {
    output.Write(b, 0, b.Length);
    output.Flush();
  }

  static string F(double v, string format) { return v.ToString(format, CultureInfo.InvariantCulture); }

  static int Main(string[] args)
  {
    Stream input = Console.OpenStandardInput();
    output = Console.OpenStandardOutput();
    string kind = args.Length > 0 ? args[0] : "";
    string option = args.Length > 1 && args[1] != "" ? args[1] : null;
    switch (kind)
    {
      case "fieldmaster": Lines(input, Fieldmaster(option ?? "SmartSensor Interface Module")); break;
      case "newport": Lines(input, Newport((option ?? "Newport") + " Corporation,Model 2936C,1,2.00")); break;
      case "bisynch": Bisynch(input, option == null ? 1 : int.Parse(option)); break;
      case "modbus": Modbus(input, option == null ? (byte)1 : byte.Parse(option)); break;
      default: Console.Error.WriteLine("usage: SerialDevices fieldmaster|newport|bisynch|modbus [option]"); return 2;
    }
    return 0;
  }

  /// <summary>
  /// Gives each non-empty line (ended by CR or LF) to answer.
  /// </summary>
  static void Lines(Stream input, Action<string> answer)
  {
    StringBuilder line = new StringBuilder();
    int c;
    while ((c = input.ReadByte()) >= 0)
    {
      if (c != '\r' && c != '\n') { line.Append((char)c); continue; }
      if (line.Length > 0) answer(line.ToString());
      line.Clear();
    }
  }

  static Action<string> Fieldmaster(string identity)
  {
    double wavelength = 532e-9;
    return cmd =>
    {
      string file = Environment.GetEnvironmentVariable("SIMULATED_LASER_POWER_FILE");
      string reply;
      switch (cmd)
      {
        case "*ind": reply = identity; break;
        case "dt?": reply = "PM10"; break;
        case "msn?": reply = "FM0042"; break;
        case "rmi": reply = "0.785"; break;
        case "rmx": reply = "10"; break;
        case "pos": reply = "0.12,-0.34"; break;
        case "wv?": reply = F(wavelength, "0.000e-00"); break;
        case "pw?":
          double watts = 0;
          if (!string.IsNullOrEmpty(file) && File.Exists(file)) double.TryParse(File.ReadAllText(file), NumberStyles.Float, CultureInfo.InvariantCulture, out watts);
          reply = F(watts, "0.0000e-00");
          break;
        default:
          if (cmd.StartsWith("wv ") && double.TryParse(cmd.Substring(3), NumberStyles.Float, CultureInfo.InvariantCulture, out wavelength)) reply = "OK";
          else reply = "ERR";
          break;
      }
      Send(reply + "\r");
    };
  }

  /// <summary>
  /// Queries answer with a line; every command may be followed by ERRSTR?, which answers "0" or
  /// the last error and clears it.
  /// </summary>
  static Action<string> Newport(string identity)
  {
    bool on = false;
    double setpoint = 0;
    string error = "0";
    return cmd =>
    {
      string[] p = cmd.Split(new[] { ' ' }, 2);
      double v;
      switch (p[0])
      {
        case "ERRSTR?": Send(error + "\r\n"); error = "0"; return;
        case "*IDN?": Send(identity + "\r\n"); return;
        case "LAS:OUT?": Send((on ? "1" : "0") + "\r\n"); return;
        case "LAS:SET:LDI?": Send(F(setpoint, "0.0") + "\r\n"); return;
        case "LAS:LDI?": Send(F(on ? setpoint : 0, "0.0") + "\r\n"); return;
        case "LAS:COND?": Send((on ? 0x0010 : 0) + "\r\n"); return;
        case "LAS:OUT":
          if (p.Length > 1 && (p[1] == "1" || p[1] == "0")) on = p[1] == "1"; else error = "E-201: invalid value";
          return;
        case "LAS:LDI":
          if (p.Length > 1 && double.TryParse(p[1], NumberStyles.Float, CultureInfo.InvariantCulture, out v) && v >= 0 && v <= 2000) setpoint = v;
          else error = "E-201: invalid value";
          return;
        case "LAS:CHAN":
        case "ONDELAY": return;
        default: error = "E-123: undefined command"; return;
      }
    };
  }

  const byte STX = 2, ETX = 3, EOT = 4, ENQ = 5, ACK = 6, NAK = 0x15;

  /// <summary>
  /// Parameters by two-letter mnemonic. Reads: EOT, address digits twice each, mnemonic, ENQ;
  /// answered STX, mnemonic, value, ETX, block check (or EOT after the mnemonic when unknown).
  /// Writes: EOT, address, STX, mnemonic, value, ETX, block check; answered ACK, or NAK for a bad
  /// block check, an unknown mnemonic or a value that is not a number.
  /// </summary>
  static void Bisynch(Stream input, int address)
  {
    Dictionary<string, string> parameters = new Dictionary<string, string>
    {
      { "PV", "23.5" }, { "SL", "25.0" }, { "OP", "12.5" }, { "SW", ">1F" }, { "II", ">2480" }
    };
    string addr = address.ToString("00");
    string expected = "" + addr[0] + addr[0] + addr[1] + addr[1];
    List<byte> frame = new List<byte>();
    int c;
    while ((c = input.ReadByte()) >= 0)
    {
      if (c == EOT) { frame.Clear(); continue; }
      if (c == ACK && frame.Count == 0) continue;   // receipt of a reply
      frame.Add((byte)c);
      string f = Encoding.ASCII.GetString(frame.ToArray());
      if (f.Length < 4) continue;
      if (f.Substring(0, 4) != expected) { if (c == ENQ || (f.Length > 6 && f[f.Length - 2] == ETX)) frame.Clear(); continue; }
      if (c == ENQ && f.Length == 7)
      {
        string mnemonic = f.Substring(4, 2);
        string value;
        string body = parameters.TryGetValue(mnemonic, out value) ? mnemonic + value + (char)ETX : mnemonic + (char)EOT;
        Send((char)STX + body + (value != null ? ((char)Bcc(body)).ToString() : ""));
        frame.Clear();
      }
      else if (f.Length > 8 && f[4] == STX && f[f.Length - 2] == ETX)
      {
        string body = f.Substring(5, f.Length - 6);
        string mnemonic = body.Substring(0, 2), value = body.Substring(2, body.Length - 3);
        double number;
        bool ok = Bcc(body) == f[f.Length - 1] && parameters.ContainsKey(mnemonic)
          && double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out number);
        if (ok) parameters[mnemonic] = value;
        Send(new[] { ok ? ACK : NAK });
        frame.Clear();
      }
    }
  }

  static int Bcc(string data)
  {
    int bcc = 0;
    foreach (char ch in data) bcc ^= ch;
    return bcc;
  }

  /// <summary>
  /// Function 3 reads and function 16 writes holding registers; an address past the last register
  /// is answered with exception 2, other functions with exception 1. Frames with a wrong CRC or
  /// for another address get no reply.
  /// </summary>
  static void Modbus(Stream input, byte address)
  {
    ushort[] registers = new ushort[256];
    for (int i = 0; i < registers.Length; i++) registers[i] = (ushort)(i * 3);
    List<byte> frame = new List<byte>();
    int c;
    while ((c = input.ReadByte()) >= 0)
    {
      frame.Add((byte)c);
      if (frame.Count < 8) continue;
      int length = frame[1] == 16 ? (frame.Count >= 7 ? 9 + frame[6] : 0) : 8;
      if (length == 0 || frame.Count < length) continue;
      byte[] f = frame.ToArray();
      frame.Clear();
      if (f[0] != address || Crc(f, length - 2) != f[length - 2] + 256 * f[length - 1]) continue;
      int start = f[2] * 256 + f[3], count = f[4] * 256 + f[5];
      byte[] reply;
      if (f[1] != 3 && f[1] != 16) reply = new byte[] { address, (byte)(f[1] | 0x80), 1 };
      else if (start + count > registers.Length) reply = new byte[] { address, (byte)(f[1] | 0x80), 2 };
      else if (f[1] == 3)
      {
        reply = new byte[3 + 2 * count];
        reply[0] = address; reply[1] = 3; reply[2] = (byte)(2 * count);
        for (int i = 0; i < count; i++) { reply[3 + 2 * i] = (byte)(registers[start + i] >> 8); reply[4 + 2 * i] = (byte)registers[start + i]; }
      }
      else
      {
        for (int i = 0; i < count; i++) registers[start + i] = (ushort)(f[7 + 2 * i] * 256 + f[8 + 2 * i]);
        reply = new byte[6];
        Array.Copy(f, reply, 6);
      }
      int crc = Crc(reply, reply.Length);
      Send(reply);
      Send(new[] { (byte)(crc & 0xff), (byte)(crc >> 8) });
    }
  }

  static int Crc(byte[] b, int length)
  {
    int crc = 0xFFFF;
    for (int i = 0; i < length; i++)
    {
      crc ^= b[i];
      for (int n = 0; n < 8; n++) crc = (crc & 1) != 0 ? (crc >> 1) ^ 0xA001 : crc >> 1;
    }
    return crc;
  }
}
