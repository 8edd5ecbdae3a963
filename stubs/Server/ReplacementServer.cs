// Replacement server for the calendar services that can't be reached here: answers the Google
// Calendar, Microsoft Graph and Exchange Web Services requests that the plug-ins make, from a JSON
// data file, on 127.0.0.1 (see the README for the file's form).
using System.Globalization;
using System.Net;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Xml.Linq;

namespace Server;

public sealed class ReplacementServer : IDisposable
{
    private const int GooglePageSize = 250;
    private const int GraphPageSize = 10;
    private static readonly XNamespace Soap = "http://schemas.xmlsoap.org/soap/envelope/";
    private static readonly XNamespace Messages = "http://schemas.microsoft.com/exchange/services/2006/messages";
    private static readonly XNamespace Types = "http://schemas.microsoft.com/exchange/services/2006/types";

    private readonly JsonNode data;
    private readonly HttpListener listener = new HttpListener();

    public ReplacementServer(string dataFile, int port)
    {
        data = JsonNode.Parse(File.ReadAllText(dataFile));
        BaseAddress = $"http://127.0.0.1:{port}/";
        listener.Prefixes.Add(BaseAddress);
        listener.Start();
        _ = Task.Run(ServeAsync);
    }

    public string BaseAddress { get; }

    public void Dispose() => listener.Close();

    private async Task ServeAsync()
    {
        while (listener.IsListening)
        {
            HttpListenerContext context;
            try
            {
                context = await listener.GetContextAsync();
            }
            catch (HttpListenerException)
            {
                return;
            }
            _ = Task.Run(() => Answer(context));
        }
    }

    private void Answer(HttpListenerContext context)
    {
        HttpListenerRequest request = context.Request;
        string path = request.Url.AbsolutePath;
        (int status, string contentType, string body) = path.StartsWith("/EWS/") ? AnswerExchange(request)
            : request.Headers["Authorization"] != "Bearer " + (string)data["accessToken"] ? (401, "application/json", "{\"error\":{\"code\":401,\"message\":\"Invalid Credentials\"}}")
            : path.StartsWith("/calendar/v3/") ? AnswerGoogle(path["/calendar/v3/".Length..], request)
            : path.StartsWith("/v1.0/") ? AnswerGraph(path["/v1.0/".Length..], request)
            : (404, "text/plain", "not found");
        byte[] bytes = Encoding.UTF8.GetBytes(body);
        context.Response.StatusCode = status;
        context.Response.ContentType = contentType;
        context.Response.OutputStream.Write(bytes);
        context.Response.Close();
    }

    private (int, string, string) AnswerGoogle(string path, HttpListenerRequest request)
    {
        JsonArray calendars = data["google"]["calendars"].AsArray();
        string[] parts = path.Split('/').Select(Uri.UnescapeDataString).ToArray();
        if (path == "users/me/calendarList")
            return Json(new JsonObject { ["items"] = new JsonArray(calendars.Select(calendar => WithoutEvents(calendar)).ToArray()) });
        if (path == "colors")
            return Json(new JsonObject { ["calendar"] = data["google"]["colors"].DeepClone() });
        if (parts.Length == 3 && parts[0] == "calendars" && parts[2] == "events")
        {
            JsonNode calendar = calendars.FirstOrDefault(c => (string)c["id"] == parts[1]);
            if (calendar == null)
                return (404, "application/json", "{\"error\":{\"code\":404,\"message\":\"Not Found\"}}");
            JsonNode[] events = Overlapping(calendar["events"].AsArray(), GoogleTime, request.QueryString["timeMin"], request.QueryString["timeMax"]);
            // The page token is a plain item offset, unlike Google's opaque tokens: with 23 events
            // and maxResults 10, token "10" gives items 10 to 19 and nextPageToken "20".
            int skip = int.Parse(request.QueryString["pageToken"] ?? "0");
            int size = int.Parse(request.QueryString["maxResults"] ?? GooglePageSize.ToString());
            var page = new JsonObject { ["items"] = new JsonArray(events.Skip(skip).Take(size).Select(e => e.DeepClone()).ToArray()) };
            if (skip + size < events.Length)
                page["nextPageToken"] = (skip + size).ToString();
            return Json(page);
        }
        return (404, "text/plain", "not found");
    }

    private (int, string, string) AnswerGraph(string path, HttpListenerRequest request)
    {
        JsonArray calendars = data["graph"]["calendars"].AsArray();
        string[] parts = path.Split('/').Select(Uri.UnescapeDataString).ToArray();
        if (path == "me/mailboxSettings/timeZone")
            return Json(new JsonObject { ["value"] = (string)data["graph"]["timeZone"] });
        if (path == "me/calendars")
            return GraphPage(request, calendars.Select(calendar => WithoutEvents(calendar)).ToArray());
        if (parts.Length == 4 && parts[0] == "me" && parts[1] == "calendars" && parts[3] == "calendarView")
        {
            JsonNode calendar = calendars.FirstOrDefault(c => (string)c["id"] == parts[2]);
            if (calendar == null)
                return (404, "application/json", "{\"error\":{\"code\":\"ErrorItemNotFound\"}}");
            // A missing startDateTime or endDateTime leaves that side open, where Microsoft Graph
            // rejects a calendarView request that lacks either.
            return GraphPage(request, Overlapping(calendar["events"].AsArray(), GraphTime,
                request.QueryString["startDateTime"], request.QueryString["endDateTime"]));
        }
        return (404, "text/plain", "not found");
    }

    private (int, string, string) GraphPage(HttpListenerRequest request, JsonNode[] items)
    {
        // $top is not read, so each page holds at most ten items, where Microsoft Graph honours
        // $top.
        int skip = int.Parse(request.QueryString["$skip"] ?? "0");
        var page = new JsonObject { ["value"] = new JsonArray(items.Skip(skip).Take(GraphPageSize).Select(item => item.DeepClone()).ToArray()) };
        if (skip + GraphPageSize < items.Length)
        {
            var query = System.Web.HttpUtility.ParseQueryString(request.Url.Query);
            query["$skip"] = (skip + GraphPageSize).ToString();
            page["@odata.nextLink"] = new UriBuilder(request.Url) { Query = query.ToString() }.Uri.AbsoluteUri;
        }
        return Json(page);
    }

    /// <summary>EWS FindItem on the calendar with basic credentials, as a SOAP answer.</summary>
    private (int, string, string) AnswerExchange(HttpListenerRequest request)
    {
        string expected = "Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes($"{data["ewsUser"]}:{data["ewsPassword"]}"));
        if (request.Headers["Authorization"] != expected)
            return (401, "text/plain", "unauthorized");

        // Each request under /EWS/ is read as a FindItem on a CalendarView, whatever operation the
        // envelope names, and MaxEntriesReturned is not read, so all matching items come back at
        // once.
        XElement view = XDocument.Load(request.InputStream).Descendants(Messages + "CalendarView").Single();
        JsonNode[] items = Overlapping(data["ews"]["items"].AsArray(), (item, field) => DateTimeOffset.Parse((string)item[field], CultureInfo.InvariantCulture),
            (string)view.Attribute("StartDate"), (string)view.Attribute("EndDate"));
        var answer = new XDocument(new XElement(Soap + "Envelope", new XElement(Soap + "Body",
            new XElement(Messages + "FindItemResponse", new XElement(Messages + "ResponseMessages",
                new XElement(Messages + "FindItemResponseMessage", new XAttribute("ResponseClass", "Success"),
                    new XElement(Messages + "ResponseCode", "NoError"),
                    new XElement(Messages + "RootFolder", new XAttribute("TotalItemsInView", items.Length),
                        new XElement(Types + "Items", items.Select(item => new XElement(Types + "CalendarItem",
                            new XElement(Types + "ItemId", new XAttribute("Id", (string)item["id"])),
                            new XElement(Types + "Subject", (string)item["subject"]),
                            new XElement(Types + "Categories", item["categories"]?.AsArray().Select(c => new XElement(Types + "String", (string)c))),
                            new XElement(Types + "Start", (string)item["start"]),
                            new XElement(Types + "End", (string)item["end"]),
                            new XElement(Types + "IsAllDayEvent", item["isAllDay"]?.GetValue<bool>() ?? false),
                            new XElement(Types + "Location", (string)item["location"])))))))))));
        return (200, "text/xml; charset=utf-8", answer.ToString());
    }

    /// <summary>The items that end after from and start before to, in start order.</summary>
    private static JsonNode[] Overlapping(JsonArray items, Func<JsonNode, string, DateTimeOffset> time, string from, string to)
    {
        DateTimeOffset start = from == null ? DateTimeOffset.MinValue : ParseTime(from);
        DateTimeOffset end = to == null ? DateTimeOffset.MaxValue : ParseTime(to);
        return items.Where(item => time(item, "end") > start && time(item, "start") < end).OrderBy(item => time(item, "start")).ToArray();
    }

    private static DateTimeOffset GoogleTime(JsonNode item, string field) =>
        ParseTime((string)(item[field]["dateTime"] ?? item[field]["date"]));

    private static DateTimeOffset GraphTime(JsonNode item, string field) => ParseTime((string)item[field]["dateTime"]);

    /// <summary>A time without an offset is UTC.</summary>
    private static DateTimeOffset ParseTime(string time) =>
        DateTimeOffset.Parse(time, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal);

    private static JsonNode WithoutEvents(JsonNode calendar)
    {
        JsonObject copy = calendar.DeepClone().AsObject();
        copy.Remove("events");
        return copy;
    }

    private static (int, string, string) Json(JsonNode body) => (200, "application/json; charset=utf-8", body.ToJsonString());
}
