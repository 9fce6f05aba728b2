/*
 * Defines the file close and file delete request messages and their responses. Each request
 * serialises its fields big-endian into a fixed-size payload and names its message ID and timeout.
 * Each response is parsed from a single signed status byte in the received frame. The two
 * responses differ in which statuses count as OK.
 */
namespace FenveZa.CommsServer
{
    /// <summary>
    /// File Close request message
    /// </summary>
    class ECMPFileCloseMessageRequest
        : ECMPMessageRequestBase
    {

        #region Data Members

        public int FileDataLength { get; set; }
        public uint CRC { get; set; }
        public int FileHandle { get; set; }

        #endregion

        #region Constructors

        public ECMPFileCloseMessageRequest()
            :
            base()
        {
            FileDataLength = 0;
            CRC = 0;
            FileHandle = 0;
        }

        #endregion

        #region Public-Member-Functions

        /// <summary>
        /// The payload is always 10 bytes: a 2-byte handle, then a 4-byte length, then the 4-byte
        /// CRC, with the index advanced by each write. The casts keep the low bits, so a handle of
        /// 65537 is written as 1 and a length of -1 as 0xFFFFFFFF.
        /// </summary>
        internal override byte[] ToBytes()
        {
            byte[] theBytes = new byte[10];
            int theIndex = 0;

            ByteManipulators.ToBigEndianBytesUINT16(theBytes, ref theIndex, (ushort)FileHandle);
            ByteManipulators.ToBigEndianBytesUINT32(theBytes, ref theIndex, (uint)FileDataLength);
            ByteManipulators.ToBigEndianBytesUINT32(theBytes, ref theIndex, CRC);

            return theBytes;
        }

        /// <summary>
        /// Create a file close request.
        /// </summary>
        /// <param name="FileHandle">The handle of the file to close</param>
        /// <param name="FileDataLength">The length of data from the file.</param>
        /// <param name="CRC">The CRC32 of the data.</param>
        /// <returns></returns>
        public static ECMPFileCloseMessageRequest CreateFileClose(int FileHandle, int FileDataLength, uint CRC)
        {
            return new ECMPFileCloseMessageRequest()
            {
                FileHandle = FileHandle,
                FileDataLength = FileDataLength,
                CRC = CRC,

            };
        }

        #endregion


        #region Protected Member Functions

        /// <summary>
        /// Identifies this payload as a file close request to the message layer.
        /// </summary>
        public override T_MESSAGE_ID MessageID()
        {
            return T_MESSAGE_ID.REQ_FILE_CLOSE_MESSAGE_ID;
        }

        /// <summary>
        /// Closing has its own timeout entry, taken from the shared timeout table.
        /// </summary>
        public override int TimeoutMs()
        {
            return Timeouts().FileCloseTimeout;
        }

        #endregion

    }

    /// <summary>
    /// File close response
    /// </summary>
    class ECMPFileCloseMessageResponse
        : ECMPMessageResponseBase
    {

        #region Constructors

        public ECMPFileCloseMessageResponse()
            : base()
        {
            // The status stays FAIL_BLOCKED until CreateFrom overwrites it with the received byte.
            Status = T_FILE_STATUS.FAIL_BLOCKED;
        }
        #endregion

        #region Public-Member-Functions

        public static ECMPFileCloseMessageResponse CreateFrom(byte[] Frame, int From, int Length)
        {
            ECMPFileCloseMessageResponse theResponse = new ECMPFileCloseMessageResponse();
            // Only the byte at From is read; it is taken as a signed byte first, so 0xFF becomes
            // -1 before the enum cast.
            theResponse.Status = (T_FILE_STATUS)((sbyte)Frame[From]); From++;
            return theResponse;
        }

        #endregion

        #region Member-Data

        public T_FILE_STATUS Status { get; set; }

        /// <summary>
        /// The status of the request as a boolean value.
        /// </summary>
        public bool OK { get { return (Status == T_FILE_STATUS.OK || (Status >= T_FILE_STATUS.OK_PLATFORM_SPECIFIC_RANGE_START && Status <= T_FILE_STATUS.OK_PLATFORM_SPECIFIC_RANGE_END)); } }
        
        #endregion
    }

    /// <summary>
    /// Sends a file delete request message
    /// </summary>
    class ECMPFileDeleteMessageRequest
        : ECMPMessageRequestBase
    {
        #region Data Members
        public int FileHandle { get; set; }
        #endregion

        #region Constructors
        public ECMPFileDeleteMessageRequest()
            : base()
        {
            this.FileHandle = 0;
        }

        #endregion

        #region Public-Member-Functions
        internal override byte[] ToBytes()
        {
            // The payload is just the handle as 2 big-endian bytes; a handle above 65535 keeps
            // only its low 16 bits.
            byte[] theBytes = new byte[2];
            int theIndex = 0;

            ByteManipulators.ToBigEndianBytesUINT16(theBytes, ref theIndex, (ushort)this.FileHandle);
            return theBytes;
        }

        /// <summary>
        /// Create a file delete request.
        /// </summary>
        /// <param name="FileHandle">The handle of the file to delete.</param>
        /// <returns></returns>
        public static ECMPFileDeleteMessageRequest CreateFileDelete(int FileHandle)
        {
            return new ECMPFileDeleteMessageRequest()
            {
                FileHandle = FileHandle
            };
        }

        #endregion

        #region Protected Member Functions

        public override T_MESSAGE_ID MessageID()
        {
            return T_MESSAGE_ID.REQ_FILE_DELETE_MESSAGE_ID;
        }
        /// <summary>
        /// Deleting uses its own timeout entry from the shared timeout table.
        /// </summary>
        public override int TimeoutMs()
        {
            return Timeouts().FileDeleteTimeout;
        }

        #endregion
    }

    /// <summary>
    /// File delete response
    /// </summary>
    class ECMPFileDeleteMessageResponse
        : ECMPMessageResponseBase
    {
        #region Constructors

        public ECMPFileDeleteMessageResponse()
            : base()
        {
            Status = T_FILE_STATUS.FAIL_BLOCKED;
        }

        #endregion

        #region Public-Member-Functions

        public static ECMPFileDeleteMessageResponse CreateFrom(byte[] Frame, int From, int Length)
        {
            ECMPFileDeleteMessageResponse theResponse = new ECMPFileDeleteMessageResponse();
            // As for file close, one signed status byte at From is the whole response.
            theResponse.Status = (T_FILE_STATUS)((sbyte)Frame[From]); From++;
            return theResponse;
        }

        #endregion

        #region Member-Data

        /// <summary>
        /// The file status response
        /// </summary>
        public T_FILE_STATUS Status { get; set; }

        /// <summary>
        /// Returns true if the file delete request was accepted, false otherwise.
        /// </summary>
        public bool OK
        {
            get
            {
                // Unlike the close response, only T_FILE_STATUS.OK counts; the platform-specific
                // OK range is not accepted here.
                return Status == T_FILE_STATUS.OK;
            }
        }

        #endregion
    }
}
