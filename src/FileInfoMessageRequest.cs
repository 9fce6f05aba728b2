namespace FenveZa.CommsServer
{
  /// <summary>
  /// Parameter request for file info
  /// </summary>
  public class FileInfoMessageRequest : ITargetFileAction
  {
    /// <summary>
    /// The name of a file on the drive
    /// </summary>
    public string TargetFileName { get; set; }

    /// <summary>
    /// The attributes that are to be read
    /// </summary>
    public T_FILE_ATTRIBUTE_TYPE RequestedAttribute { get; set; }

    /// <summary>
    /// Create a file info request for the ATTRIBUTE of ""
    /// </summary>
    public FileInfoMessageRequest()
    {
      // Defaults to the empty name and the ATTRIB attribute until set by the caller.
      TargetFileName = "";
      RequestedAttribute = T_FILE_ATTRIBUTE_TYPE.ATTRIB;
    }
  }
}
