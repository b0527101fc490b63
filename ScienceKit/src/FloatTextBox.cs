/*
 * A WinForms TextBox that holds a float Value, parsed from its text when the user presses Enter or
 * focus leaves. The value is formatted back with NumberConversion.FormatFloat using Chars, and
 * clamped to Minimum..Maximum when CheckMinMax is set. Every Value assignment stores the previous
 * value in OldValue and raises ValueChanged on a real change. Keyboard handling and Evaluate then
 * raise ValueChangedByUser when Value differs from OldValue. Up and Down step the number, either
 * by Increment or by an automatic step based on its leading digit. Escape throws away the typed
 * text.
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
    public class FloatTextBox : TextBox
    {
        private float minimum = 0;
        private float maximum = 100;
        private int chars = 6;
        /// <summary>
        /// Zero or negative selects the automatic leading-digit step in OnKeyDown.
        /// </summary>
        private float increment;
        private float valu;
        /// <summary>
        /// Overwritten by every Value assignment; compared with valu afterwards to decide whether
        /// the user changed anything.
        /// </summary>
        private float oldValue;
        private bool checkMinMax = true;
        private System.ComponentModel.IContainer components = null;

        public FloatTextBox()
        {
            this.InitializeComponent();
        }

        [Description("Maximum number of character for number formatting. Negative value means digits right of decimal point.")]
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
                // Updated even when the new value equals the current one, so an unchanged Enter
                // leaves OldValue == Value and ValueChangedByUser is not raised.
                oldValue = valu;
                if (value != valu)
                {
                    valu = value;
                    if (checkMinMax)
                    {
                        // Clamping happens after the inequality test, so ValueChanged is raised
                        // only if the clamped value differs, and the event sees the clamped value.
                        if (valu > maximum) valu = maximum;
                        else if (valu < minimum) valu = minimum;
                    }
                    if (ValueChanged != null && valu != oldValue) ValueChanged(this, EventArgs.Empty);
                }
                // The text is rewritten even when nothing changed, which replaces the user's
                // typing with the formatted form.
                this.Text = NumberConversion.FormatFloat(valu, chars);
            }
        }

        [Description("Previous value of text box")]
        [Category("Data")]
        [DefaultValue(0)]
        [Browsable(false)]
        public float OldValue { get { return oldValue; } }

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
            // In a read-only box every key returns here without reaching the base handler.
            if (ReadOnly) return;
            float old;
            switch (e.KeyData)
            {
                case Keys.Enter:
                    Value = ParseNumber();
                    break;
                case Keys.Up:
                    old = ParseNumber();
                    // TryParse accepts the text NaN; such a value leaves the box untouched.
                    if(double.IsNaN(old)) return;
                    if (increment <= 0)
                    {
                        if (old == 0) old = 1;
                        else if (old > 0)
                        {
                            // The step is the power of ten of the leading digit. 340 gives a basis
                            // of 100, rounds 3.4 to 3 and moves to 400. The .001 nudge keeps an
                            // exact power of ten such as 1000 in its own decade when float log10
                            // falls just short.
                            float basis = (float)Math.Pow(10, Math.Floor((float)Math.Log10(old) + .001f));
                            old = ((float)Math.Round(old / basis) + 1) * basis;
                        }
                        else
                        {
                            float basis = (float)Math.Pow(10, Math.Floor((float)Math.Log10(-old) + .001f));
                            old = ((float)Math.Round(old / basis) + 1) * basis;
                            // Stepping up from a negative leading digit of -1 would reach zero or
                            // above, so it goes to -0.9 of the basis instead. For example, -1
                            // moves to -0.9, while -340 moves to -200.
                            if (old >= 0) old = -.9f * basis;
                        }
                        Value = old;
                    }
                    else
                    {
                        // Clamping, the ValueChanged event and formatting all happen in the Value
                        // setter.
                        Value = old + increment;
                    }
                    break;
                case Keys.Down:
                    old = ParseNumber();
                    if(double.IsNaN(old)) return;
                    if (increment <= 0)
                    {                    
                        // Stepping down from zero goes to -1.
                        if (old == 0) old = -1;
                        else if (old > 0)
                        {
                            float basis = (float)Math.Pow(10, Math.Floor(Math.Log10(old)));
                            old = ((float)Math.Round(old / basis) - 1) * basis;
                            // Stepping down would reach zero or below, so it goes to 0.9 of the
                            // basis: 1 moves to 0.9, while 340 moves to 200.
                            if (old <= 0) old = .9f * basis;
                        }
                        else
                        {
                            float basis = (float)Math.Pow(10, Math.Floor(Math.Log10(-old)));
                            old = ((float)Math.Round(old / basis) - 1) * basis;
                        }
                        Value = old;
                    }
                    else
                    {
                        Value = old - increment;
                    }
                    break;
                case Keys.Escape:
                    // reset to old value
                    oldValue = valu;
                    this.Text = NumberConversion.FormatFloat(valu, chars);
                    break;
                default:
                    base.OnKeyDown(e);
                    return;
            }
            // Marks the key as handled and suppresses its KeyPress, so the base TextBox neither
            // moves the caret nor beeps for it.
            e.Handled = true;
            e.SuppressKeyPress = true;
            this.Refresh();// Stop cursor animation (actually not needed because cursor already stopped when moving by keys)
            if (ValueChangedByUser != null && oldValue != valu) ValueChangedByUser(this, EventArgs.Empty);
        }

        protected override void OnLeave(EventArgs e)
        {
            // Leaving the box commits the text as if Evaluate were called.
            Evaluate();
            base.OnLeave(e);
        }

        /// <summary>
        /// Parses and commits the text; ValueChanged comes from the setter, and ValueChangedByUser
        /// follows only if the value actually moved.
        /// </summary>
        public void Evaluate()
        {
            Value = ParseNumber();
            if (ValueChangedByUser != null && oldValue != valu) ValueChangedByUser(this, EventArgs.Empty);
        }

        private float ParseNumber()
        {
            float result;
            // Commas become periods before invariant parsing, so "1,5" reads as 1.5 and "1,000" as
            // 1.
            if (float.TryParse(Text.Replace(',', '.'), NumberStyles.Any, NumberFormatInfo.InvariantInfo, out result)) return result;
            // On a failed parse the text is restored from the stored value, and that value is
            // returned unchanged.
            this.Text = NumberConversion.FormatFloat(valu, chars);
            return valu;
        }

        protected override void Dispose(bool disposing)
        {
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
