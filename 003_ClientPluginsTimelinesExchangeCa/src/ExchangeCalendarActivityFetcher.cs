/*
 * Reads calendar events from the Office 365 calendar service for a range of day ids and yields
 * them as timeline activities. Enumerate is an iterator, so the service call and all conversion
 * run only when the caller starts enumerating. Each event, or each child of a mergeable event,
 * becomes activities through ActivityCreateUtils, using factories bound to the requested timeline.
 * The results are then sorted by end time, filtered to the range and to the calendar-event type,
 * expanded and yielded one by one.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Finkit.ManicTime.Client.Plugins;
using Finkit.ManicTime.Common.Servers.Repositories;
using Finkit.ManicTime.Plugins;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Groups;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.AppSettings;
using Finkit.ManicTime.Shared.Grammar2;
using Finkit.ManicTime.Shared.ManicTimeGrammar;
using Finkit.ManicTime.Shared.Time;
using ManicTime.Office365Calendar;
using ManicTime.Office365Calendar.Extensions;

namespace ClientPlugins.Timelines.ExchangeCalendar
{
    public class ExchangeCalendarActivityFetcher : IActivityFetcher
    {
        private readonly ITimelineEntityFactory timelineEntityFactory;
        private readonly Office365Credentials credentials;
        private readonly Office365CalendarService office365CalendarService;
		private readonly IPE ipe;
		private readonly GlobalAppSettings globalAppSettings;

		public ExchangeCalendarActivityFetcher(ITimelineEntityFactory timelineEntityFactory,
            Office365Credentials credentials, Office365CalendarService office365CalendarService,
            IPE ipe, GlobalAppSettings globalAppSettings)
        {
            this.timelineEntityFactory = timelineEntityFactory;
            this.ipe = ipe;
			this.credentials = credentials;
            this.office365CalendarService = office365CalendarService;
			this.globalAppSettings = globalAppSettings;
		}

        public IEnumerable<Activity> Enumerate(Timeline timeline, int startDate, int endDate, string query, DefaultNodeBehavior defaultNodeBehavior)
        {            
            // Both day ids are turned into dates shifted by the day-start setting. If the caller
            // passes them reversed, the swap below puts start at or before end, so the range
            // filter still works.
            var dayStartShift = new DayStartShift();
            var start = dayStartShift.GetShiftedDay(DayTime.FromId(startDate).ToDateTimeOffsetWithShift());
            var end = dayStartShift.GetShiftedDay(DayTime.FromId(endDate).ToDateTimeOffsetWithShift());
            var eventsCount = 0;
            if (start > end)
            {
                var tmp = end;
                end = start;
                start = tmp;
            }

            var events = office365CalendarService.GetActivities(start, end, credentials);

            var activities = new List<IActivity>();
            foreach (var @event in events)
            {
                // A mergeable event contributes its child events instead of itself, so one merged
                // entry can become several separate activities.
                if(@event is IMergeableEvent me)
                {
                    foreach(var e in me.ChildEvents)
                    {
                        activities.AddRange(ActivityCreateUtils.CreateActivity(e, office365CalendarService.CalendarIntegrationSettings, () => timelineEntityFactory.Create<Group>(timeline), () => timelineEntityFactory.Create<Activity>(timeline), globalAppSettings));
                    }
                } else
                {
                    activities.AddRange(ActivityCreateUtils.CreateActivity(@event, office365CalendarService.CalendarIntegrationSettings, () => timelineEntityFactory.Create<Group>(timeline), () => timelineEntityFactory.Create<Activity>(timeline), globalAppSettings));
                }
                (timelineEntityFactory as IDisposable)?.Dispose();
            }

            // Sorting by end time lets early activities be skipped in order. Start-time overruns
            // still use continue rather than break, because a later end does not imply a later
            // start.
            foreach (var activity in activities.Cast<Activity>().OrderBy(a => a.EndTime))
            {
                if (activity.EndTime < start || !"DayView.CDS.CalendarEvent4".Equals(activity.Metadata.Get(Activity.ActivityTypeIdKey)))
                    continue;

                if (activity.StartTime > end)
                    continue;
                // The counter rises only for activities that passed both filters, so the
                // cancellation flag is polled at the 16th, 32nd and so on. When it is set,
                // enumeration ends quietly, keeping the activities already yielded.
                if ((++eventsCount % 16) == 0 && ipe?.IsCancellationPending() == true)
                    break;
                activity.Expand();
                yield return activity;
            }
        }
    }
}
