using System;
using System.Data.SqlClient;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml.Linq;
using ExchangeConnector;
using Microsoft.Win32;
using Xunit;

namespace Backend.Tests
{
    // 005's start as mono-service runs it: OnStart on a fresh settings key, up to its licence gate.
    public class Part005ExchangeConnectorStartTests
    {
        [Fact]
        public void StartWritesTheDefaultsToTheRegistryFilesAndStopsAtTheSubscriptionGate()
        {
            using (var sql = new SqlServerStandIn())
            {
                RegistryKey key = Registry.LocalMachine.CreateSubKey("Software\\IxteRex\\RALTAVIOServer");
                foreach (string name in key.GetValueNames())
                {
                    key.DeleteValue(name);
                }
                key.SetValue("ServerIP", sql.ServerIP);
                using (var conn = new SqlConnection(sql.ConnectionString("master")))
                {
                    conn.Open();
                    new SqlCommand(File.ReadAllText(Path.Combine(SqlServerStandIn.RepoRoot, "004_DorlaLio", "src", "scripts", "SQLCREAT.sql")), conn).ExecuteNonQuery();
                }

                MethodInfo onStart = typeof(RALTAVIOExchange).GetMethod("OnStart", BindingFlags.Instance | BindingFlags.NonPublic);
                // getEndDate finds no subscription date
                var e = Assert.Throws<TargetInvocationException>(() => onStart.Invoke(new RALTAVIOExchange(), new object[] { new string[0] }));
                Assert.IsType<FormatException>(e.InnerException);

                // the defaults are in the registry's files at once, not only in this process (Mono writes a changed key seconds later)
                var onDisk = XDocument.Load(Path.Combine(Environment.GetEnvironmentVariable("MONO_REGISTRY_PATH") ?? "/etc/mono/registry", "LocalMachine/software/ixterex/raltavioserver/values.xml"))
                    .Root.Elements("value").ToDictionary(v => (string)v.Attribute("name"), v => v.Value);
                Assert.Equal(sql.ServerIP, onDisk["ServerIP"]);
                Assert.Equal("60000", onDisk["ExchCalInterval"]);
                Assert.Equal("Not Entered", onDisk["ProductKey"]);
            }
        }
    }
}
