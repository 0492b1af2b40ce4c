// Test fixture: the Exchange stand-in (stubs/Exchange) on 127.0.0.1:<free port>, answering from the mailbox data file MailboxFile (read at every request).
using System;
using System.Diagnostics;
using System.IO;

namespace Backend.Tests
{
    public sealed class ExchangeStandIn : IDisposable
    {
        readonly Process server;
        public int Port { get; }
        public string MailboxFile { get; } = Path.Combine(Path.GetTempPath(), "mailboxes-" + Guid.NewGuid().ToString("N") + ".json");
        public string Url => $"http://127.0.0.1:{Port}/EWS/Exchange.asmx";

        public ExchangeStandIn(string mailboxJson)
        {
            File.WriteAllText(MailboxFile, mailboxJson);
            Port = StandIn.FreePort();
            string dll = Path.Combine(SqlServerStandIn.RepoRoot, "stubs", "Exchange", "bin", "Debug", "net10.0", "Exchange.dll");
            server = Process.Start(new ProcessStartInfo("dotnet", $"\"{dll}\" {Port} \"{MailboxFile}\"") { UseShellExecute = false });
            if (!StandIn.WaitFor(server, Port)) throw new InvalidOperationException("the Exchange stand-in did not start on port " + Port);
        }

        public void Dispose()
        {
            try { server.Kill(); server.WaitForExit(10000); } catch (InvalidOperationException) { }
            File.Delete(MailboxFile);
        }
    }
}
