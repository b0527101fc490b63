// Stand-in for the driver kit's LinearizedLightSource: a light source whose setpoint is mapped
// through a user linearity calibration, stored per model and serial number.
using System;
using System.Globalization;
using System.IO;
using System.Linq;

namespace RgbDriverKit
{
  public abstract class LinearizedLightSource : AdjustableLightSource
  {
    protected bool useLinearityCorrection;
    /// <summary>
    /// Largest setpoint in the device's own (uncorrected) unit.
    /// </summary>
    protected float maxUncorrectedPower;
    protected float wavelength;

    /// <summary>
    /// Up to four values are the coefficients of a cubic giving the emitted power for an
    /// uncorrected setpoint. More values are a table of emitted powers at equally spaced setpoints
    /// from 0 to maxUncorrectedPower. Null means no calibration. The array is kept, not copied.
    /// </summary>
    public float[] LinearityCoefficients { get; set; }

    public virtual bool UseLinearityCorrection
    {
      get { return useLinearityCorrection; }
      set { useLinearityCorrection = value; }
    }

    /// <summary>
    /// In nm.
    /// </summary>
    public virtual float Wavelength { get { return wavelength; } }

    /// <summary>
    /// The emitted power for an uncorrected setpoint; the setpoint itself while the correction is
    /// off or there is no calibration.
    /// </summary>
    public virtual float GetCorrectedPower(float uncorrectedPower)
    {
      float[] c = LinearityCoefficients;
      if (!useLinearityCorrection || c == null || c.Length == 0) return uncorrectedPower;
      if (c.Length <= 4)
      {
        float p = 0;
        for (int i = c.Length - 1; i >= 0; i--) p = p * uncorrectedPower + c[i];
        return p;
      }
      float step = maxUncorrectedPower / (c.Length - 1);
      int k = Math.Max(0, Math.Min(c.Length - 2, (int)Math.Floor(uncorrectedPower / step)));
      return c[k] + (c[k + 1] - c[k]) * (uncorrectedPower - k * step) / step;
    }

    /// <summary>
    /// The uncorrected setpoint that emits the given power: the inverse of GetCorrectedPower,
    /// found by bisection over 0..maxUncorrectedPower (the calibration rises with the setpoint).
    /// </summary>
    public virtual float GetUncorrectedPower(float correctedPower)
    {
      float[] c = LinearityCoefficients;
      if (!useLinearityCorrection || c == null || c.Length == 0) return correctedPower;
      float lo = 0, hi = maxUncorrectedPower;
      for (int i = 0; i < 40; i++)
      {
        float mid = (lo + hi) / 2;
        if (GetCorrectedPower(mid) < correctedPower) lo = mid; else hi = mid;
      }
      return (lo + hi) / 2;
    }

    private string CalibrationFile
    {
      get
      {
        string name = ModelName + "_" + SerialNo;
        foreach (char ch in Path.GetInvalidFileNameChars()) name = name.Replace(ch, '_');
        return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
          "RGB_Photonics_GmbH", "Calibration", name + ".cal");
      }
    }

    public virtual void SaveUserCalibration()
    {
      Directory.CreateDirectory(Path.GetDirectoryName(CalibrationFile));
      File.WriteAllLines(CalibrationFile, (LinearityCoefficients ?? new float[0]).Select(v => v.ToString("R", CultureInfo.InvariantCulture)));
    }

    /// <summary>
    /// Without a saved calibration the coefficients stay as they are.
    /// </summary>
    public virtual void LoadUserCalibration()
    {
      if (!File.Exists(CalibrationFile)) return;
      float[] c = File.ReadAllLines(CalibrationFile).Where(l => l.Trim() != "")
        .Select(l => float.Parse(l, CultureInfo.InvariantCulture)).ToArray();
      LinearityCoefficients = c.Length == 0 ? null : c;
    }
  }
}
