/*
 * Sends cyclic link jobs to a simulated drive limited to 2 transmit links and 3 mappings per link.
 * The Send helper picks CyclicLink or CyclicLink2 from a flag, so each theory checks that both
 * forms carry the same fields and states. As in the other test classes, each test gets a fresh
 * drive registered on its own address and removed in Dispose. The last test uses the asynchronous
 * user, whose responses arrive through an event.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Net;
using CTCOMMSSERVERLib;
using Xunit;

namespace FenveZa.CommsServer.Tests
{
    /// <summary>Cyclic link jobs, in the legacy (CyclicLink, 0x31) and the newer (CyclicLink2, 0x33) form.</summary>
    public class CyclicLinkTests : IDisposable
    {
        private const string DriveIp = "127.0.0.50";
        private const T_CYCLIC_LINK_LINK_DIRECTION Tx = T_CYCLIC_LINK_LINK_DIRECTION.TRANSMITTING;
        private const T_CYCLIC_LINK_LINK_DIRECTION Rx = T_CYCLIC_LINK_LINK_DIRECTION.RECEIVING;
        /// <summary>
        /// These limits feed both the info test and the TOO_MANY_MAPPINGS refusal. The receive
        /// limit is not set here; the info test expects 4 from the drive's own setting.
        /// </summary>
        private readonly SimulatedDrive _drive = new SimulatedDrive { MaxTxLinks = 2, MaxMappingsPerLink = 3 };
        private readonly BlockingCommsUser _user = new BlockingCommsUser();
        private readonly CommsAddress _address = CommsAddress.CreateIPAddress(DriveIp);

        public CyclicLinkTests()
        {
            SimulatedNetwork.AddEthernetDrive(DriveIp, _drive);
            Assert.Equal(T_STATUS.OK, _user.Go(Protocol.EthernetProtocol()));
        }

        public void Dispose()
        {
            _user.Dispose();
            SimulatedNetwork.Remove(_drive);
        }

        /// <summary>
        /// Send asserts the job-level status, so callers only check the link-level status inside
        /// the response.
        /// </summary>
        private ECMPCyclicLinkResponse Send(bool legacy, ECMPCyclicLinkRequestBase request)
        {
            ECMPCyclicLinkResponse response;
            var status = legacy ? _user.CyclicLink(_address, request, out response) : _user.CyclicLink2(_address, request, out response);
            Assert.Equal(T_RESPONSE_STATUS.OK, status);
            return response;
        }

        /// <summary>
        /// These times read back as 1,500,000 ns (1500 µs × 1000) and 250,000 ns.
        /// </summary>
        private static ECMPCyclicLinkCreateRequest TxLink(int number) => new ECMPCyclicLinkCreateRequest(number, Tx)
        {
            TransportAddress = IPAddress.Parse("127.0.0.8"),
            SamplePeriod = Time64.FromMicroseconds(1500),
            MotionEngineCycleDelay = new Time64(0, 250000),
        };

        [Theory]
        [InlineData(true, 7)]
        [InlineData(false, 300)]       // only the newer form carries link numbers above 255
        public void CreateListGetAndGetMappings(bool legacy, int number)
        {
            var create = TxLink(number);
            // Each byte of these values differs, so a byte-swapped encoding would fail the
            // equality checks below.
            create.MotionEngineCycleOffset = 0x01020304;
            create.LinkStatus = 0x00010203;
            create.LinkName = "axis feed";
            create.LinkTag = 0xCAFE0001;
            create.MappingItems = new[]
            {
                new ECMPCyclicLinkMappingItem(0, new ParameterAddress("Speed.Ref"), "speed"),
                new ECMPCyclicLinkMappingItem(4, new ParameterAddress(2, 3, 5)),
                new ECMPCyclicLinkMappingItem(8, ParameterAddress.ParameterBlock(4, 1, 3), "block"),
            };
            Assert.Equal(T_CYCLIC_LINK_STATUS.OK, Send(legacy, create).Status);

            var list = Send(legacy, new ECMPCyclicLinkListRequest());
            // Only the link just created is listed, as the drive is new for each test.
            Assert.Equal(new[] { number }, list.TxLinks);
            Assert.Empty(list.RxLinks);

            var get = Send(legacy, new ECMPCyclicLinkGetRequest(number, Tx));
            // A newly created link starts in EDIT state.
            Assert.Equal(T_CYCLIC_LINK_STATE.EDIT, get.State);
            Assert.Equal(Tx, get.LinkDirection);
            Assert.Equal(IPAddress.Parse("127.0.0.8"), get.TransportAddress);
            Assert.Equal(0x01020304u, get.MotionEngineCycleOffset);
            Assert.Equal(3, get.NumMappings);
            Assert.Equal(1500000u, get.SamplePeriod.Value.NanoSeconds);
            Assert.Equal(250000u, get.MotionEngineCycleDelay.Value.NanoSeconds);
            Assert.False(get.DataChange);

            // A get with an attribute list returns the attributes it names. This reads back the
            // name, status and tag set at creation.
            var named = Send(legacy, new ECMPCyclicLinkGetRequest(number, Tx, new Collection<T_CYCLIC_LINK_ATTRIBUTE>
            {
                T_CYCLIC_LINK_ATTRIBUTE.LINK_STATUS, T_CYCLIC_LINK_ATTRIBUTE.LINK_NAME, T_CYCLIC_LINK_ATTRIBUTE.TAG,
            }));
            Assert.Equal(0x00010203, named.LinkStatus);
            Assert.Equal("axis feed", named.LinkName);
            Assert.Equal(0xCAFE0001u, named.LinkTag);

            // StartOffset 1 skips the first mapping, and MaxMappings 2 returns the remaining two,
            // at offsets 4 and 8.
            var mappings = Send(legacy, new ECMPCyclicLinkGetMappingsRequest(number, Tx) { MaxMappings = 2, StartOffset = 1 });
            var items = mappings.MappingItems.ToList();
            Assert.Equal(new[] { 4, 8 }, items.Select(m => m.ProcessImageOffset));
            Assert.Equal(T_PARAMETER_ADDRESSING_SCHEME.SLOT_SPECIFIC, items[0].ParameterAddress.AddressingScheme);
            Assert.Equal(new int?[] { 2, 3, 5 }, new[] { items[0].ParameterAddress.Slot, items[0].ParameterAddress.Menu, items[0].ParameterAddress.Parameter });
            Assert.Equal(T_PARAMETER_ADDRESSING_SCHEME.PARAMETER_BLOCK, items[1].ParameterAddress.AddressingScheme);
            // The block mapping keeps its count of 3.
            Assert.Equal(3, items[1].ParameterAddress.BlockCount);
            // Starting from the beginning with a limit of 1 returns the mapping given by variable
            // name.
            var first = Send(legacy, new ECMPCyclicLinkGetMappingsRequest(number, Tx) { MaxMappings = 1 }).MappingItems.Single();
            Assert.Equal("Speed.Ref", first.ParameterAddress.VariableName);
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void SetExistFinaliseEditAndDelete(bool legacy)
        {
            Assert.Equal(T_CYCLIC_LINK_STATUS.OK, Send(legacy, new ECMPCyclicLinkCreateRequest(3, Rx)
            {
                TransportAddress = IPAddress.Parse("127.0.0.9"),
                MappingItems = new[] { new ECMPCyclicLinkMappingItem(0, new ParameterAddress(1, 21)) },
            }).Status);

            var set = new ECMPCyclicLinkSetRequest(3, Rx)
            {
                RxTimeoutHandler = new ECMPCyclicLinkRxTimeout(T_CYCLIC_LINK_TIMEOUT_ACTION.HOLD_LAST_VALUE, 70000, 2, 9),
                LinkStatus = 0x12345678,
            };
            var setResponse = Send(legacy, set);
            Assert.Equal(T_CYCLIC_LINK_STATUS.OK, setResponse.Status);
            // SetAttributes lists only the attributes the request assigned, in this order.
            Assert.Equal(new[] { T_CYCLIC_LINK_ATTRIBUTE.RX_TIMEOUT_HANDLER, T_CYCLIC_LINK_ATTRIBUTE.LINK_STATUS }, setResponse.SetAttributes.ToArray());
            var get = Send(legacy, new ECMPCyclicLinkGetRequest(3, Rx));
            Assert.Equal(70000u, get.RxTimeoutHandler.Timeout);
            Assert.Equal(T_CYCLIC_LINK_TIMEOUT_ACTION.HOLD_LAST_VALUE, get.RxTimeoutHandler.Action);
            Assert.Equal(9, get.RxTimeoutHandler.EventType);
            // A set leaves the mappings alone, so the one mapping from the create remains.
            Assert.Equal(1, get.NumMappings);

            Assert.Equal(T_CYCLIC_LINK_EXISTENCE_STATE.EXISTS, Send(legacy, new ECMPCyclicLinkExistRequest(3, Rx)).Exists);

            // The order of these calls matters. Finalise moves the link to RUNNING, where a set is
            // refused with LINK_NOT_IN_EDIT_STATE. Edit returns it to EDIT, and only then is it
            // deleted.
            Assert.Equal(T_CYCLIC_LINK_STATUS.OK, Send(legacy, new ECMPCyclicLinkFinaliseRequest(3, Rx)).Status);
            Assert.Equal(T_CYCLIC_LINK_STATE.RUNNING, Send(legacy, new ECMPCyclicLinkGetLinkStateRequest(3, Rx)).State);
            Assert.Equal(T_CYCLIC_LINK_STATUS.LINK_NOT_IN_EDIT_STATE, Send(legacy, new ECMPCyclicLinkSetRequest(3, Rx) { LinkStatus = 1 }).Status);

            Assert.Equal(T_CYCLIC_LINK_STATUS.OK, Send(legacy, new ECMPCyclicLinkEditRequest(3, Rx)).Status);
            Assert.Equal(T_CYCLIC_LINK_STATE.EDIT, Send(legacy, new ECMPCyclicLinkGetLinkStateRequest(3, Rx)).State);

            Assert.Equal(T_CYCLIC_LINK_STATUS.OK, Send(legacy, new ECMPCyclicLinkDeleteRequest(3, Rx)).Status);
            Assert.Equal(T_CYCLIC_LINK_EXISTENCE_STATE.NOT_EXIST, Send(legacy, new ECMPCyclicLinkExistRequest(3, Rx)).Exists);
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void InfoGivesLinkLimits(bool legacy)
        {
            // Set on this test's own drive, so the value does not carry over.
            _drive.MotionEngineCyclePeriod = 125;
            var info = Send(legacy, new ECMPCyclicLinkInfoRequest());
            Assert.Equal(T_CYCLIC_LINK_STATUS.OK, info.Status);
            Assert.Equal(2, info.MaxTxLinks);
            Assert.Equal(4, info.MaxRxLinks);
            Assert.Equal(3, info.MaxMappingsPerLink);
            Assert.Equal(125u, info.BaseMotionEngineCyclePeriod);
        }

        [Fact]
        public void RefusalsGiveTheLinkFailureStatus()
        {
            // Link 9 was never created, so the drive answers INVALID_LINK_NUMBER and gives no
            // state.
            var missing = Send(false, new ECMPCyclicLinkGetRequest(9, Rx));
            Assert.Equal(T_CYCLIC_LINK_STATUS.INVALID_LINK_NUMBER, missing.Status);
            Assert.Null(missing.State);

            var tooMany = TxLink(2);
            // Four mappings exceed the drive's limit of 3. Counting from 1 gives transport address
            // 1, sample period 2 and delay 3, then mappings 4 to 7, so the fourth mapping is item
            // 7.
            tooMany.MappingItems = Enumerable.Range(0, 4).Select(i => new ECMPCyclicLinkMappingItem(2 * i, new ParameterAddress(1, i + 1))).ToList();
            var refused = Send(false, tooMany);
            Assert.Equal(T_CYCLIC_LINK_STATUS.TOO_MANY_MAPPINGS, refused.Status);
            Assert.Equal(7, refused.ErrorIndex);      // transport address, sample period, delay, then the fourth mapping
        }

        [Fact]
        public void AsynchronousUserCreatesAndListsLinks()
        {
            var user = NoContext.Run(() => new ASynchronousCommsUser());
            var responses = new System.Collections.Concurrent.BlockingCollection<Tuple<object, T_RESPONSE_STATUS>>();
            // Responses arrive through the event, possibly on another thread. The
            // BlockingCollection lets the test wait for each one with a 5000 ms limit.
            user.Response += (sender, response, status) => responses.Add(Tuple.Create(response, status));
            Assert.Equal(T_STATUS.OK, user.Go(Protocol.EthernetProtocol()));
            try
            {
                // The returned T_STATUS only covers sending the job; the link status comes later
                // in the event.
                Assert.Equal(T_STATUS.OK, user.CyclicLink(_address, TxLink(5)));
                Assert.True(responses.TryTake(out var created, 5000));
                Assert.Equal(T_CYCLIC_LINK_STATUS.OK, ((ECMPCyclicLinkResponse)created.Item1).Status);

                Assert.Equal(T_STATUS.OK, user.CyclicLink2(_address, new ECMPCyclicLinkListRequest()));
                Assert.True(responses.TryTake(out var listed, 5000));
                Assert.Equal(T_RESPONSE_STATUS.OK, listed.Item2);
                // Only link 5 exists, since this test's drive started empty.
                Assert.Equal(new[] { 5 }, ((ECMPCyclicLinkResponse)listed.Item1).TxLinks);
            }
            finally
            {
                // The user is stopped in finally so it does not keep running after a failed
                // assertion.
                user.Stop();
            }
        }
    }
}
