/*
 * Callback contract for a receiver of message queue results. One method is handed each request
 * together with its response. The other receives file transfer progress as the target file name,
 * total size, bytes transferred so far and elapsed time.
 */
namespace FenveZa.CommsServer
{
    using System;

    public interface InterfaceMessageQueueResponseNotification
    {
        void HandleMessageQueueResponse(         MessageQueueRequest         TheRequest, 
                                                 MessageQueueResponse        TheResponse );

        void HandleFileTransferProgressUpdate(   string                      targetFileName,
                                                 int                         fileSize,
                                                 int                         bytesTransferred,
                                                 TimeSpan                    elapsedTime );
    }
}
