using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.IO;
using System.Text;
using BriveRia;
using Microsoft.Win32;
using Xunit;

namespace Backend.Tests
{
    // 003's settings windows are WPF and do not run here: these run the MPF code they rest on, under Mono.
    public class Part003BriveRiaTests
    {
        public Part003BriveRiaTests()
        {
            // The settings key as MPF opens it when the program starts (other tests may have made it anew since).
            MPF.MyRegKey = Registry.LocalMachine.CreateSubKey("Software\\IxteRex\\BOCServer");
        }

        // The RALTAVIO schema (004's SQLCREAT.sql, one batch on master), then MPF connected as the App's startup does, from the settings key.
        private static void StartAsTheApp(SqlServerStandIn sql)
        {
            MPF.RunSQLScript(sql.ConnectionString("master"), File.ReadAllText(Path.Combine(SqlServerStandIn.RepoRoot, "004_DorlaLio", "src", "scripts", "SQLCREAT.sql")));
            MPF.SetKey("ServerIP", sql.ServerIP);
            MPF.SetKey("ServerUser", "sa");
            MPF.SetKey("ServerPassword", MPF.base64Encode("secret"));
            MPF.ConnString = "DATABASE=RALTAVIO;MAX POOL SIZE=100000;SERVER=" + MPF.GetKey("ServerIP") + ";user id=" + MPF.GetKey("ServerUser") + ";password=" + MPF.base64Decode(MPF.GetKey("ServerPassword"));
        }

        [Fact]
        public void SmtpSettingsAreSavedWhereTheServiceReadsThem()
        {
            // as SettingsSMTP saves them
            MPF.SetKey("SMTPServer", "127.0.0.1");
            MPF.SetKey("SMTPPassword", MPF.base64Encode("s3cret"));

            RegistryKey key = Registry.LocalMachine.OpenSubKey("Software\\IxteRex\\BOCServer");
            Assert.Equal("127.0.0.1", key.GetValue("SMTPServer"));
            Assert.Equal("s3cret", Encoding.UTF8.GetString(Convert.FromBase64String(key.GetValue("SMTPPassword").ToString())));
            Assert.Equal("s3cret", MPF.base64Decode(MPF.GetKey("SMTPPassword")));
        }

        [Fact]
        public void ExtensionIsTakenFromTheComboText()
        {
            Assert.Equal("1234", MPF.GetStringInBetween("(", ")", "Front Desk (1234)", false, false)[0]);
            Assert.Equal("", MPF.GetStringInBetween("(", ")", "Front Desk", false, false)[0]);
        }

        [Fact]
        public void ScriptRunsOnTheDatabaseTheAppConnectsTo()
        {
            using (var sql = new SqlServerStandIn())
            {
                StartAsTheApp(sql);
                // SettingsSecurity's "Security Enabled" box
                MPF.RunSQLScript(MPF.ConnString, "delete from settings_table where name='Security'");
                MPF.RunSQLScript(MPF.ConnString, "insert into settings_table(name,value) values ('Security','False')");
                MPF.RunSQLScript(MPF.ConnString, "update settings_table set value='True' where name='Security'");

                Assert.Equal("True", MPF.getSQLInfo("select value from settings_table where name='Security'"));
            }
        }

        [Fact]
        public void UploadedPictureReplacesTheOldOne()
        {
            using (var sql = new SqlServerStandIn())
            {
                StartAsTheApp(sql);
                MPF.saveSQLImage("1234", new byte[] { 1, 2, 3 });
                MPF.saveSQLImage("1234", new byte[] { 0x89, 0x50, 0x4E, 0x47 });

                var pics = new List<byte[]>();
                using (var cn = new SqlConnection(MPF.ConnString))
                {
                    cn.Open();
                    var cmd = new SqlCommand("select pic from pictures_table where ext='1234'", cn);
                    using (SqlDataReader r = cmd.ExecuteReader())
                        while (r.Read())
                            pics.Add((byte[])r[0]);
                }
                Assert.Single(pics);
                Assert.Equal(new byte[] { 0x89, 0x50, 0x4E, 0x47 }, pics[0]);
            }
        }

        [Fact]
        public void MessagingTestDevicesAreThePhonesOfTheRegisteredPhonesGrid()
        {
            using (var sql = new SqlServerStandIn())
            {
                StartAsTheApp(sql);
                // as 004's phone scan leaves them; the grid shows the phones with an extension
                MPF.RunSQLScript(MPF.ConnString, "insert into registeredphones_table(ext,name,ipaddr,httpd,reg) values ('1002','SEP001122334402','127.0.0.1','Yes','Registered')," +
                    "('1001','SEP001122334401','127.0.0.1','Yes','Registered'),(null,'SEP001122334409','','No','UnRegistered')");

                MPF.loadSEPSlist();

                Assert.Equal(new[] { "Cisco Phone: [SEP001122334401]", "Cisco Phone: [SEP001122334402]" }, MPF.SEPSlist);
            }
        }
    }
}
