/*
 * Drives a device over a serial port with a line-based text protocol: each command is written with
 * a carriage return appended, and replies come back as carriage-return-terminated ASCII lines. The
 * port's receive handler splits incoming bytes into lines in m_InputStringList and signals
 * m_ComPortReceivedDataEvent. A sender resets that event, writes, waits on it with a timeout and
 * takes the newest line. Before each command WriteComCommand selects the device's sub-address with
 * "OP n", sending it only when m_CurrentSubAddress differs. Exchanges are serialised under
 * WriteCommandLock, and OpenPort must succeed first, otherwise commands return PortNotOpened.
 */
namespace OnePortViewer
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Text;
    using System.Threading;

    public class ComPortInterface : IDeviceInterface
    {
        private const int GP_PacketsLength = 8;
        private const int m_COMDataPollTimerInterval = 50;
        private const int m_COMDataPollTimerPacketsCountTime = 2000;
        /// <summary>
        /// Caps checked by the receive handler: once the line list holds more than 10000 lines it
        /// is emptied before new data is added.
        /// </summary>
        private const int m_MaxInputStringListItems = 10000;
        /// <summary>
        /// Likewise, a pending partial line longer than 10000 characters is dropped before the next
        /// chunk is appended.
        /// </summary>
        private const int m_MaxInputStringBufferItems = 10000;
        private const int m_MaxInputBytesBufferItems = 10000;
        private const char CHAR13 = '\r';
        /// <summary>
        /// Reply timeout in milliseconds for TestPort, ReadCommand and every write command except
        /// CG and CZ.
        /// </summary>
        private const int m_ReceivedDataTimeOut = 1000;
        /// <summary>
        /// Longer reply timeout for the CG and CZ commands, chosen by TimeOutTime.
        /// </summary>
        private const int m_Received_CZ_CG_DataTimeOut = 10000;
        private const int m_WaitForLANConnectTimeOut = 4000;
        private const float m_OneFloatSecond = 1000f;
        /// <summary>
        /// Text received after the last carriage return, kept between receive events until its
        /// terminator arrives.
        /// </summary>
        private string m_InputStringBuffer = "";
        /// <summary>
        /// Every exchange locks this object; monitors are reentrant, so the nested locks taken by
        /// ReadCommand, WriteComCommand and SetSubAddr on one thread do not block each other.
        /// </summary>
        public object WriteCommandLock;
        public PortInfo m_Portinfo;

        private SerialPort m_ComPort;
        private List<byte> m_InputBytesBuffer;
        /// <summary>
        /// Completed reply lines without their carriage return, shared between the receive handler
        /// and the senders and guarded by locking the list itself.
        /// </summary>
        public List<string> m_InputStringList;
        /// <summary>
        /// Last sub-address the device acknowledged; it starts at 0, so a first command for
        /// sub-address 0 skips the OP exchange.
        /// </summary>
        private byte m_CurrentSubAddress;
        private bool m_IsFrameErrorShowed;
        /// <summary>
        /// Set once per completed line; being auto-reset, it wakes one waiting sender, and several
        /// Set calls before a wait count as one.
        /// </summary>
        public AutoResetEvent m_ComPortReceivedDataEvent;
        /// <summary>
        /// Never set, so waiting on it only pauses for the given timeout.
        /// </summary>
        private AutoResetEvent m_DummyWaiter;

        private Device m_Device;

        /// <summary>
        /// Only creates buffers and configures the port; OpenPort must be called before any
        /// exchange.
        /// </summary>
        public ComPortInterface(PortInfo portinfo)
        {
            m_Portinfo = portinfo;
            m_InputStringList = new List<string>();
            m_InputBytesBuffer = new List<byte>();
            WriteCommandLock = new object();
            InitComPort();
        }

        ~ComPortInterface()
        {
        }

        /// <summary>
        /// If construction fails partway, the fields after the failing step stay null;
        /// ComPortIsOpen then reports the port as closed instead of throwing.
        /// </summary>
        private void InitComPort()
        {
            try
            {
                m_ComPort = new SerialPort();
                m_ComPort.PortName = m_Portinfo.comPort;
                m_ComPort.BaudRate = m_Portinfo.comBaudRate;
                m_ComPort.DtrEnable = true;
                m_ComPort.RtsEnable = true;
                m_IsFrameErrorShowed = false;
                // The receive handler is given the bytes already read as an array, so it never
                // reads from the port itself.
                m_ComPort.ReceivedEvent += new SerialReceivedEventHandler(ComPort_DataReceived);
                m_ComPort.ErrorEvent += new SerialErrorEventHandler(ComPort_DataError);
                m_ComPortReceivedDataEvent = new AutoResetEvent(false);
                m_DummyWaiter = new AutoResetEvent(false);
            }
            catch
            {
                MsgBox.Show("Error: Init ComPort");
            }
        }

        /// <summary>
        /// Any exception, such as a port that was never created, reads as closed, so callers report
        /// PortNotOpened rather than throw.
        /// </summary>
        public bool ComPortIsOpen()
        {
            try
            {
                return m_ComPort.IsOpen;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Write failures are swallowed, so a lost command only shows up later as a reply timeout.
        /// </summary>
        public void ComPortWriteLine(string command)
        {
            try
            {
                m_ComPort.Write(command + CHAR13.ToString());
            }
            catch
            {
            }
        }

        public DeviceResult OpenPort()
        {
            return OpenComPort();
        }

        /// <summary>
        /// Opening an already open port is reported, not retried. The handlers that CloseComPort
        /// detaches are attached again, removed first so that they are never attached twice.
        /// </summary>
        private DeviceResult OpenComPort()
        {
            if (!ComPortIsOpen())
            {
                try
                {
                    m_ComPort.ReceivedEvent -= new SerialReceivedEventHandler(ComPort_DataReceived);
                    m_ComPort.ReceivedEvent += new SerialReceivedEventHandler(ComPort_DataReceived);
                    m_ComPort.ErrorEvent -= new SerialErrorEventHandler(ComPort_DataError);
                    m_ComPort.ErrorEvent += new SerialErrorEventHandler(ComPort_DataError);
                    m_ComPort.Open();
                    return DeviceResult.PortOpenSuccessfull;
                }
                catch
                {
                    // Any exception from Open, for instance a port in use or absent, is reported
                    // as PortOpenError.
                    return DeviceResult.PortOpenError;
                }
            }
            return DeviceResult.PortAlreadyOpened;
        }

        public DeviceResult ClosePort()
        {
            return CloseComPort();
        }

        /// <summary>
        /// Handlers are detached before Close; OpenComPort attaches them again when the port is
        /// reopened.
        /// </summary>
        private DeviceResult CloseComPort()
        {
            if (ComPortIsOpen())
            {
                try
                {
                    m_ComPort.ReceivedEvent -= new SerialReceivedEventHandler(ComPort_DataReceived);
                    m_ComPort.ErrorEvent -= new SerialErrorEventHandler(ComPort_DataError);
                    m_ComPort.Close();
                    return DeviceResult.Ok;
                }
                catch
                {
                    return DeviceResult.PortCloseError;
                }
            }
            return DeviceResult.PortAlreadyClosed;
        }

        public DeviceResult StartAutoSend(string command, byte address, byte subAddress, float packetsPrSecond)
        {
            return DeviceResult.Ok;
        }

        public DeviceResult StopAutoSend(byte address, byte subAddress)
        {
            return DeviceResult.Ok;
        }

        /// <summary>
        /// Sends "CL", pauses 100 ms, then sends "OP n" as the command itself and expects a reply
        /// within 1000 ms; for sub-address 3 the device sees "CL\r" and then "OP 3\r". Any failure
        /// of that exchange becomes NoDevice.
        /// </summary>
        public DeviceResult TestPort(byte address, byte subAddress)
        {
            try
            {
                lock (WriteCommandLock)
                {
                    if (ComPortIsOpen())
                    {
                        // Marking the sub-address as current first makes SetSubAddr skip its own
                        // OP, so "OP n" goes out only once, as the tested command.
                        m_CurrentSubAddress = subAddress;
                        ComPortWriteLine("CL");
                        m_DummyWaiter.WaitOne(100);
                        // Discards a signal raised by the reply to CL so it cannot end the wait
                        // for the OP reply.
                        m_ComPortReceivedDataEvent.Reset();
                        string returnValue;
                        return (this.WriteComCommand(subAddress, "OP " + subAddress.ToString(), out returnValue, m_ReceivedDataTimeOut) == DeviceResult.Ok) ? DeviceResult.Ok : DeviceResult.NoDevice;
                    }
                    return DeviceResult.PortNotOpened;
                }
            }
            catch
            {
                MsgBox.Show("Error: InitPort");
            }
            return DeviceResult.PortInitError;
        }

        /// <summary>
        /// Unlike the other overload, no CL is sent and the current sub-address is not preset, so
        /// if it differs SetSubAddr sends "OP n" first and the command sends it again; both waits
        /// use the caller's timeout.
        /// </summary>
        public DeviceResult TestPort(byte address, byte subAddress, int timeOut)
        {
            try
            {
                lock (WriteCommandLock)
                {
                    if (ComPortIsOpen())
                    {
                        m_ComPortReceivedDataEvent.Reset();
                        string returnValue;
                        return (this.WriteComCommand(subAddress, "OP " + subAddress.ToString(), out returnValue, timeOut) == DeviceResult.Ok) ? DeviceResult.Ok : DeviceResult.NoDevice;
                    }
                    return DeviceResult.PortNotOpened;
                }
            }
            catch
            {
                MsgBox.Show("Error: InitPort");
            }
            return DeviceResult.PortInitError;
        }

        /// <summary>
        /// Blocks until the modal terminal window closes, disposes it and reports Ok.
        /// </summary>
        public DeviceResult StartTerminalView(Device device)
        {
            TerminalWindowCOM com = new TerminalWindowCOM(this, device);
            com.ShowDialog();
            com.Dispose();

            return DeviceResult.Ok;


        }

        public DeviceResult StartImportExport(Device device)
        {
            return DeviceResult.Ok;
        }

        public DeviceResult StartSendAverage(Device device)
        {
            return DeviceResult.Ok;
        }

        /// <summary>
        /// Sends COMCmd followed by COMEndStr with the 1000 ms timeout and reshapes the reply. An
        /// "ERR" reply comes back as "ERR" with the result still Ok, and an empty reply or a failed
        /// exchange leaves returnValue empty.
        /// </summary>
        public DeviceResult ReadCommand(CommandInfo commandInfo, byte address, byte subAddress, out string returnValue)
        {
            lock (WriteCommandLock)
            {
                returnValue = "";

                string returnVal = "";
                DeviceResult result;
                // AutoTx commands are refused before anything is written.
                if (commandInfo.CmdGroup != "AutoTx")
                    result = WriteComCommand(subAddress, commandInfo.COMCmd + commandInfo.COMEndStr, out returnVal, m_ReceivedDataTimeOut);
                else
                    return DeviceResult.WriteBadCmdGroup;


                try
                {
                    if (result == DeviceResult.Ok && returnVal != "")
                    {
                        if (returnVal != "ERR")
                        {
                            // Replace removes every occurrence of the start string, not only a
                            // leading one.
                            returnValue = returnVal.Replace(commandInfo.COMStartStr, "");

                            // For Int32 access: RS replies lose their first character; a reply
                            // starting with a character below ':' (digit, sign, dot, space) is
                            // parsed as a float with the current culture; AI:, AO: and Z+ prefixes
                            // are dropped before parsing. Example: "+0012.50" parses to 12.5 and
                            // returns "12.5". A parse failure here is swallowed, leaving the text
                            // as far as it got.
                            if (commandInfo.CmdAccessType == "Int32")
                            {
                                try
                                {
                                    if (commandInfo.COMCmd == "RS" && returnValue.Count() > 0)
                                    {
                                        returnValue = returnValue.Substring(1);    // Remove first char
                                        return result;
                                    }

                                    if (returnValue.Count() > 0 && returnValue[0] < ':')
                                    {
                                        // For SP the first '.' is removed before parsing, so
                                        // "12.5" becomes "125"; if there is no '.', Remove throws
                                        // and the inner catch keeps the text unchanged.
                                        if (commandInfo.COMCmd == "SP")
                                            returnValue = returnValue.Remove(returnValue.IndexOf('.'), 1);

                                        returnValue = float.Parse(returnValue).ToString();         //Convert to decimal
                                    }
                                    else if (returnValue.Count() > 3 && (returnValue.StartsWith("AI:") || returnValue.StartsWith("AO:")))
                                        returnValue = float.Parse(returnValue.Substring(3)).ToString();       //Convert to decimal
                                    else if (returnValue.Count() > 2 && returnValue.StartsWith("Z+"))
                                        returnValue = float.Parse(returnValue.Substring(2)).ToString();       //Convert to decimal
                                }
                                catch
                                {
                                }
                            }
                            else if (commandInfo.COMCmd == "GN" || commandInfo.COMCmd == "GG")
                            {
                                // GN and GG replies lose a leading character unless it is a sign.
                                if (returnValue.Count() > 0 && returnValue[0] != '+' && returnValue[0] != '-')
                                    returnValue = returnValue.Remove(0, 1);
                            }
                            else if (returnValue.Count() > 2 && returnValue.StartsWith("N+"))
                                returnValue = float.Parse(returnValue.Substring(2)).ToString();       //Convert to decimal
                        }
                        else
                        {
                            returnValue = "ERR";
                        }
                    }
                }
                catch
                {
                    // Reached when parsing an N+ reply fails; returnValue then keeps the stripped
                    // reply text.
                    return DeviceResult.DeviceReadFilterError;
                }

                return result;
            }
        }

        public DeviceResult ReadCommand(CommandInfo command, byte address, byte subAddress, out string returnValue, bool asHex)
        {
            lock (WriteCommandLock)
            {
                return ReadCommand(command, address, subAddress, out returnValue);
            }
        }

        /// <summary>
        /// Sends COMCmd on its own with the timeout from TimeOutTime; a reply of exactly "ERR"
        /// becomes WriteBadCmdERR and any other reply text is discarded.
        /// </summary>
        public DeviceResult WriteCommand(CommandInfo commandInfo, byte address, byte subAddress)
        {
            string returnValue;

            lock (WriteCommandLock)
            {
                if (commandInfo.CmdGroup != "AutoTx")
                {
                    DeviceResult result = this.WriteComCommand(subAddress, commandInfo.COMCmd, out returnValue, TimeOutTime(commandInfo));
                    if (result == DeviceResult.Ok && returnValue == "ERR")
                        return DeviceResult.WriteBadCmdERR;
                    return result;
                }
                return DeviceResult.WriteBadCmdGroup;
            }

        }

        /// <summary>
        /// The value follows a single space, so COMCmd "SP" with "12.5" goes out as "SP 12.5\r".
        /// </summary>
        public DeviceResult WriteCommand(CommandInfo commandInfo, byte address, byte subAddress, string outValue)
        {
            string returnValue;

            lock (WriteCommandLock)
            {
                if (commandInfo.CmdGroup != "AutoTx")
                {
                    DeviceResult result = this.WriteComCommand(subAddress, commandInfo.COMCmd + " " + outValue, out returnValue, TimeOutTime(commandInfo));
                    if (result == DeviceResult.Ok && returnValue == "ERR")
                        return DeviceResult.WriteBadCmdERR;
                    return result;
                }
                return DeviceResult.WriteBadCmdGroup;
            }
        }

        public DeviceResult WriteCommand(int regStart, short regCount, byte address, byte subAddress, int outValue)
        {
            return DeviceResult.Ok;
        }

        public DeviceResult ReadCommand(int regStart, short regCount, byte address, byte subAddress, out int returnValue)
        {
            returnValue = 0;
            return DeviceResult.Ok;
        }

        //Sub adresser
        private DeviceResult SetSubAddr(byte subAddress, int timeOutTime)
        {
            lock (WriteCommandLock)
            {
                try
                {

                    if (ComPortIsOpen())
                    {
                        if (m_CurrentSubAddress != subAddress)
                        {
                            m_ComPortReceivedDataEvent.Reset();
                            ComPortWriteLine("OP " + subAddress.ToString());
                            if (m_ComPortReceivedDataEvent.WaitOne(timeOutTime))
                            {
                                // Clears the OP acknowledgement so WriteComCommand cannot take it
                                // as the reply to the command that follows.
                                lock (m_InputStringList)
                                {
                                    if (m_InputStringList.Count > 0)
                                        m_InputStringList.Clear();
                                }
                                m_CurrentSubAddress = subAddress;
                                return DeviceResult.Ok;
                            }
                            else
                                return DeviceResult.DeviceTimeout;
                        }
                        else
                            return DeviceResult.Ok;	// The subAdress was already set.
                    }

                    return DeviceResult.PortNotOpened;

                }
                catch
                {
                    return DeviceResult.DeviceReadWriteError;
                }
            }
        }

        /// <summary>
        /// Selects the sub-address, then writes the command and waits for the first completed line,
        /// using the same timeout for both steps.
        /// </summary>
        private DeviceResult WriteComCommand(byte subAddress, string outValue, out string returnValue, int timeOutTime)
        {
            lock (WriteCommandLock)
            {
                try
                {
                    returnValue = "";
                    if (ComPortIsOpen())
                    {
                        DeviceResult rv = SetSubAddr(subAddress, timeOutTime);	// Set the subaddress the first time.
                        if (rv == DeviceResult.Ok)
                        {
                            // Resetting before the write keeps a line that arrived earlier from
                            // ending this wait.
                            m_ComPortReceivedDataEvent.Reset();
                            ComPortWriteLine(outValue);
                            if (m_ComPortReceivedDataEvent.WaitOne(timeOutTime))
                            {
                                lock (m_InputStringList)
                                {
                                    if (m_InputStringList.Count > 0)
                                    {
                                        // Takes the newest line and clears the rest, so earlier
                                        // lines that arrived together are dropped; if the list was
                                        // emptied by the overflow rule the result is Ok with an
                                        // empty reply.
                                        returnValue = m_InputStringList[m_InputStringList.Count - 1];
                                        m_InputStringList.Clear();
                                    }
                                }
                                return DeviceResult.Ok;
                            }
                            return DeviceResult.DeviceTimeout;
                        }
                        return rv;
                    }
                    return DeviceResult.PortNotOpened;
                }
                catch
                {
                    returnValue = "";
                    return DeviceResult.DeviceReadWriteError;
                }
            }
        }

        /// <summary>
        /// CG and CZ get 10000 ms; every other command gets 1000 ms.
        /// </summary>
        private int TimeOutTime(CommandInfo commandInfo)
        {
            switch (commandInfo.COMCmd)
            {
                case "CG":
                case "CZ":
                    return m_Received_CZ_CG_DataTimeOut;

                default:
                    return m_ReceivedDataTimeOut;
            }
        }

        /// <summary>
        /// Only records that a framing error occurred; other error kinds are ignored.
        /// </summary>
        private void ComPort_DataError(object sender, SerialErrorEventArgs e)
        {
            if (e.EventType == CommErrorFlags.FRAME && !m_IsFrameErrorShowed)
            {
                m_IsFrameErrorShowed = true;
            }
        }

        /// <summary>
        /// Appends the chunk to the pending text, moves each carriage-return-terminated line into
        /// the list with one signal per line, and keeps the unterminated tail. Example: pending ""
        /// plus "12.5\rOK" adds "12.5" and leaves "OK"; a following "\r" then adds "OK".
        /// </summary>
        private void ComPort_DataReceived(object sender, byte[] receivedBytesBuffer, SerialReceivedEventArgs e)
        {
            if (ComPortIsOpen())	// Just for the safety.
            {
                if (receivedBytesBuffer.Count() > 0)
                {
                    lock (m_InputStringList)
                    {
                        int StartIndex = 0;

                        if (m_InputStringList.Count() > m_MaxInputStringListItems)
                            m_InputStringList.Clear();

                        if (m_InputStringBuffer.Length > m_MaxInputStringBufferItems)
                            m_InputStringBuffer = "";

                        // Encoding.ASCII turns bytes above 0x7F into '?'.
                        m_InputStringBuffer += Encoding.ASCII.GetString(receivedBytesBuffer);

                        for (int i = 0; i < m_InputStringBuffer.Length; i++)
                        {
                            if (m_InputStringBuffer[i] == CHAR13)
                            {
                                m_InputStringList.Add(m_InputStringBuffer.Substring(StartIndex, i - StartIndex));
                                StartIndex = i + 1;
                                m_ComPortReceivedDataEvent.Set();
                            }
                        }
                        // StartIndex points just past the last carriage return, so only the
                        // unterminated tail remains; with no carriage return the text is kept
                        // whole.
                        m_InputStringBuffer = m_InputStringBuffer.Remove(0, StartIndex);
                    }
                }
                else
                    MsgBox.Show("Error: Port not open");
            }
        }

        private string BytesToString(byte[] BytesToConvert)
        {
            string returnStr = "";
            foreach (byte c in BytesToConvert)
                returnStr += Convert.ToChar(c);

            return returnStr;
        }

        // Called when this device is added to the device list
        public DeviceResult AddDeviceCallback(Device device)
        {
            try
            {
                m_Device = device;

                return DeviceResult.Ok;
            }
            catch
            {
                return DeviceResult.DeviceCallbackError;
            }
        }

        // Called from MainWindow when this deviceinterface must be initialized for polling.
        public DeviceResult InitDeviceCallback(Device device)
        {
            try
            {
                return DeviceResult.Ok;
            }
            catch
            {
                return DeviceResult.DeviceCallbackError;
            }
        }

        // Called when a device is removed from the device list in MainWindow
        public DeviceResult RemoveDeviceCallback(Device device)
        {
            try
            {
                return DeviceResult.Ok;
            }
            catch
            {
                return DeviceResult.DeviceCallbackError;
            }
        }
    }
}
