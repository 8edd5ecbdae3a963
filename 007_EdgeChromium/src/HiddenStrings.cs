using System;
using System.IO;

#pragma warning disable CS8981 // the callers name these lower-case types

// Helper of the hidden string table; the table is not part of the source.
internal static class u
{
    public static Stream fu(Stream stream) => throw new NotSupportedException("The hidden string table is not part of the source.");
}
