using System;
using System.Data.SqlClient;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using DorlaLio;
using JulMar.Atapi;
using Xunit;

namespace Backend.Tests
{
    // 004 behind the gate: redirect rules and CID blocks on ringing calls, the HA copy, multi-cluster calls over the socket,
    // the housekeeping timers and the stop.
    public class Part004RedirectHaClusterHousekeepingStopTests
    {
        const string Lines = "Cisco Line: [SEP000000001001] (1001)|1|1001\nCisco Line: [SEP000000001002] (1002)|2|1002\nCisco Line: [SEP000000001003] (1003)|3|1003\n";

        // what the service logs (MPF.report_* write it to the console too)
        sealed class Log : IDisposable
        {
            readonly TextWriter console = Console.Out;
            readonly StringWriter text = new StringWriter();
            public Log() { Console.SetOut(TextWriter.Synchronized(text)); }
            public string Text => text.ToString();
            public void Dispose() { Console.SetOut(console); }
        }

        static TapiCall Call(DorlaLioBehindGate service, string ext, CallState state)
        {
            TapiCall found = null;
            DorlaLioBehindGate.Poll(() => (found = service.Tapi.Lines.First(l => l.Addresses[0].Address == ext).GetCalls().FirstOrDefault(c => c.CallState == state)) != null, ext + " " + state);
            return found;
        }

        static string B64(string text) => Convert.ToBase64String(Encoding.UTF8.GetBytes(text));

        // RedirectTimer_Elapsed turns EnableRedirect on and loads redirectrules_table (redfrom: a LIKE pattern on the called number);
        // ProcessChannel redirects a ringing outside call to 1001 (10_1) to 1002 and logs it; the call to 1003 rings on. 1003 is in
        // cidblockvisible_table (loadCIDBlocks): LICC gets its connected call without the caller id.
        [Fact]
        public void RingingCallMatchingARuleIsRedirectedAndABlockedLineShowsNoCallerId()
        {
            using (var log = new Log())
            using (var service = new DorlaLioBehindGate(Lines, "CIDHistoryLevel", "ALL", "EnableRedirect", "1", "LICCEnabled", "1"))
            {
                service.Execute("insert into redirectrules_table(redtype, redfrom, redto) values ('1', '10_1', '1002')");
                service.Execute("insert into cidblockvisible_table(ext, name) values ('1003', 'Front Desk')");
                service.Execute("insert into ad_table(ext, name, email) values ('1003', 'Front Desk', 'desk@example.com')");
                service.Execute("insert into lyncusers_table(uri, ccotherphone) values ('sip:desk@example.com', 'desk@example.com')");
                service.RegisterLines();
                service.LoadArrays();
                service.Run("RedirectTimer_Elapsed", null, null);
                service.Run("loadCIDBlocks");   // as the hourly reload comes between two redirect ticks: the rules stay
                try
                {
                    File.AppendAllText(service.LinesFile + ".calls", "5559876|Bob Caller|1003\n5551234|Ann Caller|1001\n");
                    TapiCall redirected = Call(service, "1002", CallState.Accepted);
                    Assert.Equal("5551234", redirected.CallerId);
                    DorlaLioBehindGate.Poll(() => service.Tapi.Lines[0].TotalCallCount == 0, "1001 free after the redirect");
                    Assert.Contains("Rediction match found, Redirecting call 5551234 Ann Caller to 1002", log.Text);

                    TapiCall ringing = Call(service, "1003", CallState.Accepted);
                    Assert.Equal("5559876", ringing.CallerId);
                    Assert.DoesNotContain("Redirecting call 5559876", log.Text);
                    ringing.Answer();
                    DorlaLioBehindGate.Poll(() => log.Text.Contains("LICC Message Sent: sip:desk@example.com : CONNECTED : " + Environment.NewLine), "LICC CONNECTED without the caller id");
                }
                finally { MPF.EnableRedirect = false; }
            }
        }

        // A default rule (empty redfrom) only takes the calls that no pattern matches
        [Fact]
        public void AMatchingRuleWinsOverTheDefaultRule()
        {
            using (var service = new DorlaLioBehindGate(Lines, "CIDHistoryLevel", "ALL", "EnableRedirect", "1"))
            {
                service.Execute("insert into redirectrules_table(redtype, redfrom, redto) values ('1', '10_1', '1002')");
                service.Execute("insert into redirectrules_table(redtype, redfrom, redto) values ('1', '', '1003')");
                service.RegisterLines();
                service.LoadArrays();
                service.Run("RedirectTimer_Elapsed", null, null);
                try
                {
                    File.AppendAllText(service.LinesFile + ".calls", "5551234|Ann Caller|1001\n");
                    Assert.Equal("5551234", Call(service, "1002", CallState.Accepted).CallerId);
                }
                finally { MPF.EnableRedirect = false; }
            }
        }

        static void CreateDatabase(SqlServerStandIn sql)
        {
            using (var conn = new SqlConnection(sql.ConnectionString("master")))
            {
                conn.Open();
                new SqlCommand(File.ReadAllText(Path.Combine(SqlServerStandIn.RepoRoot, "004_DorlaLio", "src", "scripts", "SQLCREAT.sql")), conn).ExecuteNonQuery();
            }
        }

        static string Rows(SqlServerStandIn sql, string select)
        {
            using (var conn = new SqlConnection(sql.ConnectionString("RALTAVIO")))
            {
                var table = new System.Data.DataTable();
                new SqlDataAdapter(select, conn).Fill(table);
                return string.Join(";", table.Rows.Cast<System.Data.DataRow>().Select(r => string.Join("|", r.ItemArray)));
            }
        }

        // An operations_table HABACKUP row starts backuptoHA (the nightly HADataSync starts the same): the HA server of BackupServerIP
        // (a second SQL stand-in) is linked, each listed table there is emptied and gets this server's rows.
        [Fact]
        public void HaBackupCopiesTheListedTablesToTheHaServer()
        {
            using (var ha = new SqlServerStandIn())
            using (var log = new Log())
            using (var service = new DorlaLioBehindGate(Lines, "BackupServerIP", ha.ServerIP))
            {
                CreateDatabase(ha);
                using (var conn = new SqlConnection(ha.ConnectionString("RALTAVIO")))
                {
                    conn.Open();
                    new SqlCommand("insert into speeddial_table(exten, number, name) values ('1001', '5550000', 'Old Entry')", conn).ExecuteNonQuery();
                }
                service.Execute("insert into speeddial_table(exten, number, name) values ('1001', '5550101', 'Ann Lee')");
                service.Execute("insert into chat_table(toext, fromext, msg) values ('1002', '1001', 'lunch?')");
                service.Execute("insert into security_table(ext, password, slevel, notes, groupname) values ('1001', 'pw', '3', '', 'Admins')");
                service.Execute("insert into operations_table(operation, server, exten, destination, sep) values ('HABACKUP', 'TAPI', '', '', '')");
                service.Run("OperationsThread");
                DorlaLioBehindGate.Poll(() => log.Text.Contains("Data Sync with HA Server Has Finished"), "the HA sync");

                Assert.Equal("1001|5550101|Ann Lee", Rows(ha, "select exten, number, name from speeddial_table"));
                Assert.Equal("1002|1001|lunch?", Rows(ha, "select toext, fromext, msg from chat_table"));
                Assert.Equal("1001|pw|3||Admins", Rows(ha, "select * from security_table"));
                Assert.DoesNotContain("HA Server Address is invalid", log.Text);
            }
        }

        // A harmless mistake: an HA server that does not answer (it drops each connection; a refused one is the same, after
        // SqlClient's 15 s of retries). The sync is logged as failed and nothing else changes.
        [Fact]
        public void HaServerThatDoesNotAnswerIsLoggedAndNothingChanges()
        {
            var silent = new TcpListener(IPAddress.Loopback, 0);
            silent.Start();
            new Thread(() => { try { while (true) silent.AcceptTcpClient().Close(); } catch (SocketException) { } }) { IsBackground = true }.Start();
            using (var log = new Log())
            using (var service = new DorlaLioBehindGate(Lines, "BackupServerIP", "127.0.0.1," + ((IPEndPoint)silent.LocalEndpoint).Port))
            {
                service.Execute("insert into speeddial_table(exten, number, name) values ('1001', '5550101', 'Ann Lee')");
                service.Run("backuptoHA");
                Assert.Contains("No RALTAVIO Database was found on the HA server, Data Sync Failed.", log.Text);
                Assert.Contains("Data Sync with HA Server Has Finished", log.Text);
                Assert.Equal("1001|5550101|Ann Lee", Rows(service.Sql, "select exten, number, name from speeddial_table"));
            }
            silent.Stop();
        }

        // Multi-cluster (MPF.EnableMultiCluser, as the DIMC purchase sets it): CreateMCThreads starts a thread for each DI_MC_table
        // server, which asks that server's socket for its calls every second (<LISTALLCALLSSC>); the other server here is this
        // service's own socket with a call up. The cycles count in the server's statistics, MCTimer_Elapsed gathers the calls,
        // and LISTALLCALLS then answers the other servers' calls with its own.
        [Fact]
        public void OtherServersCallsComeOverTheSocketAndCountInTheStatistics()
        {
            using (var service = new DorlaLioBehindGate(Lines))
            {
                service.RegisterLines();
                int port = service.Listen();
                service.Tapi.Lines[0].MakeCall("1002");
                Call(service, "1002", CallState.Accepted).Answer();
                Call(service, "1001", CallState.Connected);
                service.Run("CallParkIncrementTimer_Elapsed", null, null);
                DorlaLioBehindGate.Poll(() => MPF.LastSocketAllCalls.Contains("1001"), "this server's calls");
                string calls = MPF.LastSocketAllCalls;

                service.Execute("insert into DI_MC_table(name, ip, port) values ('East', '127.0.0.1', '" + port + "')");
                MPF.isStopping = false;
                MPF.EnableMultiCluser = true;
                MPF.AllClusterList.Clear();
                try
                {
                    service.Run("CreateMCThreads");
                    DorlaLioBehindGate.Poll(() => MPF.AllClusterList.Any(c => c.Name == "East" && c.Cycles > 0), "a cycle with East");
                    MPF.multiClusterClass east = MPF.AllClusterList.Single();
                    Assert.Equal(calls, east.Lastresult);
                    Assert.EndsWith(" ms", east.Lastcycle);
                    service.Run("MCTimer_Elapsed", null, null);
                    Assert.Equal(calls, MPF.LastSocketMCCalls);
                    Assert.Equal(calls + calls, service.Send("<BOC><LISTALLCALLS></LISTALLCALLS></BOC>"));
                }
                finally
                {
                    MPF.isStopping = true;   // ends the server's thread, after at most one more cycle
                    DorlaLioBehindGate.Poll(() => MPF.AllClusterList.All(c => DateTime.Now - c.Lastdate > TimeSpan.FromSeconds(1.5)), "the server's thread ended");
                    MPF.EnableMultiCluser = false;
                }
            }
        }

        // The name timer once, with CUCM: its hunt pilots into huntstatus_table, and a line still named 'No Name' gets its name
        // (CMEnableAXL off: the full AXL sync it would also start has its own tests)
        [Fact]
        public void NameTimerFillsHuntPilotsAndMissingNames()
        {
            using (var cucm = new CucmStandIn())
            using (var service = new DorlaLioBehindGate(Lines, "CMUser", CucmStandIn.User, "CMPassword", B64(CucmStandIn.Password), "CMEnableAXL", "0",
                "CCMAdminUser", CucmStandIn.Admin, "CCMAdminPassword", B64(CucmStandIn.AdminPassword)))
            {
                service.RegisterLines();
                service.Execute("insert into tapinames_table(ext, name) values ('1001', 'No Name')");
                service.Run("CIDFixTimer_Elapsed", null, null);
                Assert.Equal("John Smith", service.Scalar("select name from tapinames_table where ext = '1001'"));
                DorlaLioBehindGate.Poll(() => "HL_Sales".Equals(service.Scalar("select name from huntstatus_table where number = '2000'")), "the hunt pilot");
            }
        }

        // The lines' voicemail marks (lineworker, as regallphone2 registers them: no message waiting, vmnew 0); PFORTimer_Elapsed
        // clears usage rows older than two minutes and chat rows to nobody; ArrayTimer_Elapsed clears expired forwards; the hourly
        // timer's CID block reload (loadCIDBlocks) takes the rows as they are now. Hourlytimer_Elapsed itself is not run: on every
        // tick it fetches the watchdog from the vendor, and by the hour it kills processes, reboots and asks the vendor's pages.
        [Fact]
        public void VoicemailMarksAndHousekeepingTimersClearOldRows()
        {
            using (var service = new DorlaLioBehindGate(Lines))
            {
                service.RegisterLines();
                DorlaLioBehindGate.Poll(() => Rows(service.Sql, "select extension, vmnew from voicemail_table order by extension") == "1001|0;1002|0;1003|0", "the voicemail marks");
                service.Execute("insert into usage_table(ext, pcname, lastdate) values ('1001', 'pc1', dateadd(minute, -5, getdate()))");
                service.Execute("insert into usage_table(ext, pcname) values ('1002', 'pc2')");
                service.Execute("insert into pforusage_table(lastdate) values (dateadd(minute, -5, getdate()))");
                service.Execute("insert into chat_table(toext, fromext, msg) values ('', '1001', 'lost')");
                service.Execute("insert into chat_table(toext, fromext, msg) values ('1002', '1001', 'hi')");
                service.Run("PFORTimer_Elapsed", null, null);
                Assert.Equal("1002", service.Scalar("select ext from usage_table"));
                Assert.Equal(0, Convert.ToInt32(service.Scalar("select count(*) from pforusage_table")));
                Assert.Equal("hi", service.Scalar("select msg from chat_table"));

                service.Execute("insert into forwards_table(forwardfrom, forwardto, expires) values ('1003', '1001', dateadd(day, -1, getdate()))");
                service.Run("ArrayTimer_Elapsed", null, null);
                DorlaLioBehindGate.Poll(() => "".Equals(service.Scalar("select forwardto from forwards_table")), "the expired forward cleared");

                service.Execute("insert into cidblockvisible_table(ext, name) values ('1002', 'Bob')");
                service.Run("loadCIDBlocks");
                Assert.Equal(new[] { "1002" }, ((System.Collections.Generic.List<string>)service.Field("cidBlockVisible")).ToArray());
            }
        }

        // OnStop after a start behind the gate (with its XMPP login to Debian's prosody) stops the timers, logs out of XMPP, closes
        // the lines and the socket listener and logs the stop. OnStop also starts dieNoStop, which throws 3 s later whatever happens
        // (the service's way to end its process): the stop runs in an AppDomain of its own, unloaded before then, so that the throw
        // cannot end the test host.
        [Fact]
        public void StopClosesTheLinesAndTheListenerAndLogsIt()
        {
            AppDomain domain = AppDomain.CreateDomain("OnStop", null, AppDomain.CurrentDomain.SetupInformation);
            try { domain.DoCallBack(StopBehindTheGate); }
            finally
            {
                AppDomain.Unload(domain);
                Environment.SetEnvironmentVariable("XMPP_CLIENT_SRV", null);
            }
        }

        static void StopBehindTheGate()
        {
            using (var prosody = new ProsodyStandIn("example.com", "raltavio", "Tapi123"))
            using (var log = new Log())
            using (var service = new DorlaLioBehindGate(Lines, "UseCUPS", "1", "CUPSJid", "raltavio@example.com", "CUPSPassword", B64("Tapi123")))
            {
                Environment.SetEnvironmentVariable("XMPP_CLIENT_SRV", "127.0.0.1:" + prosody.Port);   // example.com's SRV answer (stubs/agsXMPP)
                MPF.gTalkSetup();
                MPF.gTalkLogin(MPF.CUPSJid, MPF.CUPSPassword, "");
                DorlaLioBehindGate.Poll(() => MPF.xmppCon.XmppConnectionState == agsXMPP.XmppConnectionState.SessionStarted, "the XMPP login");
                service.RegisterLines();
                TapiLine[] lines = service.Tapi.Lines;
                Assert.True(lines.All(l => l.IsOpen));
                int port = service.Listen();
                var redirectTimer = (System.Timers.Timer)service.Field("RedirectTimer");
                redirectTimer.Enabled = true;   // as OnStart leaves it
                // idle pool threads for OnStop's tasks: Mono adds one only every second or so while its threads are busy
                System.Threading.Tasks.Task.WaitAll(Enumerable.Range(0, 4).Select(i => System.Threading.Tasks.Task.Factory.StartNew(() => Thread.Sleep(200))).ToArray());
                service.Run("OnStop");
                Assert.False(redirectTimer.Enabled);
                DorlaLioBehindGate.Poll(() => MPF.xmppCon.XmppConnectionState == agsXMPP.XmppConnectionState.Disconnected, "the XMPP logout");
                DorlaLioBehindGate.Poll(() => lines.All(l => !l.IsOpen) && service.Tapi.Lines.Length == 0, "the lines closed");
                Assert.False(StandIn.Answers(port));
                Assert.Contains("RALTAVIO TAPI Connector Service has stopped.", log.Text);
            }
        }
    }
}
