using System;
using Finkit.ManicTime.Plugins.Timelines;

namespace ClientPlugins.Timelines.GoogleCalendar;

/// <summary>
/// A Google calendar timeline, its settings kept in the base Properties bag: the key its sign-in
/// is stored under and the ids of the calendars it shows.
/// </summary>
public class GoogleCalendarTimeline : Timeline
{
    public string TimelineKey
    {
        get => GetPropertyValueOrDefault<string>(nameof(TimelineKey));
        set => Properties[nameof(TimelineKey)] = value;
    }

    public string[] CalendarsToShow
    {
        get => GetPropertyValueOrDefault<string[]>(nameof(CalendarsToShow));
        set => Properties[nameof(CalendarsToShow)] = value;
    }

    public GoogleCalendarTimeline(TimelineType timelineType, string typeName, string genericTypeName,
        Func<Timeline, string> getDefaultDisplayName) : base(timelineType, typeName, genericTypeName, getDefaultDisplayName)
    {
    }
}
