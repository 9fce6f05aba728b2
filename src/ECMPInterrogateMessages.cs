using System.Collections.ObjectModel;

namespace FenveZa.CommsServer
{
    /// <summary>
    /// Asks a device which items of one kind it supports: its commands (message ids) or its
    /// options.
    /// </summary>
    public class ECMPInterrogateRequest : ECMPUserRequest
    {
        public InterrogateItemType ItemType { get; set; }

        /// <summary>
        /// A request built without arguments asks for the supported commands.
        /// </summary>
        public ECMPInterrogateRequest()
        {
            this.ItemType = InterrogateItemType.Command;
        }

        public ECMPInterrogateRequest(InterrogateItemType itemType)
        {
            this.ItemType = itemType;
        }
    }

    /// <summary>
    /// The decoder creates this with a null Request; Items holds one byte per supported item.
    /// </summary>
    public class ECMPInterrogateResponse : ECMPUserResponse
    {
        public ECMPInterrogateRequest Request { get; internal set; }
        public InterrogateItemType ItemType { get; internal set; }
        public Collection<byte> Items { get; internal set; }

        public ECMPInterrogateResponse(ECMPInterrogateRequest TheRequest)
        {
            Request = TheRequest;
            Items = new Collection<byte>();
        }
    }

    /// <summary>
    /// The interrogate payload is the single item type byte.
    /// </summary>
    internal class ECMPInterrogateMessageRequest : ECMPMessageRequestBase
    {
        public ECMPInterrogateRequest Request { get; set; }

        public ECMPInterrogateMessageRequest(ECMPInterrogateRequest TheRequest)
        {
            Request = TheRequest;
        }

        internal override byte[] ToBytes()
        {
            return new byte[1] { (byte)Request.ItemType };
        }

        public override T_MESSAGE_ID MessageID()
        {
            return T_MESSAGE_ID.REQ_INTERROGATE_MESSAGE_ID;
        }
    }

    internal class ECMPInterrogateMessageResponse : ECMPMessageResponseBase
    {
        public ECMPInterrogateResponse Response { get; set; }

        public ECMPInterrogateMessageResponse()
        {
            Response = new ECMPInterrogateResponse(null);
        }

        /// <summary>
        /// Reply body is the item type byte, a count byte, then one byte per item; returns null
        /// when the body is shorter than the count says.
        /// </summary>
        public static ECMPInterrogateMessageResponse CreateFrom(byte[] Frame, int From, int Length)
        {
            if (Length < 2 || Length < 2 + Frame[From + 1])
            {
                return null;
            }

            ECMPInterrogateMessageResponse TheResponse = new ECMPInterrogateMessageResponse();

            TheResponse.Response.ItemType = (InterrogateItemType)Frame[From];
            From++;
            int NumberOfItems = Frame[From];
            From++;

            for (int i = 0; i < NumberOfItems; i++)
            {
                TheResponse.Response.Items.Add(Frame[From]);
                From++;
            }

            return TheResponse;
        }
    }
}
