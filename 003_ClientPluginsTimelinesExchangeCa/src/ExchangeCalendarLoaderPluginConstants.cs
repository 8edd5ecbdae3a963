/*
 * Holds the one identifier used as both the source type name and the timeline type name.
 */
#nullable disable
namespace ClientPlugins.Timelines.ExchangeCalendar
{
    public class ExchangeCalendarLoaderPluginConstants
    {
        public const string SourceTypeName = "ManicTime/ExchangeCalendar";

        public const string TimelineTypeName = "ManicTime/ExchangeCalendar";
    }
}
