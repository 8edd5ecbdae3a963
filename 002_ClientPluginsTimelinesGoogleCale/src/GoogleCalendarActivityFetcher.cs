/*
 * Supplies calendar activities for a timeline by asking the importer for one day's events at a
 * time, newest day first. Enumerate reads the day start shift once, turns each day number into
 * start and end times, and yields that day's events ordered by descending end time. The importer
 * receives factory callbacks so the groups and activities it builds belong to the given timeline.
 */
using Finkit.ManicTime.Client.Plugins;
using Finkit.ManicTime.Plugins;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Groups;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared;
using Finkit.ManicTime.Shared.AppSettings;
using Finkit.ManicTime.Shared.ManicTimeGrammar;
using Finkit.ManicTime.Shared.DayStartShifting;
using ManicTime.GoogleCalendar;
using System;
using System.Collections.Generic;
using System.Linq;
using Finkit.ManicTime.Common;
namespace ClientPlugins.Timelines.GoogleCalendar
{
	public class GoogleCalendarActivityFetcher : IActivityFetcher
	{
		public GoogleCalendarActivityFetcher(ITimelineEntityFactory timelineEntityFactory, GoogleCalendarImporter googleCalendarImporter, GlobalAppSettings globalAppSettings)
		{
			_timelineEntityFactory = timelineEntityFactory;
			_googleCalendarImporter = googleCalendarImporter;
			_globalAppSettings = globalAppSettings;
		}

		/// <summary>
		/// The method runs lazily as an iterator, so each day's import happens only when the caller
		/// reads that far. If startDate is greater than endDate, nothing is yielded.
		/// </summary>
		public IEnumerable<Activity> Enumerate(Timeline timeline, int startDate, int endDate, string query, DefaultNodeBehavior defaultNodeBehavior)
		{
			var dayStartShift = _globalAppSettings.GetSnapshot().GetDayStartShift();
			for (int i = endDate; i >= startDate; i--)
			{

				// The cast throws InvalidCastException if the timeline is not a
				// GoogleCalendarTimeline.
				var activities = _googleCalendarImporter.GetEvents(((GoogleCalendarTimeline)timeline).TimelineKey, () => _timelineEntityFactory.Create<Group>(timeline), () => _timelineEntityFactory.Create<Activity>(timeline), ((GoogleCalendarTimeline)timeline).CalendarsToShow, i.AsStartDateTime(dayStartShift), i.AsEndDateTime(dayStartShift));
				foreach (var activity in activities.OrderByDescending(a => a.EndTime))
				{
					yield return activity;
				}
			}
		}
		private readonly ITimelineEntityFactory _timelineEntityFactory;
		private readonly GoogleCalendarImporter _googleCalendarImporter;
		private readonly GlobalAppSettings _globalAppSettings;
	}
}
