/*
 * Event data holding one network interface. Its private setter fixes it at construction.
 */
using System;
using System.Net.NetworkInformation;

namespace FenveZa.CommsServer
{
    public class LookingOnNetworkEventArgs : EventArgs
    {
        public NetworkInterface NetworkInterface { get; private set; }

        public LookingOnNetworkEventArgs(NetworkInterface networkInterface)
        {
            NetworkInterface = networkInterface;
        }
    }
}
