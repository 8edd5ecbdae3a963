/*
 * Adds the plugin's services to dependency injection: the day view loader and activity fetcher as
 * singletons shared by every resolution, and the add-timeline view model as transient.
 */
using Finkit.ManicTime.Shared.Plugins;
using Microsoft.Extensions.DependencyInjection;
using ClientPlugins.Timelines.OutlookCalendar.Wizard;

namespace ClientPlugins.Timelines.OutlookCalendar
{
    public class OutlookCalendarPluginServiceConfigurator : ManicTime.IServiceConfigurator
	{
		public void ConfigureServices(IServiceCollection services)
		{
			services.AddSingleton<OutlookCalendarDayViewLoader>();
			services.AddSingleton<OutlookCalendarActivityFetcher>();
			// Each add-timeline dialog gets its own page.
			services.AddTransient<AddOutlookCalendarSourceTimelineViewModel>();
		}
	}
}
