/*
 * Event data wrapping one discovered node, which the public setter can replace after construction.
 */
using System;

namespace FenveZa.CommsServer
{
    public class NodeDiscoveredEventArgs : EventArgs
    {
        public DiscoveredNode Node { get; set; }

        public NodeDiscoveredEventArgs(DiscoveredNode TheNode)
        {
            Node = TheNode;
        }
    }
}
