using System.Collections.Generic;

namespace FenveZa.CommsServer
{
    public class FileListResponse : ECMPUserResponse
    {
        /// <summary>
        /// DirectoryEntries starts empty rather than null, so it can be enumerated even when no
        /// entries are added.
        /// </summary>
        public FileListResponse()
        {
            DirectoryEntries = new List<DirectoryEntry>();
        }

        /// <summary>
        /// Status of the file list operation.
        /// </summary>
        public T_FILE_STATUS Status { get; set; }

        /// <summary>
        /// The request that this is a response to.
        /// </summary>
        public FileListRequest Request { get; set; }

        /// <summary>
        /// Represents the targetted directory's contents. This hash is used to determine
        /// whether the directory has changed or not since the last request. If the directory
        /// contents have changed, this hash will also change.
        /// </summary>
        public uint DirectoryHash { get; set; }

        /// <summary>
        /// This flag determines whether the directory requested has changed since the last 
        /// request was made. This flag is determined by using the request hash. This 
        /// optimisation allows limiting amount of data transferred during file 
        /// list operations.
        /// </summary>
        public bool DirectoryContentUnchanged { get; set; }

        /// <summary>
        /// The list of file names and types.
        /// </summary>
        public List<DirectoryEntry> DirectoryEntries { get; set; }
    }
}
