    namespace FenveZa.CommsServer.Utils
    {
        using System;
        using System.Net;
        using System.Net.NetworkInformation;
        using System.Net.Sockets;

        /// <summary>
        ///     Provides a wrapper around <see cref="NetworkInterface" />, with convenient semi-computed IP properties
        /// </summary>
        public class NetworkInterfaceData
        {
            /// <summary>
            ///     Create a <see cref="NetworkInterfaceData" /> instance for the specified <paramref name="iface" />
            /// </summary>
            /// <param name="iface">The <see cref="NetworkInterface" /> to wrap</param>
            public NetworkInterfaceData(NetworkInterface iface)
            {
                // The only failure surfaced; everything after this is caught so a wrapper is
                // always produced.
                if(iface == null)
                {
                    throw new ArgumentNullException("iface");
                }

                Interface = iface;
                Name = iface.Name;

                // Any failure reading IP details leaves the remaining properties at their defaults
                // (null addresses, zero bits, false flags).
                try
                {
                    IPInterfaceProperties props = iface.GetIPProperties();

                    // Get the IPv4 specific properties if they're available
                    // (Not available on Win2k)
                    try
                    {
                        IPv4InterfaceProperties v4Props = props.GetIPv4Properties();

                        DhcpEnabled = v4Props.IsDhcpEnabled;
                        UsingLinkLocalAddress = v4Props.IsAutomaticPrivateAddressingActive;
                    }
                    catch(NetworkInformationException)
                    {
                        // Ignore failure to obtain IPv4 specific properties
                    }

                    // Get the IP address details
                    foreach(UnicastIPAddressInformation addr in props.UnicastAddresses)
                    {
                        // The first IPv4 address with a usable mask wins; later IPv4 addresses on
                        // the same adapter are ignored.
                        if(addr.Address.AddressFamily == AddressFamily.InterNetwork &&
                            !addr.IPv4Mask.Equals(IPAddress.None))
                        {
                            IpAddress = addr.Address;
                            Netmask = addr.IPv4Mask;
                            NetmaskBits = GetNetmaskBits(Netmask);

                            // calculate network address and mask (as an integer)
                            byte[] ipByteArray = IpAddress.GetAddressBytes();
                            byte[] netmaskByteArray = Netmask.GetAddressBytes();
                            // Assumes IPv4, which the AddressFamily check guarantees, so both byte
                            // arrays are four long.
                            var networkAddress = new byte[4];
                            var broadcastAddress = new byte[4];
                            for(int i = 0; i < 4; i++)
                            {
                                networkAddress[i] = (byte) (ipByteArray[i] & netmaskByteArray[i]);
                                broadcastAddress[i] = (byte) (ipByteArray[i] | ~netmaskByteArray[i]);
                            }

                            // store the network address only - make it easier to determine whether an address belongs to this interface
                            NetworkAddress = new IPAddress(networkAddress);
                            // broadcast address is calculated differently to remaining address types
                            NetworkBroadcastAddress = new IPAddress(broadcastAddress);

                            // lowest network address possible is one greater than network address
                            networkAddress[3]++;
                            LowestUsableNetworkAddress = new IPAddress(networkAddress);

                            // highest network address possible is one less than broadcast address
                            broadcastAddress[3]--;
                            HighestUsableNetworkAddress = new IPAddress(broadcastAddress);

                            // Stops after the first qualifying address so the derived values all
                            // belong to one address.
                            break;
                        }
                    }

                    // Get the gateway address (IPv4 only)
                    foreach(GatewayIPAddressInformation gw in props.GatewayAddresses)
                    {
                        // Takes the first IPv4 gateway and skips IPv6 ones; Gateway stays null if
                        // there is none.
                        if(gw.Address.AddressFamily == AddressFamily.InterNetwork)
                        {
                            Gateway = gw.Address;
                            break;
                        }
                    }
                }
                catch
                {
                    // Any exceptions at all - just ignore it, all values will revert to default
                }
            }

            /// <summary>
            ///     Gets the <see cref="NetworkInterface" /> that is wrapped in this object
            /// </summary>
            public NetworkInterface Interface { get; private set; }

            /// <summary>
            ///     Gets the configured name of this network interface
            /// </summary>
            public string Name { get; private set; }

            /// <summary>
            ///     Gets the configured <see cref="IPAddress" /> of this network interface
            /// </summary>
            public IPAddress IpAddress { get; private set; }

            /// <summary>
            ///     Gets the <see cref="IPAddress" /> of the netmask configured on this interface
            /// </summary>
            public IPAddress Netmask { get; private set; }

            /// <summary>
            ///     Gets the number of incrementing bits forming the netmask configured on this interface
            /// </summary>
            public int NetmaskBits { get; private set; }

            /// <summary>
            ///     Gets the configured <see cref="IPAddress" /> of the default gateway for this interface
            /// </summary>
            public IPAddress Gateway { get; private set; }

            /// <summary>
            ///     Gets whether or not DHCP is enabled on this network interface
            /// </summary>
            public bool DhcpEnabled { get; private set; }

            /// <summary>
            ///     Gets whether or not the current <see cref="IpAddress" /> is a Link Local (Automatic Private) address
            /// </summary>
            public bool UsingLinkLocalAddress { get; private set; }

            /// <summary>
            ///     Gets the <see cref="IPAddress" /> of the subnet this interface is configured to be part of
            /// </summary>
            public IPAddress NetworkAddress { get; private set; }

            /// <summary>
            ///     Gets the first usable <see cref="IPAddress" /> on the network this interface is configured to be part of
            /// </summary>
            public IPAddress LowestUsableNetworkAddress { get; private set; }

            /// <summary>
            ///     Gets the last usable <see cref="IPAddress" /> on the network this interface is configured to be part of
            /// </summary>
            public IPAddress HighestUsableNetworkAddress { get; private set; }

            /// <summary>
            ///     Gets the broadcast <see cref="IPAddress" /> for the network this interface is configured to be part of
            /// </summary>
            public IPAddress NetworkBroadcastAddress { get; private set; }

            /// <summary>
            ///     Gets the <see cref="PhysicalAddress" /> (MAC) of the wrapped <see cref="NetworkInterface" />
            /// </summary>
            public PhysicalAddress PhysicalAddress
            {
                // Reads live from the adapter on each call rather than being cached at
                // construction.
                get { return Interface.GetPhysicalAddress(); }
            }

            public override string ToString()
            {
                return Name;
            }

            public string IpAddressWithMaskBits
            {
                get { return IpAddress == null ? String.Empty : IpAddress + "/" + NetmaskBits; }
            }

            public string NetworkAddressWithMaskBits
            {
                get { return NetworkAddress == null ? String.Empty : NetworkAddress + "/" + NetmaskBits; }
            }

            /// <summary>
            ///     Checks whether the specified <see cref="IPAddress" /> belongs to the same subnet as this interface,
            ///     (valid when used as a gateway address, not a node's address)
            /// </summary>
            /// <param name="address">The <see cref="IPAddress" /> to check</param>
            /// <returns>Whether the address is on the same subnet as this interface</returns>
            public bool IsOnSameSubnet(IPAddress address)
            {
                // Throws if Netmask or NetworkAddress is null, which happens when the interface
                // had no IPv4 address.
                return GetNetworkAddress(address, Netmask).Equals(NetworkAddress);
            }

            /// <summary>
            ///     Checks whether the specified the <see cref="IPAddress" /> <paramref name="address2" /> belongs to the same
            ///     network
            ///     segment as the address <paramref name="address" /> using the netmask <paramref name="netmask" />
            /// </summary>
            /// <param name="address">Declared subnet</param>
            /// <param name="netmask">Netmask for the declared subnet</param>
            /// <param name="address2">networking device address to be checked</param>
            /// <returns>Whether address2 is on the same subnet declared with address and netmask</returns>
            public static bool IsOnSameSubnet(IPAddress address, IPAddress netmask, IPAddress address2)
            {
                // Both addresses are masked with the same netmask and compared after masking.
                return GetNetworkAddress(address, netmask).Equals(GetNetworkAddress(address2, netmask));
            }

            /// <summary>
            ///     Checks whether the specified <see cref="IPAddress" /> is a valid host address on the subnet this interface is
            ///     associated with
            /// </summary>
            /// <param name="address"></param>
            /// <returns>Whether the address is a valid host address on the subnet this interface is associated with</returns>
            public bool IsValidForSubnet(IPAddress address)
            {
                // Besides subnet membership, excludes addresses that cannot be given to another
                // host on this link: the network and broadcast addresses, this adapter's own
                // address and the gateway.
                return
                    // check that address is on the same subnet
                    GetNetworkAddress(address, Netmask).Equals(NetworkAddress) &&
                    // make sure it isn't this subnet's network address
                    !address.Equals(NetworkAddress) &&
                    // or this subnet's broadcast address
                    !address.Equals(NetworkBroadcastAddress) &&
                    // or this interface's current IP address
                    !address.Equals(IpAddress) &&
                    // or this interface's gateway
                    !address.Equals(Gateway);
            }

            /// <summary>
            ///     Calculates the Network Address for a given IP <paramref name="address" /> and
            ///     <see cref="IPAddress" /> <paramref name="netmask" />
            /// </summary>
            /// <param name="address">The IP address whose network you wish to identify</param>
            /// <param name="netmask">The netmask of the network you wish to identify</param>
            /// <returns>The Network Address associated with the given <paramref name="address" />/<paramref name="netmask" /></returns>
            public static IPAddress GetNetworkAddress(IPAddress address, IPAddress netmask)
            {
                // Calculate network address of given IPAddress address
                byte[] addressBytes = address.GetAddressBytes();
                // Both addresses must be the same family; a mask shorter than the address throws
                // IndexOutOfRangeException.
                byte[] netmaskBytes = netmask.GetAddressBytes();

                var networkAddressBytes = new byte[addressBytes.Length];
                for(int i = 0; i < addressBytes.Length; i++)
                {
                    networkAddressBytes[i] = (byte) (addressBytes[i] & netmaskBytes[i]);
                }

                return new IPAddress(networkAddressBytes);
            }

            /// <summary>
            ///     Calculates the number of incrementing bits forming the specified <see cref="IPAddress" />
            ///     <paramref name="netmask" />
            /// </summary>
            /// <param name="netmask">The <see cref="IPAddress" /> of the netmask whose bits you wish to count.</param>
            /// <returns>
            ///     Returns the number of consecutive bits forming the <paramref name="netmask" /> (e.g. 16 for 255.255.0.0),
            ///     or 0 if the mask is zero.
            /// </returns>
            public static int GetNetmaskBits(IPAddress netmask)
            {
                // .NET stores IP addresses in network byte order (big endian)
                // - so reverse the bytes to assume to architecture's byte order (most likely little endian)
                byte[] netmaskBytes = netmask.GetAddressBytes();
                // Reversing puts the bytes in the order BitConverter expects on a little-endian
                // machine, so the mask reads as a number with its high bits set.
                Array.Reverse(netmaskBytes);
                // Only the first four bytes are read, so this applies to IPv4 masks only.
                uint mask = BitConverter.ToUInt32(netmaskBytes, 0);
                // Also keeps the shift loop below from spinning forever on a zero mask.
                if(mask == 0)
                {
                    // bail as quick as possible if there are no bits
                    return 0;
                }

                // find out where the first non-zero bit is
                int numberOfZeros = 0;
                while((mask & 1) == 0)
                {
                    mask = mask >> 1;
                    numberOfZeros++;
                }

                // The number of zeros tells you
                // how many bits you have to count
                return (32 - numberOfZeros);
            }

            /// <summary>
            ///     Checks whether the specified <see cref="IPAddress" /><paramref name="mask" /> is a valid subnet mask.
            /// </summary>
            /// <param name="mask">The <see cref="IPAddress" /> of the netmask you wish to check.</param>
            /// <returns>Whether or not <paramref name="mask" /> is a valid subnet mask, or <c>null</c></returns>
            public static bool IsLegalSubnetMask(IPAddress mask)
            {
                if(mask == null)
                {
                    return false;
                }

                // .NET stores IP addresses in network byte order (big endian)
                // - so reverse the bytes to assume to architecture's byte order (most likely little endian)
                byte[] maskBytes = mask.GetAddressBytes();
                // Same byte reversal as GetNetmaskBits, so the first octet becomes the top bits of
                // maskVal.
                Array.Reverse(maskBytes);
                uint maskVal = BitConverter.ToUInt32(maskBytes, 0);

                // Quick check to eliminate values with a MSB of 0 - not valid netmasks
                if((maskVal & 0x80000000) == 0x00000000)
                {
                    return false;
                }

                // The MSB check above guarantees a 1 bit exists, so this loop ends.
                for(; (maskVal & 0x00000001) != 0x00000001; maskVal = maskVal >> 1)
                {
                    ; // Consume value, shifting right until we hit a 1
                }

                // Shifts out the run of ones; a contiguous mask leaves zero.
                for(; (maskVal & 0x00000001) == 0x00000001; maskVal = maskVal >> 1)
                {
                    ; // Consume value, shifting right until we hit a 0
                }

                // If there's anything left it means we had a leading zero, therefore non-legal
                return maskVal == 0;
            }
        }
    }
