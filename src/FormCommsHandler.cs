using System;
using System.Collections.Generic;
using System.Windows.Forms;

namespace FenveZa.CommsServer
{
  /// <summary>
  /// A hidden window that handlers communications messages for the interface
  /// </summary>
  class FormCommsHandler : Form
  {
    /// <summary>
    /// Notification message ids are allocated upward from this base, so the first engine gets one
    /// above it.
    /// </summary>
    private const int NotificationMessageIDBase = 40002;
    private Dictionary<int, ECMPTxRxLayer> mEngines;
    private List<int> mFreeMessageIDs;
    private int mLastMessageID;
    private int mHandle;
    private System.ComponentModel.IContainer components;

    /// <summary>
    /// Create the form
    /// </summary>
    public FormCommsHandler()
    {
      mEngines = new Dictionary<int, ECMPTxRxLayer>();
      mFreeMessageIDs = new List<int>();
      // The first engine registered gets the base plus one.
      mLastMessageID = NotificationMessageIDBase;
      InitializeComponent();
      this.HandleCreated += delegate(object o, EventArgs e)
      {
        // Caches the handle as an int so other threads can read it without touching the Handle
        // property of a control owned by another thread.
        mHandle = (int)Handle;
      };
      // Hides the form as soon as it is shown so the message pump has no visible window.
      Shown += delegate(object o, EventArgs e) { Visible = false; };
    }

    /// <summary>
    /// Associate a notification message with an interface
    /// </summary>
    /// <param name="Engine">The interface</param>
    /// <param name="NotificationMessageID">The message id allocated to the interface</param>
    /// <param name="WinHandle">The windows handle associated with this form</param>
    public void SetEngine(ECMPTxRxLayer Engine, out int NotificationMessageID, out int WinHandle)
    {
      int ID = 0;
      WinHandle = mHandle;
      lock (mEngines)
      {
        // Ids freed by RemoveEngine are reused before new ones are allocated, so ids stay bounded
        // by the peak number of engines.
        if (mFreeMessageIDs.Count == 0)
        {
          mLastMessageID++;
          ID = mLastMessageID;
        }
        else
        {
          ID = mFreeMessageIDs[0];
          mFreeMessageIDs.RemoveAt(0);
        }
        mEngines.Add(ID, Engine);
      }
      NotificationMessageID = ID;
    }

    /// <summary>
    /// Remove the association between an interface and its notification message
    /// </summary>
    /// <param name="Engine">The engine</param>
    public void RemoveEngine(ECMPTxRxLayer Engine)
    {
      lock (mEngines)
      {
        // Breaking straight after Remove avoids enumerating a dictionary that has changed, which
        // would throw.
        foreach (int Key in mEngines.Keys)
        {
          if (mEngines[Key] == Engine)
          {
            mFreeMessageIDs.Add(Key);
            mEngines.Remove(Key);
            break;
          }
        }
      }
    }

    protected override void WndProc(ref Message m)
    {
      ECMPTxRxLayer Engine = null;
      // Only the lookup is done under the lock; the engine call is made outside it so a callback
      // that registers or removes an engine cannot deadlock.
      lock (mEngines)
      {
        if (mEngines.ContainsKey(m.Msg))
        {
          Engine = mEngines[m.Msg];
        }
      }
      if (Engine != null)
      {
        Engine.ProcessWindowsMessage(m.WParam.ToInt32(), m.LParam.ToInt32());
      }
      // Every message still goes to the base handler, including engine notifications.
      base.WndProc(ref m);
    }

    /// <summary>
    /// Clean up any resources being used
    /// </summary>
    /// <param name="disposing">true if managed resources should be disposed</param>
    protected override void Dispose(bool disposing)
    {
      if (disposing && components != null)
      {
        components.Dispose();
      }
      base.Dispose(disposing);
    }

    private void InitializeComponent()
    {
      components = new System.ComponentModel.Container();
      this.AutoScaleMode = AutoScaleMode.Font;
      this.Text = "FormCommsHandler";
    }
  }
}
