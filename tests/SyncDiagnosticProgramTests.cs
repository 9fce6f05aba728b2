/*
 * Tests a simulated Ethernet drive through BlockingCommsUser for sync info get and set, diagnostic
 * reads, and program status and control. xUnit creates a new class instance for each test. The
 * constructor registers a fresh SimulatedDrive at a fixed address and starts the user on the
 * Ethernet protocol, and Dispose undoes both. Each test sets fields on the simulated drive or
 * sends a request, then checks the decoded response or the drive's changed state.
 */
using System;
using System.Linq;
using CTCOMMSSERVERLib;
using Xunit;

namespace FenveZa.CommsServer.Tests
{
    /// <summary>Sync info, diagnostics, and program status and control through BlockingCommsUser.</summary>
    public class SyncDiagnosticProgramTests : IDisposable
    {
        /// <summary>
        /// The drive is registered under this address in the constructor and removed in Dispose,
        /// and every request in these tests is sent to it.
        /// </summary>
        private const string DriveIp = "127.0.0.51";
        private readonly SimulatedDrive _drive = new SimulatedDrive();
        private readonly BlockingCommsUser _user = new BlockingCommsUser();
        private readonly CommsAddress _address = CommsAddress.CreateIPAddress(DriveIp);

        /// <summary>
        /// The drive is added to the network before Go is called; if Go does not return OK,
        /// construction fails and the test does not run.
        /// </summary>
        public SyncDiagnosticProgramTests()
        {
            SimulatedNetwork.AddEthernetDrive(DriveIp, _drive);
            Assert.Equal(T_STATUS.OK, _user.Go(Protocol.EthernetProtocol()));
        }

        /// <summary>
        /// The user is disposed first, then the drive's registration is removed, so nothing from
        /// this instance stays on the simulated network.
        /// </summary>
        public void Dispose()
        {
            _user.Dispose();
            SimulatedNetwork.Remove(_drive);
        }

        /// <summary>
        /// Only the overall transport status is checked here; per-attribute statuses are left for
        /// each caller to check.
        /// </summary>
        private ECMPSyncInfoResponse SyncInfo(ECMPSyncInfoRequest request)
        {
            Assert.Equal(T_RESPONSE_STATUS.OK, _user.GetSyncInfo(_address, request, out var response));
            return response;
        }

        [Fact]
        public void GetSyncInfoGivesEveryAttribute()
        {
            // The top bit of this EUI is set, so it also checks that a full 64-bit unsigned value
            // comes back unchanged.
            _drive.GrandmasterEui = 0x8011223344556677;
            _drive.JitterFromGrandmaster = -12;
            _drive.PtpTime = 123456;
            var response = SyncInfo(new EcmpSyncInfoGetRequest());
            Assert.Equal(T_SYNC_INFO_OVERALL_STATUS.OK, response.OverallStatus);
            // A get request with no attribute list yields 13 entries, and every entry is marked as
            // carrying data.
            Assert.Equal(13, response.AttributeInfo.Count);
            Assert.True(response.AttributeInfo.Values.All(s => s == T_SYNC_INFO_STATUS.DATA_FOLLOWS));
            Assert.Equal((byte)1, response.SyncStatus);
            Assert.Equal(0x8011223344556677ul, response.GrandmasterEUI);
            // The cycle time, protocol layer and stable window are not set by the test, so these
            // values come from the drive's own defaults.
            Assert.Equal(250000u, response.MotionCycleTime);
            Assert.Equal(-12, response.JitterFromGM);
            Assert.Equal(123456u, response.PTPTime);
            Assert.Equal(T_SYNC_INFO_PROTOCOL_LAYER.LAYER_UDP, response.ProtocolLayer);
            Assert.Equal(100u, response.SyncStableWindow);
        }

        [Fact]
        public void SetSyncInfoThenGetItBack()
        {
            var set = SyncInfo(new EcmpSyncInfoSetRequest
            {
                DelayMethod = T_SYNC_INFO_DELAY_METHOD.PATH_DELAY, ClockDomain = 3, JitterThreshold = 70000,
            });
            Assert.Equal(T_SYNC_INFO_OVERALL_STATUS.OK, set.OverallStatus);
            Assert.Equal(T_SYNC_INFO_STATUS.OK, set.GetAttributeStatus(T_SYNC_INFO_ATTRIBUTE.JITTER_THRESHOLD));
            // Only the three attributes that were set appear in the set response.
            Assert.Equal(3, set.AttributeInfo.Count);

            var get = SyncInfo(new EcmpSyncInfoGetRequest(new[]
            {
                T_SYNC_INFO_ATTRIBUTE.DELAY_METHOD, T_SYNC_INFO_ATTRIBUTE.CLOCK_DOMAIN, T_SYNC_INFO_ATTRIBUTE.JITTER_THRESHOLD,
            }));
            Assert.Equal(T_SYNC_INFO_DELAY_METHOD.PATH_DELAY, get.DelayMethod);
            Assert.Equal((byte)3, get.ClockDomain);
            Assert.Equal(70000u, get.JitterThreshold);
            // SyncStatus was not requested in this get, so it stays null.
            Assert.Null(get.SyncStatus);
        }

        [Fact]
        public void RefusedAttributesGiveTheirStatus()
        {
            // The out-of-range protocol layer is refused while InhibitDriveSync is accepted, which
            // gives OK_WITH_FAILURES instead of a failure of the whole request.
            var set = SyncInfo(new EcmpSyncInfoSetRequest { ProtocolLayer = (T_SYNC_INFO_PROTOCOL_LAYER)7, InhibitDriveSync = 1 });
            Assert.Equal(T_SYNC_INFO_OVERALL_STATUS.OK_WITH_FAILURES, set.OverallStatus);
            Assert.Equal(T_SYNC_INFO_STATUS.OUT_OF_RANGE, set.GetAttributeStatus(T_SYNC_INFO_ATTRIBUTE.PROTOCOL_LAYER));
            Assert.Equal(T_SYNC_INFO_STATUS.OK, set.GetAttributeStatus(T_SYNC_INFO_ATTRIBUTE.INHIBIT_DRIVE_SYNC));
            // The refused value is not written, so the drive's protocol layer keeps its earlier
            // value of 1.
            Assert.Equal(1, _drive.ProtocolLayer);

            // An id the drive does not know comes back without data; the attribute after it is still read.
            var get = SyncInfo(new EcmpSyncInfoGetRequest(new[] { (T_SYNC_INFO_ATTRIBUTE)40, T_SYNC_INFO_ATTRIBUTE.INHIBIT_DRIVE_SYNC }));
            Assert.Equal(T_SYNC_INFO_STATUS.ATTRIBUTE_NOT_FOUND, get.GetAttributeStatus((T_SYNC_INFO_ATTRIBUTE)40));
            Assert.Equal((byte)1, get.InhibitDriveSync);
        }

        [Fact]
        public void GetDiagnosticsGivesTheAttributesAsked()
        {
            _drive.DeviceStatus = 0x5;
            _drive.MonitoredTasks.Add(new SimulatedTask { TaskId = 1, Free = 60, FreeWorstCase = 20 });
            _drive.MonitoredTasks.Add(new SimulatedTask { TaskId = 4, Free = 90, FreeWorstCase = 85 });
            _drive.ProgramState = SimulatedDrive.ProgramRunning;
            // These raw bytes are expected back unchanged under LATE_MESSAGE_COUNT in
            // AttributeData.
            _drive.DiagnosticData[5] = new byte[] { 0, 0, 0, 9 };

            var request = new ECMPDiagnosticRequest(T_DIAGNOSTIC_MODE.READ, T_DIAGNOSTIC_ATTRIBUTE.DEVICE_STATUS,
                T_DIAGNOSTIC_ATTRIBUTE.MONITORED_TASKS, T_DIAGNOSTIC_ATTRIBUTE.RUNTIME_STATUS, T_DIAGNOSTIC_ATTRIBUTE.LATE_MESSAGE_COUNT);
            Assert.Equal(T_RESPONSE_STATUS.OK, _user.GetDiagnostics(_address, request, out var response));
            // The raw status 0x5 decodes as the FAULT and RUN flags combined.
            Assert.Equal(T_DEVICE_STATUS.FAULT | T_DEVICE_STATUS.RUN, response.DeviceStatus);
            // Tasks come back in the order they were added, task 1 then task 4, each with its
            // worst-case free value.
            Assert.Equal(new byte[] { 1, 4 }, response.MonitoredTasks.Select(t => t.TaskID));
            Assert.Equal((byte)20, response.MonitoredTasks[0].FreeResourceWorstCase);
            Assert.Equal(ProgramStatus.Running, response.RuntimeStatus.ProgramStatus);
            Assert.Equal(new byte[] { 0, 0, 0, 9 }, response.AttributeData[T_DIAGNOSTIC_ATTRIBUTE.LATE_MESSAGE_COUNT]);
        }

        [Fact]
        public void ProgramControlChangesTheStatus()
        {
            Assert.Equal(T_RESPONSE_STATUS.OK, _user.GetProgramStatus(_address, new ECMPProgramStatusRequest(), out var before));
            // A fresh drive reports Stopped before any control request is sent.
            Assert.Equal(ProgramStatus.Stopped, before.RuntimeStatus.ProgramStatus);

            Assert.Equal(T_RESPONSE_STATUS.OK, _user.SetProgramControl(_address, new ECMPProgramControlRequest(ProgramControl.Start), out var started));
            // The response echoes the control that was requested, along with its own status.
            Assert.Equal(ProgramControl.Start, started.Control);
            Assert.Equal(ProgramControlResponse.Ok, started.Status);
            // The transport status of this read is not asserted, so only the decoded program state
            // is checked.
            _user.GetProgramStatus(_address, new ECMPProgramStatusRequest(), out var running);
            Assert.Equal(ProgramStatus.Running, running.RuntimeStatus.ProgramStatus);

            Assert.Equal(T_RESPONSE_STATUS.OK, _user.SetProgramControl(_address, new ECMPProgramControlRequest(ProgramControl.Stop), out _));
            _user.GetProgramStatus(_address, new ECMPProgramStatusRequest(), out var stopped);
            Assert.Equal(ProgramStatus.Stopped, stopped.RuntimeStatus.ProgramStatus);
        }

        [Fact]
        public void ExceptionStatusDecodesWithItsErrorIds()
        {
            _drive.ProgramState = SimulatedDrive.ProgramException;
            // In the Exception state, both error ids are expected to be decoded into RuntimeStatus
            // with their values unchanged.
            _drive.RuntimeErrorId = 0x0102;
            _drive.TaskErrorId = 3;
            _user.GetProgramStatus(_address, new ECMPProgramStatusRequest(), out var failed);
            Assert.Equal(ProgramStatus.Exception, failed.RuntimeStatus.ProgramStatus);
            Assert.Equal(0x0102, failed.RuntimeStatus.RuntimeErrorId);
            Assert.Equal(3, failed.RuntimeStatus.TaskErrorId);
        }
    }
}
