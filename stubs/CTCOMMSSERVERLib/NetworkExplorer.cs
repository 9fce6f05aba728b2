// Stand-in for the outside COM comms engine (CTCOMMSSERVERLib interop): the network explorer
// and node configuration objects.
using System.Collections;
using System.Collections.Generic;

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

    public class Node : INode2
    {
        public string Address { get; set; }
        public string IPAddress { get; set; }
        public string MACAddress { get; set; }
        public enmNodeTypes Type { get; set; }
        public int Slot { get; set; }
        public object Options { get; set; }
        public string Netmask { get; set; }
        public string Gateway { get; set; }
        public bool DHCPEnabled { get; set; }
        public bool DHCPAquired { get; set; }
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
        public bool GetNodeConfiguration(string AdapterMAC, string NodeMAC, out int ParamsCount,
                                         out bool DHCPEnabled, out bool DHCPAcquired, out string IPAddress,
                                         out string Netmask, out string Gateway, out int GroupID, out int NodeID,
                                         out string GatewayMAC)
        {
            ParamsCount = 0;
            DHCPEnabled = DHCPAcquired = false;
            IPAddress = Netmask = Gateway = GatewayMAC = null;
            GroupID = NodeID = 0;
            return false;
        }

        public bool ConfigureNodeEx(string AdapterMAC, string NodeMAC, bool EnableDHCP, string IPAddress,
                                    string Netmask, string Gateway, int GroupID, int NodeID,
                                    string Username, string Password)
        {
            return false;
        }
    }

    public class CTNetworkExplorerClass
    {
        public enmExplorerOptions ExplorerOptions { get; set; }
        public bool InProgress { get; private set; }
        public object Nodes { get; private set; } = new NodeList();
        public object UnconfiguredNodes { get; private set; } = new NodeList();

        public enmExplorerStatus ExploreNetwork(string AdapterAddress, bool Rtu, bool Ethernet, bool Modbus,
                                                bool Repeat, string Options)
        {
            Nodes = new NodeList();
            UnconfiguredNodes = new NodeList();
            return enmExplorerStatus.CT_EXPL_OK;
        }

        public void Stop()
        {
            InProgress = false;
        }

        public void RequestNodeIdentification(string AdapterAddress, string NodeAddress)
        {
        }
    }
}
