// Host stand-in: settings, logging, helpers and plug-in hosting types.
using System.Globalization;
using System.IO;
using System.Text.Json;
using Finkit.ManicTime.Shared.AppSettings;

namespace Finkit.ManicTime.Shared
{
    /// <summary>
    /// Keeps at most maxItems entries, each for a fixed time after it was written; the entry read
    /// or written longest ago goes first when the cache is full.
    /// </summary>
    public class LruCache<TKey, TValue>
    {
        private readonly int maxItems;
        private readonly TimeSpan absoluteExpirationRelativeToNow;
        private readonly Dictionary<TKey, (TValue Value, DateTime ExpiresUtc, long LastUse)> items = new();
        private long useCount;

        public LruCache(int maxItems, TimeSpan absoluteExpirationRelativeToNow)
        {
            this.maxItems = maxItems;
            this.absoluteExpirationRelativeToNow = absoluteExpirationRelativeToNow;
        }

        public TValue GetValueOrDefault(TKey key)
        {
            if (!items.TryGetValue(key, out var item))
                return default;
            if (item.ExpiresUtc <= DateTime.UtcNow)
            {
                items.Remove(key);
                return default;
            }
            items[key] = (item.Value, item.ExpiresUtc, ++useCount);
            return item.Value;
        }

        public void Set(TKey key, TValue value)
        {
            if (!items.ContainsKey(key) && items.Count >= maxItems)
                items.Remove(items.MinBy(pair => pair.Value.LastUse).Key);
            items[key] = (value, DateTime.UtcNow + absoluteExpirationRelativeToNow, ++useCount);
        }
    }
}

namespace Finkit.ManicTime.Shared.AppSettings
{
    public interface IGlobalAppSettingsSnapshot
    {
        T Get<T>(string key);

        string DataDir();
    }

    /// <summary>
    /// The settings the host starts with: a data folder and the values of its settings file.
    /// They do not change while the stand-in runs, so each snapshot is the settings themselves.
    /// </summary>
    public class GlobalAppSettings : IGlobalAppSettingsSnapshot
    {
        private readonly string dataDir;
        private readonly IReadOnlyDictionary<string, JsonElement> values;

        public GlobalAppSettings(string dataDir, IReadOnlyDictionary<string, JsonElement> values)
        {
            this.dataDir = dataDir;
            this.values = values;
        }

        public IGlobalAppSettingsSnapshot GetSnapshot() => this;

        public IDisposable SafeSubscribe(Action<IGlobalAppSettingsSnapshot> onChanged) => new NoChanges();

        public T Get<T>(string key) => values.TryGetValue(key, out JsonElement value) ? value.Deserialize<T>() : default;

        public string DataDir() => dataDir;

        private sealed class NoChanges : IDisposable
        {
            public void Dispose()
            {
            }
        }
    }

    public static class AppJumpListSettingsKeys
    {
        public const string JumpListEnabledKey = "JumpListEnabled";
    }

    public static class AppCustomTiltePathConstanst
    {
        public const string RulesFileName = "CustomTitleRules.txt";
    }
}

namespace Finkit.ManicTime.Shared.DayStartShifting
{
    /// <summary>
    /// Day ids count days (DateOnly.DayNumber); a day starts the configured shift after midnight.
    /// </summary>
    public static class DayStartShiftAppSettingsExtensions
    {
        public const string DayStartShiftKey = "DayStartShift";

        public static TimeSpan GetDayStartShift(this IGlobalAppSettingsSnapshot settings) =>
            settings.Get<TimeSpan?>(DayStartShiftKey) ?? TimeSpan.Zero;

        /// <summary>The start of the day that holds the time.</summary>
        public static DateTime AsStartDate(this DateTime time, TimeSpan dayStartShift) =>
            (time - dayStartShift).Date + dayStartShift;

        /// <summary>The time with the shift taken off, as midnight-based days count it.</summary>
        public static DateTime GetShiftedTime(this DateTime time, TimeSpan dayStartShift) => time - dayStartShift;

        public static DateTime AsStartDateTime(this int dayId, TimeSpan dayStartShift) =>
            DateOnly.FromDayNumber(dayId).ToDateTime(TimeOnly.MinValue) + dayStartShift;

        public static DateTime AsEndDateTime(this int dayId, TimeSpan dayStartShift) => AsStartDateTime(dayId + 1, dayStartShift);
    }
}

namespace Finkit.ManicTime.Shared.Logging
{
    public static class ApplicationLog
    {
        public static void WriteError(Exception exception) => Console.Error.WriteLine($"error: {exception}");

        public static void WriteInfo(string format, params object[] args) => Console.Error.WriteLine("info: " + string.Format(format, args));
    }
}

namespace Finkit.ManicTime.Shared.Helpers
{
    public static class ThreadHelper
    {
        public static void QueueUserWorkItem(Action work) => ThreadPool.QueueUserWorkItem(_ => work());
    }

    public static class IOHelper
    {
        private const int Attempts = 3;

        /// <summary>Runs the action again after a short wait while it fails with an IO error.</summary>
        public static void PerformIOActionWithRetry(Action action)
        {
            for (int attempt = 1; ; attempt++)
            {
                try
                {
                    action();
                    return;
                }
                catch (IOException) when (attempt < Attempts)
                {
                    Thread.Sleep(100);
                }
            }
        }
    }

    public static class EnumerableHelper
    {
        public static bool IsNullOrEmpty<T>(this IEnumerable<T> items) => items == null || !items.Any();

        public static void Each<T>(this IEnumerable<T> items, Action<T> action)
        {
            foreach (T item in items)
                action(item);
        }
    }

    /// <summary>Colours as ints: 0xRRGGBB, or 0xAARRGGBB where the name says Argb.</summary>
    public static class ColorHelper
    {
        public static int RgbValuesToColor(int red, int green, int blue) => red << 16 | green << 8 | blue;

        /// <summary>From "#RRGGBB".</summary>
        public static int ToRgb(string color) => int.Parse(color.TrimStart('#'), NumberStyles.HexNumber) & 0xFFFFFF;

        public static int ToArgb(string color) => unchecked((int)0xFF000000) | ToRgb(color);
    }

    public static class RandomColorGenerator
    {
        /// <summary>A colour picked at random from a generator seeded by the text, so the same text keeps its colour.</summary>
        public static int GetRandomColor(string seed)
        {
            var random = new Random(seed.Aggregate(17, (hash, c) => unchecked(hash * 31 + c)));
            return ColorHelper.RgbValuesToColor(random.Next(256), random.Next(256), random.Next(256));
        }
    }

    public static class SharedDateTimeHelper
    {
        public static string FormatIso8601(DateTimeOffset time) => time.ToString("o", CultureInfo.InvariantCulture);
    }
}

namespace Finkit.ManicTime.Shared.TimeProviders
{
    public class Clock
    {
        public static Clock System { get; } = new Clock();

        public DateTime DateTimeToday() => DateTime.Today;
    }

    public static class ClockTimeExtensions
    {
        public static DateTime ToClockLocalTime(this DateTime time) => time.ToLocalTime();
    }
}

namespace Finkit.ManicTime.Shared.Reporting.ActivityReport
{
    public static class ActivityReportActivityDisplayExtensions
    {
        public static string GetPluginDetailsDescription(this string displayName, string description) => Describe(displayName, description);

        public static string GetPluginTooltipDescription(this string displayName, string description) => Describe(displayName, description);

        private static string Describe(string displayName, string description) =>
            string.IsNullOrEmpty(description) ? displayName : displayName + Environment.NewLine + description;
    }
}

namespace Finkit.ManicTime.Shared.Plugins
{
    [AttributeUsage(AttributeTargets.Class)]
    public class PluginAttribute : Attribute
    {
    }
}

namespace Finkit.ManicTime.Shared.Plugins.ServiceProviders.Manager
{
    public class PluginContext
    {
        /// <summary>The plug-in's name.</summary>
        public string Spec { get; init; }

        public string AssemblyDir { get; init; }

        /// <summary>A writable folder of the plug-in's own.</summary>
        public string ContentDir { get; init; }
    }
}

namespace Finkit.ManicTime.Common
{
    public static class DateTimeHelper
    {
        /// <summary>The stand-in's clock times carry no day-start shift, so they stay as they are.</summary>
        public static DateTime FromUnshiftedDateTime(DateTime time) => time;
    }
}
