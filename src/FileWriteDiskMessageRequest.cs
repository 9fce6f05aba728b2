using System.Linq;

namespace FenveZa.CommsServer
{
  /// <summary>
  /// Request to write a file from the PC to a file on the drive
  /// </summary>
  public class FileWriteDiskMessageRequest : FileWriteRequestBase
  {
    /// <summary>
    /// The name of the file on the PC
    /// </summary>
    public string DiskFileName { get; set; }

    public FileWriteDiskMessageRequest()
    {
      // Defaults to an empty PC file name until set.
      DiskFileName = string.Empty;
    }

    /// <summary>
    /// Both names and the write options are set in one step.
    /// </summary>
    public FileWriteDiskMessageRequest(string diskFileName, string targetFileName, FileWriteOptions options = FileWriteOptions.None)
      : base(targetFileName, options)
    {
      DiskFileName = diskFileName;
    }
  }
}
