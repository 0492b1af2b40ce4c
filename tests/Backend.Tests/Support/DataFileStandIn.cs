// Test fixture: a stand-in server of stubs/ that answers over HTTP on 127.0.0.1:<free port> from a data file (read at every request):
// stubs/Exchange (EWS, a mailbox data file) or stubs/Crm (the CRM Web API).
using System;
using System.Diagnostics;
using System.IO;

namespace Backend.Tests
{
    public sealed class DataFileStandIn : IDisposable
    {
        readonly Process server;
        public int Port { get; }
        public string DataFile { get; } = Path.Combine(Path.GetTempPath(), "standin-" + Guid.NewGuid().ToString("N") + ".json");
        public string Url => "http://127.0.0.1:" + Port + "/";

        // stub: the folder under stubs/ ("Exchange", "Crm")
        public DataFileStandIn(string stub, string json)
        {
            File.WriteAllText(DataFile, json);
            Port = StandIn.FreePort();
            string dll = Path.Combine(SqlServerStandIn.RepoRoot, "stubs", stub, "bin", "Debug", "net10.0", stub + ".dll");
            server = Process.Start(new ProcessStartInfo("dotnet", $"\"{dll}\" {Port} \"{DataFile}\"") { UseShellExecute = false });
            if (!StandIn.WaitFor(server, Port)) throw new InvalidOperationException($"the {stub} stand-in did not start on port {Port}");
        }

        public void Dispose()
        {
            try { server.Kill(); server.WaitForExit(10000); } catch (InvalidOperationException) { }
            File.Delete(DataFile);
        }
    }
}
