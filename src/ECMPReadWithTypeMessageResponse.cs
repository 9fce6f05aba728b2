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
        public static ECMPReadWithTypeMessageResponse CreateFrom(byte[] Frame, int From, int Length)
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
                    ParameterValueAndStatus paramAndStatus = new ParameterValueAndStatus((T_PARAMETER_ACCESS_STATUS)status, ParameterValue.CreateValue(Frame, ref From));

                    // read decimal places
                    int decimalPlaces = Frame[From];
                    From += 1;

                    // read units number
                    int unitsNumber = Frame[From];
                    From += 1;

                    // units string, if needed
                    string units = "";
                    // Custom units (255) mark that a units string follows; any other units number
                    // means no string and units stay empty.
                    if (unitsNumber == (int)T_PARAMETER_UNITS.CUSTOM)
                    {
                        ByteManipulators.FromBigEndianBytesSTRING(Frame, ref From, out units);
                    }

                    // additional information bundled together, added to the list of read parameters
                    TheResponse.Response.ParameterValues.Add(new ParameterWithType(paramAndStatus, decimalPlaces, unitsNumber, units));
                }
            }

            return TheResponse;
        }
    }
}
