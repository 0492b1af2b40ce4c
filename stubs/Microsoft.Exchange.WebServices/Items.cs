// Stand-in for the EWS Managed API's items: Appointment and Contact read from the EWS XML that FindItem/GetItem return.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Security;
using System.Xml;
using System.Xml.Linq;

namespace Microsoft.Exchange.WebServices.Data
{
    public enum LegacyFreeBusyStatus { Free, Tentative, Busy, OOF, WorkingElsewhere, NoData }
    public enum Sensitivity { Normal, Personal, Private, Confidential }
    public enum BodyType { HTML, Text }
    public enum EmailAddressKey { EmailAddress1, EmailAddress2, EmailAddress3 }
    public enum PhoneNumberKey { BusinessPhone, HomePhone, MobilePhone, PrimaryPhone }

    public class FindItemsResults<TItem> : IEnumerable<TItem> where TItem : Item
    {
        public Collection<TItem> Items { get; } = new Collection<TItem>();
        public IEnumerator<TItem> GetEnumerator() => Items.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => Items.GetEnumerator();
    }

    public class Item
    {
        internal ExchangeService Service;
        internal XElement Xml;

        internal static Item Create(ExchangeService service, XElement x)
        {
            Item item = x.Name.LocalName == "CalendarItem" ? new Appointment() : x.Name.LocalName == "Contact" ? new Contact() : new Item();
            item.Service = service;
            item.Xml = x;
            return item;
        }

        // a property the server did not send throws, as in the real API
        internal XElement Element(string name) => Xml.Element(ExchangeService.T + name) ?? throw new InvalidOperationException("You must load or assign this property before you can read its value: " + name);
        internal string Text(string name) => Element(name).Value;
        internal bool Flag(string name) => XmlConvert.ToBoolean(Text(name));
        internal DateTime Time(string name) => XmlConvert.ToDateTime(Text(name), XmlDateTimeSerializationMode.Local);
        internal Dictionary<TKey, string> Entries<TKey>(string name) where TKey : struct =>
            Element(name).Elements(ExchangeService.T + "Entry").Where(e => Enum.TryParse((string)e.Attribute("Key"), out TKey _))
                .ToDictionary(e => (TKey)Enum.Parse(typeof(TKey), (string)e.Attribute("Key")), e => e.Value);
    }

    public class MessageBody
    {
        public BodyType BodyType { get; set; }
        public string Text { get; set; }
        public static implicit operator string(MessageBody body) => body?.Text;
    }

    public class Appointment : Item
    {
        MessageBody body;
        public LegacyFreeBusyStatus LegacyFreeBusyStatus => (LegacyFreeBusyStatus)Enum.Parse(typeof(LegacyFreeBusyStatus), Text("LegacyFreeBusyStatus"));
        public DateTime Start => Time("Start");
        public DateTime End => Time("End");
        public bool IsMeeting => Flag("IsMeeting");
        public bool IsRecurring => Flag("IsRecurring");
        public bool IsAllDayEvent => Flag("IsAllDayEvent");
        public bool IsOnlineMeeting => Flag("IsOnlineMeeting");
        public string Location => Text("Location");
        public string Subject => Text("Subject");
        public Sensitivity Sensitivity => (Sensitivity)Enum.Parse(typeof(Sensitivity), Text("Sensitivity"));
        public MessageBody Body => body ?? (body = new MessageBody { BodyType = (BodyType)Enum.Parse(typeof(BodyType), (string)Element("Body").Attribute("BodyType")), Text = Text("Body") });

        // GetItem with all the first-class properties (the body among them)
        public void Load()
        {
            XElement msg = Service.Call("<m:GetItem><m:ItemShape><t:BaseShape>AllProperties</t:BaseShape></m:ItemShape><m:ItemIds><t:ItemId Id=\""
                + SecurityElement.Escape((string)Element("ItemId").Attribute("Id")) + "\"/></m:ItemIds></m:GetItem>");
            Xml = msg.Element(ExchangeService.M + "Items").Elements().First();
            body = null;
        }
    }

    public class CompleteName { public string FullName { get; internal set; } }
    public class EmailAddress { public string Address { get; internal set; } }

    public class EmailAddressDictionary
    {
        readonly Dictionary<EmailAddressKey, string> entries;
        internal EmailAddressDictionary(Dictionary<EmailAddressKey, string> entries) { this.entries = entries; }
        public EmailAddress this[EmailAddressKey key] => new EmailAddress { Address = entries[key] };
    }

    public class PhoneNumberDictionary
    {
        readonly Dictionary<PhoneNumberKey, string> entries;
        internal PhoneNumberDictionary(Dictionary<PhoneNumberKey, string> entries) { this.entries = entries; }
        public string this[PhoneNumberKey key] => entries[key];
    }

    public class Contact : Item
    {
        public CompleteName CompleteName => new CompleteName { FullName = (string)Element("CompleteName").Element(ExchangeService.T + "FullName") };
        public EmailAddressDictionary EmailAddresses => new EmailAddressDictionary(Entries<EmailAddressKey>("EmailAddresses"));
        public PhoneNumberDictionary PhoneNumbers => new PhoneNumberDictionary(Entries<PhoneNumberKey>("PhoneNumbers"));
        public string Department => Text("Department");
    }
}
