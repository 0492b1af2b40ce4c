// What the stand-in fixtures share: a free port on 127.0.0.1, and waiting until a started stand-in answers there.
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace Backend.Tests
{
    static class StandIn
    {
        public static int FreePort()
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return port;
        }

        public static bool Answers(int port)
        {
            try { using (new TcpClient("127.0.0.1", port)) return true; }
            catch (SocketException) { return false; }
        }

        // true once the port answers; false when the process ends first or 30 s pass
        public static bool WaitFor(Process process, int port)
        {
            for (int i = 0; i < 300; i++)
            {
                if (Answers(port)) return true;
                if (process.HasExited) return false;
                Thread.Sleep(100);
            }
            return false;
        }
    }
}
