using System;
using System.Linq;
using JulMar.Atapi;
using Xunit;

namespace Backend.Tests
{
    // 004's call control: a desktop client's socket commands (HandleClientComm) and a web client's operations_table rows
    // (OperationsThread) act on the TAPI stand-in's lines through the call functions.
    public class Part004CallControlTests
    {
        const string Lines = "Cisco Line: [SEP000000001001] (1001)|1|1001\nCisco Line: [SEP000000001002] (1002)|2|1002\nCisco Line: [SEP000000001003] (1003)|3|1003\n";

        static DorlaLioBehindGate Start(params string[] settings)
        {
            var service = new DorlaLioBehindGate(Lines, settings);
            service.RegisterLines();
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
                TapiCall offered = Call(service, "1002", CallState.Offering);
                service.Send(Command("ANSWERCALL", "1002", "<CHANNEL>" + offered.Id + "</CHANNEL>"));
                TapiCall caller = Call(service, "1001", CallState.Connected);
                Call(service, "1002", CallState.Connected);
                service.Send(Command("HANGUPCALL", "1001", "<CHANNEL>" + caller.Id + "</CHANNEL>"));
                DorlaLioBehindGate.Poll(() => service.Tapi.Lines.All(l => l.TotalCallCount == 0), "both ends gone");
            }
        }
    }
}
