// Stand-in for the outside COM comms engine (CTCOMMSSERVERLib interop): the network explorer and
// node configuration objects. An adapter is one of this machine's network adapters that is up,
// named by its MAC; the simulated Ethernet network is reachable on each of them. The explorer lists
// the simulated network's Ethernet drives as Nodes and its unconfigured nodes as UnconfiguredNodes;
// node configuration reads and changes a node's IP settings, DHCP and ids, finding it by MAC.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Threading;

namespace CTCOMMSSERVERLib
{
    public interface INodes : IEnumerable
    {
        int Count { get; }
    }

    public interface INode2
    {
        enmNodeTypes Type { get; }
        int Slot { get; }
        object Options { get; }
        string MACAddress { get; }
        string Netmask { get; }
        string Gateway { get; }
        bool DHCPEnabled { get; }
        bool DHCPAquired { get; }
    }

    /// <summary>A node found by the explorer: a drive (slot 0) or one of its option modules.</summary>
    public class Node : INode2
    {
        public string Address { get; internal set; }
        public string IPAddress { get; internal set; }
        public string MACAddress { get; internal set; } = "";
        public enmNodeTypes Type { get; internal set; }
        public int Slot { get; internal set; }
        /// <summary>The option modules (INodes of INode2), one per fitted slot.</summary>
        public object Options { get; internal set; } = new NodeList();
        public string Netmask { get; internal set; } = "";
        public string Gateway { get; internal set; } = "";
        public bool DHCPEnabled { get; internal set; }
        public bool DHCPAquired { get; internal set; }
    }

    public interface IUnconfiguredNode
    {
        string TypeName { get; }
        string Name { get; }
        string IPAddress { get; }
        string Netmask { get; }
        string Gateway { get; }
        bool DHCPEnabled { get; }
        bool DHCPAquired { get; }
        string MACAddress { get; }
        int EthernetGroupID { get; }
        int EthernetNodeID { get; }
        bool SetConfiguration(bool DHCPEnabled, string IPAddress, string Netmask, string Gateway,
                              int EthernetGroupID, int EthernetNodeID, string Username, string Password);
    }

    public interface IUnconfiguredNodes : IEnumerable
    {
        int Count { get; }
    }

    internal class NodeList : List<object>, INodes, IUnconfiguredNodes
    {
    }

    /// <summary>An unconfigured node as the explorer saw it; setting its configuration reaches the node by its MAC.</summary>
    internal sealed class UnconfiguredNode : IUnconfiguredNode
    {
        public string TypeName { get; set; }
        public string Name { get; set; }
        public string IPAddress { get; set; }
        public string Netmask { get; set; }
        public string Gateway { get; set; }
        public bool DHCPEnabled { get; set; }
        public bool DHCPAquired { get; set; }
        public string MACAddress { get; set; }
        public int EthernetGroupID { get; set; }
        public int EthernetNodeID { get; set; }

        public bool SetConfiguration(bool DHCPEnabled, string IPAddress, string Netmask, string Gateway,
                                     int EthernetGroupID, int EthernetNodeID, string Username, string Password)
        {
            EthernetNode node = EthernetNode.Find(MACAddress);
            return node != null && node.Configure(DHCPEnabled, IPAddress, Netmask, Gateway, EthernetGroupID,
                                                  EthernetNodeID, Username, Password);
        }
    }

    public interface INodeConfiguration
    {
        bool GetNodeConfiguration(string AdapterMAC, string NodeMAC, out int ParamsCount,
                                  out bool DHCPEnabled, out bool DHCPAcquired, out string IPAddress,
                                  out string Netmask, out string Gateway, out int GroupID, out int NodeID,
                                  out string GatewayMAC);
    }

    public interface INodeConfiguration2 : INodeConfiguration
    {
        bool ConfigureNodeEx(string AdapterMAC, string NodeMAC, bool EnableDHCP, string IPAddress,
                             string Netmask, string Gateway, int GroupID, int NodeID,
                             string Username, string Password);
    }

    public class NodeConfigurationClass : INodeConfiguration2
    {
        /// <summary>Settings returned: IP, netmask, gateway, DHCP enabled and acquired, group and node id.</summary>
        private const int SettingsCount = 7;

        /// <summary>Reads the IP settings of the node with a MAC, through an adapter; false if either is not found.</summary>
        public bool GetNodeConfiguration(string AdapterMAC, string NodeMAC, out int ParamsCount,
                                         out bool DHCPEnabled, out bool DHCPAcquired, out string IPAddress,
                                         out string Netmask, out string Gateway, out int GroupID, out int NodeID,
                                         out string GatewayMAC)
        {
            EthernetNode node = LocalAdapters.IsUp(AdapterMAC) ? EthernetNode.Find(NodeMAC) : null;
            ParamsCount = node == null ? 0 : SettingsCount;
            DHCPEnabled = node != null && node.DhcpEnabled;
            DHCPAcquired = node != null && node.DhcpAcquired;
            IPAddress = node?.IPAddress;
            Netmask = node?.Netmask;
            Gateway = node?.Gateway;
            GroupID = node?.GroupId ?? 0;
            NodeID = node?.NodeId ?? 0;
            GatewayMAC = node == null ? null : "";                     // no gateway answers on the simulated network
            return node != null;
        }

        /// <summary>Sends IP settings to the node with a MAC, through an adapter; false if not found or refused.</summary>
        public bool ConfigureNodeEx(string AdapterMAC, string NodeMAC, bool EnableDHCP, string IPAddress,
                                    string Netmask, string Gateway, int GroupID, int NodeID,
                                    string Username, string Password)
        {
            EthernetNode node = LocalAdapters.IsUp(AdapterMAC) ? EthernetNode.Find(NodeMAC) : null;
            return node != null && node.Configure(EnableDHCP, IPAddress, Netmask, Gateway, GroupID, NodeID, Username, Password);
        }
    }

    public class CTNetworkExplorerClass
    {
        /// <summary>How long a sweep listens for nodes' answers, unless stopped.</summary>
        private const int ListenMs = 100;

        private readonly object sync = new object();
        private volatile bool stopRequested;

        public enmExplorerOptions ExplorerOptions { get; set; }
        public bool InProgress { get; private set; }
        /// <summary>The drives found by the last sweep (INodes of Node), filled when it ends.</summary>
        public object Nodes { get; private set; } = new NodeList();
        /// <summary>The unconfigured nodes found by the last sweep (IUnconfiguredNodes of IUnconfiguredNode).</summary>
        public object UnconfiguredNodes { get; private set; } = new NodeList();

        /// <summary>
        /// Starts a sweep of the Ethernet network on an adapter; InProgress stays true until it
        /// ends. Only Ethernet is explored.
        /// </summary>
        public enmExplorerStatus ExploreNetwork(string AdapterAddress, bool Rtu, bool Ethernet, bool Modbus,
                                                bool Repeat, string Options)
        {
            lock (sync)
            {
                if (InProgress)
                    return enmExplorerStatus.CT_EXPL_BUSY;
                if (!Ethernet || Rtu || Modbus)
                    return enmExplorerStatus.CT_EXPL_PROT_INVALID;
                if (!LocalAdapters.IsUp(AdapterAddress))
                    return enmExplorerStatus.CT_EXPL_ARGS_INVALID;
                InProgress = true;
                stopRequested = false;
                Nodes = new NodeList();
                UnconfiguredNodes = new NodeList();
            }
            new Thread(Sweep) { IsBackground = true, Name = "Simulated network explorer" }.Start();
            return enmExplorerStatus.CT_EXPL_OK;
        }

        /// <summary>Ends a sweep early; the nodes that answered so far are kept.</summary>
        public void Stop()
        {
            stopRequested = true;
        }

        /// <summary>Asks the node with a MAC or IP address to identify itself; adapter null for any.</summary>
        public void RequestNodeIdentification(string AdapterAddress, string NodeAddress)
        {
            if (AdapterAddress != null && !LocalAdapters.IsUp(AdapterAddress))
                return;
            EthernetNode node = EthernetNode.Find(NodeAddress);
            if (node != null)
                node.Identify();
        }

        private void Sweep()
        {
            var nodes = new NodeList();
            var unconfigured = new NodeList();
            DateTime end = DateTime.UtcNow.AddMilliseconds(ListenMs);
            foreach (EthernetNode found in EthernetNode.All())
            {
                if (stopRequested)
                    break;
                if (found.Drive != null)
                    nodes.Add(found.Describe());
                else
                    unconfigured.Add(found.DescribeUnconfigured());
            }
            while (!stopRequested && DateTime.UtcNow < end)
                Thread.Sleep(10);
            lock (sync)
            {
                Nodes = nodes;
                UnconfiguredNodes = unconfigured;
                InProgress = false;
            }
        }
    }

    /// <summary>This machine's network adapters, named by MAC in any common notation.</summary>
    internal static class LocalAdapters
    {
        public static string Normalise(string mac)
        {
            return mac == null ? "" : mac.Replace(":", "").Replace("-", "").ToUpperInvariant();
        }

        public static bool IsUp(string adapterMac)
        {
            string wanted = Normalise(adapterMac);
            return wanted.Length > 0 && NetworkInterface.GetAllNetworkInterfaces().Any(
                nif => nif.OperationalStatus == OperationalStatus.Up && nif.GetPhysicalAddress().ToString() == wanted);
        }
    }

    /// <summary>A node on the simulated Ethernet network: a drive at its IP address, or an unconfigured node.</summary>
    internal sealed class EthernetNode
    {
        public SimulatedDrive Drive { get; private set; }
        public SimulatedUnconfiguredNode Unconfigured { get; private set; }
        public string IPAddress { get; private set; }

        public string MACAddress { get { return Drive != null ? Drive.MACAddress : Unconfigured.MACAddress; } }
        public string Netmask { get { return Drive != null ? Drive.Netmask : Unconfigured.Netmask; } }
        public string Gateway { get { return Drive != null ? Drive.Gateway : Unconfigured.Gateway; } }
        public bool DhcpEnabled { get { return Drive != null ? Drive.DhcpEnabled : Unconfigured.DHCPEnabled; } }
        public bool DhcpAcquired { get { return Drive != null ? Drive.DhcpAcquired : Unconfigured.DHCPAcquired; } }
        public int GroupId { get { return Drive != null ? Drive.EthernetGroupId : Unconfigured.EthernetGroupID; } }
        public int NodeId { get { return Drive != null ? Drive.EthernetNodeId : Unconfigured.EthernetNodeID; } }

        public static List<EthernetNode> All()
        {
            var all = SimulatedNetwork.EthernetDrives()
                                      .Select(pair => new EthernetNode { Drive = pair.Value, IPAddress = pair.Key }).ToList();
            all.AddRange(SimulatedNetwork.Unconfigured()
                                         .Select(node => new EthernetNode { Unconfigured = node, IPAddress = node.IPAddress }));
            return all;
        }

        /// <summary>The node with a MAC address, or with an IP address; null if none.</summary>
        public static EthernetNode Find(string macOrIp)
        {
            string mac = LocalAdapters.Normalise(macOrIp), ip = Ipv4(macOrIp);
            return All().FirstOrDefault(node => ip != null ? node.IPAddress == ip
                                                           : mac.Length > 0 && LocalAdapters.Normalise(node.MACAddress) == mac);
        }

        public void Identify()
        {
            if (Drive != null)
                Drive.IdentifyRequests++;
            else
                Unconfigured.IdentifyRequests++;
        }

        /// <summary>
        /// Applies IP settings sent with the node's credentials. With DHCP on, the static settings are
        /// the fallback the node uses, as no DHCP server answers on the simulated network.
        /// </summary>
        public bool Configure(bool dhcp, string ipAddress, string netmask, string gateway, int groupId, int nodeId,
                              string username, string password)
        {
            string ip = Ipv4(ipAddress), mask = Ipv4(netmask), gw = Ipv4(gateway);
            string expectedUser = Drive != null ? Drive.Username : Unconfigured.Username;
            string expectedPassword = Drive != null ? Drive.Password : Unconfigured.Password;
            if (ip == null || mask == null || gw == null
                || (username ?? "") != expectedUser || (password ?? "") != expectedPassword)
                return false;
            if (Drive != null)
            {
                if (!SimulatedNetwork.MoveEthernetDrive(Drive, ip))
                    return false;
                Drive.DhcpEnabled = dhcp;
                Drive.DhcpAcquired = false;
                Drive.Netmask = mask;
                Drive.Gateway = gw;
                Drive.EthernetGroupId = groupId;
                Drive.EthernetNodeId = nodeId;
            }
            else
            {
                Unconfigured.DHCPEnabled = dhcp;
                Unconfigured.DHCPAcquired = false;
                Unconfigured.IPAddress = ip;
                Unconfigured.Netmask = mask;
                Unconfigured.Gateway = gw;
                Unconfigured.EthernetGroupID = groupId;
                Unconfigured.EthernetNodeID = nodeId;
            }
            IPAddress = ip;
            return true;
        }

        /// <summary>The drive as the explorer reports it, with its option modules.</summary>
        public Node Describe()
        {
            var options = new NodeList();
            foreach (int slot in Drive.Options.Keys.OrderBy(slot => slot).ToList())
            {
                int moduleId;
                string mac, mask, gw;
                bool dhcp;
                Drive.DescribeOption(slot, out moduleId, out mac, out mask, out gw, out dhcp);
                options.Add(new Node
                {
                    Address = "(" + IPAddress + ")." + slot, IPAddress = IPAddress, Type = (enmNodeTypes)moduleId,
                    Slot = slot, MACAddress = mac, Netmask = mask, Gateway = gw, DHCPEnabled = dhcp
                });
            }
            return new Node
            {
                Address = "(" + IPAddress + ")", IPAddress = IPAddress, MACAddress = MACAddress ?? "", Type = Drive.NodeType,
                Options = options, Netmask = Netmask ?? "", Gateway = Gateway ?? "", DHCPEnabled = DhcpEnabled, DHCPAquired = DhcpAcquired
            };
        }

        public UnconfiguredNode DescribeUnconfigured()
        {
            return new UnconfiguredNode
            {
                TypeName = Unconfigured.TypeName, Name = Unconfigured.Name, IPAddress = IPAddress, Netmask = Netmask,
                Gateway = Gateway, DHCPEnabled = DhcpEnabled, DHCPAquired = DhcpAcquired, MACAddress = MACAddress,
                EthernetGroupID = GroupId, EthernetNodeID = NodeId
            };
        }

        /// <summary>An IPv4 address in dotted form, or null if the text is not one.</summary>
        private static string Ipv4(string text)
        {
            System.Net.IPAddress ip;
            return text != null && System.Net.IPAddress.TryParse(text, out ip) && ip.AddressFamily == AddressFamily.InterNetwork
                && text.Trim().Split('.').Length == 4 ? ip.ToString() : null;
        }
    }
}
