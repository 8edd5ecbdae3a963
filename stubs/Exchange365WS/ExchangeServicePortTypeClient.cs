// Replacement for the Exchange365WS client, which is not served: sends the Exchange Web Services
// FindItem request as SOAP over HTTP with basic credentials and reads the calendar items of the
// answer. The endpoint is EWS_URL when set, else the one given.
using System.Net.Http.Headers;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.ServiceModel.Description;
using System.Text;
using System.Xml;
using System.Xml.Linq;

namespace Exchange365WS
{
    public class ExchangeServicePortTypeClient
    {
        private static readonly XNamespace Soap = "http://schemas.xmlsoap.org/soap/envelope/";
        private static readonly XNamespace Messages = "http://schemas.microsoft.com/exchange/services/2006/messages";
        private static readonly XNamespace Types = "http://schemas.microsoft.com/exchange/services/2006/types";
        private static readonly HttpClient httpClient = new HttpClient();

        private readonly Binding binding;
        private readonly EndpointAddress remoteAddress;

        public ExchangeServicePortTypeClient(Binding binding, EndpointAddress remoteAddress)
        {
            this.binding = binding;
            this.remoteAddress = remoteAddress;
        }

        public ClientCredentials ClientCredentials { get; } = new ClientCredentials();

        public FindItemResponse FindItem(FindItemRequest request)
        {
            FindItemType findItem = request.FindItem;
            var envelope = new XElement(Soap + "Envelope",
                new XElement(Soap + "Header", new XElement(Types + "DateTimePrecision", request.DateTimePrecision)),
                new XElement(Soap + "Body", new XElement(Messages + "FindItem", new XAttribute("Traversal", findItem.Traversal),
                    new XElement(Messages + "ItemShape", new XElement(Types + "BaseShape", findItem.ItemShape.BaseShape)),
                    CalendarView((CalendarViewType)findItem.Item),
                    new XElement(Messages + "ParentFolderIds", findItem.ParentFolderIds.OfType<DistinguishedFolderIdType>()
                        .Select(folder => new XElement(Types + "DistinguishedFolderId", new XAttribute("Id", folder.Id)))))));

            using var message = new HttpRequestMessage(HttpMethod.Post, Environment.GetEnvironmentVariable("EWS_URL") ?? remoteAddress.Uri.ToString())
            {
                Content = new StringContent(envelope.ToString(), Encoding.UTF8, "text/xml")
            };
            message.Headers.Add("SOAPAction", Messages.NamespaceName + "/FindItem");
            if (binding is BasicHttpBinding { Security.Transport.ClientCredentialType: HttpClientCredentialType.Basic })
            {
                string userName = ClientCredentials.UserName.UserName, password = ClientCredentials.UserName.Password;
                message.Headers.Authorization = new AuthenticationHeaderValue("Basic", Convert.ToBase64String(Encoding.UTF8.GetBytes($"{userName}:{password}")));
            }

            using HttpResponseMessage response = httpClient.Send(message);
            response.EnsureSuccessStatusCode();
            XDocument answer = XDocument.Load(response.Content.ReadAsStream());
            return new FindItemResponse
            {
                FindItemResponse1 = new FindItemResponseType
                {
                    ResponseMessages = new ArrayOfResponseMessagesType
                    {
                        Items = answer.Descendants(Messages + "FindItemResponseMessage").Select(ReadMessage).ToArray()
                    }
                }
            };
        }

        // Requests go through the one shared HttpClient, so this client holds no channel of its
        // own to close or abort.
        public void Close() { }

        /// <summary>
        /// Does nothing in this stub, unlike a WCF client's Abort, which moves the client to the
        /// closed state at once.
        /// </summary>
        public void Abort() { }

        private static XElement CalendarView(CalendarViewType view) => new XElement(Messages + "CalendarView",
            view.MaxEntriesReturnedSpecified ? new XAttribute("MaxEntriesReturned", view.MaxEntriesReturned) : null,
            new XAttribute("StartDate", XmlConvert.ToString(view.StartDate, XmlDateTimeSerializationMode.Local)),
            new XAttribute("EndDate", XmlConvert.ToString(view.EndDate, XmlDateTimeSerializationMode.Local)));

        private static ResponseMessageType ReadMessage(XElement message)
        {
            XElement items = message.Element(Messages + "RootFolder")?.Element(Types + "Items");
            return new FindItemResponseMessageType
            {
                ResponseClass = Enum.Parse<ResponseClassType>((string)message.Attribute("ResponseClass")),
                ResponseCode = (string)message.Element(Messages + "ResponseCode"),
                MessageText = (string)message.Element(Messages + "MessageText"),
                RootFolder = new FindItemParentType
                {
                    Item = new ArrayOfRealItemsType { Items = items?.Elements(Types + "CalendarItem").Select(ReadCalendarItem).ToArray() }
                }
            };
        }

        /// <summary>
        /// This stub reads only CalendarItem elements and just these few properties; the generated
        /// client deserializes every item type and property in the answer.
        /// </summary>
        private static CalendarItemType ReadCalendarItem(XElement item) => new CalendarItemType
        {
            ItemId = new ItemIdType { Id = (string)item.Element(Types + "ItemId")?.Attribute("Id") },
            Subject = (string)item.Element(Types + "Subject"),
            Categories = item.Element(Types + "Categories")?.Elements(Types + "String").Select(category => category.Value).ToArray(),
            Start = XmlConvert.ToDateTime((string)item.Element(Types + "Start"), XmlDateTimeSerializationMode.Utc),
            End = XmlConvert.ToDateTime((string)item.Element(Types + "End"), XmlDateTimeSerializationMode.Utc),
            IsAllDayEvent = (bool?)item.Element(Types + "IsAllDayEvent") ?? false,
            Location = (string)item.Element(Types + "Location")
        };
    }

    /// <summary>
    /// The request's SOAP headers: the plug-in sets only the time precision, and the other header
    /// slots, left empty, are not sent.
    /// </summary>
    public class FindItemRequest
    {
        public FindItemRequest(object exchangeImpersonation, object managementRole, object mailboxCulture, object requestVersion,
            DateTimePrecisionType dateTimePrecision, object timeZoneContext, FindItemType findItem)
        {
            DateTimePrecision = dateTimePrecision;
            FindItem = findItem;
        }

        public DateTimePrecisionType DateTimePrecision { get; }
        public FindItemType FindItem { get; }
    }

    public enum DateTimePrecisionType
    {
        /// <summary>
        /// Only Seconds is defined here; the EWS schema also has Milliseconds.
        /// </summary>
        Seconds
    }

    public enum DistinguishedFolderIdNameType
    {
        /// <summary>
        /// Only calendar is defined here; the EWS schema names many more distinguished folders,
        /// such as inbox.
        /// </summary>
        calendar
    }

    public enum DefaultShapeNamesType
    {
        /// <summary>
        /// The EWS schema also has IdOnly and AllProperties.
        /// </summary>
        Default
    }

    public enum ItemQueryTraversalType
    {
        /// <summary>
        /// The EWS schema also has SoftDeleted and Associated.
        /// </summary>
        Shallow
    }

    public enum ResponseClassType
    {
        Success,
        Warning,
        Error
    }

    public class FindItemType
    {
        public ItemResponseShapeType ItemShape { get; set; }
        public BasePagingType Item { get; set; }
        public BaseFolderIdType[] ParentFolderIds { get; set; }
        public ItemQueryTraversalType Traversal { get; set; }
    }

    public class ItemResponseShapeType
    {
        public DefaultShapeNamesType BaseShape { get; set; }
    }

    public abstract class BasePagingType
    {
        public int MaxEntriesReturned { get; set; }
        public bool MaxEntriesReturnedSpecified { get; set; }
    }

    public class CalendarViewType : BasePagingType
    {
        public DateTime StartDate { get; set; }
        public DateTime EndDate { get; set; }
    }

    public abstract class BaseFolderIdType
    {
    }

    public class DistinguishedFolderIdType : BaseFolderIdType
    {
        public DistinguishedFolderIdNameType Id { get; set; }
    }

    public class FindItemResponse
    {
        public FindItemResponseType FindItemResponse1 { get; set; }
    }

    public class FindItemResponseType
    {
        public ArrayOfResponseMessagesType ResponseMessages { get; set; }
    }

    public class ArrayOfResponseMessagesType
    {
        public ResponseMessageType[] Items { get; set; }
    }

    public class ResponseMessageType
    {
        public ResponseClassType ResponseClass { get; set; }
        public string ResponseCode { get; set; }
        public string MessageText { get; set; }
    }

    public class FindItemResponseMessageType : ResponseMessageType
    {
        public FindItemParentType RootFolder { get; set; }
    }

    public class FindItemParentType
    {
        public object Item { get; set; }
    }

    public class ArrayOfRealItemsType
    {
        public ItemType[] Items { get; set; }
    }

    public class ItemIdType
    {
        public string Id { get; set; }
    }

    public class ItemType
    {
        public ItemIdType ItemId { get; set; }
        public string Subject { get; set; }
        public string[] Categories { get; set; }
    }

    public class CalendarItemType : ItemType
    {
        public DateTime Start { get; set; }
        public DateTime End { get; set; }
        public bool IsAllDayEvent { get; set; }
        public string Location { get; set; }
    }
}
