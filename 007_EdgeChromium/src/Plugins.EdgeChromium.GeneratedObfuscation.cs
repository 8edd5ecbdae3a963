using System.Collections.Generic;
using System.IO;
using System.Reflection;

internal sealed class StringTable
{
    public static string GetString(int id)
    {
        return StringTableLoader.Instance.Lookup(id);
    }

    public static string DecodeString(int key)
    {
        char[] chars = "øýùÚç".ToCharArray();
        int index = chars.Length;
        while (--index >= 0)
        {
            chars[index] = (char)(chars[index] ^ 149 ^ key);
        }

        return new string(chars);
    }

    private sealed class StringTableLoader
    {
        private static readonly StringDecoder decoder = new StringDecoder(DecodeString);
        public static readonly StringTableLoader Instance = new StringTableLoader();

        private readonly Dictionary<int, string> strings;

        private StringTableLoader()
        {
            Stream stream = u.fu(Assembly.GetExecutingAssembly().GetManifestResourceStream(decoder(0)));
            long length = stream.Length;
            BinaryReader reader = new BinaryReader(stream);
            strings = new Dictionary<int, string>();
            while (stream.Position < length)
            {
                strings.Add(((int)stream.Position + 17) ^ 23130, reader.ReadString());
            }
        }

        public string Lookup(int id)
        {
            return strings[id];
        }
    }

    private delegate string StringDecoder(int key);
}
