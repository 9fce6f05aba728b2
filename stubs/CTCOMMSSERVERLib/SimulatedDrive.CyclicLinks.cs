// Stand-in for a drive at the far end of the outside COM comms engine: the simulated drive's
// cyclic links (messages 0x31, the legacy form, and 0x33). The drive keeps each link it is asked to
// create (number, direction, attributes, mappings, state) and answers every cyclic link request
// from those links and its limits.
using System;
using System.Collections.Generic;
using System.Linq;

namespace CTCOMMSSERVERLib
{
    public partial class SimulatedDrive
    {
        // What a cyclic link Info request answers (attributes 128..135).
        public int MaxRxLinks { get; set; } = 4;
        public int MaxTxLinks { get; set; } = 4;
        public int MaxMappingsPerLink { get; set; } = 8;
        public int MaxSyncRxLinks { get; set; } = 2;
        public int MaxSyncTxLinks { get; set; } = 2;
        public int MaxMappingsPerSyncLink { get; set; } = 4;
        public int ProcessAtQueueDepth { get; set; } = 3;
        /// <summary>The base motion engine cycle period (MEC_PERIOD), in microseconds.</summary>
        public uint MotionEngineCyclePeriod { get; set; } = 250;

        private readonly SortedDictionary<int, CyclicLink> cyclicLinks = new SortedDictionary<int, CyclicLink>();

        // Modes, states and statuses (the library's T_CYCLIC_LINK_MODE, _STATE and _STATUS).
        private const int LinkCreate = 0, LinkEdit = 1, LinkFinalise = 2, LinkDelete = 3, LinkExist = 4, LinkList = 5,
            LinkInfo = 6, LinkSet = 10, LinkGet = 11, LinkGetMappings = 12;
        private const int LinkStateEdit = 1, LinkStateRunning = 3;
        private const int LinkReceiving = 0, LinkTransmitting = 1;
        private const sbyte LinkOk = 0, LinkMaxLinks = -2, LinkInvalidArguments = -3, LinkInvalidNumber = -4,
            LinkNotInEdit = -5, LinkNumberInUse = -6, LinkAttributeReadOnly = -10, LinkAttributeNotAvailable = -11,
            LinkDirectionNotMatching = -13, LinkMappingDoesNotExist = -15, LinkTooManyMappings = -18;

        // Attribute tags (the library's T_CYCLIC_LINK_ATTRIBUTE).
        private const int TagState = 0, TagDirection = 1, TagSynchronised = 2, TagMecOffset = 3, TagSamplePeriod = 4,
            TagMecDelay = 5, TagDataChange = 6, TagRxTimeout = 7, TagRxLateData = 8, TagTransportAddress = 9,
            TagMaxMappings = 10, TagNumberOfMappings = 11, TagMappingItem = 12, TagSaveable = 13, TagLinkStatus = 14,
            TagLinkName = 15, TagMappingName = 16, TagTag = 17;

        /// <summary>A cyclic link as the drive holds it; values are kept in their wire form.</summary>
        private sealed class CyclicLink
        {
            public int Number, Direction, State = LinkStateEdit, DataChange, MaxMappings, Saveable;
            public uint MecOffset, LinkStatus, Tag;
            public byte[] SamplePeriod = new byte[8], MecDelay = new byte[8];
            public byte[] RxTimeout = new byte[7], RxLateData = new byte[3];
            public byte[] TransportAddress = new byte[5], LinkName = new byte[32];
            public List<LinkMapping> Mappings = new List<LinkMapping>();

            public CyclicLink Copy()
            {
                var copy = (CyclicLink)MemberwiseClone();
                copy.Mappings = Mappings.Select(m => new LinkMapping { Offset = m.Offset, Address = m.Address, Name = m.Name }).ToList();
                return copy;
            }
        }

        private sealed class LinkMapping
        {
            public int Offset;
            /// <summary>The parameter address: scheme byte and its fields.</summary>
            public byte[] Address;
            /// <summary>32 bytes, or null for an unnamed mapping.</summary>
            public byte[] Name;
        }

        /// <summary>A refusal: the link status and the 1-based position of the attribute at fault (0 for none).</summary>
        private sealed class LinkRefusal : Exception
        {
            public readonly sbyte Status;
            public readonly int Index;
            public LinkRefusal(sbyte status, int index = 0) { Status = status; Index = index; }
        }

        // Request, legacy 0x31: [linkNo u8][mode]([direction]); 0x33: [version 0][mode]([linkNo u16][direction]).
        // Reply: [status][errorIndex][mode] and, when OK, the mode's data.
        private void CyclicLinkMessage(Request request, Reply reply)
        {
            bool legacy = request.MessageId == 0x31;
            int first = request.U8(), mode = request.U8();
            var data = new Reply();
            sbyte status = LinkOk;
            int errorIndex = 0;
            try
            {
                if (!legacy && first != 0)
                    throw new LinkRefusal(LinkInvalidArguments);
                if (mode == LinkInfo)
                    LinkInfoAnswer(request, data);
                else if (mode == LinkList)
                    LinkListAnswer(request, data, legacy);
                else
                {
                    int number = legacy ? first : request.U16(), direction = request.U8();
                    LinkAnswer(mode, number, direction, request, data);
                }
            }
            catch (LinkRefusal refusal)
            {
                status = refusal.Status;
                errorIndex = refusal.Index;
            }
            reply.S8(status).U8(errorIndex).U8(mode);
            if (status == LinkOk)
                reply.Bytes(data.ToArray());
        }

        private void LinkInfoAnswer(Request request, Reply data)
        {
            int count = request.U8();
            data.U8(count);
            for (int i = 1; i <= count; i++)
            {
                int tag = request.U8();
                data.U8(tag);
                switch (tag)
                {
                    case 128: data.U8(MaxRxLinks); break;
                    case 129: data.U8(MaxTxLinks); break;
                    case 130: data.U8(MaxMappingsPerLink); break;
                    case 131: data.U8(MaxSyncRxLinks); break;
                    case 132: data.U8(MaxSyncTxLinks); break;
                    case 133: data.U8(MaxMappingsPerSyncLink); break;
                    case 134: data.U8(ProcessAtQueueDepth); break;
                    case 135: data.U32(MotionEngineCyclePeriod); break;
                    default: throw new LinkRefusal(LinkAttributeNotAvailable, i);
                }
            }
        }

        // List: [listType] (1 transmitting, 2 receiving) -> [txCount][tx numbers][rxCount][rx numbers],
        // each number u8 in the legacy form, u16 in the other.
        private void LinkListAnswer(Request request, Reply data, bool legacy)
        {
            int listType = request.U8();
            foreach (int direction in new[] { LinkTransmitting, LinkReceiving })
            {
                bool wanted = (listType & (direction == LinkTransmitting ? 1 : 2)) != 0;
                List<int> numbers = cyclicLinks.Values.Where(l => wanted && l.Direction == direction).Select(l => l.Number).ToList();
                data.U8(numbers.Count);
                numbers.ForEach(n => data.Big(n, legacy ? 1 : 2));
            }
        }

        private void LinkAnswer(int mode, int number, int direction, Request request, Reply data)
        {
            CyclicLink link;
            cyclicLinks.TryGetValue(number, out link);
            if (mode == LinkExist)
            {
                data.U8(link != null && link.Direction == direction ? 1 : 0);
                return;
            }
            if (mode == LinkCreate)
            {
                CreateLink(number, direction, request, link);
                return;
            }
            if (link == null)
                throw new LinkRefusal(LinkInvalidNumber);
            if (link.Direction != direction)
                throw new LinkRefusal(LinkDirectionNotMatching);
            switch (mode)
            {
                case LinkDelete:
                    cyclicLinks.Remove(number);
                    break;
                case LinkEdit:
                    link.State = LinkStateEdit;
                    break;
                case LinkFinalise:
                    if (link.State != LinkStateEdit)
                        throw new LinkRefusal(LinkNotInEdit);
                    link.State = LinkStateRunning;
                    break;
                case LinkSet:
                    SetLink(link, request, data);
                    break;
                case LinkGet:
                    GetLink(link, request, data);
                    break;
                case LinkGetMappings:
                    GetMappings(link, request, data);
                    break;
                default:
                    throw new LinkRefusal(LinkInvalidArguments);
            }
        }

        // Create: [n] n x [tag][value]; the link starts in the edit state.
        private void CreateLink(int number, int direction, Request request, CyclicLink existing)
        {
            if (number == 0 || (direction != LinkReceiving && direction != LinkTransmitting))
                throw new LinkRefusal(LinkInvalidArguments);
            if (existing != null)
                throw new LinkRefusal(LinkNumberInUse);
            int limit = direction == LinkTransmitting ? MaxTxLinks : MaxRxLinks;
            if (cyclicLinks.Values.Count(l => l.Direction == direction) >= limit)
                throw new LinkRefusal(LinkMaxLinks);
            var link = new CyclicLink { Number = number, Direction = direction };
            ApplyLinkAttributes(link, request, creating: true);
            cyclicLinks[number] = link;
        }

        // Set: [n] n x [tag][value] -> [n][tag x n], only in the edit state; all or nothing.
        // Mapping items given replace the link's mappings.
        private void SetLink(CyclicLink link, Request request, Reply data)
        {
            if (link.State != LinkStateEdit)
                throw new LinkRefusal(LinkNotInEdit);
            CyclicLink changed = link.Copy();
            List<int> tags = ApplyLinkAttributes(changed, request, creating: false);
            cyclicLinks[link.Number] = changed;
            data.U8(tags.Count);
            tags.ForEach(t => data.U8(t));
        }

        /// <summary>Reads [n] n x [tag][value] into the link; returns the tags in order.</summary>
        private List<int> ApplyLinkAttributes(CyclicLink link, Request request, bool creating)
        {
            int count = request.U8();
            var tags = new List<int>();
            bool replacingMappings = false;
            for (int i = 1; i <= count; i++)
            {
                int tag = request.U8();
                tags.Add(tag);
                if (!LinkTagApplies(link, tag))
                    throw new LinkRefusal(LinkAttributeNotAvailable, i);
                switch (tag)
                {
                    case TagMecOffset: link.MecOffset = request.U32(); break;
                    case TagSamplePeriod: link.SamplePeriod = request.Bytes(8); break;
                    case TagMecDelay: link.MecDelay = request.Bytes(8); break;
                    case TagDataChange: link.DataChange = request.U8(); break;
                    case TagRxTimeout: link.RxTimeout = request.Bytes(7); break;
                    case TagRxLateData: link.RxLateData = request.Bytes(3); break;
                    case TagTransportAddress:
                        if (request.U8() != 0)                          // addressing scheme: only IPv4 (0)
                            throw new LinkRefusal(LinkInvalidArguments, i);
                        link.TransportAddress = new byte[] { 0 }.Concat(request.Bytes(4)).ToArray();
                        break;
                    case TagMaxMappings: link.MaxMappings = request.U8(); break;
                    case TagSaveable: link.Saveable = request.U8(); break;
                    case TagLinkStatus: link.LinkStatus = request.U32(); break;
                    case TagLinkName: link.LinkName = request.Bytes(32); break;
                    case TagTag: link.Tag = request.U32(); break;
                    case TagMappingItem:
                        if (!replacingMappings)
                            link.Mappings.Clear();
                        replacingMappings = true;
                        int offset = request.U8();
                        byte[] address = MappingAddress(request, i);
                        if (link.Mappings.Count >= MaxMappingsPerLink)
                            throw new LinkRefusal(LinkTooManyMappings, i);
                        link.Mappings.Add(new LinkMapping { Offset = offset, Address = address });
                        break;
                    case TagMappingName:
                        int named = request.U8();
                        byte[] name = request.Bytes(32);
                        LinkMapping mapping = link.Mappings.FirstOrDefault(m => m.Offset == named);
                        if (mapping == null)
                            throw new LinkRefusal(LinkMappingDoesNotExist, i);
                        mapping.Name = name;
                        break;
                    default:                                            // state, direction, synchronised, number of mappings
                        throw new LinkRefusal(tag <= TagTag ? LinkAttributeReadOnly : LinkAttributeNotAvailable, i);
                }
            }
            return tags;
        }

        /// <summary>A mapping's parameter address in a request: [scheme] and its fields.</summary>
        private static byte[] MappingAddress(Request request, int index)
        {
            int scheme = request.U8();
            int size;
            switch (scheme)
            {
                case SchemeStandard: size = 4; break;                                // standard: menu, parameter
                case SchemeSlotSpecific: size = 5; break;                                // slot-specific: slot, menu, parameter
                case SchemeBlock: size = 6; break;                                // block: menu, parameter, count i16
                case 4: size = 1; break;                                // null: count
                case 8: size = 0; break;                                // block element
                case 3:                                                 // variable: name length u16, name
                    int length = request.U16();
                    return new byte[] { 3, (byte)(length >> 8), (byte)length }.Concat(request.Bytes(length)).ToArray();
                default: throw new LinkRefusal(LinkInvalidArguments, index);
            }
            return new byte[] { (byte)scheme }.Concat(request.Bytes(size)).ToArray();
        }

        /// <summary>Sample period, delay and data change belong to transmitting links; the handlers to receiving ones.</summary>
        private static bool LinkTagApplies(CyclicLink link, int tag)
        {
            if (tag == TagSamplePeriod || tag == TagMecDelay || tag == TagDataChange)
                return link.Direction == LinkTransmitting;
            if (tag == TagRxTimeout || tag == TagRxLateData)
                return link.Direction == LinkReceiving;
            return tag <= TagTag;
        }

        // Get: [n][tag x n] -> [n] n x [tag][value]; mapping items and names come once per mapping.
        private void GetLink(CyclicLink link, Request request, Reply data)
        {
            int count = request.U8();
            var items = new Reply();
            int n = 0;
            for (int i = 1; i <= count; i++)
            {
                int tag = request.U8();
                if (!LinkTagApplies(link, tag))
                    throw new LinkRefusal(LinkAttributeNotAvailable, i);
                if (tag == TagMappingItem || tag == TagMappingName)
                {
                    foreach (LinkMapping mapping in link.Mappings)
                        n += LinkMappingItem(items, mapping, tag);
                    continue;
                }
                items.U8(tag);
                n++;
                switch (tag)
                {
                    case TagState: items.U8(link.State); break;
                    case TagDirection: items.U8(link.Direction); break;
                    case TagSynchronised: items.U8(0); break;
                    case TagMecOffset: items.U32(link.MecOffset); break;
                    case TagSamplePeriod: items.Bytes(link.SamplePeriod); break;
                    case TagMecDelay: items.Bytes(link.MecDelay); break;
                    case TagDataChange: items.U8(link.DataChange); break;
                    case TagRxTimeout: items.Bytes(link.RxTimeout); break;
                    case TagRxLateData: items.Bytes(link.RxLateData); break;
                    case TagTransportAddress: items.Bytes(link.TransportAddress); break;
                    case TagMaxMappings: items.U8(link.MaxMappings); break;
                    case TagNumberOfMappings: items.U8(link.Mappings.Count); break;
                    case TagSaveable: items.U8(link.Saveable); break;
                    case TagLinkStatus: items.U32(link.LinkStatus); break;
                    case TagLinkName: items.Bytes(link.LinkName); break;
                    case TagTag: items.U32(link.Tag); break;
                }
            }
            data.U8(n).Bytes(items.ToArray());
        }

        // GetMappings: [maxMappings][start] -> [n] n x [tag][value]: from the start-th mapping (0 = first),
        // at most maxMappings of them, each a mapping item followed by its name if it has one.
        private void GetMappings(CyclicLink link, Request request, Reply data)
        {
            int most = request.U8(), start = request.U8();
            var items = new Reply();
            int n = 0;
            foreach (LinkMapping mapping in link.Mappings.Skip(start).Take(most))
                n += LinkMappingItem(items, mapping, TagMappingItem) + LinkMappingItem(items, mapping, TagMappingName);
            data.U8(n).Bytes(items.ToArray());
        }

        /// <summary>Writes a mapping's item ([offset][address]) or name ([offset][32 bytes]); returns the number of tags written.</summary>
        private static int LinkMappingItem(Reply items, LinkMapping mapping, int tag)
        {
            if (tag == TagMappingName && mapping.Name == null)
                return 0;
            items.U8(tag).U8(mapping.Offset).Bytes(tag == TagMappingItem ? mapping.Address : mapping.Name);
            return 1;
        }
    }
}
