/*
 * Controls a light source reached through FtdiInterface and maps between a linearized power scale
 * and the raw value the device uses. The text protocol sends "X?" to read and "X=value" to write.
 * Each reply starts with a status digit that ReadReply turns into a payload or an exception, and
 * lastcmd keeps the latest command so that errors can name it. Open resets the device with INIT,
 * reads identity and properties, calls LoadUserCalibration and turns linearity correction on,
 * which derives maxOutputPower from maxUncorrectedPower. Enabled and OutputPower answer from
 * cached values that only their setters and ReadDeviceProperties refresh.
 */
using System;
using System.Globalization;
using System.Threading;
using System.Collections.Generic;
using RgbDriverKit;

namespace DeviceClasses
{
	public class LinearizedLightBox:LinearizedLightSource, ITemperatureControlled
	{
		/// <summary>
		/// A node matches when its ID equals one of these values and its description starts with
		/// one of Descriptions.
		/// </summary>
		private static int[] VendorProductIDs={0x04036014, 0x04036001};
		private static string[] Descriptions={"LightBox"};
		
		
		private string ftdiSerialNo;
		protected float MinFirmwareVersionRequired=1.2f;
		
		private LightSourceType type=LightSourceType.Unknown;
		private string modelID="";
		private string featureDescription="";
		
		private string ValueNotAvailableString="Value not available";
		
		protected CommunicationInterface port;
		
		private bool enabled;
		private float uncorrectedOutputPower;

		protected float minTemperature;
		protected float maxTemperature;
		protected float defaultTemperature;
		
		private string lastcmd;
		
		public static LinearizedLightBox[] SearchDevices()
		{
			// Find all FTDI devices that look like they have a light source controller attached
			List<LinearizedLightBox> devices=new List<LinearizedLightBox>();
			
			FtdiInterface.FT_DEVICE_LIST_INFO_NODE[] nodes=FtdiInterface.GetDevices();
			for(int i=0;i<nodes.Length;i++)
			{
				// Check the VID/PID
				for(int v=0;v<VendorProductIDs.Length;v++)
				{
					if(nodes[i].ID==VendorProductIDs[v])
					{
						// Check the description
						for(int d=0;d<Descriptions.Length;d++)
						{
							if(nodes[i].Description.StartsWith(Descriptions[d], StringComparison.Ordinal))
							{
								// We found a match
								LinearizedLightBox newdev=new LinearizedLightBox(nodes[i].SerialNumber, nodes[i].Description);
								devices.Add(newdev);
							
								break; // Just add this device once, if for some reason more than one description matches.
							}
						}
					}
				}
			}
			
			return devices.ToArray(); // Devices found, but not neccessarily opened yet.
		}
		
		
		public LinearizedLightBox(string ftdiSerialNo, string modelName)
		{
			port=new FtdiInterface(ftdiSerialNo);
			this.ftdiSerialNo=ftdiSerialNo;
			
			// The serial number drops the first two characters and then any leading zeros, e.g.
			// "LB000123" gives "123"; a serial of two characters or fewer leaves serialNo unset
			// until Open reads "DS".
			if(ftdiSerialNo.Length>2)
			{
				serialNo=ftdiSerialNo.Substring(2).TrimStart('0');
			}
			
			this.modelName = "Linearized "+modelName;
			
			modulationModeAvailable[(int)ModulationModes.Analog]=true;
			
			outputPowerUnit=LightIntensityUnits.V;
		}
		
		public string FtdiSerialNo
		{
			get
			{
				return ftdiSerialNo;
			}
		}
		
		public override bool IsSameDeviceAs(Device OtherDevice)
		{
			if(OtherDevice==null) throw new NullReferenceException();
			
			if((OtherDevice is LinearizedLightBox)==false) return false;
			
			return (OtherDevice as LinearizedLightBox).FtdiSerialNo==FtdiSerialNo;
		}
		
		public override void Open()
		{
			Close(); // Reset the device in case it is open.
			
			(port as FtdiInterface).BaudRate=57600;
			port.Open();
			
			try
			{
				// Set defaults so we can initially connect to devices
				// with different wavelengths. Real values are then read
				// in ReadDeviceProperties
				wavelength=500.0f;
				// isOpen is set before INIT because WriteString and ReadString refuse to run while
				// it is false.
				isOpen=true;
				
				// Reset the device as this is needed before reading
				// device info
				try
				{
					WriteString("INIT","");
				}
				catch(DeviceCommunicationException)
				{
					// INIT throws DeviceCommunicationException on an empty reply, on status '7' or
					// on an unexpected payload; these become DeviceNotFoundException, while other
					// errors pass through unchanged.
					throw new DeviceNotFoundException("Device does not respond.");
				}
				
				manufacturer=ReadString("DM");
				serialNo=ReadString("DS");
				modelName=ReadString("DT");
				modelName="Linearized "+modelName;
				
				// Load user calibration settings
				ReadDeviceProperties();
				LoadUserCalibration();
				UseLinearityCorrection=true;
			}
			catch
			{
				// Any failure, including a firmware that is too old, sends BYE, closes the port
				// and rethrows the original exception.
				Close();
				throw;
			}
		}
		
		
		// Read all internal properties from Lightbox (could be needed again after a user calibration reset)
		protected void ReadDeviceProperties()
		{
			wavelength=ReadFloat("DW");
			modelID=ReadString("DI");
			// For this model ID the type depends on the reported wavelength: 100 or less gives LED
			// and above 100 gives Unknown. Any other ID leaves type as it was, which is Unknown
			// for a new instance.
			if(modelID=="ID0107")
			{
				if(wavelength>100)
				{
					type = LightSourceType.Unknown;
				}
				else
				{
					type = LightSourceType.LED;
				}
			}
			// The firmware reply is parsed as a decimal number: "1.1" is below 1.2 and throws,
			// while "1.2" passes.
			if(float.Parse(SoftwareVersion,NumberFormatInfo.InvariantInfo)<MinFirmwareVersionRequired)
			{
				throw new InvalidFirmwareException("The firmware version "+SoftwareVersion+" is too old for this driver. Please update your device. You can download the latest firmware version from our website.");
			}
			
			// These reads fill the caches that Enabled and OutputPower return, plus the limits
			// used by UseLinearityCorrection and the temperature properties.
			enabled=ReadInt("O")==1;
			uncorrectedOutputPower=ReadFloat("P");
			maxUncorrectedPower=ReadFloat("LP");
			ReadString("DF");
			defaultTemperature=ReadFloat("TD");
			minTemperature=ReadFloat("LTN");
			maxTemperature=ReadFloat("LTP");

			featureDescription="";
		}
		
		public override void Close()
		{
			if(isOpen==false) return;
			
			try
			{
				port.WriteLine("BYE");
			}
			catch {}
			
			try
			{
				port.Close();
			}
			catch {}
			
			isOpen=false;
		}
		
		public override bool CheckDeviceRemoved()
		{
			if(isOpen==false) return false;
			
			// Removal is reported only once: the first call that finds the port closed clears
			// isOpen, so later calls return false.
			if(port.IsOpen) return false;
			
			isOpen=false;
			return true;
		}
		
		public virtual void OpenForDebug()
		{
			try
			{
				Open();
			}
			catch
			{
				// When Open fails at any step, the port is reopened and purged without reading any
				// properties, which leaves raw ReadString and WriteString usable.
				lock(port)
				{
					port.Open();
					port.Purge();
					isOpen=true;
				}
			}
		}

		
		public override bool Enabled
		{
			get
			{
				return enabled;
			}
			set
			{
				// The cache is updated only after the write succeeds, because WriteInt throws when
				// the device reports an error; true is sent as "O=1".
				WriteInt("O",Convert.ToInt32(value));
				enabled=value;
				OnEnabledChanged();
			}
		}
		
		public override LightSourceType Type
		{
			get
			{
				return type;
			}
		}
		
		public override TimeSpan TotalOperatingTime
		{
			get
			{
				// Parse hh:mm string into TimeSpan
				String str=ReadString("R");
				
				try
				{
					int pos=str.IndexOf(':');
					// A reply of "123:45" gives 123 hours 45 minutes (5 days 03:45). A reply
					// without a colon makes Substring throw and returns Zero, but an error from
					// ReadString itself is not caught.
					return new TimeSpan(Int32.Parse(str.Substring(0,pos),CultureInfo.InvariantCulture),Int32.Parse(str.Substring(pos+1),CultureInfo.InvariantCulture),0);
				}
				catch
				{
					return TimeSpan.Zero; // Probably not supported by lightbox firmware, or error
				}
			}
		}
		
		public override LightSourceStatusFlags Status
		{
			get
			{
				int stat = ReadInt("S") & 0x0f; // Laser status is just the first four bits
				
				if(stat==0 && Enabled) // Not yet properly initialized
				{
					return LightSourceStatusFlags.Starting;
				}
				
				LightSourceStatusFlags actual=LightSourceStatusFlags.Ok;
				
				if(Enabled==false)
				{
					actual|=LightSourceStatusFlags.Off;
				}
				
				if((stat & 0x02)!=0)
				{
					actual|=LightSourceStatusFlags.Fault;
				}
				
				if((stat & 0x04)!=0)
				{
					actual|=LightSourceStatusFlags.Warning;
				}
				
				// Only one temperature flag is added: error bit 0x01 wins over 0x02, and any other
				// code gives the generic Temperature flag. Status 0x0A with error code 0x02 gives
				// Fault and TemperatureMin.
				if((stat & 0x08)!=0)
				{
					// Error occurred - we need to find the exact error code
					int ecode=ReadInt("E");
					
					if((ecode & 0x01)!=0)
					{
						actual|=LightSourceStatusFlags.TemperatureMax;
					}
					else
					{
						if((ecode & 0x02)!=0)
						{
							actual|=LightSourceStatusFlags.TemperatureMin;
						}
						else
						{
							actual|=LightSourceStatusFlags.Temperature;
						}
					}
					
				}
				
				return actual;
			}
		}
		
		public override float OutputPower
		{
			get
			{
				// take corrected output power into account
				float correctedpower=GetCorrectedPower(uncorrectedOutputPower);
				
				// early linearizations may have weird domain, avoid negative outputs
				return (correctedpower<0.0f ? 0.0f : correctedpower);
			}
			
			set
			{
				// The range check uses maxOutputPower, which is in mW with linearity correction on
				// and in V with it off.
				if(value<0.0f || value>maxOutputPower) throw new ArgumentException("Output power out of range.");
				uncorrectedOutputPower=GetUncorrectedPower(value);
				// early linearizations may have weird domain, avoid negative outputs
				if(uncorrectedOutputPower<0.0f) uncorrectedOutputPower=0.0f;
				// early linearizations may have weird domain, avoid too large outputs
				if(uncorrectedOutputPower>maxUncorrectedPower) uncorrectedOutputPower=maxUncorrectedPower;
				// WriteFloat rounds to one decimal, so 2.46 is sent as "P=2.5" while the cache
				// keeps 2.46.
				WriteFloat("P",uncorrectedOutputPower);
				
				OnOutputPowerChanged();
			}
		}
		
		
		public override bool UseLinearityCorrection
		{
			get
			{
				return useLinearityCorrection;
			}
			set
			{
				useLinearityCorrection=value;
				// Switching modes changes both the unit and maxOutputPower. That needs
				// maxUncorrectedPower to be read first, which Open does by calling
				// ReadDeviceProperties before setting this.
				if(useLinearityCorrection)
				{
					// we want to display the linearized (!) power
					outputPowerUnit=LightIntensityUnits.mW;
					
					// pre-calculate this as it might be used many times
					maxOutputPower=GetCorrectedPower(maxUncorrectedPower);
				}
				else
				{
					// we want to display the uncorrected power
					outputPowerUnit=LightIntensityUnits.V;
					
					maxOutputPower=maxUncorrectedPower;
				}
				
				OnOutputPowerChanged();
				
			}
		}
		
		
		public override ModulationModes ModulationMode 
		{ 
			get {return ModulationModes.Analog;} 
			set
			{
				if(value!=ModulationModes.Analog) throw new ArgumentException("This device does not support this modulation mode.");
			}
		}
		
		public virtual float ActualTemperature
		{
			get
			{
				try
				{
					return ReadFloat("T");
				}
				catch(InvalidOperationException ex)
				{
					// The prefix matches errors built from status '8' in ReadReply; those are
					// replaced by the decoded error register when it is non-empty.
					if(ex.Message.StartsWith(ValueNotAvailableString, StringComparison.Ordinal))
					{
						// Maybe there is a better exception message which explains the issue in
						// detail in OperationErrorString.
						string str=OperationErrorString;
						
						if(str=="") // No better error description available. Relay original exception
						{
							throw;
						}
						
						throw new InvalidOperationException(str);
					}
					
					throw;
				}
			}
		}
		
		public virtual bool CanSetTargetTemperature
		{
			get
			{
				return false;
			}
		}
		public virtual float TargetTemperature
		{
			get
			{
				// The target is fixed at the device default read by ReadDeviceProperties, and
				// setting it always throws.
				return DefaultTemperature;
			}
			set
			{
				throw new InvalidOperationException("Cannot set target temperature");
			}
		}
		public event EventHandler TargetTemperatureChanged;
		public virtual float MinTemperature
		{
			get
			{
				return minTemperature;
			}
		}
		public virtual float MaxTemperature
		{
			get
			{
				return maxTemperature;
			}
		}
		public virtual float DefaultTemperature
		{
			get
			{
				return defaultTemperature;
			}
		}
		public virtual bool TargetTemperatureReached
		{
			get
			{
				return true;
			}
		}
		public virtual string HardwareVersion
		{
			get
			{
				return ReadString("DH");
			}
		}
		public virtual string SoftwareVersion
		{
			get
			{
				// Read software version of device (not for PC!)
				return ReadString("DO");
			}
		}

		public virtual string ModelID
		{
			get
			{
				return modelID;
			}
		}

		public String FeatureDescription
		{
			get
			{
				return featureDescription;
			}
		}

		public string OperationErrorString
		{
			get
			{
				string str="";
				
				// Only the low 16 bits of the error register are kept, and each set bit adds a
				// phrase: 0x05 gives "laser head temperature too high, temperature sensor cable
				// broken".
				UInt16 err=(UInt16)ReadInt("E");
				
				if((err & 0x01)==0x01)
				{
					str+="laser head temperature too high, ";
				}
				if((err & 0x02)==0x02)
				{
					str+="laser head temperature too low, ";
				}
				if((err & 0x04)==0x04)
				{
					str+="temperature sensor cable broken, ";
				}
				if((err & 0x08)==0x08)
				{
					str+="temperature sensor shortened, ";
				}
				if((err & 0x10)==0x10)
				{
					str+="laser driver temperature too high, ";
				}
				if((err & 0x20)==0x20)
				{
					str+="TEC controller temperature too high, ";
				}
				if((err & 0x40)==0x40)
				{
					str+="laser current too high, ";
				}
				if((err & 0x80)==0x80)
				{
					str+="fatal internal error "+ReadString("IE")+", ";
				}
				
				if(str=="") return "";
				return str.Substring(0,str.Length-2);
			}
		}
		
		public virtual void StartIspBootloader(String password)
		{
			// Invoke ISP bootloader (e.g. for firmware update)
			if(isOpen==false) throw new InvalidOperationException("Device connection is closed.");
			// The command goes straight to the port rather than through WriteString, so no
			// empty-payload check applies. Afterwards the port is purged and closed without BYE,
			// and the instance must be opened again before further use.
			lastcmd="UPDATE="+password;
			port.WriteLine(lastcmd);
			
			ReadReply();
			
			Thread.Sleep(50);
			port.Purge();
			port.Close();
			isOpen=false;
		}
		
		
		///////////////////////////////////
		// integrated serial port interface
		// This interface is completely proprietary.
		
		protected virtual float ReadFloat(String command)
		{
			return Single.Parse(ReadString(command),CultureInfo.InvariantCulture);
		}
		
		protected virtual int ReadInt(String command)
		{
			string rs=ReadString(command);
			// detect 0x-prefix hex number
			if(rs.Length>2 && rs[1]=='x') return Convert.ToInt32(rs, 16);
			// .. or just decimal
			else                          return Convert.ToInt32(rs, CultureInfo.InvariantCulture);
		}

		public virtual string ReadString(String command)
		{
			if(isOpen==false) throw new InvalidOperationException("Device connection is closed.");
			
			lastcmd=command+"?";
			
			port.WriteLine(lastcmd);
			return ReadReply();
		}
		
		protected virtual void WriteFloat(String command, Single value)
		{
			WriteString(command,value.ToString("0.0", NumberFormatInfo.InvariantInfo));
		}
		
		protected virtual void WriteInt(String command, int value)
		{
			WriteString(command, value.ToString(CultureInfo.InvariantCulture));
		}
		
		public virtual void WriteString(String command, String value)
		{
			if(isOpen==false) throw new InvalidOperationException("Device connection is closed.");
			
			// A null or empty value sends the bare command, as INIT does; any non-empty payload in
			// the reply counts as a protocol error.
			if(String.IsNullOrEmpty(value))
			{
				lastcmd=command;
			}
			else
			{
				lastcmd=command+"="+value;
			}
			
			port.WriteLine(lastcmd);
			string reply=ReadReply();
			if(String.IsNullOrEmpty(reply)==false) throw new DeviceCommunicationException("Unexpected reply from device: '"+reply+"'");
		}
		
		protected virtual string ReadReply()
		{
			string reply=port.ReadLine();
			// An empty line counts as no reply and throws DeviceCommunicationException, the same
			// type as status '7', which Open turns into DeviceNotFoundException during INIT.
			if(reply=="") throw new DeviceCommunicationException("No reply from device.");
			
			char firstchar=reply[0];
			
			if(firstchar=='0')
			{
				// Response OK
				if(reply.Length>2)
				{
					// Skips the status digit and the character after it, so "0 532.0" returns
					// "532.0" while "0" alone returns an empty payload.
					return reply.Substring(2);
				}
				return "";
			}
			
			// Error cases follow
			string ex=" when sending command '"+lastcmd+"'";
			switch(firstchar)
			{
				case '1':
					throw new InvalidOperationException("Invalid command"+ex);
				case '2':
					throw new InvalidOperationException("Parameter error"+ex);
				case '3':
					throw new InvalidOperationException("Invalid value"+ex);
				case '4':
					throw new InvalidOperationException("Invalid code"+ex);
				case '5':
					throw new InvalidOperationException("Device locked"+ex);
				case '6':
					throw new InvalidOperationException("Function not supported"+ex);
				case '7':
					throw new DeviceCommunicationException("Communication time out"+ex);
				case '8':
					throw new InvalidOperationException(ValueNotAvailableString+ex);
				default:
					throw new Exception("Unknown error '"+firstchar+"'"+ex);
			}
		}
	}
}
