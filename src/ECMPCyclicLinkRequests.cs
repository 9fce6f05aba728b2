using System;
using System.Net;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Text;
using FenveZa.CommsServer.Internal;

namespace FenveZa.CommsServer
{
    /// <summary>
    /// Cyclic Link Information request class.
    /// </summary>
    public class ECMPCyclicLinkInfoRequest : ECMPCyclicLinkRequestBase
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="ECMPCyclicLinkInfoRequest"/> class.
        /// </summary>
        public ECMPCyclicLinkInfoRequest()
            : base(0)
        {
            // The count byte plus one byte per attribute are sent in this order; the reply is
            // expected to follow the same ordering.
            InfoAttributes = new Collection<T_CYCLIC_LINK_ATTRIBUTE>
            {
                T_CYCLIC_LINK_ATTRIBUTE.MAX_RX_LINKS,
                T_CYCLIC_LINK_ATTRIBUTE.MAX_TX_LINKS,
                T_CYCLIC_LINK_ATTRIBUTE.MAX_MAPPINGS_PER_LINK,
                T_CYCLIC_LINK_ATTRIBUTE.MAX_SYNC_RX_LINKS,
                T_CYCLIC_LINK_ATTRIBUTE.MAX_SYNC_TX_LINKS,
                T_CYCLIC_LINK_ATTRIBUTE.MAX_MAPPINGS_PER_SYNC_LINK,
                T_CYCLIC_LINK_ATTRIBUTE.PROCESS_AT_QUEUE_DEPTH,
                T_CYCLIC_LINK_ATTRIBUTE.MEC_PERIOD,
            };
        }

        /// <summary>
        /// Gets the mode.
        /// </summary>
        /// <value>The mode.</value>
        public override T_CYCLIC_LINK_MODE Mode
        {
            get { return T_CYCLIC_LINK_MODE.INFO; }
        }

        /// <summary>
        /// Gets the info attributes.
        /// </summary>
        /// <value>The info attributes.</value>
        public Collection<T_CYCLIC_LINK_ATTRIBUTE> InfoAttributes { get; protected set; }

        internal override byte[] ToBytes()
        {
            List<byte> allData = new List<byte>();
            allData.AddRange(base.ToBytes());
            // The count is cast to a byte, so more than 255 attributes would wrap.
            allData.Add((byte)InfoAttributes.Count);
            foreach(var attribute in InfoAttributes)
            {
                allData.Add((byte)attribute);
            }
            return allData.ToArray();
        }
    }

    /// <summary>
    /// Cyclic Link List request class.
    /// </summary>
    public class ECMPCyclicLinkListRequest : ECMPCyclicLinkRequestBase
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="ECMPCyclicLinkListRequest"/> class.
        /// </summary>
        public ECMPCyclicLinkListRequest()
            : base(0)
        {
            ListType = T_CYCLIC_LINK_LIST_TYPE.INCLUDE_TX
                       | T_CYCLIC_LINK_LIST_TYPE.INCLUDE_RX;
        }

        /// <summary>
        /// Gets the mode.
        /// </summary>
        /// <value>The mode.</value>
        public override T_CYCLIC_LINK_MODE Mode
        {
            get { return T_CYCLIC_LINK_MODE.LIST; }
        }

        /// <summary>
        /// Gets or sets the type of the list.
        /// </summary>
        /// <value>The type of the list.</value>
        public T_CYCLIC_LINK_LIST_TYPE ListType { get; set; }

        internal override byte[] ToBytes()
        {
            return new List<byte>(base.ToBytes())
                       {
                           (byte)ListType
                       }.ToArray();
        }
    }

    /// <summary>
    /// Cyclic Link Create request class.
    /// </summary>
    public class ECMPCyclicLinkCreateRequest : ECMPCyclicLinkAttributeRequestBase
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="ECMPCyclicLinkCreateRequest"/> class.
        /// </summary>
        /// <param name="cyclicLinkNumber">The cyclic link number.</param>
        /// <param name="linkDirection">The link direction.</param>
        public ECMPCyclicLinkCreateRequest(int cyclicLinkNumber, T_CYCLIC_LINK_LINK_DIRECTION linkDirection)
            : base(cyclicLinkNumber, linkDirection)
        {
        }

        /// <summary>
        /// Gets the mode.
        /// </summary>
        /// <value>The mode.</value>
        public override T_CYCLIC_LINK_MODE Mode
        {
            get { return T_CYCLIC_LINK_MODE.CREATE; }
        }

        /// <summary>
        /// Gets the attributes.
        /// </summary>
        /// <value>The attributes.</value>
        public override Collection<T_CYCLIC_LINK_ATTRIBUTE> Attributes
        {
            get
            {
                // The list is rebuilt on every read, so it always reflects the current property
                // values; ToBytes reads it once and then iterates that copy.
                var attributes = new Collection<T_CYCLIC_LINK_ATTRIBUTE>();
                attributes.Add(T_CYCLIC_LINK_ATTRIBUTE.TRANSPORT_ADDRESS);
                if (UseLegacyCommand)
                {
                    attributes.Add(T_CYCLIC_LINK_ATTRIBUTE.MAX_MAPPINGS);
                }

                // Sample period and cycle delay are added for transmitting links whether or not
                // they are set, so both must be assigned before ToBytes or it throws.
                if (LinkDirection == T_CYCLIC_LINK_LINK_DIRECTION.TRANSMITTING)
                {
                    attributes.Add(T_CYCLIC_LINK_ATTRIBUTE.SAMPLE_PERIOD);
                    attributes.Add(T_CYCLIC_LINK_ATTRIBUTE.MOTION_ENGINE_CYCLE_DELAY);
                }

                if (MotionEngineCycleOffset.HasValue)
                {
                    attributes.Add(T_CYCLIC_LINK_ATTRIBUTE.MOTION_ENGINE_CYCLE_OFFSET);
                }

                if (MappingItems != null)
                {
                    foreach (var item in MappingItems)
                    {
                        attributes.Add(T_CYCLIC_LINK_ATTRIBUTE.MAPPING_ITEM);
                        if (!string.IsNullOrEmpty(item.Name))
                        {
                            attributes.Add(T_CYCLIC_LINK_ATTRIBUTE.MAPPING_NAME);
                        }
                    }
                }

                if (UseLegacyCommand)
                {
                    if (Saveable != null)
                    {
                        attributes.Add(T_CYCLIC_LINK_ATTRIBUTE.SAVEABLE);
                    }
                }

                if (LinkDirection == T_CYCLIC_LINK_LINK_DIRECTION.RECEIVING)
                {
                    if (RxTimeoutHandler != null)
                    {
                        attributes.Add(T_CYCLIC_LINK_ATTRIBUTE.RX_TIMEOUT_HANDLER);
                    }
                    if (RxLateDataHandler != null)
                    {
                        attributes.Add(T_CYCLIC_LINK_ATTRIBUTE.RX_LATE_DATA_HANDLER);
                    }
                }

                if (LinkStatus != null)
                {
                    attributes.Add(T_CYCLIC_LINK_ATTRIBUTE.LINK_STATUS);
                }

                if (LinkName != null)
                {
                    attributes.Add(T_CYCLIC_LINK_ATTRIBUTE.LINK_NAME);
                }

                if (LinkTag != null)
                {
                    attributes.Add(T_CYCLIC_LINK_ATTRIBUTE.TAG);
                }

                return attributes;
            }
            // The attribute list is derived only from the properties, so assigning it directly is
            // refused.
            protected set { throw new InvalidOperationException(); }
        }

        /// <summary>
        /// Gets or sets the motion engine cycle offset.
        /// </summary>
        /// <value>The motion engine cycle offset.</value>
        public uint? MotionEngineCycleOffset { get; set; }

        /// <summary>
        /// Gets or sets the receive time out handler.
        /// </summary>
        /// <value>The receive time out handler.</value>
        public ECMPCyclicLinkRxTimeout RxTimeoutHandler { get; set; }

        /// <summary>
        /// Gets or sets the receive late data handler.
        /// </summary>
        /// <value>The receive late data handler.</value>
        public ECMPCyclicLinkRxLateData RxLateDataHandler { get; set; }

        /// <summary>
        /// Gets or sets the transport address.
        /// </summary>
        /// <value>The transport address.</value>
        public IPAddress TransportAddress { get; set; }

        /// <summary>
        /// <c>Obsolete</c>
        /// Gets or sets the maximum mappings used by the legacy communications server command.
        /// The new multicast communications server command computes this value on the fly.
        /// </summary>
        /// <value>The maximum mappings.</value>
        [Obsolete("This attribute is obsolete and should not be used.")] 
        public int MaxMappings { get; set; }

        /// <summary>
        /// Gets or sets the mapping items.
        /// </summary>
        /// <value>The mapping items.</value>
        public IEnumerable<ECMPCyclicLinkMappingItem> MappingItems { get; set; }

        /// <summary>
        /// <c>Obsolete</c>
        /// This attribute is obsolete and should not be used.
        /// Gets or sets a value indicating whether saveable.
        /// </summary>
        /// <value><c>null</c> if [saveable] contains no value, <c>true</c> if saveable; otherwise, <c>false</c>.</value>
        [Obsolete("This attribute is obsolete and should not be used.")] 
        public bool? Saveable { get; set; }

        /// <summary>
        /// Gets or sets the sample period.
        /// </summary>
        /// <value>The sample period.</value>
        public Time64? SamplePeriod { get; set; }

        /// <summary>
        /// Gets or sets the motion engine cycle delay.
        /// </summary>
        /// <value>The motion engine cycle delay.</value>
        public Time64? MotionEngineCycleDelay { get; set; }

        /// <summary>
        /// Optional link status value.
        /// </summary>
        public uint? LinkStatus { get; set; }

        /// <summary>
        /// Optional link name.
        /// </summary>
        public string LinkName { get; set; }

        /// <summary>
        /// Optional link tag value.
        /// </summary>
        public uint? LinkTag { get; set; }

        /// <summary>
        /// To bytes.
        /// </summary>
        /// <returns></returns>
        internal override byte[] ToBytes()
        {
            List<byte> allData = new List<byte>();
            allData.AddRange(base.ToBytes());
            var attribs = Attributes;
            allData.Add((byte)attribs.Count);
            var mappingItemEnum = MappingItems == null ? null : MappingItems.GetEnumerator();
            // Both enumerators walk the same MappingItems sequence independently, so MAPPING_ITEM
            // and MAPPING_NAME entries each keep their own position while the attribute list
            // interleaves them.
            var namesEnum = MappingItems == null ? null : MappingItems.GetEnumerator();
            // Each attribute tag is written first and its value bytes follow straight after it, in
            // the exact order the Attributes getter produced, so the getter and this switch must
            // stay in step.
            foreach(var attribute in attribs)
            {
                allData.Add((byte)attribute);

                switch (attribute)
                {
                    case T_CYCLIC_LINK_ATTRIBUTE.MOTION_ENGINE_CYCLE_OFFSET:
                        {
                            if (MotionEngineCycleOffset == null)
                            {
                                throw new NullReferenceException();
                            }
                            // The value is cast to int before the byte swap, so offsets above
                            // int.MaxValue come out as the same bits in signed form.
                            allData.AddRange(BitConverter.GetBytes(ByteManipulators.SwapByteOrder((int)MotionEngineCycleOffset.Value)));
                        }
                        break;
                    case T_CYCLIC_LINK_ATTRIBUTE.SAMPLE_PERIOD:
                        {
                            if (SamplePeriod == null)
                            {
                                throw new NullReferenceException();
                            }
                            foreach (var b in SamplePeriod.Value.ToBytes())
                            {
                                allData.Add(b);
                            }
                        }
                        break;
                    case T_CYCLIC_LINK_ATTRIBUTE.MOTION_ENGINE_CYCLE_DELAY:
                        {
                            if (MotionEngineCycleDelay == null)
                            {
                                throw new NullReferenceException();
                            }
                            foreach (var b in MotionEngineCycleDelay.Value.ToBytes())
                            {
                                allData.Add(b);
                            }
                        }
                        break;
                    case T_CYCLIC_LINK_ATTRIBUTE.RX_TIMEOUT_HANDLER:
                        {
                            if (RxTimeoutHandler == null)
                            {
                                throw new NullReferenceException();
                            }
                            foreach (var b in RxTimeoutHandler.ToBytes())
                            {
                                allData.Add(b);
                            }
                        }
                        break;
                    case T_CYCLIC_LINK_ATTRIBUTE.RX_LATE_DATA_HANDLER:
                        {
                            if (RxLateDataHandler == null)
                            {
                                throw new NullReferenceException();
                            }
                            foreach (var b in RxLateDataHandler.ToBytes())
                            {
                                allData.Add(b);
                            }
                        }
                        break;
                    case T_CYCLIC_LINK_ATTRIBUTE.TRANSPORT_ADDRESS:
                        {
                            if (TransportAddress == null)
                            {
                                throw new NullReferenceException();
                            }
                            // One zero byte is written ahead of the address bytes; an IPv4 address
                            // then adds 4 bytes (5 in all), and an IPv6 address would add 16.
                            allData.Add(0);
                            foreach (var b in TransportAddress.GetAddressBytes())
                            {
                                allData.Add(b);
                            }
                        }
                        break;
                    case T_CYCLIC_LINK_ATTRIBUTE.MAX_MAPPINGS:
                        {
                            allData.Add((byte)MaxMappings);
                        }
                        break;
                    case T_CYCLIC_LINK_ATTRIBUTE.MAPPING_ITEM:
                        {
                            // One MAPPING_ITEM tag is emitted per mapping item, so this enumerator
                            // should never run dry unless MappingItems yields a different sequence
                            // on the second enumeration.
                            if (mappingItemEnum == null || !mappingItemEnum.MoveNext())
                            {
                                throw new NullReferenceException();
                            }
                            allData.AddRange(mappingItemEnum.Current.ToBytes());
                        }
                        break;
                    case T_CYCLIC_LINK_ATTRIBUTE.MAPPING_NAME:
                        {
                            if (namesEnum == null)
                            {
                                throw new NullReferenceException();
                            }
                            // The names enumerator skips unnamed items, so the Nth MAPPING_NAME
                            // pairs with the Nth named item, matching the getter, which adds a
                            // name tag only after items with a non-empty name.
                            bool foundOne = false;
                            while(namesEnum.MoveNext())
                            {
                                var theName = namesEnum.Current.Name;
                                if (!string.IsNullOrEmpty(theName))
                                {
                                    // The offset is truncated to one byte, so values above 255
                                    // wrap.
                                    allData.Add((byte)namesEnum.Current.ProcessImageOffset);
                                    allData.AddRange(ByteConverter.GetBytes(theName, 32));
                                    foundOne = true;
                                    break;
                                }
                            }
                            // A name tag with no remaining named item still writes 33 zero bytes,
                            // the same size as one offset byte plus a 32-byte name, so the frame
                            // length stays consistent.
                            if (!foundOne)
                            {
                                allData.AddRange(new byte[33]);
                            }
                        }
                        break;
                    case T_CYCLIC_LINK_ATTRIBUTE.SAVEABLE:
                        {
                            if (Saveable == null)
                            {
                                throw new NullReferenceException();
                            }
                            allData.Add((byte)(Saveable.Value ? 1 : 0));
                        }
                        break;
                    case T_CYCLIC_LINK_ATTRIBUTE.LINK_STATUS:
                        {
                            // LINK_STATUS and TAG appear only when the value is set, so Value is
                            // never read on null here; changing the getter conditions would make
                            // these throw InvalidOperationException.
                            allData.AddRange(ByteConverter.GetBytes(LinkStatus.Value));
                        }
                        break;
                    case T_CYCLIC_LINK_ATTRIBUTE.LINK_NAME:
                        {
                            // LINK_NAME is added only when LinkName is non-null, and it is written
                            // as a fixed 32-byte field.
                            allData.AddRange(ByteConverter.GetBytes(LinkName, 32));
                        }
                        break;
                    case T_CYCLIC_LINK_ATTRIBUTE.TAG:
                        {
                            allData.AddRange(ByteConverter.GetBytes(LinkTag.Value));
                        }
                        break;
                    // An attribute that the getter emits but this switch does not handle fails
                    // here rather than writing a tag with no value.
                    default:
                        throw new ArgumentOutOfRangeException();
                }
            }
            return allData.ToArray();
        }
    }

    /// <summary>
    /// Cyclic Link Get request class.
    /// </summary>
    public sealed class ECMPCyclicLinkGetRequest : ECMPCyclicLinkAttributeRequestBase
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="ECMPCyclicLinkGetRequest"/> class.
        /// </summary>
        /// <param name="cyclicLinkNumber">The cyclic link number.</param>
        /// <param name="linkDirection">The link direction.</param>
        public ECMPCyclicLinkGetRequest(int cyclicLinkNumber, T_CYCLIC_LINK_LINK_DIRECTION linkDirection)
            : base(cyclicLinkNumber, linkDirection)
        {
            Attributes = new Collection<T_CYCLIC_LINK_ATTRIBUTE>
            {
                T_CYCLIC_LINK_ATTRIBUTE.STATE,
                T_CYCLIC_LINK_ATTRIBUTE.LINK_DIRECTION,
                T_CYCLIC_LINK_ATTRIBUTE.SYNCHRONISED,
                T_CYCLIC_LINK_ATTRIBUTE.MOTION_ENGINE_CYCLE_OFFSET,
                T_CYCLIC_LINK_ATTRIBUTE.TRANSPORT_ADDRESS,
                T_CYCLIC_LINK_ATTRIBUTE.NUMBER_OF_MAPPINGS,
            };

            // Only the two directions are accepted; any other value throws during construction.
            switch (linkDirection)
            {
                case T_CYCLIC_LINK_LINK_DIRECTION.RECEIVING:
                    {
                        Attributes.Add(T_CYCLIC_LINK_ATTRIBUTE.RX_TIMEOUT_HANDLER);
                        Attributes.Add(T_CYCLIC_LINK_ATTRIBUTE.RX_LATE_DATA_HANDLER);
                    }
                    break;
                case T_CYCLIC_LINK_LINK_DIRECTION.TRANSMITTING:
                    {
                        Attributes.Add(T_CYCLIC_LINK_ATTRIBUTE.SAMPLE_PERIOD);
                        Attributes.Add(T_CYCLIC_LINK_ATTRIBUTE.MOTION_ENGINE_CYCLE_DELAY);
                        Attributes.Add(T_CYCLIC_LINK_ATTRIBUTE.DATA_CHANGE);
                    }
                    break;
                default:
                    throw new ArgumentOutOfRangeException("linkDirection");
            }
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="ECMPCyclicLinkGetRequest"/> class.
        /// </summary>
        /// <param name="cyclicLinkNumber">The cyclic link number.</param>
        /// <param name="linkDirection">The link direction.</param>
        /// <param name="attributes">The attributes.</param>
        public ECMPCyclicLinkGetRequest(int cyclicLinkNumber, T_CYCLIC_LINK_LINK_DIRECTION linkDirection, Collection<T_CYCLIC_LINK_ATTRIBUTE> attributes)
            : base(cyclicLinkNumber, linkDirection)
        {
            if (attributes == null)
            {
                throw new ArgumentNullException("attributes");
            }
            
            // The caller's collection is kept by reference, so changing it later changes what
            // ToBytes sends.
            Attributes = attributes;
        }

        /// <summary>
        /// Gets the mode.
        /// </summary>
        /// <value>The mode.</value>
        public override T_CYCLIC_LINK_MODE Mode
        {
            get { return T_CYCLIC_LINK_MODE.GET; }
        }

        internal override byte[] ToBytes()
        {
            List<byte> allData = new List<byte>();
            allData.AddRange(base.ToBytes());
            allData.Add((byte)Attributes.Count);
            foreach (var attribute in Attributes)
            {
                allData.Add((byte)attribute);
            }
            return allData.ToArray();
        }
    }

    /// <summary>
    /// A specialised option of the cyclic link Get request to simply obtain the 
    /// current state of the link.
    /// </summary>
    public sealed class ECMPCyclicLinkGetLinkStateRequest : ECMPCyclicLinkAttributeRequestBase
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="ECMPCyclicLinkGetLinkStateRequest"/> class.
        /// </summary>
        /// <param name="cyclicLinkNumber">The cyclic link number.</param>
        /// <param name="linkDirection">The link direction.</param>
        public ECMPCyclicLinkGetLinkStateRequest(int cyclicLinkNumber, T_CYCLIC_LINK_LINK_DIRECTION linkDirection)
            : base(cyclicLinkNumber, linkDirection)
        {
            Attributes = new Collection<T_CYCLIC_LINK_ATTRIBUTE>
            {
                T_CYCLIC_LINK_ATTRIBUTE.STATE
            };
        }

        /// <summary>
        /// Gets the mode.
        /// </summary>
        /// <value>The mode.</value>
        public override T_CYCLIC_LINK_MODE Mode
        {
            get { return T_CYCLIC_LINK_MODE.GET; }
        }

        internal override byte[] ToBytes()
        {
            List<byte> allData = new List<byte>();
            allData.AddRange(base.ToBytes());
            allData.Add((byte)Attributes.Count);
            foreach (var attribute in Attributes)
            {
                allData.Add((byte)attribute);
            }
            return allData.ToArray();
        }
    }

    /// <summary>
    /// Cyclic Link Delete request class.
    /// </summary>
    public class ECMPCyclicLinkDeleteRequest : ECMPCyclicLinkDirectionalRequestBase
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="ECMPCyclicLinkDeleteRequest"/> class.
        /// </summary>
        /// <param name="cyclicLinkNumber">The cyclic link number.</param>
        /// <param name="linkDirection">The link direction.</param>
        public ECMPCyclicLinkDeleteRequest(int cyclicLinkNumber, T_CYCLIC_LINK_LINK_DIRECTION linkDirection)
            : base(cyclicLinkNumber, linkDirection)
        {
        }

        /// <summary>
        /// Gets the mode.
        /// </summary>
        /// <value>The mode.</value>
        public override T_CYCLIC_LINK_MODE Mode
        {
            get { return T_CYCLIC_LINK_MODE.DELETE; }
        }
    }

    /// <summary>
    /// Cyclic Link Edit request class.
    /// </summary>
    public class ECMPCyclicLinkEditRequest : ECMPCyclicLinkDirectionalRequestBase
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="ECMPCyclicLinkEditRequest"/> class.
        /// </summary>
        /// <param name="cyclicLinkNumber">The cyclic link number.</param>
        /// <param name="linkDirection">The link direction.</param>
        public ECMPCyclicLinkEditRequest(int cyclicLinkNumber, T_CYCLIC_LINK_LINK_DIRECTION linkDirection)
            : base(cyclicLinkNumber, linkDirection)
        {
        }

        /// <summary>
        /// Gets the mode.
        /// </summary>
        /// <value>The mode.</value>
        public override T_CYCLIC_LINK_MODE Mode
        {
            get { return T_CYCLIC_LINK_MODE.EDIT; }
        }
    }

    /// <summary>
    /// Cyclic Link Finalise request class.
    /// </summary>
    public class ECMPCyclicLinkFinaliseRequest : ECMPCyclicLinkDirectionalRequestBase
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="ECMPCyclicLinkFinaliseRequest"/> class.
        /// </summary>
        /// <param name="cyclicLinkNumber">The cyclic link number.</param>
        /// <param name="linkDirection">The link direction.</param>
        public ECMPCyclicLinkFinaliseRequest(int cyclicLinkNumber, T_CYCLIC_LINK_LINK_DIRECTION linkDirection)
            : base(cyclicLinkNumber, linkDirection)
        {
        }

        /// <summary>
        /// Gets the mode.
        /// </summary>
        /// <value>The mode.</value>
        public override T_CYCLIC_LINK_MODE Mode
        {
            get { return T_CYCLIC_LINK_MODE.FINALISE; }
        }
    }

    /// <summary>
    /// Cyclic Link Exist request class.
    /// </summary>
    public class ECMPCyclicLinkExistRequest : ECMPCyclicLinkDirectionalRequestBase
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="ECMPCyclicLinkExistRequest"/> class.
        /// </summary>
        /// <param name="cyclicLinkNumber">The cyclic link number.</param>
        /// <param name="linkDirection">The link direction.</param>
        public ECMPCyclicLinkExistRequest(int cyclicLinkNumber, T_CYCLIC_LINK_LINK_DIRECTION linkDirection)
            : base(cyclicLinkNumber, linkDirection)
        {
        }

        /// <summary>
        /// Gets the mode.
        /// </summary>
        /// <value>The mode.</value>
        public override T_CYCLIC_LINK_MODE Mode
        {
            get { return T_CYCLIC_LINK_MODE.EXIST; }
        }
    }

    /// <summary>
    /// Cyclic Link Get Mappings request class.
    /// </summary>
    public class ECMPCyclicLinkGetMappingsRequest : ECMPCyclicLinkDirectionalRequestBase
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="ECMPCyclicLinkGetMappingsRequest"/> class.
        /// </summary>
        /// <param name="cyclicLinkNumber">The cyclic link number.</param>
        /// <param name="linkDirection">The link direction.</param>
        public ECMPCyclicLinkGetMappingsRequest(int cyclicLinkNumber, T_CYCLIC_LINK_LINK_DIRECTION linkDirection)
            : base(cyclicLinkNumber, linkDirection)
        {
        }

        /// <summary>
        /// Gets the mode.
        /// </summary>
        /// <value>The mode.</value>
        public override T_CYCLIC_LINK_MODE Mode
        {
            get { return T_CYCLIC_LINK_MODE.GET_MAPPINGS; }
        }

        internal override byte[] ToBytes()
        {
            List<byte> allData = new List<byte>();
            allData.AddRange(base.ToBytes());
            // Both values are truncated to a single byte each.
            allData.Add((byte)MaxMappings);
            allData.Add((byte)StartOffset);
            return allData.ToArray();
        }

        /// <summary>
        /// Gets or sets the maximum mappings.
        /// </summary>
        /// <value>The maximum mappings.</value>
        public int MaxMappings { get; set; }

        /// <summary>
        /// Gets or sets the start offset.
        /// </summary>
        /// <value>The start offset.</value>
        public int StartOffset { get; set; }
    }
}
