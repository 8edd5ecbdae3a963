/*
 * Tests the Google Calendar timeline against the replacement server, with a timeline file holding
 * a token and the calendars "work" and "home". It covers the day view loader, the activity
 * fetcher's ordering and the edit wizard's error display. "refused-token" produces an Unauthorized
 * failure in both the loader callback and the wizard.
 */
using ClientPlugins.Timelines.GoogleCalendar.Wizard;
using Finkit.ManicTime.Client.Views;
using Finkit.ManicTime.Client.Views.DayView;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Timelines;
using Host;
using Microsoft.Extensions.DependencyInjection;

namespace Plugins.Tests;

public class GoogleCalendarTests
{
    private const string TimelineType = "ManicTime/GoogleCalendar";

    [Fact]
    public void DayViewGivesTheTimedEventsOfTheChosenCalendarsClippedToTheDay()
    {
        var (results, error) = LoadDay("example-token");

        Assert.Null(error);
        // Night build review starts at midnight. Planning, which the fetcher returns for the same
        // day, is absent here.
        Assert.Equal(
            [
                "2026-12-14 00:00|2026-12-14 01:00|Work|Night build review",
                "2026-12-14 09:00|2026-12-14 09:15|Work|Standup (Room 2)",
                "2026-12-14 15:00|2026-12-14 15:30|Home|Dentist (Main St)"
            ],
            results.Single().Value.Activities.Select(Describe));
    }

    [Fact]
    public void FailingRequestReachesTheCallbackWithoutResult()
    {
        var (results, error) = LoadDay("refused-token");

        // On failure the callback still gets one entry for the timeline, with a null result and
        // the error.
        Assert.Null(results.Single().Value);
        Assert.Contains("Unauthorized", error.Message);
    }

    [Fact]
    public void FetcherGivesNewestDayFirstAndLatestEndingFirstWithinADay()
    {
        using PluginHost host = TestData.NewHostWithServer();
        Timeline timeline = host.LoadTimeline(Timeline("example-token"));
        // Day numbers count days since 0001-01-01, so day + 1 bounds a single day.
        int day = DateOnly.Parse("2026-12-14").DayNumber;

        var activities = host.Registry.ActivityFetchers[TimelineType].Enumerate(timeline, day, day + 1, null, default);

        // Within the day, items come latest-ending first: Dentist ends at 15:30, Standup at 09:15,
        // Night build review at 01:00.
        Assert.Equal(["Planning", "Dentist (Main St)", "Standup (Room 2)", "Night build review"], activities.Select(a => a.DisplayName));
    }

    [Fact]
    public async Task EditWizardShowsTheErrorWhenTheCalendarListFailsToLoad()
    {
        using PluginHost host = TestData.NewHostWithServer();
        var page = host.Services.GetRequiredService<AddGoogleCalendarTimelineViewModel>();
        page.State = new TimelineEditorWizardState { EditedTimeline = host.LoadTimeline(Timeline("refused-token")) };
        var shown = new TaskCompletionSource<Exception>();
        // The task completes when Error changes, which happens asynchronously after the load
        // fails.
        page.PropertyChanged += (sender, args) => { if (args.PropertyName == "Error") shown.TrySetResult(page.Error); };

        // Loading the view starts fetching the calendar list with the edited timeline's token.
        page.OnViewLoaded(false);

        Assert.Contains("Unauthorized", (await shown.Task.WaitAsync(TimeSpan.FromSeconds(30))).Message);
        Assert.False(page.ConnectionSuccessful);
    }

    private static (Dictionary<Timeline, DayViewLoadResult> Results, Exception Error) LoadDay(string token)
    {
        using PluginHost host = TestData.NewHostWithServer();
        Timeline timeline = host.LoadTimeline(Timeline(token));
        var loaded = new TaskCompletionSource<(Dictionary<Timeline, DayViewLoadResult>, Exception)>();

        host.Registry.DayViewLoaders[TimelineType].BeginLoad(new Dictionary<Timeline, object> { [timeline] = null },
            new DateTime(2026, 12, 14), new DateTime(2026, 12, 15), (results, error) => loaded.TrySetResult((results, error)));

        // Wait blocks for up to 30 seconds; a load that never calls back becomes a
        // TimeoutException.
        return loaded.Task.Wait(TimeSpan.FromSeconds(30)) ? loaded.Task.Result : throw new TimeoutException();
    }

    /// <summary>
    /// The token sits at the top level; TimelineKey and the calendar ids sit in Properties.
    /// </summary>
    private static string Timeline(string token) => TestData.WriteTimeline($$"""
        { "TypeName": "{{TimelineType}}", "GoogleAccessToken": "{{token}}",
          "Properties": { "TimelineKey": "test", "CalendarsToShow": [ "work", "home" ] } }
        """);

    /// <summary>
    /// Shared with the Exchange tests as one comparable line: start, end, group and name.
    /// </summary>
    internal static string Describe(Activity activity) =>
        $"{activity.StartTime:yyyy-MM-dd HH:mm}|{activity.EndTime:yyyy-MM-dd HH:mm}|{activity.Group.DisplayName}|{activity.DisplayName}";
}
