/*
 * Tests the custom-title plugin parts. Jump-list lookups read "DestList" streams written into
 * compound files in a fresh per-test settings folder. The other tests cover the recent-file cache,
 * the retry counter, the rules file watcher and column trimming.
 */
using System.Text;
using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;
using OpenMcdf;
using Plugins.CustomTitle;

namespace Plugins.Tests;

public class JumpListLookupTests
{
    private readonly string lists;
    private readonly JumpListRecentFileRetriever retriever = new JumpListRecentFileRetriever();

    public JumpListLookupTests()
    {
        // On Unix, .NET takes ApplicationData from XDG_CONFIG_HOME, so setting it before reading
        // the folder gives each test instance an empty list directory.
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", TestData.NewFolder());
        // The retriever finds the lists written under this folder, so WriteList must put every
        // file here.
        lists = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), @"Microsoft\Windows\Recent\AutomaticDestinations");
        Directory.CreateDirectory(lists);
        retriever.SetIsEnabled(true);
    }

    [Fact]
    public void NewestEntryWhoseFileNameIsTheSearchTextWithOneExtensionWins()
    {
        // Only "/docs/report.docx" (2 days) and "/old/report.docx" (5 days) match. "reports" has
        // an extra letter, and "report.final" has two extensions even though it is newest. The
        // newer match, 2 days old, wins.
        WriteList("word", ("/docs/report.docx", 2), ("/old/report.docx", 5), ("/docs/reports.docx", 1), ("/docs/report.final.docx", 0));

        Assert.Equal(("/docs/report.docx", true), retriever.GetRecentFilePathDocument("report", 1));
        // With no match the path is null, but the flag is still true.
        Assert.Equal((null, true), retriever.GetRecentFilePathDocument("summary", 1));
    }

    [Fact]
    public void SecondCallForTheSameProcessSearchesItsRememberedListFirst()
    {
        WriteList("a", ("/a/report.docx", 3));
        WriteList("b", ("/b/report.docx", 2));
        // Both lists match, and b's entry (2 days) is newer than a's (3 days), so b wins and is
        // remembered for process 7.
        Assert.Equal("/b/report.docx", retriever.GetRecentFilePathDocument("report", 7).FilePath);

        WriteList("c", ("/c/report.docx", 1));

        // c holds a newer match (1 day), but process 7 finds one in its remembered list b first.
        // Process 8 has no remembered list, so it picks c.
        Assert.Equal("/b/report.docx", retriever.GetRecentFilePathDocument("report", 7).FilePath);
        Assert.Equal("/c/report.docx", retriever.GetRecentFilePathDocument("report", 8).FilePath);

        // b is rewritten with a write time a minute ahead, and process 7 now gets its new entry.
        File.SetLastWriteTime(WriteList("b", ("/b/new/report.docx", 0)), DateTime.Now.AddMinutes(1));
        Assert.Equal("/b/new/report.docx", retriever.GetRecentFilePathDocument("report", 7).FilePath);
    }

    [Fact]
    public void ListWrittenMoreThanSevenDaysAgoIsNotSearched()
    {
        string file = WriteList("old", ("/docs/report.docx", 9));
        // Eight days back is past the seven-day limit, so even a matching entry is not returned.
        File.SetLastWriteTime(file, DateTime.Today.AddDays(-8));

        Assert.Equal((null, true), retriever.GetRecentFilePathDocument("report", 1));
    }

    /// <summary>A list in the format the JumpList replacement reads (version 4).</summary>
    private string WriteList(string appId, params (string Path, int DaysAgo)[] entries)
    {
        using var content = new MemoryStream();
        using var writer = new BinaryWriter(content);
        // The header is the version, the entry count, then 24 zero bytes.
        writer.Write(4);
        writer.Write(entries.Length);
        writer.Write(new byte[24]);
        foreach (var (path, daysAgo) in entries)
        {
            // Each entry is 130 bytes of fields, left zero except for the timestamp and the path
            // length, then the UTF-16 path, then a four-byte zero.
            var fields = new byte[130];
            // DaysAgo becomes a FILETIME; for example, 2 gives now minus two days, at offset 100.
            BitConverter.TryWriteBytes(fields.AsSpan(100), DateTime.Now.AddDays(-daysAgo).ToFileTime());
            // The length is counted in UTF-16 characters, not bytes.
            BitConverter.TryWriteBytes(fields.AsSpan(128), (ushort)path.Length);
            writer.Write(fields);
            writer.Write(Encoding.Unicode.GetBytes(path));
            writer.Write(0);
        }

        string file = Path.Combine(lists, appId + ".automaticDestinations-ms");
        // The bytes go into a stream named "DestList" inside a compound file called
        // appId.automaticDestinations-ms.
        using (RootStorage storage = RootStorage.Create(file))
        using (CfbStream stream = storage.CreateStream("DestList"))
            stream.Write(content.ToArray());
        return file;
    }
}

public class CustomTitleTests
{
    [Fact]
    public void RecentFileCacheKeepsTheDocumentForItsWindowOnly()
    {
        var cache = new RecentFileCache();
        var window = new ApplicationInfo { ProcessName = "word", WindowTitle = "report", WindowHandle = 1 };
        var document = new DocumentInfo { DocumentName = "report.docx" };
        cache.Cache(window, document);

        // The document comes back for the window it was cached with.
        Assert.Same(document, cache.GetOrClearFromCache(window));
        // A different handle gets null and clears the entry, so the third call with the original
        // window also gets null.
        Assert.Null(cache.GetOrClearFromCache(new ApplicationInfo { ProcessName = "word", WindowTitle = "report", WindowHandle = 2 }));
        Assert.Null(cache.GetOrClearFromCache(window));
    }

    [Fact]
    public void RetryLimitIsPassedOnlyAfterEightCountedRetries()
    {
        var cache = new RecentFileCache();
        // Seven counted retries stay under the limit, and an uncounted call (false) reports false
        // as well.
        for (int retry = 1; retry <= 7; retry++)
            Assert.False(cache.CheckJumpListFileRetryExceeded(true));
        Assert.False(cache.CheckJumpListFileRetryExceeded(false));

        // The eighth counted call passes the limit.
        Assert.True(cache.CheckJumpListFileRetryExceeded(true));
    }

    [Fact]
    public void FileWatcherRaisesChangedForTheWatchedFileOnly()
    {
        string folder = Directory.CreateDirectory(Path.Combine(TestData.NewFolder(), "rules")).FullName;
        string rules = Path.Combine(folder, "rules.txt");
        var watcher = new CustomTitleFileWatcher(rules);
        using var changed = new ManualResetEventSlim();
        watcher.Start();
        watcher.Changed += (sender, args) => changed.Set();

        File.WriteAllText(Path.Combine(folder, "other.txt"), "x");
        // A write to another file in the same folder raises nothing within 500 ms.
        Assert.False(changed.Wait(500));
        File.WriteAllText(rules, "notepad\t(.*)");
        Assert.True(changed.Wait(5000));
        watcher.Stop();
    }

    [Theory]
    [InlineData(new[] { "notepad", "x" }, 4, null)]
    [InlineData(new[] { "notepad", "x", "", "", "  " }, 4, null)]
    [InlineData(new[] { "notepad", "x", "", "", " (.*) " }, 4, "(.*)")]
    public void TrimmedPartIsNullForAnAbsentOrBlankColumn(string[] columns, int index, string? expected)
    {
        // An index past the array's end or a blank column gives null. Otherwise the column is
        // trimmed, so " (.*) " becomes "(.*)".
        Assert.Equal(expected, CustomTitleRetreiver.GetTrimmedPart(columns, index));
    }
}
