/*
 * Turns the calendar event groups returned by GoogleCalendarService into timeline activities for a
 * time range. Each event group becomes one Group that carries its title, id and color. Each timed
 * event overlapping the range becomes an Activity in that group, clipped to the range. Callers
 * pass factories so that the created groups and activities belong to the requesting timeline.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Finkit.ManicTime.Common;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Groups;
using Finkit.ManicTime.Shared.AppSettings;
using Finkit.ManicTime.Shared.DayStartShifting;
using Finkit.ManicTime.Shared.Reporting.ActivityReport;
using ManicTime.GoogleCalendar;

namespace ClientPlugins.Timelines.GoogleCalendar;

public class GoogleCalendarImporter
{
    private readonly GoogleCalendarService m_googleCalendarService;
    private readonly GlobalAppSettings m_globalAppSettings;

    public GoogleCalendarImporter(GoogleCalendarService googleCalendarService, GlobalAppSettings globalAppSettings)
    {
        m_googleCalendarService = googleCalendarService;
        m_globalAppSettings = globalAppSettings;
    }

    public Activity[] GetEvents(string timelineKey,
        Func<Group> createGroup,
        Func<Activity> createActivity,
        string[] calendarIds,
        DateTime from,
        DateTime to)
    {
        // Blocks on the asynchronous service call, so a failed call surfaces here as an exception
        // from Result. ToArray forces the deferred filtering and activity creation to run before
        // returning.
        return m_googleCalendarService.GetCalendarEvents(timelineKey, from, to, calendarIds).Result
            .SelectMany(a => GetGroupActivities(a))
            .ToArray();

        IEnumerable<Activity> GetGroupActivities(CalendarEventGroup a)
        {
            // The day-start shift is read from a fresh settings snapshot each time a group is
            // processed.
            var dayStartShift = m_globalAppSettings.GetSnapshot().GetDayStartShift();

            var group = createGroup();
            group.DisplayName = a.Title;
            group.SourceId = a.Id;
            group.DisplayKey = group.DisplayName;
            group.Color = a.Color;

            return a.CalendarEvents
                .Where(a =>
                            {
                                // All-day events are skipped entirely.
                                if (a.IsAllDay)
                                {
                                    return false;
                                }

                                // Events ending at or before the shifted start date of from are
                                // dropped, and so are events starting at or after the shifted
                                // start date of to, which keeps events that overlap the range.
                                if (DateTimeHelper.FromUnshiftedDateTime(a.EndTime.DateTime) <=
                                    from.AsStartDate(dayStartShift))
                                {
                                    return false;
                                }

                                return DateTimeHelper.FromUnshiftedDateTime(
                                    a.StartTime.DateTime) < to.AsStartDate(dayStartShift);
                            })
                .Select(a =>
                {
                    var activity = createActivity();
                    // Combines the group id and the event id, so group "work" and event "e1" give
                    // the id "work|e1".
                    activity.SourceId = $"{group.SourceId}|{a.Id}";

                    // For example, Summary "Standup" with Location "Room 2" gives "Standup (Room
                    // 2)", while a null or empty location adds nothing.
                    activity.DisplayName = a.Summary + (string.IsNullOrEmpty(a.Location) ? "" : $" ({a.Location})");
                    var description = a.Description;
                    activity.DetailsDescription = activity.DisplayName.GetPluginDetailsDescription(description);
                    activity.TooltipDescription = activity.DisplayName.GetPluginTooltipDescription(description);
                    activity.Group = group;
                    if (a.IsAllDay == false)
                    {
                        // Clips the event to the requested range, so with from at 08:00 an event
                        // running from 07:30 to 09:00 becomes 08:00 to 09:00.
                        activity.StartTime = from > a.StartTime.DateTime ? from : a.StartTime.DateTime;
                        activity.EndTime = to < a.EndTime.DateTime ? to : a.EndTime.DateTime;
                    }
                    else
                    {
                        activity.StartTime = from;
                        activity.EndTime = to;

                        activity.IsActive = false;
                    }

                    return activity;
                });
        }
    }
}
