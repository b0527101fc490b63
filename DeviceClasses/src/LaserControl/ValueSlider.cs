using System;
using System.Windows.Forms;

namespace LaserControl
{
  /// <summary>
  /// A named value with its unit, set by a slider or typed into a number box. ValueChanged is
  /// raised on every change of Value, ValueChangedByUser only on the user's edits.
  /// </summary>
  public class ValueSlider : UserControl
  {
    private Label nameLabel, unitLabel;
    private TrackBar trackBar;
    private NumericUpDown numericUpDown;
    private float minimum, maximum, value;
    private int decimalPlaces;
    private bool updating;

    public event EventHandler ValueChanged;
    public event EventHandler ValueChangedByUser;

    public ValueSlider()
    {
      InitializeComponent();
    }

    /// <summary>
    /// One row: name, slider, number box, unit.
    /// </summary>
    protected override void OnLayout(LayoutEventArgs e)
    {
      base.OnLayout(e);
      nameLabel.SetBounds(0, 0, 90, Height);
      trackBar.SetBounds(90, 0, Math.Max(10, Width - 210), Height);
      numericUpDown.SetBounds(Width - 115, 0, 75, Height);
      unitLabel.SetBounds(Width - 38, 0, 38, Height);
    }

    public string ValueName { get { return nameLabel.Text; } set { nameLabel.Text = value; } }
    public string Unit { get { return unitLabel.Text; } set { unitLabel.Text = value; } }
    public decimal Increment { get { return numericUpDown.Increment; } set { numericUpDown.Increment = value; } }

    public int DecimalPlaces
    {
      get { return decimalPlaces; }
      set { decimalPlaces = value; numericUpDown.DecimalPlaces = value; UpdateControls(); }
    }

    public float Minimum
    {
      get { return minimum; }
      set { minimum = value; if (maximum < minimum) maximum = minimum; SetValue(this.value, false); }
    }

    public float Maximum
    {
      get { return maximum; }
      set { maximum = value; if (minimum > maximum) minimum = maximum; SetValue(this.value, false); }
    }

    /// <summary>
    /// Kept within Minimum..Maximum.
    /// </summary>
    public float Value
    {
      get { return value; }
      set { SetValue(value, false); }
    }

    private float StepsPerUnit { get { return (float)Math.Pow(10, decimalPlaces); } }

    private void SetValue(float newValue, bool byUser)
    {
      newValue = Math.Max(minimum, Math.Min(maximum, newValue));
      bool changed = newValue != value;
      value = newValue;
      UpdateControls();
      if (!changed) return;
      if (ValueChanged != null) ValueChanged(this, EventArgs.Empty);
      if (byUser && ValueChangedByUser != null) ValueChangedByUser(this, EventArgs.Empty);
    }

    private void UpdateControls()
    {
      updating = true;
      numericUpDown.Minimum = (decimal)minimum;
      numericUpDown.Maximum = (decimal)maximum;
      // Rounded to the shown places, but within range when Minimum or Maximum is off that grid.
      numericUpDown.Value = Math.Max(numericUpDown.Minimum, Math.Min(numericUpDown.Maximum, Math.Round((decimal)value, decimalPlaces)));
      trackBar.Minimum = (int)Math.Round(minimum * StepsPerUnit);
      trackBar.Maximum = (int)Math.Round(maximum * StepsPerUnit);
      trackBar.Value = Math.Max(trackBar.Minimum, Math.Min(trackBar.Maximum, (int)Math.Round(value * StepsPerUnit)));
      trackBar.LargeChange = Math.Max(1, (trackBar.Maximum - trackBar.Minimum) / 10);
      updating = false;
    }

    private void trackBar_Scroll(object sender, EventArgs e)
    {
      SetValue(trackBar.Value / StepsPerUnit, true);
    }

    private void numericUpDown_ValueChanged(object sender, EventArgs e)
    {
      if (!updating) SetValue((float)numericUpDown.Value, true);
    }

    private void InitializeComponent()
    {
      this.nameLabel = new System.Windows.Forms.Label();
      this.trackBar = new System.Windows.Forms.TrackBar();
      this.numericUpDown = new System.Windows.Forms.NumericUpDown();
      this.unitLabel = new System.Windows.Forms.Label();
      this.SuspendLayout();
      // 
      // nameLabel
      // 
      this.nameLabel.Name = "nameLabel";
      this.nameLabel.TextAlign = System.Drawing.ContentAlignment.MiddleRight;
      // 
      // trackBar
      // 
      this.trackBar.AutoSize = false;
      this.trackBar.Name = "trackBar";
      this.trackBar.TickStyle = System.Windows.Forms.TickStyle.None;
      this.trackBar.Scroll += new System.EventHandler(this.trackBar_Scroll);
      // 
      // numericUpDown
      // 
      this.numericUpDown.Name = "numericUpDown";
      this.numericUpDown.ValueChanged += new System.EventHandler(this.numericUpDown_ValueChanged);
      // 
      // unitLabel
      // 
      this.unitLabel.Name = "unitLabel";
      this.unitLabel.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
      // 
      // ValueSlider
      // 
      this.Controls.Add(this.nameLabel);
      this.Controls.Add(this.trackBar);
      this.Controls.Add(this.numericUpDown);
      this.Controls.Add(this.unitLabel);
      this.Name = "ValueSlider";
      this.Size = new System.Drawing.Size(427, 21);
      this.ResumeLayout(false);
    }
  }
}
