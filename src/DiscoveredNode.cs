
namespace FenveZa.CommsServer
{
    /// <summary>
    /// Base for discovered drives and options. InterfaceAddress stays null until it is set.
    /// </summary>
    public class DiscoveredNode : INode
    {
        /// <summary>
        /// <inheritdoc />
        /// </summary>
        public CommsAddress Address { get; set; }

        /// <summary>
        /// <inheritdoc />
        /// </summary>
        public CommsAddress InterfaceAddress { get; set; }

        /// <summary>
        /// <inheritdoc />
        /// </summary>
        public Protocol Protocol { get; set; }

        /// <summary>
        /// Creates a new <see cref="DiscoveredNode"/> object. 
        /// </summary>
        public DiscoveredNode(Protocol TheProtocol, CommsAddress TheAddress)
        {
            // The values are stored as passed. Subclasses pass clones in, but this class doesn't
            // clone.
            Protocol = TheProtocol;
            Address = TheAddress;
        }
    }
}
