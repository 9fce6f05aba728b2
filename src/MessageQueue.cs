/*
 * Runs one background worker that takes queued requests in FIFO order and carries each one out
 * against an ECMP engine as a send-then-wait exchange. Callers queue work through AddMessage, Go
 * and Stop. The worker wakes on the semaphore, drains the list, and for each item either starts or
 * stops the engine or passes it to ProcessRequest, then reports the outcome through the request's
 * notification interface. Engine events arrive in mEngine_ECMPResponse and mEngine_ECMPFail, which
 * post into the shared PortServerCommand; every Transmit here is followed by a GetCommand that
 * waits on it, so this queue has one request in flight at a time. File reads, writes, listings,
 * folder creation, deletion and tunnelling are built from sequences of open, transfer and close
 * messages, with chunk sizes and CRC32 totals worked out here.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;

namespace FenveZa.CommsServer
{
	/// <summary>
	/// Each instance owns one worker thread and at most one engine. The form handler is static and
	/// shared by every instance, and it must be assigned before Go's start message reaches the
	/// worker.
	/// </summary>
	internal sealed class MessageQueue
	{
		/// <summary>
		/// Pending requests in arrival order. The list itself is the lock object for every access,
		/// from caller threads and from the worker.
		/// </summary>
		private List<MessageQueueRequest> mMessages = new List<MessageQueueRequest>();
		/// <summary>
		/// Single-slot hand-off between the engine's event handlers, which call SetCommand, and the
		/// worker, which calls GetCommand after each Transmit.
		/// </summary>
		private PortServerCommand mPortCommand = new PortServerCommand();
		/// <summary>
		/// Released whenever a message is queued so the worker's wait ends early. Errors from
		/// releasing it when it is already free are swallowed.
		/// </summary>
		private SimpleSemaphore mQSemaphore = new SimpleSemaphore();
		private System.ComponentModel.BackgroundWorker mWorker;
		/// <summary>
		/// Static, so assigning FormHandler affects every queue. The worker uses it to register the
		/// engine on start and to remove it on stop.
		/// </summary>
		private static FormCommsHandler mWindow;

		public static FormCommsHandler FormHandler { get { return mWindow; } set { mWindow = value; } }
		/// <summary>
		/// Created anew by each start message and detached by the stop message. Every transmit path
		/// dereferences it, so it is null until a start has been handled.
		/// </summary>
		private ECMPTxRxLayer mEngine;

		/// <summary>
		/// The request the worker is handling. Only the worker writes it, through GetMessage.
		/// CancelFileTransfer reads it from other threads, and progress reporting and buffer sizing
		/// use it to find the comms user.
		/// </summary>
		private MessageQueueRequest _currentRequest;

		/// <summary>
		/// Set by CancelFileTransfer and checked between chunks of a file read or write. Each
		/// transfer clears it just before its chunk loop starts.
		/// </summary>
		private bool _cancelTransfer = false;

		/// <summary>
		/// Starts the worker at once. It keeps polling the empty queue until Go queues a start
		/// message.
		/// </summary>
		public MessageQueue()
		{
			mWorker = new System.ComponentModel.BackgroundWorker();
			mWorker.DoWork += new System.ComponentModel.DoWorkEventHandler(mWorker_DoWork);
			mWorker.RunWorkerAsync();
		}

		/// <summary>
		/// Searches only requests still waiting in the queue, comparing with the == operator. The
		/// request the worker has already dequeued is no longer in the list, so it returns null for
		/// that one, as it does when nothing matches.
		/// </summary>
		public MessageQueueRequest FindMessageFromRequest(ECMPUserRequest request)
		{
			lock (mMessages)
			{
				foreach (MessageQueueRequest rm in mMessages)
				{
					if (rm.Request == request)
					{
						return rm;
					}
				}
			}

			return null;
		}

		/// <summary>
		/// The semaphore is released while the list lock is still held. GetMessage takes the same
		/// lock, so when the worker reaches it the new item is already in place.
		/// </summary>
		public void AddMessage(MessageQueueRequest TheMessage)
		{
			lock (mMessages)
			{
				mMessages.Add(TheMessage);
				try
				{
					mQSemaphore.Release();	//In case a thread waiting for a message.
				}
				catch (Exception Ex)
				{
					//From an attempt to release the semaphore if its already free.
				}
			}
		}

		/// <summary>
		/// Drops every pending request without notifying their callers.
		/// </summary>
		public void ClearMessages()
		{
			lock (mMessages)
			{
				mMessages.Clear();
			}
		}

		/// <summary>
		/// Removes and returns the head of the list, or yields null when the list is empty. The
		/// worker treats null as the queue being drained and goes back to waiting.
		/// </summary>
		private void GetMessage(out MessageQueueRequest TheMessage)
		{
			lock (mMessages)
			{
				if (mMessages.Count != 0)
				{
					TheMessage = mMessages[0];
					mMessages.RemoveAt(0);
				}
				else
				{
					TheMessage = null;
				}
			}
		}

		/// <summary>
		/// Only queues the start. The engine is created later on the worker, so the OK returned
		/// here says nothing about whether StartEthernet or StartRTU succeeded.
		/// </summary>
		public T_STATUS Go(Protocol TheProtocol)
		{
			AddMessage(new StartMessage(TheProtocol, 0));
			return T_STATUS.OK;
		}

		public void Stop()
		{
			// Clearing before adding makes the stop the only entry, so it is handled next.
			// Requests still pending are discarded without any notification.
			lock (mMessages)
			{
				mMessages.Clear();
				mMessages.Add(new StopMessage());
			}
			try
			{
				mQSemaphore.Release();	//In case a thread waiting for a message.
			}
			catch (Exception Ex)
			{
				//From an attempt to release the semaphore if its already free.
			}
			// Releases the port command as well as the queue semaphore, then loops until the
			// worker has returned from DoWork.
			mPortCommand.Release();
			// Application.DoEvents keeps the calling thread's message loop serviced during the
			// wait. The worker ends only after handling the stop message, which removes the engine
			// from the form handler.
			while (mWorker.IsBusy)
			{
				Application.DoEvents();
			}
		}

		#region Transmit
        /// <summary>
        /// Reports whether a target file can be opened for reading. The answer travels in
        /// response.FileStatus, and the return value only describes how the exchange went.
        /// </summary>
        private T_RESPONSE_STATUS FileIsWriteOnly(CommsAddress address, FileIsWriteOnlyCheckMessageRequest request, out FileIsWriteOnlyCheckMessageResponse response)
        {
            if (request == null)
            {
                throw new ArgumentNullException("request");
            }
            PortServerCommand.T_COMMAND Command;
            ECMPMessageResponseBase Data;
            T_RESPONSE_STATUS Status;

            //Attempt to open the file for reading, only files that are write-only will fail to open
            //don't bother to read, as we don't have to worry, and can just return FAIL_READ_ONLY.
            ECMPFileOpenMessageRequest req = ECMPFileOpenMessageRequest.CreateFileReadMessage(request.TargetFileName);
            // Transmit is followed by GetCommand below. Every exchange in this region uses this
            // pairing: the engine's reply or failure arrives on the port command.
            T_STATUS stat = mEngine.Transmit(address, req);
            

            //prepare the command to send.
            response = new FileIsWriteOnlyCheckMessageResponse(T_FILE_STATUS.OK, request);

            //If we fail to transmit, don't bother waiting for a response.
            if (stat != T_STATUS.OK)
            {
                // response has already been built at this point. So the caller receives a non-null
                // response object on every path, including a failed transmit.
                return T_RESPONSE_STATUS.FAILED_TO_TRANSMIT;
            }

            //Try to get hold of a response, or detect the timeout response.
            if (!mPortCommand.GetCommand(out Command, out Data, out Status))
            {
                // Status here comes from GetCommand, for example a timeout or a transmit failure
                // reported by the engine.
                return Status;
            }

            if ((Data as ECMPFileOpenMessageResponse) != null)
            {
                //Check how the target responded to the open request
                ECMPFileOpenMessageResponse resp = (ECMPFileOpenMessageResponse)Data;
                response.FileStatus = resp.Status;
                
                // Both failures count as a successful check. The caller tells write-only apart
                // from not-found through the FileStatus copied just above.
                if(resp.Status == T_FILE_STATUS.FAIL_WRITE_ONLY || resp.Status == T_FILE_STATUS.FAIL_FILE_NOT_FOUND)
                {
                    return T_RESPONSE_STATUS.OK;
                }
                else if (resp.OK)
                {
                    //it should be closed again - so ensure closed in case of errorants
                    ECMPFileCloseMessageRequest close = ECMPFileCloseMessageRequest.CreateFileClose(resp.FileHandle, 0, 0);
                    //Transmit the command.
                    stat = mEngine.Transmit(address, close);

                    //If we fail to transmit, don't bother waiting for a response.
                    if (stat != T_STATUS.OK)
                    {
                        return T_RESPONSE_STATUS.FAILED_TO_TRANSMIT;
                    }

                    //Try to get hold of a response, or detect the timeout response.
                    if (!mPortCommand.GetCommand(out Command, out Data, out Status))
                    {
                        // A failed wait for the close reply is always reported as
                        // RESPONSE_TIMED_OUT, whatever status GetCommand gave.
                        return T_RESPONSE_STATUS.RESPONSE_TIMED_OUT;
                    }

                    if ((Data as ECMPFileCloseMessageResponse) != null)
                    {
                        ECMPFileCloseMessageResponse closeResponse = (ECMPFileCloseMessageResponse)Data;
                        if (closeResponse.OK)
                        {
                            return T_RESPONSE_STATUS.OK;
                        }
                        // On a failed close, the file status is replaced by the close status, so
                        // the caller sees why the close failed rather than the open result.
                        response.FileStatus = closeResponse.Status;

                        return T_RESPONSE_STATUS.FAILED_TO_CLOSE_FILE;
                    }
                    else
                    {
                        return T_RESPONSE_STATUS.FAILED_UNEXPECTED_RESPONSE;
                    }

                }
                else //not read only not OK
                {
                    // Any other open failure. response.FileStatus already holds the target's
                    // reason.
                    return T_RESPONSE_STATUS.FAILED_FILE_NOT_OPENED;
                }
            }
            else
            {
                return T_RESPONSE_STATUS.FAILED_UNEXPECTED_RESPONSE;
            }
        }

		/// <summary>
		/// Reads a whole target file in chunks. It opens the file for reading, asks for its length,
		/// and reads until the target stops reporting OK_MORE_DATA. It then closes the file,
		/// sending the byte count and a CRC32 of what arrived.
		/// </summary>
		private T_RESPONSE_STATUS ReadFileBytes(
			CommsAddress address,
			ECMPUserRequest request,
			out byte[] data,
			string fileName,
			out T_FILE_STATUS fileStatus,
            out TimeSpan elapsedTime)
		{
			fileStatus = T_FILE_STATUS.OK;
			data = null;

            PortServerCommand.T_COMMAND Command;
            ECMPMessageResponseBase Data = null;
            T_RESPONSE_STATUS Status;

            // Start time for elapsedTime. elapsedTime is refreshed after every chunk and once more
            // after the close is sent.
            DateTime dtStart = DateTime.Now;
            elapsedTime = TimeSpan.Zero;

			ECMPFileOpenMessageRequest FileRead = ECMPFileOpenMessageRequest.CreateFileReadMessage(fileName);
			T_STATUS metStatus = mEngine.Transmit(address, FileRead);
			if (metStatus != T_STATUS.OK)
			{
				return T_RESPONSE_STATUS.FAILED_TO_TRANSMIT;
			}

			if (!mPortCommand.GetCommand(out Command, out Data, out Status))
			{
				return Status;
			}

			if ((Data as ECMPFileOpenMessageResponse) != null)
			{
				ECMPFileOpenMessageResponse resp = (ECMPFileOpenMessageResponse)Data;
				if (resp.OK)
				{
					// Reported to progress listeners as the file size. It stays 0 when the info
					// reply is missing, of another type or not OK, and the read goes ahead
					// regardless.
					int iLength = 0;
					int iCounter = 0;

                    ECMPFileInfoMessageRequest FileInfo = ECMPFileInfoMessageRequest.CreateFileInfo(resp.FileHandle, T_FILE_ATTRIBUTE_TYPE.FILE_LENGTH);
                    metStatus = mEngine.Transmit(address, FileInfo);
                    if (metStatus != T_STATUS.OK)
                    {
                        return T_RESPONSE_STATUS.FAILED_TO_TRANSMIT;
                    }
                    if (!mPortCommand.GetCommand(out Command, out Data, out Status))
                    {
                        return Status;
                    }

                    // A reply of any other type is not treated as an error here; the length simply
                    // stays unknown.
                    if ((Data as ECMPFileInfoMessageResponse) != null)
                    {
                        ECMPFileInfoMessageResponse info = (ECMPFileInfoMessageResponse)Data;
                        if(info.OK)
                        {
                            iLength = info.Response.FileAttribute.FileLength;
                        }
                    }

					List<byte[]> list = new List<byte[]>();
					bool bMore = true;
					// Cleared right before the loop, so only a cancel that arrives while chunks
					// are being read takes effect.
					_cancelTransfer = false;

					while (bMore && !_cancelTransfer)
					{
						// Each read asks for ECMPTxRxLayer.MaxTransmitBuffer bytes. The target
						// decides how many it returns and signals remaining data through its
						// status.
						ECMPFileReadMessageRequest read = ECMPFileReadMessageRequest.CreateFileRead(resp.FileHandle, ECMPTxRxLayer.MaxTransmitBuffer);
                        metStatus = mEngine.Transmit(address, read);
                        if (metStatus != T_STATUS.OK)
                        {
                            return T_RESPONSE_STATUS.FAILED_TO_TRANSMIT;
                        }
                        if (!mPortCommand.GetCommand(out Command, out Data, out Status))
						{
							return Status;
						}

                        if ((Data as ECMPFileReadMessageResponse) != null)
						{
							ECMPFileReadMessageResponse response = (ECMPFileReadMessageResponse)Data;
							if (response.OK)
							{
                                // The loop ends after the first OK chunk whose status is anything
                                // other than OK_MORE_DATA. That last chunk is still kept and
                                // counted.
                                bMore = response.Status == T_FILE_STATUS.OK_MORE_DATA;
                                if (response.BytesRead == null)
                                {
                                    break; //avoid infinite loop waiting for bytes. not expecting this code to ever get hit
                                }
                                // Chunks are kept separately and joined into one array once the
                                // loop ends.
                                list.Add(response.BytesRead);
                                iCounter += response.BytesRead.Length;
                                elapsedTime = DateTime.Now - dtStart;
                                // Progress uses the running total. For example, after chunks of
                                // 512 and 300 bytes the listener sees 812 bytes against the length
                                // found above.
                                SendFileTransferProgressChangedNotification(request, iLength, iCounter, elapsedTime);
							}
							else
							{
								// A failed chunk returns at once, and no close is sent for the
								// handle.
								fileStatus = response.Status;
								return T_RESPONSE_STATUS.FAILED_FILE_ERROR_RESPONSE;
							}
						}
						else
						{
							return T_RESPONSE_STATUS.FAILED_UNEXPECTED_RESPONSE;
						}
					}
					//complete - amalgamate into a single byte array
					UInt32 CrcComputed = 0;
					int iBytesRead = 0;
					int iIndex = 0;
					int i;
					// Two passes: first total the chunk lengths, then copy the chunks end to end.
					// Chunks of 3 and 2 bytes give a 5-byte array, with the second chunk starting
					// at index 3.
					for (i = 0; i < list.Count; i++)
					{
						iBytesRead += list[i].Length;
					}
					byte[] fileBytes = new byte[iBytesRead];
					foreach (byte[] item in list)
					{
						for (int j = 0; j < item.Length; j++)
						{
							fileBytes[iIndex] = item[j];
							iIndex++;
						}
					}

					list.Clear();

					// CRC32 over the joined bytes in the forward direction. It goes into the close
					// request together with the byte count.
					CrcComputed = CRC32.Calculate(fileBytes, fileBytes.Length, CRC32.T_CRC_DIRECTION.FORWARD_INCREMENT);
					// data is assigned before the close, so a cancelled transfer or a failed close
					// still hands back the bytes read so far.
					data = fileBytes;


					// The close is sent whether or not the transfer was cancelled, and it carries
					// only the bytes actually received.
					ECMPFileCloseMessageRequest close = ECMPFileCloseMessageRequest.CreateFileClose(resp.FileHandle, iBytesRead, CrcComputed);
					metStatus = mEngine.Transmit(address, close);
					if (metStatus != T_STATUS.OK)
					{
						return T_RESPONSE_STATUS.FAILED_TO_TRANSMIT;
					}

                    elapsedTime = DateTime.Now - dtStart;

                    if (!mPortCommand.GetCommand(out Command, out Data, out Status))
						{
							// As in FileIsWriteOnly, any failed wait for the close reply is
							// reported as a timeout.
							return T_RESPONSE_STATUS.RESPONSE_TIMED_OUT;
						}

						if ((Data as ECMPFileCloseMessageResponse) != null)
						{
							ECMPFileCloseMessageResponse closeResponse = (ECMPFileCloseMessageResponse)Data;
							// A cancelled transfer reports FAILED_CANCELLED even when the close
							// itself succeeded.
							if (!_cancelTransfer)
							{
								fileStatus = closeResponse.Status;
								if (!closeResponse.OK)
								{
									return T_RESPONSE_STATUS.FAILED_TO_CLOSE_FILE;

								}
								else
								{
									return T_RESPONSE_STATUS.OK;
								}
							}
							else
							{
								fileStatus = T_FILE_STATUS.FAIL_CANCELLED;
								return T_RESPONSE_STATUS.FAILED_CANCELLED;
							}
						}
						else
						{
							return T_RESPONSE_STATUS.FAILED_UNEXPECTED_RESPONSE;
						}

				}
				else
				{
					// The open's status tells the caller why the file could not be opened.
					fileStatus = resp.Status;
					return T_RESPONSE_STATUS.FAILED_FILE_NOT_OPENED;
				}
			}
			else
			{
				return T_RESPONSE_STATUS.FAILED_UNEXPECTED_RESPONSE;
			}
		}

		/// <summary>
		/// Creates a target directory. It sends a write-open request whose access mode is switched
		/// to CREATE_DIRECTORY, then closes the handle the target returns; the close's status
		/// becomes the reported file status.
		/// </summary>
		private T_RESPONSE_STATUS FolderCreate(CommsAddress address, string PathName, out T_FILE_STATUS fileStatus)
		{
			fileStatus = T_FILE_STATUS.OK;
			ECMPFileOpenMessageRequest FolderCreator = ECMPFileOpenMessageRequest.CreateFileWriteMessage(PathName);
			FileAccessMode Mode = new FileAccessMode();
			// The access mode is replaced after the request is built. Only the path and this mode
			// set it apart from a plain write-open.
			Mode.Mode = T_FILE_MODE.CREATE_DIRECTORY;
			FolderCreator.AccessMode = Mode;
			T_STATUS metStatus = mEngine.Transmit(address, FolderCreator);
            if (metStatus != T_STATUS.OK)
			{
				return T_RESPONSE_STATUS.FAILED_TO_TRANSMIT;
			}

			//prepare the command to send.
			PortServerCommand.T_COMMAND Command;
			ECMPMessageResponseBase Data;
			T_RESPONSE_STATUS Status;
			if (!mPortCommand.GetCommand(out Command, out Data, out Status))
			{
				return Status;
			}

			if ((Data as ECMPFileOpenMessageResponse) != null)
			{
				ECMPFileOpenMessageResponse response = (ECMPFileOpenMessageResponse)Data;
				if (response.OK)
				{
					// Built with the default constructor and only a handle set, unlike the other
					// closes here, which use CreateFileClose with a length and CRC.
					ECMPFileCloseMessageRequest close = new ECMPFileCloseMessageRequest();
					close.FileHandle = response.FileHandle;

					metStatus = mEngine.Transmit(address, close);
                    if (metStatus != T_STATUS.OK)
					{
						return T_RESPONSE_STATUS.FAILED_TO_TRANSMIT;
					}

					if (!mPortCommand.GetCommand(out Command, out Data, out Status))
					{
						return Status;
					}

                    if ((Data as ECMPFileCloseMessageResponse) != null)
					{
						ECMPFileCloseMessageResponse closeResponse = (ECMPFileCloseMessageResponse)Data;
						fileStatus = closeResponse.Status;
						if (!closeResponse.OK)
						{
							return T_RESPONSE_STATUS.FAILED_TO_CLOSE_FILE;

						}
						else
						{
							return T_RESPONSE_STATUS.OK;
						}

					}
					else
					{
						return T_RESPONSE_STATUS.FAILED_UNEXPECTED_RESPONSE;
					}

				}
				else
				{
					fileStatus = response.Status;
					return T_RESPONSE_STATUS.FAILED_FILE_NOT_OPENED;
				}
			}
			else
			{
				return T_RESPONSE_STATUS.FAILED_UNEXPECTED_RESPONSE;
			}
		}

		#region Write Functions

        /// <summary>
        /// Writes a byte array to a target file. It can first learn the target's buffer size, then
        /// opens the file for writing, sends chunks sized to fit one message, and closes with the
        /// total length and CRC32 of the whole array. data must not be null, because its length and
        /// CRC are taken before the first chunk.
        /// </summary>
        private T_RESPONSE_STATUS WriteFileBytes(
            CommsAddress address,
            ECMPUserRequest request,
            byte[] data,
            string fileName,
            FileWriteOptions options,
            out T_FILE_STATUS fileStatus,
            out TimeSpan elapsedTime)
        {
            fileStatus = T_FILE_STATUS.OK;

            DateTime dtStart = DateTime.Now;
            elapsedTime = default(TimeSpan);

            int maxTransmitBufferSizeBytes = 0;

            // Unless the caller sets DisableAutoBufferSize, an info exchange runs first so the
            // chunk size can follow the buffer size the target reports.
            if ((options & FileWriteOptions.DisableAutoBufferSize) == 0)
            {
                //we want to try and get some information about the target, to define the largest buffer size that we can use

                //build up the request
                ECMPInfoMessageRequest infoRequest = new ECMPInfoMessageRequest();

                //Transmit the command.
                T_STATUS status = mEngine.Transmit(address, infoRequest);
                if (status != T_STATUS.OK)
                {
                    return T_RESPONSE_STATUS.FAILED_TO_TRANSMIT;
                }

                //Try to get hold of a response, or detect the timeout response.
                PortServerCommand.T_COMMAND infoCommand;
                ECMPMessageResponseBase infoData;
                T_RESPONSE_STATUS infoStatus;
                if (!mPortCommand.GetCommand(out infoCommand, out infoData, out infoStatus))
                {
                    return infoStatus;
                }

                ECMPInfoMessageResponse response = infoData as ECMPInfoMessageResponse;
                // A missing, mistyped or zero buffer size leaves the override at 0.
                // GetMaxTransmitBufferSizeForCurrentRequest then falls back to the comms user's
                // maximum or the engine's maximum.
                if (response != null && response.Info.BufferSizeBytes > 0)
                {
                    //this is currently the target capacity - leave capacity for messages other than file write
                    maxTransmitBufferSizeBytes = response.Info.BufferSizeBytes;
                }
            }

            // Turns the buffer size into payload bytes per write by removing request and header
            // overhead, rounded down to a multiple of four.
            maxTransmitBufferSizeBytes = GetMaxTransmitBufferSizeForCurrentRequest(address, ECMPFileWriteMessageRequest.RequestLength, maxTransmitBufferSizeBytes);

            //engine obtains handle, prepare FileOpen request. Send it and await response.
            ECMPFileOpenMessageRequest fileOpen = ECMPFileOpenMessageRequest.CreateFileWriteMessage(fileName);
            T_STATUS metStatus = mEngine.Transmit(address, fileOpen);
            if (metStatus != T_STATUS.OK)
            {
                return T_RESPONSE_STATUS.FAILED_TO_TRANSMIT;
            }

            //prepare the command to send.
            PortServerCommand.T_COMMAND Command;
            ECMPMessageResponseBase Data;
            T_RESPONSE_STATUS Status;
            if (!mPortCommand.GetCommand(out Command, out Data, out Status))
            {
                return Status;
            }

            //got handle, write the file and close it, using the alloted handle
            ECMPFileOpenMessageResponse resp = Data as ECMPFileOpenMessageResponse;
            if (resp != null)
            {
                // The open status is recorded before OK is checked, so FAILED_FILE_NOT_OPENED
                // still carries the target's reason.
                fileStatus = resp.Status;
                if (resp.OK)
                {
                    // The CRC and length cover the whole array even if the loop stops early on
                    // cancel, so the close always describes the full data.
                    UInt32 CrcComputed = CRC32.Calculate(data, data.Length, CRC32.T_CRC_DIRECTION.FORWARD_INCREMENT);
                    int iLength = data.Length;
                    int iIndex = 0;
                    // BytesFrom advances iIndex past each chunk. For 10 bytes and a 4-byte limit
                    // it yields 4, 4 and 2 bytes, then null, which ends the loop. An empty array
                    // yields null at once, so only the open and the close are sent.
                    byte[] dto = BytesFrom(data, ref iIndex, maxTransmitBufferSizeBytes);
                    int iBytesWritten = 0;
                    _cancelTransfer = false;
                    while (dto != null && !_cancelTransfer)
                    {
                        ECMPFileWriteMessageRequest write = ECMPFileWriteMessageRequest.CreateFileWrite(resp.FileHandle, dto);
                        metStatus = mEngine.Transmit(address, write);
                        if (metStatus != T_STATUS.OK)
                        {
                            return T_RESPONSE_STATUS.FAILED_TO_TRANSMIT;
                        }
                        if (!mPortCommand.GetCommand(out Command, out Data, out Status))
                        {
                            return Status;
                        }

                        ECMPFileWriteMessageResponse response = Data as ECMPFileWriteMessageResponse;
                        if (response != null)
                        {
                            if (response.OK)
                            {
                                // Counted only after the target acknowledges the chunk, so the
                                // progress total includes only acknowledged bytes.
                                iBytesWritten += dto.Length;

                                elapsedTime = DateTime.Now - dtStart;
                                SendFileTransferProgressChangedNotification(request, data.Length, iBytesWritten, elapsedTime);

                                dto = BytesFrom(data, ref iIndex, maxTransmitBufferSizeBytes);
                            }
                            else
                            {
                                fileStatus = response.Status;
                                return T_RESPONSE_STATUS.FAILED_FILE_ERROR_RESPONSE;
                            }
                        }
                        else
                        {
                            return T_RESPONSE_STATUS.FAILED_UNEXPECTED_RESPONSE;
                        }
                    }

                    // Sent after a cancel as well, with iLength still the full array length.
                    ECMPFileCloseMessageRequest close = ECMPFileCloseMessageRequest.CreateFileClose(resp.FileHandle, iLength, CrcComputed);
                    metStatus = mEngine.Transmit(address, close);
                    if (metStatus != T_STATUS.OK)
                    {
                        return T_RESPONSE_STATUS.FAILED_TO_TRANSMIT;
                    }

                    if (!mPortCommand.GetCommand(out Command, out Data, out Status))
                    {
                        return Status;
                    }

                    elapsedTime = DateTime.Now - dtStart;

                    ECMPFileCloseMessageResponse closeResponse = Data as ECMPFileCloseMessageResponse;
                    if (closeResponse != null)
                    {
                        // A cancelled transfer reports FAILED_CANCELLED and FAIL_CANCELLED even
                        // when the close succeeded.
                        if (!_cancelTransfer)
                        {
                            fileStatus = closeResponse.Status;
                            if (!closeResponse.OK)
                            {
                                return T_RESPONSE_STATUS.FAILED_TO_CLOSE_FILE;
                            }
                            else
                            {
                                return T_RESPONSE_STATUS.OK;
                            }
                        }
                        else
                        {
                            fileStatus = T_FILE_STATUS.FAIL_CANCELLED;
                            return T_RESPONSE_STATUS.FAILED_CANCELLED;
                        }
                    }
                    else
                    {
                        return T_RESPONSE_STATUS.FAILED_UNEXPECTED_RESPONSE;
                    }
                }
                else
                {
                    return T_RESPONSE_STATUS.FAILED_FILE_NOT_OPENED;
                }
            }
            else
            {
                return T_RESPONSE_STATUS.FAILED_UNEXPECTED_RESPONSE;
            }
        }

		#endregion

		/// <summary>
		/// Deletes a target file by opening it for writing to get a handle, then sending a delete
		/// for that handle. No separate close is sent.
		/// </summary>
		private T_RESPONSE_STATUS DeleteFile(CommsAddress Address, string FileName, out T_FILE_STATUS FileStatus)
		{
			FileStatus = T_FILE_STATUS.OK;
			//prepare the command to send.
			PortServerCommand.T_COMMAND Command;
			ECMPMessageResponseBase Data = null;
			T_RESPONSE_STATUS Status = T_RESPONSE_STATUS.FAILED_TO_TRANSMIT;

			//engine obtains handle, prepare FileDelete request. Send it and await response.
			ECMPFileOpenMessageRequest fileOpen = ECMPFileOpenMessageRequest.CreateFileWriteMessage(FileName);
			T_STATUS metStatus = mEngine.Transmit(Address, fileOpen);
			if (metStatus != T_STATUS.OK)
			{
				return T_RESPONSE_STATUS.FAILED_TO_TRANSMIT;
			}

			if (!mPortCommand.GetCommand(out Command, out Data, out Status))
			{
				return Status;
			}

			if ((Data as ECMPFileOpenMessageResponse) != null)
			{
				ECMPFileOpenMessageResponse response = (ECMPFileOpenMessageResponse)Data;
				if (response.OK)
				{
					ECMPFileDeleteMessageRequest delete = ECMPFileDeleteMessageRequest.CreateFileDelete(response.FileHandle);
					metStatus = mEngine.Transmit(Address, delete);
					if (metStatus != T_STATUS.OK)
					{
						return T_RESPONSE_STATUS.FAILED_TO_TRANSMIT;
					}

					if (!mPortCommand.GetCommand(out Command, out Data, out Status))
					{
						return Status;
					}

					if ((Data as ECMPFileDeleteMessageResponse) != null)
					{
						ECMPFileDeleteMessageResponse deleteResponse = (ECMPFileDeleteMessageResponse)Data;
						if (deleteResponse.OK)
						{
							return T_RESPONSE_STATUS.OK;
						}
						else
						{
							// Only a failed delete overwrites FileStatus; a successful delete
							// leaves it at OK.
							FileStatus = deleteResponse.Status;
							return T_RESPONSE_STATUS.FAILED_TO_DELETE_FILE;
						}

					}
					else
					{
						return T_RESPONSE_STATUS.FAILED_UNEXPECTED_RESPONSE;
					}

				}
				else
				{
					FileStatus = response.Status;
					return T_RESPONSE_STATUS.FAILED_FILE_NOT_OPENED;
				}
			}
			else
			{
				return T_RESPONSE_STATUS.FAILED_UNEXPECTED_RESPONSE;
			}
		}

		/// <summary>
		/// Lists a target directory. It opens the directory with an info-open request, sends list
		/// requests until the target stops reporting OK_MORE_DATA, then closes the handle. If the
		/// caller's DirectoryHash equals the one returned, entries are skipped and
		/// DirectoryContentUnchanged is set.
		/// </summary>
		private T_RESPONSE_STATUS ListFiles(CommsAddress address, FileListRequest request, out FileListResponse response)
		{
			//prepare the command to send.
			PortServerCommand.T_COMMAND Command;
			ECMPMessageResponseBase Data = null;
			// The response is created up front, so the caller gets one on every path. Its Status
			// describes the latest target reply.
			response = new FileListResponse();
			response.Request = request;
			response.Status = T_FILE_STATUS.OK;

			//Try to get hold of a response, or detect the timeout response.
			T_RESPONSE_STATUS Status;

			//Build up open command
			ECMPFileOpenMessageRequest FileOpen = ECMPFileOpenMessageRequest.CreateFileInfoMessage(request.Directory);

			//Transmit the command.
			T_STATUS metStatus = mEngine.Transmit(address, FileOpen);

			if (metStatus != T_STATUS.OK)
			{
				return T_RESPONSE_STATUS.FAILED_TO_TRANSMIT;
			}

			if (!mPortCommand.GetCommand(out Command, out Data, out Status))
			{
				return Status;
			}

			if ((Data as ECMPFileOpenMessageResponse) != null)
			{
				ECMPFileOpenMessageResponse resp = (ECMPFileOpenMessageResponse)Data;
				if (resp.OK)
				{
					//now issue list commansd	
					ECMPFileListMessageRequest list = new ECMPFileListMessageRequest(resp.FileHandle, 10);

					// The same list request object is transmitted again for each continuation;
					// nothing in it changes between sends.
					metStatus = mEngine.Transmit(address, list);

					if (metStatus != T_STATUS.OK)
					{
						return T_RESPONSE_STATUS.FAILED_TO_TRANSMIT;
					}

					if (!mPortCommand.GetCommand(out Command, out Data, out Status))
					{
						return Status;
					}

					if ((Data as ECMPFileListMessageResponse) != null)
					{
						bool bMore;

						ECMPFileListMessageResponse listResponse = (ECMPFileListMessageResponse)Data;
						response.Status = listResponse.Status;
						if (listResponse.OK)
						{
							response.DirectoryHash = listResponse.Hash;
							// A null hash from the caller always forces a full listing.
							if (request.DirectoryHash != null && request.DirectoryHash == listResponse.Hash)
							{
								response.DirectoryContentUnchanged = true;
								bMore = false; //don't waste time enumerating the entries if we don't need them anyway.
							}
							else
							{
								response.DirectoryEntries.AddRange(listResponse.DirectoryEntries);
								bMore = listResponse.Status == T_FILE_STATUS.OK_MORE_DATA;
							}
							// Continuation replies that are not OK add no entries but still set
							// Status. They end the loop unless their status is OK_MORE_DATA.
							while (bMore)
							{
								metStatus = mEngine.Transmit(address, list);
								if (metStatus != T_STATUS.OK)
								{
									return T_RESPONSE_STATUS.FAILED_TO_TRANSMIT;
								}

								if (!mPortCommand.GetCommand(out Command, out Data, out Status))
								{
									return Status;
								}

								if ((Data as ECMPFileListMessageResponse) != null)
								{
									listResponse = (ECMPFileListMessageResponse)Data;
									bMore = listResponse.Status == T_FILE_STATUS.OK_MORE_DATA;
									if (listResponse.OK)
									{
										response.DirectoryEntries.AddRange(listResponse.DirectoryEntries);
									}
									response.Status = listResponse.Status;
								}
								else
								{
									return T_RESPONSE_STATUS.FAILED_UNEXPECTED_RESPONSE;
								}
							}
						}

						//need to close the file
						ECMPFileCloseMessageRequest close = ECMPFileCloseMessageRequest.CreateFileClose(resp.FileHandle, 0, 0);
						// The close is sent after any list reply of the expected type, including
						// one that was not OK.
						metStatus = mEngine.Transmit(address, close);
						if (metStatus != T_STATUS.OK)
						{
							return T_RESPONSE_STATUS.FAILED_TO_TRANSMIT;
						}

						if (!mPortCommand.GetCommand(out Command, out Data, out Status))
						{
							return T_RESPONSE_STATUS.RESPONSE_TIMED_OUT;
						}

						if ((Data as ECMPFileCloseMessageResponse) != null)
						{
							ECMPFileCloseMessageResponse closeResponse = (ECMPFileCloseMessageResponse)Data;
							// A close failure replaces Status only when no earlier error is
							// recorded. The return value still reports FAILED_TO_CLOSE_FILE.
							if (!closeResponse.OK && response.Status == T_FILE_STATUS.OK)
							{
								response.Status = closeResponse.Status;  //only over-write if there isn't an error already present
							}
							if (!closeResponse.OK)
							{
								return T_RESPONSE_STATUS.FAILED_TO_CLOSE_FILE;
							}
							else
							{
								return T_RESPONSE_STATUS.OK;
							}
						}
						else
						{
							return T_RESPONSE_STATUS.FAILED_UNEXPECTED_RESPONSE;
						}

					}

				}
				// Reached when the open failed, and also when the open succeeded but the first
				// list reply was of another type. Both cases report FAILED_FILE_NOT_OPENED with
				// the open's status.
				response.Status = resp.Status;
				return T_RESPONSE_STATUS.FAILED_FILE_NOT_OPENED;

			}
			// A reply other than an open response is reported with FAIL_INVALID_STATE.
			response.Status = T_FILE_STATUS.FAIL_INVALID_STATE;
			return T_RESPONSE_STATUS.FAILED_UNEXPECTED_RESPONSE;
		}

		
		/// <summary>
		/// Passes raw bytes through the target in TUNNEL messages and collects what comes back.
		/// Outgoing bytes are split into payload-sized frames, with the first flagged as first and
		/// the last as final. After that, empty follow-up frames are sent for as long as the reply
		/// says more data is pending. Returned fragments are joined into one array in arrival
		/// order.
		/// </summary>
		private T_RESPONSE_STATUS TunnelFrame(CommsAddress address, TunnelFrameRequest tunnelRequest, out TunnelFrameResponse tunnelResponse)
		{
			int Count = 0; //NB. 2147483648 data block limit!
			List<byte[]> data = new List<byte[]>();
			bool bOutgoing = true;
			bool bMoreData = false;
			tunnelResponse = null;

            int sizeToSend = 0;
            // A null payload is treated as empty. sizeToSend stays 0 and dto is null, so one frame
            // with no data is sent, marked both first and final.
            if (tunnelRequest.Bytes != null)
            {
                sizeToSend = tunnelRequest.Bytes.Length;
            }

            int maxTransmitBufferSizeBytes = GetMaxTransmitBufferSizeForCurrentRequest(address, ECMPTunnelFrameMessageRequest.RequestLength);

            // Count becomes the offset after the first chunk, so bOutgoing below means that bytes
            // remain after the frame about to be sent.
            byte[] dto = BytesFrom(tunnelRequest.Bytes, ref Count, maxTransmitBufferSizeBytes);
			bool bReqFirst = true;
			while (bMoreData || (bOutgoing))
			{
				// Worked example with 10 bytes and a 4-byte limit: the frames carry 4, 4 and 2
				// bytes, and bOutgoing is true, true, false. So only the third frame is flagged
				// final, and only it passes CheckOutput through.
				bOutgoing = Count < sizeToSend;
				ECMPTunnelFrameMessageRequest tunnel;
				if (!bMoreData)
				{
					tunnel = ECMPTunnelFrameMessageRequest.CreateTunnelFrameRequest(dto, bReqFirst, !bOutgoing, tunnelRequest.CheckOutput && !bOutgoing);
					bReqFirst = false;
                }
				else
				{
					// Follow-up frames carry no data, are neither first nor final, and set true
					// the same argument that carries CheckOutput on the final frame.
					tunnel = ECMPTunnelFrameMessageRequest.CreateTunnelFrameRequest(null, false, false, true);
				}

				//Transmit the command, direct to the engine.
				if (mEngine.Transmit(address, tunnel) != T_STATUS.OK)
				{
					return T_RESPONSE_STATUS.FAILED_TO_TRANSMIT;
				}

				//prepare the command to send.
				PortServerCommand.T_COMMAND Command;
				ECMPMessageResponseBase Data;
				T_RESPONSE_STATUS Status;
				if (!mPortCommand.GetCommand(out Command, out Data, out Status))
				{
                    return Status;
				}

				ECMPTunnelFrameMessageResponse resp = Data as ECMPTunnelFrameMessageResponse;
				if (resp == null)
				{
					return T_RESPONSE_STATUS.FAILED_UNEXPECTED_RESPONSE;
				}
                else
                {
                    // Null or empty embedded data is skipped, so only non-empty fragments are
                    // joined.
                    if(resp.EmbeddedData != null && resp.EmbeddedData.Length > 0)
					    data.Add(resp.EmbeddedData);

                    if(bOutgoing)
                    {
                        dto = BytesFrom(tunnelRequest.Bytes, ref Count, maxTransmitBufferSizeBytes);
                    }
                    else
                    {
					    // MoreData is only read once the outgoing bytes are exhausted, so replies
					    // to earlier frames cannot start the follow-up phase.
					    bMoreData = resp.MoreData;
                    }
                }
			}

			// Count is reused here as the total length of the collected fragments.
			Count = 0;
			int index = 0;
			for (int i = 0; i < data.Count; i++)
			{
				Count += data[i].Length;
			}
			byte[] tunnelled = new byte[Count];
			foreach (byte[] item in data)
			{
				for (int j = 0; j < item.Length; j++)
				{
					tunnelled[index] = item[j];
					index++;
				}
			}
			data.Clear();
			tunnelResponse = new TunnelFrameResponse(tunnelRequest);
			tunnelResponse.Bytes = tunnelled;
			return T_RESPONSE_STATUS.OK;
		}

		#endregion

		#region Message Implementation

		/// <summary>
		/// Pauses the worker for the configured PostFileWriteTimeout, which holds up every queued
		/// request for that time. Nothing happens when no timeouts object exists or the value is
		/// not positive.
		/// </summary>
		private void DelayPostFileWrite()
		{
			if (ECMPMessageRequestBase.Timeouts() != null)
			{
				//There should always be one when using ECMP I/F, but within this
				//CS architecture other clients may run which use the CS/RS architecture
				//but are not tied to a specific protcol (this makes more semantical
				//sense).

				int iTimeout = ECMPMessageRequestBase.Timeouts().PostFileWriteTimeout;

				if (iTimeout > 0)
				{
					System.Threading.Thread.Sleep(iTimeout);
				}
			}
		}

		/// <summary>
		/// Certain messages may have special processing imposed by PC Tools
		/// generating simulated compound requests, and transmitting them to the
		/// target through combinations of separate messages (particularly
		/// mechanisms based on the TUNNEL message).
		/// </summary>
		private bool HandleCompoundRequests(
			CommsAddress Address,
			object Request,
			out ECMPUserResponse TheResponse,
			out T_RESPONSE_STATUS TheResponseStatus)
		{
			// Returns true when the request is one of the types handled here, even if the
			// operation failed. False means the caller must build a normal single message.
			// Branches are tested in order, so a request matching several types takes the first.
			T_FILE_STATUS fileStatus;
			bool bDone = true;
			TheResponse = null;
			// For a compound request whose Requests list is null, this stays the unrecognised
			// status and TheResponse stays null, though true is still returned.
			TheResponseStatus =	T_RESPONSE_STATUS.FAILED_UNRECOGNISED_TRANSMIT_REQUEST;

			if (Request is ECMPCompoundRequest)
			{
				ECMPCompoundRequest cr = (ECMPCompoundRequest)Request;
				ECMPCompoundResponse response = new ECMPCompoundResponse(cr);
				ECMPUserResponse ActualResponse;
				T_RESPONSE_STATUS ActualResponseStatus =
					T_RESPONSE_STATUS.FAILED_UNRECOGNISED_TRANSMIT_REQUEST;

				if (cr.Requests != null)
				{
					TheResponseStatus = T_RESPONSE_STATUS.OK;

					// Sub-requests run one after another through ProcessRequest, which can call
					// back here for nested compounds. A rejected sub-request stops the batch with
					// FAILED_TO_TRANSMIT and adds nothing. A timeout stops it after recording that
					// sub-response, so Responses may be shorter than Requests.
					foreach (ECMPUserRequest singleRequest in cr.Requests)
					{
						if (!ProcessRequest(Address, singleRequest, out ActualResponse, out ActualResponseStatus))
						{
							TheResponseStatus = T_RESPONSE_STATUS.FAILED_TO_TRANSMIT;
							break;
						}
						else
						{
							response.Responses.Add(ActualResponse);
							response.ResponseStatuses.Add(ActualResponseStatus);

							if (ActualResponseStatus == T_RESPONSE_STATUS.RESPONSE_TIMED_OUT)
							{
								TheResponseStatus = T_RESPONSE_STATUS.RESPONSE_TIMED_OUT;
								break;
							}
						}
					}
					TheResponse = response;
				}
			}
			else if (Request is FileIsWriteOnlyCheckMessageRequest)
			{
				FileIsWriteOnlyCheckMessageRequest fi = Request as FileIsWriteOnlyCheckMessageRequest;
                FileIsWriteOnlyCheckMessageResponse response;
                TheResponseStatus = FileIsWriteOnly(Address, fi, out response);
                TheResponse = response;
			}
			else if (Request is TunnelFrameRequest)
			{
				TunnelFrameRequest tunnel = Request as TunnelFrameRequest;
				TunnelFrameResponse response = null;
				TheResponseStatus = TunnelFrame(Address, tunnel, out response);
				TheResponse = response;
			}
			else if (Request is FileWriteBytesMessageRequest)
			{
				FileWriteBytesMessageRequest file = Request as FileWriteBytesMessageRequest;
                TimeSpan elapsedTime;
                // The request itself is passed so progress notifications can report its target
                // file name.
                T_RESPONSE_STATUS ActualResponseStatus = WriteFileBytes(Address, file, file.Bytes, file.TargetFileName, file.Options, out fileStatus, out elapsedTime);
				FileWriteBytesMessageResponse response = new FileWriteBytesMessageResponse(file);
				response.TargetFileName = file.TargetFileName;
				response.Status = fileStatus;
                response.TimeTaken = elapsedTime;
				// The post-write delay runs only after a fully successful write.
				if (ActualResponseStatus == T_RESPONSE_STATUS.OK)
				{
					DelayPostFileWrite();
				}
				TheResponse = response;
				TheResponseStatus = ActualResponseStatus;
			}
			else if (Request is FileWriteDiskMessageRequest)
			{
				FileWriteDiskMessageRequest file = Request as FileWriteDiskMessageRequest;
				T_RESPONSE_STATUS ActualResponseStatus;

				try
				{
					// The whole local file is read before anything is sent. The catch covers that
					// read and also any exception from the transfer, reporting both as
					// FAILED_FILE_UNABLE_TO_READ_FROM_DISK with no response object.
					byte[] dtoRead = System.IO.File.ReadAllBytes(file.DiskFileName);
                    TimeSpan elapsedTime;
                    ActualResponseStatus = WriteFileBytes(Address, file, dtoRead, file.TargetFileName, file.Options, out fileStatus, out elapsedTime);
					FileWriteDiskMessageResponse response = new FileWriteDiskMessageResponse(file);
					response.TargetFileName = file.TargetFileName;
					response.Status = fileStatus;
                    response.TimeTaken = elapsedTime;
					if (ActualResponseStatus == T_RESPONSE_STATUS.OK)
					{
						DelayPostFileWrite();
					}
					TheResponse = response;
					TheResponseStatus = ActualResponseStatus;
				}
				catch (Exception)
				{
					TheResponse = null;
					TheResponseStatus = T_RESPONSE_STATUS.FAILED_FILE_UNABLE_TO_READ_FROM_DISK;
				}
			}
			else if (Request is FolderCreateMessageRequest)
			{
				FolderCreateMessageRequest file = Request as FolderCreateMessageRequest;
				try
				{
					T_RESPONSE_STATUS ActualResponseStatus = FolderCreate(Address, file.FolderPath, out fileStatus);
					FolderCreateMessageResponse response = new FolderCreateMessageResponse(file);
					response.FolderPath = file.FolderPath;
					response.Status = fileStatus;
					TheResponse = response;
					TheResponseStatus = ActualResponseStatus;
				}
				catch (Exception)
				{
					// Any exception from the folder exchange becomes FAILED_FILE_NOT_OPENED with
					// no response object.
					TheResponse = null;
					TheResponseStatus = T_RESPONSE_STATUS.FAILED_FILE_NOT_OPENED;
				}
			}
			else if (Request is FileReadBytesMessageRequest)
			{
				FileReadBytesMessageRequest file = Request as FileReadBytesMessageRequest;
                TimeSpan TimeTaken;
				byte[] dtoRead;
				T_RESPONSE_STATUS ActualResponseStatus = ReadFileBytes(Address, file, out dtoRead, file.TargetFileName, out fileStatus, out TimeTaken);
				FileReadBytesMessageResponse response = new FileReadBytesMessageResponse(file);
				response.TargetFileName = file.TargetFileName;
				// For byte reads, the data goes back even when the status is a failure such as a
				// cancel.
				response.Bytes = dtoRead;
				response.Status = fileStatus;
                response.TimeTaken = TimeTaken;
				TheResponse = response;
				TheResponseStatus = ActualResponseStatus;
			}
			else if (Request is FileReadDiskMessageRequest)
			{
				FileReadDiskMessageRequest file = Request as FileReadDiskMessageRequest;
                TimeSpan TimeTaken;
				byte[] dtoRead;
				// For disk reads, the response object carries no bytes; they go to the local file,
				// and only on success.
				T_RESPONSE_STATUS ActualResponseStatus = ReadFileBytes(Address, file, out dtoRead, file.TargetFileName, out fileStatus, out TimeTaken);
				FileReadDiskMessageResponse response = new FileReadDiskMessageResponse(file);
				response.TargetFileName = file.TargetFileName;
				response.Status = fileStatus;
                response.TimeTaken = TimeTaken;
				if (ActualResponseStatus == T_RESPONSE_STATUS.OK)
				{
					try
					{
						System.IO.File.WriteAllBytes(file.DiskFileName, dtoRead);
					}
					catch (Exception)
					{
						// A disk write failure changes only the status. The response still reports
						// the target file status from the read.
						ActualResponseStatus = T_RESPONSE_STATUS.FAILED_UNABLE_TO_WRITE_DISK_FILE;
					}
				}
				TheResponse = response;
				TheResponseStatus = ActualResponseStatus;
			}
			else if (Request is FileDeleteMessageRequest)
			{
				FileDeleteMessageRequest file = Request as FileDeleteMessageRequest;
				T_RESPONSE_STATUS ActualResponseStatus = DeleteFile(Address, file.TargetFileName, out fileStatus);
				FileDeleteMessageResponse response = new FileDeleteMessageResponse(file);
				response.TargetFileName = file.TargetFileName;
				response.Status = fileStatus;
				TheResponse = response;
				TheResponseStatus = ActualResponseStatus;
			}
			else if (Request is FileListRequest)
			{
				FileListRequest file = Request as FileListRequest;
                FileListResponse response;
				T_RESPONSE_STATUS ActualResponseStatus = ListFiles(Address, file, out response);
				TheResponse = response;
				TheResponseStatus = ActualResponseStatus;
			}
			else
			{
				// Not a compound or file request, so ProcessRequest falls back to
				// ConstructMessage.
				bDone = false;
			}
			return bDone;
		}

		#endregion

		/// <summary>
		/// Converts a user resquest into a class for transmission
		/// </summary>
		internal static ECMPMessageRequestBase ConstructMessage(
			ECMPUserRequest Request)
		{
			// Maps each user request type to its protocol message and attaches the request to it;
			// ECMPInfoRequest needs no attachment. Any other type, including the file and compound
			// requests handled elsewhere, gives null, which ProcessRequest treats as unrecognised.
			ECMPMessageRequestBase TheMessage = null;

			if (Request is ECMPInfoRequest)
			{
				TheMessage = new ECMPInfoMessageRequest();
			}
			else if(Request is ECMPIdentifyRequest)
			{
				TheMessage = new ECMPIdentifyMessageRequest();
				((ECMPIdentifyMessageRequest)TheMessage).Request =
					(ECMPIdentifyRequest)Request;
			}
			else if (Request is ECMPGetNextObjectsRequest)
			{
				TheMessage = new ECMPGetNextObjectsMessageRequest();
				((ECMPGetNextObjectsMessageRequest)TheMessage).Request =
					(ECMPGetNextObjectsRequest)Request;
			}
			else if (Request is ECMPObjectInfoRequest)
			{
				TheMessage = new ECMPObjectInfoMessageRequest();
				((ECMPObjectInfoMessageRequest)TheMessage).Request =
					(ECMPObjectInfoRequest)Request;
			}
			else if (Request is ECMPReadRequest)
			{
				TheMessage = new ECMPReadMessageRequest();
				((ECMPReadMessageRequest)TheMessage).Request =
					(ECMPReadRequest)Request;
			}
			else if (Request is ECMPReadWithTypeRequest)
			{
				TheMessage = new ECMPReadWithTypeMessageRequest();
				((ECMPReadWithTypeMessageRequest)TheMessage).Request =
					(ECMPReadWithTypeRequest)Request;
			}
			else if (Request is ECMPResetRequest)
			{
				// Reset and interrogate messages take the request through their constructors
				// instead of through the Request property.
				TheMessage = new ECMPResetMessageRequest((ECMPResetRequest)Request);
			}
			else if (Request is ECMPWriteRequest)
			{
				TheMessage = new ECMPWriteMessageRequest();
				((ECMPWriteMessageRequest)TheMessage).Request =
					(ECMPWriteRequest)Request;
			}
			else if (Request is ECMPSyncInfoRequest)
			{
				TheMessage = new ECMPSyncInfoMessageRequest();
				((ECMPSyncInfoMessageRequest)TheMessage).Request =
					(ECMPSyncInfoRequest)Request;
			}
			else if (Request is ECMPCyclicLinkRequestBase)
			{
				TheMessage = new ECMPCyclicLinkMessageRequest();
				((ECMPCyclicLinkMessageRequest)TheMessage).Request =
					(ECMPCyclicLinkRequestBase)Request;
			}
			else if (Request is ECMPDiagnosticRequest)
			{
				TheMessage = new ECMPDiagnosticMessageRequest();
				((ECMPDiagnosticMessageRequest)TheMessage).Request =
					(ECMPDiagnosticRequest)Request;
			}
			else if (Request is ECMPProgramStatusRequest)
			{
				TheMessage = new ECMPProgramStatusMessageRequest();
				((ECMPProgramStatusMessageRequest)TheMessage).Request =
					(ECMPProgramStatusRequest)Request;
			}
			else if (Request is ECMPProgramControlRequest)
			{
				TheMessage = new ECMPProgramControlMessageRequest();
				((ECMPProgramControlMessageRequest)TheMessage).Request =
					(ECMPProgramControlRequest)Request;
			}
            else if (Request is ECMPInterrogateRequest)
            {
                TheMessage = new ECMPInterrogateMessageRequest((ECMPInterrogateRequest)Request);
            }
			return TheMessage;
		}

		/// <summary>
		/// Converts from a message into a user response.
		/// </summary>
		internal static void HandleResponse(
			ECMPMessageResponseBase TheResponseMessage,
			ECMPUserRequest Request,
			out ECMPUserResponse Response,
			out T_RESPONSE_STATUS ResponseStatus)
		{
			// Unwraps the user response carried in each protocol reply and points it back at the
			// originating request. The request is cast with as, so a mismatched request type
			// leaves Request null rather than throwing. An error reply accepts any request type.
			// Unknown or null replies give a null response with FAILED_UNEXPECTED_RESPONSE;
			// otherwise the reply's timestamp is copied onto the response.
			Response = null;
			ResponseStatus = T_RESPONSE_STATUS.OK;

			if (TheResponseMessage is ECMPInfoMessageResponse)
			{
				ECMPInfoMessageResponse r =
					TheResponseMessage as ECMPInfoMessageResponse;
				r.Info.Request = Request as ECMPInfoRequest;
				Response = r.Info;
			}
			else if (TheResponseMessage is ECMPIdentifyMessageResponse)
			{
				ECMPIdentifyMessageResponse r =
					TheResponseMessage as ECMPIdentifyMessageResponse;
				r.Response.Request = Request as ECMPIdentifyRequest;
				Response = r.Response;
			}
            else if (TheResponseMessage is ECMPInterrogateMessageResponse)
            {
                ECMPInterrogateMessageResponse r =
                    TheResponseMessage as ECMPInterrogateMessageResponse;
                r.Response.Request = Request as ECMPInterrogateRequest;
                Response = r.Response;
            }
			else if (TheResponseMessage is ECMPGetNextObjectsMessageResponse)
			{
				ECMPGetNextObjectsMessageResponse r =
					TheResponseMessage as ECMPGetNextObjectsMessageResponse;
				r.Response.Request = Request as ECMPGetNextObjectsRequest;
				Response = r.Response;
			}
			else if (TheResponseMessage is ECMPObjectInfoMessageResponse)
			{
				ECMPObjectInfoMessageResponse r =
					TheResponseMessage as ECMPObjectInfoMessageResponse;
				r.Response.Request = Request as ECMPObjectInfoRequest;
				Response = r.Response;
			}
			else if (TheResponseMessage is ECMPReadMessageResponse)
			{
				ECMPReadMessageResponse r =
					TheResponseMessage as ECMPReadMessageResponse;
				r.Response.Request = Request as ECMPReadRequest;
				Response = r.Response;
			}
			else if (TheResponseMessage is ECMPReadWithTypeMessageResponse)
			{
				ECMPReadWithTypeMessageResponse r =
					TheResponseMessage as ECMPReadWithTypeMessageResponse;
				r.Response.Request = Request as ECMPReadWithTypeRequest;
				Response = r.Response;
			}
			else if (TheResponseMessage is ECMPResetMessageResponse)
			{
				ECMPResetMessageResponse r =
					TheResponseMessage as ECMPResetMessageResponse;
				r.Response.Request = Request as ECMPResetRequest;
				Response = r.Response;
			}
			else if (TheResponseMessage is ECMPWriteMessageResponse)
			{
				ECMPWriteMessageResponse r =
					TheResponseMessage as ECMPWriteMessageResponse;
				r.Response.Request = Request as ECMPWriteRequest;
				Response = r.Response;
			}
			else if (TheResponseMessage is ECMPSyncInfoMessageResponse)
			{
				ECMPSyncInfoMessageResponse r =
					TheResponseMessage as ECMPSyncInfoMessageResponse;
				r.Response.Request = Request as ECMPSyncInfoRequest;
				Response = r.Response;
			}
			else if (TheResponseMessage is ECMPCyclicLinkMessageResponse)
			{
				ECMPCyclicLinkMessageResponse r =
					TheResponseMessage as ECMPCyclicLinkMessageResponse;
				r.Response.Request = Request as ECMPCyclicLinkRequestBase;
				Response = r.Response;
			}
			else if (TheResponseMessage is ECMPDiagnosticMessageResponse)
			{
				ECMPDiagnosticMessageResponse r =
					TheResponseMessage as ECMPDiagnosticMessageResponse;
				r.Response.Request = Request as ECMPDiagnosticRequest;
				Response = r.Response;
			}
			else if (TheResponseMessage is ECMPProgramStatusMessageResponse)
			{
				ECMPProgramStatusMessageResponse r =
					TheResponseMessage as ECMPProgramStatusMessageResponse;
				r.Response.Request = Request as ECMPProgramStatusRequest;
				Response = r.Response;
			}
			else if (TheResponseMessage is ECMPProgramControlMessageResponse)
			{
				ECMPProgramControlMessageResponse r =
					TheResponseMessage as ECMPProgramControlMessageResponse;
				r.Response.Request = Request as ECMPProgramControlRequest;
				Response = r.Response;
			}
			else if (TheResponseMessage is ECMPErrorMessageResponse)
			{
				ECMPErrorMessageResponse r =
					TheResponseMessage as ECMPErrorMessageResponse;
				r.Response.Request = Request;
				Response = r.Response;
			}
			else
			{
				Response = null;
				ResponseStatus = T_RESPONSE_STATUS.FAILED_UNEXPECTED_RESPONSE;
			}
			if (Response != null)
			{
				Response.TimeStamp = TheResponseMessage.TimeStamp;
			}
		}

		/// <summary>
		/// Forwards progress to the current request's notification interface, only for requests
		/// that implement ITargetFileAction. fileSize is whatever the caller knows, which is 0 for
		/// reads whose length query failed.
		/// </summary>
		private void SendFileTransferProgressChangedNotification(
			ECMPUserRequest request,
			int fileSize,
			int bytesTransferred,
            TimeSpan elapsedTime)
		{
			lock (_currentRequest)
			{
				if (_currentRequest != null && request is ITargetFileAction && _currentRequest.NotificationInterface != null)
				{
					_currentRequest.NotificationInterface.HandleFileTransferProgressUpdate(((ITargetFileAction)request).TargetFileName, fileSize, bytesTransferred, elapsedTime);
				}
			}
		}

		/// <summary>
		/// Wraps the response and status in a MessageQueueResponse and hands it back together with
		/// the original request. Returns false and does nothing when the request has no
		/// notification interface.
		/// </summary>
		private static bool SendResponseNotification(
			MessageQueueRequest Request,
			ECMPUserResponse Response,
			T_RESPONSE_STATUS Status)
		{
			if (Request.NotificationInterface != null)
			{
				MessageQueueResponse MessageResponse = new MessageQueueResponse();
				MessageResponse.Response = Response;
				MessageResponse.Status = Status;
				Request.NotificationInterface.HandleMessageQueueResponse(Request, MessageResponse);
				return true;
			}
			return false;
		}

		/// <summary>
		/// Applies the pause each message type asks for after its exchange, holding the worker
		/// before the next request.
		/// </summary>
		private static void DelayPostMessage(ECMPMessageRequestBase req)
		{
			if (req != null)
			{
				int iDelay = req.PostTxDelayMs();
				if (iDelay > 0)
				{
					System.Threading.Thread.Sleep(iDelay);
				}
			}
		}

		/// <summary>
		/// Runs one user request to completion on the worker. It returns false only for a null
		/// request, a type nothing recognises, or a failed transmit of a plain message. A timeout
		/// or an unexpected reply still returns true, with the failure in ResponseStatus.
		/// </summary>
		private bool ProcessRequest(
			CommsAddress Address,
			ECMPUserRequest Request,
			out ECMPUserResponse Response,
			out T_RESPONSE_STATUS ResponseStatus)
		{
			bool bOK = true;
			Response = null;
			ResponseStatus = T_RESPONSE_STATUS.FAILED_UNRECOGNISED_TRANSMIT_REQUEST;

			if (Request == null)
			{
				bOK = false;
			}
            else
			{
				if (HandleCompoundRequests(Address, Request, out Response, out ResponseStatus))
				{
					//Nothing to do, response set in call above.
				}
				else
				{
					ECMPMessageRequestBase TheMessage = ConstructMessage(Request);

					if (TheMessage == null)
					{
						bOK = false;
					}
					else
					{
						//Transmit the request
						T_STATUS Status = mEngine.Transmit(Address, TheMessage);

						// If there was a problem with the transmit set the ResponseStatus and terminate the method
						if (Status != T_STATUS.OK)
						{
							ResponseStatus = T_RESPONSE_STATUS.FAILED_TO_TRANSMIT;
							bOK = false;
						}
						else
						{
							//Wait for the response, or the timeout
							PortServerCommand.T_COMMAND Command;
							ECMPMessageResponseBase Data = null;
							// When GetCommand fails, ResponseStatus keeps the status it produced
							// and Response stays null.
							if (mPortCommand.GetCommand(out Command, out Data, out ResponseStatus))
							{
								//Process the response
								HandleResponse(Data, Request, out Response, out ResponseStatus);
							}
						}

						// The post-transmit delay applies even when the transmit itself failed.
						DelayPostMessage(TheMessage);
					}
				}
			}
			return bOK;
		}

		/// <summary>
		/// This is done on a thread, so a command can be transmitted, while
		/// waiting for a reply.  Waiting cannot be done on the user interface
		/// thread without the risk of the command layer messages not being
		/// sent to the underlying engine.
		/// </summary>
		private void mWorker_DoWork(
			object sender,
			System.ComponentModel.DoWorkEventArgs e)
		{
			// Runs until a stop message arrives; returning on stop is the only way out of this
			// loop.
			while (true)
			{
				//This is called whenever something is added to mMessages within
				//a FIFO queue.
				mQSemaphore.Wait(50);

				//Get the first message, fill in arguments then react to it.
				GetMessage(out _currentRequest);
				// The inner loop drains every queued item before waiting again, so several
				// requests added together are handled back to back.
				while (_currentRequest != null)
				{
					if (_currentRequest is StopMessage)
					{
						// A stop that arrives before any start finds no engine and only clears the
						// queue.
						if (mEngine != null)
						{
							mWindow.RemoveEngine(this.mEngine);
							mEngine.Stop();
							mEngine.ECMPFail -= new ECMPTxRxLayer.ECMPFailHandler(mEngine_ECMPFail);
							mEngine.ECMPResponse -= new ECMPTxRxLayer.ECMPResponseHandler(mEngine_ECMPResponse);
						}
						// Clears anything queued after the stop before the worker returns, and
						// returning is what lets Stop's wait loop finish.
						ClearMessages();

						return;
					}
					else if (_currentRequest is StartMessage)
					{
						//need to return a handle
						int notificationMessageId = 0;
						int windowHandle = 0;

                        //If the protocol is RTU, pass it the port and baud rate, otherwise leave them blank
						mEngine = new ECMPTxRxLayer();
						// The form handler must be set before a start message is processed. It
						// supplies the notification message id and window handle the engine needs.
						mWindow.SetEngine(mEngine, out notificationMessageId, out windowHandle);
						StartMessage sm = _currentRequest as StartMessage;
						T_STATUS status = T_STATUS.OK;
						// Ethernet starts without port settings. Every other protocol value takes
						// the RTU path with the protocol's COM port and baud rate.
						if (sm.Protocol.Value == Protocol.T_PROTOCOL.ETHERNET)
						{
							status = mEngine.StartEthernet(windowHandle, notificationMessageId);
						}
						else
						{
							status = mEngine.StartRTU(windowHandle, notificationMessageId,
								sm.Protocol.ComPort,
								sm.Protocol.BaudRate);
						}
						// Handlers are attached only when the start succeeded. The engine stays
						// assigned and registered with the form handler either way.
						if (status == T_STATUS.OK)
						{
							mEngine.ECMPFail +=	new ECMPTxRxLayer.ECMPFailHandler(mEngine_ECMPFail);
							mEngine.ECMPResponse += new ECMPTxRxLayer.ECMPResponseHandler(mEngine_ECMPResponse);
						}
					}
					else
					{
						// Start and stop messages get no response notification. Every other item
						// with a non-null user request is processed and reported, even when
						// processing failed.
						if (_currentRequest != null && _currentRequest.Request != null)
						{
							ECMPUserResponse Response;
							T_RESPONSE_STATUS ResponseStatus;
							ProcessRequest(
								_currentRequest.Address,
								_currentRequest.Request,
								out Response,
								out ResponseStatus);
							SendResponseNotification(
								_currentRequest,
								Response,
								ResponseStatus);
						}
					}
					GetMessage(out _currentRequest);
				}
			}
		}

		/// <summary>
		/// Turns engine failure events into port-command codes, which the waiting GetCommand
		/// receives. Timeout and transmit failure map directly; any other failure type becomes
		/// CORRUPT.
		/// </summary>
		private void mEngine_ECMPFail(ECMPTxRxLayer sender,
			ECMPTxRxLayer.T_FAIL_TYPE FailType)
		{
			if (FailType == ECMPTxRxLayer.T_FAIL_TYPE.TIMEOUT)
			{
				mPortCommand.SetCommand(
					PortServerCommand.T_COMMAND.TIMEOUT);
			}
			else if (FailType == ECMPTxRxLayer.T_FAIL_TYPE.FAIL_TO_TRANSMIT)
			{
				mPortCommand.SetCommand(
					PortServerCommand.T_COMMAND.FAILED_TO_TRANSMIT);
			}
			else
			{
				mPortCommand.SetCommand(
					PortServerCommand.T_COMMAND.CORRUPT);
			}
		}

		void mEngine_ECMPResponse(ECMPTxRxLayer sender, ECMPMessageResponseBase Response)
		{
			// Hands each reply to the port command as a MESSAGE, where the worker's pending
			// GetCommand picks it up.
			mPortCommand.SetCommand(PortServerCommand.T_COMMAND.MESSAGE, Response);
		}

		#region Support a file transfer cancel request

		/// <summary>
		/// Attempt to cancel/abort the file transfer for the specified Controls Studio tools object.
		/// </summary>
		/// <param name="user">Object instance expected to be performing the file transfer.</param>
		public void CancelFileTransfer(ICommsUser user)
		{
			//Currently only single concurrent file transfer is supported by the comms server, so cancel does not need to check which file transfer is required

			MessageQueueRequest currentRequest = _currentRequest; // take a copy of the reference to the current request
			if (currentRequest != null && ReferenceEquals(currentRequest.CommsUser, user)) // is owner of comms association busy with a request?
			{
                // Only sets the flag. The read or write loop sees it before its next chunk, still
                // sends the close, and then reports FAILED_CANCELLED. For any other kind of
                // request, the flag stays set until the next transfer clears it.
                _cancelTransfer = true;
			}
		}

		#endregion

        //the subtletey here, is some messages have the query request encoded in the same position as the response (file handle)
        //whereas others do not. So we need to allow some messages extra bytes in the buffer
        private int GetMaxTransmitBufferSizeForCurrentRequest(CommsAddress address, int messageRequestBytes, int overridingMaxBufferSize = 0)
        {
            // Worked example: a request length of 12, a header of 6 and a serial address add up to
            // 20 bytes. A 1024-byte override then leaves 1004, which the mask keeps; 1023 would
            // leave 1003 and be rounded down to 1000.
            messageRequestBytes += ECMPTxRxLayer.GetHeaderLength(address);
            if (!address.IsIPBased)
            {
                messageRequestBytes += 2;
            }
            int maxTransmitBufferSizeBytes;

            // An override counts only if it reaches the engine's lower limit. The 0 default and
            // small reported sizes fall through to the comms user's own maximum.
            if (overridingMaxBufferSize >= ECMPTxRxLayer.MaxTransmitBufferSizeLowerLimit)
            {
                maxTransmitBufferSizeBytes = overridingMaxBufferSize - messageRequestBytes;
            }
            else if (_currentRequest != null && _currentRequest.CommsUser != null)
            {
                maxTransmitBufferSizeBytes = _currentRequest.CommsUser.MaxTransmitBufferSizeBytes - messageRequestBytes;
            }
            else
            {
                //this really shouldn't happen
                maxTransmitBufferSizeBytes = ECMPTxRxLayer.MaxTransmitBuffer - messageRequestBytes;
            }
            // The mask clears the two low bits and every bit above bit 15, giving a multiple of
            // four no larger than 65532.
            return maxTransmitBufferSizeBytes & 0xFFFC;
        }


        /// <summary>
        /// Copies up to Length bytes starting at From and advances From past them, trimming the
        /// last chunk to what remains. Returns null once From reaches the end or Data is null, and
        /// that null is what ends the write and tunnel loops.
        /// </summary>
        private static byte[] BytesFrom(byte[] Data, ref int From, int Length)
        {
            if (Data != null && From < Data.Length)
            {
                if ((From + Length) > Data.Length)
                {
                    Length = Data.Length - From;    //final bytes.
                }
                byte[] dtoRead = new byte[Length];
                for (int i = 0; i < Length; i++)
                {
                    dtoRead[i] = Data[From];
                    ++From;
                }
                return dtoRead;
            }
            return null;
        }
    }
}
