using System;
using System.Threading;

namespace OnePortViewer
{
    /// <summary>
    /// Each member keeps the value of the matching System.IO.Ports.SerialError member, so an error
    /// type converts by cast.
    /// </summary>
    public enum CommErrorFlags
    {
        FRAME = ((int)System.IO.Ports.SerialError.Frame)
    };

    public class SerialErrorEventArgs : EventArgs
    {
        public CommErrorFlags EventType;

        public SerialErrorEventArgs(CommErrorFlags eventType)
        {
            EventType = eventType;
        }
    }

    public class SerialReceivedEventArgs : EventArgs
    {
    }

    public class SerialPinChangedEventArgs : EventArgs
    {
    }

    /// <summary>
    /// The project's serial port: a System.IO.Ports.SerialPort that hands the received bytes on
    /// with ReceivedEvent. The framework's DataReceived is not raised on every platform, so a reader
    /// thread polls for the bytes while the port is open.
    /// </summary>
    public class SerialPort
    {
        #region Variable Definitions
        private const int m_ReadPollInterval = 50;
        private System.IO.Ports.SerialPort m_Port;
        private Thread m_ReaderThread;

        public event SerialReceivedEventHandler ReceivedEvent;
        public event SerialErrorEventHandler ErrorEvent;
        #endregion

        public SerialPort()
        {
            m_Port = new System.IO.Ports.SerialPort();
            m_Port.ErrorReceived += (sender, e) => ErrorEvent?.Invoke(this, new SerialErrorEventArgs((CommErrorFlags)e.EventType));
        }

        #region Settings
        public string PortName
        {
            get { return m_Port.PortName; }
            set { m_Port.PortName = value; }
        }

        public int BaudRate
        {
            get { return m_Port.BaudRate; }
            set { m_Port.BaudRate = value; }
        }

        public bool DtrEnable
        {
            get { return m_Port.DtrEnable; }
            set { m_Port.DtrEnable = value; }
        }

        public bool RtsEnable
        {
            get { return m_Port.RtsEnable; }
            set { m_Port.RtsEnable = value; }
        }

        public bool IsOpen
        {
            get { return m_Port.IsOpen; }
        }
        #endregion

        #region Port Handling
        /// <summary>
        /// The reader of an earlier open ends once it sees the port closed; it is waited for, so
        /// that two readers never take the bytes of one port.
        /// </summary>
        public void Open()
        {
            if (m_ReaderThread != null)
                m_ReaderThread.Join();
            m_Port.Open();
            m_ReaderThread = new Thread(ReadLoop);
            m_ReaderThread.IsBackground = true;
            m_ReaderThread.Start();
        }

        public void Close()
        {
            m_Port.Close();
        }

        public void Write(string text)
        {
            m_Port.Write(text);
        }

        public void Write(byte[] buffer, int offset, int count)
        {
            m_Port.Write(buffer, offset, count);
        }

        /// <summary>
        /// Hands on what has arrived, every m_ReadPollInterval ms, until the port is closed.
        /// </summary>
        private void ReadLoop()
        {
            try
            {
                while (m_Port.IsOpen)
                {
                    int count = m_Port.BytesToRead;
                    if (count > 0)
                    {
                        byte[] buffer = new byte[count];
                        Array.Resize(ref buffer, m_Port.Read(buffer, 0, count));
                        ReceivedEvent?.Invoke(this, buffer, new SerialReceivedEventArgs());
                    }
                    else
                        Thread.Sleep(m_ReadPollInterval);
                }
            }
            catch
            {
                // The port was closed between the check and the read.
            }
        }
        #endregion
    }
}
