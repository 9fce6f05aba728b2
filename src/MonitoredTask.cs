/*
 * Holds a task ID and two free-resource byte readings, built either directly or by Parse from a
 * three-byte array.
 */
using System;
using System.Net.Sockets;

namespace FenveZa.CommsServer
{
    public class MonitoredTask
    {
        public byte TaskID { get; private set; }
        public byte FreeResource { get; private set; }
        public byte FreeResourceWorstCase { get; private set; }

        public MonitoredTask(byte id, byte freeResource, byte freeResourceWorstCase)
        {
            this.TaskID = id;
            this.FreeResource = freeResource;
            this.FreeResourceWorstCase = freeResourceWorstCase;
        }

        public static MonitoredTask Parse(byte[] rawData)
        {
            // Any length other than exactly three throws, so short or padded arrays never yield a
            // task.
            if(rawData.Length != 3)
            {
                throw new InvalidOperationException("Incorrect data passed into MonitoredTask - Parse");
            }

            // Bytes map in order, e.g. {5, 40, 12} gives TaskID 5, FreeResource 40 and
            // FreeResourceWorstCase 12.
            return new MonitoredTask(rawData[0], rawData[1], rawData[2]);
        }
    }
}
