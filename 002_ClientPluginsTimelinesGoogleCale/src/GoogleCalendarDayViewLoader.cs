/*
 * Loads Google Calendar events for the day view away from the calling thread and reports each
 * timeline to the completion callback on its own. BeginLoad queues one work item that walks the
 * requested timelines in turn. For each one it asks GoogleCalendarImporter for that timeline's
 * activities. It then invokes the callback once for that timeline with a single-entry dictionary,
 * or with a null result and the exception if that timeline failed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Finkit.ManicTime.Client.Views.DayView;
using Finkit.ManicTime.Plugins;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Folders;
using Finkit.ManicTime.Plugins.Groups;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.Helpers;

namespace ClientPlugins.Timelines.GoogleCalendar;

public class GoogleCalendarDayViewLoader : IDayViewLoader
{
    private readonly ITimelineEntityFactory m_timelineEntityFactory;
    private readonly GoogleCalendarImporter m_googleCalendarImporter;

    public GoogleCalendarDayViewLoader(
        ITimelineEntityFactory timelineEntityFactory,
        GoogleCalendarImporter googleCalendarImporter)
    {
        m_timelineEntityFactory = timelineEntityFactory;
        m_googleCalendarImporter = googleCalendarImporter;
    }

    public void BeginLoad(
        Dictionary<Timeline, object> timelinesWithTimestamps,
        DateTime fromLocalTime,
        DateTime toLocalTime,
        Action<Dictionary<Timeline, DayViewLoadResult>, Exception?> onLoadComplete)
    {
        // BeginLoad returns as soon as the work is queued, and the callback may run several times
        // on the thread ThreadHelper uses.
        ThreadHelper.QueueUserWorkItem(delegate()
        {
            try
            {
                // Only the keys are used and the timestamp values are ignored. A failure on one
                // timeline does not stop the later ones from loading.
                foreach (var timeline in timelinesWithTimestamps.Keys)
                {
                    try
                    {
                        // Each key must be a GoogleCalendarTimeline, and any other type throws
                        // here and is reported by the catch below. The factories create groups and
                        // activities bound to this timeline, and the result carries no folders.
                        onLoadComplete.Invoke(new[] { timeline }.ToDictionary(a => a,
                            t => new DayViewLoadResult(
                                m_googleCalendarImporter.GetEvents(
                                    ((GoogleCalendarTimeline)t).TimelineKey,
                                    () => m_timelineEntityFactory.Create<Group>(timeline),
                                    () => m_timelineEntityFactory.Create<Activity>(timeline),
                                    ((GoogleCalendarTimeline)t).CalendarsToShow,
                                    fromLocalTime,
                                    toLocalTime),
                                new Folder[0],
                                null)), null);
                    }
                    catch (Exception e)
                    {
                        onLoadComplete.Invoke(
                            new[] { timeline }.ToDictionary(a => a, t => (DayViewLoadResult?)null), e);
                    }
                }
            }
            catch (Exception e)
            {
                // Reached when something outside the per-timeline handler throws, such as the
                // callback invoked from that handler, and every timeline is then reported with a
                // null result.
                onLoadComplete.Invoke(timelinesWithTimestamps.Keys.ToDictionary(t => t, t => (DayViewLoadResult?)null),
                    e);
            }
        });
    }
}
