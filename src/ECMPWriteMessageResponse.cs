/*
 * Parses a write reply into one status for each written parameter plus an overall status.
 */
using System.Collections.Generic;

namespace FenveZa.CommsServer
{
    sealed class ECMPWriteMessageResponse : ECMPMessageResponseBase
    {
        public ECMPWriteResponse Response { get; set; }

        public ECMPWriteMessageResponse()
        {
            Response = new ECMPWriteResponse(null);
        }

        // Construct a response from a frame of bytes
        public static ECMPWriteMessageResponse CreateFrom(byte[] Frame, int From, int Length)
        {
            ECMPWriteMessageResponse TheResponse = new ECMPWriteMessageResponse();

            int NumberOfParameterValues = Frame[From];
            From += 1;

            if (NumberOfParameterValues > 0)
            {
                // From is not advanced here, so the overall status starts as the first parameter's
                // status byte.
                TheResponse.Response.OverallStatus = (T_PARAMETER_ACCESS_STATUS)(sbyte)Frame[From];

                List<T_PARAMETER_ACCESS_STATUS> statuses = new List<T_PARAMETER_ACCESS_STATUS>();
                for (int i = 0; i < NumberOfParameterValues; i++)
                {
                    T_PARAMETER_ACCESS_STATUS paramStatus = (T_PARAMETER_ACCESS_STATUS)(sbyte)Frame[From];
                    From += 1;
                    statuses.Add(paramStatus); 
                    // Once the overall status is negative it is kept; a later non-OK status
                    // replaces it only while it is non-negative, so statuses OK, -2, -3 leave it
                    // at -2.
                    if (paramStatus != T_PARAMETER_ACCESS_STATUS.OK && TheResponse.Response.OverallStatus >= 0)
                        // overall status takes the first failing status
                        TheResponse.Response.OverallStatus = paramStatus;
                }

                TheResponse.Response.ParameterAccessStatuses = statuses;
            }
            else
            {
                // With a zero count no per-parameter statuses follow, so the list is null and the
                // byte after the count is the overall status.
                TheResponse.Response.ParameterAccessStatuses = null;
                TheResponse.Response.OverallStatus = (T_PARAMETER_ACCESS_STATUS)(sbyte)Frame[From];
            }

            return TheResponse;
        }
    }
}
