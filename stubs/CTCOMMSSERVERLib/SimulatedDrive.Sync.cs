// Stand-in for a drive at the far end of the outside COM comms engine: the simulated drive's time
// sync attributes (message 0x30). Get answers each attribute asked for from the drive's values; set
// changes the settable ones and refuses the rest, each with its own status.
using System;
using System.Collections.Generic;
using System.Linq;

namespace CTCOMMSSERVERLib
{
    public partial class SimulatedDrive
    {
        // Read-only sync attributes (ids 0, 1, 2, 3 and 5).
        public int SyncStatus { get; set; } = 1;
        public ulong GrandmasterEui { get; set; } = 0x0011_22FF_FE33_4455;
        public uint MotionCycleTime { get; set; } = 250000;
        public int JitterFromGrandmaster { get; set; } = -40;
        public uint PtpTime { get; set; }

        // Settable sync attributes (ids 4 and 6..12).
        public uint JitterThreshold { get; set; } = 1000;
        /// <summary>0 IEEE 802.3, 1 UDP.</summary>
        public int ProtocolLayer { get; set; } = 1;
        /// <summary>0 delay request-response, 1 peer delay.</summary>
        public int DelayMethod { get; set; }
        /// <summary>0 two-step, 1 one-step.</summary>
        public int OneStepTwoStep { get; set; }
        public int InhibitDriveSync { get; set; }
        public int PreferredSyncMaster { get; set; }
        public int ClockDomain { get; set; }
        public uint SyncStableWindow { get; set; } = 100;

        // Modes, overall and attribute statuses (the library's T_SYNC_INFO_* enums).
        private const int SyncSet = 1, SyncGet = 2;
        private const sbyte SyncOverallOk = 0, SyncOverallWithFailures = 1, SyncInvalidMode = -1, SyncFails = -2;
        private const sbyte SyncOk = 0, SyncDataFollows = 2, SyncNotFound = -1, SyncReadOnly = -2,
            SyncInvalidLength = -3, SyncOutOfRange = -4;

        /// <summary>A sync attribute: its length on the wire, how to read it, how to set it (null if read-only) and its largest value.</summary>
        private sealed class SyncAttribute
        {
            public int Length;
            public Func<long> Get;
            public Action<long> Set;
            public long Max;
        }

        private Dictionary<int, SyncAttribute> SyncAttributes()
        {
            return new Dictionary<int, SyncAttribute>
            {
                { 0, new SyncAttribute { Length = 1, Get = () => SyncStatus } },
                { 1, new SyncAttribute { Length = 8, Get = () => (long)GrandmasterEui } },
                { 2, new SyncAttribute { Length = 4, Get = () => MotionCycleTime } },
                { 3, new SyncAttribute { Length = 4, Get = () => JitterFromGrandmaster } },
                { 4, new SyncAttribute { Length = 4, Get = () => JitterThreshold, Set = v => JitterThreshold = (uint)v, Max = uint.MaxValue } },
                { 5, new SyncAttribute { Length = 4, Get = () => PtpTime } },
                { 6, new SyncAttribute { Length = 1, Get = () => ProtocolLayer, Set = v => ProtocolLayer = (int)v, Max = 1 } },
                { 7, new SyncAttribute { Length = 1, Get = () => DelayMethod, Set = v => DelayMethod = (int)v, Max = 1 } },
                { 8, new SyncAttribute { Length = 1, Get = () => OneStepTwoStep, Set = v => OneStepTwoStep = (int)v, Max = 1 } },
                { 9, new SyncAttribute { Length = 1, Get = () => InhibitDriveSync, Set = v => InhibitDriveSync = (int)v, Max = 1 } },
                { 10, new SyncAttribute { Length = 1, Get = () => PreferredSyncMaster, Set = v => PreferredSyncMaster = (int)v, Max = 1 } },
                { 11, new SyncAttribute { Length = 1, Get = () => ClockDomain, Set = v => ClockDomain = (int)v, Max = byte.MaxValue } },
                { 12, new SyncAttribute { Length = 4, Get = () => SyncStableWindow, Set = v => SyncStableWindow = (uint)v, Max = uint.MaxValue } },
            };
        }

        // Get: 02 [n][attr x n] -> [overall][n] n x [attr][status][len][data] (status 2, data follows, for a known attribute).
        // Set: 01 [n] n x [attr][len][value] -> [overall][n] n x [attr][status].
        private void SyncInfoMessage(Request request, Reply reply)
        {
            int mode = request.U8();
            if (mode != SyncSet && mode != SyncGet)
            {
                reply.S8(SyncInvalidMode).U8(0);
                return;
            }
            Dictionary<int, SyncAttribute> attributes = SyncAttributes();
            int count = request.U8(), failed = 0;
            var items = new Reply();
            for (int i = 0; i < count; i++)
            {
                int id = request.U8();
                SyncAttribute attribute;
                attributes.TryGetValue(id, out attribute);
                sbyte status = mode == SyncGet ? GetSyncAttribute(attribute, items, id) : SetSyncAttribute(attribute, request, items, id);
                if (status < 0)
                    failed++;
            }
            sbyte overall = failed == 0 ? SyncOverallOk : failed < count ? SyncOverallWithFailures : SyncFails;
            reply.S8(overall).U8(count).Bytes(items.ToArray());
        }

        private static sbyte GetSyncAttribute(SyncAttribute attribute, Reply items, int id)
        {
            items.U8(id);
            if (attribute == null)
            {
                items.S8(SyncNotFound).U8(0);
                return SyncNotFound;
            }
            items.S8(SyncDataFollows).U8(attribute.Length).Big(attribute.Get(), attribute.Length);
            return SyncDataFollows;
        }

        private static sbyte SetSyncAttribute(SyncAttribute attribute, Request request, Reply items, int id)
        {
            int length = request.U8();
            ulong value = request.Big(length);
            sbyte status = attribute == null ? SyncNotFound
                : attribute.Set == null ? SyncReadOnly
                : length != attribute.Length ? SyncInvalidLength
                : value > (ulong)attribute.Max ? SyncOutOfRange
                : SyncOk;
            if (status == SyncOk)
                attribute.Set((long)value);
            items.U8(id).S8(status);
            return status;
        }
    }
}
