/*
 * Encodes a read-with-type request in the same layout as the plain read request: a scheme byte, a
 * one-byte count, then each ParameterID's own bytes, copied into an array of exactly the written
 * length. Only the message ID differs, and ToString gives a short log summary.
 */
namespace FenveZa.CommsServer
{
    class ECMPReadWithTypeMessageRequest : ECMPMessageRequestBase
    {
        public ECMPReadWithTypeRequest Request { get; set; }

        // default constructor
        public ECMPReadWithTypeMessageRequest()
        {
            Request = new ECMPReadWithTypeRequest();
        }
        /// <summary>
        /// Uses the two-argument ParameterID constructor, so the addressing scheme is whatever
        /// ParameterID assigns for it.
        /// </summary>
        public ECMPReadWithTypeMessageRequest(int Menu, int Parameter) : this()
        {
            // this is the standard way to address properties in the drive. For backwards compatibility.
            ParameterID TheParameterID = new ParameterID(Menu, Parameter);
            Request.Parameters.Add(TheParameterID);
        }

        public ECMPReadWithTypeMessageRequest(int slot, int Menu, int Parameter) : this()
        {
            ParameterID TheParameterID = new ParameterID(slot, Menu, Parameter);
            Request.Parameters.Add(TheParameterID);
        }

        internal override byte[] ToBytes()
        {
            // determine the number of request parameters, and their addressing
            int NumberOfParameters = Request.Parameters.Count;
            // All parameters must share one scheme; the getter throws ApplicationException
            // otherwise, before anything is written.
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
                Request.Parameters[i].ToBytes(RequestBytes, ref From);
            }

            // From now equals the bytes written, two header bytes plus each parameter's encoding,
            // so the returned array drops the unused tail of the 1024-byte buffer.
            byte[] RetArray = new byte[From];
            for (int j = 0; j < From; j++)
            {
                RetArray[j] = RequestBytes[j];
            }

            return RetArray;
        }

        public override T_MESSAGE_ID MessageID() { return T_MESSAGE_ID.REQ_READ_WITH_TYPE_MESSAGE_ID; }
        /// <summary>
        /// Lists only menu and parameter, each pair followed by a comma and without the slot;
        /// parameters 1.2 and 5.3 give "RReq: 1.2,5.3,".
        /// </summary>
        public override string ToString()
        {
            string str = "RReq: ";
            int n = Request.Parameters.Count;
            for (int i = 0; i < n; i++)
            {

                str = str + Request.Parameters[i].Menu.ToString()+"."; 
                str = str +  Request.Parameters[i].Parameter.ToString()+",";
            }
            return str;
        }
    }
}
