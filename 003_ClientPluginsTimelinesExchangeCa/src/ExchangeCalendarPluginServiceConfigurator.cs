/*
 * Registers the plugin's services with the dependency injection container. All of them are
 * singletons except the add-timeline view model, which is transient so each request for it gets a
 * new instance.
 */
using ClientPlugins.Timelines.ExchangeCalendar.Wizard;
using ManicTime;
using ManicTime.Office365Calendar;
using Microsoft.Extensions.DependencyInjection;

namespace ClientPlugins.Timelines.ExchangeCalendar
{
    public class ExchangeCalendarPluginServiceConfigurator : IServiceConfigurator
    {
        public void ConfigureServices(IServiceCollection services)
        {
            services.AddSingleton<ExchangeCalendarDayViewLoader>();
            services.AddSingleton<Office365Authentication>();
            services.AddSingleton<Office365Credentials>();
            services.AddSingleton<ExchangeCalendarActivityFetcher>();
            // This transient registration is what the Func factory injected into
            // ExchangeCalendarPlugin resolves against.
            services.AddTransient<AddExchangeCalendarSourceTimelineViewModel>();
            services.AddSingleton<DataAccessApi>();
            services.AddSingleton<Office365CalendarService>();
        }
    }
}
