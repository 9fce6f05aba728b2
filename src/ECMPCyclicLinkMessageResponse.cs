/*
 * Decodes a cyclic link response frame into an ECMPCyclicLinkResponse. CreateFrom moves one cursor
 * through the byte array. It first reads three fixed header bytes (status, error index, mode),
 * then a body whose layout the mode chooses. List replies carry link numbers whose width depends
 * on which of the two cyclic link message IDs arrived. Get and info replies are a count followed
 * by tag and value pairs, and each tag decides how many bytes its value takes. Every read moves
 * the cursor, so reading the wrong width for one value misaligns all later values.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Text;
using FenveZa.CommsServer.Internal;

namespace FenveZa.CommsServer
{
    /// <summary>
    /// Holds the decoded fields in Response; ConstructMessageFrom sends both
    /// RSP_CYCLIC_LINK_MESSAGE_ID and RSP_CYCLIC_LINK2_MESSAGE_ID here.
    /// </summary>
    internal class ECMPCyclicLinkMessageResponse : ECMPMessageResponseBase
    {
        public ECMPCyclicLinkResponse Response { get; internal set; }

        /// <summary>
        /// Response is created up front so CreateFrom can assign its properties directly; fields
        /// absent from the frame keep their defaults, mostly null.
        /// </summary>
        public ECMPCyclicLinkMessageResponse()
        {
            Response = new ECMPCyclicLinkResponse();
        }

        /// <summary>
        /// from must index the status byte, and length counts the bytes from there to the end of
        /// the payload; messageId only matters in list mode, where it selects the link number
        /// width.
        /// </summary>
        public static ECMPCyclicLinkMessageResponse CreateFrom(Byte[] data, int from, int length, T_MESSAGE_ID messageId)
        {
            /**
            Response format is:
              Length             1 : byte
              MessageID          1 : byte
              Status             1 : byte
              ErrorEventIndex    1 : byte
              Mode               1 : byte
              -----
             
             Depending on mode there are now varying fields depending on the data requested.
              If mode == EXIST
              ExistenceState     1 : byte

              If Mode == LIST
              TxLinkCount        1 : byte             Number of Tx Links
                   TxLink       1*T : byte
              RxLinkCount        1 : byte             Number of Rx Links
                   RxLink       1*N : byte

              If Mode == SET
              #Changes           1 : byte             Number of Attribute changes
                   AttributeList 1*N : byte
             --------
               
              If Mode == GET            
              #Attributes        1 : byte             Number of Attributes returned.
                  AttributeTag   1 : byte             CyclicLink attribute Tag
                  AttributeValue 1*N : Variable       Value depends on Attribute Tag, see CyclicLinkRspValueType_t in ecmp_cyclic_link.h
             */

            var result = new ECMPCyclicLinkMessageResponse();
            
            // This is one past the last payload byte. For example, from 10 and length 3 give 13,
            // so a frame holding only the three header bytes leaves from equal to 13 and returns
            // early below.
            var valuesEnd = from + length;

            // Going through sbyte lets status bytes above 127 become negative enum values: 0xFF
            // becomes -1 rather than 255.
            result.Response.Status = (T_CYCLIC_LINK_STATUS)(sbyte)data[from++];
            result.Response.ErrorIndex = data[from++];

            // Mode is the last fixed header field and selects which body layout the switch below
            // decodes.
            result.Response.Mode = (T_CYCLIC_LINK_MODE)data[from++];

            // No more data, return
            if (from >= valuesEnd)
            {
                // A reply with no body still yields a result carrying status, error index and
                // mode.
                return result;
            }

            switch (result.Response.Mode)
            {
                case T_CYCLIC_LINK_MODE.EXIST:
                    result.Response.Exists = (T_CYCLIC_LINK_EXISTENCE_STATE)data[from++];
                    break;

                case T_CYCLIC_LINK_MODE.LIST:
                    {
                        // Message 179 carries each link number as two bytes, and the older message
                        // carries it as one byte; the Tx and Rx counts are one byte in both.
                        var isCyclicLink2 = messageId == T_MESSAGE_ID.RSP_CYCLIC_LINK2_MESSAGE_ID;

                        // The Tx count and links come before the Rx count, so the Rx count is
                        // found only after all Tx links are consumed. For example, in the one-byte
                        // format, 02 05 06 01 09 gives Tx {5, 6} and Rx {9}.
                        var numTxLinks = data[from++];
                        result.Response.TxLinks = new int[numTxLinks];
                        for (var i = 0; i < numTxLinks; i++)
                        {
                            if (isCyclicLink2)
                            {
                                ushort txLink;
                                // from is passed by ref so the helper's position carries on to the
                                // next link number.
                                ByteManipulators.FromBigEndianBytesUINT16(data, ref from, out txLink);
                                result.Response.TxLinks[i] = txLink;
                            }
                            else
                            {
                                result.Response.TxLinks[i] = data[from++];
                            }
                            
                        }

                        var numRxLinks = data[from++];
                        result.Response.RxLinks = new int[numRxLinks];
                        for (var i = 0; i < numRxLinks; i++)
                        {
                            if (isCyclicLink2)
                            {
                                ushort rxLink;
                                ByteManipulators.FromBigEndianBytesUINT16(data, ref from, out rxLink);
                                result.Response.RxLinks[i] = rxLink;
                            }
                            else
                            {
                                result.Response.RxLinks[i] = data[from++];
                            }
                        }

                        break;
                    }

                case T_CYCLIC_LINK_MODE.SET:
                    {
                        // Each change is a single attribute tag byte with no value, recorded in
                        // frame order.
                        var numChanges = data[from++];

                        var attributeList = new List<T_CYCLIC_LINK_ATTRIBUTE>();
                        for (var i = 0; i < numChanges; i++)
                        {
                            attributeList.Add((T_CYCLIC_LINK_ATTRIBUTE)data[from++]);
                        }

                        result.Response.SetAttributes = attributeList;

                        break;
                    }

                case T_CYCLIC_LINK_MODE.GET:
                case T_CYCLIC_LINK_MODE.GET_MAPPINGS:
                    {
                        var numAttributes = data[from++];
                        // Each entry is a tag byte followed by a value whose size depends on the
                        // tag. There is no per-value length, so each case below must consume
                        // exactly its value's bytes.
                        for (var i = 0; i < numAttributes; i++)
                        {
                            var attribute = (T_CYCLIC_LINK_ATTRIBUTE)data[from++];

                            switch (attribute)
                            {
                                case T_CYCLIC_LINK_ATTRIBUTE.STATE:
                                    result.Response.State = (T_CYCLIC_LINK_STATE)data[from++];
                                    break;

                                case T_CYCLIC_LINK_ATTRIBUTE.LINK_DIRECTION:
                                    result.Response.LinkDirection = (T_CYCLIC_LINK_LINK_DIRECTION)data[from++];
                                    break;

                                case T_CYCLIC_LINK_ATTRIBUTE.SYNCHRONISED:
                                    // Any non-zero byte counts as true.
                                    result.Response.Synchronised = (data[from++] != 0);
                                    break;

                                case T_CYCLIC_LINK_ATTRIBUTE.MOTION_ENGINE_CYCLE_OFFSET:
                                    // The four bytes at from pass through SwapByteOrder; the
                                    // cursor is moved separately because BitConverter does not
                                    // advance it.
                                    result.Response.MotionEngineCycleOffset = ByteManipulators.SwapByteOrder(BitConverter.ToUInt32(data, from));
                                    from += sizeof(UInt32);
                                    break;

                                case T_CYCLIC_LINK_ATTRIBUTE.RX_TIMEOUT_HANDLER:
                                    // These constructors take from by ref and advance it
                                    // themselves. They throw if fewer than 7 bytes (timeout) or 3
                                    // bytes (late data) remain after the cursor.
                                    result.Response.RxTimeoutHandler = new ECMPCyclicLinkRxTimeout(data, ref from);
                                    break;

                                case T_CYCLIC_LINK_ATTRIBUTE.RX_LATE_DATA_HANDLER:
                                    result.Response.RxLateDataHandler = new ECMPCyclicLinkRxLateData(data, ref from);
                                    break;

                                case T_CYCLIC_LINK_ATTRIBUTE.TRANSPORT_ADDRESS:
                                    {
                                        // skip the transport length field
                                        from += 1;

                                        // The length byte is skipped unread, so the address is
                                        // always taken as four bytes: 192 168 0 10 gives
                                        // 192.168.0.10. The set request writes a zero into that
                                        // length slot.
                                        var addressBytes = new byte[4];
                                        for (var addressByte = 0; addressByte < 4; addressByte++)
                                        {
                                            addressBytes[addressByte] = data[from++];
                                        }
                                        result.Response.TransportAddress = new IPAddress(addressBytes);
                                        break;
                                    }

                                case T_CYCLIC_LINK_ATTRIBUTE.MAX_MAPPINGS:
                                    result.Response.MaxMappings = data[from++];
                                    break;

                                case T_CYCLIC_LINK_ATTRIBUTE.NUMBER_OF_MAPPINGS:
                                    result.Response.NumMappings = data[from++];
                                    break;

                                case T_CYCLIC_LINK_ATTRIBUTE.MAPPING_ITEM:
                                    {
                                        var mappingItems = new List<ECMPCyclicLinkMappingItem>();
                                        // A get reply can hold several MAPPING_ITEM entries. Each
                                        // one rebuilds the list from the earlier items plus the
                                        // new one, so three tags yield three items in frame order;
                                        // the first starts from null.
                                        if (result.Response.MappingItems != null)
                                        {
                                            mappingItems.AddRange(result.Response.MappingItems);
                                        }
                                        mappingItems.Add(new ECMPCyclicLinkMappingItem(data, ref from));
                                        result.Response.MappingItems = mappingItems;
                                        break;
                                    }


                                case T_CYCLIC_LINK_ATTRIBUTE.MAPPING_NAME:
                                    {
                                        // The mapping name value is stepped over without being
                                        // stored, moving the cursor 33 bytes.
                                        from += 33;
                                        break;
                                    }


                                case T_CYCLIC_LINK_ATTRIBUTE.SAVEABLE:
                                    // Convert.ToBoolean maps any non-zero byte to true.
                                    result.Response.Saveable = Convert.ToBoolean(data[from++]);
                                    break;

                                case T_CYCLIC_LINK_ATTRIBUTE.SAMPLE_PERIOD:
                                    // Time64.FromBytes gets from by value, so the two steps after
                                    // it move the cursor past the eight bytes of the value.
                                    result.Response.SamplePeriod = Time64.FromBytes(data, from);
                                    from += sizeof(UInt32);
                                    from += sizeof(UInt32);
                                    break;

                                case T_CYCLIC_LINK_ATTRIBUTE.MOTION_ENGINE_CYCLE_DELAY:
                                    result.Response.MotionEngineCycleDelay = Time64.FromBytes(data, from);
                                    from += sizeof(UInt32);
                                    from += sizeof(UInt32);
                                    break;

                                case T_CYCLIC_LINK_ATTRIBUTE.DATA_CHANGE:
                                    result.Response.DataChange = Convert.ToBoolean(data[from++]);
                                    break;

                                case T_CYCLIC_LINK_ATTRIBUTE.LINK_STATUS:
                                    // The value is read and stored as a signed Int32, so a set top
                                    // bit gives a negative LinkStatus.
                                    result.Response.LinkStatus = ByteManipulators.SwapByteOrder(BitConverter.ToInt32(data, from));
                                    from += sizeof(UInt32);
                                    break;

                                case T_CYCLIC_LINK_ATTRIBUTE.LINK_NAME:
                                    // The name takes a fixed 32 bytes and trailing NULs are
                                    // trimmed, so "Axis1" followed by 27 zero bytes becomes
                                    // "Axis1". The cursor moves the full 32 either way.
                                    result.Response.LinkName = Encoding.ASCII.GetString(data, from, 32).TrimEnd(new[] { '\0' });
                                    from += 32;
                                    break;

                                case T_CYCLIC_LINK_ATTRIBUTE.TAG:
                                    {
                                        UInt32 linkTag;
                                        ByteManipulators.FromBigEndianBytesUINT32(data, ref from, out linkTag);
                                        result.Response.LinkTag = linkTag;
                                        break;
                                    }

                                default:
                                    // An unknown tag stops decoding because the size of its value
                                    // cannot be known; the exception names the tag and the mode.
                                    // Tags that belong only to INFO mode also land here.
                                    throw new ArgumentOutOfRangeException("data", String.Format("Cyclic Link Attribute {0} not valid for mode {1}.", attribute, result.Response.Mode));
                            }
                        }

                        break;
                    }

                case T_CYCLIC_LINK_MODE.INFO:
                    {
                        // loads the info values
                        var numAttributes = data[from++];
                        // This is the same tag and value loop as get mode, but for capacity
                        // limits; every value is one byte except MEC_PERIOD.
                        for (var i = 0; i < numAttributes; i++)
                        {
                            var attribute = (T_CYCLIC_LINK_ATTRIBUTE)data[from++];

                            switch (attribute)
                            {
                                case T_CYCLIC_LINK_ATTRIBUTE.MAX_RX_LINKS:
                                    result.Response.MaxRxLinks = data[from++];
                                    break;

                                case T_CYCLIC_LINK_ATTRIBUTE.MAX_TX_LINKS:
                                    result.Response.MaxTxLinks = data[from++];
                                    break;

                                case T_CYCLIC_LINK_ATTRIBUTE.MAX_MAPPINGS_PER_LINK:
                                    result.Response.MaxMappingsPerLink = data[from++];
                                    break;

                                case T_CYCLIC_LINK_ATTRIBUTE.MAX_SYNC_RX_LINKS:
                                    result.Response.MaxSyncRxLinks = data[from++];
                                    break;

                                case T_CYCLIC_LINK_ATTRIBUTE.MAX_SYNC_TX_LINKS:
                                    result.Response.MaxSyncTxLinks = data[from++];
                                    break;

                                case T_CYCLIC_LINK_ATTRIBUTE.MAX_MAPPINGS_PER_SYNC_LINK:
                                    result.Response.MaxMappingsPerSyncLink = data[from++];
                                    break;

                                case T_CYCLIC_LINK_ATTRIBUTE.PROCESS_AT_QUEUE_DEPTH:
                                    result.Response.ProcessAtQueueDepth = data[from++];
                                    break;

                                case (T_CYCLIC_LINK_ATTRIBUTE.MEC_PERIOD):
                                    // The four bytes are read as Int32, byte-swapped, then
                                    // reinterpreted as unsigned, so values above Int32.MaxValue
                                    // survive as large positive numbers.
                                    result.Response.BaseMotionEngineCyclePeriod = (UInt32)ByteManipulators.SwapByteOrder(BitConverter.ToInt32(data, from));
                                    from += sizeof(UInt32);
                                    break;

                                default:
                                    // As in get mode, an unknown tag ends decoding with an
                                    // exception, and get-mode tags are rejected here too.
                                    throw new ArgumentOutOfRangeException("data", String.Format("Cyclic Link Attribute {0} not valid for mode {1}.", attribute, result.Response.Mode));
                            }
                        }
                        break;
                    }

                // These modes have no body to decode, so the result carries only the header
                // fields. Modes missing from this switch are handled the same way.
                case T_CYCLIC_LINK_MODE.CREATE:
                    break;

                case T_CYCLIC_LINK_MODE.EDIT:
                    break;

                case T_CYCLIC_LINK_MODE.FINALISE:
                    break;

                case T_CYCLIC_LINK_MODE.DELETE:
                    break;
            }

            return result;
        }
    }
}
