/*
 * Finds drives on serial ports (RTU) and Ethernet adapters on a background worker. It identifies
 * each responder with ECMP identify requests for serial number and device name, then probes its
 * option slots. Results go into the _drives and _unconfiguredNodes lists, while progress and
 * completion events are posted through an AsyncOperation captured when the instance is built. The
 * first constructor creates one STA message-loop thread and one BlockingCommsUser, and later
 * instances reuse them because both are static. Go waits for any earlier sweep, resets the lists
 * and starts a worker that runs RTU, then Ethernet, then duplicate removal. Stop only clears the
 * run flag; StopSync, used by Go and Dispose, also blocks until the worker has left.
 */
using System;
using System.Net.NetworkInformation;
using FenveZa.CommsServer.Utils;
using CTCOMMSSERVERLib;
using System.Collections.Generic;
using System.ComponentModel;
using System.Net;
using System.Text;
using System.Threading;
using System.Windows.Forms;

namespace FenveZa.CommsServer
{
    /// <summary>
    /// Provides a mechanism to discover and identify all nodes that are within the range of the PC Network or nodes
    /// that are connected to the serial ports of the PC.
    /// </summary>
    public partial class NetworkExplorer : IDisposable
    {
        #region private fields 

        /// <summary>
        /// Static so that constructors on different threads serialise on the same object while
        /// deciding whether the shared message-loop thread still has to be created.
        /// </summary>
        private static readonly object _lockObject = new object();                      // The lock object

        /// <summary>
        /// Captures the SynchronizationContext of the constructing thread, so every Post below runs
        /// event handlers on that thread (for example a UI thread) rather than on the worker
        /// thread.
        /// </summary>
        private AsyncOperation _asyncOperation;                                          // For launching async callbacks
        /// <summary>
        /// Set by Go and cleared by Stop, StopSync and OnWorkerCompleted; the explore loops poll it
        /// to drop out early, and the event helpers refuse to post or record nodes once it is
        /// false.
        /// </summary>
        private bool _runCommanded;                                                     // Flag to tell the code to run
        /// <summary>
        /// Lets OnWorkerCompleted still raise NodeDiscoveryComplete after Stop has already cleared
        /// _runCommanded.
        /// </summary>
        private bool _stopAsyncCommanded;                                               // A special case Stop Async command
        /// <summary>
        /// Raised at the start of WorkerDoWork and cleared in its finally block; StopSync spins on
        /// it, so it must fall even when the sweep throws.
        /// </summary>
        private bool _isRunning;                                                        // Is status for if the code is running or not (true for running)

        /// <summary>
        /// A new worker is made by each Go; StopSync unhooks and disposes it.
        /// </summary>
        private BackgroundWorker _worker;                                               // The Background thread process

        /// <summary>
        /// Assigned on the message-loop thread before the constructor returns; every explore method
        /// drives its Go, Stop, Identify and Read calls.
        /// </summary>
        private static BlockingCommsUser _commsUser;                                    // The shared comms user
        /// <summary>
        /// Stays non-null once the first instance has started it and is never cleared here, so
        /// later instances skip the thread creation below.
        /// </summary>
        private static Thread _messageLoopThread;                                       // The shared message loop thread
        #endregion

        #region explicit ctor

        /// <summary>
        /// Creates a new Network explorer and starts the comms thread resources
        /// that will be used by any further instance of both this class and the
        /// CTClient class.
        /// </summary>
        public NetworkExplorer()
        {
            // With no SynchronizationContext on the calling thread, the posts fall back to the
            // default context, which runs handlers on thread-pool threads.
            _asyncOperation = AsyncOperationManager.CreateOperation(null);
            lock (_lockObject)
            {
                // Only the first constructor gets past this check; the lock above keeps two racing
                // constructors from starting two loops.
                if (_messageLoopThread == null)
                {
                    // The event makes this constructor wait until the new thread has created
                    // _commsUser; it is disposed only after WaitOne has returned, which is after
                    // Set.
                    using (var signal = new AutoResetEvent(false))
                    {
                        _messageLoopThread = new Thread(
                            () =>
                                {
                                    // Created on the STA thread that then pumps messages, so the
                                    // comms objects it makes belong to that apartment and are
                                    // serviced by the loop below.
                                    _commsUser = new BlockingCommsUser();
                                    // Signalled before Application.Run, because Run does not
                                    // return while the loop is pumping.
                                    signal.Set();
                                    // A message loop with no form: it keeps pumping on this thread
                                    // for the life of the application.
                                    Application.Run();
                                })
                                                 {
                                                     // A background thread does not keep the process
                                                     // alive when the foreground threads end.
                                                     IsBackground = true
                                                 };
                        // Apartment state can only be set before Start; STA is what a COM message
                        // pump of this kind needs.
                        _messageLoopThread.SetApartmentState(ApartmentState.STA);
                        _messageLoopThread.Start();
                        // Blocks until _commsUser is assigned, so no instance can start a sweep
                        // while the shared comms user is still null.
                        signal.WaitOne();
                    }
                }
            }
        }
        #endregion

        #region IDisposable

        /// <summary>
        /// Disposes of this explorer instance.
        /// </summary>
        public void Dispose()
        {
            // Will break the background worker.
            StopSync();
        }
        #endregion

        #region Start, Stop and Go Commands
        /// <summary>
        /// Stops an explore in progress.
        /// </summary>
        public void Stop()
        {
            // Does nothing when no run is commanded, and it does not wait. The worker notices the
            // cleared flag at its next poll, and OnWorkerCompleted then raises completion because
            // _stopAsyncCommanded is set.
            if (_runCommanded)
            {
                // Set before the run flag is cleared, so the completion check in OnWorkerCompleted
                // still sees that a run was under way.
                _stopAsyncCommanded = true;
                _runCommanded = false;
            }
        }

        /// <summary>
        /// Injects the node starter to the network 
        /// and lets it be cataloged by the running 
        /// NetworkExplorer instance.
        /// </summary>
        /// <param name="targetAddress">A physical address for MAC.</param>
        /// <param name="adapter">The address of the interface adapter to use, null for any</param>
        public void NodeIdentifyRequest(PhysicalAddress targetAddress, PhysicalAddress adapter = null)
        {
            // A fresh explorer object is made for this single request and is independent of any
            // sweep in progress. The target is passed as PhysicalAddress.ToString(), which gives
            // hex digits without separators, unlike the colon form used for ExploreNetwork. A null
            // adapter is passed on as null.
            var link = new CTNetworkExplorerClass();
            link.RequestNodeIdentification(adapter != null ? adapter.ToString() : null,
                                           targetAddress.ToString());
        }

        /// <summary>
        /// Injects the node starter to the network 
        /// and lets it be cataloged by the running 
        /// NetworkExplorer instance.
        /// </summary>
        /// <param name="targetAddress">An IPAddress for the node.</param>
        /// <param name="adapter">The address of the interface adapter to use, null for any</param>
        public void NodeIdentifyRequest(IPAddress targetAddress, PhysicalAddress adapter = null)
        {
            // Same request keyed by an IP address; IPAddress.ToString gives the dotted form, for
            // example 192.168.1.10. A null targetAddress throws before anything is sent.
            var link = new CTNetworkExplorerClass();
            link.RequestNodeIdentification(adapter != null ? adapter.ToString() : null,
                                           targetAddress.ToString());
        }

        /// <summary>
        /// Stops a explore in progress
        /// </summary>
        private void StopSync()
        {
            // When no run is commanded (never started, already completed, or after Stop), this
            // returns at once and leaves any old _worker in place.
            if (_runCommanded)
            {
                // The flag is cleared first so the explore loops drop out; otherwise the wait
                // below would last the whole sweep.
                _runCommanded = false;
                // Blocks the calling thread in 10 ms steps until WorkerDoWork's finally clears
                // _isRunning, so a sweep still waiting on a comms call delays the caller.
                while (_isRunning)
                {
                    Thread.Sleep(10);
                }
                if (_worker != null)
                {
                    // Both handlers are unhooked before disposal, so this worker no longer calls
                    // back into the instance.
                    _worker.DoWork -= WorkerDoWork;
                    _worker.RunWorkerCompleted -= OnWorkerCompleted;
                    _worker.Dispose();
                    _worker = null;
                }
            }
        }

        /// <summary>
        /// Start the network explorer process asynchronously.
        /// </summary>
        /// <param name="Arguments">The arguments to define how to explore</param>
        public void Go(NetworkExplorerArguments Arguments)
        {
            // The earlier sweep is stopped and waited for before the arguments and lists are
            // replaced, so the old worker cannot keep writing into the new results.
            StopSync();
            // A null argument means a default NetworkExplorerArguments.
            if (Arguments == null)
            {
                _arguments = new NetworkExplorerArguments();
            }
            else
            {
                _arguments = Arguments;
            }
            // Both lists are cleared under the _drives lock, although the unconfigured-node getter
            // locks _unconfiguredNodes itself.
            lock (_drives)
            {
                _drives.Clear();
                _unconfiguredNodes.Clear();
            }
            // Must be true before RunWorkerAsync, because WorkerDoWork checks it first and does
            // nothing when it is false.
            _runCommanded = true;
            _worker = new BackgroundWorker();
            _worker.DoWork += WorkerDoWork;
            _worker.RunWorkerCompleted += OnWorkerCompleted;
            // Returns at once; results arrive through the posted events and through
            // DiscoveredNodes and DiscoveredUnconfiguredNodes.
            _worker.RunWorkerAsync();
        }   
        #endregion

        /// <summary>
        /// Checks the state of operations. Useful when other windows may initialize Communications
        /// </summary>
        public bool Running
        {
            // Reports the commanded flag, not _isRunning, so it reads false straight after Stop
            // even while the worker is still winding down.
            get { return _runCommanded; }
        }

        /// <summary>
        /// The exception that ended the last explore, or null when it ran to its end or was stopped.
        /// </summary>
        public Exception Error { get; private set; }

        /// <summary>
        /// The BackgroundWorker raises this on the context of the thread that called
        /// RunWorkerAsync, with e.Error holding any exception thrown from WorkerDoWork.
        /// </summary>
        private void OnWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            // Set before the completion event is posted, so its handlers can see a failed sweep.
            Error = e.Error;
            // True after a normal end, after an exception, or after Stop. It is false when
            // StopSync cleared the flag (a new Go or Dispose), and then no completion event is
            // raised.
            if (_runCommanded || _stopAsyncCommanded)                                   // If still true then its "finished"
            {
                // Posted rather than called, so the handler runs on the constructing thread's
                // context and may run after the flags below are reset.
                _asyncOperation.Post(delegate
                {
                    // The delegate is copied to a local so that a handler removed on another
                    // thread between the null check and the call cannot cause a
                    // NullReferenceException.
                    NodeDiscoveryCompleteHandler handler = NodeDiscoveryComplete;
                    if (handler != null) handler(this);
                }, null);
            }
            // All three flags are reset so the next Go starts clean; _isRunning was already
            // cleared by WorkerDoWork's finally.
            _runCommanded = false;
            _isRunning = false;
            _stopAsyncCommanded = false;
        }

        /// <summary>
        /// Runs on the worker thread; the event is only queued, so handlers see progress shortly
        /// after the fact and nothing is posted once the run flag is cleared.
        /// </summary>
        private void IndicateLookingForNode(Protocol protocol, CommsAddress address)
        {
            if (_runCommanded)
            {
                _asyncOperation.Post(delegate
                {
                    LookingForNodeHandler handler = LookingForNode;
                    if (handler != null) handler(this, new LookingForNodeEventArgs(protocol, address));
                }, null);
            }
        }

        /// <summary>
        /// The node is added to _drives on the worker thread before the event is posted, so
        /// DiscoveredNodes can already contain it when the handler runs. Nodes found after a stop
        /// are dropped and never recorded.
        /// </summary>
        private void NewNodeDiscovered(DiscoveredNode node)
        {
            if (_runCommanded)
            {
                AddNode(node);
                _asyncOperation.Post(delegate
                {
                    NodeDiscoveredHandler handler = NodeDiscovered;
                    if (handler != null) handler(this, new NodeDiscoveredEventArgs(node));
                }, null);
            }
        }

        /// <summary>
        /// Raised once for each adapter that is Up, before the explorer is started on it.
        /// </summary>
        private void IndicateLookingOnNetwork(NetworkInterface networkInterface)
        {
            if (_runCommanded)
            {
                _asyncOperation.Post(delegate
                {
                    LookingOnNetworkHandler handler = LookingOnNetwork;
                    if (handler != null) handler(this, new LookingOnNetworkEventArgs(networkInterface));
                }, null);
            }
        }

        /// <summary>
        /// Sweeps each listed Ethernet adapter with the explorer object and identifies the nodes it
        /// returns. There are three paths: typed ECMP nodes by their own address, other nodes by IP
        /// with NodeConfiguration data, and unconfigured nodes on the adapter's subnet. The comms
        /// protocol is forced to Ethernet V4 for the sweep and put back in the finally block.
        /// </summary>
        private void ExploreEthernet()
        {
            // Kept outside the try block so the finally block can use it to write the saved
            // protocol back.
            var comms = new CTCommsClass();
            // Stores the protcol being used in StartComms so we can then reset it the state on leaving here
            KNM_PARAMETERS Parameters = new KNM_PARAMETERS();
            // Stays null until GetParameters succeeds, so a failure before that point makes the
            // finally block skip the restore.
            enmKnProtocols? protocol = null;

            try
            {
                // Comms are stopped before the protocol parameters are read and changed.
                _commsUser.Stop();                                                      // If already running stop it
                enmKnReturnCodes retCode = comms.GetParameters(ref Parameters);                      // In case already running get it
                // On failure the exception leaves before the protocol is recorded, so nothing is
                // restored; the worker reports it through Error.
                if (retCode != enmKnReturnCodes.KN_SUCCESS)
                {
                    throw new CommsServerException(String.Format("Failed to get comms parameters: {0}", retCode));
                }
                protocol = Parameters.Protocol;
                // Parameters are written only when the protocol differs, which matches the finally
                // block, where the write-back also happens only in that case.
                if (Parameters.Protocol != enmKnProtocols.KNPROT_ETHERNET_V4)
                {
                    Parameters.Protocol = enmKnProtocols.KNPROT_ETHERNET_V4;            // this protcol
                    comms.SetParameters(ref Parameters);
                }
                // This one Protocol object is handed to every DiscoveredDrive and LookingForNode
                // event from every adapter in this sweep.
                Protocol theProtocol = Protocol.EthernetProtocol();                     // define the protocol
                // A non-OK status throws; the finally block then stops comms and restores the
                // saved protocol.
                T_STATUS status = _commsUser.Go(theProtocol);                           // start us up
                if (status != T_STATUS.OK)
                {
                    throw new CommsServerException(String.Format("Failed to start comms: {0}", status));
                }
                // One explorer and one NodeConfigurationClass are reused for all adapters; the
                // explorer also serves as the lock object around NewNodeDiscovered.
                var explorer = new CTNetworkExplorerClass();                            // For the network
                var nodeConfig = new NodeConfigurationClass();
                // An empty list skips the loop, and the finally block still stops comms and
                // restores the protocol.
                List<NetworkInterface> Adaptors = _arguments.EthernetArguments.NetworkInterfaces;  // The adapters to explore
                for (int CurrentAdapter = 0; CurrentAdapter < Adaptors.Count; CurrentAdapter++)
                {
                    // Checked once per adapter; a stop during an adapter's sweep is handled by the
                    // polling loop further down.
                    if (!_runCommanded)
                    {
                        break;                                                          // Stopped, drop out
                    }
                    NetworkInterface thisAdapter = Adaptors[CurrentAdapter];
                    // Adapters that are not Up are skipped silently, with no LookingOnNetwork
                    // event.
                    if (thisAdapter.OperationalStatus == OperationalStatus.Up)
                    {
                        IndicateLookingOnNetwork(thisAdapter);
                        // The explorer requires a formatted hex adapter address rather than naked integers.
                        PhysicalAddress macAddress = thisAdapter.GetPhysicalAddress();
                        // For example, bytes 00-1A-2B-3C-4D-5E become "00:1A:2B:3C:4D:5E"; an
                        // adapter with no address bytes gives an empty string and is skipped
                        // below.
                        String FormattedAdapterAddress = GetFormattedPhysicalAddressString(macAddress);

                        if (!string.IsNullOrEmpty(FormattedAdapterAddress))
                        {                                                               // Has to be a MAC address
                            // Records whether the explorer accepted ExplorerOptions. True selects
                            // the INode2 path for nodes and enables the unconfigured-node pass;
                            // false sends every node down the IP and NodeConfiguration path.
                            bool useExplorerOptions = true;
                            try
                            {                                                           // Some versions of the OCX do not have this
                                // A COM object without this property raises InvalidCastException,
                                // which is caught below and only switches paths; the sweep goes
                                // on.
                                explorer.ExplorerOptions = enmExplorerOptions.ETHERNET_DISABLE_REPEAT_PING; // Default maintains backwards compatibility
                            }
                            catch (InvalidCastException)
                            {
                                useExplorerOptions = false;
                            }
                            // The call only starts the sweep; the returned status picks the
                            // branch, and every status other than OK ends the whole sweep with an
                            // exception.
                            enmExplorerStatus exploreStatus = explorer.ExploreNetwork(FormattedAdapterAddress,
                                                                              false, true, false, false, "");
                            switch (exploreStatus)
                            {
                                case enmExplorerStatus.CT_EXPL_OK:
                                    bool stopped = false;
                                    // Polls every 100 ms until the explorer reports that it is
                                    // done. After a stop, explorer.Stop is called once (stopped
                                    // guards against repeats), and the loop still waits for
                                    // InProgress to clear.
                                    while (explorer.InProgress)
                                    {
                                        Thread.Sleep(100);
                                        if (!_runCommanded && !stopped)
                                        {                                               // More importantly, stop explorer if we commanded stop
                                            explorer.Stop();                            // also this would hang worker unless explorer stopped
                                            stopped = true;
                                        }
                                    }
                                    // Runs even after a stop: identify requests are still sent,
                                    // but NewNodeDiscovered discards the results because the run
                                    // flag is false.
                                    foreach (object o in ((INodes)explorer.Nodes))
                                    {
                                        var node = o as Node;
                                        // Items that are not Node objects are skipped.
                                        if (node != null)
                                        {
                                            var node2 = node as INode2;
                                            // The ECMP path needs both INode2 and explorer
                                            // options; the else branch handles nodes lacking
                                            // either.
                                            if (node2 != null && useExplorerOptions)
                                            {
                                                // In this branch, node types outside the four
                                                // accepted by IsECMPNode are ignored entirely.
                                                if (IsECMPNode(node2.Type))
                                                {
                                                    CommsAddress address;
                                                    // A node whose Address does not parse is skipped
                                                    // without any event.
                                                    if (CommsAddress.TryParse(node.Address, out address))
                                                    {
                                                        IndicateLookingForNode(theProtocol, address);
                                                        var possibleDrive = new DiscoveredDrive(theProtocol, address);
                                                        ECMPIdentifyResponse identity;
                                                        // The first request asks only for the serial number;
                                                        // if it does not return OK, the node is not
                                                        // reported.
                                                        T_RESPONSE_STATUS idStatus = _commsUser.Identify(address,
                                                                                                         new ECMPIdentifyRequest
                                                                                                             (
                                                                                                             new[]
                                                                                                                 {
                                                                                                                     T_IDENTIFY_ATTRIBUTE
                                                                                                                         .
                                                                                                                         SERIAL_NUMBER
                                                                                                                 }),
                                                                                                         out identity)
                                                            ;
                                                        // AttributeData carries the single attribute
                                                        // requested, so here it is the serial number.
                                                        if (idStatus == T_RESPONSE_STATUS.OK)
                                                        {
                                                            possibleDrive.DriveType = identity.ProductType;
                                                            possibleDrive.Derivative = identity.DriveDerivative;
                                                            possibleDrive.FactoryFitOptionID = identity.OptionID;
                                                            possibleDrive.SerialNumber = identity.AttributeData;
                                                            // The identity out variable is reused; if the name
                                                            // request fails, DriveName stays unset and the drive
                                                            // is still reported.
                                                            idStatus = _commsUser.Identify(address,
                                                                                           new ECMPIdentifyRequest
                                                                                               (
                                                                                               new[]
                                                                                                   {
                                                                                                       T_IDENTIFY_ATTRIBUTE
                                                                                                           .DEVICE_NAME
                                                                                                   }),
                                                                                           out identity);
                                                            if (idStatus == T_RESPONSE_STATUS.OK &&
                                                                identity.AttributeData != null)
                                                            {
                                                                // Trim strips padding around the name as returned by
                                                                // the drive.
                                                                possibleDrive.DriveName =
                                                                    identity.AttributeData.Trim();
                                                            }
                                                            // Factory fit
                                                            GetOptionInformation(address, possibleDrive, node2);
                                                            // NewNodeDiscovered also takes the _drives lock
                                                            // inside AddNode; this outer lock is on the local
                                                            // explorer object.
                                                            lock (explorer)
                                                            {
                                                                NewNodeDiscovered(possibleDrive);
                                                            }
                                                        }
                                                    }
                                                }
                                            }
                                            else
                                            {
                                                // Option 0 addresses the drive itself, while
                                                // GetOptionInformation uses the slot numbers 1 to 4
                                                // for its modules.
                                                CommsAddress address = CommsAddress.CreateIPAddressWithOption(node.IPAddress, 0);
                                                address.MACAddress = node.MACAddress;
                                                IndicateLookingForNode(theProtocol, address);
                                                // Can get DHCP and Subnet from NodeConfig
                                                int ParamsCount;
                                                bool dhcpEnabled, dhcpAcquired;
                                                string nconfIP, nconfSubnet, nconfGateway, configMac;
                                                int nconfIPCIDRBitmask, nconfWebPort;
                                                // The lookup is keyed by the adapter string and the
                                                // node's MAC. Only the DHCP flags, subnet and
                                                // gateway are used; the returned IP, CIDR mask, web
                                                // port, count and MAC are ignored.
                                                nodeConfig.GetNodeConfiguration(FormattedAdapterAddress, node.MACAddress, out ParamsCount, out dhcpEnabled, out dhcpAcquired,
                                                    out nconfIP, out nconfSubnet, out nconfGateway,
                                                    out nconfIPCIDRBitmask, out nconfWebPort, out configMac);
                                                address.DhcpEnabled = dhcpEnabled;
                                                address.DhcpAcquired = dhcpAcquired;
                                                address.Netmask = nconfSubnet;
                                                address.Gateway = nconfGateway;

                                                // The address already carries the DHCP, netmask and
                                                // gateway values, so the reported drive includes
                                                // them.
                                                var possibleDrive = new DiscoveredDrive(theProtocol, address);
                                                ECMPIdentifyResponse identity;
                                                T_RESPONSE_STATUS idStatus =
                                                    _commsUser.Identify(address,
                                                                        new ECMPIdentifyRequest(
                                                                            new[] { T_IDENTIFY_ATTRIBUTE.SERIAL_NUMBER }),
                                                                        out identity);
                                                // Same two-step identify as the ECMP path: the
                                                // serial number decides whether the node is
                                                // reported, and the name is optional.
                                                if (idStatus == T_RESPONSE_STATUS.OK)
                                                {
                                                    possibleDrive.DriveType = identity.ProductType;
                                                    possibleDrive.Derivative = identity.DriveDerivative;
                                                    possibleDrive.FactoryFitOptionID = identity.OptionID;
                                                    possibleDrive.SerialNumber = identity.AttributeData;
                                                    // Reuses identity; a failed name read leaves
                                                    // DriveName empty but does not stop the report.
                                                    idStatus =
                                                        _commsUser.Identify(address,
                                                                            new ECMPIdentifyRequest(
                                                                                new[] { T_IDENTIFY_ATTRIBUTE.DEVICE_NAME }),
                                                                            out identity);
                                                    if (idStatus == T_RESPONSE_STATUS.OK &&
                                                        identity.AttributeData != null)
                                                    {
                                                        possibleDrive.DriveName = identity.AttributeData.Trim();
                                                    }
                                                    // Factory fit
                                                    GetOptionInformation(address, possibleDrive);
                                                    // Reports under the same explorer lock as the ECMP
                                                    // path.
                                                    lock (explorer)
                                                    {
                                                        NewNodeDiscovered(possibleDrive);
                                                    }
                                                }
                                            }
                                        }
                                    }
                                    // Get all the unconfigured nodes
                                    if (useExplorerOptions)
                                    {
                                        // Wraps the adapter so each unconfigured node can be
                                        // tested against its subnet and tagged with the adapter's
                                        // IP.
                                        var adapterData = new NetworkInterfaceData(thisAdapter);
                                        foreach (CTCOMMSSERVERLib.IUnconfiguredNode possibleUnconfigured in ((IUnconfiguredNodes)explorer.UnconfiguredNodes))
                                        {
                                            // Entries with the SMEthernetName name are skipped:
                                            // they are neither identified nor listed as
                                            // unconfigured.
                                            if (possibleUnconfigured.Name != SMEthernetName)
                                            {
                                                IPAddress Address;
                                                // An IP that does not parse counts as off the
                                                // subnet, so that node goes straight to the
                                                // unconfigured list.
                                                bool isOnAdapterSubnet =
                                                    IPAddress.TryParse(possibleUnconfigured.IPAddress, out Address) &&
                                                    adapterData.IsOnSameSubnet(Address);
                                                // Nodes off the adapter's subnet are not probed;
                                                // they are recorded with the adapter IP for later
                                                // configuration.
                                                if (!isOnAdapterSubnet)
                                                {
                                                    // Locks the list itself, which matches the lock
                                                    // taken by the DiscoveredUnconfiguredNodes getter.
                                                    lock (_unconfiguredNodes)
                                                        _unconfiguredNodes.Add(new DiscoveredUnconfiguredNode(possibleUnconfigured, adapterData.IpAddress));
                                                }
                                                else
                                                {
                                                    // Stays false unless both identify requests return
                                                    // OK and the first reply reports the DRIVE category;
                                                    // otherwise the node falls back to the unconfigured
                                                    // list.
                                                    bool found = false;
                                                    CommsAddress address;
                                                    if (CommsAddress.TryParse(possibleUnconfigured.IPAddress, out address))
                                                    {
                                                        // Rebuilt from the parsed primary address with
                                                        // option 0, so the drive itself is addressed and
                                                        // nothing else TryParse set is kept.
                                                        address = CommsAddress.CreateIPAddressWithOption(address.PrimaryAddressAsString, 0);
                                                        var possibleDrive = new DiscoveredDrive(theProtocol, address);
                                                        ECMPIdentifyResponse identity;
                                                        T_RESPONSE_STATUS idStatus = _commsUser.Identify(address,
                                                                                                         new ECMPIdentifyRequest
                                                                                                             (
                                                                                                             new[]
                                                                                                                 {
                                                                                                                     T_IDENTIFY_ATTRIBUTE
                                                                                                                         .SERIAL_NUMBER
                                                                                                                 }),
                                                                                                         out identity);
                                                        // This path also needs the DRIVE category, so a reply that
                                                        // does not identify a drive leaves the node listed
                                                        // as unconfigured.
                                                        if (idStatus == T_RESPONSE_STATUS.OK &&
                                                            identity.Category == T_IDENTIFY_CATEGORY.DRIVE)
                                                        {
                                                            possibleDrive.DriveType = identity.ProductType;
                                                            possibleDrive.Derivative = identity.DriveDerivative;
                                                            possibleDrive.FactoryFitOptionID = identity.OptionID;
                                                            possibleDrive.SerialNumber = identity.AttributeData;
                                                            idStatus = _commsUser.Identify(address,
                                                                                           new ECMPIdentifyRequest
                                                                                               (
                                                                                               new[]
                                                                                                   {
                                                                                                       T_IDENTIFY_ATTRIBUTE
                                                                                                           .DEVICE_NAME
                                                                                                   }),
                                                                                           out identity);
                                                            // On this path a failed name request means the node
                                                            // is not reported as a drive and is listed as
                                                            // unconfigured instead.
                                                            if (idStatus == T_RESPONSE_STATUS.OK)
                                                            {
                                                                if (identity.AttributeData != null)
                                                                {
                                                                    possibleDrive.DriveName =
                                                                        identity.AttributeData.Trim();
                                                                }
                                                                // Factory fit
                                                                GetOptionInformation(address, possibleDrive);
                                                                // Set before the report, so a node found here is not
                                                                // also added to _unconfiguredNodes.
                                                                found = true;
                                                                lock (explorer)
                                                                {
                                                                    NewNodeDiscovered(possibleDrive);
                                                                }
                                                            }
                                                        }
                                                    }
                                                    // Covers an unparseable address, a non-OK reply, a
                                                    // non-drive category, and a failed name request.
                                                    if (!found)
                                                    {
                                                        lock (_unconfiguredNodes)
                                                            _unconfiguredNodes.Add(new DiscoveredUnconfiguredNode(possibleUnconfigured, adapterData.IpAddress));
                                                    }
                                                }
                                            }
                                        }
                                    }
                                    // Leaves the switch; the outer loop moves on to the next
                                    // adapter.
                                    break;
                                // Ends the sweep for all remaining adapters; the finally block
                                // restores comms, and the worker surfaces the exception through
                                // Error.
                                case enmExplorerStatus.CT_EXPL_ARGS_INVALID:
                                    throw new ExplorerArgumentsInvalidException();
                                case enmExplorerStatus.CT_EXPL_PROT_INVALID:
                                    throw new ExplorerInvalidProtocolException();
                                // Any status not listed above also ends the sweep, with
                                // ArgumentOutOfRangeException.
                                default:
                                    throw new ArgumentOutOfRangeException();

                            }
                        }
                    }
                }
            }
            finally
            {
                // Runs on both success and exception, so comms never stay running on the Ethernet
                // protocol after this method.
                _commsUser.Stop();
                // Reset the comms
                // Restore the protocol that was set before this sweep
                if (protocol != null)
                {
                    // A lifted nullable comparison: it is true only when a protocol was saved and
                    // it was not Ethernet V4, the same case in which it was changed above.
                    if (protocol != enmKnProtocols.KNPROT_ETHERNET_V4)
                    {
                        // Parameters still holds the values read at the start with only Protocol
                        // switched, so only the protocol is put back.
                        Parameters.Protocol = protocol.Value; // Was what it was
                        comms.SetParameters(ref Parameters);
                    }
                }

            }
        }

        /// <summary>
        /// Joins the bytes as two-digit uppercase hex separated by colons, for example
        /// 00:1A:2B:3C:4D:5E; an address with no bytes gives an empty string.
        /// </summary>
        internal static string GetFormattedPhysicalAddressString(PhysicalAddress physicalAddress)
        {
            var sb = new StringBuilder();
            foreach (byte b in physicalAddress.GetAddressBytes())
            {
                sb.AppendFormat("{0:X2}:", b);
            }
            if (sb.Length > 0)
            {
                // Removes the trailing colon left by the loop; the length check keeps an empty
                // result from throwing.
                sb.Remove(sb.Length - 1, 1);
            }
            return sb.ToString();
        }

        // Build the list of ports that are required to search on
        private List<COMPort> RequiredComPorts()
        {
            // Stays empty when no RTU arguments are set, so an ALL sweep goes on to Ethernet.
            List<COMPort> ComPortsToCheckOut = new List<COMPort>();
            // Without RTU arguments the list stays empty, so ExploreRTU probes no ports.
            if (_arguments.RTUArguments != null)
            {
                if (_arguments.RTUArguments.ComPorts != null)
                {
                    // The caller's own list is returned, not a copy.
                    ComPortsToCheckOut = _arguments.RTUArguments.ComPorts;
                }
                else
                {
                    List<ComPortInformation> Ports = ComPortHelper.GetPorts();
                    foreach (ComPortInformation Candidate in Ports)
                    {       
                        // Only PortNumber is set, so BaudRate stays unset and ExploreRTU tries
                        // every baud rate on these ports.
                        ComPortsToCheckOut.Add(new COMPort { PortNumber = Candidate.PortNumber });
                    }
                }
            }
            return ComPortsToCheckOut;
        }

        // Get the minimum node RTU node to search for
        private int GetMinRTUNode()
        {
            // Defaults to CommsAddress.MinRtuAddress and is overridden only by a positive
            // FromRTUNode.
            int MinRTU = CommsAddress.MinRtuAddress;
            if (_arguments.RTUArguments != null)
            {
                if (_arguments.RTUArguments.FromRTUNode > 0)
                {
                    MinRTU = _arguments.RTUArguments.FromRTUNode;
                    // Clamped first to MaxRtuAddress and then to ToRTUNode, so FromRTUNode 12 with
                    // ToRTUNode 8 gives 8, given a maximum of at least 12.
                    if (MinRTU > CommsAddress.MaxRtuAddress)
                    {
                        MinRTU = CommsAddress.MaxRtuAddress;
                    }
                    if (MinRTU > _arguments.RTUArguments.ToRTUNode)
                    {
                        MinRTU = _arguments.RTUArguments.ToRTUNode;
                    }
                }
            }
            return MinRTU;
        }

        // Get the maximum node RTU node to search for
        private int GetMaxRTUNode()
        {
            // Defaults to 5; the range actually probed runs from GetMinRTUNode's result up to this
            // value.
            int MaxRTU = 5; // Just search RTU 5
            if (_arguments.RTUArguments != null)
            {
                if (_arguments.RTUArguments.ToRTUNode > 0)
                {
                    // A positive ToRTUNode replaces the default and is capped at MaxRtuAddress.
                    MaxRTU = _arguments.RTUArguments.ToRTUNode;
                    if (MaxRTU > CommsAddress.MaxRtuAddress)
                    {
                        MaxRTU = CommsAddress.MaxRtuAddress;
                    }
                }
            }
            return MaxRTU;
        }

        // Gets and records the sub-node ids if there are any. Creates a comms address for each
        private bool GetOptionInformation(CommsAddress Address, DiscoveredDrive DriveNode, INode2 node2 = null)
        {
            // The slot flags mark which of slots 1 to 4 were already filled from node2's options;
            // the slots still unmarked are probed by the parameter read below.
            bool slot1 = false;
            bool slot2 = false;
            bool slot3 = false;
            bool slot4 = false;
            if (node2 != null)
            {
                // Only the ECMP Ethernet path passes node2. Options typed as disconnected or
                // unknown are skipped, which leaves their slot to be probed below.
                foreach (INode2 option in (INodes)node2.Options)
                {
                    if (option.Type != (enmNodeTypes)T_NODE_TYPE.T_NODE_DISCONNECTED 
                        && option.Type != (enmNodeTypes)T_NODE_TYPE.T_NODE_UNKNOWN)
                    {
                        // A slot outside 1 to 4 still yields a DiscoveredOption but marks no flag.
                        if (option.Slot == 1)
                        {
                            slot1 = true;
                        }
                        else if (option.Slot == 2)
                        {
                            slot2 = true;
                        }
                        else if (option.Slot == 3)
                        {
                            slot3 = true;
                        }
                        else if (option.Slot == 4)
                        {
                            slot4 = true;
                        }
                        // The address form follows the comms user's current protocol: RTU reuses
                        // the drive's node number and other protocols its IP string, each with the
                        // slot as the option.
                        CommsAddress possible = (_commsUser.TheProtocol.Value == Protocol.T_PROTOCOL.RTU)
                                                  ? CommsAddress.
                                                        CreateRTUAddressWithOption(Address.PrimaryAddressAsInteger,
                                                                                   option.Slot)
                                                  : CommsAddress.
                                                        CreateIPAddressWithOption(Address.PrimaryAddressAsString,
                                                                                  option.Slot);
                        // On Ethernet, network settings are copied from the option object only
                        // when it reports a non-empty MAC.
                        if (_commsUser.TheProtocol.Value == Protocol.T_PROTOCOL.ETHERNET
                            && option.MACAddress != string.Empty)
                        {
                            possible.MACAddress = option.MACAddress;
                            possible.Netmask = option.Netmask;
                            possible.Gateway = option.Gateway;
                            possible.DhcpAcquired = option.DHCPAquired;
                            possible.DhcpEnabled = option.DHCPEnabled;
                        }
                        CommsAddress ifAddress = null;
                        // True for the three target ids 430, 310 and 433; such modules get their
                        // own IP settings read into ifAddress.
                        if (IsEthernetNode((int)option.Type))
                        {                                                               // We need to request the ip address and mac address
                            // The argument is passed by ref but is only read there, never
                            // reassigned.
                            ifAddress = GetEthernetParameters(ref possible);
                        }
                        var newOption = new DiscoveredOption(_commsUser.TheProtocol, possible,
                                                             option.Slot, (int)option.Type);
                        // Stays null for modules that are not Ethernet modules.
                        newOption.InterfaceAddress = ifAddress;
                        DriveNode.OptionModules.Add(newOption);
                    }
                }
            }

            // Need to look for the option explicitly
            var ParamsWeWant = new List<ParameterID>();
            // Menus 15, 16 and 17 stand for slots 1 to 3 and menu 24 for slot 4, matching the
            // arithmetic in the reply loop.
            if (!slot1)
            {
                ParamsWeWant.Add(new ParameterID(15, 1));
            }
            if (!slot2)
            {
                ParamsWeWant.Add(new ParameterID(16, 1));
            }
            if (!slot3)
            {
                ParamsWeWant.Add(new ParameterID(17, 1));
            }
            if (!slot4)
            {
                ParamsWeWant.Add(new ParameterID(24, 1));
            }
            
            // When node2 covered all four slots there is nothing left to read, so true is returned
            // without a request.
            if (ParamsWeWant.Count == 0)
            {
                return true;                // Got all we need, just return that.
            }

            ECMPReadResponse PossibleOptions;
            // One read asks for every missing slot at once; the replies are matched to
            // ParamsWeWant by position.
            T_RESPONSE_STATUS Status = _commsUser.Read(Address, new ECMPReadRequest(ParamsWeWant), out PossibleOptions);
            // Anything short of OK with exactly one value per request returns false and adds
            // nothing more, but options taken from node2 stay added. The callers here ignore the
            // result.
            if (Status == T_RESPONSE_STATUS.OK && PossibleOptions != null && PossibleOptions.ParameterValues.Count == ParamsWeWant.Count)
            {
                int item = 0;
                foreach (ParameterValueAndStatus Val in PossibleOptions.ParameterValues)
                {
                    int menu = ParamsWeWant[item++].Menu;
                    // For example, with slots 1 and 3 already found the request is [16.1, 24.1]:
                    // reply 0 gives menu 16, so slot 2, and reply 1 gives menu 24, so slot 4.
                    int option = (menu == 24) ? 4 : menu - 14;
                    // A failed value or a zero is treated as an empty slot; any other value is
                    // used as the module's type id.
                    if (Val.OK && Val.Value.UINTData != 0)
                    {
                        CommsAddress possible = (_commsUser.TheProtocol.Value == Protocol.T_PROTOCOL.RTU)
                                                  ? CommsAddress.
                                                        CreateRTUAddressWithOption(Address.PrimaryAddressAsInteger,
                                                                                   option)
                                                  : CommsAddress.
                                                        CreateIPAddressWithOption(Address.PrimaryAddressAsString,
                                                                                  option);
                        CommsAddress ifAddress = null;
                        // The type id read from the parameter drives the same Ethernet check as
                        // the node2 path.
                        if (IsEthernetNode((int)Val.Value.UINTData))
                        {                                                           // We need to request the ip address
                            ifAddress = GetEthernetParameters(ref possible);
                        }
                        var newOption = new DiscoveredOption(_commsUser.TheProtocol, possible,
                                                         option, (int)Val.Value.UINTData);
                        newOption.InterfaceAddress = ifAddress;
                        DriveNode.OptionModules.Add(newOption);
                    }
                }
                return true;
            }
            return false;
        }

        /// <summary>
        /// Matches only the three Ethernet module ids declared with the class.
        /// </summary>
        private bool IsEthernetNode(int nodeId)
        {
            return ((nodeId == TargetIdFFEthernet) ||
                    (nodeId == TargetIdMCi210) || (nodeId == TargetIdSiEthernet));
        }
        
        /// <summary>
        /// These four node types select the ECMP identify path in ExploreEthernet; any other type
        /// is skipped on that path.
        /// </summary>
        private bool IsECMPNode(enmNodeTypes nodeType)
        {
            return (nodeType == enmNodeTypes.KN_NODETYPE_OFFLINE ||
                    nodeType == enmNodeTypes.KN_NODETYPE_AFE ||
                    nodeType == enmNodeTypes.KN_NODETYPE_DSE2000BRAKE ||
                    nodeType == enmNodeTypes.KN_NODETYPE_INVERTER);
        }

        // Reads the Ethernet settings of an option module
        private CommsAddress GetEthernetParameters(ref CommsAddress address)
        {
            // Fields start empty or false; a failed read or a non-OK status for one parameter
            // leaves that field at its default in the returned address.
            string IpAddress = "";
            string Netmask = "";
            string Gateway = "";
            string Mac = "";
            bool DHCP = false;
            var paramIdsOfInterest = new List<ParameterID>();   // Specify parameters  
                                                                // Manage order as val indices are used subsequently
            paramIdsOfInterest.Add(new ParameterID(2, 7));
            paramIdsOfInterest.Add(new ParameterID(2, 8)); 
            paramIdsOfInterest.Add(new ParameterID(2, 5));
            paramIdsOfInterest.Add(new ParameterID(2, 11));
            paramIdsOfInterest.Add(new ParameterID(0, 10));

            ECMPReadResponse resp;
            // Reply positions 0 to 4 follow the request order: 2.7 netmask, 2.8 gateway, 2.5 DHCP
            // flag, 2.11 MAC, 0.10 IP. Reordering the request would scramble the fields.
            T_RESPONSE_STATUS status = _commsUser.Read(address, new ECMPReadRequest(paramIdsOfInterest), out resp);
            // Without an OK status and exactly five values, every field keeps its default, but an
            // address is still returned.
            if (status == T_RESPONSE_STATUS.OK && resp != null && resp.ParameterValues.Count == paramIdsOfInterest.Count)
            {
                if (resp.ParameterValues[0].Status == T_PARAMETER_ACCESS_STATUS.OK)
                {
                    // IPAddress(long) takes the lowest byte of the value as the first octet, so
                    // the raw value is passed through SwapByteOrder first.
                    Netmask = new IPAddress(ByteManipulators.SwapByteOrder(resp.ParameterValues[0].Value.UINTData)).ToString();
                }
                if (resp.ParameterValues[1].Status == T_PARAMETER_ACCESS_STATUS.OK)
                {
                    Gateway = new IPAddress(ByteManipulators.SwapByteOrder(resp.ParameterValues[1].Value.UINTData)).ToString();
                }
                if (resp.ParameterValues[2].Status == T_PARAMETER_ACCESS_STATUS.OK)
                {
                    // Only the value 1 counts as DHCP enabled; any other value reads as disabled.
                    DHCP = resp.ParameterValues[2].Value.UINTData == 1;
                }
                if (resp.ParameterValues[3].Status == T_PARAMETER_ACCESS_STATUS.OK)
                {
                    // BitConverter follows the machine's byte order. On little-endian hardware
                    // 0x00001A2B3C4D5E6F prints as 1A:2B:3C:4D:5E:6F: the low six bytes, most
                    // significant first, with the top two dropped.
                    byte[] macBytes = BitConverter.GetBytes(resp.ParameterValues[3].Value.UINT64Data);
                    Mac = String.Format("{0:X2}:{1:X2}:{2:X2}:{3:X2}:{4:X2}:{5:X2}", macBytes[5], macBytes[4], macBytes[3], macBytes[2], macBytes[1], macBytes[0]);
                }
                if (resp.ParameterValues[4].Status == T_PARAMETER_ACCESS_STATUS.OK)
                {
                    uint ipAddressValue;
                    // The IP may come back as a signed 32-bit value; the cast keeps the bit
                    // pattern in the default unchecked context, so -1062731519 becomes 0xC0A80101.
                    if (resp.ParameterValues[4].Value.DataType == ParameterValue.T_PARAMETER_ACCESS_DATA.INT32_TYPE)
                    {
                        ipAddressValue = (uint)resp.ParameterValues[4].Value.INTData;
                    }
                    else
                    {
                        ipAddressValue = resp.ParameterValues[4].Value.UINTData;
                    }
                    IpAddress = new IPAddress(ByteManipulators.SwapByteOrder(ipAddressValue)).ToString();
                }
            }
            // Built from whatever was read above; DhcpAcquired is not set here.
            var cAddr = CommsAddress.CreateIPAddress(IpAddress);
            cAddr.MACAddress = Mac;
            cAddr.Netmask = Netmask;
            cAddr.Gateway = Gateway;
            cAddr.DhcpEnabled = DHCP;
            return cAddr;
        }

        // Tells the comms interface to look on the port at a particular baud rate
        private bool LookOnComPortAtBaudRate(int Port, BaudRate.T_BAUD_RATE BaudRate, CommsAddress Address)
        {
            // Restarts comms on the given port and baud rate for each single node probed; the
            // status from Go is not checked, so a failed start shows up only as a failed identify.
            ECMPIdentifyResponse Identity;
            bool found = false;
            Protocol relevantProtocol = Protocol.RTUProtocol(Port, BaudRate);
            _commsUser.Go(relevantProtocol);
            IndicateLookingForNode(relevantProtocol, Address);
            T_RESPONSE_STATUS Status = _commsUser.Identify(Address,
                                                           new ECMPIdentifyRequest(new[] { T_IDENTIFY_ATTRIBUTE.SERIAL_NUMBER }),
                                                           out Identity);
            // Only a successful serial-number reply counts as found; the name reply only fills
            // DriveName.
            if (Status == T_RESPONSE_STATUS.OK)
            {
                var possibleDrive = new DiscoveredDrive(relevantProtocol, Address)
                                        {
                                            DriveType = Identity.ProductType,
                                            Derivative = Identity.DriveDerivative,
                                            FactoryFitOptionID = Identity.OptionID,
                                            SerialNumber = Identity.AttributeData
                                        };
                Status = _commsUser.Identify(Address,
                                             new ECMPIdentifyRequest(new[] { T_IDENTIFY_ATTRIBUTE.DEVICE_NAME }),
                                             out Identity);
                if (Status == T_RESPONSE_STATUS.OK && Identity.AttributeData != null)
                {
                    possibleDrive.DriveName = Identity.AttributeData.Trim();
                }
                // No node2 is passed, so all four slots are probed by parameter read.
                GetOptionInformation(Address, possibleDrive);
                // Discarded, and not counted in _drives, when the run has been stopped in the
                // meantime.
                NewNodeDiscovered(possibleDrive);
                found = true;
            }
            return found;
        }

        /// <summary>
        /// Probes each required COM port at one or more baud rates, and at each rate every node
        /// number from the minimum to the maximum, reporting drives through
        /// LookOnComPortAtBaudRate.
        /// </summary>
        private void ExploreRTU()
        {
            try
            {
                _commsUser.Stop();
                List<COMPort> ComPortsToCheckOut = RequiredComPorts();                  // Gets the list of ports to check out.
                // Stip the BaudRate.T_BAUD_RATE enum out so we can stop the need to build this list for each node
                var baudRates = new List<BaudRate.T_BAUD_RATE>();
                // The baud-rate enum is read once, so the list is not rebuilt for every node.
                foreach (BaudRate.T_BAUD_RATE rate in Enum.GetValues(typeof(BaudRate.T_BAUD_RATE)))
                {
                    baudRates.Add(rate);
                }
                // Sort these into descending as not to waste time in looking for lower baud rates
                baudRates.Sort(delegate(BaudRate.T_BAUD_RATE b1, BaudRate.T_BAUD_RATE b2)
                    {
                        // Sorts in descending order of the enum's numeric values.
                        return (int)b2 - (int)b1;
                    });

                int MinRTU = GetMinRTUNode();
                int MaxRTU = GetMaxRTUNode();                                           // These are fairly synonymous with nodes to search

                // Go through all the com ports and baud rates to check in order to get the protocol set up
                foreach (COMPort CommsPort in ComPortsToCheckOut)
                {
                    // A port with a fixed BaudRate is tried at that rate only; otherwise every
                    // rate is tried in the sorted order.
                    List<BaudRate.T_BAUD_RATE> BaudRatesToCheck = CommsPort.BaudRate == null ? baudRates : new List<BaudRate.T_BAUD_RATE> { CommsPort.BaudRate.Value };
                    foreach (BaudRate.T_BAUD_RATE BaudRate in BaudRatesToCheck)
                    {
                        // Once any node answers at a rate, the remaining nodes at that rate are
                        // still probed, but the port's other rates are skipped.
                        bool found = false;
                        // The range is inclusive: a minimum of 1 and a maximum of 5 give five
                        // identify attempts per rate.
                        for (int NodeIndex = MinRTU; NodeIndex <= MaxRTU; NodeIndex++)
                        {
                            if (!_runCommanded)
                            {
                                break;                                                  // Stopped, drop out
                            }
                            if (LookOnComPortAtBaudRate(CommsPort.PortNumber, BaudRate, CommsAddress.CreateRTUAddress(NodeIndex)))
                            {
                                found = true;
                            }
                        }
                        // Leaves the rate loop after a hit or a stop; a stop also leaves the port
                        // loop just below.
                        if (found || !_runCommanded)                                    // Found devices or halted then stop searching baudrates
                        {
                            break;
                        }
                    }
                    if (!_runCommanded)
                    {
                        break;
                    }
                }
            }
            finally
            {
                // Comms are stopped even on exception; unlike the Ethernet sweep, no protocol
                // parameters are restored here.
                _commsUser.Stop();
            }
        }

        /// <summary>
        /// Runs on a thread-pool thread. Any exception leaves through the finally block and reaches
        /// OnWorkerCompleted as e.Error.
        /// </summary>
        private void WorkerDoWork(object sender, DoWorkEventArgs e)
        {
            // Tells StopSync the worker is still active. It is cleared again when this method
            // ends, by a throw too.
            _isRunning = true;
            try
            {
                // RTU runs before Ethernet, so RTU copies come first in _drives, which
                // FindAndDeleteDuplicates relies on to prefer Ethernet.
                if (_runCommanded)
                {
                    if (_arguments.OnProtocol == NetworkExplorerArguments.T_EXPLORE.ALL
                        || _arguments.OnProtocol == NetworkExplorerArguments.T_EXPLORE.RTU)
                    {
                        ExploreRTU();
                    }
                }
                // Checked again so that a stop during the RTU sweep also skips Ethernet.
                if (_runCommanded)
                {
                    if (_arguments.OnProtocol == NetworkExplorerArguments.T_EXPLORE.ALL
                        || _arguments.OnProtocol == NetworkExplorerArguments.T_EXPLORE.ETHERNET)
                    {
                        ExploreEthernet();
                    }
                }
                // Comms are stopped before duplicates are resolved, although both explore methods
                // have already stopped them.
                _commsUser.Stop();
                // Check for and remove duplicates - can only be Ethernet and RTU, prefer ethernet
                lock (_drives)
                    FindAndDeleteDuplicates();
            }
            finally
            {
                // Clearing this releases any StopSync waiting on the worker.
                _isRunning = false;
            }
        }

        /// <summary>
        /// Groups recorded drives by serial number and keeps one drive per group: the first
        /// Ethernet entry when the group starts with an RTU entry, otherwise the earliest entry.
        /// The caller holds the _drives lock.
        /// </summary>
        private void FindAndDeleteDuplicates()
        {
            // Iterates a snapshot because _drives loses entries inside the loop.
            List<DiscoveredNode> Nodes = new List<DiscoveredNode>(_drives);
            List<DiscoveredDrive> Duplicates = new List<DiscoveredDrive>();
            List<DiscoveredDrive> ToDelete = new List<DiscoveredDrive>();
            List<string> Processed = new List<string>();

            // Each entry is cast to DiscoveredDrive; only DiscoveredDrive objects are added by the
            // shown code.
            foreach (DiscoveredDrive Drive in Nodes)
            {
                Duplicates.Clear();
                // Processed makes each serial number be grouped once, however many copies exist.
                if (!Processed.Contains(Drive.SerialNumber))
                {
                    Processed.Add(Drive.SerialNumber);
                    // Scans the live list, so drives removed for an earlier serial are no longer
                    // counted.
                    foreach (DiscoveredDrive Drive2 in _drives)
                    {
                        if (Drive2.SerialNumber == Drive.SerialNumber)
                        {
                            Duplicates.Add(Drive2);
                        }
                    }
                    // A serial seen only once is left alone.
                    if (Duplicates.Count > 1)
                    {
                        ToDelete.AddRange(Duplicates);
                    }
                }
                if (ToDelete.Count > 0)
                {                                                                   // Look for rtu and ethernet only case (covered in loop logic)
                    int foundEthernet = 0;
                    int Index;
                    // foundEthernet stays 0 until the break, so the test always compares against
                    // the group's first entry. For example [RTU, Ethernet] keeps index 1, while
                    // [Ethernet, Ethernet] keeps index 0.
                    for (Index = 0; Index < ToDelete.Count; Index++)
                    {
                        if (ToDelete[foundEthernet].Protocol.Value == Protocol.T_PROTOCOL.RTU && ToDelete[Index].Protocol.Value == Protocol.T_PROTOCOL.ETHERNET)
                        {
                            foundEthernet = Index;
                            break;
                        }
                    }
                    // Taking the kept drive out of ToDelete spares it from the removals below.
                    ToDelete.RemoveAt(foundEthernet);                               // Keep the one at the index pointed to here
                    foreach (DiscoveredDrive Delete in ToDelete)
                    {
                        // All other copies leave _drives, so DiscoveredNodes and NumberOfNodes
                        // reflect one drive per serial number.
                        _drives.Remove(Delete);                                     // Remove once more from the duplicates indicated
                    }
                    // Cleared so the next group starts empty.
                    ToDelete.Clear();
                }
            }
        }
    }
}
