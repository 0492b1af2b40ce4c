using System;
using System.Data.SqlClient;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Xml.Linq;
using DorlaLio;
using Microsoft.Win32;
using Xunit;

namespace Backend.Tests
{
    // 004's start as mono-service runs it: OnStart on a fresh SQL stand-in, up to the product-key gate.
    public class Part004DorlaLioStartTests
    {
        static RegistryKey SettingsKey()
        {
            return Registry.LocalMachine.CreateSubKey(@"Software\IxteRex\BOCServer");
        }

        [Fact]
        public void StartCreatesTheDatabaseWritesTheDefaultsAndStopsAtTheProductKeyGate()
        {
            string dir = Path.Combine(Path.GetTempPath(), "dorlalio-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            string lines = Path.Combine(dir, "tapilines.txt");
            File.WriteAllText(lines, "Cisco Line: [SEP001122334455] (1001)|1|1001\n");
            string oldDir = Environment.CurrentDirectory;
            string oldLines = Environment.GetEnvironmentVariable("TAPI_STANDIN_LINES");
            using (var sql = new SqlServerStandIn())
            {
                RegistryKey key = SettingsKey();
                foreach (string name in key.GetValueNames())
                {
                    key.DeleteValue(name);
                }
                key.SetValue("ServerIP", sql.ServerIP);
                key.SetValue("ServerUser", "sa");
                key.SetValue("ServerPassword", Convert.ToBase64String(Encoding.UTF8.GetBytes("sa")));
                Environment.SetEnvironmentVariable("TAPI_STANDIN_LINES", lines);
                Environment.CurrentDirectory = dir;
                try
                {
                    var service = new RALTAVIOTapiService();
                    MethodInfo onStart = typeof(RALTAVIOTapiService).GetMethod("OnStart", BindingFlags.Instance | BindingFlags.NonPublic);
                    var e = Assert.Throws<TargetInvocationException>(() => onStart.Invoke(service, new object[] { new string[0] }));
                    Assert.Equal("The Product Key is Invalid, Please Enter a Valid Key.", e.InnerException.Message);
                }
                finally
                {
                    Environment.CurrentDirectory = oldDir;
                    Environment.SetEnvironmentVariable("TAPI_STANDIN_LINES", oldLines);
                }

                Assert.True(key.GetValueNames().Length > 150);
                Assert.Equal("Not Entered", key.GetValue("ProductKey"));
                Assert.Equal("10", key.GetValue("AXLPollTimer"));
                Assert.Equal("1", key.GetValue("HLOGStatusGather"));

                using (var conn = new SqlConnection(sql.ConnectionString("master")))
                {
                    conn.Open();
                    Assert.Equal("RALTAVIO", new SqlCommand("select name from sysdatabases where name = 'RALTAVIO'", conn).ExecuteScalar());
                    conn.ChangeDatabase("RALTAVIO");
                    foreach (string table in new[] { "status_table", "operations_table", "redirectrules_table", "huntstatus_table", "ad_table" })
                    {
                        Assert.Equal(0, Convert.ToInt32(new SqlCommand("select count(*) from " + table, conn).ExecuteScalar()));
                    }
                }
                // the defaults are in the registry's files at once, not only in this process (Mono writes a changed key seconds later)
                var onDisk = XDocument.Load(Path.Combine(Environment.GetEnvironmentVariable("MONO_REGISTRY_PATH") ?? "/etc/mono/registry", "LocalMachine/software/ixterex/bocserver/values.xml"))
                    .Root.Elements("value").ToDictionary(v => (string)v.Attribute("name"), v => v.Value);
                Assert.Equal(sql.ServerIP, onDisk["ServerIP"]);
                Assert.Equal("10", onDisk["AXLPollTimer"]);
            }
            Directory.Delete(dir, true);
        }

        [Fact]
        public void RegistryCheckKeepsAValueAlreadySet()
        {
            RegistryKey key = SettingsKey();
            key.SetValue("AXLPollTimer", "25");
            typeof(RALTAVIOTapiService).GetMethod("RegistryCheck", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(new RALTAVIOTapiService(), null);
            Assert.Equal("25", key.GetValue("AXLPollTimer"));
        }
    }
}
