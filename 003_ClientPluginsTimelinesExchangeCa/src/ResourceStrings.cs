using System;

// The hidden string table; the table is not part of the source.
internal static class ResourceStrings
{
    public static string GetString(int id) => throw new NotSupportedException("The hidden string table is not part of the source.");
}
