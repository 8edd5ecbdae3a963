/*
 * Holds the single most recent document found for a window and counts failed jump-list lookups. A
 * cached document is returned while the base class still reports it up to date, the window handle
 * is unchanged and IsMatch holds; otherwise it is dropped and the retry count is reset.
 */
using System;
using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;

namespace Plugins.CustomTitle;

public class RecentFileCache
{
    internal class CachedDocument : DocumentCache
    {
        public nint WindowHandle { get; set; }
        public CachedDocument(ApplicationInfo applicationInfo, DocumentInfo document, DocumentCacheOption cacheOption) : base(applicationInfo, document, cacheOption)
        {
            WindowHandle = applicationInfo.WindowHandle;
        }

        public bool IsStillValidFor(ApplicationInfo applicationInfo)
        {
            return IsUpToDate() &&
                   applicationInfo.WindowHandle.Equals(WindowHandle) &&
                   IsMatch(applicationInfo);
        }
    }

    private CachedDocument? cachedDocument;

    public void Cache(ApplicationInfo applicationInfo, DocumentInfo documentInfo)
    {
        cachedDocument = new CachedDocument(applicationInfo, documentInfo, DocumentCacheOption.DoNotExpire);
    }

    public DocumentInfo? GetOrClearFromCache(ApplicationInfo applicationInfo)
    {
        if (cachedDocument == null)
            return null;

        if (cachedDocument.IsStillValidFor(applicationInfo))
            return cachedDocument.Document;

        cachedDocument = null;
        _retryCount = 0;
        return null;
    }

    /// <summary>
    /// Counts failed lookups since the cache was last invalidated.
    /// </summary>
    public int _retryCount = 0;
    /// <summary>
    /// Each counted failure also clears the cached document; the eighth counted call is the first
    /// to return true (8 &gt; 7). Passing false only reads the count.
    /// </summary>
    public bool CheckJumpListFileRetryExceeded(bool incrementCounter = true)
    {
        if (incrementCounter)
        {
            cachedDocument = null;
            _retryCount++;
        }
        return _retryCount > 7;
    }
}
