using System;

namespace FenveZa.CommsServer
{
    /// <summary>
    /// Provides a static method for calculating checksums used within Serial Message Lists.
    /// </summary>
    /// <remarks>
    /// The CRC value is initialised with <see cref="InitialiseCRCValue"/>, each byte of data is fed in with
    /// <see cref="FeedByteIntoCRC"/>, and the result is obtained with <see cref="FinaliseCRCCalculation"/>.
    /// 
    /// This implementation processes the data one byte at a time, in the direction defined by the CRC method
    /// (either forwards or reverse).
    /// </remarks>
    public class CRC32
    {
        #region Constants

        /// <summary>
        /// Used to define the enumeration for the direction
        /// of the CRC increment.
        /// </summary>
        public enum T_CRC_DIRECTION : int
        {
            /// <summary>
            /// Stating to add the increment upwards, from beginning to end.
            /// </summary>
            FORWARD_INCREMENT = 1,

            /// <summary>
            /// Stating to add the increment downwards, from end to beginning.
            /// </summary>
            REVERSE_INCREMENT = 0
        };

        // Reversed CRC-32 polynomial.
        private const UInt32 REVERSE_POLYNOMIAL_AS_UINT32 =  0xEDB88320;
        /// <summary>
        /// Reflected CRC-32 with initial value 0xFFFFFFFF and a final inversion.
        /// </summary>
        private const UInt32 CRC_LFSR_INITIALISATION_VALUE_AS_UINT32 = 0xFFFFFFFF;	
        #endregion


        /// <summary>
        /// Calculate CRC using the CRC32 polynomial over a provided data set.
        /// 
        /// <remarks>
        /// One assumption for this method is that all bytes regions of the data that are to be summed are 
        /// contiguous.
        /// </remarks>
        /// </summary>
        /// <param name="Data">Array of bytes to be calcualated.</param>
        /// <param name="Offset">Starting index for the calculation (from 0).</param>
        /// <param name="Length">The total number of bytes from the start of Data which shall be passed through the calculation.</param>
        /// <param name="Direction">Direction from which the CRC shall be preceeded.</param>
        /// <returns>32-bit CRC value in unsigned format</returns>
        public static UInt32 Calculate(byte[] Data, int Offset, int Length, T_CRC_DIRECTION Direction = T_CRC_DIRECTION.FORWARD_INCREMENT)
        {
            UInt32 CRC = InitialiseCRCValue();
            // Length is an end index, not a count, so the loop covers Offset up to Length - 1. An
            // Offset at or past Length returns the CRC of no data.
            for (int index = Offset; index < Length; index++)
            {
                // Reverse mode reads the same range from Length - 1 down to Offset.
                byte Byte = (Direction == T_CRC_DIRECTION.FORWARD_INCREMENT) ? Data[index] : Data[Length + Offset - (1+index)];
                CRC = FeedByteIntoCRC(CRC, Byte);
            }
            return FinaliseCRCCalculation(CRC);
        }


        /// <summary>
        /// A static method to quickly compute the CRC from a byte array.
        /// <param name="Direction">The direction in which to advance the byte ordering.</param>
        /// </summary>
        public static UInt32 Calculate(byte[] Data, int Length, T_CRC_DIRECTION Direction = T_CRC_DIRECTION.FORWARD_INCREMENT)
        {
            return Calculate(Data, 0, Length, Direction);
        }

        /// <summary>
        /// Returns the initialisation value for the CRC calculation.
        /// </summary>
        public static UInt32 InitialiseCRCValue()
        {
            return CRC_LFSR_INITIALISATION_VALUE_AS_UINT32;
        }

        /// <summary>
        /// Adds an individual (8-bit) byte of data into the CRC process, updating the CRC value.
        /// </summary>
        /// <param name="CRC">CRC Value to be updated with new byte processing.</param>
        /// <param name="Data">The (8-bit) byte to be added into the CRC calculation.</param>
        /// <returns>(32-bit) Value of the new CRC calculation.</returns>
        public static UInt32 FeedByteIntoCRC(UInt32 CRC, byte Data)
        {
            return FeedOneByte(CRC, Data);
        }

        /// <summary>
        /// Final calculation for the CRC32 value based and the supplied CRC value into this finalisation value.
        /// </summary>
        /// <param name="CRC">(32-bit) CRC Value to be finalised for checksum output.</param>
        /// <returns>(32-bit) Value of the finalised CRC calculation.</returns>
        public static UInt32 FinaliseCRCCalculation(UInt32 CRC)
        {
            // The final inversion means the running value from FeedByteIntoCRC must not be
            // inverted before feeding more bytes.
            return ~CRC;
        }

        private static UInt32 FeedOneByte(UInt32 CRCIn, byte Data)
        {
            // Bitwise form of the table-driven step: the low byte XOR the data byte is shifted
            // through 8 rounds of the reflected polynomial.
            UInt32 CRCForXOR = (CRCIn & 0xFF) ^ Data;
            for (byte Cnt = 8; Cnt > 0; Cnt--)
            {
                if (((CRCForXOR) & 0x1) == 0x1)
                {
                    CRCForXOR = (CRCForXOR >> 1) ^ REVERSE_POLYNOMIAL_AS_UINT32;
                }
                else
                {
                    CRCForXOR = CRCForXOR >> 1;
                }
            }
            // The rest of the register shifts down 8 bits and is XORed with the reduced byte.
            CRCIn >>= 8;
            CRCIn = CRCIn ^ CRCForXOR;
            return CRCIn;

        }
    }
}
