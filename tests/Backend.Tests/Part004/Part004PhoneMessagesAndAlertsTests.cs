using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using DorlaLio;
using Xunit;

namespace Backend.Tests
{
    // 004's phone messages and alerts behind the gate: the phone message and TAP timers, 911 and dial-match alerts from a call,
    // screen pops and LICC. Phones, the SMTP server and the pop and LICC clients are listeners on 127.0.0.1 opened here.
    public class Part004PhoneMessagesAndAlertsTests
    {
        const string Lines = "Cisco Line: [SEP001122334455] (1001)|1|1001||Ann Lee\nCisco Line: [SEP001122334466] (1002)|2|1002||Bob Roe\n";

        // an SMTP server speaking just enough SMTP to take mail (no STARTTLS): each mail as its RCPT lines and its DATA
        sealed class SmtpServer : IDisposable
        {
            readonly TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            public readonly BlockingCollection<string> Mails = new BlockingCollection<string>();
            public int Port => ((IPEndPoint)listener.LocalEndpoint).Port;

            public SmtpServer()
            {
                listener.Start();
                new Thread(() =>
                {
                    try { while (true) using (TcpClient c = listener.AcceptTcpClient()) Session(c.GetStream()); }
                    catch (Exception) { }
                }) { IsBackground = true }.Start();
            }

            void Session(NetworkStream stream)
            {
                var r = new StreamReader(stream, Encoding.ASCII);
                var w = new StreamWriter(stream, Encoding.ASCII) { AutoFlush = true, NewLine = "\r\n" };
                w.WriteLine("220 localhost");
                string line, mail = "";
                while ((line = r.ReadLine()) != null)
                {
                    string verb = line.Split(' ')[0].ToUpperInvariant();
                    if (verb == "RCPT") mail += line + "\n";
                    if (verb == "DATA")
                    {
                        w.WriteLine("354 end with .");
                        while ((line = r.ReadLine()) != ".") mail += line + "\n";
                        Mails.Add(mail);
                        mail = "";
                    }
                    w.WriteLine(verb == "QUIT" ? "221 bye" : "250 ok");
                    if (verb == "QUIT") return;
                }
            }

            public string Next()
            {
                string mail;
                if (!Mails.TryTake(out mail, 20000)) throw new TimeoutException("no mail reached the SMTP server");
                return mail;
            }

            public void Dispose() { listener.Stop(); }
        }

        // a pop, Lync or LICC client: takes what the service sends on each connection, then closes it
        sealed class Client : IDisposable
        {
            readonly TcpListener listener;
            public readonly BlockingCollection<string> Messages = new BlockingCollection<string>();
            public int Port => ((IPEndPoint)listener.LocalEndpoint).Port;

            public Client(int port)
            {
                listener = new TcpListener(IPAddress.Loopback, port);
                listener.Start();
                new Thread(() =>
                {
                    try
                    {
                        var buffer = new byte[65536];
                        while (true) using (TcpClient c = listener.AcceptTcpClient()) Messages.Add(Encoding.ASCII.GetString(buffer, 0, c.GetStream().Read(buffer, 0, buffer.Length)));
                    }
                    catch (Exception) { }
                }) { IsBackground = true }.Start();
            }

            public string Next()
            {
                string message;
                if (!Messages.TryTake(out message, 20000)) throw new TimeoutException("nothing reached the client on port " + Port);
                return message;
            }

            public void Dispose() { listener.Stop(); }
        }

        // a phone for an extension, as the phone scan leaves it in the tables: its line's device and the device's address
        static void PhoneFor(DorlaLioBehindGate service, string ext, string sep, PhoneStandIn phone)
        {
            service.Execute("insert into sharedlines_table(name, address, ext, primaryext) values ('Cisco Line: [" + sep + "] (" + ext + ")', '" + sep + "', '" + ext + "', '" + ext + "')");
            service.Execute("insert into registeredphones_table(ext, name, ipaddr, httpd, reg) values ('" + ext + "', '" + sep + "', '" + phone.Address + "', 'Yes', 'Registered')");
        }

        // A desktop client's message (a BOCFORWARD row, as <MESSAGEPHONE> writes it) and the notice of a forward set for the
        // extension (<SETFORWARD>) go in one run to its phone, each as an Execute of its own page (NewParkScreen): newmessage.htm gives
        // the text (PMSendText), forward.htm the notice with its Undo key (PMSendForward). The rows leave the queue, and the
        // message is kept in the history.
        [Fact]
        public void PhoneMessageRowReachesItsPhoneAndIsMarkedSent()
        {
            using (var phone = new PhoneStandIn())
            using (var service = new DorlaLioBehindGate(Lines, "EnablePhoneMessages", "1", "NewParkScreen", "1"))
            {
                service.Listen();
                MPF.SocketHttpAddress = "http://127.0.0.1:" + service.SocketPort + "/";
                PhoneFor(service, "1002", "SEP001122334466", phone);
                service.Execute("insert into phonemessages_table(toext, toname, fromext, fromname, phoneip, title, message, prompt, directoryname, directorynumber, soundfile, messagetype) " +
                    "values ('1002', 'Bob Roe', '1001', 'Ann Lee', '', 'Message From Ann Lee', 'Lunch at noon', 'From: Ann Lee(1001)', '', '', '', 'BOCFORWARD')");
                string guid = service.Scalar("select rowguid from phonemessages_table").ToString();
                Assert.Equal("DONE", service.Send("<BOC><SETFORWARD><FROMEXT>1002</FROMEXT><TOEXT>1003</TOEXT><TIME>17:00</TIME><EXT>1001</EXT><NAME>Ann Lee</NAME></BOC>"));

                service.Run("PhoneMessageTimer_Elapsed", null, null);

                Func<string, string> page = name =>
                {
                    string url = WebUtility.HtmlDecode(phone.Push(name).Split('"')[1]);
                    Assert.StartsWith(MPF.SocketHttpAddress + name + "?a=1&rowguid=", url);
                    return service.Send("GET /" + url.Substring(MPF.SocketHttpAddress.Length) + " HTTP/1.1\r\n\r\n");
                };
                Assert.Contains("<Title>Message From Ann Lee</Title><Prompt>From: Ann Lee(1001)</Prompt><Text>Lunch at noon</Text>", page("newmessage.htm"));
                string notice = page("forward.htm");
                Assert.Contains("<Text>Ann Lee(1001) Forwarded Your Phone to 1003 Until 17:00</Text>", notice);
                Assert.Contains("<Name>Undo FW</Name>", notice);
                Assert.Contains("rowguid=" + guid + "&", phone.Push("newmessage.htm"));
                Assert.Equal(0, Convert.ToInt32(service.Scalar("select count(*) from phonemessages_table")));
                Assert.Equal("Lunch at noon", service.Scalar("select message from phonemessageshistory_table"));
                Assert.False(MPF.PMessagesRunning);
            }
        }

        // A desktop client's <MESSAGEPHONE> with an apostrophe: the row keeps the text as typed, and so does the phone's page.
        [Fact]
        public void MessagePhoneTextWithAnApostropheReachesThePhoneAsTyped()
        {
            using (var phone = new PhoneStandIn())
            using (var service = new DorlaLioBehindGate(Lines, "EnablePhoneMessages", "1"))
            {
                service.Listen();
                PhoneFor(service, "1002", "SEP001122334466", phone);
                service.Send("<BOC><MESSAGEPHONE><TOEXT>1002</TOEXT><TONAME>Bob Roe</TONAME><FROMEXT>1001</FROMEXT><FROMNAME>Ann Lee</FROMNAME><MESSAGE>Don't park at dock 4 & use gate B</MESSAGE></MESSAGEPHONE></BOC>");
                DorlaLioBehindGate.Poll(() => service.Scalar("select message from phonemessages_table") != null, "the message in phonemessages_table");
                Assert.Equal("Don't park at dock 4 & use gate B", service.Scalar("select message from phonemessages_table"));

                service.Run("PhoneMessageTimer_Elapsed", null, null);

                phone.Push("<Text>Don&apos;t park at dock 4 &amp; use gate B</Text>");
            }
        }

        // The phone scan (scanForNewMessagePhones, hourly and on PHONEIPSCAN) asks CUCM's RisPort for the address of each
        // line's phone not yet known and keeps it in registeredphones_table, where the pushes look for it.
        [Fact]
        public void PhoneScanKeepsTheAddressCucmGivesForANewPhone()
        {
            using (var cucm = new CucmStandIn())
            using (var service = new DorlaLioBehindGate(Lines, "EnablePhoneMessages", "1", "ForceTLS12", "1",
                "CCMAdminUser", CucmStandIn.Admin, "CCMAdminPassword", MPF.base64Encode(CucmStandIn.AdminPassword)))
            {
                service.Execute("insert into sharedlines_table(name, address, ext, primaryext) values ('Cisco Line: [SEP001122334401] (1003)', 'SEP001122334401', '1003', '1003')");

                service.Run("scanForNewMessagePhones");

                Assert.Equal("127.0.0.1", service.Scalar("select ipaddr from registeredphones_table where name = 'SEP001122334401' and httpd = 'Yes'"));
            }
        }

        // A desktop client parks a call for 1002 (<PARKFOR>): SendParkForPM queues a PARKFOR message with the park position,
        // which the timer pushes to 1002's phone as a directory to dial, and copies to 1002's Lync client (LyncSendIM).
        [Fact]
        public void ParkedForMessageReachesThePhoneAndTheLyncClient()
        {
            using (var phone = new PhoneStandIn())
            using (var lync = new Client(18888))
            using (var service = new DorlaLioBehindGate(Lines, "EnablePhoneMessages", "1", "LyncSendIM", "1", "LyncConnIP", "127.0.0.1"))
            {
                service.Listen();
                PhoneFor(service, "1002", "SEP001122334466", phone);
                service.Execute("insert into ad_table(ext, name, email) values ('1002', 'Bob Roe', 'bob@example.com')");
                service.Execute("insert into lyncusers_table(uri, ccotherphone) values ('sip:bob@example.com', 'bob@example.com')");
                service.Execute("insert into parked_table(server, exten, channel, callerid, calleridname) values ('', '7001', '42', '5550100', 'Carl Doe')");
                service.Send("<BOC><PARKFOR><CID>5550100</CID><CIDNAME>Carl Doe</CIDNAME><MYEXT>1001</MYEXT><MYNAME>Ann Lee</MYNAME><NAME>Bob Roe</NAME><EXT>1002</EXT><CHANNEL>42</CHANNEL></BOC>");
                DorlaLioBehindGate.Poll(() => "PARKFOR".Equals(service.Scalar("select messagetype from phonemessages_table")), "the park-for message");

                service.Run("PhoneMessageTimer_Elapsed", null, null);

                Assert.Contains("<DirectoryEntry><Name>Carl Doe-5550100</Name><Telephone>7001</Telephone></DirectoryEntry><DirectoryEntry><Name>Ann Lee</Name><Telephone>1001</Telephone></DirectoryEntry>",
                    phone.Push("CiscoIPPhoneDirectory"));
                Assert.Equal("<BOC><BOCLYNC><TO>bob@example.com</TO><MSG>Ann Lee(1001) has parked a call for you from Carl Doe-5550100 at park position 7001. Click Here to Dial tel:7001</MSG>", lync.Next());
            }
        }

        // A message for an extension without a phone reaches no phone and does not stop the run: the message after it
        // (the plain text push, without NewParkScreen) reaches its phone, and the queue is empty for the next run. The rows name no
        // directory entry or sound (NULL).
        [Fact]
        public void MessageForAnExtensionWithoutPhoneIsLeftUnsentAndTheTimerGoesOn()
        {
            using (var phone = new PhoneStandIn())
            using (var service = new DorlaLioBehindGate(Lines, "EnablePhoneMessages", "1"))
            {
                PhoneFor(service, "1002", "SEP001122334466", phone);
                foreach (string to in new[] { "1999", "1002" })
                    service.Execute("insert into phonemessages_table(toext, toname, fromext, fromname, phoneip, title, message, prompt, directoryname, directorynumber, soundfile, messagetype, messagetime) " +
                        "values ('" + to + "', '', '1001', 'Ann Lee', '', 'Message From Ann Lee', 'For " + to + "', 'From: Ann Lee(1001)', null, null, null, 'BOCFORWARD', dateadd(second, -" + to + ", getdate()))");

                service.Run("PhoneMessageTimer_Elapsed", null, null);

                Assert.Contains("<Text>For 1002</Text>", phone.Push("CiscoIPPhoneText"));
                phone.Push("Play:" + service.Settings.GetValue("PhoneForwardSound"));
                Assert.Equal(2, phone.Pushes.Count);
                Assert.Equal(0, Convert.ToInt32(service.Scalar("select count(*) from phonemessages_table")));
                Assert.False(MPF.PMessagesRunning);
            }
        }

        // The TAP timer (started when TAPMessages_table exists) pushes each nurse call to the phone of its extension, with an
        // Accept key back to the web server that queued it, and counts each message's own attempt.
        [Fact]
        public void TapMessageReachesItsPhone()
        {
            using (var phone = new PhoneStandIn())
            using (var service = new DorlaLioBehindGate(Lines, "EnablePhoneMessages", "1"))
            {
                PhoneFor(service, "1001", "SEP001122334455", phone);
                PhoneFor(service, "1002", "SEP001122334466", phone);
                service.Execute("insert into TAPMessages_table(messagetime, toext, message, attempts, messagetype, unit, room, bed, event, webserverip, webserverport) " +
                    "values (dateadd(minute, -2, getdate()), '1001', 'Bed exit', 3, 'NURSE CALL', '4 West', '11', 'A', 'Bed Exit Alarm', '127.0.0.1', '8080')");
                service.Execute("insert into TAPMessages_table(messagetime, toext, message, attempts, messagetype, unit, room, bed, event, webserverip, webserverport) " +
                    "values (dateadd(minute, -1, getdate()), '1002', 'Bed exit', 0, 'NURSE CALL', '4 West', '12', 'B', 'Bed Exit Alarm', '127.0.0.1', '8080')");
                Assert.True((bool)service.Run("TAPMessagesExists"));

                service.Run("TAPMessageTimer_Elapsed", null, null);

                foreach (System.Data.DataRow row in service.Rows("select room, bed, messageid, attempts from TAPMessages_table").Rows)
                {
                    string push = phone.Push("Room:" + row[0]);
                    Assert.Contains("<Title>Bed Exit Alarm</Title><Prompt></Prompt><Text>Unit:4 West\r\nRoom:" + row[0] + "\r\nBed:" + row[1] + "</Text>", push);
                    Assert.Contains("<URL>http://127.0.0.1:8080/ackmessage.htm?messageid=" + row[2] + "</URL>", push);
                    Assert.Equal(row[0].Equals("11") ? 4 : 1, Convert.ToInt32(row[3]));
                }
            }
        }

        // A call to the emergency number sends the 911 mail naming the caller (with the caller's directory details) and
        // queues the 911 phone alert, which the phone message timer pushes to the phones of phonemessage911_table.
        [Fact]
        public void EmergencyCallSendsTheMailAndThePhoneAlert()
        {
            using (var smtp = new SmtpServer())
            using (var phone = new PhoneStandIn())
            using (var service = new DorlaLioBehindGate(Lines, "EnablePhoneMessages", "1", "Email911", "security@example.com",
                "SMTPServer", "127.0.0.1", "SMTPPort", smtp.Port.ToString(), "SMTPSSL", "0"))
            {
                service.Execute("insert into ad_table(ext, name, department) values ('1001', 'Ann Lee', 'Shipping')");
                service.Execute("insert into phonemessage911_table(ext, name) values ('1002', '911 Phone')");
                PhoneFor(service, "1002", "SEP001122334466", phone);
                service.RegisterLines();

                service.Tapi.Lines[0].MakeCall("911");

                string mail = smtp.Next();
                Assert.Contains("RCPT TO:<security@example.com>", mail);
                Assert.Contains("Subject: Emergency Call Dialed", mail);
                Assert.Contains("1001 - Ann Lee", mail);
                Assert.Contains("Department: Shipping", mail);
                service.Run("PhoneMessageTimer_Elapsed", null, null);
                string alert = phone.Push("CiscoIPPhoneText");
                Assert.Contains("<Title>Emergency Call Dialed</Title>", alert);
                Assert.Contains("1001 - Ann Lee", alert);
            }
        }

        // A call from a phone whose address matches a dial-match rule to its watched number sends the rule's mail.
        [Fact]
        public void DialMatchCallSendsItsMail()
        {
            using (var smtp = new SmtpServer())
            using (var phone = new PhoneStandIn())
            using (var service = new DorlaLioBehindGate(Lines, "SMTPServer", "127.0.0.1", "SMTPPort", smtp.Port.ToString(), "SMTPSSL", "0"))
            {
                service.Execute("insert into dialmatchvlan_table(dialmatch, alerttype, ipstart, alertuser, message) values ('5550199', 'EMAIL', '127.0.0.', 'watch@example.com', 'Watched number dialled')");
                service.Execute("insert into ad_table(ext, name) values ('1001', 'Ann Lee')");
                PhoneFor(service, "1001", "SEP001122334455", phone);
                MPF.loadDMVLANS();
                service.RegisterLines();

                service.Tapi.Lines[0].MakeCall("5550199");

                string mail = smtp.Next();
                Assert.Contains("RCPT TO:<watch@example.com>", mail);
                Assert.Contains("Subject: Watched number dialled", mail);
                Assert.Contains("Calledid: 5550199", mail);
                Assert.Contains("Extension: 1001", mail);
                Assert.Contains("Name: Ann Lee", mail);
            }
        }

        // Screen pops (behind the DIPopScreen purchase: the test sets MPF.hasScreenPop as the purchase would): a pop client
        // registers for 1002's phone on the socket, and an outside call answered there pops up with the caller's number and name.
        [Fact]
        public void ScreenPopReachesThePopClientWithTheCallersNumberAndName()
        {
            using (var pop = new Client(0))
            using (var service = new DorlaLioBehindGate(Lines))
            {
                service.Listen();
                service.RegisterLines();
                service.LoadArrays();
                service.Send("<BOC><POP><SEP>SEP001122334466</SEP><PORT>" + pop.Port + "</PORT></BOC>");
                MPF.hasScreenPop = true;
                try
                {
                    File.AppendAllText(service.LinesFile + ".calls", "5550100|Carl Doe|1002\n");
                    DorlaLioBehindGate.Poll(() => service.Tapi.Lines[1].GetCalls().Length == 1, "the outside call at 1002");
                    service.Tapi.Lines[1].GetCalls()[0].Answer();

                    Assert.Equal("<BOC><POP><CID>5550100</CID><CIDN>Carl Doe</CIDN>", pop.Next());
                }
                finally
                {
                    MPF.hasScreenPop = false;
                }
            }
        }

        // LICC (LICCEnabled): ProcessChannel gives the call's states to ProcesLICC, which hands them to SendSocketToLICC
        // (CONNECTED with the other party, then IDLE); without the DILICC purchase nothing goes to the LICC client.
        [Fact]
        public void LiccStatesReachSendSocketToLiccAndNothingLeavesWithoutThePurchase()
        {
            var licc = new Client(0);
            TextWriter console = Console.Out;
            var log = new StringWriter();
            Console.SetOut(TextWriter.Synchronized(log));
            try
            {
                using (var service = new DorlaLioBehindGate(Lines, "LICCEnabled", "1", "LICCServer", "127.0.0.1",
                    "LICCPort", licc.Port.ToString(), "LICCSendCID", "1"))
                {
                    service.Execute("insert into ad_table(ext, name, email) values ('1001', 'Ann Lee', 'ann@example.com')");
                    service.Execute("insert into lyncusers_table(uri, ccotherphone) values ('sip:ann@example.com', 'ann@example.com')");
                    service.RegisterLines();

                    service.Tapi.Lines[0].MakeCall("1002");
                    DorlaLioBehindGate.Poll(() => service.Tapi.Lines[1].GetCalls().Length == 1, "the call at 1002");
                    service.Tapi.Lines[1].GetCalls()[0].Answer();
                    DorlaLioBehindGate.Poll(() => log.ToString().Contains("LICC Message Sent: sip:ann@example.com : CONNECTED : 1002 - Bob Roe"), "LICC CONNECTED");
                    service.Tapi.Lines[0].GetCalls()[0].Drop();
                    DorlaLioBehindGate.Poll(() => log.ToString().Contains("LICC Message Sent: sip:ann@example.com : IDLE : "), "LICC IDLE");
                    Assert.Empty(licc.Messages);
                }
            }
            finally
            {
                Console.SetOut(console);
                licc.Dispose();
            }
        }
    }
}
