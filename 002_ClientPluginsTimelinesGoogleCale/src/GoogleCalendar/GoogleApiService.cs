/*
 * Reads calendars and events from the Google Calendar API and turns them into CalendarEventGroup
 * objects. GetCalendarEventsAsync first fetches the whole calendar list. Then, for each requested
 * id, it pages through that calendar's events in the range and maps each one with CreateEvent,
 * whose times go through ToLocalTime. Colour ids are resolved against a colour map passed in by
 * the caller, such as the one GetColorsAsync returns. Every paged loop follows NextPageToken until
 * a page carries none.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Finkit.ManicTime.Shared.Helpers;
using Google.Apis.Calendar.v3;
using Google.Apis.Calendar.v3.Data;

namespace ManicTime.GoogleCalendar;

/// <summary>
/// The Calendar API requests: the account's calendar list, the colour map and the events of
/// chosen calendars, each read page by page.
/// </summary>
public static class GoogleApiService
{
    public static async Task<CalendarList> GetCalendarListAsync(CalendarService calendarService)
    {
        var items = new List<CalendarListEntry>();
        // Null on the first request asks for the first page; the loop ends when a page has no next
        // token.
        string pageToken = null;
        do
        {
            var request = calendarService.CalendarList.List();
            request.PageToken = pageToken;
            CalendarList page = await request.ExecuteAsync().ConfigureAwait(false);
            // A page may come without Items; the empty fallback keeps AddRange from throwing on
            // null.
            items.AddRange(page.Items ?? []);
            pageToken = page.NextPageToken;
        }
        while (pageToken != null);

        return new CalendarList { Items = items };
    }

    public static async Task<IDictionary<string, ColorDefinition>> GetColorsAsync(CalendarService calendarService)
    {
        Colors colors = await calendarService.Colors.Get().ExecuteAsync().ConfigureAwait(false);
        // Calendar holds the colour ids for calendars; when the answer has none, an empty map is
        // returned so later lookups simply miss.
        return colors.Calendar ?? new Dictionary<string, ColorDefinition>();
    }

    /// <summary>
    /// One group per calendar id, named and coloured as the account's calendar list has it, with
    /// the events that overlap the range; recurring events come as their occurrences.
    /// </summary>
    public static async Task<CalendarEventGroup[]> GetCalendarEventsAsync(CalendarService calendarService, DateTime from, DateTime to,
        string[] calendarIds, IDictionary<string, ColorDefinition> calendarColors)
    {
        CalendarList calendarList = await GetCalendarListAsync(calendarService).ConfigureAwait(false);
        var groups = new List<CalendarEventGroup>();
        foreach (string calendarId in calendarIds)
        {
            // Ids that are not in the account's calendar list are skipped, so the result can hold
            // fewer groups than ids given.
            CalendarListEntry calendar = calendarList.Items.FirstOrDefault(item => item.Id == calendarId);
            if (calendar == null)
                continue;

            var calendarEvents = new List<CalendarEvent>();
            string pageToken = null;
            do
            {
                var request = calendarService.Events.List(calendarId);
                // DateTimeOffset takes its offset from the DateTime's Kind: Local and Unspecified
                // values get the machine's offset, Utc gets zero. For example, a local 09:00 at
                // UTC+2 is sent as 09:00+02:00 in round-trip format.
                request.TimeMinRaw = new DateTimeOffset(from).ToString("o");
                request.TimeMaxRaw = new DateTimeOffset(to).ToString("o");
                request.SingleEvents = true;
                request.PageToken = pageToken;
                Events page = await request.ExecuteAsync().ConfigureAwait(false);
                calendarEvents.AddRange((page.Items ?? []).Select(CreateEvent));
                pageToken = page.NextPageToken;
            }
            while (pageToken != null);

            // A colour id found in the map wins; otherwise the calendar's own background is used,
            // and if that is null as well the group's colour becomes 0.
            string color = calendar.ColorId != null && calendarColors.TryGetValue(calendar.ColorId, out ColorDefinition definition)
                ? definition.Background
                : calendar.BackgroundColor;
            groups.Add(new CalendarEventGroup
            {
                Id = calendar.Id,
                Title = calendar.Summary,
                Color = color != null ? ColorHelper.ToRgb(color) : 0,
                CalendarEvents = calendarEvents.ToArray()
            });
        }

        return groups.ToArray();
    }

    /// <summary>
    /// Only Start decides IsAllDay; start and end are both converted by ToLocalTime, so an all-day
    /// event's end is local midnight of its end date.
    /// </summary>
    private static CalendarEvent CreateEvent(Event item) => new CalendarEvent
    {
        Id = item.Id,
        Summary = item.Summary,
        Location = item.Location,
        Description = item.Description,
        IsAllDay = item.Start.DateTimeRaw == null,
        StartTime = ToLocalTime(item.Start),
        EndTime = ToLocalTime(item.End)
    };

    /// <summary>A timed event's time in local time; an all-day event's date at local midnight.</summary>
    private static DateTimeOffset ToLocalTime(EventDateTime time) =>
        time.DateTimeRaw != null
            ? DateTimeOffset.Parse(time.DateTimeRaw).ToLocalTime()
            : new DateTimeOffset(DateTime.Parse(time.Date));
}
