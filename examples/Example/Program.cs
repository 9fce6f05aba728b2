/*
 * Registers a simulated drive at a local IP address, then runs one blocking comms user through
 * identify, parameter write, typed read, file write and directory list against that drive,
 * printing each status. Each call returns a status and hands its reply through an out argument,
 * which is null-checked before use. The user is disposed when the using block ends, whichever way
 * Main returns.
 */
using System;
using System.Linq;
using System.Text;
using CTCOMMSSERVERLib;
using FenveZa.CommsServer;

namespace Example
{
    /// <summary>
    /// Uses the library as a caller would, against a drive on the comms engine stand-in's
    /// simulated network.
    /// </summary>
    internal static class Program
    {
        private static int Main()
        {
            // A simulated drive on the stand-in's network.
            const string driveIp = "127.0.0.2";
            SimulatedNetwork.AddEthernetDrive(driveIp, new SimulatedDrive { SerialNumber = "1000234", DeviceName = "Conveyor" }
                .SetParameter(1, 21, 500, SimulatedDrive.DataType.Int32, decimalPlaces: 1));

            using (var user = new BlockingCommsUser())
            {
                user.Go(Protocol.EthernetProtocol());
                var drive = CommsAddress.CreateIPAddress(driveIp);

                var status = user.Identify(drive, new ECMPIdentifyRequest { Attribute = T_IDENTIFY_ATTRIBUTE.SERIAL_NUMBER }, out var identity);
                Console.WriteLine("Identify: {0}, serial number {1}", status, identity?.AttributeData);

                // The raw integer 1234 with one decimal place stands for 123.4, as the printed
                // label shows.
                status = user.Write(drive, new ECMPWriteRequest(1, 21, new ParameterValue(1234), 1), out var written);
                Console.WriteLine("Write 1.21 = 123.4: {0}, {1}", status, written?.OverallStatus);

                status = user.ReadWithType(drive, new ECMPReadWithTypeRequest(1, 21), out var read);
                // Single throws when the reply holds no value or more than one, so this relies on
                // the request naming exactly one parameter.
                var value = read?.ParameterValues.Single();
                // INTData is printed as the raw integer, and DecimalPlaces separately, with no
                // scaling applied here.
                Console.WriteLine("Read 1.21: {0}, {1} with {2} decimal place(s)", status, value?.ValueAndStatus.Value.INTData, value?.DecimalPlaces);

                byte[] text = Encoding.ASCII.GetBytes("Hello from the example");
                status = user.FileWriteBytes(drive, new FileWriteBytesMessageRequest(text, "/hello.txt"), out _);
                Console.WriteLine("Write /hello.txt: {0}", status);

                status = user.FileList(drive, new FileListRequest("/"), out var list);
                Console.WriteLine("List /: {0}", status);
                // A failed list can leave the reply null, so an empty sequence stands in and
                // nothing is printed.
                foreach (var entry in list?.DirectoryEntries ?? Enumerable.Empty<DirectoryEntry>())
                    Console.WriteLine("  {0} {1}", entry.Type, entry.Filename);

                // Only the final list status sets the exit code; earlier failures are printed but
                // do not make it 1.
                return status == T_RESPONSE_STATUS.OK ? 0 : 1;
            }
        }
    }
}
