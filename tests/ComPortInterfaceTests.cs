/*
 * Checks ComPortInterface against the devices on the serial line. Each test gets an interface that
 * is opened in the constructor and closed in Dispose, and asserts the DeviceResult codes and
 * strings its calls return. The last test also drives a TerminalWindowCOM over the same interface.
 */
using System;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace OnePortViewer.Tests
{
    public class ComPortInterfaceTests : IDisposable
    {
        private readonly ComPortInterface m_Interface = new ComPortInterface(StandIn.Port(StandIn.SerialLine, 1));

        public ComPortInterfaceTests()
        {
            Assert.Equal(DeviceResult.PortOpenSuccessfull, m_Interface.OpenPort());
        }

        public void Dispose()
        {
            m_Interface.ClosePort();
        }

        private string Read(string command, byte subAddress)
        {
            string value;
            Assert.Equal(DeviceResult.Ok, m_Interface.ReadCommand(StandIn.Command(command), 0, subAddress, out value));
            return value;
        }

        [Fact]
        public void TestPortAnswersOkOnlyWhereADeviceIs()
        {
            Assert.Equal(DeviceResult.Ok, m_Interface.TestPort(0, 1));
            // Sub-address 5 has no device, so TestPort is expected to give NoDevice.
            Assert.Equal(DeviceResult.NoDevice, m_Interface.TestPort(0, 5));
            Assert.Equal(DeviceResult.Ok, m_Interface.TestPort(0, 2, 1000));
        }

        [Fact]
        public void ReadRepliesAreConvertedByCommand()
        {
            // Reads give the converted reply: 12.5 written to SP is expected to read as 125, and
            // +7 written to RS as 7.
            Assert.Equal(DeviceResult.Ok, m_Interface.WriteCommand(StandIn.Command("SP"), 0, 1, "12.5"));
            Assert.Equal("125", Read("SP", 1));
            Assert.Equal(DeviceResult.Ok, m_Interface.WriteCommand(StandIn.Command("RS"), 0, 1, "+7"));
            Assert.Equal("7", Read("RS", 1));
        }

        [Fact]
        public void DeviceErrIsErrOnReadAndWriteBadCmdERROnWrite()
        {
            // A refused read still returns Ok with the text ERR, while a refused write gives
            // WriteBadCmdERR.
            Assert.Equal("ERR", Read("GN", 1));
            Assert.Equal(DeviceResult.WriteBadCmdERR, m_Interface.WriteCommand(StandIn.Command("SP"), 0, 1, "abc"));
        }

        [Fact]
        public void AutoTxCommandIsRefused()
        {
            string value;
            // The AT command is expected to be refused with WriteBadCmdGroup on every path: read,
            // write without a value and write with a value.
            CommandInfo autoTx = StandIn.Command("AT");
            Assert.Equal(DeviceResult.WriteBadCmdGroup, m_Interface.ReadCommand(autoTx, 0, 1, out value));
            Assert.Equal(DeviceResult.WriteBadCmdGroup, m_Interface.WriteCommand(autoTx, 0, 1));
            Assert.Equal(DeviceResult.WriteBadCmdGroup, m_Interface.WriteCommand(autoTx, 0, 1, "1"));
        }

        [Fact]
        public void EachSubAddressKeepsItsOwnValues()
        {
            CommandInfo setPoint = StandIn.Command("SP");
            Assert.Equal(DeviceResult.Ok, m_Interface.WriteCommand(setPoint, 0, 1, "100"));
            Assert.Equal(DeviceResult.Ok, m_Interface.WriteCommand(setPoint, 0, 2, "50"));
            Assert.Equal("100", Read("SP", 1));
            Assert.Equal("50", Read("SP", 2));
            // Rewriting sub-address 1 must leave sub-address 2 at 50.
            Assert.Equal(DeviceResult.Ok, m_Interface.WriteCommand(setPoint, 0, 1, "101"));
            Assert.Equal("50", Read("SP", 2));
            Assert.Equal("101", Read("SP", 1));
        }

        [Fact]
        public void ClosedPortTakesNoCommandUntilItIsOpenedAgain()
        {
            string value;
            // A second ClosePort reports PortAlreadyClosed, and reads fail with PortNotOpened
            // until OpenPort is called again.
            Assert.Equal(DeviceResult.Ok, m_Interface.ClosePort());
            Assert.Equal(DeviceResult.PortAlreadyClosed, m_Interface.ClosePort());
            Assert.Equal(DeviceResult.PortNotOpened, m_Interface.ReadCommand(StandIn.Command("SP"), 0, 1, out value));
            Assert.Equal(DeviceResult.PortOpenSuccessfull, m_Interface.OpenPort());
            Assert.Equal(DeviceResult.Ok, m_Interface.TestPort(0, 1));
        }

        [Fact]
        public void TerminalShowsTheReplyOfItsOwnDeviceToATypedLine()
        {
            // Selecting sub-address 2 first shows that the terminal reselects its own device. The
            // Device comes from m_Portinfo, which is sub-address 1, and its reply carries ID12.
            Assert.Equal(DeviceResult.Ok, m_Interface.TestPort(0, 2));
            using (TerminalWindowCOM terminal = new TerminalWindowCOM(m_Interface, new Device(m_Interface.m_Portinfo, null, m_Interface)))
            {
                terminal.Show();
                // The last TextBox is the input and the first is the output, in the order they are
                // added to the form.
                terminal.Controls.OfType<TextBox>().Last().Text = "ID?";
                ((Button)terminal.AcceptButton).PerformClick();
                Assert.Contains("ID12", terminal.Controls.OfType<TextBox>().First().Text);
            }
        }
    }
}
