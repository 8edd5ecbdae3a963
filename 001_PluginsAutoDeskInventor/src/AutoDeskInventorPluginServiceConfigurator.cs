/*
 * Registers the Inventor document retriever as the IDocumentRetreiver service, so the tracker can
 * read the active Inventor document through COM.
 */
using ManicTime;
using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;
using Microsoft.Extensions.DependencyInjection;

namespace Plugins.AutoDeskInventor
{
    public class AutoDeskInventorPluginServiceConfigurator : IServiceConfigurator
    {
        public void ConfigureServices(IServiceCollection services)
        {
            // A single instance keeps its per-window document cache across calls, so a busy
            // Inventor still yields the last document.
            services.AddSingleton<IDocumentRetreiver,InventorRetriever>();
        }
    }
}
