/*
 * Stores the chosen calendars and the category setting in the base timeline's Properties
 * dictionary under fixed keys, so both values exist only as dictionary entries.
 */
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Timelines;
using Microsoft.Win32;
using System.Collections.Generic;

namespace ClientPlugins.Timelines.OutlookCalendar
{
    public class OutlookCalendarTimeline : Timeline
    {
        public List<OutlookCalendar> OutlookCalendars
        {
            // When no list is stored, the getter stores a new empty list and returns it, so
            // additions to the returned list stay in Properties.
            get { return GetPropertyValueOrDefault<List<OutlookCalendar>>("OutlookCalendars") ?? (OutlookCalendars = new List<OutlookCalendar>()); }
            set { Properties["OutlookCalendars"] = value; }
        }

        public bool UseCategories
        {
            // Reading as bool? separates a missing key from a stored false; a missing value
            // becomes true and is written back.
            get { return GetPropertyValueOrDefault<bool?>("UseCategories") ?? (UseCategories = true); }
            set { Properties["UseCategories"] = value; }
        }

        public OutlookCalendarTimeline(TimelineType timelineType, string typeName, string genericTypeName, System.Func<Timeline, string> getDefaultDisplayName)
            : base(timelineType, typeName, genericTypeName, getDefaultDisplayName)
        { }
    }
}
