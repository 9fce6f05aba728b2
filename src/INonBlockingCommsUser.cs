/*
 * Declares the non-blocking form of the same operations as IBlockingCommsUser. Each call takes an
 * address and a request and returns only a T_STATUS, with no reply value. The T_STATUS failure
 * codes include FAILED_NOT_REGISTERED and FAILED_REQUEST_TOO_LONG. IECMPASynchronousMessageHandler
 * extends this interface with the Response and FileTransferProgressChanged events, the only
 * members shown that can carry a result back to the caller.
 */
namespace FenveZa.CommsServer
{
    /// <summary>
    /// Asynchronous methods available to Non Blocking Comms Users.
    /// </summary>
    public interface INonBlockingCommsUser
    {
        T_STATUS Compound(CommsAddress address, ECMPCompoundRequest request);
        T_STATUS Identify(CommsAddress Address, ECMPIdentifyRequest Request);
        T_STATUS Info(CommsAddress Address, ECMPInfoRequest Request);
        T_STATUS Interrogate(CommsAddress Address, ECMPInterrogateRequest Request);
        T_STATUS Reset(CommsAddress Address, ECMPResetRequest Request);
        T_STATUS TunnelFrame(CommsAddress Address, TunnelFrameRequest Request);
        T_STATUS Read(CommsAddress Address, ECMPReadRequest Request);
        T_STATUS ReadWithType(CommsAddress Address, ECMPReadWithTypeRequest Request);
        T_STATUS Write(CommsAddress Address, ECMPWriteRequest Request);
        T_STATUS ObjectInfo(CommsAddress Address, ECMPObjectInfoRequest Request);
        T_STATUS GetNextObjects(CommsAddress Address, ECMPGetNextObjectsRequest Request);
        T_STATUS FileDelete(CommsAddress Address, FileDeleteMessageRequest Request);
        T_STATUS FileReadBytes(CommsAddress Address, FileReadBytesMessageRequest Request);
        T_STATUS FileReadDisk(CommsAddress Address, FileReadDiskMessageRequest Request);
        T_STATUS FileWriteBytes(CommsAddress Address, FileWriteBytesMessageRequest Request);
        T_STATUS FileWriteDisk(CommsAddress Address, FileWriteDiskMessageRequest Request);
        T_STATUS FileIsWriteOnly(CommsAddress address, FileIsWriteOnlyCheckMessageRequest request);
        T_STATUS FileList(CommsAddress Address, FileListRequest Request);
        T_STATUS GetSyncInfo(CommsAddress address, ECMPSyncInfoRequest request);
        /// <summary>
        /// CyclicLink and CyclicLink2 share one signature, so overload resolution cannot separate
        /// them and the caller picks by name.
        /// </summary>
        T_STATUS CyclicLink(CommsAddress address, ECMPCyclicLinkRequestBase request);
        T_STATUS CyclicLink2(CommsAddress address, ECMPCyclicLinkRequestBase request);
        T_STATUS GetDiagnostics(CommsAddress address, ECMPDiagnosticRequest request);
        T_STATUS GetProgramStatus(CommsAddress address, ECMPProgramStatusRequest request);
        T_STATUS SetProgramControl(CommsAddress address, ECMPProgramControlRequest request);
    }
}
