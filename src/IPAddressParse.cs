using System;
using System.Net;

namespace FenveZa.CommsServer
{
    /// <summary>
    /// Pulls the IP part out of addresses written as "(a.b.c.d)!n".
    /// </summary>
    public class IPAddressParse
    {
        /// <summary>
        /// Convert a string in IPv4 MODBUS or IP Network Protocol format to an IP Address
        /// For example: "(203.0.113.1)!1" becomes 203.0.113.1
        /// </summary>
        public static IPAddress ConvertStringToIP(string address)
        {
            // An address might not be set yet.

            if (string.IsNullOrEmpty(address))
            {
                return null;
            }

            // Split / parse the address of the node
            // Address is a string containing the IP address and port, formatted as; (a.b.c.d)!n

            IPAddress ipAddr;
            // Everything after the first '!' is dropped. With no '!' the whole string is used.
            string[] nodeAddressParts = address.Split(new[] { "!" }, StringSplitOptions.None);
            // Every parenthesis is removed, not only the outer pair.
            string buffer = nodeAddressParts[0].Replace("(", "");
            string ipAddress = buffer.Replace(")", "");

            // Type cast string to IP Address
            try
            {
                ipAddr = System.Net.IPAddress.Parse(ipAddress);
            }
            catch (Exception)
            {
                // A failed parse returns null, the same as empty input, so callers can't tell the
                // two apart.
                ipAddr = null;
            }
            return ipAddr;
        }
    }
}
