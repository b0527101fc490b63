using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using LaserControl;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
  /// <summary>
  /// Runs the program's windows on their own thread and answers the modal boxes they open.
  /// </summary>
  public static class Ui
  {
    /// <summary>
    /// Gives each test run its own user data folders.
    /// </summary>
    static Ui()
    {
      string root = Path.Combine(Path.GetTempPath(), "lasercontrol-tests-" + Guid.NewGuid().ToString("N"));
      Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(root, "data"));
      Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(root, "config"));
    }

    public static string NewTempDir()
    {
      string dir = Path.Combine(Path.GetTempPath(), "lasercontrol-tests-" + Guid.NewGuid().ToString("N"));
      Directory.CreateDirectory(dir);
      return dir;
    }

    /// <summary>
    /// Runs body on a new STA thread and rethrows what it threw.
    /// </summary>
    public static void OnThread(Action body)
    {
      Exception error = null;
      Thread t = new Thread(() => { try { body(); } catch (Exception ex) { error = ex; } });
      t.SetApartmentState(ApartmentState.STA);
      t.Start();
      if (!t.Join(TimeSpan.FromSeconds(90))) throw new TimeoutException("The window did not close.");
      if (error != null) throw new Exception(error.Message, error);
    }

    /// <summary>
    /// Creates and runs the main window as the program's entry point does. Each modal box is given
    /// to answer, which closes it and returns true (a box it leaves open is offered again). Once
    /// the window has been shown (and its start dialogs are done), script runs on it and the
    /// window is closed.
    /// </summary>
    public static void RunProgram(Func<Form, bool> answer, Action<MainForm> script)
    {
      Run(answer, () =>
      {
        Exception error = null;
        Application.EnableVisualStyles();
        MainForm main = new MainForm();
        main.Shown += (s, e) => main.BeginInvoke(new Action(() =>
        {
          try { script(main); }
          catch (Exception ex) { error = ex; }
          main.Close();
        }));
        Application.Run(main);
        return error;
      });
    }

    /// <summary>
    /// Starts the program through its entry point; once the main window shows an open device,
    /// script runs on it and the window is closed.
    /// </summary>
    public static void RunEntryPoint(Func<Form, bool> answer, Action<MainForm> script)
    {
      Run(answer, () =>
      {
        Exception error = null;
        System.Windows.Forms.Timer scriptTimer = new System.Windows.Forms.Timer { Interval = 100 };
        scriptTimer.Tick += (s, e) =>
        {
          MainForm main = Application.OpenForms.OfType<MainForm>().FirstOrDefault();
          if (main == null || !Field<System.Windows.Forms.Timer>(main, "laserUpdateTimer").Enabled) return;
          scriptTimer.Stop();
          try { script(main); }
          catch (Exception ex) { error = ex; }
          main.Close();
        };
        scriptTimer.Start();
        typeof(MainForm).Assembly.EntryPoint.Invoke(null, null);
        scriptTimer.Dispose();
        return error;
      });
    }

    /// <summary>
    /// Runs the window on its own thread while a timer gives each new modal box to answer.
    /// </summary>
    private static void Run(Func<Form, bool> answer, Func<Exception> window)
    {
      OnThread(() =>
      {
        HashSet<Form> answered = new HashSet<Form>();
        Exception boxError = null;
        System.Windows.Forms.Timer boxTimer = new System.Windows.Forms.Timer { Interval = 50 };
        boxTimer.Tick += (s, e) =>
        {
          answered.RemoveWhere(f => !f.Visible);   // a form shown again is answered again
          foreach (Form f in Application.OpenForms.Cast<Form>().Where(f => !(f is MainForm) && f.Visible && !answered.Contains(f)).ToList())
          {
            try
            {
              if (answer(f)) answered.Add(f);
            }
            catch (Exception ex)
            {
              // A box the test could not answer is closed, so that the window does not hang.
              boxError = boxError ?? new Exception("Answering '" + f.Text + "': " + ex.Message, ex);
              answered.Add(f);
              f.Close();
            }
          }
        };
        boxTimer.Start();
        Exception error = window() ?? boxError;
        boxTimer.Dispose();
        if (error != null) throw new Exception(error.Message, error);
      });
    }

    /// <summary>
    /// Answers the first start's About box and the report of the test host's own command line
    /// arguments with OK and picks the device that which accepts in the device selection (Cancel
    /// when there is none); then
    /// leaves the rest to next, and answers Yes to switching off at the close what next leaves.
    /// </summary>
    public static Func<Form, bool> OpenDevice(Func<RgbDriverKit.Device, bool> which, Func<Form, bool> next)
    {
      return f =>
      {
        if (f is AboutBox1 || f.Text == "Error parsing command line") return Click(f, "OK");
        if (f is ScienceKit.DeviceSelectForm)
        {
          ListBox list = Field<ListBox>(f, "deviceListBox");
          list.SelectedIndex = list.Items.Cast<RgbDriverKit.Device>().ToList().FindIndex(d => which(d));
          return Click(f, list.SelectedIndex < 0 ? "Cancel" : "OK");
        }
        // A laser left on is switched off when the test closes the window.
        return next(f) || (f.Text == "Closing Ltune" && Click(f, "Yes"));
      };
    }

    public static Func<Form, bool> OpenSimulatedLaser(Func<Form, bool> next)
    {
      return OpenDevice(d => d is RgbDriverKit.SimulatedLaser, next);
    }

    /// <summary>
    /// Forgets the device chosen last time, so that the device selection shows at the start.
    /// </summary>
    public static void ForgetDevice()
    {
      File.Delete(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ScienceKit", "SelectedDevice.txt"));
    }

    /// <summary>
    /// Lists the FTDI device stand-ins (see stubs/RgbDriverKit/FtdiStandIn.cs).
    /// </summary>
    public static void FtdiDevices(string spec)
    {
      Environment.SetEnvironmentVariable("FTDI_STANDIN", spec);
      RgbDriverKit.FtdiStandIn.Reload();
    }

    /// <summary>
    /// Lets the window handle its messages (timers included) for the given time.
    /// </summary>
    public static void Wait(int milliseconds)
    {
      DateTime end = DateTime.Now.AddMilliseconds(milliseconds);
      do { Application.DoEvents(); Thread.Sleep(10); } while (DateTime.Now < end);
    }

    /// <summary>
    /// Lets the window handle its messages until condition holds; false after the time-out.
    /// </summary>
    public static bool WaitUntil(Func<bool> condition, int milliseconds)
    {
      DateTime end = DateTime.Now.AddMilliseconds(milliseconds);
      while (!condition() && DateTime.Now < end) Wait(20);
      return condition();
    }

    /// <summary>
    /// Types a value into the slider's number box, as the user does.
    /// </summary>
    public static void UserSets(ValueSlider slider, float value)
    {
      Field<NumericUpDown>(slider, "numericUpDown").Value = (decimal)value;
    }

    public static bool Click(Control parent, string text)
    {
      Button b = AllControls(parent).OfType<Button>().First(c => c.Text.Replace("&", "") == text);
      b.PerformClick();
      return true;
    }

    public static IEnumerable<Control> AllControls(Control parent)
    {
      foreach (Control c in parent.Controls)
      {
        yield return c;
        foreach (Control d in AllControls(c)) yield return d;
      }
    }

    /// <summary>
    /// The text of a message box.
    /// </summary>
    public static string Message(Form box)
    {
      FieldInfo f = box.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance);
      return f == null ? box.Text : (string)f.GetValue(box);
    }

    public static T Field<T>(object o, string name)
    {
      for (Type t = o.GetType(); t != null; t = t.BaseType)
      {
        FieldInfo f = t.GetField(name, BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Public);
        if (f != null) return (T)f.GetValue(o);
      }
      throw new MissingFieldException(o.GetType().Name, name);
    }

    public static void SetField(object o, string name, object value)
    {
      o.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).SetValue(o, value);
    }

    public static object Call(object o, string method, params object[] args)
    {
      try
      {
        return o.GetType().GetMethod(method, BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Public).Invoke(o, args);
      }
      catch (TargetInvocationException ex)
      {
        throw ex.InnerException;
      }
    }
  }
}
