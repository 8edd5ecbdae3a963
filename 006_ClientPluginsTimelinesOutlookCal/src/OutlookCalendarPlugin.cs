/*
 * Registers an Outlook calendar timeline and source type with the host's registries when the
 * plugin is constructed. All collaborators come from injection. The constructor keys a timeline
 * factory, a SingleGroupActivity entity factory, a day view loader, an activity fetcher and an
 * add-timeline view model factory to the single TimelineTypeName.
 */
using System;
using ClientPlugins.Timelines.OutlookCalendar.Wizard;
using Finkit.ManicTime.Client.ActivityTimelines;
using Finkit.ManicTime.Client.Plugins;
using Finkit.ManicTime.Common;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.Plugins;
using Finkit.ManicTime.Shared.Plugins.ServiceProviders.Manager;

namespace ClientPlugins.Timelines.OutlookCalendar
{
    	[ Plugin ]
	public class OutlookCalendarPlugin
	{
		private const string DisplayNameKey = "ManicTime.Plugin.OutlookCalendar.Name";
		
		public const string SourceTypeName = "ManicTime/OutlookCalendar";
		public const string TimelineTypeName = "ManicTime/OutlookCalendar";

		public OutlookCalendarPlugin(
			ITranslator translator,
			ITimelineTypeRegistry timelineTypeRegistry,
			ISourceTypeRegistry sourceTypeRegistry,
			PluginContext pluginContext,
			OutlookCalendarDayViewLoader loader,
			Func<AddOutlookCalendarSourceTimelineViewModel> createAddOutlookCalendarSourceTimelineViewModel,
			OutlookCalendarActivityFetcher outlookCalendarActivityFetcher)
		{
			// The factory lambda below captures this variable, so timelines it creates later get
			// the TimelineType instance registered on the next statement.
			TimelineType timelineType = null;
			// Both registered types get this delegate, so the name is translated each time it is
			// called, not once at registration.
			string displayName() => translator.GetTranslation(DisplayNameKey);

			timelineTypeRegistry.RegisterTimeline(timelineType = new TimelineType(pluginContext.Spec, TimelineTypeName, displayName)
				.WithAllowMultipleInstances(true));

			timelineTypeRegistry.RegisterTimelineFactory<OutlookCalendarTimeline>(
				TimelineTypeName,
				() => new OutlookCalendarTimeline(timelineType, TimelineTypeName, TimelineTypeName, o => o.TimelineType.GetDefaultDisplayName()));

			timelineTypeRegistry.RegisterTimelineEntityFactory<SingleGroupActivity>(TimelineTypeName, () => new SingleGroupActivity());

			// The SupportsReloading flag is cast to int because SourceType takes the flags as an
			// integer.
			sourceTypeRegistry.RegisterSourceType(new SourceType(SourceTypeName, displayName, (int)SourceTypeFormFlags.SupportsReloading));

			sourceTypeRegistry.RegisterDayViewLoader(TimelineTypeName, loader);

			sourceTypeRegistry.RegisterActivityFetcher(TimelineTypeName, outlookCalendarActivityFetcher);

			sourceTypeRegistry.RegisterAddTimelineViewModelFactory(TimelineTypeName, () => createAddOutlookCalendarSourceTimelineViewModel());
		}
	}
}
