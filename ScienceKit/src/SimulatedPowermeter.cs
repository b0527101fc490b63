/*
 * Stands in for an optical power meter without hardware: searching yields a single instance,
 * opening sets the wavelength to 550, and the power reading is always 0.5.
 */
using System;
using System.Collections.Generic;

namespace ScienceKit {
  public class SimulatedPowermeter : RgbDriverKit.OpticalPowermeter {

    private Single wavelength;

    public static SimulatedPowermeter[] SearchDevices() {
      return (new List<SimulatedPowermeter>() { new SimulatedPowermeter() }).ToArray();
    }

    public SimulatedPowermeter()
      : base() {
        this.modelName = "Simulated powermeter";
        this.manufacturer = "none";
    }

    public override void Open() {
      this.wavelength = 550;
      isOpen = true;
    }

    public override void Close() {
      isOpen = false;
    }

    public override float Power {
      get {
        return 0.5f;
      }
    }

    public override float Wavelength {
      get {
        return wavelength;
      }
      // The stored wavelength never affects the reported power.
      set {
        wavelength = value;
      }
    }
  }
}
