using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using CalroRex;
using Xunit;

namespace Backend.Tests
{
    public class Part001MyPublicFunctionsTests
    {
        // A one-request HTTP server on 127.0.0.1: answers with the page, keeps the request line.
        sealed class OnePageServer : IDisposable
        {
            readonly TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            readonly Thread thread;
            public string RequestLine;
            public int Port => ((IPEndPoint)listener.LocalEndpoint).Port;

            public OnePageServer(string page)
            {
                listener.Start();
                thread = new Thread(() =>
                {
                    using (var client = listener.AcceptTcpClient())
                    using (var stream = client.GetStream())
                    {
                        var reader = new StreamReader(stream, Encoding.ASCII);
                        RequestLine = reader.ReadLine();
                        while (!string.IsNullOrEmpty(reader.ReadLine())) { }
                        byte[] body = Encoding.UTF8.GetBytes(page);
                        byte[] head = Encoding.ASCII.GetBytes("HTTP/1.1 200 OK\r\nContent-Type: text/html\r\nContent-Length: " + body.Length + "\r\nConnection: close\r\n\r\n");
                        stream.Write(head, 0, head.Length);
                        stream.Write(body, 0, body.Length);
                    }
                }) { IsBackground = true };
                thread.Start();
            }

            public void Dispose()
            {
                thread.Join(5000);
                listener.Stop();
            }
        }

        [Fact]
        public void SavedTextFileReadsBack_AndUnreadablePathGivesEmpty()
        {
            string path = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".txt");
            Assert.True(MyPublicFunctions.SaveTextToFile("line one\r\nÄnderung", path));
            Assert.Equal("line one\r\nÄnderung", MyPublicFunctions.GetFileContents(path));
            File.Delete(path);
            Assert.Equal("", MyPublicFunctions.GetFileContents(path));
        }

        [Fact]
        public void LatestVersionComesFromThePage_DirectAndWithoutResult()
        {
            using (var server = new OnePageServer("<html><span>Result:1.2.3</span></html>"))
            {
                Assert.Equal("1.2.3", MyPublicFunctions.GetLatestVersion("http://127.0.0.1:" + server.Port + "/version"));
                Assert.StartsWith("GET /version", server.RequestLine);
            }
            using (var server = new OnePageServer("<html>no version here</html>"))
                Assert.Equal("", MyPublicFunctions.GetLatestVersion("http://127.0.0.1:" + server.Port + "/version"));
        }

        [Fact]
        public void LatestVersionGoesThroughTheProxyWhenEnabled()
        {
            using (var proxy = new OnePageServer("<span>Result:4.5.6</span>"))
            {
                MyPublicFunctions.ProxyEnabled = "1";
                MyPublicFunctions.ProxyServer = "127.0.0.1";
                MyPublicFunctions.ProxyPort = proxy.Port.ToString();
                try
                {
                    Assert.Equal("4.5.6", MyPublicFunctions.GetLatestVersion("http://updates.example.invalid/version"));
                }
                finally
                {
                    MyPublicFunctions.ProxyEnabled = "0";
                }
                Assert.StartsWith("GET http://updates.example.invalid/version", proxy.RequestLine);
            }
        }

        [Fact]
        public void Base64RoundTripsNonAscii_AndInvalidGivesEmpty()
        {
            string text = "Grüße, 電話 ☎";
            string encoded = MyPublicFunctions.base64Encode(text);
            Assert.Equal(Convert.ToBase64String(Encoding.UTF8.GetBytes(text)), encoded);
            Assert.Equal(text, MyPublicFunctions.base64Decode(encoded));
            Assert.Equal("", MyPublicFunctions.base64Decode("not*base64!"));
        }
    }
}
