// Stand-in for agsXMPP.XmppClientConnection: an XMPP client (RFC 6120/6121) over TCP: STARTTLS, SASL PLAIN, bind, session, roster, presence, messages, IQs.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Security;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Xml;
using System.Xml.Linq;
using agsXMPP.protocol.client;
using agsXMPP.protocol.iq.roster;
using agsXMPP.Xml.Dom;

namespace agsXMPP.Net
{
    // The connection's socket: a TCP stream, turned to TLS on STARTTLS.
    public class ClientSocket
    {
        private readonly TcpClient tcp;
        internal Stream Stream;

        internal ClientSocket(string host, int port) { tcp = new TcpClient(host, port); Stream = tcp.GetStream(); }

        internal void StartTls(string server)
        {
            var ssl = new SslStream(Stream, false, (s, cert, chain, errors) => true);
            ssl.AuthenticateAsClient(server);
            Stream = ssl;
        }

        internal void Write(string xml) { lock (this) { byte[] b = Encoding.UTF8.GetBytes(xml); Stream.Write(b, 0, b.Length); Stream.Flush(); } }

        internal void Close() { tcp.Close(); }
    }
}

namespace agsXMPP
{
    public enum XmppConnectionState { Disconnected, Connecting, Connected, Securing, Authenticating, Authenticated, Binding, Binded, StartSession, SessionStarted }

    public delegate void ObjectHandler(object sender);
    public delegate void XmlHandler(object sender, string xml);
    public delegate void ErrorHandler(object sender, Exception ex);
    public delegate void XmppElementHandler(object sender, Element e);
    public delegate void MessageHandler(object sender, Message msg);
    public delegate void PresenceHandler(object sender, Presence pres);
    public delegate void RosterHandler(object sender, RosterItem item);
    public delegate void IqCB(object sender, IQ iq, object data);

    public class IqGrabber
    {
        private readonly XmppClientConnection con;
        private readonly Dictionary<string, KeyValuePair<IqCB, object>> pending = new Dictionary<string, KeyValuePair<IqCB, object>>();
        private int next;

        internal IqGrabber(XmppClientConnection con) { this.con = con; }

        // Sends the IQ; cb gets its result or error.
        public void SendIq(IQ iq, IqCB cb, object data)
        {
            if (iq.Id == null) iq.Id = "agsXMPP_" + Interlocked.Increment(ref next);
            lock (pending) pending[iq.Id] = new KeyValuePair<IqCB, object>(cb, data);
            con.Send(iq);
        }

        internal bool Answer(IQ iq)
        {
            KeyValuePair<IqCB, object> p;
            lock (pending) { if (iq.Id == null || !pending.TryGetValue(iq.Id, out p)) return false; pending.Remove(iq.Id); }
            p.Key?.Invoke(con, iq, p.Value);
            return true;
        }
    }

    public class PresenceManager
    {
        private readonly XmppClientConnection con;
        internal PresenceManager(XmppClientConnection con) { this.con = con; }
        public void Subscribe(Jid to) { con.Send(new Presence { To = to, Type = "subscribe" }); }
        public void Unsubscribe(Jid to) { con.Send(new Presence { To = to, Type = "unsubscribe" }); }
    }

    public class XmppClientConnection
    {
        private const string Sasl = "urn:ietf:params:xml:ns:xmpp-sasl", Tls = "urn:ietf:params:xml:ns:xmpp-tls";
        private Net.ClientSocket socket;
        private XmlReader reader;
        private volatile bool closing;

        public XmppClientConnection()
        {
            IqGrabber = new IqGrabber(this);
            PresenceManager = new PresenceManager(this);
        }

        public string Username { get; set; }
        public string Password { get; set; }
        public string Server { get; set; }
        public int Port { get; set; } = 5222;
        // agsXMPP looks up the SRV record _xmpp-client._tcp.<Server>; here XMPP_CLIENT_SRV ("host:port") is that record's answer,
        // and without it the connection goes to ConnectServer (when set, else Server):Port
        public bool AutoResolveConnectServer { get; set; }
        public string ConnectServer { get; set; }
        public bool KeepAlive { get; set; }
        public bool AutoPresence { get; set; }
        public bool AutoRoster { get; set; }
        public XmppConnectionState XmppConnectionState { get; private set; }
        public IqGrabber IqGrabber { get; private set; }
        public PresenceManager PresenceManager { get; private set; }

        public event ObjectHandler OnLogin, OnRosterStart, OnRosterEnd, OnClose;
        public event RosterHandler OnRosterItem;
        public event PresenceHandler OnPresence;
        public event MessageHandler OnMessage;
        public event XmppElementHandler OnAuthError, OnRegisterError;
        public event ErrorHandler OnError;
        public event XmlHandler OnReadXml;

        // Connects and logs in on a thread of its own, as agsXMPP does; the events tell how it goes.
        public void Open()
        {
            XmppConnectionState = XmppConnectionState.Connecting;
            new Thread(Run) { IsBackground = true, Name = "XMPP " + Username + "@" + Server }.Start();
        }

        public void Close()
        {
            closing = true;
            try { socket?.Write("</stream:stream>"); } catch { }
            socket?.Close();
        }

        public void Send(Element e) { Send(e.ToString()); }

        internal void Send(string xml)
        {
            if (socket == null) throw new InvalidOperationException("XMPP: not connected");
            socket.Write(xml);
        }

        public void SendMyPresence() { Send(new Presence()); }

        public void RequestRoster()
        {
            var iq = new IQ(IqType.get);
            iq.X.Add(new XElement(XName.Get("query", "jabber:iq:roster")));
            IqGrabber.SendIq(iq, (s, result, d) => Roster(result), null);
        }

        private void Roster(IQ iq)
        {
            OnRosterStart?.Invoke(this);
            foreach (XElement item in iq.X.Descendants(XName.Get("item", "jabber:iq:roster")))
                OnRosterItem?.Invoke(this, Element.Wrap<RosterItem>(item));
            OnRosterEnd?.Invoke(this);
        }

        private void Run()
        {
            try
            {
                closing = false;
                string[] srv = (AutoResolveConnectServer ? Environment.GetEnvironmentVariable("XMPP_CLIENT_SRV") ?? "" : "").Split(':');
                socket = srv.Length == 2 ? new Net.ClientSocket(srv[0], int.Parse(srv[1])) : new Net.ClientSocket(ConnectServer ?? Server, Port);
                XmppConnectionState = XmppConnectionState.Connected;
                XElement features = StartStream();
                if (features.Element(XName.Get("starttls", Tls)) != null)
                {
                    XmppConnectionState = XmppConnectionState.Securing;
                    socket.Write("<starttls xmlns='" + Tls + "'/>");
                    if (Next().Name.LocalName != "proceed") throw new IOException("XMPP: STARTTLS refused");
                    socket.StartTls(Server);
                    features = StartStream();
                }
                XmppConnectionState = XmppConnectionState.Authenticating;
                string plain = Convert.ToBase64String(Encoding.UTF8.GetBytes("\0" + Username + "\0" + Password));
                socket.Write("<auth xmlns='" + Sasl + "' mechanism='PLAIN'>" + plain + "</auth>");
                XElement answer = Next();
                if (answer.Name.LocalName != "success")
                {
                    var failure = new Element(answer.Name.LocalName, answer.Name.NamespaceName) { X = answer };
                    OnAuthError?.Invoke(this, failure);
                    Close();
                    return;
                }
                XmppConnectionState = XmppConnectionState.Authenticated;
                features = StartStream();
                XmppConnectionState = XmppConnectionState.Binding;
                socket.Write("<iq type='set' id='bind_1'><bind xmlns='urn:ietf:params:xml:ns:xmpp-bind'><resource>agsXMPP</resource></bind></iq>");
                Expect("bind_1");
                XmppConnectionState = XmppConnectionState.Binded;
                if (features.Element(XName.Get("session", "urn:ietf:params:xml:ns:xmpp-session")) != null)
                {
                    XmppConnectionState = XmppConnectionState.StartSession;
                    socket.Write("<iq type='set' id='sess_1'><session xmlns='urn:ietf:params:xml:ns:xmpp-session'/></iq>");
                    Expect("sess_1");
                }
                XmppConnectionState = XmppConnectionState.SessionStarted;
                OnLogin?.Invoke(this);
                if (AutoRoster) RequestRoster();
                if (AutoPresence) SendMyPresence();
                while (true) Dispatch(Next());
            }
            catch (Exception ex)
            {
                if (!closing) OnError?.Invoke(this, ex);
            }
            finally
            {
                socket?.Close();
                socket = null;
                XmppConnectionState = XmppConnectionState.Disconnected;
                OnClose?.Invoke(this);
            }
        }

        private void Dispatch(XElement x)
        {
            OnReadXml?.Invoke(this, x.ToString(SaveOptions.DisableFormatting));
            switch (x.Name.LocalName)
            {
                case "presence": OnPresence?.Invoke(this, Element.Wrap<Presence>(x)); break;
                case "message": OnMessage?.Invoke(this, Element.Wrap<Message>(x)); break;
                case "iq":
                    IQ iq = Element.Wrap<IQ>(x);
                    if ((iq.Type == IqType.result || iq.Type == IqType.error) && IqGrabber.Answer(iq)) break;
                    if (iq.Type == IqType.set && x.Element(XName.Get("query", "jabber:iq:roster")) != null)
                    {
                        foreach (XElement item in x.Descendants(XName.Get("item", "jabber:iq:roster"))) OnRosterItem?.Invoke(this, Element.Wrap<RosterItem>(item));
                        Send(new IQ(IqType.result) { Id = iq.Id });
                    }
                    else if (iq.Type == IqType.get && x.Element(XName.Get("query", "jabber:iq:version")) != null)
                    {
                        var reply = new IQ(IqType.result) { Id = iq.Id, To = iq.From };
                        reply.X.Add(new protocol.iq.version.Version().X);
                        Send(reply);
                    }
                    else if (iq.Type == IqType.get || iq.Type == IqType.set)
                        Send("<iq type='error' id='" + iq.Id + "' to='" + iq.Attr("from") + "'><error type='cancel'><service-unavailable xmlns='urn:ietf:params:xml:ns:xmpp-stanzas'/></error></iq>");
                    break;
            }
        }

        // Opens a stream (again, after TLS and SASL) and returns the server's stream features.
        private XElement StartStream()
        {
            socket.Write("<?xml version='1.0'?><stream:stream to='" + Server + "' xmlns='jabber:client' xmlns:stream='http://etherx.jabber.org/streams' version='1.0'>");
            reader = XmlReader.Create(socket.Stream, new XmlReaderSettings { CloseInput = false, DtdProcessing = DtdProcessing.Prohibit });
            reader.MoveToContent();
            if (reader.LocalName != "stream") throw new IOException("XMPP: no stream from server");
            XElement features = Next();
            if (features.Name.LocalName != "features") throw new IOException("XMPP: " + features);
            return features;
        }

        // The next whole element of the stream (a stream error or the stream's end throws).
        private XElement Next()
        {
            do { if (!reader.Read() || reader.NodeType == XmlNodeType.EndElement) throw new IOException("XMPP: stream closed by server"); }
            while (reader.NodeType != XmlNodeType.Element);
            XElement x;
            using (XmlReader sub = reader.ReadSubtree()) x = XElement.Load(sub);
            if (x.Name.LocalName == "error" && x.Name.NamespaceName == "http://etherx.jabber.org/streams") throw new IOException("XMPP stream error: " + x);
            return x;
        }

        private void Expect(string id)
        {
            XElement x;
            while ((string)(x = Next()).Attribute("id") != id) Dispatch(x);
            if ((string)x.Attribute("type") != "result") throw new IOException("XMPP: " + x);
        }
    }
}
