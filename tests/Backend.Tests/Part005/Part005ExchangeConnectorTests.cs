// 005 ExchangeConnector behind its licence gate: the timers' jobs (calendar to status_table/calendar_table, contacts to
// speeddial_table, the login check) through the service's own private methods, against the SQL, LDAP and Exchange stand-ins.
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using ExchangeConnector;
using Microsoft.Win32;
using Xunit;

namespace Backend.Tests
{
    public sealed class Part005ExchangeConnectorTests : IDisposable
    {
        readonly SqlServerStandIn sql;
        readonly SlapdStandIn ldap;
        readonly RegistryKey key = Registry.LocalMachine.CreateSubKey("Software\\IxteRex\\RALTAVIOServer");
        DataFileStandIn exchange;
        RALTAVIOExchange service;

        public Part005ExchangeConnectorTests()
        {
            sql = new SqlServerStandIn();
            try { ldap = new SlapdStandIn(SlapdStandIn.User("Alice Able", "1001", "alice@example.com") + SlapdStandIn.User("Bob Best", "1002", "bob@example.com")); Setup(); }
            catch { Dispose(); throw; }
        }

        void Setup()
        {
            Exec("master", File.ReadAllText(Path.Combine(SqlServerStandIn.RepoRoot, "004_DorlaLio", "src", "scripts", "SQLCREAT.sql")));
            Exec("RALTAVIO", "insert into status_table(exten,name,status) values ('1001','Alice Able','IN'),('1002','Bob Best','IN'),('1003','Carl Nobody','IN');" +
                "insert into devices_table(number) values ('1001'),('1002'),('1003')");
            // what RegistryCheck (the gate's method) leaves: the settings and MPF's copies of the server ones
            var conn = new SqlConnectionStringBuilder(sql.ConnectionString("RALTAVIO"));
            MPF.PServerIP = sql.ServerIP; MPF.PServerUser = conn.UserID; MPF.PServerPassword = conn.Password;
            MPF.IpPhoneField = "ipphone"; MPF.ShowSubject = true; MPF.ShowMessage = false;
            foreach (var setting in new Dictionary<string, string> {
                ["ServerIP"] = sql.ServerIP, ["ADFQDN"] = "127.0.0.1:" + ldap.Port, ["ADLDAPTail"] = SlapdStandIn.Suffix, ["ADDomainName"] = "example.com",
                ["ADUser"] = SlapdStandIn.AdminDn, ["ADPassword"] = MPF.base64Encode(SlapdStandIn.AdminPassword), ["LDAPUseLDS"] = "1", ["LDAPSsl"] = "0",
                ["ExchVer"] = "2010_SP1", ["ExchUser"] = "raltavio", ["ExchPassword"] = MPF.base64Encode("Exch-pw1"), ["ExchDomain"] = "EXAMPLE",
                ["ExchCalInterval"] = "60000", ["ExchConInterval"] = "21600000", ["ExchCalendarDays"] = "14", ["ExchThreadThreshold"] = "300",
                ["ExchThreadChunk"] = "300", ["ExchExcluded"] = "None" })
                key.SetValue(setting.Key, setting.Value);
        }

        public void Dispose()
        {
            exchange?.Dispose();
            ldap?.Dispose();
            sql.Dispose();
        }

        // the Exchange stand-in with these mailboxes (JSON members) beside the service account's, then the service as OnStart leaves it
        void Start(string mailboxes)
        {
            exchange = new DataFileStandIn("Exchange", Mailboxes(mailboxes));
            key.SetValue("ExchPath", exchange.Url + "EWS/Exchange.asmx");
            service = new RALTAVIOExchange();
        }

        static string Mailboxes(string mailboxes) =>
            "{\"credentials\":{\"user\":\"raltavio\",\"password\":\"Exch-pw1\",\"mailbox\":\"raltavio@example.com\"},\"mailboxes\":{\"raltavio@example.com\":{}" + mailboxes + "}}";

        static string Calendar(string smtp, params string[] appointments) => $",\"{smtp}\":{{\"appointments\":[{string.Join(",", appointments)}]}}";

        static string Appointment(DateTime start, DateTime end, string freeBusy, string subject) =>
            $"{{\"start\":\"{start:o}\",\"end\":\"{end:o}\",\"freeBusy\":\"{freeBusy}\",\"subject\":\"{subject}\",\"body\":\"About {subject}\",\"location\":\"Room 1\",\"isMeeting\":true}}";

        // a time some hours from now, on the minute
        static DateTime At(int hours) { DateTime t = DateTime.UtcNow.AddHours(hours); return new DateTime(t.Year, t.Month, t.Day, t.Hour, t.Minute, 0, DateTimeKind.Utc); }

        void Elapsed(string timer) => typeof(RALTAVIOExchange).GetMethod(timer, BindingFlags.Instance | BindingFlags.NonPublic).Invoke(service, new object[] { null, null });

        void Exec(string db, string text)
        {
            using (var con = new SqlConnection(sql.ConnectionString(db)))
            using (var cmd = new SqlCommand(text, con)) { con.Open(); cmd.ExecuteNonQuery(); }
        }

        List<string> Rows(string query)
        {
            var rows = new List<string>();
            using (var con = new SqlConnection(sql.ConnectionString("RALTAVIO")))
            using (var cmd = new SqlCommand(query, con))
            {
                con.Open();
                using (SqlDataReader r = cmd.ExecuteReader())
                    while (r.Read()) rows.Add(string.Join("|", Enumerable.Range(0, r.FieldCount).Select(i => r.IsDBNull(i) ? "" : r.GetValue(i).ToString())));
            }
            rows.Sort(StringComparer.Ordinal);
            return rows;
        }

        [Fact]
        public void OofAppointmentSetsOutWithReturnDateAndFillsCalendar()
        {
            DateTime back = At(2);
            Start(Calendar("alice@example.com", Appointment(At(-1), back, "OOF", "Vacation"), Appointment(At(24), At(25), "Busy", "Review")));
            MPF.ShowMessage = true;

            Elapsed("StatusUpdateTimer_Elapsed");

            Assert.Equal(new[] { "OUT|" + back.ToLocalTime().ToString("f", new CultureInfo("en-US")) }, Rows("select status, returndate from status_table where exten='1001'"));
            Assert.Contains("Free / Busy:OOF", Rows("select notes from status_table where exten='1001'")[0]);
            Assert.Equal(new[] { "MSEXC:Review|Room 1|Busy|True|About Review", "MSEXC:Vacation|Room 1|OOF|True|About Vacation" },
                Rows("select event, location, freebusy, ismeeting, notes from calendar_table where ext='1001'"));
        }

        [Fact]
        public void BusyAppointmentSetsExcDndThenInOnceItIsOver()
        {
            Start(Calendar("alice@example.com", Appointment(At(-1), At(1), "Busy", "Standup")));
            Elapsed("StatusUpdateTimer_Elapsed");
            Assert.Equal(new[] { "EXCDND" }, Rows("select status from status_table where exten='1001'"));

            File.WriteAllText(exchange.DataFile, Mailboxes(Calendar("alice@example.com")));
            Elapsed("StatusUpdateTimer_Elapsed");
            Assert.Equal(new[] { "IN||" }, Rows("select status, notes, returndate from status_table where exten='1001'"));
            Assert.Empty(Rows("select event from calendar_table where ext='1001'"));
        }

        [Fact]
        public void ContactsReplaceTheUsersExchangeSpeedDials()
        {
            Start(",\"alice@example.com\":{\"contacts\":[" +
                "{\"fullName\":\"Dan Dial\",\"email\":\"dan@example.org\",\"department\":\"Sales\",\"phones\":{\"BusinessPhone\":\"555-1000\",\"MobilePhone\":\"555-2000\"}}," +
                "{\"fullName\":\"Eve Echo\",\"phones\":{\"HomePhone\":\"555-3000\"}}]}");
            Exec("RALTAVIO", "insert into actionslog_table(ext,name) values ('1001','Alice Able');" +
                "insert into speeddial_table(exten,number,category,name,notes,email) values ('1001','555-9999','Exchange Contacts','Old One','',''),('1001','555-4444','Personal','Mine','','')");

            Elapsed("ContactUpdateTimer_Elapsed");

            Assert.Equal(new[] {
                "1001|555-1000|Exchange Contacts|Dan Dial|Type: Business Phone\r\nDept: Sales\r\n|dan@example.org",
                "1001|555-2000|Exchange Contacts|Dan Dial|Type: Mobile Phone\r\nDept: Sales\r\n|dan@example.org",
                "1001|555-3000|Exchange Contacts|Eve Echo|Type: Home Phone\r\n|",
                "1001|555-4444|Personal|Mine||" }, Rows("select exten, number, category, name, notes, email from speeddial_table"));
        }

        [Fact]
        public void FailedExchangeLoginIsReportedOnceAndChangesNothing()
        {
            Start(Calendar("alice@example.com", Appointment(At(-1), At(1), "OOF", "Vacation")));
            key.SetValue("ExchPassword", MPF.base64Encode("wrong"));
            Exec("RALTAVIO", "insert into actionslog_table(ext,name) values ('1001','Alice Able')");
            var output = new StringWriter();
            TextWriter console = Console.Out;
            Console.SetOut(output);
            try
            {
                Elapsed("StatusUpdateTimer_Elapsed");
                Elapsed("ContactUpdateTimer_Elapsed");
                Elapsed("StatusUpdateTimer_Elapsed");
            }
            finally { Console.SetOut(console); }

            Assert.Single(output.ToString().Split('\n'), line => line.StartsWith("Your exchange connection failed"));
            Assert.Equal(new[] { "IN", "IN", "IN" }, Rows("select status from status_table"));
            Assert.Empty(Rows("select ext from calendar_table"));
            Assert.Empty(Rows("select exten from speeddial_table"));
        }

        [Fact]
        public void UserWithoutDirectoryEntryIsLeftAlone()
        {
            Start(Calendar("carl@example.com", Appointment(At(-1), At(1), "OOF", "Vacation")) + Calendar("alice@example.com", Appointment(At(-1), At(1), "OOF", "Vacation")));

            Elapsed("StatusUpdateTimer_Elapsed");

            Assert.Equal(new[] { "1001|OUT", "1002|IN", "1003|IN" }, Rows("select exten, status from status_table"));
            Assert.Empty(Rows("select ext from calendar_table where ext='1003'"));
        }

        [Fact]
        public void ExcludedUserIsSkipped()
        {
            Start(Calendar("bob@example.com", Appointment(At(-1), At(1), "OOF", "Vacation")) + Calendar("alice@example.com", Appointment(At(-1), At(1), "OOF", "Vacation")));
            // OnStart's last step: the users named in ExchExcluded
            key.SetValue("ExchExcluded", "1002");
            ((List<string>)typeof(RALTAVIOExchange).GetField("exclUsers", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(service)).AddRange(key.GetValue("ExchExcluded").ToString().Split(','));

            Elapsed("StatusUpdateTimer_Elapsed");

            Assert.Equal(new[] { "1001|OUT", "1002|IN" }, Rows("select exten, status from status_table where exten in ('1001','1002')"));
            Assert.Empty(Rows("select ext from calendar_table where ext='1002'"));
        }
    }
}
