namespace FenveZa.CommsServer
{
    /// <summary>
    /// Decodes a read with type reply; the Request link stays null.
    /// </summary>
    class ECMPReadWithTypeMessageResponse : ECMPMessageResponseBase
    {
        public ECMPReadWithTypeResponse Response { get; set; }

        public ECMPReadWithTypeMessageResponse()
        {
            Response = new ECMPReadWithTypeResponse(null);
        }

        // Construct a response from a frame of bytes
        public static new ECMPReadWithTypeMessageResponse CreateFrom(byte[] Frame, int From, int Length)
        {
            ECMPReadWithTypeMessageResponse TheResponse = new ECMPReadWithTypeMessageResponse();

            int NumberOfParameterValues = Frame[From];
            From += 1;

            // check that the request succeeded generally
            TheResponse.Response.OverallStatus = (T_PARAMETER_ACCESS_STATUS)(sbyte)Frame[From];

            // only actually return the response if the request was successful
            if (NumberOfParameterValues != 0)
            {
                for (int i = 0; i < NumberOfParameterValues; i++)
                {
                    // param access status
                    int status = (sbyte)Frame[From];
                    From += 1;
                    ParameterValue param = ParameterValue.CreateValue(Frame, ref From);
                    ParameterValueAndStatus paramAndStatus = new ParameterValueAndStatus((T_PARAMETER_ACCESS_STATUS)status, param);

                    // read DataType
                    int typeInt = (int)Frame[From];
                    From += 1;

                    // read dps
                    int dps = (int)Frame[From];
                    From += 1;

                    // units string, if needed
                    string units = "";
                    // A dps of 255 marks that a units string follows; any other dps means no
                    // string and units stay empty.
                    if (dps == 255)
                    {
                        ByteManipulators.FromBigEndianBytesSTRING(Frame, ref From, out units);
                    }

                    // additional information bundled together
                    ParameterWithType parameterWithType = new ParameterWithType(paramAndStatus, typeInt, dps, units);

                    // add the single parameter read to the list of read parameters
                    TheResponse.Response.ParameterValues.Add(parameterWithType);
                }
            }

            return TheResponse;
        }
    }
}
