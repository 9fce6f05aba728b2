namespace FenveZa.CommsServer
{
    /// <summary>
    /// Write request payload builder; each entry carries ID, data type, decimal places and value.
    /// </summary>
    sealed class ECMPWriteMessageRequest : ECMPMessageRequestBase
    {
        public ECMPWriteRequest Request { get; set; }

        public ECMPWriteMessageRequest()
        {
            Request = new ECMPWriteRequest();
        }

        /// <summary>
        /// This convenience constructor is to allow very simple use of writing a number to a parameter. Slot will default to 0
        /// </summary>
        /// <param name="menu"></param>
        /// <param name="parameter"></param>
        /// <param name="value"></param>
        /// <param name="slot"></param>
        public ECMPWriteMessageRequest(int menu, int parameter, int value, int slot = ParameterID.DriveOption) : this(menu, parameter, value, -1, slot)
        {
        }

        /// <summary>
        /// This convenience constructor is to allow very simple use of writing a number with 
        /// specified d.p. to a parameter. Slot will default to 0
        /// </summary>
        /// <param name="menu"></param>
        /// <param name="parameter"></param>
        /// <param name="value"></param>
        /// <param name="dps"></param>
        /// <param name="slot"></param>
        public ECMPWriteMessageRequest(int menu, int parameter, int value, int dps, int slot = ParameterID.DriveOption) : this()
        {
            // Always uses the slot ParameterID constructor, with slot defaulting to 0.
            Request.Parameters.Add(new ParameterIDAndValueAndDPs(new ParameterID(slot, menu, parameter), new ParameterValue() { DataType = ParameterValue.T_PARAMETER_ACCESS_DATA.INT32_TYPE, INTData = value }, dps));
        }

        /// <summary>
        /// This convenience constructor is to allow very simple use of writing a number to a parameter. Slot will default to 0
        /// </summary>
        /// <param name="menu"></param>
        /// <param name="parameter"></param>
        /// <param name="value"></param>
        /// <param name="slot"></param>
        public ECMPWriteMessageRequest(int menu, int parameter, double value, int slot = ParameterID.DriveOption) : this()
        {
            // Doubles are sent with dps -1, byte 255 on the wire.
            Request.Parameters.Add(new ParameterIDAndValueAndDPs(new ParameterID(slot, menu, parameter), new ParameterValue() { DataType = ParameterValue.T_PARAMETER_ACCESS_DATA.DOUBLE_TYPE, DOUBLEData = value }, -1 ));
        }
        
        internal override byte[] ToBytes()
        {
            // 1) determine the number of parameters to be written and their addressing
            int NumberOfParameters = Request.Parameters.Count;
            // Throws if the parameters mix addressing schemes.
            T_PARAMETER_ADDRESSING_SCHEME addressingScheme = Request.AddressingScheme;

            // 2) convert those parameters into a byte array that is the payload for this message
            byte[] RequestBytes = new byte[1024]; // max'ed out for now

            // the addressing scheme
            RequestBytes[0] = (byte)addressingScheme;

            // the number of parameters
            RequestBytes[1] = (byte)NumberOfParameters;

            int From = 2;
            int i;

            // Entry layout: optional slot byte, 16 bit big endian menu, 16 bit big endian
            // parameter, type byte, dps byte, value.
            for (i = 0; i < NumberOfParameters; i++)
            {
                // add the addressing info optionally and encode the byte array with it
                if (addressingScheme == T_PARAMETER_ADDRESSING_SCHEME.SLOT_SPECIFIC)
                {
                    RequestBytes[From] = (byte)(Request.Parameters[i].ParameterID.Slot);
                    From++;
                }

                ByteManipulators.ToBigEndianBytesINT16(RequestBytes, ref From, Request.Parameters[i].ParameterID.Menu);
                ByteManipulators.ToBigEndianBytesINT16(RequestBytes, ref From, Request.Parameters[i].ParameterID.Parameter);
                RequestBytes[From] = (byte)(Request.Parameters[i].Value.DataType); 
                From++;
                // Casting -1 to a byte gives 255.
                RequestBytes[From] = (byte)(Request.Parameters[i].DecimalPlaces);
                From++;
                Request.Parameters[i].Value.ToBytes(RequestBytes, ref From);
            }

            // Returns only the bytes written out of the 1024 byte buffer.
            byte[] RetArray = new byte[From];
            for (int j = 0; j < From; j++)
            {
                RetArray[j] = RequestBytes[j];
            }

            return RetArray;
        }

        public override T_MESSAGE_ID MessageID()
        {
            return T_MESSAGE_ID.REQ_WRITE_MESSAGE_ID;
        }

        /// <summary>
        /// Debug text of menu.parameter.value entries, each followed by a comma.
        /// </summary>
        public override string ToString()
        {
            string str = "WReq: ";
            int n = Request.Parameters.Count;
            for (int i = 0; i < n; i++)
            {

                str = str + Request.Parameters[i].ParameterID.Menu.ToString() + ".";
                str = str + Request.Parameters[i].ParameterID.Parameter.ToString() + ".";
                str = str + Request.Parameters[i].Value.ToString() + ",";
            }
            return str;
        }
    }
}
