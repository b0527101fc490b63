using System;
using System.Drawing;
using System.Reflection;
using System.Windows.Forms;

namespace LaserControl
{
  /// <summary>
  /// Product, version and copyright, as the assembly gives them.
  /// </summary>
  public class AboutBox1 : Form
  {
    public AboutBox1()
    {
      Assembly assembly = Assembly.GetExecutingAssembly();
      string product = ((AssemblyProductAttribute)Attribute.GetCustomAttribute(assembly, typeof(AssemblyProductAttribute))).Product;
      string copyright = ((AssemblyCopyrightAttribute)Attribute.GetCustomAttribute(assembly, typeof(AssemblyCopyrightAttribute))).Copyright;
      string company = ((AssemblyCompanyAttribute)Attribute.GetCustomAttribute(assembly, typeof(AssemblyCompanyAttribute))).Company;
      Text = "About " + product;
      ClientSize = new Size(320, 150);
      FormBorderStyle = FormBorderStyle.FixedDialog;
      MaximizeBox = MinimizeBox = ShowInTaskbar = false;
      StartPosition = FormStartPosition.CenterParent;
      Label info = new Label
      {
        Location = new Point(12, 12), Size = new Size(296, 90),
        Text = product + Environment.NewLine + "Version " + assembly.GetName().Version + Environment.NewLine
               + copyright + Environment.NewLine + company
      };
      Button okButton = new Button { Text = "OK", Location = new Point(233, 115), Size = new Size(75, 23), DialogResult = DialogResult.OK };
      Controls.AddRange(new Control[] { info, okButton });
      AcceptButton = CancelButton = okButton;
    }
  }
}
