using System;

namespace FenveZa.CommsServer
{
    /// <summary>
    /// This gets used by an event handler for the FileTransferProgressChanged event within an Ecmp class, such as <see cref="ECMPUserRequest"/> so that file 
    /// read/ write progress can be monitored.
    /// </summary>
    public class FileTransferProgressChangedEventArgs : EventArgs
    {
        /// <summary>
        /// Size of the active file transfer.
        /// </summary>
        public int FileSize { get; protected set; }

        /// <summary>
        /// Number of bytes transferred so far.
        /// </summary>
        public int BytesTransferred { get; protected set; }

        /// <summary>
        /// File name on target device.
        /// </summary>
        public string TargetFileName { get; protected set; }

        /// <summary>
        /// Progress percentage of the active file transfer.
        /// </summary>
        public int ProgressPercentage { get; protected set; }

        /// <summary>
        /// Represents with a timespan the elapsed time since the last block of data was received.
        /// </summary>
        public TimeSpan ElapsedTime { get; protected set; }

        /// <summary>
        /// Creates a new <see cref="FileTransferProgressChangedEventArgs"/> object
        /// </summary>
        /// <param name="targetFileName">File name on target drive.</param>
        /// <param name="fileSize">The size of the current operation.</param>
        /// <param name="bytesTransferred">How many bytes have been sent/received so far.</param>
        /// <param name="elapsedTime">How long the file transfer has been active.</param>
        public FileTransferProgressChangedEventArgs(string targetFileName, int fileSize, int bytesTransferred, TimeSpan elapsedTime)
        {
            TargetFileName = targetFileName;
            FileSize = fileSize;
            BytesTransferred = bytesTransferred;

            // A file size of zero or less counts as 100% complete, which also avoids dividing by
            // zero.
            int progressPercentage = 100;
            if (fileSize > 0)
            {
                // integer divide is fine as percentage value does not need to be exact.
                progressPercentage = (int)((bytesTransferred * 100L) / fileSize);
            }

            // clamp progress percentage within 0 <-> 100
            progressPercentage = progressPercentage < 0 ? 0 : progressPercentage > 100 ? 100 : progressPercentage;

            // Example: 512 of 2048 bytes gives 25. More bytes than fileSize clamps to 100. The
            // multiply by 100 is done in 64 bits, so large files do not overflow it.
            ProgressPercentage = progressPercentage;
            ElapsedTime = elapsedTime;
        }
    }
}
