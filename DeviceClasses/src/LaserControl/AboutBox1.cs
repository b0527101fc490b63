using System;
using System.Reflection;
using System.Windows.Forms;

namespace LaserControl
{
  /// <summary>
  /// Product, version and copyright, as the assembly gives them.
  /// </summary>
  public class AboutBox1 : Form
  {
    private Label infoLabel;
    private Button okButton;

    public AboutBox1()
    {
      InitializeComponent();
      Assembly assembly = Assembly.GetExecutingAssembly();
      // Each of these three attributes must be present on the assembly, because GetCustomAttribute
      // returns null for a missing one and the property read then throws.
      string product = ((AssemblyProductAttribute)Attribute.GetCustomAttribute(assembly, typeof(AssemblyProductAttribute))).Product;
      string copyright = ((AssemblyCopyrightAttribute)Attribute.GetCustomAttribute(assembly, typeof(AssemblyCopyrightAttribute))).Copyright;
      string company = ((AssemblyCompanyAttribute)Attribute.GetCustomAttribute(assembly, typeof(AssemblyCompanyAttribute))).Company;
      this.Text = "About " + product;
      // GetExecutingAssembly gives the assembly that holds this form, so the version shown is this
      // library's.
      this.infoLabel.Text = product + Environment.NewLine + "Version " + assembly.GetName().Version + Environment.NewLine
                            + copyright + Environment.NewLine + company;
    }

    private void InitializeComponent()
    {
      this.infoLabel = new System.Windows.Forms.Label();
      this.okButton = new System.Windows.Forms.Button();
      this.SuspendLayout();
      // 
      // infoLabel
      // 
      this.infoLabel.Location = new System.Drawing.Point(12, 12);
      this.infoLabel.Name = "infoLabel";
      this.infoLabel.Size = new System.Drawing.Size(296, 90);
      // 
      // okButton
      // 
      this.okButton.DialogResult = System.Windows.Forms.DialogResult.OK;
      this.okButton.Location = new System.Drawing.Point(233, 115);
      this.okButton.Name = "okButton";
      this.okButton.Size = new System.Drawing.Size(75, 23);
      this.okButton.Text = "OK";
      // 
      // AboutBox1
      // 
      this.AcceptButton = this.okButton;
      this.CancelButton = this.okButton;
      this.ClientSize = new System.Drawing.Size(320, 150);
      this.Controls.Add(this.infoLabel);
      this.Controls.Add(this.okButton);
      this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
      this.MaximizeBox = false;
      this.MinimizeBox = false;
      this.Name = "AboutBox1";
      this.ShowInTaskbar = false;
      this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
      this.ResumeLayout(false);
    }
  }
}
