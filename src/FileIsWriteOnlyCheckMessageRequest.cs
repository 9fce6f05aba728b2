namespace FenveZa.CommsServer
{
    /// <summary>
    /// Requests the file transfer status for the specified file name. This can be used to check if a
    /// file is read and/or write capable.
    /// </summary>
    public class FileIsWriteOnlyCheckMessageRequest : ECMPUserRequest, ITargetFileAction
    {
        public string TargetFileName { get; set; }

        /// <summary>
        /// The name is stored as given. Null or empty names are not rejected here.
        /// </summary>
        public FileIsWriteOnlyCheckMessageRequest(string targetFileName)
        {
            TargetFileName = targetFileName;
        }
    }
}
