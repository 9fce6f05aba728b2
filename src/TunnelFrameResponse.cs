namespace FenveZa.CommsServer
{
  /// <summary>
  /// Tunnel Frame response
  /// </summary>
  public class TunnelFrameResponse : ECMPUserResponse
  {
    /// <summary>
    /// The request that caused this response
    /// </summary>
    public TunnelFrameRequest Request { get; set; }

    /// <summary>
    /// Tunnel data
    /// </summary>
    public byte[] Bytes { get; set; }

    /// <summary>
    /// Create a response
    /// </summary>
    /// <param name="theRequest">The request that caused this response</param>
    public TunnelFrameResponse(TunnelFrameRequest theRequest)
    {
      // Bytes stays null until the response data is filled in.
      Request = theRequest;
    }
  }
}
