/*
 * Registers the Exchange calendar timeline with the client when the plugin is constructed, using
 * the injected registries and services. Every registration uses the same TimelineTypeName key.
 * That key ties together the timeline type, the timeline factory and the SingleGroupActivity
 * entity factory. It also ties together the source type, which supports reloading and has a help
 * topic, an icon and a description. The day-view loader, the activity fetcher and the add-timeline
 * view model factory are registered under it as well. The plugin keeps no state after its
 * constructor finishes.
 */
#nullable disable
using ClientPlugins.Timelines.ExchangeCalendar.Wizard;
using Finkit.ManicTime.Client.ActivityTimelines;
using Finkit.ManicTime.Client.Plugins;
using Finkit.ManicTime.Client.Views.DayView;
using Finkit.ManicTime.Client.Views.TimelineEditor;
using Finkit.ManicTime.Client.Views.WizardWindow;
using Finkit.ManicTime.Common;
using Finkit.ManicTime.Plugins;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.Plugins;
using Finkit.ManicTime.Shared.Plugins.ServiceProviders.Manager;
using System;

namespace ClientPlugins.Timelines.ExchangeCalendar
{
    [Plugin]
    public class ExchangeCalendarPlugin
    {
        private const string PluginNameKey = "ManicTime.Plugin.ExchangeCalendar.Name";

        public ExchangeCalendarPlugin(
            ITranslator translator,
            ITimelineTypeRegistry timelineTypeRegistry,
            ISourceTypeRegistry sourceTypeRegistry,
            PluginContext pluginContext,
            ExchangeCalendarDayViewLoader loader,
            Func<AddExchangeCalendarSourceTimelineViewModel> createAddExchangeCalendarSourceTimelineViewModel,
            ExchangeCalendarActivityFetcher exchangeCalendarActivityFetcher)
        {
            // The variable is declared before registration so the timeline factory lambda can
            // capture the instance assigned in RegisterTimeline below.
            TimelineType timelineType = null;
            // The name is translated on every call rather than once at startup.
            string pluginName() => translator.GetTranslation(PluginNameKey);

            timelineTypeRegistry.RegisterTimeline(timelineType = new TimelineType(pluginContext.Spec, ExchangeCalendarLoaderPluginConstants.TimelineTypeName, pluginName)
                .WithAllowMultipleInstances(true));

            // Each timeline the factory creates shares the registered timelineType and takes its
            // default display name from that type.
            timelineTypeRegistry.RegisterTimelineFactory<ExchangeCalendarTimeline>(
                ExchangeCalendarLoaderPluginConstants.TimelineTypeName,
                () => new ExchangeCalendarTimeline(timelineType, ExchangeCalendarLoaderPluginConstants.TimelineTypeName, WebClientConstants.ExchangeCalendarServiceName, o => o.TimelineType.GetDefaultDisplayName()));

            timelineTypeRegistry.RegisterTimelineEntityFactory<SingleGroupActivity>(ExchangeCalendarLoaderPluginConstants.TimelineTypeName, () => new SingleGroupActivity());

            // SupportsReloading is cast to int because SourceType takes its form flags as a plain
            // integer.
            sourceTypeRegistry.RegisterSourceType(new SourceType(ExchangeCalendarLoaderPluginConstants.TimelineTypeName, () => translator.GetTranslation(WebClientConstants.ExchangeCalendarServiceName), (int)SourceTypeFormFlags.SupportsReloading)
                .WithHelpTopic(WebTopics.HelpAddExchangeTimeline)
                .WithIcon32Path(WebClientConstants.ExchangeIconPath)
                .WithGetDescription(() => translator.GetTranslation(WizardStrings.CLI_ADDTIMELINE_OFFICE365CALENDAR_DESCRIPTION))
                );

            sourceTypeRegistry.RegisterDayViewLoader(ExchangeCalendarLoaderPluginConstants.TimelineTypeName, loader);

            sourceTypeRegistry.RegisterActivityFetcher(ExchangeCalendarLoaderPluginConstants.TimelineTypeName, exchangeCalendarActivityFetcher);

            // Each call runs the injected factory, so every add-timeline request receives a new
            // view model.
            sourceTypeRegistry.RegisterAddTimelineViewModelFactory(ExchangeCalendarLoaderPluginConstants.TimelineTypeName, () => createAddExchangeCalendarSourceTimelineViewModel());
        }
    }
}
