/*
 * Keeps the list of open devices and creates or removes them so that devices on one port share a
 * single open port interface. CreateDevice runs under CreateDeviceLock. It first looks for an
 * existing device by port, baud rate and sub-address, then for an open interface by hardware type,
 * port and baud rate, and opens a new port only when neither is found. Port-open results pass
 * through the parent's m_OpenPortWorkerResult field, which the parent's background worker path
 * also uses during the retry. RemoveDevice stops and exits a device, takes it off the list, and
 * closes its port only when no remaining device matches that port.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;

namespace OnePortViewer
    {
    public class DeviceManager
        {
        /*************************************************************
        *****************Variable Definitions**********************
        *************************************************************/
        #region Variable_Definitions

        // List with all active devices:
        private List<Device> m_DeviceList;

        /// <summary>
        /// Created and loaded in the constructor and passed to each Device built here, so every
        /// device reads the same tables.
        /// </summary>
        public CommandInfoHandler m_commandInfoHandler;

        // Parent:
        public OnePortViewer m_Parent;
        #endregion
        /// <summary>
        /// Serializes CreateDevice so that only one caller at a time runs the find, open and add
        /// sequence.
        /// </summary>
        public object CreateDeviceLock;

        /*************************************************************
        *****************Initialisation****************************
        *************************************************************/
        #region Initialisation

        /*********************************************************************
        * Function name: DeviceManager
        */
        /** \brief	Contructor
         *
         * \param	parent	Parent.
         */
        public DeviceManager(OnePortViewer parent)
            {
            this.m_Parent = parent;

            this.m_DeviceList = new List<Device>();
            this.m_commandInfoHandler = new CommandInfoHandler();
            CreateDeviceLock = new object();
            // A failed load is only reported. The manager is still constructed and works with
            // whatever lists were read.
            if(!this.m_commandInfoHandler.InitInfoLists())
            {
                MsgBox.Show("Error when reading or initializing device info lists");
            }
            }
        #endregion

        /*********************************************************************
        * Function name: FindDeviceInterface
        */
        /** \brief	Tries to find opened port with
         *          same hardware type, com and baudrate
         *
         * \param	portinfo	     port info of request
         * \param	deviceInterface	 found device interface
         * \return	result of the search
         */
        public DeviceResult FindDeviceInterface(PortInfo portinfo, out IDeviceInterface deviceInterface)
            {
            deviceInterface = null;
            // The sub-address is not compared, so devices at different sub-addresses on one port
            // share the interface of the first matching device.
            foreach (Device searchDevice in m_DeviceList)
                {
                PortInfo tmpPortInfo = searchDevice.GetOrgPortInfo();
                if( (portinfo.hardwareType == tmpPortInfo.hardwareType)
                    && (portinfo.comPort == tmpPortInfo.comPort)
                    && (portinfo.comBaudRate == tmpPortInfo.comBaudRate) )
                      {
                        deviceInterface = searchDevice.GetDeviceInterface();
                        return DeviceResult.DeviceInterfaceFound;
                        }
                }
            return DeviceResult.NoDeviceInterface;
            }



        /*********************************************************************
        * Function name: FindDevice
        */
        /** \brief Tries to find a device with the same
         *  com, baudrate and subaddress
         *
         * \param portinfo  port info from request
         * \param device    found device
         * \return          result of the search
         */
        public DeviceResult FindDevice(PortInfo portinfo, out Device device)
            {
            device = null;
            foreach (Device searchDevice in m_DeviceList)
                {
                PortInfo tmpPortInfo = searchDevice.GetOrgPortInfo();
                // The hardware type is not compared, and the first device on the same port
                // decides. A different baud rate returns PortWrongBaudrate at once, while the same
                // baud rate with another sub-address moves on to the next device. Example: with
                // only COM3 at 9600 sub-address 1 open, a request for COM3 9600 sub-address 2 ends
                // as NoDevice, and COM3 at 19200 gets PortWrongBaudrate.
                if( portinfo.comPort == tmpPortInfo.comPort )
                    {
                    if( portinfo.comBaudRate == tmpPortInfo.comBaudRate )
                        {
                        if( portinfo.subAddress != tmpPortInfo.subAddress )
                            {
                            continue;
                            }
                        device = searchDevice;
                        return DeviceResult.DeviceFound;
                        }
                    return DeviceResult.PortWrongBaudrate;
                    }
                }
            return DeviceResult.NoDevice;
            }

        /*********************************************************************
        * Function name: CreateDevice
        */
        /** \brief Creates a new device structure and 
         *          tries to connect to a device
         *
         * \param  portinfo          port info of the device
         * \param  initSystem80Com   passed to the device initialization
         * \param  device            device structure which was created
         * \return                   result of the creation
         */
        public DeviceResult CreateDevice(PortInfo portinfo, 
                                         Boolean initSystem80Com,
                                         out Device device)
            {
            lock(CreateDeviceLock)
                {
                
                    // The search result is kept in the parent's shared field because the open path
                    // below keeps updating that same field and returns it.
                    m_Parent.m_OpenPortWorkerResult = this.FindDevice(portinfo, out device);
                    if (m_Parent.m_OpenPortWorkerResult == DeviceResult.NoDevice)
                        {
                        // Do we already have an device interface?
                        IDeviceInterface deviceInterface = null;
                        // When an open interface already matches, opening is skipped and the new
                        // device is built directly on that interface.
                        if( FindDeviceInterface(portinfo, out deviceInterface)
                            == DeviceResult.NoDeviceInterface)
                            {
                            // Only serial and Modbus RTU interfaces are built here. Any other
                            // hardware type leaves the interface null and returns
                            // NoDeviceInterface with device null.
                            switch( portinfo.hardwareType )
                                {
                                case HardwareType.ComPort:
                                    deviceInterface = new ComPortInterface(portinfo);
                                    break;
                                case HardwareType.ModBusRtu:
                                    deviceInterface = new ModBusInterface(portinfo);
                                    break;
                                }
                             if(deviceInterface != null)
                                {
                                 m_Parent.m_OpenPortWorkerResult = deviceInterface.OpenPort();
                                 switch (m_Parent.m_OpenPortWorkerResult)
                                    {
                                    case DeviceResult.PortOpenError:
                                        // Cleared before the worker starts, so a true left over
                                        // from an earlier run does not end the wait at once.
                                        m_Parent.m_WorkIsDone = false;
                                        // On a failed open, a retry runs on the parent's
                                        // background worker. This thread polls for up to 20 × 100
                                        // ms = 2 s, pumping UI messages so the worker's completion
                                        // can be handled. The window takes no input meanwhile, so
                                        // no second CreateDevice enters the lock on this thread.
                                        m_Parent.OpenPortBackground.RunWorkerAsync(deviceInterface);
                                        m_Parent.Enabled = false;
                                        for (int i = 0; i < 20; i++)
                                        {
                                            System.Threading.Thread.Sleep(100);
                                            Application.DoEvents();
                                            if (m_Parent.m_WorkIsDone)
                                            {
                                                break;
                                            }
                                        }
                                        m_Parent.Enabled = true;
                                        // If the field was not updated during the wait, it still
                                        // holds PortOpenError and the retry message is shown.
                                        switch (m_Parent.m_OpenPortWorkerResult)
                                        {
                                            case DeviceResult.PortOpenError:
                                                MsgBox.Show("Error: Open COM port.\r\nPlease retry.");
                                                break;
                                            case DeviceResult.PortAlreadyOpened:
                                                MsgBox.Show("Error: Port already open");
                                                break;
                                        }
                                        break;
                                    case DeviceResult.PortAlreadyOpened:
                                        MsgBox.Show("Error: Port already open");
                                        break;
                                    }
                                // Every result other than PortOpenSuccessfull, including ones with
                                // no case above, returns with no device.
                                if (m_Parent.m_OpenPortWorkerResult != DeviceResult.PortOpenSuccessfull)
                                    {
                                    device = null;
                                    return m_Parent.m_OpenPortWorkerResult;
                                    }
                                }
                                else
                                {
                                return DeviceResult.NoDeviceInterface;
                                }
                            }
                        // The device is added before InitDevice so that RemoveDevice finds it in
                        // the list and, when no other device uses the port, closes the port again
                        // after a failed init.
                        device = new Device(portinfo, m_commandInfoHandler, deviceInterface);
                        m_DeviceList.Add(device);
                        if (device.InitDevice(initSystem80Com))
                            {
                            return DeviceResult.DeviceCreated;
                            }
                        RemoveDevice(device);
                        return DeviceResult.NoDevice;
                        }
                    else if (m_Parent.m_OpenPortWorkerResult == DeviceResult.DeviceFound)
                    {
                        // An existing device with this port, baud rate and sub-address is handed
                        // back through device and reported as DeviceCreated.
                        return DeviceResult.DeviceCreated;
                    }
                    // Reached for PortWrongBaudrate, with device left null by FindDevice.
                    return m_Parent.m_OpenPortWorkerResult;
                }
            }

        /*********************************************************************
        * Function name: FindAndRemoveDevice
        */
        /** \brief Finds and removes a device.
         *
         * \param	device	  device to remove.
         * \return	result of the removal
         */
        private DeviceResult FindAndRemoveDevice(Device device)
            {
            if (device != null)
                {
                // ExitDevice runs even when the device is not in the list; that case then returns
                // NoDevice.
                device.ExitDevice();
                if( m_DeviceList.Remove(device) == true )
                    {
                    IDeviceInterface deviceInterface = null;
                    // The lookup runs after removal, so it finds only other devices with the same
                    // hardware type, port and baud rate. The port stays open while any of them
                    // remain.
                    if( FindDeviceInterface(device.GetOrgPortInfo(), out deviceInterface)
                        == DeviceResult.NoDeviceInterface)
                        {
                        deviceInterface = device.GetDeviceInterface();
                        if( deviceInterface != null )
                            {
                            // Close failures are shown in a message, but the removal still reports
                            // DeviceRemoved.
                            switch (deviceInterface.ClosePort())
                                {
                                case DeviceResult.PortAlreadyClosed:
                                    MsgBox.Show("Error: Port already closed!");
                                    break;
                                case DeviceResult.PortCloseError:
                                    MsgBox.Show("Error: Closing port!");
                                    break;
                                }
                            }
                        }
                    return DeviceResult.DeviceRemoved;
                    }
                }
            return DeviceResult.NoDevice;
            }

        /*********************************************************************
        * Function name: RemoveDevice
        */
        /** \brief Remove an device and close port
         *
         * \param device  device to remove
         * \return        result of the removal
         */
        public DeviceResult RemoveDevice(Device device)
            {
            try
                {
                // StopAuto runs before exit and removal. Any exception, including a null device
                // failing here, is caught and reported as DeviceRemoveError.
                device.StopAuto();
                return FindAndRemoveDevice(device);
                }
            catch
                {
                return DeviceResult.DeviceRemoveError;
                }
            }
        }
    }
