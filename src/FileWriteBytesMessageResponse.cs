namespace FenveZa.CommsServer
{
  /// <summary>
  /// The response to the file write
  /// </summary>
  public class FileWriteBytesMessageResponse : FileWriteResponseBase<FileWriteBytesMessageRequest>
  {
    /// <summary>
    /// Construct a reponse without specifying the status
    /// </summary>
    /// <param name="request">The request that caused this response</param>
    public FileWriteBytesMessageResponse(FileWriteBytesMessageRequest request)
    {
      // Keeps the originating request for matching by the caller.
      Request = request;
      // A failure default so an unfilled response does not read as success.
      Status = T_FILE_STATUS.FAIL_CRC;
    }
  }
}
