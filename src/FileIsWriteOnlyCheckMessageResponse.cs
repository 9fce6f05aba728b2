namespace FenveZa.CommsServer
{
    /// <summary>
    /// Contains the result of a ECMPUserRequest.CheckIfFileIsWriteOnly request. This can test 
    /// whether a file is Read-Only or Write-Only.
    /// </summary>
    public class FileIsWriteOnlyCheckMessageResponse : ECMPUserResponse
    {
        /// <summary>
        /// The request that started this response.
        /// </summary>
        public FileIsWriteOnlyCheckMessageRequest Request { get; internal set; }

        /// <summary>
        /// The status of the Write-Only file status request.
        /// </summary>
        public bool FileIsWriteOnly { get { return FileStatus == T_FILE_STATUS.FAIL_WRITE_ONLY; } }

        /// <summary>
        /// The requested file's status will be returned to this Enum.
        /// </summary>
        public T_FILE_STATUS FileStatus { get; internal set; }

        /// <summary>
        /// FileIsWriteOnly is derived from FileStatus. Only FAIL_WRITE_ONLY yields true, and any
        /// other status, including other failures, gives false.
        /// </summary>
        public FileIsWriteOnlyCheckMessageResponse(T_FILE_STATUS fileStatus, FileIsWriteOnlyCheckMessageRequest request)
        {
            Request = request;
            FileStatus = fileStatus;
        }
    }
}
