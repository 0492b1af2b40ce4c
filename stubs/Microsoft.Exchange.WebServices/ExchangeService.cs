// Stand-in for the EWS Managed API's ExchangeService: sends EWS SOAP (FindItem, GetItem, ExchangeImpersonation) to Url and parses the answers.
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Security;
using System.Text;
using System.Xml.Linq;

namespace Microsoft.Exchange.WebServices.Data
{
    public enum ExchangeVersion { Exchange2007_SP1, Exchange2010, Exchange2010_SP1, Exchange2010_SP2, Exchange2013, Exchange2013_SP1 }
    public enum WellKnownFolderName { Calendar, Contacts, Inbox }
    public enum OffsetBasePoint { Beginning, End }
    public enum ConnectingIdType { PrincipalName, SID, SmtpAddress }

    public class ServiceResponseException : Exception
    {
        public ServiceResponseException(string code, string message) : base(message) { ErrorCode = code; }
        public string ErrorCode { get; }
    }

    public class ImpersonatedUserId
    {
        public ImpersonatedUserId(ConnectingIdType idType, string id) { IdType = idType; Id = id; }
        public ConnectingIdType IdType { get; set; }
        public string Id { get; set; }
    }

    public class PropertySet
    {
        public static readonly PropertySet IdOnly = new PropertySet("IdOnly");
        internal static readonly PropertySet FirstClassProperties = new PropertySet("AllProperties");
        internal readonly string BaseShape;
        PropertySet(string baseShape) { BaseShape = baseShape; }
    }

    // FindItem paged by IndexedPageItemView
    public class ItemView
    {
        readonly int pageSize, offset;
        readonly OffsetBasePoint basePoint;
        public ItemView(int pageSize) : this(pageSize, 0, OffsetBasePoint.Beginning) { }
        public ItemView(int pageSize, int offset, OffsetBasePoint offsetBasePoint) { this.pageSize = pageSize; this.offset = offset; basePoint = offsetBasePoint; }
        public PropertySet PropertySet { get; set; }
        internal string Xml => $"<m:IndexedPageItemView MaxEntriesReturned=\"{pageSize}\" Offset=\"{offset}\" BasePoint=\"{basePoint}\"/>";
    }

    // FindItem of the calendar items (and occurrences) between two times
    public class CalendarView
    {
        readonly DateTime start, end;
        readonly int max;
        public CalendarView(DateTime startDate, DateTime endDate, int maxItemsReturned) { start = startDate; end = endDate; max = maxItemsReturned; }
        internal string Xml => $"<m:CalendarView MaxEntriesReturned=\"{max}\" StartDate=\"{Utc(start)}\" EndDate=\"{Utc(end)}\"/>";
        static string Utc(DateTime d) => d.ToUniversalTime().ToString("yyyy-MM-ddTHH:mm:ssZ");
    }

    public class ExchangeService
    {
        internal static readonly XNamespace M = "http://schemas.microsoft.com/exchange/services/2006/messages";
        internal static readonly XNamespace T = "http://schemas.microsoft.com/exchange/services/2006/types";
        readonly ExchangeVersion version;

        public ExchangeService() : this(ExchangeVersion.Exchange2013_SP1) { }
        public ExchangeService(ExchangeVersion requestedServerVersion) { version = requestedServerVersion; }
        public Uri Url { get; set; }
        public ICredentials Credentials { get; set; }
        public bool PreAuthenticate { get; set; }
        public bool TraceEnabled { get; set; }
        public ImpersonatedUserId ImpersonatedUserId { get; set; }

        public FindItemsResults<Item> FindItems(WellKnownFolderName parentFolderName, ItemView view) =>
            FindItem<Item>(parentFolderName, view.PropertySet ?? PropertySet.FirstClassProperties, view.Xml);

        public FindItemsResults<Appointment> FindAppointments(WellKnownFolderName parentFolderName, CalendarView calendarView) =>
            FindItem<Appointment>(parentFolderName, PropertySet.FirstClassProperties, calendarView.Xml);

        FindItemsResults<TItem> FindItem<TItem>(WellKnownFolderName folder, PropertySet shape, string view) where TItem : Item
        {
            XElement msg = Call("<m:FindItem Traversal=\"Shallow\"><m:ItemShape><t:BaseShape>" + shape.BaseShape + "</t:BaseShape></m:ItemShape>" + view
                + "<m:ParentFolderIds><t:DistinguishedFolderId Id=\"" + folder.ToString().ToLowerInvariant() + "\"/></m:ParentFolderIds></m:FindItem>");
            var results = new FindItemsResults<TItem>();
            foreach (XElement x in msg.Element(M + "RootFolder").Element(T + "Items").Elements())
                results.Items.Add((TItem)Item.Create(this, x));
            return results;
        }

        // One SOAP request: the envelope with RequestServerVersion and ExchangeImpersonation; returns the response message, throws on an error one.
        internal XElement Call(string body)
        {
            string impersonation = ImpersonatedUserId == null ? "" : "<t:ExchangeImpersonation><t:ConnectingSID><t:" + ImpersonatedUserId.IdType + ">"
                + SecurityElement.Escape(ImpersonatedUserId.Id) + "</t:" + ImpersonatedUserId.IdType + "></t:ConnectingSID></t:ExchangeImpersonation>";
            string envelope = "<?xml version=\"1.0\" encoding=\"utf-8\"?><soap:Envelope xmlns:soap=\"http://schemas.xmlsoap.org/soap/envelope/\" xmlns:m=\"" + M + "\" xmlns:t=\"" + T + "\">"
                + "<soap:Header><t:RequestServerVersion Version=\"" + version + "\"/>" + impersonation + "</soap:Header><soap:Body>" + body + "</soap:Body></soap:Envelope>";
            var request = (HttpWebRequest)WebRequest.Create(Url);
            request.Method = "POST";
            request.ContentType = "text/xml; charset=utf-8";
            request.Credentials = Credentials;
            request.PreAuthenticate = PreAuthenticate;
            byte[] data = Encoding.UTF8.GetBytes(envelope);
            using (Stream s = request.GetRequestStream()) s.Write(data, 0, data.Length);
            string answer;
            using (WebResponse response = request.GetResponse())
            using (var reader = new StreamReader(response.GetResponseStream())) answer = reader.ReadToEnd();
            if (TraceEnabled) { Trace.WriteLine(envelope, "EwsRequest"); Trace.WriteLine(answer, "EwsResponse"); }
            XElement msg = XDocument.Parse(answer).Descendants().First(e => e.Attribute("ResponseClass") != null);
            if ((string)msg.Attribute("ResponseClass") == "Error")
                throw new ServiceResponseException((string)msg.Element(M + "ResponseCode"), (string)msg.Element(M + "MessageText"));
            return msg;
        }
    }
}
