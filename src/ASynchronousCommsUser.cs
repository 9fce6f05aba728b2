/*
 * Gives callers an asynchronous way to send protocol requests over a shared port, along with the
 * big-endian byte helpers that message encoding relies on. ASynchronousCommsUser gets a port from
 * PortManager through Go. Each send wraps the request in a MessageQueueRequest that names this
 * object as the reply target and adds it to that port's queue. The queue later calls
 * HandleMessageQueueResponse or HandleFileTransferProgressUpdate, which post back to the context
 * captured at construction before raising Response or FileTransferProgressChanged. Go must succeed
 * first, or sends return FAILED_NOT_REGISTERED. Defining TRACE keeps the Trace.Assert checks in
 * ByteArrayMerger.Set compiled in.
 */
#define TRACE

using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Text;


namespace FenveZa.CommsServer
{
    /// <summary>
    /// Abstract base for request objects; Tag lets a caller attach any object of its own to a
    /// request.
    /// </summary>
    public abstract class ECMPUserRequest
    {
        public object Tag { get; set; }
        /// <summary>
        /// Protected, so only derived request types can be constructed.
        /// </summary>
        protected ECMPUserRequest()
        {
        }
    }

    /// <summary>
    /// Non-blocking client. Each send method only queues work on the bound port and returns at
    /// once, so its T_STATUS says whether the request was queued, not whether the device succeeded.
    /// The outcome arrives later through the Response event.
    /// </summary>
    public class ASynchronousCommsUser : IECMPASynchronousMessageHandler,
        INonBlockingCommsUser, InterfaceMessageQueueResponseNotification, IDisposable, ICommsUser
    {
        /// <summary>
        /// Signature of the Response event. TheResponseData and Status are taken straight from the
        /// queue's MessageQueueResponse, so subscribers must cast the data to the response type
        /// they expect.
        /// </summary>
        public delegate void ResponseHandler(ASynchronousCommsUser User, object TheResponseData, T_RESPONSE_STATUS Status);
        /// <summary>
        /// Null while unbound. Go sets it and ReleasePort clears it, and every send checks it
        /// through Transmit.
        /// </summary>
        private PortManager.Port mPort = null;
        public event ResponseHandler Response;
        public event EventHandler<FileTransferProgressChangedEventArgs> FileTransferProgressChanged;
        /// <summary>
        /// AsyncOperationManager.CreateOperation captures the SynchronizationContext current at
        /// construction, so events are raised on the constructing thread's context (for example a
        /// UI thread) rather than on the queue's thread.
        /// </summary>
        private readonly AsyncOperation _operation;
        /// <summary>
        /// Starts at ECMPTxRxLayer.MaxTransmitBuffer; later values pass through the clamping setter
        /// below.
        /// </summary>
        private int _maxTransmitBufferSize = ECMPTxRxLayer.MaxTransmitBuffer;

        public ASynchronousCommsUser()
        {
            // Runs on every construction, so PortManager is set up before any Go call can ask it
            // for a port.
            PortManager.Initialise();
            // Created here so the captured context belongs to whichever thread built the object.
            _operation = AsyncOperationManager.CreateOperation(null);
        }

        /// <summary>
        /// Safe to call repeatedly: clearing mPort after the release stops a second call from
        /// handing the same port back to PortManager twice.
        /// </summary>
        private void ReleasePort()
        {
            if (null != mPort)
            {
                PortManager.ReleasePort(mPort);
                mPort = null;
            }
        }

        /// <summary>
        /// Static and forwarded to ECMPMessageRequestBase, so the timeouts are shared by all users
        /// rather than set per instance.
        /// </summary>
        public static void SetTimeouts(CommunicationsTimeouts TheTimeouts)
        {
            ECMPMessageRequestBase.SetTimeouts(TheTimeouts);
        }

        public static CommunicationsTimeouts Timeouts()
        {
            return ECMPMessageRequestBase.Timeouts();
        }

        /// <summary>
        /// The maximum message buffer size in bytes allowable by this user. This value, which must be a power a 2, is used
        /// for ECMPWrite, ECMPRead and File write messages.
        /// Valid Values are 64, 128, 256, 512, 1024.
        /// Example:
        ///  Setting MaxTransmitBufferSizeBytes to 64 will mean File write messages being broken down into blocks of size
        ///  64 bytes or smaller.
        /// Setting MaxTransmitBufferSizeBytes to 512 will mean ECMPRead or ECMWrite messages being broken down into blocks of
        /// size 512 bytes or smaller.
        /// </summary>
        public int MaxTransmitBufferSizeBytes
        {
            get { return _maxTransmitBufferSize; }
            // Clamps rather than rejects. For example, a value below
            // MaxTransmitBufferSizeLowerLimit is stored as that limit and a value above
            // MaxTransmitBufferSizeUpperLimit as that limit. Values inside the limits are stored
            // unchanged.
            set
            {
                if (value < ECMPTxRxLayer.MaxTransmitBufferSizeLowerLimit)
                {
                    _maxTransmitBufferSize = ECMPTxRxLayer.MaxTransmitBufferSizeLowerLimit;
                }
                else if (value > ECMPTxRxLayer.MaxTransmitBufferSizeUpperLimit)
                {
                    _maxTransmitBufferSize = ECMPTxRxLayer.MaxTransmitBufferSizeUpperLimit;
                }
                else
                {
                    _maxTransmitBufferSize = value;
                }
            }
        }
        
        /// <summary>
        /// Attempt to bind or switch to a port that matches the supplied protocol
        /// </summary>
        /// <param name="TheProtocol">Protocol instance to identify port that this object should bind to</param>
        /// <returns>T_STATUS.OK if successful; T_STATUS.FAILED_XXX otherwise</returns>
        public T_STATUS Go(Protocol TheProtocol)
        {
            // Starts true so that an unbound user always asks PortManager for a port.
            bool DoingSwitch = true;

            if (null != mPort)
            {
                // Already bound to an equal protocol: keep the port and return OK without calling
                // PortManager again.
                if (mPort.PortProtocol.Equals(TheProtocol))
                {
                    DoingSwitch = false;
                }
                else
                {
                    // A different protocol: the current port goes back to PortManager before a new
                    // one is requested.
                    ReleasePort();
                }
            }

            T_STATUS TheStatus = T_STATUS.OK;

            if (DoingSwitch)
            {
                // ForProtocol reports success or failure through TheStatus, which becomes the
                // return value. Trace: Go(A) while unbound requests A; Go(A) again returns OK with
                // no call; Go(B) then releases A and requests B.
                mPort = PortManager.ForProtocol(TheProtocol, out TheStatus);
            }

            return TheStatus;
        }

        public Protocol TheProtocol
        {
            // Null while unbound, which lets callers check whether Go has succeeded.
            get { return (null != mPort ? mPort.PortProtocol : null); }
        }

        public void Stop()
        {
            ReleasePort();
        }

        /// <summary>
        /// Asks the port's queue to cancel file transfers belonging to this user; does nothing
        /// while unbound.
        /// </summary>
        public void CancelTransfer()
        {
            if (null != mPort)
            {
                mPort.Queue.CancelFileTransfer(this);
            }
        }

        /// <summary>
        /// Shared path for every send. OK only means the request was added to the queue; the
        /// device's answer comes later through HandleMessageQueueResponse.
        /// </summary>
        private T_STATUS Transmit(MessageQueueRequest Request)
        {
            if (null == mPort)
            {
                return T_STATUS.FAILED_NOT_REGISTERED;
            }

            // The MessageQueueRequest carries this object, so the queue knows which handler to
            // call back.
            mPort.Queue.AddMessage(Request);
            return T_STATUS.OK;
        }

        #region ICommsUser Members 

        /// <summary>
        /// Like the other send methods below, this wraps the request with the target address and
        /// this user as reply target, then hands it to Transmit.
        /// </summary>
        public T_STATUS Identify(CommsAddress Address, ECMPIdentifyRequest Request)
        {
            return Transmit(new MessageQueueRequest(Address, Request, this));
        }

        public T_STATUS Compound(CommsAddress Address, ECMPCompoundRequest Request)
        {
            return Transmit(new MessageQueueRequest(Address, Request, this));
        }

        public T_STATUS Info(CommsAddress Address, ECMPInfoRequest Request)
        {
            return Transmit(new MessageQueueRequest(Address, Request, this));
        }

        public T_STATUS Interrogate(CommsAddress Address, ECMPInterrogateRequest Request)
        {
            return Transmit(new MessageQueueRequest(Address, Request, this));
        }

        public T_STATUS Reset(CommsAddress Address, ECMPResetRequest Request)
        {
            return Transmit(new MessageQueueRequest(Address, Request, this));
        }

        public T_STATUS TunnelFrame(CommsAddress Address, TunnelFrameRequest Request)
        {
            return Transmit(new MessageQueueRequest(Address, Request, this));
        }

        public T_STATUS Read(CommsAddress Address, ECMPReadRequest Request)
        {
            return Transmit(new MessageQueueRequest(Address, Request, this));
        }

        public T_STATUS ReadWithType(CommsAddress Address, ECMPReadWithTypeRequest Request)
        {
            return Transmit(new MessageQueueRequest(Address, Request, this));
        }

        public T_STATUS Write(CommsAddress Address, ECMPWriteRequest Request)
        {
            // Transmit fails only when unbound, so the invalidation below runs exactly when the
            // write was actually queued.
            T_STATUS status = Transmit(new MessageQueueRequest(Address, Request, this));

            if (mPort != null)
            {
                // Marks the written parameters as stale on the port as soon as the write is
                // queued, before any response arrives.
                mPort.InvalidateLoopParameters(Address, Request.Parameters);
            }

            return status;
        }

        #endregion

        #region INonBlockingCommsUser Members

        public T_STATUS ObjectInfo(CommsAddress Address, ECMPObjectInfoRequest Request)
        {
            return Transmit(new MessageQueueRequest(Address, Request, this));
        }

        public T_STATUS GetNextObjects(CommsAddress Address, ECMPGetNextObjectsRequest Request)
        {
            return Transmit(new MessageQueueRequest(Address, Request, this));
        }

        public T_STATUS FileDelete(CommsAddress Address, FileDeleteMessageRequest Request)
        {
            return Transmit(new MessageQueueRequest(Address, Request, this));
        }

        public T_STATUS FolderCreate(CommsAddress Address, FolderCreateMessageRequest Request)
        {
            return Transmit(new MessageQueueRequest(Address, Request, this));
        }

        public T_STATUS FileReadBytes(CommsAddress Address, FileReadBytesMessageRequest Request)
        {
            return Transmit(new MessageQueueRequest(Address, Request, this));
        }

        public T_STATUS FileReadDisk(CommsAddress Address, FileReadDiskMessageRequest Request)
        {
            return Transmit(new MessageQueueRequest(Address, Request, this));
        }

        public T_STATUS FileWriteBytes(CommsAddress Address, FileWriteBytesMessageRequest Request)
        {
            return Transmit(new MessageQueueRequest(Address, Request, this));
        }

        public T_STATUS FileWriteDisk(CommsAddress Address, FileWriteDiskMessageRequest Request)
        {
            return Transmit(new MessageQueueRequest(Address, Request, this));
        }

        public T_STATUS FileIsWriteOnly(CommsAddress address, FileIsWriteOnlyCheckMessageRequest request)
        {
            return Transmit(new MessageQueueRequest(address, request, this));
        }

        public T_STATUS FileList(CommsAddress Address, FileListRequest Request)
        {
            return Transmit(new MessageQueueRequest(Address, Request, this));
        }

        public T_STATUS GetSyncInfo(CommsAddress address, ECMPSyncInfoRequest request)
        {
            return Transmit(new MessageQueueRequest(address, request, this));
        }

        public T_STATUS CyclicLink(CommsAddress address, ECMPCyclicLinkRequestBase request)
        {
            // Changes the caller's request object itself. Passing the same request to CyclicLink2
            // later resets the flag to false.
            request.UseLegacyCommand = true;
            return Transmit(new MessageQueueRequest(address, request, this));
        }

        public T_STATUS CyclicLink2(CommsAddress address, ECMPCyclicLinkRequestBase request)
        {
            // The same as CyclicLink except that UseLegacyCommand is cleared on the caller's
            // request.
            request.UseLegacyCommand = false;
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

        #endregion

        #region IECMPASynchronousMessageHandler Members

        /// <summary>
        /// Called by the queue when a response is ready. TheRequest is not passed on, so
        /// subscribers only see the response data and status, and should use their own bookkeeping
        /// if they need to match replies to requests.
        /// </summary>
        public void HandleMessageQueueResponse(MessageQueueRequest TheRequest, MessageQueueResponse TheResponse)
        {
            // Post hands the callback to the captured context, so the queue's thread returns
            // without waiting for subscribers.
            this._operation.Post(state =>
            {
                // Copied to a local so that an unsubscribe between the null check and the call
                // cannot cause a null invocation.
                var responseHandler = this.Response;
                if (responseHandler != null)
                {
                    responseHandler(this, TheResponse.Response, TheResponse.Status);
                }
            }, null);
        }

        /// <summary>
        /// Forwards progress reports from the queue for file transfers; the values are captured by
        /// the lambda and sent through the same context as responses.
        /// </summary>
        public void HandleFileTransferProgressUpdate(string targetFileName, int fileSize, int bytesTransferred, TimeSpan elapsedTime)
        {
            this._operation.Post(state =>
            {
                // The event arguments are only built when someone is subscribed.
                if (this.FileTransferProgressChanged != null)
                {
                    var e = new FileTransferProgressChangedEventArgs(targetFileName, fileSize, bytesTransferred, elapsedTime);
                    this.FileTransferProgressChanged(this, e);
                }
            }, null);
        }

        #endregion

        #region IDisposable Members

        /// <summary>
        /// Same as Stop: the port is released and the object can be bound again later with Go.
        /// </summary>
        public void Dispose()
        {
            this.Stop();
        }

        #endregion
    }

    public class BaudRate
    {
        /// <summary>
        /// The enum values are protocol codes, not the speeds themselves; use ToInt or ToString to
        /// get the rate.
        /// </summary>
        public enum T_BAUD_RATE
        {
            BAUD_115200 = 5,
            BAUD_57600 = 6,
            BAUD_38400 = 7,
            BAUD_19200 = 8,
        }
        /// <summary>
        /// Needs an exact text match. Anything else, such as "9600", " 115200" or null, falls back
        /// to BAUD_19200.
        /// </summary>
        public static T_BAUD_RATE Convert(string str)
        {
            if (str == "115200")
            {
                return T_BAUD_RATE.BAUD_115200;
            }
            else if (str == "57600")
            {
                return T_BAUD_RATE.BAUD_57600;
            }
            else if (str == "38400")
            {
                return T_BAUD_RATE.BAUD_38400;
            }
            return T_BAUD_RATE.BAUD_19200;
        }
        /// <summary>
        /// Needs an exact numeric match. Any other rate, for example 9600, falls back to
        /// BAUD_19200.
        /// </summary>
        public static T_BAUD_RATE Convert(int rate)
        {
            if (rate == 115200)
            {
                return T_BAUD_RATE.BAUD_115200;
            }
            else if (rate == 57600)
            {
                return T_BAUD_RATE.BAUD_57600;
            }
            else if (rate == 38400)
            {
                return T_BAUD_RATE.BAUD_38400;
            }
            return T_BAUD_RATE.BAUD_19200;
        }
        /// <summary>
        /// Any value other than the three checked, including an undefined cast value, gives
        /// "19200".
        /// </summary>
        public static string ToString(T_BAUD_RATE baudrate)
        {
            if (baudrate == T_BAUD_RATE.BAUD_115200)
            {
                return "115200";
            }
            else if (baudrate == T_BAUD_RATE.BAUD_57600)
            {
                return "57600";
            }
            else if (baudrate == T_BAUD_RATE.BAUD_38400)
            {
                return "38400";
            }
            else
            {
                return "19200";
            }
        }
        /// <summary>
        /// Same fallback as ToString: unrecognised values give 19200.
        /// </summary>
        public static int ToInt(T_BAUD_RATE baudrate)
        {
            if (baudrate == T_BAUD_RATE.BAUD_115200)
            {
                return 115200;
            }
            else if (baudrate == T_BAUD_RATE.BAUD_57600)
            {
                return 57600;
            }
            else if (baudrate == T_BAUD_RATE.BAUD_38400)
            {
                return 38400;
            }
            else
            {
                return 19200;
            }
        }
    }

    #region generic framework

    /// <summary>
    /// Every method takes a ref cursor From and advances it by the number of bytes read or written,
    /// so calls can be chained to walk through a frame field by field. None of them check bounds,
    /// so an index past the frame's end throws IndexOutOfRangeException.
    /// </summary>
    internal sealed class ByteManipulators
    {
        #region INT8 methods
        /// <summary>
        /// Sign-extends through sbyte, for example 0xFF gives -1 and 0x7F gives 127.
        /// </summary>
        public static void FromBigEndianBytesINT8(byte[] Frame, ref int From, out int Value)
        {
            sbyte temp = (sbyte)Frame[From];
            From += 1;                                                  //need to know first byte read here so don't use ++ operator
            Value = temp;
        }
        #endregion
        #region INT16 methods
        /// <summary>
        /// Casting the shifted high byte to short puts it in the sign bit. Trace with 0xFF 0xFE:
        /// (short)0xFF00 is -256, adding 0xFE gives -2.
        /// </summary>
        public static void FromBigEndianBytesINT16(byte[] Frame, ref int From, out int Value)
        {
            short temp = (short)(Frame[From] << 8);                     //Convert Big-Endian bytes to a INT16
            From += 1;
            temp = (short)(temp + Frame[From]);
            From += 1;
            Value = temp;
        }
        /// <summary>
        /// Writes only the low 16 bits. 70000 (0x11170) is written as 0x11 0x70.
        /// </summary>
        public static void ToBigEndianBytesINT16(byte[] Frame, ref int From, int Value)
        {
            Frame[From] = (byte)((Value >> 8) & 0xFF);
            From += 1;
            Frame[From] = (byte)(Value & 0xFF);
            From += 1;
        }
        #endregion
        #region UINT16 methods
        /// <summary>
        /// Unsigned version: 0x12 0x34 gives 0x1234, which is 4660.
        /// </summary>
        public static void FromBigEndianBytesUINT16(byte[] Frame, ref int From, out ushort Value)
        {
            ushort temp = (ushort)(Frame[From] << 8);                    //Convert Big-Endian bytes to a UINT16
            From += 1;
            temp = (ushort)(temp + Frame[From]);
            From += 1;
            Value = temp;
        }
        public static void ToBigEndianBytesUINT16(byte[] Frame, ref int From, ushort Value)
        {
            Frame[From] = (byte)((Value >> 8) & 0xFF);
            From += 1;
            Frame[From] = (byte)(Value & 0xFF);
            From += 1;
        }
        #endregion
        #region INT32 methods
        /// <summary>
        /// The parts do not overlap, so += acts as OR, and the first byte ends up in the sign bit.
        /// Trace: FF FF FF FE gives -2.
        /// </summary>
        public static void FromBigEndianBytesINT32(byte[] Frame, ref int From, out int Value)
        {
            int temp = Frame[From] << 24;                                //Convert Big-Endian bytes to a INT32
            From += 1;
            temp += Frame[From] << 16;
            From += 1;
            temp += Frame[From] << 8;
            From += 1;
            temp += Frame[From];
            From += 1;
            Value = temp;
        }
        public static void ToBigEndianBytesINT32(byte[] Frame, ref int From, int Value)
        {
            Frame[From] = (byte)((Value >> 24) & 0xFF);
            From += 1;
            Frame[From] = (byte)((Value >> 16) & 0xFF);
            From += 1;
            Frame[From] = (byte)((Value >> 8) & 0xFF);
            From += 1;
            Frame[From] = (byte)(Value & 0xFF);
            From += 1;
        }
        #endregion        
        #region UINT32 methods
        /// <summary>
        /// Each byte is cast to uint before shifting, so the top byte is never treated as a signed
        /// int.
        /// </summary>
        public static void FromBigEndianBytesUINT32(byte[] Frame, ref int From, out uint Value)
        {
            uint temp = (uint)Frame[From] << 24;                                //Convert Big-Endian bytes to a UINT32
            From += 1;
            temp += (uint)Frame[From] << 16;
            From += 1;
            temp += (uint)Frame[From] << 8;
            From += 1;
            temp += Frame[From];
            From += 1;
            Value = temp;
        }
        #endregion
        #region INT64 methods
        /// <summary>
        /// Each byte is widened to ulong before shifting, because an int shift count is masked to 5
        /// bits, which would turn &lt;&lt; 56 into &lt;&lt; 24.
        /// </summary>
        public static void FromBigEndianBytesUINT64(byte[] Frame, ref int From, out ulong Value)
        {
            ulong temp = (ulong)Frame[From] << 56;
            From += 1;
            temp += (ulong)Frame[From] << 48;
            From += 1;
            temp += (ulong)Frame[From] << 40;
            From += 1;
            temp += (ulong)Frame[From] << 32;
            From += 1;
            temp += (ulong)Frame[From] << 24;
            From += 1;
            temp += (ulong)Frame[From] << 16;
            From += 1;
            temp += (ulong)Frame[From] << 8;
            From += 1;
            temp += Frame[From];
            From += 1;
            Value = temp;
        }
        /// <summary>
        /// Same shape as the UINT64 reader; the first byte lands in the sign bit of the long.
        /// </summary>
        public static void FromBigEndianBytesINT64(byte[] Frame, ref int From, out long Value)
        {
            long temp = (long)Frame[From] << 56;
            From += 1;
            temp += (long)Frame[From] << 48;
            From += 1;
            temp += (long)Frame[From] << 40;
            From += 1;
            temp += (long)Frame[From] << 32;
            From += 1;
            temp += (long)Frame[From] << 24;
            From += 1;
            temp += (long)Frame[From] << 16;
            From += 1;
            temp += (long)Frame[From] << 8;
            From += 1;
            temp += Frame[From];
            From += 1;
            Value = temp;
        }
        /// <summary>
        /// Writes four bytes, most significant first.
        /// </summary>
        public static void ToBigEndianBytesUINT32(byte[] Frame, ref int From, uint Value)
        {
            Frame[From] = (byte)((Value >> 24) & 0xFF);
            From += 1;
            Frame[From] = (byte)((Value >> 16) & 0xFF);
            From += 1;
            Frame[From] = (byte)((Value >> 8) & 0xFF);
            From += 1;
            Frame[From] = (byte)(Value & 0xFF);
            From += 1;
        }
        /// <summary>
        /// Writes eight bytes, most significant first.
        /// </summary>
        public static void ToBigEndianBytesUINT64(byte[] Frame, ref int From, ulong Value)
        {
            Frame[From] = (byte)((Value >> 56) & 0xFF);
            From += 1;
            Frame[From] = (byte)((Value >> 48) & 0xFF);
            From += 1;
            Frame[From] = (byte)((Value >> 40) & 0xFF);
            From += 1;
            Frame[From] = (byte)((Value >> 32) & 0xFF);
            From += 1;
            Frame[From] = (byte)((Value >> 24) & 0xFF);
            From += 1;
            Frame[From] = (byte)((Value >> 16) & 0xFF);
            From += 1;
            Frame[From] = (byte)((Value >> 8) & 0xFF);
            From += 1;
            Frame[From] = (byte)(Value & 0xFF);
            From += 1;
        }
        /// <summary>
        /// Same byte order as the UINT64 writer; negative values are written in two's complement.
        /// </summary>
        public static void ToBigEndianBytesINT64(byte[] Frame, ref int From, long Value)
        {
            Frame[From] = (byte)((Value >> 56) & 0xFF);
            From += 1;
            Frame[From] = (byte)((Value >> 48) & 0xFF);
            From += 1;
            Frame[From] = (byte)((Value >> 40) & 0xFF);
            From += 1;
            Frame[From] = (byte)((Value >> 32) & 0xFF);
            From += 1;
            Frame[From] = (byte)((Value >> 24) & 0xFF);
            From += 1;
            Frame[From] = (byte)((Value >> 16) & 0xFF);
            From += 1;
            Frame[From] = (byte)((Value >> 8) & 0xFF);
            From += 1;
            Frame[From] = (byte)(Value & 0xFF);
            From += 1;
        }
        #endregion        
        #region SINGLE methods
        /// <summary>
        /// The bytes are copied in wire order, then reversed on little-endian hosts so that
        /// BitConverter reads them in host order.
        /// </summary>
        public static void FromBigEndianBytesSINGLE(byte[] Frame, ref int From, out float Value)
        {
            byte[] Bytes = new byte[4];

            for (int i = 0; i < 4; i++)                             //Copy out the four bytes
            {
                Bytes[i] = Frame[From];
                From += 1;
            }

            if (BitConverter.IsLittleEndian)
            {
                Array.Reverse(Bytes);
            }
            Value = BitConverter.ToSingle(Bytes, 0);
        }

        /// <summary>
        /// Writes the IEEE 754 bits most significant byte first; for example 1.0f becomes 3F 80 00
        /// 00.
        /// </summary>
        public static void ToBigEndianBytesSINGLE(byte[] Frame, ref int From, float Value)
        {
            byte[] Bytes = BitConverter.GetBytes(Value);
            if (BitConverter.IsLittleEndian)
            {
                Array.Reverse(Bytes);
            }

            foreach (byte Byte in Bytes)
            {                                 //Copy out the four bytes
                Frame[From] = Byte;
                From += 1;
            }
        }
        #endregion
        #region DOUBLE methods
        /// <summary>
        /// Double version of the SINGLE reader: eight bytes, reversed on little-endian hosts.
        /// </summary>
        public static void FromBigEndianBytesDOUBLE(byte[] Frame, ref int From, out double Value)
        {
            byte[] Bytes = new byte[8];

            for (int i = 0; i < 8; i++)                             //Copy out the eight bytes
            {
                Bytes[i] = Frame[From];
                From += 1;
            }

            if (BitConverter.IsLittleEndian)
            {
                Array.Reverse(Bytes);
            }
            Value = BitConverter.ToDouble(Bytes, 0);
        }

        /// <summary>
        /// Writes the eight IEEE 754 bytes most significant first.
        /// </summary>
        public static void ToBigEndianBytesDOUBLE(byte[] Frame, ref int From, double Value)
        {
            byte[] Bytes = BitConverter.GetBytes(Value);
            if (BitConverter.IsLittleEndian)
            {
                Array.Reverse(Bytes);
            }

            foreach (byte Byte in Bytes)
            {                                 //Copy out the eight bytes
                Frame[From] = Byte;
                From += 1;
            }
        }
        #endregion
        #region STRING methods
        /// <summary>
        /// Layout: a 2-byte big-endian length, then that many bytes decoded as UTF-8, stopping at
        /// the first zero byte. The cursor always skips the full declared length. Trace: length 5
        /// followed by 41 42 00 00 00 gives "AB" and moves the cursor 7 bytes.
        /// </summary>
        public static void FromBigEndianBytesSTRING(byte[] frame, ref int from, out string value)
        {
            ushort pending;
            FromBigEndianBytesUINT16(frame, ref from, out pending);
            value = string.Empty;
            // A zero length gives an empty string and moves the cursor only past the length
            // prefix.
            if (pending > 0)
            {
                int start = from;
                int end = start + pending;

                for (int i = start; i < end; ++i)
                {
                    if (frame[i] == 0)
                    {
                        end = i;
                        break;
                    }
                }

                from += pending;
                // start equals end when the first content byte is zero, so the value stays empty.
                if (start != end)
                {
                    var converter = new UTF8Encoding();
                    value = converter.GetString(frame, start, end - start);
                }
            }
        }

        /// <summary>
        /// The prefix is the char count, and each char is written as its low 8 bits. For example
        /// "AB" becomes 00 02 41 42.
        /// </summary>
        public static void ToBigEndianBytesSTRING(byte[] Frame, ref int From, string Value)
        {
            ToBigEndianBytesUINT16(Frame, ref From, (ushort)Value.Length);
            foreach (char Char in Value)
            {
                Frame[From] = (byte)Char;
                From += 1;
            }
        }
        #endregion
        #region Swap Endianness methods
        /// <summary>
        /// Exchanges the two bytes: 0x1234 becomes 0x3412.
        /// </summary>
        public static short SwapByteOrder(short value)
        {
            return (short)(((value & 0x000000ff) << 8) |
                            ((value >> 8) & 0x000000ff));
        }
        public static ushort SwapByteOrder(ushort value)
        {
            return (ushort)(((value & 0x000000ff) << 8) |
                            ((value >> 8) & 0x000000ff));
        }
        /// <summary>
        /// Swaps the bytes inside each 16-bit half and also exchanges the halves, fully reversing
        /// the order: 0x11223344 becomes 0x44332211.
        /// </summary>
        public static int SwapByteOrder(int value)
        {
            return ((SwapByteOrder((short)(value)) & 0xffff) << 16) |
                        (SwapByteOrder((short)(value >> 16)) & 0xffff);
        }
        /// <summary>
        /// Unsigned version of the same full reversal.
        /// </summary>
        public static uint SwapByteOrder(uint value)
        {
            uint lowerhalf = SwapByteOrder((ushort)(value & 0xffff));
            uint upperhalf = SwapByteOrder((ushort)((value >> 16) & 0xffff));
            return (lowerhalf << 16) | upperhalf;
        }
        /// <summary>
        /// Built from the int swap in the same way: 0x1122334455667788 becomes 0x8877665544332211.
        /// </summary>
        public static long SwapByteOrder(long value)
        {
            return ((SwapByteOrder((int)(value)) & 0xffffffffL) << 32) |
                        (SwapByteOrder((int)(value >> 32)) & 0xffffffffL);
        }
        /// <summary>
        /// Unsigned 64-bit version of the full byte reversal.
        /// </summary>
        public static ulong SwapByteOrder(ulong value)
        {
            ulong lowerhalf = SwapByteOrder((uint)(value & 0xffffffff));
            ulong upperhalf = SwapByteOrder((uint)((value >> 32) & 0xffffffff));
            return (lowerhalf << 32) | upperhalf;
        }
        #endregion
        #region Time64 methods
        /// <summary>
        /// Packs seconds and nanoseconds into one 64-bit value by byte-swapping each and placing
        /// the two 4-byte groups side by side in host byte order.
        /// </summary>
        public static UInt64 ToTime64(UInt32 seconds, UInt32 nanoSeconds)
        {
            //Internally time64 value is defined to be an unsigned 64 bit type 
            //composed of 32 bit seconds spanning upper 4 bytes and 32 bit 
            //nanoseconds in the lower 4 bytes. 
            //nanoseconds valid range [0,999999999]
            //- Seconds are in *Big endian format
            //- nanoSeconds are in *Little endian format.

            //change  seconds from  LSB in low byte to LSB in high byte.  
            //Change nanosecond from LSB in high byte to LSB in low byte.

            UInt32 s = (UInt32)SwapByteOrder((int)seconds);
            UInt32 ns = (UInt32)SwapByteOrder((int)nanoSeconds);

            //combine back into time64 value
            List<byte> bytes = new List<byte>();
            // Trace on a little-endian host: seconds 1 and nanoSeconds 2 become bytes 00 00 00 01
            // 00 00 00 02, which ToUInt64 reads as 0x0200000001000000.
            bytes.AddRange(BitConverter.GetBytes(s));
            bytes.AddRange(BitConverter.GetBytes(ns));
            return BitConverter.ToUInt64(bytes.ToArray(), 0);
        }
        /// <summary>
        /// Undoes ToTime64 step by step with the same BitConverter byte order, so a value packed
        /// and then unpacked on the same host returns the original seconds and nanoseconds.
        /// </summary>
        public static void FromTime64(UInt64 time64, out UInt32 seconds, out UInt32 nanoSeconds)
        {
            List<byte> bytes = new List<byte>();
            bytes.AddRange(BitConverter.GetBytes(time64));

            // Bytes 0 to 3 hold the seconds group and bytes 4 to 7 the nanoseconds group, matching
            // the order ToTime64 added them.
            UInt32 s = BitConverter.ToUInt32(bytes.ToArray(), 0);
            UInt32 ns = BitConverter.ToUInt32(bytes.ToArray(), 4);

            //change  seconds from  LSB in low byte to LSB in high byte.  
            //Change nanosecond from LSB in high byte to LSB in low byte.

            seconds = (UInt32)SwapByteOrder((int)s);
            nanoSeconds = (UInt32)SwapByteOrder((int)ns);
        }
        #endregion
    }

    /// <summary>
    /// The constructors are internal, so only code in this assembly creates these. The
    /// parameterless one leaves Options at its default and TargetFileName empty rather than null.
    /// </summary>
    public class FileWriteRequestBase : ECMPUserRequest, ITargetFileAction
    {
        internal FileWriteRequestBase()
        {
            TargetFileName = string.Empty;
        }

        internal FileWriteRequestBase(string targetFilename, FileWriteOptions options)
        {
            this.TargetFileName = targetFilename;
            this.Options = options;
        }

        #region ITargetFileAction Members

        public string TargetFileName { get; set; }

        public FileWriteOptions Options { get; set; }

        #endregion
    }

    /// <summary>
    /// TimeStamp has an internal setter, so only code inside the assembly stamps responses.
    /// </summary>
    public abstract class ECMPUserResponse
    {
        public DateTime TimeStamp { get; internal set; }
        protected ECMPUserResponse()
        {
        }
    }

    /// <summary>
    /// Generic over the request type so that a response can refer back to the request that produced
    /// it.
    /// </summary>
    public class FileWriteResponseBase<TRequest> : ECMPUserResponse, ITargetFileAction
    {
        #region ITargetFileAction Members

        internal FileWriteResponseBase()
        {
            this.TargetFileName = string.Empty;
            // Starts as FAIL_CRC, so a response whose status is never filled in reports failure
            // instead of success.
            this.Status = T_FILE_STATUS.FAIL_CRC;
        }

        public String TargetFileName { get; set; }
        public T_FILE_STATUS Status { get; set; }        

        #endregion

        /// <summary>
        /// Typed link back to the originating request, set after construction.
        /// </summary>
        public TRequest Request { get; set;}

        /// <summary>
        /// Time spent on the operation, set after construction.
        /// </summary>
        public TimeSpan TimeTaken{get;set;}
    }

    #endregion    
}

namespace FenveZa.CommsServer.Internal
{
    #region generic framework

    /// <summary>
    /// Builds a frame from named byte chunks. Length, GetOffset and Bytes all walk the dictionary
    /// in its enumeration order, so an offset from GetOffset matches that chunk's position in
    /// Bytes.
    /// </summary>
    internal class ByteArrayMerger : Dictionary<string, byte[]>
    {
        /// <summary>
        /// Suffix for generated keys, giving "__NONAME0", "__NONAME1", and so on.
        /// </summary>
        private int mUniqueNum = 0;
        /// <summary>
        /// Computed on every read by summing all chunk lengths; nothing is cached.
        /// </summary>
        public int Length
        {
            get
            {
                int L = 0;
                foreach (byte[] Arr in Values)
                {
                    L += Arr.Length;
                }
                return L;
            }
        }
        /// <summary>
        /// Adds an unnamed chunk. If that key already exists, Dictionary.Add throws
        /// ArgumentException.
        /// </summary>
        public void Add(byte[] buffer)
        {
            Add("__NONAME" + mUniqueNum, buffer);
            mUniqueNum++;
        }
        /// <summary>
        /// Returns -1 for an unknown name; otherwise the total length of the chunks before it. With
        /// chunks A(4), B(2), C(3), GetOffset("C") is 6.
        /// </summary>
        public int GetOffset(string name)
        {
            if (!ContainsKey(name))
            {
                return -1;
            }
            int L = 0;
            foreach (KeyValuePair<string, byte[]> entry in this)
            {
                if (entry.Key == name)
                { break; }
                L += entry.Value.Length;
            }
            return L;
        }
        /// <summary>
        /// Allocates and fills a new array on every access, copying each chunk one after another.
        /// </summary>
        public byte[] Bytes
        {
            get
            {
                int L = 0;
                byte[] Result = new byte[this.Length];
                foreach (byte[] Arr in Values)
                {
                    System.Buffer.BlockCopy(Arr, 0, Result, L, Arr.Length);
                    L += Arr.Length;
                }
                return Result;
            }
        }
        public byte[] AddPadding(int boundarySize)
        {
            // Number of zero bytes needed to reach the next multiple of boundarySize. Length 10
            // with boundary 4 gives (4-2)%4 = 2; Length 8 gives (4-0)%4 = 0. A boundary of 0 or
            // less gives 0.
            int requiredPadding = boundarySize > 0 ? (boundarySize - (this.Length % boundarySize)) % boundarySize : 0;
            byte[] padding = null;
            if (requiredPadding > 0)
            {
                padding = new byte[requiredPadding];
                this.Add(padding);
            }
            // Returns the added padding array, or null when no padding was needed.
            return padding;
        }
        /// <summary>
        /// Replaces an existing chunk. A length mismatch or a missing key is reported through
        /// Trace.Assert, and a missing key is never added.
        /// </summary>
        public void Set(string key, byte[] buffer)
        {
            if (ContainsKey(key))
            {
                Trace.Assert(this[key].Length == buffer.Length, 
                    "Length of buffer does not equal existing buffer.");
                this[key] = buffer;
                return;
            }
            Trace.Assert(false, "Key " + key + " does not exist.");
        }
        /// <summary>
        /// Returns a new array holding b1 followed by b2; neither input is changed.
        /// </summary>
        public static byte[] Merge(byte[] b1, byte[] b2)
        {
            byte[] Result = new byte[b1.Length + b2.Length];
            System.Buffer.BlockCopy(b1, 0, Result, 0, b1.Length);
            System.Buffer.BlockCopy(b2, 0, Result, b1.Length, b2.Length);
            return Result;
        }
    }

    /// <summary>
    /// Big-endian encoders like those in ByteManipulators, but they return new arrays or write at a
    /// fixed offset instead of moving a cursor.
    /// </summary>
    internal static class ByteConverter
    {
        public static byte[] GetBytes()
        {
            return new byte[0];
        }
        /// <summary>
        /// Keeps only the char's low 8 bits.
        /// </summary>
        public static byte[] GetBytes(char val)
        {
            return new byte[] { (byte)val };
        }
        public static byte[] GetBytes(ushort val)
        {
            return new byte[]{(byte)((val >> 8) & 0xFF), 
                        (byte)(val & 0xFF)};
        }
        /// <summary>
        /// Most significant byte first: 0x01020304 becomes 01 02 03 04.
        /// </summary>
        public static byte[] GetBytes(uint val)
        {
            return new byte[]{(byte)((val >> 24) & 0xFF), 
                        (byte)((val >> 16) & 0xFF), 
                        (byte)((val >> 8) & 0xFF), 
                        (byte)(val & 0xFF)};
        }
        /// <summary>
        /// Reinterprets the bits as uint, so -1 becomes FF FF FF FF.
        /// </summary>
        public static byte[] GetBytes(int val)
        {
            return GetBytes((uint)val);
        }
        /// <summary>
        /// Writes two bytes starting at offset; the caller must leave room in the array.
        /// </summary>
        public static void GetBytes(ushort val, byte[] by, int offset)
        {
            by[offset] = (byte)((val >> 8) & 0xFF);
            by[offset + 1] = (byte)(val & 0xFF);
        }
        public static void GetBytes(uint val, byte[] by, int offset)
        {
            by[offset] = (byte)((val >> 24) & 0xFF);
            by[offset + 1] = (byte)((val >> 16) & 0xFF);
            by[offset + 2] = (byte)((val >> 8) & 0xFF);
            by[offset + 3] = (byte)(val & 0xFF);
        }
        public static void GetBytes(int val, byte[] by, int offset)
        {
            GetBytes((uint)val, by, offset);
        }
        /// <summary>
        /// Two bytes per element, in order: {0x0102, 0x0304} becomes 01 02 03 04.
        /// </summary>
        public static byte[] GetBytes(ushort[] data)
        {
            byte[] by = new byte[data.Length * 2];
            for (int i = 0, k = 0; i < data.Length; i++)
            {
                by[k++] = (byte)((data[i] >> 8) & 0xFF);
                by[k++] = (byte)((data[i]) & 0xFF);
            }
            return by;
        }
        /// <summary>
        /// Four bytes per element, each most significant first.
        /// </summary>
        public static byte[] GetBytes(uint[] data)
        {
            byte[] by = new byte[data.Length * 4];
            for (int i = 0, k = 0; i < data.Length; i++)
            {
                by[k++] = (byte)((data[i] >> 24) & 0xFF);
                by[k++] = (byte)((data[i] >> 16) & 0xFF);
                by[k++] = (byte)((data[i] >> 8) & 0xFF);
                by[k++] = (byte)((data[i]) & 0xFF);
            }
            return by;
        }
        public static byte[] GetBytes(byte[] data, int start, int length)
        {
            byte[] result = null;
            // Returns null when fewer than length bytes remain after start. With 10 bytes, start 8
            // and length 3, only 2 remain, so the result is null.
            if ((data.Length - start) >= length)
            {
                result = new byte[length];
                for (int i = start, k = 0; k < length; ++k)
                {
                    result[k] = data[i++];
                }
            }
            return result;
        }
        /// <summary>
        /// Gives a fixed-size ASCII field, truncated or zero-padded: "ABC" with length 5 becomes 41
        /// 42 43 00 00. Null or empty gives all zeros, and Encoding.ASCII replaces non-ASCII chars
        /// with '?'.
        /// </summary>
        public static byte[] GetBytes(string s, int requiredLength)
        {
            byte[] result = new byte[requiredLength];
            if (!string.IsNullOrEmpty(s))
            {
                byte[] sourceBytes = System.Text.Encoding.ASCII.GetBytes(s);
                Array.Copy(sourceBytes, result, 
                    sourceBytes.Length < requiredLength ? sourceBytes.Length : requiredLength);
            }
            return result;
        }

        /// <summary>
        /// Formats the two bytes as hex with a trailing ", ", for example 0x1234 gives "0x12,0x34,
        /// ", so successive calls can be joined into a byte list.
        /// </summary>
        public static string GetHexString(ushort val)
        {
            return string.Format("0x{0:X2},0x{1:X2}, ",
                    ((val >> 8) & 0xFF),
                    (val & 0xFF));
        }
        /// <summary>
        /// Four-byte version of the same format, most significant byte first.
        /// </summary>
        public static string GetHexString(uint val)
        {
            return string.Format("0x{0:X2},0x{1:X2},0x{2:X2},0x{3:X2}, ",
                                    ((val >> 24) & 0xFF),
                        ((val >> 16) & 0xFF),
                        ((val >> 8) & 0xFF),
                        (val & 0xFF));
        }
    }

    #endregion    
}
