using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml.Linq;
using DorlaLio;
using Microsoft.Win32;
using Xunit;

namespace Backend.Tests
{
    // 004's start as mono-service runs it: OnStart on a fresh SQL stand-in, up to the product-key gate.
    public class Part004DorlaLioStartTests
    {
        [Fact]
        public void StartCreatesTheDatabaseWritesTheDefaultsAndStopsAtTheProductKeyGate()
        {
            using (var service = new DorlaLioBehindGate("Cisco Line: [SEP001122334455] (1001)|1|1001\n"))
            {
                RegistryKey key = service.Settings;
                Assert.True(key.GetValueNames().Length > 150);
                Assert.Equal("Not Entered", key.GetValue("ProductKey"));
                Assert.Equal("10", key.GetValue("AXLPollTimer"));
                Assert.Equal("1", key.GetValue("HLOGStatusGather"));

                Assert.Equal("RALTAVIO", service.Scalar("select name from master..sysdatabases where name = 'RALTAVIO'"));
                foreach (string table in new[] { "status_table", "operations_table", "redirectrules_table", "huntstatus_table", "ad_table" })
                {
                    Assert.Equal(0, Convert.ToInt32(service.Scalar("select count(*) from " + table)));
                }
                // the defaults are in the registry's files at once, not only in this process (Mono writes a changed key seconds later)
                var onDisk = XDocument.Load(Path.Combine(Environment.GetEnvironmentVariable("MONO_REGISTRY_PATH") ?? "/etc/mono/registry", "LocalMachine/software/ixterex/bocserver/values.xml"))
                    .Root.Elements("value").ToDictionary(v => (string)v.Attribute("name"), v => v.Value);
                Assert.Equal(service.Sql.ServerIP, onDisk["ServerIP"]);
                Assert.Equal("10", onDisk["AXLPollTimer"]);
            }
        }

        [Fact]
        public void RegistryCheckKeepsAValueAlreadySet()
        {
            RegistryKey key = Registry.LocalMachine.CreateSubKey(@"Software\IxteRex\BOCServer");
            key.SetValue("AXLPollTimer", "25");
            typeof(RALTAVIOTapiService).GetMethod("RegistryCheck", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(new RALTAVIOTapiService(), null);
            Assert.Equal("25", key.GetValue("AXLPollTimer"));
        }
    }
}
