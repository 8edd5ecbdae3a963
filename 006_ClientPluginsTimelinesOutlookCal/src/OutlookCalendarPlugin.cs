using Finkit.ManicTime.Shared.Plugins;

namespace ClientPlugins.Timelines.OutlookCalendar
{
    	[ Plugin ]
	public class OutlookCalendarPlugin
	{
		private const string DisplayNameKey = "ManicTime.Plugin.OutlookCalendar.Name";
		
		/// <summary>
		/// The source type and the timeline type share one name, so both constants must change
		/// together.
		/// </summary>
		public const string SourceTypeName = "ManicTime/OutlookCalendar";
		public const string TimelineTypeName = "ManicTime/OutlookCalendar";
	}
}
