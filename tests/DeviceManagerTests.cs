/*
 * Checks DeviceManager through the m_DeviceManager of a real OnePortViewer window, creating and
 * removing devices on the serial and Modbus lines. The tests cover one port interface shared
 * between sub-addresses of the same line and the result codes for a wrong baud rate and for an
 * empty sub-address. They also check that the port closes only when its last device is removed.
 */
using Xunit;

namespace OnePortViewer.Tests
{
    public class DeviceManagerTests
    {
        [Fact]
        public void ConnectSharesThePortAndReportsWrongBaudRateAndAbsentDevices()
        {
            using (OnePortViewer window = new OnePortViewer())
            {
                DeviceManager manager = window.m_DeviceManager;
                Device first, second, other;
                Assert.Equal(DeviceResult.DeviceCreated, manager.CreateDevice(StandIn.Port(StandIn.SerialLine, 1), true, out first));
                Assert.Equal("12", first.m_DeviceID);
                // A second sub-address on the same line reuses the first device's interface rather
                // than opening the port again.
                Assert.Equal(DeviceResult.DeviceCreated, manager.CreateDevice(StandIn.Port(StandIn.SerialLine, 2), false, out second));
                Assert.Equal("34", second.m_DeviceID);
                Assert.Same(first.GetDeviceInterface(), second.GetDeviceInterface());
                // Asking again for sub-address 1 returns the existing Device object with
                // DeviceCreated, not a new one.
                Assert.Equal(DeviceResult.DeviceCreated, manager.CreateDevice(StandIn.Port(StandIn.SerialLine, 1), false, out other));
                Assert.Same(first, other);
                // The same line at 19200 baud conflicts with the port already open at the default
                // 9600, and is reported as PortWrongBaudrate.
                Assert.Equal(DeviceResult.PortWrongBaudrate, manager.CreateDevice(StandIn.Port(StandIn.SerialLine, 1, baudRate: 19200), false, out other));
                Assert.Equal(DeviceResult.NoDevice, manager.CreateDevice(StandIn.Port(StandIn.SerialLine, 5), false, out other));
                manager.RemoveDevice(first);
                manager.RemoveDevice(second);
            }
        }

        [Fact]
        public void PortClosesWhenItsLastDeviceIsRemoved()
        {
            using (OnePortViewer window = new OnePortViewer())
            {
                DeviceManager manager = window.m_DeviceManager;
                Device first, second;
                manager.CreateDevice(StandIn.Port(StandIn.SerialLine, 1), false, out first);
                manager.CreateDevice(StandIn.Port(StandIn.SerialLine, 2), false, out second);
                ComPortInterface port = (ComPortInterface)first.GetDeviceInterface();
                Assert.Equal(DeviceResult.DeviceRemoved, manager.RemoveDevice(first));
                // Removing one of two devices leaves the port open for the other, and removing the
                // same device twice gives NoDevice.
                Assert.True(port.ComPortIsOpen());
                Assert.Equal(DeviceResult.NoDevice, manager.RemoveDevice(first));
                Assert.Equal(DeviceResult.DeviceRemoved, manager.RemoveDevice(second));
                Assert.False(port.ComPortIsOpen());
            }
        }

        [Fact]
        public void ModbusRtuDeviceConnectsWhereASlaveAnswers()
        {
            using (OnePortViewer window = new OnePortViewer())
            {
                DeviceManager manager = window.m_DeviceManager;
                Device device, absent;
                Assert.Equal(DeviceResult.DeviceCreated, manager.CreateDevice(StandIn.Port(StandIn.ModbusLine, 3, HardwareType.ModBusRtu), false, out device));
                Assert.Equal("12", device.m_DeviceID);
                Assert.Equal(DeviceResult.NoDevice, manager.CreateDevice(StandIn.Port(StandIn.ModbusLine, 9, HardwareType.ModBusRtu), false, out absent));
                Assert.Equal(DeviceResult.DeviceRemoved, manager.RemoveDevice(device));
                // Once its only device has been removed, the Modbus port is already closed.
                Assert.Equal(DeviceResult.PortAlreadyClosed, device.GetDeviceInterface().ClosePort());
            }
        }
    }
}
