using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.Xml.Linq;
using DorlaLio;
using Xunit;

namespace Backend.Tests
{
    // 004's IP-phone pages: a Cisco phone opens http://<server>:<SocketPort>/<page>.htm?... and HandleClientComm answers
    // with a CiscoIPPhone XML object. The phone here is the test: it takes the service's pushes at /CGI/Execute and
    // sends plain GETs to the socket listener, following the URLs of the pages as a phone does.
    public class Part004PhonePagesTests
    {
        const string Sep = "SEP001122334455";

        // the service behind its gate with the socket listener and OnStart's address for the pages; phone 1001 (Sep) is registered
        static DorlaLioBehindGate Start(PhoneStandIn phone)
        {
            var s = new DorlaLioBehindGate("Cisco Line: [" + Sep + "] (1001)|1|1001\n", "EnablePhoneMessages", "1", "NewParkScreen", "1");
            s.Listen();
            MPF.SocketHttpAddress = "http://127.0.0.1:" + s.SocketPort + "/";
            s.Execute("insert into registeredphones_table(ext,name,ipaddr,httpd,reg) values ('1001','" + Sep + "','" + phone.Address + "','Yes','Registered')");
            s.Execute("insert into sharedlines_table(name,address,ext,primaryext) values ('Ann','" + Sep + "','1001','1001')");
            return s;
        }

        // a GET as the phone sends it; the answer must be a whole HTTP response whose body parses
        static XElement Get(DorlaLioBehindGate s, string url)
        {
            string path = url.StartsWith("http") ? new Uri(url.Replace("#DEVICENAME#", Sep)).PathAndQuery : url;
            string answer = s.Send("GET " + path + " HTTP/1.1\r\nHost: 127.0.0.1:" + s.SocketPort + "\r\nAccept: */*\r\n\r\n");
            int split = answer.IndexOf("\r\n\r\n");
            Assert.True(split > 0, "no HTTP header in: " + answer);
            string[] head = answer.Substring(0, split).Split(new[] { "\r\n" }, StringSplitOptions.None);
            string body = answer.Substring(split + 4);
            Assert.Equal("HTTP/1.1 200 OK", head[0]);
            Assert.Contains("Content-Type: text/xml", head);
            Assert.Contains("Content-Length: " + body.Length, head);
            return XElement.Parse(body);
        }

        static string Url(XElement page, string name) =>
            page.Elements().Where(e => (string)e.Element("Name") == name).Select(e => (string)e.Element("URL")).Single();

        static int Count(DorlaLioBehindGate s, string where) => Convert.ToInt32(s.Scalar("select count(*) from " + where));

        [Fact]
        public void MainMenuForTheDeviceOrItsExtensionAndAPageWithoutExtension()
        {
            using (var phone = new PhoneStandIn())
            using (var s = Start(phone))
            {
                XElement menu = Get(s, "/mainmenu.htm?name=" + Sep);
                Assert.Equal("CiscoIPPhoneMenu", menu.Name.LocalName);
                Assert.Equal(new[] { "Change Status", "View Parked Calls", "Message History", "Search Active Directory", "Search My Address Book" },
                    menu.Elements("MenuItem").Select(e => (string)e.Element("Name")));
                Assert.Contains("/userstatus.htm?a=1&ext=1001&", Url(menu, "Change Status"));
                Assert.Equal(menu.ToString(), Get(s, "/mainmenu.htm?a=1&ext=1001&b=2").ToString());

                // a harmless mistake: no ext= and no device name; the phone is told, and the listener goes on
                Assert.Equal("Your Extension Could Not Be Found", (string)Get(s, "/mainmenu.htm").Element("Text"));
                Assert.Equal("CiscoIPPhoneMenu", Get(s, "/userstatus.htm?a=1&ext=1001&b=2").Name.LocalName);
            }
        }

        [Fact]
        public void MessageShownWithItsHistoryAcknowledgedAndRepliedTo()
        {
            using (var phone = new PhoneStandIn())
            using (var s = Start(phone))
            {
                s.Execute("insert into phonemessages_table(toext,toname,fromext,fromname,phoneip,title,message,prompt,directoryname,directorynumber,soundfile,messagetype,messagetime)" +
                    " values ('1001','Ann','1002','Bob','','Message From Bob','Lunch at 12','From: Bob(1002)','','','','BOCFORWARD','2020-01-01 10:00:00')");
                s.Run("PhoneMessageTimer_Elapsed", null, null);

                XElement text = Get(s, phone.NextPage());
                Assert.Equal("Lunch at 12", (string)text.Element("Text"));
                Assert.Equal("Message From Bob", (string)text.Element("Title"));

                XElement history = Get(s, Url(text, "History"));
                Assert.StartsWith("(Bob) ", (string)history.Element("MenuItem").Element("Name"));
                Assert.Equal("Lunch at 12", (string)Get(s, (string)history.Element("MenuItem").Element("URL")).Element("Text"));

                Assert.Equal("Acknowledgement Sent to 1002", (string)Get(s, Url(text, "Send OK")).Element("Text"));
                XElement form = Get(s, Url(text, "Reply"));
                Assert.Equal("message", (string)form.Element("InputItem").Element("QueryStringParam"));
                Assert.Equal("Message Sent to 1002", (string)Get(s, (string)form.Element("URL") + "&message=Thanks%20Bob").Element("Text"));
                Assert.Equal(new[] { "Message Acknowledged\r\n[Lunch at 12]", "[From Phone] Thanks Bob" },
                    s.Rows("select msg from chat_table where toext='1002' and fromext='1001' order by msgtime").Rows.Cast<System.Data.DataRow>().Select(r => (string)r[0]));
            }
        }

        [Fact]
        public void ForwardShownOnThePhoneAndClearedFromIt()
        {
            using (var phone = new PhoneStandIn())
            using (var s = Start(phone))
            {
                // the desktop client forwards 1001 to 1002; the service tells the phone
                Assert.Equal("DONE", s.Send("<BOC><SETFORWARD><FROMEXT>1001</FROMEXT><TOEXT>1002</TOEXT><TIME>2099-01-01 18:00</TIME><EXT>1003</EXT><NAME>Carl</NAME></SETFORWARD></BOC>"));
                Assert.Equal("1002", MPF.ForwardExt("1001"));
                s.Run("PhoneMessageTimer_Elapsed", null, null);

                string pushed = phone.NextPage();
                Assert.Contains("/forward.htm?", pushed);
                XElement text = Get(s, pushed);
                Assert.Equal("Carl(1003) Forwarded Your Phone to 1002 Until 2099-01-01 18:00", (string)text.Element("Text"));

                XElement cleared = Get(s, Url(text, "Undo FW"));
                Assert.Equal("The forward was removed from your phone.", (string)cleared.Element("Text"));
                Assert.Equal("", MPF.ForwardExt("1001"));
            }
        }

        [Fact]
        public void CallParkedForTheExtensionIsDeclinedViewedAndUnparked()
        {
            using (var phone = new PhoneStandIn())
            using (var s = Start(phone))
            {
                // the call sits at park position 7001 (line monitoring's row); Bob's client parks it for Ann
                s.Execute("insert into parked_table(server,exten,channel,timeout,callerid,calleridname) values ('TAPI','7001','55','60','5551234','Eve Caller')");
                s.Send("<BOC><PARKFOR><CID>5551234</CID><CIDNAME>Eve Caller</CIDNAME><MYEXT>1002</MYEXT><MYNAME>Bob</MYNAME><NAME>Ann</NAME><EXT>1001</EXT><CHANNEL>55</CHANNEL></PARKFOR></BOC>");
                DorlaLioBehindGate.Poll(() => Count(s, "phonemessages_table where messagetype='PARKFOR'") == 1, "the park-for message");
                string rowguid = s.Scalar("select rowguid from phonemessages_table").ToString();
                s.Run("PhoneMessageTimer_Elapsed", null, null);

                XElement pull = Get(s, phone.NextPage());
                Assert.Equal(new[] { "Eve Caller-5551234 7001", "Bob 1002" },
                    pull.Elements("DirectoryEntry").Select(e => (string)e.Element("Name") + " " + (string)e.Element("Telephone")));
                Assert.Equal("Decline Message Sent", (string)Get(s, Url(pull, "Decline")).Element("Text"));
                Assert.Equal("DECLINED BY-Ann", s.Scalar("select parkedforname from parkedfor_table where parkedby='1002' and parkedforext=''"));
                Assert.Equal(1, Count(s, "chat_table where toext='1002' and msg='Declined Acceptance of Parked Call - 7001 Eve Caller-5551234'"));

                XElement parkFor = Get(s, "/parkfor.htm?a=1&rowguid=" + rowguid + "&b=1");
                XElement all = Get(s, Url(parkFor, "Show All Parked Calls"));
                Assert.Equal("(7001) Eve Caller", (string)all.Element("MenuItem").Element("Name"));
                Assert.Equal("Dial:7001", (string)Get(s, (string)all.Element("MenuItem").Element("URL")).Element("ExecuteItem").Attribute("URL"));
                Assert.Equal("Dial:1002", (string)Get(s, Url(parkFor, "(1002) Bob")).Element("ExecuteItem").Attribute("URL"));

                Assert.Equal("Dial:7001", (string)Get(s, Url(parkFor, "(7001) Eve Caller-5551234")).Element("ExecuteItem").Attribute("URL"));
                string clear = s.Scalar("select rowguid from phonemessages_table where messagetype='PARKCLEAR' and toext='1001'").ToString();
                s.Run("PhoneMessageTimer_Elapsed", null, null);
                Assert.Equal("TO:1001 Ann\nFROM:1002 Bob\nCID:7001 Eve Caller-5551234", (string)Get(s, "/parkclear.htm?a=1&rowguid=" + clear + "&b=1").Element("Text"));
            }
        }

        [Fact]
        public void StatusMenuShownAndAStatusSet()
        {
            using (var phone = new PhoneStandIn())
            using (var s = Start(phone))
            {
                s.Execute("insert into status_table(exten,name,status) values ('1001','Ann','IN')");
                XElement menu = Get(s, Url(Get(s, "/mainmenu.htm?name=" + Sep), "Change Status"));
                Assert.Equal(new[] { "IN", "AWAY", "DND", "OUT" }, menu.Elements("MenuItem").Select(e => (string)e.Element("Name")));
                Assert.Equal("Your presence status was updated to : AWAY", (string)Get(s, Url(menu, "AWAY")).Element("Text"));
                Assert.Equal("AWAY Changed on Phone", s.Scalar("select status + ' ' + notes from status_table where exten='1001'"));
            }
        }

        [Fact]
        public void DirectorySearchesInADAndTheAddressBook()
        {
            using (var phone = new PhoneStandIn())
            using (var s = Start(phone))
            {
                s.Execute("insert into ad_table(ext,name,telephone,mobile) values ('1003','Carl Smith','5550100','5550199')");
                s.Execute("insert into ad_table(ext,name) values ('1004','Dan Jones')");
                s.Execute("insert into speeddial_table(exten,number,category,name) values ('1001','5550123','Friends','Dora Smith')");
                s.Execute("insert into speeddial_table(exten,number,category,name) values ('1002','5550124','Friends','Ed Smith')");
                XElement menu = Get(s, "/mainmenu.htm?name=" + Sep);

                XElement form = Get(s, Url(menu, "Search Active Directory"));
                XElement ad = Get(s, (string)form.Element("URL") + "&message=Smi");
                Assert.Equal(new[] { "Carl Smith (EXT) 1003", "Carl Smith (MOBILE) 5550199", "Carl Smith (TEL) 5550100" },
                    ad.Elements("DirectoryEntry").Select(e => (string)e.Element("Name") + " " + (string)e.Element("Telephone")));

                form = Get(s, Url(menu, "Search My Address Book"));
                XElement ab = Get(s, (string)form.Element("URL") + "&message=Smi");
                Assert.Equal("(Friends) Dora Smith 5550123", ab.Elements("DirectoryEntry").Select(e => (string)e.Element("Name") + " " + (string)e.Element("Telephone")).Single());
            }
        }

        // The alert pages act only with the purchased feature DIAlert (a purchase check that stays in force):
        // without it they change no status and answer nothing, and the listener goes on.
        [Fact]
        public void AlertPagesWaitForTheirPurchase()
        {
            using (var phone = new PhoneStandIn())
            using (var s = Start(phone))
            {
                s.Execute("insert into status_table(exten,name,status) values ('1001','Ann','IN')");
                foreach (string page in new[] { "alerton", "alertoff", "alerttoggle" })
                {
                    Assert.Equal("", s.Send("GET /" + page + ".htm?a=1&ext=1001&msg=Help&b=1 HTTP/1.1\r\n\r\n"));
                }
                Assert.Equal("IN", s.Scalar("select status from status_table where exten='1001'"));
                Assert.Equal("CiscoIPPhoneMenu", Get(s, "/mainmenu.htm?a=1&ext=1001&b=2").Name.LocalName);
            }
        }
    }
}
