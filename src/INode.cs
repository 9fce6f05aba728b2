namespace FenveZa.CommsServer
{
    /// <summary>
    /// Properties of a node.
    /// </summary>
    public interface INode
    {
        /// <summary>
        /// Address is settable, but InterfaceAddress is read-only and cannot be assigned through
        /// this interface.
        /// </summary>
        CommsAddress Address { get; set; }
        CommsAddress InterfaceAddress { get; }
        Protocol Protocol { get; set; }
    }
}
