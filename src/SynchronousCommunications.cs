/*
 * Offers one-shot blocking calls. Each request method creates its own BlockingCommsUser, starts it
 * on the given protocol, sends a single request and disposes the user when the using block ends,
 * so nothing started by one call outlives it. If Go does not return OK, the request is never
 * handed over: the method returns FAILED_TO_TRANSMIT with a null response, and the status from Go
 * is dropped. Timeouts and the buffer size pass straight through to static members of the request
 * and transport classes, so they are shared by every caller rather than held per call.
 */
namespace FenveZa.CommsServer
{
    public static class SynchronousCommunications
    {
        /// <summary>
        /// The values are stored by ECMPMessageRequestBase, not by this class.
        /// </summary>
        public static void SetTimeouts(CommunicationsTimeouts TheTimeouts)
        {
            ECMPMessageRequestBase.SetTimeouts(TheTimeouts);
        }

        /// <summary>
        /// Reads back from the same class that SetTimeouts writes to.
        /// </summary>
        public static CommunicationsTimeouts Timeouts()
        {
            return ECMPMessageRequestBase.Timeouts();
        }

        /// <summary>
        /// This is the transport layer's static MaxTransmitBuffer, which is separate from the
        /// per-instance MaxTransmitBufferSizeBytes on SmlCommsUser.
        /// </summary>
        public static int MaxTransmitBufferSizeBytes
        {
            get
            {
                return ECMPTxRxLayer.MaxTransmitBuffer;
            }
        }

        /// <summary>
        /// The result starts at FAILED_TO_TRANSMIT and Response at null, so both outputs are
        /// defined even when Go fails.
        /// </summary>
        public static T_RESPONSE_STATUS Compound(Protocol TheProtocol, CommsAddress Address, ECMPCompoundRequest Request, out ECMPCompoundResponse Response)
        {
            var result = T_RESPONSE_STATUS.FAILED_TO_TRANSMIT;
            Response = null;
            // The using block disposes the user on both the normal path and when Compound throws.
            using (var TheUser = new BlockingCommsUser())
            {
                if (TheUser.Go(TheProtocol) == T_STATUS.OK)
                {
                    result = TheUser.Compound(Address, Request, out Response);
                }
            }
            return result;
        }
        
        /// <summary>
        /// Same pattern as Compound: a fresh user per call, so two Identify calls share nothing on
        /// this side.
        /// </summary>
        public static T_RESPONSE_STATUS Identify(Protocol TheProtocol, CommsAddress Address, ECMPIdentifyRequest Request, out ECMPIdentifyResponse Response)
        {
            var result = T_RESPONSE_STATUS.FAILED_TO_TRANSMIT;
            Response = null;
            using (var TheUser = new BlockingCommsUser())
            {
                if (TheUser.Go(TheProtocol) == T_STATUS.OK)
                {
                    result = TheUser.Identify(Address, Request, out Response);
                }
            }
            return result;
        }


        /// <summary>
        /// When Go fails, the Info request never reaches the user and the caller sees
        /// FAILED_TO_TRANSMIT, not the status Go returned.
        /// </summary>
        public static T_RESPONSE_STATUS Info(Protocol TheProtocol, CommsAddress Address, ECMPInfoRequest Request, out ECMPInfoResponse Response)
        {
            var result = T_RESPONSE_STATUS.FAILED_TO_TRANSMIT;
            Response = null;
            using (var TheUser = new BlockingCommsUser())
            {
                if (TheUser.Go(TheProtocol) == T_STATUS.OK)
                {
                    result = TheUser.Info(Address, Request, out Response);
                }
            }
            return result;
        }

        /// <summary>
        /// Only the T_RESPONSE_STATUS from Interrogate, or the default, reaches the caller; the
        /// T_STATUS from Go is discarded.
        /// </summary>
        public static T_RESPONSE_STATUS Interrogate(Protocol TheProtocol, CommsAddress Address, ECMPInterrogateRequest Request, out ECMPInterrogateResponse Response)
        {
            var result = T_RESPONSE_STATUS.FAILED_TO_TRANSMIT;
            Response = null;
            using (var TheUser = new BlockingCommsUser())
            {
                if (TheUser.Go(TheProtocol) == T_STATUS.OK)
                {
                    result = TheUser.Interrogate(Address, Request, out Response);
                }
            }

            return result;
        }

        /// <summary>
        /// Response is cleared before the user starts, so after a FAILED_TO_TRANSMIT result the
        /// caller reads null rather than an earlier object.
        /// </summary>
        public static T_RESPONSE_STATUS Reset(Protocol TheProtocol, CommsAddress Address, ECMPResetRequest Request, out ECMPResetResponse Response)
        {
            var result = T_RESPONSE_STATUS.FAILED_TO_TRANSMIT;
            Response = null;
            using (var TheUser = new BlockingCommsUser())
            {
                if (TheUser.Go(TheProtocol) == T_STATUS.OK)
                {
                    result = TheUser.Reset(Address, Request, out Response);
                }
            }
            return result;
        }

        /// <summary>
        /// Sends one tunnel frame request and waits for its reply. Data spread over several frames
        /// needs several calls, each with a new user.
        /// </summary>
        public static T_RESPONSE_STATUS TunnelFrame(Protocol TheProtocol, CommsAddress Address, TunnelFrameRequest Request, out TunnelFrameResponse Response)
        {
            var result = T_RESPONSE_STATUS.FAILED_TO_TRANSMIT;
            Response = null;
            using (var TheUser = new BlockingCommsUser())
            {
                if (TheUser.Go(TheProtocol) == T_STATUS.OK)
                {
                    result = TheUser.TunnelFrame(Address, Request, out Response);
                }
            }
            return result;
        }

        /// <summary>
        /// This wrapper takes no timeout argument of its own; it blocks for as long as
        /// BlockingCommsUser.Read does.
        /// </summary>
        public static T_RESPONSE_STATUS Read(Protocol TheProtocol, CommsAddress Address, ECMPReadRequest Request, out ECMPReadResponse Response)
        {
            var result = T_RESPONSE_STATUS.FAILED_TO_TRANSMIT;
            Response = null;
            using (var TheUser = new BlockingCommsUser())
            {
                if (TheUser.Go(TheProtocol) == T_STATUS.OK)
                {
                    result = TheUser.Read(Address, Request, out Response);
                }
            }

            return result;
        }

        /// <summary>
        /// Differs from Read only in the request and response types passed through.
        /// </summary>
        public static T_RESPONSE_STATUS ReadWithType(Protocol TheProtocol, CommsAddress Address, ECMPReadWithTypeRequest Request, out ECMPReadWithTypeResponse Response)
        {
            var result = T_RESPONSE_STATUS.FAILED_TO_TRANSMIT;
            Response = null;
            using (var TheUser = new BlockingCommsUser())
            {
                if (TheUser.Go(TheProtocol) == T_STATUS.OK)
                {
                    result = TheUser.ReadWithType(Address, Request, out Response);
                }
            }

            return result;
        }

        /// <summary>
        /// The outcome is known only through the returned status and Response; nothing here retries
        /// after a failure.
        /// </summary>
        public static T_RESPONSE_STATUS Write(Protocol TheProtocol, CommsAddress Address, ECMPWriteRequest Request, out ECMPWriteResponse Response)
        {
            var result = T_RESPONSE_STATUS.FAILED_TO_TRANSMIT;
            Response = null;
            using (var TheUser = new BlockingCommsUser())
            {
                if (TheUser.Go(TheProtocol) == T_STATUS.OK)
                {
                    result = TheUser.Write(Address, Request, out Response);
                }
            }
            return result;
        }

        /// <summary>
        /// Each call starts and disposes its own user, even when issued back to back for several
        /// objects.
        /// </summary>
        public static T_RESPONSE_STATUS ObjectInfo(Protocol TheProtocol, CommsAddress Address, ECMPObjectInfoRequest Request, out ECMPObjectInfoResponse Response)
        {
            var result = T_RESPONSE_STATUS.FAILED_TO_TRANSMIT;
            Response = null;
            using (var TheUser = new BlockingCommsUser())
            {
                if (TheUser.Go(TheProtocol) == T_STATUS.OK)
                {
                    result = TheUser.ObjectInfo(Address, Request, out Response);
                }
            }
            return result;
        }

        /// <summary>
        /// Repeated calls, as when stepping through objects, each run Go again on a new user.
        /// </summary>
        public static T_RESPONSE_STATUS GetNextObjects(Protocol TheProtocol, CommsAddress Address, ECMPGetNextObjectsRequest Request, out ECMPGetNextObjectsResponse Response)
        {
            var result = T_RESPONSE_STATUS.FAILED_TO_TRANSMIT;
            Response = null;
            using (var TheUser = new BlockingCommsUser())
            {
                if (TheUser.Go(TheProtocol) == T_STATUS.OK)
                {
                    result = TheUser.GetNextObjects(Address, Request, out Response);
                }
            }
            return result;
        }

        /// <summary>
        /// SmlCommsUser.FileDelete only queues the request into a section, whereas this wrapper
        /// sends it at once and waits for the reply.
        /// </summary>
        public static T_RESPONSE_STATUS FileDelete(Protocol TheProtocol, CommsAddress Address, FileDeleteMessageRequest Request, out FileDeleteMessageResponse Response)
        {
            var result = T_RESPONSE_STATUS.FAILED_TO_TRANSMIT;
            Response = null;
            using (var TheUser = new BlockingCommsUser())
            {
                if (TheUser.Go(TheProtocol) == T_STATUS.OK)
                {
                    result = TheUser.FileDelete(Address, Request, out Response);
                }
            }
            return result;
        }

        /// <summary>
        /// Callers that read a file over several requests start a new user for each one.
        /// </summary>
        public static T_RESPONSE_STATUS FileReadBytes(Protocol TheProtocol, CommsAddress Address, FileReadBytesMessageRequest Request, out FileReadBytesMessageResponse Response)
        {
            var result = T_RESPONSE_STATUS.FAILED_TO_TRANSMIT;
            Response = null;
            using (var TheUser = new BlockingCommsUser())
            {
                if (TheUser.Go(TheProtocol) == T_STATUS.OK)
                {
                    result = TheUser.FileReadBytes(Address, Request, out Response);
                }
            }

            return result;
        }

        /// <summary>
        /// Same one-shot pattern as FileReadBytes, with the disk request and response types.
        /// </summary>
        public static T_RESPONSE_STATUS FileReadDisk(Protocol TheProtocol, CommsAddress Address, FileReadDiskMessageRequest Request, out FileReadDiskMessageResponse Response)
        {
            var result = T_RESPONSE_STATUS.FAILED_TO_TRANSMIT;
            Response = null;
            using (var TheUser = new BlockingCommsUser())
            {
                if (TheUser.Go(TheProtocol) == T_STATUS.OK)
                {
                    result = TheUser.FileReadDisk(Address, Request, out Response);
                }
            }
            return result;
        }

        /// <summary>
        /// Returns after the single write reply, or with FAILED_TO_TRANSMIT if the user did not
        /// start.
        /// </summary>
        public static T_RESPONSE_STATUS FileWriteBytes(Protocol TheProtocol, CommsAddress Address, FileWriteBytesMessageRequest Request, out FileWriteBytesMessageResponse Response)
        {
            var result = T_RESPONSE_STATUS.FAILED_TO_TRANSMIT;
            Response = null;
            using (var TheUser = new BlockingCommsUser())
            {
                if (TheUser.Go(TheProtocol) == T_STATUS.OK)
                {
                    result = TheUser.FileWriteBytes(Address, Request, out Response);
                }
            }
            return result;
        }

        /// <summary>
        /// Same one-shot pattern as FileWriteBytes, with the disk request and response types.
        /// </summary>
        public static T_RESPONSE_STATUS FileWriteDisk(Protocol TheProtocol, CommsAddress Address, FileWriteDiskMessageRequest Request, out FileWriteDiskMessageResponse Response)
        {
            var result = T_RESPONSE_STATUS.FAILED_TO_TRANSMIT;
            Response = null;
            using (var TheUser = new BlockingCommsUser())
            {
                if (TheUser.Go(TheProtocol) == T_STATUS.OK)
                {
                    result = TheUser.FileWriteDisk(Address, Request, out Response);
                }
            }
            return result;
        }

        /// <summary>
        /// The listing is fetched in one blocking request on a user that is disposed before the
        /// method returns.
        /// </summary>
        public static T_RESPONSE_STATUS FileList(Protocol TheProtocol, CommsAddress Address, FileListRequest Request, out FileListResponse Response)
        {
            var result = T_RESPONSE_STATUS.FAILED_TO_TRANSMIT;
            Response = null;
            using (var TheUser = new BlockingCommsUser())
            {
                if (TheUser.Go(TheProtocol) == T_STATUS.OK)
                {
                    result = TheUser.FileList(Address, Request, out Response);
                }
            }
            return result;
        }
    }
}
