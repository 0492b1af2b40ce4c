// Part 002: AXLClass's groups of calls, made as 004 and 003 make them, against the CUCM stand-in (stubs/Cucm, data in stubs/Cucm/cucm.json).
using System.Collections.Generic;
using System.Data;
using System.Net;
using AXLLibrary;
using Xunit;

namespace Backend.Tests
{
    public class Part002AXLClassTests : IClassFixture<CucmStandIn>
    {
        readonly CucmStandIn cucm;

        public Part002AXLClassTests(CucmStandIn cucm) { this.cucm = cucm; }

        [Fact]
        public void NamesAndUsersByExtension()
        {
            AXLClass ax = cucm.Axl();
            Assert.Equal("John Smith", ax.GetName2("1001"));
            Assert.Equal("Ann Lee", ax.GetName164("4155550103"));
            Assert.Equal("Lobby Phone", ax.GetName2Part("1001", "PT_Lobby"));
            Assert.Equal("Mary Jones", ax.GetName("1002"));
            Assert.Equal("John, Smith, 1001, Sales, mjones, jsmith@example.com, 5550101, 5550201, Rep, jsmith", ax.GetEndUser2("1001"));
            // a user id with an apostrophe reaches CUCM's SQL as a value
            Assert.Equal("Pat, ONeil, 1004, Support", ax.GetEndUser2FromEndUserID("o'neil"));
        }

        [Fact]
        public void DndAndForwardStatus()
        {
            AXLClass ax = cucm.Axl();
            Assert.Equal("t", ax.GetDND2("1002"));
            Assert.Equal("t", ax.GetDND3Part("1001", "PT_Lobby"));
            Assert.Equal("f", ax.GetDND3Part("1001", "PT_Internal"));
            Assert.Equal("5551234", ax.GetFWDPart("1001", "PT_Lobby"));
            Assert.Equal("", ax.GetFWD("1002"));
        }

        [Fact]
        public void SetForwardChangesWhatIsReadLater()
        {
            AXLClass ax = cucm.Axl("10.0");
            ax.SetForward("1002", "5559999");
            Assert.Equal("5559999", ax.GetFWD("1002"));
            ax.SetForward("1002", "");
            Assert.Equal("", ax.GetFWD("1002"));
            ax.SetForwardUUID(ax.GetUUID("SEP001122334402"), "1001");
            Assert.Equal("1001", ax.GetFWDPart("1002", "PT_Internal"));
            ax.SetForwardUUID(ax.GetUUID("SEP001122334402"), "");
            ax.SetForwardOld("1003", "5557777");
            Assert.Equal("5557777", ax.GetFWD("1003"));
        }

        [Fact]
        public void HuntLogoutAndLoginChangeTheHuntStatus()
        {
            AXLClass ax = cucm.Axl();
            ax.HLOGOut("SEP001122334401");
            Assert.Contains("<name>SEP001122334401</name><dnorpattern>1001</dnorpattern><hlog>f</hlog>", ax.GetHuntStatus());
            ax.HLOGIn("SEP001122334401");
            Assert.Contains("<name>SEP001122334401</name><dnorpattern>1001</dnorpattern><hlog>t</hlog>", ax.GetHuntStatus());
        }

        [Fact]
        public void PhoneAndLineData()
        {
            AXLClass ax = cucm.Axl();
            string uuid = ax.GetPhone("SEP001122334401");
            Assert.Equal("1001", ax.GetLine(uuid));
            Assert.Equal("0A000000-0000-0000-0000-000000000001", ax.GetPart(uuid));
            Assert.Equal(uuid, ax.GetUUID("SEP001122334401"), ignoreCase: true);
            Assert.Equal("1001", ax.GetPrimaryLineForSEP("SEP001122334401"));
            // 004 asks for the phones of each SEP0...SEPF prefix: their names with line 1
            Assert.Equal("<row><name>SEP001122334401</name><dnorpattern>1001</dnorpattern></row><row><name>SEP001122334402</name><dnorpattern>1002</dnorpattern></row>" +
                "<row><name>SEP001122334404</name><dnorpattern>1001</dnorpattern></row>", ax.GetPrimaryLineForGroup("SEP0"));
            AXLClass ax85 = cucm.Axl("8.5");
            Assert.Equal("1001", ax85.GetPhone85("SEP001122334401"));
            Assert.Equal("+14155550103", ax85.GetPhone85("CSFALEE"));
        }

        [Fact]
        public void RegistrationStatusFromRisPort()
        {
            AXLClass ax = cucm.Axl(user: CucmStandIn.Admin, password: CucmStandIn.AdminPassword);
            Assert.Equal("localhost,127.0.0.1,No,Registered", ax.GetRisPortFromSEP("SEP001122334402"));
            DataTable phones = ax.GetDeviceIPAddresses();
            Assert.Equal(4, phones.Rows.Count);
            Assert.Equal("127.0.0.1", phones.Select("name = 'SEP001122334401'")[0]["IpAddress"]);
            Assert.Equal("", phones.Select("name = 'SEP001122334404'")[0]["IpAddress"]);
            Assert.Equal("Ann Lee Jabber", phones.Select("name = 'CSFALEE'")[0]["Description"]);
        }

        [Fact]
        public void ClusterData()
        {
            AXLClass ax = cucm.Axl();
            Assert.Equal(CucmStandIn.Version, ax.GetCMVer());
            Assert.Equal("127.0.0.1,localhost", ax.GetCUCMs2());
            Assert.Equal(new List<string> { "PT_Internal,0a000000-0000-0000-0000-000000000001", "PT_Lobby,0a000000-0000-0000-0000-000000000002" }, ax.GetPartitions());
            Assert.Equal("<row><name>SEP001122334402</name></row>", ax.GetExtensionMobility());
        }

        [Fact]
        public void ControlledDevices()
        {
            AXLClass ax = cucm.Axl();
            Assert.Equal("SEP001122334402\r\nSEP001122334404\r\n", ax.GetMissingPhonesSEP(CucmStandIn.User));
            Assert.Contains(">1<", ax.AddControlledDevice(CucmStandIn.User, "SEP001122334402"));
            Assert.Equal("SEP001122334404\r\n", ax.GetMissingPhonesSEP(CucmStandIn.User));
        }

        [Fact]
        public void PerfMonHuntPilotCounters()
        {
            AXLClass ax = cucm.Axl(user: CucmStandIn.Admin, password: CucmStandIn.AdminPassword);
            string session = ax.GetPerfSession();
            ax.AddPerfHuntPilotCounters("127.0.0.1", session, "2000");
            List<string> counters = ax.GetPerfCounterData(session);
            Assert.Equal(7, counters.Count);
            Assert.Contains(@"\\127.0.0.1\Cisco Hunt Pilots(2000)\CallsQueued,2", counters);
            ax.ClosePerfSession(session);
            Assert.Empty(ax.GetPerfCounterData(session));
        }

        [Fact]
        public void CdrFileList()
        {
            Assert.Equal("<item>cdr_StandAloneCluster_01_201801011000_1</item><item>cmr_StandAloneCluster_01_201801011000_1</item><item>cdr_StandAloneCluster_01_201801011015_2</item>",
                cucm.Axl().GetCDRFileList("201801011000", "201801011100"));
        }

        [Fact]
        public void RefusedLoginCountsAnAxlErrorAndThrows()
        {
            cucm.Settings.SetValue("AXLSession2R", "");
            cucm.Settings.SetValue("AXLSession2S", "");
            int errors = cucm.Count("AXLErrorCount");
            WebException e = Assert.Throws<WebException>(() => cucm.Axl(password: "wrong").GetCMVer());
            Assert.Equal(HttpStatusCode.Unauthorized, ((HttpWebResponse)e.Response).StatusCode);
            Assert.Equal(errors + 1, cucm.Count("AXLErrorCount"));
        }

        [Fact]
        public void InvalidSessionClearsTheStoredCookies()
        {
            cucm.Settings.SetValue("AXLSession2R", "JSESSIONID=0123456789ABCDEF; Path=/axl; Secure; HttpOnly");
            cucm.Settings.SetValue("AXLSession2S", "JSESSIONIDSSO=FEDCBA9876543210; Path=/; Secure; HttpOnly");
            AXLClass ax = cucm.Axl();
            Assert.Equal("", ax.GetCMVer());
            Assert.Equal("", cucm.Settings.GetValue("AXLSession2R"));
            Assert.Equal("", cucm.Settings.GetValue("AXLSession2S"));
            int successes = cucm.Count("AXLSuccessCount");
            Assert.Equal(CucmStandIn.Version, ax.GetCMVer());
            Assert.Contains("JSESSIONID=", (string)cucm.Settings.GetValue("AXLSession2R"));
            Assert.Contains("JSESSIONIDSSO=", (string)cucm.Settings.GetValue("AXLSession2S"));
            Assert.Equal(successes + 1, cucm.Count("AXLSuccessCount"));
        }
    }
}
