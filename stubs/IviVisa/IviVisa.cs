// Stand-in for NI-VISA's COM interop assembly Ivi.Visa.Interop, with the members that PM100USB
// reaches by reflection. The attached instruments are the VISA resources named in the environment
// variable VISA_STANDIN, separated by ';'. Each resource is a Thorlabs PM100USB power meter played
// from its own state: it answers the SCPI that PM100USB sends and keeps an error queue. Its power
// reading is the power that SimulatedLaser emits (the file named by SIMULATED_LASER_POWER_FILE),
// else 0, plus its dark power until a zero adjustment. PM100USB finds this assembly below the
// folder that Mono's registry gives as NI-VISA's InstDir.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text.RegularExpressions;

namespace Ivi.Visa.Interop
{
  public interface IMessage
  {
    int Timeout { get; set; }
    int LastStatus { get; }
    void Clear();
    void Close();
  }

  public class ResourceManagerClass
  {
    /// <summary>
    /// The meters, by resource name; one is made on first use of a name.
    /// </summary>
    public static Dictionary<string, PowerMeter> Instruments = new Dictionary<string, PowerMeter>();

    /// <summary>
    /// The resources in VISA_STANDIN that match the expression: a VISA pattern ('?' any character,
    /// '*' repeats the one before), then optionally VI_ATTR_MANF_ID and VI_ATTR_MODEL_CODE values
    /// in braces, compared with a USB resource's second and third fields.
    /// </summary>
    public string[] FindRsrc(string expression)
    {
      string[] parts = expression.Split('{');
      Regex pattern = new Regex("^" + parts[0].Replace('?', '.') + "$", RegexOptions.IgnoreCase);
      List<string> found = new List<string>();
      foreach (string resource in (Environment.GetEnvironmentVariable("VISA_STANDIN") ?? "").Split(';'))
      {
        string[] fields = Regex.Split(resource, "::");
        bool match = pattern.IsMatch(resource);
        if (parts.Length > 1)
          foreach (Match attribute in Regex.Matches(parts[1], @"(VI_ATTR_MANF_ID|VI_ATTR_MODEL_CODE)\s*==\s*(0x[0-9A-F]+)", RegexOptions.IgnoreCase))
            match &= fields.Length == 5 && Convert.ToInt32(fields[attribute.Groups[1].Value == "VI_ATTR_MANF_ID" ? 1 : 2], 16) == Convert.ToInt32(attribute.Groups[2].Value, 16);
        if (match) found.Add(resource);
      }
      return found.ToArray();
    }

    public IMessage Open(string resourceName, int accessMode, int openTimeout, string options)
    {
      PowerMeter meter;
      if (!Instruments.TryGetValue(resourceName, out meter)) Instruments[resourceName] = meter = new PowerMeter();
      meter.IsOpen = true;
      return meter;
    }
  }

  public class FormattedIO488Class
  {
    public IMessage IO { get; set; }

    public void WriteString(string data, bool flushAndEND)
    {
      ((PowerMeter)IO).Receive(data.Trim());
    }

    public string ReadString()
    {
      return ((PowerMeter)IO).Reply();
    }
  }

  /// <summary>
  /// A PM100USB with a photodiode sensor.
  /// </summary>
  public class PowerMeter : IMessage
  {
    public bool IsOpen;
    public string Sensor = "S120C";
    /// <summary>
    /// How long a zero adjustment runs.
    /// </summary>
    public TimeSpan ZeroAdjustTime = TimeSpan.FromMilliseconds(300);
    public double Wavelength = 633, PowerRange = 0.05;
    public int Averaging = 1;
    /// <summary>
    /// What the sensor reads in the dark, in W; a zero adjustment subtracts the reading it takes.
    /// </summary>
    public double DarkPower;
    private double zero;
    public bool AutoRange = true;
    private DateTime zeroUntil = DateTime.MinValue;
    private readonly Queue<string> errors = new Queue<string>();
    private string reply;

    public int Timeout { get; set; }
    /// <summary>
    /// A negative VISA status once the session is closed.
    /// </summary>
    public int LastStatus { get { return IsOpen ? 0 : -1073807338; } }
    public void Clear() { reply = null; }
    public void Close() { IsOpen = false; }

    static string F(double v) { return v.ToString("R", CultureInfo.InvariantCulture); }

    internal void Receive(string command)
    {
      if (!IsOpen) throw new IOException("VISA session is closed.");
      string[] p = command.Split(new[] { ' ' }, 2);
      double v = 0;
      reply = null;
      switch (command)
      {
        case "*IDN?": reply = "Thorlabs,PM100USB,P2004321,1.6.0\n"; return;
        case "SYST:SENS:IDN?": reply = Sensor + ",14090512,12-Sep-2014,1,2,289\n"; return;
        case "SENS:POW:RANG:UPP? MAX": reply = "0.05\n"; return;
        case "SENS:CORR:WAV? MAX": reply = "1100\n"; return;
        case "SENS:CORR:WAV? MIN": reply = "400\n"; return;
        case "SENS:CORR:WAV?": reply = F(Wavelength) + "\n"; return;
        case "SENS:POW:RANG?": reply = F(PowerRange) + "\n"; return;
        case "SENS:POW:RANG:AUTO?": reply = (AutoRange ? "1" : "0") + "\n"; return;
        case "SENS:AVER:COUN?": reply = Averaging + "\n"; return;
        case "SENS:CORR:COLL:ZERO:INIT": zero = Incident(); zeroUntil = DateTime.Now + ZeroAdjustTime; return;
        case "SENS:CORR:COLL:ZERO:STAT?": reply = (DateTime.Now < zeroUntil ? "1" : "0") + "\n"; return;
        case "INP:PDI:FILT:LPAS:STAT ON": return;
        case "SYST:ERR?": reply = (errors.Count > 0 ? errors.Dequeue() : "0,\"No error\"") + "\n"; return;
        case "MEAS:SCAL:POW?": reply = F(Incident() - zero) + "\n"; return;
      }
      bool number = p.Length > 1 && double.TryParse(p[1], NumberStyles.Float, CultureInfo.InvariantCulture, out v);
      switch (p[0])
      {
        case "SENS:CORR:WAV":
          if (number && v >= 400 && v <= 1100) Wavelength = v; else errors.Enqueue("-222,\"Data out of range\"");
          return;
        case "SENS:AVER:COUN":
          if (number && v >= 1) Averaging = (int)v; else errors.Enqueue("-222,\"Data out of range\"");
          return;
        case "SENS:POW:RANG:AUTO":
          if (p.Length > 1 && (p[1] == "0" || p[1] == "1")) AutoRange = p[1] == "1"; else errors.Enqueue("-224,\"Illegal parameter value\"");
          return;
      }
      errors.Enqueue("-113,\"Undefined header\"");
    }

    /// <summary>
    /// The power the simulated laser emits plus the dark power, in W.
    /// </summary>
    private double Incident()
    {
      string file = Environment.GetEnvironmentVariable("SIMULATED_LASER_POWER_FILE");
      double watts = 0;
      if (!string.IsNullOrEmpty(file) && File.Exists(file)) double.TryParse(File.ReadAllText(file), NumberStyles.Float, CultureInfo.InvariantCulture, out watts);
      return watts + DarkPower;
    }

    internal string Reply()
    {
      if (reply == null) throw new IOException("VISA: timeout expired before operation completed.");
      string r = reply;
      reply = null;
      return r;
    }
  }
}
