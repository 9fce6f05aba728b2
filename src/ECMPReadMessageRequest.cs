/*
 * Builds the payload of a parameter read request. The wrapped ECMPReadRequest holds the parameter
 * list, and ToBytes writes it as a scheme byte, a count byte and each parameter's own encoding,
 * trimmed to the bytes actually written.
 */
namespace FenveZa.CommsServer
{
    class ECMPReadMessageRequest : ECMPMessageRequestBase
    {
        public ECMPReadRequest Request { get; set; }
        
        public ECMPReadMessageRequest()
        {
            Request = new ECMPReadRequest();
        }

        // Construct with slot specific
        public ECMPReadMessageRequest(int slot, int Menu, int Parameter) : this()
        {
            // Tags the ID as slot specific explicitly, so a request built this way reports
            // SLOT_SPECIFIC as its addressing scheme.
            ParameterID TheParameterID = new ParameterID(slot, Menu, Parameter, T_PARAMETER_ADDRESSING_SCHEME.SLOT_SPECIFIC);
            Request.Parameters.Add(TheParameterID);
        }

        // Construct with standard addressing
        public ECMPReadMessageRequest(int Menu, int Parameter) : this()
        {
            ParameterID TheParameterID = new ParameterID(Menu, Parameter, T_PARAMETER_ADDRESSING_SCHEME.STANDARD);
            Request.Parameters.Add(TheParameterID);
        }

        internal override byte[] ToBytes()
        {
            // determine the number of request parameters, and their addressing
            int NumberOfParameters = Request.Parameters.Count;
            // The scheme is read before any byte is written, so a list mixing schemes throws here;
            // an empty list gives SLOT_SPECIFIC and a count of zero, a two-byte payload.
            T_PARAMETER_ADDRESSING_SCHEME addressingScheme = Request.AddressingScheme;

            byte[] RequestBytes = new byte[1024]; // max'ed out for now

            // the addressing scheme
            RequestBytes[0] = (byte)addressingScheme;
            // the number of parameters
            RequestBytes[1] = (byte)NumberOfParameters;

            int From = 2;
            int i;

            // add each parameter
            for (i = 0; i < NumberOfParameters; i++)
            {
                // Each ParameterID writes itself at From and advances it, so From ends as the
                // payload length.
                Request.Parameters[i].ToBytes(RequestBytes, ref From);
            }

            byte[] RetArray = new byte[From];
            for (int j = 0; j < From; j++)
            {
                RetArray[j] = RequestBytes[j];
            }

            return RetArray;
        }

        public override T_MESSAGE_ID MessageID()
        {
            return T_MESSAGE_ID.REQ_READ_MESSAGE_ID;
        }
    }
}
