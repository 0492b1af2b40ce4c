using System;
using System.Data;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml.Linq;
using DorlaLio;
using Xunit;

namespace Backend.Tests
{
    // 004's XMPP presence with Cisco IM&P (UseCUPS = 1) behind the gate, against Debian's prosody: OnStart's login (MPF.gTalkSetup,
    // MPF.gTalkLogin) and addCUPSRoster, then MPF's handlers; alice (AD user 1001) is logged in by the test as her Jabber client would be.
    public class Part004XmppCupsTests : IDisposable
    {
        readonly ProsodyStandIn prosody = new ProsodyStandIn("example.com", "raltavio", "Tapi123", "alice", "alice1", "bob", "bob1");
        readonly DorlaLioBehindGate service;
        readonly string log = Path.Combine(Path.GetTempPath(), "eventlog-" + Guid.NewGuid().ToString("N"));

        public Part004XmppCupsTests()
        {
            // the _xmpp-client._tcp SRV answer for example.com (see stubs/agsXMPP), and the service's event log in a folder
            Environment.SetEnvironmentVariable("XMPP_CLIENT_SRV", "127.0.0.1:" + prosody.Port);
            Environment.SetEnvironmentVariable("MONO_EVENTLOG_TYPE", "local:" + log);
            service = new DorlaLioBehindGate("Cisco Line: [SEP001122334455] (1001)|1|1001\n", "UseCUPS", "1", "CUPSJid", "raltavio@example.com",
                "CUPSPassword", Convert.ToBase64String(Encoding.UTF8.GetBytes("Tapi123")), "XMPPPictures", "1");
            service.Execute("insert into ad_table (ext, name, email) values ('1001', 'Alice Adams', 'alice@example.com')");
            service.Execute("insert into ad_table (ext, name, email) values ('1002', 'Bob Brown', 'bob@example.com')");
            MPF.PresenceLog.Clear();
        }

        string Row(string sql) => string.Join("|", service.Rows(sql).Rows[0].ItemArray);

        bool Logged(string text) => Directory.Exists(log) && Directory.GetFiles(log, "*.log", SearchOption.AllDirectories).Any(f => File.ReadAllText(f).Contains(text));

        ProsodyStandIn.Client Alice()
        {
            var alice = new ProsodyStandIn.Client(prosody, "alice", "alice1");
            alice.Send("<presence/>");
            return alice;
        }

        // OnStart's XMPP login, until the service has its own presence back (its roster requests are answered before it)
        void Login()
        {
            MPF.gTalkSetup();
            MPF.gTalkLogin(MPF.CUPSJid, MPF.CUPSPassword, "");
            DorlaLioBehindGate.Poll(() => MPF.PresenceLog.Count > 0, "the service's XMPP login");
        }

        // the login, addCUPSRoster's work (addRosterLDAP, here without the thread's 10 s wait first) and alice's yes to the subscription
        ProsodyStandIn.Client Subscribed()
        {
            ProsodyStandIn.Client alice = Alice();
            Login();
            service.Run("addRosterLDAP");
            alice.Next(x => (string)x.Attribute("type") == "subscribe");
            alice.Send("<presence to='raltavio@example.com' type='subscribed'/>");
            return alice;
        }

        [Fact]
        public void LoginAddsTheAdUsersToTheRosterAndToXmppStatusAndLogoutClosesIt()
        {
            using (ProsodyStandIn.Client alice = Alice())
            {
                Login();
                service.Run("addCUPSRoster");
                Assert.Equal("raltavio@example.com", (string)alice.Next(x => (string)x.Attribute("type") == "subscribe").Attribute("from"));
                DorlaLioBehindGate.Poll(() => service.Rows("select jid from xmppstatus_table").Rows.Count == 2, "the roster in xmppstatus_table");
                Assert.Equal(new[] { "alice@example.com", "bob@example.com" }, service.Rows("select jid from xmppstatus_table order by jid").Rows.Cast<DataRow>().Select(r => (string)r[0]));

                MPF.gTalkLogout();
                DorlaLioBehindGate.Poll(() => Logged("XMPP Connection is closed"), "the logout");
            }
        }

        [Fact]
        public void AwayThenSignedOutReachesXmppStatusAndUnifiedStatus()
        {
            ProsodyStandIn.Client alice = Subscribed();
            DorlaLioBehindGate.Poll(() => service.Rows("select ext from unifiedstatus_table where ext = '1001'").Rows.Count == 1, "alice's first presence");
            alice.Send("<presence><show>away</show><status>In a meeting</status></presence>");
            DorlaLioBehindGate.Poll(() => (string)service.Scalar("select status from unifiedstatus_table where ext = '1001'") == "away", "alice away in unifiedstatus_table");
            Assert.Equal("In a meeting", service.Scalar("select statusDetail from unifiedstatus_table where ext = '1001' and source = 'Jabber'"));
            Assert.Equal("AWAY|In a meeting", Row("select presence, status from xmppstatus_table where jid = 'alice@example.com'"));

            alice.Dispose();
            DorlaLioBehindGate.Poll(() => (string)service.Scalar("select status from unifiedstatus_table where ext = '1001'") == "NONE", "alice signed out in unifiedstatus_table");
            Assert.Equal("NONE|", Row("select presence, status from xmppstatus_table where jid = 'alice@example.com'"));
        }

        [Fact]
        public void ChatMessagesFromAndToAUser()
        {
            using (ProsodyStandIn.Client alice = Alice())
            {
                Login();
                alice.Send("<message to='raltavio@example.com' type='chat'><body>Call me back</body></message>");
                DorlaLioBehindGate.Poll(() => Logged("Message received :alice@example.com-Call me back"), "alice's message in the event log");

                MPF.SendParkForXMPP("1001", "Bob has parked a call for you at park position 7001");
                XElement message = alice.Next(x => x.Name.LocalName == "message");
                Assert.StartsWith("raltavio@example.com/", (string)message.Attribute("from"));
                Assert.Equal("Bob has parked a call for you at park position 7001", (string)message.Element(XName.Get("body", "jabber:client")));
            }
        }

        [Fact]
        public void AUsersVcardPhotoIsSaved()
        {
            byte[] photo = { 0x89, 0x50, 0x4E, 0x47, 1, 2, 3, 4 };
            using (ProsodyStandIn.Client alice = Subscribed())
            {
                alice.Send("<iq type='set' id='v1'><vCard xmlns='vcard-temp'><FN>Alice Adams</FN><PHOTO><TYPE>image/png</TYPE><BINVAL>" + Convert.ToBase64String(photo) + "</BINVAL></PHOTO></vCard></iq>");
                alice.Next(x => (string)x.Attribute("id") == "v1");
                alice.Send("<presence><x xmlns='vcard-temp:x:update'><photo>4a1e</photo></x></presence>");
                // her presence without a photo hash asks for the vCard too, so the photo may be saved twice (a delete, then an insert)
                DorlaLioBehindGate.Poll(() => photo.SequenceEqual(service.Scalar("select pic from pictures_table where ext = '1001'") as byte[] ?? new byte[0]), "alice's photo in pictures_table");
            }
        }

        [Fact]
        public void AWrongPasswordIsLoggedAndLeavesTheTables()
        {
            service.Execute("insert into xmppstatus_table (jid, presence, status, xml) values ('alice@example.com', 'AWAY', 'Lunch', '')");
            MPF.CUPSPassword = "wrong";
            MPF.gTalkSetup();
            MPF.gTalkLogin(MPF.CUPSJid, MPF.CUPSPassword, "");
            DorlaLioBehindGate.Poll(() => Logged("XMPP Login Error"), "the login error in the event log");
            Assert.Equal("alice@example.com|AWAY|Lunch", Row("select jid, presence, status from xmppstatus_table"));
            Assert.Empty(MPF.PresenceLog);
        }

        public void Dispose()
        {
            MPF.gTalkLogout();
            service.Dispose();
            prosody.Dispose();
            Environment.SetEnvironmentVariable("XMPP_CLIENT_SRV", null);
            Environment.SetEnvironmentVariable("MONO_EVENTLOG_TYPE", null);
            try { Directory.Delete(log, true); } catch (IOException) { }
        }
    }
}
