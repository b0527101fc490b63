using System.Configuration;

namespace LaserControl.Properties
{
  /// <summary>
  /// The user's settings, kept between runs.
  /// </summary>
  internal sealed class Settings : ApplicationSettingsBase
  {
    private static Settings defaultInstance = (Settings)Synchronized(new Settings());

    public static Settings Default { get { return defaultInstance; } }

    /// <summary>
    /// True until the first start has imported old settings and shown the About box.
    /// </summary>
    [UserScopedSetting]
    [DefaultSettingValue("True")]
    public bool FirstProgramStart
    {
      get { return (bool)this["FirstProgramStart"]; }
      set { this["FirstProgramStart"] = value; }
    }

    /// <summary>
    /// Lowest target of the temperature loop, in °C.
    /// </summary>
    [UserScopedSetting]
    [DefaultSettingValue("10")]
    public float TempLoopMinTemperature
    {
      get { return (float)this["TempLoopMinTemperature"]; }
      set { this["TempLoopMinTemperature"] = value; }
    }

    /// <summary>
    /// Highest target of the temperature loop, in °C.
    /// </summary>
    [UserScopedSetting]
    [DefaultSettingValue("50")]
    public float TempLoopMaxTemperature
    {
      get { return (float)this["TempLoopMaxTemperature"]; }
      set { this["TempLoopMaxTemperature"] = value; }
    }
  }
}
