/*
 * Checks ComPortHelper's port lists against the /dev/ttyS* device files. The tests therefore need
 * a /dev directory with at least one such port.
 */
using System.IO;
using System.Linq;
using FenveZa.CommsServer;
using Xunit;

namespace FenveZa.CommsServer.Tests
{
    public class ComPortHelperTests
    {
        /// <summary>This machine's serial ports /dev/ttyS&lt;n&gt; as COM numbers n + 1, in order.</summary>
        private static int[] MachinePorts()
        {
            // "ttyS" is four characters. /dev/ttyS0 gives "0" and COM1, /dev/ttyS10 gives COM11,
            // and names whose rest is not all digits are skipped. Sorting numerically puts COM11
            // after COM2.
            return Directory.GetFiles("/dev", "ttyS*").Select(f => Path.GetFileName(f).Substring(4))
                            .Where(n => n.Length > 0 && n.All(char.IsDigit)).Select(n => int.Parse(n) + 1).OrderBy(n => n).ToArray();
        }

        [Fact]
        public void GetPortsListsTheSerialPortsOfThisMachine()
        {
            int[] ports = MachinePorts();
            Assert.NotEmpty(ports);

            // The order of GetPorts is not asserted, so it is sorted before comparing.
            // GetComPortNumbers, by contrast, must already be in numeric order.
            Assert.Equal(ports, ComPortHelper.GetPorts().Select(p => p.PortNumber).OrderBy(n => n));
            Assert.All(ComPortHelper.GetPorts(), p => Assert.Equal("Communications Port", p.Description));
            Assert.Equal(ports.Select(n => "COM" + n), ComPortHelper.GetComPortNumbers());
        }

        [Fact]
        public void GetInformationForPortFindsAPortByItsNumber()
        {
            int port = MachinePorts().First();

            Assert.Equal("Communications Port (COM" + port + ")", ComPortHelper.GetInformationForPort(port).FriendlyName);
            // A port number with no matching port gives null, not an exception.
            Assert.Null(ComPortHelper.GetInformationForPort(999));
        }
    }
}
