namespace FenveZa.CommsServer
{
  /// <summary>
  /// Response to file delete
  /// </summary>
  public class FileDeleteMessageResponse : ECMPUserResponse
  {
    /// <summary>
    /// The request that caused this response
    /// </summary>
    public FileDeleteMessageRequest Request { get; set; }

    /// <summary>
    /// The file name that was deleted
    /// </summary>
    public string TargetFileName { get; set; }

    /// <summary>
    /// The status of the response
    /// </summary>
    public T_FILE_STATUS Status { get; set; }

    /// <summary>
    /// Construct a response
    /// </summary>
    /// <param name="TheRequest">The request that caused this response</param>
    public FileDeleteMessageResponse(FileDeleteMessageRequest TheRequest)
    {
      // Keeps the originating request so the caller can match the response to it.
      Request = TheRequest;
      TargetFileName = "";
      // Defaults to a failure status until the result is filled in.
      Status = T_FILE_STATUS.FAIL_CRC;
    }
  }
}
