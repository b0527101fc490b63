/*
 * Drives a USB optical power meter through VISA, loading the VISA COM interop assembly at run time
 * by reflection from the install directory recorded in the registry. SearchDevices finds the meter
 * among WMI USB devices, then asks the VISA resource manager for matching resource strings and
 * builds one instance for each. The constructor resolves the reflected types and members once;
 * Open must run before any property or command, since it creates the COM session and reads
 * identity and sensor data. All instrument I/O goes through SendCommand or ReadString, and each
 * checks the VISA status and drains the SCPI error queue in CheckError.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Management;
using System.Reflection;
using Microsoft.Win32;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Threading;
using RgbDriverKit;
using ScienceKit;

namespace DeviceClasses
{
	public class PM100USB : OpticalPowermeter
	{
		/// <summary>
		/// VISA resource string given to rMgr_Open; the constructor also splits it for the port
		/// name and serial number.
		/// </summary>
		private string resourceName;
		private string softwareVersion;
		private string sensor;
		private float sensorMaxPower;
		/// <summary>
		/// Reflected types and members are cached by the constructor, so the interop assembly is
		/// never referenced at compile time.
		/// </summary>
		private Type resourceManagerType;
		private Type formattedIO488Type;		
		/// <summary>
		/// COM objects created by each Open and released by Close; they are only usable while
		/// isOpen is true.
		/// </summary>
		private Object rMgr;
		private Object dev;
		private Object IO;
		private PropertyInfo dev_IO;
		private MethodInfo rMgr_Open;
		private PropertyInfo dev_IO_Timeout;
		private MethodInfo dev_IO_Clear;
		private MethodInfo dev_IO_Close;
		private MethodInfo dev_WriteString;
		private MethodInfo dev_ReadString;
		private PropertyInfo dev_IO_LastStatus;
		
		/// <summary>
		/// The numeric values match the sensor type field of SYST:SENS:IDN?, and only Photodiode
		/// (1) is compared, in Open.
		/// </summary>
		public enum PowermeterSensorType
		{
			None,
			Photodiode,
			Thermo,
			Pyro
		}
		/// <summary>
		/// Stays empty until Open gets through the sensor queries.
		/// </summary>
		private string sensorString = "";
		#region static
		private const string DeviceID = "PM100USB";
		private const string VIDPID = "VID_1313&PID_8072";
		/// <summary>
		/// VISA search expression that keeps USB instruments whose manufacturer and model code
		/// attributes match.
		/// </summary>
		private const string FindPatternPM100USB ="USB?*INSTR{VI_ATTR_MANF_ID==0x1313 && VI_ATTR_MODEL_CODE==0x8072}";

		/// <summary>
		/// Any failure, such as a WMI error, no matching USB device or missing VISA, is swallowed
		/// and yields an empty array; the loop stops at the first match because one FindRsrc call
		/// already lists every matching resource.
		/// </summary>
		public static PM100USB[] SearchDevices()
		{
			var devices = new List<PM100USB>();

			using (var query = new ManagementObjectSearcher("Select * From Win32_USBControllerDevice"))
			{
				try
				{
					using (var instances = query.Get())
					{
						foreach (var instance in instances)
						{
							// The text form of each WMI association instance contains the device
							// path, which is searched for the vendor and product id.
							if(instance.ToString().Contains(VIDPID))
							{
								var iviAssembly = GetIviAssembly();
								if(iviAssembly == null) break;
								var resourceManagerType = iviAssembly.GetType("Ivi.Visa.Interop.ResourceManagerClass");
								var resourceManager = System.Activator.CreateInstance(resourceManagerType);
								var FindRsrcMethod = resourceManagerType.GetMethod("FindRsrc");
								var resList = (string[])FindRsrcMethod.Invoke(resourceManager, new object[]{FindPatternPM100USB});
								foreach(string resource in resList)
									devices.Add(new PM100USB(resource));
								try {Marshal.ReleaseComObject(resourceManager);} catch(Exception) {}
								break;
							}
						}
					}
				}
				catch (Exception) {}
			}
			return devices.ToArray();
		}
		/// <summary>
		/// Chooses the registry key and relative DLL path by process bitness and returns null when
		/// the InstDir value is missing; Assembly.LoadFile throws if the file itself is absent.
		/// </summary>
		private static Assembly GetIviAssembly()
		{
			string HKLMKEY;
			string IviRelativePath;
			if (SystemProperties.RunningAs64Bit)
			{
				HKLMKEY = @"Software\National Instruments\NI-VISA";
				IviRelativePath = @"VisaCom64\Primary Interop Assemblies\Ivi.Visa.Interop.dll";
			}
			else
			{
				HKLMKEY = @"Software\National Instruments\NI-VISA for Windows 95/NT";
				IviRelativePath = @"VisaCom\Primary Interop Assemblies\Ivi.Visa.Interop.dll";
			}
			var NIVisaInstallDir = GetRegKey(RegistryHive.LocalMachine, HKLMKEY, "InstDir");
			if (NIVisaInstallDir == null) return null;
			string IviAssemblyPath = System.IO.Path.Combine(NIVisaInstallDir, IviRelativePath);
			return Assembly.LoadFile(IviAssemblyPath);
		}
		/// <summary>
		/// Returns null when either the key or the value is missing; RegistryView.Default means a
		/// 32-bit process reads the redirected 32-bit view.
		/// </summary>
		private static string GetRegKey(RegistryHive RegHive, string KeyName, string PropertyName)
		{
			using (var hklm = RegistryKey.OpenBaseKey(RegHive, RegistryView.Default))
			using (var key = hklm.OpenSubKey(KeyName))
			{
				if (key == null) return null;
				var val = key.GetValue(PropertyName);
				if (val == null) return null;
				return val.ToString();
			}
		}
		#endregion

		/// <summary>
		/// Only prepares reflection and names, without touching the device. Splitting
		/// "USB0::0x1313::0x8072::M00123456::INSTR" on "::" gives index 0 "USB0" as port and index
		/// 3 "M00123456" as serial; fewer than four parts throws IndexOutOfRangeException.
		/// </summary>
		public PM100USB(string ResourceName)
		{
			var iviAssembly = GetIviAssembly();
			if(iviAssembly == null)
				throw new Exception("NI-VISA runtime is not installed.");
			resourceManagerType = iviAssembly.GetType("Ivi.Visa.Interop.ResourceManagerClass");
			formattedIO488Type = iviAssembly.GetType("Ivi.Visa.Interop.FormattedIO488Class");
			var imessageType = iviAssembly.GetType("Ivi.Visa.Interop.IMessage");
			rMgr_Open = resourceManagerType.GetMethod("Open");
			dev_WriteString = formattedIO488Type.GetMethod("WriteString");
			dev_ReadString = formattedIO488Type.GetMethod("ReadString");
			dev_IO = formattedIO488Type.GetProperty("IO");
			dev_IO_Timeout = imessageType.GetProperty("Timeout");
			dev_IO_Clear = imessageType.GetMethod("Clear");
			dev_IO_Close = imessageType.GetMethod("Close");
			dev_IO_LastStatus = imessageType.GetProperty("LastStatus");
			resourceName = ResourceName;
			var portList = Regex.Split(ResourceName, "::");
			portName = portList[0];
			serialNo = portList[3];
			modelName = DeviceID;
			manufacturer = "Thorlabs";
		}

		public virtual string SoftwareVersion { get { return softwareVersion; } }

		public override void Open()
		{
			// Calling Close first lets Open be repeated without leaking the previous session.
			Close();
			try
			{
				rMgr = System.Activator.CreateInstance(resourceManagerType);
				dev = System.Activator.CreateInstance(formattedIO488Type);
				IO = rMgr_Open.Invoke(rMgr, new object[]{resourceName,0,2000,""});
				dev_IO.SetValue(dev, IO, null);
				dev_IO_Timeout.SetValue(IO, 2000, null);
				dev_IO_Clear.Invoke(IO, null);
				// Must be set before the queries below, because SendCommand and ReadString throw
				// while closed, and so that the catch blocks' Close really releases the session.
				isOpen = true;
				Thread.Sleep(100);
				// *IDN? replies with comma-separated fields; index 3 is kept as the software
				// version without its trailing newline.
				var identity = ReadString("*IDN?").Split(',');
				manufacturer = identity[0];
				modelName = identity[1];
				softwareVersion = identity[3].TrimEnd('\n');
				identity = ReadString("SYST:SENS:IDN?").Split(',');
				sensor = identity[0];
				sensorMaxPower = ReadFloat("SENS:POW:RANG:UPP? MAX");
				maxWavelength = ReadFloat("SENS:CORR:WAV? MAX");
				minWavelength = ReadFloat("SENS:CORR:WAV? MIN");
				// Combines type and subtype into one key, e.g. type 2 and subtype 1 give 2*256+1 =
				// 0x201, "Thermopile adapter"; unknown pairs fall to the default text.
				var type_subtype = Int32.Parse(identity[3]) * 256 + Int32.Parse(identity[4]);
				string type;
				switch (type_subtype)
				{
					case 0x000: type = "No sensor"; break;
					case 0x101: type = "Photodiode adapter"; break;
					case 0x102: type = "Single photodiode"; break;
					case 0x103: type = "Single photodiode with filter switch"; break;
					case 0x112: type = "Single photodiode with temperature sensor"; break;
					case 0x201: type = "Thermopile adapter"; break;
					case 0x202: type = "Thermopile sensor"; break;
					case 0x212: type = "Thermopile sensor with temperature sensor"; break;
					case 0x301: type = "Pyroelectric adapter"; break;
					case 0x302: type = "Pyroelectric sensor"; break;
					case 0x312: type = "Pyroelectric sensor with temperature sensor"; break;
					default: type = "Sensor type: " + identity[3] + ", subtype: " + identity[4]; break;
				}
				if(Int32.Parse(identity[3])==(int)PowermeterSensorType.Photodiode) 
					SendCommand("INP:PDI:FILT:LPAS:STAT ON");
				// Each set bit adds a phrase, e.g. 0x21 sets bits 0 and 5, giving ", power sensor,
				// wavelength settable", and Substring(2) drops the leading ", ".
				int capab_bits = Int32.Parse(identity[5]);
				string capab = "";
				if ((capab_bits & (1 << 0)) != 0) capab += ", power sensor";
				if ((capab_bits & (1 << 1)) != 0) capab += ", energy sensor";
				if ((capab_bits & (1 << 4)) != 0) capab += ", responsivity settable";
				if ((capab_bits & (1 << 5)) != 0) capab += ", wavelength settable";
				if ((capab_bits & (1 << 6)) != 0) capab += ", time constant settable";
				if ((capab_bits & (1 << 8)) != 0) capab += ", temperature sensor";
				if (capab == "") capab = "(none)"; else capab = capab.Substring(2);
				// Built before the model overrides below, so for those sensors it shows the
				// device-reported maximum while SensorMaxPower returns the override.
				sensorString =	sensor + Environment.NewLine + identity[1] + Environment.NewLine + identity[2] + Environment.NewLine +								
								type + Environment.NewLine +								
								capab + Environment.NewLine +
								sensorMaxPower.ToString() + Environment.NewLine;
				if(Sensor == "S142C")
				{
					apertureSize = 37.699112f; //aperture: 6.9 mm
					sensorMaxPower = 5000000E-6f; //max power: 5000 mW 
				}
				if(Sensor == "S130VC")
				{
					apertureSize = 29.84513f; //aperture: 6.2mm
					sensorMaxPower = 50000E-6f; //max power: 50 mW 
				}
			}
			catch(TargetInvocationException exc)
			{
				// Close releases a session that was opened before the failure.
				Close();
				throw exc.InnerException;
			}
			catch
			{ 
				Close();
				throw;
			}
		}
		/// <summary>
		/// Does nothing when not open; each release is wrapped separately so one failure does not
		/// skip the rest.
		/// </summary>
		public override void Close()
		{
			if(!isOpen) return;
			try {dev_IO_Close.Invoke(IO, null);} catch(Exception) {}
			try {Marshal.ReleaseComObject(dev);} catch(Exception) {}
			try {Marshal.ReleaseComObject(rMgr);} catch(Exception) {}
			isOpen = false;
		}

		public override float Power 
		{
			get
			{
				return ReadFloat("MEAS:SCAL:POW?");
			}
		}
		public virtual float PowerRange
		{
			get
			{
				return ReadFloat("SENS:POW:RANG?");
			}
		}
		public virtual bool AutoRanging
		{
			get
			{
				return ReadInteger("SENS:POW:RANG:AUTO?") != 0;
			}
			set
			{
				SendCommand("SENS:POW:RANG:AUTO " + (value ? "1" : "0"));
			}
		}
		public int Averaging
		{
			get
			{
				return ReadInteger("SENS:AVER:COUN?");
			}
			set
			{
				SendCommand("SENS:AVER:COUN "+value.ToString());
			}
		}
		public override float Wavelength
		{
			get
			{
				return ReadFloat("SENS:CORR:WAV?");
			}
			set
			{
				// The bounds come from the limits read in Open; invariant formatting keeps a '.'
				// decimal point whatever the current culture.
				if(value > maxWavelength || value < minWavelength)
					throw new ArgumentException("Wavelength out of range.");
				SendCommand("SENS:CORR:WAV " + value.ToString(NumberFormatInfo.InvariantInfo));
			}
		}
		public string SensorString { get { return sensorString; } }
		public string Sensor { get { return sensor; } }
		public float SensorMaxPower { get { return sensorMaxPower; } }
		#region Zero Adjust
		/// <summary>
		/// Starts zeroing, then polls the status every 100 ms while it reads 1, so at least one 100
		/// ms wait always happens; after 5 s it throws.
		/// </summary>
		public void ZeroAdjust()
		{
			SendCommand("SENS:CORR:COLL:ZERO:INIT");	
			var zeroAdjustStart = DateTime.Now;
			do 
			{
				Thread.Sleep(100);
				if(DateTime.Now - zeroAdjustStart > TimeSpan.FromSeconds(5)) 
					throw new Exception("Timeout during Zero Adjust."); 
			} while(ReadInteger("SENS:CORR:COLL:ZERO:STAT?")==1);
		}
		#endregion
		#region communication
		/// <summary>
		/// Waits 10 ms before every write; reflection wraps device errors in
		/// TargetInvocationException, which is unwrapped so callers see the VISA exception.
		/// </summary>
		private void SendCommand(string command)
		{
			try
			{
				Thread.Sleep(10);
				if(!isOpen) throw new InvalidOperationException("Device connection is closed.");
				dev_WriteString.Invoke(dev, new object[]{command, true});
				CheckError();
			}
			catch(TargetInvocationException exc)
			{
				throw exc.InnerException;
			}
		}
		/// <summary>
		/// Writes the query, reads one reply, then runs CheckError, so a device error surfaces
		/// before the reply is returned.
		/// </summary>
		private string ReadString(string command)
		{
			try
			{
				Thread.Sleep(10);
				if(!isOpen) throw new InvalidOperationException("Device connection is closed.");
				dev_WriteString.Invoke(dev, new object[]{command, true});
				string ret = (string)dev_ReadString.Invoke(dev, null);
				CheckError();
				return ret;
			}
			catch(TargetInvocationException exc)
			{
				throw exc.InnerException;
			}
		}
		private float ReadFloat(string command) 
		{
			// The reply usually ends in a newline, which the default number styles of Single.Parse
			// and Int32.Parse accept as trailing white space.
			return Single.Parse(ReadString(command), NumberFormatInfo.InvariantInfo);
		}
		private int ReadInteger(string command) 
		{
			return Int32.Parse(ReadString(command));
		}
		/// <summary>
		/// A negative LastStatus is a VISA failure. Otherwise SYST:ERR? is repeated until an entry
		/// starts with 0, and all earlier entries are joined into one exception; it invokes the
		/// reflected methods directly, not ReadString, so the check does not recurse.
		/// </summary>
		private void CheckError()
		{
			var stb = (int)dev_IO_LastStatus.GetValue(IO, null);
			if(stb < 0) throw new DeviceCommunicationException("Communication error " + stb);
			try
			{
				string ErrText = null;
				string errstr;
				do
				{
					Thread.Sleep(10);
					dev_WriteString.Invoke(dev, new object[]{"SYST:ERR?", true});
					errstr = (string)dev_ReadString.Invoke(dev, null);
					// The number is the text before the first comma, e.g. "0,..." ends the loop; a
					// reply with no comma makes Substring throw.
					var errnum = Int32.Parse(errstr.Substring(0, errstr.IndexOf(',')));
					if(errnum == 0) break;
					if (ErrText == null) ErrText = errstr; else ErrText += errstr;
				} while(true);
				if (ErrText != null) throw new InvalidOperationException(ErrText);
			}
			catch(TargetInvocationException exc)
			{
				throw exc.InnerException;
			}
		}
		#endregion
	}
}
