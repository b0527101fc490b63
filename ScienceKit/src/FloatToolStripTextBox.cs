/*
 * A ToolStrip text box holds a float value and shows it as text formatted by
 * NumberConversion.FormatFloat with the Chars setting. Each assignment to Value clamps the value
 * to Minimum and Maximum when CheckMinMax is set, and raises ValueChanged only if the stored value
 * differs. Text the user types is read by ParseNumber only on Enter, the arrow keys or leaving the
 * box; leaving goes through Evaluate. Up and Down step the value by Increment, or to the next
 * round number when Increment is zero or less. Escape restores the shown text without changing the
 * value, and ValueChangedByUser is raised only when a key or Evaluate actually changed the value.
 */
using System;
using System.Windows.Forms;
using System.ComponentModel;
using System.Globalization;

namespace ScienceKit
{
    /// <summary>
    /// TextBox with special support for float values.
    /// </summary>
    public class FloatToolStripTextBox : ToolStripTextBox
    {
        /// <summary>
        /// This copy has no OldValue property; the previous value is held locally in each method
        /// that raises ValueChangedByUser.
        /// </summary>
        private float minimum = 0;
        private float maximum = 100;
        /// <summary>
        /// Used on every rewrite of Text, so a change shows only after the next assignment to Value
        /// or an Escape.
        /// </summary>
        private int chars = 6;
        /// <summary>
        /// Zero or negative selects automatic stepping in OnKeyDown.
        /// </summary>
        private float increment;
        private float valu;
        private bool checkMinMax = true;
        private System.ComponentModel.IContainer components = null;

        public FloatToolStripTextBox()
        {
            this.InitializeComponent();
        }

        [Description("Maximum number of character for number formatting")]
        [Category("Data")]
        [DefaultValue(6)]
        [Browsable(true)]
        public int Chars
        {
            get { return chars; }
            set { chars = value; }
        }

        [Description("Minimum value")]
        [Category("Data")]
        [DefaultValue(0)]
        [Browsable(true)]
        public float Minimum
        {
            get { return minimum; }
            // Setting a bound does not re-clamp the current value; the new range applies at the
            // next assignment to Value.
            set { minimum = value; }
        }

        [Description("Maximum value")]
        [Category("Data")]
        [DefaultValue(100)]
        [Browsable(true)]
        public float Maximum
        {
            get { return maximum; }
            set { maximum = value; }
        }

        [Description("Make sure value is between minimum and maximum")]
        [Category("Data")]
        [DefaultValue(true)]
        [Browsable(true)]
        public bool CheckMinMax
        {
            get { return checkMinMax; }
            set { checkMinMax = value; }
        }

        [Description("Increment for arrow up/down (0 = auto)")]
        [Category("Data")]
        [DefaultValue(0)]
        [Browsable(true)]
        public float Increment
        {
            get { return increment; }
            set { increment = value; }
        }

        [Description("Contents of text box as a float number")]
        [Category("Data")]
        [DefaultValue(0)]
        [Browsable(true)]
        public float Value
        {
            get { return valu; }
            set
            {
                // Text is rewritten even when the value is unchanged, so an assignment always
                // replaces unparsed input with the formatted value.
                if (value != valu)
                {
                    float old = valu;
                    valu = value;
                    if (checkMinMax)
                    {
                        if (valu > maximum) valu = maximum;
                        else if (valu < minimum) valu = minimum;
                    }
                    // The comparison is made after clamping, for example with Maximum 100 and a
                    // value of 100, assigning 150 clamps back to 100 and raises no event.
                    if (ValueChanged != null && valu != old) ValueChanged(this, EventArgs.Empty);
                }
                this.Text = NumberConversion.FormatFloat(valu, chars);
            }
        }

        [Description("Occurs when the value changes")]
        [Category("Action")]
        [Browsable(true)]
        public event EventHandler ValueChanged;

        [Description("Occurs when the value has been changed by the user")]
        [Category("Action")]
        [Browsable(true)]
        public event EventHandler ValueChangedByUser;

        protected override void OnKeyDown(KeyEventArgs e)
        {
            // A read-only box ignores every key, including those that would otherwise reach the
            // base class.
            if (ReadOnly) return;
            float old;
            // The value is captured before any key handling so ValueChangedByUser fires only when
            // this key changed it.
            float oldvalue = valu;
            switch (e.KeyData)
            {
                case Keys.Enter:
                    Value = ParseNumber();
                    break;
                case Keys.Up:
                    // No NaN check here; NaN returned by the parse flows into the stepping
                    // arithmetic.
                    old = ParseNumber();
                    if (increment <= 0)
                    {
                        // Automatic steps go to the next leading-digit round number, for example
                        // 3.2 goes to 4, and 0 goes to 1 (or to -1 when stepping down).
                        if (old == 0) old = 1;
                        else if (old > 0)
                        {
                            // The result is rounded before the step, so 3.7 becomes 4 and then 5,
                            // while 40 has basis 10 and goes to 50.
                            float basis = (float)Math.Pow(10, Math.Floor((float)Math.Log10(old) + .001f));
                            old = ((float)Math.Round(old / basis) + 1) * basis;
                        }
                        else
                        {
                            // For example -3 has basis 1 and goes to -2.
                            float basis = (float)Math.Pow(10, Math.Floor((float)Math.Log10(-old) + .001f));
                            old = ((float)Math.Round(old / basis) + 1) * basis;
                            // Crossing zero from below stops at -0.9 of the decade, for example -1
                            // goes to -0.9.
                            if (old >= 0) old = -.9f * basis;
                        }
                        Value = old;
                    }
                    else
                    {
                        Value = old + increment;
                    }
                    break;
                case Keys.Down:
                    old = ParseNumber();
                    if (increment <= 0)
                    {
                        if (old == 0) old = -1;
                        else if (old > 0)
                        {
                            // This uses no .001 offset, so for example 40 has basis 10 and goes to
                            // 30.
                            float basis = (float)Math.Pow(10, Math.Floor(Math.Log10(old)));
                            old = ((float)Math.Round(old / basis) - 1) * basis;
                            // Stepping down to zero or below goes to 0.9 of the decade, for
                            // example 1 goes to 0.9.
                            if (old <= 0) old = .9f * basis;
                        }
                        else
                        {
                            // Values move away from zero, for example -3 goes to -4 and -9 goes to
                            // -10.
                            float basis = (float)Math.Pow(10, Math.Floor(Math.Log10(-old)));
                            old = ((float)Math.Round(old / basis) - 1) * basis;
                        }
                        Value = old;
                    }
                    else
                    {
                        // A fixed step is still clamped by the Value setter, so repeated presses
                        // stop at Minimum.
                        Value = old - increment;
                    }
                    break;
                case Keys.Escape:
                    // Only the text is restored; the value is not assigned, so no event is raised.
                    this.Text = NumberConversion.FormatFloat(valu, chars);
                    break;
                default:
                    // The early return skips marking the key handled and the user event, so typing
                    // is left to the base text box.
                    base.OnKeyDown(e);
                    return;
            }
            // Marking the key handled stops it from also being processed as normal input by the
            // text box.
            e.Handled = true;
            e.SuppressKeyPress = true;
            if (ValueChangedByUser != null && oldvalue != valu) ValueChangedByUser(this, EventArgs.Empty);
        }

        protected override void OnLeave(EventArgs e)
        {
            // The value is committed before the base leave handling runs, so leave handlers
            // already see the parsed value.
            Evaluate();
            base.OnLeave(e);
        }

        public void Evaluate()
        {
            // Public so the typed text can be committed without the box losing focus.
            float oldvalue = valu;
            Value = ParseNumber();
            if (ValueChangedByUser != null && oldvalue != valu) ValueChangedByUser(this, EventArgs.Empty);
        }

        private float ParseNumber()
        {
            float result;
            // A comma is treated as a decimal point; unparseable text is reset to the current
            // value, which is returned.
            if (float.TryParse(Text.Replace(',', '.'), NumberStyles.Any, NumberFormatInfo.InvariantInfo, out result)) return result;
            this.Text = NumberConversion.FormatFloat(valu, chars);
            return valu;
        }

        protected override void Dispose(bool disposing)
        {
            // The container is created in InitializeComponent and released only on disposal by the
            // owner.
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Designer code

        private void InitializeComponent()
        {
            components = new System.ComponentModel.Container();
        }
        #endregion
    }
}
