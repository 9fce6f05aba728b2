using System;
using System.Linq;

namespace FenveZa.CommsServer
{
  /// <summary>
  /// The response to the file read
  /// </summary>
  public class FileReadBytesMessageResponse : ECMPUserResponse, ITargetFileAction
  {
    /// <summary>
    /// The request that caused this response
    /// </summary>
    public FileReadBytesMessageRequest Request { get; set; }

    /// <summary>
    /// The name of file that was read
    /// </summary>
    public string TargetFileName { get; set; }

    /// <summary>
    /// The bytes from the file that was read
    /// </summary>
    public Byte[] Bytes { get; set; }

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
    public FileReadBytesMessageResponse(FileReadBytesMessageRequest TheRequest)
    {
      // Keeps the originating request for matching by the caller.
      Request = TheRequest;
      TargetFileName = "";
      Status = T_FILE_STATUS.FAIL_CRC;
      // A one-byte placeholder so Bytes is never null before a real read fills it.
      Bytes = new Byte[1];//Dummy
    }
  }
}
