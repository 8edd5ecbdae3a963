/*
 * Drives the wizard page that creates or edits an Exchange calendar timeline: it signs in through
 * the Office 365 authentication object and lets the user pick calendars. When the page loads for
 * an existing timeline, it copies the saved title, interval and credentials and starts a
 * connection test at once; for a new timeline the test waits for TestConnectionCommand. A test
 * refreshes the token, loads the calendar list from the calendar service and checks the calendars
 * the timeline already uses, while OnCancel can abort it through a shared CancellationTokenSource.
 * CanMoveToNextPage then runs on the UI dispatcher, writes the settings and checked calendars onto
 * the timeline, and adds or updates it in the wizard state, refusing when no calendar is checked.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using Finkit.ManicTime.Client.Main.Views;
using Finkit.ManicTime.Client.Views;
using Finkit.ManicTime.Common;
using Finkit.ManicTime.Common.Core;
using Finkit.ManicTime.Common.Localization;
using Finkit.ManicTime.Shared.Helpers;
using Finkit.ManicTime.Shared.Logging;
using ManicTime.Office365Calendar;
#pragma warning disable CS1998

namespace ClientPlugins.Timelines.ExchangeCalendar.Wizard
{
    /// <summary>
    /// Single final page of the wizard. Each bindable property setter returns early when the value
    /// is unchanged, so assigning the same value again raises no PropertyChanged.
    /// </summary>
    public class AddExchangeCalendarSourceTimelineViewModel : WizardModel<TimelineEditorWizardState>
    {
        private readonly ITimelineFactory timelineFactory;
        private readonly Office365Authentication office365ActiveAuthentication;
        private readonly Office365Credentials credentials;

        private readonly Office365CalendarService office365CalendarService;
        
        /// <summary>
        /// Set to true only on the edit path in OnViewLoaded. TestConnection passes its negation to
        /// RefreshTokenSilentlyAsync, so an edit passes false and a new timeline passes true.
        /// </summary>
        private bool defaultLoggedIn;
        private DelegateCommand testConnectionCommand;
        private string updateInterval;
        private string title;
        private bool connectionStatusVisible;
        private bool isAuthSuccess;
        private Exception error;
        private bool noCalendarsSelectedMessageVisible;
        private string connectionErrorHelpTopic;
        private bool calendarListVisible;

        /// <summary>
        /// Stays null until a connection test loads it, and AddOrUpdateTimeline reads it to collect
        /// the checked calendars.
        /// </summary>
        private Office365CalendarViewModelItem[] calendarList;

        /// <summary>
        /// Non-null only while a connection test is running. OnCancel uses it to decide whether
        /// cancelling does anything.
        /// </summary>
        private CancellationTokenSource cancellationTokenSource;

        public DelegateCommand TestConnectionCommand
        {
            get => this.testConnectionCommand;
            set => this.testConnectionCommand = value;
        }

        /// <summary>
        /// Held as text in seconds for binding. AddOrUpdateTimeline turns it into a TimeSpan, so
        /// "90" becomes 90 seconds.
        /// </summary>
        public string UpdateInterval
        {
            get => this.updateInterval;
            set
            {
                if (this.updateInterval == value)
                {
                    return;
                }

                this.updateInterval = value;
                this.OnPropertyChanged(nameof(this.UpdateInterval));
            }
        }

        public string Title
        {
            get => this.title;
            set
            {
                if (this.title == value)
                {
                    return;
                }

                this.title = value;
                this.OnPropertyChanged(nameof(this.Title));
            }
        }

        public bool ConnectionStatusVisible
        {
            get => this.connectionStatusVisible;
            set
            {
                if (this.connectionStatusVisible == value)
                {
                    return;
                }

                this.connectionStatusVisible = value;
                this.OnPropertyChanged(nameof(this.ConnectionStatusVisible));
            }
        }

        public bool IsAuthSuccess
        {
            get => this.isAuthSuccess;
            set
            {
                if (this.isAuthSuccess == value)
                {
                    return;
                }

                this.isAuthSuccess = value;
                this.OnPropertyChanged(nameof(this.IsAuthSuccess));
            }
        }

        /// <summary>
        /// Holds the last sign-in, calendar-load or save exception, and is cleared at the start of
        /// each test.
        /// </summary>
        public Exception Error
        {
            get => this.error;
            set
            {
                if (this.error == value)
                {
                    return;
                }

                this.error = value;
                this.OnPropertyChanged(nameof(this.Error));
            }
        }

        public bool NoCalendarsSelectedMessageVisible
        {
            get => this.noCalendarsSelectedMessageVisible;
            set
            {
                if (this.noCalendarsSelectedMessageVisible == value)
                {
                    return;
                }

                this.noCalendarsSelectedMessageVisible = value;
                this.OnPropertyChanged(nameof(this.NoCalendarsSelectedMessageVisible));
            }
        }

        public string ConnectionErrorHelpTopic
        {
            get => this.connectionErrorHelpTopic;
            set
            {
                if (this.connectionErrorHelpTopic == value)
                {
                    return;
                }

                this.connectionErrorHelpTopic = value;
                this.OnPropertyChanged(nameof(this.ConnectionErrorHelpTopic));
            }
        }

        public bool CalendarListVisible
        {
            get => this.calendarListVisible;
            set
            {
                if (this.calendarListVisible == value)
                {
                    return;
                }

                this.calendarListVisible = value;
                this.OnPropertyChanged(nameof(this.CalendarListVisible));
            }
        }

        public Office365CalendarViewModelItem[] CalendarList
        {
            get => this.calendarList;
            set
            {
                if (this.calendarList == value)
                {
                    return;
                }

                this.calendarList = value;
                this.OnPropertyChanged(nameof(this.CalendarList));
            }
        }

        #region Construct
        public AddExchangeCalendarSourceTimelineViewModel(
            ITimelineFactory timelineFactory,
            Office365Credentials credentials,
            Office365Authentication authentication,
            Office365CalendarService office365CalendarService)
        {
            this.timelineFactory = timelineFactory;
            this.credentials = credentials;
            this.office365ActiveAuthentication = authentication;
            this.office365CalendarService = office365CalendarService;
            this.Name = Translation.Current["Exchange"];
            this.Title = Translation.Current["Exchange"];
            // Default interval of 60 seconds, used when no edited timeline supplies its own.
            this.UpdateInterval = "60";
            this.HelpTopic = WebTopics.HelpAddExchangeTimeline;
            this.IsAuthSuccess = false;
            // Executable from the start, so a new timeline can be tested by hand. OnViewLoaded
            // turns it off for edits.
            this.TestConnectionCommand = new DelegateCommand(this.TestConnection) { CanExecute = true };
            this.ConnectionErrorHelpTopic = WebTopics.AuthenticationIssues;
        }
        #endregion

        #region Implementation
        public override void OnViewLoaded(bool isReloaded)
        {
            base.OnViewLoaded(isReloaded);

            // Title is taken from any edited timeline, but the remaining settings are copied only
            // when it is an ExchangeCalendarTimeline.
            if (this.State.EditedTimeline is not null)
            {
                this.Title = string.IsNullOrEmpty(this.State.EditedTimeline.DisplayName) ? Translation.Current[@"Exchange"] : this.State.EditedTimeline.DisplayName;
                if (this.State.EditedTimeline is ExchangeCalendarTimeline timeline)
                {
                    // Written with the invariant culture, so 60 seconds becomes "60". A fractional
                    // value such as 90.5 gives "90.5", which CanMoveToNextPage's int.TryParse
                    // rejects and replaces with "60".
                    this.UpdateInterval = this.State.EditedTimeline.UpdateInterval.TotalSeconds.ToString(System.Globalization.CultureInfo.InvariantCulture);
                    if (timeline.AccessToken is not null)
                    {
                        // Saved credentials are copied into the shared credentials only when the
                        // timeline holds a token. Otherwise the credentials object keeps whatever
                        // it already had.
                        this.credentials.SetGlobalCredentialsFromTimelineOptions(timeline);
                    }

                    this.defaultLoggedIn = true;
                    // Turned off before starting the test. An edit connects automatically, and the
                    // command comes back only when the connection fails.
                    this.TestConnectionCommand.CanExecute = false;
                    this.TestConnection();
                }
            }
        }

        /// <summary>
        /// Starts a sign-in and calendar load. It is async void, so every failure must be handled
        /// by the catch block below rather than by a caller.
        /// </summary>
        private async void TestConnection()
        {
            this.Error = null;
            this.ConnectionStatusVisible = false;
            this.NoCalendarsSelectedMessageVisible = false;
            var source = new CancellationTokenSource();
            try
            {
                this.IsRefreshing = true;
                // The source is stored in a field so OnCancel can cancel the sign-in while it is
                // still running. The finally block clears the field unless a later test replaced it,
                // so a later cancel only closes the wizard while a connection is in progress.
                this.cancellationTokenSource = source;
                // The task is created before the cancel button is shown, so the token is already
                // stored when the user can press cancel.
                var task = 
                    this.office365ActiveAuthentication.RefreshTokenSilentlyAsync(!this.defaultLoggedIn, cancellationToken: source.Token);
                this.ShowCancelButton = true;
                // ConfigureAwait(false) lets the code after the await run off the UI thread, which
                // is why re-enabling the command below goes through the dispatcher.
                await task.ConfigureAwait(false);
                // The calendar list is loaded inside the same try, so a failure here is reported
                // like a failed sign-in.
                await this.LoadCalendarViewModelItems().ConfigureAwait(false);
                // Set only after both the token refresh and the calendar load succeed.
                this.IsAuthSuccess = true;
            }
            catch (Exception e)
            {
                this.Error = e;
                this.ConnectionStatusVisible = true;
                this.IsAuthSuccess = false;
                this.CalendarListVisible = false;
                // The command is re-enabled only on failure. After a successful test it stays in
                // whatever state it had, which is disabled on the edit path.
                Application.Current.Dispatcher.Invoke<bool>(this.EnableTestConnectionCommand);
                ApplicationLog.WriteError(e);
            }
            finally
            {
                if (this.cancellationTokenSource == source)
                {
                    this.ShowCancelButton = false;
                    this.IsRefreshing = false;
                    this.cancellationTokenSource = null;
                }
            }
        }

        /// <summary>
        /// Task.Run keeps the caller from blocking, while Dispatcher.Invoke runs the body on the UI
        /// thread, because it changes bound properties and may show a message box.
        /// </summary>
        public override Task<bool> CanMoveToNextPage()
        {
            return Task.Run<bool>(() =>
            {
                return Application.Current.Dispatcher.Invoke(() =>
                {
                    // Any text that is not a whole int, for example "" or "1.5", is reset to "60"
                    // before saving, so int.Parse in AddOrUpdateTimeline gets a valid value.
                    if (string.IsNullOrEmpty(this.UpdateInterval) || !int.TryParse(this.UpdateInterval, out _))
                    {
                        this.UpdateInterval = "60";
                    }

                    if (!this.AddOrUpdateTimeline())
                    {
                        // When the save failed only because no calendar was checked, the
                        // connection status stays hidden and the message box is enough. For an
                        // exception, the status is shown so Error is visible.
                        this.ConnectionStatusVisible = !this.NoCalendarsSelectedMessageVisible;
                        return false;
                    }

                    return true;
                });
            });
        }

        /// <summary>
        /// Replaces CalendarList with a fresh list from the service, then restores the edited
        /// timeline's earlier selection.
        /// </summary>
        private async Task LoadCalendarViewModelItems()
        {
            this.CalendarList = await this.office365CalendarService.GetCalendarViewModelItems();
            
            var timeline = this.State.EditedTimeline as ExchangeCalendarTimeline;
            if (timeline != null)
            {
                if (timeline.SelectedCalendars != null)
                {
                    // Only sets IsChecked to true and never clears it. With saved ids {a, c} and a
                    // list a, b, c, items a and c end up checked and b keeps its value from the
                    // service.
                    this.CalendarList.Each(x =>
                    {
                        if (timeline.SelectedCalendars.Contains(x.Id))
                        {
                            x.IsChecked = true;
                        }
                    });
                }
            }

            // Shown only after checking is done, so the list appears with the saved selection
            // already applied.
            this.CalendarListVisible = true;
        }

        /// <summary>
        /// A new timeline gets a fixed default RGB color, and an edited one keeps its own color.
        /// </summary>
        private int GetTimelineColor()
        {
            // The cast assumes the edited timeline is an ExchangeCalendarTimeline. Any other type
            // throws, and AddOrUpdateTimeline catches that and returns false.
            return this.State.EditedTimeline is null ? ColorHelper.RgbValuesToColor(0x5D, 0xBA, 0xF4) : ((ExchangeCalendarTimeline)this.State.EditedTimeline).Color;
        }

        /// <summary>
        /// Returns true after adding or updating the timeline in State. It returns false when no
        /// calendar is checked or when any step throws, and in that case the exception is stored in
        /// Error.
        /// </summary>
        private bool AddOrUpdateTimeline()
        {
            try
            {
                ExchangeCalendarTimeline timeline;
                if (this.State.EditedTimeline is null)
                {
                    var sourceTypeName = ResourceStrings.GetString(34754);
                    timeline = (ExchangeCalendarTimeline)this.timelineFactory.Create(sourceTypeName, sourceTypeName);
                    timeline.SourceTypeName = sourceTypeName;
                }
                else
                {
                    timeline = (ExchangeCalendarTimeline)this.State.EditedTimeline;
                }

                // On the edit path these assignments change the edited timeline object itself, so
                // they remain even when the calendar check below returns false.
                timeline.DisplayName = string.IsNullOrEmpty(this.Title) ? Translation.Current[@"Exchange"] : this.Title;
                timeline.UpdateInterval = TimeSpan.FromSeconds(string.IsNullOrEmpty(this.UpdateInterval) ? 60 : int.Parse(this.UpdateInterval));
                timeline.AccessToken = this.credentials.AccessToken;
                timeline.Color = this.GetTimelineColor();
                // TryRemove does nothing when a key is absent, so both calls are harmless for
                // timelines that never stored these entries.
                timeline.Properties.TryRemove("accessToken", out _);
                timeline.Properties.TryRemove("loginName", out _);
                // An existing token cache is overwritten only when the credentials hold one. Each
                // element is cast to int for storage.
                if (this.credentials.SerializedTokenCache != null)
                {
                    timeline.SerializedTokenCache = this.credentials.SerializedTokenCache.Select(d => (int)d).ToArray();
                }

                timeline.SerializedTokenCacheFormat = this.credentials.SerializedTokenCacheFormat;
                timeline.ValidUntilUtc = SharedDateTimeHelper.FormatIso8601(this.credentials.ValidUntilUtc);
                timeline.SourceAddress = "";
                // If no test has loaded CalendarList it is still null. Where then throws, and the
                // catch block below reports the exception.
                var checkedCalendars = this.CalendarList.Where(x => x.IsChecked).ToArray();
                if (!checkedCalendars.Any())
                {
                    ViewHelper.ShowMessage(Application.Current.MainWindow, caption: Translation.Current["Missing information"],message: Translation.Current["You need to select at least one option."], MessageButtons.Ok);
                    this.NoCalendarsSelectedMessageVisible = true;
                    return false;
                }
                this.NoCalendarsSelectedMessageVisible = false;
                timeline.SelectedCalendars = checkedCalendars.Select(x => x.Id).ToArray();
                // A null EditedTimeline means the timeline was made by the factory above, so it is
                // added rather than updated.
                if (this.State.EditedTimeline == null)
                {
                    this.State.AddTimeline(timeline); 
                }
                else
                {
                    this.State.UpdateTimeline(timeline);
                }

                return true;
            }
            catch (Exception e)
            {
                // Marks the connection as failed so the UI reflects that saving did not complete.
                this.IsAuthSuccess = false;
                this.Error = e;
                return false;
            }
        }

        public override WizardModel<TimelineEditorWizardState> GetNextPage()
        {
            // no pages after this one
            return null;
        }

        public override bool IsLastPage => true;

        protected override void OnCancel()
        {
            // Cancelling only has an effect while a connection test is running. The wizard is
            // closed right after the token source is disposed.
            // Read once, as the test's finally block may clear the field from another thread.
            var source = this.cancellationTokenSource;
            if (source != null)
            {
                source.Cancel();
                source.Dispose();
                base.OnCloseRequested(MessageButtons.Cancel);
            }
        }

        /// <summary>
        /// Returns bool so it fits the Func&lt;bool&gt; overload of Dispatcher.Invoke. The
        /// assignment expression always yields true.
        /// </summary>
        private bool EnableTestConnectionCommand()
        {
            return this.TestConnectionCommand.CanExecute = true;
        }
        #endregion
    }
}
