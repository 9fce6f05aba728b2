using System;
using System.Threading;

namespace FenveZa.CommsServer
{
  /// <summary>
  /// Defines a command
  /// </summary>
  sealed class PortServerCommand
  {
    /// <summary>
    /// The sort of commands that are supported
    /// </summary>
    public enum T_COMMAND
    {
      TIMEOUT,
      FAILED_TO_TRANSMIT,
      MESSAGE,
      CORRUPT
    }

    private ECMPMessageResponseBase mMessage = null;
    private T_COMMAND mCommand;

    /// <summary>
    /// Release the semaphore so that a waiting <see cref="GetCommand"/> returns
    /// </summary>
    public void Release()
    {
      try
      {
        // The semaphore holds at most one count, so releasing an already-signalled semaphore
        // throws; that is ignored.
        mSemaphore.Release();
      }
      catch (Exception)
      {
        //Eat exception
      }
    }


    /// <summary>
    /// Set a command and response (usually the arrival of a response)
    /// </summary>
    /// <param name="Command">The new command</param>
    /// <param name="Response">The message. This <b>MUST</b> be supplied if the command is not <c>T_COMMAND.TIMEOUT</c>, however it is ommited if a timeout has occurred</param>
    public void SetCommand(T_COMMAND Command, ECMPMessageResponseBase Response = null)
    {
      lock (_syncObject)
      {
        mCommand = Command;
        // The message is stored under the lock so the reader never sees a command paired with the
        // wrong message.
        mMessage = Response;
      }

      try
      {
        // A second signal before the reader wakes overwrites the first command and its release is
        // lost; only the latest command is returned.
        mSemaphore.Release();
      }
      catch (Exception)
      {
        //Eat exception
      }
    }

    /// <summary>
    /// Get a new command
    /// </summary>
    /// <param name="Command">The new command</param>
    /// <param name="Response">The response (message) that is to be sent (may be <c>null</c>)</param>
    /// <param name="Status">Status</param>
    /// <returns>Whether transmission was successful. If false, then the cause will be in Status</returns>
    public bool GetCommand(out T_COMMAND Command, out ECMPMessageResponseBase Response, out T_RESPONSE_STATUS Status)
    {
      // Blocks with no timeout until SetCommand or Release signals.
      mSemaphore.WaitOne();
      lock (_syncObject)
      {
        Command = mCommand;
        Response = mMessage;
        // Cleared after reading so a later Release with no new command returns no stale message.
        mMessage = null;
      }

      if (Command == T_COMMAND.MESSAGE)
      {
        Status = T_RESPONSE_STATUS.OK;
        return true;
      }
      else if (Command == T_COMMAND.FAILED_TO_TRANSMIT)
      {
        Status = T_RESPONSE_STATUS.FAILED_TO_TRANSMIT;
        return false;
      }
      else if (Command == T_COMMAND.CORRUPT)
      {
        Status = T_RESPONSE_STATUS.FAILED_UNEXPECTED_RESPONSE;
        return false;
      }
      else
      {
        Status = T_RESPONSE_STATUS.RESPONSE_TIMED_OUT;
        return false;
      }

    }


    /// <summary>
    /// Starts unsignalled with a maximum of one count, so GetCommand waits for the first signal.
    /// </summary>
    private Semaphore mSemaphore = new Semaphore(0, 1);
    private readonly object _syncObject = new Object();
  }
}
