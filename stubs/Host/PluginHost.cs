using System.Reflection;
using System.Text.Json;
using ClientPlugins.Timelines.ExchangeCalendar;
using ClientPlugins.Timelines.GoogleCalendar;
using Finkit.ManicTime.Client.ActivityTimelines;
using Finkit.ManicTime.Client.Plugins;
using Finkit.ManicTime.Client.Timelines.Messaging;
using Finkit.ManicTime.Client.Views;
using Finkit.ManicTime.Common;
using Finkit.ManicTime.Common.Localization;
using Finkit.ManicTime.Common.Servers.Repositories;
using Finkit.ManicTime.Plugins;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.AppSettings;
using Finkit.ManicTime.Shared.Plugins;
using Finkit.ManicTime.Shared.Plugins.ServiceProviders.Manager;
using Google.Apis.Auth.OAuth2.Responses;
using Google.Apis.Util.Store;
using ManicTime;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace Host;

/// <summary>
/// Does the host's part: loads the plug-in assemblies (NNN_*.dll beside this program), lets each
/// service configurator register its services beside the host's, then starts each [Plugin] class.
/// A plug-in that fails to start is kept in Failures and the rest go on.
/// </summary>
public sealed class PluginHost : IDisposable
{
    private readonly List<object> plugins = new List<object>();

    public PluginHost(string dataDir)
    {
        string settingsFile = Path.Combine(dataDir, "settings.json");
        Settings = new GlobalAppSettings(dataDir, File.Exists(settingsFile)
            ? JsonSerializer.Deserialize<Dictionary<string, JsonElement>>(File.ReadAllText(settingsFile))
            : new Dictionary<string, JsonElement>());

        var services = new ServiceCollection();
        services.AddLogging(logging => logging.AddConsole(options => options.LogToStandardErrorThreshold = LogLevel.Trace));
        services.AddSingleton(Settings);
        services.AddSingleton<ITimelineTypeRegistry>(Registry);
        services.AddSingleton<ISourceTypeRegistry>(Registry);
        services.AddSingleton<ITimelineFactory>(Registry);
        services.AddSingleton<ITimelineEntityFactory>(Registry);
        services.AddSingleton<ITranslator>(Translation.Current);
        services.AddSingleton<IPE, NoCancellation>();
        services.AddSingleton<TimelinesMessageClient>();

        var pluginTypes = new List<(Type Type, PluginContext Context)>();
        foreach (string file in Directory.GetFiles(AppContext.BaseDirectory, "???_*.dll").Order())
        {
            Assembly assembly = Assembly.LoadFrom(file);
            string name = assembly.GetName().Name;
            var context = new PluginContext { Spec = name, AssemblyDir = Path.GetDirectoryName(file), ContentDir = Path.Combine(dataDir, name) };
            Directory.CreateDirectory(context.ContentDir);
            Contexts[name] = context;
            foreach (Type type in LoadableTypes(assembly))
            {
                if (type.GetCustomAttribute<PluginAttribute>() != null)
                    pluginTypes.Add((type, context));
                else if (typeof(IServiceConfigurator).IsAssignableFrom(type))
                    Start(type, () => ((IServiceConfigurator)Construct(type, context)).ConfigureServices(services));
            }
        }

        Services = services.BuildServiceProvider();
        foreach (var (type, context) in pluginTypes)
            Start(type, () => plugins.Add(Construct(type, context)));
    }

    public GlobalAppSettings Settings { get; }
    public TimelineRegistry Registry { get; } = new TimelineRegistry();
    public ServiceProvider Services { get; }
    public Dictionary<string, PluginContext> Contexts { get; } = new Dictionary<string, PluginContext>();
    public List<(string Name, Exception Error)> Failures { get; } = new List<(string, Exception)>();

    /// <summary>
    /// A timeline as the host keeps it: its type name and properties, from a JSON file. Text
    /// values are kept as strings, the others as JSON until the timeline reads them.
    /// </summary>
    public Timeline LoadTimeline(string file)
    {
        using JsonDocument json = JsonDocument.Parse(File.ReadAllText(file));
        string typeName = json.RootElement.GetProperty("TypeName").GetString();
        Timeline timeline = Registry.Create(typeName, typeName);
        foreach (JsonProperty property in json.RootElement.GetProperty("Properties").EnumerateObject())
            timeline.Properties[property.Name] = property.Value.ValueKind == JsonValueKind.String ? property.Value.GetString() : property.Value.Clone();
        ApplySignIn(timeline, json.RootElement);
        return timeline;
    }

    /// <summary>
    /// The sign-in stand-in: a timeline file may carry the session that signing in would have
    /// made, and it is put where the plug-in reads it.
    /// </summary>
    private void ApplySignIn(Timeline timeline, JsonElement file)
    {
        if (timeline is GoogleCalendarTimeline google && file.TryGetProperty("GoogleAccessToken", out JsonElement token))
            new FileDataStore(Contexts[timeline.TimelineType.Spec].ContentDir, true).StoreAsync(google.TimelineKey,
                new TokenResponse { AccessToken = token.GetString(), ExpiresInSeconds = 3600, IssuedUtc = DateTime.UtcNow }).Wait();
        if (timeline is ExchangeCalendarTimeline exchange && exchange.AccessToken != null)
            Services.GetRequiredService<Office365Credentials>().SetGlobalCredentialsFromTimelineOptions(exchange);
    }

    public void Dispose()
    {
        foreach (IDisposable plugin in plugins.OfType<IDisposable>())
            plugin.Dispose();
        Services?.Dispose();
    }

    /// <summary>Types whose load fails, such as WPF views where WPF is absent, are left out.</summary>
    private static IEnumerable<Type> LoadableTypes(Assembly assembly)
    {
        try
        {
            return assembly.GetTypes();
        }
        catch (ReflectionTypeLoadException exception)
        {
            return exception.Types.Where(type => type != null);
        }
    }

    private void Start(Type type, Action start)
    {
        try
        {
            start();
        }
        catch (Exception exception)
        {
            Failures.Add((type.FullName, exception));
        }
    }

    private object Construct(Type type, PluginContext context)
    {
        ConstructorInfo constructor = type.GetConstructors().Single();
        object[] arguments = constructor.GetParameters().Select(parameter => Resolve(parameter.ParameterType, context)).ToArray();
        return constructor.Invoke(BindingFlags.DoNotWrapExceptions, null, arguments, null);
    }

    private object Resolve(Type type, PluginContext context)
    {
        if (type == typeof(PluginContext))
            return context;
        if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(Func<>))
            return GetType().GetMethod(nameof(CreateFactory), BindingFlags.NonPublic | BindingFlags.Instance)
                .MakeGenericMethod(type.GetGenericArguments()).Invoke(this, null);
        return Services.GetRequiredService(type);
    }

    private Func<T> CreateFactory<T>() => () => Services.GetRequiredService<T>();

    private sealed class NoCancellation : IPE
    {
        public bool IsCancellationPending() => false;
    }
}
