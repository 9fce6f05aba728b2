using System;

namespace FenveZa.CommsServer
{
    /// <summary>
    /// Base class for ECMP message responses
    /// </summary>
    public abstract class ECMPMessageResponseBase
    {
        /// <summary>
        /// Constructs an object representing a message response given a frame from the drive
        /// </summary>
        /// <param name="Frame">frame from the drive</param>
        /// <param name="From">Index from the start of the Frame from which we will search</param>
        /// <param name="Length">Length of frame to process</param>
        /// <param name="MessageID">ECMP MessageID</param>
        /// <returns>An object representing the message response, or null if the frame is not recognised</returns>
        public static ECMPMessageResponseBase ConstructMessageFrom(Byte[] Frame, int From, int Length, int MessageID)
        {
            // The switch dispatches on the numeric message ID, so each case must match a
            // T_MESSAGE_ID value, and an ID not listed here gives null rather than an exception.
            switch (MessageID)
            {
                case (int)T_MESSAGE_ID.RSP_IDENTIFY_MESSAGE_ID:
                    return ECMPIdentifyMessageResponse.CreateFrom(Frame, From, Length);

                case (int)T_MESSAGE_ID.RSP_INTERROGATE_MESSAGE_ID:
                    return ECMPInterrogateMessageResponse.CreateFrom(Frame, From, Length);

                case (int)T_MESSAGE_ID.RSP_RESET_MESSAGE_ID:
                    return ECMPResetMessageResponse.CreateFrom(Frame, From, Length);

                case (int)T_MESSAGE_ID.RSP_INFO_MESSAGE_ID:
                    return ECMPInfoMessageResponse.CreateFrom(Frame, From, Length);

                case (int)T_MESSAGE_ID.RSP_READ_MESSAGE_ID:
                    return ECMPReadMessageResponse.CreateFrom(Frame, From, Length);

                case (int)T_MESSAGE_ID.RSP_READ_WITH_TYPE_MESSAGE_ID:
                    return ECMPReadWithTypeMessageResponse.CreateFrom(Frame, From, Length);

                case (int)T_MESSAGE_ID.RSP_WRITE_MESSAGE_ID:
                    return ECMPWriteMessageResponse.CreateFrom(Frame, From, Length);

                case (int)T_MESSAGE_ID.RSP_OBJECT_INFO_MESSAGE_ID:
                    return ECMPObjectInfoMessageResponse.CreateFrom(Frame, From, Length);

                case (int)T_MESSAGE_ID.RSP_GET_NEXT_OBJECTS_MESSAGE_ID:
                    return ECMPGetNextObjectsMessageResponse.CreateFrom(Frame, From, Length);

                case (int)T_MESSAGE_ID.RSP_FILE_OPEN_MESSAGE_ID:
                    return ECMPFileOpenMessageResponse.CreateFrom(Frame, From, Length);

                case (int)T_MESSAGE_ID.RSP_FILE_READ_MESSAGE_ID:
                    return ECMPFileReadMessageResponse.CreateFrom(Frame, From, Length);

                case (int)T_MESSAGE_ID.RSP_FILE_WRITE_MESSAGE_ID:
                    return ECMPFileWriteMessageResponse.CreateFrom(Frame, From, Length);

                case (int)T_MESSAGE_ID.RSP_FILE_INFO_MESSAGE_ID:
                    return ECMPFileInfoMessageResponse.CreateFrom(Frame, From, Length);

                case (int)T_MESSAGE_ID.RSP_FILE_CLOSE_MESSAGE_ID:
                    return ECMPFileCloseMessageResponse.CreateFrom(Frame, From, Length);

                case (int)T_MESSAGE_ID.RSP_FILE_LIST_MESSAGE_ID:
                    return ECMPFileListMessageResponse.CreateFrom(Frame, From, Length);

                case (int)T_MESSAGE_ID.RSP_FILE_DELETE_MESSAGE_ID:
                    return ECMPFileDeleteMessageResponse.CreateFrom(Frame, From, Length);

                case (int)T_MESSAGE_ID.RSP_FILE_EXISTS_MESSAGE_ID:
                    return ECMPFileExistsMessageResponse.CreateFrom(Frame, From, Length);

                case (int)T_MESSAGE_ID.RSP_SYNC_INFO_MESSAGE_ID:
                    // SyncInfo, tunnel, diagnostic, program and error replies are parsed without
                    // Length, so only their own readers bound how far into Frame they read.
                    return ECMPSyncInfoMessageResponse.CreateFrom(Frame, From);

                // Both cyclic link IDs share one parser, and the ID is passed on because it
                // decides whether link numbers in a LIST reply are one byte or two.
                case (int)T_MESSAGE_ID.RSP_CYCLIC_LINK_MESSAGE_ID:
                case (int)T_MESSAGE_ID.RSP_CYCLIC_LINK2_MESSAGE_ID:
                    return ECMPCyclicLinkMessageResponse.CreateFrom(Frame, From, Length, (T_MESSAGE_ID)MessageID);

                case (int)T_MESSAGE_ID.RSP_TUNNEL_FRAME_MESSAGE_ID:
                    return ECMPTunnelFrameMessageResponse.CreateFrom(Frame, From);

                case (int)T_MESSAGE_ID.RSP_DIAGNOSTIC_MESSAGE_ID:
                    return ECMPDiagnosticMessageResponse.CreateFrom(Frame, From);

                case (int)T_MESSAGE_ID.RSP_PROGRAM_STATUS_MESSAGE_ID:
                    return ECMPProgramStatusMessageResponse.CreateFrom(Frame, From);

                case (int)T_MESSAGE_ID.RSP_PROGRAM_CONTROL_MESSAGE_ID:
                    return ECMPProgramControlMessageResponse.CreateFrom(Frame, From);

                case (int)T_MESSAGE_ID.RSP_ERROR_MESSAGE_ID:
                    return ECMPErrorMessageResponse.CreateFrom(Frame, From);

                // Callers must handle a null result for any unrecognised or unlisted message ID.
                default:
                    return null;
            }
        }

        /// <summary>
        /// The ECMP message ID
        /// </summary>
        public enum T_MESSAGE_ID
        {
            /// <summary>
            /// Identify response
            /// </summary>
            RSP_IDENTIFY_MESSAGE_ID = 128,

            /// <summary>
            /// Info response (deprecated by ReadObject)
            /// </summary>
            RSP_INFO_MESSAGE_ID = 129,

            /// <summary>
            /// Interrogate response
            /// </summary>
            RSP_INTERROGATE_MESSAGE_ID = 130,

            /// <summary>
            /// Reset response
            /// </summary>
            RSP_RESET_MESSAGE_ID = 131,

            /// <summary>
            /// ReadObject response (deprecated by OldReadObject)
            /// </summary>
            RSP_READ_MESSAGE_ID = 144,

            /// <summary>
            /// OldReadObject response
            /// </summary>
            RSP_READ_WITH_TYPE_MESSAGE_ID = 145,

            /// <summary>
            /// WriteObject response
            /// </summary>
            RSP_WRITE_MESSAGE_ID = 146,

            /// <summary>
            /// ObjectInfo response
            /// </summary>
            RSP_OBJECT_INFO_MESSAGE_ID = 147,

            /// <summary>
            /// GetNextObjects response
            /// </summary>
            RSP_GET_NEXT_OBJECTS_MESSAGE_ID = 148,

            /// <summary>
            /// FileOpen response
            /// </summary>
            RSP_FILE_OPEN_MESSAGE_ID = 160,

            /// <summary>
            /// FileRead response
            /// </summary>
            RSP_FILE_READ_MESSAGE_ID = 161,

            /// <summary>
            /// FileWrite response
            /// </summary>
            RSP_FILE_WRITE_MESSAGE_ID = 162,

            /// <summary>
            /// FileClose response
            /// </summary>
            RSP_FILE_CLOSE_MESSAGE_ID = 163,

            /// <summary>
            /// FileInfo response
            /// </summary>
            RSP_FILE_INFO_MESSAGE_ID = 164,

            /// <summary>
            /// FileDelete response
            /// </summary>
            RSP_FILE_DELETE_MESSAGE_ID = 165,

            /// <summary>
            /// FileList response
            /// </summary>
            RSP_FILE_LIST_MESSAGE_ID = 168,

            /// <summary>
            /// FileExists response
            /// </summary>
            RSP_FILE_EXISTS_MESSAGE_ID = 170,

            /// <summary>
            /// SyncInfo response
            /// </summary>
            RSP_SYNC_INFO_MESSAGE_ID = 176,

            /// <summary>
            /// CyclicLink response
            /// </summary>
            RSP_CYCLIC_LINK_MESSAGE_ID = 177,

            /// <summary>
            /// Should not be used
            /// </summary>
            RSP_CYCLIC_LINK2_MESSAGE_ID = 179,

            /// <summary>
            /// Add frame to tunnel
            /// </summary>
            RSP_TUNNEL_FRAME_MESSAGE_ID = 243,

            /// <summary>
            /// Diagnostic response
            /// </summary>
            RSP_DIAGNOSTIC_MESSAGE_ID = 254,

            /// <summary>
            /// Program control response
            /// </summary>
            RSP_PROGRAM_CONTROL_MESSAGE_ID = 224,

            /// <summary>
            /// Program status response
            /// </summary>
            RSP_PROGRAM_STATUS_MESSAGE_ID = 225,

            /// <summary>
            /// Error response
            /// </summary>
            RSP_ERROR_MESSAGE_ID = 253,
        }

        /// <summary>
        /// The time the response was received (from the operating system)
        /// </summary>
        public DateTime TimeStamp { get; set; }
    }
}
