using System;
using System.Diagnostics;
using System.Globalization;
using System.Net;
using System.Text.RegularExpressions;
using FenveZa.CommsServer.Internal;


namespace FenveZa.CommsServer
{
    /// <summary>
    /// This is a class used to contain the concept of an ECMP Address...these can have several different formats:
    /// - Modbus/RTU addressing: node or node.slot, e.g. 5 or 5.3
    /// - Legacy TCP/IP tunnel: (a.b.c.d ip address).tunnel addr
    /// - new Ethernets: a.b.c.d
    /// </summary>
    [DebuggerDisplay("{WholeAddressAsString}")]
    public class CommsAddress : ICloneable, IEquatable<CommsAddress>, IComparable<CommsAddress>
    {
		

		#region Constants

    	private const string IpAddressPattern = @"^\(?((\d{1,3})\.(\d{1,3})\.(\d{1,3})\.(\d{1,3}))(:(\d+))?\)?(\.(\d+))?$";
    	/// <summary>
    	/// Group 1 is the node and group 3 the optional slot, so "5.3" gives node 5 and slot 3. Up
    	/// to three digits are accepted here, and TryParse then checks the node's 1..247 range.
    	/// </summary>
    	private const string RtuAddressPattern = @"^(\d{1,3})(\.(\d{1,3}))?$";
    	public const int MinRtuAddress = 1;
    	public const int MaxRtuAddress = 247;
#endregion
		#region Private

        /// <summary>
        /// Holds the bare address with no brackets, whether an RTU node number or an IP address or
        /// name.
        /// </summary>
        private readonly string _primary="";
        /// <summary>
        /// An empty string means no option slot, and WholeAddressAsString then omits the ".slot"
        /// suffix.
        /// </summary>
        private readonly string _slot="";

        /// <summary>
        /// Stores the values as given with no validation; only the string-based IP factories use
        /// it.
        /// </summary>
        private CommsAddress(string primary,bool isAnIPAddress,string option)
        {
            _primary = primary;
            IsIPBased = isAnIPAddress;
            _slot = option;
        }

        #endregion

        #region Public

        #region Properties
        /// <summary>
        /// Get the concatenated address as a string in form
        ///     Primary.Option       e.g. 5.3   ( rtu address slot index)
        ///     (IPAddress).TunnelIndex
        /// </summary>
        public string WholeAddressAsString
        {
            get
            {
                // Without a slot only the primary is returned, so RTU 5 prints "5" and RTU 5 slot
                // 3 prints "5.3".
                if (string.IsNullOrEmpty(_slot))
                {
                    return PrimaryAddressAsString;
                }
                return PrimaryAddressAsString + "." + _slot;
            }
        }

        /// <summary>
        /// Get the primary address as an integer, or -1 if it is not numeric
        /// </summary>
        public int PrimaryAddressAsInteger
        {
            get
            {
                int res = -1;
                if (int.TryParse(_primary, out res))
                {
                    return res;
                }
                return -1;
            }
        }

        /// <summary>
        ///  Get the primary address; an IP address is enclosed in brackets
        /// </summary>
        public string PrimaryAddressAsString
        {
            get
            {
                if (IsIPBased)
                {
                    return "(" + _primary + ")";
                }
                return _primary;
            }
        }

        /// <summary>
        /// Get the Option index (if any)
        /// </summary>
        public string OptionAddressAsString
        {
            get
            {
                return _slot;
            }
        }

        /// <summary>
        /// Get the Option index (if any)
        /// </summary>
        public int OptionAddressAsInteger
        {
            get
            {
                // -1 means no slot; a slot of 0 is a real slot and returns 0.
                if (string.IsNullOrEmpty(_slot))
                {
                    return -1;
                }
                int res;
                if (!int.TryParse(_slot, out res))
                {
                    res = -1;
                }
                return res;
            }
        }

        /// <summary>
        /// Get/Set the MAC address
        /// </summary>
        public string MACAddress { get; set; }

        /// <summary>
        /// Get/Set the DHCP state
        /// </summary>
        public bool DhcpEnabled { get; set; }

        /// <summary>
        /// Get/Set the DHCP state
        /// </summary>
        public bool DhcpAcquired { get; set; }

        /// <summary>
        /// Get/Set the Netmask
        /// </summary>
        public string Netmask { get; set; }

        /// <summary>
        /// Get/Set the Gateway IP
        /// </summary>
        public string Gateway { get; set; }

        /// <summary>
        ///  Gets whether this instance is IP based
        /// </summary>
        public bool IsIPBased { get; private set; }

        /// <summary>
        ///  Gets the IP address
        /// </summary>
        public IPAddress IpAddress
        {
            get
            {
                IPAddress ip = null;
                if (IsIPBased)
                {
                    // Null for RTU addresses, and also for an IP-based primary that is a host name
                    // rather than a dotted address.
                    IPAddress.TryParse(_primary, out ip);
                }
                return ip;
            }
        }
        #endregion

        #region Constructors ( new Comms address)
        /// <summary>
        /// Constructor for an RTU address from an int
        /// </summary>
        /// <param name="rtuAddress">
        /// An integer containing the rtu address in the range 1 to 247.
        /// </param>
        /// <param name="slotNumber">The option slot, or -1 for none</param>
        public CommsAddress(int rtuAddress, int slotNumber = -1)
        {
            // Both limits are inclusive, so 1 and 247 are accepted and 0 or 248 throw.
            if (rtuAddress < MinRtuAddress || rtuAddress > MaxRtuAddress)
            {
                throw new ArgumentOutOfRangeException("rtuAddress");
            }

            _primary = Convert.ToString(rtuAddress, CultureInfo.InvariantCulture);
            IsIPBased = false;
            // Any negative slot means none; slot 0 is kept and gives "n.0".
            _slot = slotNumber < 0 ? String.Empty : Convert.ToString(slotNumber, CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Constructor for an IP based address including the option slot
        /// </summary>
        public CommsAddress(IPAddress ipAddress, int slotNumber = -1)
        {
            // A null ipAddress throws NullReferenceException here.
            _primary = ipAddress.ToString();
            IsIPBased = true;
            _slot = slotNumber < 0 ? String.Empty : Convert.ToString(slotNumber, CultureInfo.InvariantCulture);
        }
       
        /// <summary>
        /// Constructor to create a copy of the input address (but with the option slot set)
        /// </summary>
        /// <param name="address">The address to copy</param>
        /// <param name="optionSlot">The option slot, or -1 for none</param>
        public CommsAddress(CommsAddress address, int optionSlot = -1)
        {
            _primary = address._primary;
            IsIPBased = address.IsIPBased;
            // Keeps the primary and its IP/RTU kind but replaces the slot; the default of -1 drops
            // it. MAC, DHCP, netmask and gateway are not copied.
            _slot = optionSlot < 0 ? String.Empty : optionSlot.ToString(CultureInfo.InvariantCulture);
        }
        #endregion

        #region Static Constructor
        /// <summary>
        /// Construct  an RTU type address
        /// </summary>
        /// <param name="nodeAddress">RTU node address</param>
        public static CommsAddress CreateRTUAddress(int nodeAddress)
        {
            // Passes slot 0, so the result prints as "n.0" and is not Equal to new
            // CommsAddress(n), which prints "n".
            return new CommsAddress(nodeAddress,0);
        }

        /// <summary>
        /// Construct  an RTU type address
        /// </summary>
        /// <param name="nodeAddress">RTU node address</param>
        /// <param name="slotNumber">Index of the option slot</param>
        public static CommsAddress CreateRTUAddressWithOption(int nodeAddress, int slotNumber)
        {
            return new CommsAddress(nodeAddress,slotNumber);
        }

        /// <summary>
        /// Construct a tunnelled new generation Ethernets IP connection
        /// </summary>
        /// <param name="nodeAddress">Name or a.b.c.d Ip address of UIM</param>    
        public static CommsAddress CreateIPAddress(string nodeAddress)
        {
            nodeAddress = nodeAddress.Replace("(","");
            nodeAddress = nodeAddress.Replace(")","");
            nodeAddress = nodeAddress.Trim();
            return new CommsAddress(nodeAddress, true,"");
        }

        /// <summary>
        /// Construct an IP connection
        /// </summary>
        /// <param name="address">Ip address of UIM</param>    
        public static CommsAddress CreateIPAddress(IPAddress address)
        {
            return new CommsAddress(address);
        }

        /// <summary>
        /// Construct a tunnelled  IP connection 
        /// </summary>
        /// <param name="nodeAddress">Name or a.b.c.d Ip address of UIM</param>    
        /// <param name="slotNumber">Index of embedded tunnel</param>
        public static CommsAddress CreateIPAddressWithOption(string nodeAddress, int slotNumber)
        {
            nodeAddress = nodeAddress.Replace("(", "");
            nodeAddress = nodeAddress.Replace(")", "");
            nodeAddress = nodeAddress.Trim();
            string option = "";
            // A negative slot number leaves the option empty, so no ".slot" is added.
            if (slotNumber>=0)
            {
                option = slotNumber.ToString();
            }
            return new CommsAddress(nodeAddress, true,option);
        }

        /// <summary>
        /// Construct a tunnelled  IP connection 
        /// </summary>
        /// <param name="address">Ip address of UIM</param>    
        /// <param name="slotNumber">Index of embedded tunnel</param>
        public static CommsAddress CreateIPAddressWithOption(IPAddress address, int slotNumber)
        {
            return new CommsAddress(address, slotNumber);
        }

        /// <summary>
        /// Used by the intercept port to build its address
        /// </summary>
        public static CommsAddress InterceptAddress
        {
            get
            {
                // Builds a new node-1 address with no slot on every get.
                return new CommsAddress(1);
            }
        }
        #endregion

        #region Address Creation functions
        /// <summary>
        /// Determines if this CommsAddress Equals the otherCommsAddress
        /// </summary>
        /// <returns> True if they are the same </returns>
        public bool Equals(CommsAddress other)
        {
            // Equality compares the full printed form only. RTU and IP addresses are therefore
            // never equal, and the MAC, DHCP, netmask and gateway values are ignored.
            return this.WholeAddressAsString.Equals(other.WholeAddressAsString);
        }

        /// <summary>
        ///  Standard override to satisfy various collection uses
        /// </summary>
        public override bool Equals(object obj)
        {
            if (obj == null)
            {
                return false;
            }
            // A non-CommsAddress argument returns false without reaching the typed Equals.
            return obj is CommsAddress && Equals(obj as CommsAddress);
        }

        /// <summary>
        /// Create an IP Address object from a four tuple integer
        /// </summary>
        /// <param name="value">The 32-bit unsigned integer containing the IP address </param>
        /// <param name="optionNumber">The slot number</param>
        /// <returns>A comms address object</returns>
        public static CommsAddress CreateIPAddressFromValue(uint value, int optionNumber = -1)
        {
            var bytes = ByteConverter.GetBytes(value);
            var address = new IPAddress(bytes);
            return new CommsAddress(address, optionNumber);
        }
        #endregion

        #region Standard Overrides
        /// <summary>
        /// Necessary to implement interface.
        /// </summary>
        /// <returns>A copy of the current comms address object</returns>
        public object Clone()
        {
            // A shallow copy is enough because every field is a string or a bool.
            return MemberwiseClone();
        }

        /// <summary>
        /// Standard override to satisfy various collection uses
        /// </summary>
        public override int GetHashCode()
        {
            // Hashes the same string that Equals compares, so equal addresses always have equal
            // hashes.
            return WholeAddressAsString.GetHashCode();
        }

        /// <summary>
        /// Override to satisfy significant ToString() based test driver scripts
        /// </summary>
        public override string ToString()
        {
            return WholeAddressAsString;
        }
#endregion

        #endregion

        /// <summary>
        /// Fulfilling the IComparable interface
        /// </summary>
        /// <param name="other">The address to compare with</param>
        /// <returns>-1, 0 or 1 depending on the ordering</returns>
        public int CompareTo(CommsAddress other)
        {
            // IP-based addresses sort before RTU addresses.
            if (IsIPBased && !other.IsIPBased)
            {
                return -1;
            }
            if (!IsIPBased && other.IsIPBased)
            {
                return 1;
            }
            uint first, second;
            // primary numerical or lexical comparison
            if (IsIPBased)
            {
                // A host name has no IpAddress: names sort after dotted addresses, by name.
                if (IpAddress == null || other.IpAddress == null)
                {
                    int byName = (IpAddress == null).CompareTo(other.IpAddress == null);
                    if (byName == 0) byName = Math.Sign(string.CompareOrdinal(_primary, other._primary));
                    return byName != 0 ? byName : OptionAddressAsInteger.CompareTo(other.OptionAddressAsInteger);
                }
                var firstBytes = IpAddress.GetAddressBytes();
                var secondBytes = other.IpAddress.GetAddressBytes();
                Array.Reverse(firstBytes);
                Array.Reverse(secondBytes);
                first = BitConverter.ToUInt32(firstBytes, 0);
                second = BitConverter.ToUInt32(secondBytes, 0);
            }
            else
            {
                // RTU primaries come only from the int constructor and so are 1..247, and the cast
                // to uint keeps their order.
                first = (uint) PrimaryAddressAsInteger;
                second = (uint) other.PrimaryAddressAsInteger;
            }
            if (first < second)
            {
                return -1;
            }
            if (first > second)
            {
                return 1;
            }
            // The same primary orders by slot, so only equal addresses compare as 0.
            return OptionAddressAsInteger.CompareTo(other.OptionAddressAsInteger);
        }

        /// <summary>
        /// Parses the given string and constructs a new instance of the addess class.
        /// </summary>
        /// <param name="address">
        /// The address to pase. Possible strings are:
        /// node or node.slot, e.g. 5 or 5.3
        /// (<tunnel address>).<uim tunnel address>e.g. (192.168.0.1).3
        /// <tunnel address>e.g. 192.168.0.1
        /// </param>
        /// <returns>
        /// If the address string could be passed, a new instance of <see cref="CommsAddress"/>.
        /// Otherwise, a <see cref="FormatException"/> is thrown.
        /// </returns>
        public static CommsAddress Parse(string address)
        {
            // Null is rejected here with its own exception, so callers can tell null input apart
            // from a FormatException for a bad format.
            if (address == null)
                throw new ArgumentNullException("address");
            CommsAddress commsAddress;
            if (TryParse(address, out commsAddress))
                return commsAddress;
            throw new FormatException("address");
        }

 
        /// <summary>
        /// Method that can parse a string containing a IP address, a Modbus RTU address or either with a slot index
        /// and return a CommsAddress object
        /// </summary>
        /// <param name="addressString">The string to parse</param>
        /// <param name="address">A comms address instance if the input string format is correct</param>
        /// <returns>Whether the method completed successfully or not</returns>
        public static bool TryParse(string addressString, out CommsAddress address)
        {
            // The out value must be assigned on every path; it stays null whenever false is
            // returned.
            address = null; // we can initialise at this point

            // See if we have an IP addressing mode
            // Matches a string like: (192.168.0.1:1002).2 - the 1002 and the .2 are optional
            var match = Regex.Match(addressString, IpAddressPattern);
            // Optional groups that did not take part still exist with empty values, so the count
            // is always 10 on a successful match.
            if (match.Success && match.Groups.Count == 10) // expecting 10 matches (zero is the overall match)
            {
                // we have a match..if we don't have some un-expected trailing junk..That's the ninth group in the Group
                if ((match.Groups[9].Value == String.Empty) || addressString.StartsWith("("))
                {
                    // i.e. not c.f. 192.168.1.2.2 
                    // (rule is addresses, discard option slot idx if local addrssing)..else we get problems with IpPortsPage() etc when interperting the value
                    // Therefore if they are not bracketed, then we are local and should discard any ".x.x" style trailer, which is interpreted as though it is a normal IP address
                    // An unfortunate consequence of the comms string being a shared source for both application running locally or via IP...

                    // we have a parsable IP address now...check each value is in range
                    int addr1 = int.Parse(match.Groups[2].Value);
                    int addr2 = int.Parse(match.Groups[3].Value);
                    int addr3 = int.Parse(match.Groups[4].Value);
                    int addr4 = int.Parse(match.Groups[5].Value);
                    
                    if (addr1 < 0 || addr1 > 255 || addr2 < 0 || addr2 > 255 || addr3 < 0 || addr3 > 255 || addr4 < 0 ||
                        addr4 > 255)
                    {
                        return false;                        
                    }

                    var ipAddress = addr1 + "." + addr2 + "." + addr3 + "." + addr4;
                    
                    // we have already calculated whether we have any trailing characters
                    int res;
                    // A slot is reached only for bracketed input; an empty group 9 fails to parse
                    // and the address gets no slot.
                    if (int.TryParse(match.Groups[9].Value, out res))
                    {
                        address = CreateIPAddressWithOption(ipAddress, res);
                    }
                    else
                    {
                        address = CreateIPAddress(ipAddress);
                    }
                    return true;
                }
            }
            // See if we have an RTU address
            match = Regex.Match(addressString, RtuAddressPattern);
            // An unbracketed IP with a trailer such as "192.168.1.2.2" skips the IP branch and
            // also fails this pattern, so it is rejected.
            if (match.Success)
            {
                //  we have an rtu address
                int rtuNode = int.Parse(match.Groups[1].Value);
                if (rtuNode < MinRtuAddress || rtuNode > MaxRtuAddress)
                {
                    return false;
                }
                int res;
                // "5.3" gives slot 3, while "5" goes through CreateRTUAddress and comes back as
                // "5.0".
                if (int.TryParse(match.Groups[3].Value, out res))
                {
                    address = CreateRTUAddressWithOption(rtuNode, res);
                }
                else
                {
                    address = CreateRTUAddress(rtuNode);
                }
                return true;
            }
            return false;
        }
    }
}
