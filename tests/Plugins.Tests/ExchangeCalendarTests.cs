/*
 * Tests the Exchange calendar timeline against the replacement server. The day view loader gets
 * items of the default calendar that overlap the day. The importer is called directly with
 * factories, the Office 365 service and a fixed password decryptor. It uses a Graph session or,
 * without one, user name and password over Exchange Web Services. Timeline files are JSON whose
 * Properties are spliced from fragments.
 */
using ClientPlugins.Timelines.ExchangeCalendar;
using Finkit.ManicTime.Client.Views.DayView;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Groups;
using Finkit.ManicTime.Plugins.Timelines;
using Host;
using Microsoft.Extensions.DependencyInjection;

namespace Plugins.Tests;

public class ExchangeCalendarTests
{
    /// <summary>
    /// The session fragment is a token valid far into the future, spliced into Properties by
    /// Timeline.
    /// </summary>
    private const string Session = """ "AccessToken": "example-token", "ValidUntilUtc": "2099-01-01T00:00:00Z", "SerializedTokenCache": [] """;
    private static readonly DateTime Day = new DateTime(2026, 12, 14);

    [Fact]
    public async Task DayViewGivesTheDefaultCalendarsItemsThatOverlapTheDay()
    {
        using PluginHost host = TestData.NewHostWithServer();
        Timeline timeline = host.LoadTimeline(Timeline(Session));
        var loaded = new TaskCompletionSource<(Dictionary<Timeline, DayViewLoadResult>, Exception)>();

        host.Registry.DayViewLoaders["ManicTime/ExchangeCalendar"].BeginLoad(new Dictionary<Timeline, object> { [timeline] = null },
            Day, Day.AddDays(1), (results, error) => loaded.TrySetResult((results, error)));

        // The callback completes the task; the wait fails the test after 30 seconds instead of
        // hanging.
        var (results, error) = await loaded.Task.WaitAsync(TimeSpan.FromSeconds(30));
        Assert.Null(error);
        // The day view keeps Night deploy's start of 23:30 on the previous day. Only the default
        // calendar appears.
        Assert.Equal(
            [
                "2026-12-13 23:30|2026-12-14 00:30|Calendar|Night deploy",
                "2026-12-14 00:00|2026-12-15 00:00|Calendar|Company day",
                "2026-12-14 09:00|2026-12-14 09:15|Calendar|Standup"
            ],
            results[timeline].Activities.Select(GoogleCalendarTests.Describe));
    }

    [Fact]
    public void ImporterGivesTheSelectedCalendarsItemsWithLocationCategoriesAndAllDayItemsOnTheirOwnDay()
    {
        using PluginHost host = TestData.NewHostWithServer();
        // Two calendars are selected by id, so Birthdays items are imported too.
        string timeline = Timeline(Session + """, "SelectedCalendars": [ "calendar", "birthdays" ] """);
        Activity[] activities = Import(host, timeline, Day);

        // The importer clips Night deploy to start at midnight. It appends the location in
        // parentheses and the categories in brackets joined by ", ". Order is normalised because
        // the importer's order is not asserted.
        Assert.Equal(
            [
                "2026-12-14 00:00|2026-12-14 00:30|Calendar|Night deploy",
                "2026-12-14 00:00|2026-12-15 00:00|Birthdays|Ann's birthday",
                "2026-12-14 00:00|2026-12-15 00:00|Calendar|Company day",
                "2026-12-14 09:00|2026-12-14 09:15|Calendar|Standup (Room 2) [Team, Daily]"
            ],
            activities.Select(GoogleCalendarTests.Describe).Order());
        // Birthdays has an empty colour, as Graph sends it for a calendar whose colour was never set.
        Assert.Equal(0xA4B1DB, activities.Single(a => a.Group.DisplayName == "Birthdays").Group.Color);
        // The next day gives only Review, so the all-day items of the 14th do not spill into it.
        Assert.Equal(["Review (Room 5)"], Import(host, timeline, Day.AddDays(1)).Select(a => a.DisplayName));
    }

    [Fact]
    public void ImporterPutsTheDefaultCalendarInTheDefaultGroupWhenNoneIsSelected()
    {
        using PluginHost host = TestData.NewHostWithServer();

        // Without SelectedCalendars, every activity lands in the "(My calendar)" group.
        Assert.All(Import(host, Timeline(Session), Day), activity => Assert.Equal("(My calendar)", activity.Group.DisplayName));
    }

    [Fact]
    public void ImporterReadsTheCalendarThroughExchangeWebServicesWithUserNameAndPassword()
    {
        using PluginHost host = TestData.NewHostWithServer();
        // With no session, the user name and password select Exchange Web Services. Import's
        // decryptor turns "encrypted" into the example password.
        string timeline = Timeline(""" "UserName": "ann@example.com", "Password": "encrypted" """);

        Assert.Equal(
            [
                "2026-12-14 00:00|2026-12-15 00:00|My calendar|Holiday",
                "2026-12-14 10:00|2026-12-14 11:00|My calendar|Budget (Room 1) [Finance/Q4]"
            ],
            Import(host, timeline, Day).Select(GoogleCalendarTests.Describe).Order());
    }

    [Fact]
    public void ImporterThrowsWithNeitherSessionNorCredentials()
    {
        using PluginHost host = TestData.NewHostWithServer();

        // Empty Properties leave no way to connect, and the import throws.
        Assert.Throws<Exception>(() => Import(host, Timeline(""), Day));
    }

    private static Activity[] Import(PluginHost host, string timelineFile, DateTime day)
    {
        var timeline = (ExchangeCalendarTimeline)host.LoadTimeline(timelineFile);
        // Group and activity factories, the range [day, day + 1), the host's Office 365 service
        // and a decryptor that ignores its input.
        return ExchangeCalendarImporter.GetEvents(timeline, () => new Group(), () => new Activity(), day, day.AddDays(1),
            host.Services.GetRequiredService<Office365CalendarService>(), encrypted => "example-password", TimeSpan.Zero);
    }

    /// <summary>
    /// With $$, single braces are literal JSON and {{properties}} is interpolated.
    /// </summary>
    private static string Timeline(string properties) =>
        TestData.WriteTimeline($$"""{ "TypeName": "ManicTime/ExchangeCalendar", "Properties": { {{properties}} } }""");
}
