/*
 * Numbers the laser settings items with fixed values from 0 to 30, covering the settings version,
 * identity, temperature sensor and limit values, optical ratings, currents, and startup and safety
 * switches. The explicit values keep each member's number stable if members are reordered.
 */
namespace DeviceSupport
{
	public enum LaserSettingsItems
	{
		SettingsVersion = 0,
		SerialNumber = 1,
		LaserVoltage = 2,
		BasePlateNtcBValue = 3,
		BasePlateNtcNominalValue = 4,
		BasePlateOverTemperature = 5,
		BasePlateUnderTemperature = 6,
		LaserNtcBValue = 7,
		LaserNtcNominalValue = 8,
		LaserDefaultTemperature = 9,
		LaserTemperatureUpperLimit = 10,
		LaserTemperatureLowerLimit = 11,
		LaserOverTemperature = 12,
		LaserUnderTemperature = 13,
		TemperatureOkTolerance = 14,
		OpticalFeatures = 15,
		DeviceID = 16,
		MaxPower = 17,
		Wavelength = 18,
		MaxFrequency = 19,
		ThresholdCurrent = 20,
		OperatingCurrent_Analog = 21,
		OperatingCurrent_CW = 22,
		HardwareVersion = 23,
		CalibrationVersion = 24,
		CDRHDelay = 25,
		StartupEmission = 26,
		Echo = 27,
		IgnoreInterlock = 28,
		IgnoreKeySwitch = 29,
		SelfPowered = 30, // The USB supplies no or not enough power.
	}
}
