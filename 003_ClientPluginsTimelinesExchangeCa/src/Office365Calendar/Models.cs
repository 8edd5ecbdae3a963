using System.Text.Json.Serialization;

namespace ManicTime.Office365Calendar.Models;

public class Office365CalendarData
{
    public string Id { get; set; }
    public string Name { get; set; }

    /// <summary>"#RRGGBB", or empty when the calendar has no colour of its own.</summary>
    [JsonPropertyName("hexColor")]
    public string Color { get; set; }

    [JsonPropertyName("isDefaultCalendar")]
    public bool IsDefault { get; set; }
}

public class CalendarItem
{
    public string Id { get; set; }
    public string Subject { get; set; }
    public bool IsAllDay { get; set; }
    public DateTimeTimeZone Start { get; set; }
    public DateTimeTimeZone End { get; set; }
    public Location Location { get; set; }
    public List<string> Categories { get; set; }
}

/// <summary>A clock time in the named time zone.</summary>
public class DateTimeTimeZone
{
    public DateTime DateTime { get; set; }
    public string TimeZone { get; set; }
}

public class Location
{
    public string DisplayName { get; set; }
}

public class Office365TimeZone
{
    [JsonPropertyName("value")]
    public string TimeZone { get; set; }
}

public class Office365Times
{
    public DateTime StartTime { get; set; }
    public DateTime EndTime { get; set; }
}

/// <summary>A calendar with its items; as an event it splits into one entry per item.</summary>
public record CalendarWithItems(Office365CalendarData CalendarData, CalendarItem[] Items) : IMergeableEvent
{
    public IEnumerable<CalendarWithItems> ChildEvents => Items.Select(item => this with { Items = [item] });
}
