/*
 * Reads appointments from Outlook through late-bound COM calls and turns them into activities for
 * a time window, and also lists the calendar folders that can be chosen. GetEvents attaches to a
 * running Outlook or starts one, collects Outlook categories as groups, then walks the items of
 * each requested calendar that overlap from–to and gives each activity a group, either by category
 * or by subject. GetAllCalendarFolders starts Outlook and hands the root folder collection to the
 * recursive GetCalendarFolders, which builds backslash-joined paths and folder ids. Folders, item
 * collections and events are released with Marshal.ReleaseComObject after use, and the application
 * object is released in a finally block.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using Finkit.ManicTime.Common;
using Finkit.ManicTime.Common.Win32.COM;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Groups;
using Finkit.ManicTime.Shared;
using Finkit.ManicTime.Shared.DayStartShifting;
using Finkit.ManicTime.Shared.Helpers;
using Finkit.ManicTime.Shared.Logging;
using Finkit.ManicTime.Shared.Reporting.ActivityReport;

namespace ClientPlugins.Timelines.OutlookCalendar
{
    public static class OutlookCalendarImporter
    {
        /// <summary>
        /// Returns one activity per Outlook event that overlaps from–to, across all the given
        /// calendars. getNewGroup and getNewActivity supply fresh instances, which are filled in
        /// here. Exceptions not handled below propagate to the caller, for example an unmapped
        /// category color code from OutlookGroups.MapOutlookColorToColor.
        /// </summary>
        public static Activity[] GetEvents(List<OutlookCalendar> outlookCalendars, bool useCategories, Func<Group> getNewGroup, Func<Activity> getNewActivity, DateTime from, DateTime to, TimeSpan dayStartShift)
        {
            // Declared outside the try so that the finally block can release whichever instance
            // was obtained.
            object outlookApplication = null;
            try
            {
                try
                {
                    try
                    {
                        outlookApplication = MarshalEx.GetActiveObject("Outlook.Application");
                    }
                    catch (FileNotFoundException ex)
                    {
                        // Only a FileNotFoundException whose message contains the tested text is
                        // logged and retried once; any other one is rethrown.
                        if (!ex.Message.Contains("ManicTime")) throw;
                        ApplicationLog.WriteError(ex);
                        outlookApplication = MarshalEx.GetActiveObject("Outlook.Application");
                    }
                }
                catch (COMException ex)
                {
                    // A COMException from either attach attempt, including the retry, ends up
                    // here, and a new instance is then created from the ProgID.
                    ApplicationLog.WriteError(ex);
                    outlookApplication = Activator.CreateInstance(Type.GetTypeFromProgID("Outlook.Application"));
                }

                // Both objects are needed below: Session resolves calendars by id, and the MAPI
                // namespace supplies the categories and the default folder.
                var session = outlookApplication.GetType().InvokeMember("Session", BindingFlags.GetProperty, null, outlookApplication, new object[] { });
                var activityList = new List<Activity>();
                // Holds one group per Outlook category plus the current calendar's default group,
                // which is appended last; GetGroup reads it only when useCategories is true.
                var categoryList = new OutlookGroups();
                var outlookNamespace = outlookApplication.GetType().InvokeMember("GetNamespace", BindingFlags.InvokeMethod, null, outlookApplication, new object[] { "MAPI" });

                // Collecting categories
                try
                {
                    // If a COMException is thrown while categories are read, categoryList keeps
                    // whatever was added before it and the import carries on.
                    var categories = (System.Collections.IEnumerable)outlookNamespace.GetType().InvokeMember("Categories", BindingFlags.GetProperty, null, outlookNamespace, new object[] { });
                    foreach (var category in categories)
                    {
                        var group = getNewGroup();
                        group.DisplayName = category.GetType().InvokeMember("Name", BindingFlags.GetProperty, null, category, new object[] { }).ToString();
                        group.Color = OutlookGroups.MapOutlookColorToColor((int)category.GetType().InvokeMember("Color", BindingFlags.GetProperty, null, category, new object[] { }));
                        // SourceId, DisplayKey and DisplayName all hold the category name, and
                        // GetGroup matches on DisplayName, so the name is the only key.
                        group.SourceId = group.DisplayName;
                        group.DisplayKey = group.DisplayName;
                        categoryList.Add(group);
                    }
                    Marshal.ReleaseComObject(categories);
                }
                catch (COMException) { }

                // Outlook-side overlap filter. For a 09:00–17:00 window, an event from 08:00 to
                // 10:00 passes, since it starts before 17:00 and ends after 09:00. The dates go
                // into the filter in DateTime's default string form.
                var filter = "[Start] < \"" + to + "\" AND [End] > \"" + from + "\"";
                foreach (var calendar in outlookCalendars)
                {
                    object outlookCalendar;
                    // A calendar without an id falls back to the namespace's default folder.
                    if (calendar.OutlookCalendarId != null)
                        outlookCalendar = session.GetType().InvokeMember("GetFolderFromID", BindingFlags.InvokeMethod, null, session, new object[] { calendar.OutlookCalendarId });
                    else
                        outlookCalendar = outlookNamespace.GetType().InvokeMember("GetDefaultFolder", BindingFlags.InvokeMethod, null, outlookNamespace, new object[] { 9 });

                    var outlookCalendarItems = outlookCalendar.GetType().InvokeMember("Items", BindingFlags.GetProperty, null, outlookCalendar, null);

                    var calendarGroup = getNewGroup();
                    calendarGroup.DisplayName = calendar.Name;
                    calendarGroup.DisplayKey = calendarGroup.DisplayName;
                    calendarGroup.Color = calendar.Color;
                    calendarGroup.SourceId = calendar.OutlookCalendarId;
                    // Replaces the previous calendar's default group, so an event in this calendar
                    // with no matching category lands in this calendar's group.
                    categoryList.SetDefaultGroup(calendarGroup);
                    // Sorts ascending by start; the second argument false means not descending.
                    outlookCalendarItems.GetType().InvokeMember("Sort", BindingFlags.InvokeMethod, null, outlookCalendarItems, new object[] { "[Start]", false });
                    // Outlook expands recurring occurrences only in a collection sorted by
                    // [Start], so this setting must come after Sort.
                    outlookCalendarItems.GetType().InvokeMember("IncludeRecurrences", BindingFlags.SetProperty, null, outlookCalendarItems, new object[] { true });

                    // Find and FindNext return matches one at a time and null once they run out.
                    // Each event is released before moving on, on both the skip path and the
                    // normal path.
                    object calendarEvent = outlookCalendarItems.GetType().InvokeMember("Find", BindingFlags.InvokeMethod, null, outlookCalendarItems, new object[] { filter });
                    // Subject groups are cached per calendar and keyed by the lower-cased subject,
                    // so "Standup" and "standup" share the group made first, with its spelling.
                    var eventGroups = new Dictionary<string, Group>();
                    while (calendarEvent != null)
                    {
                        var start = (DateTime)calendarEvent.GetType().InvokeMember("Start", BindingFlags.GetProperty, null, calendarEvent, null);
                        var end = (DateTime)calendarEvent.GetType().InvokeMember("End", BindingFlags.GetProperty, null, calendarEvent, null);
                        bool allDayEvent = (bool)calendarEvent.GetType().InvokeMember("AllDayEvent", BindingFlags.GetProperty, null, calendarEvent, null);

                        // Timed events are checked again in code and skipped if they start after
                        // to, end before from, or have a start not earlier than their end. An
                        // all-day event is kept only if its unshifted start is no later than the
                        // start of from's day under dayStartShift.
                        if (!allDayEvent && (start > to || end < from || start >= end) || (allDayEvent && DateTimeHelper.FromUnshiftedDateTime(start) > from.AsStartDate(dayStartShift)))
                        {
                            Marshal.ReleaseComObject(calendarEvent);
                            calendarEvent = outlookCalendarItems.GetType().InvokeMember("FindNext", BindingFlags.InvokeMethod, null, outlookCalendarItems, new object[] { });
                            continue;
                        }
                        var summary = calendarEvent.GetType().InvokeMember("Subject", BindingFlags.GetProperty, null, calendarEvent, null).ToString();
                        var description = calendarEvent.GetType().InvokeMember("Body", BindingFlags.GetProperty, null, calendarEvent, null).ToString();
                        var location = calendarEvent.GetType().InvokeMember("Location", BindingFlags.GetProperty, null, calendarEvent, null).ToString();
                        // Categories arrives as a single string; GetGroup uses only its first
                        // semicolon-separated entry.
                        var categoriesList = calendarEvent.GetType().InvokeMember("Categories", BindingFlags.GetProperty, null, calendarEvent, null).ToString();

                        Activity activity = getNewActivity();
                        // Subject "Review" with location "Room 2" gives "Review [Room 2]"; an
                        // empty location adds nothing. The raw location also becomes SourceId.
                        activity.DisplayName = summary + (string.IsNullOrEmpty(location) ? "" : " [" + location + "]");
                        activity.SourceId = location;
                        if (useCategories) activity.Group = categoryList.GetGroup(categoriesList);
                        else
                        {
                            var groupName = summary;
                            if (!eventGroups.ContainsKey(groupName.ToLower()))
                            {
                                var group = getNewGroup();
                                group.DisplayName = groupName;
                                group.DisplayKey = group.DisplayName;
                                group.Color = RandomColorGenerator.GetRandomColor(groupName);
                                group.SourceId = groupName;
                                eventGroups.Add(groupName.ToLower(), group);
                            }

                            activity.Group = eventGroups[groupName.ToLower()];
                        }

                        // With both parts the text is "Location: Room 2", a newline, then the
                        // body. With only a location it is "Location: Room 2", with only a body it
                        // is the body, and with neither it is empty.
                        activity.TooltipDescription = (string.IsNullOrEmpty(location) && string.IsNullOrEmpty(description)) ? "" : (!string.IsNullOrEmpty(location) ? (!string.IsNullOrEmpty(description) ? ("Location: " + location + Environment.NewLine + description) : ("Location: " + location)) : description);
                        // The combined text is saved before TooltipDescription is overwritten,
                        // because both helpers below need this plain version.
                        var tooltip = activity.TooltipDescription;
                        activity.DetailsDescription = activity.DisplayName.GetPluginDetailsDescription(tooltip);
                        activity.TooltipDescription = activity.DisplayName.GetPluginTooltipDescription(tooltip);

                        // All-day events cover the whole requested window and are marked inactive.
                        if (allDayEvent)
                        {
                            activity.StartTime = from;
                            activity.EndTime = to;
                            activity.IsActive = false;
                        }
                        else
                        {
                            // Timed events are clipped to the window: 08:00–10:00 in a 09:00–17:00
                            // window becomes 09:00–10:00.
                            activity.StartTime = from > start ? from : start;
                            activity.EndTime = to < end ? to : end;
                        }

                        activityList.Add(activity);
                        Marshal.ReleaseComObject(calendarEvent);
                        calendarEvent = outlookCalendarItems.GetType().InvokeMember("FindNext", BindingFlags.InvokeMethod, null, outlookCalendarItems, new object[] { });
                    }
                    Marshal.ReleaseComObject(outlookCalendarItems);
                    Marshal.ReleaseComObject(outlookCalendar);
                }
                Marshal.ReleaseComObject(outlookNamespace);
                Marshal.ReleaseComObject(session);
                return activityList.ToArray();
            }
            finally
            {
                if (outlookApplication != null) Marshal.ReleaseComObject(outlookApplication);
            }
        }

        /// <summary>
        /// Creates an Outlook instance from the ProgID instead of attaching to one, and throws
        /// InvalidOperationException when no ProgID is registered.
        /// </summary>
        public static List<OutlookCalendarFolder> GetAllCalendarFolders()
        {
            var type = Type.GetTypeFromProgID("Outlook.Application");
            if (type == null)
                throw new InvalidOperationException("Outlook program was not found. Please install Outlook and try again.");
            object outlook = Activator.CreateInstance(type);
            try
            {
                object nameSpace = outlook.GetType().InvokeMember("GetNamespace", BindingFlags.InvokeMethod, null, outlook, new object[] { "MAPI" });
                object rootFolders = nameSpace.GetType().InvokeMember("Folders", BindingFlags.GetProperty, null, nameSpace, null);
                var calendarFolders = new List<OutlookCalendarFolder>();
                // An empty path prefix and depth 0 start the walk at the top-level folders.
                GetCalendarFolders(calendarFolders, "", rootFolders, 0);
                Marshal.ReleaseComObject(nameSpace);
                Marshal.ReleaseComObject(rootFolders);
                return calendarFolders;
            }
            finally
            {
                if (outlook != null) Marshal.ReleaseComObject(outlook);
            }
        }

        /// <summary>
        /// Appends calendar folders under rootFolders to calendars. folderName is the path prefix
        /// and depth counts levels below the top.
        /// </summary>
        private static void GetCalendarFolders(List<OutlookCalendarFolder> calendars, string folderName, object rootFolders, int depth)
        {
            var folder = rootFolders.GetType().InvokeMember("GetFirst", BindingFlags.InvokeMethod, null, rootFolders, null);

            while (folder != null)
            {
                try
                {
                    // A failure while reading a folder is logged and that folder is skipped, while
                    // the finally block still moves on to the next sibling.
                    var itemType = (int)folder.GetType().InvokeMember("DefaultItemType", BindingFlags.GetProperty, null, folder, new object[] { });
                    object name = folder.GetType().InvokeMember("Name", BindingFlags.GetProperty, null, folder, new object[] { });

                    // Only folders whose DefaultItemType is 1 are recorded, with EntryId as Id and
                    // the backslash path as Name, for example "Mailbox\Calendar\Team".
                    if (itemType == 1)
                    {
                        object id = folder.GetType().InvokeMember("EntryId", BindingFlags.GetProperty, null, folder, new object[] { });
                        calendars.Add(new OutlookCalendarFolder { Name = string.IsNullOrEmpty(folderName) ? name.ToString() : (folderName + "\\" + (name != null ? name.ToString() : null)), Id = id.ToString() });
                    }

                    // get subFolders of the folder
                    var subFolders = folder.GetType().InvokeMember("Folders", BindingFlags.GetProperty, null, folder, new object[] { });
                    // The walk goes into the subfolders of recorded folders at any depth, but into
                    // other folders only at depth 0 and 1. A type-1 folder whose parent is a
                    // non-type-1 folder at depth 2 is therefore not found.
                    if (itemType == 1 || depth <= 1)
                        GetCalendarFolders(calendars, (string.IsNullOrEmpty(folderName) ? name.ToString() : folderName + "\\" + (name != null ? name.ToString() : null)), subFolders, depth + 1);
                    Marshal.ReleaseComObject(subFolders);
                }
                catch (Exception ex)
                {
                    ApplicationLog.WriteError(ex);
                }
                finally
                {
                    // Released before GetNext, which moves along the sibling collection rather
                    // than this object.
                    Marshal.ReleaseComObject(folder);
                    // get next folder
                    folder = rootFolders.GetType().InvokeMember("GetNext", BindingFlags.InvokeMethod, null, rootFolders, null);
                }
            }
        }
    }
}
