namespace FenveZa.CommsServer
{
  /// <summary>
  /// A request to an interface
  /// </summary>
  public class MessageQueueRequest
  {
    /// <summary>
    /// The address to which the request is to be sent
    /// </summary>
    public CommsAddress Address { get; private set; }

    /// <summary>
    /// The request itself
    /// </summary>
    public ECMPUserRequest Request { get; private set; }

    /// <summary>
    /// The interface that is to receive the response
    /// </summary>
    public InterfaceMessageQueueResponseNotification NotificationInterface { get; set; }

    /// <summary>
    /// The comms user that made the request
    /// </summary>
    public ICommsUser CommsUser { get; private set; }
    
    /// <summary>
    /// Create a queue request for a message
    /// </summary>
    /// <param name="address">The target address</param>
    /// <param name="request">The message to send</param>
    /// <param name="notificationInterface">The interface that is to receive the response</param>
    /// <param name="user">The comms interface</param>
    public MessageQueueRequest(CommsAddress address, ECMPUserRequest request, InterfaceMessageQueueResponseNotification notificationInterface, ICommsUser user = null)
    {
      // Address, request and interface may all be null, as the start and stop messages are.
      Address = address;
      Request = request;
      NotificationInterface = notificationInterface;
      // When no user is given, the notification interface is used if it also implements
      // ICommsUser; otherwise CommsUser is null.
      CommsUser = user ?? notificationInterface as ICommsUser;
    }
  }
}
