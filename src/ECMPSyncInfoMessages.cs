using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace FenveZa.CommsServer
{
    /// <summary>
    /// Base of the sync-info get and set requests. Attributes lists the ids the request carries.
    /// </summary>
    public abstract class ECMPSyncInfoRequest : ECMPUserRequest
    {
        public abstract T_SYNC_INFO_REQUEST_MODE Mode { get; }

        public abstract Collection<T_SYNC_INFO_ATTRIBUTE> Attributes { get; }

        /// <summary>
        /// Base bytes: mode byte, then the attribute count. Derived requests append the attributes.
        /// </summary>
        internal virtual byte[] ToBytes()
        {
            return new byte[2] { (byte)Mode, (byte)Attributes.Count };
        }
    }

    /// <summary>
    /// Get request; the reply carries a length and data for each attribute.
    /// </summary>
    public class EcmpSyncInfoGetRequest : ECMPSyncInfoRequest
    {
        private readonly Collection<T_SYNC_INFO_ATTRIBUTE> _attributes;

        /// <summary>
        /// A request built without arguments asks for every attribute, in id order.
        /// </summary>
        public EcmpSyncInfoGetRequest()
        {
            _attributes = new Collection<T_SYNC_INFO_ATTRIBUTE>();
            foreach (T_SYNC_INFO_ATTRIBUTE attribute in Enum.GetValues(typeof(T_SYNC_INFO_ATTRIBUTE)))
            {
                _attributes.Add(attribute);
            }
        }

        public EcmpSyncInfoGetRequest(IEnumerable<T_SYNC_INFO_ATTRIBUTE> attributes)
        {
            _attributes = new Collection<T_SYNC_INFO_ATTRIBUTE>(new List<T_SYNC_INFO_ATTRIBUTE>(attributes));
        }

        public override T_SYNC_INFO_REQUEST_MODE Mode
        {
            get
            {
                return T_SYNC_INFO_REQUEST_MODE.GET;
            }
        }

        public override Collection<T_SYNC_INFO_ATTRIBUTE> Attributes
        {
            get
            {
                return _attributes;
            }
        }

        /// <summary>
        /// Layout: the base bytes, then one byte per attribute id.
        /// </summary>
        internal override byte[] ToBytes()
        {
            List<byte> messagePayload = new List<byte>(base.ToBytes());

            foreach (T_SYNC_INFO_ATTRIBUTE attribute in _attributes)
            {
                messagePayload.Add((byte)attribute);
            }
            return messagePayload.ToArray();
        }
    }

    internal class ECMPSyncInfoMessageRequest : ECMPMessageRequestBase
    {
        public ECMPSyncInfoRequest Request { get; set; }

        internal override byte[] ToBytes()
        {
            return Request.ToBytes();
        }

        public override T_MESSAGE_ID MessageID()
        {
            return T_MESSAGE_ID.REQ_SYNC_INFO_ID;
        }
    }

    internal class ECMPSyncInfoMessageResponse : ECMPMessageResponseBase
    {
        public ECMPSyncInfoResponse Response { get; set; }

        public ECMPSyncInfoMessageResponse()
        {
            Response = new ECMPSyncInfoResponse();
        }

        /// <summary>
        /// The reply layout depends on whether the request was a get or a set, which is not known
        /// here, so everything from From to the end of the frame becomes ResponseData. It is
        /// parsed when HandleResponse assigns the request, and the counts in it stop the parse.
        /// </summary>
        public static ECMPSyncInfoMessageResponse CreateFrom(byte[] Frame, int From)
        {
            ECMPSyncInfoMessageResponse TheResponse = new ECMPSyncInfoMessageResponse();

            byte[] ResponseData = new byte[Frame.Length - From];
            Array.Copy(Frame, From, ResponseData, 0, ResponseData.Length);
            TheResponse.Response.ResponseData = ResponseData;

            return TheResponse;
        }
    }
}
