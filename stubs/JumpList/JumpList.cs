// Replacement for the JumpList / JumpList.Automatic packages, which are not served: reads an
// automatic-destinations list, a compound file whose DestList stream lists the recent files.
//
// DestList stream as read here (little-endian): a 32-byte header holding the format version
// (Int32 at 0) and the entry count (Int32 at 4); then each entry: fixed fields with the last
// modification time (FILETIME at 100), the path length in characters (UInt16 at 112 in version 1,
// at 128 in later versions), the UTF-16 path, and in later versions 4 more bytes.
using System.Text;
using JumpList.Automatic;
using OpenMcdf;

namespace JumpList
{
    public static class JumpList
    {
        private const int HeaderSize = 32;
        private const int LastModifiedOffset = 100;

        public static AutomaticDestination LoadAutoJumplist(string path)
        {
            using RootStorage storage = RootStorage.OpenRead(path);
            using var reader = new BinaryReader(storage.OpenStream("DestList"), Encoding.Unicode);
            int version = reader.ReadInt32();
            int count = reader.ReadInt32();
            reader.ReadBytes(HeaderSize - 8);

            int pathLengthOffset = version == 1 ? 112 : 128;
            var entries = new List<DestListEntry>();
            for (int i = 0; i < count; i++)
            {
                byte[] fields = reader.ReadBytes(pathLengthOffset + 2);
                long lastModified = BitConverter.ToInt64(fields, LastModifiedOffset);
                int pathLength = BitConverter.ToUInt16(fields, pathLengthOffset);
                string entryPath = Encoding.Unicode.GetString(reader.ReadBytes(pathLength * 2));
                if (version > 1)
                    reader.ReadBytes(4);
                entries.Add(new DestListEntry(entryPath, DateTimeOffset.FromFileTime(lastModified)));
            }

            // The list's file name before its extension is the application id.
            string appId = Path.GetFileName(path).Split('.')[0];
            return new AutomaticDestination(new AppIdInfo(appId), entries, path);
        }
    }
}

namespace JumpList.Automatic
{
    public class AppIdInfo(string appId)
    {
        public string AppId { get; } = appId;
    }

    public class DestListEntry(string path, DateTimeOffset lastModified)
    {
        public string Path { get; } = path;
        public DateTimeOffset LastModified { get; } = lastModified;
    }

    public class AutomaticDestination(AppIdInfo appId, List<DestListEntry> destListEntries, string sourceFile)
    {
        public AppIdInfo AppId { get; } = appId;
        public List<DestListEntry> DestListEntries { get; } = destListEntries;
        public string SourceFile { get; } = sourceFile;
    }
}
