/*
 * Talks to a power meter over a serial line with a text protocol in which each query is one
 * command line answered by one reply line. SearchDevices builds one instance per port name and
 * keeps those whose CheckPort succeeds, returning them closed. Open reads the identity and sensor
 * data once and caches them. Power, Wavelength and SensorCoordinate send a fresh query on every
 * read.
 */
using System;
using RgbDriverKit;
using System.IO.Ports;
using System.Globalization;
using System.Collections.Generic;

namespace DeviceClasses
{
	public class Fieldmaster:OpticalPowermeter
	{
		private SerialPort port;
		private const string DeviceID = "SmartSensor Interface Module";
		private string sensor;
		private float sensorAperture;
		private float sensorMaxPower;
		
		public static Fieldmaster[] SearchDevices(bool ActiveScan)
		{
			// Find all serial ports that look like they have a Fieldmaster connected
			List<Fieldmaster> devices=new List<Fieldmaster>();
			
			foreach(String portname in SerialPort.GetPortNames())
			{
				Fieldmaster devObject = new Fieldmaster(portname);
				if(devObject.CheckPort(ActiveScan))
				{
					devices.Add(devObject);
				}
			}
			
			return devices.ToArray();
		}
		
		public Fieldmaster(String PortName)
		{
			portName=PortName;
			modelName="Fieldmaster";
			manufacturer="Coherent";
		}
		
		private bool CheckPort(bool ActiveScan)
		{
			if(isOpen) return true;
			
			String deviceid;
			
			try
			{
				OpenPort(portName);
				
				try
				{
					port.ReadTimeout=50;
					port.WriteTimeout=50;
					
					if(ActiveScan)
					{
						port.WriteLine("");
						
						deviceid=ReadLine("*ind");
					}
					else
					{
						deviceid=DeviceID;
					}
				}
				finally
				{
					ClosePort();
				}
			}
			catch {return false;}
			
			// With a passive scan deviceid is set to DeviceID directly, so any port that opens and
			// closes without error is reported as a device.
			return (deviceid==DeviceID);
		}
		
		public override void Open()
		{
			Close();
			
			OpenPort(portName);
			
			try
			{
				port.ReadTimeout=500;
				port.WriteTimeout=500;
				port.DiscardInBuffer();
				port.DiscardOutBuffer();
				
				port.WriteLine("");
				modelName=ReadLine("*ind");
				sensor=ReadLine("dt?");
				serialNo=ReadLine("msn?");
				sensorAperture=float.Parse(ReadLine("rmi"),CultureInfo.InvariantCulture);
				sensorMaxPower=float.Parse(ReadLine("rmx"),CultureInfo.InvariantCulture);
				
				// isOpen is set only after all five queries succeed; any failure lands in the
				// catch, which closes the port and wraps the error.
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
				ClosePort();
			}
			catch {}
			
			isOpen=false;
		}
		
		public override float Power
		{
			get
			{
				return float.Parse(ReadLine("pw?"),CultureInfo.InvariantCulture);
			}
		}
		
		public override float Wavelength
		{
			get
			{
				// The device reports meters and the property works in nanometers: a reply of
				// 5.32e-7 returns 532.
				return (float.Parse(ReadLine("wv?"),CultureInfo.InvariantCulture)*1.0e9f);
			}
			
			set
			{
				// Setting 532 sends "wv 5.320e-07"; ReadLine is used, so this waits for one reply
				// line and discards it.
				ReadLine("wv "+(value*1.0e-9f).ToString("0.000e-00",CultureInfo.InvariantCulture));
			}
		}
		
		public float[] SensorCoordinate
		{
			get
			{
				// The "pos" reply is expected as two comma-separated numbers, e.g. "0.12,-0.30"
				// gives {0.12, -0.30}; fewer fields throw IndexOutOfRangeException.
				String[] crd=ReadLine("pos").Split(',');
				
				return new float[]{
					Single.Parse(crd[0],CultureInfo.InvariantCulture),
					Single.Parse(crd[1],CultureInfo.InvariantCulture)};
			}
		}
		
		public String Sensor
		{
			get {return sensor;}
		}
		
		public float SensorAperture
		{
			get {return sensorAperture;}
		}
		
		public float SensorMaxPower
		{
			get {return sensorMaxPower;}
		}
		
		
		/////////////////////////////////
		
		private void OpenPort(string portname)
		{
			port=new SerialPort();
			
			port.PortName=portname;
			port.BaudRate=19200;
			port.Parity=Parity.None;
			port.DataBits=8;
			port.StopBits=StopBits.One;
			port.Handshake=Handshake.None;
			port.NewLine="\r";
			
			port.Open();
			// Keeps the garbage collector from finalizing the port's base stream while it is open;
			// ClosePort re-registers it, so each OpenPort needs a matching ClosePort.
			GC.SuppressFinalize(port.BaseStream);
			
			System.Threading.Thread.Sleep(50);
		}
		
		private void ClosePort()
		{
			GC.ReRegisterForFinalize(port.BaseStream);
			port.Close();
		}
		
		private String ReadLine(String command)
		{
			port.WriteLine(command);
			return port.ReadLine().TrimEnd();
		}
	}
}
