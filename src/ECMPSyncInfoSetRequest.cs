/*
 * Builds the payload that writes sync-info attributes, with Mode fixed to SET. A nullable property
 * left null is left out. Attributes lists the non-null properties in a fixed order. ToBytes
 * appends the base request bytes, then one [id][length][value] record for each listed attribute.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Collections.ObjectModel;

namespace FenveZa.CommsServer
{
    public class EcmpSyncInfoSetRequest : ECMPSyncInfoRequest
    {
        public override T_SYNC_INFO_REQUEST_MODE Mode
        {
            get
            {
                return T_SYNC_INFO_REQUEST_MODE.SET;
            }
        }

        /// <summary>
        /// Rebuilt from the current property values on every read, so callers get a fresh
        /// collection and adding to it does not change the request.
        /// </summary>
        public override Collection<T_SYNC_INFO_ATTRIBUTE> Attributes
        {
            get
            {
                Collection<T_SYNC_INFO_ATTRIBUTE> attributesToBeSet =
                new System.Collections.ObjectModel.Collection<T_SYNC_INFO_ATTRIBUTE>();

                //check if any writable objects are set and add them to the attribute collection

                if (ProtocolLayer != null)
                {
                    // The order of these adds sets the record order in ToBytes. Example: with only
                    // DelayMethod and JitterThreshold set, the result is DELAY_METHOD and then
                    // JITTER_THRESHOLD.
                    attributesToBeSet.Add(T_SYNC_INFO_ATTRIBUTE.PROTOCOL_LAYER);
                }

                if (DelayMethod != null)
                {
                    attributesToBeSet.Add(T_SYNC_INFO_ATTRIBUTE.DELAY_METHOD);
                }

                if (OneStepTwoStep != null)
                {
                    attributesToBeSet.Add(T_SYNC_INFO_ATTRIBUTE.ONE_STEP_TWO_STEP);
                }

                if (InhibitDriveSync != null)
                {
                    attributesToBeSet.Add(T_SYNC_INFO_ATTRIBUTE.INHIBIT_DRIVE_SYNC);
                }

                if (PreferredSyncMaster != null)
                {
                    attributesToBeSet.Add(T_SYNC_INFO_ATTRIBUTE.PREFERRED_SYNC_MASTER);
                }

                if (ClockDomain != null)
                {
                    attributesToBeSet.Add(T_SYNC_INFO_ATTRIBUTE.CLOCK_DOMAIN);
                }

                if (JitterThreshold != null)
                {
                    attributesToBeSet.Add(T_SYNC_INFO_ATTRIBUTE.JITTER_THRESHOLD);
                }

                if (SyncStableWindow != null)
                {
                    attributesToBeSet.Add(T_SYNC_INFO_ATTRIBUTE.SYNC_STABLE_WINDOW);
                }

                return attributesToBeSet;
            }
        }

        /// <summary>
        /// Null means the attribute is not written; this class applies no other check to the
        /// values.
        /// </summary>
        public T_SYNC_INFO_PROTOCOL_LAYER? ProtocolLayer { get; set; }

        public T_SYNC_INFO_DELAY_METHOD? DelayMethod { get; set; }

        public T_SYNC_INFO_ONE_STEP_TWO_STEP? OneStepTwoStep { get; set; }

        public byte? InhibitDriveSync { get; set; }

        public byte? PreferredSyncMaster { get; set; }

        public byte? ClockDomain { get; set; }

        public uint? JitterThreshold { get; set; }

        public uint? SyncStableWindow { get; set; }

        /// <summary>
        /// Attributes only yields non-null properties, so each case below can cast its property or
        /// call Value without it being null.
        /// </summary>
        internal override byte[] ToBytes()
        {
            List<byte> messagePayload = new List<byte>();

            messagePayload.AddRange(base.ToBytes());

            foreach (T_SYNC_INFO_ATTRIBUTE attribute in Attributes)
            {
                // The attribute id is written as one byte, followed by a one-byte length.
                messagePayload.Add((byte)attribute);

                switch (attribute)
                {
                    case T_SYNC_INFO_ATTRIBUTE.PROTOCOL_LAYER:
                        // One-byte fields write a length of 1, then the value cast to byte.
                        messagePayload.Add(1);
                        messagePayload.Add((byte)ProtocolLayer);
                        break;

                    case T_SYNC_INFO_ATTRIBUTE.DELAY_METHOD:
                        messagePayload.Add(1);
                        messagePayload.Add((byte)DelayMethod);
                        break;

                    case T_SYNC_INFO_ATTRIBUTE.ONE_STEP_TWO_STEP:
                        messagePayload.Add(1);
                        messagePayload.Add((byte)OneStepTwoStep);
                        break;

                    case T_SYNC_INFO_ATTRIBUTE.INHIBIT_DRIVE_SYNC:
                        messagePayload.Add(1);
                        messagePayload.Add((byte)InhibitDriveSync);
                        break;

                    case T_SYNC_INFO_ATTRIBUTE.PREFERRED_SYNC_MASTER:
                        messagePayload.Add(1);
                        messagePayload.Add((byte)PreferredSyncMaster);
                        break;

                    case T_SYNC_INFO_ATTRIBUTE.CLOCK_DOMAIN:
                        messagePayload.Add(1);
                        messagePayload.Add((byte)ClockDomain);
                        break;

                    case T_SYNC_INFO_ATTRIBUTE.JITTER_THRESHOLD:
                        messagePayload.Add(4);
                        // Four-byte fields pass through SwapByteOrder before
                        // BitConverter.GetBytes, as the response parser does when reading
                        // four-byte values. Example: with JitterThreshold set, this record is the
                        // id, 4, then four value bytes, six bytes in all.
                        messagePayload.AddRange(BitConverter.GetBytes(ByteManipulators.SwapByteOrder(JitterThreshold.Value)));
                        break;

                    case T_SYNC_INFO_ATTRIBUTE.SYNC_STABLE_WINDOW:
                        messagePayload.Add(4);
                        messagePayload.AddRange(BitConverter.GetBytes(ByteManipulators.SwapByteOrder(SyncStableWindow.Value)));
                        break;

                    case T_SYNC_INFO_ATTRIBUTE.SYNC_STATUS:
                    case T_SYNC_INFO_ATTRIBUTE.GRANDMASTER_EUI:
                    case T_SYNC_INFO_ATTRIBUTE.MOTION_CYCLE_TIME:
                    case T_SYNC_INFO_ATTRIBUTE.JITTER_FROM_GM:
                    case T_SYNC_INFO_ATTRIBUTE.PTP_TIME:
                        // Attributes that the response side only reads are refused here with
                        // InvalidOperationException.
                        throw new InvalidOperationException("Cannot set readonly attributes");

                    default:
                        // An attribute id without a case throws, so no payload is returned.
                        throw new ArgumentOutOfRangeException();
                }
            }
            return messagePayload.ToArray();
        }
    }
}
