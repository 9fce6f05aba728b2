// Stand-in for the drives at the far end of the outside COM comms engine: the simulated network.
// Tests and the example put simulated drives on it, at an Ethernet address or at a node on a COM
// port; the engine stand-in hands each frame to the drive at the frame's address.
using System;
using System.Collections.Generic;

namespace CTCOMMSSERVERLib
{
    /// <summary>The link a comms user is set up on.</summary>
    public sealed class SimulatedLink
    {
        public bool IsEthernet { get; private set; }
        public int ComPort { get; private set; }
        public enmKnBaudRates BaudRate { get; private set; }

        public static SimulatedLink Ethernet()
        {
            return new SimulatedLink { IsEthernet = true };
        }

        public static SimulatedLink Rtu(int comPort, enmKnBaudRates baudRate)
        {
            return new SimulatedLink { ComPort = comPort, BaudRate = baudRate };
        }
    }

    public static partial class SimulatedNetwork
    {
        private static readonly Dictionary<string, SimulatedDrive> Drives = new Dictionary<string, SimulatedDrive>();

        /// <summary>Puts a drive on the Ethernet network at an IP address.</summary>
        public static void AddEthernetDrive(string ipAddress, SimulatedDrive drive)
        {
            lock (Drives)
                Drives["ip:" + ipAddress] = drive;
        }

        /// <summary>Puts a drive on a COM port's RTU line at a node address, answering at one baud rate.</summary>
        public static void AddRtuDrive(int comPort, int node, SimulatedDrive drive,
                                       enmKnBaudRates baudRate = enmKnBaudRates.enm_BR_19200)
        {
            lock (Drives)
                Drives["com" + comPort + "@" + (int)baudRate + ":" + node] = drive;
        }

        /// <summary>Takes a drive off the network wherever it is.</summary>
        public static void Remove(SimulatedDrive drive)
        {
            lock (Drives)
            {
                foreach (string key in new List<string>(Drives.Keys))
                    if (Drives[key] == drive)
                        Drives.Remove(key);
            }
        }

        public static void Clear()
        {
            lock (Drives)
                Drives.Clear();
        }

        /// <summary>The Ethernet drives with their IP addresses.</summary>
        public static List<KeyValuePair<string, SimulatedDrive>> EthernetDrives()
        {
            var found = new List<KeyValuePair<string, SimulatedDrive>>();
            lock (Drives)
            {
                foreach (var pair in Drives)
                    if (pair.Key.StartsWith("ip:"))
                        found.Add(new KeyValuePair<string, SimulatedDrive>(pair.Key.Substring(3), pair.Value));
            }
            return found;
        }

        /// <summary>
        /// Hands a frame to the drive at the address ("(ip)", "(ip).slot", "node" or "node.slot")
        /// on the link; returns the reply frame, or null when no drive answers.
        /// </summary>
        internal static byte[] Deliver(SimulatedLink link, string address, byte[] frame)
        {
            string primary = address;
            int dot = address.LastIndexOf(')') >= 0 ? address.IndexOf('.', address.LastIndexOf(')')) : address.IndexOf('.');
            if (dot >= 0)
                primary = address.Substring(0, dot);
            string key = link.IsEthernet
                ? "ip:" + primary.Trim('(', ')')
                : "com" + link.ComPort + "@" + (int)link.BaudRate + ":" + primary;
            SimulatedDrive drive;
            lock (Drives)
            {
                if (!Drives.TryGetValue(key, out drive))
                    return null;
            }
            if (!link.IsEthernet)
                return drive.Answer(frame);

            // Ethernet frames carry a 4-byte tag: length of what follows, 0, and a check byte.
            if (frame.Length < 4)
                return null;
            var request = new byte[frame.Length - 4];
            Array.Copy(frame, 4, request, 0, request.Length);
            byte[] answer = drive.Answer(request);
            if (answer == null)
                return null;
            var reply = new byte[answer.Length + 4];
            reply[0] = (byte)(answer.Length >> 8);
            reply[1] = (byte)answer.Length;
            reply[2] = 0;
            reply[3] = (byte)(0xFF ^ reply[0] ^ reply[1] ^ reply[2]);
            Array.Copy(answer, 0, reply, 4, answer.Length);
            return reply;
        }
    }
}
