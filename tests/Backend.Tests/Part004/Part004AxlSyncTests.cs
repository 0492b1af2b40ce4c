// 004's AXL sync with CUCM (stubs/Cucm, data stubs/Cucm/cucm.json), behind the product-key gate: each timer's handler, or the thread
// it starts, run once on the stand-in's data and again after the data changed on CUCM (changes are undone at the end of each test).
using System;
using System.Diagnostics;
using System.IO;
using System.Data;
using System.Linq;
using System.Text;
using DorlaLio;
using Microsoft.Win32;
using Xunit;

namespace Backend.Tests
{
    public class Part004AxlSyncTests : IClassFixture<CucmStandIn>
    {
        const string Lines = "Cisco Line: [SEP001122334401] (1001)|1|1001\nCisco Line: [SEP001122334402] (1002)|2|1002\n";
        readonly CucmStandIn cucm;

        public Part004AxlSyncTests(CucmStandIn cucm) { this.cucm = cucm; }

        // CMServer names this machine "localhost": the service skips a CMServer of 127.0.0.1
        static DorlaLioBehindGate Service(string lines = Lines, params string[] more)
        {
            string[] settings = { "CMServer", "localhost", "ForceTLS12", "1", "CMUser", CucmStandIn.User, "CMPassword", B64(CucmStandIn.Password),
                "CCMAdminUser", CucmStandIn.Admin, "CCMAdminPassword", B64(CucmStandIn.AdminPassword) };
            var service = new DorlaLioBehindGate(lines, settings.Concat(more).ToArray());
            service.RegisterLines();
            return service;
        }

        static string B64(string text) => Convert.ToBase64String(Encoding.UTF8.GetBytes(text));

        // a change on CUCM, as its administration makes it
        void OnCucm(string sql) => cucm.Axl().ExecuteSOAPRequest2("", "<soapenv:Envelope xmlns:soapenv=\"http://schemas.xmlsoap.org/soap/envelope/\" " +
            "xmlns:axl=\"http://www.cisco.com/AXL/API/7.0\"><soapenv:Body><axl:executeSQLUpdate><sql>" + sql + "</sql></axl:executeSQLUpdate></soapenv:Body></soapenv:Envelope>", AXLLibrary.AXLServiceType.RisPort);

        static string Column(DorlaLioBehindGate service, string sql) => string.Join(",", service.Rows(sql).Rows.Cast<DataRow>().Select(r => r[0]));

        static string Status(DorlaLioBehindGate service, string ext) =>
            (string)service.Scalar("select status + '|' + coalesce(notes, '') from status_table where exten = '" + ext + "'");

        [Fact]
        public void AxlPollBringsDndAndForwardsIntoStatusTableAndClearsAForwardClearedOnCucm()
        {
            using (DorlaLioBehindGate service = Service())
            {
                service.Run("SetPrimaryExt");
                service.Run("AXLTimer_Elapsed", null, null);
                DorlaLioBehindGate.Poll(() => Status(service, "1002") == "DND|" && Status(service, "1001") == "PHONE FWD|5551234", "DND and forward in status_table");
                try
                {
                    // the poll maps phones to numbers without partitions: the lobby phone, 1001 in PT_Lobby, has DND on too
                    cucm.Axl().SetForward("1001", "");
                    OnCucm("update dnddynamic set dndstatus = 'f' where pkid = '0f000000-0000-0000-0000-000000000024'");
                    service.Run("AXLTimer_Elapsed", null, null);
                    DorlaLioBehindGate.Poll(() => Status(service, "1001") == "IN|", "the cleared forward");
                    Assert.Equal("DND|", Status(service, "1002"));
                }
                finally
                {
                    OnCucm("update callforwarddynamic set cfadestination = '5551234' where pkid = '0f000000-0000-0000-0000-000000000014'; " +
                        "update dnddynamic set dndstatus = 't' where pkid = '0f000000-0000-0000-0000-000000000024'");
                }
            }
        }

        [Fact]
        public void HuntPilotCountersAndHuntLoginStatusReachTheirTables()
        {
            using (DorlaLioBehindGate service = Service())
            {
                service.Run("RunAXLHuntPilots");
                service.Run("AXLTimer_Elapsed", null, null);
                DorlaLioBehindGate.Poll(() => (string)service.Scalar("select CallsQueued + '|' + LongestCallWaitingInQueue + '|' + CallsActive from huntstatus_table " +
                    "where number = '2000' and name = 'HL_Sales'") == "2|35|2", "the hunt pilot's counters");
                service.Run("SetPrimaryExt");
                service.Run("RunAXLHlogStatus");
                Assert.Equal("Logged In", Hlog(service));
                try
                {
                    service.Run("HLOGOutAXL", "1001");
                    service.Run("RunAXLHlogStatus");
                    Assert.Equal("Logged Out", Hlog(service));
                }
                finally { service.Run("HLOGInAXL", "1001"); }
                service.Run("RunAXLHlogStatus");
                Assert.Equal("Logged In", Hlog(service));
            }
        }

        static string Hlog(DorlaLioBehindGate service) =>
            (string)service.Scalar("select status from unifiedstatus_table where ext = '1001' and name = 'SEP001122334401' and source = 'HLOG'");

        // RunAXLNow: the thread that CallParkIncrementTimer starts at the minute with CMEnableAXLEveryMinute
        [Fact]
        public void ANameChangedOnCucmReachesTheTables()
        {
            using (DorlaLioBehindGate service = Service())
            {
                service.Run("RunAXLNow");
                Assert.Equal("John Smith|John Smith", Names(service, "1001"));
                try
                {
                    OnCucm("update numplan set alertingname = 'Johnny Smith' where pkid = '0b000000-0000-0000-0000-000000000001'");
                    service.Run("RunAXLNow");
                    Assert.Equal("Johnny Smith|Johnny Smith", Names(service, "1001"));
                }
                finally { OnCucm("update numplan set alertingname = 'John Smith' where pkid = '0b000000-0000-0000-0000-000000000001'"); }
                service.Execute("update tapinames_table set name = 'No Name' where ext = '1002'");
                service.Run("RunAXLFixMissingNames");
                Assert.Equal("Mary Jones|Mary Jones", Names(service, "1002"));
            }
        }

        static string Names(DorlaLioBehindGate service, string ext) => Column(service, "select name from tapinames_table where ext = '" + ext + "'") + "|" + service.Scalar("select name from devices_table where number = '" + ext + "'");

        [Fact]
        public void APhonesPrimaryLineComesFromCucm()
        {
            using (DorlaLioBehindGate service = Service("Cisco Line: [SEP001122334401] (1001)|1|1001\nCisco Line: [SEP001122334401] (1003)|3|1003\n"))
            {
                service.Run("SetPrimaryExt");
                Assert.Equal("1001,1001", PrimaryExts(service));
                try
                {
                    OnCucm("update devicenumplanmap set numplanindex = 2 where pkid = '0f000000-0000-0000-0000-000000000001'; insert into devicenumplanmap " +
                        "(pkid, fkdevice, fknumplan, numplanindex) values ('0f000000-0000-0000-0000-0000000000f1', '0d000000-0000-0000-0000-000000000001', '0b000000-0000-0000-0000-000000000006', 1)");
                    service.Run("SetPrimaryExt");
                    Assert.Equal("1003,1003", PrimaryExts(service));
                    Assert.Equal("1003", MPF.getPrimaryLineForSep("SEP001122334401"));
                }
                finally
                {
                    OnCucm("delete from devicenumplanmap where pkid = '0f000000-0000-0000-0000-0000000000f1'; " +
                        "update devicenumplanmap set numplanindex = 1 where pkid = '0f000000-0000-0000-0000-000000000001'");
                    service.Run("SetPrimaryExt");
                }
            }
        }

        static string PrimaryExts(DorlaLioBehindGate service) =>
            Column(service, "select primaryext from sharedlines_table where address = 'SEP001122334401' order by ext");

        // a line added queues its phone for an IP (SetPrimaryExtforSEP); SEPIPTimer asks RisPort; the devices go to the AD table
        // (with LDAPExcludeNonAD the lines make no AD rows of their own)
        [Fact]
        public void APhonesIpFromRisPortReachesTheRegisteredPhonesAndTheDevicesTheAdTable()
        {
            using (DorlaLioBehindGate service = Service(Lines, "EnablePhoneMessages", "1", "LDAPExcludeNonAD", "1"))
            {
                service.Run("SetPrimaryExtforSEP", "SEP001122334401");
                service.Run("SEPIPTimer_Elapsed", null, null);
                Assert.Equal("1001|127.0.0.1|Yes|Registered",
                    service.Scalar("select ext + '|' + ipaddr + '|' + httpd + '|' + reg from registeredphones_table where name = 'SEP001122334401'"));
                service.Run("AddDevicesToAd");
                Assert.Equal("1001,1002", Column(service, "select ext from ad_table order by ext"));
            }
        }

        // setCUCMver (at the start) picks the AXL version from the TSP's; findCUCMs fills cucm_table with the cluster's call managers
        [Fact]
        public void TheClustersCallManagersAreFoundWithTheTspsAxlVersion()
        {
            RegistryKey tsp = Registry.LocalMachine.CreateSubKey(@"Software\Cisco Systems, Inc.\Cisco TSP");
            tsp.SetValue("TSPVersion", "8.5(1)");
            try
            {
                using (DorlaLioBehindGate service = Service())
                {
                    Assert.Equal("http://www.cisco.com/AXL/API/8.5", MPF.CUCMAXLAPI);
                    service.Run("findCUCMs");
                    Assert.Equal("127.0.0.1", service.Scalar("select min(ipaddress) from cucm_table"));
                    Assert.Equal(2, Convert.ToInt32(service.Scalar("select count(*) from cucm_table")));
                    try
                    {
                        OnCucm("insert into processnode (pkid, name) values ('0f000000-0000-0000-0000-0000000000f3', '127.0.0.2'); insert into callmanager " +
                            "(pkid, name, description, fkprocessnode) values ('0f000000-0000-0000-0000-0000000000f4', 'CM_sub2', 'Subscriber', '0f000000-0000-0000-0000-0000000000f3')");
                        service.Run("findCUCMs");
                        Assert.Equal(3, Convert.ToInt32(service.Scalar("select count(*) from cucm_table")));
                        Assert.Equal("127.0.0.2", service.Scalar("select max(ipaddress) from cucm_table"));
                    }
                    finally { OnCucm("delete from callmanager where pkid = '0f000000-0000-0000-0000-0000000000f4'; delete from processnode where pkid = '0f000000-0000-0000-0000-0000000000f3'"); }
                }
            }
            finally
            {
                Registry.LocalMachine.DeleteSubKeyTree(@"Software\Cisco Systems, Inc.");
                MPF.CUCMAXLAPI = "http://www.cisco.com/AXL/API/7.0";
                MPF.CUCMVer = "CUCM:DB ver=7.0";
            }
        }

        // each phone's config file from the TFTP server (Debian's tftpd-hpa on a free port; CMServer names it): SCCP ones are not kept
        [Fact]
        public void PhoneConfigFilesAreReadOverTftp()
        {
            string folder = Path.Combine(Path.GetTempPath(), "tftp-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            File.WriteAllText(Path.Combine(folder, "SEP001122334401.cnf.xml"), "<device><deviceProtocol>SIP</deviceProtocol></device>");
            File.WriteAllText(Path.Combine(folder, "SEP001122334402.cnf.xml"), "<device><deviceProtocol>SCCP</deviceProtocol></device>");
            int port = StandIn.FreePort();
            // no address given: tftpd-hpa cannot resolve 127.0.0.1 where loopback is the only interface (a test's network namespace)
            Process tftpd = Process.Start("/usr/sbin/in.tftpd", "-l -L -a :" + port + " -s " + folder);
            try
            {
                using (DorlaLioBehindGate service = Service(Lines, "CMServer", "localhost:" + port))
                {
                    DorlaLioBehindGate.Poll(() => File.ReadAllText("/proc/net/udp").Contains(":" + port.ToString("X4") + " "), "tftpd");
                    service.Run("getPhoneTFTPConfigs");
                    Assert.Contains("SIP", File.ReadAllText(Path.Combine(service.Dir, @"c:\temp\SEP001122334401.cnf.xml")));
                    Assert.False(File.Exists(Path.Combine(service.Dir, @"c:\temp\SEP001122334402.cnf.xml")));
                }
            }
            finally
            {
                tftpd.Kill();
                Directory.Delete(folder, true);
            }
        }

        [Fact]
        public void ARefusedAxlLoginChangesNoRowAndCountsAnAxlError()
        {
            using (DorlaLioBehindGate service = Service(Lines, "CMPassword", B64("wrong")))
            {
                service.Run("RunAXLFunctions", new object[] { null });
                Assert.Equal("IN|", Status(service, "1001"));
                Assert.Equal("IN|", Status(service, "1002"));
                Assert.Equal("1", service.Settings.GetValue("AXLErrorCount"));
            }
        }
    }
}
