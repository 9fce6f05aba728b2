
namespace FenveZa.CommsServer
{
    /// <summary>
    /// Stores a drive node with node specific properties that were discovered during node discovery.
    /// </summary>
    public class DiscoveredOption : DiscoveredNode,
        IOptionNode
    {
        /// <summary>
        /// <inheritdoc />
        /// </summary>
        public int SlotID { get; set; }

        /// <summary>
        /// <inheritdoc />
        /// </summary>
        public int OptionID { get; set; }

        /// <summary>
        /// Creates a new <see cref="DiscoveredOption"/> object. 
        /// </summary>
        public DiscoveredOption(Protocol TheProtocol, CommsAddress TheAddress, int TheSlotID, int TheOptionID)
            : base((Protocol)TheProtocol.Clone(), (CommsAddress)TheAddress.Clone())
        {
            // Slot and option ids are stored without range checks. As with DiscoveredDrive, the
            // base receives clones of the protocol and address.
            SlotID = TheSlotID;
            OptionID = TheOptionID;
        }
    }
}
