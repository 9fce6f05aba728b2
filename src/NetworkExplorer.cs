using System;
using System.Collections.Generic;
using System.Net.NetworkInformation;

namespace FenveZa.CommsServer
{
    public partial class NetworkExplorer : IDisposable
    {
        /// <summary>
        /// Option module ids treated as Ethernet interfaces by IsEthernetNode.
        /// </summary>
        private const int TargetIdFFEthernet = 430;
        private const int TargetIdMCi210 = 310;
        private const int TargetIdSiEthernet = 433;
        /// <summary>
        /// Unconfigured nodes reporting this name are skipped during the Ethernet sweep.
        /// </summary>
        private const string SMEthernetName = "SM-Ethernet";

        /// <summary>
        /// Handles the NodeDiscovered event
        /// </summary>
        public delegate void NodeDiscoveredHandler(object sender, NodeDiscoveredEventArgs Args);

        /// <summary>
        /// Handles the LookingForNode event
        /// </summary>
        public delegate void LookingForNodeHandler(object sender, LookingForNodeEventArgs Args);

        /// <summary>
        /// Handles the NodeDiscoveryComplete event
        /// </summary>
        public delegate void NodeDiscoveryCompleteHandler(object sender);

        /// <summary>
        /// Handles the LookingOnNetworkHandler event
        /// </summary>
        public delegate void LookingOnNetworkHandler(object sender, LookingOnNetworkEventArgs args);

        /// <summary>
        /// Calls when during an explore of the network a drive has been dicovered
        /// </summary>
        public event NodeDiscoveredHandler NodeDiscovered;
        /// <summary>
        /// Calls as a discovery test is made
        /// </summary>
        public event LookingForNodeHandler LookingForNode;
        /// <summary>
        /// Calls to indicate that a discovery sweep has completed
        /// </summary>
        public event NodeDiscoveryCompleteHandler NodeDiscoveryComplete;
        /// <summary>
        /// Called to indicate that a particular adaptor is being searched
        /// </summary>
        public event LookingOnNetworkHandler LookingOnNetwork;

        /// <summary>
        /// NetworkExplorerArguments used in this instance of NetworkExplorer
        /// </summary>
        private NetworkExplorerArguments _arguments = new NetworkExplorerArguments();

        /// <summary>
        /// Go clears both lists under the _drives lock, and the worker fills them.
        /// </summary>
        private List<DiscoveredNode> _drives = new List<DiscoveredNode>();
        private List<DiscoveredUnconfiguredNode> _unconfiguredNodes = new List<DiscoveredUnconfiguredNode>();

        /// <summary>
        /// The number nodes that have been discovered
        /// </summary>
        public int NumberOfNodes
        {
            // Read under the lock, so the count stays consistent with a worker adding nodes.
            get
            {
                int Count = 0;
                lock (_drives)
                {
                    Count = _drives.Count;
                }
                return Count;
            }
        }

        /// <summary>
        /// The drives that were found
        /// </summary>
        public List<DiscoveredNode> DiscoveredNodes
        {
            get
            {
                // Returns a snapshot copy, so callers can enumerate it while the worker keeps
                // adding nodes.
                List<DiscoveredNode> Nodes = new List<DiscoveredNode>();
                lock (_drives)
                {
                    Nodes.AddRange(_drives);
                }
                return Nodes;
            }
        }

        /// <summary>
        /// The unconfigured nodes that were discovered
        /// </summary>
        public List<DiscoveredUnconfiguredNode> DiscoveredUnconfiguredNodes
        {
            get
            {
                // Also a snapshot, taken under the _unconfiguredNodes lock.
                List<DiscoveredUnconfiguredNode> Nodes = new List<DiscoveredUnconfiguredNode>();
                lock (_unconfiguredNodes)
                {
                    Nodes.AddRange(_unconfiguredNodes);
                }
                return Nodes;
            }
        }

        /// <summary>
        /// All additions to _drives go through this lock, shared with the public getters.
        /// </summary>
        private void AddNode(DiscoveredNode Node)
        {
            lock (_drives)
            {
                _drives.Add(Node);
            }
        }

        /// <summary>
        /// Gets the arguments used in building the network.
        /// May be null.
        /// </summary>
        public NetworkExplorerArguments Arguments
        {
            get
            {
                return _arguments;
            }
        }
    }
}
