using System;
using System.IO;
using System.Reflection;
using System.Windows.Forms;
using RgbDriverKit;

namespace ScienceKit
{
  /// <summary>
  /// Lists the devices that the static SearchDevices() of each given device type finds, and lets
  /// the user pick one. The device picked with OK is remembered between runs and preselected when
  /// it is found again.
  /// </summary>
  public class DeviceSelectForm : Form
  {
    private readonly Type[] deviceTypes;
    private ListBox deviceListBox;
    private Button okButton, cancelButton, refreshButton;

    public DeviceSelectForm(params Type[] DeviceTypes)
    {
      deviceTypes = DeviceTypes;
      InitializeComponent();
    }

    public string WindowTitle
    {
      get { return Text; }
      set { Text = value; }
    }

    /// <summary>
    /// The device already in use: it stands in the list in place of the same device found again,
    /// and is preselected.
    /// </summary>
    public Device CurrentDevice { get; set; }

    public Device SelectedDevice
    {
      get { return deviceListBox.SelectedItem as Device; }
    }

    private static string RememberFile
    {
      get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ScienceKit", "SelectedDevice.txt"); }
    }

    private static string DeviceKey(Device device)
    {
      return device.GetType().FullName + "|" + device.PortName;
    }

    /// <summary>
    /// Searches all device types again. A type whose search fails contributes no devices.
    /// </summary>
    public void UpdateList()
    {
      string remembered = File.Exists(RememberFile) ? File.ReadAllText(RememberFile).Trim() : null;
      deviceListBox.Items.Clear();
      foreach (Type type in deviceTypes)
      {
        Array found;
        try
        {
          found = (Array)type.GetMethod("SearchDevices", BindingFlags.Public | BindingFlags.Static, null, Type.EmptyTypes, null).Invoke(null, null);
        }
        catch (Exception)
        {
          continue;
        }
        foreach (Device device in found)
        {
          Device item = (CurrentDevice != null && CurrentDevice.IsSameDeviceAs(device)) ? CurrentDevice : device;
          int index = deviceListBox.Items.Add(item);
          if (item == CurrentDevice || (CurrentDevice == null && DeviceKey(item) == remembered))
            deviceListBox.SelectedIndex = index;
        }
      }
    }

    /// <summary>
    /// Each showing starts without the answer of the last one.
    /// </summary>
    protected override void OnVisibleChanged(EventArgs e)
    {
      if (Visible) DialogResult = DialogResult.None;
      base.OnVisibleChanged(e);
    }

    private void okButton_Click(object sender, EventArgs e)
    {
      if (SelectedDevice != null)
      {
        try
        {
          Directory.CreateDirectory(Path.GetDirectoryName(RememberFile));
          File.WriteAllText(RememberFile, DeviceKey(SelectedDevice));
        }
        catch (IOException)
        { // not remembered then
        }
      }
      DialogResult = DialogResult.OK;
    }

    private void refreshButton_Click(object sender, EventArgs e)
    {
      UpdateList();
    }

    private void InitializeComponent()
    {
      this.deviceListBox = new System.Windows.Forms.ListBox();
      this.okButton = new System.Windows.Forms.Button();
      this.cancelButton = new System.Windows.Forms.Button();
      this.refreshButton = new System.Windows.Forms.Button();
      this.SuspendLayout();
      // 
      // deviceListBox
      // 
      this.deviceListBox.DisplayMember = "DetailedDeviceName";
      this.deviceListBox.Location = new System.Drawing.Point(12, 12);
      this.deviceListBox.Name = "deviceListBox";
      this.deviceListBox.Size = new System.Drawing.Size(336, 160);
      this.deviceListBox.DoubleClick += new System.EventHandler(this.okButton_Click);
      // 
      // refreshButton
      // 
      this.refreshButton.Location = new System.Drawing.Point(12, 182);
      this.refreshButton.Name = "refreshButton";
      this.refreshButton.Size = new System.Drawing.Size(75, 23);
      this.refreshButton.Text = "Refresh";
      this.refreshButton.Click += new System.EventHandler(this.refreshButton_Click);
      // 
      // okButton
      // 
      this.okButton.Location = new System.Drawing.Point(192, 182);
      this.okButton.Name = "okButton";
      this.okButton.Size = new System.Drawing.Size(75, 23);
      this.okButton.Text = "OK";
      this.okButton.Click += new System.EventHandler(this.okButton_Click);
      // 
      // cancelButton
      // 
      this.cancelButton.DialogResult = System.Windows.Forms.DialogResult.Cancel;
      this.cancelButton.Location = new System.Drawing.Point(273, 182);
      this.cancelButton.Name = "cancelButton";
      this.cancelButton.Size = new System.Drawing.Size(75, 23);
      this.cancelButton.Text = "Cancel";
      // 
      // DeviceSelectForm
      // 
      this.AcceptButton = this.okButton;
      this.CancelButton = this.cancelButton;
      this.ClientSize = new System.Drawing.Size(360, 217);
      this.Controls.Add(this.deviceListBox);
      this.Controls.Add(this.refreshButton);
      this.Controls.Add(this.okButton);
      this.Controls.Add(this.cancelButton);
      this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
      this.MaximizeBox = false;
      this.MinimizeBox = false;
      this.Name = "DeviceSelectForm";
      this.ShowInTaskbar = false;
      this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
      this.Text = "Select device";
      this.ResumeLayout(false);
    }
  }
}
