using System;
using System.IO;
using System.Linq;
using JulMar.Atapi;
using Xunit;

namespace Backend.Tests
{
    // 004's call control: a desktop client's socket commands (HandleClientComm) and a web client's operations_table rows
    // (OperationsThread) act on the TAPI stand-in's lines through the call functions.
    public class Part004CallControlTests
    {
        const string Lines = "Cisco Line: [SEP000000001001] (1001)|1|1001\nCisco Line: [SEP000000001002] (1002)|2|1002\nCisco Line: [SEP000000001003] (1003)|3|1003\n"
            + "Cisco Line: [CtiParkDevice] (5555)|4|5555\n";

        static DorlaLioBehindGate Start(params string[] settings)
        {
            var service = new DorlaLioBehindGate(Lines, settings);
            service.RegisterLines();
            service.Run("getRegSettings");   // ArrayTimer's first tick (1.5 s after the start): the dial settings into MPF
            service.Listen();
            return service;
        }

        static TapiCall Call(DorlaLioBehindGate service, string ext, CallState state)
        {
            TapiCall found = null;
            DorlaLioBehindGate.Poll(() => (found = service.Tapi.Lines.First(l => l.Addresses[0].Address == ext).GetCalls().FirstOrDefault(c => c.CallState == state)) != null, ext + " " + state);
            return found;
        }

        static string Command(string name, string ext, string body) => "<BOC><" + name + "><EXT>" + ext + "</EXT><SEP>SEP00000000" + ext + "</SEP>" + body + "</" + name + "></BOC>";

        [Fact]
        public void MakeAnswerAndHangUp()
        {
            using (var service = Start())
            {
                service.Send(Command("MAKECALL", "1001", "<DIAL>1002</DIAL>"));
                TapiCall offered = Call(service, "1002", CallState.Accepted);
                service.Send(Command("ANSWERCALL", "1002", "<CHANNEL>" + offered.Id + "</CHANNEL>"));
                TapiCall caller = Call(service, "1001", CallState.Connected);
                Call(service, "1002", CallState.Connected);
                service.Send(Command("HANGUPCALL", "1001", "<CHANNEL>" + caller.Id + "</CHANNEL>"));
                DorlaLioBehindGate.Poll(() => service.Tapi.Lines.All(l => l.TotalCallCount == 0), "both ends gone");
            }
        }

        // 1001 calls 1002 and 1002 answers, all through the socket; the two ends
        static (TapiCall caller, TapiCall called) Connect(DorlaLioBehindGate service)
        {
            service.Send(Command("MAKECALL", "1001", "<DIAL>1002</DIAL>"));
            TapiCall offered = Call(service, "1002", CallState.Accepted);
            service.Send(Command("ANSWERCALL", "1002", "<CHANNEL>" + offered.Id + "</CHANNEL>"));
            return (Call(service, "1001", CallState.Connected), Call(service, "1002", CallState.Connected));
        }

        [Fact]
        public void HoldUnholdAndDigits()
        {
            using (var service = Start())
            {
                TapiCall called = Connect(service).called;
                service.Send(Command("HOLDCALL", "1002", "<CHANNEL>" + called.Id + "</CHANNEL>"));
                Call(service, "1002", CallState.OnHold);
                service.Send(Command("UNHOLDCALL", "1002", "<CHANNEL>" + called.Id + "</CHANNEL>"));
                Call(service, "1002", CallState.Connected);
                service.Send(Command("DTMFCALL", "1002", "<CHANNEL>" + called.Id + "</CHANNEL><DIGIT>42#</DIGIT>"));
                string digits = service.LinesFile + ".digits";
                DorlaLioBehindGate.Poll(() => File.Exists(digits), "the digits");
                Assert.Equal(called.Id + "|1002|1001|42#", File.ReadAllText(digits).Trim());
            }
        }

        [Fact]
        public void BlindTransferRedirectAndVoicemail()
        {
            using (var service = Start())
            {
                TapiCall called = Connect(service).called;
                service.Send(Command("TRANSFERCALL", "1002", "<CHANNEL>" + called.Id + "</CHANNEL><DIAL>1003</DIAL>"));
                TapiCall offered = Call(service, "1003", CallState.Accepted);
                Assert.Equal("1001", offered.CallerId);
                Assert.Equal(0, service.Tapi.Lines[1].TotalCallCount);

                service.Send(Command("REDIRECTCALL", "1003", "<CHANNEL>" + offered.Id + "</CHANNEL><DIAL>1002</DIAL><NOSEP>"));
                TapiCall again = Call(service, "1002", CallState.Accepted);
                Assert.Equal("1001", again.CallerId);
                DorlaLioBehindGate.Poll(() => service.Tapi.Lines[2].TotalCallCount == 0, "1003 free after the redirect");

                again.Answer();
                service.Send(Command("TRANSFERCALL", "1002", "<CHANNEL>" + again.Id + "</CHANNEL><DIAL>1002</DIAL><VM>"));
                Assert.Equal("*1002", Call(service, "1001", CallState.Connected).ConnectedId);   // VMPrepend's default, then the mailbox
                Assert.Equal(0, service.Tapi.Lines[1].TotalCallCount);
            }
        }

        [Fact]
        public void SupervisedTransferBegunAndEnded()
        {
            using (var service = Start())
            {
                var (caller, called) = Connect(service);
                string consult = service.Send(Command("STARTSUPERVISEDTRANSFER", "1002", "<CHANNEL>" + called.Id + "</CHANNEL><DIAL>1003</DIAL>"));
                Assert.Equal(CallState.OnHoldPendingTransfer, called.CallState);
                TapiCall offered = Call(service, "1003", CallState.Accepted);
                Assert.Equal(consult, service.Tapi.Lines[1].GetCalls().Single(c => c != called).Id.ToString());
                service.Send(Command("ANSWERCALL", "1003", "<CHANNEL>" + offered.Id + "</CHANNEL>"));
                Call(service, "1003", CallState.Connected);
                service.Send(Command("ENDSUPERVISEDTRANSFER", "1002", "<CHANNEL>" + called.Id + "</CHANNEL><DIAL>1003</DIAL>"));
                DorlaLioBehindGate.Poll(() => service.Tapi.Lines[1].TotalCallCount == 0, "1002 out of the call");
                service.Send(Command("HANGUPCALL", "1001", "<CHANNEL>" + caller.Id + "</CHANNEL>"));
                DorlaLioBehindGate.Poll(() => service.Tapi.Lines[2].TotalCallCount == 0, "1001 and 1003 joined");
            }
        }

        // a web client's rows, without a phone (sep ''): CALL for an extension treated as shared dials from its control phone
        // (makecallshared), TRANSFER sends the call on (blindtransfer); OperationsThread carries each out and deletes it
        [Fact]
        public void OperationsRowsCallAndTransfer()
        {
            using (var service = Start())
            {
                service.Execute("insert into treatasshared_table(ext, controlphone) values ('1009', 'SEP000000001001')");
                service.Run("loadTreatAstoArray", new object[] { null });
                service.Execute("insert into operations_table(operation, server, exten, destination, sep) values ('CALL', 'TAPI', '1009', '1002', '')");
                service.Run("OperationsThread");
                TapiCall offered = Call(service, "1002", CallState.Accepted);
                Assert.Equal("1001", offered.CallerId);
                Assert.Equal(0, Convert.ToInt32(service.Scalar("select count(*) from operations_table")));
                offered.Answer();
                service.Execute("insert into operations_table(operation, server, exten, destination, sep) values ('TRANSFER', '1002', '" + offered.Id + "', '1003', '')");
                service.Run("OperationsThread");
                Assert.Equal("1001", Call(service, "1003", CallState.Accepted).CallerId);
                Assert.Equal(0, Convert.ToInt32(service.Scalar("select count(*) from operations_table")));
            }
        }

        // SETFORWARD keeps the service's own forward (forwards_table, and a message to the phone); SETPHONEFORWARD forwards the
        // CUCM line through AXL (a BEGINFORWARD row that OperationsThread carries out); a CANCELFORWARD row clears it
        [Fact]
        public void ForwardSetAndCleared()
        {
            using (var service = Start("CMServer", "127.0.0.1", "CMUser", CucmStandIn.User, "CMPassword", Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(CucmStandIn.Password))))
            using (var cucm = new CucmStandIn())
            {
                Assert.Equal("DONE", service.Send("<BOC><SETFORWARD><FROMEXT>1003</FROMEXT><TOEXT>1001</TOEXT><TIME>2030-01-01 08:00</TIME><EXT>1002</EXT><NAME>Mary Jones</NAME></SETFORWARD></BOC>"));
                Assert.Equal("1001", service.Scalar("select forwardto from forwards_table where forwardfrom = '1003'"));
                Assert.Equal("BOCFORWARD", service.Scalar("select messagetype from phonemessages_table where toext = '1003'"));

                Assert.Equal("DONE", service.Send("<BOC><SETPHONEFORWARD><FROMEXT>1003</FROMEXT><TOEXT>5557777</TOEXT></SETPHONEFORWARD></BOC>"));
                service.Run("OperationsThread");
                Assert.Equal("5557777", cucm.Axl().GetFWD("1003"));
                service.Execute("insert into operations_table(operation, server, exten, destination, sep) values ('CANCELFORWARD', 'TAPI', '1003', '', '')");
                service.Run("OperationsThread");
                Assert.Equal("", cucm.Axl().GetFWD("1003"));
                Assert.Equal(0, Convert.ToInt32(service.Scalar("select count(*) from operations_table")));
            }
        }

        [Fact]
        public void CommandForAGoneChannelLeavesTheListenerAnswering()
        {
            using (var service = Start())
            {
                Assert.Equal("", service.Send(Command("STARTSUPERVISEDTRANSFER", "1002", "<CHANNEL>999999</CHANNEL><DIAL>1003</DIAL>")));
                service.Send(Command("HANGUPCALL", "1002", "<CHANNEL>999999</CHANNEL>"));
                Connect(service);
            }
        }

        // PARKCALL parks the far end at a free park number (line monitoring shows it in parked_table); PARKFOR and PARKFORGROUP
        // keep it for another extension (parkedfor_table) and send that phone a message with the park number
        [Fact]
        public void ParkAndParkFor()
        {
            using (var service = Start())
            {
                TapiCall called = Connect(service).called;
                service.Send(Command("PARKCALL", "1002", "<CHANNEL>" + called.Id + "</CHANNEL>"));
                string channel = null;
                DorlaLioBehindGate.Poll(() => (channel = (string)service.Scalar("select channel from parked_table where exten = '5555'")) != null, "the parked call");
                Assert.Equal(0, service.Tapi.Lines[1].TotalCallCount);
                foreach (string command in new[] { "PARKFOR", "PARKFORGROUP" })
                {
                    service.Send("<BOC><" + command + "><CID>1001</CID><CIDNAME>John Smith</CIDNAME><MYEXT>1002</MYEXT><MYNAME>Mary Jones</MYNAME><NAME>Front Desk</NAME>"
                        + "<EXT>1003</EXT><CHANNEL>" + channel + "</CHANNEL></" + command + "></BOC>");
                    DorlaLioBehindGate.Poll(() => service.Scalar("select directorynumber from phonemessages_table where toext = '1003' and messagetype = '" + command + "'") as string == "5555", command + " message");
                }
                Assert.Equal(2, Convert.ToInt32(service.Scalar("select count(*) from parkedfor_table where parkedforext = '1003' and parkedby = '1002' and channel = '" + channel + "'")));
            }
        }

        // ADDTOCONFERENCE: 1002 calls 1003 from its call with 1001 and, once 1003 answers, joins the three
        [Fact]
        public void ConferenceOfThree()
        {
            using (var service = Start())
            {
                var (caller, called) = Connect(service);
                service.Send("<BOC><ADDTOCONFERENCE><SEP>SEP000000001002</SEP><DIAL>1003</DIAL><CHANNEL>" + called.Id + "</CHANNEL></ADDTOCONFERENCE></BOC>");
                Call(service, "1003", CallState.Accepted).Answer();
                Call(service, "1002", CallState.Conferenced);
                DorlaLioBehindGate.Poll(() => service.Tapi.Lines[1].GetCalls().Count(c => c.CallState == CallState.Conferenced) == 2, "both calls of 1002 in the conference");
                Assert.Equal(CallState.Connected, caller.CallState);
                Assert.Equal(CallState.Connected, service.Tapi.Lines[2].GetCalls().Single().CallState);
            }
        }
    }
}
