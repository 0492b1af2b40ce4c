using System;
using System.Data;
using System.IO;
using System.Linq;
using DorlaLio;
using JulMar.Atapi;
using Xunit;

namespace Backend.Tests
{
    // 004's line monitoring behind the gate: regallphone2 registers the lines of the TAPI stand-in, OnCallStateChanged and
    // ProcessChannel keep calls_table, parked_table and callhistory_table as the calls on those lines change.
    public class Part004LineMonitoringTests
    {
        const string Lines = "Cisco Line: [SEP001122334401] (1001)|1|1001|Cisco 7961|John Smith\n"
            + "Cisco Line: [SEP001122334402] (1002)|2|1002|Cisco 7945|Mary Jones\n"
            + "Cisco Line: [CtiParkDevice] (5555)|3|5555\n";

        static DorlaLioBehindGate Registered(string sqlBefore = null)
        {
            var gate = new DorlaLioBehindGate(Lines, "CIDHistoryLevel", "ALL");
            if (sqlBefore != null) gate.Execute(sqlBefore);
            gate.RegisterLines();
            DorlaLioBehindGate.Poll(() => Count(gate, "devices_table") == 3, "the lines in devices_table");
            gate.LoadArrays();
            return gate;
        }

        static int Count(DorlaLioBehindGate gate, string tableAndWhere)
        {
            return Convert.ToInt32(gate.Scalar("select count(*) from " + tableAndWhere));
        }

        [Fact]
        public void RegistrationPutsTheLinesOfTheLinesFileIntoTheTables()
        {
            // a primary line chosen before (kept across the registration)
            using (DorlaLioBehindGate gate = Registered("insert into sharedlines_table(name, address, ext, primaryext) values ('old', 'SEP001122334402', '1002', '1002')"))
            {
                Assert.Equal(new[] { "1001|PHONE|Cisco 7961", "1002|PHONE|Cisco 7945", "5555|PARK|CTIPark" },
                    gate.Rows("select number, devicetype, server from devices_table order by number").Rows.Cast<DataRow>()
                        .Select(r => r[0] + "|" + r[1] + "|" + r[2]));
                Assert.Equal(new[] { "SEP001122334401|1001|", "SEP001122334402|1002|1002", "CtiParkDevice|5555|" },
                    gate.Rows("select address, ext, primaryext from sharedlines_table order by ext").Rows.Cast<DataRow>().Select(r => r[0] + "|" + r[1] + "|" + r[2]));
                MPF.loadCurrentPrimaryLines();
                Assert.Contains(MPF.PrimaryPhones, p => p.Sep == "SEP001122334402" && p.Priext == "1002");
                Assert.Equal(2, Count(gate, "status_table where exten in ('1001','1002') and status='IN'"));
                Assert.Equal(1, Count(gate, "tapilocations_table where location='All'"));
            }
        }

        // the calls_table row of a call (its state, and 'Hold' in account while held), or null once it is gone
        static string Row(DorlaLioBehindGate gate, TapiCall call)
        {
            DataTable t = gate.Rows("select state, account, callerid, extension from calls_table where channel='" + call.Id + "'");
            return t.Rows.Count == 0 ? null : string.Join("|", t.Rows[0].ItemArray);
        }

        [Fact]
        public void AnInsideCallIsFollowedInCallsTableFromRingingToItsRecordInTheHistory()
        {
            using (DorlaLioBehindGate gate = Registered())
            {
                TapiCall caller = gate.Tapi.Lines[0].MakeCall("1002");
                TapiCall called = null;
                DorlaLioBehindGate.Poll(() => (called = gate.Tapi.Lines[1].GetCalls().SingleOrDefault()) != null, "1002 ringing");
                DorlaLioBehindGate.Poll(() => Row(gate, caller) == "Ringing||1002|1001" && Row(gate, called) == "Ringing||1001|1002", "both ends ringing");
                called.Answer();
                DorlaLioBehindGate.Poll(() => Row(gate, caller) == "Talking||1001|1002" && Row(gate, called) == "Talking||1001|1002", "both ends talking");
                caller.Hold();
                DorlaLioBehindGate.Poll(() => Row(gate, caller) == "Talking|Hold|1001|1002", "the caller holding");
                caller.Drop();
                DorlaLioBehindGate.Poll(() => Count(gate, "calls_table") == 0, "the call gone");
                Assert.Equal(2, Convert.ToInt32(gate.Scalar("select count(distinct channel) from callhistory_table where disposition='ANSWERED' and clid='John Smith' and src='1001' and dst='1002'")));
            }
        }

        [Fact]
        public void AnOutsideCallRingsIsParkedAndPickedUpAndParkedTableHoldsItMeanwhile()
        {
            using (DorlaLioBehindGate gate = Registered())
            {
                // the network: first a call to a number that no line of the lines file holds, then one to 1001
                File.AppendAllText(gate.LinesFile + ".calls", "5551234|Pat Caller|1009\n5551234|Pat Caller|1001\n");
                TapiCall call = null;
                DorlaLioBehindGate.Poll(() => (call = gate.Tapi.Lines[0].GetCalls().SingleOrDefault()) != null && Row(gate, call) == "Ringing||5551234|1001", "1001 ringing");
                Assert.Equal(1, Count(gate, "calls_table"));
                call.Answer();
                DorlaLioBehindGate.Poll(() => Row(gate, call) == "Talking||5551234|1001" && Count(gate, "calls_table where calleridname='Pat Caller'") == 1, "1001 talking");
                Assert.Equal("5555", call.Park());
                DorlaLioBehindGate.Poll(() => Count(gate, "parked_table where exten='5555' and callerid='5551234' and calleridname='Pat Caller'") == 1 && Row(gate, call) == null, "the call parked at 5555");
                File.AppendAllText(gate.LinesFile + ".calls", "1002||5555\n");   // 1002's user dials the park number
                // one call, though ProcessChannel's two park branches and CreateCallRecord's queued insert may write its row twice
                DorlaLioBehindGate.Poll(() => Count(gate, "parked_table") == 0 && Convert.ToInt32(gate.Scalar("select count(distinct channel) from calls_table"
                    + " where uniqueid like '%(1002)' and callerid='5551234' and extension='1002' and state='Talking'")) == 1, "1002 talking to the parked caller");
            }
        }

        [Fact]
        public void ACallThatEndsWhileTheServiceDoesNotFollowItIsCleanedAwayByThePhoneScan()
        {
            using (DorlaLioBehindGate gate = Registered())
            {
                TapiCall caller = gate.Tapi.Lines[0].MakeCall("1002"), called = null;
                DorlaLioBehindGate.Poll(() => (called = gate.Tapi.Lines[1].GetCalls().SingleOrDefault()) != null && Row(gate, called) != null, "1002 ringing");
                called.Answer();
                DorlaLioBehindGate.Poll(() => Row(gate, caller) == "Talking||1001|1002" && Row(gate, called) == "Talking||1001|1002", "both ends talking");
                foreach (TapiLine line in gate.Tapi.Lines) line.Close();   // the lines give the service no more events
                caller.Drop();
                Assert.Equal(2, Count(gate, "calls_table"));
                gate.Run("PhoneScanThread");   // what PhoneScanTimer starts
                DorlaLioBehindGate.Poll(() => Count(gate, "calls_table") == 0, "the ended call cleaned away");
                Assert.Equal(2, Convert.ToInt32(gate.Scalar("select count(distinct channel) from callhistory_table where disposition='ANSWERED'")));
            }
        }
    }
}
