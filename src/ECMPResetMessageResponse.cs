/*
 * Parses a reset reply: the first data byte is the reset type and the second, read as signed, is
 * the reset status.
 */
namespace FenveZa.CommsServer
{
    class ECMPResetMessageResponse : ECMPMessageResponseBase
    {
        public ECMPResetResponse Response { get; set; }

        public ECMPResetMessageResponse()
        {
            Response = new ECMPResetResponse(null);
        }

        public static ECMPResetMessageResponse CreateFrom(byte[] Frame, int From, int Length)
        {
            // Frames shorter than two bytes yield null instead of a response.
            if (Length >= 2)
            {
                ECMPResetMessageResponse TheResponse = new ECMPResetMessageResponse();

                TheResponse.Response.ResetType = (ResetType)Frame[From];
                // The sbyte cast turns 0xFF into -1 before the enum conversion.
                TheResponse.Response.ResetStatus = (ResetStatus)(sbyte)Frame[From + 1];

                return TheResponse;
            }

            return null;            
        }
    }
}
