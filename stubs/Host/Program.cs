using System.Globalization;
using System.Reflection;
using Finkit.ManicTime.Client.Views.DayView;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Timelines;
using Host;
using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;
using Microsoft.Extensions.DependencyInjection;

// The example host. Usage: Host COMMAND [--data DIR] [--name value ...], commands as in the README.
var options = new Dictionary<string, string>();
for (int i = 1; i + 1 < args.Length; i += 2)
    options[args[i].TrimStart('-')] = args[i + 1];
string Option(string name, string fallback = null) => options.GetValueOrDefault(name, fallback);
DateTime Time(string name) => DateTime.Parse(Option(name), CultureInfo.InvariantCulture);

using var host = new PluginHost(Path.GetFullPath(Option("data", "data")));
switch (args.FirstOrDefault())
{
    case "plugins":
        Console.WriteLine("plug-ins: " + string.Join(", ", host.Contexts.Keys));
        foreach (IDocumentRetreiver retriever in Retrievers())
        {
            var attribute = retriever.GetType().GetCustomAttribute<DocumentRetreiverAttribute>();
            Console.WriteLine($"document retriever: {retriever.GetType().FullName}, call order {attribute.CallOrder}, cache {attribute.DocumentCacheOption}");
        }
        foreach (string typeName in host.Registry.TimelineTypes.Keys)
            Console.WriteLine($"timeline type: {typeName}, source type: {host.Registry.SourceTypes.ContainsKey(typeName)}, " +
                $"day-view loader: {host.Registry.DayViewLoaders.ContainsKey(typeName)}, activity fetcher: {host.Registry.ActivityFetchers.ContainsKey(typeName)}, " +
                $"wizard page: {host.Registry.WizardFactories.ContainsKey(typeName)}");
        foreach (var (name, error) in host.Failures)
            Console.WriteLine($"failed to start: {name}: {Describe(error)}");
        break;

    case "document":
        var application = new ApplicationInfo
        {
            ProcessName = Option("process"),
            WindowTitle = Option("title", ""),
            ProductMajorPart = Option("version") is string version ? int.Parse(version) : null,
            ProcessId = int.Parse(Option("pid", "0")),
            WindowHandle = nint.Parse(Option("handle", "0"))
        };
        DocumentInfo document = null;
        foreach (IDocumentRetreiver retriever in Retrievers())
        {
            try
            {
                document = retriever.GetDocument(application);
            }
            catch (Exception exception)
            {
                Console.WriteLine($"error in {retriever.GetType().FullName}: {Describe(exception)}");
            }
            if (document != null)
                break;
        }
        Console.WriteLine(document == null ? "no document" : $"group: {document.DocumentGroupName}\nname: {document.DocumentName}\ntype: {document.DocumentType}");
        break;

    case "dayview":
        Timeline timeline = host.LoadTimeline(Option("timeline"));
        var loaded = new TaskCompletionSource<(Dictionary<Timeline, DayViewLoadResult> Results, Exception Error)>();
        host.Registry.DayViewLoaders[timeline.TypeName].BeginLoad(new Dictionary<Timeline, object> { [timeline] = null },
            Time("from"), Time("to"), (results, error) => loaded.TrySetResult((results, error)));
        var (results, loadError) = await loaded.Task.WaitAsync(TimeSpan.FromMinutes(2));
        Print(results.GetValueOrDefault(timeline)?.Activities ?? []);
        if (loadError != null)
            Console.WriteLine("error: " + Describe(loadError));
        break;

    case "fetch":
        Timeline fetched = host.LoadTimeline(Option("timeline"));
        try
        {
            Print(host.Registry.ActivityFetchers[fetched.TypeName].Enumerate(fetched,
                DateOnly.FromDateTime(Time("from")).DayNumber, DateOnly.FromDateTime(Time("to")).DayNumber, null, default));
        }
        catch (Exception exception)
        {
            Console.WriteLine("error: " + Describe(exception));
        }
        break;

    default:
        Console.WriteLine("commands: plugins, document, dayview, fetch (see the README)");
        return 1;
}
return 0;

IEnumerable<IDocumentRetreiver> Retrievers() => host.Services.GetServices<IDocumentRetreiver>()
    .OrderBy(retriever => retriever.GetType().GetCustomAttribute<DocumentRetreiverAttribute>()?.CallOrder ?? 0);

static string Describe(Exception exception) => $"{exception.GetBaseException().GetType().Name}: {exception.GetBaseException().Message}";

static void Print(IEnumerable<Activity> activities)
{
    foreach (Activity activity in activities)
        Console.WriteLine($"{activity.StartTime:yyyy-MM-dd HH:mm}  {activity.EndTime:yyyy-MM-dd HH:mm}  {activity.Group?.DisplayName}  {activity.DisplayName}");
}
