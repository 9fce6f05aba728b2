/*
 * Converts packed file bytes from a frame into objects and back. FAT32Attrib unpacks the six low
 * bits of an attribute byte into flags. FileAccessMode packs and unpacks a mode byte that holds
 * two flag bits above a mode number. FileAttributeValue.FromBytes reads one typed attribute record
 * from a frame and moves the shared From offset past it, so the caller can read the next record.
 */
using System;
using FenveZa.Comms;

namespace FenveZa.CommsServer
{
    #region FAT32Attrib
    /// <summary>
    /// This object represents the characteristics of a file compatible with FAT32 
    /// file system
    /// </summary>
    public class FAT32Attrib
    {
        public bool ReadOnly { get; set; }
        public bool Hidden { get; set; }
        public bool System { get; set; }
        public bool VolumeLabel { get; set; }
        public bool SubDirectory { get; set; }
        public bool Archive { get; set; }

        public FAT32Attrib()
        {
            this.ReadOnly = false;
            this.Hidden = false;
            this.System = false;
            this.VolumeLabel = false;
            this.SubDirectory = false;
            this.Archive = false;
        }

        /// <summary>
        /// Bits 0 to 5 map to the six flags in order, and bits 6 and 7 are ignored. For example,
        /// 0x21 gives ReadOnly and Archive.
        /// </summary>
        public static FAT32Attrib FromByte(byte B)
        {
            return new FAT32Attrib()
            {
                ReadOnly = ((B & 0x01) == 0x01),
                Hidden = ((B & 0x02) == 0x02),
                System = ((B & 0x04) == 0x04),
                VolumeLabel = ((B & 0x08) == 0x08),
                SubDirectory = ((B & 0x10) == 0x10),
                Archive = ((B & 0x20) == 0x20)
            };
        }
    }
    #endregion // FAT32Attrib

    #region FileAccessMode
    /// <summary>
    /// This object defines the access modes for a file
    /// </summary>
    public class FileAccessMode
    {
        public bool NonBlocking { get; set; }
        public bool Relative { get; set; }
        public T_FILE_MODE Mode { get; set; }

        public FileAccessMode()
        {
            NonBlocking = false;
            Relative = false;
            Mode = T_FILE_MODE.READ;
        }

        /// <summary>
        /// Bit 7 carries NonBlocking, bit 6 carries Relative, and the mode number fills the low
        /// bits. For example, NonBlocking with a Mode whose value is 2 gives 0x82.
        /// </summary>
        public byte ToByte()
        {
            byte B = 0;
            if (NonBlocking)
                B |= 0x80;
            if (Relative)
                B |= 0x40;
            // The mode value is ORed in unmasked, so it must stay within 0 to 15 for FromByte to
            // recover it, because FromByte keeps only bits 0 to 3.
            B |= (byte)Mode;

            return B;
        }

        public static FileAccessMode FromByte(byte B)
        {
            FileAccessMode accessMode = new FileAccessMode();
            if ((B & 0x80) != 0)
                accessMode.NonBlocking = true;
            if ((B & 0x40) != 0)
                accessMode.Relative = true;
            // Bits 4 and 5 are dropped here, so 0xC3 gives NonBlocking, Relative and mode value 3.
            accessMode.Mode = (T_FILE_MODE)(B & 0x0F);
            
            return accessMode;
        }
    }
    #endregion // FileAccessMode

    #region FileAttributeValue
    /// <summary>
    /// Object containing a file attribute value
    /// </summary>
    public class FileAttributeValue
    {
        public T_FILE_ATTRIBUTE_TYPE AttribType { get; set; }
        public int FileLength { get; set; }
        public bool FileIntegrity { get; set; }
        public int CRC32 { get; set; }
        public FAT32Attrib Attrib { get; set; }
        public UInt32 CDate { get; set; }
        public UInt32 MDate { get; set; }

        /// <summary>
        /// The first byte selects which single field is filled, and all other fields keep their
        /// defaults. An unrecognised type byte consumes only that byte.
        /// </summary>
        public static FileAttributeValue FromBytes(byte[] Frame, ref int From)
        {
            FileAttributeValue TheValue = new FileAttributeValue();
            TheValue.AttribType = (T_FILE_ATTRIBUTE_TYPE)Frame[From];
            From += 1;

            switch (TheValue.AttribType)
            {
                case T_FILE_ATTRIBUTE_TYPE.ATTRIB:
                    TheValue.Attrib = FAT32Attrib.FromByte(Frame[From]);
                    From += 1;
                    break;

                case T_FILE_ATTRIBUTE_TYPE.CDATE:
                    UInt32 CDate;
                    // From is passed by ref so the helper moves it past the bytes it reads,
                    // keeping the offset ready for the caller's next record.
                    ByteManipulators.FromBigEndianBytesUINT32(Frame, ref From, out CDate);
                    TheValue.CDate = CDate;
                    break;

                case T_FILE_ATTRIBUTE_TYPE.CRC32:
                    int CRC32;
                    ByteManipulators.FromBigEndianBytesINT32(Frame, ref From, out CRC32);
                    TheValue.CRC32 = CRC32;
                    break;

                case T_FILE_ATTRIBUTE_TYPE.FILE_LENGTH:
                    int FileLength;
                    ByteManipulators.FromBigEndianBytesINT32(Frame, ref From, out FileLength);
                    TheValue.FileLength = FileLength;
                    break;

                case T_FILE_ATTRIBUTE_TYPE.INTEGRITY:
                    // Only the exact byte value 1 counts as true, so 0x02 reads as false.
                    TheValue.FileIntegrity = (Frame[From] == 1);
                    From += 1;
                    break;

                case T_FILE_ATTRIBUTE_TYPE.MDATE:
                    UInt32 MDate;
                    ByteManipulators.FromBigEndianBytesUINT32(Frame, ref From, out MDate);
                    TheValue.MDate = MDate;
                    break;

            }
            return TheValue;
        }
    }

    #endregion //FileAttributeValue
}
