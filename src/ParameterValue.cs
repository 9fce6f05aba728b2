/*
 * Holds one drive parameter value as a type tag plus one typed field for each kind, with DataType
 * choosing which field is meaningful. Values come from the typed constructors, the Create
 * factories, or CreateValue, which decodes a type byte and payload from a received frame while
 * advancing the shared From offset. ToBytes writes the payload for sending. Equals and ToString
 * switch on DataType the same way, so a value tagged INT16 is stored in, compared on and printed
 * from INTData, and fields the tag does not choose are ignored.
 */
using System;
using System.Text;
using FenveZa.Comms;

namespace FenveZa.CommsServer
{
    public class ParameterValue
    {
        /// <summary>
        /// The numbers are the values of the type byte that CreateValue reads from a frame. The
        /// gaps after 8 and 21 mean any byte outside these values matches no member.
        /// </summary>
        public enum T_PARAMETER_ACCESS_DATA
        {
            BOOLEAN_TYPE = 0,
            INT8_TYPE = 1,
            UINT8_TYPE = 2,
            INT16_TYPE = 3,
            UINT16_TYPE = 4,
            INT32_TYPE = 5,
            UINT32_TYPE = 6,
            INT64_TYPE = 7,
            UINT64_TYPE = 8,
            SINGLE_TYPE = 20,
            DOUBLE_TYPE = 21,
            STRING_ID_TYPE = 30,
            STRING_TYPE = 31
        };
        /// <summary>
        /// Each factory sets both the data field and its matching tag. Setting only the field would
        /// leave the default BOOLEAN tag and make the value read as false.
        /// </summary>
        public static ParameterValue CreateINT32Value(int value)
        {
            return new ParameterValue {INTData = value, DataType = T_PARAMETER_ACCESS_DATA.INT32_TYPE};
        }
        public static ParameterValue CreateUINT32Value(UInt32 value)
        {
            return new ParameterValue { UINTData = value, DataType = T_PARAMETER_ACCESS_DATA.UINT32_TYPE };
        }
        public static ParameterValue CreateINT64Value(int value)
        {
            return new ParameterValue { INT64Data = value, DataType = T_PARAMETER_ACCESS_DATA.INT64_TYPE };
        }
        public static ParameterValue CreateUINT64Value(UInt32 value)
        {
            return new ParameterValue { UINT64Data = value, DataType = T_PARAMETER_ACCESS_DATA.UINT64_TYPE };
        }

        /// <summary>
        /// Decides which of the data properties below is in use, and the other properties are
        /// ignored by Equals, ToString and ToBytes.
        /// </summary>
        public T_PARAMETER_ACCESS_DATA DataType { get; set; }
        public bool BOOLEANData { get; set; }
        public int INTData { get; set; }
        public UInt32 UINTData { get; set; }
        public Int64 INT64Data { get; set; }
        public UInt64 UINT64Data { get; set; }
        public float SINGLEData { get; set; }
        public double DOUBLEData { get; set; }
        public string STRINGData { get; set; }
        public int STRING_IDData { get; set; }


        /// <summary>
        /// Values with different tags are never equal, even if they are numerically the same. For
        /// example, INT32 5 does not equal UINT32 5.
        /// </summary>
        public override bool Equals(object obj)
        {
            if ((obj as ParameterValue) == null)
                // check that it is a valid thing to compare against
                return false;

            ParameterValue p = obj as ParameterValue;
            // check data type matches, return false if it doesn't
            if (this.DataType != p.DataType)
                return false;

            switch (this.DataType)
            {
                case (T_PARAMETER_ACCESS_DATA.BOOLEAN_TYPE):
                    return this.BOOLEANData.Equals(p.BOOLEANData);
                // The 8-, 16- and 32-bit signed kinds all share INTData, so they are compared
                // through it. The unsigned kinds share UINTData in the same way.
                case (T_PARAMETER_ACCESS_DATA.INT8_TYPE):
                case (T_PARAMETER_ACCESS_DATA.INT16_TYPE):
                case (T_PARAMETER_ACCESS_DATA.INT32_TYPE):
                    return this.INTData.Equals(p.INTData);
                case (T_PARAMETER_ACCESS_DATA.UINT8_TYPE):
                case (T_PARAMETER_ACCESS_DATA.UINT16_TYPE):
                case (T_PARAMETER_ACCESS_DATA.UINT32_TYPE):
                    return this.UINTData.Equals(p.UINTData);
                case (T_PARAMETER_ACCESS_DATA.INT64_TYPE):
                    return this.INT64Data.Equals(p.INT64Data);
                case (T_PARAMETER_ACCESS_DATA.UINT64_TYPE):
                    return this.UINT64Data.Equals(p.UINT64Data);
                case (T_PARAMETER_ACCESS_DATA.SINGLE_TYPE):
                    return this.SINGLEData.Equals(p.SINGLEData);
                case (T_PARAMETER_ACCESS_DATA.DOUBLE_TYPE):
                    return this.DOUBLEData.Equals(p.DOUBLEData);
                case (T_PARAMETER_ACCESS_DATA.STRING_ID_TYPE):
                    return this.STRING_IDData.Equals(p.STRING_IDData);
                case (T_PARAMETER_ACCESS_DATA.STRING_TYPE):
                    return string.Equals(this.STRINGData, p.STRINGData);
                default:
                    // Reached only for a tag outside the named members. ToString returns empty for
                    // those tags, so any two such values with the same tag compare equal.
                    return this.ToString().Equals(p.ToString());
            }
        }

        /// <summary>
        /// The string and string-ID kinds have no case here, so they print as an empty string.
        /// </summary>
        public override string ToString()
        {
            switch (this.DataType)
            {
                case (T_PARAMETER_ACCESS_DATA.BOOLEAN_TYPE):
                    return this.BOOLEANData.ToString();
                case (T_PARAMETER_ACCESS_DATA.INT8_TYPE):
                case (T_PARAMETER_ACCESS_DATA.INT16_TYPE):
                case (T_PARAMETER_ACCESS_DATA.INT32_TYPE):
                    return this.INTData.ToString();
                case (T_PARAMETER_ACCESS_DATA.UINT8_TYPE):
                case (T_PARAMETER_ACCESS_DATA.UINT16_TYPE):
                case (T_PARAMETER_ACCESS_DATA.UINT32_TYPE):
                    return this.UINTData.ToString();
                case (T_PARAMETER_ACCESS_DATA.INT64_TYPE):
                    return this.INT64Data.ToString();
                case (T_PARAMETER_ACCESS_DATA.UINT64_TYPE):
                    return this.UINT64Data.ToString();
                case (T_PARAMETER_ACCESS_DATA.SINGLE_TYPE):
                    return this.SINGLEData.ToString();
                case (T_PARAMETER_ACCESS_DATA.DOUBLE_TYPE):
                    return this.DOUBLEData.ToString();
            }
            return String.Empty;
        }


        /// <summary>
        /// Writes only the payload, with no type byte, and moves From past it. The caller decides
        /// whether a type byte goes before it.
        /// </summary>
        internal void ToBytes(byte[] Frame, ref int From)
        {
            switch (this.DataType)
            {
                case T_PARAMETER_ACCESS_DATA.BOOLEAN_TYPE:
                    if (this.BOOLEANData)
                        Frame[From] = 1;
                    else
                        Frame[From] = 0;
                    From += 1;
                    break;

                case T_PARAMETER_ACCESS_DATA.INT8_TYPE:
                    // The cast keeps only the low 8 bits. For example, -1 is written as 0xFF and
                    // 300 is written as 0x2C.
                    Frame[From] = (byte)this.INTData;
                    From += 1;
                    break;

                case T_PARAMETER_ACCESS_DATA.UINT8_TYPE:
                    Frame[From] = (byte)this.UINTData;
                    From += 1;
                    break;

                case T_PARAMETER_ACCESS_DATA.INT16_TYPE:
                    ByteManipulators.ToBigEndianBytesINT16(Frame, ref From, this.INTData);
                    break;

                case T_PARAMETER_ACCESS_DATA.UINT16_TYPE:
                    // The cast to UInt16 keeps the low 16 bits of UINTData. For example, 70000 is
                    // written as 4464.
                    ByteManipulators.ToBigEndianBytesUINT16(Frame, ref From, (UInt16)this.UINTData);
                    break;

                case T_PARAMETER_ACCESS_DATA.INT32_TYPE:
                    ByteManipulators.ToBigEndianBytesINT32(Frame, ref From, this.INTData);
                    break;

                case T_PARAMETER_ACCESS_DATA.UINT32_TYPE:
                    ByteManipulators.ToBigEndianBytesUINT32(Frame, ref From, this.UINTData);
                    break;

                case T_PARAMETER_ACCESS_DATA.INT64_TYPE:
                    ByteManipulators.ToBigEndianBytesINT64(Frame, ref From, this.INT64Data);
                    break;

                case T_PARAMETER_ACCESS_DATA.UINT64_TYPE:
                    ByteManipulators.ToBigEndianBytesUINT64(Frame, ref From, this.UINT64Data);
                    break;

                case T_PARAMETER_ACCESS_DATA.SINGLE_TYPE:
                    ByteManipulators.ToBigEndianBytesSINGLE(Frame, ref From, this.SINGLEData);
                    break;

                case T_PARAMETER_ACCESS_DATA.DOUBLE_TYPE:
                    ByteManipulators.ToBigEndianBytesDOUBLE(Frame, ref From, this.DOUBLEData);
                    break;

                case T_PARAMETER_ACCESS_DATA.STRING_ID_TYPE:
                    break;
                case T_PARAMETER_ACCESS_DATA.STRING_TYPE:
                    break;

            }

        }


        /// <summary>
        /// The parameterless constructor gives a BOOLEAN false value, and CreateValue relies on it
        /// before overwriting the tag.
        /// </summary>
        public ParameterValue()
        {
            // set up a default parameter value
            this.DataType = T_PARAMETER_ACCESS_DATA.BOOLEAN_TYPE;
            this.BOOLEANData = false;
        }
        public ParameterValue(bool value)
        {
            this.DataType = T_PARAMETER_ACCESS_DATA.BOOLEAN_TYPE;
            this.BOOLEANData = value;
        }
        /// <summary>
        /// Each typed constructor picks the widest tag for its C# type, so an int becomes INT32 and
        /// never INT8 or INT16.
        /// </summary>
        public ParameterValue(int value)
        {
            this.DataType = T_PARAMETER_ACCESS_DATA.INT32_TYPE;
            this.INTData = value;
        }
        public ParameterValue(UInt32 value)
        {
            this.DataType = T_PARAMETER_ACCESS_DATA.UINT32_TYPE;
            this.UINTData = value;
        }
        public ParameterValue(Int64 value)
        {
            this.DataType = T_PARAMETER_ACCESS_DATA.INT64_TYPE;
            this.INT64Data = value;
        }
        public ParameterValue(UInt64 value)
        {
            this.DataType = T_PARAMETER_ACCESS_DATA.UINT64_TYPE;
            this.UINT64Data = value;
        }


        /// <summary>
        /// The type byte is read through sbyte, so bytes from 0x80 upward become negative tags that
        /// match no case. The result then keeps that tag with default data, and From moves past the
        /// type byte only.
        /// </summary>
        internal static ParameterValue CreateValue(byte[] Frame, ref int From)
        {
            //  now get the type data
            T_PARAMETER_ACCESS_DATA eType = (T_PARAMETER_ACCESS_DATA)(sbyte)Frame[From];
            From += 1;
            return CreateValue(Frame, ref From, eType);
        }

        /// <summary>
        /// Used directly when the type is known without a type byte in the frame. From advances by
        /// the payload size of the given type.
        /// </summary>
        internal static ParameterValue CreateValue(byte[] Frame, ref int From, T_PARAMETER_ACCESS_DATA TheDataType)
        {
            // Starting from the default constructor means any field the switch does not set keeps
            // its default value.
            ParameterValue Value = new ParameterValue();
            Value.DataType = TheDataType;

            switch (TheDataType)
            {
                case T_PARAMETER_ACCESS_DATA.BOOLEAN_TYPE:
                    // Only bit 0 counts, so 0x03 reads as true and 0x02 reads as false.
                    Value.BOOLEANData = ((Frame[From] & 0x01) == 0x01);
                    From  += 1;
                    break;

                case T_PARAMETER_ACCESS_DATA.INT8_TYPE:
                    // The cast through sbyte sign-extends, so 0xFF becomes -1. The UINT8 case
                    // below reads the same byte as 255.
                    Value.INTData = (sbyte)Frame[From];
                    From += 1;
                    break;

                case T_PARAMETER_ACCESS_DATA.UINT8_TYPE:
                    Value.UINTData = Frame[From];
                    From += 1;
                    break;

                case T_PARAMETER_ACCESS_DATA.INT16_TYPE:
                {
                    int data;
                    ByteManipulators.FromBigEndianBytesINT16(Frame, ref From, out data);
                    Value.INTData = data;
                    break;
                }
                case T_PARAMETER_ACCESS_DATA.UINT16_TYPE:
                {
                    UInt16 data;
                    ByteManipulators.FromBigEndianBytesUINT16(Frame, ref From, out data);
                    Value.UINTData = data;
                    break;
                }
                case T_PARAMETER_ACCESS_DATA.INT32_TYPE:
                {
                    Int32 data;
                    ByteManipulators.FromBigEndianBytesINT32(Frame, ref From, out data);
                    Value.INTData = data;
                    break;
                }
                case T_PARAMETER_ACCESS_DATA.UINT32_TYPE:
                {
                    UInt32 data;
                    ByteManipulators.FromBigEndianBytesUINT32(Frame, ref From, out data);
                    Value.UINTData = data;
                    break;
                }
                case T_PARAMETER_ACCESS_DATA.INT64_TYPE:
                {
                    Int64 data;
                    ByteManipulators.FromBigEndianBytesINT64(Frame, ref From, out data);
                    Value.INT64Data = data;
                    break;
                }
                case T_PARAMETER_ACCESS_DATA.UINT64_TYPE:
                {
                    UInt64 data;
                    ByteManipulators.FromBigEndianBytesUINT64(Frame, ref From, out data);
                    Value.UINT64Data = data;
                    break;
                }
                case T_PARAMETER_ACCESS_DATA.SINGLE_TYPE:
                {
                    Single data;
                    ByteManipulators.FromBigEndianBytesSINGLE(Frame, ref From, out data);
                    Value.SINGLEData = data;
                    break;
                }
                case T_PARAMETER_ACCESS_DATA.DOUBLE_TYPE:
                {
                    Double data;
                    ByteManipulators.FromBigEndianBytesDOUBLE(Frame, ref From, out data);
                    Value.DOUBLEData = data;
                    break;
                }
                case T_PARAMETER_ACCESS_DATA.STRING_ID_TYPE:
                {
                    int data;
                    // The string ID is read as a 16-bit field into STRING_IDData.
                    ByteManipulators.FromBigEndianBytesINT16(Frame, ref From, out data);
                    Value.STRING_IDData = data;
                    break;
                }
                case T_PARAMETER_ACCESS_DATA.STRING_TYPE:
                {
                    UInt16 count;
                    // A 16-bit length comes first, then that many single-byte characters. A length
                    // of 0 leaves the string empty.
                    ByteManipulators.FromBigEndianBytesUINT16(Frame, ref From, out count);

                    Value.STRINGData = "";
                    if (count > 0)
                    {
                        char[] Codes = new char[count];
                        for (UInt16 c = 0; c < count; c++)
                        {
                            // Each byte becomes the char with the same code, 0 to 255, so no
                            // multi-byte decoding happens.
                            Codes[c] = (char)Frame[From];
                            From += 1;
                        }
                        StringBuilder Chars = new StringBuilder();
                        Chars.Append(Codes);
                        Value.STRINGData = Chars.ToString();
                    }
                    break;
                }
            }

            // The returned value's tag always equals TheDataType, even when no case matched.
            return Value;
        }


    }
}
