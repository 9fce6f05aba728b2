namespace FenveZa.CommsServer
{
  /// <summary>
  /// A response to a message
  /// </summary>
  public class MessageQueueResponse
  {
    /// <summary>
    /// The response
    /// </summary>
    public ECMPUserResponse Response { get; set; }

    /// <summary>
    /// Status of the response
    /// </summary>
    public T_RESPONSE_STATUS Status { get; set; }
  }
}
