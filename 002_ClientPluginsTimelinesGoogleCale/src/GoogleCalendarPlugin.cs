/*
 * Registers the Google Calendar timeline with the host when the plugin is constructed. This covers
 * its timeline type, timeline and entity factories, source type, day view loader, activity fetcher
 * and add-timeline wizard, all under the same type name string.
 */
using ClientPlugins.Timelines.GoogleCalendar.Wizard;
using Finkit.ManicTime.Client.ActivityTimelines;
using Finkit.ManicTime.Client.Plugins;
using Finkit.ManicTime.Common;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.Plugins;
using Finkit.ManicTime.Shared.Plugins.ServiceProviders.Manager;

namespace ClientPlugins.Timelines.GoogleCalendar;

[Plugin]
public class GoogleCalendarPlugin
{
    public const string SourceTypeName = "ManicTime/GoogleCalendar";
    public const string TimelineTypeName = "ManicTime/GoogleCalendar";
    private const string c_pluginNameKey = "ManicTime.Plugin.GoogleCalendar.Name";

    public GoogleCalendarPlugin(
        ITranslator translator,
        ITimelineTypeRegistry timelineTypeRegistry,
        ISourceTypeRegistry sourceTypeRegistry,
        PluginContext pluginContext,
        GoogleCalendarDayViewLoader loader,
        Func<AddGoogleCalendarTimelineViewModel> createAddGoogleCalendarTimelineViewModel,
        GoogleCalendarActivityFetcher googleCalendarActivityFetcher)
    {
        // timelineType is assigned inside the RegisterTimeline call below and captured by the
        // timeline factory lambda, which reads the variable when it runs rather than when it is
        // created.
        TimelineType timelineType = null;
        // This is a local function, so the plugin name is translated on each call rather than once
        // at construction.
        string pluginName() => translator.GetTranslation(c_pluginNameKey);

        // The type allows multiple instances of this timeline.
        timelineTypeRegistry.RegisterTimeline(timelineType = new TimelineType(pluginContext.Spec, TimelineTypeName, pluginName)
            .WithAllowMultipleInstances(true));

        timelineTypeRegistry.RegisterTimelineFactory<GoogleCalendarTimeline>(
            TimelineTypeName,
            () => new GoogleCalendarTimeline(timelineType, TimelineTypeName, TimelineTypeName, o => o.TimelineType.GetDefaultDisplayName()));

        timelineTypeRegistry.RegisterTimelineEntityFactory<SingleGroupActivity>(TimelineTypeName, () => new SingleGroupActivity());

        // The source type is flagged as supporting reloading and is linked to the help topic for
        // adding a Google timeline.
        sourceTypeRegistry.RegisterSourceType(new SourceType(SourceTypeName, pluginName, (int)SourceTypeFormFlags.SupportsReloading)
            .WithHelpTopic(WebTopics.HelpAddGoogleTimeline));

        // The loader and fetcher are keyed by TimelineTypeName, which holds the same string as
        // SourceTypeName.
        sourceTypeRegistry.RegisterDayViewLoader(TimelineTypeName, loader);

        sourceTypeRegistry.RegisterActivityFetcher(TimelineTypeName, googleCalendarActivityFetcher);

        sourceTypeRegistry.RegisterAddTimelineViewModelFactory(TimelineTypeName, () => createAddGoogleCalendarTimelineViewModel());
    }
}
