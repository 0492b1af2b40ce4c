// Test fixture: a Cisco IP phone's web server on 127.0.0.1:<free port> (Address, as the tables hold a phone's address): it takes the
// CiscoIPPhone XML objects that the service posts to /CGI/Execute (the XML= form value, decoded) and answers as a phone does.
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.Xml.Linq;
using Xunit;

namespace Backend.Tests
{
    public sealed class PhoneStandIn : IDisposable
    {
        readonly HttpListener http = new HttpListener();
        readonly BlockingCollection<string> unread = new BlockingCollection<string>();
        public ConcurrentQueue<string> Pushes { get; } = new ConcurrentQueue<string>();
        public string Address { get; } = "127.0.0.1:" + StandIn.FreePort();

        public PhoneStandIn()
        {
            http.Prefixes.Add("http://" + Address + "/CGI/Execute/");
            http.Start();
            new Thread(() =>
            {
                try
                {
                    while (true)
                    {
                        HttpListenerContext c = http.GetContext();
                        string xml = Uri.UnescapeDataString(new StreamReader(c.Request.InputStream).ReadToEnd().Substring(4));
                        Pushes.Enqueue(xml);
                        unread.Add(xml);
                        byte[] reply = Encoding.UTF8.GetBytes("<CiscoIPPhoneResponse><ResponseItem Status=\"0\" Data=\"Success\" URL=\"\"/></CiscoIPPhoneResponse>");
                        c.Response.OutputStream.Write(reply, 0, reply.Length);
                        c.Response.Close();
                    }
                }
                catch (Exception) { }
            }) { IsBackground = true }.Start();
        }

        // the first push that contains a text, waiting for it up to 20 s
        public string Push(string containing)
        {
            DorlaLioBehindGate.Poll(() => Pushes.Any(p => p.Contains(containing)), "a push with " + containing + " at " + Address);
            return Pushes.First(p => p.Contains(containing));
        }

        // the next page that the phone is told to open (the service pushes from threads of its own, sounds too)
        public string NextPage()
        {
            string url;
            do
            {
                Assert.True(unread.TryTake(out string xml, 20000), "no page was pushed to the phone");
                url = (string)XElement.Parse(xml).Element("ExecuteItem")?.Attribute("URL") ?? "";
            }
            while (!url.StartsWith("http"));
            return url;
        }

        public void Dispose() => http.Close();
    }
}
