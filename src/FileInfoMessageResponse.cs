using System.Collections.Generic;

namespace FenveZa.CommsServer
{
  /// <summary>
  /// Info about a file
  /// </summary>
  public class FileInfoMessageResponse : ITargetFileAction
  {
    /// <summary>
    /// The name of the file on the drive
    /// </summary>
    public string TargetFileName { get; set; }

    /// <summary>
    /// The status of the file
    /// </summary>
    public T_FILE_STATUS Status { get; set; }

    /// <summary>
    /// The file attributes
    /// </summary>
    public List<FileAttributeValue> FileAttributes { get; set; }

    /// <summary>
    /// The status defaults to a failure value so a response that is never filled in does not read
    /// as success.
    /// </summary>
    public FileInfoMessageResponse()
    {
      TargetFileName = "";
      // A failure default, replaced when a real result is filled in.
      Status = T_FILE_STATUS.FAIL_CRC;
      FileAttributes = new List<FileAttributeValue>();
    }
  }
}
