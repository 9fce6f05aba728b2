/*
 * This interface declares the blocking form of each ECMP operation. Each method takes a target
 * CommsAddress and a request object, returns a T_RESPONSE_STATUS, and hands back the reply through
 * an out parameter. The operations match INonBlockingCommsUser name for name, so adding an
 * operation to one interface normally means adding it to the other as well.
 */
namespace FenveZa.CommsServer
{
    /// <summary>
    /// Blocking methods available to Blocking Comms Users.
    /// </summary>
    public interface IBlockingCommsUser
    {
        /// <summary>
        /// Because the reply is an out parameter, an implementation must assign Response on every
        /// normal return, including failed ones. Callers should therefore check the returned status
        /// before relying on the contents of Response.
        /// </summary>
        T_RESPONSE_STATUS Compound(CommsAddress Address, ECMPCompoundRequest Request, out ECMPCompoundResponse Response);
        T_RESPONSE_STATUS Identify(CommsAddress Address, ECMPIdentifyRequest Request, out ECMPIdentifyResponse Response);
        T_RESPONSE_STATUS Info(CommsAddress Address, ECMPInfoRequest Request, out ECMPInfoResponse Response);
        T_RESPONSE_STATUS Interrogate(CommsAddress Address, ECMPInterrogateRequest Request, out ECMPInterrogateResponse Response);
        T_RESPONSE_STATUS Reset(CommsAddress Address, ECMPResetRequest Request, out ECMPResetResponse Response);
        T_RESPONSE_STATUS TunnelFrame(CommsAddress Address, TunnelFrameRequest Request, out TunnelFrameResponse Response);
        T_RESPONSE_STATUS Read(CommsAddress Address, ECMPReadRequest Request, out ECMPReadResponse Response);
        T_RESPONSE_STATUS ReadWithType(CommsAddress Address, ECMPReadWithTypeRequest Request, out ECMPReadWithTypeResponse Response);
        T_RESPONSE_STATUS Write(CommsAddress Address, ECMPWriteRequest Request, out ECMPWriteResponse Response);
        T_RESPONSE_STATUS ObjectInfo(CommsAddress Address, ECMPObjectInfoRequest Request, out ECMPObjectInfoResponse Response);
        T_RESPONSE_STATUS GetNextObjects(CommsAddress Address, ECMPGetNextObjectsRequest Request, out ECMPGetNextObjectsResponse Response);
        T_RESPONSE_STATUS FileDelete(CommsAddress Address, FileDeleteMessageRequest Request, out FileDeleteMessageResponse Response);
        T_RESPONSE_STATUS FileReadBytes(CommsAddress Address, FileReadBytesMessageRequest Request, out FileReadBytesMessageResponse Response);
        T_RESPONSE_STATUS FileReadDisk(CommsAddress Address, FileReadDiskMessageRequest Request, out FileReadDiskMessageResponse Response);
        /// <summary>
        /// This member, and those from GetSyncInfo onward, use lowercase parameter names, so
        /// callers using named arguments must match each member's own spelling.
        /// </summary>
        T_RESPONSE_STATUS FileIsWriteOnly(CommsAddress address, FileIsWriteOnlyCheckMessageRequest request, out FileIsWriteOnlyCheckMessageResponse response);
        T_RESPONSE_STATUS FileWriteBytes(CommsAddress Address, FileWriteBytesMessageRequest Request, out FileWriteBytesMessageResponse Response);
        T_RESPONSE_STATUS FileWriteDisk(CommsAddress Address, FileWriteDiskMessageRequest Request, out FileWriteDiskMessageResponse Response);
        T_RESPONSE_STATUS FileList(CommsAddress Address, FileListRequest Request, out FileListResponse Response);
        T_RESPONSE_STATUS GetSyncInfo(CommsAddress address, ECMPSyncInfoRequest request, out ECMPSyncInfoResponse response);
        /// <summary>
        /// CyclicLink and CyclicLink2 have identical parameter types, so callers can only choose
        /// between them by method name.
        /// </summary>
        T_RESPONSE_STATUS CyclicLink(CommsAddress address, ECMPCyclicLinkRequestBase request, out ECMPCyclicLinkResponse response);
        T_RESPONSE_STATUS CyclicLink2(CommsAddress address, ECMPCyclicLinkRequestBase request, out ECMPCyclicLinkResponse response);
        T_RESPONSE_STATUS GetDiagnostics(CommsAddress address, ECMPDiagnosticRequest request, out ECMPDiagnosticResponse response);
        T_RESPONSE_STATUS GetProgramStatus(CommsAddress address, ECMPProgramStatusRequest request, out ECMPProgramStatusResponse response);
        T_RESPONSE_STATUS SetProgramControl(CommsAddress address, ECMPProgramControlRequest request, out ECMPProgramControlResponse response);

    } // interface
} // namespace
