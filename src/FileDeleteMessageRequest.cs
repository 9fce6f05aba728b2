namespace FenveZa.CommsServer
{
  /// <summary>
  /// Request delete
  /// </summary>
  public class FileDeleteMessageRequest : ECMPUserRequest
  {
    /// <summary>
    /// The name of the file that is to be deleted
    /// </summary>
    public string TargetFileName { get; set; }

    /// <summary>
    /// Construct a request with no file name
    /// </summary>
    public FileDeleteMessageRequest()
    {
      // The name stays empty until the caller sets it.
      TargetFileName = "";
    }
  }
}
