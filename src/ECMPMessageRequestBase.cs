using System;
using System.Linq;

namespace FenveZa.CommsServer
{
    /// <summary>
    /// Defines the base methods for an Optistep protocol message request
    /// </summary>
    public abstract class ECMPMessageRequestBase
    {
        /// <summary>
        /// Converts the request to its underlying bytes.
        /// </summary>
        /// <returns>The bytes representing the request.</returns>
        internal abstract byte[] ToBytes();

        /// <summary>
        /// The Message IDS for the different requests.
        /// </summary>
        public enum T_MESSAGE_ID : int
        {
            #region Device management message ids
            /// <summary>
            /// Request.Identify message id.
            /// </summary>
            REQ_IDENTIFY_MESSAGE_ID = 0x0,
            /// <summary>
            /// Request.Info message id.
            /// </summary>
            REQ_INFO_MESSAGE_ID = 0x01,
            /// <summary>
            /// Request.Interrogate message id.
            /// </summary>
            REQ_INTERROGATE_MESSAGE_ID = 0x02,
            /// <summary>
            /// Request.Reset message id.
            /// </summary>
            REQ_RESET_MESSAGE_ID = 0x03,

            #endregion

            #region Parameter message ids

            /// <summary>
            /// Request.Read message id.
            /// </summary>
            REQ_READ_MESSAGE_ID = 0x10,
            /// <summary>
            /// Request.Read message with type id.
            /// </summary>
            REQ_READ_WITH_TYPE_MESSAGE_ID = 0x11,
            /// <summary>
            /// Request.Write message id.
            /// </summary>
            REQ_WRITE_MESSAGE_ID = 0x12,

            /// <summary>
            /// Request.Object Info message id.
            /// </summary>
            REQ_OBJECT_INFO_MESSAGE_ID = 0x13,
            /// <summary>
            /// Request.Get Next Objects message id.
            /// </summary>
            REQ_GET_NEXT_OBJECTS_MESSAGE_ID = 0x14,

            #endregion

            #region File Message ids

            /// <summary>
            /// Request.File Open message id.
            /// </summary>
            REQ_FILE_OPEN_MESSAGE_ID = 0x20,
            /// <summary>
            /// Request.File Read message id.
            /// </summary>
            REQ_FILE_READ_MESSAGE_ID = 0x21,
            /// <summary>
            /// Request.File Write message id.
            /// </summary>
            REQ_FILE_WRITE_MESSAGE_ID = 0x22,
            /// <summary>
            /// Request.File Close message id.
            /// </summary>
            REQ_FILE_CLOSE_MESSAGE_ID = 0x23,
            /// <summary>
            /// Request.File Info message id.
            /// </summary>
            REQ_FILE_INFO_MESSAGE_ID = 0x24,
            /// <summary>
            /// Request.File Delete message id.
            /// </summary>
            REQ_FILE_DELETE_MESSAGE_ID = 0x25,

            /// <summary>
            /// Request.File list message Id.
            /// </summary>
            REQ_FILE_LIST_MESSAGE_ID = 0x28,

            /// <summary>
            /// Request.File Exists message id.
            /// </summary>
            REQ_FILE_EXISTS_MESSAGE_ID = 0x2A,

            #endregion

            #region Sync message ids

            /// <summary>
            /// Request.Sync Info message id.
            /// </summary>
            REQ_SYNC_INFO_ID = 0x30,

            /// <summary>
            /// Request.Cyclic Link message id.
            /// </summary>
            REQ_CYCLIC_LINK_ID = 0x31,

            /// <summary>
            /// Request.Cyclic Link 2 message id (multicast version).
            /// </summary>
            REQ_CYCLIC_LINK2_ID = 0x33,

            #endregion

            #region Program Loading message ids

            /// <summary>
            /// Request.Program Control message id.
            /// </summary>
            REQ_PROGRAM_CONTROL = 0x60,
            /// <summary>
            /// Request.Program Status message id.
            /// </summary>
            REQ_PROGRAM_STATUS = 0x61,

            #endregion

            #region Tunneling messages

            /// <summary>
            /// Request.Tunnel.Frame message id.
            /// </summary>
            REQ_TUNNEL_FRAME_MESSAGE_ID = 0x73,

            #endregion

            #region Drive Diagnostic messages

            /// <summary>
            /// Request.Diagnostic.Command message id.
            /// </summary>
            REQ_DIAGNOSTIC_MESSAGE_ID = 0x7E,

            #endregion
        }
        /// <summary>
        /// Sets up a new set of communications timeouts.
        /// </summary>
        /// <param name="TheTimeouts">The Communications Timeouts.</param>
        public static void SetTimeouts(CommunicationsTimeouts TheTimeouts)
        {
            // A null argument is ignored, leaving the previous timeouts in place.
            if (TheTimeouts != null)
            {
                mTimeouts = TheTimeouts;
            }
        }

        /// <summary>
        /// Returns the current communications timeouts.
        /// </summary>
        /// <returns>The current communications timeouts.</returns>
        public static CommunicationsTimeouts Timeouts()
        {
            return mTimeouts;
        }
        /// <summary>
        /// Indicates the Message ID of the message.
        /// </summary>
        /// <returns>the Message ID of the message.</returns>
        public abstract T_MESSAGE_ID MessageID();

        /// <summary>
        /// Indicates the Timeout in milliseconds to wait for a response from an Ethernet message.
        /// </summary>
        /// <returns>The Timeout in milliseconds to wait for a response from an Ethernet message..</returns>
        public virtual int TimeoutMs()
        {
            // mTimeouts starts non-null and SetTimeouts ignores null, so these fallbacks apply
            // only if the field is cleared some other way.
            if (mTimeouts == null)
            {
                return (int)CommunicationsTimeouts.T_TIMEOUT_CONSTANTS.DEFAULT_TIMEOUT;
            }
            else
            {
                return mTimeouts.DefaultTimeout;
            }
        }

        /// <summary>
        /// Gets a value indicating what the delay in milliseconds is before the next message can be transmitted, after a request.
        /// </summary>
        /// <value>The post transmission delay ms.</value>
        public virtual int PostTxDelayMs()
        {
            if (mTimeouts == null)
            {
                return 0;
            }
            else
            {
                return mTimeouts.PostMessageDelay;
            }
        }

        /// <summary>
        /// The field is static, so one setting is shared by every request in the process and takes
        /// effect for messages built after the change.
        /// </summary>
        private static CommunicationsTimeouts mTimeouts = new CommunicationsTimeouts();

    }

}
