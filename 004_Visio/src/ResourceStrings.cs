/*
 * Supplies strings by numeric id from a table read once from an embedded resource. GetString goes
 * through the StringTable singleton, which takes its resource name from DecodeString.
 */
using System.Collections.Generic;
using System.IO;
using System.Reflection;

internal sealed class ResourceStrings
{
    public static string GetString(int id)
    {
        return StringTable.Instance.Lookup(id);
    }

    public static string DecodeString(int key)
    {
        char[] chars = "*&()".ToCharArray();
        int index = chars.Length;
        while (--index >= 0)
        {
            // XORs each char with 94 and the key, so the four-char result depends only on key.
            chars[index] = (char)(chars[index] ^ 94 ^ key);
        }
        return new string(chars);
    }

    private sealed class StringTable
    {
        private static readonly StringDecoder decoder;
        public static readonly StringTable Instance;
        private Dictionary<int, string> strings;

        static StringTable()
        {
            // Assigned before Instance because the constructor calls decoder.
            decoder = new StringDecoder(DecodeString);
            Instance = new StringTable();
        }

        private StringTable()
        {
            Stream stream = v.ep(Assembly.GetExecutingAssembly().GetManifestResourceStream(decoder.Invoke(0)));
            long length = stream.Length;
            BinaryReader reader = new BinaryReader(stream);
            strings = new Dictionary<int, string>();
            while (stream.Position < length)
            {
                // The key is (offset + 67) ^ 8287, taken before each length-prefixed read, so
                // distinct offsets give distinct keys; offset 0 gives 8220.
                strings.Add(((int)stream.Position + 67) ^ 8287, reader.ReadString());
            }
        }

        public string Lookup(int id)
        {
            // An unknown id throws KeyNotFoundException.
            return strings[id];
        }
    }

    private delegate string StringDecoder(int key);
}
