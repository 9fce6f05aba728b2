namespace FenveZa.CommsServer
{
    /// <summary>
    /// A device's refusal of a request. Request is the user request that was refused.
    /// </summary>
    public class ECMPErrorResponse : ECMPUserResponse
    {
        public ECMPUserRequest Request { get; internal set; }

        /// <summary>
        /// The message id of the refused request, as the device reports it.
        /// </summary>
        public ECMPMessageRequestBase.T_MESSAGE_ID RequestMessageID { get; internal set; }

        public int ErrorCode { get; internal set; }

        public ECMPErrorResponse(ECMPUserRequest TheRequest)
        {
            Request = TheRequest;
        }
    }

    internal class ECMPErrorMessageResponse : ECMPMessageResponseBase//   RSP_ERROR_MESSAGE_ID
    {
        public ECMPErrorResponse Response { get; set; }

        public ECMPErrorMessageResponse()
        {
            Response = new ECMPErrorResponse(null);
        }

        /// <summary>
        /// Reply body is the refused request's message id, then a signed error code.
        /// </summary>
        public static ECMPErrorMessageResponse CreateFrom(byte[] Frame, int From)
        {
            ECMPErrorMessageResponse TheResponse = new ECMPErrorMessageResponse();

            TheResponse.Response.RequestMessageID = (ECMPMessageRequestBase.T_MESSAGE_ID)Frame[From];
            TheResponse.Response.ErrorCode = (sbyte)Frame[From + 1];

            return TheResponse;
        }
    }
}
