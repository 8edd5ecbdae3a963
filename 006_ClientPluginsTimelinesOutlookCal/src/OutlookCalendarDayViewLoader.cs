/*
 * Loads Outlook calendar events for day-view timelines on a worker thread and reports each
 * timeline back through a callback. Timelines are processed one at a time. Each one gets its own
 * onLoadComplete call with a one-entry dictionary, holding the events on success or a null result
 * plus the exception on failure. BeginLoad returns before any loading happens.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Finkit.ManicTime.Client.Views.DayView;
using Finkit.ManicTime.Plugins;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Groups;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.AppSettings;
using Finkit.ManicTime.Shared.DayStartShifting;
using Finkit.ManicTime.Shared.Helpers;
using Finkit.ManicTime.Shared.Logging;
using Finkit.ManicTime.Shared.ManicTimeGrammar;

namespace ClientPlugins.Timelines.OutlookCalendar;

public class OutlookCalendarDayViewLoader(ITimelineEntityFactory timelineEntityFactory, GlobalAppSettings globalAppSettings) : IDayViewLoader 
{
    private readonly ITimelineEntityFactory _timelineEntityFactory = timelineEntityFactory;
    private readonly GlobalAppSettings _globalAppSettings = globalAppSettings;
    
    public void BeginLoad(Dictionary<Timeline, object> timelinesWithTimestamps, DateTime fromLocalTime, DateTime toLocalTime, Action<Dictionary<Timeline, DayViewLoadResult>, Exception> onLoadComplete)
    {
        // The callback runs on this queued worker thread, not on the caller's thread.
        ThreadHelper.QueueUserWorkItem(() =>
        {
            try
            {
                foreach (var timeline in timelinesWithTimestamps.Keys)
                {
                    // The per-timeline try keeps one failing calendar from stopping the remaining
                    // timelines.
                    try
                    {
                        var outlookCalendarTimeline = (OutlookCalendarTimeline)timeline;
                        // The shift is read again for each timeline, so a settings change during
                        // the loop affects the timelines that come after it.
                        var dayStartShift = _globalAppSettings.GetSnapshot().GetDayStartShift();
                        
                        var events = OutlookCalendarImporter.GetEvents(outlookCalendarTimeline.OutlookCalendars, outlookCalendarTimeline.UseCategories,
                            () => _timelineEntityFactory.Create<Group>(outlookCalendarTimeline),
                            () => _timelineEntityFactory.Create<Activity>(outlookCalendarTimeline),
                            fromLocalTime, toLocalTime,
                            dayStartShift);
                        
                        // Success reports the events with an empty second list and a null
                        // exception.
                        onLoadComplete(new[] { timeline }.ToDictionary(a => a, a => new DayViewLoadResult(events, [], null)), null!);
                    }
                    catch (Exception ex)
                    {
                        ApplicationLog.WriteError(ex);

                        onLoadComplete(new[] { timeline }.ToDictionary(a => a, a => (DayViewLoadResult)null!), ex);
                    }
                }
            }
            catch (Exception ex)
            {
                ApplicationLog.WriteError(ex);

                // Failures outside a single timeline's import report a null result for every
                // requested timeline.
                onLoadComplete(timelinesWithTimestamps.Keys.ToDictionary(a => a, a => (DayViewLoadResult)null!), ex);
            }
        });
    }
}
