// Stand-in for a drive at the far end of the outside COM comms engine: the simulated drive's file
// system and its tunnel. A store of folders and files (with a write-only flag), open handles, and
// the file messages FileOpen 0x20, FileRead 0x21, FileWrite 0x22, FileClose 0x23, FileInfo 0x24,
// FileDelete 0x25, FileList 0x28, plus TunnelFrame 0x73. Every reply is computed from the request
// and this state; statuses are the library's T_FILE_STATUS values.
using System;
using System.Collections.Generic;
using System.Linq;

namespace CTCOMMSSERVERLib
{
    public partial class SimulatedDrive
    {
        // T_FILE_STATUS values.
        private const sbyte FileOk = 1, FileOkMoreData = 2, FileOkEof = 3, FileInvalidHandle = -1,
            FileNotFound = -5, FileWriteOnly = -7, FileNotCreated = -8, FileWrongMode = -10,
            FileCrc = -13, FileLength = -14, FileInvalidRequest = -17;
        // T_FILE_MODE values (low bits of the open mode byte).
        private const int ModeInfo = 0, ModeRead = 1, ModeCreate = 2, ModeCreateDirectory = 4;
        private const int AttributeFileLength = 0;
        // Tunnel control flags.
        private const int TunnelStart = 0x01, TunnelEnd = 0x02, TunnelError = 0x80;

        private sealed class StoredFile
        {
            public byte[] Data;
            public bool WriteOnly;
        }

        private sealed class OpenFile
        {
            public int Mode;
            public string Path;
            public byte[] Data;                                 // read: the bytes as opened
            public int Position;                                // read: bytes sent; list: entries sent
            public List<byte> Written;                          // create: the bytes received
        }

        private readonly Dictionary<string, StoredFile> files = new Dictionary<string, StoredFile>();
        private readonly HashSet<string> folders = new HashSet<string> { "" };
        private readonly Dictionary<int, OpenFile> handles = new Dictionary<int, OpenFile>();
        private int lastHandle;
        private List<byte> tunnelIn;                            // tunnelled data since the start flag
        private byte[] tunnelOut;                               // the answer still being sent
        private int tunnelOutAt;

        /// <summary>Stores a file (its folders are made as needed); it keeps its write-only flag.</summary>
        public SimulatedDrive PutFile(string path, byte[] data)
        {
            lock (sync)
            {
                string name = Normalise(path);
                for (string folder = Parent(name); folder != ""; folder = Parent(folder))
                    folders.Add(folder);
                StoredFile file;
                if (!files.TryGetValue(name, out file))
                    files[name] = file = new StoredFile();
                file.Data = (byte[])data.Clone();
            }
            return this;
        }

        /// <summary>A copy of a stored file's bytes, or null when there is no such file.</summary>
        public byte[] GetFile(string path)
        {
            lock (sync)
            {
                StoredFile file;
                return files.TryGetValue(Normalise(path), out file) ? (byte[])file.Data.Clone() : null;
            }
        }

        /// <summary>Marks a stored file write-only: it can't be opened for reading.</summary>
        public SimulatedDrive SetWriteOnly(string path, bool writeOnly = true)
        {
            lock (sync)
                files[Normalise(path)].WriteOnly = writeOnly;
            return this;
        }

        // FileOpen: [mode][0][name] -> [status][handle u16].
        private void FileOpen(Request request, Reply reply)
        {
            int mode = request.U8() & 0x0F;
            request.U8();
            string path = Normalise(request.Text());
            StoredFile file;
            files.TryGetValue(path, out file);
            bool isFolder = folders.Contains(path), parentExists = folders.Contains(Parent(path));
            sbyte status = FileOk;
            var open = new OpenFile { Mode = mode, Path = path };
            if (mode == ModeInfo)
                status = file != null || isFolder ? FileOk : FileNotFound;
            else if (mode == ModeRead)
            {
                status = file == null ? FileNotFound : file.WriteOnly ? FileWriteOnly : FileOk;
                open.Data = file?.Data;
            }
            else if (mode == ModeCreate)
            {
                status = isFolder || !parentExists ? FileNotCreated : FileOk;
                open.Written = new List<byte>();
            }
            else if (mode == ModeCreateDirectory)
            {
                status = file != null || !parentExists ? FileNotCreated : FileOk;
                if (status == FileOk)
                    folders.Add(path);
            }
            else
                status = FileWrongMode;
            int handle = 0;
            if (status == FileOk)
            {
                do
                    handle = lastHandle = lastHandle % 0xFFFF + 1;
                while (handles.ContainsKey(handle));
                handles[handle] = open;
            }
            reply.S8(status).U16(handle);
        }

        // FileRead: [handle][wanted u16] -> [status][count u16][data]; 2 while more follows, 3 at the end.
        private void FileRead(Request request, Reply reply)
        {
            OpenFile open = Handle(request.U16());
            int wanted = request.U16();
            if (open == null || open.Mode != ModeRead)
            {
                reply.S8(open == null ? FileInvalidHandle : FileWrongMode).U16(0);
                return;
            }
            int count = Math.Min(wanted, open.Data.Length - open.Position);
            byte[] block = open.Data.Skip(open.Position).Take(count).ToArray();
            open.Position += count;
            reply.S8(open.Position < open.Data.Length ? FileOkMoreData : FileOkEof).U16(count).Bytes(block);
        }

        // FileWrite: [handle][count u16][data] -> [status].
        private void FileWrite(Request request, Reply reply)
        {
            OpenFile open = Handle(request.U16());
            byte[] data = request.Bytes(request.U16());
            if (open == null || open.Mode != ModeCreate)
            {
                reply.S8(open == null ? FileInvalidHandle : FileWrongMode);
                return;
            }
            open.Written.AddRange(data);
            reply.S8(FileOk);
        }

        // FileClose: [handle][length u32][crc u32] -> [status]. The length and CRC must match the
        // bytes read or written on the handle; a written file is stored only then.
        private void FileClose(Request request, Reply reply)
        {
            int handle = request.U16();
            long length = request.U32();
            uint crc = request.U32();
            OpenFile open = Handle(handle);
            if (open == null)
            {
                reply.S8(FileInvalidHandle);
                return;
            }
            handles.Remove(handle);
            byte[] moved = open.Mode == ModeRead ? open.Data.Take(open.Position).ToArray()
                         : open.Mode == ModeCreate ? open.Written.ToArray() : new byte[0];
            sbyte status = length != moved.Length ? FileLength : crc != Crc32(moved) ? FileCrc : FileOk;
            if (status == FileOk && open.Mode == ModeCreate)
            {
                StoredFile file;
                if (!files.TryGetValue(open.Path, out file))
                    files[open.Path] = file = new StoredFile();
                file.Data = moved;
            }
            reply.S8(status);
        }

        // FileInfo: [handle][n] n x [attribute] -> [status][m] m x ([attribute][value]); only the file length is known.
        private void FileInfo(Request request, Reply reply)
        {
            OpenFile open = Handle(request.U16());
            var asked = new List<int>();
            for (int n = request.U8(); n > 0; n--)
                asked.Add(request.U8());
            StoredFile file;
            if (open == null || !files.TryGetValue(open.Path, out file))
            {
                reply.S8(open == null ? FileInvalidHandle : FileInvalidRequest).U8(0);
                return;
            }
            List<int> known = asked.Where(a => a == AttributeFileLength).ToList();
            reply.S8(FileOk).U8(known.Count);
            known.ForEach(a => reply.U8(a).I32((open.Data ?? file.Data).Length));
        }

        // FileDelete: [handle] -> [status]; the handle is freed.
        private void FileDelete(Request request, Reply reply)
        {
            int handle = request.U16();
            OpenFile open = Handle(handle);
            if (open == null)
            {
                reply.S8(FileInvalidHandle);
                return;
            }
            handles.Remove(handle);
            reply.S8(files.Remove(open.Path) ? FileOk : FileNotFound);
        }

        // FileList: [handle][max u8] -> [status]([hash u32][n] n x ([type][name]) when OK); 2 while
        // more entries follow. The hash is a CRC of the folder's entries and their files' bytes.
        private void FileList(Request request, Reply reply)
        {
            OpenFile open = Handle(request.U16());
            int most = request.U8();
            if (open == null || open.Mode != ModeInfo || !folders.Contains(open.Path))
            {
                reply.S8(open == null ? FileInvalidHandle : open.Mode != ModeInfo ? FileWrongMode : FileInvalidRequest);
                return;
            }
            var entries = folders.Where(f => f != "" && Parent(f) == open.Path).Select(f => new { Type = 1, Name = Leaf(f) })
                .Concat(files.Keys.Where(f => Parent(f) == open.Path).Select(f => new { Type = 0, Name = Leaf(f) }))
                .OrderBy(e => e.Name, StringComparer.Ordinal).ToList();
            var hashed = new Reply();
            foreach (var entry in entries)
            {
                hashed.U8(entry.Type).Text(entry.Name);
                if (entry.Type == 0)
                    hashed.U32(Crc32(files[Join(open.Path, entry.Name)].Data));
            }
            var items = new Reply();
            int n = 0;
            for (; n < most && open.Position + n < entries.Count; n++)
            {
                var entry = entries[open.Position + n];
                var item = new Reply().U8(entry.Type).Text(entry.Name);
                if (n > 0 && 7 + 6 + items.Count + item.Count > BufferSizeBytes)      // header, status, hash, count
                    break;
                items.Bytes(item.ToArray());
            }
            open.Position += n;
            reply.S8(open.Position < entries.Count ? FileOkMoreData : FileOk).U32(Crc32(hashed.ToArray()))
                 .U8(n).Bytes(items.ToArray());
        }

        // TunnelFrame: [flags][len u16][data] -> [flags][len u16][data]. Data from the start flag to
        // the end flag is gathered and then echoed back, in replies that fit the buffer, the last
        // one with the end flag; frames after the end flag pull the rest.
        private void TunnelFrame(Request request, Reply reply)
        {
            int flags = request.U8();
            byte[] data = request.Bytes(request.U16());
            if ((flags & TunnelStart) != 0)
            {
                tunnelIn = new List<byte>();
                tunnelOut = null;
            }
            if (tunnelIn != null)
            {
                tunnelIn.AddRange(data);
                if ((flags & TunnelEnd) == 0)
                {
                    reply.U8(0).U16(0);
                    return;
                }
                tunnelOut = tunnelIn.ToArray();
                tunnelOutAt = 0;
                tunnelIn = null;
            }
            else if (tunnelOut == null)
            {
                reply.U8(TunnelError).U16(0);
                return;
            }
            int count = Math.Min(BufferSizeBytes - 10, tunnelOut.Length - tunnelOutAt);
            int startFlag = tunnelOutAt == 0 ? TunnelStart : 0;
            byte[] part = tunnelOut.Skip(tunnelOutAt).Take(count).ToArray();
            tunnelOutAt += count;
            bool last = tunnelOutAt == tunnelOut.Length;
            if (last)
                tunnelOut = null;
            reply.U8(startFlag | (last ? TunnelEnd : 0)).U16(count).Bytes(part);
        }

        private OpenFile Handle(int handle)
        {
            OpenFile open;
            return handles.TryGetValue(handle, out open) ? open : null;
        }

        /// <summary>A path as the store keys it: '/' separators, no leading, trailing or empty parts; "" is the root.</summary>
        private static string Normalise(string path)
        {
            return string.Join("/", (path ?? "").Replace('\\', '/').Split('/').Where(p => p != "" && p != "."));
        }

        private static string Parent(string path)
        {
            int slash = path.LastIndexOf('/');
            return slash < 0 ? "" : path.Substring(0, slash);
        }

        private static string Leaf(string path) { return path.Substring(path.LastIndexOf('/') + 1); }

        private static string Join(string folder, string name) { return folder == "" ? name : folder + "/" + name; }

        /// <summary>CRC-32: reflected, polynomial 0xEDB88320, initial value and final XOR 0xFFFFFFFF.</summary>
        private static uint Crc32(byte[] data)
        {
            uint crc = 0xFFFFFFFF;
            foreach (byte b in data)
            {
                crc ^= b;
                for (int bit = 0; bit < 8; bit++)
                    crc = (crc & 1) != 0 ? (crc >> 1) ^ 0xEDB88320 : crc >> 1;
            }
            return ~crc;
        }
    }
}
