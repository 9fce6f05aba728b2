/*
 * Holds the reset type to request and the type and status reported back; a request defaults to a
 * full reset.
 */
namespace FenveZa.CommsServer
{
    // This is the interface to the message
    public class ECMPResetRequest : ECMPUserRequest
    {
        public ResetType ResetType { get; set; }

        public ECMPResetRequest()
        {
            this.ResetType = ResetType.Full;
        }

        public ECMPResetRequest(ResetType resetType)
        {
            this.ResetType = resetType;
        }
    }

    public class ECMPResetResponse : ECMPUserResponse
    {
        public ECMPResetRequest Request { get; set; }
        public ResetType ResetType { get; set; }
        public ResetStatus ResetStatus { get; set; }

        public ECMPResetResponse(ECMPResetRequest TheRequest)
        {
            // The request may be null, because the message response builds this with null before
            // filling type and status from the frame.
            Request = TheRequest;
        }
    }
}
