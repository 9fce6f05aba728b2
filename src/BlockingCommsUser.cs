/*
 * Turns queued, callback-driven port messaging into blocking calls. Go obtains a port from
 * PortManager for a protocol, releasing any port already held. Each typed request method passes
 * through TransmitAndGetResponse, which queues a MessageQueueRequest naming this object as the
 * notification target and then waits on mSemaphore. When the port side calls
 * HandleMessageQueueResponse, the response is stored in mResponse and the semaphore is released,
 * so the waiting call can read the response and check its type. Stop and Dispose release the port;
 * requests then fail to transmit until Go runs again. All calls on one instance share the single
 * mResponse, FileTransferProgress and semaphore.
 */
using System;

namespace FenveZa.CommsServer
{                                                         
    public class BlockingCommsUser : InterfaceMessageQueueResponseNotification, IDisposable, IBlockingCommsUser, ICommsUser
    {
        public enum T_USER_STATUS
        {
            OK,
            FAILED,
            FAILED_TO_REGISTER,
            TIMEOUT    
        }

        #region Constructors

        /// <summary>
        /// Every construction calls PortManager.Initialise, which runs before this instance asks
        /// PortManager for a port in Go.
        /// </summary>
        public BlockingCommsUser()
        {
            PortManager.Initialise();
        }
        #endregion

        #region Static Methods
        // Provide access to Timeouts
        // Now just delegate to MessageRequestBase
        public static void SetTimeouts(CommunicationsTimeouts TheTimeouts)
        {
            // Timeouts are held by the static ECMPMessageRequestBase, not by this instance, so
            // this method and Timeouts only pass through to it.
            ECMPMessageRequestBase.SetTimeouts(TheTimeouts);
        }
        
        public static CommunicationsTimeouts Timeouts()
        {
            return ECMPMessageRequestBase.Timeouts();
        }
        #endregion

        #region Properties
        /// <summary>
        /// Clamps the stored value into ECMPTxRxLayer's limits. A value below
        /// MaxTransmitBufferSizeLowerLimit is stored as that limit, a value above
        /// MaxTransmitBufferSizeUpperLimit is stored as the upper limit, and anything in between is
        /// kept as given.
        /// </summary>
        public int MaxTransmitBufferSizeBytes
        {
            set
            {
                _maxTransmitBufferSize = value;
                if (_maxTransmitBufferSize < ECMPTxRxLayer.MaxTransmitBufferSizeLowerLimit)
                {
                    _maxTransmitBufferSize = ECMPTxRxLayer.MaxTransmitBufferSizeLowerLimit;
                }
                if (_maxTransmitBufferSize > ECMPTxRxLayer.MaxTransmitBufferSizeUpperLimit)
                {
                    _maxTransmitBufferSize = ECMPTxRxLayer.MaxTransmitBufferSizeUpperLimit;
                }
            }
            get { return _maxTransmitBufferSize; }
        }

        /// <summary>
        /// Starts at ECMPTxRxLayer.MaxTransmitBuffer; the setter's clamping is not applied to this
        /// initial value.
        /// </summary>
        private int _maxTransmitBufferSize = ECMPTxRxLayer.MaxTransmitBuffer;
        #endregion

        #region Public members
        /// <summary>
        /// Returns the status reported by PortManager.ForProtocol. mPort takes whatever that call
        /// returned, and Transmit refuses requests only while mPort is null.
        /// </summary>
        public T_STATUS Go(Protocol TheProtocol)
        {
            // Check for existing Port, release it if there
            ReleasePort();

            // Register at this port
            T_STATUS Status;
            mPort = PortManager.ForProtocol(TheProtocol, out Status);

            return Status;
        }

        /// <summary>
        /// Get the Port's protocol. 
        /// </summary>
        public Protocol TheProtocol
        {
            // Null while no port is held, that is, before Go or after Stop.
            get { return mPort == null ? null : mPort.PortProtocol; }
        }

        public void Stop()
        {
            ReleasePort();
        }

        /// <summary>
        /// mResponse and FileTransferProgress are cleared before queueing, so a response or
        /// progress report left by an earlier request cannot be read as this one's result. With no
        /// port, this returns FAILED_NOT_REGISTERED and queues nothing.
        /// </summary>
        private T_STATUS Transmit(MessageQueueRequest Request)
        {
            mResponse = null;
            FileTransferProgress = null;
            // Insert into Port Request Queue
            if (mPort == null)
            {
                return T_STATUS.FAILED_NOT_REGISTERED;
            }
            mPort.Queue.AddMessage(Request);
            return T_STATUS.OK;
        }

        public T_RESPONSE_STATUS Compound(CommsAddress Address, ECMPCompoundRequest Request, out ECMPCompoundResponse Response)
        {
            return TransmitAndGetResponse(Address, Request, out Response);
        }

        public T_RESPONSE_STATUS Identify(CommsAddress Address, ECMPIdentifyRequest Request, out ECMPIdentifyResponse Response)
        {
            return TransmitAndGetResponse(Address, Request, out Response);
        }

        public T_RESPONSE_STATUS Info(CommsAddress Address, ECMPInfoRequest Request, out ECMPInfoResponse Response)
        {
            return TransmitAndGetResponse(Address, Request, out Response);
        }

        public T_RESPONSE_STATUS Interrogate(CommsAddress Address, ECMPInterrogateRequest Request, out ECMPInterrogateResponse Response)
        {
            return TransmitAndGetResponse(Address, Request, out Response);
        }

        public T_RESPONSE_STATUS Reset(CommsAddress Address, ECMPResetRequest Request, out ECMPResetResponse Response)
        {
            return TransmitAndGetResponse(Address, Request, out Response);
        }

        public T_RESPONSE_STATUS TunnelFrame(CommsAddress Address, TunnelFrameRequest Request, out TunnelFrameResponse Response)
        {
            return TransmitAndGetResponse(Address, Request, out Response);
        }

        public T_RESPONSE_STATUS Read(CommsAddress Address, ECMPReadRequest Request, out ECMPReadResponse Response)
        {
            return TransmitAndGetResponse(Address, Request, out Response);
        }

        public T_RESPONSE_STATUS ReadWithType(CommsAddress Address, ECMPReadWithTypeRequest Request, out ECMPReadWithTypeResponse Response)
        {
            return TransmitAndGetResponse(Address, Request, out Response);
        }

        /// <summary>
        /// After the transfer, whatever its status, the port is told to invalidate the written
        /// parameters for this address. This step is skipped only when no port is held.
        /// </summary>
        public T_RESPONSE_STATUS Write(CommsAddress Address, ECMPWriteRequest Request, out ECMPWriteResponse Response)
        {
            T_RESPONSE_STATUS status = TransmitAndGetResponse(Address, Request, out Response);
            if (mPort != null)
            {
                mPort.InvalidateLoopParameters(Address, Request.Parameters);
            }
            return status;
        }

        public T_RESPONSE_STATUS ObjectInfo(CommsAddress Address, ECMPObjectInfoRequest Request, out ECMPObjectInfoResponse Response)
        {
            return TransmitAndGetResponse(Address, Request, out Response);
        }

        public T_RESPONSE_STATUS GetNextObjects(CommsAddress Address, ECMPGetNextObjectsRequest Request, out ECMPGetNextObjectsResponse Response)
        {
            return TransmitAndGetResponse(Address, Request, out Response);
        }

        public T_RESPONSE_STATUS FileDelete(CommsAddress Address, FileDeleteMessageRequest Request, out FileDeleteMessageResponse Response)
        {
            return TransmitAndGetResponse(Address, Request, out Response);
        }

        public T_RESPONSE_STATUS FileReadBytes(
                                                    CommsAddress Address, 
                                                    FileReadBytesMessageRequest Request, 
                                                    out FileReadBytesMessageResponse Response
                                               )
        {
            return TransmitAndGetResponse(Address, Request, out Response);
        }

        public T_RESPONSE_STATUS FileReadDisk(CommsAddress Address, 
                                              FileReadDiskMessageRequest Request, 
                                              out FileReadDiskMessageResponse Response
                                             )
        {
            return TransmitAndGetResponse(Address, Request, out Response);
        }

        public T_RESPONSE_STATUS FileIsWriteOnly(CommsAddress address, FileIsWriteOnlyCheckMessageRequest request, 
                                                 out FileIsWriteOnlyCheckMessageResponse response
                                                )
        {
            return TransmitAndGetResponse(address, request, out response);
        }

        public T_RESPONSE_STATUS FileWriteBytes(CommsAddress Address, 
                                                FileWriteBytesMessageRequest Request, 
                                                out FileWriteBytesMessageResponse Response
                                               )
        {
            return TransmitAndGetResponse(Address, Request, out Response);
        }

        public T_RESPONSE_STATUS FileWriteDisk(
                                                CommsAddress Address, 
                                                FileWriteDiskMessageRequest Request, 
                                                out FileWriteDiskMessageResponse Response
                                              )
        {
            return TransmitAndGetResponse(Address, Request, out Response);
        }

        public T_RESPONSE_STATUS FileList(CommsAddress Address, FileListRequest Request, out FileListResponse Response)
        {
            return TransmitAndGetResponse(Address, Request, out Response);
        }

        public T_RESPONSE_STATUS GetSyncInfo(CommsAddress address, ECMPSyncInfoRequest request, out ECMPSyncInfoResponse response)
        {
            return TransmitAndGetResponse(address, request, out response);
        }

        /// <summary>
        /// The flag is set on the caller's request object, so it stays set after the call;
        /// CyclicLink2 sets the same flag to false.
        /// </summary>
        public T_RESPONSE_STATUS CyclicLink(CommsAddress address, ECMPCyclicLinkRequestBase request, out ECMPCyclicLinkResponse response)
        {
            // Make use of the deprecated legacy feature.
            request.UseLegacyCommand = true;
            return TransmitAndGetResponse(address, request, out response);
        }

        public T_RESPONSE_STATUS CyclicLink2(CommsAddress address, ECMPCyclicLinkRequestBase request, out ECMPCyclicLinkResponse response)
        {
            // Do not make use of the deprecated legacy feature.
            request.UseLegacyCommand = false;
            return TransmitAndGetResponse(address, request, out response);
        }

        public T_RESPONSE_STATUS GetDiagnostics(CommsAddress address, ECMPDiagnosticRequest request, out ECMPDiagnosticResponse response)
        {
            return TransmitAndGetResponse(address, request, out response);
        }

        public T_RESPONSE_STATUS GetProgramStatus(CommsAddress address, ECMPProgramStatusRequest request, out ECMPProgramStatusResponse response)
        {
            return TransmitAndGetResponse(address, request, out response);
        }

        public T_RESPONSE_STATUS SetProgramControl(CommsAddress address, ECMPProgramControlRequest request, out ECMPProgramControlResponse response)
        {
            return TransmitAndGetResponse(address, request, out response);
        }
        #endregion

        #region Private methods
        /// <summary>
        /// Sends a request and outputs a response of a specified type
        /// </summary>
        /// <typeparam name="TRequest">The type of the request, which must derive from ECMPUserRequest</typeparam>
        /// <typeparam name="TResponse">The type of the response, which must derive from ECMPUserResponse</typeparam>
        /// <param name="address">The address to send the request to</param>
        /// <param name="request">The request to send</param>
        /// <param name="response">The response, if one of the expected type was received</param>
        /// <returns>The status of the transfer</returns>
        private T_RESPONSE_STATUS TransmitAndGetResponse<TRequest, TResponse>(CommsAddress address, TRequest request, out TResponse response) where TRequest:ECMPUserRequest where TResponse : ECMPUserResponse
        {
            // response stays null unless a reply of the expected type, or a type derived from it,
            // arrives. The status starts as FAILED_TO_TRANSMIT and is replaced only once the
            // request has been queued.
            response = default(TResponse);
            T_RESPONSE_STATUS Status = T_RESPONSE_STATUS.FAILED_TO_TRANSMIT;
            T_STATUS transmitStatus = Transmit(new MessageQueueRequest(address, request, this));
            if (transmitStatus == T_STATUS.OK)
            {
                object TheGenericResponse;
                // When the reply is of the expected type, or no reply object came back, the status
                // reported through WaitForResponse is the one returned.
                WaitForResponse(out TheGenericResponse, out Status);
                if (TheGenericResponse != null)
                {
                    // A reply of any other type overrides the status: an ECMPErrorResponse becomes
                    // FAILED_FILE_ERROR_RESPONSE and anything else becomes
                    // FAILED_UNEXPECTED_RESPONSE. response stays null in both cases.
                    if (TheGenericResponse is TResponse)
                        response = TheGenericResponse as TResponse;
                    else if (TheGenericResponse is ECMPErrorResponse)
                        Status = T_RESPONSE_STATUS.FAILED_FILE_ERROR_RESPONSE;
                    else
                        Status = T_RESPONSE_STATUS.FAILED_UNEXPECTED_RESPONSE;
                }
            }
            return Status;
        }
        #endregion

        #region Support methods

        /// <summary>
        /// Replaced by HandleFileTransferProgressUpdate during a transfer and reset to null by each
        /// new Transmit, so it describes only the current request.
        /// </summary>
        public FileTransferProgressChangedEventArgs FileTransferProgress { get; private set; }

        private void WaitForResponse(out object Response, out T_RESPONSE_STATUS Status)
        {
            // Wait is called with no timeout argument. After it returns, a missing response object
            // is reported as FAILED_FILE_ERROR_RESPONSE with a null response.
            mSemaphore.Wait();
            if (mResponse == null)
            {
                Response = null;
                Status = T_RESPONSE_STATUS.FAILED_FILE_ERROR_RESPONSE;
            }
            else
            {
                Response = mResponse.Response;
                Status = mResponse.Status;
            }
        }

        /// <summary>
        /// Hands the port back to PortManager and clears mPort. With no port held it does nothing,
        /// so Go, Stop and Dispose can each call it in any order.
        /// </summary>
        private void ReleasePort()
        {
            if (mPort != null)
            {
                // Release MessageProcessor port in port manager
                PortManager.ReleasePort(mPort);
                mPort = null;
            }
        }
        #endregion

        #region Notification interface
        /// <summary>
        /// The response is stored under _syncObject before the semaphore is released, which ensures
        /// it is in place before the waiting WaitForResponse can read it. Any exception from
        /// Release is swallowed, so this callback returns normally.
        /// </summary>
        public void HandleMessageQueueResponse(MessageQueueRequest TheRequest, MessageQueueResponse TheResponse)
        {
            lock(_syncObject)
            {
                mResponse = TheResponse;
            }

            try
            {
                mSemaphore.Release();
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Each update replaces FileTransferProgress with a new snapshot of file name, size, bytes
        /// transferred and elapsed time, so readers see only the latest one.
        /// </summary>
        public void HandleFileTransferProgressUpdate(string targetFileName, int fileSize, int bytesTransferred, TimeSpan elapsedTime)
        {
            lock (_syncObject)
            {
                FileTransferProgress = new FileTransferProgressChangedEventArgs(targetFileName, fileSize, bytesTransferred, elapsedTime);
                
            }
        }
        #endregion

        #region Private member attributes
        private PortManager.Port mPort;
        /// <summary>
        /// Released by HandleMessageQueueResponse for each response and waited on by
        /// WaitForResponse for each queued request.
        /// </summary>
        private SimpleSemaphore mSemaphore = new SimpleSemaphore();
        private MessageQueueResponse mResponse;

        private readonly object _syncObject = new object();
        #endregion

        #region IDisposable implementation
        /// <summary>
        /// Dispose only releases the port, so the instance can be registered again later with Go.
        /// </summary>
        public void Dispose()
        {
            Stop();
        }
        #endregion
    }
}
