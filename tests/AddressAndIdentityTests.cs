/*
 * Checks how comms addresses parse, stay in range and sort, and that identity values which count
 * as equal also hash alike, so set lookups find them.
 */
using System.Collections.Generic;
using System.Linq;
using FenveZa.Comms;
using FenveZa.CommsServer;
using Xunit;

namespace FenveZa.CommsServer.Tests
{
    public class AddressAndIdentityTests
    {
        [Fact]
        public void AddressesParseInRangeAndSortByKindPrimaryAndSlot()
        {
            // The text "247.1" parses and prints back unchanged, while 0 and 248 are refused, so
            // 247 lies inside the accepted node range and 248 lies outside it.
            Assert.True(CommsAddress.TryParse("247.1", out var node));
            Assert.Equal("247.1", node.WholeAddressAsString);
            Assert.False(CommsAddress.TryParse("0", out node));
            Assert.False(CommsAddress.TryParse("248", out node));
            // A failed parse leaves the out value null.
            Assert.Null(node);

            // IP addresses before RTU ones, dotted before host names, then by slot.
            var addresses = new List<CommsAddress>
            {
                new CommsAddress(5, 2), CommsAddress.CreateIPAddress("drive-b"), new CommsAddress(5),
                CommsAddress.CreateIPAddress("10.0.0.2"), CommsAddress.CreateIPAddressWithOption("10.0.0.1", 1),
                CommsAddress.CreateIPAddress("drive-a"), CommsAddress.CreateIPAddress("10.0.0.1"),
            };
            // The expected order puts IP addresses before RTU ones, dotted IPs before host names,
            // and an address without a slot before the same one with a slot.
            addresses.Sort();
            Assert.Equal(new[] { "(10.0.0.1)", "(10.0.0.1).1", "(10.0.0.2)", "(drive-a)", "(drive-b)", "5", "5.2" },
                         addresses.Select(a => a.WholeAddressAsString));
            // A positive result means the RTU address sorts after the IP one.
            Assert.Equal(1, new CommsAddress(5).CompareTo(CommsAddress.CreateIPAddress("10.0.0.1")));
        }

        [Fact]
        public void IdentitiesThatAreEqualHashAlike()
        {
            // A parameter id's equality ignores the slot; a protocol's ignores an Ethernet link's serial settings.
            Assert.Contains(new ParameterID(2, 1, 21), new HashSet<ParameterID> { new ParameterID(1, 21) });
            // The protocol is built as RTU on port 3 at 57600 and then switched to Ethernet.
            // HashSet.Contains only finds it if both Equals and GetHashCode ignore those serial
            // settings.
            Protocol ethernet = Protocol.RTUProtocol(3, BaudRate.T_BAUD_RATE.BAUD_57600);
            ethernet.Value = Protocol.T_PROTOCOL.ETHERNET;
            Assert.Contains(ethernet, new HashSet<Protocol> { Protocol.EthernetProtocol() });

            // Only the three-argument form (slot, menu, parameter) is slot specific.
            Assert.True(new ParameterIdentifier(2, 1, 21).SlotSpecific);
            Assert.False(new ParameterIdentifier(1, 21).SlotSpecific);
        }
    }
}
