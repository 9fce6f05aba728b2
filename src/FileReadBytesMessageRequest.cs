namespace FenveZa.CommsServer
{
  /// <summary>
  /// Request the contents of a file, and as as a set of bytes
  /// </summary>
  public class FileReadBytesMessageRequest : ECMPUserRequest, ITargetFileAction
  {
    /// <summary>
    /// The name of the file to read
    /// </summary>
    public string TargetFileName { get; set; }

    /// <summary>
    /// Create a request with an empty file name
    /// </summary>
    public FileReadBytesMessageRequest()
    {
      // The name stays empty until the caller sets it.
      TargetFileName = "";
    }
  }
}
