/*
 * Tests OutlookGroups: the fixed category colour table and the choice of group. A group is chosen
 * by an event's first category, falling back to a default group held in the same collection.
 */
using ClientPlugins.Timelines.OutlookCalendar;
using Finkit.ManicTime.Plugins.Groups;

namespace Plugins.Tests;

public class OutlookGroupsTests
{
    [Fact]
    public void EachCategoryColourIndexMapsAndAnotherThrows()
    {
        // Indexes 0 to 25 give 26 distinct colours; 1 gives 0xFF8080, and -1 and 26 throw.
        Assert.Equal(26, Enumerable.Range(0, 26).Select(OutlookGroups.MapOutlookColorToColor).Distinct().Count());
        Assert.Equal(0xFF8080, OutlookGroups.MapOutlookColorToColor(1));
        Assert.Throws<ArgumentOutOfRangeException>(() => OutlookGroups.MapOutlookColorToColor(-1));
        Assert.Throws<ArgumentOutOfRangeException>(() => OutlookGroups.MapOutlookColorToColor(26));
    }

    [Fact]
    public void GroupIsTheFirstCategorysElseTheDefault()
    {
        var groups = new OutlookGroups();
        // With no groups and no default, a lookup throws instead of returning null.
        Assert.Throws<Exception>(() => groups.GetGroup("Work"));

        var work = new Group { DisplayName = "Work" };
        var calendar = new Group { DisplayName = "Calendar" };
        groups.Add(work);
        groups.SetDefaultGroup(calendar);

        // Only the first category before ";" decides: "Travel; Work" falls back to the default.
        // The match is case-sensitive, so "work" does too, and so does an empty string.
        Assert.Same(work, groups.GetGroup("Work; Travel"));
        Assert.Same(calendar, groups.GetGroup("Travel; Work"));
        Assert.Same(calendar, groups.GetGroup("work"));
        Assert.Same(calendar, groups.GetGroup(""));
    }

    [Fact]
    public void NewDefaultGroupReplacesTheOldOneAndKeepsCategoryGroups()
    {
        var work = new Group { DisplayName = "Work" };
        var first = new Group { DisplayName = "Calendar" };
        var second = new Group { DisplayName = "Team" };
        var groups = new OutlookGroups { work };

        groups.SetDefaultGroup(first);
        groups.SetDefaultGroup(second);

        // The second default replaces the first in the collection, and the category group is kept.
        Assert.Equal([work, second], groups);
        Assert.Same(second, groups.DefaultGroup);
    }
}
