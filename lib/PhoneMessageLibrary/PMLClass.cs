using System;
using System.IO;
using System.Net;
using System.Security;
using System.Text;

namespace PhoneMessageLibrary
{
    // Pushes CiscoIPPhone XML objects to a phone: POST http(s)://<phoneip>/CGI/Execute, body XML=<url-encoded object>,
    // with the phone user's Basic credentials. Each push returns "SUCCESS: " + the phone's CiscoIPPhoneResponse,
    // or "ERROR: " + the phone's CiscoIPPhoneError / the failure, so callers test the answer with Contains("SUCCESS").
    // URLs given by the callers (push_Execute text, declineurl) are already XML-escaped by them (SC.XMLURL).
    public class PMLClass
    {
        public string push_Text(string phoneip, string title, string message, string prompt, bool secure, string user, string password)
        {
            return Post(phoneip, "<CiscoIPPhoneText><Title>" + Text(title) + "</Title><Prompt>" + Text(prompt) + "</Prompt><Text>" + Text(message) + "</Text></CiscoIPPhoneText>", secure, user, password);
        }

        // A TAP (nurse call) message: Accept goes back to the web server that queued it, with its message id.
        public string TAPpush_Text(string phoneip, string title, string message, string prompt, bool secure, string user, string password, string webserver, string webserverport, string messageid)
        {
            string accept = "http://" + webserver + ":" + webserverport + "/ackmessage.htm?messageid=" + Uri.EscapeDataString(messageid ?? "");
            return Post(phoneip, "<CiscoIPPhoneText><Title>" + Text(title) + "</Title><Prompt>" + Text(prompt) + "</Prompt><Text>" + Text(message) + "</Text>" +
                SoftKey("Accept", Text(accept), 1) + SoftKey("Exit", "Init:Services", 2) + "</CiscoIPPhoneText>", secure, user, password);
        }

        public string push_Directory(string phoneip, string title, string name, string number, string prompt, bool secure, string user, string password)
        {
            return Post(phoneip, "<CiscoIPPhoneDirectory><Title>" + Text(title) + "</Title><Prompt>" + Text(prompt) + "</Prompt>" + Entry(name, number) + "</CiscoIPPhoneDirectory>", secure, user, password);
        }

        public string push_DirectoryWith2(string phoneip, string title, string name, string number, string name2, string number2, string prompt, bool secure, string user, string password)
        {
            return Post(phoneip, "<CiscoIPPhoneDirectory><Title>" + Text(title) + "</Title><Prompt>" + Text(prompt) + "</Prompt>" + Entry(name, number) + Entry(name2, number2) + "</CiscoIPPhoneDirectory>", secure, user, password);
        }

        public string push_DirectoryWith2(string phoneip, string title, string name, string number, string name2, string number2, string prompt, bool secure, string user, string password, string declineurl)
        {
            return Post(phoneip, "<CiscoIPPhoneDirectory><Title>" + Text(title) + "</Title><Prompt>" + Text(prompt) + "</Prompt>" + Entry(name, number) + Entry(name2, number2) +
                SoftKey("Dial", "SoftKey:Dial", 1) + SoftKey("Decline", declineurl, 2) + SoftKey("Exit", "SoftKey:Exit", 3) + "</CiscoIPPhoneDirectory>", secure, user, password);
        }

        public string push_Sound(string phoneip, string sound, bool secure, string user, string password)
        {
            return Post(phoneip, Execute("", "Play:" + Text(sound)), secure, user, password);
        }

        // count: how many times the phone vibrates (half a second on, half a second off).
        public string push_Vibrate(string phoneip, string count, bool secure, string user, string password)
        {
            return Post(phoneip, Execute("", "Vibrate:500:500:" + Text(count)), secure, user, password);
        }

        // url: a URL or internal URI (Dial:, Key:, Init:, RTPRx:...); priority: 0 now, 1 when idle, 2 only if idle ("" = phone default).
        public string push_Execute(string phoneip, string priority, bool secure, string user, string password, string url)
        {
            return Post(phoneip, Execute(priority, url), secure, user, password);
        }

        // As push_Execute, and writes what was sent and the phone's answer to PhoneMessageDebug.txt beside the program.
        public string push_ExecuteDebug(string phoneip, string priority, bool secure, string user, string password, string url)
        {
            string xml = Execute(priority, url);
            string reply = Post(phoneip, xml, secure, user, password);
            File.AppendAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "PhoneMessageDebug.txt"),
                DateTime.Now + " " + phoneip + "\r\n" + xml + "\r\n" + reply + "\r\n\r\n");
            return reply;
        }

        private static string Text(string value)
        {
            return value == null ? "" : SecurityElement.Escape(value);
        }

        private static string Entry(string name, string number)
        {
            return "<DirectoryEntry><Name>" + Text(name) + "</Name><Telephone>" + Text(number) + "</Telephone></DirectoryEntry>";
        }

        private static string SoftKey(string name, string url, int position)
        {
            return "<SoftKeyItem><Name>" + name + "</Name><URL>" + url + "</URL><Position>" + position + "</Position></SoftKeyItem>";
        }

        private static string Execute(string priority, string url)
        {
            return "<CiscoIPPhoneExecute><ExecuteItem " + (string.IsNullOrEmpty(priority) ? "" : "Priority=\"" + Text(priority) + "\" ") + "URL=\"" + url + "\"/></CiscoIPPhoneExecute>";
        }

        private static string Post(string phoneip, string xml, bool secure, string user, string password)
        {
            try
            {
                HttpWebRequest request = (HttpWebRequest)WebRequest.Create((secure ? "https://" : "http://") + phoneip + "/CGI/Execute");
                request.Method = "POST";
                request.Timeout = 10000;
                request.ContentType = "application/x-www-form-urlencoded";
                request.Headers[HttpRequestHeader.Authorization] = "Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes(user + ":" + password));
                if (secure)
                {
                    // phones answer HTTPS with their own self-signed certificate
                    request.ServerCertificateValidationCallback = delegate { return true; };
                }
                byte[] body = Encoding.UTF8.GetBytes("XML=" + Uri.EscapeDataString(xml));
                request.ContentLength = body.Length;
                using (Stream s = request.GetRequestStream())
                {
                    s.Write(body, 0, body.Length);
                }
                string answer;
                using (WebResponse response = request.GetResponse())
                using (StreamReader sr = new StreamReader(response.GetResponseStream()))
                {
                    answer = sr.ReadToEnd();
                }
                return (answer.Contains("<CiscoIPPhoneResponse") && !answer.Contains("<CiscoIPPhoneError") ? "SUCCESS: " : "ERROR: ") + answer;
            }
            catch (Exception e)
            {
                return "ERROR: " + e.Message;
            }
        }
    }
}
