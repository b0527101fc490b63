using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using DeviceClasses;
using RgbDriverKit;
using ScienceKit;
using Xunit;

namespace Tests
{
  public class InstrumentTests
  {
    [Fact]
    public void FieldmasterIsFoundOpenedAndRead()
    {
      string power = Path.Combine(Ui.NewTempDir(), "power");
      File.WriteAllText(power, "0.0125");
      // The simulated meter reads its power from the file named by this variable, so Power should
      // return the 0.0125 written above.
      Environment.SetEnvironmentVariable("SIMULATED_LASER_POWER_FILE", power);
      using (SerialLink meter = SerialLink.StandIn("fieldmaster", "/dev/ttyUSB0"))
      {
        Fieldmaster[] found = Fieldmaster.SearchDevices(true);
        Assert.Equal("/dev/ttyUSB0", found.Single().PortName);
        Fieldmaster fm = found[0];
        fm.Open();
        Assert.Equal("SmartSensor Interface Module", fm.ModelName);
        Assert.Equal("PM10", fm.Sensor);
        Assert.Equal("FM0042", fm.SerialNo);
        Assert.Equal(0.785f, fm.SensorAperture);
        Assert.Equal(10, fm.SensorMaxPower);
        Assert.Equal(0.0125f, fm.Power, 6);
        Assert.Equal(532, fm.Wavelength, 3);
        // The written wavelength is read back within 3 decimal places.
        fm.Wavelength = 632.8f;
        Assert.Equal(632.8f, fm.Wavelength, 3);
        Assert.Equal(new[] { 0.12f, -0.34f }, fm.SensorCoordinate);
        fm.Close();
        Assert.False(fm.IsOpen);
      }
      // Clears the variable so later tests do not pick up this power file.
      Environment.SetEnvironmentVariable("SIMULATED_LASER_POWER_FILE", null);
    }
  }
}

namespace Tests
{
  public class SerialInstrumentTests
  {
    [Fact]
    public void FieldmasterSearchSkipsSilentPortsAndOpenNeedsAMeter()
    {
      using (SerialLink silent = SerialLink.Peer("/dev/ttyUSB1"))
      using (silent.OpenPeer())
      {
        // A peer that sends nothing is left out when the search requires an answer, but is still
        // listed when it does not.
        Assert.DoesNotContain("/dev/ttyUSB1", Fieldmaster.SearchDevices(true).Select(f => f.PortName));
        Assert.Contains("/dev/ttyUSB1", Fieldmaster.SearchDevices(false).Select(f => f.PortName));
        Fieldmaster fm = new Fieldmaster("/dev/ttyUSB1");
        // Opening a port with no meter on it throws DeviceNotFoundException and leaves the driver
        // closed.
        Assert.StartsWith("Device not found on /dev/ttyUSB1", Assert.Throws<DeviceNotFoundException>(() => fm.Open()).Message);
        Assert.False(fm.IsOpen);
      }
    }

    [Fact]
    public void NewportControllerSwitchesSetsAndReports()
    {
      using (SerialLink controller = SerialLink.StandIn("newport", "/dev/ttyUSB0"))
      {
        NewportLaserController laser = new NewportLaserController("/dev/ttyUSB0");
        laser.Open();
        Assert.Equal("Newport", laser.Manufacturer);
        Assert.Equal(2000, laser.MaxOutputPower);
        Assert.False(laser.Enabled);
        Assert.Equal(LightSourceStatusFlags.Ok, laser.Status);
        laser.OutputPower = 12.34f;
        // The set value is stored with one decimal: 12.34 reads back as 12.3.
        Assert.Equal(12.3f, laser.OutputPower, 4);
        // The actual output stays 0 until the laser is enabled; after enabling it matches the 12.3
        // set point.
        Assert.Equal(0, laser.ActualOutputPower);
        laser.Enabled = true;
        Assert.True(laser.Enabled);
        Assert.Equal(12.3f, laser.ActualOutputPower, 4);
        // While the laser is enabled, the status reads Warning instead of Ok.
        Assert.Equal(LightSourceStatusFlags.Warning, laser.Status);
        // 3000 is above the maximum of 2000. The device's error reply is raised as an
        // InvalidOperationException carrying that reply text.
        Assert.Equal("Error E-201: invalid value", Assert.Throws<InvalidOperationException>(() => laser.OutputPower = 3000).Message);
        Assert.Throws<ArgumentException>(() => laser.ModulationMode = ModulationModes.EXTERNAL_DIGITAL);
        laser.Close();
        Assert.False(laser.IsOpen);
        Assert.Contains("/dev/ttyUSB0", NewportLaserController.SearchDevices(true).Select(c => c.PortName));
        Assert.Contains("/dev/ttyUSB0", NewportLaserController.SearchDevices(false).Select(c => c.PortName));
        laser.Open();
        controller.Dispose();   // the controller no longer answers
        laser.Close();
        // The private port field is read to check that Close closed the SerialPort despite the
        // silent device.
        Assert.False(Ui.Field<System.IO.Ports.SerialPort>(laser, "port").IsOpen);
      }
    }

    [Fact]
    public void NewportControllerOfAnotherMakerIsNotOpened()
    {
      using (SerialLink controller = SerialLink.StandIn("newport", "/dev/ttyUSB0", "Acme"))
      {
        NewportLaserController laser = new NewportLaserController("/dev/ttyUSB0");
        // The third StandIn argument changes the maker in the identity reply. Open refuses the
        // device and quotes that reply in the exception message.
        Assert.Contains("Device Acme Corporation,Model not supported.", Assert.Throws<DeviceNotFoundException>(() => laser.Open()).Message);
        Assert.False(laser.IsOpen);
      }
    }

    static BisynchPort Bisynch(string port)
    {
      // A 300 ms read timeout keeps the no-reply cases short.
      BisynchPort bisynch = new BisynchPort { PortName = port, ReadTimeout = 300 };
      bisynch.Open();
      return bisynch;
    }

    [Fact]
    public void BisynchReadsAndWritesStringsIntegersAndFloats()
    {
      using (SerialLink link = SerialLink.StandIn("bisynch", "/dev/ttyUSB0", "7"))
      using (BisynchPort bisynch = Bisynch("/dev/ttyUSB0"))
      {
        Assert.Equal("23.5", bisynch.BisynchReadString(7, "PV"));
        Assert.Equal(31, bisynch.BisynchReadInteger(7, "SW"));
        // The II parameter is read as the integer 0x2480.
        Assert.Equal(0x2480, bisynch.BisynchReadInteger(7, "II"));
        bisynch.BisynchWrite(7, "SL", 31.46f);
        // The float 31.46 is written and read back rounded to one decimal, 31.5.
        Assert.Equal(31.5f, bisynch.BisynchReadFloat(7, "SL"));
        bisynch.BisynchWrite(7, "OP", 40);
        Assert.Equal(40, bisynch.BisynchReadInteger(7, "OP"));
        // Writing text to a numeric parameter gets a negative acknowledge, which is raised as a
        // plain Exception.
        Assert.Equal("Bisynch: negative acknowledge", Assert.Throws<Exception>(() => bisynch.BisynchWrite(7, "SL", "warm")).Message);
        Assert.Equal("Bisynch: unknown command", Assert.Throws<Exception>(() => bisynch.BisynchReadString(7, "XX")).Message);
        // Address 8 has no device on the link, so the read times out with DeviceNotFoundException
        // instead of a plain Exception.
        Assert.Equal("Bisynch: no reply", Assert.Throws<DeviceNotFoundException>(() => bisynch.BisynchReadString(8, "PV")).Message);
      }
    }

    /// <summary>
    /// The reply the test plays as the device, then what the port makes of it.
    /// </summary>
    static Exception BisynchReply(string reply, Action<BisynchPort> call)
    {
      using (SerialLink link = SerialLink.Peer("/dev/ttyUSB1"))
      using (BisynchPort bisynch = Bisynch("/dev/ttyUSB1"))
      using (System.IO.FileStream device = link.OpenPeer())
      {
        // The reply bytes are sent before the call, so they are already waiting when the port
        // reads its answer.
        byte[] b = System.Text.Encoding.ASCII.GetBytes(reply);
        device.Write(b, 0, b.Length);
        device.Flush();
        return Record.Exception(() => call(bisynch));
      }
    }

    [Fact]
    public void BisynchRejectsWrongRepliesAndChecksums()
    {
      // The reply echoes SL for a PV request. The echo is checked before the checksum, even though
      // the checksum byte 0 is also wrong.
      Assert.Equal("Bisynch: wrong command echo", BisynchReply("\x02SL25.0\x03\x00", b => b.BisynchReadString(1, "PV")).Message);
      // The echo matches, so the checksum byte 0 is now reported as wrong.
      Assert.Equal("Bisynch: wrong checksum", BisynchReply("\x02PV25.0\x03\x00", b => b.BisynchReadString(1, "PV")).Message);
      Assert.Equal("Bisynch: reply does not start with STX", BisynchReply("PV", b => b.BisynchReadString(1, "PV")).Message);
      // A valid frame with nothing between the echo and ETX. The checksum is 'P' XOR 'V' XOR 3
      // (ETX), so only the empty value is rejected.
      Assert.Equal("Bisynch: empty reply", BisynchReply("\x02PV\x03" + (char)('P' ^ 'V' ^ 3), b => b.BisynchReadInteger(1, "PV")).Message);
      // A lone 0x01 byte is neither STX nor a full reply, and the write reports "no reply".
      Assert.Equal("Bisynch: no reply", BisynchReply("\x01", b => b.BisynchWrite(1, "SL", 3)).Message);
    }

    static ModbusPort Modbus(string port)
    {
      ModbusPort modbus = new ModbusPort { PortName = port };
      modbus.Open();
      return modbus;
    }

    [Fact]
    public void ModbusReadsAndWritesWordsAndFloats()
    {
      using (SerialLink link = SerialLink.StandIn("modbus", "/dev/ttyUSB0", "5"))
      using (ModbusPort modbus = Modbus("/dev/ttyUSB0"))
      {
        Assert.Equal(new ushort[] { 30, 33, 36 }, modbus.ModbusReadWords(5, 10, 3));
        modbus.ModbusWriteWords(5, 20, new ushort[] { 0x1234, 0xABCD }, 2);
        Assert.Equal(new ushort[] { 0x1234, 0xABCD }, modbus.ModbusReadWords(5, 20, 2));
        modbus.ModbusWriteFloat(5, 40, 1.5f);
        // 1.5f is stored as IEEE 754 single 0x3FC00000 across two registers, high word first
        // (0x3FC0, then 0).
        Assert.Equal(new ushort[] { 0x3FC0, 0 }, modbus.ModbusReadWords(5, 40, 2));
        Assert.Equal(1.5f, modbus.ModbusReadFloat(5, 40));
        Assert.Equal("Modbus: illegal data address", Assert.Throws<Exception>(() => modbus.ModbusReadWords(5, 255, 2)).Message);
        Assert.Equal("Modbus: illegal data address", Assert.Throws<Exception>(() => modbus.ModbusWriteWords(5, 300, new ushort[] { 1 }, 1)).Message);
        // Address 6 does not answer, which raises DeviceNotFoundException naming the device.
        Assert.Equal("Modbus: no reply reading from device 6", Assert.Throws<DeviceNotFoundException>(() => modbus.ModbusReadWords(6, 0, 1)).Message);
      }
    }

    [Fact]
    public void ModbusRejectsWrongCrcAndForeignReplies()
    {
      using (SerialLink link = SerialLink.Peer("/dev/ttyUSB1"))
      using (ModbusPort modbus = Modbus("/dev/ttyUSB1"))
      using (System.IO.FileStream device = link.OpenPeer())
      {
        // Sends the bytes as the device's reply, runs the call and returns its exception message.
        // The input buffer is then discarded, so leftover bytes do not affect the next case.
        Func<byte[], Action, string> reply = (bytes, call) =>
        {
          device.Write(bytes, 0, bytes.Length);
          device.Flush();
          string message = Record.Exception(call).Message;
          modbus.DiscardInBuffer();
          return message;
        };
        // The frame is address 1, function 3, byte count 2, data 0x0007 and CRC 0,0. Only the CRC
        // is wrong.
        Assert.Equal("Modbus: wrong CRC in reply (dev: 1)", reply(new byte[] { 1, 3, 2, 0, 7, 0, 0 }, () => modbus.ModbusReadWords(1, 0, 1)));
        // The same frame from address 2 reports a wrong address rather than the CRC, so the
        // address is checked first.
        Assert.Equal("Modbus: invalid device address in reply (dev:1)", reply(new byte[] { 2, 3, 2, 0, 7, 0, 0 }, () => modbus.ModbusReadWords(1, 0, 1)));
        // A byte count of 4 does not match the 2 bytes needed for one word, and the count error is
        // reported.
        Assert.Equal("Modbus: invalid count in reply", reply(new byte[] { 1, 3, 4, 0, 7, 0, 0 }, () => modbus.ModbusReadWords(1, 0, 1)));
        // Only 2 of the expected bytes arrive, so the read times out and the message gives the
        // number of bytes received.
        Assert.Equal("Modbus: read timeout, only 2 bytes read (dev:1)", reply(new byte[] { 1, 3 }, () => modbus.ModbusReadWords(1, 0, 1)));
      }
    }

    [Fact]
    public void SimulatedPowermeterIsFoundAndReads()
    {
      // Exactly one simulated meter is expected to be found.
      ScienceKit.SimulatedPowermeter meter = ScienceKit.SimulatedPowermeter.SearchDevices().Single();
      meter.Wavelength = 800;
      meter.Open();
      Assert.True(meter.IsOpen);
      // The wavelength of 800 set before Open does not survive: after Open it reads 550.
      Assert.Equal(550, meter.Wavelength);
      Assert.Equal(0.5f, meter.Power);
      meter.Wavelength = 633;
      Assert.Equal(633, meter.Wavelength);
      meter.Close();
      Assert.False(meter.IsOpen);
    }
  }
}
