using FenveZa.Comms;
using System;
using System.Collections.Generic;
using System.Security;
using System.Security.Permissions;
using System.Threading;
using System.Windows.Forms;
using CTCOMMSSERVERLib;

namespace FenveZa.CommsServer
{
  /// <summary>
  /// Operation of low level communications port management
  /// </summary>
  class PortManager
  {
    /// <summary>
    /// Every access is made under a lock on this list, which also guards the reference counts.
    /// </summary>
    private static List<Port> mPorts = new List<Port>();
    private static Thread _uiThread;
    private static FormCommsHandler _commsForm;

    public PortManager()
    {
    }

    /// <summary>
    /// A communications port that is shared by the users of the same protocol
    /// </summary>
    public class Port : IDisposable
    {
      /// <summary>
      /// Shared by every user of this port; LoopReferenceCount tracks how many users hold it.
      /// </summary>
      private DataLoop mLoop;

      /// <summary>
      /// Usage reference count
      /// </summary>
      public int ReferenceCount { get; set; }

      /// <summary>
      /// The message queue that serves this port
      /// </summary>
      public MessageQueue Queue { get; set; }

      /// <summary>
      /// Serial port configuration (bitrate, COM number, Ethernet, etc)
      /// </summary>
      public Protocol PortProtocol { get; set; }

      /// <summary>
      /// Counter for configuring active data acquisition. If >0, 
      /// the data acquisition service must run.
      /// </summary>
      public int LoopReferenceCount { get; set; }

      /// <summary>
      /// Active data acquisition service, or null if not configured
      /// </summary>
      public DataLoop TheLoop { get => mLoop; set => mLoop = value; }

      /// <summary>
      /// Create a port
      /// </summary>
      public Port()
      {
        ReferenceCount = 0;
        LoopReferenceCount = 0;
        mLoop = null;
        Queue = new MessageQueue();
        PortProtocol = new Protocol();
      }

      /// <summary>
      /// If a data loop is running, invalidate its values for the parameters that have been written
      /// </summary>
      /// <param name="Address">The address of the receiver</param>
      /// <param name="Parameters">The parameters that have been written</param>
      public void InvalidateLoopParameters(CommsAddress Address, List<ParameterIDAndValueAndDPs> Parameters)
      {
        if (mLoop != null)
        {
          mLoop.InvalidateLoopParameters(Address, Parameters);
        }
      }

      /// <summary>
      /// Stop the port
      /// </summary>
      public void Stop()
      {
        // Stops the loop before the queue so the loop stops issuing requests before the queue
        // shuts down.
        if (mLoop != null)
        {
          mLoop.Stop();
        }
        Queue.Stop();
      }


      /// <summary>
      /// Dispose the object
      /// </summary>
      public void Dispose()
      {
        Stop();
      }
    }



    /// <summary>
    /// Prepare the communications layer
    /// </summary>
    public static void Initialise()
    {
      // The form handler is set only after the first call completes, which makes later calls
      // return at once.
      if (MessageQueue.FormHandler != null)
      {
        return;
      }

      var uiThreadCreated = new ManualResetEvent(false);

      // Runs the hidden form on its own thread so notifications are pumped even when the caller
      // has no message loop.
      _uiThread = new Thread(() =>
      {
        _commsForm = new FormCommsHandler();
        _commsForm.ShowInTaskbar = false;
        _commsForm.WindowState = FormWindowState.Minimized;

        // Waits for the window handle, not for Run to return, because engines need the handle
        // before they can register.
        _commsForm.HandleCreated += (o, e) =>
        {
          uiThreadCreated.Set();
        };

        Application.Run(_commsForm);
      })
      {
        Name = "Background Comms Message Pump Thread",
        IsBackground = true
      };

      // Windows Forms and the COM server need a single-threaded apartment.
      _uiThread.SetApartmentState(ApartmentState.STA);

      _uiThread.Start();

      // Blocks until the handle exists, so FormHandler is never published with a form that cannot
      // yet take messages.
      uiThreadCreated.WaitOne();

      MessageQueue.FormHandler = _commsForm;
    }

    /// <summary>
    /// Get a complete port identified with a protocol
    /// </summary>
    /// <param name="TheProtocol">The protocol that defines the port</param>
    /// <param name="Status">Status of the port (<c>T_STATUS.OK</c> if successfull)</param>
    /// <returns>The port that is identified with the protocol or <c>null</c> if not successful</returns>
    /// <remarks>If the protocol is recognised, a pointer to the port is returned, the port
    /// connection serving the port is also returned if it exists. If the protocol is not recognised
    /// the port connection is opened and then a port (if the connection is valid) is created.
    /// If the port connection is not valid (can't be opened) null is returned</remarks>
    public static PortManager.Port ForProtocol(Protocol TheProtocol, out T_STATUS Status)
    {
      Port ThePort = null;
      Status = T_STATUS.OK;

      lock (mPorts)
      {
        foreach (var port in mPorts)
        {
          if (port.PortProtocol.Equals(TheProtocol))
          {
            ThePort = port;
            break;
          }
        }
        if (ThePort == null)
        {//Need to create a new port
          // Stores a clone so a caller changing its Protocol afterwards cannot change this port's
          // identity in the list.
          ThePort = new Port();
          ThePort.PortProtocol = (Protocol)TheProtocol.Clone();
          Status = ThePort.Queue.Go(ThePort.PortProtocol);
          if (Status == T_STATUS.OK)
          {
            // A new port starts with a count of one, held by this caller.
            ThePort.ReferenceCount += 1;//To indicate that a port has been created for the protocol
            mPorts.Add(ThePort);
          }
          else
          {
            // A port whose queue fails to start is stopped and never added to the list, and the
            // caller gets null.
            ThePort.Queue.Stop();
            ThePort = null;
          }
        }
        else
        {
          ThePort.ReferenceCount += 1;
        }
      }
      return ThePort;
    }

    /// <summary>
    /// Release the use of a port connection
    /// </summary>
    /// <param name="ThePort">The port being released</param>
    public static void ReleasePort(PortManager.Port ThePort)
    {
      lock (mPorts)
      {
        ThePort.ReferenceCount -= 1;
        // The queue is stopped when the last user releases the port; the match below is on
        // protocol, so it removes the listed port equal to this one.
        if (ThePort.ReferenceCount <= 0)
        {
          ThePort.Queue.Stop();
          for (int Index = 0; Index < mPorts.Count; Index++)
          {
            if (mPorts[Index].PortProtocol.Equals(ThePort.PortProtocol))
            {
              mPorts.RemoveAt(Index);
              break;
            }
          }
        }
      }
    }

    /// <summary>
    /// Remove a data acquisition loop
    /// </summary>
    /// <param name="TheLoop">The loop that is to be stopped</param>
    public static void ReleaseLoop(DataLoop TheLoop)
    {
      lock (mPorts)
      {
        foreach (var port in mPorts)
        {
          if (port.TheLoop == TheLoop)
          {
            port.LoopReferenceCount -= 1;
            //And release the port
            ReleasePort(port);
            if (port.LoopReferenceCount <= 0)
            {
              // The loop is disposed only when its last user releases it.
              port.TheLoop = null;
              port.LoopReferenceCount = 0;
              TheLoop.Dispose();
              // Breaking here also avoids continuing over a list that ReleasePort may have
              // changed.
              break;
            }
          }
        }
      }
    }

    /// <summary>
    /// Get the data acquisition loop for a protocol, creating it if it is not already running
    /// </summary>
    /// <param name="TheProtocol">The protocol that defines the port</param>
    /// <param name="Status">Status (<c>T_STATUS.OK</c> if successful)</param>
    /// <returns>The data loop or <c>null</c> if not successful</returns>
    public static DataLoop LoopForProtocol(Protocol TheProtocol, out T_STATUS Status)
    {
      Port ThePort = null;
      DataLoop TheLoop = null;
      // ForProtocol takes the list lock itself, and the loop is then taken under that same lock,
      // which ReleaseLoop also holds while it counts down and disposes a loop.
      ThePort = ForProtocol(TheProtocol, out Status);
      if (Status == T_STATUS.OK)
      {
        lock (mPorts)
        {
          if (ThePort.TheLoop == null)
          {
            // The loop is created under the list lock so two callers cannot start two loops on the
            // same port.
            TheLoop = new DataLoop(TheProtocol, out Status);
            if (Status == T_STATUS.OK)
            {
              ThePort.TheLoop = TheLoop;
              ThePort.LoopReferenceCount = 1;
            }
            else
            {
              // The port reference taken above is given back when the loop fails to start.
              TheLoop.Dispose();
              ReleasePort(ThePort);
              TheLoop = null;
            }
          }
          else
          {//Already running
            ThePort.LoopReferenceCount += 1;
            TheLoop = ThePort.TheLoop;
          }
        }
      }
      else
      {
        Status = T_STATUS.FAILED;
        TheLoop = null;
      }
      return TheLoop;
    }
  }
}
