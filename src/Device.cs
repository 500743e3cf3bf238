using System;

namespace OnePortViewer
{
    /// <summary>
    /// One connected device: where it is reached, the interface it is reached through, and the ID it
    /// answered with.
    /// </summary>
    public class Device
    {
        #region Variable Definitions
        // The address of the device on its interface; no setting holds another one.
        public const byte m_Address = 0;
        private const int m_TestPortTimeOut = 1000;
        private PortInfo m_PortInfo;
        private CommandInfoHandler m_CommandInfoHandler;
        private IDeviceInterface m_DeviceInterface;

        // Read from the device by InitDevice; the device tables are filtered by it.
        public String m_DeviceID;
        #endregion

        public Device(PortInfo portInfo, CommandInfoHandler commandInfoHandler, IDeviceInterface deviceInterface)
        {
            m_PortInfo = portInfo;
            m_CommandInfoHandler = commandInfoHandler;
            m_DeviceInterface = deviceInterface;
        }

        public PortInfo GetOrgPortInfo()
        {
            return m_PortInfo;
        }

        public IDeviceInterface GetDeviceInterface()
        {
            return m_DeviceInterface;
        }

        /// <summary>
        /// Registers the device with its interface, tests that something answers at its
        /// sub-address (sending "CL" first when initSystem80Com is set) and reads its ID with the
        /// command named ID. True when an ID came back.
        /// </summary>
        public bool InitDevice(bool initSystem80Com)
        {
            m_DeviceInterface.AddDeviceCallback(this);
            DeviceResult result = initSystem80Com
                ? m_DeviceInterface.TestPort(m_Address, m_PortInfo.subAddress)
                : m_DeviceInterface.TestPort(m_Address, m_PortInfo.subAddress, m_TestPortTimeOut);
            if (result != DeviceResult.Ok)
                return false;

            CommandInfo idCommand = Array.Find(m_CommandInfoHandler.GetCommandInfoList(), commandInfo => commandInfo.Name == "ID");
            result = m_DeviceInterface.ReadCommand(idCommand, m_Address, m_PortInfo.subAddress, out m_DeviceID);
            return result == DeviceResult.Ok && m_DeviceID != "" && m_DeviceID != "ERR";
        }

        public void ExitDevice()
        {
            m_DeviceInterface.RemoveDeviceCallback(this);
        }

        public void StopAuto()
        {
            m_DeviceInterface.StopAutoSend(m_Address, m_PortInfo.subAddress);
        }
    }
}
