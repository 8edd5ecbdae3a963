/*
 * Fetches calendar items for a date range from the Exchange Online EWS SOAP endpoint, signing in
 * with a username and password. GetCalendarItems builds the HTTPS client and a calendar view, then
 * hands both to FindItems. FindItems sends one FindItem request against the calendar folder and
 * unwraps the result. The client is closed after a successful call and aborted if anything throws.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.ServiceModel;
using Exchange365WS;

namespace ClientPlugins.Timelines.ExchangeCalendar.LegacyApi
{
    public class ExchangeCalendarService
    {
        public static IEnumerable<CalendarItemType> GetCalendarItems(string username, string password, DateTime from, DateTime to)
        {
            var url = new Uri("https://outlook.office365.com/EWS/Exchange.asmx");
            var binding = new BasicHttpBinding();
            // Transport mode with Basic credentials sends the username and password in the HTTP
            // authorization header, relying on TLS to protect them.
            binding.Security.Mode = BasicHttpSecurityMode.Transport;
            binding.Security.Transport.ClientCredentialType = HttpClientCredentialType.Basic;
            var endpointAddress = new EndpointAddress(url);

            var exchangeServicePortTypeClient = new ExchangeServicePortTypeClient(binding, endpointAddress);
            exchangeServicePortTypeClient.ClientCredentials.UserName.UserName = username;
            exchangeServicePortTypeClient.ClientCredentials.UserName.Password = password;

            // The Specified flag must be true or the serializer omits MaxEntriesReturned; items
            // beyond 1000 are not fetched by this single call.
            var view = new CalendarViewType() { StartDate = from, EndDate = to, MaxEntriesReturned = 1000, MaxEntriesReturnedSpecified = true };

            try
            {
                var items = FindItems(exchangeServicePortTypeClient, view);
                exchangeServicePortTypeClient.Close();
                return items;
            }
            catch
            {
                // Abort rather than Close, because Close on a faulted channel can itself throw;
                // the bare throw keeps the original stack trace.
                exchangeServicePortTypeClient.Abort();
                throw;
            }
        }

        private static IEnumerable<CalendarItemType> FindItems(
            ExchangeServicePortTypeClient exchangeServicePortTypeClient,
            CalendarViewType view
        )
        {
            var findItem = new FindItemType
            {
                ParentFolderIds = new BaseFolderIdType[]
                {
                    new DistinguishedFolderIdType
                    {
                        Id = DistinguishedFolderIdNameType.calendar,
                    }
                }
            };

            var itemResponseShape = new ItemResponseShapeType
            {
                BaseShape = DefaultShapeNamesType.Default
            };

            findItem.ItemShape = itemResponseShape;

            findItem.Item = view;

            // Shallow traversal lists the items held in the calendar folder itself.
            findItem.Traversal = ItemQueryTraversalType.Shallow;

            var response = exchangeServicePortTypeClient.FindItem(new FindItemRequest(null, null, null, null, DateTimePrecisionType.Seconds, null, findItem));
            // Check for success.
            if (response.FindItemResponse1.ResponseMessages.Items[0].ResponseClass != ResponseClassType.Success)
            {
                throw new Exception(String
                    .Format("Error code: {0} -> message: {1}",
                        response.FindItemResponse1.ResponseMessages.Items[0].ResponseCode,
                        response.FindItemResponse1.ResponseMessages.Items[0].MessageText));
            }

            var records = (ArrayOfRealItemsType)((FindItemResponseMessageType)response.FindItemResponse1.ResponseMessages.Items[0]).RootFolder.Item;
            // A null Items means no matches, so an empty array is returned and callers can
            // enumerate without a null check.
            return records.Items == null ? new CalendarItemType[0] : records.Items.Cast<CalendarItemType>();
        }
    }
}
