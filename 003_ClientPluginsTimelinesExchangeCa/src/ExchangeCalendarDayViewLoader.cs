/*
 * Loads Office 365 calendar activities for the day view on a worker thread and hands the
 * per-timeline results to a callback. For every requested timeline, the shifted date range is
 * fetched from the calendar service. Each event, or each child of a mergeable event, is converted
 * through ActivityCreateUtils with factories tied to that timeline. Activities of the
 * calendar-event type that overlap the local time range are expanded and collected. Results and
 * any exception reach the caller only through onLoadComplete.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Finkit.ManicTime.Client.Views.DayView;
using Finkit.ManicTime.Common.Servers.Repositories;
using Finkit.ManicTime.Plugins;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Folders;
using Finkit.ManicTime.Plugins.Groups;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.AppSettings;
using Finkit.ManicTime.Shared.Grammar2;
using Finkit.ManicTime.Shared.Helpers;
using Finkit.ManicTime.Shared.ManicTimeGrammar;
using ManicTime.Office365Calendar;
using ManicTime.Office365Calendar.Extensions;

namespace ClientPlugins.Timelines.ExchangeCalendar
{
	public class ExchangeCalendarDayViewLoader : IDayViewLoader
    {
        private readonly ITimelineEntityFactory timelineEntityFactory;
        private readonly Office365Credentials credentials;
        private readonly Office365CalendarService office365CalendarService;
        private readonly IPE ipe;
		private readonly GlobalAppSettings globalAppSettings;

		public ExchangeCalendarDayViewLoader(ITimelineEntityFactory timelineEntityFactory, Office365Credentials credentials, Office365CalendarService office365CalendarService, IPE ipe, GlobalAppSettings globalAppSettings)
        {
            this.timelineEntityFactory = timelineEntityFactory;
            this.credentials = credentials;
            this.office365CalendarService = office365CalendarService;
            this.ipe = ipe;
			this.globalAppSettings = globalAppSettings;
		}
        

        /// <summary>
        /// Returns at once, and onLoadComplete runs on the queued worker rather than the calling
        /// thread. Only the keys of timelinesWithTimestamps are used; its values are not read here.
        /// </summary>
        public void BeginLoad(Dictionary<Timeline, object> timelinesWithTimestamps, DateTime fromLocalTime, DateTime toLocalTime, Action<Dictionary<Timeline, DayViewLoadResult>, Exception> onLoadComplete)
        {
            ThreadHelper.QueueUserWorkItem(() =>
            {
                Exception exception = null;
                var result = new Dictionary<Timeline, DayViewLoadResult>();
                try
                {
                    foreach (var timeline in timelinesWithTimestamps.Keys)
                    {
                        // The range is recomputed and the service is queried for each timeline, so
                        // N timelines cause N service calls with the same arguments.
                        var startDate = new DayStartShift().GetShiftedDay(fromLocalTime);
                        var endDate = new DayStartShift().GetShiftedDay(toLocalTime);

                        var events = office365CalendarService.GetActivities(startDate, endDate, credentials);

                        var eventsCount = 0;
                        var list = new List<IActivity>();
                        foreach (var @event in events)
                        {
                            // A per-event buffer lets the filter loop below work on one event's
                            // activities at a time.
                            var activitiesInternal = new List<IActivity>();
                            if (@event is IMergeableEvent me)
                            {
                                foreach (var e in me.ChildEvents)
                                {
                                    activitiesInternal.AddRange(ActivityCreateUtils.CreateActivity(e, office365CalendarService.CalendarIntegrationSettings, () => timelineEntityFactory.Create<Group>(timeline), () => timelineEntityFactory.Create<Activity>(timeline), globalAppSettings));
                                }
                            }
                            else
                            {
                                activitiesInternal.AddRange(ActivityCreateUtils.CreateActivity(@event, office365CalendarService.CalendarIntegrationSettings, () => timelineEntityFactory.Create<Group>(timeline), () => timelineEntityFactory.Create<Activity>(timeline), globalAppSettings));
                            }
                            foreach (var activity in activitiesInternal)
                            {
                                if (activity.EndTime < fromLocalTime || !"DayView.CDS.CalendarEvent4".Equals(activity.Metadata.Get(Activity.ActivityTypeIdKey)))
                                    continue;

                                // This break leaves only the current event's activities; later
                                // events are still examined.
                                if (activity.StartTime > toLocalTime)
                                    break;
                                // Checked on every 16th kept activity; a cancel request stops the
                                // whole load, which then reports the cancellation.
                                if ((++eventsCount % 16) == 0 && ipe?.IsCancellationPending() == true)
                                    throw new OperationCanceledException();
                                activity.Expand();
                                list.Add(activity);
                            }
                        }
                        (timelineEntityFactory as IDisposable)?.Dispose();

                        // Each timeline gets its collected activities, an empty folder array and
                        // null for the last argument.
                        result[timeline] = new DayViewLoadResult([.. list.Cast<Activity>()], new Folder[0], null);
                    }
                }
                catch (Exception ex)
                {
                    exception = ex;
                }
                // Called once per BeginLoad, with a null exception when every timeline loaded.
                onLoadComplete(result, exception);
            });
        }
    }
}
