/*
 * Tests that a DataLoopUser reads the parameters it is given from simulated Ethernet drives and
 * raises events only when values change, when they are written, or when reads fail. The Reports
 * collector copies each event into a Report under a lock and pulses waiters, so a test waits, with
 * a time limit, for the report it expects instead of sleeping a fixed time. Each test registers
 * its drives on a loopback IP of its own, subscribes through Watch before starting the user, adds
 * parameters, then changes the drive and waits for the resulting report. The finally blocks take
 * drives off SimulatedNetwork even when an assertion fails.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using CTCOMMSSERVERLib;
using FenveZa.CommsServer;
using Xunit;

namespace FenveZa.CommsServer.Tests
{
    public class DataLoopUserTests
    {
        /// <summary>One report, copied when it is raised (the loop updates its parameter object in place).</summary>
        private sealed class Report
        {
            /// <summary>
            /// "value" for ParameterValueUpdated; "old", "oldWithAddress" and "shadowed" come from
            /// the obsolete handlers in the last test.
            /// </summary>
            public string Event;
            public CommsAddress Address;
            public bool Ok;
            public int Menu, Parameter, Value, DecimalPlaces;
            public string Text;
            public object Tag;
            /// <summary>
            /// Keeps its default of OK for obsolete events, which pass no status.
            /// </summary>
            public T_PARAMETER_ACCESS_STATUS Status;
            /// <summary>
            /// Obsolete events pass no time stamp, so it stays default(DateTime) for them.
            /// </summary>
            public DateTime TimeStamp;
        }

        /// <summary>Collects the reports of loop users; waits for one with a bounded wait.</summary>
        private sealed class Reports
        {
            /// <summary>
            /// Guarded by its own lock, and also the monitor that Add pulses and WaitFor waits on.
            /// </summary>
            private readonly List<Report> list = new List<Report>();

            /// <summary>
            /// Menu, parameter, value, text and decimal places are read out of p before the call
            /// returns. PulseAll wakes every waiting thread, so each one checks its own predicate
            /// again.
            /// </summary>
            public void Add(string name, CommsAddress address, bool ok, ParameterIDAndValueAndDPs p, object tag,
                            T_PARAMETER_ACCESS_STATUS status = T_PARAMETER_ACCESS_STATUS.OK, DateTime timeStamp = default(DateTime))
            {
                lock (list)
                {
                    list.Add(new Report { Event = name, Address = address, Ok = ok, Menu = p.ParameterID.Menu, Parameter = p.ParameterID.Parameter,
                                          Value = p.Value.INTData, Text = p.Value.STRINGData, DecimalPlaces = p.DecimalPlaces, Tag = tag, Status = status, TimeStamp = timeStamp });
                    Monitor.PulseAll(list);
                }
            }

            /// <summary>
            /// Returns the first match, or null once timeoutMs has passed with none, so a short
            /// timeout makes a negative check. Monitor.Wait gives up the lock while it waits, so
            /// Add can run meanwhile.
            /// </summary>
            public Report WaitFor(Func<Report, bool> match, int timeoutMs = 5000)
            {
                DateTime deadline = DateTime.UtcNow.AddMilliseconds(timeoutMs);
                lock (list)
                {
                    while (true)
                    {
                        // FirstOrDefault returns the earliest matching report, so later duplicates
                        // never change which report is returned.
                        Report found = list.FirstOrDefault(match);
                        // The remaining time is taken after the search, so a match already present
                        // at the deadline is still returned.
                        TimeSpan left = deadline - DateTime.UtcNow;
                        if (found != null || left <= TimeSpan.Zero)
                            return found;
                        // Wakes on a pulse or when the time left runs out; the loop then searches
                        // again and recomputes the time left.
                        Monitor.Wait(list, left);
                    }
                }
            }

            /// <summary>
            /// Predicates passed to WaitFor call Count while the same thread already holds the
            /// lock; Monitor locks are reentrant, so this cannot deadlock.
            /// </summary>
            public int Count(Func<Report, bool> match)
            {
                lock (list)
                    return list.Count(match);
            }
        }

        private static DataLoopUser NewUser() => NoContext.Run(() => new DataLoopUser());

        /// <summary>
        /// Fails the test at once if the user does not start.
        /// </summary>
        private static void Go(DataLoopUser user) => Assert.Equal(T_STATUS.OK, NoContext.Run(() => user.Go(Protocol.EthernetProtocol())));

        /// <summary>
        /// The handler is attached before Go, so a value read as soon as the loop starts is not
        /// missed. A Reports can be passed in so that several users' events land in one list.
        /// </summary>
        private static Reports Watch(DataLoopUser user, Reports reports = null)
        {
            reports = reports ?? new Reports();
            user.ParameterValueUpdated += (s, e) => reports.Add("value", e.Address, e.Ok, e.Parameter, e.Tag, e.Status, e.TimeStamp);
            Go(user);
            return reports;
        }

        /// <summary>
        /// Registers the drive before returning its address, so the drive can answer from the first
        /// read.
        /// </summary>
        private static CommsAddress Put(string ip, SimulatedDrive drive)
        {
            SimulatedNetwork.AddEthernetDrive(ip, drive);
            return CommsAddress.CreateIPAddress(ip);
        }

        [Fact]
        public void ReportsWatchedValuesOfTwoDrivesAsTheyHoldThem()
        {
            var first = new SimulatedDrive().SetParameter(1, 21, 1234, decimalPlaces: 2, units: 5);
            var second = new SimulatedDrive().SetParameter(20, 3, -7).SetParameter(20, 4, "alpha");
            try
            {
                CommsAddress a = Put("127.0.0.60", first), b = Put("127.0.0.61", second);
                using (var user = NewUser())
                {
                    Reports reports = Watch(user);
                    Assert.True(user.AddParameter(a, new ParameterID(1, 21), "speed"));
                    // Adding a parameter the drive lacks still returns true; the failure only
                    // shows up later, in a report.
                    Assert.True(user.AddParameter(b, new ParameterID(20, 99), "missing"));
                    Assert.True(user.AddParameter(b, new ParameterID(20, 3)));
                    Assert.True(user.AddParameter(b, new ParameterID(20, 4)));

                    // Reports are found by content, not by arrival order, because the two drives
                    // are read independently.
                    Report speed = reports.WaitFor(r => r.Menu == 1);
                    Assert.NotNull(speed);
                    Assert.True(speed.Ok);
                    Assert.Equal(T_PARAMETER_ACCESS_STATUS.OK, speed.Status);
                    Assert.Equal(a, speed.Address);
                    Assert.Equal(21, speed.Parameter);
                    Assert.Equal(1234, speed.Value);
                    Assert.Equal(2, speed.DecimalPlaces);
                    Assert.Equal("speed", speed.Tag);
                    Report other = reports.WaitFor(r => r.Menu == 20 && r.Parameter == 3);
                    Assert.NotNull(other);
                    Assert.Equal(b, other.Address);
                    Assert.Equal(-7, other.Value);
                    // No tag was given for this parameter, so its reports carry null.
                    Assert.Null(other.Tag);
                    // A parameter the drive lacks is reported bad, in the same read as the good one.
                    Report missing = reports.WaitFor(r => r.Parameter == 99);
                    Assert.NotNull(missing);
                    Assert.False(missing.Ok);
                    Assert.Equal(T_PARAMETER_ACCESS_STATUS.FAIL_DOES_NOT_EXIST, missing.Status);
                    Assert.Equal("missing", missing.Tag);

                    // A value changed at the drive is reported; unchanged values are not reported again.
                    first.SetParameter(1, 21, 1500, decimalPlaces: 2);
                    Assert.NotNull(reports.WaitFor(r => r.Value == 1500));
                    Assert.Equal("alpha", reports.WaitFor(r => r.Parameter == 4)?.Text);
                    second.SetParameter(20, 4, "beta");
                    Assert.NotNull(reports.WaitFor(r => r.Text == "beta"));
                    // Menu 20 should give exactly four reports: 99 bad, -7, "alpha" and "beta". A
                    // fifth one, or a second 1500, within 300 ms means an unchanged value was
                    // reported again, and then WaitFor returns non-null.
                    Assert.Null(reports.WaitFor(r => reports.Count(q => q.Menu == 20) > 4 || reports.Count(q => q.Value == 1500) > 1, 300));
                }
            }
            finally
            {
                // Each drive is removed here so later tests find an empty network even if this one
                // fails.
                SimulatedNetwork.Remove(first);
                SimulatedNetwork.Remove(second);
            }
        }

        [Fact]
        public void WriteOnTheSameLinkIsReportedEvenWhenTheValueIsUnchanged()
        {
            var drive = new SimulatedDrive().SetParameter(1, 21, 100);
            try
            {
                CommsAddress address = Put("127.0.0.62", drive);
                using (var user = NewUser())
                using (var writer = new BlockingCommsUser())
                {
                    Reports reports = Watch(user);
                    Assert.True(user.AddParameter(address, new ParameterID(1, 21)));
                    // Waiting for the first read makes the count of 100s start at one before the
                    // write.
                    Assert.NotNull(reports.WaitFor(r => r.Value == 100));
                    // This separate user writes on the same Ethernet link the loop is using.
                    Assert.Equal(T_STATUS.OK, writer.Go(Protocol.EthernetProtocol()));

                    // The write invalidates the loop's value, so the same value is reported again.
                    Assert.Equal(T_RESPONSE_STATUS.OK, writer.Write(address, new ECMPWriteRequest(1, 21, new ParameterValue(100), 0), out _));
                    // Two reports of 100: the first read, and the one after the write of the same
                    // value.
                    Assert.NotNull(reports.WaitFor(r => reports.Count(q => q.Value == 100) == 2));

                    // A changed value written by the other user must also reach the loop.
                    Assert.Equal(T_RESPONSE_STATUS.OK, writer.Write(address, new ECMPWriteRequest(1, 21, new ParameterValue(250), 0), out _));
                    Report written = reports.WaitFor(r => r.Value == 250);
                    Assert.NotNull(written);
                    Assert.True(written.Ok);
                }
            }
            finally
            {
                SimulatedNetwork.Remove(drive);
            }
        }

        [Fact]
        public void RemovedParameterAndStoppedUserGetNoMoreReports()
        {
            var drive = new SimulatedDrive().SetParameter(1, 21, 1).SetParameter(1, 22, 2);
            try
            {
                CommsAddress address = Put("127.0.0.63", drive);
                using (var link = new BlockingCommsUser())      // another user of the link keeps the port open
                {
                    Assert.Equal(T_STATUS.OK, link.Go(Protocol.EthernetProtocol()));
                    // Neither user is in a using block, because the test disposes each one at a
                    // chosen point.
                    DataLoopUser user = NewUser(), other = NewUser();
                    Reports reports = Watch(user), otherReports = Watch(other);
                    Assert.True(user.AddParameter(address, new ParameterID(1, 21)));
                    Assert.True(user.AddParameter(address, new ParameterID(1, 22)));
                    // Both users watch 1.22 at the same address, so both are served by the one
                    // loop on the link.
                    Assert.True(other.AddParameter(address, new ParameterID(1, 22)));
                    Assert.NotNull(reports.WaitFor(r => r.Value == 1));
                    Assert.NotNull(reports.WaitFor(r => r.Value == 2));
                    Assert.NotNull(otherReports.WaitFor(r => r.Value == 2));

                    // RemoveParameter returns true for a parameter that was being watched.
                    Assert.True(user.RemoveParameter(address, new ParameterID(1, 21)));
                    drive.SetParameter(1, 21, 11).SetParameter(1, 22, 22);
                    // Seeing 22 proves the loop has read after the change; a report of 11 for the
                    // removed 1.21 must not come (checked below).
                    Assert.NotNull(reports.WaitFor(r => r.Value == 22));

                    // Stop takes the user off the shared loop; the other user still gets values.
                    user.Dispose();
                    // A disposed user refuses new parameters.
                    Assert.False(user.AddParameter(address, new ParameterID(1, 22)));
                    drive.SetParameter(1, 22, 33);
                    Assert.NotNull(otherReports.WaitFor(r => r.Value == 33));
                    // A second change that reaches the other user gives any late report to the
                    // disposed user time to show up before the count below.
                    drive.SetParameter(1, 22, 44);
                    Assert.NotNull(otherReports.WaitFor(r => r.Value == 44));
                    // 11 would come from the removed parameter and 33 from after Dispose; neither
                    // may reach the first user.
                    Assert.Equal(0, reports.Count(r => r.Value == 11 || r.Value == 33));

                    // The last user's Dispose ends the loop: a new user on the link gets a new one.
                    other.Dispose();
                    using (var next = NewUser())
                    {
                        Reports nextReports = Watch(next);
                        Assert.True(next.AddParameter(address, new ParameterID(1, 22)));
                        // 44 is still held by the drive, so the new loop's first read reports it.
                        Assert.NotNull(nextReports.WaitFor(r => r.Value == 44));
                    }
                }
            }
            finally
            {
                SimulatedNetwork.Remove(drive);
            }
        }

        [Fact]
        public void NodeThatStopsAnsweringIsReportedBadHeldOffAndResumes()
        {
            // SetTimeouts is a static call, so the saved values are restored in finally to keep
            // other tests' timing unchanged.
            CommunicationsTimeouts saved = BlockingCommsUser.Timeouts();
            // slack allows 20 ms of timer and scheduling jitter in the bounds below.
            const int failOne = 300, failTwo = 1500, slack = 20;
            // A 100 ms DefaultTimeout makes a missing drive fail quickly.
            BlockingCommsUser.SetTimeouts(new CommunicationsTimeouts { DefaultTimeout = 100, FailOneHoldOffMs = failOne, FailTwoHoldOffMs = failTwo });
            var drive = new SimulatedDrive().SetParameter(1, 21, 5);
            try
            {
                CommsAddress address = Put("127.0.0.64", drive);
                using (var user = NewUser())
                {
                    Reports reports = Watch(user);
                    Assert.True(user.AddParameter(address, new ParameterID(1, 21), "t"));
                    Assert.NotNull(reports.WaitFor(r => r.Ok));

                    // First failure: reported bad with the last value; retried after FailOneHoldOffMs.
                    SimulatedNetwork.Remove(drive);
                    Report bad = reports.WaitFor(r => !r.Ok);
                    Assert.NotNull(bad);
                    Assert.Equal(T_PARAMETER_ACCESS_STATUS.FAIL_READ, bad.Status);
                    // A failed read still carries the last good value, 5.
                    Assert.Equal(5, bad.Value);
                    Assert.Equal("t", bad.Tag);
                    Assert.Equal(address, bad.Address);
                    // Putting the drive back at the same IP lets the retry succeed.
                    SimulatedNetwork.AddEthernetDrive("127.0.0.64", drive);
                    Report good = reports.WaitFor(r => r.Ok && r.TimeStamp > bad.TimeStamp);
                    Assert.NotNull(good);
                    // With these numbers the gap must lie between 280 and 1800 ms.
                    Assert.InRange((good.TimeStamp - bad.TimeStamp).TotalMilliseconds, failOne - slack, failOne + failTwo);

                    // A second failure in a row holds the node off for FailTwoHoldOffMs more.
                    SimulatedNetwork.Remove(drive);
                    Report bad2 = reports.WaitFor(r => !r.Ok && r.TimeStamp > good.TimeStamp);
                    Assert.NotNull(bad2);
                    Thread.Sleep(1000);                 // the node stays away past its second (failing) attempt
                    SimulatedNetwork.AddEthernetDrive("127.0.0.64", drive);
                    Report good2 = reports.WaitFor(r => r.Ok && r.TimeStamp > bad2.TimeStamp);
                    Assert.NotNull(good2);
                    // Two failures in a row give a gap of at least 300 + 1500 - 20 = 1780 ms
                    // before the next good read.
                    Assert.True((good2.TimeStamp - bad2.TimeStamp).TotalMilliseconds >= failOne + failTwo - slack);
                    // The node that kept failing was reported bad once.
                    Assert.Equal(1, reports.Count(r => !r.Ok && r.TimeStamp > good.TimeStamp));
                }
            }
            finally
            {
                // Restored before removing the drive so the timeouts come back even if the removal
                // throws.
                BlockingCommsUser.SetTimeouts(saved);
                SimulatedNetwork.Remove(drive);
            }
        }

#pragma warning disable 618
        /// <summary>
        /// Warning 618 is turned off because ParameterUpdated and ParameterWithAddressUpdated are
        /// obsolete.
        /// </summary>
        [Fact]
        public void ObsoleteEventsFireOnlyWithoutAValueHandler()
        {
            var drive = new SimulatedDrive().SetParameter(1, 21, 42, decimalPlaces: 1);
            try
            {
                CommsAddress address = Put("127.0.0.65", drive);
                using (var old = NewUser())
                using (var both = NewUser())
                {
                    var reports = new Reports();
                    // old has only the obsolete handlers, so it is expected to raise them.
                    old.ParameterUpdated += (u, ok, p) => reports.Add("old", null, ok, p, null);
                    old.ParameterWithAddressUpdated += (u, a, ok, p, tag) => reports.Add("oldWithAddress", a, ok, p, tag);
                    Go(old);
                    // both also gets a ParameterValueUpdated handler through Watch, so its
                    // obsolete handlers, tagged "shadowed", must stay silent.
                    both.ParameterUpdated += (u, ok, p) => reports.Add("shadowed", null, ok, p, null);
                    both.ParameterWithAddressUpdated += (u, a, ok, p, tag) => reports.Add("shadowed", a, ok, p, tag);
                    Watch(both, reports);

                    // Tags are boxed ints, so Assert.Equal(7, Tag) compares them as objects.
                    Assert.True(old.AddParameter(address, new ParameterID(1, 21), 7));
                    Assert.True(both.AddParameter(address, new ParameterID(1, 21), 8));
                    Report plain = reports.WaitFor(r => r.Event == "old");
                    Report withAddress = reports.WaitFor(r => r.Event == "oldWithAddress");
                    // Waiting for the value event makes sure both users have reported before the
                    // count of shadowed events is checked.
                    Assert.NotNull(reports.WaitFor(r => r.Event == "value"));
                    Assert.True(plain.Ok);
                    Assert.Equal(42, plain.Value);
                    Assert.Equal(1, plain.DecimalPlaces);
                    Assert.Equal(address, withAddress.Address);
                    Assert.Equal(7, withAddress.Tag);
                    // The value event carries the tag given to both, 8.
                    Assert.Equal(8, reports.WaitFor(r => r.Event == "value").Tag);
                    Assert.Equal(0, reports.Count(r => r.Event == "shadowed"));
                }
            }
            finally
            {
                SimulatedNetwork.Remove(drive);
            }
        }
#pragma warning restore 618
    }
}
