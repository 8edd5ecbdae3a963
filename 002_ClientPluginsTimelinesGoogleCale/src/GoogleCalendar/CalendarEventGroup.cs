/*
 * Plain data for one calendar and its events; GoogleApiService builds these, with each event's
 * times already converted to local time.
 */
using System;

namespace ManicTime.GoogleCalendar;

/// <summary>A calendar with its events; Color is 0xRRGGBB.</summary>
public class CalendarEventGroup
{
    public string Id { get; set; }
    public string Title { get; set; }
    public int Color { get; set; }
    public CalendarEvent[] CalendarEvents { get; set; }
}

public class CalendarEvent
{
    public string Id { get; set; }
    public string Summary { get; set; }
    public string Location { get; set; }
    public string Description { get; set; }
    /// <summary>
    /// Set when Google gave the start as a date with no clock time, as for all-day events.
    /// </summary>
    public bool IsAllDay { get; set; }
    public DateTimeOffset StartTime { get; set; }
    public DateTimeOffset EndTime { get; set; }
}
