/*
 * Queues read and write requests in an SmlCommsUser, writes them out with WriteSml and checks the
 * file layout byte by byte. It then feeds hand-built response files to ProcessResponse and checks
 * the decoded replies. Be16, Be32, Section and ResponseFile build those files most significant
 * byte first: four fixed header bytes, a CRC32 of the body, a section count and offset table, then
 * the sections padded to a multiple of four. QueueReadAndWrite and ReadAndWriteReplies belong
 * together, with one reply section for each queued section, in order.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using FenveZa.CommsServer;
using Microsoft.Win32;
using Xunit;

namespace FenveZa.CommsServer.Tests
{
    public class SmlCommsUserTests
    {
        /// <summary>
        /// Read, NewSection, then write: two sections of one request each.
        /// </summary>
        private static SmlCommsUser QueueReadAndWrite()
        {
            var sml = new SmlCommsUser();
            Assert.Equal(T_STATUS.OK, sml.Go());
            Assert.Equal(T_STATUS.OK, sml.Read(new ECMPReadRequest(1, 21)));
            Assert.Equal(T_STATUS.OK, sml.NewSection());
            Assert.Equal(T_STATUS.OK, sml.Write(new ECMPWriteRequest(1, 21, new ParameterValue(1500), 0)));
            return sml;
        }

        /// <summary>
        /// Most significant byte first, keeping only the low 16 bits, e.g. 300 gives {0x01, 0x2C}.
        /// </summary>
        private static byte[] Be16(int v) => new[] { (byte)(v >> 8), (byte)v };

        /// <summary>
        /// Most significant byte first, e.g. 13 gives {0x00, 0x00, 0x00, 0x0D}.
        /// </summary>
        private static byte[] Be32(uint v) => new[] { (byte)(v >> 24), (byte)(v >> 16), (byte)(v >> 8), (byte)v };

        /// <summary>One message of a section reply: index, its check byte, status, length and the reply.</summary>
        private static byte[] Message(int index, int status, byte[] reply) =>
            new[] { (byte)index, (byte)(index ^ 0x55) }.Concat(Be16(status)).Concat(Be16(reply.Length)).Concat(reply).ToArray();

        /// <summary>
        /// A section is its message count as two bytes followed by the messages back to back, so
        /// two messages start with {0x00, 0x02}.
        /// </summary>
        private static byte[] Section(params byte[][] messages) => Be16(messages.Length).Concat(messages.SelectMany(m => m)).ToArray();

        /// <summary>A response file: header, section table, and the sections.</summary>
        private static byte[] ResponseFile(params byte[][] sections)
        {
            // The body starts with the section count. Each offset is counted from the start of the
            // first section, so the first offset is always 0.
            var body = new List<byte>(Be16(sections.Length));
            uint offset = 0;
            // Sections of 22 and 15 bytes, for example, get offsets 0 and 22.
            foreach (var s in sections) { body.AddRange(Be32(offset)); offset += (uint)s.Length; }
            foreach (var s in sections) body.AddRange(s);
            while (body.Count % 4 != 0) body.Add(0);
            byte[] data = body.ToArray();
            // The CRC covers the padded body, but not the header bytes or the CRC field itself.
            uint crc = CRC32.Calculate(data, data.Length);
            return new byte[] { 0x53, 0x4D, 0x4C, 0x00 }.Concat(Be32(crc)).Concat(data).ToArray();
        }

        /// <summary>The replies to QueueReadAndWrite's sections: the read gives 1500, the write succeeds.</summary>
        private static byte[] ReadAndWriteReplies() => ResponseFile(
            Section(Message(0, 0, ReadReply)), Section(Message(0, 0, new byte[] { 0x01, 0x00, 0x03, 0x03, 0xFC, 0x92, 0x00, 0x01, 0x00 })));

        /// <summary>A read reply giving 1500.</summary>
        private static readonly byte[] ReadReply = { 0x01, 0x00, 0x02, 0x03, 0xFC, 0x90, 0x00, 0x01, 0x00, 0x05, 0x00, 0x00, 0x05, 0xDC };

        [Fact]
        public void WriteSmlLaysOutSectionsAndProcessResponseDecodesReplies()
        {
            var sml = QueueReadAndWrite();
            var stream = new MemoryStream();
            // WriteSml also returns the CRC it wrote, which DataCrc keeps.
            Assert.Equal(T_STATUS.OK, sml.WriteSml(stream, out uint crc));
            byte[] file = stream.ToArray();

            Assert.Equal(new byte[] { 0x53, 0x4D, 0x4C, 0x00 }, file.Take(4));
            Assert.Equal(Be32(crc), file.Skip(4).Take(4));
            Assert.Equal(crc, sml.DataCrc);
            // Padding makes the file length a multiple of four.
            Assert.Equal(0, file.Length % 4);

            // Two sections; the first holds the read, the second the write.
            var read = new byte[] { 0x00, 0x01, 0x00, 0x55, 0x00, 0x00, 0x00, 0x0D,
                                    0x01, 0x01, 0x02, 0x03, 0xFC, 0x10, 0x00,
                                    0x00, 0x01, 0x00, 0x01, 0x00, 0x15 };
            // The section count sits at offset 8, right after the header and CRC. The two
            // four-byte offsets follow at 10 and 14, the second equal to the first section's
            // length, and the sections begin at 18.
            Assert.Equal(Be16(2), file.Skip(8).Take(2));
            Assert.Equal(Be32(0), file.Skip(10).Take(4));
            Assert.Equal(Be32((uint)read.Length), file.Skip(14).Take(4));
            Assert.Equal(read, file.Skip(18).Take(read.Length));
            // The write section is taken as 15 bytes, and bytes 6 and 7 are left out of both
            // comparisons.
            byte[] write = file.Skip(18 + read.Length).Take(8 + 7).ToArray();
            Assert.Equal(new byte[] { 0x00, 0x01, 0x00, 0x55, 0x00, 0x00 }, write.Take(6));
            Assert.Equal(new byte[] { 0x01, 0x01, 0x03, 0x03, 0xFC, 0x12, 0x00 }, write.Skip(8));

            byte[] response = ReadAndWriteReplies();
            // Each reply is paired with its section's request and decoded into a typed response.
            Assert.Equal(SmlProcessingResult.Ok, sml.ProcessResponse(response, out var responses));
            Assert.Equal(2, responses.Count);
            Assert.True(responses.All(r => r.FullyProcessed));
            var readResponse = Assert.IsType<ECMPReadResponse>(responses[0].Responses.Single());
            Assert.Equal(1500, readResponse.ParameterValues.Single().Value.INTData);
            var writeResponse = Assert.IsType<ECMPWriteResponse>(responses[1].Responses.Single());
            Assert.Equal(T_PARAMETER_ACCESS_STATUS.OK, writeResponse.OverallStatus);
        }

        [Fact]
        public void ProcessResponsePairsEachReplyWithTheRequestAtItsIndex()
        {
            var sml = new SmlCommsUser();
            sml.Go();
            var first = new ECMPReadRequest(1, 21);
            var second = new ECMPReadRequest(1, 22);
            sml.Read(first);
            sml.Read(second);
            // The first message failed and carries no reply; the second answers its own request.
            byte[] response = ResponseFile(Section(Message(0, 1, new byte[0]), Message(1, 0, ReadReply)));

            Assert.Equal(SmlProcessingResult.Ok, sml.ProcessResponse(response, out var responses));
            var read = Assert.IsType<ECMPReadResponse>(responses.Single().Responses.Single());
            // The reply at index 1 is linked to the second request, even though it is the only
            // reply decoded.
            Assert.Same(second, read.Request);
            // The failed first message leaves the section not fully processed.
            Assert.False(responses.Single().FullyProcessed);
        }

        [Fact]
        public void EmbeddedMessageForAnIpAddressHasNoEthernetTag()
        {
            // Setting CommsAddress addresses each queued request to this IP address with option 2.
            var sml = new SmlCommsUser { CommsAddress = CommsAddress.CreateIPAddressWithOption("127.0.0.1", 2) };
            sml.Go();
            sml.Read(new ECMPReadRequest(1, 21));
            var stream = new MemoryStream();
            sml.WriteSml(stream, out _);
            // With one section, the offset table ends at 14. The comparison runs from offset 20 to
            // the end of the file, so nothing may follow these 16 bytes.
            Assert.Equal(new byte[] { 0x00, 0x0E, 0x02, 0x02, 0x01, 0x02, 0x03, 0xFC, 0x10, 0x00, 0x00, 0x01, 0x00, 0x01, 0x00, 0x15 },
                         stream.ToArray().Skip(20));
        }

        [Fact]
        public void ProcessResponseRejectsBadCrcAndUnknownHeader()
        {
            var sml = QueueReadAndWrite();
            byte[] response = ResponseFile(Section(Message(0, 0, ReadReply)));
            // Flipping the last byte, which the CRC covers, makes the stored CRC wrong.
            response[response.Length - 1] ^= 0xFF;
            Assert.Equal(SmlProcessingResult.FailedCrc, sml.ProcessResponse(response, out _));

            // The CRC is still wrong, yet the failure reported is the unrecognised header.
            response[0] = (byte)'X';
            Assert.Equal(SmlProcessingResult.FailedUnrecognisedFormat, sml.ProcessResponse(response, out _));
        }

        [Fact]
        public void ProcessResponseDecodesABadCrcWhenTheRegistryOptionIgnoresIt()
        {
            var sml = QueueReadAndWrite();
            byte[] response = ReadAndWriteReplies();
            // Byte 4 is the first byte of the stored CRC.
            response[4] ^= 0xFF;
            // Written under the current user's registry key, where any code reading this value
            // sees it until the finally block deletes it.
            Registry.SetValue(@"HKEY_CURRENT_USER\Software\FenveZa\Comms", "SmlIgnoreCrcMismatch", 1);
            try
            {
                Assert.Equal(SmlProcessingResult.Ok, sml.ProcessResponse(response, out var responses));
                var readResponse = Assert.IsType<ECMPReadResponse>(responses[0].Responses.Single());
                Assert.Equal(1500, readResponse.ParameterValues.Single().Value.INTData);
            }
            finally
            {
                // Deleting the value makes later ProcessResponse calls check the CRC again.
                using (RegistryKey options = Registry.CurrentUser.OpenSubKey(@"Software\FenveZa\Comms", true))
                    options.DeleteValue("SmlIgnoreCrcMismatch");
            }
        }
    }
}
