// Host stand-in: timelines, their entities, loaders and fetchers, and the registries that keep
// what the plug-ins register.
using System.Collections.Concurrent;
using System.Text.Json;
using Finkit.ManicTime.Client.Main.Views;
using Finkit.ManicTime.Client.Plugins;
using Finkit.ManicTime.Client.Views;
using Finkit.ManicTime.Client.Views.DayView;
using Finkit.ManicTime.Plugins;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Folders;
using Finkit.ManicTime.Plugins.Groups;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.ManicTimeGrammar;

namespace Finkit.ManicTime.Plugins.Timelines
{
    public class TimelineType
    {
        private readonly Func<string> getDisplayName;

        public TimelineType(string spec, string typeName, Func<string> getDisplayName)
        {
            Spec = spec;
            TypeName = typeName;
            this.getDisplayName = getDisplayName;
        }

        public string Spec { get; }
        public string TypeName { get; }
        public bool AllowMultipleInstances { get; private set; }

        public TimelineType WithAllowMultipleInstances(bool allowMultipleInstances)
        {
            AllowMultipleInstances = allowMultipleInstances;
            return this;
        }

        public string GetDefaultDisplayName() => getDisplayName();
    }

    /// <summary>
    /// A timeline with its settings in a property bag. Values read from the host's stored form
    /// are JSON until a typed getter reads them.
    /// </summary>
    public class Timeline
    {
        private readonly Func<Timeline, string> getDefaultDisplayName;
        private string displayName;

        public Timeline(TimelineType timelineType, string typeName, string genericTypeName, Func<Timeline, string> getDefaultDisplayName)
        {
            TimelineType = timelineType;
            TypeName = typeName;
            GenericTypeName = genericTypeName;
            this.getDefaultDisplayName = getDefaultDisplayName;
        }

        public TimelineType TimelineType { get; }
        public string TypeName { get; }
        public string GenericTypeName { get; }
        public string SourceTypeName { get; set; }
        public string SourceAddress { get; set; }
        public TimeSpan UpdateInterval { get; set; }
        public long Timestamp { get; set; }
        public ConcurrentDictionary<string, object> Properties { get; } = new ConcurrentDictionary<string, object>();

        public string DisplayName
        {
            get => displayName ?? getDefaultDisplayName(this);
            set => displayName = value;
        }

        protected T GetPropertyValueOrDefault<T>(string name) =>
            !Properties.TryGetValue(name, out object value) ? default
            : value is JsonElement json ? json.Deserialize<T>()
            : (T)value;
    }
}

namespace Finkit.ManicTime.Plugins.Groups
{
    public class Group
    {
        public string DisplayName { get; set; }
        public string DisplayKey { get; set; }
        public string SourceId { get; set; }
        public int Color { get; set; }
    }
}

namespace Finkit.ManicTime.Plugins.Folders
{
    public class Folder
    {
    }
}

namespace Finkit.ManicTime.Plugins.Activities
{
    public interface IActivity
    {
        DateTime StartTime { get; }
        DateTime EndTime { get; }
        ActivityMetadata Metadata { get; }
    }

    public class ActivityMetadata : Dictionary<string, string>
    {
        public string Get(string key) => this.GetValueOrDefault(key);
    }

    public class Activity : IActivity
    {
        public const string ActivityTypeIdKey = "ActivityTypeId";

        public string SourceId { get; set; }
        public string DisplayName { get; set; }
        public string DetailsDescription { get; set; }
        public string TooltipDescription { get; set; }
        public Group Group { get; set; }
        public DateTime StartTime { get; set; }
        public DateTime EndTime { get; set; }
        public bool IsActive { get; set; } = true;
        public ActivityMetadata Metadata { get; } = new ActivityMetadata();
    }

    /// <summary>An activity that belongs to one group.</summary>
    public class SingleGroupActivity : Activity
    {
    }
}

namespace Finkit.ManicTime.Plugins
{
    public interface ITimelineEntityFactory
    {
        T Create<T>(Timeline timeline) where T : new();
    }
}

namespace Finkit.ManicTime.Shared.ManicTimeGrammar
{
    public enum DefaultNodeBehavior
    {
        Default
    }

    /// <summary>Days as the stand-in counts them here: from midnight.</summary>
    public class DayStartShift
    {
        public DateTime GetShiftedDay(DateTime time) => time.Date;

        public DateTime GetShiftedDay(DateTimeOffset time) => time.Date;
    }
}

namespace Finkit.ManicTime.Shared.Time
{
    public class DayTime
    {
        private readonly DateOnly day;

        private DayTime(DateOnly day) => this.day = day;

        /// <summary>Day ids count days (DateOnly.DayNumber).</summary>
        public static DayTime FromId(int dayId) => new DayTime(DateOnly.FromDayNumber(dayId));

        public DateTimeOffset ToDateTimeOffsetWithShift() => new DateTimeOffset(day.ToDateTime(TimeOnly.MinValue));
    }
}

namespace Finkit.ManicTime.Shared.Grammar2
{
    public static class ActivityExtensions
    {
        /// <summary>
        /// The host unpacks an activity's stored form here; the stand-in's activities hold their
        /// fields already.
        /// </summary>
        public static void Expand(this IActivity activity)
        {
        }
    }
}

namespace Finkit.ManicTime.Common.Servers.Repositories
{
    public interface IPE
    {
        bool IsCancellationPending();
    }
}

namespace Finkit.ManicTime.Client.Timelines.Messaging
{
    /// <summary>The stand-in keeps no timeline store: a save only stamps the timeline.</summary>
    public class TimelinesMessageClient
    {
        public Task<Timeline> SaveTimeline(Timeline timeline, CancellationToken cancellationToken)
        {
            timeline.Timestamp = DateTime.UtcNow.Ticks;
            return Task.FromResult(timeline);
        }
    }
}

namespace Finkit.ManicTime.Client.Views.DayView
{
    public class DayViewLoadResult
    {
        public DayViewLoadResult(Activity[] activities, Folder[] folders, object timestamp)
        {
            Activities = activities;
            Folders = folders;
            Timestamp = timestamp;
        }

        public Activity[] Activities { get; }
        public Folder[] Folders { get; }
        public object Timestamp { get; }
    }

    public interface IDayViewLoader
    {
        void BeginLoad(Dictionary<Timeline, object> timelinesWithTimestamps, DateTime fromLocalTime, DateTime toLocalTime,
            Action<Dictionary<Timeline, DayViewLoadResult>, Exception> onLoadComplete);
    }
}

namespace Finkit.ManicTime.Client.Plugins
{
    public interface IActivityFetcher
    {
        IEnumerable<Activity> Enumerate(Timeline timeline, int startDate, int endDate, string query, DefaultNodeBehavior defaultNodeBehavior);
    }

    [Flags]
    public enum SourceTypeFormFlags
    {
        None = 0,
        SupportsReloading = 1
    }

    public class SourceType
    {
        public SourceType(string typeName, Func<string> getDisplayName, int flags)
        {
            TypeName = typeName;
            GetDisplayName = getDisplayName;
            Flags = flags;
        }

        public string TypeName { get; }
        public Func<string> GetDisplayName { get; }
        public int Flags { get; }
        public string HelpTopic { get; private set; }
        public string Icon32Path { get; private set; }
        public Func<string> GetDescription { get; private set; }

        public SourceType WithHelpTopic(string helpTopic)
        {
            HelpTopic = helpTopic;
            return this;
        }

        public SourceType WithIcon32Path(string icon32Path)
        {
            Icon32Path = icon32Path;
            return this;
        }

        public SourceType WithGetDescription(Func<string> getDescription)
        {
            GetDescription = getDescription;
            return this;
        }
    }

    public interface ISourceTypeRegistry
    {
        void RegisterSourceType(SourceType sourceType);
        void RegisterDayViewLoader(string typeName, IDayViewLoader loader);
        void RegisterActivityFetcher(string typeName, IActivityFetcher fetcher);
        void RegisterAddTimelineViewModelFactory(string typeName, Func<WizardModel<TimelineEditorWizardState>> createViewModel);
    }
}

namespace Finkit.ManicTime.Client.ActivityTimelines
{
    public interface ITimelineTypeRegistry
    {
        void RegisterTimeline(TimelineType timelineType);
        void RegisterTimelineFactory<T>(string typeName, Func<T> createTimeline) where T : Timeline;
        void RegisterTimelineEntityFactory<T>(string typeName, Func<T> createEntity);
    }

    /// <summary>
    /// Keeps what the plug-ins register, by timeline type name, and makes timelines and their
    /// entities from it.
    /// </summary>
    public class TimelineRegistry : ITimelineTypeRegistry, ISourceTypeRegistry, ITimelineFactory, ITimelineEntityFactory
    {
        private readonly Dictionary<string, Func<Timeline>> timelineFactories = new();
        private readonly Dictionary<string, (Type Type, Func<object> Create)> entityFactories = new();

        public Dictionary<string, TimelineType> TimelineTypes { get; } = new();
        public Dictionary<string, SourceType> SourceTypes { get; } = new();
        public Dictionary<string, IDayViewLoader> DayViewLoaders { get; } = new();
        public Dictionary<string, IActivityFetcher> ActivityFetchers { get; } = new();
        public Dictionary<string, Func<WizardModel<TimelineEditorWizardState>>> WizardFactories { get; } = new();

        public void RegisterTimeline(TimelineType timelineType) => TimelineTypes[timelineType.TypeName] = timelineType;

        public void RegisterTimelineFactory<T>(string typeName, Func<T> createTimeline) where T : Timeline =>
            timelineFactories[typeName] = createTimeline;

        public void RegisterTimelineEntityFactory<T>(string typeName, Func<T> createEntity) =>
            entityFactories[typeName] = (typeof(T), () => createEntity());

        public void RegisterSourceType(SourceType sourceType) => SourceTypes[sourceType.TypeName] = sourceType;

        public void RegisterDayViewLoader(string typeName, IDayViewLoader loader) => DayViewLoaders[typeName] = loader;

        public void RegisterActivityFetcher(string typeName, IActivityFetcher fetcher) => ActivityFetchers[typeName] = fetcher;

        public void RegisterAddTimelineViewModelFactory(string typeName, Func<WizardModel<TimelineEditorWizardState>> createViewModel) =>
            WizardFactories[typeName] = createViewModel;

        public Timeline Create(string typeName, string genericTypeName) =>
            (timelineFactories.GetValueOrDefault(typeName) ?? timelineFactories[genericTypeName])();

        /// <summary>The entity registered for the timeline's type where it is a T, else a plain T.</summary>
        public T Create<T>(Timeline timeline) where T : new() =>
            entityFactories.TryGetValue(timeline.TypeName, out var factory) && factory.Type.IsAssignableTo(typeof(T))
                ? (T)factory.Create()
                : new T();
    }
}
