/*
 * Drives the one-page wizard for an Outlook calendar timeline. OnViewLoaded copies an edited
 * timeline's title and category setting into the bound properties. It then lists the profile's
 * calendar folders on a worker thread, checking those the timeline already uses. Moving on runs
 * AddOrUpdateTimeline, which either rejects an empty selection through Error or writes the page
 * into a new or the edited timeline and hands it to State.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Finkit.ManicTime.Client.Main.Views;
using Finkit.ManicTime.Client.Views;
using Finkit.ManicTime.Common.Localization;
using Finkit.ManicTime.Shared.Helpers;

namespace ClientPlugins.Timelines.OutlookCalendar.Wizard
{
    /// <summary>
    /// Single wizard page for adding or editing an Outlook calendar timeline: the mail profile's
    /// calendar folders to check and whether categories make the groups. Finishing here commits
    /// the timeline through State.
    /// </summary>
    public class AddOutlookCalendarSourceTimelineViewModel : WizardModel<TimelineEditorWizardState>
    {
        private readonly ITimelineFactory timelineFactory;
        private string title;
        /// <summary>
        /// New timelines group by category unless the user clears the box; an edited timeline's
        /// value replaces this on load.
        /// </summary>
        private bool useCategories = true;
        private OutlookCalendarModelItem[] calendarList;
        private Exception error;

        public AddOutlookCalendarSourceTimelineViewModel(ITimelineFactory timelineFactory)
        {
            this.timelineFactory = timelineFactory;
            this.Name = Translation.Current["Timelines_OutlookCalendar"];
            this.Title = Translation.Current["Timelines_OutlookCalendar"];
        }

        public string Title
        {
            get => this.title;
            set
            {
                if (this.title == value)
                    return;
                this.title = value;
                this.OnPropertyChanged(nameof(this.Title));
            }
        }

        public bool UseCategories
        {
            get => this.useCategories;
            set
            {
                if (this.useCategories == value)
                    return;
                this.useCategories = value;
                this.OnPropertyChanged(nameof(this.UseCategories));
            }
        }

        public OutlookCalendarModelItem[] CalendarList
        {
            get => this.calendarList;
            set
            {
                // Compared by reference, so a new array holding the same folders still raises a
                // notification and the list rebinds.
                if (this.calendarList == value)
                    return;
                this.calendarList = value;
                this.OnPropertyChanged(nameof(this.CalendarList));
            }
        }

        public Exception Error
        {
            get => this.error;
            set
            {
                if (this.error == value)
                    return;
                this.error = value;
                this.OnPropertyChanged(nameof(this.Error));
                // Reached only when the value changes, so assigning the same exception object
                // again shows nothing.
                ViewHelper.ShowError(this.WindowHost, this.error);
            }
        }

        /// <summary>
        /// Lists the calendar folders, those of an edited timeline checked; Outlook is started off
        /// the UI thread.
        /// </summary>
        public override async void OnViewLoaded(bool isReloaded)
        {
            base.OnViewLoaded(isReloaded);
            var editedTimeline = (OutlookCalendarTimeline)this.State.EditedTimeline;
            if (editedTimeline != null)
            {
                this.Title = editedTimeline.DisplayName;
                this.UseCategories = editedTimeline.UseCategories;
            }

            try
            {
                this.IsRefreshing = true;
                // Run on the thread pool so starting Outlook does not freeze the view; the await
                // resumes on the UI context because ConfigureAwait is not used.
                var folders = await Task.Run(OutlookCalendarImporter.GetAllCalendarFolders);
                // A folder starts checked when the edited timeline already has a calendar with its
                // id; when adding a new timeline, all folders start unchecked.
                this.CalendarList = folders
                    .Select(folder => new OutlookCalendarModelItem
                    {
                        OutlookCalendarFolder = folder,
                        IsChecked = editedTimeline != null && editedTimeline.OutlookCalendars.Any(calendar => calendar.OutlookCalendarId == folder.Id)
                    })
                    .ToArray();
            }
            catch (Exception ex)
            {
                this.Error = ex;
            }
            finally
            {
                // Cleared in finally so the busy state ends on failure too.
                this.IsRefreshing = false;
            }
        }

        /// <summary>
        /// Moving on commits the timeline; false keeps the wizard on this page.
        /// </summary>
        public override Task<bool> CanMoveToNextPage() => Task.FromResult(this.AddOrUpdateTimeline());

        /// <summary>
        /// The checked folders become the timeline's calendars; with none checked the timeline is
        /// left as it was.
        /// </summary>
        private bool AddOrUpdateTimeline()
        {
            // A list that never loaded, for example after a failed load, counts as empty and leads
            // to the at-least-one error.
            var checkedFolders = (this.CalendarList ?? []).Where(x => x.IsChecked).Select(x => x.OutlookCalendarFolder).ToArray();
            if (!checkedFolders.Any())
            {
                // The message is a translation key, not display text.
                this.Error = new ArgumentException("Timelines_OutlookCalendar_AtLeastOne");
                return false;
            }

            var timeline = (OutlookCalendarTimeline)this.State.EditedTimeline;
            if (timeline == null)
            {
                // A new timeline gets the plug-in's type and source names and an empty source
                // address.
                timeline = (OutlookCalendarTimeline)this.timelineFactory.Create(OutlookCalendarPlugin.TimelineTypeName, OutlookCalendarPlugin.TimelineTypeName);
                timeline.SourceTypeName = OutlookCalendarPlugin.SourceTypeName;
                timeline.SourceAddress = string.Empty;
            }

            // An empty title falls back to the translated default name.
            timeline.DisplayName = !string.IsNullOrEmpty(this.Title) ? this.Title : Translation.Current["Timelines_OutlookCalendar"];
            timeline.UseCategories = this.UseCategories;
            // The calendar list is replaced, not merged: unchecked calendars drop out, and each
            // colour comes from a fresh RandomColorGenerator call with the folder name.
            timeline.OutlookCalendars = checkedFolders
                .Select(folder => new OutlookCalendar { Name = folder.Name, OutlookCalendarId = folder.Id, Color = RandomColorGenerator.GetRandomColor(folder.Name) })
                .ToList();

            // State is checked again because the local variable has already been filled for a new
            // timeline.
            if (this.State.EditedTimeline == null)
                this.State.AddTimeline(timeline);
            else
                this.State.UpdateTimeline(timeline);
            return true;
        }

        /// <summary>
        /// There is no next page; with IsLastPage true, this page finishes the wizard.
        /// </summary>
        public override WizardModel<TimelineEditorWizardState> GetNextPage() => null;

        public override bool IsLastPage => true;
    }
}
