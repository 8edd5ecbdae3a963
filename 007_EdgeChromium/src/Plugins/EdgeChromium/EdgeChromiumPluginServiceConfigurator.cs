/*
 * Registers EdgeChromium92UrlRetreiver as a singleton IDocumentRetreiver when the plug-in
 * configures its services.
 */
using ManicTime;
using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;
using Microsoft.Extensions.DependencyInjection;

namespace Plugins.EdgeChromium;

public class EdgeChromiumPluginServiceConfigurator : IServiceConfigurator
{
    public void ConfigureServices(IServiceCollection services)
    {
        services.AddSingleton<IDocumentRetreiver, EdgeChromium92UrlRetreiver>();
    }
}
