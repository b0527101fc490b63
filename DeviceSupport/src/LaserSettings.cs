/*
 * Holds an RGB laser's configuration as 31 numeric items plus a few text fields, and moves it
 * between the laser's command interface, an INI file and the indexed storage of the base class.
 * Four static arrays run in parallel (item names, display names, write commands and read
 * commands), each entry at the same index as the LaserSettingsItems value that the switch and
 * WriteToDevice use. ReadFromDevice queries each item and converts the reply into a uint or one of
 * three sentinels. WriteToDevice clears the laser's stored settings, then sends a fixed command
 * sequence that ends with C_SAVE. The INI methods handle every item but the first two, under a
 * section the caller chooses.
 */
using System;
using RgbDriverKit;
using ScienceKit;

namespace DeviceSupport
{
    public class LaserSettings : DeviceSettings
    {
        /// <summary>
        /// Sentinels stored in place of a value: NotAvailable when the device or INI file gives
        /// none, ParseError when a reply can't be converted, NotImplemented for OpticalFeatures,
        /// whose reply is not numeric.
        /// </summary>
        public const uint SettingNotAvailable = 0xfffffffe;
        public const uint SettingParseError = 0xfffffffd;
        public const uint SettingNotImplemented = 0xfffffffc;
        /// <summary>
        /// INI key names; the order defines each item's index, shared with the other three arrays
        /// and with LaserSettingsItems, so an entry can't be moved or inserted in one array without
        /// the others.
        /// </summary>
        private static string[] itemNames = {"SettingsVersion",
                                             "SerialNumber",
                                             "LaserVoltage",
                                             "BasePlateNtcBValue",
                                             "BasePlateNtcNominalValue",
                                             "BasePlateOverTemperature",
                                             "BasePlateUnderTemperature",
                                             "LaserNtcBValue",
                                             "LaserNtcNominalValue",
                                             "LaserDefaultTemperature",
                                             "LaserTemperatureUpperLimit",
                                             "LaserTemperatureLowerLimit",
                                             "LaserOverTemperature",
                                             "LaserUnderTemperature",
                                             "TemperatureOkTolerance",
                                             "OpticalFeatures",
                                             "DeviceID",
                                             "MaxPower",
                                             "Wavelength",
                                             "MaxFrequency",
                                             "ThresholdCurrent",
                                             "OperatingCurrent_Analog",
                                             "OperatingCurrent_CW",
                                             "HardwareVersion",
                                             "CalibrationVersion",
                                             "CDRHDelay",
                                             "StartupEmission",
                                             "Echo",
                                             "IgnoreInterlock",
                                             "IgnoreKeySwitch",
                                             "SelfPowered"};
        /// <summary>
        /// Labels for display; the bracketed units show the scale held in settings, e.g.
        /// temperatures in thousandths of a degree Celsius.
        /// </summary>
        private static string[] itemDisplayNames = {"Settings Version",
                                             "Serial Number",
                                             "Laser Voltage [?]",
                                             "Base Plate NTC B-Value",
                                             "Base Plate NTC Nominal Value",
                                             "Base Plate Over-Temperature [m°C]",
                                             "Base Plate Under-Temperature [m°C]",
                                             "Laser NTC B-Value",
                                             "Laser NTC Nominal Value",
                                             "Laser Default Temperature [m°C]",
                                             "Laser Temperature Upper Limit [m°C]",
                                             "Laser Temperature Lower Limit [m°C]",
                                             "Laser Over-Temperature [m°C]",
                                             "Laser Under-Temperature [m°C]",
                                             "Temperature OK Tolerance [mK]",
                                             "Optical Features",
                                             "Device ID",
                                             "Max. Power [mW]",
                                             "Emission Wavelength [nm]",
                                             "Max. Frequency [Hz]",
                                             "Threshold Current",
                                             "Operating Current Analog",
                                             "Operating Current CW",
                                             "Hardware Version",
                                             "Calibration Version",
                                             "CDRH Delay",
                                             "Startup Emission",
                                             "Echo",
                                             "Ignore Interlock",
                                             "Ignore Key Switch",
                                             "Self-Powered"};
        /// <summary>
        /// Per-item set commands; several differ from the read commands below, such as C_DS against
        /// DS for the serial number or C_LASER_TEMPERATURE against TD for the default temperature.
        /// </summary>
        private static string[] itemWriteCmds = { "",// Version
                                             "C_DS",// Serial Number
                                             "C_LASERVOLTAGE",// Laser Voltage [?]
                                             "C_BASE_NTC_B_VALUE",// Base Plate NTC B-Value
                                             "C_BASE_NTC_NOMINAL_VALUE",// Base Plate NTC Nominal
                                             "C_BASE_OVER_TEMPERATURE",// Base Plate Over-Temp.
                                             "C_BASE_UNDER_TEMPERATURE",// Base Plate Under-Temp.
                                             "C_LASER_NTC_B_VALUE",// Laser NTC B-Value
                                             "C_LASER_NTC_NOMINAL_VALUE",// Laser NTC Nominal Value
                                             "C_LASER_TEMPERATURE",// Laser Default Temperature
                                             "C_LASER_TEMPERATURE_UPPER_LIMIT",// Laser Temperature Upper Limit
                                             "C_LASER_TEMPERATURE_LOWER_LIMIT",// Laser Temperature Lower Limit
                                             "C_LASER_OVER_TEMPERATURE",// Laser Over-Temperature
                                             "C_LASER_UNDER_TEMPERATURE",// Laser Under-Temperature
                                             "C_TEMPERATURE_OK_TOLERANCE",// Temperature OK Tolerance
                                             "C_DF",// Optical Features
                                             "C_DI", // Device ID
                                             "C_LP",// Max. Power
                                             "C_DW",// Emission Wavelength
                                             "C_LF",// Max. Frequency
                                             "C_ITH", // Threshold Current
                                             "", // Operating Current Analog
                                             "C_IOP_CW", // Operating Current CW
                                             "C_DH", // Hardware Version
                                             "C_VERSION", // Calibration Version
                                             "SC", // CDRH Delay
                                             "SO", // Startup Emission
                                             "SE", // Echo
                                             "SI", // Ignore Interlock
                                             "SK", // Ignore Key
                                             "SA"};// Self-Powered
        /// <summary>
        /// Query command per item for ReadFromDevice; an empty string means the item is not read,
        /// so SettingsVersion and OperatingCurrent_Analog are skipped and keep whatever settings
        /// already holds.
        /// </summary>
        private static string[] itemReadCmds = { "",// Version
                                             "DS",// Serial Number
                                             "C_LASERVOLTAGE",// Laser Voltage [?]
                                             "C_BASE_NTC_B_VALUE",// Base Plate NTC B-Value
                                             "C_BASE_NTC_NOMINAL_VALUE",// Base Plate NTC Nominal
                                             "C_BASE_OVER_TEMPERATURE",// Base Plate Over-Temp.
                                             "C_BASE_UNDER_TEMPERATURE",// Base Plate Under-Temp.
                                             "C_LASER_NTC_B_VALUE",// Laser NTC B-Value
                                             "C_LASER_NTC_NOMINAL_VALUE",// Laser NTC Nominal Value
                                             "TD",// Laser Default Temp
                                             "C_LASER_TEMPERATURE_UPPER_LIMIT",// Laser Temp Upper Limit
                                             "C_LASER_TEMPERATURE_LOWER_LIMIT",// Laser Temp Lower Limit
                                             "C_LASER_OVER_TEMPERATURE",// Laser Over-Temp
                                             "C_LASER_UNDER_TEMPERATURE",// Laser Under-Temp
                                             "C_TEMPERATURE_OK_TOLERANCE",// Temp OK Tolerance
                                             "DF",// Optical Features
                                             "DI", // Device ID
                                             "LP",// Max. Power
                                             "DW",// Emission Wavelength
                                             "LF",// Max. Frequency
                                             "C_ITH", // Threshold Current
                                             "", // Operating Current Analog
                                             "C_IOP_CW", // Operating Current CW
                                             "C_DH", // Hardware Version
                                             "C_VERSION", // Calibration Version
                                             "SC", // CDRH Delay
                                             "SO", // Startup Emission
                                             "SE", // Echo
                                             "SI", // Ignore Interlock
                                             "SK", // Ignore Key
                                             "SA"};// Self-Powered

        /// <summary>
        /// Only the item count is fixed here; settings stays null until ReadFromDevice or a load
        /// method fills it, and a device must be attached through Laser before any device call.
        /// </summary>
        public LaserSettings()
        {
            this.numItems = itemNames.Length;
        }

        public override string[] ItemNames { get { return itemNames; } }
        public override string[] ItemDisplayNames { get { return itemDisplayNames; } }

        /// <summary>
        /// The getter returns null when the stored device is not an RgbLaser; the device methods
        /// below cast the same way, so with such a device they fail with a NullReferenceException.
        /// </summary>
        public RgbLaser Laser { get { return device as RgbLaser; } set { device = value; } }
        public string PartNumber { get; set; }
        public string Manufacturer { get; set; }
        public string DeviceDescription { get; set; }
        /// <summary>
        /// Set by WriteToDevice to the day it runs and read back by ReadFromDevice; it is not
        /// stored in INI sections.
        /// </summary>
        public string ProductionDate { get; set;}
		public string LoopControlType { get; set; }
		/// <summary>
		/// Sent by WriteToDevice but never filled by ReadFromDevice, which puts the serial number
		/// read with DS into settings index 1 as a number instead.
		/// </summary>
		public string SerialNumber { get; set; }

        public void SaveToIniFile(IniFile Ini, string IniSection)
        {
            // Starts at index 2, so SettingsVersion and SerialNumber are not written; settings
            // must already be filled, or the null array throws.
            for (int i1 = 2; i1 < this.numItems; i1++)
            {
                Ini.WriteUInt(IniSection, this.ItemNames[i1], settings[i1]);
            }
            // ProductionDate and SerialNumber are not part of the section.
            Ini.WriteString(IniSection, "PartNumber", PartNumber);
            Ini.WriteString(IniSection, "Manufacturer", Manufacturer);
            Ini.WriteString(IniSection, "DeviceDescription", DeviceDescription);
            Ini.WriteString(IniSection, "LoopControlType", LoopControlType);
        }

        public void LoadFromIniFile(IniFile Ini, string IniSection)
        {
            // A fresh array replaces any previous values: indices 0 and 1 stay 0 because the loop
            // skips them, and a missing key becomes SettingNotAvailable rather than 0.
            settings = new uint[this.numItems];
            for (int i1 = 2; i1 < this.numItems; i1++)
            {
                settings[i1] = Ini.ReadUInt(IniSection, this.ItemNames[i1], SettingNotAvailable);
            }
            // Missing text keys become empty strings.
            PartNumber = Ini.ReadString(IniSection, "PartNumber", "");
            Manufacturer = Ini.ReadString(IniSection, "Manufacturer", "");
            DeviceDescription = Ini.ReadString(IniSection, "DeviceDescription", "");
            LoopControlType = Ini.ReadString(IniSection, "LoopControlType", "");

        }

        public override void WriteToDevice()
        {
			// The EEPROM delete comes right after INIT and before any value is sent; items not in
			// this sequence, such as MaxFrequency, ThresholdCurrent and the SC to SA switches, are
			// never sent by this method.
			RgbLaser laser = device as RgbLaser;	
			laser.WriteString("INIT", "");
			laser.WriteString("C_DELETE_EEPROM", "1");
			// Calibration version is always written as "0100", not taken from the settings.
			laser.WriteString("C_VERSION", "0100");
			// Hardware version is sent as two digits each of major and minor, e.g. 1.2 (packed as
			// 258) becomes "0102".
			laser.WriteString("C_DH", (settings[(int)LaserSettingsItems.HardwareVersion] / 256).ToString("00") + (settings[(int)LaserSettingsItems.HardwareVersion] % 256).ToString("00"));
			// C_DC takes the text field LoopControlType rather than a settings entry; the numeric
			// items below go out as plain decimal strings in the units they are stored in.
			laser.WriteString("C_DC", LoopControlType);
			laser.WriteString("C_LASERVOLTAGE", settings[(int)LaserSettingsItems.LaserVoltage].ToString());
			laser.WriteString("C_BASE_NTC_B_VALUE", settings[(int)LaserSettingsItems.BasePlateNtcBValue].ToString());
			laser.WriteString("C_BASE_NTC_NOMINAL_VALUE", settings[(int)LaserSettingsItems.BasePlateNtcNominalValue].ToString());
			laser.WriteString("C_BASE_OVER_TEMPERATURE", settings[(int)LaserSettingsItems.BasePlateOverTemperature].ToString());
			laser.WriteString("C_BASE_UNDER_TEMPERATURE", settings[(int)LaserSettingsItems.BasePlateUnderTemperature].ToString());
			laser.WriteString("C_LASER_NTC_B_VALUE", settings[(int)LaserSettingsItems.LaserNtcBValue].ToString());
			laser.WriteString("C_LASER_NTC_NOMINAL_VALUE", settings[(int)LaserSettingsItems.LaserNtcNominalValue].ToString());
			laser.WriteString("C_LASER_TEMPERATURE", settings[(int)LaserSettingsItems.LaserDefaultTemperature].ToString());
			laser.WriteString("C_LASER_TEMPERATURE_UPPER_LIMIT", settings[(int)LaserSettingsItems.LaserTemperatureUpperLimit].ToString());
			laser.WriteString("C_LASER_TEMPERATURE_LOWER_LIMIT", settings[(int)LaserSettingsItems.LaserTemperatureLowerLimit].ToString());
			laser.WriteString("C_LASER_OVER_TEMPERATURE", settings[(int)LaserSettingsItems.LaserOverTemperature].ToString());
			laser.WriteString("C_LASER_UNDER_TEMPERATURE", settings[(int)LaserSettingsItems.LaserUnderTemperature].ToString());
			laser.WriteString("C_TEMPERATURE_OK_TOLERANCE", settings[(int)LaserSettingsItems.TemperatureOkTolerance].ToString());
			// The device ID gets an ID prefix and four digits, e.g. 42 becomes "ID0042", the form
			// ReadFromDevice parses back.
			laser.WriteString("C_DI", "ID" + settings[(int)LaserSettingsItems.DeviceID].ToString("D4"));
			laser.WriteString("C_DN", PartNumber);
			laser.WriteString("C_DM", Manufacturer);
			laser.WriteString("C_DT", DeviceDescription);
			laser.WriteString("C_DW", settings[(int)LaserSettingsItems.Wavelength].ToString());
			laser.WriteString("C_RESET_SETTINGS", "1");
			laser.WriteString("C_RESET_RUNTIME", "1");
			// Optical features are always set to "A", independent of the settings.
			laser.WriteString("C_DF", "A");
			laser.WriteString("C_IOP_CW", settings[(int)LaserSettingsItems.OperatingCurrent_CW].ToString());
			// The production date is today's date in day.month.year form and is also kept in
			// ProductionDate.
			ProductionDate = DateTime.Today.ToString("dd.MM.yyyy");
			laser.WriteString("C_PRODUCTION_DATE", ProductionDate);
			// The serial number comes from the SerialNumber property, not from settings index 1.
			laser.WriteString("C_DS", SerialNumber);
			laser.WriteString("C_LP", settings[(int)LaserSettingsItems.MaxPower].ToString());
			laser.WriteString("C_SAVE", "1");
        }

        public override void ReadFromDevice()
        {
            // The array is allocated and filled with SettingNotAvailable only on the first read; a
            // later read reuses it, so skipped items keep their earlier values.
            if (settings == null)
            {
                settings = new uint[this.numItems];
                for (int i1 = 0; i1 < this.numItems; i1++)
                    settings[i1] = SettingNotAvailable;
            }
            RgbLaser laser = device as RgbLaser;
            for (int itemIndex = 0; itemIndex < this.numItems; itemIndex++)
            {
                string resp = "";
                if (!String.IsNullOrEmpty(itemReadCmds[itemIndex]))
                {
                    try
                    {
                        resp = laser.ReadString(itemReadCmds[itemIndex]);
                        // The enum cast depends on the array index matching the LaserSettingsItems
                        // value.
                        switch ((LaserSettingsItems)itemIndex)
                        {
                            case LaserSettingsItems.OpticalFeatures: // Value does not really contain numeric value, so just return an error
                                settings[itemIndex] = SettingNotImplemented;
                                break;
                            case LaserSettingsItems.HardwareVersion:
                            case LaserSettingsItems.CalibrationVersion:
                                // Versions arrive as major.minor and are packed as
                                // major*256+minor, e.g. "1.2" gives 258; a reply with no dot, or
                                // one that starts with the dot, is a parse error.
                                int dotpos = resp.IndexOf('.');
                                if (dotpos > 0)
                                {
                                    settings[itemIndex] = uint.Parse(resp.Substring(0, dotpos)) * 256 + uint.Parse(resp.Substring(dotpos + 1));
                                }
                                else
                                {
                                    settings[itemIndex] = SettingParseError;
                                }
                                break;
                            case LaserSettingsItems.DeviceID:
                                // "ID0042" parses to 42; a reply without the ID prefix is a parse
                                // error.
                                if (resp.StartsWith("ID"))
                                    settings[itemIndex] = uint.Parse(resp.Substring(2));
                                else
                                {
                                    settings[itemIndex] = SettingParseError;
                                }
                                break;
                            case LaserSettingsItems.LaserDefaultTemperature ://convert °C to m°C, rounded
                                // The reply is in degrees Celsius; adding 0.5 before the cast
                                // truncates makes the result round, e.g. "25.3" gives 25300.
                                settings[itemIndex] = (uint)((float.Parse(resp) * 1000) + 0.5f);
                                break;
                            default:
                                // Every other item is a plain unsigned integer; a reply with
                                // decimals, non-digits or a value beyond the uint range throws and
                                // is caught below.
                                settings[itemIndex] = uint.Parse(resp);
                                break;
                        }
                    }
                    catch(InvalidOperationException)
                    {
                        settings[itemIndex] = SettingNotAvailable;
                    }
                    catch(Exception)
                    {
                        settings[itemIndex] = SettingParseError;
                    }
                }
            }
            // The text fields are read outside the try, so a failure here reaches the caller after
            // the numeric items have already been updated.
            PartNumber = laser.ReadString("C_DN");
            Manufacturer = laser.ReadString("C_DM");
            DeviceDescription = laser.ReadString("C_DT");
			LoopControlType = laser.ReadString("C_DC");
			ProductionDate = laser.ReadString("C_PRODUCTION_DATE");
        }

		/// <summary>
		/// Sends both strings unchanged, and no C_SAVE is sent here.
		/// </summary>
		public void WriteCalibrationToDevice(string current, string power)
		{
			(device as RgbLaser).WriteString("C_IOP_CW", current);
			(device as RgbLaser).WriteString("C_IOP_POWERTABLE", power);
		}

		/// <summary>
		/// Passes any command and value straight to the laser, for commands this class does not
		/// model itself.
		/// </summary>
		public void WriteString(string command, string value)
		{
			(device as RgbLaser).WriteString(command, value);
		}
    }
}
