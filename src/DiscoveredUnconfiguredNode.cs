using System;
using System.Net;

namespace FenveZa.CommsServer
{
    /// <summary>
    /// Class representing a Discovered Ethernet node.
    /// </summary>
    public class DiscoveredUnconfiguredNode : IUnconfiguredNode, INode
    {
        private CTCOMMSSERVERLib.IUnconfiguredNode _rawNode;
        private int _ethernetGroupId = 0;
        private int _ethernetNodeId = 0;
        private CommsAddress _address;
        private CommsAddress _interfaceAddress;

        /// <summary>
        /// Initialises a new instance of the <see cref="DiscoveredUnconfiguredNode"/> class.
        /// </summary>
        /// <param name="node">The raw node.</param>
        /// <param name="interfaceAddress">The address of the scanner interface that found the node, if known.</param>
        public DiscoveredUnconfiguredNode(CTCOMMSSERVERLib.IUnconfiguredNode node, IPAddress interfaceAddress = null)
        {
            _rawNode = node;
            TypeName = node.TypeName;
            Name = node.Name;
            // Address fields are copied at construction; edits to Address change what Set sends,
            // but the group and node ids stay fixed from discovery.
            _address = CommsAddress.CreateIPAddress(node.IPAddress);
            _address.Netmask = node.Netmask;
            _address.Gateway = node.Gateway;
            _address.DhcpEnabled = node.DHCPEnabled;
            _address.DhcpAcquired = node.DHCPAquired;
            _address.MACAddress = node.MACAddress;
            _ethernetGroupId = node.EthernetGroupID;
            _ethernetNodeId = node.EthernetNodeID;
            _interfaceAddress = interfaceAddress == null ? null : CommsAddress.CreateIPAddress(interfaceAddress);
        }

        /// <summary>
        /// Gets the type name.
        /// </summary>
        /// <value>The type name.</value>
        public string TypeName { get; private set; }

        /// <summary>
        /// Gets the name.
        /// </summary>
        /// <value>The name.</value>
        public string Name { get; set; }

        /// <summary>
        /// Gets the address.
        /// </summary>
        /// <value>The address.</value>
        public CommsAddress Address
        {
            get
            {
                return _address;
            }
            set
            {
                if (value == null)
                {
                    throw new ArgumentNullException("Address");
                }

                // Set sends an IP configuration, so only IP-based addresses are accepted.
                if (!value.IsIPBased)
                {
                    throw new ArgumentException("Address must be an IP address.");
                }

                _address = value;
            }
        }

        /// <summary>
        /// Gets the interface address, useful for when the scanner interface was 
        /// on a different subnet.
        /// </summary>
        /// <value>The interface address.</value>
        public CommsAddress InterfaceAddress
        {
            get
            {
                // Null when the scanner interface had no IPv4 address.
                return _interfaceAddress;
            }
        }

        /// <summary>
        /// Sets the Information in the Device.
        /// Warning!!!! You will lose connection with the Device so you will need to start a new connection
        /// with it using the new settings.
        /// </summary>
        /// <param name="username">The username.</param>
        /// <param name="password">The password.</param>
        /// <returns>
        /// True if the information could be set.
        /// </returns>
        public bool Set(string username, string password)
        {
            // Only DhcpEnabled, the primary address, netmask and gateway from the current Address
            // are pushed, together with the ids captured at discovery.
            return _rawNode.SetConfiguration(_address.DhcpEnabled, _address.PrimaryAddressAsString.Trim('(', ')'), _address.Netmask, _address.Gateway, _ethernetGroupId, _ethernetNodeId, username, password);
        }

        /// <summary>
        /// Gets or sets the protocol.
        /// </summary>
        /// <value>The protocol.</value>
        /// <exception cref="System.InvalidOperationException">Always throws on set.</exception>
        public Protocol Protocol
        {
            get
            {
                return Protocol.EthernetProtocol();
            }
            set
            {
                throw new InvalidOperationException();
            }
        }
    }
}
