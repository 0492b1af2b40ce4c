// Test fixture: the CUCM stand-in (stubs/Cucm) on 127.0.0.1:8443 (the port AXLClass fixes) with stubs/Cucm/cucm.json, and the settings AXLClass reads.
using System;
using System.Diagnostics;
using System.IO;
using AXLLibrary;
using Microsoft.Win32;

namespace Backend.Tests
{
    public sealed class CucmStandIn : IDisposable
    {
        public const string User = "raltavio", Password = "Tapi123", Admin = "axladmin", AdminPassword = "Admin123", Version = "7.1.5.10000-12";
        readonly Process server;
        public RegistryKey Settings { get; } = Registry.LocalMachine.CreateSubKey(@"Software\IxteRex\BOCServer");

        public CucmStandIn()
        {
            Settings.SetValue("ForceTLS12", "1");
            Settings.SetValue("AXLErrorCount", "0");
            Settings.SetValue("AXLSuccessCount", "0");
            for (int i = 1; i <= 4; i++)
            {
                Settings.SetValue("AXLSession" + i + "R", "");
                Settings.SetValue("AXLSession" + i + "S", "");
            }
            if (StandIn.Answers(8443)) throw new InvalidOperationException("127.0.0.1:8443 is already in use; the CUCM stand-in needs it");
            string stub = Path.Combine(SqlServerStandIn.RepoRoot, "stubs", "Cucm");
            server = Process.Start(new ProcessStartInfo("dotnet", $"\"{Path.Combine(stub, "bin", "Debug", "net10.0", "Cucm.dll")}\" \"{Path.Combine(stub, "cucm.json")}\"") { UseShellExecute = false });
            if (!StandIn.WaitFor(server, 8443)) throw new InvalidOperationException("the CUCM stand-in did not start");
        }

        // as 004 and 003 make it: CM login, CMServer, CUCMVer and CUCMAXLAPI for the cluster's version
        public AXLClass Axl(string api = "7.0", string user = User, string password = Password) =>
            new AXLClass(user, password, "127.0.0.1", "CUCM:DB ver=" + api, "http://www.cisco.com/AXL/API/" + api, false);

        public int Count(string name) => int.Parse((string)Settings.GetValue(name));

        public void Dispose()
        {
            try { server.Kill(); server.WaitForExit(10000); } catch (InvalidOperationException) { }
        }
    }
}
