// What the stand-in fixtures share: a free port on 127.0.0.1, and waiting until a started stand-in answers there.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Xml;
using System.Xml.Linq;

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

        // the values of a key under HKLM\Software\IxteRex as Mono's registry files hold them (not this process's view),
        // read again while Mono is rewriting the file
        public static Dictionary<string, string> RegistryOnDisk(string key)
        {
            string file = Path.Combine(Environment.GetEnvironmentVariable("MONO_REGISTRY_PATH") ?? "/etc/mono/registry", "LocalMachine/software/ixterex", key.ToLower(), "values.xml");
            for (int i = 0; ; i++)
            {
                try { return XDocument.Load(file).Root.Elements("value").ToDictionary(v => (string)v.Attribute("name"), v => v.Value); }
                catch (Exception e) when ((e is XmlException || e is IOException) && i < 50) { Thread.Sleep(100); }
            }
        }
    }
}
