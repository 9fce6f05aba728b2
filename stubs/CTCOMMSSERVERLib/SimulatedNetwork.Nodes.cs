// Stand-in for the devices at the far end of the outside COM comms engine: the simulated Ethernet
// network as the network explorer and node configuration reach it. Besides the drives it holds
// unconfigured nodes (Ethernet devices awaiting their IP settings), and it moves a drive to the new
// IP address that node configuration gives it.
using System.Collections.Generic;
using System.Linq;

namespace CTCOMMSSERVERLib
{
    /// <summary>An Ethernet device on the simulated network that awaits its IP settings.</summary>
    public sealed class SimulatedUnconfiguredNode
    {
        public string TypeName { get; set; }
        public string Name { get; set; }
        public string IPAddress { get; set; } = "0.0.0.0";
        public string Netmask { get; set; } = "0.0.0.0";
        public string Gateway { get; set; } = "0.0.0.0";
        public bool DHCPEnabled { get; set; }
        public bool DHCPAcquired { get; set; }
        public string MACAddress { get; set; }
        public int EthernetGroupID { get; set; }
        public int EthernetNodeID { get; set; }
        /// <summary>The credentials a configuration must carry; blank by default.</summary>
        public string Username { get; set; } = "";
        public string Password { get; set; } = "";
        /// <summary>How often the node was asked to identify itself.</summary>
        public int IdentifyRequests { get; internal set; }
    }

    public static partial class SimulatedNetwork
    {
        private static readonly List<SimulatedUnconfiguredNode> UnconfiguredNodes = new List<SimulatedUnconfiguredNode>();

        /// <summary>Puts an unconfigured node on the Ethernet network.</summary>
        public static void AddUnconfiguredNode(SimulatedUnconfiguredNode node)
        {
            lock (Drives)
            {
                if (!UnconfiguredNodes.Contains(node))
                    UnconfiguredNodes.Add(node);
            }
        }

        /// <summary>Takes an unconfigured node off the network.</summary>
        public static void Remove(SimulatedUnconfiguredNode node)
        {
            lock (Drives)
                UnconfiguredNodes.Remove(node);
        }

        internal static List<SimulatedUnconfiguredNode> Unconfigured()
        {
            lock (Drives)
                return new List<SimulatedUnconfiguredNode>(UnconfiguredNodes);
        }

        /// <summary>
        /// Moves a drive's Ethernet address to a new IP (its RTU places stay); false when another
        /// drive already has that address.
        /// </summary>
        internal static bool MoveEthernetDrive(SimulatedDrive drive, string newIpAddress)
        {
            lock (Drives)
            {
                SimulatedDrive there;
                if (Drives.TryGetValue("ip:" + newIpAddress, out there))
                    return there == drive;
                foreach (string key in Drives.Keys.Where(k => k.StartsWith("ip:") && Drives[k] == drive).ToList())
                    Drives.Remove(key);
                Drives["ip:" + newIpAddress] = drive;
                return true;
            }
        }
    }
}
