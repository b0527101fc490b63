/*
 * Tests the PM100USB power meter class against a VISA library loaded from the test output folder.
 * xUnit creates a new instance for each test, so the constructor writes the registry InstDir value
 * that PM100USB looks up and Dispose removes it again. Meter loads the interop assembly by
 * reflection and returns the instrument object registered for a resource, so a test can change
 * what the device reports. It restores those changes in finally, because the object lives in a
 * static collection shared by later tests.
 */
using System;
using System.IO;
using System.Reflection;
using DeviceClasses;
using Microsoft.Win32;
using RgbDriverKit;
using Xunit;

namespace Tests
{
  /// <summary>
  /// PM100USB on the NI-VISA stand-in, which Mono's registry names as installed in the test
  /// folder.
  /// </summary>
  public class PowermeterTests : IDisposable
  {
    const string Key = @"Software\National Instruments\NI-VISA";
    const string Resource = "USB0::0x1313::0x8072::P2004321::INSTR";
    readonly string instDir = AppDomain.CurrentDomain.BaseDirectory;

    public PowermeterTests()
    {
      // CreateSubKey opens the key or creates it, so repeated test instances do not fail.
      using (RegistryKey key = Registry.LocalMachine.CreateSubKey(Key)) key.SetValue("InstDir", instDir);
    }

    public void Dispose()
    {
      // False lets Dispose pass when a test has already deleted the key.
      Registry.LocalMachine.DeleteSubKeyTree(Key, false);
    }

    /// <summary>
    /// The stand-in's meter behind the resource, as PM100USB loads it.
    /// </summary>
    internal static dynamic Meter(string resource = Resource)
    {
      Assembly visa = Assembly.LoadFile(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, @"VisaCom64", "Primary Interop Assemblies", "Ivi.Visa.Interop.dll"));
      Type manager = visa.GetType("Ivi.Visa.Interop.ResourceManagerClass");
      // Opening the resource makes its instrument exist in the static Instruments collection; the
      // returned session is discarded.
      manager.GetMethod("Open").Invoke(Activator.CreateInstance(manager), new object[] { resource, 0, 0, "" });
      object instruments = manager.GetField("Instruments").GetValue(null);
      return instruments.GetType().GetProperty("Item").GetValue(instruments, new object[] { resource });
    }

    [Fact]
    public void PM100USBOpensReadsAndSets()
    {
      string power = Path.Combine(Ui.NewTempDir(), "power");
      File.WriteAllText(power, "0.0021");
      // The power file's value, 0.0021, is what pm.Power must read back to six decimals.
      Environment.SetEnvironmentVariable("SIMULATED_LASER_POWER_FILE", power);
      PM100USB pm = new PM100USB(Resource);
      Assert.Equal("P2004321", pm.SerialNo);
      pm.Open();
      Assert.Equal("PM100USB", pm.ModelName);
      Assert.Equal("1.6.0", pm.SoftwareVersion);
      Assert.Equal("S120C", pm.Sensor);
      Assert.Equal(0.05f, pm.SensorMaxPower);
      Assert.Contains("Single photodiode" + Environment.NewLine + "power sensor, wavelength settable, temperature sensor", pm.SensorString);
      Assert.Equal(0.0021f, pm.Power, 6);
      Assert.Equal(0.05f, pm.PowerRange);
      pm.AutoRanging = false;
      Assert.False(pm.AutoRanging);
      pm.Averaging = 1000;
      Assert.Equal(1000, pm.Averaging);
      pm.Wavelength = 532;
      Assert.Equal(532, pm.Wavelength);
      Assert.Equal("Wavelength out of range.", Assert.Throws<ArgumentException>(() => pm.Wavelength = 1200).Message);
      pm.ZeroAdjust();
      pm.Close();
      Assert.Equal("Device connection is closed.", Assert.Throws<InvalidOperationException>(() => { var p = pm.Power; }).Message);
      // Clears the variable so that later tests do not read this power file.
      Environment.SetEnvironmentVariable("SIMULATED_LASER_POWER_FILE", null);
    }

    [Fact]
    public void PM100USBSensorOverridesErrorQueueAndZeroTimeout()
    {
      dynamic meter = Meter();
      meter.Sensor = "S142C";
      meter.ZeroAdjustTime = TimeSpan.FromSeconds(8);
      try
      {
        PM100USB pm = new PM100USB(Resource);
        pm.Open();
        // Sensor S142C gives a maximum power of 5, while SensorString keeps the value queried from
        // the device.
        Assert.Equal(5f, pm.SensorMaxPower);
        Assert.Contains("0.05", pm.SensorString);   // the queried maximum
        // Averaging 0 is refused by the device, and its error-queue entry becomes the exception
        // message, trailing newline included.
        Assert.Equal("-222,\"Data out of range\"\n", Assert.Throws<InvalidOperationException>(() => pm.Averaging = 0).Message);
        // A zero-adjust time of 8 s outlasts PM100USB's wait for the adjustment.
        Assert.Equal("Timeout during Zero Adjust.", Assert.Throws<Exception>(() => pm.ZeroAdjust()).Message);
        pm.Close();
        meter.Sensor = "S120C,2";   // a sensor identity with one field too many
        Assert.Throws<FormatException>(() => pm.Open());
        // A failed Open leaves the instrument closed.
        Assert.False(meter.IsOpen);
      }
      finally
      {
        meter.Sensor = "S120C";
        meter.ZeroAdjustTime = TimeSpan.FromMilliseconds(300);
      }
    }

    [Fact]
    public void PM100USBNeedsTheVisaRuntime()
    {
      // Without the registry key, the constructor already fails.
      Registry.LocalMachine.DeleteSubKeyTree(Key, false);
      Assert.Equal("NI-VISA runtime is not installed.", Assert.Throws<Exception>(() => new PM100USB(Resource)).Message);
    }
  }
}
