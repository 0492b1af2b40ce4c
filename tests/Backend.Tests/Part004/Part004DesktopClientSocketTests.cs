using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using DorlaLio;
using Xunit;

namespace Backend.Tests
{
    // 004's desktop client on the socket: each command as the client sends it, answered from the RALTAVIO tables.
    // One service behind the gate serves every test here (lines 1001 and 1002, the socket listener, phone messages on).
    public class Part004DesktopClientSocketTests : IClassFixture<Part004DesktopClientSocketTests.Service>
    {
        public sealed class Service : IDisposable
        {
            public readonly DorlaLioBehindGate S = new DorlaLioBehindGate(
                "Cisco Line: [SEP001122334455] (1001)|1|1001\nCisco Line: [SEP001122334466] (1002)|2|1002\n", "EnablePhoneMessages", "1");

            public Service()
            {
                S.RegisterLines();
                // what the AXL and AD imports would have written for the two lines
                S.Execute("update devices_table set name = case number when '1001' then 'Ann Lee' else 'Bob Ray' end");
                S.Execute("update sharedlines_table set primaryext = ext");
                S.Execute("update ad_table set name = (select name from devices_table where number = ext), department = 'Sales', title = case ext when '1001' then 'Boss' else 'Clerk' end");
                S.LoadArrays();
                S.Listen();
            }

            public void Dispose() => S.Dispose();
        }

        readonly DorlaLioBehindGate s;

        public Part004DesktopClientSocketTests(Service service) { s = service.S; }

        // one command as the client sends it: <BOC><COMMAND>fields</COMMAND></BOC>
        string Ask(string command, string fields = "") => s.Send("<BOC><" + command + ">" + fields + "</" + command + "></BOC>");

        [Fact]
        public void SessionLoginHeartbeatPopAndSettings()
        {
            s.Execute("update security_table set password = 'secret' where ext = '1001'");
            Assert.Equal("TRUE", Ask("LOGIN", "<EXT>1001</EXT><PWD>secret</PWD>"));
            Assert.Equal("FALSE", Ask("LOGIN", "<EXT>1001</EXT><PWD>wrong</PWD>"));
            Assert.Equal("FALSE", Ask("LOGIN", "<EXT>1009</EXT><PWD>secret</PWD>"));

            Assert.Equal("Success", Ask("HEARTBEAT", "<EXT>1001</EXT><NAME>PC1</NAME><NOTES>on</NOTES><VERSION>7.2</VERSION><PLATFORM>Win</PLATFORM>"));
            Assert.Equal("on|7.2|Win", string.Join("|", s.Rows("select notes, version, platform from heartbeat_table where exten = '1001'").Rows[0].ItemArray));
            Assert.Equal("PC1-Win", s.Scalar("select pcname from usage_table where ext = '1001-PC1'"));
            Assert.Equal("1", Ask("LISTLICENSEUSAGE", "<EXT>1002-PC2</EXT>"));

            Ask("POP", "<SEP>sep001122334455</SEP><PORT>5555</PORT>");
            Assert.Contains(MPF.popClients, p => p.Sep == "SEP001122334455" && p.Ip == "127.0.0.1" && p.Port == "5555");

            Assert.Equal("MSSQL," + s.Sql.ServerIP + ",sa,sa", Ask("BOCSETTINGS"));
            Assert.Equal(s.Sql.ServerIP + ",sa,c2E=", Ask("SETTINGS"));
        }

        [Fact]
        public void ExtensionAndGroupLists()
        {
            s.Execute("insert into tapilocations_table values ('Sales', 1000, 1099)");
            s.Execute("insert into customphonebook_table values ('1001', '1002', 'Mine', 'LOCAL')");
            s.Execute("insert into sharedlines_table values ('Shared', 'SEP001122334455', '1005', '1001')");
            s.Execute("insert into calendar_table(ext,event,location,startdate,enddate,freebusy) values ('1001','Review','Room 2','2030-01-01 09:00','2030-01-01 10:00','Busy')");
            s.Execute("insert into callhistory_table(clid,src,dst,duration,disposition) values ('Ann','1001','1002',30,'ANSWERED')");
            s.Execute("insert into customobjects_table values ('7100', 'Bridge', 'MEET-ME')");
            s.Execute("delete from registeredphones_table");
            s.Execute("insert into registeredphones_table values ('1001', 'SEP001122334455', '10.1.1.5', 'Yes', 'Registered')");
            s.Execute("insert into settings_table values ('ClientTheme', 'Dark')");
            s.Execute("insert into deploymentinfo_table(mycompany,cenddate,clc) values ('Acme','" + MPF.base64Encode("2030-01-01") + "','" + MPF.base64Encode("25") + "')");

            Assert.Equal("1001,1002", Ask("LISTEXTENSIONS"));
            Assert.Equal("All,Sales", Ask("LISTEXTENSIONGROUPS"));
            Assert.Equal("All,Mine,Sales", Ask("LISTEXTENSIONGROUPSEXT", "<EXT>1001</EXT>"));
            Assert.Equal("1001||Ann Lee||Boss||Sales^1002||Bob Ray||Clerk||Sales", Ask("LISTEXTENSIONSFORGROUP", "<EXT>1001</EXT><GROUP>Sales</GROUP>"));
            Assert.Equal("1002||Bob Ray||Clerk||Sales", Ask("LISTEXTENSIONSFORGROUP", "<EXT>1001</EXT><GROUP>Mine</GROUP>"));
            Assert.Equal("1002||Bob Ray||Clerk||Sales", Ask("LISTEXTENSIONSFORSEARCH", "<SEARCH>bob</SEARCH>"));
            Assert.Equal("1001||Ann Lee^1002||Bob Ray", Ask("LISTALLEXTNAME"));
            Assert.Equal("1005", Ask("LISTMYOTHEREXT", "<EXT>1001</EXT><SEP>SEP001122334455</SEP>"));
            Assert.Equal("SEP001122334455", Ask("LISTSEPSFOREXT", "<EXT>1001</EXT>"));
            Assert.Equal("Ann Lee", Ask("LISTNAMEFOREXT", "<EXT>1001</EXT>"));
            Assert.Equal("Review||Room 2||2030-01-01 09:00||2030-01-01 10:00||Busy", Ask("LISTEXTPROPCAL", "<EXT>1001</EXT>"));
            Assert.EndsWith("||Ann||1001||1002||30||ANSWERED", Ask("LISTCALLHISTORY", "<EXT>1002</EXT><NUM>5</NUM>"));
            Assert.Equal("7100", Ask("LISTCONFERENCES"));
            Assert.Equal("10.1.1.5", Ask("LISTPHONEIP", "<EXT>1001</EXT>"));
            Assert.Equal("Dark", Ask("GETSETTING", "<SETTING>ClientTheme</SETTING>"));
            Assert.Equal("25|2030-01-01|Acme", Ask("LISTLICENSECOUNT") + "|" + Ask("LISTLICENSEEND") + "|" + Ask("LISTLICENSECOMPANY"));
        }

        [Fact]
        public void CallListsWhileACallIsUp()
        {
            s.Execute("insert into parked_table(server,exten,channel,timeout,callerid,calleridname) values ('TAPI','8001','77','45','5551234','Carl Doe')");
            s.Execute("insert into meetme_table values ('88', '1001', 'Ann', 'u1', '7100', '1', 'Talking')");
            s.Execute("insert into calls_table(channel,callerid,calleridname,state,seconds) values ('88', '1001', 'Ann Lee', 'Up', '12')");
            s.Tapi.Lines[0].MakeCall("1002");
            try
            {
                string mine = "";
                DorlaLioBehindGate.Poll(() => (mine = Ask("LISTMYCALLS", "<EXT>1001</EXT><SEP>SEP001122334455</SEP>")).Contains("||1002||"), "the call dialed on 1001");
                Assert.EndsWith("||Cisco Line: [SEP001122334455] (1001)", mine);
                Assert.Contains("\"callerid\":\"1002\"", Ask("LISTMYCALLSJSON", "<EXT>1001</EXT><SEP>SEP001122334455</SEP>"));
                Assert.Equal("", Ask("LISTMYCALLS", "<EXT>1002</EXT><SEP>SEP00112233FFFF</SEP>"));

                Assert.StartsWith("TAPI||8001||77||45||5551234||Carl Doe||", Ask("LISTPARKEDCALLS", "<EXT>1001</EXT>"));
                Assert.Equal("1||Ann Lee||Up||12||1001||Talking", Ask("LISTCONFACT", "<CONF>7100</CONF>"));

                s.Run("CallParkIncrementTimer_Elapsed", null, null);
                DorlaLioBehindGate.Poll(() => MPF.LastSocketAllCalls != "" && MPF.LastJsonAllCalls != "", "the all-calls lists");
                string all = Ask("LISTALLCALLS");
                Assert.Contains("SEP001122334455", all);
                Assert.Equal(all, Ask("LISTALLCALLSSC"));
                Assert.Contains("\"callerid\":\"1002\"", Ask("LISTALLCALLSJSON"));
            }
            finally
            {
                foreach (var call in s.Tapi.Lines[0].GetCalls()) call.Drop();
            }
        }

        [Fact]
        public void AddressBookRecordAddedFoundAndDeleted()
        {
            s.Execute("insert into globalab_table(name,ipphone,office,department,company,title,manager,location,email,primaryphone,mobile,home,pager,fax) values ('Zed Ward','5000','HQ','Ops','Acme','Chief','Kim','East','z@a','5551000','m','h','p','f')");
            Ask("NEWMYABRECORD", "<EXT>1001</EXT><NUMBER>5551234</NUMBER><NAME>Carl Doe</NAME><CAT>Friends</CAT><NOTES>golf</NOTES><EMAIL>c@d.e</EMAIL>");
            Ask("NEWMYABRECORD", "<EXT>1001</EXT><NUMBER>5559999</NUMBER><NAME>Dee Fox</NAME><CAT>Work</CAT><NOTES>x</NOTES><EMAIL>d@f.g</EMAIL>");

            Assert.Equal("Friends,Work", Ask("LISTMYABCATEGORIES", "<EXT>1001</EXT>"));
            string found = Ask("LISTMYABFORSEARCH", "<EXT>1001</EXT><SEARCH>carl</SEARCH>");
            string guid = found.Substring(0, 36);
            Assert.Equal(guid + "||5551234||Carl Doe||Friends||golf||c@d.e", found);
            Assert.Equal(found, Ask("LISTMYABFORCAT", "<EXT>1001</EXT><CAT>Friends</CAT>"));

            Ask("DELETEMYABRECORD", "<GUID>" + guid + "</GUID>");
            Assert.Equal("", Ask("LISTMYABFORSEARCH", "<EXT>1001</EXT><SEARCH>carl</SEARCH>"));
            Ask("DELETEMYABCAT", "<EXT>1001</EXT><CAT>Work</CAT>");
            Assert.Equal("", Ask("LISTMYABCATEGORIES", "<EXT>1001</EXT>"));

            Assert.Contains("||Bob Ray||1002||  ||Sales||", Ask("LISTADFORSEARCH", "<SEARCH>bob</SEARCH>"));
            Assert.EndsWith("||Zed Ward||5000||HQ||Ops||Acme||Chief||Kim||East||z@a||5551000||m ||h ||p ||f ", Ask("LISTGLOBALFORSEARCH", "<SEARCH>zed</SEARCH>"));
        }

        [Fact]
        public void ChatMessageSentListedAsNewAndRead()
        {
            Assert.Equal("1001||Ann Lee^1002||Bob Ray", Ask("LISTCHATUSERS"));
            Assert.Equal("DONE", Ask("SENDCHATMESSAGE", "<TOEXT>1002</TOEXT><FROMEXT>1001</FROMEXT><MSG>Coffee?</MSG>"));

            string fresh = Ask("LISTCHATNEWMSG", "<EXT>1002</EXT>");
            Assert.StartsWith("1001||Coffee?||", fresh);
            string guid = fresh.Substring(fresh.LastIndexOf("||") + 2);
            string thread = Ask("LISTCHATMESSAGES", "<TOEXT>1001</TOEXT><FROMEXT>1002</FROMEXT>");
            Assert.StartsWith("1002||1001||", thread);
            Assert.EndsWith("||Coffee?||False||" + guid, thread);

            Assert.Equal("DONE", Ask("READCHATMESSAGE", "<ROWGUID>" + guid + "</ROWGUID>"));
            Assert.Equal("", Ask("LISTCHATNEWMSG", "<EXT>1002</EXT>"));
            Assert.EndsWith("||Coffee?||True||" + guid, Ask("LISTCHATMESSAGES", "<TOEXT>1002</TOEXT><FROMEXT>1001</FROMEXT>"));
        }

        [Fact]
        public void StatusSetAndListedWithTheForwards()
        {
            s.Execute("insert into forwards_table values ('1002', '1001', '2030-01-01')");
            Assert.Equal("DONE", Ask("SETEXTSTATUS", "<EXT>1001</EXT><STATUS>LUNCH</STATUS><NOTES>back at 1</NOTES>"));
            Assert.Equal("1001||No Name||LUNCH||back at 1^1002||No Name||IN|| ", Ask("LISTSTATUS"));
            Assert.Equal("1002||1001^", Ask("LISTFORWARDS"));
        }

        [Fact]
        public void LocationObjectsListedSearchedAndOneExcluded()
        {
            s.Execute("insert into customobjects_table values ('7000','Lobby','PAGING'),('7200','Store','PAGING'),('7300','Slot 1','PARK')");
            Assert.Equal("7000||Lobby||PAGING^7200||Store||PAGING", Ask("LISTLOCATIONOBJECTS", "<EXT>1002</EXT>"));
            Assert.Equal("7000,Lobby,PAGING", Ask("LISTLOCATIONOBJECTSSEARCH", "<SEARCH>lob</SEARCH>"));
            Assert.Equal("DONE", Ask("EXCLLOCATIONOBJECT", "<EXT>1002</EXT><EXCLEXT>7000</EXCLEXT>"));
            Assert.Equal("7200||Store||PAGING", Ask("LISTLOCATIONOBJECTS", "<EXT>1002</EXT>"));
        }

        [Fact]
        public void ExtensionGroupMadeMemberAddedAndRemovedGroupRemoved()
        {
            string team = "<EXT>1002</EXT><GROUP>Team</GROUP><TYPE>LOCAL</TYPE>";
            Assert.Equal("Added Local Group - Team", Ask("NEWEXTGROUP", team));
            Assert.Equal("A local group with that name already exists.", Ask("NEWEXTGROUP", team));
            Assert.Equal("Added 1001 to Local Group - Team", Ask("NEWEXTGROUPRECORD", team + "<NEWEXT>1001</NEWEXT>"));
            Assert.Equal("Team", Ask("LISTEXTENSIONGROUPSEDITABLE", "<EXT>1002</EXT>"));
            Assert.Equal("LOCAL", Ask("EXTENSIONGROUPTYPE", "<GROUP>Team</GROUP>"));
            Assert.Equal("1001||Ann Lee^1002||Bob Ray", Ask("LISTEXTENSIONGROUPMEMBERS", "<EXT>1002</EXT><GROUP>Team</GROUP>"));

            Assert.Equal("Removed 1001 from Local Group - Team", Ask("DELETEEXTGROUPRECORD", team + "<NEWEXT>1001</NEWEXT>"));
            Assert.Equal("1002||Bob Ray", Ask("LISTEXTENSIONGROUPMEMBERS", "<EXT>1002</EXT><GROUP>Team</GROUP>"));
            Assert.Equal("Removed Team", Ask("REMOVEENTIREEXTGROUP", team));
            Assert.Equal("", Ask("LISTEXTENSIONGROUPSEDITABLE", "<EXT>1002</EXT>"));
        }

        [Fact]
        public void PageAndTextMessageReachThePhones()
        {
            using (var ann = new PhoneStandIn())
            using (var bob = new PhoneStandIn())
            {
                s.Execute("delete from registeredphones_table");
                s.Execute("insert into registeredphones_table values ('1001','SEP001122334455','" + ann.Address + "','Yes','Registered'),('1002','SEP001122334466','" + bob.Address + "','Yes','Registered')");
                s.Execute("insert into paginggroups_table values ('VOICE','1001','Floor'),('TEXT','1002','Desk')");
                Assert.Equal("Floor", Ask("LISTGMVOICEGROUPS"));
                Assert.Equal("Desk", Ask("LISTGMTEXTGROUPS"));

                Ask("PAGEPHONE", "<TOIP>" + ann.Address + "</TOIP><FROMIP>" + bob.Address + "</FROMIP>");
                Deliver();
                ann.Push("<CiscoIPPhoneExecute><ExecuteItem URL=\"RTPRx:" + bob.Address + ":");
                bob.Push("<CiscoIPPhoneExecute><ExecuteItem URL=\"RTPTx:" + ann.Address + ":");
                Ask("PAGEPHONEEND", "<TOIP>" + ann.Address + "</TOIP><FROMIP>" + bob.Address + "</FROMIP>");
                Deliver();
                ann.Push("<CiscoIPPhoneExecute><ExecuteItem URL=\"RTPRx:Stop\"/>");
                bob.Push("<CiscoIPPhoneExecute><ExecuteItem URL=\"RTPTx:Stop\"/>");

                Ask("MESSAGEPHONE", "<TOEXT>1001</TOEXT><TONAME>Ann</TONAME><FROMEXT>1002</FROMEXT><FROMNAME>Bob</FROMNAME><MESSAGE>Lunch at 12</MESSAGE>");
                Deliver();
                ann.Push("<CiscoIPPhoneText><Title>Message From Bob</Title><Prompt>From: Bob(1002)</Prompt><Text>Lunch at 12</Text></CiscoIPPhoneText>");

                s.Execute("insert into customphonebook_table values ('1002', '1001', 'Pals', 'LOCAL')");
                Ask("PAGEPHONE", "<GROUP>Pals</GROUP><EXTGROUP>1</EXTGROUP><TOIP>Pals</TOIP><FROMIP>" + bob.Address + "</FROMIP><EXT>1002</EXT><EGTYPE>LOCAL</EGTYPE>");
                Deliver();
                ann.Push("<CiscoIPPhoneExecute><ExecuteItem URL=\"RTPMRx:224.8.6.75:");
                bob.Push("<CiscoIPPhoneExecute><ExecuteItem URL=\"RTPMTx:224.8.6.75:");

                Ask("MESSAGEPHONE", "<GROUP>1</GROUP><TOEXT>Desk</TOEXT><FROMEXT>1001</FROMEXT><FROMNAME>Ann</FROMNAME><MESSAGE>Fire drill</MESSAGE><TIME>2020-01-01 09:00:00</TIME>");
                Deliver();
                bob.Push("<CiscoIPPhoneText><Title>Message From Ann</Title><Prompt>From: Ann(1001)</Prompt><Text>Fire drill</Text></CiscoIPPhoneText>");
            }
        }

        // the phone-message timer's work, once the socket's thread has written the message
        void Deliver()
        {
            DorlaLioBehindGate.Poll(() => Convert.ToInt32(s.Scalar("select count(*) from phonemessages_table")) == 1, "the message in phonemessages_table");
            s.Run("PhoneMessageTimer_Elapsed", null, null);
            Assert.Equal(0, Convert.ToInt32(s.Scalar("select count(*) from phonemessages_table")));
        }

        [Fact]
        public void CipheredCommandWithSecureSocket()
        {
            s.Execute("update security_table set password = 'secret' where ext = '1002'");
            MPF.SecureSocket = true;
            try
            {
                string answer = s.Send(MPF.Encrypt("<BOC><LOGIN><EXT>1002</EXT><PWD>secret</PWD></LOGIN></BOC>"));
                Assert.NotEqual("TRUE", answer);
                Assert.Equal("TRUE", MPF.Decrypt(answer));
            }
            finally
            {
                MPF.SecureSocket = false;
            }
        }

        // A harmless mistake: a search that finds nothing answers an empty list, a message that is no <BOC> message is
        // closed unanswered, and the listener serves the next client.
        [Fact]
        public void SearchFindingNothingAnswersEmptyAndTheNextClientIsServed()
        {
            Assert.Equal("", s.Send("HELLO"));
            Assert.Equal("", Ask("LISTADFORSEARCH", "<SEARCH>nobody</SEARCH>"));
            Assert.Equal("", Ask("LISTEXTENSIONSFORSEARCH", "<SEARCH>nobody</SEARCH>"));
            Assert.Equal("1001,1002", Ask("LISTEXTENSIONS"));
        }
    }
}
