    /*
     * Bundles the settings for a network exploration: which protocol to scan and the argument set
     * for each protocol. The default constructor selects ALL and builds both argument sets, while
     * each single-argument constructor picks one protocol and leaves the other argument object
     * null, so callers should check OnProtocol before reading RTUArguments or EthernetArguments.
     * The Ethernet arguments default to every interface that is up and of Ethernet, Gigabit
     * Ethernet or Wi-Fi type, and the RTU arguments default to nodes 1 through 5.
     */
    using System.Collections.Generic;
    using System.Net.NetworkInformation;
    using System.Windows.Forms;
    using FenveZa.CommsServer.Utils;

namespace FenveZa.CommsServer
{
    public class NetworkExplorerArguments
    {
        public NetworkExplorerArguments()
        {
            OnProtocol = T_EXPLORE.ALL;
            RTUArguments = new NetworkExplorerRTUArguments();
            EthernetArguments = new NetworkExplorerEthernetArguments();
        }

        public NetworkExplorerArguments(NetworkExplorerRTUArguments rtuArguments)
        {
            OnProtocol = T_EXPLORE.RTU;
            RTUArguments = rtuArguments;
        }

        public NetworkExplorerArguments(NetworkExplorerEthernetArguments ethernetArguments)
        {
            OnProtocol = T_EXPLORE.ETHERNET;
            EthernetArguments = ethernetArguments;
        }

        /// <summary>
        /// Nothing here checks that the supplied argument objects match onProtocol, and either may
        /// be null.
        /// </summary>
        public NetworkExplorerArguments(T_EXPLORE onProtocol, NetworkExplorerRTUArguments rtuArguments, NetworkExplorerEthernetArguments ethernetArguments)
        {
            OnProtocol = onProtocol;
            RTUArguments = rtuArguments;
            EthernetArguments = ethernetArguments;
        }

        public T_EXPLORE OnProtocol { get; set; }
        public NetworkExplorerRTUArguments RTUArguments { get; set; }
        public NetworkExplorerEthernetArguments EthernetArguments { get; set; }

        public enum T_EXPLORE
        {
            RTU,
            ETHERNET,
            ALL
        }
    }

    public class NetworkExplorerEthernetArguments
    {
        public List<NetworkInterface> NetworkInterfaces { get; set; }

        public NetworkExplorerEthernetArguments()
        {
            NetworkInterfaces = new List<NetworkInterface>();
            // Populate the list with all the suitable network interfaces
            NetworkInterface[] networkInterfaces = NetworkInterface.GetAllNetworkInterfaces();
            // The status and type are read once, at construction, so the list does not follow
            // later interface changes.
            foreach(NetworkInterface iface in networkInterfaces)
            {
                if(iface.OperationalStatus == OperationalStatus.Up)
                {
                    if(iface.NetworkInterfaceType == NetworkInterfaceType.Ethernet ||
                        iface.NetworkInterfaceType == NetworkInterfaceType.GigabitEthernet ||
                        iface.NetworkInterfaceType == NetworkInterfaceType.Wireless80211)
                    {
                        // interface is suitable for node - add it to the list
                        NetworkInterfaces.Add(iface);
                    }
                }
            }
        }

        /// <summary>
        /// Wraps exactly one interface without checking its status or type; a null argument gives a
        /// one-element list holding null.
        /// </summary>
        public NetworkExplorerEthernetArguments(NetworkInterface networkInterface)
        {
            NetworkInterfaces = new List<NetworkInterface>(1);
            NetworkInterfaces.Add(networkInterface);
        }
    }

    public class NetworkExplorerRTUArguments
    {
        public int FromRTUNode { get; set; }
        public int ToRTUNode { get; set; }
        /// <summary>
        /// No constructor sets ComPorts, so it stays null until a caller assigns it.
        /// </summary>
        public List<COMPort> ComPorts { get; set; }

        public NetworkExplorerRTUArguments()
        {
            // Nothing here checks that FromRTUNode is not greater than ToRTUNode.
            FromRTUNode = 1;
            ToRTUNode = 5;
        }
    }
}
