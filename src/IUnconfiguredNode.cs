namespace FenveZa.CommsServer
{
    /// <summary>
    /// Properties for nodes that are not configured, there is no specific device definition available.
    /// </summary>
    public interface IUnconfiguredNode : INode
    {
        /// <summary>
        /// Read-only, because an unconfigured node has no device definition to edit.
        /// </summary>
        string TypeName { get; }
        string Name { get; }
    }
}
