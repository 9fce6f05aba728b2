using System.Diagnostics;

namespace FenveZa.CommsServer
{
    /// <summary>
    /// Represents the state of communications with a loop on a Comms24 port
    /// 
    /// </summary>
    class LoopNodeState
    {
        #region State Enumeration

        /// <summary>
        /// Represents the state of communication with a loop.
        /// </summary>
        public enum T_STATE
        {
            /// <summary>
            /// GOOD talks freely. FAIL_ONE and FAIL_TWO allow one attempt per hold-off period,
            /// taking FailOneHoldOffMs and FailTwoHoldOffMs from the timeouts.
            /// </summary>
            GOOD = 0,
            FAIL_ONE = 1,
            FAIL_TWO = 2
        }

        #endregion

        #region Class Variables

        /// <summary>
        /// Starts as GOOD with the stopwatch stopped.
        /// </summary>
        T_STATE mState;

        Stopwatch mStopwatch = new Stopwatch();

        #endregion

        #region Constructor

        public LoopNodeState()
        { 
        }

        #endregion

        #region Properties

        /// <summary>
        /// Is it ok to talk to this node?
        /// </summary>
        /// <returns>true if it should talk</returns>
        public bool ShouldTalk
        {
            // Reading this has a side effect. Once the hold-off has passed it restarts the
            // stopwatch, so each further attempt needs another full hold-off.
            get
            {
                if (mState == T_STATE.GOOD)
                {
                    return true;
                }
                else if (mState == T_STATE.FAIL_ONE)
                {
                    // Strictly greater than the hold-off. The timeout is read again on every call,
                    // so changing it takes effect at once.
                    if (mStopwatch.ElapsedMilliseconds > ECMPMessageRequestBase.Timeouts().FailOneHoldOffMs)
                    {
                        mStopwatch.Reset();
                        mStopwatch.Start();
                        return true;
                    }
                    else
                    {
                        return false;
                    }
                }
                else // FAIL_TWO
                {
                    if (mStopwatch.ElapsedMilliseconds > ECMPMessageRequestBase.Timeouts().FailTwoHoldOffMs)
                    {
                        mStopwatch.Reset();
                        mStopwatch.Start();
                        return true;
                    }
                    else
                    {
                        return false;
                    }
                }
            }
        }

        #endregion
        #region Methods

        /// <summary>
        /// Tells the state that comms was successful with this node.
        /// </summary>
        public void CommsSucceeded()
        {
            // Stopped but not reset. The leftover time is never read, because GOOD skips the
            // stopwatch and the next failure resets it.
            mStopwatch.Stop();
            mState = T_STATE.GOOD;
        }

        /// <summary>
        /// Tells the state that comms failed with this node.
        /// </summary>
        public void CommsFailed()
        {
            // FAIL_TWO is the last state. Further failures change neither the state nor the
            // stopwatch, so the hold-off keeps timing from its last restart.
            if (mState == T_STATE.GOOD)
            {
                // Reset followed by Start times from zero. Start alone would resume from the old
                // elapsed time.
                mStopwatch.Reset();
                mStopwatch.Start();
                mState = T_STATE.FAIL_ONE;
            }
            else if (mState == T_STATE.FAIL_ONE)
            {
                mStopwatch.Reset();
                mStopwatch.Start();
                mState = T_STATE.FAIL_TWO;
            }
        }

        #endregion
    }
}
