/*
 * Finds a recently used file by name in the Windows jump lists stored as automatic-destination
 * files under the user's application data folder. Parsed lists are kept in a dictionary with the
 * write time they were loaded at; they are reparsed only when the file on disk is newer and
 * evicted once older than the age cut-off. An LRU map from process id to list key lets a later
 * lookup for the same process refresh and search that one list before falling back to scanning the
 * whole folder. Code-page encodings are registered when the retriever is enabled.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Collections.Concurrent;
using System.IO;
using Finkit.ManicTime.Shared;
using Finkit.ManicTime.Shared.Logging;
using Finkit.ManicTime.Shared.TimeProviders;
using JumpList;
using JumpList.Automatic;

namespace Plugins.CustomTitle;

public class JumpListRecentFileRetriever
{
    private const string AutomaticDestinationsFolder = @"Microsoft\Windows\Recent\AutomaticDestinations";
    private const string AutomaticDestinationsPattern = "*.automaticDestinations-ms";
    private const string ExtensionPrefix = ".";
    private const char ExtensionSeparator = '.';

    /// <summary>
    /// Cut-off for both scanning and eviction: a list last written before today's date minus seven
    /// days is neither loaded from a folder scan nor kept.
    /// </summary>
    private readonly TimeSpan _maxListAge = TimeSpan.FromDays(7);
    private readonly TimeSpan _cacheFlush = TimeSpan.FromHours(7);
    private readonly string[] _excludedAppIds = ["TeraCopy", "AnyDesk"];

    private readonly Dictionary<string, AutomaticDestinationWithTimestamp> _automaticDestinations = new Dictionary<string, AutomaticDestinationWithTimestamp>();
    /// <summary>
    /// Remembers which list last matched for each process, holding at most five processes for up to
    /// an hour each.
    /// </summary>
    private readonly LruCache<int, string> _applicationIdCache = new LruCache<int, string>(maxItems: 5, absoluteExpirationRelativeToNow: TimeSpan.FromHours(1));
    private readonly object _lockCodepages = new object();
    private bool _codePagesRegistered = false;

    public bool IsEnabled { get; private set; } = false;

    /// <summary>
    /// Enabling also registers code pages once; disabling leaves them registered.
    /// </summary>
    public void SetIsEnabled(bool enabled)
    {
        IsEnabled = enabled;
        if(enabled)
            RegisterCodePages();
    }

    /// <summary>
    /// Searches the list remembered for the process first, then all of them, and remembers the
    /// list that matched. Returns the file path, or null, and whether the lists could be read.
    /// </summary>
    public (string? FilePath, bool Succeeded) GetRecentFilePathDocument(string searchText, int processId)
    {
        // Any failure, such as a missing folder or an unparsable list, is logged and reported as
        // Succeeded false, while a search that simply finds nothing still reports true.
        try
        {
            AutomaticDestinationWithTimestamp? destination = GetCachedDestination(processId);
            var result = destination != null ? FindRecentFile(destination, searchText) : FindRecentFile(searchText);
            // Only a match updates the process mapping, so a miss keeps the earlier one.
            if (result.AppId != null)
                _applicationIdCache.Set(processId, result.AppId);
            return (result.FilePath, true);
        }
        catch (Exception exception)
        {
            ApplicationLog.WriteError(exception);
            return (null, false);
        }
    }

    private (string? AppId, string? FilePath, DateTimeOffset? LastModified) FindRecentFile(string searchText)
    {
        // A full refresh scans the folder, so every recent list is current before it is searched.
        RefreshDestinations(null);
        return FindInDestinations(searchText, _automaticDestinations.Values.ToArray());
    }

    /// <summary>
    /// Searches the remembered destination first, as reloaded by the refresh; if it has no match,
    /// falls back to refreshing and searching every destination.
    /// </summary>
    private (string? AppId, string? FilePath, DateTimeOffset? LastModified) FindRecentFile(AutomaticDestinationWithTimestamp destination, string searchText)
    {
        RefreshDestinations(destination);
        // If the refresh evicted this list, the copy passed in is still searched.
        var result = FindInDestinations(searchText, _automaticDestinations.GetValueOrDefault(destination.AutomaticDestination.AppId.AppId) ?? destination);
        if (!result.IsNull())
            return result;
        return FindRecentFile(searchText);
    }

    private AutomaticDestinationWithTimestamp? GetCachedDestination(int key)
    {
        string? appId = _applicationIdCache.GetValueOrDefault(key);
        if (appId == null)
            return null;
        // Also null when the mapped list has since been evicted, which sends the caller to a full
        // search.
        return _automaticDestinations.GetValueOrDefault(appId);
    }

    private (string? AppId, string? FilePath, DateTimeOffset? LastModified) FindInDestinations(string searchText, params AutomaticDestinationWithTimestamp[] destinations)
    {
        // Entries from all given lists whose full path contains the search text are ordered newest
        // first by LastModified, and the first whose file name is the search text plus at most one
        // extension wins; entries whose projection throws are dropped.
        var match = destinations
            .SelectMany(destination => destination.AutomaticDestination.DestListEntries
                .Select(entry => new { Entry = entry, AppId = destination.AutomaticDestination.AppId.AppId }))
            .Where(item => item.Entry.Path.Contains(searchText, StringComparison.OrdinalIgnoreCase))
            .Select(item =>
            {
                try
                {
                    return new
                    {
                        FilePath = item.Entry.Path,
                        FileName = Path.GetFileName(item.Entry.Path),
                        LastModified = item.Entry.LastModified,
                        AppId = item.AppId
                    };
                }
                catch (Exception)
                {
                    return null;
                }
            })
            .Where(item => item != null)
            .OrderByDescending(item => item!.LastModified)
            .ToArray()
            .FirstOrDefault(item => IsMatchingFileName(item!.FileName, searchText));

        return (match?.AppId, match?.FilePath, match?.LastModified);
    }

    private void RefreshDestinations(AutomaticDestinationWithTimestamp? destination = null)
    {
        // With a destination, only its own source file is checked and the age and exclusion filter
        // is bypassed; otherwise the whole folder is scanned.
        FileEntry[] files = GetDestinationFiles(destination?.AutomaticDestination.SourceFile);
        foreach (var file in files)
        {
            var existing = _automaticDestinations.GetValueOrDefault(file.AppId);
            // Skips parsing when the cached list is at least as new as the file, for example when
            // an unchanged file has the same write time.
            if (existing != null && !(file.LastWriteTime > existing.Timestamp))
                continue;

            var automaticDestination = JumpList.JumpList.LoadAutoJumplist(file.FilePath);
            _automaticDestinations[file.AppId] = new AutomaticDestinationWithTimestamp(automaticDestination, file.LastWriteTime);
        }

        // Keys are collected first because the dictionary cannot be modified while it is being
        // enumerated.
        string[] expiredAppIds = _automaticDestinations.Values
            .Where(IsExpired)
            .Select(d => d.AutomaticDestination.AppId.AppId)
            .ToArray();
        foreach (var appId in expiredAppIds)
            _automaticDestinations.Remove(appId);
    }

    private FileEntry[] GetDestinationFiles(string? sourceFile)
    {
        if (sourceFile != null)
        {
            // The write time is read fresh so that RefreshDestinations can tell whether the list
            // changed since it was loaded.
            return [FileEntry.Create(sourceFile, new FileInfo(sourceFile).LastWriteTime)];
        }

        FileInfo[] files = new DirectoryInfo(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), AutomaticDestinationsFolder))
            .GetFiles(AutomaticDestinationsPattern);
        return files
            .Select(f => FileEntry.Create(f.FullName, f.LastWriteTime))
            .Where(IsRecent)
            .ToArray();
    }

    private void RegisterCodePages()
    {
        // The lock and flag make the process-wide provider registration run only once per
        // instance, even when it is enabled from several threads.
        lock (_lockCodepages)
        {
            if (_codePagesRegistered)
                return;
            Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
            _codePagesRegistered = true;
        }
    }

    /// <summary>
    /// Example: searchText "Report" accepts "Report" and "report.docx" but rejects "Report1.docx"
    /// (rest "1.docx") and "Report.v2.docx" (rest ".v2.docx" has dots at 0 and 3).
    /// </summary>
    internal static bool IsMatchingFileName(string fileName, string searchText)
    {
        if (string.IsNullOrEmpty(fileName))
            return false;

        if (!fileName.StartsWith(searchText, StringComparison.OrdinalIgnoreCase))
            return false;

        string rest = fileName.Substring(searchText.Length);
        return (rest.StartsWith(ExtensionPrefix) && rest.LastIndexOf(ExtensionSeparator) == rest.IndexOf(ExtensionSeparator))
               || rest == string.Empty;
    }

    private bool IsExpired(AutomaticDestinationWithTimestamp destination)
    {
        // A list written before the cut-off is evicted even if it matched recently, so a process
        // mapped to it falls back to a full scan.
        return destination.Timestamp < Clock.System.DateTimeToday().Subtract(_maxListAge);
    }

    private bool IsRecent(FileEntry file)
    {
        // Lists belonging to the names in _excludedAppIds are never returned from a folder scan,
        // however recent.
        if (file.LastWriteTime > Clock.System.DateTimeToday().Subtract(_maxListAge))
            return !_excludedAppIds.Contains(file.AppId);
        return false;
    }

    internal class FileEntry
    {
        public string FilePath { get; }
        public string AppId { get; }
        public DateTime LastWriteTime { get; }

        public FileEntry(string filePath, string appId, DateTime lastWriteTime)
        {
            FilePath = filePath;
            AppId = appId;
            LastWriteTime = lastWriteTime;
        }

        public static FileEntry Create(string filePath, DateTime lastWriteTime)
        {
            // The key is the file name without its extension, so "x.automaticDestinations-ms"
            // yields "x".
            string appId = Path.GetFileNameWithoutExtension(filePath);
            return new FileEntry(filePath, appId, lastWriteTime);
        }
    }
}

internal static class RecentFileMatchExtensions
{
    /// <summary>
    /// A search with no match yields all three values as null, which FindRecentFile treats as the
    /// signal to search every list.
    /// </summary>
    public static bool IsNull(this (string? AppId, string? FilePath, DateTimeOffset? LastModified) match) =>
        match.AppId == null && match.FilePath == null && match.LastModified == null;
}
