// Test fixture: the Exchange stand-in (stubs/Exchange) on 127.0.0.1:<free port>, answering from the mailbox data file MailboxFile (read at every request).
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;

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
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            Port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            string dll = Path.Combine(SqlServerStandIn.RepoRoot, "stubs", "Exchange", "bin", "Debug", "net10.0", "Exchange.dll");
            server = Process.Start(new ProcessStartInfo("dotnet", $"\"{dll}\" {Port} \"{MailboxFile}\"") { UseShellExecute = false });
            for (int i = 0; ; i++)
            {
                try { using (new TcpClient("127.0.0.1", Port)) return; }
                catch (SocketException) when (i < 100 && !server.HasExited) { Thread.Sleep(100); }
            }
        }

        public void Dispose()
        {
            try { server.Kill(); server.WaitForExit(10000); } catch (InvalidOperationException) { }
            File.Delete(MailboxFile);
        }
    }
}
