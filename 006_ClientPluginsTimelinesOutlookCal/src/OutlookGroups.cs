/*
 * Holds the groups used when activities are assigned by Outlook category: the category groups plus
 * one replaceable default group that also sits in the list. A fixed table maps Outlook category
 * color codes 0 to 25 to RGB colors, and GetGroup picks a group for an event from its category
 * string.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Finkit.ManicTime.Plugins.Groups;
using Finkit.ManicTime.Shared.Helpers;

namespace ClientPlugins.Timelines.OutlookCalendar
{
    public class OutlookGroups : List<Group>
    {
        /// <summary>
        /// Also an element of the list while it is set, so list lookups can return it like any
        /// category group.
        /// </summary>
        private Group defaultGroup;

        public Group DefaultGroup
        {
            get { return defaultGroup; }
        }

        public void SetDefaultGroup(Group defaultGroup)
        {
            // Removing the previous default keeps at most one default in the list. The new one is
            // added at the end, so a category group with the same DisplayName is found first.
            if (Contains(this.defaultGroup)) Remove(this.defaultGroup);
            this.defaultGroup = defaultGroup;
            Add(this.defaultGroup);
        }

        public static int MapOutlookColorToColor(int outlookColor)
        {
            // Codes outside 0 to 25 throw ArgumentOutOfRangeException.
            switch (outlookColor)
            {
                case 0: return ColorHelper.RgbValuesToColor(240, 240, 240);
                case 1: return ColorHelper.RgbValuesToColor(255, 128, 128);
                case 2: return ColorHelper.RgbValuesToColor(255, 192, 128);
                case 3: return ColorHelper.RgbValuesToColor(255, 255, 128);
                case 4: return ColorHelper.RgbValuesToColor(128, 255, 128);
                case 5: return ColorHelper.RgbValuesToColor(128, 255, 255);
                case 6: return ColorHelper.RgbValuesToColor(128, 192, 255);
                case 7: return ColorHelper.RgbValuesToColor(128, 128, 255);
                case 8: return ColorHelper.RgbValuesToColor(192, 128, 255);
                case 9: return ColorHelper.RgbValuesToColor(255, 128, 255);
                case 10: return ColorHelper.RgbValuesToColor(192, 192, 192);
                case 11: return ColorHelper.RgbValuesToColor(192, 255, 255);
                case 12: return ColorHelper.RgbValuesToColor(192, 255, 192);
                case 13: return ColorHelper.RgbValuesToColor(160, 160, 160);
                case 14: return ColorHelper.RgbValuesToColor(105, 105, 105);
                case 15: return ColorHelper.RgbValuesToColor(64, 64, 64);
                case 16: return ColorHelper.RgbValuesToColor(255, 255, 192);
                case 17: return ColorHelper.RgbValuesToColor(128, 255, 192);
                case 18: return ColorHelper.RgbValuesToColor(192, 128, 128);
                case 19: return ColorHelper.RgbValuesToColor(47, 178, 47);
                case 20: return ColorHelper.RgbValuesToColor(53, 124, 217);
                case 21: return ColorHelper.RgbValuesToColor(255, 255, 0);
                case 22: return ColorHelper.RgbValuesToColor(255, 128, 0);
                case 23: return ColorHelper.RgbValuesToColor(192, 0, 0);
                case 24: return ColorHelper.RgbValuesToColor(0, 255, 255);
                case 25: return ColorHelper.RgbValuesToColor(207, 102, 5);
            }

            throw new ArgumentOutOfRangeException("Not expected value of category color code.");
        }

        public Group GetGroup(string categories)
        {
            // SetDefaultGroup must be called before this, even for events that have categories.
            if (DefaultGroup == null)
                throw new Exception("Configuration is not valid. There are no groups to assign activity to.");

            if (string.IsNullOrEmpty(categories)) return DefaultGroup;

            // "Work; Personal" gives "Work". The match below is exact and case-sensitive, and a
            // name with no matching group falls back to the default.
            string categoryName = categories.Split(';').First().Trim();

            var result = this.FirstOrDefault(p => p.DisplayName == categoryName);
            if (result == null) result = DefaultGroup;
            return result;
        }
    }
}
