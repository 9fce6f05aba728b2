/*
 * Decodes the bytes that answer a sync-info request into typed nullable properties and a status
 * table keyed by attribute. The caller must assign ResponseData before Request, because the
 * Request setter parses ResponseData straight away. Parsing reads an overall status and an
 * attribute count, then one record per attribute. Only when the request is an
 * EcmpSyncInfoGetRequest does each record also carry a length byte and value bytes. A record whose
 * length or attribute is not recognised is skipped by its declared length and marked
 * OK_WITH_FAILURES, and it downgrades an OK overall status, so one bad record does not stop the
 * rest being read.
 */
using System;
using System.Collections.Generic;

namespace FenveZa.CommsServer
{
    public class ECMPSyncInfoResponse : ECMPUserResponse
    {
        /// <summary>
        /// Holds each attribute's status as returned, or as replaced by the parser's catch; an
        /// attribute that repeats keeps the later entry.
        /// </summary>
        private readonly Dictionary<T_SYNC_INFO_ATTRIBUTE, T_SYNC_INFO_STATUS> _attributeInfo;

        private ECMPSyncInfoRequest _request;

        public ECMPSyncInfoRequest Request
        {
            get
            {
                return _request;
            }
            // Setting this runs the parse, so ResponseData must already hold the payload; setting
            // it again parses again into the same table and properties.
            internal set
            {
                _request = value;

                ProcessResponseData();
            }
        }

        internal byte[] ResponseData { get; set; }

        /// <summary>
        /// Reads through to the request, so Request must be set before this is used.
        /// </summary>
        public T_SYNC_INFO_REQUEST_MODE Mode { get { return _request.Mode; } }

        public T_SYNC_INFO_OVERALL_STATUS OverallStatus { get; set; }

        public Dictionary<T_SYNC_INFO_ATTRIBUTE, T_SYNC_INFO_STATUS> AttributeInfo
        {
            get { return _attributeInfo; }
        }

        /// <summary>
        /// Each nullable value from here down stays null unless a get response returned
        /// DATA_FOLLOWS for its attribute with the length its case expects.
        /// </summary>
        public byte? SyncStatus { get; internal set; }

        public ulong? GrandmasterEUI { get; internal set; }

        public uint? MotionCycleTime { get; internal set; }

        public int? JitterFromGM { get; internal set; }

        public uint? JitterThreshold { get; internal set; }

        public uint? PTPTime { get; internal set; }

        public T_SYNC_INFO_PROTOCOL_LAYER? ProtocolLayer { get; internal set; }

        public T_SYNC_INFO_DELAY_METHOD? DelayMethod { get; internal set; }

        public T_SYNC_INFO_ONE_STEP_TWO_STEP? OneStepTwoStep { get; internal set; }

        public byte? InhibitDriveSync { get; internal set; }

        public byte? PreferredSyncMaster { get; internal set; }

        public byte? ClockDomain { get; internal set; }

        public uint? SyncStableWindow { get; internal set; }

        public ECMPSyncInfoResponse()
        {
            _attributeInfo = new Dictionary<T_SYNC_INFO_ATTRIBUTE, T_SYNC_INFO_STATUS>();
        }

        public T_SYNC_INFO_STATUS GetAttributeStatus(T_SYNC_INFO_ATTRIBUTE attribute)
        {
            T_SYNC_INFO_STATUS status;

            // An attribute absent from the response reports ATTRIBUTE_NOT_FOUND instead of
            // throwing.
            if (_attributeInfo.TryGetValue(attribute, out status))
            {
                return status;
            }
            else
            {
                return T_SYNC_INFO_STATUS.ATTRIBUTE_NOT_FOUND;
            }
        }

        /// <summary>
        /// Walks ResponseData with one running offset. The get layout is [overall status][count],
        /// then [id][status][length][data] per attribute; other requests send only [id][status] per
        /// attribute. Example get payload: overall, 1, SYNC_STATUS id, DATA_FOLLOWS, 1, 7 sets
        /// SyncStatus to 7 and leaves offset at 6.
        /// </summary>
        private void ProcessResponseData()
        {
            int offset = 0;

            // The byte is cast through sbyte so that 0x80 to 0xFF become negative enum values; for
            // example, 0xFF gives -1.
            OverallStatus = (T_SYNC_INFO_OVERALL_STATUS)(sbyte)ResponseData[offset++];

            // The count is one unsigned byte, so at most 255 records are read; a count of zero
            // leaves the table empty.
            int numAttributes = ResponseData[offset++];

            while (numAttributes-- > 0)
            {
                T_SYNC_INFO_ATTRIBUTE attribute = (T_SYNC_INFO_ATTRIBUTE)ResponseData[offset++];

                T_SYNC_INFO_STATUS attributeStatus = (T_SYNC_INFO_STATUS)(sbyte)ResponseData[offset++];

                // The status is recorded before any value is checked, so the catch below can
                // overwrite it.
                _attributeInfo[attribute] = attributeStatus;

                // Only get responses carry a length and data; for other modes the record ends
                // after the status byte.
                if (Request is EcmpSyncInfoGetRequest)
                {
                    byte responseLength = ResponseData[offset++];

                    // A status other than DATA_FOLLOWS still has its length byte honoured, so
                    // offset skips those bytes to land on the next record.
                    if (attributeStatus != T_SYNC_INFO_STATUS.DATA_FOLLOWS)
                    {
                        offset += responseLength;
                        continue;
                    }

                    try
                    {
                        // Each case compares the declared length with the attribute's fixed size
                        // before reading, so a mismatch throws while offset still points at the
                        // first data byte.
                        switch (attribute)
                        {
                            case T_SYNC_INFO_ATTRIBUTE.SYNC_STATUS:
                            {
                                if (responseLength != 1)
                                {
                                    throw new ArgumentOutOfRangeException(string.Format("Attribute Data Length mismatch, expected {0}, got {1}",
                                        1,
                                        responseLength
                                    ));
                                }

                                SyncStatus = ResponseData[offset++];
                            }
                            break;

                            case T_SYNC_INFO_ATTRIBUTE.GRANDMASTER_EUI:
                            {
                                if (responseLength != 8)
                                {
                                    throw new ArgumentOutOfRangeException(string.Format("Attribute Data Length mismatch, expected {0}, got {1}",
                                        8,
                                        responseLength
                                    ));
                                }

                                // Eight bytes are read with BitConverter and passed through
                                // SwapByteOrder, then stored unsigned; the cast keeps the bit
                                // pattern, so a negative long becomes a large ulong.
                                long grandmasterEUI = BitConverter.ToInt64(ResponseData, offset);

                                GrandmasterEUI = (ulong)ByteManipulators.SwapByteOrder(grandmasterEUI);

                                offset += 8;
                            }
                            break;

                            case T_SYNC_INFO_ATTRIBUTE.MOTION_CYCLE_TIME:
                            {
                                if (responseLength != 4)
                                {
                                    throw new ArgumentOutOfRangeException(string.Format("Attribute Data Length mismatch, expected {0}, got {1}",
                                        4,
                                        responseLength
                                    ));
                                }

                                // Four-byte values follow the same pattern: read with
                                // BitConverter, pass through SwapByteOrder, then advance offset by
                                // 4 to the next record.
                                int motionCycleTime = BitConverter.ToInt32(ResponseData, offset);

                                MotionCycleTime = (uint)ByteManipulators.SwapByteOrder(motionCycleTime);

                                offset += 4;
                            }
                            break;

                            case T_SYNC_INFO_ATTRIBUTE.JITTER_FROM_GM:
                            {
                                if (responseLength != 4)
                                {
                                    throw new ArgumentOutOfRangeException(string.Format("Attribute Data Length mismatch, expected {0}, got {1}",
                                        4,
                                        responseLength
                                    ));
                                }

                                int jitterFromGM = BitConverter.ToInt32(ResponseData, offset);

                                // This is the only four-byte value kept signed, so negative jitter
                                // values keep their sign.
                                JitterFromGM = ByteManipulators.SwapByteOrder(jitterFromGM);

                                offset += 4;
                            }
                            break;

                            case T_SYNC_INFO_ATTRIBUTE.JITTER_THRESHOLD:
                            {
                                if (responseLength != 4)
                                {
                                    throw new ArgumentOutOfRangeException(string.Format("Attribute Data Length mismatch, expected {0}, got {1}",
                                        4,
                                        responseLength
                                    ));
                                }

                                int jitterThreshold = BitConverter.ToInt32(ResponseData, offset);

                                JitterThreshold = (uint)ByteManipulators.SwapByteOrder(jitterThreshold);

                                offset += 4;
                            }
                            break;

                            case T_SYNC_INFO_ATTRIBUTE.PTP_TIME:
                            {
                                if (responseLength != 4)
                                {
                                    throw new ArgumentOutOfRangeException(string.Format("Attribute Data Length mismatch, expected {0}, got {1}",
                                        4,
                                        responseLength
                                    ));
                                }

                                int ptpTime = BitConverter.ToInt32(ResponseData, offset);

                                PTPTime = (uint)ByteManipulators.SwapByteOrder(ptpTime);

                                offset += 4;
                            }
                            break;

                            case T_SYNC_INFO_ATTRIBUTE.PROTOCOL_LAYER:
                            {
                                if (responseLength != 1)
                                {
                                    throw new ArgumentOutOfRangeException(string.Format("Attribute Data Length mismatch, expected {0}, got {1}",
                                        1,
                                        responseLength
                                    ));
                                }

                                // Single-byte enums are cast without sbyte, so the byte value maps
                                // directly in the range 0 to 255.
                                ProtocolLayer = (T_SYNC_INFO_PROTOCOL_LAYER)ResponseData[offset++];
                            }
                            break;

                            case T_SYNC_INFO_ATTRIBUTE.DELAY_METHOD:
                            {
                                if (responseLength != 1)
                                {
                                    throw new ArgumentOutOfRangeException(string.Format("Attribute Data Length mismatch, expected {0}, got {1}",
                                        1,
                                        responseLength
                                    ));
                                }

                                DelayMethod = (T_SYNC_INFO_DELAY_METHOD)ResponseData[offset++];
                            }
                            break;

                            case T_SYNC_INFO_ATTRIBUTE.ONE_STEP_TWO_STEP:
                            {
                                if (responseLength != 1)
                                {
                                    throw new ArgumentOutOfRangeException(string.Format("Attribute Data Length mismatch, expected {0}, got {1}",
                                        1,
                                        responseLength
                                    ));
                                }

                                OneStepTwoStep = (T_SYNC_INFO_ONE_STEP_TWO_STEP)ResponseData[offset++];
                            }
                            break;

                            case T_SYNC_INFO_ATTRIBUTE.INHIBIT_DRIVE_SYNC:
                            {
                                if (responseLength != 1)
                                {
                                    throw new ArgumentOutOfRangeException(string.Format("Attribute Data Length mismatch, expected {0}, got {1}",
                                        1,
                                        responseLength
                                    ));
                                }

                                InhibitDriveSync = ResponseData[offset++];
                            }
                            break;

                            case T_SYNC_INFO_ATTRIBUTE.PREFERRED_SYNC_MASTER:
                            {
                                if (responseLength != 1)
                                {
                                    throw new ArgumentOutOfRangeException(string.Format("Attribute Data Length mismatch, expected {0}, got {1}",
                                        1,
                                        responseLength
                                    ));
                                }

                                PreferredSyncMaster = ResponseData[offset++];
                            }
                            break;

                            case T_SYNC_INFO_ATTRIBUTE.CLOCK_DOMAIN:
                            {
                                if (responseLength != 1)
                                {
                                    throw new ArgumentOutOfRangeException(string.Format("Attribute Data Length mismatch, expected {0}, got {1}",
                                        1,
                                        responseLength
                                    ));
                                }

                                ClockDomain = ResponseData[offset++];
                            }
                            break;

                            case T_SYNC_INFO_ATTRIBUTE.SYNC_STABLE_WINDOW:
                            {
                                if (responseLength != 4)
                                {
                                    throw new ArgumentOutOfRangeException(string.Format("Attribute Data Length mismatch, expected {0}, got {1}",
                                        4,
                                        responseLength
                                    ));
                                }

                                int syncStableWindow = BitConverter.ToInt32(ResponseData, offset);

                                SyncStableWindow = (uint)ByteManipulators.SwapByteOrder(syncStableWindow);

                                offset += 4;
                            }
                            break;

                            default:
                                // An attribute without a case is handled by the catch below in the
                                // same way as a length mismatch.
                                throw new ArgumentOutOfRangeException(string.Format("Unknow attribute specified: {0}", attribute));
                        }
                    }
                    catch (ArgumentOutOfRangeException) // indicates a parsing error advance offset
                        // to the next attribute and carry on
                    {
                        // The catch handles both length mismatches and unknown attributes,
                        // replacing the returned status with OK_WITH_FAILURES.
                        _attributeInfo[attribute] = T_SYNC_INFO_STATUS.OK_WITH_FAILURES;

                        // Only OK is downgraded; any other overall status already reports a
                        // problem and is kept.
                        if (OverallStatus == T_SYNC_INFO_OVERALL_STATUS.OK)
                        {
                            OverallStatus = T_SYNC_INFO_OVERALL_STATUS.OK_WITH_FAILURES;
                        }
                        
                        // The full declared length is added because no throw site advances offset
                        // first. Example: PTP_TIME with length 2 skips those 2 bytes, and parsing
                        // resumes at the next attribute id.
                        offset += responseLength;
                    }
                }
            }
        }
    }
}
