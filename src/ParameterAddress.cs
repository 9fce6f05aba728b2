    using System;
    using System.Collections.Generic;
    using System.Text;

    namespace FenveZa.CommsServer
    {
        /// <summary>
        /// Encodes and decodes a drive parameter address in one of several schemes; the scheme
        /// decides which fields are meaningful and what the wire form holds.
        /// </summary>
        public class ParameterAddress
        {
            /// <summary>
            ///     The maximum size of a parameter block
            /// </summary>
            private const int MaxBlockCount = 100;

            /// <summary>
            ///     The maximum size of a null data block
            /// </summary>
            private const int MaxNullDataCount = 254;

            // Need these variables as BlockCount and NullDataCount have a limit on them
            private int _blockCount;
            /// <summary>
            /// Backing fields let the setters enforce the limits, so ToBytes can cast to the wire
            /// width without checking.
            /// </summary>
            private int _nullDataCount;

            public ParameterAddress(int slot, int menu, int parameter)
                : this(
                    T_PARAMETER_ADDRESSING_SCHEME.SLOT_SPECIFIC, slot, menu, parameter,
                    null)
            {
            }

            public ParameterAddress(int menu, int parameter)
                : this(
                    T_PARAMETER_ADDRESSING_SCHEME.STANDARD, null, menu, parameter,
                    null)
            {
            }

            public ParameterAddress(string variable)
                : this(
                    T_PARAMETER_ADDRESSING_SCHEME.VARIABLE, null, null, null,
                    variable)
            {
            }

            public ParameterAddress()
                : this(
                    T_PARAMETER_ADDRESSING_SCHEME.NULL, null, null, null,
                    null)
            {
            }

            /// <summary>
            ///     Creates a suitable ParameterAddress instance for use as a parameter block
            /// </summary>
            /// <param name="menu">The menu whose parameters are to be read</param>
            /// <param name="parameter">The first parameter to read in the specified menu</param>
            /// <param name="count">The number of parameters to read</param>
            public static ParameterAddress ParameterBlock(int menu, int parameter, int count)
            {
                // Builds a standard address and then switches the scheme, keeping Menu and
                // Parameter as the block start.
                var pa = new ParameterAddress(menu, parameter);
                pa.AddressingScheme = T_PARAMETER_ADDRESSING_SCHEME.PARAMETER_BLOCK;
                // Throws ArgumentOutOfRangeException for counts outside 0 to 100.
                pa.BlockCount = count;
                return pa;
            }

            public static ParameterAddress Null(int nullCount)
            {
                // Throws for counts outside 0 to 254, which lets the count fit in the single byte
                // ToBytes writes.
                return new ParameterAddress
                {
                    AddressingScheme = T_PARAMETER_ADDRESSING_SCHEME.NULL,
                    NullDataCount = nullCount
                };
            }

            private ParameterAddress(T_PARAMETER_ADDRESSING_SCHEME scheme, int? slot, int? menu, int? parameter, string variable)
            {
                AddressingScheme = scheme;
                Slot = slot;
                Menu = menu;
                Parameter = parameter;
                VariableName = variable;
            }

            /// <summary>
            ///     Gets the ParameterAddress's T_PARAMETER_ADDRESSING_SCHEME
            /// </summary>
            public T_PARAMETER_ADDRESSING_SCHEME AddressingScheme { get; private set; }

            /// <summary>
            ///     Gets the ParameterAddress's Menu
            /// </summary>
            public int? Menu { get; private set; }

            /// <summary>
            ///     Gets the ParameterAddress's Parameter
            /// </summary>
            public int? Parameter { get; private set; }

            /// <summary>
            ///     Gets or sets the ParameterAddress's Block Count
            /// </summary>
            /// <exception cref="ArgumentOutOfRangeException">
            ///     Thrown when <paramref name="value" />is greater than the maximum
            ///     block address
            /// </exception>
            public int BlockCount
            {
                get { return _blockCount; }
                set
                {
                    if(value < 0 ||
                        value > MaxBlockCount)
                    {
                        throw new ArgumentOutOfRangeException("value");
                    }
                    else
                    {
                        _blockCount = value;
                    }
                }
            }

            /// <summary>
            ///     Gets or sets the ParameterAddress's Null Data Count
            /// </summary>
            /// <exception cref="ArgumentOutOfRangeException">
            ///     Thrown when the value is greater than the maximum null data
            ///     address scheme count
            /// </exception>
            public int NullDataCount
            {
                get { return _nullDataCount; }
                set
                {
                    if(value < 0 ||
                        value > MaxNullDataCount)
                    {
                        throw new ArgumentOutOfRangeException("value");
                    }
                    else
                    {
                        _nullDataCount = value;
                    }
                }
            }

            /// <summary>
            ///     Gets the ParameterAddress's Variable Name
            /// </summary>
            public string VariableName { get; private set; }

            /// <summary>
            ///     Gets the ParameterAddress's Slot
            /// </summary>
            public int? Slot { get; private set; }

            /// <summary>
            ///     Creates a ParameterAddress from a byte array - parameter address block returned from device
            /// </summary>
            /// <param name="data">The byte array that contains the parameter address block</param>
            /// <param name="from">The position in the array that the parameter address block starts at</param>
            internal ParameterAddress(byte[] data, ref int from)
            {
                // The first byte selects the scheme, and the scheme fixes how many bytes follow;
                // from is moved past everything consumed so the caller can decode the next
                // address.
                this.AddressingScheme = (T_PARAMETER_ADDRESSING_SCHEME) data[from++];
                switch(this.AddressingScheme)
                {
                    case T_PARAMETER_ADDRESSING_SCHEME.SLOT_SPECIFIC:
                        this.Slot = data[from++];
                        // Menu and parameter are 16-bit big-endian on the wire; the swap turns the
                        // bytes read by BitConverter back into a host-order value.
                        this.Menu = ByteManipulators.SwapByteOrder(BitConverter.ToInt16(data, from));
                        from += 2;
                        this.Parameter = ByteManipulators.SwapByteOrder(BitConverter.ToInt16(data, from));
                        from += 2;
                        this.VariableName = null;
                        this.BlockCount = 0;
                        this.NullDataCount = 0;
                        break;

                    case T_PARAMETER_ADDRESSING_SCHEME.STANDARD:
                        this.Slot = null;
                        this.Menu = ByteManipulators.SwapByteOrder(BitConverter.ToInt16(data, from));
                        from += 2;
                        this.Parameter = ByteManipulators.SwapByteOrder(BitConverter.ToInt16(data, from));
                        from += 2;
                        this.VariableName = null;
                        this.BlockCount = 0;
                        this.NullDataCount = 0;
                        break;

                    case T_PARAMETER_ADDRESSING_SCHEME.VARIABLE:
                        string varName;
                        // Also moves from past the string.
                        ByteManipulators.FromBigEndianBytesSTRING(data, ref from, out varName);
                        this.Slot = null;
                        this.Menu = null;
                        this.Parameter = null;
                        this.VariableName = varName;
                        this.BlockCount = 0;
                        this.NullDataCount = 0;
                        break;

                    case T_PARAMETER_ADDRESSING_SCHEME.PARAMETER_BLOCK:
                        this.Slot = null;
                        this.Menu = ByteManipulators.SwapByteOrder(BitConverter.ToInt16(data, from));
                        from += 2;
                        this.Parameter = ByteManipulators.SwapByteOrder(BitConverter.ToInt16(data, from));
                        from += 2;
                        // The BlockCount setter runs here, so a device block count above 100
                        // throws while decoding.
                        this.BlockCount = ByteManipulators.SwapByteOrder(BitConverter.ToInt16(data, from));
                        from += 2;
                        this.VariableName = null;
                        this.NullDataCount = 0;
                        break;

                    case T_PARAMETER_ADDRESSING_SCHEME.NULL:
                        // A single byte up to 255; the setter throws on 255 since the limit is
                        // 254.
                        this.NullDataCount = data[from++];
                        this.Slot = null;
                        this.Menu = null;
                        this.Parameter = null;
                        this.VariableName = null;
                        break;

                    case T_PARAMETER_ADDRESSING_SCHEME.PARAMETER_BLOCK_ELEMENT:
                        this.Slot = null;
                        this.Menu = null;
                        this.Parameter = null;
                        this.VariableName = null;
                        this.BlockCount = 0;
                        this.NullDataCount = 0;
                        break;

                    // An unknown scheme byte throws, and from has already moved past it.
                    default:
                        throw new ArgumentOutOfRangeException("data", "AddressingScheme is not a recognised value");
                }
            }

            /// <summary>
            ///     Returns a byte[] representing the ParameterAddress
            /// </summary>
            internal byte[] ToBytes()
            {
                // Start the byte list with the addressing scheme
                var packetBytes = new List<byte> {(byte) AddressingScheme};

                switch(AddressingScheme)
                {
                    case T_PARAMETER_ADDRESSING_SCHEME.STANDARD:
                        // The casts throw InvalidOperationException if Menu or Parameter is null,
                        // which a scheme changed after construction could produce.
                        packetBytes.AddRange(BitConverter.GetBytes(ByteManipulators.SwapByteOrder((short) Menu)));
                        packetBytes.AddRange(BitConverter.GetBytes(ByteManipulators.SwapByteOrder((short) Parameter)));
                        break;

                    case T_PARAMETER_ADDRESSING_SCHEME.SLOT_SPECIFIC:
                        // Slot goes out as one byte, so values above 255 are truncated.
                        packetBytes.Add((byte) Slot);
                        packetBytes.AddRange(BitConverter.GetBytes(ByteManipulators.SwapByteOrder((short) Menu)));
                        packetBytes.AddRange(BitConverter.GetBytes(ByteManipulators.SwapByteOrder((short) Parameter)));
                        break;

                    case T_PARAMETER_ADDRESSING_SCHEME.PARAMETER_BLOCK:
                        packetBytes.AddRange(BitConverter.GetBytes(ByteManipulators.SwapByteOrder((short) Menu)));
                        packetBytes.AddRange(BitConverter.GetBytes(ByteManipulators.SwapByteOrder((short) Parameter)));
                        // Block Count - setter ensures that this number <= MaxBlockCount
                        packetBytes.AddRange(BitConverter.GetBytes(ByteManipulators.SwapByteOrder((short) BlockCount)));
                        break;

                    case T_PARAMETER_ADDRESSING_SCHEME.VARIABLE:
                        // A 16-bit big-endian length and then the name as ASCII, the layout the
                        // decoder reads; non-ASCII characters become '?' and a null name is empty.
                        var name = Encoding.ASCII.GetBytes(VariableName ?? string.Empty);
                        packetBytes.AddRange(BitConverter.GetBytes(ByteManipulators.SwapByteOrder((ushort) name.Length)));
                        packetBytes.AddRange(name);
                        break;

                    case T_PARAMETER_ADDRESSING_SCHEME.NULL:
                        // Null Data Count - setter ensures that this number <= MaxNullDataCount
                        packetBytes.Add((byte) NullDataCount);
                        break;

                    // Only the scheme byte is sent for a block element.
                    case T_PARAMETER_ADDRESSING_SCHEME.PARAMETER_BLOCK_ELEMENT:
                        break;

                    default:
                        throw new ArgumentOutOfRangeException();
                }

                return packetBytes.ToArray(); // Return converted list
            }
        }
    }
