using System.Collections.Generic;

namespace FenveZa.CommsServer
{
    /// <summary>
    /// Decodes a read reply body into an ECMPReadResponse whose Request is left null.
    /// </summary>
    class ECMPReadMessageResponse : ECMPMessageResponseBase
    {
        public ECMPReadResponse Response { get; set; }

        public ECMPReadMessageResponse()
        {
            Response = new ECMPReadResponse(null);
        }

        // Construct a response from a frame of bytes
        public static ECMPReadMessageResponse CreateFrom(byte[] Frame, int From, int Length)
        {
            ECMPReadMessageResponse TheResponse = new ECMPReadMessageResponse();

            List<ParameterValueAndStatus> ParametersReturned = new List<ParameterValueAndStatus>();

            // First body byte is the number of values that follow.
            int NumberOfParameterValues = Frame[From];
            From += 1;

            // checked that the request succeeded generally
            TheResponse.Response.OverallStatus = (T_PARAMETER_ACCESS_STATUS)(sbyte)Frame[From];

            // only actually return the response if the request was successful
            if (NumberOfParameterValues != 0)
            {
                for (int i = 0; i < NumberOfParameterValues; i++)
                {
                    // create a value and status object and store it in a list
                    ParameterValueAndStatus TheParameter = ParameterValueAndStatus.CreateValueAndStatus(Frame, ref From);
                    ParametersReturned.Add(TheParameter);
                }

                // assign the returned list of value/parameters to the list in the response
                TheResponse.Response.ParameterValues = ParametersReturned;
            }

            return TheResponse;
        }
    }
}
