using System.ComponentModel;
using System;

namespace FenveZa.CommsServer
{
    /// <summary>
    /// Event data for a change in a parameter value on the data loop.
    /// </summary>
    public sealed class ParameterUpdatedEventArgs : EventArgs
    {
        /// <summary>
        /// Carries one report. Parameter is the loop's own object, and later reads may update it in
        /// place.
        /// </summary>
        public ParameterUpdatedEventArgs(CommsAddress address, bool parameterOK, ParameterIDAndValueAndDPs parameter,
            object tag, DateTime timeStamp, T_PARAMETER_ACCESS_STATUS status)
        {
            Address = address;
            Ok = parameterOK;
            Parameter = parameter;
            Tag = tag;
            TimeStamp = timeStamp;
            Status = status;
        }
        public bool Ok { get; private set; }
        public ParameterIDAndValueAndDPs Parameter { get; private set; }
        public T_PARAMETER_ACCESS_STATUS Status { get; private set; }
        public CommsAddress Address { get; private set; }
        public DateTime TimeStamp { get; private set; }
        public object Tag{ get; private set; }
    }

    /// <summary>
    /// This class is a user of the DataLoop class and makes use of it in
    /// an asynchronous fashion
    /// </summary>
    public class DataLoopUser : IDisposable
    {
        private DataLoop mLoop;
        private readonly AsyncOperation mOperation;
        /// <summary>
        /// Delegate for indicating a change in a parameter value on the data loop,
        /// without the address or tag of the parameter.
        /// </summary>
        [Obsolete("This delegate should no longer be used. Instead use the ParameterValueUpdate event.")]
        public delegate void ParameterUpdatedHandler(DataLoopUser User, bool ParameterOK, ParameterIDAndValueAndDPs Parameter);

        /// <summary>
        /// Delegate for indicating a change in a parameter value on the data loop,
        /// with the address and tag of the parameter.
        /// </summary>
        [Obsolete ("This delegate should no longer be used. Instead use the ParameterValueUpdate event.")]
        public delegate void ParameterWithAddressUpdatedHandler(DataLoopUser User, CommsAddress Address,
                                                                bool ParameterOK, ParameterIDAndValueAndDPs Parameter, object Tag);

        /// <summary>
        /// Constructs an instance of DataLoopUser and initialises the port manager (if not already done).
        /// </summary>
        public DataLoopUser()
        {
            PortManager.Initialise();
            // get the synchronisation context we are being constructed in.
            mOperation = AsyncOperationManager.CreateOperation(null);
        }

        /// <summary>
        /// Stop gets all the parameter on the loop that the user required removed from it, then
        /// unregisters the user from the loop and calls ReleaseLoop() on the PortManager.
        /// </summary>
        public void Stop()
        {
            if (mLoop != null)
            {
                mLoop.RemoveUserForParameter(this);
                PortManager.ReleaseLoop(mLoop);
                mLoop = null;
            }
        }

        /// <summary>
        /// Go() instructs the sytem to set up a DataLoop instance that communicates to the
        /// servers according to the protocol passed in.
        /// </summary>
        /// <param name="TheProtocol">The protocol being use to communicate with the servers</param>
        /// <returns>T_STATUS.OK if everything is in order.  Any other value otherwise.</returns>
        public T_STATUS Go(Protocol TheProtocol)
        {
            // Stop runs first, so a user is attached to at most one loop at a time.
            Stop();
            T_STATUS status;
            mLoop = PortManager.LoopForProtocol(TheProtocol, out status);
            return status;
        }

        /// <summary>
        /// Adds a parameter to be polled via the data loop.  Note that all parameters 
        /// on the loop are polled at an equal rate.
        /// </summary>
        /// <param name="Parameter">The parameter to add to the data loop.</param>
        /// <returns>True if the add request is accepted, false otherwise.</returns>
        public bool AddParameter(CommsAddress Address, ParameterID Parameter)
        {
            // Returns false until Go has given this user a loop. The bool does not confirm that
            // the drive answered.
            if (mLoop == null)
                return false;
            mLoop.AddParameter(this, Address, Parameter, null);
            return true;
        }

        public bool AddParameter(CommsAddress Address, ParameterID Parameter, object Tag)
        {
            if (mLoop == null)
                return false;
            mLoop.AddParameter(this, Address, Parameter, Tag);
            return true;
        }

        /// <summary>
        /// Removes a parameter from the data loop.
        /// </summary>
        /// <param name="Parameter">The parameter to remove from the bus.</param>
        /// <returns>True if the removal occurs, false otherwise.</returns>
        public bool RemoveParameter(CommsAddress Address, ParameterID Parameter)
        {
            if (mLoop == null)
                return false;
            mLoop.RemoveUserForParameter(this, Address, Parameter);
            return true;
        }

        /// <summary>
        /// ParameterUpdated event is fired every time a parameter that has been added as a 
        /// watch parameter is read by the poll and needs reporting.
        /// </summary>
        [Obsolete("Please use the ParameterValueUpdate event.")]
        public event ParameterUpdatedHandler ParameterUpdated;

        /// <summary>
        /// ParameterWithAddressUpdated event is fired every time a parameter that has been added as a 
        /// watch parameter is read by the poll and needs reporting.
        /// </summary>
        [Obsolete("Please use the ParameterValueUpdate event.")]
        public event ParameterWithAddressUpdatedHandler ParameterWithAddressUpdated;

        /// <summary>
        /// ParameterValueUpdated event is fired every time a parameter that has been added as a 
        /// watch parameter is read by the poll and needs reporting.
        /// </summary>
        public event EventHandler<ParameterUpdatedEventArgs> ParameterValueUpdated;

        /// <summary>
        /// Called on the worker thread with the node list locked. Post only queues the report, so
        /// no handler runs under that lock.
        /// </summary>
        internal void InternalLoopParameterUpdated(CommsAddress Address, bool ParameterOK, ParameterIDAndValueAndDPs Parameter,
            object Tag, DateTime timestamp, T_PARAMETER_ACCESS_STATUS status)
        {
            // A copy, so a later poll that updates the loop's entry cannot change this report.
            mOperation.Post(OnParameterUpdated, new object[] { Address, ParameterOK,
                new ParameterIDAndValueAndDPs(Parameter.ParameterID, Parameter.Value, Parameter.DecimalPlaces), Tag, timestamp, status });
        }

        private void OnParameterUpdated(object state)
        {
            CommsAddress address = (CommsAddress)((object[])state)[0];
            bool parameterOk = (bool)((object[])state)[1];
            ParameterIDAndValueAndDPs parameter = (ParameterIDAndValueAndDPs)((object[])state)[2];
            object tag = ((object[])state)[3];
            DateTime timeStamp = (DateTime)((object[])state)[4];
            T_PARAMETER_ACCESS_STATUS status = (T_PARAMETER_ACCESS_STATUS)((object[])state)[5];
            // When ParameterValueUpdated has a handler, only that event is raised. The two
            // obsolete events fire only when it has none.
            EventHandler<ParameterUpdatedEventArgs> valueUpdated = ParameterValueUpdated;
            if (valueUpdated != null)
            {
                ParameterUpdatedEventArgs args = new ParameterUpdatedEventArgs(address, parameterOk, parameter, tag, timeStamp, status);
                valueUpdated(this, args);
            }
            else
            {
                ParameterUpdatedHandler updated = ParameterUpdated;
                if (updated != null)
                    updated(this, parameterOk, parameter);
                ParameterWithAddressUpdatedHandler withAddressUpdated = ParameterWithAddressUpdated;
                if (withAddressUpdated != null)
                    withAddressUpdated(this, address, parameterOk, parameter, tag);
            }
        }

        public void Dispose()
        {
            Stop();
        }
    }
}
