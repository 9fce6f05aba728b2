/*
 * Parses one section of an SML response block into decoded ECMP responses. When the originating
 * section is known, each reply is paired with the request at the same index. FromBytes reads a
 * two-byte reply count, then for each reply a six-byte overhead (index word, status code, embedded
 * size). It passes the embedded message to the engine and then to MessageQueue. After each reply
 * it moves the cursor by the declared embedded size, so the next overhead is found even when a
 * reply is not decoded.
 */
using System;
using System.Collections.Generic;

namespace FenveZa.CommsServer
{
    public sealed class SmlSectionResponse: ECMPUserResponse
    {
        public List<ECMPUserResponse> Responses { get; private set; }

        /// <summary>
        /// True only when every paired request produced a kept response. With no request section,
        /// Requests is empty, so this is true only if no responses were collected.
        /// </summary>
        public bool FullyProcessed => Responses.Count == Requests.Count;

        internal List<KeyValuePair<CommsAddress, ECMPUserRequest>> Requests = new List<KeyValuePair<CommsAddress, ECMPUserRequest>>();

        internal SmlSectionResponse()
        {
            Responses = new List<ECMPUserResponse>();
        }

        internal static SmlSectionResponse FromBytes(ECMPTxRxLayer ecmpEngine, byte[] data, uint offset, SmlSection requestSection)
        {
            if (ecmpEngine == null ||
                data == null)
            {
                // A null engine or buffer throws; a null return is kept for malformed data, which
                // ProcessResponse reports as an invalid section.
                throw new ArgumentNullException();
            }

            // The uint offset and the int expression are compared as long. A buffer shorter than
            // two bytes makes the right side negative, so any offset returns null.
            if (offset > data.Length - 2)
            {
                return null;
            }

            var temporaryOffset = (int)offset;
            ByteManipulators.FromBigEndianBytesUINT16(data,
                                                      ref temporaryOffset,
                                                      out ushort responseCount);
            var sml = new SmlSectionResponse();

            // If the request was supplied, this constructor will process the Response object for each
            // against the request at the reply's index.
            if (requestSection != null)
            {
                // The section's list is shared by reference, not copied, so the pairing uses
                // exactly the requests the section holds.
                sml.Requests = requestSection.Requests;
            }

            for (var i = 0; i < responseCount; i++)
            {
                // Each reply needs six overhead bytes before its embedded data can be located.
                if (temporaryOffset + 6 > data.Length)
                {
                    return null;
                }

                ByteManipulators.FromBigEndianBytesUINT16(data,
                                                          ref temporaryOffset,
                                                          out ushort indexData);
                ByteManipulators.FromBigEndianBytesUINT16(data,
                                                          ref temporaryOffset,
                                                          out ushort statusCode);
                ByteManipulators.FromBigEndianBytesUINT16(data,
                                                          ref temporaryOffset,
                                                          out ushort embeddedSize);

                // Process the index
                var index = indexData >> 8;
                var validateIndex = indexData & 0xff;

                // The high byte is the index and the low byte must equal it XOR 0x55, matching the
                // order SmlSection writes. For example, word 0x0356 passes with index 3. Any
                // mismatch rejects the whole section.
                if (validateIndex != (index ^ 0x55))
                {
                    return null;
                }

                // Parse the ECMP message
                var responseStartingOffset = temporaryOffset;

                // Messages with a non-zero status are skipped; each reply is paired with its
                // request by index.
                if (statusCode == 0 &&
                    ecmpEngine.ParseECMPHeader(data,
                                               embeddedSize,
                                               ref temporaryOffset,
                                               out var messageId,
                                               out var address))
                {
                    // The length passed is the embedded size minus the header bytes
                    // ParseECMPHeader consumed. For example, a size of 20 with 6 header bytes
                    // leaves 14 for the message body.
                    var message = ECMPMessageResponseBase.ConstructMessageFrom(data,
                                                                               temporaryOffset,
                                                                               embeddedSize - (temporaryOffset - responseStartingOffset),
                                                                               messageId);

                    // The break ends the loop but still returns the responses gathered so far,
                    // unlike the earlier null returns.
                    if (message == null)
                    {
                        // Exit, incomplete or corrupt data
                        break;
                    }

                    message.TimeStamp = DateTime.Now;

                    ECMPUserRequest originalRequest = null;

                    // Requests stays empty when no section was supplied, so no request is paired.
                    if (index < sml.Requests.Count)
                    {
                        // An index beyond the request list leaves originalRequest null, and it is
                        // passed to HandleResponse that way.
                        originalRequest = sml.Requests[index].Value;
                    }

                    MessageQueue.HandleResponse(message,
                                                originalRequest,
                                                out var polledResponse,
                                                out var _);

                    // Only non-null polled responses are kept, so Responses can be shorter than
                    // the reply count.
                    if (polledResponse != null)
                    {
                        sml.Responses.Add(polledResponse);
                    }
                }

                // The cursor is reset from the start of the embedded data, not from where parsing
                // stopped. This keeps skipped and partly parsed replies from throwing the next
                // overhead read out of line.
                temporaryOffset = responseStartingOffset + embeddedSize;
            }

            return sml;
        }
    }
}
