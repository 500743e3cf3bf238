using System;
using System.Drawing;
using System.Windows.Forms;

namespace OnePortViewer
{
    /// <summary>
    /// Terminal on a device's serial port: a typed line goes out as it is, and the reply lines are
    /// shown below it.
    /// </summary>
    public class TerminalWindowCOM : Form
    {
        #region Variable Definitions
        private const int m_ReplyTimeOut = 1000;
        private ComPortInterface m_ComPortInterface;
        private TextBox m_OutputTextBox;
        private TextBox m_InputTextBox;
        #endregion

        public TerminalWindowCOM(ComPortInterface comPortInterface, Device device)
        {
            m_ComPortInterface = comPortInterface;
            Text = "Terminal " + device.GetOrgPortInfo().comPort;
            ClientSize = new Size(500, 330);
            m_OutputTextBox = new TextBox { Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical };
            m_OutputTextBox.SetBounds(10, 10, 480, 280);
            m_InputTextBox = new TextBox();
            m_InputTextBox.SetBounds(10, 298, 390, 23);
            Button sendButton = new Button { Text = "Send" };
            sendButton.SetBounds(410, 297, 80, 25);
            sendButton.Click += new EventHandler(SendButton_Click);
            AcceptButton = sendButton;
            Controls.AddRange(new Control[] { m_OutputTextBox, m_InputTextBox, sendButton });
            ActiveControl = m_InputTextBox;
            // Selects the device on the line, so that what is typed reaches it.
            comPortInterface.TestPort(Device.m_Address, device.GetOrgPortInfo().subAddress, m_ReplyTimeOut);
        }

        /// <summary>
        /// Sends the typed line, under the interface's WriteCommandLock so that no command runs in
        /// between, and shows the reply lines that have come when the first one wakes the wait.
        /// </summary>
        private void SendButton_Click(object sender, EventArgs e)
        {
            lock (m_ComPortInterface.WriteCommandLock)
            {
                m_ComPortInterface.m_ComPortReceivedDataEvent.Reset();
                m_ComPortInterface.ComPortWriteLine(m_InputTextBox.Text);
                m_OutputTextBox.AppendText("> " + m_InputTextBox.Text + Environment.NewLine);
                if (m_ComPortInterface.m_ComPortReceivedDataEvent.WaitOne(m_ReplyTimeOut))
                {
                    lock (m_ComPortInterface.m_InputStringList)
                    {
                        foreach (string line in m_ComPortInterface.m_InputStringList)
                            m_OutputTextBox.AppendText(line + Environment.NewLine);
                        m_ComPortInterface.m_InputStringList.Clear();
                    }
                }
            }
            m_InputTextBox.Clear();
            m_InputTextBox.Focus();
        }
    }
}
