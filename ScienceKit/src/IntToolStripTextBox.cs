/*
 * A single-line ToolStrip text box that holds an int, clamped to a range when CheckMinMax is set.
 * The user commits typed text with Enter or by leaving the box, and changes it by Increment with
 * the Up and Down keys. Every path goes through ParseNumber and then the Value setter.
 * ValueChanged is raised by the setter for any real change, including one made in code.
 * ValueChangedByUser is raised afterwards, only for changes made from the keyboard or by Evaluate.
 */
using System;
using System.ComponentModel;
using System.Globalization;
using System.Windows.Forms;

namespace ScienceKit
{
    public class IntToolStripTextBox : ToolStripTextBox
    {
        public IntToolStripTextBox()
        {
            InitializeComponent();
        }

        [Description("Minimum value")]
        [Category("Data")]
        [DefaultValue(0)]
        [Browsable(true)]
        public int Minimum
        {
            get { return minimum; }
            set { minimum = value; }
        }

        [Description("Maximum value")]
        [Category("Data")]
        [DefaultValue(100)]
        [Browsable(true)]
        public int Maximum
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

        [Description("Increment for arrow up/down")]
        [Category("Data")]
        [DefaultValue(1)]
        [Browsable(true)]
        public int Increment
        {
            get { return increment; }
            set { increment = value; }
        }

        [Description("Contents of text box as a int number")]
        [Category("Data")]
        [DefaultValue(0)]
        [Browsable(true)]
        public int Value
        {
            get { return valu; }
            set
            {
                // ValueChanged fires only when the clamped value differs from the stored one.
                if (value != valu)
                {
                    int old = valu;
                    valu = value;
                    if (checkMinMax)
                    {
                        // Example with the defaults 0..100 and a stored value of 100: setting 150
                        // stores 150, clamps it back to 100 and raises no event.
                        if (valu > maximum) valu = maximum;
                        else if (valu < minimum) valu = minimum;
                    }
                    if (ValueChanged != null && valu != old) ValueChanged(this, EventArgs.Empty);
                }
                Text = valu.ToString();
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
            // The value is captured before the key runs, so ValueChangedByUser can compare it with
            // the value afterwards.
            int oldvalue = valu;
            switch (e.KeyData)
            {
                case Keys.Return:
                    Value = ParseNumber();
                    break;
                case Keys.Up:
                    // Up and Down start from the parsed current text, not the stored value. With
                    // Text "7" and Increment 1, Up gives 8, clamped as usual.
                    Value = ParseNumber() + increment;
                    break;
                case Keys.Down:
                    Value = ParseNumber() - increment;
                    break;
                case Keys.Escape:
                    Text = valu.ToString();
                    break;
                default:
                    // Other keys go to the base control and return early, so no user-change event
                    // is checked for them.
                    base.OnKeyDown(e);
                    return;
            }
            // Marking the key handled and suppressed keeps Enter, Escape and the arrows from also
            // reaching the underlying text box.
            e.Handled = true;
            e.SuppressKeyPress = true;
            if (ValueChangedByUser != null && oldvalue != valu) ValueChangedByUser(this, EventArgs.Empty);
        }

        protected override void OnLeave(EventArgs e)
        {
            Evaluate();
            base.OnLeave(e);
        }

        public void Evaluate()
        {
            float oldvalue = valu;
            // Evaluate also runs from OnLeave, so focus loss commits typed text the same way Enter
            // does.
            Value = ParseNumber();
            if (ValueChangedByUser != null && oldvalue != valu) ValueChangedByUser(this, EventArgs.Empty);
        }

        private int ParseNumber()
        {
            int Value;
            // NumberStyles.Any with invariant formatting accepts, for example, surrounding spaces,
            // a sign or "1,000" for 1000.
            if (int.TryParse(Text, NumberStyles.Any, NumberFormatInfo.InvariantInfo, out Value)) return Value;

            // Unparsable text is replaced by the last valid value, which is returned so the setter
            // sees no change.
            Text = valu.ToString();
            return valu;
        }

        /// <summary>
        /// These initial values match the DefaultValue attributes on the properties.
        /// </summary>
        int maximum = 100;
        int minimum = 0;
        bool checkMinMax = true;
        int increment = 1;
        int valu = 0;

        #region components and InitializeComponent
        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
                components.Dispose();

            base.Dispose(disposing);
        }

        private IContainer components = null;

        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
        }
        #endregion
    }
}
