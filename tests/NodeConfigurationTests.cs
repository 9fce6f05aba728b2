/*
 * Sets the IP settings of simulated Ethernet nodes found by MAC address through NodeConfiguration
 * and reads them back. The tests also check that the new address takes effect, that a node with
 * credentials needs them, and which exception each bad input raises. Read collects
 * GetNodeConfiguration's seven out values in a Settings object. Drive places a node with the MAC
 * held in Mac, so Read(Mac) reaches it. Null for the adapters reaches the node through this
 * machine's adapters, while an empty array raises NoNetworkException.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Threading;
using CTCOMMSSERVERLib;
using FenveZa.CommsServer;
using Xunit;

namespace FenveZa.CommsServer.Tests
{
    public class NodeConfigurationTests
    {
        /// <summary>
        /// Matches the MAC string Drive gives its simulated drive, written with dashes for
        /// PhysicalAddress.Parse.
        /// </summary>
        private static readonly PhysicalAddress Mac = PhysicalAddress.Parse("02-00-00-00-00-50");

        /// <summary>
        /// Public fields rather than properties, so Read can pass them as out arguments.
        /// </summary>
        private sealed class Settings
        {
            public bool DhcpEnabled, DhcpAcquired;
            public IPAddress Ip, Netmask, Gateway;
            public int GroupId, NodeId;
        }

        private static Settings Read(PhysicalAddress mac)
        {
            var s = new Settings();
            // Passes null adapters, as the other successful calls do; a null mac throws
            // ArgumentNullException, as the error test checks.
            new NodeConfiguration().GetNodeConfiguration(null, mac, out s.DhcpEnabled, out s.DhcpAcquired, out s.Ip,
                                                         out s.Netmask, out s.Gateway, out s.GroupId, out s.NodeId);
            return s;
        }

        /// <summary>
        /// Username and password are empty by default, which lets ConfigureNode succeed without
        /// credentials.
        /// </summary>
        private static SimulatedDrive Drive(string ip, string username = "", string password = "")
        {
            var drive = new SimulatedDrive { SerialNumber = "8001", MACAddress = "02:00:00:00:00:50", Username = username, Password = password };
            SimulatedNetwork.AddEthernetDrive(ip, drive);
            return drive;
        }

        [Fact]
        public void ConfigureNodeSetsTheSettingsThatGetNodeConfigurationReadsBack()
        {
            SimulatedDrive drive = Drive("127.0.0.80");
            try
            {
                // DHCP off, then IP, netmask and gateway, then 3 and 4, which read back as GroupId
                // and NodeId.
                new NodeConfiguration().ConfigureNode(null, Mac, false, IPAddress.Parse("127.0.0.81"),
                                                      IPAddress.Parse("255.255.0.0"), IPAddress.Parse("127.0.0.1"), 3, 4);

                Settings s = Read(Mac);
                Assert.Equal(IPAddress.Parse("127.0.0.81"), s.Ip);
                Assert.Equal(IPAddress.Parse("255.255.0.0"), s.Netmask);
                Assert.Equal(IPAddress.Parse("127.0.0.1"), s.Gateway);
                Assert.False(s.DhcpEnabled);
                Assert.Equal(3, s.GroupId);
                Assert.Equal(4, s.NodeId);
                // The drive now answers at its new address.
                using (var user = new BlockingCommsUser())
                {
                    // Identifying the drive at its new address shows that it actually moved, not
                    // only that its stored settings changed.
                    Assert.Equal(T_STATUS.OK, user.Go(Protocol.EthernetProtocol()));
                    Assert.Equal(T_RESPONSE_STATUS.OK, user.Identify(CommsAddress.CreateIPAddress("127.0.0.81"),
                        new ECMPIdentifyRequest(new[] { T_IDENTIFY_ATTRIBUTE.SERIAL_NUMBER }), out ECMPIdentifyResponse identity));
                    Assert.Equal("8001", identity.AttributeData);
                }
            }
            finally
            {
                SimulatedNetwork.Remove(drive);
            }
        }

        [Fact]
        public void ConfigureNodeWithCredentialsNeedsTheNodesOwn()
        {
            SimulatedDrive drive = Drive("127.0.0.82", "admin", "secret");
            try
            {
                var configuration = new NodeConfiguration();
                // Without the node's credentials the call throws, and the address read back is
                // still the old one.
                Assert.Throws<NodeConfigurationException>(() => configuration.ConfigureNode(null, Mac, false,
                    IPAddress.Parse("127.0.0.83"), IPAddress.Parse("255.0.0.0"), IPAddress.Parse("127.0.0.1")));
                Assert.Equal(IPAddress.Parse("127.0.0.82"), Read(Mac).Ip);

                // The overload with the username and password succeeds; DHCP is turned on, yet the
                // given IP is what reads back.
                configuration.ConfigureNode(null, Mac, "admin", "secret", true, IPAddress.Parse("127.0.0.83"),
                                            IPAddress.Parse("255.0.0.0"), IPAddress.Parse("127.0.0.1"));
                Settings s = Read(Mac);
                Assert.True(s.DhcpEnabled);
                Assert.Equal(IPAddress.Parse("127.0.0.83"), s.Ip);
            }
            finally
            {
                SimulatedNetwork.Remove(drive);
            }
        }

        [Fact]
        public void NodeConfigurationRaisesItsErrorsOnTheInputThatCausesThem()
        {
            var configuration = new NodeConfiguration();
            IPAddress ip = IPAddress.Parse("127.0.0.84"), mask = IPAddress.Parse("255.0.0.0");
            // A null MAC, then a null netmask, each raise ArgumentNullException instead of the
            // lookup failure that the last two lines show for this MAC.
            Assert.Throws<ArgumentNullException>(() => configuration.ConfigureNode(null, null, false, ip, mask, ip));
            Assert.Throws<ArgumentNullException>(() => configuration.ConfigureNode(null, Mac, false, ip, null, ip));
            Assert.Throws<ArgumentNullException>(() => Read(null));
            // No adapter that is up to reach the node through.
            Assert.Throws<NoNetworkException>(() => configuration.ConfigureNode(new NetworkInterface[0], Mac, false, ip, mask, ip));
            Assert.Throws<NoNetworkException>(() => configuration.GetNodeConfiguration(new NetworkInterface[0], Mac,
                out bool _, out bool _, out IPAddress _, out IPAddress _, out IPAddress _, out int _, out int _));
            // No node with that MAC on the network.
            Assert.Throws<NodeConfigurationException>(() => configuration.ConfigureNode(null, Mac, false, ip, mask, ip));
            Assert.Throws<NodeConfigurationException>(() => Read(Mac));
        }

        [Fact]
        public void UnconfiguredNodeIsSetWithItsNewSettings()
        {
            var node = new SimulatedUnconfiguredNode { TypeName = "Ethernet module", Name = "New", IPAddress = "127.0.0.85",
                                                       MACAddress = "02:00:00:00:00:55" };
            SimulatedNetwork.AddUnconfiguredNode(node);
            try
            {
                // Created and run with no synchronization context, so xunit's context doesn't wait
                // for the explorer's operation, which is never completed.
                var explorer = NoContext.Run(() => new NetworkExplorer());
                var complete = new ManualResetEventSlim();
                explorer.NodeDiscoveryComplete += s => complete.Set();
                NoContext.Run(() => { explorer.Go(new NetworkExplorerArguments(new NetworkExplorerEthernetArguments())); return 0; });
                // The 30-second limit makes a sweep that never completes fail the test instead of
                // hanging it.
                Assert.True(complete.Wait(TimeSpan.FromSeconds(30)));
                DiscoveredUnconfiguredNode found = explorer.DiscoveredUnconfiguredNodes.Single(n => n.Name == "New");

                CommsAddress address = CommsAddress.CreateIPAddress("127.0.0.86");
                address.Netmask = "255.255.255.0";
                address.Gateway = "127.0.0.1";
                // Set applies the address, netmask and gateway assigned here, is called with two
                // empty strings, and must return true.
                found.Address = address;
                Assert.True(found.Set("", ""));

                // Reads back by the unconfigured node's own MAC, not by the Mac field.
                Settings s = Read(PhysicalAddress.Parse("02-00-00-00-00-55"));
                Assert.Equal(IPAddress.Parse("127.0.0.86"), s.Ip);
                Assert.Equal(IPAddress.Parse("255.255.255.0"), s.Netmask);
                Assert.Equal(IPAddress.Parse("127.0.0.1"), s.Gateway);
            }
            finally
            {
                SimulatedNetwork.Remove(node);
            }
        }
    }
}
