// Replacement for the Google.Apis.Calendar.v3 package, which is not served: the calendar-list,
// events and colours requests of the Calendar API v3, on the served Google.Apis client library.
// The base address is GOOGLE_CALENDAR_BASE_URL when set.
using Google.Apis.Calendar.v3.Data;
using Google.Apis.Discovery;
using Google.Apis.Requests;
using Google.Apis.Services;
using Google.Apis.Util;
using Newtonsoft.Json;

namespace Google.Apis.Calendar.v3
{
    public class CalendarService : BaseClientService
    {
        public CalendarService(Initializer initializer) : base(initializer)
        {
            CalendarList = new CalendarListResource(this);
            Events = new EventsResource(this);
            Colors = new ColorsResource(this);
        }

        public override string Name => "calendar";
        public override string BaseUri => Environment.GetEnvironmentVariable("GOOGLE_CALENDAR_BASE_URL") ?? "https://www.googleapis.com/calendar/v3/";
        public override string BasePath => "calendar/v3/";
        public override IList<string> Features => Array.Empty<string>();

        public virtual CalendarListResource CalendarList { get; }
        public virtual EventsResource Events { get; }
        public virtual ColorsResource Colors { get; }

        /// <summary>
        /// Only the read-only scope is defined here, while the library's Scope class also lists the
        /// other calendar scopes.
        /// </summary>
        public static class Scope
        {
            public const string CalendarReadonly = "https://www.googleapis.com/auth/calendar.readonly";
        }
    }

    /// <summary>A GET request whose properties marked as parameters go into its path or query.</summary>
    public abstract class CalendarRequest<TResponse> : ClientServiceRequest<TResponse>
    {
        protected CalendarRequest(IClientService service) : base(service)
        {
            InitParameters();
        }

        public override string HttpMethod => "GET";

        /// <summary>
        /// Only properties marked with RequestParameter are registered, so these requests lack the
        /// standard query parameters that the library's calendar requests add, such as fields, key
        /// and quotaUser.
        /// </summary>
        protected override void InitParameters()
        {
            base.InitParameters();
            foreach (var property in GetType().GetProperties())
            {
                if (property.GetCustomAttributes(typeof(RequestParameterAttribute), true).FirstOrDefault() is RequestParameterAttribute parameter)
                    RequestParameters.Add(parameter.Name, new Parameter
                    {
                        Name = parameter.Name,
                        IsRequired = parameter.Type == RequestParameterType.Path,
                        ParameterType = parameter.Type == RequestParameterType.Path ? "path" : "query"
                    });
            }
        }
    }

    public class CalendarListResource(IClientService service)
    {
        public virtual ListRequest List() => new ListRequest(service);

        /// <summary>
        /// The only query parameter here is pageToken, whereas the library's request also takes
        /// maxResults, minAccessRole, showDeleted, showHidden and syncToken.
        /// </summary>
        public class ListRequest(IClientService service) : CalendarRequest<CalendarList>(service)
        {
            [RequestParameter("pageToken", RequestParameterType.Query)]
            public virtual string PageToken { get; set; }

            public override string MethodName => "list";
            public override string RestPath => "users/me/calendarList";
        }
    }

    public class EventsResource(IClientService service)
    {
        public virtual ListRequest List(string calendarId) => new ListRequest(service) { CalendarId = calendarId };

        /// <summary>
        /// The query parameters are limited to those below, whereas the library's request also has
        /// others such as maxResults, orderBy, q, timeZone and syncToken.
        /// </summary>
        public class ListRequest(IClientService service) : CalendarRequest<Events>(service)
        {
            [RequestParameter("calendarId", RequestParameterType.Path)]
            public virtual string CalendarId { get; set; }

            /// <summary>RFC 3339 time: events that end after it.</summary>
            [RequestParameter("timeMin", RequestParameterType.Query)]
            public virtual string TimeMinRaw { get; set; }

            /// <summary>RFC 3339 time: events that start before it.</summary>
            [RequestParameter("timeMax", RequestParameterType.Query)]
            public virtual string TimeMaxRaw { get; set; }

            /// <summary>Recurring events as their single occurrences.</summary>
            [RequestParameter("singleEvents", RequestParameterType.Query)]
            public virtual bool? SingleEvents { get; set; }

            [RequestParameter("pageToken", RequestParameterType.Query)]
            public virtual string PageToken { get; set; }

            public override string MethodName => "list";
            public override string RestPath => "calendars/{calendarId}/events";
        }
    }

    public class ColorsResource(IClientService service)
    {
        public virtual GetRequest Get() => new GetRequest(service);

        public class GetRequest(IClientService service) : CalendarRequest<Colors>(service)
        {
            public override string MethodName => "get";
            public override string RestPath => "colors";
        }
    }
}

namespace Google.Apis.Calendar.v3.Data
{
    /// <summary>
    /// The library's response classes also carry fields like kind and etag, and its lists carry
    /// nextSyncToken; these classes keep only what is shown.
    /// </summary>
    public class CalendarList
    {
        [JsonProperty("items")] public virtual IList<CalendarListEntry> Items { get; set; }
        [JsonProperty("nextPageToken")] public virtual string NextPageToken { get; set; }
    }

    public class CalendarListEntry
    {
        [JsonProperty("id")] public virtual string Id { get; set; }
        [JsonProperty("summary")] public virtual string Summary { get; set; }
        [JsonProperty("description")] public virtual string Description { get; set; }
        [JsonProperty("colorId")] public virtual string ColorId { get; set; }
        [JsonProperty("backgroundColor")] public virtual string BackgroundColor { get; set; }
    }

    public class Events
    {
        [JsonProperty("items")] public virtual IList<Event> Items { get; set; }
        [JsonProperty("nextPageToken")] public virtual string NextPageToken { get; set; }
    }

    public class Event
    {
        [JsonProperty("id")] public virtual string Id { get; set; }
        [JsonProperty("summary")] public virtual string Summary { get; set; }
        [JsonProperty("location")] public virtual string Location { get; set; }
        [JsonProperty("description")] public virtual string Description { get; set; }
        [JsonProperty("start")] public virtual EventDateTime Start { get; set; }
        [JsonProperty("end")] public virtual EventDateTime End { get; set; }
    }

    /// <summary>An all-day event has a date ("yyyy-mm-dd"), a timed one an RFC 3339 time.</summary>
    public class EventDateTime
    {
        /// <summary>
        /// Only the two strings are kept here, while the library's class also has timeZone and
        /// typed views of dateTime.
        /// </summary>
        [JsonProperty("date")] public virtual string Date { get; set; }
        [JsonProperty("dateTime")] public virtual string DateTimeRaw { get; set; }
    }

    public class Colors
    {
        /// <summary>
        /// Only calendar colours are read here, while the library's Colors also holds event colours
        /// under "event".
        /// </summary>
        [JsonProperty("calendar")] public virtual IDictionary<string, ColorDefinition> Calendar { get; set; }
    }

    public class ColorDefinition
    {
        [JsonProperty("background")] public virtual string Background { get; set; }
        [JsonProperty("foreground")] public virtual string Foreground { get; set; }
    }
}
