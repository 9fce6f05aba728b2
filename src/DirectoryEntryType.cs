namespace FenveZa.CommsServer
{
  // for each directory listing entry
  public enum DirectoryEntryType
  {
    /// <summary>
    /// The numeric values are fixed for each listing entry.
    /// </summary>
    File = 0,
    Directory = 1
  }
}
