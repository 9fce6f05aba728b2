using System;
using FenveZa.CommsServer.Internal;

namespace FenveZa.CommsServer
{
    /// <summary>
    /// The response class for the Folder Create Message
    /// </summary>
    public class FolderCreateMessageResponse : ECMPUserResponse
    {
        /// <summary>
        /// A copy of the request we are sending.
        /// </summary>
        public FolderCreateMessageRequest Request { get; set; }
        /// <summary>
        /// The folder creation status.
        /// </summary>
        public T_FILE_STATUS Status { get; set; }
        /// <summary>
        /// The path to the folder we just tried to create.
        /// </summary>
        public String FolderPath { get; set; }

        /// <summary>
        /// Initialises a new instance of the <see cref="FolderCreateMessageResponse"/> class.
        /// </summary>
        /// <param name="TheRequest">The request.</param>
        public FolderCreateMessageResponse(FolderCreateMessageRequest TheRequest)
            : base()
        {
            Request = TheRequest;
            FolderPath = "";
            // The status starts as a failure value, so a response that is never filled in does not
            // read as success.
            Status = T_FILE_STATUS.FAIL_CRC;
        }
    }


}
