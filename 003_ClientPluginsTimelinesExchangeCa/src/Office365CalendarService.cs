/*
 * Fetches Office 365 calendars, their items and the mailbox time zone through DataAccessApi,
 * always with the access token held in the shared global credentials. Each public fetch first
 * calls RefreshCredentialsOnDemand, which re-authenticates when the token expires within five
 * minutes and, if a timeline was given, copies the new token and cache onto it and saves it
 * through the messaging client. GetSelectedCalendarsWithItems picks calendars by the timeline's
 * selection or falls back to the default calendars, then yields one CalendarWithItems per
 * calendar. GetActivities is a blocking wrapper that also records the mailbox time zone.
 */
using System.Runtime.CompilerServices;
using Finkit.ManicTime.Client.Main.Logic;
using Finkit.ManicTime.Client.Timelines.Messaging;
using Finkit.ManicTime.Shared.Helpers;
using ManicTime.Office365Calendar;
using ManicTime.Office365Calendar.Models;

namespace ClientPlugins.Timelines.ExchangeCalendar;

public class Office365CalendarService
{
    private readonly Office365Authentication _authentication;

    /// <summary>
    /// Each request reads AccessToken from this object right after RefreshCredentialsOnDemand, and
    /// SaveSession copies its fields onto a timeline.
    /// </summary>
    private readonly Office365Credentials _globalCredentials;

    private readonly TimelinesMessageClient _timelinesMessageClient;
    private readonly DataAccessApi _dataAccessApi;

    public Office365CalendarService(
        Office365Credentials globalCredentials,
        Office365Authentication authentication,
        TimelinesMessageClient timelinesMessageClient,
        DataAccessApi dataAccessApi)
    {
        _globalCredentials = globalCredentials;
        _authentication = authentication;
        _timelinesMessageClient = timelinesMessageClient;
        _dataAccessApi = dataAccessApi;
    }

    public async IAsyncEnumerable<CalendarWithItems> GetSelectedCalendarsWithItems(
        DateTime from,
        DateTime to,
        ExchangeCalendarTimeline timeline = null)
    {
        await RefreshCredentialsOnDemand(timeline).ConfigureAwait(false);

        var calendarData = await _dataAccessApi.GetCalendars(_globalCredentials.AccessToken).ConfigureAwait(false);

        string[] selectedCalendars = timeline?.SelectedCalendars;

        List<Office365CalendarData> calendarsToLoad;

        // A null selection (no timeline) and an empty one are treated alike and load only default
        // calendars; with a selection of "a" and "b", only calendars whose Id is "a" or "b" load,
        // and ids the API does not return are ignored.
        if (!selectedCalendars.IsNullOrEmpty())
        {
            calendarsToLoad = calendarData.Where(x => selectedCalendars.Contains(x.Id)).ToList();
        }
        else
        {
            calendarsToLoad = calendarData.Where(x => x.IsDefault).ToList();
        }

        foreach (var calendar in calendarsToLoad)
        {
            // Calendars are fetched one after another, and each calendar's items are fully
            // buffered before it is yielded, so a caller always gets a complete calendar.
            var items = await GetCalendarItemsAsync(calendar.Id, from, to).ToArrayAsync().ConfigureAwait(false);

            yield return new(calendar, items);
        }

        // Reads the token when enumerated, which is after the refresh at the top of the outer
        // method.
        async IAsyncEnumerable<CalendarItem> GetCalendarItemsAsync(string calendarId, DateTime itemsFrom, DateTime itemsTo)
        {
            await foreach (var item in _dataAccessApi.GetCalendarItemsForCalendar(_globalCredentials.AccessToken, calendarId, itemsFrom, itemsTo).ConfigureAwait(false))
            {
                yield return item;
            }
        }
    }

    /// <summary>
    /// Set by GetActivities: the mailbox time zone.
    /// </summary>
    public CalendarIntegrationSettings CalendarIntegrationSettings { get; private set; }

    /// <summary>
    /// The calendars that GetSelectedCalendarsWithItems picks without a timeline, each an event
    /// holding its items; the mailbox time zone goes into CalendarIntegrationSettings for the
    /// activities made from them. The requests use the shared credentials, the ones passed in.
    /// </summary>
    public IEnumerable<CalendarWithItems> GetActivities(DateTime from, DateTime to, Office365Credentials credentials)
    {
        // Blocks on the task; the time zone is fetched before the items, so
        // CalendarIntegrationSettings is set first. FindSystemTimeZoneById throws if this machine
        // has no zone with that id.
        Office365TimeZone timeZone = GetTimezoneSetting().Result;
        CalendarIntegrationSettings = new CalendarIntegrationSettings(TimeZoneInfo.FindSystemTimeZoneById(timeZone.TimeZone));
        // Called without a timeline, so only default calendars load and a refreshed token is not
        // saved to any timeline.
        return GetSelectedCalendarsWithItems(from, to).ToArrayAsync().Result;
    }

    public async Task<Office365CalendarData[]> GetCalendars(ExchangeCalendarTimeline timeline = null)
    {
        await RefreshCredentialsOnDemand(timeline).ConfigureAwait(false);

        return await _dataAccessApi.GetCalendars(_globalCredentials.AccessToken).ConfigureAwait(false);
    }

    public async Task<Office365CalendarViewModelItem[]> GetCalendarViewModelItems()
    {
        var calendars = await GetCalendars().ConfigureAwait(false);

        // Every calendar starts checked; a null or empty Color falls back to the default calendar
        // color, otherwise the color string is converted to ARGB.
        return calendars.Select(x => new Office365CalendarViewModelItem
            {
                Id = x.Id,
                Name = x.Name,
                IsChecked = true,
                CalendarColor = ClientColorHelper.FromArgb(x.Color.IsNullOrEmpty() ? Office365DefaultCalendarColor.Get() : ColorHelper.ToArgb(x.Color))
            })
            .ToArray();
    }

    public async Task<Office365TimeZone> GetTimezoneSetting(
        ExchangeCalendarTimeline timeline = null)
    {
        await RefreshCredentialsOnDemand(timeline).ConfigureAwait(false);

        return await _dataAccessApi.GetCalendarTimeZoneSetting(_globalCredentials.AccessToken).ConfigureAwait(false);
    }

    private async Task RefreshCredentialsOnDemand(ExchangeCalendarTimeline timeline, CancellationToken cancellationToken = default)
    {
        var expiryTime = TimeSpan.FromMinutes(5);

        // Example: a token valid until 12:03 at 12:00 gives 12:03 < 12:05, so it refreshes; one
        // valid until 12:10 is kept.
        if (_globalCredentials.ValidUntilUtc < DateTime.UtcNow.Add(expiryTime))
        {
            // Without a serialized token cache there is nothing to refresh silently, so the user
            // must log in.
            if (_globalCredentials.SerializedTokenCache == null)
            {
                // This is a user interactive login.
                await _authentication.AuthenticateAsync(cancellationToken).ConfigureAwait(false);
            }
            else
            {
                // This is non-interactive.
                await _authentication
                    .RefreshTokenSilentlyAsync(shouldAuthenticate: false, cancellationToken)
                    .ConfigureAwait(false);
            }

            // The timeline is only written after a refresh; otherwise it stays as it was.
            if (timeline != null)
            {
                SaveSession(timeline);
            }
        }
    }

    private void SaveSession(ExchangeCalendarTimeline timeline)
    {
        timeline.AccessToken = _globalCredentials.AccessToken;
        timeline.ValidUntilUtc = SharedDateTimeHelper.FormatIso8601(_globalCredentials.ValidUntilUtc);
        // Each element of the token cache is cast to int for storage on the timeline.
        timeline.SerializedTokenCache = _globalCredentials.SerializedTokenCache.Select(x => (int)x).ToArray();
        timeline.SerializedTokenCacheFormat = _globalCredentials.SerializedTokenCacheFormat;

        // Blocks on the save; the returned Timestamp is copied back so the in-memory timeline
        // matches the stored one.
        var savedTimeline = _timelinesMessageClient.SaveTimeline(timeline, default).Result;

        timeline.Timestamp = savedTimeline.Timestamp;
    }
}
