/*
 * Runs NetworkExplorer sweeps over simulated drives and unconfigured nodes, on serial (RTU) ports,
 * on this machine's Ethernet adapters or on both, and checks the nodes it lists and the events it
 * raises. Tests that place simulated nodes in the shared SimulatedNetwork remove them in a finally
 * block, so a failing assertion doesn't leave them behind for other tests. A Sweep attaches
 * handlers to an explorer created under InlineContext and calls Go under it as well. It then
 * blocks until NodeDiscoveryComplete, so every assertion after Run sees the finished sweep. The
 * last two tests call the explorer's identify requests and NetworkInterfaceData directly.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Threading;
using CTCOMMSSERVERLib;
using FenveZa.CommsServer;
using FenveZa.CommsServer.Utils;
using Xunit;

namespace FenveZa.CommsServer.Tests
{
    public class NetworkExplorerTests
    {
        /// <summary>An explorer run to its end, with the events it raised.</summary>
        private sealed class Sweep
        {
            /// <summary>
            /// Created under InlineContext, so the explorer captures that context instead of
            /// xunit's: its events run on the thread that raises them, and xunit doesn't wait for
            /// the operation the explorer never completes.
            /// </summary>
            public readonly NetworkExplorer Explorer = InlineContext.Run(() => new NetworkExplorer());
            /// <summary>
            /// Concurrent queues, because the handlers run on whatever thread raises each event
            /// while the test thread reads the queues afterwards.
            /// </summary>
            public readonly ConcurrentQueue<DiscoveredNode> Discovered = new ConcurrentQueue<DiscoveredNode>();
            public readonly ConcurrentQueue<LookingForNodeEventArgs> LookedFor = new ConcurrentQueue<LookingForNodeEventArgs>();
            public readonly ConcurrentQueue<NetworkInterface> LookedOn = new ConcurrentQueue<NetworkInterface>();
            /// <summary>
            /// Set by NodeDiscoveryComplete; Run blocks on it, so the queues and the explorer's
            /// lists are read only after the sweep ends.
            /// </summary>
            private readonly ManualResetEventSlim complete = new ManualResetEventSlim();

            /// <summary>
            /// The optional callback runs inside every LookingForNode handler, after the event is
            /// queued, and is given the explorer; the stop test uses it to call Stop from within
            /// the sweep.
            /// </summary>
            public Sweep(Action<NetworkExplorer> onLookingForNode = null)
            {
                Explorer.NodeDiscovered += (s, e) => Discovered.Enqueue(e.Node);
                Explorer.LookingForNode += (s, e) => { LookedFor.Enqueue(e); onLookingForNode?.Invoke(Explorer); };
                Explorer.LookingOnNetwork += (s, e) => LookedOn.Enqueue(e.NetworkInterface);
                Explorer.NodeDiscoveryComplete += s => complete.Set();
            }

            public Sweep Run(NetworkExplorerArguments arguments)
            {
                // Go is also called under InlineContext; the lambda returns 0 only because Run
                // takes a Func<T>.
                InlineContext.Run(() => { Explorer.Go(arguments); return 0; });
                // If the sweep doesn't complete within 60 seconds the test fails instead of
                // hanging, so a Stop must still end in this event.
                Assert.True(complete.Wait(TimeSpan.FromSeconds(60)), "NodeDiscoveryComplete");
                return this;
            }

            public DiscoveredDrive Drive(string serialNumber)
            {
                // Single fails if no listed drive, or more than one, has this serial, so it also
                // checks that a drive found twice is listed once.
                return Explorer.DiscoveredNodes.OfType<DiscoveredDrive>().Single(d => d.SerialNumber == serialNumber);
            }
        }

        /// <summary>
        /// Builds a simulated drive whose name is padded with spaces, which the explorer reports
        /// trimmed, and whose option modules sit in slots 1 and 3 as AssertOptions expects; mac
        /// stays null for drives reached only by serial link.
        /// </summary>
        private static SimulatedDrive Drive(string serialNumber, string mac = null)
        {
            var drive = new SimulatedDrive { SerialNumber = serialNumber, DeviceName = "  Pump " + serialNumber + " ",
                                             ProductType = 12, Derivative = 3, MACAddress = mac };
            // The slot 1 module carries Ethernet interface settings, and the final true reads back
            // as DhcpEnabled; the module in slot 3 gets no interface settings.
            return drive.FitEthernetOption(1, 433, "127.0.0.71", "255.255.255.0", "127.0.0.1", "02:00:00:00:00:47", true)
                        .FitOption(3, 410);
        }

        /// <summary>
        /// Builds RTU arguments for node numbers from..to. ComPorts is set only when ports are
        /// given; left unset, the explorer searches every port ComPortHelper reports, as the
        /// no-ports test shows. For example, Rtu(1, 2, 7) looks for nodes 1 and 2 on port 7.
        /// </summary>
        private static NetworkExplorerArguments Rtu(int from, int to, params int[] comPorts)
        {
            var rtu = new NetworkExplorerRTUArguments { FromRTUNode = from, ToRTUNode = to };
            if (comPorts.Length > 0)
                rtu.ComPorts = comPorts.Select(p => new COMPort { PortNumber = p }).ToList();
            return new NetworkExplorerArguments(rtu);
        }

        /// <summary>The option modules found: slot 1 an Ethernet module with its interface settings, slot 3 another.</summary>
        private static void AssertOptions(DiscoveredDrive drive)
        {
            // The slot numbers are ordered before comparing, so the explorer may list the modules
            // in any order.
            Assert.Equal(new[] { 1, 3 }, drive.OptionModules.Cast<DiscoveredOption>().Select(o => o.SlotID).OrderBy(s => s));
            var ethernet = drive.OptionModules.Cast<DiscoveredOption>().Single(o => o.SlotID == 1);
            Assert.Equal(433, ethernet.OptionID);
            // An IP address appears in parentheses in WholeAddressAsString, as in the Ethernet
            // checks below.
            Assert.Equal("(127.0.0.71)", ethernet.InterfaceAddress.WholeAddressAsString);
            Assert.Equal("02:00:00:00:00:47", ethernet.InterfaceAddress.MACAddress);
            Assert.Equal("255.255.255.0", ethernet.InterfaceAddress.Netmask);
            Assert.Equal("127.0.0.1", ethernet.InterfaceAddress.Gateway);
            Assert.True(ethernet.InterfaceAddress.DhcpEnabled);
            var other = drive.OptionModules.Cast<DiscoveredOption>().Single(o => o.SlotID == 3);
            Assert.Equal(410, other.OptionID);
            Assert.Null(other.InterfaceAddress);
        }

        [Fact]
        public void RtuSweepFindsTheDrivesThatAnswerOnTheGivenPort()
        {
            SimulatedDrive drive = Drive("7001");
            // Serial port 7, node 1: the sweep's node range must include 1, and its port list must
            // include 7.
            SimulatedNetwork.AddRtuDrive(7, 1, drive);
            try
            {
                Sweep sweep = new Sweep().Run(Rtu(1, 2, 7));

                // Exactly one NodeDiscovered event was raised, and its node is the same object
                // held in DiscoveredNodes.
                DiscoveredDrive found = Assert.IsType<DiscoveredDrive>(Assert.Single(sweep.Discovered));
                Assert.Same(found, Assert.Single(sweep.Explorer.DiscoveredNodes));
                Assert.Equal("7001", found.SerialNumber);
                Assert.Equal("Pump 7001", found.DriveName);
                Assert.Equal(12, found.DriveType);
                Assert.Equal(3, found.Derivative);
                // An RTU address reads as the node number followed by .0, so node 1 gives 1.0, as
                // the LookedFor check below also shows for node 2.
                Assert.Equal("1.0", found.Address.WholeAddressAsString);
                Assert.Equal(7, found.Protocol.ComPort);
                Assert.Equal(BaudRate.T_BAUD_RATE.BAUD_19200, found.Protocol.BaudRate);
                AssertOptions(found);
                // Node 2 is looked for but doesn't answer its identify, so it isn't listed.
                Assert.Equal(new[] { "1.0", "2.0" }, sweep.LookedFor.Select(e => e.Address.WholeAddressAsString));
                // Running is already false once NodeDiscoveryComplete has fired.
                Assert.False(sweep.Explorer.Running);
            }
            finally
            {
                SimulatedNetwork.Remove(drive);
            }
        }

        [Fact]
        public void RtuSweepWithNoPortsGivenSearchesEveryPortOfThisMachine()
        {
            // The test needs this machine to have at least one serial port. The drive goes on the
            // last one, so the sweep must reach the end of the list to find it.
            List<int> ports = ComPortHelper.GetPorts().Select(p => p.PortNumber).ToList();
            Assert.NotEmpty(ports);
            SimulatedDrive drive = Drive("7002");
            SimulatedNetwork.AddRtuDrive(ports.Last(), 1, drive);
            try
            {
                Sweep sweep = new Sweep().Run(Rtu(1, 1));

                // Distinct keeps first-seen order, so this checks that every port is searched, in
                // the order GetPorts gives them.
                Assert.Equal(ports, sweep.LookedFor.Select(e => e.Protocol.ComPort).Distinct());
                Assert.Equal(ports.Last(), sweep.Drive("7002").Protocol.ComPort);
            }
            finally
            {
                SimulatedNetwork.Remove(drive);
            }
        }

        [Fact]
        public void EthernetSweepFindsDrivesAndUnconfiguredNodesOnTheAdaptersThatAreUp()
        {
            SimulatedDrive drive = Drive("7003", "02:00:00:00:00:46");
            var unconfigured = new SimulatedUnconfiguredNode { TypeName = "Ethernet module", Name = "Spare", IPAddress = "127.0.0.72",
                                                               Netmask = "255.0.0.0", MACAddress = "02:00:00:00:00:48" };
            SimulatedNetwork.AddEthernetDrive("127.0.0.70", drive);
            SimulatedNetwork.AddUnconfiguredNode(unconfigured);
            try
            {
                // Both links, with no serial arguments: only Ethernet is swept.
                var arguments = new NetworkExplorerArguments(NetworkExplorerArguments.T_EXPLORE.ALL, null, new NetworkExplorerEthernetArguments());
                Sweep sweep = new Sweep().Run(arguments);

                // The adapters swept are exactly the default list of a fresh
                // NetworkExplorerEthernetArguments, in the same order, with one LookingOnNetwork
                // event for each.
                Assert.Equal(arguments.EthernetArguments.NetworkInterfaces, sweep.LookedOn);
                DiscoveredDrive found = sweep.Drive("7003");
                Assert.Contains(found, sweep.Discovered);
                Assert.Equal(Protocol.T_PROTOCOL.ETHERNET, found.Protocol.Value);
                Assert.Equal("(127.0.0.70)", found.Address.WholeAddressAsString);
                Assert.Equal("Pump 7003", found.DriveName);
                Assert.Equal(12, found.DriveType);
                AssertOptions(found);
                // Unconfigured nodes are listed apart from DiscoveredNodes, in
                // DiscoveredUnconfiguredNodes, and found by name.
                DiscoveredUnconfiguredNode spare = sweep.Explorer.DiscoveredUnconfiguredNodes.Single(n => n.Name == "Spare");
                Assert.Equal("Ethernet module", spare.TypeName);
                Assert.Equal("(127.0.0.72)", spare.Address.WholeAddressAsString);
                Assert.Equal("02:00:00:00:00:48", spare.Address.MACAddress);
                Assert.Equal("255.0.0.0", spare.Address.Netmask);
                // Found off this machine's subnets, through the adapter it was swept on.
                Assert.Contains(spare.InterfaceAddress.IpAddress, arguments.EthernetArguments.NetworkInterfaces.Select(n => new NetworkInterfaceData(n).IpAddress));
            }
            finally
            {
                SimulatedNetwork.Remove(drive);
                SimulatedNetwork.Remove(unconfigured);
            }
        }

        [Fact]
        public void DriveFoundOnBothLinksIsListedOnceByItsEthernetEntry()
        {
            SimulatedDrive drive = Drive("7004", "02:00:00:00:00:49");
            SimulatedNetwork.AddRtuDrive(8, 1, drive);
            // The same simulated drive, with one MAC, answers as node 1 on serial port 8 and at an
            // Ethernet address.
            SimulatedNetwork.AddEthernetDrive("127.0.0.73", drive);
            try
            {
                var arguments = new NetworkExplorerArguments(NetworkExplorerArguments.T_EXPLORE.ALL,
                                                             Rtu(1, 1, 8).RTUArguments, new NetworkExplorerEthernetArguments());
                Sweep sweep = new Sweep().Run(arguments);

                // NodeDiscovered fires once per link, so twice, yet Drive below finds a single
                // listed entry, and that entry carries the Ethernet address.
                Assert.Equal(2, sweep.Discovered.Count(n => ((DiscoveredDrive)n).SerialNumber == "7004"));
                Assert.Equal("(127.0.0.73)", sweep.Drive("7004").Address.WholeAddressAsString);
            }
            finally
            {
                SimulatedNetwork.Remove(drive);
            }
        }

        [Fact]
        public void StopDuringASweepEndsItWithNodeDiscoveryComplete()
        {
            // Nodes 1..10 at four baud rates, none answering: 40 probes of 500 ms unless stopped.
            Sweep sweep = new Sweep(explorer => explorer.Stop()).Run(Rtu(1, 10, 9));

            // Calling Stop from the first LookingForNode handler prevents any further probe, and
            // the sweep still completes.
            Assert.Single(sweep.LookedFor);
            Assert.False(sweep.Explorer.Running);
            Assert.Empty(sweep.Explorer.DiscoveredNodes);
        }

        [Fact]
        public void NodeIdentifyRequestReachesTheNodeByMacAndByIp()
        {
            SimulatedDrive drive = Drive("7005", "02:00:00:00:00:4A");
            SimulatedNetwork.AddEthernetDrive("127.0.0.74", drive);
            try
            {
                NetworkExplorer explorer = InlineContext.Run(() => new NetworkExplorer());
                // The request is sent by MAC alone; the simulated drive counts every identify
                // request it receives.
                explorer.NodeIdentifyRequest(PhysicalAddress.Parse("02-00-00-00-00-4A"));
                Assert.Equal(1, drive.IdentifyRequests);
                // The physical address of the first default adapter selects the adapter the
                // IP-addressed request goes out on.
                PhysicalAddress adapter = new NetworkExplorerEthernetArguments().NetworkInterfaces.First().GetPhysicalAddress();
                explorer.NodeIdentifyRequest(IPAddress.Parse("127.0.0.74"), adapter);
                Assert.Equal(2, drive.IdentifyRequests);
            }
            finally
            {
                SimulatedNetwork.Remove(drive);
            }
        }

        [Fact]
        public void NetworkInterfaceDataDescribesAnAdapterOfThisMachine()
        {
            NetworkInterface adapter = new NetworkExplorerEthernetArguments().NetworkInterfaces.First();
            // The test needs the first adapter to have an IPv4 address; the first such address is
            // the one NetworkInterfaceData is compared against.
            UnicastIPAddressInformation v4 = adapter.GetIPProperties().UnicastAddresses
                                                    .First(a => a.Address.AddressFamily == AddressFamily.InterNetwork);
            var data = new NetworkInterfaceData(adapter);

            Assert.Equal(v4.Address, data.IpAddress);
            Assert.Equal(v4.IPv4Mask, data.Netmask);
            Assert.Equal(v4.IPv4Mask.GetAddressBytes().Sum(b => Convert.ToString(b, 2).Count(c => c == '1')), data.NetmaskBits);
            Assert.Equal(new IPAddress(v4.Address.GetAddressBytes().Zip(v4.IPv4Mask.GetAddressBytes(), (a, m) => (byte)(a & m)).ToArray()),
                         data.NetworkAddress);
            Assert.True(data.IsOnSameSubnet(data.HighestUsableNetworkAddress));
            Assert.False(data.IsOnSameSubnet(IPAddress.Parse("127.0.0.75")));
            // Takes whichever of the lowest and highest usable addresses is neither the adapter's
            // own address nor its gateway; First throws if both of them are.
            IPAddress host = new[] { data.LowestUsableNetworkAddress, data.HighestUsableNetworkAddress }
                             .First(a => !a.Equals(data.IpAddress) && !a.Equals(data.Gateway));
            Assert.True(data.IsValidForSubnet(host));
            // The adapter's own address and the subnet's broadcast address are both rejected as
            // host addresses.
            Assert.False(data.IsValidForSubnet(data.IpAddress));
            Assert.False(data.IsValidForSubnet(data.NetworkBroadcastAddress));
        }
    }
}
