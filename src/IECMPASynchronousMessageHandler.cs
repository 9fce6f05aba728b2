namespace FenveZa.CommsServer
{
    using System;

    /// <summary>
    /// Asynchronous methods available to Non Blocking Comms Users.
    /// </summary>
    public interface IECMPASynchronousMessageHandler : INonBlockingCommsUser
    {
        /// <summary>
        /// Raised for queued requests; FileTransferProgressChanged reports the progress of file
        /// transfers while they run.
        /// </summary>
        event ASynchronousCommsUser.ResponseHandler Response;
        event EventHandler<FileTransferProgressChangedEventArgs> FileTransferProgressChanged;
    }
}
