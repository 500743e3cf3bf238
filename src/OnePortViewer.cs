/*
 * Connect builds a PortInfo from the top controls and hands it to the DeviceManager, which returns
 * the device that is then listed. m_Devices and m_DeviceListBox are kept in step, so a list index
 * picks its device. Selecting a device loads that device's commands into m_DeviceCommands and its
 * groups into the group list. Selecting a group fills the command view, and each row carries its
 * CommandInfo. Read, Write and Terminal go through the selected device's IDeviceInterface with its
 * sub-address. OpenPortBackground reports the result of opening a port through two public fields.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

namespace OnePortViewer
{
    /// <summary>
    /// The main window. It connects devices through the DeviceManager, shows the command groups and
    /// commands of the selected device, reads and writes the selected command, opens the terminal
    /// and disconnects. Every result is shown in the status line by its name.
    /// </summary>
    public class OnePortViewer : Form
    {
        /*************************************************************
        *****************Variable Definitions**********************
        *************************************************************/
        #region Variable_Definitions

        // Set by DeviceManager.CreateDevice, and by OpenPortBackground when a port failed to open.
        public DeviceResult m_OpenPortWorkerResult;
        /// <summary>
        /// Turned true when OpenPortBackground completes, after m_OpenPortWorkerResult holds that
        /// run's result; within this class it is only ever set to true.
        /// </summary>
        public bool m_WorkIsDone;
        /// <summary>
        /// Runs OpenPort of the interface passed as its argument on a worker thread; the two
        /// handlers below do the work and record the result.
        /// </summary>
        public BackgroundWorker OpenPortBackground;

        /// <summary>
        /// Its m_commandInfoHandler supplies the device names, groups and commands used by the
        /// handlers below.
        /// </summary>
        public DeviceManager m_DeviceManager;

        // The connected devices, in the order of m_DeviceListBox, and the commands of the selected one.
        private List<Device> m_Devices;
        /// <summary>
        /// Null until a device is selected; it is set again on each device selection, and the group
        /// list reads it to pick out that group's commands.
        /// </summary>
        private CommandInfo[] m_DeviceCommands;

        private TextBox m_PortTextBox;
        private ComboBox m_BaudRateComboBox;
        private NumericUpDown m_SubAddressUpDown;
        private ComboBox m_HardwareTypeComboBox;
        private CheckBox m_InitSystem80CheckBox;
        private ListBox m_DeviceListBox;
        private ListBox m_GroupListBox;
        private ListView m_CommandListView;
        private TextBox m_ValueTextBox;
        private Label m_StatusLabel;
        #endregion

        /*************************************************************
        *****************Initialisation****************************
        *************************************************************/
        #region Initialisation
        public OnePortViewer()
        {
            // The worker's handlers are hooked and the controls built before the DeviceManager is
            // made, so the form it receives already has both.
            m_Devices = new List<Device>();
            OpenPortBackground = new BackgroundWorker();
            OpenPortBackground.DoWork += new DoWorkEventHandler(OpenPortBackground_DoWork);
            OpenPortBackground.RunWorkerCompleted += new RunWorkerCompletedEventHandler(OpenPortBackground_RunWorkerCompleted);
            InitializeComponent();
            m_DeviceManager = new DeviceManager(this);
        }

        /// <summary>
        /// The baud rate box starts on 9600 and the hardware box on its first item, so Connect
        /// never parses an empty selection; the sub-address runs from 0 to 255, the range of the
        /// byte it is cast to.
        /// </summary>
        private void InitializeComponent()
        {
            Text = "OnePortViewer";
            ClientSize = new Size(800, 450);

            Place(new Label { Text = "Port", AutoSize = true }, 10, 14, 0);
            m_PortTextBox = Place(new TextBox(), 45, 10, 150);
            Place(new Label { Text = "Baud rate", AutoSize = true }, 205, 14, 0);
            m_BaudRateComboBox = Place(new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList }, 270, 10, 80);
            m_BaudRateComboBox.Items.AddRange(new object[] { "9600", "19200", "38400", "57600", "115200" });
            m_BaudRateComboBox.SelectedIndex = 0;
            Place(new Label { Text = "Sub-address", AutoSize = true }, 360, 14, 0);
            m_SubAddressUpDown = Place(new NumericUpDown { Maximum = 255, Value = 1 }, 440, 10, 50);
            m_HardwareTypeComboBox = Place(new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList }, 500, 10, 95);
            m_HardwareTypeComboBox.Items.AddRange(new object[] { HardwareType.ComPort, HardwareType.ModBusRtu });
            m_HardwareTypeComboBox.SelectedIndex = 0;
            m_InitSystem80CheckBox = Place(new CheckBox { Text = "init System 80" }, 605, 10, 110);
            Place(new Button { Text = "Connect" }, 720, 9, 70).Click += new EventHandler(ConnectButton_Click);

            m_DeviceListBox = Place(new ListBox(), 10, 45, 260, 340);
            m_DeviceListBox.SelectedIndexChanged += new EventHandler(DeviceListBox_SelectedIndexChanged);
            m_GroupListBox = Place(new ListBox(), 280, 45, 120, 340);
            m_GroupListBox.SelectedIndexChanged += new EventHandler(GroupListBox_SelectedIndexChanged);
            m_CommandListView = Place(new ListView { View = View.Details, FullRowSelect = true, MultiSelect = false, HideSelection = false }, 410, 45, 380, 340);
            foreach (string column in new string[] { "Name", "Text", "Unit", "Min", "Max" })
                m_CommandListView.Columns.Add(column, column == "Text" ? 120 : 60);

            Place(new Label { Text = "Value", AutoSize = true }, 10, 399, 0);
            m_ValueTextBox = Place(new TextBox(), 55, 395, 180);
            Place(new Button { Text = "Read" }, 250, 394, 80).Click += new EventHandler(ReadButton_Click);
            Place(new Button { Text = "Write" }, 340, 394, 80).Click += new EventHandler(WriteButton_Click);
            Place(new Button { Text = "Terminal" }, 430, 394, 80).Click += new EventHandler(TerminalButton_Click);
            Place(new Button { Text = "Disconnect" }, 520, 394, 80).Click += new EventHandler(DisconnectButton_Click);
            m_StatusLabel = Place(new Label { BorderStyle = BorderStyle.Fixed3D }, 0, 428, 800, 22);
        }

        /// <summary>
        /// A width or height of 0 or less keeps the control's own size, so Place(label, 10, 14, 0)
        /// keeps the label's autosized bounds.
        /// </summary>
        private T Place<T>(T control, int x, int y, int width, int height = 0) where T : Control
        {
            control.SetBounds(x, y, width > 0 ? width : control.Width, height > 0 ? height : control.Height);
            Controls.Add(control);
            return control;
        }
        #endregion

        /*************************************************************
        *****************Port Opening******************************
        *************************************************************/
        #region Port Opening
        // Retries the open of the interface that CreateDevice hands over.
        private void OpenPortBackground_DoWork(object sender, DoWorkEventArgs e)
        {
            // The DeviceResult becomes e.Result, which the completion handler unboxes.
            e.Result = ((IDeviceInterface)e.Argument).OpenPort();
        }

        private void OpenPortBackground_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            // The result is stored before the flag is set, so code that waits on m_WorkIsDone
            // finds the result already in place.
            m_OpenPortWorkerResult = (DeviceResult)e.Result;
            m_WorkIsDone = true;
        }
        #endregion

        /*************************************************************
        *****************Device Handling***************************
        *************************************************************/
        #region Device Handling
        private void ConnectButton_Click(object sender, EventArgs e)
        {
            PortInfo portInfo = new PortInfo();
            portInfo.comPort = m_PortTextBox.Text;
            // The baud rate items are strings, so the selected one is parsed: "19200" gives 19200.
            portInfo.comBaudRate = Int32.Parse((string)m_BaudRateComboBox.SelectedItem);
            portInfo.subAddress = (byte)m_SubAddressUpDown.Value;
            // The items are HardwareType values, so the selected item casts straight back.
            portInfo.hardwareType = (HardwareType)m_HardwareTypeComboBox.SelectedItem;

            Device device;
            DeviceResult result = m_DeviceManager.CreateDevice(portInfo, m_InitSystem80CheckBox.Checked, out device);
            // A device that is already connected is handed back as created; it is listed once.
            if (result == DeviceResult.DeviceCreated)
            {
                if (!m_Devices.Contains(device))
                {
                    // A new device has its callback set up once, before it is listed; a failed
                    // callback replaces the result that is shown, but the device is still added.
                    DeviceResult callbackResult = device.GetDeviceInterface().InitDeviceCallback(device);
                    if (callbackResult != DeviceResult.Ok)
                        result = callbackResult;
                    m_Devices.Add(device);
                    // The entry reads, for example, "COM3 #1: " followed by the name, and it takes
                    // the same index as the device in m_Devices.
                    m_DeviceListBox.Items.Add(portInfo.comPort + " #" + portInfo.subAddress + ": " + DeviceName(device));
                }
                // An already listed device is only reselected; a change of selection reloads its
                // groups through DeviceListBox_SelectedIndexChanged.
                m_DeviceListBox.SelectedIndex = m_Devices.IndexOf(device);
            }
            ShowResult("Connect", result);
        }

        // The device's name from the tables, or its ID alone when they have no row for it.
        private string DeviceName(Device device)
        {
            try
            {
                // Any exception here falls back to the device's ID.
                return m_DeviceManager.m_commandInfoHandler.GetDeviceName(device.m_DeviceID);
            }
            catch
            {
                return device.m_DeviceID;
            }
        }

        private void DisconnectButton_Click(object sender, EventArgs e)
        {
            Device device = SelectedDevice();
            if (device == null)
                return;
            // The lists lose the entry only on DeviceRemoved. The list box entry is removed first,
            // while IndexOf can still find the device in m_Devices.
            DeviceResult result = m_DeviceManager.RemoveDevice(device);
            if (result == DeviceResult.DeviceRemoved)
            {
                m_DeviceListBox.Items.RemoveAt(m_Devices.IndexOf(device));
                m_Devices.Remove(device);
            }
            ShowResult("Disconnect", result);
        }

        private Device SelectedDevice()
        {
            // An index of -1 means nothing is selected and gives null.
            return (m_DeviceListBox.SelectedIndex < 0) ? null : m_Devices[m_DeviceListBox.SelectedIndex];
        }

        private void DeviceListBox_SelectedIndexChanged(object sender, EventArgs e)
        {
            // The old groups, commands and m_DeviceCommands are cleared first, so the panes stay
            // empty when no device is selected.
            m_GroupListBox.Items.Clear();
            m_CommandListView.Items.Clear();
            m_DeviceCommands = null;
            Device device = SelectedDevice();
            if (device == null)
                return;
            HardwareType hardwareType = device.GetOrgPortInfo().hardwareType;
            // The commands and the groups are both filtered by the interface type and by the ID
            // the device answered with.
            m_DeviceCommands = m_DeviceManager.m_commandInfoHandler.GetFilteredCommandInfoList(hardwareType, device.m_DeviceID);
            String[] groups = m_DeviceManager.m_commandInfoHandler.GetFilteredCommandGroupList(hardwareType, device.m_DeviceID);
            if (groups != null)
                m_GroupListBox.Items.AddRange(groups);
        }

        private void GroupListBox_SelectedIndexChanged(object sender, EventArgs e)
        {
            m_CommandListView.Items.Clear();
            // A null result leaves the command view empty.
            CommandInfo[] commands = m_DeviceManager.m_commandInfoHandler.GetFilteredCommandInfoListForGroup(m_DeviceCommands, (string)m_GroupListBox.SelectedItem);
            if (commands == null)
                return;
            foreach (CommandInfo commandInfo in commands)
            {
                // The cells follow the column order Name, Text, Unit, Min, Max; Min and Max are
                // the limits from the device rows.
                ListViewItem item = new ListViewItem(new string[] { commandInfo.Name, commandInfo.CmdTxt, commandInfo.Unit, commandInfo.MinValue, commandInfo.MaxValue });
                // SelectedCommand reads the CommandInfo back from the Tag.
                item.Tag = commandInfo;
                m_CommandListView.Items.Add(item);
            }
        }
        #endregion

        /*************************************************************
        *****************Commands**********************************
        *************************************************************/
        #region Commands
        private CommandInfo SelectedCommand()
        {
            // MultiSelect is off, so at most one row is selected.
            return (m_CommandListView.SelectedItems.Count == 0) ? null : (CommandInfo)m_CommandListView.SelectedItems[0].Tag;
        }

        private void ReadButton_Click(object sender, EventArgs e)
        {
            Device device = SelectedDevice();
            CommandInfo commandInfo = SelectedCommand();
            if (device == null || commandInfo == null)
                return;
            string value;
            // The address is always Device.m_Address; only the sub-address comes from the device's
            // port info.
            DeviceResult result = device.GetDeviceInterface().ReadCommand(commandInfo, Device.m_Address, device.GetOrgPortInfo().subAddress, out value);
            // The box is overwritten even on failure, with whatever value the interface returned.
            m_ValueTextBox.Text = value;
            ShowResult("Read " + commandInfo.Name, result);
        }

        // An empty value box writes the command without a value.
        private void WriteButton_Click(object sender, EventArgs e)
        {
            Device device = SelectedDevice();
            CommandInfo commandInfo = SelectedCommand();
            if (device == null || commandInfo == null)
                return;
            IDeviceInterface deviceInterface = device.GetDeviceInterface();
            byte subAddress = device.GetOrgPortInfo().subAddress;
            // Only an empty box picks the overload without a value; any other text, spaces
            // included, is passed on as it stands.
            DeviceResult result = (m_ValueTextBox.Text == "")
                ? deviceInterface.WriteCommand(commandInfo, Device.m_Address, subAddress)
                : deviceInterface.WriteCommand(commandInfo, Device.m_Address, subAddress, m_ValueTextBox.Text);
            ShowResult("Write " + commandInfo.Name, result);
        }

        private void TerminalButton_Click(object sender, EventArgs e)
        {
            Device device = SelectedDevice();
            if (device != null)
                ShowResult("Terminal", device.GetDeviceInterface().StartTerminalView(device));
        }

        private void ShowResult(string action, DeviceResult result)
        {
            // Shows the enum name after the action, for example "Read ID: DeviceTimeout".
            m_StatusLabel.Text = action + ": " + result.ToString();
        }
        #endregion
    }
}
