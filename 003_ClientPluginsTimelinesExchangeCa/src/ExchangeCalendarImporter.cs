/*
 * Builds Activity objects for a requested time range from a timeline's calendar entries. It reads
 * them from one of two sources. A stored user name and encrypted password go to
 * ExchangeCalendarService, and an access token goes to Office365CalendarService. Both sources are
 * queried over the range widened by a day on each side, and a GetActivities overload for each item
 * type then narrows the results. All-day items are kept only when their start matches the shifted
 * range start, and they then cover the whole range as inactive activities. Timed items that fall
 * outside the range are dropped. If neither credentials nor a token are present, the method
 * throws.
 */
#nullable disable
using ClientPlugins.Timelines.ExchangeCalendar.LegacyApi;
using Exchange365WS;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Groups;
using Finkit.ManicTime.Shared.DayStartShifting;
using Finkit.ManicTime.Shared.Helpers;
using Finkit.ManicTime.Shared.Reporting.ActivityReport;
using Finkit.ManicTime.Shared.TimeProviders;
using ManicTime.Office365Calendar;
using ManicTime.Office365Calendar.Models;
using System;
using System.Collections.Generic;
using System.Linq;

namespace ClientPlugins.Timelines.ExchangeCalendar
{
    public static class ExchangeCalendarImporter
    {
        public static Activity[] GetEvents(
            ExchangeCalendarTimeline timeline,
            Func<Group> getNewGroup,
            Func<Activity> getNewActivity,
            DateTime from,
            DateTime to,
            Office365CalendarService office365CalendarService,
            Func<string, string> decryptPassword,
            TimeSpan dayStartShift)
        {
            // Credentials are checked before the token, so a timeline holding both uses the
            // password path. If a password is stored but no user name, control falls through to
            // the token check.
            if (timeline.Properties.TryGetValue(Office365Credentials.Password, out object passwordEncrypted))
            {
                if (timeline.Properties.TryGetValue(Office365Credentials.UserName, out object userName))
                {
                    // The range is padded by one day on each side, and GetActivities later
                    // discards timed items that lie in the padding.
                    var office365CalendarItems = ExchangeCalendarService.GetCalendarItems(
                        (string)userName,
                        decryptPassword((string)passwordEncrypted),
                        from.AddDays(-1),
                        to.AddDays(1));

                    return GetActivities(getNewActivity, getNewGroup, office365CalendarItems.ToArray(), from, to, dayStartShift);
                }
            }
            if (timeline.AccessToken != null)
            {
                // Both async calls are blocked on with .Result, so this method runs synchronously
                // on the caller's thread.
                var calendarsWithItems = office365CalendarService
                    .GetSelectedCalendarsWithItems(from.AddDays(-1), to.AddDays(1), timeline)
                    .ToArrayAsync()
                    .Result;

                Office365TimeZone office365TimeZone = office365CalendarService.GetTimezoneSetting(timeline).Result;

                // When no calendars are selected, each calendar gets the default "(My calendar)"
                // group instead of one named after it.
                return GetActivities(
                    getNewActivity,
                    getNewGroup,
                    calendarsWithItems,
                    from,
                    to,
                    dayStartShift,
                    office365TimeZone,
                    EnumerableHelper.IsNullOrEmpty(timeline.SelectedCalendars));
            }

            throw new Exception(Strings.ValidationKeyOrCredentials);
        }

        private static Activity[] GetActivities(
            Func<Activity> getNewActivity,
            Func<Group> getNewGroup,
            CalendarWithItems[] calendarsWithItems,
            DateTime from,
            DateTime to,
            TimeSpan dayStartShift,
            Office365TimeZone office365TimeZone,
            bool skipGroupCreation)
        {
            // FindSystemTimeZoneById throws if the mailbox's time zone id is not known to the
            // local system.
            var timeZone = TimeZoneInfo.FindSystemTimeZoneById(office365TimeZone.TimeZone);
            List<Activity> result = new List<Activity>();

            for (int i = 0; i < calendarsWithItems.Length; i++)
            {
                var calendarWithItems = calendarsWithItems[i];
                // A new Group object is created for every calendar, even when all of them get the
                // same default name.
                var group = skipGroupCreation
                    ? getNewGroup().SetGroup()
                    : getNewGroup().SetGroup(calendarWithItems.CalendarData.Name, calendarWithItems.CalendarData.Color);
                var calendarItems = calendarWithItems.Items;

                for (int j = 0; j < calendarItems.Length; j++)
                {
                    var item = calendarItems[j];

                    // An all-day item is imported only on the range whose shifted start equals the
                    // item's start, so padded-day all-day items are skipped.
                    if (item.IsAllDay && from.GetShiftedTime(dayStartShift) != item.Start.DateTime)
                    {
                        continue;
                    }

                    // GetTimes runs for all-day items too, but its result is used only for timed
                    // items. A null result means the timed item is not imported.
                    var office365Times = CalendarItemService.GetTimes(item, timeZone, from.GetShiftedTime(dayStartShift), to.GetShiftedTime(dayStartShift));

                    if (!item.IsAllDay)
                    {
                        if (office365Times == null)
                        {
                            continue;
                        }
                    }
                    var activity = getNewActivity();

                    activity.SourceId = item.Id;
                    // For example, subject "Standup", location "Room 1" and categories Red and
                    // Blue give "Standup (Room 1) [Red, Blue]".
                    activity.DisplayName = item.Subject + (string.IsNullOrEmpty(item.Location?.DisplayName) ? "" : $" ({item.Location.DisplayName})") +
                        (item.Categories != null && item.Categories.Count > 0 ? $" [{string.Join(", ", item.Categories)}]" : "");
                    activity.Group = group;

                    // The bare subject is passed to the description helpers separately from the
                    // decorated display name.
                    var pluginDisplayName = item.Subject;

                    if (item.IsAllDay)
                    {
                        // All-day items span the unshifted requested range and are marked
                        // inactive.
                        activity.StartTime = from;
                        activity.IsActive = false;
                        activity.EndTime = to;
                    }
                    else
                    {
                        activity.StartTime = office365Times.StartTime;
                        activity.EndTime = office365Times.EndTime;
                    }

                    activity.DetailsDescription = activity.DisplayName.GetPluginDetailsDescription(pluginDisplayName);
                    activity.TooltipDescription = activity.DisplayName.GetPluginTooltipDescription(pluginDisplayName);

                    result.Add(activity);
                }
            }
            return result.ToArray();
        }
        /// <summary>
        /// Fills a group with the fixed "(My calendar)" name and id and a default blue-grey colour.
        /// </summary>
        private static Group SetGroup(this Group group)
        {
            group.DisplayName = "(My calendar)";
            group.SourceId = "(My calendar)";
            group.Color = ColorHelper.RgbValuesToColor(164, 177, 219);
            group.DisplayKey = group.DisplayName;

            return group;
        }

        /// <summary>
        /// Names the group after the calendar and uses the name as SourceId. An empty colour falls
        /// back to the same default as the parameterless SetGroup.
        /// </summary>
        private static Group SetGroup(this Group group, string name, string color)
        {
            group.DisplayName = name;
            group.DisplayKey = group.DisplayName;
            group.Color = !string.IsNullOrEmpty(color) ? ColorHelper.ToRgb(color) : ColorHelper.RgbValuesToColor(164, 177, 219);
            group.SourceId = name;

            return group;
        }

        /// <summary>
        /// Maps legacy service items, putting all of them into one shared group titled
        /// Strings.MyCalendar.
        /// </summary>
        private static Activity[] GetActivities(
            Func<Activity> getNewActivity,
            Func<Group> getNewGroup,
            CalendarItemType[] calendarItems,
            DateTime from,
            DateTime to,
            TimeSpan dayStartShift)
        {
            var group = getNewGroup();
            group.DisplayName = Strings.MyCalendar;
            group.SourceId = Strings.MyCalendar;
            group.Color = ColorHelper.RgbValuesToColor(164, 177, 219);
            group.DisplayKey = group.DisplayName;

            List<Activity> result = new List<Activity>();

            for (int i = 0; i < calendarItems.Length; i++)
            {
                var item = calendarItems[i];

                // Start times are converted with ToClockLocalTime before comparing with the
                // shifted range start.
                if (item.IsAllDayEvent && from.GetShiftedTime(dayStartShift) != item.Start.ToClockLocalTime())
                {
                    continue;
                }

                // A timed item from the padded day before or after the range lies outside it.
                if (!item.IsAllDayEvent && (item.End.ToClockLocalTime() <= from || item.Start.ToClockLocalTime() >= to))
                {
                    // Because the comparisons use <= and >=, an item ending exactly at from or
                    // starting exactly at to is skipped.
                    continue;
                }

                var activity = getNewActivity();

                activity.SourceId = item.ItemId.Id;
                // Categories are joined with "/" here, so the same item reads "Standup (Room 1)
                // [Red/Blue]".
                activity.DisplayName = item.Subject + 
                    (string.IsNullOrEmpty(item.Location) ? "" : $" ({item.Location})") +
                    (item.Categories == null || item.Categories.Length == 0 ? "" : $" [{string.Join("/", item.Categories)}]");
                activity.Group = group;

                var pluginDisplayName = item.Subject;

                if (item.IsAllDayEvent)
                {
                    activity.StartTime = from;
                    activity.IsActive = false;
                    activity.EndTime = to;
                }
                else
                {
                    // Clamp to the range.
                    activity.StartTime = from > item.Start.ToClockLocalTime() ? from : item.Start.ToClockLocalTime();
                    // For example, a range of 09:00–17:00 and an item of 08:30–10:00 give an
                    // activity of 09:00–10:00.
                    activity.EndTime = to < item.End.ToClockLocalTime() ? to : item.End.ToClockLocalTime();
                }

                activity.DetailsDescription = activity.DisplayName.GetPluginDetailsDescription(pluginDisplayName);
                activity.TooltipDescription = activity.DisplayName.GetPluginTooltipDescription(pluginDisplayName);

                result.Add(activity);
            }

            return result.ToArray();
        }
    }
}
