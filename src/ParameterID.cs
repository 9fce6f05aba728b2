using System;

namespace FenveZa.CommsServer
{
    public class ParameterID
    {
        /// <summary>
        /// Slot value used when a constructor is given no slot.
        /// </summary>
        public const int DriveOption = 0;

        public T_PARAMETER_ADDRESSING_SCHEME AddressingScheme { get; set; }
        public int Slot { get; set; }
        public int Menu { get; set; }
        public int Parameter { get; set; }
        const int MaxBlockCount = 100;
        const int MaxNullDataCount = 254;

        int _blockCount;
        /// <summary>
        /// Checked only through the setter, so a non-block ID keeps the field default of 0 and
        /// still reads 0.
        /// </summary>
        public int BlockCount
        {
            get { return _blockCount; }
            set
            {
                if (value < 1 || value > MaxBlockCount)
                    throw new ArgumentOutOfRangeException("value");
                _blockCount = value;
            }
        }

        int _nullDataCount;
        /// <summary>
        /// The range 0 to 254 lets the count fit in the single byte that ToBytes writes.
        /// </summary>
        public int NullDataCount
        {
            get { return _nullDataCount; }
            set
            {
                if (value < 0 || value > MaxNullDataCount)
                    throw new ArgumentOutOfRangeException("value");
                _nullDataCount = value;
            }
        }

        /// <summary>
        /// Without a slot, the scheme is STANDARD and Slot is set to DriveOption, 0.
        /// </summary>
        public ParameterID(int menu, int parameter)
            : this(DriveOption, menu, parameter, T_PARAMETER_ADDRESSING_SCHEME.STANDARD)
        {
        }

        public ParameterID(int menu, int parameter, T_PARAMETER_ADDRESSING_SCHEME addressingScheme)
            : this(DriveOption, menu, parameter, addressingScheme)
        {
        }

        /// <summary>
        /// Giving a slot, even 0, selects SLOT_SPECIFIC, so the slot byte is sent.
        /// </summary>
        public ParameterID(int slot, int menu, int parameter)
            : this(slot, menu, parameter, T_PARAMETER_ADDRESSING_SCHEME.SLOT_SPECIFIC)
        {
        }

        public ParameterID(int slot, int menu, int parameter, T_PARAMETER_ADDRESSING_SCHEME addressingScheme)
        {
            Slot = slot;
            Menu = menu;
            Parameter = parameter;
            AddressingScheme = addressingScheme;
        }

        /// <summary>
        /// The initializer sets BlockCount first, so a count outside 1 to 100 throws before the
        /// scheme is changed.
        /// </summary>
        public static ParameterID ParameterBlock(int menu, int parameter, int count)
        {
            return new ParameterID(menu, parameter)
                {
                    BlockCount = count,
                    AddressingScheme = T_PARAMETER_ADDRESSING_SCHEME.PARAMETER_BLOCK
                };
        }

        /// <summary>
        /// The NullDataCount setter rejects counts outside 0 to 254 with
        /// ArgumentOutOfRangeException.
        /// </summary>
        public static ParameterID Null(int nullCount)
        {
            return new ParameterID(0, 0)
            {
                AddressingScheme = T_PARAMETER_ADDRESSING_SCHEME.NULL, 
                NullDataCount = nullCount
            };
        }

        /// <summary>
        /// Gives the length that ToBytes writes for each scheme: two 16-bit fields for STANDARD,
        /// plus one byte for the slot or block count, and one byte for NULL. A frame can be sized
        /// with this before ToBytes runs.
        /// </summary>
        internal int NumberOfTxBytes
        {
            get
            {
                switch (AddressingScheme)
                {
                    case T_PARAMETER_ADDRESSING_SCHEME.STANDARD:
                        return 4;
                    case T_PARAMETER_ADDRESSING_SCHEME.SLOT_SPECIFIC:
                    case T_PARAMETER_ADDRESSING_SCHEME.PARAMETER_BLOCK:
                        return 5;
                    case T_PARAMETER_ADDRESSING_SCHEME.NULL:
                        return 1;
                }
                // PARAMETER_BLOCK_ELEMENT and any other scheme contribute no bytes.
                return 0;
            }
        }

        internal void ToBytes(byte[] frame, ref int from)
        {
            switch (AddressingScheme)
            {
                case T_PARAMETER_ADDRESSING_SCHEME.STANDARD:
                    ByteManipulators.ToBigEndianBytesINT16(frame, ref from, Menu);
                    ByteManipulators.ToBigEndianBytesINT16(frame, ref from, Parameter);
                    break;
                case T_PARAMETER_ADDRESSING_SCHEME.SLOT_SPECIFIC:
                    // A negative slot is sent as 0xFF. For example, slot -1 gives 0xFF and slot 3
                    // gives 0x03. Convert.ToByte throws OverflowException for a slot above 255.
                    frame[from++] = Convert.ToByte((Slot < 0) ? 0xFF : Slot);
                    ByteManipulators.ToBigEndianBytesINT16(frame, ref from, Menu);
                    ByteManipulators.ToBigEndianBytesINT16(frame, ref from, Parameter);
                    break;
                case T_PARAMETER_ADDRESSING_SCHEME.PARAMETER_BLOCK:
                    ByteManipulators.ToBigEndianBytesINT16(frame, ref from, Menu);
                    ByteManipulators.ToBigEndianBytesINT16(frame, ref from, Parameter);
                    // The block count is sent as one byte, as FromBytes reads it back.
                    frame[from++] = Convert.ToByte(BlockCount);
                    break;
                case T_PARAMETER_ADDRESSING_SCHEME.NULL:
                    if (NullDataCount > MaxNullDataCount)
                        throw new InvalidOperationException("NullDataCount is excessively large.");
                    frame[from++] = (byte) NullDataCount;
                    break;
                case T_PARAMETER_ADDRESSING_SCHEME.PARAMETER_BLOCK_ELEMENT:
                    // No bytes will be emitted.
                    break;
                default:
                    throw new NotSupportedException("Addressing scheme is not supported");
            }
        }

        /// <summary>
        /// The caller must already know the scheme, because the bytes carry no scheme marker. From
        /// advances by the same counts that NumberOfTxBytes gives.
        /// </summary>
        internal static ParameterID FromBytes(byte[] frame, ref int from, T_PARAMETER_ADDRESSING_SCHEME addressingScheme)
        {
            // initialise parameter variables
            int slot = ParameterID.DriveOption;
            int menu;
            int parameter;
            int count;

            ParameterID id = null;

            switch (addressingScheme)
            {
                case T_PARAMETER_ADDRESSING_SCHEME.STANDARD:
                    {
                        ByteManipulators.FromBigEndianBytesINT16(frame, ref from, out menu);
                        ByteManipulators.FromBigEndianBytesINT16(frame, ref from, out parameter);
                        id = new ParameterID(menu, parameter);
                    }
                    break;
                case T_PARAMETER_ADDRESSING_SCHEME.SLOT_SPECIFIC:
                    {
                        // The slot is read as an unsigned byte, so a slot that was written from -1
                        // comes back as 255.
                        slot = frame[from++];
                        ByteManipulators.FromBigEndianBytesINT16(frame, ref from, out menu);
                        ByteManipulators.FromBigEndianBytesINT16(frame, ref from, out parameter);
                        id = new ParameterID(slot, menu, parameter);
                    }
                    break;
                case T_PARAMETER_ADDRESSING_SCHEME.PARAMETER_BLOCK:
                    {
                        ByteManipulators.FromBigEndianBytesINT16(frame, ref from, out menu);
                        ByteManipulators.FromBigEndianBytesINT16(frame, ref from, out parameter);
                        // The one-byte count is checked by the BlockCount setter inside
                        // ParameterBlock, so a value outside 1 to 100 throws here.
                        count = frame[from++];
                        id = ParameterBlock(menu, parameter, count);
                    }
                    break;
                case T_PARAMETER_ADDRESSING_SCHEME.NULL:
                {
                    id = new ParameterID(0, 0, 0, T_PARAMETER_ADDRESSING_SCHEME.NULL);
                    // A received count of 255 is above MaxNullDataCount, so the setter throws.
                    id.NullDataCount = frame[from++];
                }
                    break;
                case T_PARAMETER_ADDRESSING_SCHEME.PARAMETER_BLOCK_ELEMENT:
                    // No Bytes are read when we receive a PARAMETER_BLOCK_ELEMENT Addressing
                    id = new ParameterID(0, 0, 0, T_PARAMETER_ADDRESSING_SCHEME.PARAMETER_BLOCK_ELEMENT);
                    break;
                default:
                    throw new System.NotSupportedException("Parameter addressing scheme not supported");
            }

            // Every case either assigns id or throws, so the result is never null.
            return id;
        }

        public override bool Equals(object obj)
        {
            if (ReferenceEquals(null, obj)) return false;
            if (ReferenceEquals(this, obj)) return true;
            // Requires the exact ParameterID type, so an instance of a derived type never compares
            // equal.
            return obj.GetType() == typeof (ParameterID) && Equals((ParameterID) obj);
        }

        public bool Equals(ParameterID other)
        {
            if (ReferenceEquals(null, other)) return false;
            if (ReferenceEquals(this, other)) return true;
            // Slot, scheme and the counts take no part, so slot-specific 1.02.003 equals standard
            // 02.003.
            return other.Menu == Menu && other.Parameter == Parameter;
        }

        public override int GetHashCode()
        {
            unchecked
            {
                // The hash mixes Menu and Parameter, the fields Equals compares, using 397 as a
                // multiplier in unchecked arithmetic, so overflow wraps rather than throws.
                int result = Menu;
                // For example, Menu 2 and Parameter 3 give 794 XOR 3, which is 793.
                result = (result*397) ^ Parameter;
                return result;
            }
        }

        public override string ToString()
        {
            switch (AddressingScheme)
            {
                case T_PARAMETER_ADDRESSING_SCHEME.STANDARD:
                    // Pads the menu to two digits and the parameter to three. For example, menu 2
                    // and parameter 3 give "02.003", slot 1 gives "1.02.003", a block of 4 gives
                    // "02.003#4", and a null count of 5 gives "NULL#5".
                    return string.Format("{0:d2}.{1:d3}", Menu, Parameter);
                case T_PARAMETER_ADDRESSING_SCHEME.SLOT_SPECIFIC:
                    return string.Format("{0}.{1:d2}.{2:d3}", Slot, Menu, Parameter);
                case T_PARAMETER_ADDRESSING_SCHEME.PARAMETER_BLOCK:
                    return string.Format("{0:d2}.{1:d3}#{2}", Menu, Parameter, BlockCount);
                case T_PARAMETER_ADDRESSING_SCHEME.NULL:
                    return string.Format("NULL#{0}", NullDataCount);
                default:
                    return string.Empty;
            }
        }
    }
}
