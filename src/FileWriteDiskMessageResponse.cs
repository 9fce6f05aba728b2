namespace FenveZa.CommsServer
{
  /// <summary>
  /// The response to the file write
  /// </summary>
  public class FileWriteDiskMessageResponse : FileWriteResponseBase<FileWriteDiskMessageRequest>
  {
    /// <summary>
    /// Construct a response
    /// </summary>
    /// <param name="request">The request that caused this response</param>
    public FileWriteDiskMessageResponse(FileWriteDiskMessageRequest request)
    {
      // Only the request is set here; the status comes from the base type.
      Request = request;
    }
  }
}
