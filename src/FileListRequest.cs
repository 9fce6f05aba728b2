namespace FenveZa.CommsServer
{
    public class FileListRequest : ECMPUserRequest
    {
        /// <summary>
        /// Create a new <see cref="FileListRequest"/> object.
        /// </summary>
        /// <param name="directory">File system path to the remote targets directory.</param>
        public FileListRequest(string directory)
        {
            Directory = directory;
        }

        /// <summary>
        /// File system path on the remote target.
        /// </summary>
        public string Directory { get; set; }

        /// <summary>
        /// Stays null unless set. It relates to FileListResponse.DirectoryHash and
        /// DirectoryContentUnchanged.
        /// </summary>
        public uint? DirectoryHash { get; set; }
    }  
}
