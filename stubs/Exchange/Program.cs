// Stand-in for the Exchange server: answers EWS SOAP (FindItem, GetItem) over HTTP on 127.0.0.1 for the impersonated mailbox, from a mailbox data file.
// usage: Exchange <port> <mailboxdatafile>; the file (JSON, read again for every request):
// { "credentials": { "user": "...", "password": "...", "mailbox": "own smtp address" },
//   "mailboxes": { "smtp address": { "appointments": [ { "start", "end", "freeBusy", "subject", "body", "location", "sensitivity",
//                  "isMeeting", "isRecurring", "isAllDayEvent", "isOnlineMeeting" } ],
//                  "contacts": [ { "fullName", "email", "phones": { "BusinessPhone": "..." }, "department" } ] } } }
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.Json;
using System.Xml.Linq;

static class Program
{
    static readonly XNamespace Soap = "http://schemas.xmlsoap.org/soap/envelope/";
    static readonly XNamespace M = "http://schemas.microsoft.com/exchange/services/2006/messages";
    static readonly XNamespace T = "http://schemas.microsoft.com/exchange/services/2006/types";

    static int Main(string[] args)
    {
        if (args.Length < 2) { Console.Error.WriteLine("usage: Exchange <port> <mailboxdatafile>"); return 2; }
        var listener = new HttpListener();
        listener.Prefixes.Add($"http://127.0.0.1:{args[0]}/");
        listener.Start();
        Console.WriteLine($"Exchange stand-in on http://127.0.0.1:{args[0]}/EWS/Exchange.asmx");
        while (true)
        {
            HttpListenerContext ctx = listener.GetContext();
            try { Handle(ctx, args[1]); }
            catch (Exception e) { Console.Error.WriteLine(e); ctx.Response.StatusCode = 500; }
            finally { ctx.Response.Close(); }
        }
    }

    static void Handle(HttpListenerContext ctx, string dataFile)
    {
        using JsonDocument data = JsonDocument.Parse(File.ReadAllText(dataFile));
        JsonElement credentials = data.RootElement.GetProperty("credentials");
        if (!Authorized(ctx.Request.Headers["Authorization"], Str(credentials, "user"), Str(credentials, "password")))
        {
            ctx.Response.StatusCode = 401;
            ctx.Response.AddHeader("WWW-Authenticate", "Basic realm=\"127.0.0.1\"");
            return;
        }
        XDocument request = XDocument.Load(ctx.Request.InputStream);
        XElement operation = request.Root.Element(Soap + "Body").Elements().First();
        string op = operation.Name.LocalName;
        // ExchangeImpersonation names the mailbox; without it the account's own
        string smtp = (string)request.Descendants(T + "ConnectingSID").Elements().FirstOrDefault() ?? Str(credentials, "mailbox");
        JsonElement mailbox = data.RootElement.GetProperty("mailboxes").EnumerateObject()
            .FirstOrDefault(p => string.Equals(p.Name, smtp, StringComparison.OrdinalIgnoreCase)).Value;
        XElement message = mailbox.ValueKind != JsonValueKind.Object
            ? Error(op, "ErrorNonExistentMailbox", "The SMTP address has no mailbox associated with it.")
            : op == "FindItem" ? FindItem(operation, mailbox, smtp)
            : op == "GetItem" ? GetItem(operation, mailbox, smtp)
            : Error(op, "ErrorInvalidRequest", "The request is not supported: " + op);
        var envelope = new XDocument(new XElement(Soap + "Envelope", new XAttribute(XNamespace.Xmlns + "s", Soap),
            new XAttribute(XNamespace.Xmlns + "m", M), new XAttribute(XNamespace.Xmlns + "t", T),
            new XElement(Soap + "Body", new XElement(M + op + "Response", new XElement(M + "ResponseMessages", message)))));
        byte[] body = Encoding.UTF8.GetBytes(envelope.ToString(SaveOptions.DisableFormatting));
        ctx.Response.ContentType = "text/xml; charset=utf-8";
        ctx.Response.OutputStream.Write(body, 0, body.Length);
    }

    static bool Authorized(string header, string user, string password)
    {
        if (header == null || !header.StartsWith("Basic ")) return false;
        string pair = Encoding.UTF8.GetString(Convert.FromBase64String(header.Substring(6)));
        int colon = pair.IndexOf(':');
        string name = colon < 0 ? pair : pair.Substring(0, colon);
        name = name.Substring(name.LastIndexOf('\\') + 1); // DOMAIN\user
        return colon >= 0 && string.Equals(name, user, StringComparison.OrdinalIgnoreCase) && pair.Substring(colon + 1) == password;
    }

    static XElement FindItem(XElement op, JsonElement mailbox, string smtp)
    {
        string folder = (string)op.Descendants(T + "DistinguishedFolderId").First().Attribute("Id");
        bool idOnly = (string)op.Descendants(T + "BaseShape").First() == "IdOnly";
        string kind = folder == "calendar" ? "appointments" : folder == "contacts" ? "contacts" : null;
        var items = new List<(int Index, JsonElement Item)>();
        if (kind != null && mailbox.TryGetProperty(kind, out JsonElement list))
            items = list.EnumerateArray().Select((item, i) => (i, item)).ToList();
        XElement calendarView = op.Element(M + "CalendarView"), paged = op.Element(M + "IndexedPageItemView");
        int offset = 0, max = int.MaxValue;
        if (calendarView != null)
        {
            // CalendarView: items ending before StartDate or starting on or after EndDate are left out
            DateTimeOffset start = DateTimeOffset.Parse((string)calendarView.Attribute("StartDate")), end = DateTimeOffset.Parse((string)calendarView.Attribute("EndDate"));
            items = items.Where(x => !(Time(x.Item, "end") < start) && Time(x.Item, "start") < end).OrderBy(x => Time(x.Item, "start")).ToList();
            max = (int?)calendarView.Attribute("MaxEntriesReturned") ?? max;
        }
        else if (paged != null)
        {
            max = (int?)paged.Attribute("MaxEntriesReturned") ?? max;
            offset = (int?)paged.Attribute("Offset") ?? 0;
            if ((string)paged.Attribute("BasePoint") == "End") offset = Math.Max(0, items.Count - offset - max);
        }
        List<(int Index, JsonElement Item)> page = items.Skip(offset).Take(max).ToList();
        return new XElement(M + "FindItemResponseMessage", new XAttribute("ResponseClass", "Success"), new XElement(M + "ResponseCode", "NoError"),
            new XElement(M + "RootFolder", new XAttribute("IndexedPagingOffset", offset + page.Count), new XAttribute("TotalItemsInView", items.Count),
                new XAttribute("IncludesLastItemInRange", offset + page.Count >= items.Count),
                new XElement(T + "Items", page.Select(x => ItemXml(kind, smtp, x.Index, x.Item, idOnly, false)))));
    }

    static XElement GetItem(XElement op, JsonElement mailbox, string smtp)
    {
        var found = new List<XElement>();
        foreach (XElement id in op.Descendants(T + "ItemId"))
        {
            string[] parts = Encoding.UTF8.GetString(Convert.FromBase64String((string)id.Attribute("Id"))).Split('|');
            if (parts.Length != 3 || !string.Equals(parts[0], smtp, StringComparison.OrdinalIgnoreCase) || !mailbox.TryGetProperty(parts[1], out JsonElement list)
                || int.Parse(parts[2]) >= list.GetArrayLength())
                return Error("GetItem", "ErrorItemNotFound", "The specified object was not found in the store.");
            found.Add(ItemXml(parts[1], smtp, int.Parse(parts[2]), list[int.Parse(parts[2])], false, true));
        }
        return new XElement(M + "GetItemResponseMessage", new XAttribute("ResponseClass", "Success"), new XElement(M + "ResponseCode", "NoError"), new XElement(M + "Items", found));
    }

    // an item in the order of the EWS types schema (Item's elements, then CalendarItem's or Contact's)
    static XElement ItemXml(string kind, string smtp, int index, JsonElement x, bool idOnly, bool withBody)
    {
        var itemId = new XElement(T + "ItemId", new XAttribute("Id", Convert.ToBase64String(Encoding.UTF8.GetBytes(smtp + "|" + kind + "|" + index))), new XAttribute("ChangeKey", "1"));
        if (kind == "contacts")
            return new XElement(T + "Contact", itemId, idOnly ? null : new object[] {
                Opt("DisplayName", Str(x, "fullName")),
                new XElement(T + "CompleteName", Opt("FullName", Str(x, "fullName"))),
                Str(x, "email") == null ? null : new XElement(T + "EmailAddresses", new XElement(T + "Entry", new XAttribute("Key", "EmailAddress1"), Str(x, "email"))),
                x.TryGetProperty("phones", out JsonElement phones) ? new XElement(T + "PhoneNumbers",
                    phones.EnumerateObject().Select(p => new XElement(T + "Entry", new XAttribute("Key", p.Name), p.Value.GetString()))) : null,
                Opt("Department", Str(x, "department")) });
        return new XElement(T + "CalendarItem", itemId, idOnly ? null : new object[] {
            Opt("Subject", Str(x, "subject")),
            new XElement(T + "Sensitivity", Str(x, "sensitivity") ?? "Normal"),
            withBody ? new XElement(T + "Body", new XAttribute("BodyType", "Text"), Str(x, "body") ?? "") : null,
            new XElement(T + "Start", Time(x, "start").UtcDateTime.ToString("yyyy-MM-ddTHH:mm:ssZ")),
            new XElement(T + "End", Time(x, "end").UtcDateTime.ToString("yyyy-MM-ddTHH:mm:ssZ")),
            new XElement(T + "IsAllDayEvent", Flag(x, "isAllDayEvent")),
            new XElement(T + "LegacyFreeBusyStatus", Str(x, "freeBusy") ?? "Busy"),
            Opt("Location", Str(x, "location")),
            new XElement(T + "IsMeeting", Flag(x, "isMeeting")),
            new XElement(T + "IsRecurring", Flag(x, "isRecurring")),
            new XElement(T + "IsOnlineMeeting", Flag(x, "isOnlineMeeting")) });
    }

    static XElement Error(string op, string code, string text) =>
        new XElement(M + op + "ResponseMessage", new XAttribute("ResponseClass", "Error"), new XElement(M + "MessageText", text), new XElement(M + "ResponseCode", code));

    static XElement Opt(string name, string value) => value == null ? null : new XElement(T + name, value);
    static string Str(JsonElement e, string name) => e.TryGetProperty(name, out JsonElement v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;
    static string Flag(JsonElement e, string name) => e.TryGetProperty(name, out JsonElement v) && v.GetBoolean() ? "true" : "false";
    static DateTimeOffset Time(JsonElement e, string name) => DateTimeOffset.Parse(Str(e, name));
}
