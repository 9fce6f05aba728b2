using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Net;
using FenveZa.CommsServer.Internal;

namespace FenveZa.CommsServer
{
  /// <summary>
  /// Requests that a cyclic link attribute be changed.
  /// </summary>
  public class ECMPCyclicLinkSetRequest : ECMPCyclicLinkAttributeRequestBase
  {
    /// <summary>
    /// Initializes a new instance of the <see cref="ECMPCyclicLinkSetRequest"/> class.
    /// </summary>
    /// <param name="cyclicLinkNumber">The cyclic link number.</param>
    /// <param name="linkDirection">The link direction.</param>
    public ECMPCyclicLinkSetRequest(int cyclicLinkNumber, T_CYCLIC_LINK_LINK_DIRECTION linkDirection)
      : base(cyclicLinkNumber, linkDirection)
    {
    }

    /// <summary>
    /// Gets the mode.
    /// </summary>
    /// <value>
    /// The mode.
    /// </value>
    public override T_CYCLIC_LINK_MODE Mode
    {
      get { return T_CYCLIC_LINK_MODE.SET; }
    }

    /// <summary>
    /// Gets the cyclic link attributes that are valid for the type of cyclic link.
    /// </summary>
    /// <value>
    /// The attributes.
    /// </value>
    public override Collection<T_CYCLIC_LINK_ATTRIBUTE> Attributes
    {
      get
      {
        // The order of adds here fixes the order of attributes in ToBytes, and only the properties
        // that have been set are sent.
        var result = new Collection<T_CYCLIC_LINK_ATTRIBUTE>();

        if (this.MotionEngineCycleOffset != null)
        {
          result.Add(T_CYCLIC_LINK_ATTRIBUTE.MOTION_ENGINE_CYCLE_OFFSET);
        }
        if (this.SamplePeriod != null)
        {
          result.Add(T_CYCLIC_LINK_ATTRIBUTE.SAMPLE_PERIOD);
        }
        if (this.MotionEngineCycleDelay != null)
        {
          result.Add(T_CYCLIC_LINK_ATTRIBUTE.MOTION_ENGINE_CYCLE_DELAY);
        }
        if (this.RxTimeoutHandler != null)
        {
          result.Add(T_CYCLIC_LINK_ATTRIBUTE.RX_TIMEOUT_HANDLER);
        }
        if (this.RxLateDataHandler != null)
        {
          result.Add(T_CYCLIC_LINK_ATTRIBUTE.RX_LATE_DATA_HANDLER);
        }
        if (this.TransportAddress != null)
        {
          result.Add(T_CYCLIC_LINK_ATTRIBUTE.TRANSPORT_ADDRESS);
        }
        if (this.MappingItems != null)
        {
          // One MAPPING_ITEM tag is added per item, so Count matches how many items ToBytes
          // writes.
          foreach (var mappingItem in this.MappingItems)
          {
            // possible issue. until we serialise the number of mappings along with the
            // mapping items, we don't know how many attributes there are. this specific
            // issue resolved by bug #36642 but there are others.
            result.Add(T_CYCLIC_LINK_ATTRIBUTE.MAPPING_ITEM);
          }
        }
        if (this.Saveable != null)
        {
          result.Add(T_CYCLIC_LINK_ATTRIBUTE.SAVEABLE);
        }
        if (this.DataChange != null)
        {
          result.Add(T_CYCLIC_LINK_ATTRIBUTE.DATA_CHANGE);
        }
        if (this.LinkStatus != null)
        {
          result.Add(T_CYCLIC_LINK_ATTRIBUTE.LINK_STATUS);
        }

        return result;
      }

      // The attribute list always comes from which properties are set, so it cannot be assigned.
      protected set
      {
        throw new InvalidOperationException();
      }
    }

    /// <summary>
    /// Gets or sets the cyclic link MOTION_ENGINE_CYCLE_OFFSET attribute
    /// </summary>
    public UInt32? MotionEngineCycleOffset { get; set; }

    /// <summary>
    /// Gets or sets the cyclic link SAMPLE_PERIOD attribute
    /// </summary>
    public Time64? SamplePeriod { get; set; }

    /// <summary>
    /// Gets or sets the cyclic link MOTION_ENGINE_CYCLE_DELAY attribute
    /// </summary>
    public Time64? MotionEngineCycleDelay { get; set; }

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
    /// Gets or sets the cyclic link MAPPING_ITEM attributes
    /// </summary>
    public IEnumerable<ECMPCyclicLinkMappingItem> MappingItems { get; set; }

    /// <summary>
    /// Gets or sets the cyclic link SAVEABLE attribute
    /// </summary>
    [Obsolete("This attribute is obsolete and should not be used.")]
    public Boolean? Saveable { get; set; }

    /// <summary>
    /// Gets or sets the cyclic link DATA_CHANGE attribute
    /// </summary>
    public Boolean? DataChange { get; set; }

    /// <summary>
    /// Gets or sets the cyclic link LINK_STATUS attribute
    /// </summary>
    public UInt32? LinkStatus { get; set; }

    /// <summary>
    /// Serialises the request, followed by each attribute tag and its value.
    /// </summary>
    /// <returns>The request as bytes</returns>
    internal override byte[] ToBytes()
    {
      var result = new List<byte>();
      result.AddRange(base.ToBytes());
      // The count is cast to a byte, so more than 255 attributes would wrap around.
      result.Add((byte)this.Attributes.Count);

      // One enumerator is kept across the loop so that each MAPPING_ITEM tag writes the next item
      // in turn.
      IEnumerator<ECMPCyclicLinkMappingItem> mappingItemEnumerator = null;
      if (this.MappingItems != null)
      {
        mappingItemEnumerator = this.MappingItems.GetEnumerator();
      }

      // Attributes builds a new collection on each read, so this loop and the count above both
      // depend on the properties not changing meanwhile.
      foreach (var attribute in this.Attributes)
      {
        result.Add((byte)attribute);

        switch (attribute)
        {
          case T_CYCLIC_LINK_ATTRIBUTE.MOTION_ENGINE_CYCLE_OFFSET:
            if (this.MotionEngineCycleOffset == null)
            {
              throw new NullReferenceException();
            }
            // Written big-endian, the reverse of how the reply parser reads this field.
            result.AddRange(BitConverter.GetBytes(ByteManipulators.SwapByteOrder((int)this.MotionEngineCycleOffset.Value)));
            break;

          case T_CYCLIC_LINK_ATTRIBUTE.SAMPLE_PERIOD:
            if (this.SamplePeriod == null)
            {
              throw new NullReferenceException();
            }
            result.AddRange(this.SamplePeriod.Value.ToBytes());
            break;

          case T_CYCLIC_LINK_ATTRIBUTE.MOTION_ENGINE_CYCLE_DELAY:
            if (this.MotionEngineCycleDelay == null)
            {
              throw new NullReferenceException();
            }
            result.AddRange(this.MotionEngineCycleDelay.Value.ToBytes());
            break;

          case T_CYCLIC_LINK_ATTRIBUTE.DATA_CHANGE:
            if (this.DataChange == null)
            {
              throw new NullReferenceException();
            }
            result.Add(this.DataChange.Value ? (byte)1 : (byte)0);
            break;

          case T_CYCLIC_LINK_ATTRIBUTE.RX_TIMEOUT_HANDLER:
            if (this.RxTimeoutHandler == null)
            {
              throw new NullReferenceException();
            }
            result.AddRange(this.RxTimeoutHandler.ToBytes());
            break;

          case T_CYCLIC_LINK_ATTRIBUTE.RX_LATE_DATA_HANDLER:
            if (this.RxLateDataHandler == null)
            {
              throw new NullReferenceException();
            }
            result.AddRange(this.RxLateDataHandler.ToBytes());
            break;

          case T_CYCLIC_LINK_ATTRIBUTE.TRANSPORT_ADDRESS:
            if (this.TransportAddress == null)
            {
              throw new NullReferenceException();
            }
            // transport length field
            result.Add(0);
            result.AddRange(this.TransportAddress.GetAddressBytes());
            break;

          case T_CYCLIC_LINK_ATTRIBUTE.MAPPING_ITEM:
            if (mappingItemEnumerator == null || !mappingItemEnumerator.MoveNext())
            {
              throw new NullReferenceException();
            }
            result.AddRange(mappingItemEnumerator.Current.ToBytes());
            break;

          case T_CYCLIC_LINK_ATTRIBUTE.SAVEABLE:
            if (this.Saveable == null)
            {
              throw new NullReferenceException();
            }
            result.Add(this.Saveable.Value ? (byte)1 : (byte)0);
            break;

          case T_CYCLIC_LINK_ATTRIBUTE.LINK_STATUS:
            if (this.LinkStatus == null)
            {
              throw new NullReferenceException();
            }
            // LinkStatus goes through ByteConverter, unlike the other fields, so its width and
            // byte order come from that helper.
            result.AddRange(ByteConverter.GetBytes(this.LinkStatus.Value));
            break;

          default:
            throw new ArgumentOutOfRangeException();
        }
      }

      return result.ToArray();
    }
  }
}
