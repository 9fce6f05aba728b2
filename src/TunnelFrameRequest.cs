using System;

namespace FenveZa.CommsServer
{
  /// <summary>
  /// Tunnel frame
  /// </summary>
  public class TunnelFrameRequest : ECMPUserRequest
  {
    /// <summary>
    /// The tunnel bytes to send
    /// </summary>
    public byte[] Bytes { get; set; }

    /// <summary>
    /// Whether the response tunnel's status byte (first byte) should be checked. This should be set to true for tunnel messages that
    /// convey protocol messages, e.g. DSP402, DNP3. For legacy reasons it is normally false, for example for Pluggable serial comms usage.
    /// </summary>      
    public bool CheckOutput { get; set; }

    /// <summary>
    /// Whether the response tunnel's control flags should be checked.
    /// This was introduced as a temporary fix for a firmware issue and so should not be used in any released production code.
    /// </summary>
    [Obsolete("This property should not be used in released products as it was introduced as a temporary fix for a drive firmware issue")]
    public bool IgnoreControlFlags { get; set; }
    public TunnelFrameRequest()
    {
    }
  }
}
