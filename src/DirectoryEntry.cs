/*
 * Value pair holding one directory item's name and entry type.
 */
namespace FenveZa.CommsServer
{
    public struct DirectoryEntry
    {
        public DirectoryEntryType Type { get; set; }
        public string Filename { get; set; }
    }
}
