using System.Net;

namespace FenveZa.CommsServer
{
    /// <summary>
    /// Represents the range of multicast IP Addresses.
    /// </summary>
    public class MulticastRange : IPAddressRange
    {
        /// <summary>
        /// Start of the addressable range for multicast.
        /// </summary>
        private static readonly IPAddress _lower = IPAddress.Parse("224.0.0.0");

        /// <summary>
        /// End of the addressable range for multicast.
        /// </summary>
        private static readonly IPAddress _upper = IPAddress.Parse("239.255.255.255");

        /// <summary>
        /// Creates a new <see cref="MulticastRange"/> class.
        /// </summary>
        public MulticastRange()
            : base(_lower, _upper)
        {
        }
    }
}
