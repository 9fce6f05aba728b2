namespace FenveZa.CommsServer
{
    /// <summary>
    /// provides a container for the all the required inputs for a ECMPFolderCreateRequest
    /// </summary>
    public class FolderCreateMessageRequest : ECMPUserRequest
    {
        #region Constructor
        /// <summary>
        /// Default constructor
        /// </summary>
        public FolderCreateMessageRequest()
        {
            // Set to empty rather than null, so FolderPath is always a string until the caller
            // sets it.
            FolderPath = "";
        }

        #endregion

        #region Public Members
        public string FolderPath {get;set;}
        #endregion
    }
}
