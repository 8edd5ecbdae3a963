/*
 * Fetches the user's calendars, calendar items and mailbox time zone from Microsoft Graph as JSON
 * mapped onto the Models types. Every request goes through Get, which adds the bearer token and
 * throws on a non-success status. List requests go through GetPages, which yields items lazily and
 * follows @odata.nextLink until a page has none. GetCalendars drains all pages into an array.
 * GetCalendarItemsForCalendar instead returns the lazy sequence, so its requests run only while
 * the caller enumerates it.
 */
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;
using ManicTime.Office365Calendar.Models;

namespace ManicTime.Office365Calendar;

/// <summary>
/// Microsoft Graph v1.0 requests with the bearer token, following the pages of each answer. The
/// base address is GRAPH_BASE_URL when set.
/// </summary>
public class DataAccessApi
{
    /// <summary>
    /// One client is shared by every instance and call, since HttpClient is meant to be reused.
    /// </summary>
    private static readonly HttpClient httpClient = new HttpClient();
    /// <summary>
    /// Web defaults match the camelCase JSON names to these PascalCase properties
    /// case-insensitively.
    /// </summary>
    private static readonly JsonSerializerOptions jsonOptions = new JsonSerializerOptions(JsonSerializerDefaults.Web);

    /// <summary>
    /// Read on each use, so changing the variable affects the next request.
    /// </summary>
    private static string BaseAddress => Environment.GetEnvironmentVariable("GRAPH_BASE_URL") ?? "https://graph.microsoft.com/v1.0/";

    public async Task<Office365CalendarData[]> GetCalendars(string accessToken) =>
        await GetPages<Office365CalendarData>(accessToken, BaseAddress + "me/calendars").ToArrayAsync().ConfigureAwait(false);

    /// <summary>The items of the calendar, occurrences of recurring ones included, that overlap the range.</summary>
    public IAsyncEnumerable<CalendarItem> GetCalendarItemsForCalendar(string accessToken, string calendarId, DateTime from, DateTime to) =>
        GetPages<CalendarItem>(accessToken, $"{BaseAddress}me/calendars/{Uri.EscapeDataString(calendarId)}/calendarView" +
            $"?startDateTime={Uri.EscapeDataString(new DateTimeOffset(from).ToString("o"))}&endDateTime={Uri.EscapeDataString(new DateTimeOffset(to).ToString("o"))}");

    public Task<Office365TimeZone> GetCalendarTimeZoneSetting(string accessToken) =>
        Get<Office365TimeZone>(accessToken, BaseAddress + "me/mailboxSettings/timeZone");

    private static async IAsyncEnumerable<T> GetPages<T>(string accessToken, string url)
    {
        while (url != null)
        {
            Page<T> page = await Get<Page<T>>(accessToken, url).ConfigureAwait(false);
            foreach (T item in page.Value)
                yield return item;
            url = page.NextLink;
        }
    }

    private static async Task<T> Get<T>(string accessToken, string url)
    {
        using var request = new HttpRequestMessage(HttpMethod.Get, url);
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
        using HttpResponseMessage response = await httpClient.SendAsync(request).ConfigureAwait(false);
        response.EnsureSuccessStatusCode();
        return await response.Content.ReadFromJsonAsync<T>(jsonOptions).ConfigureAwait(false);
    }

    private sealed class Page<T>
    {
        public T[] Value { get; set; }

        [JsonPropertyName("@odata.nextLink")]
        public string NextLink { get; set; }
    }
}
