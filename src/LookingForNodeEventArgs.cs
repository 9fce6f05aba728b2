/*
 * Event data carrying a protocol and an address. The constructor sets both, but both properties
 * stay publicly writable afterwards.
 */
using System;
using System.Net.NetworkInformation;

namespace FenveZa.CommsServer
{
    public class LookingForNodeEventArgs : EventArgs
    {
        public Protocol Protocol { get; set; }
        public CommsAddress Address { get; set; }

        public LookingForNodeEventArgs(Protocol TheProtocol, CommsAddress TheAddress)
        {
            Protocol = TheProtocol;
            Address = TheAddress;
        }
    }
}
