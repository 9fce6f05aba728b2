/*
 * Collects address and request pairs for one section and turns them into a byte block. The block
 * is a two-byte request count, then for each request six bytes of overhead followed by the ECMP
 * message bytes that the supplied engine builds. SmlSectionResponse later reads this same overhead
 * layout back.
 */
using System.Collections.Generic;
using FenveZa.CommsServer.Internal;

namespace FenveZa.CommsServer
{
    /// <summary>
    /// Holds the requests of one section in the order they were added; a request's place is the
    /// index its response is matched by.
    /// </summary>
    sealed class SmlSection
    {
        internal List<KeyValuePair<CommsAddress, ECMPUserRequest>> Requests = new List<KeyValuePair<CommsAddress, ECMPUserRequest>>();

        internal T_STATUS AddRequest(CommsAddress address, ECMPUserRequest request)
        {
            // Once 50 requests are held the add is refused and the list is left as it was.
            if (Requests.Count >= SmlCommsUser.MaximumRequestsPerSection)
            {
                return T_STATUS.FAILED;
            }

            Requests.Add(new KeyValuePair<CommsAddress, ECMPUserRequest>(address, request));

            return T_STATUS.OK;
        }
        // Generates the bytes for this SML Section
        internal byte[] ToBytes(ECMPTxRxLayer engine)
        {
            var count = Requests.Count;
            var merger = new ByteArrayMerger();

            // The count is produced by ByteConverter, while the per-request length below is
            // written with the big-endian helper.
            merger.Add(ByteConverter.GetBytes((ushort)count));

            for (var i = 0; i < count; i++)
            {
                var entry = Requests[i];
                var address = entry.Key;
                var ecmpRequest = MessageQueue.ConstructMessage(entry.Value);
                var embeddedBytes = engine.GetEcmpMessage(address, ecmpRequest);
                var overhead = new byte[6];

                // Bytes 0 and 1 hold the index and a check copy of it XORed with 0x55, so index 3
                // gives 0x03, 0x56. The byte cast keeps only the low byte, which is enough because
                // a section holds at most 50 requests.
                overhead[0] = (byte)i;
                overhead[1] = (byte)(i ^ 0x55);
                overhead[2] = 0;
                overhead[3] = 0;

                var p = 4;

                // Bytes 4 and 5 carry the embedded message length, big-endian. p starts at 4 so
                // the write lands after the two zero bytes.
                ByteManipulators.ToBigEndianBytesINT16(overhead, ref p, embeddedBytes.Length);

                merger.Add(overhead);
                merger.Add(embeddedBytes);
            }

            return merger.Bytes;
        }

    }
}
