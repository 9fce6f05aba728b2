/*
 * Sends a reset as a one-byte payload holding the requested reset type, and asks for the
 * configured post-reset delay after transmission.
 */
namespace FenveZa.CommsServer
{
    class ECMPResetMessageRequest : ECMPMessageRequestBase
    {
        public ECMPResetRequest Request { get; set; }

        public ECMPResetMessageRequest(ECMPResetRequest TheRequest)
        {
            Request = TheRequest;
        }

        internal override byte[] ToBytes()
        {
            return new byte[1] { (byte)Request.ResetType };
        }

        public override T_MESSAGE_ID MessageID()
        {
            return T_MESSAGE_ID.REQ_RESET_MESSAGE_ID;
        }

        /// <summary>
        /// The delay comes from the shared timeout settings.
        /// </summary>
        public override int PostTxDelayMs()
        {
            return Timeouts().PostResetDelay;
        }
     }
}
