namespace Plugins.Tests;

internal static class TestData
{
    public static string NewFolder() => Directory.CreateTempSubdirectory("plugins-tests-").FullName;
}
