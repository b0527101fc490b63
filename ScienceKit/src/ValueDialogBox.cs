/*
 * Shows a modal form that asks for one float value in a FloatTextBox, with a description and an
 * optional unit label. The properties forward to the text box or the labels. Assigning Value also
 * keeps a copy in oldValue, and when the form closes, a Cancel result puts that copy back into the
 * text box, while any other result calls the box's Evaluate. Value should therefore be set before
 * showing the dialog and read after it closes.
 */
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;


namespace ScienceKit {
    /// <summary>
    /// Dialog box to prompt the user to enter a floating point value.
    /// </summary>
    public class ValueDialogBox : Form {
        /// <summary>
        /// The last Value set from outside, restored into the text box when the dialog is
        /// cancelled.
        /// </summary>
        private float oldValue;

        #region Fields
        private System.ComponentModel.IContainer components;
        private System.Windows.Forms.Label descriptionLabel;
        private System.Windows.Forms.Button cancelButton;
        private System.Windows.Forms.Button okButton;
        private FloatTextBox floatTextBox1;
        private Label UnitLabel;
        #endregion

        /// <summary>
        /// Constructor.
        /// </summary>
        public ValueDialogBox() {
            InitializeComponent();
            // Clears the designer's placeholder text so that no unit shows unless Unit is
            // assigned.
            UnitLabel.Text = "";
        }

        #region Properties
        /// <summary>
        /// Forms title.
        /// </summary>
        public string Title {
            get { return this.Text; }
            set { this.Text = value; }
        }
        /// <summary>
        /// Descriptive text.
        /// </summary>
        public string Description {
            get { return descriptionLabel.Text; }
            set { descriptionLabel.Text = value; }
        }
        /// <summary>
        /// SI unit (without SI prefix) displayed in front of value.
        /// </summary>
        public string Unit {
            get { return UnitLabel.Text; }
            set { UnitLabel.Text = value; }
        }

        /// <summary>
        /// Current value.
        /// </summary>
        public float Value {
	        get { return floatTextBox1.Value ; } 
	        // The text box and the snapshot are set together, so Cancel returns to the value the
	        // caller supplied, not to what was typed.
	        set {floatTextBox1.Value = value ; oldValue = value ; } 
        }

        /// <summary>
        /// Minimum.
        /// </summary>
        public float Minimum {
            get { return floatTextBox1.Minimum; }
            set { floatTextBox1.Minimum = value; }
        }

        /// <summary>
        /// Maximum.
        /// </summary>
        public float Maximum {
            get { return floatTextBox1.Maximum; }
            set { floatTextBox1.Maximum = value; }
        }

        /// <summary>
        /// Up-down increment.
        /// </summary>
        public float Increment {
            get { return floatTextBox1.Increment; }
            set { floatTextBox1.Increment = value; }
        }

        /// <summary>
        /// Input field width.
        /// </summary>
	    public int Chars {
	        get { return floatTextBox1.Chars ; } 
	        set {floatTextBox1.Chars = value ; } 
        }

        /// <summary>
        /// Check if entered value is within min max range.
        /// </summary>
        public bool CheckMinMax {
            get { return floatTextBox1.CheckMinMax; }
            set { floatTextBox1.CheckMinMax = value; }
        }
        #endregion

        //-----------------------------------------------------------
        //      Event handlers
        //-----------------------------------------------------------
        private void ValueDialogBox_FormClosed(object sender, FormClosedEventArgs e) {
            // Cancel comes from the Cancel button or the Escape key through CancelButton, and also
            // from closing a modal form with the title-bar close box.
            if (this.DialogResult == DialogResult.Cancel) { 
		        floatTextBox1.Value = oldValue ; 
	        } else {
                // OK, including Enter through AcceptButton, hands the typed text to
                // floatTextBox1.Evaluate before the caller reads Value.
                floatTextBox1.Evaluate();
            }
        }


        //-----------------------------------------------------------
        //      Designer generated code
        //-----------------------------------------------------------
        protected override void Dispose(bool disposing) {
            if (disposing && (components != null)) {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// The designer gives the text box a 0..100 range with CheckMinMax off, and a zero
        /// increment. Callers override these through the forwarding properties.
        /// </summary>
        private void InitializeComponent() {
            this.descriptionLabel = new System.Windows.Forms.Label();
            this.cancelButton = new System.Windows.Forms.Button();
            this.okButton = new System.Windows.Forms.Button();
            this.UnitLabel = new System.Windows.Forms.Label();
            this.floatTextBox1 = new ScienceKit.FloatTextBox();
            this.SuspendLayout();
            // 
            // descriptionLabel
            // 
            this.descriptionLabel.AutoSize = true;
            this.descriptionLabel.Location = new System.Drawing.Point(9, 17);
            this.descriptionLabel.Name = "descriptionLabel";
            this.descriptionLabel.Size = new System.Drawing.Size(88, 13);
            this.descriptionLabel.TabIndex = 6;
            this.descriptionLabel.Text = "Please set value:";
            // 
            // cancelButton
            // 
            this.cancelButton.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)));
            this.cancelButton.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            this.cancelButton.Location = new System.Drawing.Point(93, 84);
            this.cancelButton.Name = "cancelButton";
            this.cancelButton.Size = new System.Drawing.Size(75, 23);
            this.cancelButton.TabIndex = 5;
            this.cancelButton.Text = "Cancel";
            this.cancelButton.UseVisualStyleBackColor = true;
            // 
            // okButton
            // 
            this.okButton.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)));
            this.okButton.DialogResult = System.Windows.Forms.DialogResult.OK;
            this.okButton.Location = new System.Drawing.Point(12, 84);
            this.okButton.Name = "okButton";
            this.okButton.Size = new System.Drawing.Size(75, 23);
            this.okButton.TabIndex = 4;
            this.okButton.Text = "OK";
            this.okButton.UseVisualStyleBackColor = true;
            // 
            // UnitLabel
            // 
            this.UnitLabel.AutoSize = true;
            this.UnitLabel.Location = new System.Drawing.Point(133, 49);
            this.UnitLabel.Name = "UnitLabel";
            this.UnitLabel.Size = new System.Drawing.Size(24, 13);
            this.UnitLabel.TabIndex = 8;
            this.UnitLabel.Text = "unit";
            // 
            // floatTextBox1
            // 
            this.floatTextBox1.Chars = 10;
            this.floatTextBox1.CheckMinMax = false;
            this.floatTextBox1.Increment = 0F;
            this.floatTextBox1.Location = new System.Drawing.Point(12, 46);
            this.floatTextBox1.Maximum = 100F;
            this.floatTextBox1.Minimum = 0F;
            this.floatTextBox1.Name = "floatTextBox1";
            this.floatTextBox1.Size = new System.Drawing.Size(115, 20);
            this.floatTextBox1.TabIndex = 7;
            this.floatTextBox1.Text = "0";
            this.floatTextBox1.TextAlign = System.Windows.Forms.HorizontalAlignment.Center;
            this.floatTextBox1.Value = 0F;
            // 
            // ValueDialogBox
            // 
            this.AcceptButton = this.okButton;
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.CancelButton = this.cancelButton;
            this.ClientSize = new System.Drawing.Size(228, 119);
            this.Controls.Add(this.UnitLabel);
            this.Controls.Add(this.floatTextBox1);
            this.Controls.Add(this.descriptionLabel);
            this.Controls.Add(this.cancelButton);
            this.Controls.Add(this.okButton);
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "ValueDialogBox";
            this.ShowIcon = false;
            this.ShowInTaskbar = false;
            this.FormClosed += new System.Windows.Forms.FormClosedEventHandler(this.ValueDialogBox_FormClosed);
            this.ResumeLayout(false);
            this.PerformLayout();

        }

    }


}
