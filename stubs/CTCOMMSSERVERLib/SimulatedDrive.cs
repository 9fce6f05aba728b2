// Stand-in for a drive at the far end of the outside COM comms engine: a simulated drive.
// It answers each ECMP frame from its own state (identity, a parameter table per slot, option
// modules); every reply is computed from the request and that state, nothing is canned.
// Other parts of the drive (files, cyclic links, sync info, diagnostics) live in partial files
// SimulatedDrive.*.cs: each adds its handler methods and their `case` lines in HandlerFor, and reads
// requests and writes replies with the Request and Reply helpers below.
using System;
using System.Collections.Generic;
using System.Linq;

namespace CTCOMMSSERVERLib
{
    /// <summary>An option module fitted in a slot of a simulated drive.</summary>
    public sealed class SimulatedOptionModule
    {
        public int ModuleId { get; set; }
        public string SerialNumber { get; set; }
        public string DeviceName { get; set; }
    }

    /// <summary>A parameter of a simulated drive or option module.</summary>
    public sealed class SimulatedParameter
    {
        public SimulatedDrive.DataType Type { get; set; }
        /// <summary>The number held; integer types hold it scaled, shown as Value / 10^DecimalPlaces.</summary>
        public decimal Value { get; set; }
        /// <summary>The text of a String parameter.</summary>
        public string Text { get; set; }
        public int DecimalPlaces { get; set; }
        /// <summary>Units id; 255 means custom units named by CustomUnits.</summary>
        public int Units { get; set; }
        public string CustomUnits { get; set; }
        public decimal Min { get; set; }
        public decimal Max { get; set; }
        public bool ReadOnly { get; set; }
    }

    public partial class SimulatedDrive
    {
        /// <summary>ECMP data type codes of parameter values.</summary>
        public enum DataType : byte
        {
            Boolean = 0, Int8 = 1, UInt8 = 2, Int16 = 3, UInt16 = 4, Int32 = 5, UInt32 = 6, Int64 = 7, UInt64 = 8,
            Single = 20, Double = 21, StringId = 30, String = 31
        }

        /// <summary>Error codes of the error reply (0xFD): the request's message id is not known, or the request can't be parsed.</summary>
        public const sbyte ErrorUnknownMessage = -1, ErrorInvalidRequest = -2;

        // Parameter access statuses (the library's T_PARAMETER_ACCESS_STATUS) and addressing schemes.
        private const sbyte StatusOk = 0, StatusConverted = 1, FailAddressType = -1, FailDoesNotExist = -4,
            FailDataType = -5, FailNotWriteable = -9, FailOverRange = -10, FailRequestInvalid = -11, FailResponseTooBig = -12;
        private const int SchemeStandard = 0, SchemeSlotSpecific = 1, SchemeBlock = 7;
        private const byte ErrorReplyId = 0xFD, NoValueType = 0xFF, UnspecifiedDecimalPlaces = 0xFF, CustomUnitsId = 255;
        private const int SerialNumberAttribute = 3, DeviceNameAttribute = 6, ColourCodesAttribute = 8;

        private readonly object sync = new object();
        private readonly Dictionary<int, SimulatedOptionModule> options = new Dictionary<int, SimulatedOptionModule>();
        private readonly Dictionary<int, SortedDictionary<int, SimulatedParameter>> tables =
            new Dictionary<int, SortedDictionary<int, SimulatedParameter>>();
        private static readonly SortedDictionary<int, SimulatedParameter> NoTable = new SortedDictionary<int, SimulatedParameter>();

        /// <summary>A drive with no options: it holds the option-id parameters 15.1, 16.1, 17.1 and 24.1, all 0.</summary>
        public SimulatedDrive()
        {
            tables[0] = new SortedDictionary<int, SimulatedParameter>();
            for (int slot = 1; slot <= 4; slot++)
                SetParameter(OptionMenu(slot), 1, 0, DataType.UInt16, readOnly: true);
        }

        // Identity, as Identify answers it.
        /// <summary>0 = drive (Identify then carries product type and derivative), 1 = option module.</summary>
        public int Category { get; set; }
        public int ProductType { get; set; }
        public int Derivative { get; set; }
        /// <summary>The factory-fit option id.</summary>
        public int OptionId { get; set; }
        /// <summary>Identify attributes by id (0 manufacturer, 1 family, 2 model, 3 serial number, 6 device name, ...).</summary>
        public Dictionary<int, string> IdentifyText { get; } = new Dictionary<int, string>();
        public string SerialNumber { get { return IdentifyAttribute(SerialNumberAttribute); } set { IdentifyText[SerialNumberAttribute] = value; } }
        public string DeviceName { get { return IdentifyAttribute(DeviceNameAttribute); } set { IdentifyText[DeviceNameAttribute] = value; } }
        /// <summary>Colour codes, 0x00RRGGBB.</summary>
        public int PrimaryColour { get; set; }
        public int SecondaryColour { get; set; }

        // What Info answers.
        public int BufferSizeBytes { get; set; } = 1024;
        public int MaxResponseTimeMs { get; set; } = 100;
        public int MaxHandlePeriods { get; set; } = 5;

        /// <summary>Resets done (answered OK), full or partial.</summary>
        public int ResetCount { get; private set; }

        public IReadOnlyDictionary<int, SimulatedOptionModule> Options { get { return options; } }

        /// <summary>Sets a number parameter of the drive (slot 0) or of the option module in a slot; min and max default to the type's range.</summary>
        public SimulatedDrive SetParameter(int menu, int parameter, decimal value, DataType type = DataType.Int32,
                                           int decimalPlaces = 0, int units = 0, decimal? min = null, decimal? max = null,
                                           bool readOnly = false, int slot = 0)
        {
            decimal low, high;
            Limits(type, out low, out high);
            return Put(slot, menu, parameter, new SimulatedParameter
            {
                Type = type, Value = value, DecimalPlaces = decimalPlaces, Units = units,
                Min = min ?? low, Max = max ?? high, ReadOnly = readOnly
            });
        }

        /// <summary>Sets a String parameter; units may be custom text.</summary>
        public SimulatedDrive SetParameter(int menu, int parameter, string text, string customUnits = null,
                                           bool readOnly = false, int slot = 0)
        {
            return Put(slot, menu, parameter, new SimulatedParameter
            {
                Type = DataType.String, Text = text, Units = customUnits == null ? 0 : CustomUnitsId,
                CustomUnits = customUnits, ReadOnly = readOnly
            });
        }

        /// <summary>The parameter as the drive holds it now, or null.</summary>
        public SimulatedParameter GetParameter(int menu, int parameter, int slot = 0)
        {
            lock (sync)
                return Find(slot, menu, parameter);
        }

        /// <summary>Fits an option module in slot 1..4; the drive shows its id in the slot's option-id parameter.</summary>
        public SimulatedDrive FitOption(int slot, int moduleId, string serialNumber = null, string deviceName = null)
        {
            CheckSlot(slot);
            lock (sync)
            {
                options[slot] = new SimulatedOptionModule { ModuleId = moduleId, SerialNumber = serialNumber, DeviceName = deviceName };
                tables[slot] = new SortedDictionary<int, SimulatedParameter>();
                Find(0, OptionMenu(slot), 1).Value = moduleId;
            }
            return this;
        }

        public SimulatedDrive RemoveOption(int slot)
        {
            CheckSlot(slot);
            lock (sync)
            {
                options.Remove(slot);
                tables.Remove(slot);
                Find(0, OptionMenu(slot), 1).Value = 0;
            }
            return this;
        }

        /// <summary>Answers one ECMP frame (header and payload, no Ethernet tag); null for no answer.</summary>
        internal byte[] Answer(byte[] frame)
        {
            lock (sync)
            {
                Request request = Request.Parse(frame);
                if (request == null || (request.Slot != 0 && !options.ContainsKey(request.Slot)))
                    return null;                                        // not a request, or nothing at that slot
                Action<Request, Reply> handler = HandlerFor(request.MessageId);
                var reply = new Reply();
                int replyId = request.MessageId + 0x80;
                try
                {
                    if (handler == null)
                        throw new InvalidRequestException(ErrorUnknownMessage);
                    handler(request, reply);
                }
                catch (InvalidRequestException e)
                {
                    replyId = ErrorReplyId;
                    reply = new Reply().U8(request.MessageId).S8(e.Code);
                }
                // Reply header, form A: 01 00 TT UU SS RID 00.
                return new Reply().U8(1).U8(0).U8(request.Transaction).U8(request.Unit).U8(request.Signature)
                                  .U8(replyId).U8(0).Bytes(reply.ToArray()).ToArray();
            }
        }

        /// <summary>The handler of each message id the drive understands; partial files add their case lines.</summary>
        private Action<Request, Reply> HandlerFor(int messageId)
        {
            switch (messageId)
            {
                case 0x00: return Identify;
                case 0x01: return Info;
                case 0x02: return Interrogate;
                case 0x03: return Reset;
                case 0x10: return Read;
                case 0x11: return ReadWithType;
                case 0x12: return Write;
                case 0x13: return ObjectInfo;
                case 0x14: return GetNextObjects;
                case 0x20: return FileOpen;
                case 0x21: return FileRead;
                case 0x22: return FileWrite;
                case 0x23: return FileClose;
                case 0x24: return FileInfo;
                case 0x25: return FileDelete;
                case 0x28: return FileList;
                case 0x73: return TunnelFrame;
                case 0x30: return SyncInfoMessage;
                case 0x31: return CyclicLinkMessage;
                case 0x33: return CyclicLinkMessage;
                case 0x60: return ProgramControlMessage;
                case 0x61: return ProgramStatusMessage;
                case 0x7E: return DiagnosticMessage;
                default: return null;
            }
        }

        // Identify: [count][attr...] -> [category][0]([productType][derivative] for a drive)[optionId u16][n] n x [attr][value].
        private void Identify(Request request, Reply reply)
        {
            var asked = new List<int>();
            for (int count = request.U8(); count > 0; count--)
                asked.Add(request.U8());
            bool drive = request.Slot == 0;
            int category = drive ? Category : 1;
            reply.U8(category).U8(0);
            if (category == 0)
                reply.U8(ProductType).U8(Derivative);
            reply.U16(drive ? OptionId : options[request.Slot].ModuleId);
            List<int> known = asked.Where(a => (a == ColourCodesAttribute && drive) || IdentifyValue(request.Slot, a) != null).ToList();
            reply.U8(known.Count);
            foreach (int attribute in known)
            {
                reply.U8(attribute);
                if (attribute == ColourCodesAttribute)
                    reply.I32(PrimaryColour).I32(SecondaryColour);
                else
                    reply.Text(IdentifyValue(request.Slot, attribute));
            }
        }

        // Info: empty -> [bufferSize u16][maxResponseTimeMs u16][maxHandlePeriods u16].
        private void Info(Request request, Reply reply)
        {
            reply.U16(BufferSizeBytes).U16(MaxResponseTimeMs).U16(MaxHandlePeriods);
        }

        // Interrogate: [itemType] -> [itemType][n][item...]; 0 = the message ids answered, 1 = the slots with an option module.
        private void Interrogate(Request request, Reply reply)
        {
            int itemType = request.U8();
            IEnumerable<int> items;
            if (itemType == 0)
                items = Enumerable.Range(0, 0x80).Where(id => HandlerFor(id) != null);
            else if (itemType == 1)
                items = options.Keys.OrderBy(slot => slot);
            else
                throw new InvalidRequestException(ErrorInvalidRequest);
            List<int> list = items.ToList();
            reply.U8(itemType).U8(list.Count);
            list.ForEach(item => reply.U8(item));
        }

        // Reset: [type] (0 full, 1 partial) -> [type][status]; answered before the drive resets.
        private void Reset(Request request, Reply reply)
        {
            int resetType = request.U8();
            bool known = resetType == 0 || resetType == 1;
            reply.U8(resetType).S8(known ? 0 : -1);
            if (known)
                ResetCount++;
        }

        private void Read(Request request, Reply reply) { ReadValues(request, reply, false); }

        private void ReadWithType(Request request, Reply reply) { ReadValues(request, reply, true); }

        // Read(WithType): [scheme][count][id...] -> [N] N x ([status][type][value]) and, with type,
        // [decimalPlaces][units]([text] if units is 255). N == 0: [0][status]. A missing parameter
        // has type 0xFF, which carries no value. A block id (scheme 7) reads count parameters.
        private void ReadValues(Request request, Reply reply, bool withType)
        {
            int scheme = request.U8(), count = request.U8();
            if (scheme != SchemeStandard && scheme != SchemeSlotSpecific && scheme != SchemeBlock)
            {
                reply.U8(0).S8(FailAddressType);
                return;
            }
            var items = new Reply();
            int n = 0;
            for (; count > 0; count--)
            {
                ParameterRef id = request.Id(scheme);
                for (int k = 0; k < id.Count; k++, n++)
                {
                    SimulatedParameter p = Find(id.Slot, id.Menu, id.Parameter + k);
                    if (p == null)
                        items.S8(FailDoesNotExist).U8(NoValueType).Bytes(withType ? new byte[] { 0, 0 } : new byte[0]);
                    else if (withType)
                        items.S8(StatusOk).U8((int)p.Type).Value(p.Type, p.Value, p.Text).U8(p.DecimalPlaces).Units(p);
                    else
                        items.S8(StatusOk).U8((int)p.Type).Value(p.Type, p.Value, p.Text);
                }
            }
            if (n > 255 || 8 + items.Count > BufferSizeBytes)
                reply.U8(0).S8(FailResponseTooBig);
            else if (n == 0)
                reply.U8(0).S8(StatusOk);
            else
                reply.U8(n).Bytes(items.ToArray());
        }

        // Write: [scheme][count] count x ([slot if scheme 1][menu][param][type][decimalPlaces][value])
        // -> [count] count x [status]; count == 0: [0][status].
        private void Write(Request request, Reply reply)
        {
            int scheme = request.U8(), count = request.U8();
            if (scheme != SchemeStandard && scheme != SchemeSlotSpecific && scheme != SchemeBlock)
            {
                reply.U8(0).S8(FailAddressType);
                return;
            }
            var statuses = new List<sbyte>();
            for (int i = 0; i < count; i++)
            {
                int slot = scheme == SchemeSlotSpecific ? request.U8() : 0;
                int menu = request.I16(), parameter = request.I16();
                var type = (DataType)request.U8();
                int decimalPlaces = request.U8();
                statuses.Add(Store(Find(slot != 0 ? slot : request.Slot, menu, parameter), request, type, decimalPlaces));
            }
            reply.U8(count);
            if (count == 0)
                reply.S8(StatusOk);
            statuses.ForEach(status => reply.S8(status));
        }

        // Reads one written value and stores it. A number sent with decimal places d means
        // number / 10^d and is rescaled to the parameter's own; d = 0xFF means an integer is in the
        // parameter's own scale and a floating value is plain. Rounding gives OK_CONVERTED.
        private sbyte Store(SimulatedParameter p, Request request, DataType type, int decimalPlaces)
        {
            string text = null;
            decimal number = 0;
            bool overflow = false;
            if (type == DataType.String)
                text = request.Text();
            else
                try { number = request.Number(type); }
                catch (OverflowException) { overflow = true; }
            if (p == null)
                return FailDoesNotExist;
            if (p.ReadOnly)
                return FailNotWriteable;
            if ((type == DataType.String) != (p.Type == DataType.String))
                return FailDataType;
            if (text != null)
            {
                p.Text = text;
                return StatusOk;
            }
            int own = IsInteger(p.Type) ? p.DecimalPlaces : 0;
            int sent = decimalPlaces != UnspecifiedDecimalPlaces ? decimalPlaces : IsInteger(type) ? own : 0;
            decimal value = number, low, high;
            Limits(p.Type, out low, out high);
            try
            {
                for (int k = own - sent; k > 0; k--)
                    value *= 10;
                for (int k = own - sent; k < 0; k++)
                    value /= 10;
            }
            catch (OverflowException) { overflow = true; }
            decimal stored = IsInteger(p.Type) ? Math.Round(value, MidpointRounding.AwayFromZero) : value;
            if (overflow || stored < Math.Max(low, p.Min) || stored > Math.Min(high, p.Max))
                return FailOverRange;
            p.Value = stored;
            return stored == value ? StatusOk : StatusConverted;
        }

        // ObjectInfo: 00 01 [infoType][menu i16][param i16] -> [1][status][infoType][value], or [0][status].
        private void ObjectInfo(Request request, Reply reply)
        {
            int scheme = request.U16(), infoType = request.U8(), menu = request.I16(), parameter = request.I16();
            SortedDictionary<int, SimulatedParameter> table = Table(request.Slot);
            SimulatedParameter p = Find(request.Slot, menu, parameter);
            List<int> keys = table.Keys.Where(k => infoType > 2 || k >> 16 == menu).ToList();     // in the menu, for 1 and 2
            var item = new Reply().U8(infoType);
            sbyte status = StatusOk;
            if (scheme != 1)
                status = FailAddressType;
            else if (infoType == 1 || infoType == 2 || infoType == 8 || infoType == 9)     // min/max in menu, first/last menu
            {
                if (keys.Count == 0)
                    status = FailDoesNotExist;
                else
                    item.I16(infoType == 1 ? keys.First() & 0xFFFF : infoType == 2 ? keys.Last() & 0xFFFF
                             : infoType == 8 ? keys.First() >> 16 : keys.Last() >> 16);
            }
            else if (infoType < 3 || infoType > 7)
                status = FailRequestInvalid;
            else if (p == null)
                status = FailDoesNotExist;
            else if (infoType == 3)                                                        // format: decimal places
                item.I32(p.DecimalPlaces);
            else if (infoType == 4 || infoType == 5)                                       // min, max value
            {
                if (p.Type == DataType.String)
                    status = FailDataType;
                else
                    item.U8((int)p.Type).Value(p.Type, infoType == 4 ? p.Min : p.Max, null);
            }
            else if (infoType == 6)                                                        // units
                item.Units(p);
            else                                                                           // data type
                item.U8((int)p.Type);
            if (status == StatusOk)
                reply.U8(1).S8(StatusOk).Bytes(item.ToArray());
            else
                reply.U8(0).S8(status);
        }

        // GetNextObjects: [scheme][id][wanted] -> [scheme][N][status] N x id: the parameters after
        // the one given, in menu.parameter order.
        private void GetNextObjects(Request request, Reply reply)
        {
            int scheme = request.U8();
            if (scheme != SchemeStandard && scheme != SchemeSlotSpecific)
            {
                reply.U8(scheme).U8(0).S8(FailAddressType);
                return;
            }
            ParameterRef id = request.Id(scheme);
            int wanted = request.Remaining > 0 ? request.U8() : 1;
            List<int> next = Table(id.Slot).Keys.Where(k => k > Key(id.Menu, id.Parameter)).Take(wanted).ToList();
            reply.U8(scheme).U8(next.Count).S8(StatusOk);
            foreach (int key in next)
            {
                if (scheme == SchemeSlotSpecific)
                    reply.U8(id.Slot);
                reply.I16(key >> 16).I16(key & 0xFFFF);
            }
        }

        private SimulatedDrive Put(int slot, int menu, int parameter, SimulatedParameter p)
        {
            lock (sync)
            {
                if (!tables.ContainsKey(slot))
                    throw new InvalidOperationException("No option module in slot " + slot);
                tables[slot][Key(menu, parameter)] = p;
            }
            return this;
        }

        private SortedDictionary<int, SimulatedParameter> Table(int slot)
        {
            SortedDictionary<int, SimulatedParameter> table;
            return tables.TryGetValue(slot, out table) ? table : NoTable;
        }

        private SimulatedParameter Find(int slot, int menu, int parameter)
        {
            SimulatedParameter p;
            return Table(slot).TryGetValue(Key(menu, parameter), out p) ? p : null;
        }

        private static int Key(int menu, int parameter) { return (menu << 16) | (parameter & 0xFFFF); }

        private static void CheckSlot(int slot)
        {
            if (slot < 1 || slot > 4)
                throw new ArgumentOutOfRangeException("slot", "Option slots are 1..4");
        }

        /// <summary>The menu whose parameter 1 holds the id of the option module in a slot.</summary>
        private static int OptionMenu(int slot) { return slot == 4 ? 24 : 14 + slot; }

        private string IdentifyAttribute(int attribute)
        {
            string text;
            return IdentifyText.TryGetValue(attribute, out text) ? text : null;
        }

        private string IdentifyValue(int slot, int attribute)
        {
            if (slot == 0)
                return attribute == ColourCodesAttribute ? null : IdentifyAttribute(attribute);
            SimulatedOptionModule module = options[slot];
            return attribute == SerialNumberAttribute ? module.SerialNumber : attribute == DeviceNameAttribute ? module.DeviceName : null;
        }

        private static bool IsInteger(DataType type) { return type <= DataType.UInt64 || type == DataType.StringId; }

        private static void Limits(DataType type, out decimal min, out decimal max)
        {
            switch (type)
            {
                case DataType.Boolean: min = 0; max = 1; break;
                case DataType.Int8: min = sbyte.MinValue; max = sbyte.MaxValue; break;
                case DataType.UInt8: min = 0; max = byte.MaxValue; break;
                case DataType.Int16: case DataType.StringId: min = short.MinValue; max = short.MaxValue; break;
                case DataType.UInt16: min = 0; max = ushort.MaxValue; break;
                case DataType.Int32: min = int.MinValue; max = int.MaxValue; break;
                case DataType.UInt32: min = 0; max = uint.MaxValue; break;
                case DataType.Int64: min = long.MinValue; max = long.MaxValue; break;
                case DataType.UInt64: min = 0; max = ulong.MaxValue; break;
                default: min = decimal.MinValue; max = decimal.MaxValue; break;
            }
        }

        /// <summary>A parameter address read from a request; Slot is the one addressed (the header's unless the id names one).</summary>
        private struct ParameterRef
        {
            public int Slot, Menu, Parameter, Count;
        }

        /// <summary>Thrown by a handler (or by reading past a request's end) to answer with the error reply.</summary>
        private sealed class InvalidRequestException : Exception
        {
            public readonly sbyte Code;
            public InvalidRequestException(sbyte code) { Code = code; }
        }

        /// <summary>A request: its header fields and a big-endian reader over its payload.</summary>
        private sealed class Request
        {
            private readonly byte[] frame;
            private int at;
            public int Slot, Transaction, Unit, Signature, MessageId;

            private Request(byte[] frame) { this.frame = frame; }

            /// <summary>Reads the header 01 01 TT UU SS ID 00, or 02 ss 01 TT UU SS ID 00 with slot ss; null if it is no request.</summary>
            public static Request Parse(byte[] frame)
            {
                var request = new Request(frame);
                if (frame.Length >= 8 && frame[0] == 2)
                {
                    request.Slot = frame[1];
                    request.at = 2;
                }
                else if (frame.Length >= 7 && frame[0] == 1)
                    request.at = 1;
                else
                    return null;
                if (request.U8() != 1)                                  // request flag
                    return null;
                request.Transaction = request.U8();
                request.Unit = request.U8();
                request.Signature = request.U8();
                request.MessageId = request.U8();
                request.U8();                                           // reserved
                return request;
            }

            public int Remaining { get { return frame.Length - at; } }

            public ulong Big(int size)
            {
                if (Remaining < size)
                    throw new InvalidRequestException(ErrorInvalidRequest);
                ulong value = 0;
                for (int i = 0; i < size; i++)
                    value = (value << 8) | frame[at++];
                return value;
            }

            public int U8() { return (int)Big(1); }
            public int S8() { return (sbyte)Big(1); }
            public int U16() { return (int)Big(2); }
            public int I16() { return (short)Big(2); }
            public uint U32() { return (uint)Big(4); }
            public int I32() { return (int)Big(4); }
            public ulong U64() { return Big(8); }
            public long I64() { return (long)Big(8); }

            public byte[] Bytes(int count)
            {
                if (Remaining < count)
                    throw new InvalidRequestException(ErrorInvalidRequest);
                var bytes = new byte[count];
                Array.Copy(frame, at, bytes, 0, count);
                at += count;
                return bytes;
            }

            /// <summary>A string: u16 count, then one byte per character.</summary>
            public string Text() { return new string(Bytes(U16()).Select(b => (char)b).ToArray()); }

            /// <summary>A number of a data type; throws OverflowException (after reading it) when a float doesn't fit a decimal.</summary>
            public decimal Number(DataType type)
            {
                switch (type)
                {
                    case DataType.Boolean: return U8() & 1;
                    case DataType.Int8: return (sbyte)U8();
                    case DataType.UInt8: return U8();
                    case DataType.Int16: case DataType.StringId: return I16();
                    case DataType.UInt16: return U16();
                    case DataType.Int32: return I32();
                    case DataType.UInt32: return U32();
                    case DataType.Int64: return I64();
                    case DataType.UInt64: return U64();
                    case DataType.Single: return (decimal)BitConverter.ToSingle(BitConverter.GetBytes(U32()), 0);
                    case DataType.Double: return (decimal)BitConverter.Int64BitsToDouble(I64());
                    default: throw new InvalidRequestException(ErrorInvalidRequest);
                }
            }

            /// <summary>A parameter id in a Read/GetNextObjects scheme: standard, slot-specific (slot 0 = the header's) or block.</summary>
            public ParameterRef Id(int scheme)
            {
                var id = new ParameterRef { Slot = Slot, Count = 1 };
                if (scheme == SchemeSlotSpecific)
                {
                    int slot = U8();
                    id.Slot = slot != 0 ? slot : Slot;
                }
                id.Menu = I16();
                id.Parameter = I16();
                if (scheme == SchemeBlock)
                    id.Count = U8();
                return id;
            }
        }

        /// <summary>A reply payload being built, big-endian.</summary>
        private sealed class Reply
        {
            private readonly List<byte> bytes = new List<byte>();

            public int Count { get { return bytes.Count; } }

            public byte[] ToArray() { return bytes.ToArray(); }

            public Reply Big(long value, int size)
            {
                for (int shift = 8 * (size - 1); shift >= 0; shift -= 8)
                    bytes.Add((byte)(value >> shift));
                return this;
            }

            public Reply U8(int value) { return Big(value, 1); }
            public Reply S8(int value) { return Big(value, 1); }
            public Reply U16(int value) { return Big(value, 2); }
            public Reply I16(int value) { return Big(value, 2); }
            public Reply U32(uint value) { return Big(value, 4); }
            public Reply I32(int value) { return Big(value, 4); }
            public Reply U64(ulong value) { return Big((long)value, 8); }
            public Reply I64(long value) { return Big(value, 8); }

            public Reply Bytes(IEnumerable<byte> data)
            {
                bytes.AddRange(data);
                return this;
            }

            /// <summary>A string: u16 count, then one byte per character.</summary>
            public Reply Text(string text)
            {
                text = text ?? "";
                return U16(text.Length).Bytes(text.Select(c => (byte)c));
            }

            /// <summary>A parameter's units id, and its text when the id is 255 (custom).</summary>
            public Reply Units(SimulatedParameter p)
            {
                U8(p.Units);
                return p.Units == CustomUnitsId ? Text(p.CustomUnits) : this;
            }

            /// <summary>A value of a data type, without its type byte.</summary>
            public Reply Value(DataType type, decimal number, string text)
            {
                switch (type)
                {
                    case DataType.Single: return U32(BitConverter.ToUInt32(BitConverter.GetBytes((float)number), 0));
                    case DataType.Double: return I64(BitConverter.DoubleToInt64Bits((double)number));
                    case DataType.String: return Text(text);
                    case DataType.UInt64: return U64((ulong)number);
                    case DataType.Boolean: case DataType.Int8: case DataType.UInt8: return Big((long)number, 1);
                    case DataType.Int16: case DataType.UInt16: case DataType.StringId: return Big((long)number, 2);
                    case DataType.Int32: case DataType.UInt32: return Big((long)number, 4);
                    default: return Big((long)number, 8);
                }
            }
        }
    }
}
