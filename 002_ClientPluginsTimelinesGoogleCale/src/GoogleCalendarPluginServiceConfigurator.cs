/*
 * Registers the plugin's Google Calendar services with dependency injection: one shared instance
 * of each service, and a new wizard view model for every request.
 */
using ClientPlugins.Timelines.GoogleCalendar.Wizard;
using Finkit.ManicTime.Shared.Plugins.ServiceProviders.Manager;
using Microsoft.Extensions.DependencyInjection;

namespace ClientPlugins.Timelines.GoogleCalendar;

public class GoogleCalendarPluginServiceConfigurator : ManicTime.IServiceConfigurator
{
    private readonly PluginContext pluginContext;

    public GoogleCalendarPluginServiceConfigurator(PluginContext pluginContext)
    {
        this.pluginContext = pluginContext;
    }

    public void ConfigureServices(IServiceCollection services)
    {
        // Built here so it gets the plugin's content directory; the container then reuses this one
        // instance.
        services.AddSingleton<GoogleCalendarService>(
            new GoogleCalendarService(pluginContext.ContentDir)
        );
        // The container creates this on first request and fills its constructor parameters from
        // registered services.
        services.AddSingleton<GoogleCalendarActivityFetcher>();
        services.AddSingleton<GoogleCalendarImporter>();
        services.AddSingleton<GoogleCalendarDayViewLoader>();
        // Each add-timeline dialog gets its own page.
        services.AddTransient<AddGoogleCalendarTimelineViewModel>();
    }
}
