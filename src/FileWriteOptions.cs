/*
 * Bit flags for file write requests; None means no option is set.
 */
using System;

namespace FenveZa.CommsServer
{
  [Flags]
  public enum FileWriteOptions
  {
    None = 0,
    DisableAutoBufferSize = 1,
  }
}
