using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;

namespace FenveZa.CommsServer
{
    /// <summary>
    /// Holds whatever fields a cyclic link reply carried; the nullable members stay null when the
    /// reply's mode or tag list left them out.
    /// </summary>
    public class ECMPCyclicLinkResponse : ECMPUserResponse
    {
        public ECMPCyclicLinkResponse()
        {
        }

        /// <summary>
        /// Gets or sets the original cyclic link request that generated this response
        /// </summary>
        /// <value>
        /// The original cyclic link request
        /// </value>
        public ECMPCyclicLinkRequestBase Request { get; set; }

        /// <summary>
        /// Gets or sets the status of the cyclic link action
        /// </summary>
        /// <value>
        /// The status.
        /// </value>
        public T_CYCLIC_LINK_STATUS Status { get; set; }

        /// <summary>
        /// Gets or sets the index into a set of cyclic links where something went wrong
        /// </summary>
        public Int32? ErrorIndex { get; internal set; }

        /// <summary>
        /// Gets or sets the mode of the cyclic link response. This is usually the chosen mode from the request
        /// </summary>
        /// <value>
        /// The mode of this response
        /// </value>
        public T_CYCLIC_LINK_MODE Mode { get; internal set; }

        /// <summary>
        /// Gets or sets the list of settable attributes available for this cyclic link
        /// </summary>
        /// <value>
        /// A collection of attribute names
        /// </value>
        public IEnumerable<T_CYCLIC_LINK_ATTRIBUTE> SetAttributes { get; internal set; }

        /// <summary>
        /// Gets the cyclic link STATE attribute
        /// </summary>
        public T_CYCLIC_LINK_STATE? State { get; set; }

        /// <summary>
        /// Gets the cyclic link LINK_DIRECTION attribute
        /// </summary>
        public T_CYCLIC_LINK_LINK_DIRECTION? LinkDirection { get; set; }

        /// <summary>
        /// Gets the cyclic link SYNCHRONIZED attribute
        /// </summary>
        public Boolean? Synchronised { get; internal set; }

        /// <summary>
        /// Gets the cyclic link MOTION_ENGINE_CYCLE_OFFSET attribute
        /// </summary>
        public UInt32? MotionEngineCycleOffset { get; internal set; }

        /// <summary>
        /// Gets or sets the cyclic link SAMPLE_PERIOD attribute
        /// </summary>
        public Time64? SamplePeriod { get; internal set; }

        /// <summary>
        /// Gets or sets the cyclic link MOTION_ENGINE_CYCLE_DELAY attribute
        /// </summary>
        public Time64? MotionEngineCycleDelay { get; internal set; }

        /// <summary>
        /// Gets or sets the cyclic link DATA_CHANGE attribute
        /// </summary>
        public Boolean? DataChange { get; internal set; }

        /// <summary>
        /// Gets or sets the cyclic link RX_TIMEOUT_HANDLER attribute
        /// </summary>
        public ECMPCyclicLinkRxTimeout RxTimeoutHandler { get; set; }

        /// <summary>
        /// Gets or sets the cyclic link RX_LATE_DATA_HANDLER attribute
        /// </summary>
        public ECMPCyclicLinkRxLateData RxLateDataHandler { get; set; }

        /// <summary>
        /// Gets or sets the cyclic link TRANSPORT_ADDRESS attribute
        /// </summary>
        public IPAddress TransportAddress { get; set; }

        /// <summary>
        /// Gets or sets the cyclic link MAX_MAPPINGS attribute
        /// </summary>
        public Int32? MaxMappings { get; internal set; }

        /// <summary>
        /// Gets or sets the cyclic link NUM_MAPPINGS attribute
        /// </summary>
        public Int32? NumMappings { get; internal set; }

        /// <summary>
        /// Gets or sets the cyclic link MAPPING_ITEM attribute
        /// </summary>
        public IEnumerable<ECMPCyclicLinkMappingItem> MappingItems { get; set; }

        /// <summary>
        /// Gets or sets the cyclic link SAVEABLE attribute
        /// </summary>
        public Boolean? Saveable { get; internal set; }

        /// <summary>
        /// Gets or sets the existence state of a cyclic link
        /// </summary>
        /// <value>
        /// The existence state
        /// </value>
        public T_CYCLIC_LINK_EXISTENCE_STATE? Exists { get; set; }

        /// <summary>
        /// Gets or sets the Tx links.
        /// </summary>
        /// <value>
        /// The Tx links.
        /// </value>
        public int[] TxLinks { get; set; }

        /// <summary>
        /// Gets or sets the Rx links.
        /// </summary>
        /// <value>
        /// The Rx links.
        /// </value>
        public int[] RxLinks { get; set; }

        /// <summary>
        /// Gets or sets the maximum number of Rx Links.
        /// </summary>
        /// <value>
        /// The maximum number of Rx Links.
        /// </value>
        public Int32? MaxRxLinks { get; set; }

        /// <summary>
        /// Gets or sets the maximum number of Tx Links.
        /// </summary>
        /// <value>
        /// The maximum number of Tx Links.
        /// </value>
        public Int32? MaxTxLinks { get; set; }

        /// <summary>
        /// Gets or sets the maximum number of mappings per link.
        /// </summary>
        /// <value>
        /// The maximum number of mappings per link.
        /// </value>
        public Int32? MaxMappingsPerLink { get; set; }

        /// <summary>
        /// Gets or sets the maximum number of rx sync links.
        /// </summary>
        /// <value>
        /// The maximum number of rx sync links.
        /// </value>
        public Int32? MaxSyncRxLinks { get; set; }

        /// <summary>
        /// Gets or sets the maximum number of tx sync links.
        /// </summary>
        /// <value>
        /// The maximum number of tx sync links.
        /// </value>
        public Int32? MaxSyncTxLinks { get; set; }

        /// <summary>
        /// Gets or sets the maximum number of mappings per sync link.
        /// </summary>
        /// <value>
        /// The maximum number of mappings per sync link.
        /// </value>
        public Int32? MaxMappingsPerSyncLink { get; set; }

        /// <summary>
        /// Gets or sets the process at queue depth. Defines the depth of queue required for cyclic 
        /// links to be processed directly on the MC (rather than the cyclic link queue)
        /// </summary>
        /// <value>
        /// The depth of the queue.
        /// </value>
        public Int32? ProcessAtQueueDepth { get; set; }

        /// <summary>
        /// Gets or sets the base motion engine cycle period.
        /// </summary>
        /// <value>
        /// The base motion engine cycle period.
        /// </value>
        public UInt32? BaseMotionEngineCyclePeriod { get; set; }

        /// <summary>
        /// Gets or sets the link status.
        /// </summary>
        /// <value>
        /// The link status.
        /// </value>
        public Int32? LinkStatus { get; set; }

        /// <summary>
        /// Gets the name of the link.
        /// </summary>
        /// <value>
        /// The name of the link.
        /// </value>
        public String LinkName { get; internal set; }

        /// <summary>
        /// Gets the link tag.
        /// </summary>
        /// <value>
        /// The link tag.
        /// </value>
        public UInt32 LinkTag { get; internal set; }
    }

    [System.Diagnostics.DebuggerDisplay("Action={Action}, EventDestination={EventDestination}, EventType={EventType}")]
    public class ECMPCyclicLinkRxLateData
    {
        public ECMPCyclicLinkRxLateData(T_CYCLIC_LINK_LATE_DATA_ACTION action, Int32 eventDestination, Int32 eventType)
        {
            Action = action;
            EventDestination = eventDestination;
            EventType = eventType;
        }

        public T_CYCLIC_LINK_LATE_DATA_ACTION Action { get; private set; }
        public Int32 EventDestination { get; private set; }
        public Int32 EventType { get; private set; }

        internal ECMPCyclicLinkRxLateData(Byte[] data, ref Int32 from)
        {            
            // Three bytes must remain from from, one each for action, event destination and event
            // type.
            if (data.Length - from < 3)
            {
                throw new ArgumentOutOfRangeException("data", "data should be at least 3 bytes");
            }

            Action = (T_CYCLIC_LINK_LATE_DATA_ACTION)data[from++];
            // Destination and type are single bytes on the wire, and ToBytes cuts them back to a
            // byte, so values above 255 do not round-trip.
            EventDestination = data[from++];
            EventType = data[from++];
        }

        internal Byte[] ToBytes()
        {
            return new Byte[] { (Byte) Action, (Byte) EventDestination, (Byte) EventType};
        }
    }

    [System.Diagnostics.DebuggerDisplay("Action={Action}, EventDestination={EventDestination}, EventType={EventType}, Timeout={Timeout}")]
    public class ECMPCyclicLinkRxTimeout
    {
        public ECMPCyclicLinkRxTimeout(T_CYCLIC_LINK_TIMEOUT_ACTION action, UInt32 timeout, Int32 eventDestination, Int32 eventType)
        {            
            Action = action;
            Timeout = timeout;
            EventDestination = eventDestination;
            EventType = eventType;
        }

        public UInt32 Timeout { get; private set; }
        public T_CYCLIC_LINK_TIMEOUT_ACTION Action { get; private set; }
        public Int32 EventDestination { get; private set; }
        public Int32 EventType { get; private set; }

        internal ECMPCyclicLinkRxTimeout(Byte[] data, ref Int32 from)
        {
            // Seven bytes are needed: a four-byte big-endian timeout and then three one-byte
            // fields.
            if (data.Length - from < 7)
            {
                throw new ArgumentOutOfRangeException("data", "data should be at least 7 bytes");
            }

            // Timeout comes first on the wire, although the constructor takes action first.
            Timeout = (UInt32)ByteManipulators.SwapByteOrder(BitConverter.ToInt32(data, from));
            from += sizeof(UInt32);
            
            Action = (T_CYCLIC_LINK_TIMEOUT_ACTION)data[from++];
            EventDestination = data[from++];
            EventType = data[from++];
        }

        internal Byte[] ToBytes()
        {
            var result = new List<Byte>();
            result.AddRange(BitConverter.GetBytes(ByteManipulators.SwapByteOrder((Int32)Timeout)));
            result.Add((Byte)Action);
            result.Add((Byte)EventDestination);
            result.Add((Byte)EventType);
            return result.ToArray();
        }
    }
}
