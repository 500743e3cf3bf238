/*
 * Checks ModBusInterface against the slave at sub-address 3 on the Modbus line, with the port
 * opened for each test in the constructor and closed in Dispose.
 */
using System;
using Xunit;

namespace OnePortViewer.Tests
{
    public class ModBusInterfaceTests : IDisposable
    {
        private readonly ModBusInterface m_Interface = new ModBusInterface(StandIn.Port(StandIn.ModbusLine, 3, HardwareType.ModBusRtu));

        public ModBusInterfaceTests()
        {
            Assert.Equal(DeviceResult.PortOpenSuccessfull, m_Interface.OpenPort());
        }

        public void Dispose()
        {
            m_Interface.ClosePort();
        }

        [Fact]
        public void Int32ValueIsWrittenAndReadBackOverTwoRegisters()
        {
            string value;
            // A negative value beyond 16 bits, -123456, must come back unchanged after being
            // written and read over two registers.
            Assert.Equal(DeviceResult.Ok, m_Interface.WriteCommand(StandIn.Command("SP"), 0, 3, "-123456"));
            Assert.Equal(DeviceResult.Ok, m_Interface.ReadCommand(StandIn.Command("SP"), 0, 3, out value));
            Assert.Equal("-123456", value);
        }

        [Fact]
        public void ExceptionAnswerReadsAsErr()
        {
            string value;
            Assert.Equal(DeviceResult.Ok, m_Interface.ReadCommand(StandIn.Command("GN"), 0, 3, out value));
            Assert.Equal("ERR", value);
        }

        [Fact]
        public void TestPortAnswersOkOnlyWhereASlaveAnswers()
        {
            Assert.Equal(DeviceResult.Ok, m_Interface.TestPort(0, 3));
            // Sub-address 9 has no slave, and 300 is passed as the reply timeout for this probe.
            Assert.Equal(DeviceResult.NoDevice, m_Interface.TestPort(0, 9, 300));
        }
    }
}
