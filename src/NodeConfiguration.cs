    /// <summary>
    ///     Provides a set of utilities for configuring node network interface configurations
    /// </summary>
    namespace FenveZa.CommsServer
    {
        using System;
        using System.Collections.Generic;
        using System.Linq;
        using System.Net;
        using System.Net.NetworkInformation;
        using System.Runtime.Serialization;
        using CTCOMMSSERVERLib;

        /// <summary>
        /// Sends and reads node network settings through the COM node configuration object, trying
        /// each adapter that is up in turn.
        /// </summary>
        public class NodeConfiguration
        {
            /// <summary>
            ///     Configures the network interface configuration of the node with the specified
            ///     <paramref name="nodeMACAddress" />, using default username/password (blank/blank)
            /// </summary>
            /// <param name="interfaces">
            ///     A list of interfaces to try to connect through, or <c>null</c> to attempt through all
            ///     available.
            /// </param>
            /// <param name="nodeMACAddress">The MAC address of the node to configure</param>
            /// <param name="enableDHCP">Whether or not DHCP should be enabled on the node</param>
            /// <param name="ipAddress">
            ///     The IP address configuration to configure on the node. If <paramref name="enableDHCP" /> is
            ///     true, then this configuration will be used as a backup in the event all DHCP attempts fail.
            /// </param>
            /// <param name="netmask">
            ///     The netmask configuration to configure on the node. If <paramref name="enableDHCP" /> is
            ///     true, then this configuration will be used as a backup in the event all DHCP attempts fail.
            /// </param>
            /// <param name="gateway">
            ///     The gateway configuration to configure on the node. If <paramref name="enableDHCP" /> is
            ///     true, then this configuration will be used as a backup in the event all DHCP attempts fail.
            /// </param>
            /// <param name="groupID">Optionally, the GroupID to send to the device if applicable</param>
            /// <param name="nodeID">Optionally, the NodeID to send to the device if applicable</param>
            /// <exception cref="ArgumentNullException">
            ///     If <paramref name="nodeMACAddress" />, <paramref name="ipAddress" />,
            ///     <paramref name="netmask" /> or <paramref name="gateway" /> are <c>null</c>
            /// </exception>
            /// <exception cref="NodeConfigurationException">
            ///     If the node could not be configured with the specified parameters.
            /// </exception>
            public void ConfigureNode(IEnumerable<NetworkInterface> interfaces, PhysicalAddress nodeMACAddress,
                bool enableDHCP, IPAddress ipAddress, IPAddress netmask, IPAddress gateway, int groupID = 0,
                int nodeID = 0)
            {
                // Passes empty strings for username and password, so the node is contacted with
                // blank credentials.
                ConfigureNode(
                    interfaces, nodeMACAddress,
                    String.Empty, String.Empty,
                    enableDHCP, ipAddress, netmask, gateway,
                    groupID, nodeID);
            }

            /// <summary>
            ///     Configures the network interface configuration of the node with the specified
            ///     <paramref name="nodeMACAddress" />, using the given username/password
            /// </summary>
            /// <param name="interfaces">
            ///     A list of interfaces to try to connect through, or <c>null</c> to attempt through all
            ///     available.
            /// </param>
            /// <param name="nodeMACAddress">The MAC address of the node to configure</param>
            /// <param name="username">Username to use when connecting to the node, or <c>null</c> to use the default</param>
            /// <param name="password">Password to use when connecting to the node, or <c>null</c> to use the default</param>
            /// <param name="enableDHCP">Whether or not DHCP should be enabled on the node</param>
            /// <param name="ipAddress">
            ///     The IP address configuration to configure on the node. If <paramref name="enableDHCP" /> is
            ///     true, then this configuration will be used as a backup in the event all DHCP attempts fail.
            /// </param>
            /// <param name="netmask">
            ///     The netmask configuration to configure on the node. If <paramref name="enableDHCP" /> is
            ///     true, then this configuration will be used as a backup in the event all DHCP attempts fail.
            /// </param>
            /// <param name="gateway">
            ///     The gateway configuration to configure on the node. If <paramref name="enableDHCP" /> is
            ///     true, then this configuration will be used as a backup in the event all DHCP attempts fail.
            /// </param>
            /// <param name="groupID">Optionally, the GroupID to send to the device if applicable</param>
            /// <param name="nodeID">Optionally, the NodeID to send to the device if applicable</param>
            /// <exception cref="ArgumentNullException">
            ///     If <paramref name="nodeMACAddress" />, <paramref name="ipAddress" />,
            ///     <paramref name="netmask" /> or <paramref name="gateway" /> are <c>null</c>
            /// </exception>
            /// <exception cref="NodeConfigurationException">
            ///     If the node could not be configured with the specified parameters.
            /// </exception>
            public void ConfigureNode(IEnumerable<NetworkInterface> interfaces, PhysicalAddress nodeMACAddress,
                string username, string password, bool enableDHCP, IPAddress ipAddress, IPAddress netmask,
                IPAddress gateway, int groupID = 0, int nodeID = 0)
            {
                // Nulls are rejected before any COM object is created or any adapter is
                // enumerated.
                if(nodeMACAddress == null)
                {
                    throw new ArgumentNullException("nodeMACAddress");
                }

                if(ipAddress == null)
                {
                    throw new ArgumentNullException("ipAddress");
                }

                if(netmask == null)
                {
                    throw new ArgumentNullException("netmask");
                }

                if(gateway == null)
                {
                    throw new ArgumentNullException("gateway");
                }

                // The node MAC is turned into the string form the COM interface expects; the
                // interface MACs below use the same formatter.
                string nodeMAC = NetworkExplorer.GetFormattedPhysicalAddressString(nodeMACAddress);
                string ipString = ipAddress.ToString();
                string maskString = netmask.ToString();
                string gwString = gateway.ToString();
                int successfulConfigurations = 0;
                int attemptedConfigurations = 0;

                // Null credentials become empty strings, matching the overload that uses blank
                // ones.
                if(username == null)
                {
                    username = String.Empty;
                }

                if(password == null)
                {
                    password = String.Empty;
                }

                if(interfaces == null)
                {
                    // Configure using all networks
                    interfaces = NetworkInterface.GetAllNetworkInterfaces();
                }

                INodeConfiguration2 nodeConfigurator = new NodeConfigurationClass();
                // Configuration is sent through every qualifying adapter, not just until the first
                // success, so a node may receive it more than once.
                foreach(NetworkInterface nif in interfaces)
                {
                    if(nif.OperationalStatus == OperationalStatus.Up &&
                        nif.NetworkInterfaceType != NetworkInterfaceType.Loopback)
                    {
                        // Counted before the MAC check, so an adapter with no MAC counts as
                        // attempted but can never succeed.
                        attemptedConfigurations++;
                        string nifMAC = NetworkExplorer.GetFormattedPhysicalAddressString(nif.GetPhysicalAddress());
                        if(!String.IsNullOrEmpty(nifMAC))
                        {
                            if(
                                nodeConfigurator.ConfigureNodeEx(
                                    nifMAC, nodeMAC,
                                    enableDHCP, ipString, maskString, gwString,
                                    groupID, nodeID, username, password))
                            {
                                successfulConfigurations++;
                            }
                        }
                    }
                }

                // An empty or fully filtered adapter list raises NoNetworkException rather than
                // the configuration failure.
                if(attemptedConfigurations == 0)
                {
                    throw new NoNetworkException("No operational network interface specified");
                }
                else if(successfulConfigurations == 0)
                {
                    throw new NodeConfigurationException(String.Format("Failed to configure node '{0}'", nodeMAC));
                }
            }

            /// <summary>
            ///     Gets the network interface configuration of the node with the specified
            ///     <paramref name="nodeMACAddress" />
            /// </summary>
            /// <param name="interfaces">
            ///     A list of interfaces to try to connect through, or <c>null</c> to attempt through all
            ///     available.
            /// </param>
            /// <param name="nodeMACAddress">The MAC address of the node to retrieve configuration for</param>
            /// <param name="dhcpEnabled">Whether or not DHCP is enabled on the node</param>
            /// <param name="dhcpAcquired">
            ///     If DHCP is enabled on the node, whether or not the node acquired its current network
            ///     configuration via DHCP
            /// </param>
            /// <param name="ipAddress">The IP address configured on the node</param>
            /// <param name="netmask">The netmask configured on the node</param>
            /// <param name="gateway">The gateway configured on the node</param>
            /// <param name="groupID">The node's GroupID, if applicable</param>
            /// <param name="nodeID">The node's NodeID, if applicable</param>
            public void GetNodeConfiguration(IEnumerable<NetworkInterface> interfaces, PhysicalAddress nodeMACAddress,
                out bool dhcpEnabled, out bool dhcpAcquired,
                out IPAddress ipAddress, out IPAddress netmask, out IPAddress gateway,
                out int groupID, out int nodeID)
            {
                if(nodeMACAddress == null)
                {
                    throw new ArgumentNullException("nodeMACAddress");
                }

                // The out values get defaults first so they are assigned even if an exception is
                // thrown later.
                dhcpEnabled = false;
                dhcpAcquired = false;
                groupID = 0;
                nodeID = 0;

                if(interfaces == null)
                {
                    // Configure using all networks
                    interfaces = NetworkInterface.GetAllNetworkInterfaces();
                }

                string nodeMAC = NetworkExplorer.GetFormattedPhysicalAddressString(nodeMACAddress);
                string curIP = null;
                string curMask = null;
                string curGateway = null;
                string gwMAC = null;
                bool success = false;
                int operationalInterfaces = 0;

                INodeConfiguration nodeConfigurator = new NodeConfigurationClass();
                // Unlike ConfigureNode, loopback adapters are not excluded here.
                foreach(NetworkInterface nif in interfaces
                    .Where(nif => nif.OperationalStatus == OperationalStatus.Up))
                {
                    operationalInterfaces++;
                    string nifMAC = NetworkExplorer.GetFormattedPhysicalAddressString(nif.GetPhysicalAddress());
                    if(string.IsNullOrEmpty(nifMAC))
                    {
                        // An adapter without a MAC is counted as operational but never queried.
                        continue;
                    }

                    int status;
                    // Each call overwrites the out values, so after the loop they hold the last
                    // attempt's results.
                    success = nodeConfigurator.GetNodeConfiguration(
                        nifMAC, nodeMAC,
                        out status, out dhcpEnabled, out dhcpAcquired,
                        out curIP, out curMask, out curGateway,
                        out groupID, out nodeID, out gwMAC);

                    // The first adapter that reaches the node wins; the rest are not tried.
                    if(success)
                    {
                        // Success - node found on this network
                        break;
                    }
                }

                // Checked before the failure case so having no usable adapters is reported as a
                // network problem.
                if(operationalInterfaces == 0)
                {
                    throw new NoNetworkException("No operational network interface specified");
                }

                if(!success)
                {
                    throw new NodeConfigurationException(
                        String.Format("Failed to retrieve configuration for node '{0}'", nodeMAC));
                }

                // Parse throws if the device returned a null or malformed string.
                ipAddress = IPAddress.Parse(curIP);
                gateway = IPAddress.Parse(curGateway);
                netmask = IPAddress.Parse(curMask);
            }
        }

        /// <summary>
        ///     The exception that is thrown when communications with a device fails to establish for any reason
        /// </summary>
        [Serializable]
        public class NodeConfigurationException : Exception
        {
            public NodeConfigurationException()
            {
            }

            public NodeConfigurationException(string message)
                : base(message)
            {
            }

            public NodeConfigurationException(string message, Exception inner)
                : base(message, inner)
            {
            }

            protected NodeConfigurationException(SerializationInfo info, StreamingContext context)
                : base(info, context)
            {
            }
        }

        /// <summary>
        ///     The exception that is thrown when there are no suitable networks to communicate with the target device
        /// </summary>
        [Serializable]
        public class NoNetworkException : Exception
        {
            public NoNetworkException()
            {
            }

            public NoNetworkException(string message)
                : base(message)
            {
            }

            public NoNetworkException(string message, Exception inner)
                : base(message, inner)
            {
            }

            protected NoNetworkException(SerializationInfo info, StreamingContext context)
                : base(info, context)
            {
            }
        }
    }
