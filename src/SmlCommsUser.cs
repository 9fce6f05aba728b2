using System;
using System.Collections.Generic;
using System.IO;

namespace FenveZa.CommsServer
{
    /// <summary>
    /// Provides an implementation of <see cref="ICommsUser"/> that builds an SML (Serial Message List).
    /// </summary>
    /// <remarks>
    /// <para>
    /// This <see cref="ICommsUser"/> creates a list of requests (<see cref="SmlSection">sections</see> of
    /// the SML), which allows the sequential execution of SML messages.
    /// </para>
    /// <para>
    /// When started with a stream, the queued requests are written to that stream as an SML data block
    /// when <see cref="Stop"/> is called.
    /// </para>
    /// <para>
    /// Response data from an SML executor is turned into a list of section responses by
    /// <see cref="ProcessResponse"/>, in the order that the sections were added.
    /// </para>
    /// </remarks>
    public sealed class SmlCommsUser : ICommsUser
    {
        /// <summary>
        /// Defines the ID for an SML buffer stream.
        /// <code><![CDATA[
        /// 0       1       2       3       4       5       6       7
        /// ,0x53 ,0x4D ,0x4C  , id  ,              CRC
        /// ]]></code>
        /// </summary>
        private const uint SmlHeaderId = 0x534D_4C00; // SML + 0x00

        /// <summary>
        /// Defines the key used to define the SML Version in the header ID.
        /// </summary>
        private const uint SmlHeaderIdVersionMask = 0x0000_00FF;

        /// <summary>
        /// Defines the current version number for an SML buffer.
        /// </summary>
        public const byte SmlVersion = 0;

        /// <summary>
        /// Defines the maximum number of sections which can be present in an SML stream.
        /// </summary>
        public const int MaximumSectionCount = 50;

        /// <summary>
        /// Defines the maximum number of messages which can be present within an SML section.
        /// </summary>
        public const int MaximumRequestsPerSection = 50;

        /// <summary>
        /// Defines the start of the section count, after the above header data.
        /// </summary>
        private const int SectionCountOffset = 8;

        /// <summary>
        /// Defines the 4-byte boundary requirement for message buffer construction.
        /// </summary>
        private const int PadToBoundary = 4;

        /// <summary>
        /// Provides the setting for indicating that the SML command should ignore errors verifying
        /// the overall (SML Data) CRC.
        /// </summary>
        private const string OptionSmlIgnoreCrcMismatch = "SmlIgnoreCrcMismatch";

        /// <summary>
        /// CRC of the section data from the last WriteSml call; the header carries the same value.
        /// </summary>
        public uint DataCrc { get; private set; }

        // This user provides SML requests directly to an ECMP layer which records the
        // messages that have been requested.
        private readonly List<SmlSection> _sections = new List<SmlSection>();

        /// <summary>
        /// Set only by Go(Stream); when set, Stop writes the queued sections to it before releasing
        /// the engine.
        /// </summary>
        private System.IO.Stream _smlStream;
        private SmlSection _currentSmlSection;
        /// <summary>
        /// Non-null between Go and Stop; every Go overload fails while it is set, so a second Go
        /// needs a Stop first.
        /// </summary>
        private ECMPTxRxLayer _ecmpEngine;
        private CommsAddress _commsAddress;

        public int MaxTransmitBufferSizeBytes { get; set; }

        public Protocol TheProtocol { get; private set; }

        public CommsAddress CommsAddress
        {
            get => _commsAddress;
            set => _commsAddress = value;
        }

        /// <summary>
        /// Requests queued before CommsAddress is changed are stored with the intercept address,
        /// because QueueRequest records the address current at the time of queuing.
        /// </summary>
        public SmlCommsUser()
        {
            // Intercept the address by default.
            _commsAddress = CommsAddress.InterceptAddress;
        }

        /// <summary>
        /// Starts a fresh batch: clears earlier sections and forgets any stream, so Stop will not
        /// write anything.
        /// </summary>
        public T_STATUS Go()
        {
            if (_ecmpEngine != null)
            {
                return T_STATUS.FAILED;
            }

            _sections.Clear();
            _smlStream = null;
            _currentSmlSection = null;

            return InternalGo();
        }

        /// <summary>
        /// A null or read-only stream fails before any state is cleared, so a previous batch
        /// survives a rejected call.
        /// </summary>
        public T_STATUS Go(Stream s)
        {
            if (_ecmpEngine != null)
            {
                return T_STATUS.FAILED;
            }

            if (s == null ||
                !s.CanWrite)
            {
                return T_STATUS.FAILED;
            }

            _sections.Clear();
            _currentSmlSection = null;
            _smlStream = s;

            return InternalGo();
        }

        /// <summary>
        /// Keeps the protocol for Transmit; it stays set after Stop and later Go calls that do not
        /// take a protocol.
        /// </summary>
        public T_STATUS Go(Protocol protocol)
        {
            if (_ecmpEngine != null)
            {
                return T_STATUS.FAILED;
            }

            _sections.Clear();
            _smlStream = null;
            _currentSmlSection = null;
            TheProtocol = protocol;

            return InternalGo();
        }

        /// <summary>
        /// Does nothing unless Go has succeeded. The stream write result is ignored, and the stream
        /// is neither flushed nor closed here.
        /// </summary>
        public void Stop()
        {
            if (_ecmpEngine == null)
            {
                return;
            }

            if (_smlStream != null)
            {
                WriteSml(_smlStream, out var _);
            }

            _ecmpEngine = null;
        }

        /// <summary>
        /// Layout: 8-byte header (big-endian ID then CRC), then a 2-byte section count, 4 bytes per
        /// section offset, the section bodies, and padding to a 4-byte boundary.
        /// </summary>
        public T_STATUS WriteSml(Stream outputStream, out uint crc)
        {
            crc = 0;

            if (outputStream == null || !outputStream.CanWrite)
            {
                return T_STATUS.FAILED;
            }

            // Build the command data, section by section:
            var dataBytes = new Internal.ByteArrayMerger();
            // Example: 3 sections give 2 + 3 * 4 = 14 bytes of count and offset table.
            var sectionIndices = new byte[2 + (4 * _sections.Count)];
            var bufferPointer = 0;

            ByteManipulators.ToBigEndianBytesUINT16(sectionIndices,
                                                    ref bufferPointer,
                                                    (ushort)_sections.Count);
            dataBytes.Add(sectionIndices);

            // Gather all of the data for each section.
            uint sectionOffset = 0;

            foreach (var section in _sections)
            {
                // Offsets are relative to the end of the offset table, not to the start of the
                // stream; the first section is always at 0.
                ByteManipulators.ToBigEndianBytesUINT32(sectionIndices, ref bufferPointer, sectionOffset);
                // Needs the engine from Go; it is the engine that builds each embedded message.
                var sectionBytes = section.ToBytes(_ecmpEngine);
                sectionOffset += (uint)sectionBytes.Length;
                dataBytes.Add(sectionBytes);
            }

            // Ensure the section data has correct padding.
            dataBytes.AddPadding(PadToBoundary);

            // The CRC covers this whole block, padding included, but not the 8 header bytes.
            var sectionData = dataBytes.Bytes;

            var headerBytes = new byte[SectionCountOffset];
            var headerPointer = 0;

            // Project the identification ID for the SML
            ByteManipulators.ToBigEndianBytesUINT32(headerBytes,
                                                    ref headerPointer,
                                                    SmlHeaderId);

            // Calculate the CRC of the section data
            crc = CRC32.Calculate(sectionData,
                                  sectionData.Length,
                                  CRC32.T_CRC_DIRECTION.FORWARD_INCREMENT);

            // The CRC goes into bytes 4 to 7, right after the ID, so sections start at
            // SectionCountOffset.
            ByteManipulators.ToBigEndianBytesUINT32(headerBytes,
                                                    ref headerPointer,
                                                    crc);

            // Recorded before the stream writes; if a write throws, DataCrc already holds the new
            // value.
            DataCrc = crc;

            // Write the data to the nominated outputs.
            outputStream.Write(headerBytes, 0, headerBytes.Length);
            outputStream.Write(sectionData, 0, sectionData.Length);

            return T_STATUS.OK;
        }

        /// <summary>
        /// Fails before Go and once 50 sections exist. Later requests go into the new section until
        /// the next call.
        /// </summary>
        public T_STATUS NewSection()
        {
            if (_ecmpEngine == null ||
                _sections.Count >= MaximumSectionCount)
            {
                return T_STATUS.FAILED;
            }

            _currentSmlSection = new SmlSection();
            _sections.Add(_currentSmlSection);

            return T_STATUS.OK;
        }

        /// <summary>
        /// Processes response bytes from an SML executor, returning a list of <see cref="SmlSectionResponse"/> items.
        /// </summary>
        /// <param name="responseBytes">The received bytes to process.</param>
        /// <param name="responses">The collection of <see cref="SmlSectionResponse"/> to output.</param>
        /// <returns>The result of the processing.</returns>
        public SmlProcessingResult ProcessResponse(byte[] responseBytes,
                                                   out List<SmlSectionResponse> responses)
        {
            var result = SmlProcessingResult.Ok;
            // Without an active session a temporary engine is used, so responses can be decoded
            // from stored data.
            var engine = _ecmpEngine ?? new ECMPTxRxLayer();

            responses = new List<SmlSectionResponse>();

            // Confirm the SML ID is known
            var headerResult = ValidateSmlHeader(responseBytes);

            if (headerResult != SmlProcessingResult.Ok)
            {
                // Terminate processing
                return headerResult;
            }

            var responsePosition = SectionCountOffset;

            ByteManipulators.FromBigEndianBytesUINT16(responseBytes,
                                                      ref responsePosition,
                                                      out var sectionCount);

            // With no queued sections (for example after a fresh Go), the count check is skipped
            // and responses are decoded without matching requests.
            var sectionsFromRequester = _sections.Count;

            if (sectionsFromRequester > 0 &&
                sectionCount != sectionsFromRequester)
            {
                // A count mismatch is reported but does not stop decoding; responses beyond the
                // queued sections get no request.
                result = SmlProcessingResult.SectionCountMismatch;
            }

            // Start of section indexes
            var headerOffset = (uint)responsePosition + (sectionCount * 4u);

            // Each offset is added to headerOffset, mirroring WriteSml, so the two must use the
            // same table layout.
            for (var i = 0; i < sectionCount; i++)
            {
                ByteManipulators.FromBigEndianBytesUINT32(responseBytes,
                                                          ref responsePosition,
                                                          out var thisSectionPosition);

                var requestSection = i < sectionsFromRequester ? _sections[i] : null;
                var resp = SmlSectionResponse.FromBytes(engine,
                                                        responseBytes,
                                                        headerOffset + thisSectionPosition,
                                                        requestSection);
                
                // One malformed section discards the whole result, even though earlier sections
                // were already decoded.
                if (resp == null)
                {
                    return SmlProcessingResult.InvalidSectionResponse;
                }

                responses.Add(resp);
            }

            return result;
        }

        /// <summary>
        /// Checks the protocol and that something is queued, then always throws once both checks
        /// pass.
        /// </summary>
        public T_STATUS Transmit(CommsAddress address, int responseTimeout)
        {
            if (TheProtocol == null)
            {
                return T_STATUS.FAILED_NOT_REGISTERED;
            }

            if (_sections.Count == 0)
            {
                return T_STATUS.FAILED;
            }

            throw new NotSupportedException();
        }

        public T_STATUS Info(ECMPInfoRequest request) => QueueRequest(request);

        public T_STATUS Interrogate(ECMPInterrogateRequest request) => QueueRequest(request);

        public T_STATUS Read(ECMPReadRequest request) => QueueRequest(request);

        public T_STATUS ReadWithType(ECMPReadWithTypeRequest request) => QueueRequest(request);

        public T_STATUS Write(ECMPWriteRequest request) => QueueRequest(request);

        public T_STATUS ObjectInfo(ECMPObjectInfoRequest request) => QueueRequest(request);

        public T_STATUS GetNextObjects(ECMPGetNextObjectsRequest request) => QueueRequest(request);

        public T_STATUS FileDelete(FileDeleteMessageRequest request) => QueueRequest(request);

        public T_STATUS FolderCreate(FolderCreateMessageRequest request) => QueueRequest(request);

        public T_STATUS GetSyncInfo(ECMPSyncInfoRequest request) => QueueRequest(request);

        public T_STATUS CyclicLink(ECMPCyclicLinkRequestBase request) => QueueRequest(request);

        public T_STATUS GetDiagnostics(ECMPDiagnosticRequest request) => QueueRequest(request);

        public T_STATUS GetProgramStatus(ECMPProgramStatusRequest request) => QueueRequest(request);

        public T_STATUS SetProgramControl(ECMPProgramControlRequest request) => QueueRequest(request);

        /// <summary>
        /// The engine's presence marks the session as active for NewSection and Stop.
        /// </summary>
        private T_STATUS InternalGo()
        {
            _ecmpEngine = new ECMPTxRxLayer();

            return T_STATUS.OK;
        }

        // Determines whether the supplied bytes indicate SML ID
        private static SmlProcessingResult ValidateSmlHeader(byte[] data)
        {
            // Require minimum operation of Identification + Version
            if (data == null || data.Length < 10)
            {
                // Ten bytes is the 8-byte header plus the two-byte section count read later.
                return SmlProcessingResult.FailedUnrecognisedFormat;
            }

            var idPosition = 0;

            ByteManipulators.FromBigEndianBytesUINT32(data, ref idPosition, out var id);

            // The low byte holds the version, so any version shares the same ID check.
            if ((id & ~SmlHeaderIdVersionMask) != SmlHeaderId)
            {
                return SmlProcessingResult.FailedUnrecognisedFormat;
            }

            if ((id & SmlHeaderIdVersionMask) != 0)
            {
                return SmlProcessingResult.FailedUnsupportedVersion;
            }

            // Verify CRC from data, starting at the section start.
            ByteManipulators.FromBigEndianBytesUINT32(data,
                                                      ref idPosition,
                                                      out var headerCrc);

            // Covers bytes 8 to the end of the array, matching how WriteSml computes the CRC over
            // the section data.
            var calculatedCrc = CRC32.Calculate(data,
                                              SectionCountOffset,
                                              data.Length);

            // The setting lets a CRC mismatch pass; ID and version are still checked.
            if (!Settings.GeneralSettings.IsSet(OptionSmlIgnoreCrcMismatch) &&
                calculatedCrc != headerCrc)
            {
                return SmlProcessingResult.FailedCrc;
            }

            return SmlProcessingResult.Ok;
        }

        private T_STATUS QueueRequest(ECMPUserRequest request)
        {
            // The first request opens a section on its own; this still fails before Go or when the
            // section limit is reached.
            if (_currentSmlSection == null && NewSection() != T_STATUS.OK)
            {
                return T_STATUS.FAILED;
            }

            // The current section may itself be full at 50 requests, in which case the call fails.
            return _currentSmlSection.AddRequest(_commsAddress, request);
        }
    }
}
