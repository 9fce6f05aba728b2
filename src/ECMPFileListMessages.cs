using System;
using System.Collections.Generic;

namespace FenveZa.CommsServer
{
    /// <summary>
    /// File list request: asks for up to Count entries of the directory open on FileHandle.
    /// </summary>
    internal class ECMPFileListMessageRequest : ECMPMessageRequestBase//   REQ_FILE_LIST_MESSAGE_ID
    {
        public int FileHandle { get; set; }

        public int Count { get; set; }

        public ECMPFileListMessageRequest(int fileHandle, int count)
        {
            FileHandle = fileHandle;
            Count = count;
        }

        /// <summary>
        /// Layout: 16-bit handle, then the entry count byte, 3 bytes in all.
        /// </summary>
        internal override byte[] ToBytes()
        {
            byte[] bytes = new byte[3];
            int bytes_written = 0;
            ByteManipulators.ToBigEndianBytesUINT16(bytes, ref bytes_written, (UInt16)FileHandle);
            bytes[bytes_written] = (byte)Count;
            return bytes;
        }

        public override T_MESSAGE_ID MessageID()
        {
            return T_MESSAGE_ID.REQ_FILE_LIST_MESSAGE_ID;
        }
    }

    /// <summary>
    /// File list response
    /// </summary>
    internal class ECMPFileListMessageResponse : ECMPMessageResponseBase//   RSP_FILE_LIST_MESSAGE_ID
    {
        public T_FILE_STATUS Status { get; set; }

        public uint Hash { get; set; }

        public List<DirectoryEntry> DirectoryEntries { get; set; }

        public bool OK
        {
            get
            {
                return Status == T_FILE_STATUS.OK || Status == T_FILE_STATUS.OK_EOF || Status == T_FILE_STATUS.OK_MORE_DATA;
            }
        }

        public ECMPFileListMessageResponse()
        {
            Status = T_FILE_STATUS.FAIL_BLOCKED;
            Hash = 0;
            DirectoryEntries = new List<DirectoryEntry>();
        }

        /// <summary>
        /// Layout: signed status byte; when the status is OK, a 32-bit directory hash, an entry
        /// count byte, then for each entry a type byte and a name string. An entry that runs past
        /// Length sets FAIL_CRC and ends the parse, as a short file read does.
        /// </summary>
        public static ECMPFileListMessageResponse CreateFrom(byte[] Frame, int From, int Length)
        {
            ECMPFileListMessageResponse TheResponse = new ECMPFileListMessageResponse();
            int end = Math.Min(From + Length, Frame.Length);

            TheResponse.Status = (T_FILE_STATUS)(sbyte)Frame[From];
            From++;

            if (!TheResponse.OK)
            {
                return TheResponse;
            }

            if (From + 5 > end)
            {
                TheResponse.Status = T_FILE_STATUS.FAIL_CRC;
                return TheResponse;
            }

            uint Hash;
            ByteManipulators.FromBigEndianBytesUINT32(Frame, ref From, out Hash);
            TheResponse.Hash = Hash;
            int num_entries = Frame[From];
            From++;

            for (int i = 0; i < num_entries; i++)
            {
                // Type byte and 16-bit name length, then the name itself.
                if (From + 3 > end || From + 3 + (Frame[From + 1] << 8) + Frame[From + 2] > end)
                {
                    TheResponse.Status = T_FILE_STATUS.FAIL_CRC;
                    break;
                }

                DirectoryEntry Entry = new DirectoryEntry();
                Entry.Type = (DirectoryEntryType)Frame[From];
                From++;
                string Filename;
                ByteManipulators.FromBigEndianBytesSTRING(Frame, ref From, out Filename);
                Entry.Filename = Filename;
                TheResponse.DirectoryEntries.Add(Entry);
            }

            return TheResponse;
        }
    }
}
