namespace FenveZa.CommsServer
{
    /// <summary>
    /// Cyclic Link Request message class, containing logic to convert the Request to bytes.
    /// </summary>
    class ECMPCyclicLinkMessageRequest : ECMPMessageRequestBase
    {
        /// <summary>
        /// Gets or sets the request.
        /// </summary>
        /// <value>The request.</value>
        public ECMPCyclicLinkRequestBase Request { get; set; }

        /// <summary>
        /// Indicates the Message ID of the message.
        /// </summary>
        /// <returns>the Message ID of the message.</returns>
        public override T_MESSAGE_ID MessageID()
        {
            // The legacy flag selects both the message id and the byte layout produced by
            // Request.ToBytes, so the two always agree.
            if (Request.UseLegacyCommand)
            {
                return T_MESSAGE_ID.REQ_CYCLIC_LINK_ID;
            }
            return T_MESSAGE_ID.REQ_CYCLIC_LINK2_ID;
        }

        internal override byte[] ToBytes()
        {
            return Request.ToBytes();
        }
    }
}
