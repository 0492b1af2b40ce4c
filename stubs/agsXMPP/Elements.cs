// Stand-in for agsXMPP's XML elements and stanzas (Element, Jid, Presence, Message, IQ, roster items, vCards), kept as XElement.
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using agsXMPP.Xml.Dom;

namespace agsXMPP.Xml.Dom
{
    public class Element
    {
        internal XElement X;

        public Element(string tagName, string ns) { X = new XElement(XName.Get(tagName, ns ?? "")); }

        internal XElement Child(string tag) { return X.Elements().FirstOrDefault(e => e.Name.LocalName == tag); }

        public string InnerXml
        {
            get
            {
                string xml = X.ToString(SaveOptions.DisableFormatting);
                int start = xml.IndexOf('>') + 1, end = xml.LastIndexOf("</", StringComparison.Ordinal);
                return xml.EndsWith("/>") ? "" : xml.Substring(start, end - start);
            }
        }

        // The element's own text, and that text read as base64.
        public string Value { get { return string.Concat(X.Nodes().OfType<XText>().Select(t => t.Value)); } }
        public string TextBase64 { get { return System.Text.Encoding.UTF8.GetString(Convert.FromBase64String(Value)); } }

        public bool HasTag(string tag) { return Child(tag) != null; }

        public string GetTag(string tag) { return Child(tag)?.Value; }

        internal void SetTag(string tag, string value)
        {
            XElement c = Child(tag);
            if (value == null) c?.Remove();
            else if (c != null) c.Value = value;
            else X.Add(new XElement(X.Name.Namespace + tag, value));
        }

        internal string Attr(string name) { return (string)X.Attribute(name); }

        // The first child of the element type t (its tag and namespace), or null.
        public Element SelectSingleElement(Type t)
        {
            var e = (Element)Activator.CreateInstance(t);
            XElement c = X.Elements(e.X.Name).FirstOrDefault();
            if (c == null) return null;
            e.X = c;
            return e;
        }

        internal static T Wrap<T>(XElement x) where T : Element, new()
        {
            if (x == null) return null;
            var e = new T();
            e.X = x;
            return e;
        }

        public override string ToString() { return X.ToString(SaveOptions.DisableFormatting); }
    }
}

namespace agsXMPP.Exceptions
{
    public class JidException : Exception
    {
        public JidException(string message) : base(message) { }
    }
}

namespace agsXMPP
{
    public class Jid
    {
        // user@server/resource
        public Jid(string jid)
        {
            if (string.IsNullOrEmpty(jid)) throw new Exceptions.JidException("empty JID");
            string rest = jid;
            int slash = rest.IndexOf('/');
            if (slash >= 0) { Resource = rest.Substring(slash + 1); rest = rest.Substring(0, slash); }
            int at = rest.IndexOf('@');
            if (at >= 0) { User = rest.Substring(0, at); rest = rest.Substring(at + 1); }
            if (rest.Length == 0) throw new Exceptions.JidException("JID without server: " + jid);
            Server = rest;
        }

        public string User { get; private set; }
        public string Server { get; private set; }
        public string Resource { get; private set; }
        public string Bare { get { return User == null ? Server : User + "@" + Server; } }

        public override string ToString() { return string.IsNullOrEmpty(Resource) ? Bare : Bare + "/" + Resource; }
    }
}

namespace agsXMPP.protocol.client
{
    public enum ShowType { NONE = -1, away, chat, dnd, xa }
    public enum MessageType { normal = -1, error, chat, groupchat, headline }
    public enum IqType { get, set, result, error }

    public class Stanza : Element
    {
        public Stanza(string tag) : base(tag, "jabber:client") { }
        public Jid From { get { string f = Attr("from"); return f == null ? null : new Jid(f); } set { X.SetAttributeValue("from", value?.ToString()); } }
        public Jid To { get { string t = Attr("to"); return t == null ? null : new Jid(t); } set { X.SetAttributeValue("to", value?.ToString()); } }
        public string Id { get { return Attr("id"); } set { X.SetAttributeValue("id", value); } }
    }

    public class Presence : Stanza
    {
        public Presence() : base("presence") { }
        public Presence(ShowType show, string status) : this() { Show = show; Status = status; }

        public ShowType Show
        {
            get { ShowType s; return Enum.TryParse(GetTag("show"), out s) ? s : ShowType.NONE; }
            set { SetTag("show", value == ShowType.NONE ? null : value.ToString()); }
        }

        public string Status { get { return GetTag("status"); } set { SetTag("status", value); } }
        internal string Type { get { return Attr("type"); } set { X.SetAttributeValue("type", value); } }
    }

    public class Message : Stanza
    {
        public Message() : base("message") { }
        public string Body { get { return GetTag("body"); } set { SetTag("body", value); } }

        public MessageType Type
        {
            get { MessageType t; return Enum.TryParse(Attr("type"), out t) ? t : MessageType.normal; }
            set { X.SetAttributeValue("type", value == MessageType.normal ? null : value.ToString()); }
        }
    }

    public class IQ : Stanza
    {
        public IQ() : base("iq") { }
        public IQ(IqType type) : this() { Type = type; }

        public IqType Type
        {
            get { return (IqType)Enum.Parse(typeof(IqType), Attr("type") ?? "get"); }
            set { X.SetAttributeValue("type", value.ToString()); }
        }

        public agsXMPP.protocol.iq.vcard.Vcard Vcard { get { return (agsXMPP.protocol.iq.vcard.Vcard)SelectSingleElement(typeof(agsXMPP.protocol.iq.vcard.Vcard)); } }
    }
}

namespace agsXMPP.protocol.iq.roster
{
    public class RosterItem : Element
    {
        public RosterItem() : base("item", "jabber:iq:roster") { }
        public Jid Jid { get { return new Jid(Attr("jid")); } }
    }
}

namespace agsXMPP.protocol.iq.version
{
    // jabber:iq:version (XEP-0092): the connection answers version requests with it.
    public class Version : Element
    {
        public Version() : base("query", "jabber:iq:version") { SetTag("name", "agsXMPP"); SetTag("version", "1.1"); }
    }
}

namespace agsXMPP.protocol.iq.vcard
{
    public class Vcard : Element
    {
        public Vcard() : base("vCard", "vcard-temp") { }
        public Photo Photo { get { return Wrap<Photo>(Child("PHOTO")); } }
    }

    public class Photo : Element
    {
        public Photo() : base("PHOTO", "vcard-temp") { }

        // The BINVAL picture (base64).
        public Image Image { get { string b = GetTag("BINVAL"); return b == null ? null : Image.FromStream(new MemoryStream(Convert.FromBase64String(b))); } }
    }

    public class VcardIq : agsXMPP.protocol.client.IQ
    {
        public VcardIq(agsXMPP.protocol.client.IqType type, Jid to) : base(type)
        {
            To = to;
            X.Add(new Vcard().X);
        }
    }
}

namespace agsXMPP.protocol.x.vcard_update
{
    // <x xmlns='vcard-temp:x:update'><photo>sha1</photo></x> in a presence (XEP-0153).
    public class VcardUpdate : Element
    {
        public VcardUpdate() : base("x", "vcard-temp:x:update") { }
        public string Photo { get { return GetTag("photo"); } }
    }
}
