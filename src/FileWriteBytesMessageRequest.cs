using System;

namespace FenveZa.CommsServer
{
  /// <summary>
  /// Request to write a set of bytes to a file
  /// </summary>
  public class FileWriteBytesMessageRequest : FileWriteRequestBase
  {
    /// <summary>
    /// The bytes to write
    /// </summary>
    public Byte[] Bytes { get; set; }

    /// <summary>
    /// Leaves Bytes null; the caller must set it before queuing.
    /// </summary>
    public FileWriteBytesMessageRequest()
    {
    }

    public FileWriteBytesMessageRequest(byte[] data, string targetFileName, FileWriteOptions options = FileWriteOptions.None)
      : base(targetFileName, options)
    {
      // The array is stored as given, not copied.
      Bytes = data;
    }
  }
}
