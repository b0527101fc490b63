// Stand-in for the device maker's driver kit (RgbDriverKit), which cannot be had: the device base
// classes, enums and exceptions that the project's files use, written from their calls.
using System;

namespace RgbDriverKit
{
  public class DeviceNotFoundException : Exception
  {
    public DeviceNotFoundException(string message) : base(message) { }
  }

  public class DeviceCommunicationException : Exception
  {
    public DeviceCommunicationException(string message) : base(message) { }
  }

  public class InvalidFirmwareException : Exception
  {
    public InvalidFirmwareException(string message) : base(message) { }
  }

  /// <summary>
  /// A device that is found by a static SearchDevices method and then opened.
  /// </summary>
  public abstract class Device
  {
    protected string modelName = "";
    protected string manufacturer = "";
    protected string serialNo = "";
    protected string portName = "";
    protected bool isOpen;

    public abstract void Open();
    public abstract void Close();

    public virtual bool IsOpen { get { return isOpen; } }
    public virtual string ModelName { get { return modelName; } }
    public virtual string Manufacturer { get { return manufacturer; } }
    public virtual string SerialNo { get { return serialNo; } }
    public virtual string PortName { get { return portName; } }

    public virtual string DetailedDeviceName
    {
      get { return ModelName + " (s/n: " + SerialNo + ")"; }
    }

    /// <summary>
    /// True once the open device has been unplugged; the device is then closed.
    /// </summary>
    public virtual bool CheckDeviceRemoved()
    {
      return false;
    }

    public virtual bool IsSameDeviceAs(Device OtherDevice)
    {
      if (OtherDevice == null) throw new NullReferenceException();
      return OtherDevice.GetType() == GetType() && OtherDevice.SerialNo == SerialNo;
    }
  }

  /// <summary>
  /// NONE (also Ok) means the source emits normally; every other bit tells why it does not.
  /// </summary>
  [Flags]
  public enum LightSourceStatusFlags
  {
    NONE = 0, Ok = NONE,
    Off = 0x01,
    KEYLOCK = 0x02,
    INTERLOCK = 0x04,
    ERROR = 0x08, Error = ERROR,
    Starting = 0x10,
    Fault = 0x20,
    Warning = 0x40,
    Temperature = 0x80,
    TemperatureMax = 0x100,
    TemperatureMin = 0x200,
  }

  public enum LightSourceType { Unknown, Laser, LED, FiberCoupled }

  /// <summary>
  /// In the order of MainForm's mode names. Analog is the constant output whose level is set by
  /// software, as the light box and the Newport controller use it.
  /// </summary>
  public enum ModulationModes
  {
    INTERNAL_CONSTANT, Analog = INTERNAL_CONSTANT,
    INTERNAL_PULSE, INTERNAL_TRIGGERED, EXTERNAL_DIGITAL, EXTERNAL_ANALOG, EXTERNAL_COMBINED
  }

  /// <summary>
  /// Indexes LightIntensityUnitString.
  /// </summary>
  public enum LightIntensityUnits { W, mW, muW, quanta_per_s, V, mA }

  public abstract class LightSource : Device
  {
    public event EventHandler EnabledChanged;

    public abstract bool Enabled { get; set; }
    public abstract LightSourceStatusFlags Status { get; }
    public abstract LightSourceType Type { get; }

    public virtual TimeSpan TotalOperatingTime { get { return TimeSpan.Zero; } }

    protected void OnEnabledChanged()
    {
      if (EnabledChanged != null) EnabledChanged(this, EventArgs.Empty);
    }
  }

  public abstract class AdjustableLightSource : LightSource
  {
    public static readonly string[] LightIntensityUnitString = { "W", "mW", "µW", "quanta/s", "V", "mA" };

    public event EventHandler OutputPowerChanged;

    protected float maxOutputPower;
    protected LightIntensityUnits outputPowerUnit = LightIntensityUnits.mW;
    protected bool[] modulationModeAvailable = new bool[Enum.GetValues(typeof(ModulationModes)).Length];

    public abstract float OutputPower { get; set; }
    public abstract ModulationModes ModulationMode { get; set; }

    public virtual float MaxOutputPower { get { return maxOutputPower; } }
    public virtual LightIntensityUnits OutputPowerUnit { get { return outputPowerUnit; } }

    public virtual bool ModulationModeAvailable(ModulationModes Mode)
    {
      return modulationModeAvailable[(int)Mode];
    }

    protected void OnOutputPowerChanged()
    {
      if (OutputPowerChanged != null) OutputPowerChanged(this, EventArgs.Empty);
    }
  }

  public interface ITemperatureControlled
  {
    float ActualTemperature { get; }
    bool CanSetTargetTemperature { get; }
    float TargetTemperature { get; set; }
    event EventHandler TargetTemperatureChanged;
    float MinTemperature { get; }
    float MaxTemperature { get; }
    float DefaultTemperature { get; }
    bool TargetTemperatureReached { get; }
  }

  public abstract class OpticalPowermeter : Device
  {
    protected float minWavelength;
    protected float maxWavelength;
    /// <summary>
    /// Sensor area in mm².
    /// </summary>
    protected float apertureSize;

    /// <summary>
    /// In W.
    /// </summary>
    public abstract float Power { get; }
    /// <summary>
    /// In nm.
    /// </summary>
    public abstract float Wavelength { get; set; }
  }
}
