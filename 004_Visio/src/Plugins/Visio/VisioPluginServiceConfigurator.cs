namespace Plugins.Visio
{
    // Implementation of the IServiceConfigurator ManicTime Client interface.
    public class VisioPluginServiceConfigurator : global::ManicTime.IServiceConfigurator
    {
        /// <summary>
        /// Registered as a singleton, so one VisioRetriever instance and its document cache serve
        /// every lookup for the whole client session.
        /// </summary>
        public void ConfigureServices(Microsoft.Extensions.DependencyInjection.IServiceCollection services)
        {
            // Register our custom implementation of the IDocumentRetreiver
            Microsoft.Extensions.DependencyInjection.ServiceCollectionServiceExtensions.AddSingleton<ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking.IDocumentRetreiver, VisioRetriever>(services);
        }
    }
}
