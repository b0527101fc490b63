// Stand-in for the WMI query classes of System.Management that PM100USB calls; Mono does not
// implement WMI. A query of Win32_USBControllerDevice lists one association per USB instrument
// named in the environment variable VISA_STANDIN (VISA resource names
// "USB0::0xVVVV::0xPPPP::serial::INSTR", separated by ';'); its ToString() is the WMI path that
// names the device as USB\VID_VVVV&PID_PPPP\serial. Any other query, or nothing named, lists
// nothing.
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace System.Management
{
  public class ManagementObjectSearcher : IDisposable
  {
    private readonly string queryString;

    public ManagementObjectSearcher(string queryString)
    {
      this.queryString = queryString;
    }

    public ManagementObjectCollection Get()
    {
      ManagementObjectCollection objects = new ManagementObjectCollection();
      if (!Regex.IsMatch(queryString, @"^select \* from Win32_USBControllerDevice$", RegexOptions.IgnoreCase)) return objects;
      foreach (string resource in (Environment.GetEnvironmentVariable("VISA_STANDIN") ?? "").Split(';'))
      {
        Match usb = Regex.Match(resource, @"^USB\d*::(0x[0-9A-F]+)::(0x[0-9A-F]+)::([^:]+)::INSTR$", RegexOptions.IgnoreCase);
        if (!usb.Success) continue;
        string device = string.Format(@"USB\\VID_{0:X4}&PID_{1:X4}\\{2}", Convert.ToInt32(usb.Groups[1].Value, 16), Convert.ToInt32(usb.Groups[2].Value, 16), usb.Groups[3].Value);
        objects.Add(new ManagementBaseObject("\\\\" + Environment.MachineName + "\\root\\cimv2:Win32_USBControllerDevice.Dependent=\"Win32_PnPEntity.DeviceID=\\\"" + device + "\\\"\""));
      }
      return objects;
    }

    public void Dispose() { }
  }

  public class ManagementObjectCollection : List<ManagementBaseObject>, IDisposable
  {
    public void Dispose() { }
  }

  public class ManagementBaseObject
  {
    private readonly string path;

    public ManagementBaseObject(string path)
    {
      this.path = path;
    }

    public override string ToString()
    {
      return path;
    }
  }
}
