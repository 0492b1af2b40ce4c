// Test fixture: a real prosody (Debian's prosody package) on 127.0.0.1:<free port> for one XMPP domain, its users registered by prosodyctl,
// and Client, a plain XMPP client (SASL PLAIN, bind, raw stanzas) for a person logged in by the test.
using System;
using System.Diagnostics;
using System.IO;
using System.Net.Sockets;
using System.Text;
using System.Xml;
using System.Xml.Linq;

namespace Backend.Tests
{
    public sealed class ProsodyStandIn : IDisposable
    {
        readonly Process prosody;
        public string Domain { get; }
        public int Port { get; } = StandIn.FreePort();
        public string Dir { get; } = Path.Combine(Path.GetTempPath(), "prosody-" + Guid.NewGuid().ToString("N"));

        // users: name, password pairs on the domain
        public ProsodyStandIn(string domain, params string[] users)
        {
            Domain = domain;
            Directory.CreateDirectory(Path.Combine(Dir, "data"));
            string config = Path.Combine(Dir, "prosody.cfg.lua");
            File.WriteAllText(config, $"daemonize = false\nrun_as_root = true\npidfile = \"{Dir}/prosody.pid\"\ndata_path = \"{Dir}/data\"\n" +
                $"certificates = \"{Dir}\"\nmodules_enabled = {{ \"roster\"; \"saslauth\"; \"vcard\" }}\nmodules_disabled = {{ \"s2s\" }}\n" +
                $"interfaces = {{ \"127.0.0.1\" }}\nc2s_ports = {{ {Port} }}\nauthentication = \"internal_plain\"\nc2s_require_encryption = false\nallow_unencrypted_plain_auth = true\n" +
                $"log = {{ info = \"{Dir}/prosody.log\" }}\nVirtualHost \"{domain}\"\n");
            for (int i = 0; i + 1 < users.Length; i += 2)
            {
                using (Process p = Process.Start(new ProcessStartInfo("prosodyctl", $"--config \"{config}\" register {users[i]} {domain} {users[i + 1]}") { UseShellExecute = false }))
                    p.WaitForExit();
            }
            prosody = Process.Start(new ProcessStartInfo("prosody", $"--config \"{config}\" -F") { UseShellExecute = false });
            if (!StandIn.WaitFor(prosody, Port)) throw new InvalidOperationException("prosody did not start on port " + Port);
        }

        public void Dispose()
        {
            try { prosody.Kill(); prosody.WaitForExit(10000); } catch (InvalidOperationException) { }
            try { Directory.Delete(Dir, true); } catch (IOException) { }
        }

        // a person's XMPP client: logs in, sends stanzas as written, and reads the ones it waits for
        public sealed class Client : IDisposable
        {
            readonly TcpClient tcp;
            XmlReader reader;

            public Client(ProsodyStandIn server, string user, string password)
            {
                tcp = new TcpClient("127.0.0.1", server.Port) { ReceiveTimeout = 20000 };
                Open(server.Domain);
                Send("<auth xmlns='urn:ietf:params:xml:ns:xmpp-sasl' mechanism='PLAIN'>" + Convert.ToBase64String(Encoding.UTF8.GetBytes("\0" + user + "\0" + password)) + "</auth>");
                Next(x => x.Name.LocalName == "success");
                Open(server.Domain);
                Send("<iq type='set' id='bind'><bind xmlns='urn:ietf:params:xml:ns:xmpp-bind'/></iq>");
                Next(x => (string)x.Attribute("id") == "bind");
            }

            void Open(string domain)
            {
                Send($"<stream:stream to='{domain}' xmlns='jabber:client' xmlns:stream='http://etherx.jabber.org/streams' version='1.0'>");
                reader = XmlReader.Create(tcp.GetStream(), new XmlReaderSettings { CloseInput = false });
                reader.MoveToContent();
                Next(x => x.Name.LocalName == "features");
            }

            public void Send(string xml)
            {
                byte[] bytes = Encoding.UTF8.GetBytes(xml);
                tcp.GetStream().Write(bytes, 0, bytes.Length);
            }

            // the next stanza that matches, passing over the others (20 s without one throws)
            public XElement Next(Func<XElement, bool> match)
            {
                while (true)
                {
                    do { if (!reader.Read() || reader.NodeType == XmlNodeType.EndElement) throw new IOException("XMPP stream closed"); }
                    while (reader.NodeType != XmlNodeType.Element);
                    XElement x;
                    using (XmlReader stanza = reader.ReadSubtree()) x = XElement.Load(stanza);
                    if (match(x)) return x;
                }
            }

            public void Dispose()
            {
                try { Send("</stream:stream>"); } catch (IOException) { }
                tcp.Close();
            }
        }
    }
}
