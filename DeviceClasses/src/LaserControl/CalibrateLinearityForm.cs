/*
 * Runs a linearity calibration of a LinearizedLightSource against an optical powermeter. The user
 * opens a powermeter, sweeps the source's output setpoint from a start value to an end value in
 * fixed steps, and the measured power is recorded at each step. Each point either feeds a cubic
 * PolynomialFit, whose coefficients fill the four Calibr boxes, or is kept raw as a look-up table;
 * Write Calibration stores one of these on the source. The parallel setpoint and power lists are
 * shared by the sweep, the diagram, the file export and the calibration writer. Laser must be set
 * before the form is used, because the mode, zero-adjust and close handlers read it directly;
 * closing the form restores the source's correction flag.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Threading;
using System.Windows.Forms;
using System.IO;

using ScienceKit;
using RgbDriverKit;

namespace LaserControl
{

    public class CalibrateLinearityForm : System.Windows.Forms.Form
    {
        #region fields

        private OpticalPowermeter powermeter;
        /// <summary>
        /// Parallel lists filled by the sweep: entry i of laserPower is the setpoint read back from
        /// the source, and entry i of measuredPower is the power in mW measured there. Both are
        /// replaced at the start of each sweep.
        /// </summary>
        private List<float> laserPower, measuredPower;
        /// <summary>
        /// Created fresh for each sweep, and only in polynomial mode; it stays null until the first
        /// polynomial sweep.
        /// </summary>
        private FitBaseClass fit;
        /// <summary>
        /// Degree of the fitted polynomial: 3 gives the four coefficients shown in Calibr0 to
        /// Calibr3, and at least four points are needed before they are shown.
        /// </summary>
        private const int fitDegree = 3;
        /// <summary>
        /// Unit text for the source's output power, set in testRadioButton_CheckedChanged and used
        /// in labels, status text, diagram axis and file header.
        /// </summary>
        string unit;
        private LinearizedLightSource laser;

        /// <summary>
        /// Set by StopButton_Click and polled by the sweep loop after each point; SetInProgress
        /// clears it.
        /// </summary>
        private bool stopButtonClicked;
        private System.Windows.Forms.GroupBox groupBoxMeasurement;
        private System.Windows.Forms.Button WriteCalibrationButton;
        private System.Windows.Forms.Button SaveDataButton;
        private System.Windows.Forms.Label label12;
        private ScienceKit.FloatTextBox WaitTextBox;
        private System.Windows.Forms.Label label10;
        private System.Windows.Forms.Button StopButton;
        private System.Windows.Forms.Label MeasurementStatusLabel;
        private System.Windows.Forms.Button measureButton;
        private System.Windows.Forms.Label label5;
        private ScienceKit.FloatTextBox IstepsTextBox;
        private System.Windows.Forms.Label label6;
        private ScienceKit.FloatTextBox ImaxTextBox;
        private System.Windows.Forms.Label label7;
        private ScienceKit.FloatTextBox IminTextBox;
        private System.Windows.Forms.Label label8;
        private System.Windows.Forms.GroupBox groupBoxPowerMeter;
        private System.Windows.Forms.Label label14;
        private System.Windows.Forms.Label label13;
        private ScienceKit.FloatTextBox WavelengthTextBox;
        private System.Windows.Forms.Button OpenPowermeterButton;
        private System.Windows.Forms.Label PowermeterLabel;
        private System.Windows.Forms.Label PowermeterInitStatusLabel;
        private ScienceKit.DiagramControl powerDiagram;
        private System.Windows.Forms.Timer powermeterTimer;
        private System.Windows.Forms.Button zeroAdjustButton;

        private System.Windows.Forms.GroupBox groupBox3;
        private System.Windows.Forms.Label Plus3Label;
        private ScienceKit.FloatTextBox Calibr3TextBox;
        private System.Windows.Forms.Label Calibr3Label;
        private ScienceKit.FloatTextBox Calibr0TextBox;
        private System.Windows.Forms.Label label21;
        private ScienceKit.FloatTextBox Calibr2TextBox;
        private ScienceKit.FloatTextBox Calibr1TextBox;
        private System.Windows.Forms.Label Calibr2Label;
        private System.Windows.Forms.Label Calibr1Label;
        private System.Windows.Forms.Label label11;
        private System.Windows.Forms.Label label1;
        private System.Windows.Forms.RadioButton testRadioButton;
        private System.Windows.Forms.RadioButton measureRadioButton;
        private System.Windows.Forms.Label label2;
        private System.Windows.Forms.Label powermeterRangeLabel;
        private System.Windows.Forms.RadioButton powerRadioButton;
        private System.Windows.Forms.RadioButton linearityRadioButton;
        private System.Windows.Forms.RadioButton lutRadioButton;
        private System.Windows.Forms.RadioButton polynomialRadioButton;
        /// <summary>
        /// Source's UseLinearityCorrection value captured when Laser is assigned, written back when
        /// the form closes.
        /// </summary>
        private bool olduse = true;

        /// <summary>
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.IContainer components = null;
        #endregion

        #region constructor & destructor

        public CalibrateLinearityForm()
        {
            //
            // Required for Windows Form Designer support
            //
            InitializeComponent();

            // With no powermeter and no laser yet, this leaves Start and Zero Adjust disabled and
            // Stop hidden.
            SetInProgress(false);
        }

        #endregion

        #region interface

        /// <summary>
        /// Assigning a source loads its stored calibration into the boxes, resets the sweep range
        /// to its full output range and syncs the wavelength.
        /// </summary>
        public LinearizedLightSource Laser
        {
            get { return laser; }
            set
            {
                laser = value;
                if (laser != null)
                {
                    // get calibration from laser
                    float[] X = laser.LinearityCoefficients;
                    if (X != null)
                    {
                        // Coefficient arrays and look-up tables are told apart only by length, so
                        // four or fewer values are shown as polynomial terms.
                        if (X.Length > 4)       // interpolation table is present
                        {
                            Calibr0TextBox.Enabled = false;
                            Calibr0TextBox.Text = "";
                            Calibr1TextBox.Enabled = false;
                            Calibr1TextBox.Text = "";
                            Calibr2TextBox.Enabled = false;
                            Calibr2TextBox.Text = "";
                            Calibr3TextBox.Enabled = false;
                            Calibr3TextBox.Text = "";
                        }
                        else
                        {
                            // Each box is enabled only if the stored array has that term. For
                            // example, a 2-element array fills and enables Calibr0 and Calibr1 and
                            // leaves Calibr2 and Calibr3 disabled with their old text.
                            Calibr0TextBox.Enabled = (X.Length >= 1);
                            if (X.Length >= 1) Calibr0TextBox.Value = X[0];
                            Calibr1TextBox.Enabled = (X.Length >= 2);
                            if (X.Length >= 2) Calibr1TextBox.Value = X[1];
                            Calibr2TextBox.Enabled = (X.Length >= 3);
                            if (X.Length >= 3) Calibr2TextBox.Value = X[2];
                            Calibr3TextBox.Enabled = (X.Length >= 4);
                            if (X.Length >= 4) Calibr3TextBox.Value = X[3];
                        }
                    }

                    IstepsTextBox.Maximum = laser.MaxOutputPower;
                    IstepsTextBox.Value = 1;

                    IminTextBox.Maximum = laser.MaxOutputPower;
                    IminTextBox.Value = 0;

                    ImaxTextBox.Maximum = laser.MaxOutputPower;
                    ImaxTextBox.Value = laser.MaxOutputPower;

                    // A zero or negative wavelength from the source leaves the box as it is, so
                    // the powermeter's own wavelength can be used later.
                    if (laser.Wavelength > 0)
                    {
                        WavelengthTextBox.Value = laser.Wavelength;
                    }

                    // The flag must be saved before the handler below runs, because that handler
                    // overwrites UseLinearityCorrection with the Test radio state.
                    olduse = laser.UseLinearityCorrection;
                    testRadioButton_CheckedChanged(this, EventArgs.Empty);

                    // Re-evaluates the Start button now that a laser is present.
                    SetInProgress(false);
                }
            }
        }
        #endregion


        #region clean-up

        protected override void Dispose( bool disposing )
        {
            if( disposing )
            {
                if(components != null)
                {
                    components.Dispose();
                }
            }
            base.Dispose( disposing );
        }
        #endregion

        #region event handlers

        /// <summary>
        /// The timer is stopped first so that no tick reads a device that is being closed or
        /// replaced.
        /// </summary>
        private void OpenPowermeterButton_Click(object sender, System.EventArgs e)
        {
            powermeterTimer.Enabled = false;
            if (powermeter != null && powermeter.IsOpen)
            {
                powermeter.Close();
            }

            PowermeterInitStatusLabel.Text = "Looking for powermeter ...";
            groupBoxPowerMeter.Update();

            this.powermeter = null;

            // look for PM100USB
            DeviceClasses.PM100USB[] pm = DeviceClasses.PM100USB.SearchDevices();
            // A PM100USB device is tried first; a Fieldmaster search runs only if none is found,
            // and in each case the first device listed is taken.
            if (pm.Length >= 1)
            {
                this.powermeter = pm[0];
            }
            else
            {
                // look for Field Master
                DeviceClasses.Fieldmaster[] fm = DeviceClasses.Fieldmaster.SearchDevices(true);
                if (fm.Length >= 1)
                {
                    this.powermeter = fm[0];
                }
            }

            // initialize
            if (this.powermeter != null)
            {
                PowermeterInitStatusLabel.Text = "Initializing powermeter on " + powermeter.PortName + " ...";

                try
                {
                    powermeter.Open();

                    // A wavelength already in the box is pushed to the meter; otherwise the box
                    // takes the meter's current wavelength.
                    if (WavelengthTextBox.Value > 0)
                    {
                        powermeter.Wavelength = WavelengthTextBox.Value;
                    }
                    else
                    {
                        WavelengthTextBox.Value = powermeter.Wavelength;
                    }

                    PowermeterInitStatusLabel.Text = powermeter.ModelName + " is ready.";

                    // One immediate reading fills the labels before the first 500 ms tick.
                    powermeterTimer_Tick(this, EventArgs.Empty);
                    powermeterTimer.Interval = 500;
                    powermeterTimer.Enabled = true;
                    // Enables Start if a laser is also set, and enables Zero Adjust.
                    SetInProgress(false);
                }
                catch(Exception ex)
                {
                    string MsgStr = ex.Message;
                    if (ex.InnerException != null)
                    {
                        MsgStr += ": " + ex.InnerException.Message;
                    }

                    // On failure the polling timer stays off, so the labels keep this error until
                    // the next attempt.
                    PowermeterInitStatusLabel.Text = "ERROR: " + MsgStr;
                }
            }
            else
            {
                PowermeterInitStatusLabel.Text = "No powermeter found.";
            }
        }

        /// <summary>
        /// Shows the current reading. For a PM100USB it also shows the range and the reading as a
        /// percent of it; for example, 0.002 W in a 0.01 W range shows 20.00 %. Any exception from
        /// the device shows "???".
        /// </summary>
        private void powermeterTimer_Tick(object sender, System.EventArgs e)
        {
            try
            {
                float Power = powermeter.Power;
                string StatusStr = "P = " + NumberConversion.FormatFloatEngUnits(Power) + "W";

                if (powermeter is DeviceClasses.PM100USB)
                {
                    float PowerRange = (powermeter as DeviceClasses.PM100USB).PowerRange;
                    powermeterRangeLabel.Text = "Range: " + NumberConversion.FormatFloatEngUnits(PowerRange) + "W";
                    StatusStr += "   (" + ((Power / PowerRange) * 100f).ToString("0.00") + " %)";
                }
                else
                {
                    powermeterRangeLabel.Text = "";
                }

                PowermeterLabel.Text = StatusStr;
            }
            catch (Exception)
            {
                PowermeterLabel.Text = "???";
            }
        }

        /// <summary>
        /// Central switch for button states while a sweep runs. Resetting stopButtonClicked here
        /// keeps a Stop click from one run from cancelling the next.
        /// </summary>
        private void SetInProgress(bool inProgress)
        {
            measureButton.Enabled = !inProgress && (powermeter != null) && (laser != null);
            StopButton.Visible = inProgress;
            stopButtonClicked = false;

            OpenPowermeterButton.Enabled = !inProgress;

            zeroAdjustButton.Enabled = !inProgress && (powermeter != null);
        }

        private void StartMeasurementButton_Click(object sender, System.EventArgs e)
        {
            // check if a laser has been connected
            try
            {
                // A missing source is reported through the catch below and returns before any
                // state changes.
                if (laser == null)
                {
                    throw new InvalidOperationException("Light source not connected.");
                }
            }
            catch (InvalidOperationException)
            {
                MessageBox.Show("No light source connected", "Error",
                            System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Error);
                return;
            }

            SetInProgress(true);

            try
            {
                laserPower = new List<float>();
                measuredPower = new List<float>();

                if (polynomialRadioButton.Checked)
                {
                    // The 100 is passed as given; fitDegree sets the number of coefficients read
                    // back below.
                    fit = new PolynomialFit(100, fitDegree);
                }

                MeasurementStatusLabel.Text = "Turning light source on.";
                MeasurementStatusLabel.Update();

                // The source is parked at the start value before it is switched on or given time
                // to settle.
                laser.OutputPower = IminTextBox.Value;
                // A source that is already on gets 1 s to settle. One that is switched on here
                // gets 6 s, with a dot added to the status each second.
                if (laser.Enabled)
                {
                    Thread.Sleep(1000);
                }
                else
                {
                    laser.Enabled = true;
                    for (int i = 0; i < 6; i++)
                    {
                        Thread.Sleep(1000);
                        MeasurementStatusLabel.Text += ".";
                        MeasurementStatusLabel.Update();
                    }
                }

                // On a PM100USB, averaging is set to 1000 for the sweep readings.
                if (powermeter is DeviceClasses.PM100USB)
                {
                    (powermeter as DeviceClasses.PM100USB).Averaging = 1000;
                }

                if (powermeter != null)
                {
                    // Polling is stopped because Application.DoEvents in the loop would otherwise
                    // run timer ticks that query the meter between sweep readings.
                    powermeterTimer.Enabled = false;
                    PowermeterLabel.Text = "";
                    powermeterRangeLabel.Text = "";
                }

                float s = IminTextBox.Value;

                // The 0.1 % margin keeps the end point when float steps build up a small error.
                // For example, 0 to 10 in steps of 1 gives 11 points even if s reaches 10.000001.
                while (s <= ImaxTextBox.Value * 1.001f)
                {
                    float SetPower = s;
                    // Clamped to the source's maximum, so a range end above it repeats the
                    // maximum.
                    if (SetPower > laser.MaxOutputPower)
                    {
                        SetPower = laser.MaxOutputPower;
                    }

                    MeasurementStatusLabel.Text = "Setting output power to " + SetPower.ToString() + " " + unit + ".";
                    MeasurementStatusLabel.Update();

                    laser.OutputPower = SetPower;
                    // Waits the user-set settle time (seconds converted to ms) before reading.
                    Thread.Sleep((int)(WaitTextBox.Value * 1000f));

                    // The setpoint is read back from the source, so the recorded value is the one
                    // the source reports and not the requested one.
                    SetPower = laser.OutputPower;
                    // The powermeter reports watts; the lists and the saved file use mW.
                    float measP = powermeter.Power * 1000;

                    laserPower.Add(SetPower);
                    measuredPower.Add(measP);

                    if (polynomialRadioButton.Checked)
                    {
                        fit.AddPoint(SetPower, measP);
                        // More than fitDegree points, that is at least four for a cubic, are
                        // needed before the coefficients are shown and can be written.
                        if (fit.NumPoints > fitDegree)
                        {
                            Calibr0TextBox.Value = (float)fit.Coeff(0);
                            Calibr1TextBox.Value = (float)fit.Coeff(1);
                            Calibr2TextBox.Value = (float)fit.Coeff(2);
                            Calibr3TextBox.Value = (float)fit.Coeff(3);
                            Calibr3TextBox.Enabled = true;
                            WriteCalibrationButton.Enabled = true;
                        }
                    }

                    UpdatePowerDiagram();
                    SaveDataButton.Enabled = true;

                    // Lets the Stop click and repaints be processed while the sweep runs on the UI
                    // thread.
                    Application.DoEvents();
                    if (stopButtonClicked)
                    {
                        MeasurementStatusLabel.Text = "Cancelled.";
                        break;
                    }

                    s += IstepsTextBox.Value;
                }

                // After a full or cancelled sweep, the source is returned to the start value. An
                // exception skips this step and goes to the message box.
                laser.OutputPower = IminTextBox.Value;
                if (lutRadioButton.Checked)
                {
                    // A look-up table can be written only after the sweep ends, whether it
                    // finished or was cancelled.
                    WriteCalibrationButton.Enabled = true;
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "Error during measurement",
                                System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Error);
            }
            finally
            {
                // Runs on success, cancel and error alike, so the buttons are always restored and
                // powermeter polling resumes.
                SetInProgress(false);

                // re-enable powermeter
                if (powermeter != null)
                {
                    powermeterTimer.Enabled = true;
                }
            }
        }

        private void StopButton_Click(object sender, EventArgs e)
        {
            stopButtonClicked = true;
        }

        /// <summary>
        /// Redraws the diagram from the sweep lists, as raw power or as power divided by setpoint
        /// ("linearity"), with the fit curve overlaid in polynomial mode. With fewer than two
        /// points it only clears the diagram.
        /// </summary>
        private void UpdatePowerDiagram()
        {
            if (laserPower == null || laserPower.Count < 2)
            {
                powerDiagram.Start();
                powerDiagram.Finish();
                return;
            }

            float[] X, Y;
            bool linearity = linearityRadioButton.Checked;

            // A first setpoint of 0 is dropped so that the linearity ratio never divides by zero.
            // For example, points (0, 0.1), (1, 2.0), (2, 4.1) plot X = [1, 2] with linearity
            // [2.0, 2.05].
            if (laserPower[0] == 0)
            {
                int n = laserPower.Count;
                X = new float[n - 1];
                Y = new float[n - 1];
                for (int i = 1; i < n; i++)
                {
                    X[i - 1] = laserPower[i];
                    Y[i - 1] = measuredPower[i];
                }
            }
            else
            {
                X = laserPower.ToArray();
                Y = measuredPower.ToArray();
            }

            float[] Data = new float[X.Length];
            if (linearity)
            {
                for (int i = 0; i < X.Length; i++) Data[i] = Y[i] / X[i];
            }
            else
            {
                for (int i = 0; i < X.Length; i++) Data[i] = Y[i];
            }

            // find plot area
            float Xmin = float.MaxValue;
            float Xmax = float.MinValue;
            float Ymin = float.MaxValue;
            float Ymax = float.MinValue;
            for (int i = 0; i < X.Length; i++)
            {
                if (X[i] < Xmin) Xmin = X[i];
                if (X[i] > Xmax) Xmax = X[i];
                if (Data[i] < Ymin) Ymin = Data[i];
                if (Data[i] > Ymax) Ymax = Data[i];
            }
            // In Test mode the top of the linearity scale is capped at 1.2, so one large ratio
            // cannot flatten the rest of the curve.
            if ((testRadioButton.Checked) && linearity && (Ymax > 1.2))
            {
                Ymax = 1.2f;
            }

            // A 2 % margin on each side keeps the extreme points off the frame; it assumes
            // positive values, since negative ones would shrink rather than widen the range.
            powerDiagram.MinY = Ymin * 0.98f;
            powerDiagram.MaxY = Ymax * 1.02f;
            powerDiagram.MaxX = Xmax * 1.02f;
            powerDiagram.MinX = Xmin * 0.98f;

            // draw fit curve
            float[] fitX = null, fitY = null;
            if ((polynomialRadioButton.Checked) && (fit != null) && fit.NumPoints > fitDegree)
            {
                // The 100 samples run from MinX up to one step below MaxX (i/100 with i up to 99),
                // evaluated on the fitted polynomial and divided by x in linearity mode.
                fitX = new float[100];
                fitY = new float[100];
                for (int i = 0; i < 100; i++)
                {
                    fitX[i] = powerDiagram.MinX +
                              (powerDiagram.MaxX - powerDiagram.MinX) * ((float)i / 100);

                    if (linearity)
                    {
                        fitY[i] = (float)fit.FitValue(fitX[i]) / fitX[i];
                    }
                    else
                    {
                        fitY[i] = (float)fit.FitValue(fitX[i]);
                    }
                }
            }

            powerDiagram.AxisLabelX = "Nominal output power [" + unit + "]";
            if (linearity)
            {
                powerDiagram.AxisLabelY = "Linearity";
            }
            else
            {
                powerDiagram.AxisLabelY = "Power";
            }

            powerDiagram.Start();
            try
            {
                powerDiagram.DrawGrid();

                powerDiagram.DrawLinesFromArray(Pens.Black, X, Data, 0, X.Length, CurveStyle.Point);

                if (fitX != null)
                {
                    powerDiagram.DrawLinesFromArray(Pens.Red, fitX, fitY, 0, fitX.Length, CurveStyle.Continuous);
                }
                powerDiagram.DrawAxes();
            }
            catch (Exception ex)
            {
                // A drawing error is shown as text in the top-left corner of the diagram instead
                // of being raised.
                powerDiagram.DrawLabel(Brushes.Black, powerDiagram.MinX, powerDiagram.MaxY, 20, 100,
                                       LabelPosition.TopLeft, LabelOrientation.Horizontal,
                                       ex.Message);
            }
            finally
            {
                powerDiagram.Finish();
            }
        }

        /// <summary>
        /// Shared by the diagram resize and the Power/Linearity radio clicks.
        /// </summary>
        private void SomethingChanged(object sender, System.EventArgs e)
        {
            UpdatePowerDiagram();
        }

        private void SaveDataButton_Click(object sender, System.EventArgs e)
        {
            // Does nothing until a sweep has recorded at least one point.
            if (laserPower == null || laserPower.Count == 0) return;

            SaveFileDialog dlg = new SaveFileDialog();
            dlg.Title = "Save Measured Data";
            dlg.DefaultExt = "dat";
            dlg.InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.Personal);
            dlg.Filter = "Data files|*.dat|All files|*.*";
            if (dlg.ShowDialog() != DialogResult.OK) return;

            Cursor.Current = Cursors.WaitCursor;
            try
            {
                using (StreamWriter w = new StreamWriter(dlg.FileName))
                {
                    // One tab-separated line per sweep point, setpoint in the source's unit and
                    // power in mW.
                    w.WriteLine("Current [" + unit + "]\tPower [mW]");
                    for (int i = 0; i < laserPower.Count; i++)
                    {
                        w.WriteLine(laserPower[i].ToString() + "\t" + measuredPower[i].ToString());
                    }
                    w.Close();
                }
            }
            catch(Exception ex)
            {
                MessageBox.Show(ex.Message, "Cannot save data file",
                    System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Error);
            }
            // Reached after both success and error, because the catch does not rethrow.
            Cursor.Current = Cursors.Default;
        }

        /// <summary>
        /// Polynomial mode writes the four coefficient boxes, whether filled by the fit or typed
        /// in. Table mode writes the measured powers in mW, in sweep order and without their
        /// setpoints. SaveUserCalibration is called after either one.
        /// </summary>
        private void WriteCalibrationButton_Click(object sender, System.EventArgs e)
        {
            Cursor.Current = Cursors.WaitCursor;
            try
            {
                if (polynomialRadioButton.Checked)
                {
                    laser.LinearityCoefficients = new float[4];
                    laser.LinearityCoefficients[0] = Calibr0TextBox.Value;
                    laser.LinearityCoefficients[1] = Calibr1TextBox.Value;
                    laser.LinearityCoefficients[2] = Calibr2TextBox.Value;
                    laser.LinearityCoefficients[3] = Calibr3TextBox.Value;
                }
                else
                {
                    laser.LinearityCoefficients = measuredPower.ToArray();
                }
                laser.SaveUserCalibration();
            }
            finally
            {
                Cursor.Current = Cursors.Default;
            }
        }

        /// <summary>
        /// Keeps the meter's wavelength in step with the box; before a meter is opened, only the
        /// box changes.
        /// </summary>
        private void WavelengthTextBox_ValueChanged(object sender, System.EventArgs e)
        {
            if (powermeter != null)
            {
                powermeter.Wavelength = WavelengthTextBox.Value;
            }

        }

        /// <summary>
        /// Turns the source to 0, waits 500 ms, then zeroes the meter; only a PM100USB supports
        /// this, and any other meter gets an error message.
        /// </summary>
        private void zeroAdjustButton_Click(object sender, System.EventArgs e)
        {
            float old = laser.OutputPower;

            try
            {
                Cursor.Current = Cursors.WaitCursor;

                laser.OutputPower = 0;
                Thread.Sleep(500);

                if (powermeter is DeviceClasses.PM100USB)
                {
                    (powermeter as DeviceClasses.PM100USB).ZeroAdjust();
                }
                else
                {
                    throw new Exception("Zero adjustment is not supported for this powermeter");
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "Cannot adjust zero",
                					    MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            Cursor.Current = Cursors.Default;
            // The previous output is restored afterwards, and any error from the source here is
            // ignored.
            try
            {
                laser.OutputPower = old;
            }
            catch { }
        }

        private void CalibrateLinearityForm_FormClosed(object sender, FormClosedEventArgs e)
        {
            if (powermeter != null)
            {
                powermeter.Close();
            }
            // Restores the correction flag saved in the Laser setter, which both sweep modes
            // change.
            laser.UseLinearityCorrection = olduse;
        }

        /// <summary>
        /// Fires when Test becomes checked or unchecked. Test mode turns the source's linearity
        /// correction on, so a sweep checks the corrected output; Measure turns it off to record
        /// the raw response.
        /// </summary>
        private void testRadioButton_CheckedChanged(object sender, EventArgs e)
        {
            laser.UseLinearityCorrection = testRadioButton.Checked;

            // The range boxes are reset to the full output range after each mode switch, so any
            // range the user entered is lost.
            IminTextBox.Maximum = laser.MaxOutputPower;
            IminTextBox.Value = 0;
            ImaxTextBox.Maximum = laser.MaxOutputPower;
            ImaxTextBox.Value = laser.MaxOutputPower;
            IstepsTextBox.Maximum = laser.MaxOutputPower;
            IstepsTextBox.Value = 1;

            // The unit string is looked up by the numeric value of the source's unit enum; an
            // empty entry is shown as "au".
            unit = AdjustableLightSource.LightIntensityUnitString[(int)laser.OutputPowerUnit];
            if (unit == "")
            {
                unit = "au";
            }

            label5.Text = unit + " steps";
            label6.Text = unit + " in";

            label2.Text = "Range: 0 - " + NumberConversion.FormatFloatEngUnits(laser.MaxOutputPower, unit);
        }

        /// <summary>
        /// Switching between polynomial and table invalidates the last result, so Write stays off
        /// until a new sweep in the chosen mode enables it.
        /// </summary>
        private void CorrectionTypeChanged(object sender, System.EventArgs e)
        {
            WriteCalibrationButton.Enabled = false;
        }
        #endregion

        #region Windows Form Designer generated code

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            this.groupBoxMeasurement = new System.Windows.Forms.GroupBox();
            this.testRadioButton = new System.Windows.Forms.RadioButton();
            this.measureRadioButton = new System.Windows.Forms.RadioButton();
            this.SaveDataButton = new System.Windows.Forms.Button();
            this.label12 = new System.Windows.Forms.Label();
            this.WaitTextBox = new ScienceKit.FloatTextBox();
            this.label10 = new System.Windows.Forms.Label();
            this.StopButton = new System.Windows.Forms.Button();
            this.MeasurementStatusLabel = new System.Windows.Forms.Label();
            this.measureButton = new System.Windows.Forms.Button();
            this.label5 = new System.Windows.Forms.Label();
            this.IstepsTextBox = new ScienceKit.FloatTextBox();
            this.label6 = new System.Windows.Forms.Label();
            this.ImaxTextBox = new ScienceKit.FloatTextBox();
            this.label7 = new System.Windows.Forms.Label();
            this.IminTextBox = new ScienceKit.FloatTextBox();
            this.label8 = new System.Windows.Forms.Label();
            this.WriteCalibrationButton = new System.Windows.Forms.Button();
            this.groupBoxPowerMeter = new System.Windows.Forms.GroupBox();
            this.powermeterRangeLabel = new System.Windows.Forms.Label();
            this.zeroAdjustButton = new System.Windows.Forms.Button();
            this.label14 = new System.Windows.Forms.Label();
            this.label13 = new System.Windows.Forms.Label();
            this.WavelengthTextBox = new ScienceKit.FloatTextBox();
            this.OpenPowermeterButton = new System.Windows.Forms.Button();
            this.PowermeterLabel = new System.Windows.Forms.Label();
            this.PowermeterInitStatusLabel = new System.Windows.Forms.Label();
            this.powermeterTimer = new System.Windows.Forms.Timer(this.components);
            this.powerDiagram = new ScienceKit.DiagramControl();
            this.groupBox3 = new System.Windows.Forms.GroupBox();
            this.lutRadioButton = new System.Windows.Forms.RadioButton();
            this.polynomialRadioButton = new System.Windows.Forms.RadioButton();
            this.Plus3Label = new System.Windows.Forms.Label();
            this.Calibr3TextBox = new ScienceKit.FloatTextBox();
            this.Calibr3Label = new System.Windows.Forms.Label();
            this.Calibr0TextBox = new ScienceKit.FloatTextBox();
            this.label21 = new System.Windows.Forms.Label();
            this.Calibr2TextBox = new ScienceKit.FloatTextBox();
            this.Calibr1TextBox = new ScienceKit.FloatTextBox();
            this.Calibr2Label = new System.Windows.Forms.Label();
            this.Calibr1Label = new System.Windows.Forms.Label();
            this.label11 = new System.Windows.Forms.Label();
            this.label1 = new System.Windows.Forms.Label();
            this.label2 = new System.Windows.Forms.Label();
            this.powerRadioButton = new System.Windows.Forms.RadioButton();
            this.linearityRadioButton = new System.Windows.Forms.RadioButton();
            this.groupBoxMeasurement.SuspendLayout();
            this.groupBoxPowerMeter.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.powerDiagram)).BeginInit();
            this.groupBox3.SuspendLayout();
            this.SuspendLayout();
            // 
            // groupBoxMeasurement
            // 
            this.groupBoxMeasurement.Controls.Add(this.testRadioButton);
            this.groupBoxMeasurement.Controls.Add(this.measureRadioButton);
            this.groupBoxMeasurement.Controls.Add(this.SaveDataButton);
            this.groupBoxMeasurement.Controls.Add(this.label12);
            this.groupBoxMeasurement.Controls.Add(this.WaitTextBox);
            this.groupBoxMeasurement.Controls.Add(this.label10);
            this.groupBoxMeasurement.Controls.Add(this.StopButton);
            this.groupBoxMeasurement.Controls.Add(this.MeasurementStatusLabel);
            this.groupBoxMeasurement.Controls.Add(this.measureButton);
            this.groupBoxMeasurement.Controls.Add(this.label5);
            this.groupBoxMeasurement.Controls.Add(this.IstepsTextBox);
            this.groupBoxMeasurement.Controls.Add(this.label6);
            this.groupBoxMeasurement.Controls.Add(this.ImaxTextBox);
            this.groupBoxMeasurement.Controls.Add(this.label7);
            this.groupBoxMeasurement.Controls.Add(this.IminTextBox);
            this.groupBoxMeasurement.Controls.Add(this.label8);
            this.groupBoxMeasurement.Location = new System.Drawing.Point(8, 109);
            this.groupBoxMeasurement.Name = "groupBoxMeasurement";
            this.groupBoxMeasurement.Size = new System.Drawing.Size(258, 174);
            this.groupBoxMeasurement.TabIndex = 9;
            this.groupBoxMeasurement.TabStop = false;
            this.groupBoxMeasurement.Text = "Measurement";
            // 
            // testRadioButton
            // 
            this.testRadioButton.AutoSize = true;
            this.testRadioButton.Location = new System.Drawing.Point(95, 71);
            this.testRadioButton.Name = "testRadioButton";
            this.testRadioButton.Size = new System.Drawing.Size(46, 17);
            this.testRadioButton.TabIndex = 24;
            this.testRadioButton.TabStop = true;
            this.testRadioButton.Text = "Test";
            this.testRadioButton.UseVisualStyleBackColor = true;
            this.testRadioButton.CheckedChanged += new System.EventHandler(this.testRadioButton_CheckedChanged);
            // 
            // measureRadioButton
            // 
            this.measureRadioButton.AutoSize = true;
            this.measureRadioButton.Checked = true;
            this.measureRadioButton.Location = new System.Drawing.Point(12, 71);
            this.measureRadioButton.Name = "measureRadioButton";
            this.measureRadioButton.Size = new System.Drawing.Size(66, 17);
            this.measureRadioButton.TabIndex = 23;
            this.measureRadioButton.TabStop = true;
            this.measureRadioButton.Text = "Measure";
            this.measureRadioButton.UseVisualStyleBackColor = true;
            // 
            // SaveDataButton
            // 
            this.SaveDataButton.Enabled = false;
            this.SaveDataButton.Location = new System.Drawing.Point(9, 143);
            this.SaveDataButton.Name = "SaveDataButton";
            this.SaveDataButton.Size = new System.Drawing.Size(82, 23);
            this.SaveDataButton.TabIndex = 22;
            this.SaveDataButton.Text = "Save Data";
            this.SaveDataButton.UseVisualStyleBackColor = true;
            this.SaveDataButton.Click += new System.EventHandler(this.SaveDataButton_Click);
            // 
            // label12
            // 
            this.label12.AutoSize = true;
            this.label12.Location = new System.Drawing.Point(189, 50);
            this.label12.Name = "label12";
            this.label12.Size = new System.Drawing.Size(12, 13);
            this.label12.TabIndex = 21;
            this.label12.Text = "s";
            // 
            // WaitTextBox
            // 
            this.WaitTextBox.Increment = 0F;
            this.WaitTextBox.Location = new System.Drawing.Point(146, 47);
            this.WaitTextBox.Maximum = 100F;
            this.WaitTextBox.Minimum = 0F;
            this.WaitTextBox.Name = "WaitTextBox";
            this.WaitTextBox.Size = new System.Drawing.Size(40, 20);
            this.WaitTextBox.TabIndex = 20;
            this.WaitTextBox.Text = "1";
            this.WaitTextBox.TextAlign = System.Windows.Forms.HorizontalAlignment.Center;
            this.WaitTextBox.Value = 1F;
            // 
            // label10
            // 
            this.label10.AutoSize = true;
            this.label10.Location = new System.Drawing.Point(9, 50);
            this.label10.Name = "label10";
            this.label10.Size = new System.Drawing.Size(131, 13);
            this.label10.TabIndex = 19;
            this.label10.Text = "Wait before measurement:";
            // 
            // StopButton
            // 
            this.StopButton.Location = new System.Drawing.Point(95, 94);
            this.StopButton.Name = "StopButton";
            this.StopButton.Size = new System.Drawing.Size(76, 23);
            this.StopButton.TabIndex = 18;
            this.StopButton.Text = "Stop";
            this.StopButton.UseVisualStyleBackColor = true;
            this.StopButton.Visible = false;
            this.StopButton.Click += new System.EventHandler(this.StopButton_Click);
            // 
            // MeasurementStatusLabel
            // 
            this.MeasurementStatusLabel.Location = new System.Drawing.Point(9, 123);
            this.MeasurementStatusLabel.Name = "MeasurementStatusLabel";
            this.MeasurementStatusLabel.Size = new System.Drawing.Size(248, 13);
            this.MeasurementStatusLabel.TabIndex = 17;
            this.MeasurementStatusLabel.Text = "Status: idle";
            // 
            // measureButton
            // 
            this.measureButton.Location = new System.Drawing.Point(9, 94);
            this.measureButton.Name = "measureButton";
            this.measureButton.Size = new System.Drawing.Size(76, 23);
            this.measureButton.TabIndex = 16;
            this.measureButton.Text = "Start";
            this.measureButton.UseVisualStyleBackColor = true;
            this.measureButton.Click += new System.EventHandler(this.StartMeasurementButton_Click);
            // 
            // label5
            // 
            this.label5.AutoSize = true;
            this.label5.Location = new System.Drawing.Point(204, 24);
            this.label5.Name = "label5";
            this.label5.Size = new System.Drawing.Size(50, 13);
            this.label5.TabIndex = 15;
            this.label5.Text = "mA steps";
            // 
            // IstepsTextBox
            // 
            this.IstepsTextBox.Increment = 0F;
            this.IstepsTextBox.Location = new System.Drawing.Point(164, 21);
            this.IstepsTextBox.Maximum = 100F;
            this.IstepsTextBox.Minimum = 0F;
            this.IstepsTextBox.Name = "IstepsTextBox";
            this.IstepsTextBox.Size = new System.Drawing.Size(40, 20);
            this.IstepsTextBox.TabIndex = 14;
            this.IstepsTextBox.Text = "0";
            this.IstepsTextBox.TextAlign = System.Windows.Forms.HorizontalAlignment.Center;
            this.IstepsTextBox.Value = 0F;
            // 
            // label6
            // 
            this.label6.AutoSize = true;
            this.label6.Location = new System.Drawing.Point(131, 24);
            this.label6.Name = "label6";
            this.label6.Size = new System.Drawing.Size(36, 13);
            this.label6.TabIndex = 13;
            this.label6.Text = "mA  in";
            // 
            // ImaxTextBox
            // 
            this.ImaxTextBox.Increment = 0F;
            this.ImaxTextBox.Location = new System.Drawing.Point(90, 21);
            this.ImaxTextBox.Maximum = 4095F;
            this.ImaxTextBox.Minimum = 0F;
            this.ImaxTextBox.Name = "ImaxTextBox";
            this.ImaxTextBox.Size = new System.Drawing.Size(40, 20);
            this.ImaxTextBox.TabIndex = 12;
            this.ImaxTextBox.Text = "0";
            this.ImaxTextBox.TextAlign = System.Windows.Forms.HorizontalAlignment.Center;
            this.ImaxTextBox.Value = 0F;
            // 
            // label7
            // 
            this.label7.AutoSize = true;
            this.label7.Location = new System.Drawing.Point(74, 24);
            this.label7.Name = "label7";
            this.label7.Size = new System.Drawing.Size(16, 13);
            this.label7.TabIndex = 11;
            this.label7.Text = "to";
            // 
            // IminTextBox
            // 
            this.IminTextBox.Increment = 0F;
            this.IminTextBox.Location = new System.Drawing.Point(32, 21);
            this.IminTextBox.Maximum = 4095F;
            this.IminTextBox.Minimum = 0F;
            this.IminTextBox.Name = "IminTextBox";
            this.IminTextBox.Size = new System.Drawing.Size(40, 20);
            this.IminTextBox.TabIndex = 10;
            this.IminTextBox.Text = "0";
            this.IminTextBox.TextAlign = System.Windows.Forms.HorizontalAlignment.Center;
            this.IminTextBox.Value = 0F;
            // 
            // label8
            // 
            this.label8.AutoSize = true;
            this.label8.Location = new System.Drawing.Point(6, 24);
            this.label8.Name = "label8";
            this.label8.Size = new System.Drawing.Size(27, 13);
            this.label8.TabIndex = 9;
            this.label8.Text = "from";
            // 
            // WriteCalibrationButton
            // 
            this.WriteCalibrationButton.Enabled = false;
            this.WriteCalibrationButton.Location = new System.Drawing.Point(9, 139);
            this.WriteCalibrationButton.Name = "WriteCalibrationButton";
            this.WriteCalibrationButton.Size = new System.Drawing.Size(109, 23);
            this.WriteCalibrationButton.TabIndex = 24;
            this.WriteCalibrationButton.Text = "Write Calibration";
            this.WriteCalibrationButton.UseVisualStyleBackColor = true;
            this.WriteCalibrationButton.Click += new System.EventHandler(this.WriteCalibrationButton_Click);
            // 
            // groupBoxPowerMeter
            // 
            this.groupBoxPowerMeter.Controls.Add(this.powermeterRangeLabel);
            this.groupBoxPowerMeter.Controls.Add(this.zeroAdjustButton);
            this.groupBoxPowerMeter.Controls.Add(this.label14);
            this.groupBoxPowerMeter.Controls.Add(this.label13);
            this.groupBoxPowerMeter.Controls.Add(this.WavelengthTextBox);
            this.groupBoxPowerMeter.Controls.Add(this.OpenPowermeterButton);
            this.groupBoxPowerMeter.Controls.Add(this.PowermeterLabel);
            this.groupBoxPowerMeter.Controls.Add(this.PowermeterInitStatusLabel);
            this.groupBoxPowerMeter.Location = new System.Drawing.Point(8, 7);
            this.groupBoxPowerMeter.Name = "groupBoxPowerMeter";
            this.groupBoxPowerMeter.Size = new System.Drawing.Size(258, 96);
            this.groupBoxPowerMeter.TabIndex = 7;
            this.groupBoxPowerMeter.TabStop = false;
            this.groupBoxPowerMeter.Text = "Power Meter";
            // 
            // powermeterRangeLabel
            // 
            this.powermeterRangeLabel.AutoSize = true;
            this.powermeterRangeLabel.Location = new System.Drawing.Point(6, 79);
            this.powermeterRangeLabel.Name = "powermeterRangeLabel";
            this.powermeterRangeLabel.Size = new System.Drawing.Size(16, 13);
            this.powermeterRangeLabel.TabIndex = 7;
            this.powermeterRangeLabel.Text = "...";
            // 
            // zeroAdjustButton
            // 
            this.zeroAdjustButton.Location = new System.Drawing.Point(167, 67);
            this.zeroAdjustButton.Name = "zeroAdjustButton";
            this.zeroAdjustButton.Size = new System.Drawing.Size(82, 23);
            this.zeroAdjustButton.TabIndex = 6;
            this.zeroAdjustButton.Text = "Zero Adjust";
            this.zeroAdjustButton.UseVisualStyleBackColor = true;
            this.zeroAdjustButton.Click += new System.EventHandler(this.zeroAdjustButton_Click);
            // 
            // label14
            // 
            this.label14.AutoSize = true;
            this.label14.Location = new System.Drawing.Point(189, 23);
            this.label14.Name = "label14";
            this.label14.Size = new System.Drawing.Size(21, 13);
            this.label14.TabIndex = 5;
            this.label14.Text = "nm";
            // 
            // label13
            // 
            this.label13.AutoSize = true;
            this.label13.Location = new System.Drawing.Point(103, 23);
            this.label13.Name = "label13";
            this.label13.Size = new System.Drawing.Size(24, 13);
            this.label13.TabIndex = 4;
            this.label13.Text = " λ =";
            // 
            // WavelengthTextBox
            // 
            this.WavelengthTextBox.Increment = 0F;
            this.WavelengthTextBox.Location = new System.Drawing.Point(124, 20);
            this.WavelengthTextBox.Maximum = 10600F;
            this.WavelengthTextBox.Minimum = 200F;
            this.WavelengthTextBox.Name = "WavelengthTextBox";
            this.WavelengthTextBox.Size = new System.Drawing.Size(59, 20);
            this.WavelengthTextBox.TabIndex = 1;
            this.WavelengthTextBox.Text = "0";
            this.WavelengthTextBox.TextAlign = System.Windows.Forms.HorizontalAlignment.Center;
            this.WavelengthTextBox.Value = 0F;
            this.WavelengthTextBox.ValueChanged += new System.EventHandler(this.WavelengthTextBox_ValueChanged);
            // 
            // OpenPowermeterButton
            // 
            this.OpenPowermeterButton.Location = new System.Drawing.Point(6, 18);
            this.OpenPowermeterButton.Name = "OpenPowermeterButton";
            this.OpenPowermeterButton.Size = new System.Drawing.Size(82, 23);
            this.OpenPowermeterButton.TabIndex = 0;
            this.OpenPowermeterButton.Text = "Initialize";
            this.OpenPowermeterButton.UseVisualStyleBackColor = true;
            this.OpenPowermeterButton.Click += new System.EventHandler(this.OpenPowermeterButton_Click);
            // 
            // PowermeterLabel
            // 
            this.PowermeterLabel.AutoSize = true;
            this.PowermeterLabel.Location = new System.Drawing.Point(6, 62);
            this.PowermeterLabel.Name = "PowermeterLabel";
            this.PowermeterLabel.Size = new System.Drawing.Size(16, 13);
            this.PowermeterLabel.TabIndex = 3;
            this.PowermeterLabel.Text = "...";
            // 
            // PowermeterInitStatusLabel
            // 
            this.PowermeterInitStatusLabel.AutoSize = true;
            this.PowermeterInitStatusLabel.Location = new System.Drawing.Point(6, 45);
            this.PowermeterInitStatusLabel.Name = "PowermeterInitStatusLabel";
            this.PowermeterInitStatusLabel.Size = new System.Drawing.Size(89, 13);
            this.PowermeterInitStatusLabel.TabIndex = 1;
            this.PowermeterInitStatusLabel.Text = "Not initialized yet.";
            // 
            // powermeterTimer
            // 
            this.powermeterTimer.Interval = 500;
            this.powermeterTimer.Tick += new System.EventHandler(this.powermeterTimer_Tick);
            // 
            // powerDiagram
            // 
            this.powerDiagram.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
            | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.powerDiagram.AxisColor = System.Drawing.Color.Black;
            this.powerDiagram.AxisLabelX = "";
            this.powerDiagram.AxisLabelY = "";
            this.powerDiagram.BorderBottom = 40;
            this.powerDiagram.BorderLeft = 60;
            this.powerDiagram.BorderRight = 10;
            this.powerDiagram.BorderTop = 10;
            this.powerDiagram.DiagramColor = System.Drawing.Color.White;
            this.powerDiagram.DiagramFont = new System.Drawing.Font("Microsoft Sans Serif", 9F);
            this.powerDiagram.GridColor = System.Drawing.Color.FromArgb(((int)(((byte)(230)))), ((int)(((byte)(230)))), ((int)(((byte)(230)))));
            this.powerDiagram.Location = new System.Drawing.Point(272, 7);
            this.powerDiagram.LogX = false;
            this.powerDiagram.LogY = false;
            this.powerDiagram.MaxX = 1F;
            this.powerDiagram.MaxY = 1F;
            this.powerDiagram.MinX = -1F;
            this.powerDiagram.MinY = -1F;
            this.powerDiagram.Name = "powerDiagram";
            this.powerDiagram.Size = new System.Drawing.Size(494, 480);
            this.powerDiagram.TabIndex = 10;
            this.powerDiagram.TabStop = false;
            this.powerDiagram.SizeChanged += new System.EventHandler(this.SomethingChanged);
            // 
            // groupBox3
            // 
            this.groupBox3.Controls.Add(this.lutRadioButton);
            this.groupBox3.Controls.Add(this.polynomialRadioButton);
            this.groupBox3.Controls.Add(this.Plus3Label);
            this.groupBox3.Controls.Add(this.WriteCalibrationButton);
            this.groupBox3.Controls.Add(this.Calibr3TextBox);
            this.groupBox3.Controls.Add(this.Calibr3Label);
            this.groupBox3.Controls.Add(this.Calibr0TextBox);
            this.groupBox3.Controls.Add(this.label21);
            this.groupBox3.Controls.Add(this.Calibr2TextBox);
            this.groupBox3.Controls.Add(this.Calibr1TextBox);
            this.groupBox3.Controls.Add(this.Calibr2Label);
            this.groupBox3.Controls.Add(this.Calibr1Label);
            this.groupBox3.Controls.Add(this.label11);
            this.groupBox3.Controls.Add(this.label1);
            this.groupBox3.Location = new System.Drawing.Point(8, 289);
            this.groupBox3.Name = "groupBox3";
            this.groupBox3.Size = new System.Drawing.Size(257, 171);
            this.groupBox3.TabIndex = 32;
            this.groupBox3.TabStop = false;
            this.groupBox3.Text = "Linearity correction";
            // 
            // lutRadioButton
            // 
            this.lutRadioButton.AutoSize = true;
            this.lutRadioButton.Location = new System.Drawing.Point(138, 18);
            this.lutRadioButton.Name = "lutRadioButton";
            this.lutRadioButton.Size = new System.Drawing.Size(90, 17);
            this.lutRadioButton.TabIndex = 27;
            this.lutRadioButton.Text = "Look-up table";
            this.lutRadioButton.UseVisualStyleBackColor = true;
            this.lutRadioButton.Click += new System.EventHandler(this.CorrectionTypeChanged);
            // 
            // polynomialRadioButton
            // 
            this.polynomialRadioButton.AutoSize = true;
            this.polynomialRadioButton.Checked = true;
            this.polynomialRadioButton.Location = new System.Drawing.Point(11, 18);
            this.polynomialRadioButton.Name = "polynomialRadioButton";
            this.polynomialRadioButton.Size = new System.Drawing.Size(104, 17);
            this.polynomialRadioButton.TabIndex = 26;
            this.polynomialRadioButton.TabStop = true;
            this.polynomialRadioButton.Text = "Cubic polynomial";
            this.polynomialRadioButton.UseVisualStyleBackColor = true;
            this.polynomialRadioButton.Click += new System.EventHandler(this.CorrectionTypeChanged);
            // 
            // Plus3Label
            // 
            this.Plus3Label.AutoSize = true;
            this.Plus3Label.Location = new System.Drawing.Point(61, 110);
            this.Plus3Label.Name = "Plus3Label";
            this.Plus3Label.Size = new System.Drawing.Size(13, 13);
            this.Plus3Label.TabIndex = 25;
            this.Plus3Label.Text = "+";
            // 
            // Calibr3TextBox
            // 
            this.Calibr3TextBox.Chars = 100;
            this.Calibr3TextBox.CheckMinMax = false;
            this.Calibr3TextBox.Enabled = false;
            this.Calibr3TextBox.Increment = 0F;
            this.Calibr3TextBox.Location = new System.Drawing.Point(80, 107);
            this.Calibr3TextBox.Maximum = 100F;
            this.Calibr3TextBox.Minimum = 0F;
            this.Calibr3TextBox.Name = "Calibr3TextBox";
            this.Calibr3TextBox.Size = new System.Drawing.Size(91, 20);
            this.Calibr3TextBox.TabIndex = 6;
            this.Calibr3TextBox.Text = "0";
            this.Calibr3TextBox.TextAlign = System.Windows.Forms.HorizontalAlignment.Right;
            this.Calibr3TextBox.Value = 0F;
            // 
            // Calibr3Label
            // 
            this.Calibr3Label.AutoSize = true;
            this.Calibr3Label.Location = new System.Drawing.Point(177, 110);
            this.Calibr3Label.Name = "Calibr3Label";
            this.Calibr3Label.Size = new System.Drawing.Size(52, 13);
            this.Calibr3Label.TabIndex = 21;
            this.Calibr3Label.Text = "* value^3";
            // 
            // Calibr0TextBox
            // 
            this.Calibr0TextBox.Chars = 100;
            this.Calibr0TextBox.CheckMinMax = false;
            this.Calibr0TextBox.Increment = 0F;
            this.Calibr0TextBox.Location = new System.Drawing.Point(80, 41);
            this.Calibr0TextBox.Maximum = 100F;
            this.Calibr0TextBox.Minimum = 0F;
            this.Calibr0TextBox.Name = "Calibr0TextBox";
            this.Calibr0TextBox.Size = new System.Drawing.Size(91, 20);
            this.Calibr0TextBox.TabIndex = 3;
            this.Calibr0TextBox.Text = "0";
            this.Calibr0TextBox.TextAlign = System.Windows.Forms.HorizontalAlignment.Right;
            this.Calibr0TextBox.Value = 0F;
            // 
            // label21
            // 
            this.label21.AutoSize = true;
            this.label21.Location = new System.Drawing.Point(61, 66);
            this.label21.Name = "label21";
            this.label21.Size = new System.Drawing.Size(13, 13);
            this.label21.TabIndex = 17;
            this.label21.Text = "+";
            // 
            // Calibr2TextBox
            // 
            this.Calibr2TextBox.Chars = 100;
            this.Calibr2TextBox.CheckMinMax = false;
            this.Calibr2TextBox.Increment = 0F;
            this.Calibr2TextBox.Location = new System.Drawing.Point(80, 85);
            this.Calibr2TextBox.Maximum = 100F;
            this.Calibr2TextBox.Minimum = 0F;
            this.Calibr2TextBox.Name = "Calibr2TextBox";
            this.Calibr2TextBox.Size = new System.Drawing.Size(91, 20);
            this.Calibr2TextBox.TabIndex = 5;
            this.Calibr2TextBox.Text = "0";
            this.Calibr2TextBox.TextAlign = System.Windows.Forms.HorizontalAlignment.Right;
            this.Calibr2TextBox.Value = 0F;
            // 
            // Calibr1TextBox
            // 
            this.Calibr1TextBox.Chars = 100;
            this.Calibr1TextBox.CheckMinMax = false;
            this.Calibr1TextBox.Increment = 0F;
            this.Calibr1TextBox.Location = new System.Drawing.Point(80, 63);
            this.Calibr1TextBox.Maximum = 100F;
            this.Calibr1TextBox.Minimum = 0F;
            this.Calibr1TextBox.Name = "Calibr1TextBox";
            this.Calibr1TextBox.Size = new System.Drawing.Size(91, 20);
            this.Calibr1TextBox.TabIndex = 4;
            this.Calibr1TextBox.Text = "0";
            this.Calibr1TextBox.TextAlign = System.Windows.Forms.HorizontalAlignment.Right;
            this.Calibr1TextBox.Value = 0F;
            // 
            // Calibr2Label
            // 
            this.Calibr2Label.AutoSize = true;
            this.Calibr2Label.Location = new System.Drawing.Point(177, 88);
            this.Calibr2Label.Name = "Calibr2Label";
            this.Calibr2Label.Size = new System.Drawing.Size(52, 13);
            this.Calibr2Label.TabIndex = 13;
            this.Calibr2Label.Text = "* value^2";
            // 
            // Calibr1Label
            // 
            this.Calibr1Label.AutoSize = true;
            this.Calibr1Label.Location = new System.Drawing.Point(177, 66);
            this.Calibr1Label.Name = "Calibr1Label";
            this.Calibr1Label.Size = new System.Drawing.Size(40, 13);
            this.Calibr1Label.TabIndex = 12;
            this.Calibr1Label.Text = "* value";
            // 
            // label11
            // 
            this.label11.AutoSize = true;
            this.label11.Location = new System.Drawing.Point(61, 88);
            this.label11.Name = "label11";
            this.label11.Size = new System.Drawing.Size(13, 13);
            this.label11.TabIndex = 8;
            this.label11.Text = "+";
            // 
            // label1
            // 
            this.label1.AutoSize = true;
            this.label1.Location = new System.Drawing.Point(10, 44);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(67, 13);
            this.label1.TabIndex = 6;
            this.label1.Text = "Real value =";
            // 
            // label2
            // 
            this.label2.AutoSize = true;
            this.label2.Location = new System.Drawing.Point(18, 469);
            this.label2.Name = "label2";
            this.label2.Size = new System.Drawing.Size(35, 13);
            this.label2.TabIndex = 33;
            this.label2.Text = "label2";
            // 
            // powerRadioButton
            // 
            this.powerRadioButton.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)));
            this.powerRadioButton.AutoSize = true;
            this.powerRadioButton.Location = new System.Drawing.Point(320, 489);
            this.powerRadioButton.Name = "powerRadioButton";
            this.powerRadioButton.Size = new System.Drawing.Size(55, 17);
            this.powerRadioButton.TabIndex = 34;
            this.powerRadioButton.Text = "Power";
            this.powerRadioButton.UseVisualStyleBackColor = true;
            this.powerRadioButton.Click += new System.EventHandler(this.SomethingChanged);
            // 
            // linearityRadioButton
            // 
            this.linearityRadioButton.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)));
            this.linearityRadioButton.AutoSize = true;
            this.linearityRadioButton.Checked = true;
            this.linearityRadioButton.Location = new System.Drawing.Point(391, 489);
            this.linearityRadioButton.Name = "linearityRadioButton";
            this.linearityRadioButton.Size = new System.Drawing.Size(64, 17);
            this.linearityRadioButton.TabIndex = 35;
            this.linearityRadioButton.TabStop = true;
            this.linearityRadioButton.Text = "Linearity";
            this.linearityRadioButton.UseVisualStyleBackColor = true;
            this.linearityRadioButton.Click += new System.EventHandler(this.SomethingChanged);
            // 
            // CalibrateLinearityForm
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(778, 509);
            this.Controls.Add(this.linearityRadioButton);
            this.Controls.Add(this.powerRadioButton);
            this.Controls.Add(this.label2);
            this.Controls.Add(this.groupBox3);
            this.Controls.Add(this.powerDiagram);
            this.Controls.Add(this.groupBoxMeasurement);
            this.Controls.Add(this.groupBoxPowerMeter);
            this.Name = "CalibrateLinearityForm";
            this.Text = "Calibrate Linearity";
            this.FormClosed += new System.Windows.Forms.FormClosedEventHandler(this.CalibrateLinearityForm_FormClosed);
            this.groupBoxMeasurement.ResumeLayout(false);
            this.groupBoxMeasurement.PerformLayout();
            this.groupBoxPowerMeter.ResumeLayout(false);
            this.groupBoxPowerMeter.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)(this.powerDiagram)).EndInit();
            this.groupBox3.ResumeLayout(false);
            this.groupBox3.PerformLayout();
            this.ResumeLayout(false);
            this.PerformLayout();

        }
        #endregion
    }
}
