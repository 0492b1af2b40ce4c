using System;
using System.Text;
using System.Diagnostics;
using System.IO;
using System.Net;

namespace CalroRex
{
    class MyPublicFunctions
    {

        public static string ProxyEnabled = "0";
        public static string ProxyServer = "";  
        public static string ProxyPort = "";
        public static string ProxyUser = "";  
        public static string ProxyPassword = "";
        public static string ProxyDomain = "";  

        public static string GetFileContents(string FullPath)
        {
            string strContents;
            StreamReader reader;

            try
            {
                reader = new StreamReader(FullPath);
                strContents = reader.ReadToEnd();
                reader.Close();
                return strContents;
            }
            catch
            {
                return "";
            }
        }

        public static void report_info(string msg)
        {
            if (!msg.Contains("GetStream"))
            {
                Console.WriteLine(msg);

                // Set event log information and write info to event log.
                string eventSourceName = "RALTAVIO WatchDog Service";
                string logName = "Application";
                string logDescription = msg;
                if (!System.Diagnostics.EventLog.SourceExists(eventSourceName))
                {
                    System.Diagnostics.EventLog.CreateEventSource(eventSourceName, logName);
                }
                System.Diagnostics.EventLog.WriteEntry(eventSourceName, logDescription, EventLogEntryType.Information, 8675);
            }
        }

        public static bool SaveTextToFile(string strData, string FullPath)
        {
            bool bAns = false;
            StreamWriter objReader=null;
            try
            {
                objReader = new StreamWriter(FullPath);
                objReader.Write(strData);
                objReader.Close();
                bAns = true;
            }
            catch
            {
                return bAns;
            }
            return bAns;
        }

        public static string GetLatestVersion(string wpage)
        {
                string url = "";
                string returnedPage = "";

                try
                {
                    url = wpage;
                    if (ProxyEnabled == "0")
                        returnedPage = GetPageContent(url);
                    else
                        returnedPage = GetPageContentwithProxy(url);

                    return ParsePage(returnedPage);
                }
                catch
                {
                    return "Error";
                }
        }

        public static string GetPageContent(string url)
        {
            try
            {
                string returnedPage = "";
                StreamReader reader;

                reader = new StreamReader(WebRequest.Create(url).GetResponse().GetResponseStream());
                returnedPage = reader.ReadToEnd();
                reader.Close();
                return returnedPage;
            }
            catch
            {
                return "";
            }
        }

        public static string GetPageContentwithProxy(string url)
        {
            try
            {
                HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
                string returnedPage = null;
                string proxyString = "http://" + ProxyServer + ":" + ProxyPort;
                IWebProxy orgProxy = request.Proxy;
                WebProxy newProxy;
                newProxy = new WebProxy();
                request.AllowAutoRedirect = true;
                Uri newUri = new Uri(proxyString);
                newProxy.Address = newUri;
                if (!string.IsNullOrEmpty(ProxyUser))
                    newProxy.Credentials = new NetworkCredential(ProxyUser, ProxyPassword, ProxyDomain);
                else
                    newProxy.Credentials = CredentialCache.DefaultCredentials;

                request.Proxy = (IWebProxy)newProxy;

                StreamReader reader;

                reader = new StreamReader(((HttpWebResponse)request.GetResponse()).GetResponseStream());
                returnedPage = reader.ReadToEnd();
                reader.Close();
                return returnedPage;
            }
            catch
            {
                return "";
            }
        }

        public static string ParsePage(string page)
        {
            try
            {
                int iPointer = 0;
                iPointer = page.IndexOf("Result:");
                page = page.Substring(iPointer);
                iPointer = page.IndexOf("</span>");
                page = page.Substring(0, iPointer);
                page = page.Replace("Result:", "");
                return page;
            }
            catch
            {
                return "";
            }
        }

        public static string base64Encode(string sData)
        {
            try
            {
                byte[] encData_byte = new byte[sData.Length];
                return Convert.ToBase64String(Encoding.UTF8.GetBytes(sData));
            }
            catch (Exception Excep)
            {
                StackTrace stackTrace = new StackTrace(Excep, true);

                String StrError = "base64Encode:An Error was trapped in Sample Dispatch Console.\r\n" + stackTrace.GetFrame(0).GetMethod().Name + "\r\n" + Excep.Message.ToString() + "Line: " + stackTrace.GetFrame(0).GetFileLineNumber() + "Column: " + stackTrace.GetFrame(0).GetFileColumnNumber();
                return "";
            }
        }

        public static string base64Decode(string sData)
        {
            try
            {
                System.Text.Decoder utf8Decode = new System.Text.UTF8Encoding().GetDecoder();

                byte[] todecode_byte = Convert.FromBase64String(sData);
                int charCount = utf8Decode.GetCharCount(todecode_byte, 0, todecode_byte.Length);
                char[] decoded_char = new char[charCount];
                utf8Decode.GetChars(todecode_byte, 0, todecode_byte.Length, decoded_char, 0);
                string result = new String(decoded_char);
                return result;
            }
            catch (Exception Excep)
            {
                StackTrace stackTrace = new StackTrace(Excep, true);

                String StrError = "base64Decode:An Error was trapped in Sample Dispatch Console.\r\n" + stackTrace.GetFrame(0).GetMethod().Name + "\r\n" + Excep.Message.ToString() + "Line: " + stackTrace.GetFrame(0).GetFileLineNumber() + "Column: " + stackTrace.GetFrame(0).GetFileColumnNumber();

                return "";
            }
        }
    }
}
