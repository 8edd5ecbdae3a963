/*
 * Derives a document group and name for a tracked application by matching its window title against
 * tab-separated rules from a local and a common rules file. GetDocument runs under a lock and
 * first asks the recent-file cache. It then tries each rule whose process name matches, returning
 * the first that yields a non-empty group name. When the jump-list retriever is enabled, a recent
 * file path found through it can replace the document name. A file watcher on the local rules file
 * clears the loaded rules, so the next call reloads both files.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Finkit.ManicTime.Shared.Helpers;
using Finkit.ManicTime.Shared.Logging;
using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;

namespace Plugins.CustomTitle
{
    [DocumentRetreiver(DocumentCacheOption = default(DocumentCacheOption), CallOrder = 11)]
    public class CustomTitleRetreiver : IDocumentRetreiver, IDisposable
    {
        /// <summary>
        /// Directories are only combined with fixed file names; nothing here checks that they
        /// exist.
        /// </summary>
        readonly string commonRulesDir;
        readonly string localRulesDir;
        readonly JumpListRecentFileRetriever jumpListRecentFileRetriever;
        readonly RecentFileCache recentFileCache;
        /// <summary>
        /// Watches only the local rules file, so edits to the common file are picked up only when
        /// the local file also changes.
        /// </summary>
        CustomTitleFileWatcher fileWatcher;
        string localRulesFilePath;
        string commonRulesFilePath;
        RuleEntry[] rules;
        /// <summary>
        /// Guards rules and fileWatcher, which are touched by GetDocument, Dispose and the
        /// watcher's Changed event.
        /// </summary>
        readonly object syncRoot = new object();

        string CommonRulesFilePath
        {
            get
            {
                if (commonRulesFilePath == null)
                {
                    commonRulesFilePath = GetCommonRulesFilePath();
                }
                return commonRulesFilePath;
            }
        }
        string LocalRulesFilePath
        {
            get
            {
                if (localRulesFilePath == null)
                {
                    // The path must be stored before TryCreateFileWatcher runs, because that
                    // method reads this property again and would otherwise re-enter this branch.
                    localRulesFilePath = GetLocalRulesFilePath();
                    TryCreateFileWatcher();
                }
                return localRulesFilePath;
            }
        }

        RuleEntry[] Rules
        {
            // RuleEntry does not override equality, so Union keeps every entry. Local rules come
            // first and therefore win over common rules for the same process.
            get { return rules ?? (rules = LoadRules(LocalRulesFilePath).Union(LoadRules(CommonRulesFilePath)).ToArray()); }
        }

        public string GetCommonRulesFilePath()
        {
            return Path.Combine(commonRulesDir, Strings.GetString(13412));
        }

        public string GetLocalRulesFilePath()
        {
            return Path.Combine(localRulesDir, Strings.GetString(13654));
        }

        public CustomTitleRetreiver(string commonRulesDir, string localRulesDir, JumpListRecentFileRetriever jumpListRecentFileRetriever)
        {
            this.commonRulesDir = commonRulesDir;
            this.localRulesDir = localRulesDir;
            this.jumpListRecentFileRetriever = jumpListRecentFileRetriever;
            recentFileCache = new RecentFileCache();
        }

        public DocumentInfo GetDocument(ApplicationInfo application)
        {
            lock (syncRoot)
            {
                if (Rules != null)
                {
                    // A cached result skips rule matching entirely.
                    DocumentInfo result = recentFileCache.GetOrClearFromCache(application);
                    if (result != null)
                    {
                        return result;
                    }

                    // Process names are compared ignoring case, and rules are tried in file order.
                    foreach (var rule in Rules.Where(r => string.Equals(application.ProcessName, r.ProcessName, StringComparison.OrdinalIgnoreCase)))
                    {
                        string documentGroupName = "";
                        string documentName = "";

                        if (rule.GroupReplacement != null)
                        {
                            string value;
                            // When the replacement pattern does not match the title, this rule is
                            // abandoned and the next one is tried.
                            if (!TryGetValueByReplacement(application.WindowTitle, rule.GroupPattern, rule.GroupReplacement, out value))
                                continue;

                            documentGroupName = value;
                        }
                        else
                        {
                            Match groupMatch = Regex.Match(application.WindowTitle, rule.GroupPattern);
                            // Without a replacement, the group name is the first capture group
                            // that is non-empty after trimming. For example, pattern "^(.*) -
                            // App$" on "Doc - App" gives "Doc". If there is no match or no capture
                            // group, it stays empty.
                            if (groupMatch.Success && groupMatch.Groups.Count >= 2)
                            {
                                for (int i = 1; i < groupMatch.Groups.Count; i++)
                                {
                                    documentGroupName = groupMatch.Groups[i].ToString().Trim();
                                    if (!string.IsNullOrEmpty(documentGroupName))
                                        break;
                                }
                            }
                        }

                        if (rule.NamePattern != null)
                        {
                            if (rule.NameReplacement != null)
                            {
                                string value;
                                if (!TryGetValueByReplacement(application.WindowTitle, rule.NamePattern, rule.NameReplacement, out value))
                                    continue;

                                documentName = value;
                            }
                            else
                            {
                                Match groupMatch = Regex.Match(application.WindowTitle, rule.NamePattern);
                                if (groupMatch.Success && groupMatch.Groups.Count >= 2)
                                {
                                    for (int i = 1; i < groupMatch.Groups.Count; i++)
                                    {
                                        documentName = groupMatch.Groups[i].ToString().Trim();
                                        if (!string.IsNullOrEmpty(documentName))
                                            break;
                                    }
                                }
                            }
                        }
                        else
                        {
                            // With no name pattern, the document name falls back to the group
                            // name.
                            documentName = documentGroupName;
                        }

                        // An empty group name makes the loop move on, so only a rule that produces
                        // a group name can return a result.
                        if (!string.IsNullOrEmpty(documentGroupName))
                        {
                            string documentFilePath;
                            bool jumpListQuerySucceeded;

                            // The jump-list lookup uses the group name and the process id. A found
                            // file path takes precedence over the name from the rule.
                            if (jumpListRecentFileRetriever.IsEnabled)
                            {
                                (documentFilePath, jumpListQuerySucceeded) = jumpListRecentFileRetriever.GetRecentFilePathDocument(documentGroupName, application.ProcessId.Value);

                                DocumentInfo document = new DocumentInfo
                                {
                                    DocumentGroupName = documentGroupName,
                                    DocumentName = documentFilePath ?? documentName,
                                    DocumentType = Strings.GetString(13670)
                                };

                                // The result is cached only if the query succeeded and either a
                                // path was found or CheckJumpListFileRetryExceeded(true) returns
                                // true. Otherwise the next call queries the jump list again.
                                if (jumpListQuerySucceeded && (
                                    documentFilePath != null || recentFileCache.CheckJumpListFileRetryExceeded(true)))
                                {
                                    recentFileCache.Cache(application, document);
                                }

                                return document;
                            }
                            else
                            {
                                DocumentInfo document = new DocumentInfo
                                {
                                    DocumentGroupName = documentGroupName,
                                    DocumentName = documentName,
                                    DocumentType = Strings.GetString(13670)
                                };

                                // Without jump-list lookup, every matched document is cached.
                                recentFileCache.Cache(application, document);

                                return document;
                            }
                        }
                    }
                }
                return null;
            }
        }

        /// <summary>
        /// Regex.Replace returns the input unchanged when nothing matches, so counting evaluator
        /// calls is the only way to tell a match apart from an unchanged title. Each match is
        /// expanded through Match.Result, so "$1" substitutions work, while unmatched text is kept.
        /// For example, pattern "\.txt - Ed$" with replacement "" turns "a.txt - Ed" into "a".
        /// </summary>
        bool TryGetValueByReplacement(string matchedString, string regExp, string resultRegExp, out string result)
        {
            var replaceCount = 0;
            result = Regex.Replace(matchedString, regExp, m =>
            {
                replaceCount++;
                return m.Result(resultRegExp);
            });

            return replaceCount > 0;
        }

        /// <summary>
        /// Holds one parsed rules line. Patterns are .NET regular expressions, and the name and
        /// replacement fields may be null.
        /// </summary>
        class RuleEntry
        {
            public string ProcessName { get; set; }
            public string GroupPattern { get; set; }
            public string NamePattern { get; set; }
            public string GroupReplacement { get; set; }
            public string NameReplacement { get; set; }
        }

        public void Dispose()
        {
            lock (syncRoot)
            {
                // Taken under the lock so a concurrent Changed handler or GetDocument call does
                // not race with the watcher being torn down.
                StopFileWatcher();
            }
        }

        void TryCreateFileWatcher()
        {
            try
            {
                // Stops any earlier watcher first so that two watchers never both invalidate the
                // rules.
                StopFileWatcher();

                fileWatcher = new CustomTitleFileWatcher(LocalRulesFilePath);
                fileWatcher.Start();
                fileWatcher.Changed += OnFileWatcherChanged;
            }
            catch (Exception x)
            {
                // If the watcher fails, the error is logged and rules still load, but edits are
                // not noticed until restart.
                ApplicationLog.WriteError(x);
            }
        }

        void StopFileWatcher()
        {
            if (fileWatcher != null)
            {
                fileWatcher.Stop();
                // Unsubscribing keeps a stopped watcher from calling back into this instance.
                fileWatcher.Changed -= OnFileWatcherChanged;
                fileWatcher = null;
            }
        }

        void OnFileWatcherChanged(object sender, EventArgs e)
        {
            lock (syncRoot)
            {
                // Only the rule array is dropped. The next Rules access rereads both files, while
                // the file paths and the watcher are kept.
                rules = null;
            }
        }

        static RuleEntry[] LoadRules(string rulesFilePath)
        {
            try
            {
                string fileContent = "";
                // A missing file leaves the content empty, which produces an empty rule array.
                IOHelper.PerformIOActionWithRetry(() =>
                {
                    if (File.Exists(rulesFilePath))
                    {
                        fileContent = File.ReadAllText(rulesFilePath, Encoding.UTF8);
                    }
                });

                // Only lines that do not start with the configured prefix string and contain a tab
                // after their first character become rules. That tab guarantees at least two
                // columns, so val[1] exists.
                return fileContent
                    .Split(new[] {Environment.NewLine}, StringSplitOptions.RemoveEmptyEntries)
                    .Where(s =>
                        (!s.StartsWith(Strings.GetString(13463)) && s.IndexOfAny(new[] { '\t' }) > 0)
                    )
                    .Select(s =>
                    {
                        // Column 0 is the process, 1 the group pattern, 4 the name pattern, 6 the
                        // name replacement and 7 the group replacement. Columns 2, 3 and 5 are not
                        // read here.
                        var val = s.Split('\t');
                        return new RuleEntry
                        {
                            ProcessName = val[0].Trim(),
                            GroupPattern = val[1].Trim(),
                            NamePattern = GetTrimmedPart(val, 4),
                            GroupReplacement = GetTrimmedPart(val, 7),
                            NameReplacement = GetTrimmedPart(val, 6),
                        };
                    })
                    .ToArray();
            }
            catch (Exception x)
            {
                // Any read or parse error discards the whole file, not only the bad line.
                ApplicationLog.WriteError(x);
                return new RuleEntry[0];
            }
        }

        /// <summary>
        /// Returns null for a missing column or one that is blank after trimming. For example, a
        /// three-column line asked for index 4 yields null, which means that rule has no name
        /// pattern.
        /// </summary>
        internal static string GetTrimmedPart(string[] strArray, int index)
        {
            if (strArray.Length <= index)
                return null;

            var str = strArray[index]?.Trim();

            if (str == null || string.IsNullOrEmpty(str))
                return null;

            return str;
        }
    }
}
