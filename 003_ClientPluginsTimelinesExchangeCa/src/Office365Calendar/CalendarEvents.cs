using System.ComponentModel;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Groups;
using Finkit.ManicTime.Shared.AppSettings;
using Finkit.ManicTime.Shared.DayStartShifting;
using Finkit.ManicTime.Shared.Helpers;
using ManicTime.Office365Calendar.Models;

namespace ManicTime.Office365Calendar
{
    /// <summary>An event made of several, each of which is handled as an event of its own.</summary>
    public interface IMergeableEvent
    {
        IEnumerable<CalendarWithItems> ChildEvents { get; }
    }

    /// <summary>The mailbox's time zone, which item times are shown in.</summary>
    public class CalendarIntegrationSettings(TimeZoneInfo timeZone)
    {
        public TimeZoneInfo TimeZone { get; } = timeZone;
    }

    public static class CalendarItemService
    {
        /// <summary>
        /// The item's times in the time zone, clipped to the range; null when the item lies outside it.
        /// </summary>
        public static Office365Times GetTimes(CalendarItem item, TimeZoneInfo timeZone, DateTime from, DateTime to)
        {
            DateTime start = ToTimeZone(item.Start, timeZone);
            DateTime end = ToTimeZone(item.End, timeZone);
            if (end <= from || start >= to)
                return null;
            return new Office365Times { StartTime = start < from ? from : start, EndTime = end > to ? to : end };
        }

        private static DateTime ToTimeZone(DateTimeTimeZone time, TimeZoneInfo timeZone) =>
            TimeZoneInfo.ConvertTime(DateTime.SpecifyKind(time.DateTime, DateTimeKind.Unspecified), TimeZoneInfo.FindSystemTimeZoneById(time.TimeZone), timeZone);
    }

    public static class Office365DefaultCalendarColor
    {
        public static int Get() => unchecked((int)0xFFA4B1DB);
    }

    /// <summary>One calendar of the account in the wizard's list.</summary>
    public class Office365CalendarViewModelItem : INotifyPropertyChanged
    {
        private bool isChecked;

        public event PropertyChangedEventHandler PropertyChanged;

        public string Id { get; set; }
        public string Name { get; set; }
        public System.Windows.Media.Color CalendarColor { get; set; }

        public bool IsChecked
        {
            get => isChecked;
            set
            {
                if (isChecked == value)
                    return;
                isChecked = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsChecked)));
            }
        }
    }
}

namespace ManicTime.Office365Calendar.Extensions
{
    public static class ActivityCreateUtils
    {
        private const string CalendarEventTypeId = "DayView.CDS.CalendarEvent4";

        /// <summary>
        /// An activity per item of the calendar, in a group for the calendar, with times in the
        /// mailbox's time zone; an all-day item covers its days from the day start.
        /// </summary>
        public static IEnumerable<Activity> CreateActivity(CalendarWithItems calendarEvent, CalendarIntegrationSettings settings,
            Func<Group> createGroup, Func<Activity> createActivity, GlobalAppSettings globalAppSettings)
        {
            TimeSpan dayStartShift = globalAppSettings.GetSnapshot().GetDayStartShift();
            Group group = createGroup();
            group.DisplayName = calendarEvent.CalendarData.Name;
            group.DisplayKey = group.DisplayName;
            group.SourceId = calendarEvent.CalendarData.Id;
            group.Color = string.IsNullOrEmpty(calendarEvent.CalendarData.Color)
                ? Office365DefaultCalendarColor.Get() & 0xFFFFFF
                : ColorHelper.ToRgb(calendarEvent.CalendarData.Color);

            foreach (CalendarItem item in calendarEvent.Items)
            {
                Activity activity = createActivity();
                activity.SourceId = item.Id;
                activity.DisplayName = item.Subject;
                activity.Group = group;
                if (item.IsAllDay)
                {
                    activity.StartTime = item.Start.DateTime + dayStartShift;
                    activity.EndTime = item.End.DateTime + dayStartShift;
                    activity.IsActive = false;
                }
                else
                {
                    Office365Times times = CalendarItemService.GetTimes(item, settings.TimeZone, DateTime.MinValue, DateTime.MaxValue);
                    activity.StartTime = times.StartTime;
                    activity.EndTime = times.EndTime;
                }
                activity.Metadata[Activity.ActivityTypeIdKey] = CalendarEventTypeId;
                yield return activity;
            }
        }
    }
}
