using ManicTime;
using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;
using Microsoft.Extensions.DependencyInjection;

namespace Plugins.Visio
{
    // Implementation of the IServiceConfigurator ManicTime Client interface.
    public class VisioPluginServiceConfigurator : IServiceConfigurator
    {
        /// <summary>
        /// Registered as a singleton, so one VisioRetriever instance and its document cache serve
        /// every lookup for the whole client session.
        /// </summary>
        public void ConfigureServices(IServiceCollection services)
        {
            // Register our custom implementation of the IDocumentRetreiver
            services.AddSingleton<IDocumentRetreiver, VisioRetriever>();
        }
    }
}
