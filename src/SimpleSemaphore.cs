/*
 * Provides a one-slot signal built on a Semaphore with a maximum count of one, with a locked
 * counter that decides whether Release must signal.
 */
using System;
using System.IO.Ports;
using System.Net.NetworkInformation;
using System.Threading;
using CTCOMMSSERVERLib;

namespace FenveZa.CommsServer
{
    class SimpleSemaphore
    {
        private Semaphore mSemaphore = new Semaphore(0, 1);
        private readonly Object _syncObject = new Object();
        private int Count = 0;

        public bool Wait(int TimeoutMs = 0)
        {
            bool BlockCall = true;

            lock (_syncObject)
            {
                // Release never sets Count above 1, so this decrement always leaves Count at 0 or
                // below and every Wait goes on to the semaphore.
                Count--;
                BlockCall = (Count <= 0);
            }
            if (BlockCall)
            {
                // A timeout of 0 or less waits without limit; a positive timeout returns false if
                // no signal arrives in time.
                if (TimeoutMs <= 0)
                {
                    mSemaphore.WaitOne();
                }
                else
                {
                    return mSemaphore.WaitOne(TimeoutMs);
                }
            }

            return true;
        }
        public void Release()
        {
            bool DoWrite = true;
            lock (_syncObject)
            {
                // If Count is already 1, an earlier Release has not yet been consumed, so a second
                // signal is skipped.
                DoWrite = (Count <= 0);
                Count = 1;
            }

            if (DoWrite)
            {
                try
                {
                    mSemaphore.Release();
                }
                catch (Exception)
                {
                }
            }
        }
    }
}
