/*
 * Writes a value to parameter 3,5 of a simulated Ethernet drive and reads it back through three
 * kinds of caller: an ASynchronousCommsUser that raises a Response event, a PollingCommsUser
 * checked with ResponseWaiting, and the static SynchronousCommunications calls. xunit builds a new
 * instance for each test, so the constructor places a fresh drive at DriveIp and Dispose removes
 * it afterwards. Each read expects the value written just before it.
 */
using System;
using System.Linq;
using System.Threading;
using CTCOMMSSERVERLib;
using Xunit;

namespace FenveZa.CommsServer.Tests
{
    /// <summary>A write and a read through the asynchronous, polling and static ways of calling.</summary>
    public class NonBlockingCommsUserTests : IDisposable
    {
        private const string DriveIp = "127.0.0.12";
        /// <summary>
        /// Every test writes parameter 3,5 before reading it, so the read checks the written value
        /// and not the one the drive was set up with.
        /// </summary>
        private readonly SimulatedDrive _drive = new SimulatedDrive().SetParameter(3, 5, 10, SimulatedDrive.DataType.Int32);
        private readonly CommsAddress _address = CommsAddress.CreateIPAddress(DriveIp);

        public NonBlockingCommsUserTests()
        {
            SimulatedNetwork.AddEthernetDrive(DriveIp, _drive);
        }

        public void Dispose()
        {
            SimulatedNetwork.Remove(_drive);
        }

        [Fact]
        public void AsynchronousUserRaisesResponses()
        {
            // Its events come on pool threads, as for a console caller.
            var user = NoContext.Run(() => new ASynchronousCommsUser());
            var responses = new BlockingQueueOfResponses();
            // The handler runs on a pool thread; the blocking queue hands each response over to
            // the test thread.
            user.Response += (sender, response, status) => responses.Add(response, status);
            Assert.Equal(T_STATUS.OK, user.Go(Protocol.EthernetProtocol()));
            try
            {
                // The returned status only covers issuing the request; the reply is taken from the
                // queue.
                Assert.Equal(T_STATUS.OK, user.Write(_address, new ECMPWriteRequest(3, 5, new ParameterValue(77), 0)));
                var written = responses.Take();
                Assert.Equal(T_RESPONSE_STATUS.OK, written.Item2);
                Assert.Equal(T_PARAMETER_ACCESS_STATUS.OK, ((ECMPWriteResponse)written.Item1).OverallStatus);

                Assert.Equal(T_STATUS.OK, user.Read(_address, new ECMPReadRequest(3, 5)));
                var read = responses.Take();
                Assert.Equal(77, ((ECMPReadResponse)read.Item1).ParameterValues.Single().Value.INTData);
            }
            finally
            {
                // Stopped even when an assertion fails.
                user.Stop();
            }
        }

        [Fact]
        public void PollingUserKeepsTheLastResponse()
        {
            var user = new PollingCommsUser();
            Assert.Equal(T_STATUS.OK, user.Go(Protocol.EthernetProtocol()));
            try
            {
                // No response is waiting before any request has been sent.
                Assert.False(user.ResponseWaiting(out _, out _));
                Assert.Equal(T_STATUS.OK, user.Write(_address, new ECMPWriteRequest(3, 5, new ParameterValue(-8), 0)));
                Assert.Equal(T_PARAMETER_ACCESS_STATUS.OK, ((ECMPWriteResponse)Poll(user)).OverallStatus);
                Assert.Equal(T_STATUS.OK, user.Read(_address, new ECMPReadRequest(3, 5)));
                Assert.Equal(-8, ((ECMPReadResponse)Poll(user)).ParameterValues.Single().Value.INTData);
            }
            finally
            {
                user.Stop();
            }
        }

        [Fact]
        public void SynchronousCallsWriteAndRead()
        {
            Assert.Equal(T_RESPONSE_STATUS.OK, SynchronousCommunications.Write(Protocol.EthernetProtocol(), _address,
                new ECMPWriteRequest(3, 5, new ParameterValue(123), 0), out var written));
            Assert.Equal(T_PARAMETER_ACCESS_STATUS.OK, written.OverallStatus);
            Assert.Equal(T_RESPONSE_STATUS.OK, SynchronousCommunications.Read(Protocol.EthernetProtocol(), _address,
                new ECMPReadRequest(3, 5), out var read));
            Assert.Equal(123, read.ParameterValues.Single().Value.INTData);
        }

        /// <summary>
        /// Checks up to 100 times, 20 ms apart, so for about 2 seconds, then throws
        /// TimeoutException; a reply whose status is not OK fails the test.
        /// </summary>
        private static object Poll(PollingCommsUser user)
        {
            for (int i = 0; i < 100; i++)
            {
                if (user.ResponseWaiting(out var response, out var status))
                {
                    Assert.Equal(T_RESPONSE_STATUS.OK, status);
                    return response;
                }
                Thread.Sleep(20);
            }
            throw new TimeoutException("no response");
        }

        /// <summary>
        /// Passes the responses from the event handler's thread to the test thread in arrival
        /// order.
        /// </summary>
        private sealed class BlockingQueueOfResponses
        {
            private readonly System.Collections.Concurrent.BlockingCollection<Tuple<object, T_RESPONSE_STATUS>> _items =
                new System.Collections.Concurrent.BlockingCollection<Tuple<object, T_RESPONSE_STATUS>>();

            public void Add(object response, T_RESPONSE_STATUS status) => _items.Add(Tuple.Create(response, status));

            public Tuple<object, T_RESPONSE_STATUS> Take()
            {
                // Waits up to 3 seconds, then fails the test instead of blocking forever.
                Assert.True(_items.TryTake(out var item, 3000), "no response");
                return item;
            }
        }
    }
}
