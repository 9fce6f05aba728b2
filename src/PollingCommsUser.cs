using FenveZa.Comms;
using FenveZa.CommsServer;
using System;
using System.Collections.Generic;
using System.Linq;
using CTCOMMSSERVERLib;

namespace FenveZa.CommsServer
{
  /// <summary>
  /// Provides communications via a shared port message queue. Requests return immediately
  /// after they are queued; the response is then polled for with <see cref="ResponseWaiting"/>
  /// </summary>
  public class PollingCommsUser : InterfaceMessageQueueResponseNotification, IDisposable, INonBlockingCommsUser, ICommsUser
  {
    /// <summary>
    /// Status of this communication interface
    /// </summary>
    /// <remarks>Note that the communications engine has its own state and may be stopped
    /// independently of this object. You should call Go again to ensure that it is running</remarks>
    public enum T_USER_STATUS
    {
      OK,
      FAILED,
      FAILED_TO_REGISTER,
      TIMEOUT
    }
    /// <summary>
    /// Holds only the most recent response; each Transmit clears it, so a response to an earlier
    /// request is lost once a new one is queued.
    /// </summary>
    private MessageQueueResponse mResponse;
    /// <summary>
    /// Progress of the current file transfer, or <c>null</c> if no progress has been reported
    /// </summary>
    public FileTransferProgressChangedEventArgs FileTransferProgress { get; private set; }

    private PortManager.Port mPort;

    /// <summary>
    /// Starts at the engine default; the setter clamps any later value into the engine's lower and
    /// upper limits.
    /// </summary>
    int _maxTransmitBufferSize = ECMPTxRxLayer.MaxTransmitBuffer;

    /// <summary>
    /// Create a comms user; no port is assigned until Go is called
    /// </summary>
    public PollingCommsUser()
    {
      // Starts the shared hidden message window once per process; later constructions return early
      // because the form handler is already set.
      PortManager.Initialise();
    }

    /// <summary>
    /// Release the port that is assigned to this user for future use
    /// </summary>
    void ReleasePort()
    {
      // Clearing the field after release keeps a second Stop or Dispose from decrementing the
      // shared port's reference count twice.
      if (mPort != null)
      {
        PortManager.ReleasePort(mPort);
        mPort = null;
      }
    }

    /// <summary>
    /// Set the comms timeouts. See also <see cref="PollingCommsUser.Timeouts"/>.
    /// </summary>
    /// <param name="TheTimeouts">The timeouts to set</param>
    static public void SetTimeouts(CommunicationsTimeouts TheTimeouts)
    {
      ECMPMessageRequestBase.SetTimeouts(TheTimeouts);
    }
    /// <summary>
    /// Return the current comms timeouts. See <see cref="PollingCommsUser.SetTimeouts"/>.
    /// </summary>
    /// <returns>The comms timeouts</returns>
    static public CommunicationsTimeouts Timeouts()
    {
      return ECMPMessageRequestBase.Timeouts();
    }

    /// <summary>
    /// Specifies the maximum buffer size that will be used for sending.
    /// </summary>
    public int MaxTransmitBufferSizeBytes
    {
      get => _maxTransmitBufferSize;
      // Clamps rather than rejects: a value below the lower limit becomes the lower limit and one
      // above the upper limit becomes the upper limit.
      set => _maxTransmitBufferSize = value < ECMPTxRxLayer.MaxTransmitBufferSizeLowerLimit ? ECMPTxRxLayer.MaxTransmitBufferSizeLowerLimit : value > ECMPTxRxLayer.MaxTransmitBufferSizeUpperLimit ? ECMPTxRxLayer.MaxTransmitBufferSizeUpperLimit : value;
    }

    /// <summary>
    /// Specifies the server that the user is to talk to
    /// </summary>
    /// <param name="TheProtocol">The protocol that is to be set up</param>
    /// <returns><c>T_STATUS.OK</c> if successful</returns>
    public T_STATUS Go(Protocol TheProtocol)
    {
      // Releases any port already held first, so calling Go twice does not leak a reference on the
      // old port; if the new protocol fails, the user is left with no port.
      ReleasePort();
      T_STATUS s;
      mPort = PortManager.ForProtocol(TheProtocol, out s);
      return s;
    }

    /// <summary>
    /// This property tells the interface which communications server is connected to it
    /// </summary>
    public Protocol TheProtocol
    {
      get
      {
        if (mPort == null)
        {
          // No port is assigned before Go succeeds or after Stop.
          return null; 
        }
        return mPort.PortProtocol;
      }
    }

    /// <summary>
    /// Stop this user
    /// </summary>
    public void Stop()
    {
      ReleasePort();
    }

    /// <summary>
    /// Cancel any ongoing file transfer
    /// </summary>
    public void CancelTransfer()
    {
      // Does nothing when no port is assigned.
      mPort?.Queue.CancelFileTransfer(this);
    }

    /// <summary>
    /// Queue a request for transmission
    /// </summary>
    /// <param name="request">The request to queue</param>
    /// <returns><c>T_STATUS.OK</c> if the request was queued</returns>
    private T_STATUS Transmit(MessageQueueRequest request)
    {
      // Both are cleared before the port check, so even a failed queue attempt discards the
      // previous response and progress.
      mResponse = null;
      FileTransferProgress = null;
      if (mPort == null)
      {
        // Requests made before Go, or after Stop, are not queued.
        return T_STATUS.FAILED_NOT_REGISTERED;
      }
      mPort.Queue.AddMessage(request);
      return T_STATUS.OK;
    }

    /// <summary>
    /// Send a compound request
    /// </summary>
    /// <param name="address">The address of the receiver</param>
    /// <param name="request">The compound request to send</param>
    /// <returns>Return status</returns>
    public T_STATUS Compound(CommsAddress address, ECMPCompoundRequest request)
    {
      return Transmit(new MessageQueueRequest(address, request, this));
    }

    /// <summary>
    /// Send an identify request
    /// </summary>
    /// <param name="Address">The address of the receiver</param>
    /// <param name="Request">The identify request to send</param>
    /// <returns>Return status</returns>
    public T_STATUS Identify(CommsAddress Address, ECMPIdentifyRequest Request)
    {
      return Transmit(new MessageQueueRequest(Address, Request, this));
    }

    /// <summary>
    /// Send an info request
    /// </summary>
    /// <param name="Address">The address of the receiver</param>
    /// <param name="Request">The info request to send</param>
    /// <returns>Return status</returns>
    public T_STATUS Info(CommsAddress Address, ECMPInfoRequest Request)
    {
      return Transmit(new MessageQueueRequest(Address, Request, this));
    }

    /// <summary>
    /// Send an interrogate request
    /// </summary>
    /// <param name="Address">The address of the receiver</param>
    /// <param name="Request">The interrogate request to send</param>
    /// <returns><c>T_STATUS.OK</c> on success</returns>
    public T_STATUS Interrogate(CommsAddress Address, ECMPInterrogateRequest Request)
    {
      return Transmit(new MessageQueueRequest(Address, Request, this));
    }

    /// <summary>
    /// Send a reset request
    /// </summary>
    /// <param name="Address">The address of the receiver</param>
    /// <param name="Request">The reset request to send</param>
    /// <returns><c>T_STATUS.OK</c> on success</returns>
    public T_STATUS Reset(CommsAddress Address, ECMPResetRequest Request)
    {
      return Transmit(new MessageQueueRequest(Address, Request, this));
    }

    /// <summary>
    /// Send a tunnel frame request
    /// </summary>
    /// <param name="Address">The address of the receiver</param>
    /// <param name="Request">The tunnel frame request to send</param>
    /// <returns><c>T_STATUS.OK</c> on success</returns>
    public T_STATUS TunnelFrame(CommsAddress Address, TunnelFrameRequest Request)
    {
      return Transmit(new MessageQueueRequest(Address, Request, this));
    }
    /// <summary>
    /// Send a read request
    /// </summary>
    /// <param name="Address">The address of the receiver</param>
    /// <param name="Request">The read request to send</param>
    /// <returns><c>T_STATUS.OK</c> on success</returns>
    public T_STATUS Read(CommsAddress Address, ECMPReadRequest Request)
    {
      return Transmit(new MessageQueueRequest(Address, Request, this));
    }


    public T_STATUS ReadWithType(CommsAddress Address, ECMPReadWithTypeRequest Request)
    {
      return Transmit(new MessageQueueRequest(Address, Request, this));
    }

    /// <summary>
    /// Send a write request
    /// </summary>
    /// <param name="Address">The address of the receiver</param>
    /// <param name="Request">The write request to send</param>
    /// <returns><c>T_STATUS.OK</c> on success</returns>
    public T_STATUS Write(CommsAddress Address, ECMPWriteRequest Request)
    {
      // The loop is invalidated even if the request was not queued, as long as a port is assigned.
      T_STATUS Status = Transmit(new MessageQueueRequest(Address, Request, this));
      if (mPort != null)
      {
        // Makes a running data loop drop its cached values for the written parameters so stale
        // readings are not reported after the write.
        mPort.InvalidateLoopParameters(Address, Request.Parameters);
      }
      return Status;
    }

    /// <summary>
    /// Object info for a group of objects
    /// </summary>
    /// <param name="Address">The address of the receiver</param>
    /// <param name="Request">The request to send</param>
    /// <returns><c>T_STATUS.OK</c> on success</returns>
    public T_STATUS ObjectInfo(CommsAddress Address, ECMPObjectInfoRequest Request)
    {
      return Transmit(new MessageQueueRequest(Address, Request, this));
    }


    public T_STATUS GetNextObjects(CommsAddress Address, ECMPGetNextObjectsRequest Request)
    {
      return Transmit(new MessageQueueRequest(Address, Request, this));
    }

    /// <summary>
    /// Send a file delete request
    /// </summary>
    /// <param name="Address">The address of the receiver</param>
    /// <param name="Request">The message to send</param>
    /// <returns>Return status</returns>
    public T_STATUS FileDelete(CommsAddress Address, FileDeleteMessageRequest Request)
    {
      return Transmit(new MessageQueueRequest(Address, Request, this));
    }

    /// <summary>
    /// Send a file create directory request
    /// </summary>
    /// <param name="Address">The address of the receiver</param>
    /// <param name="Request">The request to send</param>
    /// <returns>Return status</returns>
    public T_STATUS FolderCreate(CommsAddress Address, FolderCreateMessageRequest Request)
    {
      return Transmit(new MessageQueueRequest(Address, Request, this));
    }


    /// <summary>
    /// Send a read file as bytes request
    /// </summary>
    /// <param name="Address">The address of the receiver</param>
    /// <param name="Request">The message to send</param>
    /// <returns>Return status</returns>
    public T_STATUS FileReadBytes(CommsAddress Address, FileReadBytesMessageRequest Request)
    {
      return Transmit(new MessageQueueRequest(Address, Request, this));
    }

    /// <summary>
    /// Send a read file from disk request
    /// </summary>
    /// <param name="Address">The address of the receiver</param>
    /// <param name="Request">The message to send</param>
    /// <returns>Return status</returns>
    public T_STATUS FileReadDisk(CommsAddress Address, FileReadDiskMessageRequest Request)
    {
      return Transmit(new MessageQueueRequest(Address, Request, this));
    }

    /// <summary>
    /// Send a write file as bytes request
    /// </summary>
    /// <param name="Address">The address of the receiver</param>
    /// <param name="Request">The request to send</param>
    /// <returns>Return status</returns>
    public T_STATUS FileWriteBytes(CommsAddress Address, FileWriteBytesMessageRequest Request)
    {
      return Transmit(new MessageQueueRequest(Address, Request, this));
    }

    /// <summary>
    /// Send a write disk file request
    /// </summary>
    /// <param name="Address">The address of the receiver</param>
    /// <param name="Request">The request to send</param>
    /// <returns>Return status</returns>
    public T_STATUS FileWriteDisk(CommsAddress Address, FileWriteDiskMessageRequest Request)
    {
      return Transmit(new MessageQueueRequest(Address, Request, this));
    }

    /// <summary>
    /// Send a is file write only request
    /// </summary>
    /// <param name="address">The address of the receiver</param>
    /// <param name="request">The request to send</param>
    /// <returns>Return status</returns>
    public T_STATUS FileIsWriteOnly(CommsAddress address, FileIsWriteOnlyCheckMessageRequest request)
    {
      return Transmit(new MessageQueueRequest(address, request, this));
    }

    /// <summary>
    /// Send a file list request
    /// </summary>
    /// <param name="Address">The address of the receiver</param>
    /// <param name="Request">The request to read the file</param>
    /// <returns>Return status</returns>
    public T_STATUS FileList(CommsAddress Address, FileListRequest Request)
    {
      return Transmit(new MessageQueueRequest(Address, Request, this));
    }

    /// <summary>
    /// Get hardware info that applies when the drive is connected in a multi-drive network
    /// </summary>
    /// <param name="address">The address of the receiver</param>
    /// <param name="request">The request to read the info</param>
    /// <returns>Return status</returns>
    public T_STATUS GetSyncInfo(CommsAddress address, ECMPSyncInfoRequest request)
    {
      return Transmit(new MessageQueueRequest(address, request, this));
    }

    public T_STATUS CyclicLink(CommsAddress address, ECMPCyclicLinkRequestBase request)
    {
      // The legacy command keeps link parameters in the order given.
      request.UseLegacyCommand = true;//don't sort link parameters for legacy requests 
      return Transmit(new MessageQueueRequest(address, request, this));
    }

    public T_STATUS CyclicLink2(CommsAddress address, ECMPCyclicLinkRequestBase request)
    {
      // The second revision command sorts the link parameters.
      request.UseLegacyCommand = false;//sort link parameters as this is a second revision command 
      return Transmit(new MessageQueueRequest(address, request, this));
    }

    public T_STATUS GetDiagnostics(CommsAddress address, ECMPDiagnosticRequest request)
    {
      return Transmit(new MessageQueueRequest(address, request, this));
    }

    public T_STATUS GetProgramStatus(CommsAddress address, ECMPProgramStatusRequest request)
    {
      return Transmit(new MessageQueueRequest(address, request, this));
    }

    public T_STATUS SetProgramControl(CommsAddress address, ECMPProgramControlRequest request)
    {
      return Transmit(new MessageQueueRequest(address, request, this));
    }

    /// <summary>
    /// Check for a response
    /// </summary>
    /// <param name="Response">The message from the receiver or <c>null</c></param>
    /// <param name="Status">Status, note, this may be clear even though the message is null in the case of a dummy response</param>
    /// <returns><c>true</c> if a response is available</returns>
    public bool ResponseWaiting(out object Response, out T_RESPONSE_STATUS Status)
    {
      // With no response yet the status reads as a file error, but the false return value is what
      // tells the caller nothing has arrived.
      if (mResponse == null)
      {
        Response = null;
        Status = T_RESPONSE_STATUS.FAILED_FILE_ERROR_RESPONSE;
        return false;
      }
      // Response may be null even when Status is OK, for a dummy response.
      Response = mResponse.Response;
      Status = mResponse.Status;
      return true;
    }

    #region InterfaceMessageQueueResponseNotification Members

    /// <summary>
    /// Handle a response
    /// </summary>
    /// <param name="TheRequest">The message that generated the response</param>
    /// <param name="TheResponse">The response</param>
    public void HandleMessageQueueResponse(MessageQueueRequest TheRequest, MessageQueueResponse TheResponse)
    {
      // Called from the queue; the last response received overwrites any earlier one.
      mResponse = TheResponse;
    }

    /// <summary>
    /// Handle a file transfer progress update
    /// </summary>
    /// <param name="targetFileName">The name of the file that is being transferred</param>
    /// <param name="fileSize">The current file size</param>
    /// <param name="bytesTransferred">Number of bytes transferred so far</param>
    /// <param name="elapsedTime">The amount of time that has passed since the update</param>
    public void HandleFileTransferProgressUpdate(string targetFileName, int fileSize, int bytesTransferred, TimeSpan elapsedTime)
    {
      // Replaced on each update, so only the most recent progress is kept.
      FileTransferProgress = new FileTransferProgressChangedEventArgs(targetFileName, fileSize, bytesTransferred, elapsedTime);
    }


    #endregion

    /// <summary>
    /// Disposing only releases the port; the shared queue keeps running while other users hold it.
    /// </summary>
    public void Dispose()
    {
      Stop();
    }
  }
}
