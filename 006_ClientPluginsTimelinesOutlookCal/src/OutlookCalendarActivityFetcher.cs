/*
 * Produces a timeline's calendar activities for a range of day numbers, newest day first, by
 * calling the Outlook importer once per day. Each day's bounds come from the current day-start
 * shift, and the activities within a day are yielded in descending end time. The method is an
 * iterator, so no import runs until the caller enumerates it.
 */
using System.Collections.Generic;
using System.Linq;
using Finkit.ManicTime.Client.Plugins;
using Finkit.ManicTime.Common;
using Finkit.ManicTime.Plugins;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Groups;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.AppSettings;
using Finkit.ManicTime.Shared.DayStartShifting;
using Finkit.ManicTime.Shared.ManicTimeGrammar;
using Finkit.ManicTime.Shared.Time;

namespace ClientPlugins.Timelines.OutlookCalendar;

public class OutlookCalendarActivityFetcher(ITimelineEntityFactory timelineEntityFactory, GlobalAppSettings globalAppSettings) : IActivityFetcher
{
    private readonly ITimelineEntityFactory _timelineEntityFactory = timelineEntityFactory;
    private readonly GlobalAppSettings _globalAppSettings = globalAppSettings;
    
    public IEnumerable<Activity> Enumerate(Timeline timeline, int startDate, int endDate, string query,
        DefaultNodeBehavior defaultNodeBehavior)
    {
        var outlookCalendarTimeline = (OutlookCalendarTimeline)timeline;
        var dayStartShift = _globalAppSettings.GetSnapshot().GetDayStartShift();

        // Counts down from endDate to startDate inclusive, so 7 to 5 imports days 7, 6 and 5; if
        // endDate is below startDate, nothing is yielded.
        for (var d = endDate; d >= startDate;)
        {
            var events = OutlookCalendarImporter.GetEvents(outlookCalendarTimeline.OutlookCalendars, outlookCalendarTimeline.UseCategories,
                () => _timelineEntityFactory.Create<Group>(outlookCalendarTimeline),
                () => _timelineEntityFactory.Create<Activity>(outlookCalendarTimeline),
                d.AsStartDateTime(dayStartShift), d.AsEndDateTime(dayStartShift), dayStartShift);

            foreach (var activity in events.OrderByDescending(a => a.EndTime))
            {
                yield return activity;
            }

            d -= 1;
        }
    }
}
