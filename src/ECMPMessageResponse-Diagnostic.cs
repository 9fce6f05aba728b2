/*
 * Wraps diagnostic messages: the request hands serialisation to its ECMPDiagnosticRequest and
 * reports REQ_DIAGNOSTIC_MESSAGE_ID, while a reply is parsed wholly by
 * ECMPDiagnosticResponse.CreateFrom from the given index.
 */
using System;
using FenveZa.CommsServer.Internal;

namespace FenveZa.CommsServer
{
    internal class ECMPDiagnosticMessageRequest : ECMPMessageRequestBase
    {
        public ECMPDiagnosticRequest Request { get; set; }
        internal override byte[] ToBytes()
        {
            return Request.ToBytes();
        }

        public override T_MESSAGE_ID MessageID()
        {
            return T_MESSAGE_ID.REQ_DIAGNOSTIC_MESSAGE_ID;
        }
    }

    internal class ECMPDiagnosticMessageResponse : ECMPMessageResponseBase
    {
        public ECMPDiagnosticResponse Response { get; set; }

        public static ECMPDiagnosticMessageResponse CreateFrom(Byte[] frame, Int32 from)
        {
            ECMPDiagnosticMessageResponse result = new ECMPDiagnosticMessageResponse();

            // The advanced index is discarded; only the parsed response is kept.
            result.Response = ECMPDiagnosticResponse.CreateFrom(frame, ref from);

            return result;
        }
    }

}
