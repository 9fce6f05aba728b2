namespace FenveZa.CommsServer
{
    /// <summary>
    /// Comms Server User Level Interface methods
    /// </summary>
    public interface ICommsUser
    {
        /// <summary>
        /// Limit on outgoing request size; a request longer than this is what
        /// FAILED_REQUEST_TOO_LONG in T_STATUS reports.
        /// </summary>
        int MaxTransmitBufferSizeBytes { get; set; }
        Protocol TheProtocol { get; }

        /// <summary>
        /// Returns a T_STATUS rather than throwing, so callers must check for the FAILED and
        /// registration codes.
        /// </summary>
        T_STATUS Go(Protocol TheProtocol);
        void Stop();
    }
}
