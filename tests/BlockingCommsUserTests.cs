/*
 * Sends parameter and device jobs through BlockingCommsUser to one simulated drive at a fixed
 * Ethernet address. xUnit builds a new class instance for each test, so the constructor puts a
 * fresh drive on the static SimulatedNetwork and starts the user, and Dispose undoes both. Each
 * test sends one kind of job and checks the job-level status first, then the response fields
 * against values set on the drive. Tests that change static state, such as the timeouts or an
 * extra RTU drive, put it back in a finally block.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using CTCOMMSSERVERLib;
using Xunit;

namespace FenveZa.CommsServer.Tests
{
    /// <summary>Parameter and device jobs through BlockingCommsUser against a simulated drive.</summary>
    public class BlockingCommsUserTests : IDisposable
    {
        /// <summary>
        /// SimulatedNetwork is static and AddEthernetDrive overwrites whatever drive already sits
        /// at a key. This address therefore differs from the one CyclicLinkTests uses, so drives
        /// from the two classes never replace each other.
        /// </summary>
        private const string DriveIp = "127.0.0.10";
        private readonly SimulatedDrive _drive;
        private readonly BlockingCommsUser _user = new BlockingCommsUser();
        private readonly CommsAddress _address = CommsAddress.CreateIPAddress(DriveIp);

        public BlockingCommsUserTests()
        {
            // SetParameter returns the drive, so the calls chain. Later tests rely on these
            // values: 1.21 holds Int32 1500 with one decimal place, units 11 and limits
            // -2000..3000; 2.1 follows 1.22 when browsing.
            _drive = new SimulatedDrive { SerialNumber = "4711", DeviceName = "Axis 1", ProductType = 9, Derivative = 2 }
                .SetParameter(1, 21, 1500, SimulatedDrive.DataType.Int32, decimalPlaces: 1, units: 11, min: -2000, max: 3000)
                .SetParameter(1, 22, 7, SimulatedDrive.DataType.UInt16)
                .SetParameter(2, 1, 3, SimulatedDrive.DataType.UInt8);
            SimulatedNetwork.AddEthernetDrive(DriveIp, _drive);
            // The user is started on Ethernet here, so each test can send jobs straight away.
            Assert.Equal(T_STATUS.OK, _user.Go(Protocol.EthernetProtocol()));
        }

        public void Dispose()
        {
            // The user is disposed before the drive leaves the shared network.
            _user.Dispose();
            SimulatedNetwork.Remove(_drive);
        }

        [Fact]
        public void IdentifyGivesSerialNumberAndProduct()
        {
            // The response also carries the category, product type and derivative, which come from
            // the drive's properties and not from the requested attribute.
            var status = _user.Identify(_address, new ECMPIdentifyRequest { Attribute = T_IDENTIFY_ATTRIBUTE.SERIAL_NUMBER }, out var response);
            Assert.Equal(T_RESPONSE_STATUS.OK, status);
            Assert.Equal("4711", response.AttributeData);
            Assert.Equal(T_IDENTIFY_CATEGORY.DRIVE, response.Category);
            Assert.Equal(9, response.ProductType);
            Assert.Equal(2, response.DriveDerivative);
        }

        [Fact]
        public void InfoGivesCommsLimits()
        {
            // Each test gets a new drive, so this setting does not leak into other tests.
            _drive.BufferSizeBytes = 900;
            Assert.Equal(T_RESPONSE_STATUS.OK, _user.Info(_address, new ECMPInfoRequest(), out var response));
            Assert.Equal(900, response.BufferSizeBytes);
        }

        [Fact]
        public void InterrogateListsSupportedCommands()
        {
            Assert.Equal(T_RESPONSE_STATUS.OK, _user.Interrogate(_address, new ECMPInterrogateRequest(InterrogateItemType.Command), out var response));
            // The test checks only that these command codes are in the list, not the whole list.
            Assert.Contains((byte)0x10, response.Items);
            Assert.Contains((byte)0x12, response.Items);
        }

        [Fact]
        public void ResetIsAnswered()
        {
            Assert.Equal(T_RESPONSE_STATUS.OK, _user.Reset(_address, new ECMPResetRequest(ResetType.Partial), out var response));
            Assert.Equal(ResetType.Partial, response.ResetType);
            Assert.Equal(ResetStatus.OK, response.ResetStatus);
            // The drive counts the resets it has answered. It is new for each test, so the count
            // is exactly 1.
            Assert.Equal(1, _drive.ResetCount);
        }

        [Fact]
        public void ReadGivesValues()
        {
            var ids = new List<ParameterID> { new ParameterID(1, 21), new ParameterID(1, 22) };
            Assert.Equal(T_RESPONSE_STATUS.OK, _user.Read(_address, new ECMPReadRequest(ids), out var response));
            // The value field follows the parameter's data type: the Int32 parameter comes back in
            // INTData and the UInt16 one in UINTData.
            Assert.Equal(1500, response.ParameterValues[0].Value.INTData);
            Assert.Equal(7u, response.ParameterValues[1].Value.UINTData);
            Assert.True(response.ParameterValues.All(v => v.OK));
        }

        [Fact]
        public void ReadWithTypeGivesDecimalPlacesAndUnits()
        {
            Assert.Equal(T_RESPONSE_STATUS.OK, _user.ReadWithType(_address, new ECMPReadWithTypeRequest(1, 21), out var response));
            var value = response.ParameterValues.Single();
            Assert.Equal(1500, value.ValueAndStatus.Value.INTData);
            Assert.Equal(1, value.DecimalPlaces);
            Assert.Equal(11, value.UnitsNumber);
        }

        [Fact]
        public void WriteIsReadBack()
        {
            // -1234 lies inside the parameter's -2000..3000 limits. The read back below does not
            // check its status and relies only on the value.
            Assert.Equal(T_RESPONSE_STATUS.OK, _user.Write(_address, new ECMPWriteRequest(1, 21, new ParameterValue(-1234), 1), out var written));
            Assert.Equal(T_PARAMETER_ACCESS_STATUS.OK, written.OverallStatus);
            _user.Read(_address, new ECMPReadRequest(1, 21), out var read);
            Assert.Equal(-1234, read.ParameterValues.Single().Value.INTData);
        }

        [Fact]
        public void WriteToMissingParameterGivesItsFailureStatus()
        {
            // The job itself succeeds. The missing parameter shows up only in the parameter-level
            // OverallStatus, not as a comms failure.
            Assert.Equal(T_RESPONSE_STATUS.OK, _user.Write(_address, new ECMPWriteRequest(9, 99, new ParameterValue(1), 0), out var response));
            Assert.Equal(T_PARAMETER_ACCESS_STATUS.FAIL_DOES_NOT_EXIST, response.OverallStatus);
        }

        [Fact]
        public void ObjectInfoGivesLimitsUnitsAndType()
        {
            // This local helper asserts both the job status and the parameter status, so each
            // query below only states the value it expects.
            ECMPObjectInfoResponse Ask(T_INFO_TYPE type)
            {
                Assert.Equal(T_RESPONSE_STATUS.OK, _user.ObjectInfo(_address, new ECMPObjectInfoRequest(type, 1, 21), out var r));
                Assert.Equal(T_PARAMETER_ACCESS_STATUS.OK, r.OverallStatus);
                return r;
            }
            Assert.Equal(-2000, Ask(T_INFO_TYPE.MIN_VALUE).ParamValue.INTData);
            Assert.Equal(3000, Ask(T_INFO_TYPE.MAX_VALUE).ParamValue.INTData);
            Assert.Equal(11, Ask(T_INFO_TYPE.UNITS).ParamUnitsId);
            // The reported type matches the DataType.Int32 given to SetParameter.
            Assert.Equal(T_PARAMETER_ACCESS_DATA.INT32_TYPE, Ask(T_INFO_TYPE.DATA_TYPE).DataType);
        }

        [Fact]
        public void GetNextObjectsBrowsesInOrder()
        {
            // GetNextObjects returns the parameter that follows the given one. 1.21 leads to 1.22,
            // and 1.22 leads across the menu boundary to 2.1.
            Assert.Equal(T_RESPONSE_STATUS.OK, _user.GetNextObjects(_address, new ECMPGetNextObjectsRequest(new ParameterID(1, 21)), out var response));
            Assert.True(response.ValueReturned);
            Assert.Equal(T_PARAMETER_ACCESS_STATUS.OK, response.OverallStatus);
            Assert.Equal(1, response.ParameterID.Menu);
            Assert.Equal(22, response.ParameterID.Parameter);
            _user.GetNextObjects(_address, new ECMPGetNextObjectsRequest(response.ParameterID), out response);
            Assert.Equal(2, response.ParameterID.Menu);
            Assert.Equal(1, response.ParameterID.Parameter);
        }

        [Fact]
        public void CompoundRunsEachRequestInOrder()
        {
            var compound = new ECMPCompoundRequest();
            // The value is built from a uint to match the UInt16 parameter. Responses come back in
            // request order, so the read at index 1 sees the write at index 0 (42).
            compound.Requests.Add(new ECMPWriteRequest(1, 22, new ParameterValue((uint)42), 0));
            compound.Requests.Add(new ECMPReadRequest(1, 22));
            compound.Requests.Add(new ECMPIdentifyRequest { Attribute = T_IDENTIFY_ATTRIBUTE.DEVICE_NAME });
            Assert.Equal(T_RESPONSE_STATUS.OK, _user.Compound(_address, compound, out var response));
            Assert.Equal(3, response.Responses.Count);
            Assert.True(response.ResponseStatuses.All(s => s == T_RESPONSE_STATUS.OK));
            Assert.Equal(42u, ((ECMPReadResponse)response.Responses[1]).ParameterValues.Single().Value.UINTData);
            Assert.Equal("Axis 1", ((ECMPIdentifyResponse)response.Responses[2]).AttributeData);
        }

        [Fact]
        public void NoDriveTimesOutAndTheNextRequestStillWorks()
        {
            // No drive sits at .11, so Deliver finds nothing and the call waits out the timeout.
            // The successful read that follows shows the user is still usable after a timeout.
            var absent = CommsAddress.CreateIPAddress("127.0.0.11");
            Assert.Equal(T_RESPONSE_STATUS.RESPONSE_TIMED_OUT, _user.Read(absent, new ECMPReadRequest(1, 21), out _));
            Assert.Equal(T_RESPONSE_STATUS.OK, _user.Read(_address, new ECMPReadRequest(1, 21), out var response));
            Assert.Equal(1500, response.ParameterValues.Single().Value.INTData);
        }

        [Fact]
        public void ErrorReplyIsReportedAsSuch()
        {
            // The drive rejects this cast item type with an error reply. The user reports it as
            // FAILED_FILE_ERROR_RESPONSE and gives no response object.
            var status = _user.Interrogate(_address, new ECMPInterrogateRequest((InterrogateItemType)7), out var response);
            Assert.Equal(T_RESPONSE_STATUS.FAILED_FILE_ERROR_RESPONSE, status);
            Assert.Null(response);
        }

        [Fact]
        public void TimeoutsSetTheTimeTheEngineWaits()
        {
            // Timeouts are static and shared by every user, so the defaults are saved here and
            // restored in finally. Otherwise later tests would wait 1200 ms on each missing drive.
            var defaults = BlockingCommsUser.Timeouts();
            var longer = new CommunicationsTimeouts { DefaultTimeout = 1200 };
            BlockingCommsUser.SetTimeouts(longer);
            try
            {
                var clock = Stopwatch.StartNew();
                Assert.Equal(T_RESPONSE_STATUS.RESPONSE_TIMED_OUT, _user.Read(CommsAddress.CreateIPAddress("127.0.0.11"), new ECMPReadRequest(1, 21), out _));
                // The elapsed time must be at least the 1200 ms timeout; 5000 ms leaves room for a
                // slow machine.
                Assert.InRange(clock.ElapsedMilliseconds, 1200, 5000);
            }
            finally
            {
                BlockingCommsUser.SetTimeouts(defaults);
            }
        }

        [Fact]
        public void RtuLinkReachesDriveAtItsNode()
        {
            var rtuDrive = new SimulatedDrive { SerialNumber = "RTU-5" }.SetParameter(1, 21, 33, SimulatedDrive.DataType.Int16);
            // The drive is keyed by COM port 3, baud 57600 and node 5. The user's
            // BaudRate.BAUD_57600 must map to enm_BR_57600, or the lookup in Deliver misses.
            SimulatedNetwork.AddRtuDrive(3, 5, rtuDrive, enmKnBaudRates.enm_BR_57600);
            try
            {
                using (var rtu = new BlockingCommsUser())
                {
                    Assert.Equal(T_STATUS.OK, rtu.Go(Protocol.RTUProtocol(3, BaudRate.T_BAUD_RATE.BAUD_57600)));
                    var node = CommsAddress.CreateRTUAddress(5);
                    Assert.Equal(T_RESPONSE_STATUS.OK, rtu.Identify(node, new ECMPIdentifyRequest { Attribute = T_IDENTIFY_ATTRIBUTE.SERIAL_NUMBER }, out var id));
                    Assert.Equal("RTU-5", id.AttributeData);
                    Assert.Equal(T_RESPONSE_STATUS.OK, rtu.Read(node, new ECMPReadRequest(1, 21), out var read));
                    Assert.Equal(33, read.ParameterValues.Single().Value.INTData);
                    // Node 6 has no drive on this port, so the read times out.
                    Assert.Equal(T_RESPONSE_STATUS.RESPONSE_TIMED_OUT, rtu.Read(CommsAddress.CreateRTUAddress(6), new ECMPReadRequest(1, 21), out _));
                }
            }
            finally
            {
                // The drive is removed in finally so it does not stay on the static network if an
                // assertion fails.
                SimulatedNetwork.Remove(rtuDrive);
            }
        }
    }
}
