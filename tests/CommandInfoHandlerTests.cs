/*
 * Checks the command tables loaded by InitInfoLists, filtered by hardware type and device ID, with
 * a fresh handler for each test.
 */
using System.Linq;
using Xunit;

namespace OnePortViewer.Tests
{
    public class CommandInfoHandlerTests
    {
        private readonly CommandInfoHandler m_Handler = new CommandInfoHandler();

        public CommandInfoHandlerTests()
        {
            Assert.True(m_Handler.InitInfoLists());
        }

        [Fact]
        public void SerialDeviceOffersItsGroupsInTableOrderAndTheLimitsOfItsRows()
        {
            // Groups come in table order, and the serial device with ID 12 gets all four of them,
            // AutoTx included.
            Assert.Equal(new[] { "Communication", "Settings", "Service", "AutoTx" }, m_Handler.GetFilteredCommandGroupList(HardwareType.ComPort, "12"));
            CommandInfo[] settings = m_Handler.GetFilteredCommandInfoListForGroup(m_Handler.GetFilteredCommandInfoList(HardwareType.ComPort, "34"), "Settings");
            Assert.Equal("SP", settings.Single().Name);
            Assert.Equal("200", settings[0].MaxValue);
            Assert.Equal("FM 200 Flow Meter", m_Handler.GetDeviceName("34"));
        }

        [Fact]
        public void ModbusRtuTakesTheModbusRowsWithoutCommunication()
        {
            // For Modbus RTU the same ID 12 loses Communication and AutoTx and keeps three
            // commands, while ID 34 has no Modbus rows at all.
            Assert.Equal(new[] { "Settings", "Service" }, m_Handler.GetFilteredCommandGroupList(HardwareType.ModBusRtu, "12"));
            Assert.Equal(new[] { "SP", "GN", "CZ" }, m_Handler.GetFilteredCommandInfoList(HardwareType.ModBusRtu, "12").Select(commandInfo => commandInfo.Name));
            Assert.Empty(m_Handler.GetFilteredCommandInfoList(HardwareType.ModBusRtu, "34"));
        }
    }
}
