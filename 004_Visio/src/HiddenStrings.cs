using System;
using System.IO;

#pragma warning disable CS8981 // the callers name these lower-case types

// Helpers of the hidden string table; the table is not part of the source.
internal static class v
{
    public static Stream ep(Stream stream) => throw new NotSupportedException("The hidden string table is not part of the source.");
}

internal static class e
{
    public static int at(int value) => throw new NotSupportedException("The hidden string table is not part of the source.");
}
