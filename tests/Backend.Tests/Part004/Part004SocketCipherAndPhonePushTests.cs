using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading;
using DorlaLio;
using Xunit;

namespace Backend.Tests
{
    public class Part004SocketCipherAndPhonePushTests
    {
        // A desktop client asks the secure socket for the database settings: the request goes out encrypted
        // (MPF.Encrypt), the service's HandleClientComm decrypts it, answers, and encrypts the answer.
        [Fact]
        public void SecureSocketRequestAndAnswerAreEncryptedBothWays()
        {
            MPF.SecureSocket = true;
            MPF.PServerIP = "127.0.0.1,14330";
            MPF.PServerUser = "sa";
            MPF.PServerPassword = "secret";
            var service = new RALTAVIOTapiService();
            MethodInfo handle = typeof(RALTAVIOTapiService).GetMethod("HandleClientComm", BindingFlags.Instance | BindingFlags.NonPublic);

            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            Exception serverError = null;
            var server = new Thread(() =>
            {
                try { handle.Invoke(service, new object[] { listener.AcceptTcpClient() }); }
                catch (Exception e) { serverError = e; }
            }) { IsBackground = true };
            server.Start();
            try
            {
                string request = MPF.Encrypt("<BOC><BOCSETTINGS></BOCSETTINGS></BOC>");
                Assert.DoesNotContain("<BOC>", request);

                string answer;
                using (var client = new TcpClient())
                {
                    client.Connect(IPAddress.Loopback, ((IPEndPoint)listener.LocalEndpoint).Port);
                    client.ReceiveTimeout = 10000;
                    NetworkStream stream = client.GetStream();
                    byte[] bytes = Encoding.ASCII.GetBytes(request);
                    stream.Write(bytes, 0, bytes.Length);
                    answer = new StreamReader(stream, Encoding.ASCII).ReadToEnd();
                }

                Assert.True(server.Join(10000));
                Assert.Null(serverError);
                Assert.DoesNotContain(",", answer);
                Assert.Equal("MSSQL,127.0.0.1,14330,sa,secret", MPF.Decrypt(answer));
            }
            finally
            {
                listener.Stop();
                MPF.SecureSocket = false;
            }
        }

        // A text message pushed through MPF.PMPushText reaches the phone's /CGI/Execute as a CiscoIPPhoneText,
        // with the phone user's Basic credentials.
        [Fact]
        public void TextPushReachesThePhoneAsCiscoIPPhoneText()
        {
            int port = StandIn.FreePort();
            var phone = new HttpListener();
            phone.Prefixes.Add("http://127.0.0.1:" + port + "/");
            phone.Start();
            string path = null, auth = null, body = null;
            var server = new Thread(() =>
            {
                try
                {
                    HttpListenerContext c = phone.GetContext();
                    path = c.Request.HttpMethod + " " + c.Request.Url.AbsolutePath;
                    auth = c.Request.Headers["Authorization"];
                    body = new StreamReader(c.Request.InputStream).ReadToEnd();
                    byte[] reply = Encoding.UTF8.GetBytes("<CiscoIPPhoneResponse><ResponseItem Status=\"0\" Data=\"Success\" URL=\"\"/></CiscoIPPhoneResponse>");
                    c.Response.ContentType = "text/xml";
                    c.Response.OutputStream.Write(reply, 0, reply.Length);
                    c.Response.Close();
                }
                catch { }
            }) { IsBackground = true };
            server.Start();
            try
            {
                MPF.PMPushText("127.0.0.1:" + port, "Message From Ann", "Lunch at 12 & bring <cake>", "From: Ann(100)", false, "pmuser", "pm:pass", "100");

                Assert.True(server.Join(10000));
                Assert.Equal("POST /CGI/Execute", path);
                Assert.Equal("Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes("pmuser:pm:pass")), auth);
                Assert.StartsWith("XML=", body);
                Assert.Equal("<CiscoIPPhoneText><Title>Message From Ann</Title><Prompt>From: Ann(100)</Prompt><Text>Lunch at 12 &amp; bring &lt;cake&gt;</Text></CiscoIPPhoneText>",
                    Uri.UnescapeDataString(body.Substring(4)));
            }
            finally
            {
                phone.Close();
            }
        }
    }
}
