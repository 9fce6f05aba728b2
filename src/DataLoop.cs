/*
 * Polls parameter values from remote nodes in turn on a background worker and reports the results
 * to the users that asked for them. Callers register (address, parameter) pairs, and parameters
 * are grouped into one node per address, with per-user state. The worker builds a read of up to 10
 * parameters from the current node and sends it through an asynchronous comms user. It then waits
 * on a semaphore until the response callback stores the result and releases it, applies the values
 * and node health, and builds the next read. All shared state, including the stored response, is
 * guarded by locking mLoopNodes.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;

namespace FenveZa.CommsServer
{
    internal class DataLoop
        : System.IDisposable
    {
        /// <summary>
        /// One node per distinct address, in poll order; the list object is also the lock for every
        /// shared field below.
        /// </summary>
        private List<LoopNode> mLoopNodes;
        /// <summary>
        /// Runs mWorker_DoWork, which sends one request at a time and waits for its response before
        /// sending the next.
        /// </summary>
        private BackgroundWorker mWorker;
        /// <summary>
        /// Wakes the worker early; KickWorker releases it whenever nodes, parameters, responses or
        /// cancellation change.
        /// </summary>
        private SimpleSemaphore mSemaphore;
        private ECMPReadWithTypeResponse mResponse;
        private T_RESPONSE_STATUS mResponseStatus;
        /// <summary>
        /// Set by SetResponse and cleared by GetResponse, so each stored response is consumed at
        /// most once.
        /// </summary>
        private bool mResponseAvailable;
        private ASynchronousCommsUser mASyncUser;

        private void ClearResponse()
        {
            lock (mLoopNodes)
            {
                mResponse = null;
                mResponseStatus = T_RESPONSE_STATUS.FAILED_FILE_ERROR_RESPONSE;
            }
        }

        /// <summary>
        /// Called from the comms callback thread; a response that has not been consumed yet is
        /// overwritten by the next one.
        /// </summary>
        private void SetResponse(ECMPReadWithTypeResponse theResponse, T_RESPONSE_STATUS theResponseStatus)
        {
            lock (mLoopNodes)
            {
                mResponse = theResponse;
                mResponseStatus = theResponseStatus;
                mResponseAvailable = true;
            }
        }

        /// <summary>
        /// Takes no lock itself, so every caller must already hold the lock on mLoopNodes; returns
        /// the first node whose address is equal, or null.
        /// </summary>
        private LoopNode GetNode(CommsAddress address)
        {
            if (mLoopNodes == null) return null;
            foreach (LoopNode node in mLoopNodes)
                if (node.Address.Equals(address))
                    return node;
            return null;
        }

        /// <summary>
        /// Hands the stored response to the worker exactly once; the time stamp comes from the
        /// response, falls back to DateTime.Now when the status arrived without a read response,
        /// and is new DateTime(0) when nothing is waiting.
        /// </summary>
        private bool GetResponse(out ECMPReadWithTypeResponse theResponse, out T_RESPONSE_STATUS theResponseStatus, out DateTime timeStamp)
        {
            bool result = false;
            theResponse = null;
            theResponseStatus = T_RESPONSE_STATUS.FAILED_FILE_ERROR_RESPONSE;
            lock (mLoopNodes)
            {
                if (mResponseAvailable)
                {
                    theResponse = mResponse;
                    theResponseStatus = mResponseStatus;
                    if (mResponse != null)
                        timeStamp = mResponse.TimeStamp;
                    else
                        timeStamp = DateTime.Now;
                    mResponseAvailable = false;
                    result = true;
                }
                else
                {
                    timeStamp = new DateTime(0);
                }
            }
            return result;
        }

        /// <summary>
        /// Marks the listed parameters of one node as failed reads, so the next good read counts as
        /// an OK change and is reported to every user of those parameters; null or empty input does
        /// nothing.
        /// </summary>
        public void InvalidateLoopParameters(CommsAddress Address, List<ParameterIDAndValueAndDPs> Parameters)
        {
            if (Address == null)
                return;
            if (Parameters == null)
                return;
            if (Parameters.Count == 0)
                return;
            LoopNode node;
            lock (mLoopNodes)
            {
                node = GetNode(Address);
                if (node != null)
                {
                    foreach (ParameterIDAndValueAndDPs par in Parameters)
                        node.InvalidateParameter(par.ParameterID);
                }
            }
            KickWorker();
        }

        /// <summary>
        /// Creates the node for an address on its first use; adding the same user twice to a
        /// parameter keeps the first tag. The kick lets an idle worker start polling at once
        /// instead of waiting out the semaphore timeout.
        /// </summary>
        public void AddParameter(DataLoopUser loopUser, CommsAddress address, ParameterID theParameter, object Tag)
        {
            if (loopUser == null)
                return;
            LoopNode node;
            lock (mLoopNodes)
            {
                node = GetNode(address);
                if (node == null)
                {
                    node = new LoopNode(address);
                    mLoopNodes.Add(node);
                }
                node.AddParameter(loopUser, theParameter, Tag);
            }
            KickWorker();
        }

        /// <summary>
        /// A node left with no parameters is dropped from the loop, so GetIndexes never needs to
        /// handle it afterwards.
        /// </summary>
        public void RemoveUserForParameter(DataLoopUser loopUser, CommsAddress address, ParameterID theParameter)
        {
            if (loopUser == null)
                return;
            LoopNode node;
            lock (mLoopNodes)
            {
                node = GetNode(address);
                if (node != null)
                {
                    node.RemoveUserForParameter(loopUser, theParameter);
                    if (node.Parameters.Count == 0)
                        mLoopNodes.Remove(node);
                }
            }
        }

        /// <summary>
        /// Removes this user from every node; empty nodes are collected first and removed after the
        /// loop, because removing from mLoopNodes while enumerating it would throw.
        /// </summary>
        public void RemoveUserForParameter(DataLoopUser loopUser)
        {
            if (loopUser == null)
                return;
            lock (mLoopNodes)
            {
                List<LoopNode> nodesToDelete = new List<LoopNode>();
                foreach (LoopNode node in mLoopNodes)
                {
                    node.RemoveUserForAllParameters(loopUser);
                    if (node.Parameters.Count == 0)
                        nodesToDelete.Add(node);
                }
                foreach (LoopNode node in nodesToDelete)
                    mLoopNodes.Remove(node);
            }
        }

        public void ClearLoop()
        {
            lock (mLoopNodes)
            {
                foreach (LoopNode node in mLoopNodes)
                    node.Parameters.Clear();
                mLoopNodes.Clear();
            }
        }

        /// <summary>
        /// Starts the comms user before subscribing to its responses, then starts the worker and
        /// kicks it once so polling begins without waiting for a timeout; status reports the result
        /// of starting the comms user.
        /// </summary>
        public DataLoop(Protocol theProtocol, out T_STATUS status)
        {
            mLoopNodes = new List<LoopNode>();
            mSemaphore = new SimpleSemaphore();
            mResponse = null;
            mResponseStatus = T_RESPONSE_STATUS.FAILED_FILE_ERROR_RESPONSE;
            mASyncUser = new ASynchronousCommsUser();
            status = mASyncUser.Go(theProtocol);
            mASyncUser.Response += new ASynchronousCommsUser.ResponseHandler(mASyncUser_Response);
            mWorker = new BackgroundWorker();
            mWorker.WorkerSupportsCancellation = true;
            mWorker.DoWork += new DoWorkEventHandler(mWorker_DoWork);
            mWorker.RunWorkerAsync();
            KickWorker();
        }

        /// <summary>
        /// Unsubscribes before stopping the comms user so no late response is stored; the final
        /// kick wakes the worker from its wait so it sees cancellation at once.
        /// </summary>
        public void Stop()
        {
            ClearLoop();
            mASyncUser.Response -= new ASynchronousCommsUser.ResponseHandler(mASyncUser_Response);
            mASyncUser.Stop();
            mWorker.CancelAsync();
            KickWorker();
        }
        /// <summary>
        /// Any response data that is not a read response is stored as null with its status, so the
        /// worker still sees that the outstanding request finished.
        /// </summary>
        void mASyncUser_Response(ASynchronousCommsUser user, object theResponseData, T_RESPONSE_STATUS status)
        {
            ECMPReadWithTypeResponse readResponse = null;
            if (theResponseData is ECMPReadWithTypeResponse)
                readResponse = (ECMPReadWithTypeResponse)theResponseData;
            SetResponse(readResponse, status);
            KickWorker();
        }

        /// <summary>
        /// Moves the cursor past the end of the node list or past the end of the current node,
        /// wrapping to the first node. For example, with two nodes and cursor (2, 0), it resets to
        /// (0, 0); with cursor (0, 12) on a node of 12 parameters, it moves to (1, 0). It returns
        /// false for an empty loop or when the node it lands on has no parameters.
        /// </summary>
        private bool GetIndexes(ref int nodeIndex, ref int parameterIndex)
        {
            bool result = false;
            if (mLoopNodes.Count != 0)
            {
                if (nodeIndex >= mLoopNodes.Count)
                {
                    nodeIndex = 0;
                    parameterIndex = 0;
                }
                LoopNode node = mLoopNodes[nodeIndex];
                if (parameterIndex >= node.Parameters.Count)
                {
                    nodeIndex++;
                    if (nodeIndex >= mLoopNodes.Count)
                        nodeIndex = 0;
                    parameterIndex = 0;
                }
                result = nodeIndex < mLoopNodes.Count && parameterIndex < mLoopNodes[nodeIndex].Parameters.Count;
            }
            return result;
        }

        /// <summary>
        /// Builds the next read at the cursor and advances the cursor. Address and request stay
        /// null when the loop is empty or the node is skipped because it should not be talked to.
        /// </summary>
        private void GetECMPReadWithTypeRequest(out CommsAddress address, out ECMPReadWithTypeRequest request, ref int nodeIndex, ref int parameterIndex)
        {
            address = null;
            request = null;
            lock (mLoopNodes)
            {
                if (GetIndexes(ref nodeIndex, ref parameterIndex))
                {
                    LoopNode node = mLoopNodes[nodeIndex];
                    int parametersRead = 0;
                    int originalParameterIndex = parameterIndex;
                    bool finishNode = false;
                    // A node whose state says not to talk is skipped whole: no request is made and
                    // the cursor moves to the next node.
                    if (node.ShouldTalk)
                    {

                        // Reads wrap within the node to fill up to 10 IDs, stopping if they get
                        // back to the starting index. For example, with 12 parameters starting at
                        // index 10, the read holds 10, 11 and then 0 to 7, and finishNode moves
                        // the cursor to the next node. With 5 parameters starting at 0, it holds 0
                        // to 4.
                        List<ParameterID> IDs = new List<ParameterID>();
                        // Try and add 10 parameters to this read.
                        do
                        {
                            LoopParameter lp = node.Parameters[parameterIndex];
                            IDs.Add(lp.Value.ParameterID);
                            parametersRead++;
                            parameterIndex++;
                            if (parameterIndex >= node.Parameters.Count)
                            {
                                finishNode = true;
                                parameterIndex = 0;
                            }
                        }
                        while (parametersRead != 10 && parameterIndex != originalParameterIndex);

                        request = new ECMPReadWithTypeRequest();
                        request.Parameters = IDs;
                        address = mLoopNodes[nodeIndex].Address;
                    }
                    else
                    {
                        finishNode = true;
                    }
                    // After a wrap or a skip the next call starts on the next node at index 0;
                    // otherwise the cursor stays on this node just past the last ID read.
                    if (finishNode)
                    {
                        nodeIndex++;
                        parameterIndex = 0;
                    }
                }
            }
        }

        /// <summary>
        /// Values are matched to the request by position: the i-th value belongs to the i-th
        /// requested ID. Extra values beyond the request are ignored, and a node removed while the
        /// read was in flight is skipped.
        /// </summary>
        private void ProcessReceive(CommsAddress address, ECMPReadWithTypeRequest request, ECMPReadWithTypeResponse response)
        {
            if (response != null && response.ParameterValues != null)
            {
                lock (mLoopNodes)
                {
                    LoopNode node = GetNode(address);
                    if (node != null)
                    {
                        int i;
                        for (i = 0; i < response.ParameterValues.Count; i++)
                        {
                            if (i >= request.Parameters.Count)
                            {
                                break;
                            }
                            ParameterWithType pwt = response.ParameterValues[i];
                            // The per-value status decides whether this one parameter is reported
                            // as good or bad; the node as a whole is judged separately by the
                            // caller.
                            if (pwt.ValueAndStatus.OK)
                            {
                                node.IndicateGoodParameter(request.Parameters[i], pwt, response.TimeStamp);
                            }
                            else
                            {
                                node.IndicateBadParameter(request.Parameters[i], pwt, response.TimeStamp);
                            }
                        }
                    }
                }
            }
        }

        private void IndicateBadNode(CommsAddress address)
        {
            lock (mLoopNodes)
            {
                LoopNode node = GetNode(address);
                if (node != null)
                    node.IndicateBadNode();
            }
        }
        private void IndicateGoodNode(CommsAddress address)
        {
            lock (mLoopNodes)
            {
                LoopNode node = GetNode(address);
                if (node != null)
                    node.IndicateGoodNode();
            }
        }


        /// <summary>
        /// The worker has two states: request null means nothing is outstanding, so it builds and
        /// sends the next read; request set means it is waiting for that read's response. The
        /// cursor indices live only on this thread.
        /// </summary>
        private void mWorker_DoWork(object sender, DoWorkEventArgs e)
        {
            int currentLoopNodeIndex = 0;
            int currentLoopParameterIndex = 0;
            ECMPReadWithTypeRequest request = null;
            CommsAddress address = null;
            while (!mWorker.CancellationPending)
            {
                // Returns on a kick or after the default total timeout; with a request outstanding
                // and no response yet, the loop simply waits again.
                mSemaphore.Wait(ECMPMessageRequestBase.Timeouts().TotalDefaultTimeout);
                if (mWorker.CancellationPending)
                {
                    break;
                }
                if (request == null)
                {
                    GetECMPReadWithTypeRequest(out address, out request, ref currentLoopNodeIndex, ref currentLoopParameterIndex);
                    if (request != null)
                    {
                        // A short pause before each send spaces out consecutive requests.
                        System.Threading.Thread.Sleep(10);
                        // A send that fails marks the node bad and clears the request, so the next
                        // pass tries the next read rather than waiting for a response that will
                        // not come.
                        if (mASyncUser.ReadWithType(address, request) != T_STATUS.OK)
                        {
                            IndicateBadNode(address);
                            request = null;
                        }
                    }
                }
                else
                {
                    ECMPReadWithTypeResponse response;
                    T_RESPONSE_STATUS status;
                    DateTime timeStamp;
                    if (GetResponse(out response, out status, out timeStamp))
                    {
                        // A non-OK response status counts against the whole node, and none of its
                        // values are applied.
                        if (status == T_RESPONSE_STATUS.OK)
                        {
                            ProcessReceive(address, request, response);
                            IndicateGoodNode(address);
                        }
                        else
                        {
                            IndicateBadNode(address);
                        }

                        // The next read is sent right after a response is handled, so a busy loop
                        // never waits on the semaphore between reads.
                        GetECMPReadWithTypeRequest(out address, out request, ref currentLoopNodeIndex, ref currentLoopParameterIndex);
                        if (request != null)
                        {
                            System.Threading.Thread.Sleep(10);
                            if (mASyncUser.ReadWithType(address, request) != T_STATUS.OK)
                            {
                                IndicateBadNode(address);
                                request = null;
                            }
                        }
                    }
                }
            }
            // Empties the loop when the worker exits after cancellation.
            ClearLoop();
        }

        /// <summary>
        /// Exceptions from releasing the semaphore are caught and ignored, so callers such as Stop
        /// and the response callback are not interrupted by them.
        /// </summary>
        private void KickWorker()
        {
            try
            {
                mSemaphore.Release();
            }
            catch (Exception)
            {

            }
        }

        public void Dispose()
        {
            Stop();
        }

        /// <summary>
        /// class to hold the parameters for a specific node
        /// </summary>
        private class LoopNode
        {
            /// <summary>
            /// Tracks whether this node's comms are succeeding; it is fed by IndicateGoodNode and
            /// IndicateBadNode and read through ShouldTalk.
            /// </summary>
            private readonly LoopNodeState _nodeState;
            public List<LoopParameter> Parameters
            {
                get;
                private set;
            }
            public CommsAddress Address
            {
                get;
                private set;
            }

            public LoopNode(CommsAddress theAddress)
            {
                Address = theAddress;
                Parameters = new List<LoopParameter>();
                _nodeState = new LoopNodeState();
            }

            public void InvalidateParameter(ParameterID theParameter)
            {
                foreach (LoopParameter parameter in Parameters)
                {
                    if (parameter.Value.ParameterID.Equals(theParameter))
                    {
                        // Only the first parameter with the ID is changed; a FAIL_READ status
                        // makes OK false, so the next good read is reported as an OK change.
                        parameter.Status = T_PARAMETER_ACCESS_STATUS.FAIL_READ;
                        break;
                    }
                }
            }

            /// <summary>
            /// Add a parameter that can be requested in the loop. If the parameter already exists
            /// then the user is added to it so that we know this parameter has more than one request for it.
            /// </summary>
            /// <param name="theUser">The person making the parameter request</param>
            /// <param name="theParameter">The actual parameter</param>
            public void AddParameter(DataLoopUser theUser, ParameterID theParameter, object tag)
            {
                LoopParameter p = null;

                foreach (LoopParameter par in Parameters)
                {
                    if (par.Value.ParameterID.Equals(theParameter))
                    {
                        p = par;
                        break;
                    }
                }
                // if the parameter is not already known, then add it to the end.
                if (p == null)
                {
                    // A new parameter starts with FAIL_READ status and a fresh value, so its first
                    // good read reports as changed.
                    p = new LoopParameter();
                    p.Value.ParameterID = theParameter;
                    p.Value.Value = new ParameterValue();
                    Parameters.Add(p);
                }
                p.AddUser(theUser, tag);
            }

            /// <summary>
            /// Indicate that a user no longer wants a parameter value. If this is the last
            /// remaining request for the parameter, then remove it from the loop.
            /// </summary>
            /// <param name="theUser">The person who's request for the parameter is to be removed</param>
            /// <param name="theParameter">The parameter in question.</param>
            public void RemoveUserForParameter(DataLoopUser theUser, ParameterID theParameter)
            {
                foreach (LoopParameter par in Parameters)
                {
                    if (par.Value.ParameterID.Equals(theParameter))
                    {
                        par.RemoveUser(theUser);
                        if (par.NumberOfUsers == 0)
                            Parameters.Remove(par);
                        // The break right after Remove stops the foreach before it moves on over
                        // the changed list.
                        break;
                    }
                }
            }

            /// <summary>
            /// Indicate that the user does not want to fetch any parameters on the loop
            /// </summary>
            /// <param name="theUser">The person who wants to clear the loop</param>
            public void RemoveUserForAllParameters(DataLoopUser theUser)
            {
                // Removals are deferred to a second loop because Parameters cannot be modified
                // while it is being enumerated.
                List<LoopParameter> parametersToDelete = new List<LoopParameter>();
                foreach (LoopParameter par in Parameters)
                {

                    par.RemoveUser(theUser);
                    if (par.NumberOfUsers == 0)
                        parametersToDelete.Add(par);
                }
                foreach (LoopParameter par in parametersToDelete)
                    Parameters.Remove(par);

            }

            /// <summary>
            /// Only the first parameter with the ID is updated.
            /// </summary>
            public void IndicateGoodParameter(ParameterID parID, ParameterWithType theParameter, DateTime timeStamp)
            {
                foreach (LoopParameter par in Parameters)
                {
                    if (par.Value.ParameterID.Equals(parID))
                    {
                        // Both change flags compare against the stored state before it is
                        // overwritten below, so the order of these lines matters.
                        bool OKChanged = !par.OK.Equals(theParameter.ValueAndStatus.OK);
                        bool ValueChanged = !par.Value.Value.Equals(theParameter.ValueAndStatus.Value);
                        par.Status = theParameter.ValueAndStatus.Status;
                        par.Value.DecimalPlaces = theParameter.DecimalPlaces;
                        par.Value.Value = theParameter.ValueAndStatus.Value;
                        foreach (DataLoopUser User in par.Users)
                        {
                            // RequiresUpdate is evaluated first, so each user's pending flag is
                            // always cleared. A user is told if its flag was set, as for a newly
                            // added user, or if OK or the value changed.
                            if (par.RequiresUpdate(User, false) || OKChanged || ValueChanged)
                                User.InternalLoopParameterUpdated(Address, true, par.Value,
                                    par.TagForUser(User), timeStamp, par.Status);
                        }
                        break;
                    }
                }
            }

            /// <summary>
            /// Stores the new status but keeps the last good value and decimal places, which are
            /// passed on to users.
            /// </summary>
            public void IndicateBadParameter(ParameterID parID, ParameterWithType theParameter, DateTime timeStamp)
            {
                foreach (LoopParameter par in Parameters)
                {
                    if (par.Value.ParameterID.Equals(parID))
                    {
                        bool OKChanged = !par.OK.Equals(theParameter.ValueAndStatus.OK);
                        par.Status = theParameter.ValueAndStatus.Status;
                        foreach (DataLoopUser User in par.Users)
                        {
                            // Because OKChanged is tested first, a user's pending flag is cleared
                            // only when OK did not change.
                            if (OKChanged || par.RequiresUpdate(User, false))
                                User.InternalLoopParameterUpdated(Address, false, par.Value,
                                    par.TagForUser(User), timeStamp, par.Status);
                        }
                        break;
                    }
                }
            }

            public bool ShouldTalk
            {
                get
                {
                    return _nodeState.ShouldTalk;
                }
            }


            public void IndicateGoodNode()
            {
                _nodeState.CommsSucceeded();
            }

            /// <summary>
            /// Only parameters that are currently OK are set to FAIL_READ and reported, once each.
            /// Repeated node failures produce no further reports until a good read restores them.
            /// Every report shares one time stamp.
            /// </summary>
            public void IndicateBadNode()
            {
                DateTime now = DateTime.Now;
                _nodeState.CommsFailed();
                // Indicate to the users of the failed parameters that we could not talk to the drive.
                foreach (LoopParameter par in Parameters)
                {
                    if (par.OK)
                    {
                        par.Status = T_PARAMETER_ACCESS_STATUS.FAIL_READ;
                        foreach (DataLoopUser user in par.Users)
                        {
                            user.InternalLoopParameterUpdated(Address, par.OK, par.Value, 
                                par.TagForUser(user), now, par.Status);
                            // Clears the pending flag, since this failure report counts as the
                            // user's update.
                            par.RequiresUpdate(user, false);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Class to hold the data for a particular parameter. 
        /// </summary>
        private class LoopParameter
        {
            /// <summary>
            /// One entry per user of this parameter, holding that user's pending-update flag and
            /// tag.
            /// </summary>
            private readonly Dictionary<DataLoopUser, UserState> _users;
            public T_PARAMETER_ACCESS_STATUS Status;
            public readonly ParameterIDAndValueAndDPs Value;

            /// <summary>
            /// Returns a copy of the keys, so callers can call back into users while looping
            /// without enumerating the dictionary itself.
            /// </summary>
            public IEnumerable<DataLoopUser> Users
            {
                get
                {
                    DataLoopUser[] results = new DataLoopUser[_users.Keys.Count];
                    _users.Keys.CopyTo(results, 0);
                    return results;
                }
            }

            /// <summary>
            /// True for OK, OK_CLAMPED and OK_CONVERTED; any other status counts as a failed read.
            /// </summary>
            public bool OK
            {
                get
                {
                    return (((Status == T_PARAMETER_ACCESS_STATUS.OK) ||
                        (Status == T_PARAMETER_ACCESS_STATUS.OK_CLAMPED) ||
                        (Status == T_PARAMETER_ACCESS_STATUS.OK_CONVERTED)));
                }
            }

            public int NumberOfUsers
            {
                get
                {
                    return _users.Count;
                }
            }

            /// <summary>
            /// Equality is by parameter ID only, which is what lets List.Remove in LoopNode find
            /// the entry to delete.
            /// </summary>
            public override bool Equals(object obj)
            {
                if (obj == null)
                    return false;
                if (!(obj is LoopParameter))
                    return false;
                return Value.ParameterID.Equals(((LoopParameter)obj).Value.ParameterID);
            }

            public LoopParameter()
            {
                Status = T_PARAMETER_ACCESS_STATUS.FAIL_READ;
                Value = new ParameterIDAndValueAndDPs(null, null, -1);
                _users = new Dictionary<DataLoopUser, UserState>();
            }

            /// <summary>
            /// A user already present keeps its original tag; a new user starts with an update
            /// pending, so it gets the next read's value even if nothing changed.
            /// </summary>
            public void AddUser(DataLoopUser user, object Tag)
            {
                if (_users.ContainsKey(user))
                    return;
                _users.Add(user, new UserState(true, Tag));
            }

            public object TagForUser(DataLoopUser User)
            {
                if (_users.ContainsKey(User))
                    return _users[User].Tag;
                return null;
            }

            public void RemoveUser(DataLoopUser user)
            {
                if (_users.ContainsKey(user))
                    _users.Remove(user);
            }

            /// <summary>
            /// Reads the pending flag without changing it; unknown users give false.
            /// </summary>
            public bool RequiresUpdate(DataLoopUser user)
            {
                if (!_users.ContainsKey(user))
                    return false;
                return _users[user].UpdatePending;
            }

            /// <summary>
            /// Swaps the flag: it returns the old value and stores the new one, so
            /// RequiresUpdate(user, false) both tests and clears. Unknown users give false and
            /// nothing is stored.
            /// </summary>
            public bool RequiresUpdate(DataLoopUser user, bool requiresUpdate)
            {
                if (!_users.ContainsKey(user))
                    return false;
                bool result = _users[user].UpdatePending;
                _users[user].UpdatePending = requiresUpdate;
                return result;
            }

            /// <summary>
            /// UpdatePending is the pending-update flag; Tag is the caller's tag, handed back with each
            /// report.
            /// </summary>
            private class UserState
            {
                public UserState(bool TheUpdatePending, object TheTag)
                {
                    UpdatePending = TheUpdatePending;
                    Tag = TheTag;
                }
                public bool UpdatePending
                {
                    get;
                    set;
                }

                public object Tag
                {
                    get;
                    set;
                }
            }
        }
    }
}
