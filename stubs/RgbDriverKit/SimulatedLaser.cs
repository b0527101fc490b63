// Stand-in: a laser simulated in process by the driver kit stand-in. Its temperature moves toward
// the target, and it emits a fixed nonlinear function of its uncorrected setpoint (drive current
// in mA), so that a linearity calibration has something to correct. The emitted power is written
// to the file named by SIMULATED_LASER_POWER_FILE, where the Fieldmaster stand-in reads it.
using System;
using System.Globalization;
using System.IO;

namespace RgbDriverKit
{
  public class SimulatedLaser : LinearizedLightSource, ITemperatureControlled
  {
    private bool enabled;
    private float uncorrectedOutputPower;
    private ModulationModes modulationMode = ModulationModes.INTERNAL_CONSTANT;
    private float targetTemperature = 25;
    private float startTemperature = 25;
    private DateTime targetSetAt = DateTime.Now;

    public static SimulatedLaser[] SearchDevices()
    {
      return new SimulatedLaser[] { new SimulatedLaser() };
    }

    public SimulatedLaser()
    {
      modelName = "Simulated laser";
      manufacturer = "Simulation";
      serialNo = "SIM0001";
      portName = "simulated";
      wavelength = 532;
      maxUncorrectedPower = 100;
      modulationModeAvailable[(int)ModulationModes.INTERNAL_CONSTANT] = true;
      modulationModeAvailable[(int)ModulationModes.INTERNAL_PULSE] = true;
      modulationModeAvailable[(int)ModulationModes.EXTERNAL_DIGITAL] = true;
      modulationModeAvailable[(int)ModulationModes.EXTERNAL_ANALOG] = true;
    }

    /// <summary>
    /// Emitted power in mW for a drive current in mA: 80 mW at 100 mA, rising faster than
    /// linearly.
    /// </summary>
    public static float EmittedPower(float current)
    {
      return 0.3f * current + 0.006f * current * current - 0.00001f * current * current * current;
    }

    public override void Open()
    {
      enabled = false;
      uncorrectedOutputPower = 0;
      LoadUserCalibration();
      UseLinearityCorrection = LinearityCoefficients != null;
      isOpen = true;
      PublishPower();
    }

    public override void Close()
    {
      enabled = false;
      PublishPower();
      isOpen = false;
    }

    private void CheckOpen()
    {
      if (!isOpen) throw new InvalidOperationException("Device connection is closed.");
    }

    private void PublishPower()
    {
      string file = Environment.GetEnvironmentVariable("SIMULATED_LASER_POWER_FILE");
      if (string.IsNullOrEmpty(file)) return;
      float watts = enabled ? EmittedPower(uncorrectedOutputPower) / 1000f : 0;
      // Written beside it and renamed into place, so that a reader sees the old or the new value.
      string next = file + ".new";
      File.WriteAllText(next, watts.ToString("R", CultureInfo.InvariantCulture));
      if (File.Exists(file)) File.Replace(next, file, null); else File.Move(next, file);
    }

    public override bool Enabled
    {
      get { return enabled; }
      set { CheckOpen(); enabled = value; PublishPower(); OnEnabledChanged(); }
    }

    public override LightSourceStatusFlags Status
    {
      get { CheckOpen(); return enabled ? LightSourceStatusFlags.NONE : LightSourceStatusFlags.Off; }
    }

    public override LightSourceType Type { get { return LightSourceType.FiberCoupled; } }

    /// <summary>
    /// In mW with the correction on, else in mA.
    /// </summary>
    public override float OutputPower
    {
      get { return GetCorrectedPower(uncorrectedOutputPower); }
      set
      {
        CheckOpen();
        if (value < 0 || value > maxOutputPower) throw new ArgumentException("Output power out of range.");
        uncorrectedOutputPower = Math.Max(0, Math.Min(maxUncorrectedPower, GetUncorrectedPower(value)));
        PublishPower();
        OnOutputPowerChanged();
      }
    }

    public override bool UseLinearityCorrection
    {
      get { return useLinearityCorrection; }
      set
      {
        useLinearityCorrection = value;
        outputPowerUnit = value ? LightIntensityUnits.mW : LightIntensityUnits.mA;
        maxOutputPower = GetCorrectedPower(maxUncorrectedPower);
        OnOutputPowerChanged();
      }
    }

    public override ModulationModes ModulationMode
    {
      get { return modulationMode; }
      set
      {
        CheckOpen();
        if (!ModulationModeAvailable(value)) throw new ArgumentException("This device does not support this modulation mode.");
        modulationMode = value;
      }
    }

    public event EventHandler TargetTemperatureChanged;

    /// <summary>
    /// Approaches the target exponentially with a time constant of 2 s.
    /// </summary>
    public float ActualTemperature
    {
      get
      {
        double t = (DateTime.Now - targetSetAt).TotalSeconds;
        return targetTemperature + (startTemperature - targetTemperature) * (float)Math.Exp(-t / 2);
      }
    }

    public bool CanSetTargetTemperature { get { return true; } }

    public float TargetTemperature
    {
      get { return targetTemperature; }
      set
      {
        CheckOpen();
        if (value < MinTemperature || value > MaxTemperature) throw new ArgumentException("Temperature out of range.");
        startTemperature = ActualTemperature;
        targetSetAt = DateTime.Now;
        targetTemperature = value;
        if (TargetTemperatureChanged != null) TargetTemperatureChanged(this, EventArgs.Empty);
      }
    }

    public float MinTemperature { get { return 15; } }
    public float MaxTemperature { get { return 40; } }
    public float DefaultTemperature { get { return 25; } }
    public bool TargetTemperatureReached { get { return Math.Abs(ActualTemperature - targetTemperature) < 0.5f; } }
  }
}
