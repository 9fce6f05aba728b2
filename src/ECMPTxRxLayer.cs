using System;
using System.Diagnostics;
using CTCOMMSSERVERLib;
using FenveZa.CommsServer.Internal;

namespace FenveZa.CommsServer
{
    /// <summary>
    /// Owns the comms server registration, builds and parses frame headers, and raises response or
    /// failure events.
    /// </summary>
    sealed class ECMPTxRxLayer
    {
        enum T_ECMP_CONSTANTS
        {
            // intercept ethernet packets - TEMPORARY BUFFER FOR DEVELOPMENT
            INTERCEPT = 1,
            // default route for ethernet packets
            DEFAULT_ROUTE = 2,
            // max response size in bytes
            MAX_RESPONSE_SIZE = 1020,
            // option code for null option codes
            OPTION_CODE_NULL = 0,
            // max size the data field of a message can be
            MAX_TRANSMIT_SIZE_UPPER = 2048,
            MAX_TRANSMIT_SIZE = 328,
            MAX_TRANSMIT_SIZE_LOWER = 32,
            // the receive buffer mirrored on the PC is 
            // restricted to the size of an ethenret MTU
            ETHERNET_MTU = 1500
        }

        public static int MaxTransmitBufferSizeLowerLimit { get { return (int)T_ECMP_CONSTANTS.MAX_TRANSMIT_SIZE_LOWER; } }
        public static int MaxTransmitBufferSizeUpperLimit { get { return (int)T_ECMP_CONSTANTS.MAX_TRANSMIT_SIZE_UPPER; } }
        public static int MaxTransmitBuffer { get { return (int)T_ECMP_CONSTANTS.MAX_TRANSMIT_SIZE; } }

        private CTCOMMSSERVERLib.CTeCMP meCMP;

        public int CommsServerUserID { get; set; }

        private int mTransaction = 1;
        /// <summary>
        /// Each read advances the counter, cycling 2..255 then 1; reading it only for logging would
        /// change the next frame's number.
        /// </summary>
        private int TransactionNumber
        {
            get
            {
                mTransaction++;
                if (mTransaction > 255) mTransaction = 1;
                return mTransaction;
            }
        }

        public ECMPTxRxLayer()
        {
            CommsServerUserID = -1;
        }

        /// <summary>
        /// RegisterUser results of 0 or below count as unregistered.
        /// </summary>
        public bool IsRegistered { get { return CommsServerUserID > 0; } }

        public void Stop()
        {
            // Releases the comms server user and marks this layer unregistered.
            if ((meCMP != null) && (CommsServerUserID != -1))
            {
                meCMP.DeleteUser(CommsServerUserID);
                CommsServerUserID = -1;
            }
        }

        /// <summary>
        /// Null until a start succeeds; ParseECMPHeader only expects the 4 byte Ethernet tag when
        /// this is ETHERNET.
        /// </summary>
        private Protocol.T_PROTOCOL? _protocol = null;

        // Start the comms server in ECMP over ethernet mode, send a message using setparameters
        public T_STATUS StartEthernet(int WinHandle, int NotifyMessage)
        {
            try
            {
                // start one protocol 
                _protocol = null;
                // Any previous registration is dropped before registering again.
                Stop();

                if (meCMP == null)                
                    meCMP = new CTCOMMSSERVERLib.CTeCMPClass();

                enmSIGNAL_METHOD Method = CTCOMMSSERVERLib.enmSIGNAL_METHOD.enm_SM_WINDOW;
                CommsServerUserID = meCMP.RegisterUser(Method, WinHandle, NotifyMessage);

                // Timeouts are loaded per user ID, so this must follow registration.
                if (IsRegistered)
                {
                    // load the timeout settings
                    ECMPMessageRequestBase.Timeouts().LoadCommsUserSettings(CommsServerUserID);
                
                    // Tell comms server to start in ecmp ethernet mode
                    int PortNumber = 0; // Expected but ignored
                    enmKnBaudRates BaudRate = CTCOMMSSERVERLib.enmKnBaudRates.enm_BR_RESERVED;
                    // A SetParameters failure is only traced; the method still returns OK.
                    if (meCMP.SetParameters(CTCOMMSSERVERLib.T_ECMP_PROTOCOL.enm_PROTOCOL_ECMP_ETHERNET, CommsServerUserID, PortNumber, BaudRate) != 
                                                                      CTCOMMSSERVERLib.enmKnReturnCodes.enm_KN_RETURN_OK)
                    {
                        Trace.WriteLine("ECMPTxRxLayer: Failed to set parameters for Ethernet.");                        
                    }


                    _protocol = Protocol.T_PROTOCOL.ETHERNET;

                    return T_STATUS.OK;
                }
                else
                {
                    return T_STATUS.FAILED_TO_REGISTER;
                }
            }
            catch (Exception)
            {
                return T_STATUS.FAILED;
            }
        }

        // Start the comms server in ECMP RTU mode
        public T_STATUS StartRTU(int WinHandle, int NotifyMessage, int ComPort, BaudRate.T_BAUD_RATE BaudRate)
        {
            try
            {
                // start one protocol 
                _protocol = null;
                Stop();

                if (meCMP == null)                
                    meCMP = new CTCOMMSSERVERLib.CTeCMPClass();

                enmSIGNAL_METHOD Method = CTCOMMSSERVERLib.enmSIGNAL_METHOD.enm_SM_WINDOW;
                // Windows message signalling: replies arrive through ProcessWindowsMessage.
                CommsServerUserID = meCMP.RegisterUser(Method, WinHandle, NotifyMessage);

                if (IsRegistered)
                {
                    // load the timeout settings
                    ECMPMessageRequestBase.Timeouts().LoadCommsUserSettings(CommsServerUserID);

                    // Tell comms server to start in ecmp modbus mode
                    if (meCMP.SetParameters(CTCOMMSSERVERLib.T_ECMP_PROTOCOL.enm_PROTOCOL_ECMP_RTU,
                                          CommsServerUserID, ComPort, (enmKnBaudRates)BaudRate) != 
                                          CTCOMMSSERVERLib.enmKnReturnCodes.enm_KN_RETURN_OK)
                    {
                        Trace.WriteLine("ECMPTxRxLayer: Failed to set parameters for RTU.");
                    }
                         
                    _protocol = Protocol.T_PROTOCOL.RTU;

                    return T_STATUS.OK;
                }
                else
                {
                    return T_STATUS.FAILED_TO_REGISTER;
                }
            }
            catch (Exception)
            {
                return T_STATUS.FAILED;
            }
        }

        /// <summary>
        /// 6 fixed bytes, plus 4 for the IP tag, plus 1 or 2 option bytes; e.g. IP with an option
        /// address gives 6+4+2 = 12.
        /// </summary>
        internal static int GetHeaderLength(CommsAddress address)
        {
            // GetEcmpMessage sizes the header buffer from this less the 4-byte IP tag, which
            // ECMPHeader doesn't write.
            int len = 6;

            if (address.IsIPBased)
                len += 4;

            len += address.OptionAddressAsInteger == -1 ? 1 : 2;
            return len;
        }

        /// <summary>
        /// Writes the header at From and advances it; each call consumes a new transaction number.
        /// </summary>
        void ECMPHeader(CommsAddress Address, int MessageID, ref byte[] Frame, ref int From)
        {
            // Option/Node address
            // appears in frame prefix

            if (Address.OptionAddressAsInteger == -1)
            {
                // Option code 1 means no option address byte follows.
                Frame[From] = 1;
                From += 1;
            }
            else
            {
                // Code
                Frame[From] = 2;
                From += 1;

                // Address
                Frame[From] = (byte)Address.OptionAddressAsInteger;
                From += 1;
            }

            // Request/Response bit
            Frame[From] = 1;
            From += 1;

            // Transaction Number
            Frame[From] = (byte)TransactionNumber;
            From += 1;

            // VDrive ID
            Frame[From] = 3;
            From += 1;

            // Signature
            Frame[From] = 0xFC;
            From += 1;

            // MessageID as above
            Frame[From] = (byte)MessageID;
            From += 1;

            // Reserved byte
            Frame[From] = 0;
            From += 1;
        }

        /// <summary>
        /// Builds the header without the Ethernet tag and appends the payload.
        /// </summary>
        internal byte[] GetEcmpMessage(CommsAddress address, ECMPMessageRequestBase message)
        {
            byte[] data = message.ToBytes();
            byte[] header = new byte[GetHeaderLength(address) - (address.IsIPBased ? 4 : 0)];

            int from = 0;
            ECMPHeader(address, (int)message.MessageID(), ref header, ref from);

            return ByteArrayMerger.Merge(header, data);
        }

        public T_STATUS Transmit(CommsAddress Address, ECMPMessageRequestBase Message)
        {
            var Data = Message.ToBytes();
            return Transmit(Address, (int)Message.MessageID(), Data, Data.Length, Message.TimeoutMs());
        }

        // Transmit a message frame using ECMP
        public T_STATUS Transmit(CommsAddress Address, int MessageID, byte[] Data, int DataLength, int TimeoutMs)
        {
            if (IsRegistered)
            {
                // An ecmp message frame (& Ethernet Header)
                // Option Code 1 Byte (offset 0)
                // Option Data 1 or 2 Bytes (offset 1 or 2)
                // Frame 1 Byte (offset 2 or 3)
                // Transaction Number 1 Byte (offset 3 or 4)
                // VDrive ID 1 Byte (offset 4 or 5)
                // Signature 1 Byte (offset 5 or 6)
                // MessageID 1 Byte (message function code) (offset 6 or 7)
                // Reserved Byte (0) (offset 7 or 8)
                // Data * Bytes (offset 8 or 9)

                int TagLength = Address.IsIPBased ? 4 : 0;
                // Sized with 30 spare bytes over the tag and data; only From bytes are sent.
                byte[] TheOutputData = new byte[30 + TagLength + DataLength];

                int From = TagLength;

                ECMPHeader(Address, MessageID, ref TheOutputData, ref From);

                // add the request parameters on the end of the frame
                for (int i = 0; i < DataLength; i++)
                {
                    TheOutputData[From] = Data[i];
                    From++;
                }
               
                // Ethernet tag
                if (Address.IsIPBased)
                {
                    // Length counts the bytes after the 4 byte tag, e.g. From 14 gives 10, sent as
                    // 0x00 0x0A.
                    TheOutputData[0] = (byte)(((UInt16)(From-4))>> 8 & 0xFF) ; // MSB Packet Length with offset of ecp(0) and control(0) included 
                    TheOutputData[1] = (byte)((UInt16)(From - 4) & 0xFF); // LSB Packet Length
                    TheOutputData[2] = 0; // ECP / Control code (0)
                    // Check byte is 0xFF XORed with the three preceding tag bytes; the parser
                    // checks the same rule.
                    TheOutputData[3] = (byte)(0xFF ^ TheOutputData[0] ^ TheOutputData[1] ^ TheOutputData[2]); // checksum field
                }

                enmKnReturnCodes ReturnCode = meCMP.TransmitData(CommsServerUserID, Address.WholeAddressAsString, From, TheOutputData, TimeoutMs);

                if (ReturnCode == CTCOMMSSERVERLib.enmKnReturnCodes.enm_KN_RETURN_OK)
                    return T_STATUS.OK;
                else
                    return T_STATUS.FAILED;
            }
            else
            {
                return T_STATUS.FAILED_TO_REGISTER;
            }
        }

        // Input: Frame - A buffer containing an ECMP Message Response
        //        Length - the length of the frame
        // Output: From - the byte offset at which the response starts
        //         MessageID - the message ID of the response
        // Return: True if the header was okay,
        internal bool ParseECMPHeader(byte[] Frame, int Length, ref int From, out int MessageID, out int TransactionID)
        {
            MessageID = 0;
            TransactionID = 0;

            // Frames of 7 bytes or fewer are rejected without being read.
            if (Length > 7)
            {
                // The Ethernet tag is only expected once StartEthernet has succeeded.
                if (_protocol == Protocol.T_PROTOCOL.ETHERNET)
                {
                    // Check for an Ethernet header, if there is one, we check the checksum and skip past it

                    UInt16 Len = 0;
                    if (Frame[From + 3] == (0xFF ^ Frame[From] ^ Frame[From + 1] ^ Frame[From + 2]))
                    {
                        // The length value is the combination of the first two bytes of the packet (2's complement)
                        Len = (UInt16)(Frame[From] << 8);
                        // Len is computed but never checked against Length.
                        Len += Frame[From + 1];

                        // skip past ethernet headers (control code and command tag not needed)
                        From += 4;
                    }
                    else
                    {
                        // anticipated ethernet header not found
                        return false;
                    }
                }

                // Just read over the rest of the header, moving the index 'From' as we do so
                if (Frame[From] != 1)
                {
                    return false;
                }
                From += 1;

                // skip past source node/option (already checked when RX frame filtered)
                if (Frame[From] == 2)
                {
                    From += 1;
                }
                From += 1;

                // read transaction ID
                TransactionID = Frame[From];
                From += 1;

                // skip past unit id, signature
                From += 1;
                From += 1;

                MessageID = Frame[From];
                From += 1;

                // The reserved byte must be zero.
                if (Frame[From] == 0)
                {
                    From += 1;
                }
                else
                {
                    return false;
                }

                return true;
            }

            return false;
        }

        public enum T_FAIL_TYPE { TIMEOUT, FAIL_TO_TRANSMIT, CORRUPT_RESPONSE };

        public delegate void ECMPFailHandler(ECMPTxRxLayer sender, ECMPTxRxLayer.T_FAIL_TYPE FailType);
        public delegate void ECMPResponseHandler(ECMPTxRxLayer sender, ECMPMessageResponseBase Response);

        public event ECMPFailHandler ECMPFail;
        public event ECMPResponseHandler ECMPResponse;

        // Called when a windows message has been received
        public void ProcessWindowsMessage(int wParam, int lParam)
        {
            // Captured on entry so the timestamp excludes parsing time.
            DateTime responseRx = DateTime.Now;

            switch (wParam)
            {

                // wParam codes from the comms server: 1 timeout, 81 transmit failure, 16 frame
                // received; others are ignored.
                case 1: // Timeout
                    {
                        if (ECMPFail != null)
                            ECMPFail(this, ECMPTxRxLayer.T_FAIL_TYPE.TIMEOUT);
                        break;
                    }
                case 81: // Failed to transmit
                    {
                        if (ECMPFail != null)
                            ECMPFail(this, ECMPTxRxLayer.T_FAIL_TYPE.FAIL_TO_TRANSMIT);
                        break;
                    }
                case 16: // Received frame
                    {
                        // Buffer sized to the Ethernet MTU.
                        byte[] inputFrame = new byte[(int)T_ECMP_CONSTANTS.ETHERNET_MTU];

                        // Receive the EcmpFrame via the CORE asynchronously
                        if (meCMP == null)
                            meCMP = new CTCOMMSSERVERLib.CTeCMPClass();

                        int Length;
                        meCMP.ReceivedData(CommsServerUserID, inputFrame, out Length);

                        int dataStart = 0, transactionFound = 0, idFound = 0;

                        if (ParseECMPHeader(inputFrame, Length, ref dataStart, out idFound, out transactionFound))
                        {
                            // hand control over 
                            ECMPMessageResponseBase response =
                                ECMPMessageResponseBase.ConstructMessageFrom(inputFrame, dataStart, Length - dataStart, idFound);

                            // Only a reply matching the last transaction number issued is
                            // delivered; a stale or unparsed reply raises CORRUPT_RESPONSE.
                            if ((response != null) && (transactionFound == mTransaction))
                            {
                                response.TimeStamp = responseRx;

                                if (ECMPResponse != null)
                                    ECMPResponse(this, response);
                            }
                            else
                            {
                                if (ECMPFail != null)
                                    ECMPFail(this, ECMPTxRxLayer.T_FAIL_TYPE.CORRUPT_RESPONSE);
                            }
                        }
                        else
                        {
                            // Header failures raise no event; the raw bytes are only written to
                            // debug output.
                            for (int i = 0; i < Length; i++)
                                System.Diagnostics.Debug.Write(inputFrame[i].ToString("X2") + " ");
                        }

                        break;
                    }
            }
        }
    }
}
