using System;

namespace FenveZa.CommsServer
{
    /// <summary>
    /// Asks a device for the run state of its user program. The request has no fields.
    /// </summary>
    public class ECMPProgramStatusRequest : ECMPUserRequest
    {
        public ECMPProgramStatusRequest()
        {
        }
    }

    /// <summary>
    /// The decoder creates this with a null Request.
    /// </summary>
    public class ECMPProgramStatusResponse : ECMPUserResponse
    {
        public ECMPProgramStatusRequest Request { get; internal set; }
        public RuntimeStatus RuntimeStatus { get; internal set; }

        public ECMPProgramStatusResponse(ECMPProgramStatusRequest TheRequest)
        {
            Request = TheRequest;
        }
    }

    /// <summary>
    /// Stops, starts or resets the user program on a device.
    /// </summary>
    public class ECMPProgramControlRequest : ECMPUserRequest
    {
        public ProgramControl Control { get; set; }

        /// <summary>
        /// A request built without arguments asks for a stop.
        /// </summary>
        public ECMPProgramControlRequest()
        {
            this.Control = ProgramControl.Stop;
        }

        public ECMPProgramControlRequest(ProgramControl control)
        {
            this.Control = control;
        }
    }

    /// <summary>
    /// The decoder creates this with a null Request.
    /// </summary>
    public class ECMPProgramControlResponse : ECMPUserResponse
    {
        public ECMPProgramControlRequest Request { get; internal set; }
        public ProgramControl Control { get; internal set; }
        public ProgramControlResponse Status { get; internal set; }

        public ECMPProgramControlResponse(ECMPProgramControlRequest TheRequest)
        {
            Request = TheRequest;
        }
    }

    /// <summary>
    /// The program status request carries no payload.
    /// </summary>
    internal class ECMPProgramStatusMessageRequest : ECMPMessageRequestBase
    {
        public ECMPProgramStatusRequest Request { get; set; }

        public ECMPProgramStatusMessageRequest()
        {
            Request = new ECMPProgramStatusRequest();
        }

        internal override byte[] ToBytes()
        {
            return new byte[0];
        }

        public override T_MESSAGE_ID MessageID()
        {
            return T_MESSAGE_ID.REQ_PROGRAM_STATUS;
        }
    }

    internal class ECMPProgramStatusMessageResponse : ECMPMessageResponseBase
    {
        public ECMPProgramStatusResponse Response { get; set; }

        public ECMPProgramStatusMessageResponse()
        {
            Response = new ECMPProgramStatusResponse(null);
        }

        /// <summary>
        /// Reply body is the four-byte runtime status: error id (16 bits), task error id, program
        /// status.
        /// </summary>
        public static ECMPProgramStatusMessageResponse CreateFrom(byte[] Frame, int From)
        {
            byte[] RawStatus = new byte[4];
            Array.Copy(Frame, From, RawStatus, 0, 4);

            ECMPProgramStatusMessageResponse TheResponse = new ECMPProgramStatusMessageResponse();
            TheResponse.Response.RuntimeStatus = RuntimeStatus.Parse(RawStatus);

            return TheResponse;
        }
    }

    /// <summary>
    /// The program control payload is the single control byte.
    /// </summary>
    internal class ECMPProgramControlMessageRequest : ECMPMessageRequestBase
    {
        public ECMPProgramControlRequest Request { get; set; }

        public ECMPProgramControlMessageRequest()
        {
            Request = new ECMPProgramControlRequest();
        }

        internal override byte[] ToBytes()
        {
            return new byte[1] { (byte)Request.Control };
        }

        public override T_MESSAGE_ID MessageID()
        {
            return T_MESSAGE_ID.REQ_PROGRAM_CONTROL;
        }
    }

    internal class ECMPProgramControlMessageResponse : ECMPMessageResponseBase
    {
        public ECMPProgramControlResponse Response { get; set; }

        public ECMPProgramControlMessageResponse()
        {
            Response = new ECMPProgramControlResponse(null);
        }

        /// <summary>
        /// Reply body is the control byte echoed, then a signed status byte.
        /// </summary>
        public static ECMPProgramControlMessageResponse CreateFrom(byte[] Frame, int From)
        {
            ECMPProgramControlMessageResponse TheResponse = new ECMPProgramControlMessageResponse();

            TheResponse.Response.Control = (ProgramControl)Frame[From];
            // Signed cast so the -1 error status is kept.
            TheResponse.Response.Status = (ProgramControlResponse)(sbyte)Frame[From + 1];

            return TheResponse;
        }
    }
}
