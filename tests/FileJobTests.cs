/*
 * Tests file, folder, tunnel and compound jobs against one simulated Ethernet drive, through
 * blocking, polling and asynchronous users and the static SynchronousCommunications calls. xUnit
 * creates the class for each test: the constructor registers the drive at a fixed IP and sets
 * PostFileWriteTimeout to zero, and Dispose restores that value and removes the drive. AsyncCaller
 * turns the asynchronous Response event into a blocking queue so a test can wait for each answer
 * in turn. Poll does the same for the polling user by checking ResponseWaiting in a loop. The
 * assertions check both the response status and the file status the drive returns, including
 * progress counts per block.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using CTCOMMSSERVERLib;
using Xunit;

namespace FenveZa.CommsServer.Tests
{
    /// <summary>
    /// xUnit builds a new instance and calls Dispose for every test, so each test starts with an
    /// empty drive.
    /// </summary>
    public sealed class FileJobTests : IDisposable
    {
        private const string Ip = "127.0.0.40";
        private readonly SimulatedDrive drive = new SimulatedDrive();
        private readonly CommsAddress address = CommsAddress.CreateIPAddress(Ip);
        private readonly CommunicationsTimeouts timeouts = BlockingCommsUser.Timeouts();
        /// <summary>
        /// Holds the library's value so Dispose can put it back.
        /// </summary>
        private readonly int postFileWrite;

        public FileJobTests()
        {
            SimulatedNetwork.AddEthernetDrive(Ip, drive);
            postFileWrite = timeouts.PostFileWriteTimeout;
            timeouts.PostFileWriteTimeout = 0;              // the library sleeps this long after each write
        }

        public void Dispose()
        {
            timeouts.PostFileWriteTimeout = postFileWrite;
            SimulatedNetwork.Remove(drive);
        }

        /// <summary>
        /// The i / 256 term shifts the byte pattern in each 256-byte stretch; for example, i = 300
        /// gives 2100 + 1 = 2101, which truncates to 53.
        /// </summary>
        private static byte[] Pattern(int length) => Enumerable.Range(0, length).Select(i => (byte)(i * 7 + i / 256)).ToArray();

        private static BlockingCommsUser Blocking()
        {
            var user = new BlockingCommsUser();
            Assert.Equal(T_STATUS.OK, user.Go(Protocol.EthernetProtocol()));
            return user;
        }

        /// <summary>An asynchronous user whose events are raised as they happen, on the queue's thread.</summary>
        private sealed class AsyncCaller : IDisposable
        {
            /// <summary>
            /// Created through InlineContext.Run.
            /// </summary>
            public readonly ASynchronousCommsUser User;
            public readonly List<FileTransferProgressChangedEventArgs> Progress = new List<FileTransferProgressChangedEventArgs>();
            private readonly BlockingCollection<Tuple<object, T_RESPONSE_STATUS>> responses = new BlockingCollection<Tuple<object, T_RESPONSE_STATUS>>();

            public AsyncCaller()
            {
                User = InlineContext.Run(() => new ASynchronousCommsUser());
                // Each response is queued with its status, and Await takes it off on the test
                // thread.
                User.Response += (user, response, status) => responses.Add(Tuple.Create(response, status));
                // Read by the tests after Await returns.
                User.FileTransferProgressChanged += (sender, e) => Progress.Add(e);
                Assert.Equal(T_STATUS.OK, User.Go(Protocol.EthernetProtocol()));
            }

            /// <summary>
            /// Asserts that the job was queued, waits up to 10 s for the next response, and casts
            /// it to the expected type; a response of another type throws an InvalidCastException.
            /// </summary>
            public T_RESPONSE_STATUS Await<T>(T_STATUS queued, out T response)
            {
                Assert.Equal(T_STATUS.OK, queued);
                Assert.True(responses.TryTake(out Tuple<object, T_RESPONSE_STATUS> answer, 10000));
                response = (T)answer.Item1;
                return answer.Item2;
            }

            public void Dispose() => User.Dispose();
        }

        /// <summary>
        /// Checks every 10 ms for up to 10 s, then casts the answer to the expected response type.
        /// </summary>
        private static T_RESPONSE_STATUS Poll<T>(PollingCommsUser user, T_STATUS queued, out T response)
        {
            Assert.Equal(T_STATUS.OK, queued);
            DateTime deadline = DateTime.Now.AddSeconds(10);
            object answer;
            T_RESPONSE_STATUS status;
            while (!user.ResponseWaiting(out answer, out status))
            {
                // Fails the test once the deadline has passed with no response waiting.
                Assert.True(DateTime.Now < deadline);
                Thread.Sleep(10);
            }
            response = (T)answer;
            return status;
        }

        [Fact]
        public void WriteBytesThenReadBytesBackOnBlockingUser()
        {
            byte[] data = Pattern(3000);
            using (var user = Blocking())
            {
                Assert.Equal(T_RESPONSE_STATUS.OK, user.FileWriteBytes(address, new FileWriteBytesMessageRequest(data, "/blob.bin"), out var written));
                Assert.Equal(T_FILE_STATUS.OK, written.Status);
                // The whole 3000-byte payload was counted as transferred.
                Assert.Equal(3000, user.FileTransferProgress.BytesTransferred);
                // Written as "/blob.bin" but found on the drive as "blob.bin".
                Assert.Equal(data, drive.GetFile("blob.bin"));

                Assert.Equal(T_RESPONSE_STATUS.OK, user.FileReadBytes(address, new FileReadBytesMessageRequest { TargetFileName = "/blob.bin" }, out var read));
                Assert.Equal(T_FILE_STATUS.OK, read.Status);
                Assert.Equal(data, read.Bytes);
                Assert.Equal(3000, user.FileTransferProgress.FileSize);             // from the drive's FileInfo
                Assert.Equal(100, user.FileTransferProgress.ProgressPercentage);
            }
        }

        [Fact]
        public void WriteDiskThenReadDiskOnAsynchronousUserReportsEachBlock()
        {
            byte[] data = Pattern(2500);
            // GetTempFileName creates both files; they are deleted in finally.
            string source = Path.GetTempFileName(), copy = Path.GetTempFileName();
            try
            {
                File.WriteAllBytes(source, data);
                using (var caller = new AsyncCaller())
                {
                    Assert.Equal(T_RESPONSE_STATUS.OK, caller.Await(caller.User.FileWriteDisk(address,
                        new FileWriteDiskMessageRequest(source, "disk.bin")), out FileWriteDiskMessageResponse written));
                    Assert.Equal(T_FILE_STATUS.OK, written.Status);
                    Assert.Equal(data, drive.GetFile("disk.bin"));
                    // Blocks of the drive's 1024-byte buffer (from Info) less the 16 bytes of headers, in fours.
                    Assert.Equal(new[] { 1008, 2016, 2500 }, caller.Progress.Select(p => p.BytesTransferred));

                    // Cleared so only the read's progress is counted.
                    caller.Progress.Clear();
                    Assert.Equal(T_RESPONSE_STATUS.OK, caller.Await(caller.User.FileReadDisk(address,
                        new FileReadDiskMessageRequest { TargetFileName = "disk.bin", DiskFileName = copy }), out FileReadDiskMessageResponse read));
                    Assert.Equal(T_FILE_STATUS.OK, read.Status);
                    Assert.Equal(data, File.ReadAllBytes(copy));
                    // Reads arrive 328 bytes at a time: 328, 656, up to 2296, then 2624 capped at
                    // 2500, for eight events.
                    Assert.Equal(Enumerable.Range(1, 8).Select(i => Math.Min(328 * i, 2500)), caller.Progress.Select(p => p.BytesTransferred));
                }
            }
            finally
            {
                File.Delete(source);
                File.Delete(copy);
            }
        }

        [Fact]
        public void FolderCreateOnPollingAndAsynchronousUsers()
        {
            using (var polling = new PollingCommsUser())
            {
                Assert.Equal(T_STATUS.OK, polling.Go(Protocol.EthernetProtocol()));
                // /logs is made first so /logs/today below has an existing parent.
                Assert.Equal(T_RESPONSE_STATUS.OK, Poll(polling, polling.FolderCreate(address,
                    new FolderCreateMessageRequest { FolderPath = "/logs" }), out FolderCreateMessageResponse made));
                Assert.Equal(T_FILE_STATUS.OK, made.Status);
            }
            using (var caller = new AsyncCaller())
            {
                Assert.Equal(T_RESPONSE_STATUS.OK, caller.Await(caller.User.FolderCreate(address,
                    new FolderCreateMessageRequest { FolderPath = "/logs/today" }), out FolderCreateMessageResponse made));
                Assert.Equal(T_FILE_STATUS.OK, made.Status);

                // The parent /none does not exist, so the call fails and the drive returns
                // FAIL_NOT_CREATED.
                Assert.Equal(T_RESPONSE_STATUS.FAILED_FILE_NOT_OPENED, caller.Await(caller.User.FolderCreate(address,
                    new FolderCreateMessageRequest { FolderPath = "/none/today" }), out FolderCreateMessageResponse notMade));
                Assert.Equal(T_FILE_STATUS.FAIL_NOT_CREATED, notMade.Status);
            }
            using (var user = Blocking())
            {
                Assert.Equal(T_RESPONSE_STATUS.OK, user.FileList(address, new FileListRequest("/logs"), out var list));
                // Only "today" is inside /logs.
                DirectoryEntry entry = Assert.Single(list.DirectoryEntries);
                Assert.Equal(DirectoryEntryType.Directory, entry.Type);
                Assert.Equal("today", entry.Filename);
            }
        }

        [Fact]
        public void FileListGathersEveryReplyAndSeesAnUnchangedDirectory()
        {
            // Twelve names, f00.txt to f11.txt.
            var names = Enumerable.Range(0, 12).Select(i => "f" + i.ToString("D2") + ".txt").ToList();
            names.ForEach(name => drive.PutFile("/list/" + name, Encoding.ASCII.GetBytes(name)));
            drive.PutFile("/list/sub/inner.bin", new byte[] { 1 });
            using (var user = Blocking())
            {
                // 13 entries: the drive sends at most the 10 asked for, so the library asks again.
                Assert.Equal(T_RESPONSE_STATUS.OK, user.FileList(address, new FileListRequest("/list"), out var first));
                Assert.Equal(T_FILE_STATUS.OK, first.Status);
                Assert.False(first.DirectoryContentUnchanged);
                // Files come first in name order, then "sub"; inner.bin is not listed, because the
                // listing does not descend into sub.
                Assert.Equal(names.Concat(new[] { "sub" }), first.DirectoryEntries.Select(e => e.Filename));
                Assert.Equal(Enumerable.Repeat(DirectoryEntryType.File, 12).Concat(new[] { DirectoryEntryType.Directory }),
                             first.DirectoryEntries.Select(e => e.Type));

                // Passing back the hash from the first listing gets an "unchanged" answer with no
                // entries.
                Assert.Equal(T_RESPONSE_STATUS.OK, user.FileList(address, new FileListRequest("/list") { DirectoryHash = first.DirectoryHash }, out var same));
                Assert.True(same.DirectoryContentUnchanged);
                Assert.Empty(same.DirectoryEntries);

                // Rewriting f00.txt changes the directory, so the same hash no longer matches and
                // all 13 entries come back.
                drive.PutFile("/list/f00.txt", new byte[] { 0 });
                Assert.Equal(T_RESPONSE_STATUS.OK, user.FileList(address, new FileListRequest("/list") { DirectoryHash = first.DirectoryHash }, out var changed));
                Assert.False(changed.DirectoryContentUnchanged);
                Assert.Equal(13, changed.DirectoryEntries.Count);
            }
        }

        [Fact]
        public void FileListCarriesTheDrivesStatusWhenNothingCanBeListed()
        {
            drive.PutFile("plain.txt", new byte[] { 1, 2 });
            using (var user = Blocking())
            {
                Assert.Equal(T_RESPONSE_STATUS.FAILED_FILE_NOT_OPENED, user.FileList(address, new FileListRequest("/missing"), out var missing));
                Assert.Equal(T_FILE_STATUS.FAIL_FILE_NOT_FOUND, missing.Status);

                // A file opens for info, but its list reply fails: that status reaches the caller.
                user.FileList(address, new FileListRequest("plain.txt"), out var notFolder);
                Assert.Equal(T_FILE_STATUS.FAIL_INVALID_REQUEST, notFolder.Status);
                Assert.Empty(notFolder.DirectoryEntries);
            }
        }

        [Fact]
        public void FileDeleteOnSynchronousCommunicationsLeavesTheFileNotFound()
        {
            drive.PutFile("old.bin", Pattern(10));
            Protocol ethernet = Protocol.EthernetProtocol();
            // The static calls take the Protocol directly, with no user object to start or
            // dispose.
            Assert.Equal(T_RESPONSE_STATUS.OK, SynchronousCommunications.FileDelete(ethernet, address,
                new FileDeleteMessageRequest { TargetFileName = "old.bin" }, out var deleted));
            Assert.Equal(T_FILE_STATUS.OK, deleted.Status);
            Assert.Null(drive.GetFile("old.bin"));

            Assert.Equal(T_RESPONSE_STATUS.FAILED_FILE_NOT_OPENED, SynchronousCommunications.FileReadBytes(ethernet, address,
                new FileReadBytesMessageRequest { TargetFileName = "old.bin" }, out var read));
            Assert.Equal(T_FILE_STATUS.FAIL_FILE_NOT_FOUND, read.Status);

            // Deleting a file that is already gone fails with FAIL_FILE_NOT_FOUND.
            Assert.Equal(T_RESPONSE_STATUS.FAILED_TO_DELETE_FILE, SynchronousCommunications.FileDelete(ethernet, address,
                new FileDeleteMessageRequest { TargetFileName = "old.bin" }, out var again));
            Assert.Equal(T_FILE_STATUS.FAIL_FILE_NOT_FOUND, again.Status);
        }

        [Fact]
        public void FileIsWriteOnlyTellsWriteOnlyNormalAndMissingFiles()
        {
            // PutFile returns the drive, so SetWriteOnly can be chained onto it.
            drive.PutFile("secret.bin", Pattern(4)).SetWriteOnly("secret.bin");
            drive.PutFile("open.bin", Pattern(4));
            using (var user = Blocking())
            {
                Assert.Equal(T_RESPONSE_STATUS.OK, user.FileIsWriteOnly(address, new FileIsWriteOnlyCheckMessageRequest("secret.bin"), out var secret));
                Assert.True(secret.FileIsWriteOnly);
                // The response status is OK in all three cases, so only the flag and FileStatus
                // tell the files apart.
                Assert.Equal(T_FILE_STATUS.FAIL_WRITE_ONLY, secret.FileStatus);

                Assert.Equal(T_RESPONSE_STATUS.OK, user.FileIsWriteOnly(address, new FileIsWriteOnlyCheckMessageRequest("open.bin"), out var open));
                Assert.False(open.FileIsWriteOnly);
                Assert.Equal(T_FILE_STATUS.OK, open.FileStatus);

                Assert.Equal(T_RESPONSE_STATUS.OK, user.FileIsWriteOnly(address, new FileIsWriteOnlyCheckMessageRequest("none.bin"), out var none));
                Assert.False(none.FileIsWriteOnly);
                Assert.Equal(T_FILE_STATUS.FAIL_FILE_NOT_FOUND, none.FileStatus);
            }
        }

        [Fact]
        public void CancelTransferStopsAWriteAndAReadInProgress()
        {
            byte[] data = Pattern(3000);
            drive.PutFile("big.bin", data);
            using (var caller = new AsyncCaller())
            {
                // Handlers run in the order they were added, so AsyncCaller records the progress
                // before this handler cancels on the first block.
                caller.User.FileTransferProgressChanged += (sender, e) => caller.User.CancelTransfer();

                Assert.Equal(T_RESPONSE_STATUS.FAILED_CANCELLED, caller.Await(caller.User.FileWriteBytes(address,
                    new FileWriteBytesMessageRequest(Pattern(3000), "new.bin")), out FileWriteBytesMessageResponse written));
                Assert.Equal(T_FILE_STATUS.FAIL_CANCELLED, written.Status);
                // Cancelling on the first block leaves exactly one progress event.
                Assert.Single(caller.Progress);
                Assert.Null(drive.GetFile("new.bin"));           // the close's length didn't match what came

                Assert.Equal(T_RESPONSE_STATUS.FAILED_CANCELLED, caller.Await(caller.User.FileReadBytes(address,
                    new FileReadBytesMessageRequest { TargetFileName = "big.bin" }), out FileReadBytesMessageResponse read));
                Assert.Equal(T_FILE_STATUS.FAIL_CANCELLED, read.Status);
                // The read returns the 328 bytes that arrived before the cancel.
                Assert.Equal(data.Take(328), read.Bytes);
            }
        }

        [Fact]
        public void WriteWhoseBytesChangeOnTheWayFailsTheCrcAtClose()
        {
            byte[] data = Pattern(3000);
            // The bitwise complement always differs from the original byte.
            byte changed = (byte)~data[2999];
            using (var caller = new AsyncCaller())
            {
                // The last block goes out changed, so the CRC sent at close no longer matches what the drive got.
                caller.User.FileTransferProgressChanged += (sender, e) => data[2999] = changed;
                Assert.Equal(T_RESPONSE_STATUS.FAILED_TO_CLOSE_FILE, caller.Await(caller.User.FileWriteBytes(address,
                    new FileWriteBytesMessageRequest(data, "crc.bin")), out FileWriteBytesMessageResponse written));
                Assert.Equal(T_FILE_STATUS.FAIL_CRC, written.Status);
                // The drive keeps no file after a failed CRC check.
                Assert.Null(drive.GetFile("crc.bin"));
            }
        }

        [Fact]
        public void TunnelFrameSendsChunksAndJoinsTheReplies()
        {
            byte[] data = Pattern(2500);            // 312-byte frames out; the echo comes back in three replies
            using (var user = Blocking())
            {
                Assert.Equal(T_RESPONSE_STATUS.OK, user.TunnelFrame(address, new TunnelFrameRequest { Bytes = data }, out var echoed));
                Assert.Equal(data, echoed.Bytes);

                // A request with no bytes set returns an empty echo.
                Assert.Equal(T_RESPONSE_STATUS.OK, user.TunnelFrame(address, new TunnelFrameRequest(), out var empty));
                Assert.Empty(empty.Bytes);
            }
        }

        [Fact]
        public void CompoundRunsFileJobsInOrder()
        {
            byte[] data = Pattern(1500);
            // The requests run in the order they are added.
            var compound = new ECMPCompoundRequest();
            compound.Requests.Add(new FileWriteBytesMessageRequest(data, "c.bin"));
            compound.Requests.Add(new FolderCreateMessageRequest { FolderPath = "dir" });
            compound.Requests.Add(new FileReadBytesMessageRequest { TargetFileName = "c.bin" });
            compound.Requests.Add(new FileListRequest("/"));
            compound.Requests.Add(new FileDeleteMessageRequest { TargetFileName = "c.bin" });
            compound.Requests.Add(new FileIsWriteOnlyCheckMessageRequest("c.bin"));
            compound.Requests.Add(new TunnelFrameRequest { Bytes = data });
            using (var user = Blocking())
            {
                Assert.Equal(T_RESPONSE_STATUS.OK, user.Compound(address, compound, out var result));
                // All seven requests succeed, so there are seven OK statuses.
                Assert.Equal(Enumerable.Repeat(T_RESPONSE_STATUS.OK, 7), result.ResponseStatuses);
                Assert.Equal(data, ((FileReadBytesMessageResponse)result.Responses[2]).Bytes);
                // The listing runs after the write and the folder creation but before the delete,
                // so it shows both.
                Assert.Equal(new[] { "c.bin", "dir" }, ((FileListResponse)result.Responses[3]).DirectoryEntries.Select(e => e.Filename));
                // After the delete, the write-only check still returns OK as its response status,
                // and reports the missing file through FileStatus.
                Assert.Equal(T_FILE_STATUS.FAIL_FILE_NOT_FOUND, ((FileIsWriteOnlyCheckMessageResponse)result.Responses[5]).FileStatus);
                Assert.Equal(data, ((TunnelFrameResponse)result.Responses[6]).Bytes);
                // The delete inside the compound removed the file from the drive.
                Assert.Null(drive.GetFile("c.bin"));
            }
        }
    }
}
