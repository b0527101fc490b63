/*
 * Drives a laser diode current controller over a serial line. Every command is followed by an
 * "ERRSTR?" query whose reply must be "0", so SendCommand and ReadString throw
 * InvalidOperationException whenever the device reports an error. SearchDevices probes ports with
 * CheckPort and returns closed instances. Open identifies the device, selects laser channel 1 and
 * sets the on-delay to 0. Close sets a 3000 ms delay before closing the port. Status decodes the
 * controller's condition register into light-source flags.
 */
using System;
using RgbDriverKit;
using System.IO.Ports;
using System.Globalization;
using System.Collections.Generic;

namespace DeviceClasses
{
	public class NewportLaserController:AdjustableLightSource
	{
		private SerialPort port;
		
		public static NewportLaserController[] SearchDevices(bool ActiveScan)
		{
			// Find all serial ports that look like they have a Newport controller connected
			List<NewportLaserController> devices=new List<NewportLaserController>();
			
			foreach(String portname in SerialPort.GetPortNames())
			{
				// On POSIX operating systems we need to check the availability of all ports
				// On Windows, we can just check COMx.
				if(Environment.OSVersion.Platform!=PlatformID.Win32NT || portname.StartsWith("COM"))
				{
					NewportLaserController devObject = new NewportLaserController(portname);
					if(devObject.CheckPort(ActiveScan))
					{
						devices.Add(devObject);
					}
				}
			}
			
			return devices.ToArray();
		}
		
		public NewportLaserController(String PortName)
		{
			portName=PortName;
			modelName="Laser Controller";
			manufacturer=manufacturerCheck;
			outputPowerUnit=LightIntensityUnits.mA;
		}
		
		
		private bool CheckPort(bool ActiveScan)
		{
			if(isOpen) return true;
			
			try
			{
				OpenPort(portName);
				
				try
				{
					port.ReadTimeout=200;
					port.WriteTimeout=200;
					
					if(ActiveScan)
					{
						// The empty command's error check must also return "0", so a port whose
						// device answers anything else fails the probe here.
						SendCommand("");
					
						// Check version string
						// eg. Newport Corporation,Model 2936C,1,2.00
						String[] versionstr=ReadString("*IDN?").Split();
						// The identification reply is split on whitespace and only its first token
						// is compared with manufacturerCheck; returning false here still closes
						// the port through the finally block.
						if(versionstr[0]!=manufacturerCheck)
						{
							return false;
						}
						manufacturer=versionstr[0];
						modelName="Laser controller "+versionstr[1];
					}
				}
				finally
				{
					ClosePort();
				}
			}
			catch
			{
				return false;
			}
			
			return true; // Device checks OK
		}
		
		
		public override void Open()
		{
			Close();
			
			OpenPort(portName);
			
			try
			{
				port.ReadTimeout=500;
				port.WriteTimeout=500;
				
				SendCommand("");
					
				// Check version string
				// eg. Newport Corporation,Model 2936C,1,2.00
				String[] versionstr=ReadString("*IDN?").Split();
				if(versionstr[0]!=manufacturerCheck)
				{
					// This exception is caught by the catch below and rewrapped, so callers see
					// the "Device not found" message with this text in parentheses.
					throw new DeviceNotFoundException("Device "+versionstr[0]+" "+versionstr[1]+" not supported.");
				}
				manufacturer=versionstr[0];
				modelName="Laser controller "+versionstr[1];
				maxOutputPower=2000.0f;
					
				modulationModeAvailable[(int)ModulationModes.Analog]=true;
				
				// Use laser channel 1 if accessible.
				// (Newport NF-LCxxx can use both channels independently)
				SendCommand("LAS:CHAN 1,1");
				
				SendCommand("ONDELAY 0"); // Device has instant-on option (NF-LCxx always available)
				
				isOpen=true;
			}
			catch(Exception ex)
			{
				ClosePort();
				
				isOpen=false;
				throw new DeviceNotFoundException("Device not found on "+portName+" ("+ex.Message+")");
			}
		}
		
		public override void Close()
		{
			if(isOpen==false) return;
			
			try
			{
				// The inner finally closes the port even when the command fails, and the outer
				// catch discards any exception so isOpen is always cleared.
				try
				{
					SendCommand("ONDELAY 3000"); // Power-off laser controller after 3s, after last command.
				}
				finally
				{
					ClosePort();
				}
			}
			catch {}
			
			isOpen=false;
		}
		
		
		public override bool Enabled
		{
			get
			{
				return (ReadString("LAS:OUT?")=="1");
			}
			set
			{
				if(value)
				{
					SendCommand("LAS:OUT 1");
				}
				else
				{
					SendCommand("LAS:OUT 0");
				}
			}
		}
		
		public override float OutputPower
		{
			get { return Single.Parse(ReadString("LAS:SET:LDI?"),CultureInfo.InvariantCulture); }
			// The setpoint is sent with one decimal, so 12.34 becomes "LAS:LDI 12.3"; the getter
			// reads back the setpoint, while ActualOutputPower reads the measured value.
			set {SendCommand("LAS:LDI "+value.ToString("0.0",CultureInfo.InvariantCulture));}
		}
		
		public float ActualOutputPower
		{
			get { return Single.Parse(ReadString("LAS:LDI?"),CultureInfo.InvariantCulture); }
		}
		
		public override ModulationModes ModulationMode { 
			get {return ModulationModes.Analog;}
			set
			{
				if(value!=ModulationModes.Analog) throw new ArgumentException("This device does not support this modulation mode.");
			}
		}
		
		public override LightSourceType Type
		{
			get
			{
				return LightSourceType.Laser;
			}
		}
		
		public override LightSourceStatusFlags Status
		{
			get
			{
				LightSourceStatusFlags stat=LightSourceStatusFlags.Ok;
				
				// The condition register arrives as a decimal integer: a reply of 400 (0x0190)
				// sets bits 0x0010 and 0x0180 and yields Warning and Error.
				int cond = Int32.Parse(ReadString("LAS:COND?"), CultureInfo.InvariantCulture);
				
				// See LaserMate-P Series Laser Diode Drive Operation Manual chapter 4.1
				
				if((cond & 0x0010)>0) // Emission on
				{
					stat|=LightSourceStatusFlags.Warning;
				}
				
				if((cond & 0x0180)>0) // current setpoint error
				{
					stat|=LightSourceStatusFlags.Error;
				}
				
				if((cond & 0xf000)>0) // Temperature error
				{
					stat|=LightSourceStatusFlags.Temperature;
				}
				
				return stat;
			}
		}
		
		
		
		/////////////////////////////////
		
		private const string manufacturerCheck="Newport";
		
		private void OpenPort(string portname)
		{
			port=new SerialPort();
			
			port.PortName=portname;
			port.BaudRate=38400;
			port.Parity=Parity.None;
			port.DataBits=8;
			port.StopBits=StopBits.One;
			port.Handshake=Handshake.None;
			// WriteLine appends "\r\n" and ReadLine waits for it, so a reply must end with that
			// pair to be read before the read timeout.
			port.NewLine="\r\n";
			
			port.Open();
			GC.SuppressFinalize(port.BaseStream);
			
			System.Threading.Thread.Sleep(50);
		}
		
		private void ClosePort()
		{
			GC.ReRegisterForFinalize(port.BaseStream);
			port.Close();
		}
		
		private String ReadString(String command)
		{
			port.WriteLine(command);
			// The reply is read before ERRSTR? is sent, so a query that produces no reply line
			// times out instead of reaching the error check.
			String reply=port.ReadLine();
			
			port.WriteLine("ERRSTR?");
			String check=port.ReadLine();
			
			if(check!="0") throw new InvalidOperationException("Error "+check);
			
			return reply;
		}
		
		private void SendCommand(string command)
		{
			port.WriteLine(command);
			
			port.WriteLine("ERRSTR?");
			String check=port.ReadLine();
			
			if(check!="0") throw new InvalidOperationException("Error "+check);
		}
	}
}
