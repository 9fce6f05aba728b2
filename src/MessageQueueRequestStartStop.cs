namespace FenveZa.CommsServer
{
  /// <summary>
  /// A message to stop the port
  /// </summary>
  class StopMessage : MessageQueueRequest
  {
    /// <summary>
    /// Create a stop message
    /// </summary>
    public StopMessage()
      : base(null, null, null)
    {
    }
  }

  /// <summary>
  /// A message to start the port
  /// </summary>
  class StartMessage : MessageQueueRequest
  {
    /// <summary>
    /// The property defining the port
    /// </summary>
    public Protocol Protocol { get; set; }

    /// <summary>
    /// The windows handle
    /// </summary>
    public int Handle { get; set; }

    /// <summary>
    /// Create a message with a specified protocol
    /// </summary>
    /// <param name="TheProtocol">The new port</param>
    /// <param name="WinHandle">The windows handle</param>
    public StartMessage(Protocol TheProtocol, int WinHandle)
      : base(null, null, null)
    {
      // Passes the protocol and window handle the queue needs to open the port and route
      // notifications.
      Protocol = TheProtocol;
      Handle = WinHandle;
    }
  }
}
