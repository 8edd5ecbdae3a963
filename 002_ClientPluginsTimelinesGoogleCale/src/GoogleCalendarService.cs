/*
 * Gets Google OAuth credentials for a timeline key and uses them to build Calendar API clients
 * that fetch calendar lists, events and the color palette. Each public call builds a new
 * CalendarService through InitializeApiClientAsync, which authorizes first, and disposes it when
 * the call ends. Event fetches load CalendarColors once, then pass it to GoogleApiService with the
 * query. Calendar list entries become unchecked list items with a WPF brush for their background
 * color.
 */
using ClientPlugins.Timelines.GoogleCalendar.Wizard;
using Finkit.ManicTime.Shared.Helpers;
using Google.Apis.Auth.OAuth2;
using Google.Apis.Calendar.v3;
using Google.Apis.Calendar.v3.Data;
using Google.Apis.Services;
using Google.Apis.Util.Store;
using ManicTime.GoogleCalendar;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Media;

namespace ClientPlugins.Timelines.GoogleCalendar
{
    public class GoogleCalendarService
    {
        private readonly string _clientSecret = "YOUR_CLIENT_SECRET";
        private readonly string _clientId = "YOUR_CLIENT_ID";
        /// <summary>
        /// Token store shared by all timeline keys; each key's token is saved and read under its
        /// own user id.
        /// </summary>
        private readonly FileDataStore _fileDataStore;
        public IDictionary<string, ColorDefinition> CalendarColors { get; set; }

        public GoogleCalendarService(string keyPath)
        {
            // The true argument makes keyPath a full folder path rather than one relative to the
            // user's application data folder.
            _fileDataStore = new FileDataStore(keyPath, true);
        }

        public async Task<UserCredential> GetCredentialsAsync(string timelineKey, CancellationToken cancellationToken)
        {
            try
            {
                ClientSecrets clientSecrets = new ClientSecrets
                {
                    ClientId = _clientId,
                    ClientSecret = _clientSecret
                };
                string[] scopes = new string[]
                {
                    CalendarService.Scope.CalendarReadonly
                };
                // The timelineKey is the user id, so a token already stored for that key is
                // reused, and only a key without one starts the interactive sign-in. Access is
                // limited to read-only calendar scope.
                return await GoogleWebAuthorizationBroker.AuthorizeAsync(clientSecrets, scopes, timelineKey, cancellationToken, _fileDataStore).ConfigureAwait(false);
            }
            catch (ArgumentException)
            {
                throw new Exception("When you are adding a new Google calendar timeline, please allow Desktop to start Google authentication for adding Google calendar timeline.");
            }
        }

        private async Task<CalendarService> InitializeApiClientAsync(string timelineKey)
        {
            UserCredential credentials = await GetCredentialsAsync(timelineKey, CancellationToken.None).ConfigureAwait(false);
            
            return new CalendarService(new BaseClientService.Initializer()
            {
                HttpClientInitializer = credentials,
                ApplicationName = "ManicTimeClient",
            });
        }

        public async Task<CalendarEventGroup[]> GetCalendarEvents(string timelineKey, DateTime from, DateTime to, string[] calendarIds)
        {
            // Colors are fetched only while the property is null, so a value set from outside is
            // kept.
            if (CalendarColors == null)
            {
                await SetCalendarColorsAsync(timelineKey);
            }

            using CalendarService calendarService = await InitializeApiClientAsync(timelineKey).ConfigureAwait(false);

            return await GoogleApiService.GetCalendarEventsAsync(calendarService, from, to, calendarIds, CalendarColors).ConfigureAwait(false);
        }

        public async Task<GoogleCalendarListItem[]> GetCalendarList(string timelineKey)
        {
            using CalendarService calendarService = await InitializeApiClientAsync(timelineKey).ConfigureAwait(false);
            var result = await GoogleApiService.GetCalendarListAsync(calendarService);
            
            return result.Items.Select(CreateCalendarItem).ToArray();
        }

        private async Task SetCalendarColorsAsync(string timelineKey)
        {
            using CalendarService calendarService = await InitializeApiClientAsync(timelineKey).ConfigureAwait(false);
            CalendarColors = await GoogleApiService.GetColorsAsync(calendarService);
        }

        /// <summary>
        /// Takes a packed ARGB integer, for example 0xFF336699 gives A=255, R=0x33, G=0x66, B=0x99,
        /// and rebuilds it as a WPF color.
        /// </summary>
        private Color GetColor(int c)
        {
            System.Drawing.Color intColor = System.Drawing.Color.FromArgb(c);
            return Color.FromArgb(intColor.A, intColor.R, intColor.G, intColor.B);
        }

        private GoogleCalendarListItem CreateCalendarItem(CalendarListEntry item)
        {
            // New items start unchecked.
            return new GoogleCalendarListItem()
            {
                IsChecked = false,
                Summary = item.Summary,
                Id = item.Id,
                Description = item.Description,
                BackgroundColor = new SolidColorBrush(GetColor(ColorHelper.ToArgb(item.BackgroundColor)))
            };
        }
    }
}
