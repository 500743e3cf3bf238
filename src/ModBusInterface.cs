namespace OnePortViewer
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Threading;

    /// <summary>
    /// Modbus RTU transport for a device, on the project's SerialPort. The slave is the device's
    /// sub-address; function 03 reads and function 16 writes its holding registers. A command's
    /// MODbus cell names its first register, and an Int32 command takes two, high word first.
    /// WriteCommandLock serialises each frame and its answer.
    /// </summary>
    public class ModBusInterface : IDeviceInterface
    {
        private const int m_ReceivedDataTimeOut = 1000;
        private const byte m_ReadHoldingRegisters = 0x03;
        private const byte m_WriteMultipleRegisters = 0x10;
        private const byte m_ExceptionFlag = 0x80;
        private const int m_ExceptionAnswerLength = 5;
        public object WriteCommandLock;

        private SerialPort m_ComPort;
        private List<byte> m_InputBytesBuffer;
        private AutoResetEvent m_ComPortReceivedDataEvent;

        /// <summary>
        /// Opens nothing; OpenPort must be called before any command.
        /// </summary>
        public ModBusInterface(PortInfo portinfo)
        {
            m_InputBytesBuffer = new List<byte>();
            m_ComPortReceivedDataEvent = new AutoResetEvent(false);
            WriteCommandLock = new object();
            m_ComPort = new SerialPort();
            m_ComPort.PortName = portinfo.comPort;
            m_ComPort.BaudRate = portinfo.comBaudRate;
            m_ComPort.ReceivedEvent += new SerialReceivedEventHandler(ComPort_DataReceived);
        }

        #region Port Handling
        public DeviceResult OpenPort()
        {
            if (m_ComPort.IsOpen)
                return DeviceResult.PortAlreadyOpened;
            try
            {
                m_ComPort.Open();
                return DeviceResult.PortOpenSuccessfull;
            }
            catch
            {
                return DeviceResult.PortOpenError;
            }
        }

        public DeviceResult ClosePort()
        {
            if (!m_ComPort.IsOpen)
                return DeviceResult.PortAlreadyClosed;
            try
            {
                m_ComPort.Close();
                return DeviceResult.Ok;
            }
            catch
            {
                return DeviceResult.PortCloseError;
            }
        }

        public DeviceResult TestPort(byte address, byte subAddress)
        {
            return TestPort(address, subAddress, m_ReceivedDataTimeOut);
        }

        /// <summary>
        /// Reads register 0 of the slave. Any valid answer, an exception answer too, means that a
        /// device is there.
        /// </summary>
        public DeviceResult TestPort(byte address, byte subAddress, int timeOut)
        {
            byte[] answer;
            DeviceResult result = SendFrame(subAddress, new byte[] { m_ReadHoldingRegisters, 0, 0, 0, 1 }, 7, timeOut, out answer);
            if (result == DeviceResult.PortNotOpened)
                return result;
            return (result == DeviceResult.Ok || result == DeviceResult.WriteBadCmdERR) ? DeviceResult.Ok : DeviceResult.NoDevice;
        }
        #endregion

        #region Commands
        /// <summary>
        /// Gives the register value as a number. An exception answer gives "ERR" with result Ok, as
        /// a device's "ERR" does on the serial line. AutoTx commands are rejected.
        /// </summary>
        public DeviceResult ReadCommand(CommandInfo commandInfo, byte address, byte subAddress, out string returnValue)
        {
            returnValue = "";
            if (commandInfo.CmdGroup == "AutoTx")
                return DeviceResult.WriteBadCmdGroup;

            int value;
            DeviceResult result;
            try
            {
                result = ReadCommand(int.Parse(commandInfo.MODbus), RegisterCount(commandInfo), address, subAddress, out value);
            }
            catch
            {
                return DeviceResult.DeviceReadWriteError;
            }
            if (result == DeviceResult.WriteBadCmdERR)
            {
                returnValue = "ERR";
                return DeviceResult.Ok;
            }
            if (result == DeviceResult.Ok)
                returnValue = value.ToString();
            return result;
        }

        /// <summary>
        /// A command without a value, such as CZ, is carried out by writing 1.
        /// </summary>
        public DeviceResult WriteCommand(CommandInfo commandInfo, byte address, byte subAddress)
        {
            return WriteCommand(commandInfo, address, subAddress, "1");
        }

        public DeviceResult WriteCommand(CommandInfo commandInfo, byte address, byte subAddress, string outValue)
        {
            if (commandInfo.CmdGroup == "AutoTx")
                return DeviceResult.WriteBadCmdGroup;
            try
            {
                return WriteCommand(int.Parse(commandInfo.MODbus), RegisterCount(commandInfo), address, subAddress, int.Parse(outValue));
            }
            catch
            {
                return DeviceResult.DeviceReadWriteError;
            }
        }

        /// <summary>
        /// Function 16. An exception answer gives WriteBadCmdERR.
        /// </summary>
        public DeviceResult WriteCommand(int regStart, short regCount, byte address, byte subAddress, int outValue)
        {
            List<byte> pdu = new List<byte> { m_WriteMultipleRegisters, (byte)(regStart >> 8), (byte)regStart, (byte)(regCount >> 8), (byte)regCount, (byte)(2 * regCount) };
            for (int i = regCount - 1; i >= 0; i--)
            {
                pdu.Add((byte)(outValue >> (16 * i + 8)));
                pdu.Add((byte)(outValue >> (16 * i)));
            }
            byte[] answer;
            return SendFrame(subAddress, pdu.ToArray(), 8, m_ReceivedDataTimeOut, out answer);
        }

        /// <summary>
        /// Function 03; the registers are joined high word first. An exception answer gives
        /// WriteBadCmdERR.
        /// </summary>
        public DeviceResult ReadCommand(int regStart, short regCount, byte address, byte subAddress, out int returnValue)
        {
            returnValue = 0;
            byte[] answer;
            DeviceResult result = SendFrame(subAddress, new byte[] { m_ReadHoldingRegisters, (byte)(regStart >> 8), (byte)regStart, (byte)(regCount >> 8), (byte)regCount }, 5 + 2 * regCount, m_ReceivedDataTimeOut, out answer);
            if (result == DeviceResult.Ok)
            {
                for (int i = 0; i < regCount; i++)
                    returnValue = (returnValue << 16) | (answer[3 + 2 * i] << 8) | answer[4 + 2 * i];
            }
            return result;
        }

        private short RegisterCount(CommandInfo commandInfo)
        {
            return (short)(commandInfo.CmdAccessType == "Int32" ? 2 : 1);
        }

        /// <summary>
        /// Sends the frame (slave, pdu, CRC) and waits for an answer of answerLength bytes, or of
        /// m_ExceptionAnswerLength for an exception answer. An answer whose slave or CRC does not
        /// fit is not taken, and the wait goes on until the timeout.
        /// </summary>
        private DeviceResult SendFrame(byte subAddress, byte[] pdu, int answerLength, int timeOutTime, out byte[] answer)
        {
            lock (WriteCommandLock)
            {
                answer = null;
                try
                {
                    if (!m_ComPort.IsOpen)
                        return DeviceResult.PortNotOpened;

                    List<byte> frame = new List<byte> { subAddress };
                    frame.AddRange(pdu);
                    ushort crc = Crc16(frame.ToArray());
                    frame.Add((byte)crc);
                    frame.Add((byte)(crc >> 8));

                    lock (m_InputBytesBuffer)
                        m_InputBytesBuffer.Clear();
                    m_ComPortReceivedDataEvent.Reset();
                    m_ComPort.Write(frame.ToArray(), 0, frame.Count);

                    DateTime timeOut = DateTime.Now.AddMilliseconds(timeOutTime);
                    while (m_ComPortReceivedDataEvent.WaitOne(Math.Max(0, (int)(timeOut - DateTime.Now).TotalMilliseconds)))
                    {
                        lock (m_InputBytesBuffer)
                        {
                            int length = (m_InputBytesBuffer.Count > 1 && (m_InputBytesBuffer[1] & m_ExceptionFlag) != 0) ? m_ExceptionAnswerLength : answerLength;
                            if (m_InputBytesBuffer.Count < length)
                                continue;
                            answer = m_InputBytesBuffer.Take(length).ToArray();
                            m_InputBytesBuffer.Clear();
                        }
                        // The CRC over a whole frame, its own CRC included, is 0.
                        if (answer[0] == subAddress && Crc16(answer) == 0)
                            return ((answer[1] & m_ExceptionFlag) != 0) ? DeviceResult.WriteBadCmdERR : DeviceResult.Ok;
                    }
                    answer = null;
                    return DeviceResult.DeviceTimeout;
                }
                catch
                {
                    return DeviceResult.DeviceReadWriteError;
                }
            }
        }

        /// <summary>
        /// CRC-16 of Modbus: start 0xFFFF, polynomial 0xA001; it is sent low byte first.
        /// </summary>
        private static ushort Crc16(byte[] data)
        {
            ushort crc = 0xFFFF;
            foreach (byte b in data)
            {
                crc ^= b;
                for (int bit = 0; bit < 8; bit++)
                    crc = ((crc & 1) != 0) ? (ushort)((crc >> 1) ^ 0xA001) : (ushort)(crc >> 1);
            }
            return crc;
        }

        private void ComPort_DataReceived(object sender, byte[] receivedBytesBuffer, SerialReceivedEventArgs e)
        {
            lock (m_InputBytesBuffer)
                m_InputBytesBuffer.AddRange(receivedBytesBuffer);
            m_ComPortReceivedDataEvent.Set();
        }
        #endregion

        #region Calls without a Modbus counterpart
        public DeviceResult StopAutoSend(byte address, byte subAddress)
        {
            return DeviceResult.Ok;
        }

        // Modbus RTU has no text lines to show in a terminal.
        public DeviceResult StartTerminalView(Device device)
        {
            return DeviceResult.Ok;
        }

        public DeviceResult AddDeviceCallback(Device device)
        {
            return DeviceResult.Ok;
        }

        public DeviceResult InitDeviceCallback(Device device)
        {
            return DeviceResult.Ok;
        }

        public DeviceResult RemoveDeviceCallback(Device device)
        {
            return DeviceResult.Ok;
        }
        #endregion
    }
}
