using System;
using System.Diagnostics;

namespace FenveZa.CommsServer
{
  /// <summary>
  /// 64 bit time structure
  /// </summary>
  [DebuggerDisplay("{Seconds}s {NanoSeconds}ns")]
  public struct Time64
  {
    /// <summary>
    /// The whole seconds part of the time
    /// </summary>
    public UInt32 Seconds;

    /// <summary>
    /// The fractional part of the time in nanoseconds
    /// </summary>
    public UInt32 NanoSeconds;


    /// <summary>
    /// Create the 64 bit time structure
    /// </summary>
    /// <param name="seconds">The whole part of the time</param>
    /// <param name="nanoSeconds">The fractional part of the time</param>
    public Time64(UInt32 seconds, UInt32 nanoSeconds)
    {
      Seconds = seconds;
      NanoSeconds = nanoSeconds;
    }

    /// <summary>
    /// Create a 64-bit time structure from a milliseconds count
    /// </summary>
    /// <param name="milliseconds">The number of milliseconds</param>
    /// <returns>The 64-bit time structure</returns>
    public static Time64 FromMilliseconds(UInt32 milliseconds)
    {
      // Splits whole seconds off; for example 2500 ms gives 2 s and 500 ms left over.
      var wholeSeconds = milliseconds / 1000;
      // The remainder is below 1000 ms, so times 1000000 it stays below 10^9 ns and fits in
      // UInt32; 2500 ms gives 500000000 ns.
      return new Time64(wholeSeconds, (milliseconds - wholeSeconds * 1000) * 1000000);
    }


    /// <summary>
    /// Create a 64-bit time structure from a microseconds count
    /// </summary>
    /// <param name="microseconds">The number of microseconds</param>
    /// <returns>The 64-bit time structure</returns>
    public static Time64 FromMicroseconds(UInt32 microseconds)
    {
      var wholeSeconds = microseconds / 1000000;
      // For example 2500000 us gives 2 s and 500000 us, which is 500000000 ns.
      return new Time64(wholeSeconds, (microseconds - wholeSeconds * 1000000) * 1000);
    }

    /// <summary>
    /// Create a 64 bit time structure from a byte array
    /// </summary>
    /// <param name="data">The 8 bytes containing time_64</param>
    /// <param name="offset">The offset in the buffer at which time_64 starts</param>
    /// <returns>The 64-bit time structure</returns>
    public static Time64 FromBytes(Byte[] data, int offset)
    {
      UInt32 seconds;
      UInt32 nanoSeconds;
      // Reads 8 bytes in the machine's byte order; data must hold at least offset plus 8 bytes, or
      // BitConverter throws.
      var t = BitConverter.ToUInt64(data, offset);
      ByteManipulators.FromTime64(t, out seconds, out nanoSeconds);
      return new Time64(seconds, nanoSeconds);
    }

    /// <summary>
    /// Convert the structure into a time64 byte array
    /// </summary>
    /// <returns>A byte array containing the time_64</returns>
    public Byte[] ToBytes()
    {
      var raw = ByteManipulators.ToTime64(Seconds, NanoSeconds);
      // Produces 8 bytes in the machine's byte order, matching FromBytes.
      return BitConverter.GetBytes(raw);
    }

    /// <inheritdoc />
    public override string ToString()
    {
      return string.Format("{0}s, {1}ns", Seconds, NanoSeconds);
    }
  }
}
