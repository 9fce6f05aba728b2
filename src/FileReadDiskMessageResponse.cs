using System;

namespace FenveZa.CommsServer
{
  /// <summary>
  /// The response to the file read
  /// </summary>
  public class FileReadDiskMessageResponse : ECMPUserResponse, ITargetFileAction
  {
    /// <summary>
    /// The request that caused this response
    /// </summary>
    public FileReadDiskMessageRequest Request { get; set; }

    /// <summary>
    /// The name of file that was read
    /// </summary>
    public string TargetFileName { get; set; }

    /// <summary>
    /// Status of the response
    /// </summary>
    public T_FILE_STATUS Status { get; set; }

    /// <summary>
    /// The length of time that was taken to transfer the file
    /// </summary>
    public TimeSpan TimeTaken { get; set; }

    /// <summary>
    /// Construct a response
    /// </summary>
    /// <param name="TheRequest">The request that caused this response</param>
    public FileReadDiskMessageResponse(FileReadDiskMessageRequest TheRequest)
    {
      // Keeps the originating request for matching by the caller.
      Request = TheRequest;
      TargetFileName = "";
      // Defaults to a failure status until the result is filled in.
      Status = T_FILE_STATUS.FAIL_CRC;
    }
  }
}
