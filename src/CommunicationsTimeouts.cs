using CTCOMMSSERVERLib;

namespace FenveZa.CommsServer
{
    /// <summary>
    /// Holds the per-operation timeouts in milliseconds. The Total* properties widen each one to
    /// cover the retries set for a comms user channel.
    /// </summary>
    public class CommunicationsTimeouts
    {
        #region Constructors

        /// <summary>
        /// Constructs a communications timeout class using the default settings for Fail One holdoff and Fail Two holdoff
        /// </summary>
        public CommunicationsTimeouts()
        {
            // NumberOfRetries and InterRetryPeriod are not set here and stay 0 until
            // LoadCommsUserSettings runs, so each Total* value equals its single timeout until
            // then.
            DefaultTimeout = (int)T_TIMEOUT_CONSTANTS.DEFAULT_TIMEOUT;
            FileDeleteTimeout = (int)T_TIMEOUT_CONSTANTS.DEFAULT_FILE_DELETE_TIMEOUT;
            FileCreateTimeout = (int)T_TIMEOUT_CONSTANTS.DEFAULT_FILE_CREATE_TIMEOUT;
            PostFileWriteTimeout = (int)T_TIMEOUT_CONSTANTS.DEFAULT_POST_FILE_WRITE_TIMEOUT;
            FileReadTimeout = (int)T_TIMEOUT_CONSTANTS.DEFAULT_FILE_READ_TIMEOUT;
            FileWriteTimeout = (int)T_TIMEOUT_CONSTANTS.DEFAULT_FILE_WRITE_TIMEOUT;
            FileCloseTimeout = (int)T_TIMEOUT_CONSTANTS.DEFAULT_FILE_CLOSE_TIMEOUT;
            IdentifyTimeout = (int)T_TIMEOUT_CONSTANTS.DEFAULT_IDENTIFY_TIMEOUT;
            PostMessageDelay = (int)T_TIMEOUT_CONSTANTS.DEFAULT_POST_MESSAGE_DELAY;
            PostResetDelay = (int)T_TIMEOUT_CONSTANTS.DEFAULT_POST_RESET_DELAY;
            FailOneHoldOffMs = (int)T_TIMEOUT_CONSTANTS.DEFAULT_FAIL_ONE_HOLD_OFF;
            FailTwoHoldOffMs = (int)T_TIMEOUT_CONSTANTS.DEFAULT_FAIL_TWO_HOLD_OFF;
        }
        #endregion 

        #region Static Members

        /// <summary>
        /// Each value is cast to int when assigned. DEFAULT_NUMBER_OF_RETRIES is a count, and the
        /// other members are times.
        /// </summary>
        public enum T_TIMEOUT_CONSTANTS
        {
            /// <summary>
            /// Expected maximum time to transfer a typical ECMP frame
            /// </summary>
            DEFAULT_TIMEOUT = 500,

            /// <summary>
            /// Expected maximum time for a file create operations
            /// </summary>
            DEFAULT_FILE_CREATE_TIMEOUT = 2000,

            /// <summary>
            /// Expected maximum time for a file delete operations
            /// </summary>
            DEFAULT_FILE_DELETE_TIMEOUT = 2000,

            /// <summary>
            /// Expected maximum time for a file read operation
            /// </summary>
            DEFAULT_FILE_READ_TIMEOUT = 1000,

            /// <summary>
            /// Expected maximum time for a file write operation
            /// </summary>
            DEFAULT_FILE_WRITE_TIMEOUT = 1000,

            /// <summary>
            /// Expected maximum time for a file close operation
            /// </summary>
            DEFAULT_FILE_CLOSE_TIMEOUT = 1000,

            /// <summary>
            /// Expected maximum time for a file write operation after a file has been closed - to allow for submit of file requiring a checksum calculation
            /// </summary>
            DEFAULT_POST_FILE_WRITE_TIMEOUT = 1500,

            /// <summary>
            /// Expected maximum time for an identify operation (different time because an identify operation only waits for the first response)
            /// </summary>
            DEFAULT_IDENTIFY_TIMEOUT = 500,

            /// <summary>
            /// Time to wait after generating a file read message frame to allow the drive time to respond
            /// </summary>
            DEFAULT_POST_MESSAGE_DELAY = 0,

            /// <summary>
            /// Time to wait after generating a RESET frame to allow the drive time to reset itself and respond
            /// </summary>
            DEFAULT_POST_RESET_DELAY = 500,
            /// <summary>
            /// The default number of retries
            /// </summary>
            DEFAULT_NUMBER_OF_RETRIES = 0,
            /// <summary>
            /// The interretry period between retries
            /// </summary>
            DEFAULT_INTER_RETRY_PERIOD = 2,
            /// <summary>
            /// The default hold off time after a communications failure before trying connect/reopen attempts (applies to user channel only)
            /// </summary>
            DEFAULT_FAIL_ONE_HOLD_OFF = 2000,
            /// <summary>
            /// The default hold off time after a communications failure before trying connect/reopen attempts (applies to user channel only)
            /// </summary>
            DEFAULT_FAIL_TWO_HOLD_OFF = 10000
        }

        #endregion

        #region Properties
        /// <summary>
        /// The time in milliseconds waited between failed attempt 1 and 2 when connecting to a user channel
        /// </summary>
        public int FailOneHoldOffMs { get;set;}

        /// <summary>
        /// The time in milliseconds waited between failed attempt 2 and 3 when connecting to a user channel
        /// </summary>
        public int FailTwoHoldOffMs { get; set; }
        /// <summary>
        /// The expected delay for the absolute worst-case time for a typical transfer of a modbus frame 
        /// </summary>
        public int DefaultTimeout { get; set; }
        /// <summary>
        /// The combined default timeout (individual value plus any retries and time outs between retries)
        /// </summary>
        public int TotalDefaultTimeout
        {
            // Each Total* value is recomputed on every get, so a later LoadCommsUserSettings
            // changes it without any reassignment.
            get { return GetInternalTimeoutValue(DefaultTimeout); }
        }
        /// <summary>
        /// The expected time for handling the creation of Files in the VFS, plus any retries and time outs between retries
        /// </summary>
        public int FileCreateTimeout { get; set; }

        /// <summary>
        /// The combined default timeout (individual value plus any retries and time outs between retries)
        /// </summary>
        public int TotalFileCreateTimeout
        {
            get { return GetInternalTimeoutValue(FileCreateTimeout); }
        }
        /// <summary>
        /// The expected time for handling reading Files from the VFS, plus any retries and time outs between retries
        /// </summary>
        public int FileReadTimeout { get; set; }

        /// <summary>
        /// The combined default timeout (individual value plus any retries and time outs between retries)
        /// </summary>
        public int TotalFileReadTimeout
        {
            get { return GetInternalTimeoutValue(FileReadTimeout); }
        }
        /// <summary>
        /// The expected time for handling writing to Files in the VFS, plus any retries and time outs between retries
        /// </summary>
        public int FileWriteTimeout { get; set; }

        /// <summary>
        /// The combined default timeout (individual value plus any retries and time outs between retries)
        /// </summary>
        public int TotalFileWriteTimeout
        {
            get { return GetInternalTimeoutValue(FileWriteTimeout); }
        }
        /// <summary>
        /// The expected time for handling closing Files in the VFS, plus any retries and time outs between retries
        /// </summary>
        public int FileCloseTimeout { get; set; }

        /// <summary>
        /// The expected time for handling writing to Files in the VFS after a Close operation, plus any retries and time outs between retries
        /// </summary>
        public int PostFileWriteTimeout { get; set; }
        /// <summary>
        /// The expected time for handling deleting Files from the VFS, plus any retries and time outs between retries
        /// </summary>
        public int FileDeleteTimeout { get; set; }

        /// <summary>
        /// The combined default timeout (individual value plus any retries and time outs between retries)
        /// </summary>
        public int TotalFileDeleteTimeout
        {
            get { return GetInternalTimeoutValue(FileDeleteTimeout); }
        }

        /// <summary>
        /// The expected time for a drive to respond to a multicast identify request, plus any retries and time outs between retries
        /// </summary>
        public int IdentifyTimeout { get; set; }

        /// <summary>
        /// The combined default timeout (individual value plus any retries and time outs between retries)
        /// </summary>
        public int TotalIdentifyTimeout
        {
            get { return GetInternalTimeoutValue(IdentifyTimeout); }
        }

        /// <summary>
        /// The time to sleep after generating a frame to allow the device time to process the message. (e.g. write operations to non vista drives).
        /// </summary>
        public int PostMessageDelay { get; set; }

        /// <summary>
        /// The expected time for handling a 'reset regional' a message, plus any retries and time outs between retries
        /// </summary>
        public int PostResetDelay { get; set; }

        /// <summary>
        /// The number of retries that should be attempted for a unicast message which times out. Obtained from the Comms Server
        /// </summary>
        public int NumberOfRetries { get; private set; }

        /// <summary>
        /// The delay in ms between attempted retries. Obtained from the Comms Server
        /// </summary>
        public int InterRetryPeriod { get; private set; }
        #endregion

        /// <summary>
        /// Updates the class with the number of retries and inter retry period from the Comms Server for a given channel
        /// </summary>
        /// <param name="commsUserId">The channel the retries and inter retry period should apply to</param>
        public void LoadCommsUserSettings(int commsUserId)
        {
            // Creates a new comms server COM instance on each call and reads both values for the
            // given channel id only.
            var commsServer = new CTComms();
            NumberOfRetries = commsServer.get_NumberOfRetries(commsUserId);
            InterRetryPeriod = commsServer.get_InterRetryPeriod(commsUserId);
        }

        /// <summary>
        /// Gets the time in ms to wait for in order to account for all retries plus the time between retries, for an inputted timeout
        /// </summary>
        /// <param name="timeout">The individual timeout to return the combined time for</param>
        /// <returns>The combined total time for all retries and the time between retries</returns>
        private int GetInternalTimeoutValue(int timeout)
        {
            // One first attempt plus, for each retry, the inter-retry period and a full timeout.
            // For example, 500 ms with 2 retries and a period of 2 gives 500 + (2 + 500) * 2 =
            // 1504.
            return timeout + ((InterRetryPeriod + timeout) * NumberOfRetries);
        }
    }
}
