/*
 * Runs a single wizard page that connects a timeline to Google Calendar. For a new timeline, the
 * Authorize command asks the service for credentials under a freshly generated key and then loads
 * the calendar list. For an existing timeline, the list is loaded when the view loads, using the
 * timeline's stored key, and its saved calendars come pre-checked. Leaving the page runs
 * AddOrUpdateTimeline on the UI dispatcher, which needs at least one checked calendar before it
 * adds or updates the timeline in the wizard state. Sign-in, list loading and validation share
 * mCredentials, CalendarList and Error, from which ConnectionSuccessful is derived.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using Finkit.ManicTime.Client.Main.Views;
using Finkit.ManicTime.Client.Views;
using Finkit.ManicTime.Common;
using Finkit.ManicTime.Common.Core;
using Finkit.ManicTime.Common.Localization;
using Finkit.ManicTime.Shared.Helpers;
using Google.Apis.Auth.OAuth2;

namespace ClientPlugins.Timelines.GoogleCalendar.Wizard
{
    public class AddGoogleCalendarTimelineViewModel : WizardModel<TimelineEditorWizardState>
    {
        private readonly ITimelineFactory mTimelineFactory;
        private readonly GoogleCalendarService mService;

        public DelegateCommand AuthorizeCommand { get; private set; }

        private string mTitle;
        public string Title
        {
            get => mTitle;
            set
            {
                if (mTitle == value)
                    return;
                mTitle = value;
                OnPropertyChanged("Title");
            }
        }

        private bool mConnectionStatusVisible;
        public bool ConnectionStatusVisible
        {
            get => mConnectionStatusVisible;
            set
            {
                if (mConnectionStatusVisible == value)
                    return;

                mConnectionStatusVisible = value;
                OnPropertyChanged("ConnectionStatusVisible");
                // ConnectionSuccessful has no backing field, so it is announced here too; bound
                // views re-read it each time the status area is shown or hidden.
                OnPropertyChanged("ConnectionSuccessful");
            }
        }

        private Exception mError;
        public Exception Error
        {
            get => mError;
            set
            {
                if (mError == value)
                    return;

                mError = value;
                OnPropertyChanged("Error");
                // Each change is passed to ViewHelper.ShowError, including the change back to null
                // at the start of Authorize.
                ViewHelper.ShowError(this.WindowHost, mError);
            }
        }

        private GoogleCalendarListItem[] mCalendarList;
        public GoogleCalendarListItem[] CalendarList
        {
            get => mCalendarList;
            set
            {
                if (mCalendarList == value)
                    return;

                mCalendarList = value;
                OnPropertyChanged("CalendarList");
            }
        }

        private bool mCalendarListVisible;
        public bool CalendarListVisible
        {
            get => mCalendarListVisible;
            set
            {
                if (mCalendarListVisible == value)
                    return;

                mCalendarListVisible = value;
                OnPropertyChanged("CalendarListVisible");
            }
        }

        private string mConnectionErrorHelpTopic;
        public string ConnectionErrorHelpTopic
        {
            get => mConnectionErrorHelpTopic;
            set
            {
                if (mConnectionErrorHelpTopic == value)
                    return;

                mConnectionErrorHelpTopic = value;
                OnPropertyChanged("ConnectionErrorHelpTopic");
            }
        }

        private UserCredential mCredentials;

        /// <summary>
        /// Holds only when there is a timeline being edited or credentials from sign-in, and no
        /// error is set; editing a timeline whose list load threw gives false.
        /// </summary>
        public bool ConnectionSuccessful
        {
            get
            {
                if (State.EditedTimeline != null || mCredentials != null)
                {
                    return Error == null;
                }

                return false;
            }
        }

        private CancellationTokenSource mCancellationTokenSource;
        /// <summary>
        /// Made once per view model, then used to request credentials, to fetch the list for a new
        /// timeline and as the new timeline's TimelineKey, so all three refer to the same key.
        /// </summary>
        private readonly string mTimelineKey = Guid.NewGuid().ToString();

        public AddGoogleCalendarTimelineViewModel(ITimelineFactory timelineFactory, GoogleCalendarService googleCalendarService)
        {
            mTimelineFactory = timelineFactory;
            mService = googleCalendarService;
            this.Name = Translation.Current["Timelines_GoogleCalendar_NameAndHelp"];
            this.Title = Translation.Current["Timelines_GoogleCalendar_NameAndHelp"];
            this.HelpTopic = WebTopics.HelpAddGoogleTimeline;
            this.AuthorizeCommand = new DelegateCommand(Authorize);
            this.ConnectionErrorHelpTopic = WebTopics.AuthenticationIssues;
        }

        public override async void OnViewLoaded(bool isReloaded)
        {
            base.OnViewLoaded(isReloaded);
            // A null EditedTimeline means a new timeline is being created; an edited one already
            // has its key, so it loads its list without signing in.
            var first = State.EditedTimeline == null;

            if (!first)
            {
                Title = string.IsNullOrEmpty(State.EditedTimeline.DisplayName) ? Translation.Current["Timelines_GoogleCalendar"] : State.EditedTimeline.DisplayName;
                try
                {
                    await LoadCalendarList();
                }
                catch (Exception ex)
                {
                    Error = ex;
                }
            }

            // Sign-in is offered only for a new timeline.
            this.AuthorizeCommand.CanExecute = first;
        }

        /// <summary>
        /// Runs as the command handler with no awaiting caller, so every exception is caught here
        /// and turned into Error.
        /// </summary>
        private async void Authorize()
        {
            // A new attempt starts with no error, so a success after a failure shows as one.
            Error = null;
            ConnectionStatusVisible = false;
            try
            {
                IsRefreshing = true;
                this.mCancellationTokenSource = new CancellationTokenSource();
                ShowCancelButton = true;

                await this.RequestCredentials(this.mCancellationTokenSource.Token);
            }
            catch (OperationCanceledException)
            {
            }
            catch (Exception ex)
            {
                // Clearing credentials after a failure keeps ConnectionSuccessful false and skips
                // the list load below.
                this.mCredentials = null;
                Error = ex;
            }
            finally
            {
                ShowCancelButton = false;
                IsRefreshing = false;
                // With the source cleared, OnCancel does nothing once the sign-in has finished.
                this.mCancellationTokenSource = null;
            }

            try
            {
                // Runs only once sign-in gave credentials, so a failed or cancelled sign-in does
                // not start another one.
                if (mCredentials != null)
                    await LoadCalendarList();
            }
            catch (Exception ex)
            {
                Error = ex;
            }

            // Tells bindings to re-read IsLastPage now that the sign-in attempt is over.
            OnPropertyChanged("IsLastPage");
            ConnectionStatusVisible = true;
        }

        private async Task LoadCalendarList()
        {
            // Null for a new timeline, which selects the branch that fetches the list by
            // mTimelineKey.
            var editedTimeline = (GoogleCalendarTimeline)State.EditedTimeline;

            // get full list
            if (editedTimeline == null)
            {
                CalendarList = await mService.GetCalendarList(mTimelineKey);
            }
            else
            {
                // get already attached to timeline list too
                CalendarList = await mService.GetCalendarList(editedTimeline.TimelineKey);

                if (editedTimeline.CalendarsToShow != null)
                {
                    // Pre-checks saved calendars: with saved ids {a, b} and a fetched list {a, c},
                    // only a is checked, and b is dropped when the timeline is saved again.
                    CalendarList.Each(x => { if (editedTimeline.CalendarsToShow.Contains(x.Id)) x.IsChecked = true; });
                }
            }

            CalendarListVisible = true;
        }

        // validate
        public override async Task<bool> CanMoveToNextPage()
        {
            // The pool task hands AddOrUpdateTimeline synchronously back to the UI dispatcher,
            // because it sets bound properties and can show errors; its bool result becomes the
            // answer.
            return await Task.Factory.StartNew(() => Application.Current.Dispatcher.Invoke(() => this.AddOrUpdateTimeline()));
        }

        private async Task<bool> RequestCredentials(CancellationToken token)
        {
            // The token lets OnCancel abort a pending sign-in, which ends as
            // OperationCanceledException in Authorize.
            mCredentials = await mService.GetCredentialsAsync(mTimelineKey, token);
            return mCredentials != null;
        }

        private bool AddOrUpdateTimeline()
        {
            // Hidden before validating and shown again only when validation fails.
            ConnectionStatusVisible = false;
            GoogleCalendarTimeline timeline;
            if (State.EditedTimeline == null)
            {
                // A new timeline cannot be created before a successful sign-in.
                if (mCredentials == null)
                    return false;

                // The factory's result is cast to GoogleCalendarTimeline, so it must return that
                // type for this timeline type name.
                timeline = (GoogleCalendarTimeline)this.mTimelineFactory.Create(GoogleCalendarPlugin.TimelineTypeName, GoogleCalendarPlugin.TimelineTypeName);
                timeline.SourceTypeName = GoogleCalendarPlugin.SourceTypeName;
                timeline.TimelineKey = mTimelineKey;
                timeline.SourceAddress = string.Empty;
            }
            else
            {
                timeline = (GoogleCalendarTimeline)State.EditedTimeline;
            }

            timeline.DisplayName = !string.IsNullOrEmpty(Title) ? Title : Translation.Current["Timelines_GoogleCalendar"];
            // Both new and edited timelines get a fixed 20-minute update interval.
            timeline.UpdateInterval = TimeSpan.FromMinutes(20);
            // CalendarList stays null until LoadCalendarList succeeds; with no list nothing is
            // checked.
            var checkedCalendars = this.CalendarList?.Where(x => x.IsChecked).ToArray() ?? new GoogleCalendarListItem[0];
            if (!checkedCalendars.Any())
            {
                // Setting Error shows it and makes ConnectionSuccessful false.
                this.Error = new ArgumentException("Timelines_GoogleCalendar_AtLeastOne");
                ConnectionStatusVisible = true;
                return false;
            }

            // Only the calendar ids are kept on the timeline; LoadCalendarList matches them
            // against a fresh list the next time the timeline is edited.
            timeline.CalendarsToShow = checkedCalendars.Select(x => x.Id).ToArray();

            if (State.EditedTimeline == null)
            {
                this.State.AddTimeline(timeline);
            }
            else
            {
                this.State.UpdateTimeline(timeline);
            }

            return true;
        }

        /// <summary>
        /// The wizard has only this page, so there is no next page.
        /// </summary>
        public override WizardModel<TimelineEditorWizardState> GetNextPage() => null;
        public override bool IsLastPage => true;

        protected override void OnCancel()
        {
            // Acts only while a sign-in is pending: it cancels the sign-in and closes the wizard
            // with Cancel.
            if (this.mCancellationTokenSource != null)
            {
                this.mCancellationTokenSource.Cancel();
                this.mCancellationTokenSource.Dispose();
                this.OnCloseRequested(MessageButtons.Cancel);
                return;
            }
        }
    }
}
