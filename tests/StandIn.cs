using System.Linq;
using Xunit;

// The stand-ins' ports are shared by the tests, so they run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace OnePortViewer.Tests
{
    /// <summary>
    /// The device stand-ins that run.sh starts: serial devices at sub-addresses 1 (ID 12) and 2
    /// (ID 34), and a Modbus RTU device at sub-address 3 (ID 12).
    /// </summary>
    static class StandIn
    {
        public const string SerialLine = "/tmp/opv/serial";
        public const string ModbusLine = "/tmp/opv/modbus";

        public static PortInfo Port(string comPort, byte subAddress, HardwareType hardwareType = HardwareType.ComPort, int baudRate = 9600)
        {
            return new PortInfo { comPort = comPort, comBaudRate = baudRate, subAddress = subAddress, hardwareType = hardwareType };
        }

        // A command of the shipped tables.
        public static CommandInfo Command(string name)
        {
            CommandInfoHandler handler = new CommandInfoHandler();
            Assert.True(handler.InitInfoLists());
            return handler.GetCommandInfoList().Single(commandInfo => commandInfo.Name == name);
        }
    }
}
