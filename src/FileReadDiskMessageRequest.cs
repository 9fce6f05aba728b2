using System.Linq;

namespace FenveZa.CommsServer
{
  /// <summary>
  /// Request to read a file from a drive and write it to a file
  /// </summary>
  public class FileReadDiskMessageRequest : ECMPUserRequest, ITargetFileAction
  {
    /// <summary>
    /// The name of the file to read on the drive
    /// </summary>
    public string TargetFileName { get; set; }

    /// <summary>
    /// The name of the file on the PC
    /// </summary>
    public string DiskFileName { get; set; }

    /// <summary>
    /// Create a request with a file name of ""
    /// </summary>
    public FileReadDiskMessageRequest()
    {
      // Both names start empty and must be set before queuing.
      TargetFileName = "";
      DiskFileName = "";
    }
  }
}
