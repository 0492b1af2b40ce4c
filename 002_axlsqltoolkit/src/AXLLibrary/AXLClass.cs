/*
 * Wraps a telephony server's SOAP web services (the /axl/ endpoint and the RisPort, Perfmon and
 * CDR on Demand services on port 8443) behind methods that return strings, lists and tables. Each
 * public query loads an embedded XML request template and puts caller values into its placeholder
 * tokens. It then posts the request through one of the ExecuteSOAPRequest variants and pulls
 * fields out of the reply, either with XPath or with the substring helper GetStringInBetween. The
 * variants share one registry key: they read ForceTLS12, reuse and refresh a separate
 * session-cookie pair per endpoint variant, and update success and error counters. The Perfmon
 * methods must be called in order: GetPerfSession returns a handle, and the counter-adding,
 * collecting and closing calls take that handle as their session argument.
 */
using System;
using System.IO;
using System.Net;
using System.Security;
using System.Text;
using System.Xml;
using System.Data;
using System.Collections.Generic;
using System.Security.Cryptography.X509Certificates;
using System.Net.Security;
using Microsoft.Win32;

namespace AXLLibrary
{
    /// <summary>
    /// Holds one server's credentials and version strings, and builds a fresh HttpWebRequest for
    /// every call. The only state carried from one call to the next lives in the registry key and
    /// in the process-wide ServicePointManager settings.
    /// </summary>
    public class AXLClass
    {
        /// <summary>
        /// Opened writable when each instance is created; OpenSubKey returns null if the key is
        /// missing, and every request variant that reads ForceTLS12 then fails with
        /// NullReferenceException. The key holds ForceTLS12, the AXLSession1 to AXLSession4 cookie
        /// pairs, and the AXLSuccessCount and AXLErrorCount values.
        /// </summary>
        public RegistryKey MyRegKey = Registry.LocalMachine.OpenSubKey("Software\\IxteRex\\BOCServer", true);
        /// <summary>
        /// When true, each successful exchange (the request text as sent plus the raw response) is
        /// passed to MPF for logging; the constructor sets it from its le argument.
        /// </summary>
        public bool logerrors = false;

        public string Username { get; set; }
        public string Password  { get; set; }
        public string ServerNameOrIPAddress  { get; set; }
        /// <summary>
        /// Nearly every template query passes this as the SOAPAction argument, so it ends up as the
        /// SOAPAction header value of ExecuteSOAPRequest2, 4 and CDR requests.
        /// </summary>
        public string dbver  { get; set; }
        /// <summary>
        /// Replaces the template's fixed version-7.0 AXL namespace URI in every outgoing request;
        /// GetPhone also checks it for "6.1" or "7.0" to choose an element name.
        /// </summary>
        public string apiver { get; set; }

        /// <summary>
        /// Stores the arguments without checking them; empty values only come to light when a
        /// request method calls Validate.
        /// </summary>
        public AXLClass(string Username, string Password, string ServerNameOrIPAddress, string DBver, string APIver, bool le)
        {
            // SecurityProtocol is process-wide, so creating any instance re-enables TLS 1.0 and
            // 1.1 for every HttpWebRequest in the AppDomain, even after an earlier ForceTLS12 call
            // narrowed it to TLS 1.2.
            System.Net.ServicePointManager.SecurityProtocol = System.Net.SecurityProtocolType.Tls | System.Net.SecurityProtocolType.Tls11 | System.Net.SecurityProtocolType.Tls12;
            this.Username = Username;
            this.Password = Password;
            this.ServerNameOrIPAddress = ServerNameOrIPAddress;
            this.dbver = DBver;
            this.apiver = APIver;
            this.logerrors = le;
        }

        private bool ServerCertificateValidationCallbackMethod(
            object sender,
            X509Certificate certificate,
            X509Chain chain,
            SslPolicyErrors sslPolicyErrors)
        {
            return true;
        }

        /// <summary>
        /// Posts to the realtimeservice path named by ServiceType, prefixes the action with a fixed
        /// schema URI, and keeps its cookies in AXLSession1R and AXLSession1S. The steps run in
        /// this order: validate, rewrite the namespace, set TLS, attach stored cookies, send, read
        /// the whole body, capture new cookies from the headers, clear them on an invalid-session
        /// reply, close, log, count. Only WebException is caught, counted, reported and rethrown;
        /// any other exception, such as a missing ForceTLS12 value, goes straight to the caller
        /// without being counted.
        /// </summary>
        public string ExecuteSOAPRequest(string SOAPAction, string SoapRequest, AXLServiceType ServiceType)
        {
            // Runs before the try, so its exceptions are never counted as AXL errors and never
            // reported.
            Validate();

            try
            {
                // Templates are written against the version-7.0 namespace URI and every occurrence
                // becomes apiver, so apiver must be the full namespace string the server expects,
                // not a bare version number.
                SoapRequest = SoapRequest.Replace("http://www.cisco.com/AXL/API/7.0", apiver);

                ServicePointManager.ServerCertificateValidationCallback += ServerCertificateValidationCallbackMethod;
                System.Net.ServicePointManager.Expect100Continue = true;

                // GetValue returns null when ForceTLS12 is absent, and ToString then throws
                // outside the WebException handler. Any value other than "1", such as "0", keeps
                // the constructor's TLS 1.0/1.1/1.2 setting. The narrowing stays in force for
                // every later request in the process until a constructor runs again.
                if (MyRegKey.GetValue("ForceTLS12").ToString() == "1")
                {
                    System.Net.ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
                }

                // GetServiceURI appends the enum member's name to the path, so the member name
                // must match the service's path segment exactly.
                HttpWebRequest webrequest = (HttpWebRequest)WebRequest.Create(GetServiceURI(ServiceType));
                webrequest.KeepAlive = false;
                webrequest.Credentials = GetCredentials();
                // The caller passes only the part after the prefix: "#RisPort#SelectCmDevice"
                // becomes the fixed action URI followed by that fragment.
                webrequest.Headers.Add("SOAPAction", "http://schemas.cisco.com/ast/soap/action/" + SOAPAction);

                try
                {
                    // Both registry values must exist. If R is missing, ToString throws before S
                    // is read and the empty catch sends the request with no cookie at all. If S is
                    // missing, R's header has not been added yet either. An empty string, written
                    // after an invalid-session reply, is skipped by the IsNullOrEmpty checks
                    // below.
                    string R = MyRegKey.GetValue("AXLSession1R").ToString();
                    string S = MyRegKey.GetValue("AXLSession1S").ToString();

                    if (!string.IsNullOrEmpty(R))
                    {
                        // Each stored value is a whole response header value, so it is sent as
                        // captured, including anything after the cookie pair; a second Add under
                        // the same name is joined to the first value with a comma.
                        webrequest.Headers.Add("Cookie", R);
                    }
                    if (!string.IsNullOrEmpty(S))
                    {
                        webrequest.Headers.Add("Cookie", S);
                    }
                }
                catch { /*ignore */ }

                // After the first successful authentication against this URI, later requests send
                // the credentials with the first attempt instead of waiting for a challenge.
                webrequest.PreAuthenticate = true;
                // Timeout is in milliseconds, so GetRequestStream and GetResponse each give up
                // after ten seconds. The timeout surfaces as a WebException, which the handler
                // below counts and rethrows.
                webrequest.Timeout = 10000;
                // HTTP/1.0 together with KeepAlive false means each call opens and closes its own
                // connection, so no pooled connection is reused between calls.
                webrequest.ProtocolVersion = System.Net.HttpVersion.Version10;
                webrequest.ContentType = "text/xml";
                webrequest.Accept = "text/xml";
                webrequest.Method = "POST";

                // create a byte array of the data we want to send
                Stream requestStream = webrequest.GetRequestStream();
                // ASCII encoding yields exactly one byte per character (non-ASCII characters
                // become '?'), which is why SoapRequest.Length is the right byte count for Write.
                requestStream.Write(System.Text.Encoding.ASCII.GetBytes(SoapRequest), 0, SoapRequest.Length);
                // Closing the request stream completes the body; GetResponse must come after it.
                requestStream.Close();

                // A non-success HTTP status makes GetResponse throw WebException, so everything
                // after this line runs only for successful responses.
                WebResponse myResponse = webrequest.GetResponse();
                StreamReader sr = new StreamReader(myResponse.GetResponseStream());
                // The whole body is read before the headers are inspected, because the
                // invalid-session check below searches this text.
                string result = sr.ReadToEnd();

                try
                {
                    WebHeaderCollection HeaderCollection = myResponse.Headers;
                    // Walks every header and every value of a multi-valued header, since the
                    // session cookies can arrive as separate Set-Cookie values.
                    for (int i = 0; i < HeaderCollection.Count; ++i)
                    {
                        string header = HeaderCollection.GetKey(i);
                        foreach (string values in HeaderCollection.GetValues(i))
                        {
                            try
                            {
                                // "JSESSIONIDSSO=" does not contain "JSESSIONID=", so a value
                                // carrying only the SSO cookie lands in AXLSession1S alone; a
                                // single value carrying both cookies is written to both slots by
                                // the two checks.
                                if (values.Contains("JSESSIONIDSSO="))
                                {
                                    // Written at once, so the next call of this method, from any
                                    // instance in any process using the same key, sends it back.
                                    MyRegKey.SetValue("AXLSession1S", values);
                                }
                            }
                            catch { /* ignore */ }
                            try
                            {
                                if (values.Contains("JSESSIONID="))
                                {
                                    MyRegKey.SetValue("AXLSession1R", values);
                                }
                            }
                            catch { /* ignore */ }
                            try
                            {
                                // Every response header is also echoed to the console, one "name:
                                // value" line each.
                                Console.WriteLine("{0}: {1}", header, values);
                            }
                            catch { /* ignore */ }
                        }
                    }
                }
                catch
                {
                    // ignore
                }

                try
                {
                    // On this failure text both cookies are blanked, so the next call sends none.
                    // The failing response itself is still returned to the caller and counted as a
                    // success.
                    if (result.Contains("Failure: Invalid session"))
                    {
                        MyRegKey.SetValue("AXLSession1R", "");
                        MyRegKey.SetValue("AXLSession1S", "");
                    }
                }
                catch { /* ignore */ }

                try
                {
                    // Closing sits in its own try so a failure here cannot hide the already-read
                    // result.
                    myResponse.Close();
                    sr.Close();
                }
                catch
                {
                }

                try
                {
                    // Runs only when logerrors is set; any exception from MPF.report_info is
                    // swallowed, so logging cannot turn a successful call into an error.
                    if (logerrors == true)
                    {
                        // SoapRequest here is the rewritten text that was actually sent, not the
                        // caller's template.
                        MPF.report_info("Request Action:\r\n" + SoapRequest + "\r\n\r\nResult:\r\n" + result);
                    }
                }
                catch
                {
                }
                // Reached only after a full response was read; the counter update is itself
                // best-effort.
                AddAXLSuccess();
                return result;
            }
            catch (WebException err)
            {
                AddAXLError();
                // The report holds the sent request, the WebException message and, when present,
                // the inner exception's message; the body of an HTTP error response is not read.
                MPF.report_error("Error Details:\r\n" + SoapRequest + "\r\n\r\nResult:\r\n" + err.Message.ToString() + "\r\n" + (err.InnerException != null ? err.InnerException.Message.ToString() : ""));
                // Rethrown after counting and reporting, so callers must handle WebException
                // themselves.
                throw err;
            }
        }

        /// <summary>
        /// Same pipeline as ExecuteSOAPRequest, but it posts to the fixed /axl/ endpoint, sends
        /// SOAPAction exactly as given, and keeps its cookies in AXLSession2R and AXLSession2S.
        /// Most template queries go through here with dbver as the action, so they all share this
        /// one cookie pair.
        /// </summary>
        public string ExecuteSOAPRequest2(string SOAPAction, string SoapRequest, AXLServiceType ServiceType)
        {
            Validate();

            try
            {
                // Same namespace rewrite as ExecuteSOAPRequest; apiver must hold the full
                // namespace string.
                SoapRequest = SoapRequest.Replace("http://www.cisco.com/AXL/API/7.0", apiver);

                ServicePointManager.ServerCertificateValidationCallback += ServerCertificateValidationCallbackMethod;
                System.Net.ServicePointManager.Expect100Continue = true;

                // Same ForceTLS12 rule: a missing value throws a NullReferenceException that is
                // neither counted nor reported.
                if (MyRegKey.GetValue("ForceTLS12").ToString() == "1")
                {
                    System.Net.ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
                }

                // ServiceType does not affect the URL here, because GetServiceURI2 ignores it.
                HttpWebRequest webrequest = (HttpWebRequest)WebRequest.Create(GetServiceURI2(ServiceType));
                webrequest.KeepAlive = false;
                webrequest.Credentials = GetCredentials();
                // No prefix is added, unlike ExecuteSOAPRequest; with dbver as the argument, that
                // value is the whole header.
                webrequest.Headers.Add("SOAPAction", SOAPAction);

                try
                {
                    // Same both-or-nothing rule as in ExecuteSOAPRequest: a missing registry value
                    // means no cookie is sent.
                    string R = MyRegKey.GetValue("AXLSession2R").ToString();
                    string S = MyRegKey.GetValue("AXLSession2S").ToString();
                    // Echoes the stored cookie values to the console before they are used.
                    Console.WriteLine("Reg Vals");
                    Console.WriteLine(R);
                    Console.WriteLine(S);

                    if (!string.IsNullOrEmpty(R))
                    {
                        webrequest.Headers.Add("Cookie", R);
                    }
                    if (!string.IsNullOrEmpty(S))
                    {
                        webrequest.Headers.Add("Cookie", S);
                    }
                }
                catch { /*ignore */ }

                webrequest.PreAuthenticate = true;
                webrequest.Timeout = 10000;
                webrequest.ProtocolVersion = System.Net.HttpVersion.Version10;
                webrequest.ContentType = "text/xml";
                // Accepts any text subtype, where ExecuteSOAPRequest asks for text/xml only.
                webrequest.Accept = "text/*";
                webrequest.Method = "POST";

                // create a byte array of the data we want to send
                Stream requestStream = webrequest.GetRequestStream();
                // One byte per character under ASCII, so the character count equals the byte
                // count.
                requestStream.Write(System.Text.Encoding.ASCII.GetBytes(SoapRequest), 0, SoapRequest.Length);
                requestStream.Close();

                WebResponse myResponse = webrequest.GetResponse();
                StreamReader sr = new StreamReader(myResponse.GetResponseStream());
                // Read in full before the headers are examined, so the invalid-session check can
                // search it.
                string result = sr.ReadToEnd();

                try
                {
                    WebHeaderCollection HeaderCollection = myResponse.Headers;
                    for (int i = 0; i < HeaderCollection.Count; ++i)
                    {
                        // Each header has its own try here, so a failure while reading one header
                        // skips just that header and the loop goes on to the next.
                        try
                        {
                            string header = HeaderCollection.GetKey(i);
                            foreach (string values in HeaderCollection.GetValues(i))
                            {
                                try
                                {
                                    // Same separation as in ExecuteSOAPRequest: an SSO-only value
                                    // goes to AXLSession2S, while a value holding both cookies
                                    // goes to both slots.
                                    if (values.Contains("JSESSIONIDSSO="))
                                    {
                                        MyRegKey.SetValue("AXLSession2S", values.ToString());
                                    }
                                }
                                catch { /* ignore */ }
                                try
                                {
                                    if (values.Contains("JSESSIONID="))
                                    {
                                        MyRegKey.SetValue("AXLSession2R", values.ToString());
                                    }
                                }
                                catch { /* ignore */ }
                                try
                                {
                                    Console.WriteLine("{0}: {1}", header, values);
                                }
                                catch { /* ignore */ }
                            }
                        }
                        catch { /* ignore */ }
                    }
                }
                catch
                {
                    // ignore
                }

                try
                {
                    // Blanks only the AXLSession2 pair; the other variants' cookie pairs are left
                    // untouched.
                    if (result.Contains("Failure: Invalid session"))
                    {
                        MyRegKey.SetValue("AXLSession2R", "");
                        MyRegKey.SetValue("AXLSession2S", "");
                    }
                }
                catch { /* ignore */ }

                try
                {
                    myResponse.Close();
                    sr.Close();
                }
                catch (WebException we)
                {
                    MPF.report_error("Request Action:\r\n" + SoapRequest + "\r\n\r\nResult:\r\n" + we.Message.ToString());
                }

                try
                {
                    if (logerrors == true)
                    {
                        // The logged request is the rewritten text that was sent.
                        MPF.report_info("Request Action:\r\n" + SoapRequest + "\r\n\r\nResult:\r\n" + result);
                    }
                }
                catch { /* ignore */ }
                // Counted after logging; the returned string is the raw response body.
                AddAXLSuccess();
                return result;
            }
            catch (WebException err)
            {
                AddAXLError();
                MPF.report_error("Error Details:\r\n" + SoapRequest + "\r\n\r\nResult:\r\n" + err.Message.ToString() + "\r\n" + (err.InnerException != null ? err.InnerException.Message.ToString() : ""));
                throw err;
            }
        }

        /// <summary>
        /// Same pipeline aimed at the fixed RisPort path, with cookies in AXLSession3R and
        /// AXLSession3S; ServiceType does not affect the URL. GetFullRisPort and GetRisPortFromSEP
        /// call it and pass the full action URI themselves, since no prefix is added.
        /// </summary>
        public string ExecuteSOAPRequest3(string SOAPAction, string SoapRequest, AXLServiceType ServiceType)
        {
            Validate();

            try
            {
                SoapRequest = SoapRequest.Replace("http://www.cisco.com/AXL/API/7.0", apiver);

                ServicePointManager.ServerCertificateValidationCallback += ServerCertificateValidationCallbackMethod;
                System.Net.ServicePointManager.Expect100Continue = true;

                // Missing ForceTLS12 throws here just as in the other variants.
                if (MyRegKey.GetValue("ForceTLS12").ToString() == "1")
                {
                    System.Net.ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
                }

                HttpWebRequest webrequest = (HttpWebRequest)WebRequest.Create(GetServiceURI3(ServiceType));
                webrequest.KeepAlive = false;
                webrequest.Credentials = GetCredentials();
                webrequest.Headers.Add("SOAPAction", SOAPAction);

                try
                {
                    // Both values must exist, or no cookie is sent, as in the other variants.
                    string R = MyRegKey.GetValue("AXLSession3R").ToString();
                    string S = MyRegKey.GetValue("AXLSession3S").ToString();

                    if (!string.IsNullOrEmpty(R))
                    {
                        webrequest.Headers.Add("Cookie", R);
                    }
                    if (!string.IsNullOrEmpty(S))
                    {
                        webrequest.Headers.Add("Cookie", S);
                    }
                }
                catch { /*ignore */ }

                webrequest.PreAuthenticate = true;
                webrequest.Timeout = 10000;
                webrequest.ProtocolVersion = System.Net.HttpVersion.Version10;
                webrequest.ContentType = "text/xml";
                webrequest.Accept = "text/*";
                webrequest.Method = "POST";

                // create a byte array of the data we want to send
                Stream requestStream = webrequest.GetRequestStream();
                requestStream.Write(System.Text.Encoding.ASCII.GetBytes(SoapRequest), 0, SoapRequest.Length);
                requestStream.Close();

                WebResponse myResponse = webrequest.GetResponse();
                StreamReader sr = new StreamReader(myResponse.GetResponseStream());
                string result = sr.ReadToEnd();

                try
                {
                    WebHeaderCollection HeaderCollection = myResponse.Headers;
                    for (int i = 0; i < HeaderCollection.Count; ++i)
                    {
                        try
                        {
                            string header = HeaderCollection.GetKey(i);
                            foreach (string values in HeaderCollection.GetValues(i))
                            {
                                try
                                {
                                    // An SSO-only value goes to AXLSession3S; a value holding both
                                    // cookies is written to both slots by this check and the next.
                                    if (values.Contains("JSESSIONIDSSO="))
                                    {
                                        MyRegKey.SetValue("AXLSession3S", values);
                                    }
                                }
                                catch { /* ignore */ }
                                try
                                {
                                    if (values.Contains("JSESSIONID="))
                                    {
                                        MyRegKey.SetValue("AXLSession3R", values);
                                    }
                                }
                                catch { /* ignore */ }
                                try
                                {
                                    Console.WriteLine("{0}: {1}", header, values);
                                }
                                catch { /* ignore */ }
                            }
                        }
                        catch { /* ignore */ }
                    }
                }
                catch
                {
                    // ignore
                }

                try
                {
                    // Blanks only the AXLSession3 pair.
                    if (result.Contains("Failure: Invalid session"))
                    {
                        MyRegKey.SetValue("AXLSession3R", "");
                        MyRegKey.SetValue("AXLSession3S", "");
                    }
                }
                catch { /* ignore */ }

                try
                {
                    myResponse.Close();
                    sr.Close();
                }
                catch
                {
                }

                try
                {
                    if (logerrors == true)
                    {
                        MPF.report_info("Request Action:\r\n" + SoapRequest + "\r\n\r\nResult:\r\n" + result);
                    }
                }
                catch
                {
                }
                // Counted as a success even when the body reports an invalid session.
                AddAXLSuccess();
                return result;
            }
            catch (WebException err)
            {
                AddAXLError();
                MPF.report_error("Error Details:\r\n" + SoapRequest + "\r\n\r\nResult:\r\n" + err.Message.ToString() + "\r\n" + (err.InnerException != null ? err.InnerException.Message.ToString() : ""));
                throw err;
            }
        }

        /// <summary>
        /// Perfmon variant: posts to the PerfmonPort path with cookies in AXLSession4R and
        /// AXLSession4S. It skips the stored cookies when sending an open-session request. It
        /// declares result outside the try and returns it after the handler.
        /// </summary>
        public string ExecuteSOAPRequest4(string SOAPAction, string SoapRequest, AXLServiceType ServiceType)
        {
            Validate();
            // Declared before the try so that the return after the handler can see it; the handler
            // always rethrows, so that return runs only on success.
            String result = "";
            try
            {
                SoapRequest = SoapRequest.Replace("http://www.cisco.com/AXL/API/7.0", apiver);

                ServicePointManager.ServerCertificateValidationCallback += ServerCertificateValidationCallbackMethod;
                System.Net.ServicePointManager.Expect100Continue = true;

                if (MyRegKey.GetValue("ForceTLS12").ToString() == "1")
                {
                    System.Net.ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
                }

                // ServiceType does not affect the URL; GetServiceURI4 always yields the
                // PerfmonPort path.
                HttpWebRequest webrequest = (HttpWebRequest)WebRequest.Create(GetServiceURI4(ServiceType));
                webrequest.KeepAlive = false;
                webrequest.Credentials = GetCredentials();
                webrequest.Headers.Add("SOAPAction", SOAPAction);

                try
                {

                    // An open-session request, recognised by the q1:PerfmonOpenSession element
                    // name in the body, goes out without the stored cookies. Its response still
                    // refreshes the AXLSession4 pair through the header loop below, so later
                    // Perfmon calls send the new session's cookies.
                    if (!SoapRequest.Contains("q1:PerfmonOpenSession"))
                    {
                        // Same both-or-nothing rule: a missing registry value means no cookie is
                        // sent.
                        string R = MyRegKey.GetValue("AXLSession4R").ToString();
                        string S = MyRegKey.GetValue("AXLSession4S").ToString();

                        if (!string.IsNullOrEmpty(R))
                        {
                            webrequest.Headers.Add("Cookie", R);
                        }
                        if (!string.IsNullOrEmpty(S))
                        {
                            webrequest.Headers.Add("Cookie", S);
                        }
                    }

                }
                catch { /*ignore */ }

                webrequest.PreAuthenticate = true;
                webrequest.Timeout = 10000;
                webrequest.ProtocolVersion = System.Net.HttpVersion.Version10;
                webrequest.ContentType = "text/xml";
                webrequest.Accept = "text/*";
                webrequest.Method = "POST";

                // create a byte array of the data we want to send
                Stream requestStream = webrequest.GetRequestStream();
                // One byte per character under ASCII, so SoapRequest.Length is the byte count.
                requestStream.Write(System.Text.Encoding.ASCII.GetBytes(SoapRequest), 0, SoapRequest.Length);
                requestStream.Close();

                WebResponse myResponse = webrequest.GetResponse();
                StreamReader sr = new StreamReader(myResponse.GetResponseStream());
                result = sr.ReadToEnd();

                try
                {
                    WebHeaderCollection HeaderCollection = myResponse.Headers;
                    for (int i = 0; i < HeaderCollection.Count; ++i)
                    {
                        try
                        {
                            string header = HeaderCollection.GetKey(i);
                            foreach (string values in HeaderCollection.GetValues(i))
                            {
                                try
                                {
                                    // An SSO-only value goes to AXLSession4S; a value holding both
                                    // cookies is written to both slots.
                                    if (values.Contains("JSESSIONIDSSO="))
                                    {
                                        MyRegKey.SetValue("AXLSession4S", values);
                                    }
                                }
                                catch { /* ignore */ }
                                try
                                {
                                    if (values.Contains("JSESSIONID="))
                                    {
                                        MyRegKey.SetValue("AXLSession4R", values);
                                    }
                                }
                                catch { /* ignore */ }
                                try
                                {
                                    Console.WriteLine("{0}: {1}", header, values);
                                }
                                catch { /* ignore */ }
                            }
                        }
                        catch { /* ignore */ }
                    }
                }
                catch
                {
                    // ignore
                }

                try
                {
                    // Blanks only the AXLSession4 pair, so the next non-open request goes out
                    // without cookies.
                    if (result.Contains("Failure: Invalid session"))
                    {
                        MyRegKey.SetValue("AXLSession4R", "");
                        MyRegKey.SetValue("AXLSession4S", "");
                    }
                }
                catch { /* ignore */ }

                try
                {
                    myResponse.Close();
                    sr.Close();
                }
                catch
                {
                }

                try
                {
                    if (logerrors == true)
                    {
                        MPF.report_info("Request Action:\r\n" + SoapRequest + "\r\n\r\nResult:\r\n" + result);
                    }
                }
                catch
                {
                }
                // Inside the try, so a WebException skips it and is counted as an error instead.
                AddAXLSuccess();
            }
            catch (WebException err)
            {
                AddAXLError();
                MPF.report_error("Error Details:\r\n" + SoapRequest + "\r\n\r\nResult:\r\n" + err.Message.ToString() + "\r\n" + (err.InnerException != null ? err.InnerException.Message.ToString() : ""));
                throw err;
            }
            return result;
        }

        /// <summary>
        /// Posts to /axl/ with no SOAPAction header and no stored cookies, and neither reads nor
        /// writes the AXLSession2 pair; its SOAPAction argument never reaches the request.
        /// SetForwardOld is its caller.
        /// </summary>
        public string ExecuteSOAPRequest2NoHeader(string SOAPAction, string SoapRequest, AXLServiceType ServiceType)
        {
            Validate();
            try
            {
                SoapRequest = SoapRequest.Replace("http://www.cisco.com/AXL/API/7.0", apiver);

                ServicePointManager.ServerCertificateValidationCallback += ServerCertificateValidationCallbackMethod;
                System.Net.ServicePointManager.Expect100Continue = true;

                if (MyRegKey.GetValue("ForceTLS12").ToString() == "1")
                {
                    System.Net.ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
                }

                // Same /axl/ URL as ExecuteSOAPRequest2, but without that method's cookie
                // handling.
                HttpWebRequest webrequest = (HttpWebRequest)WebRequest.Create(GetServiceURI2(ServiceType));
                webrequest.KeepAlive = false;
                webrequest.Credentials = GetCredentials();

                webrequest.PreAuthenticate = true;
                webrequest.Timeout = 10000;
                webrequest.ProtocolVersion = System.Net.HttpVersion.Version10;
                webrequest.ContentType = "text/xml";
                webrequest.Accept = "text/*";
                webrequest.Method = "POST";

                // create a byte array of the data we want to send
                Stream requestStream = webrequest.GetRequestStream();
                // One byte per character under ASCII, so the length is the byte count.
                requestStream.Write(System.Text.Encoding.ASCII.GetBytes(SoapRequest), 0, SoapRequest.Length);
                requestStream.Close();

                WebResponse myResponse = webrequest.GetResponse();
                StreamReader sr = new StreamReader(myResponse.GetResponseStream());
                // Read in full before closing; no headers are examined.
                string result = sr.ReadToEnd();

                try
                {
                    myResponse.Close();
                    sr.Close();
                }
                catch (WebException we)
                {
                    MPF.report_error("Request Action:\r\n" + SoapRequest + "\r\n\r\nResult:\r\n" + we.Message.ToString());
                }

                try
                {
                    if (logerrors == true)
                    {
                        MPF.report_error("Request Action:\r\n" + SoapRequest + "\r\n\r\nResult:\r\n" + result);
                    }
                }
                catch
                {
                }
                return result;
            }
            catch (WebException err)
            {
                // Only the WebException path touches the error counter.
                AddAXLError();
                MPF.report_error("Error Details:\r\n" + SoapRequest + "\r\n\r\nResult:\r\n" + err.Message.ToString() + "\r\n" + (err.InnerException != null ? err.InnerException.Message.ToString() : ""));
                throw err;
            }
        }

        /// <summary>
        /// Posts to the CDR on Demand path with SOAPAction as given, and neither sends nor records
        /// cookies; GetCDRFileList calls it. Apart from the WebException path, it touches neither
        /// the counters nor the log.
        /// </summary>
        public string ExecuteSOAPRequestCDR(string SOAPAction, string SoapRequest, AXLServiceType ServiceType)
        {
            Validate();
            try
            {
                SoapRequest = SoapRequest.Replace("http://www.cisco.com/AXL/API/7.0", apiver);

                ServicePointManager.ServerCertificateValidationCallback += ServerCertificateValidationCallbackMethod;
                System.Net.ServicePointManager.Expect100Continue = true;

                if (MyRegKey.GetValue("ForceTLS12").ToString() == "1")
                {
                    System.Net.ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
                }

                // ServiceType does not affect the URL; GetServiceURICDR returns a fixed path.
                HttpWebRequest webrequest = (HttpWebRequest)WebRequest.Create(GetServiceURICDR(ServiceType));
                webrequest.KeepAlive = false;
                webrequest.Credentials = GetCredentials();
                webrequest.Headers.Add("SOAPAction", SOAPAction);

                webrequest.PreAuthenticate = true;
                webrequest.Timeout = 10000;
                webrequest.ProtocolVersion = System.Net.HttpVersion.Version10;
                webrequest.ContentType = "text/xml";
                webrequest.Accept = "text/*";
                webrequest.Method = "POST";

                // create a byte array of the data we want to send
                Stream requestStream = webrequest.GetRequestStream();
                requestStream.Write(System.Text.Encoding.ASCII.GetBytes(SoapRequest), 0, SoapRequest.Length);
                requestStream.Close();

                WebResponse myResponse = webrequest.GetResponse();
                StreamReader sr = new StreamReader(myResponse.GetResponseStream());
                string result = sr.ReadToEnd();

                try
                {
                    myResponse.Close();
                    sr.Close();
                }
                catch
                {
                }

                // The raw body is returned; GetCDRFileList extracts the return section from it.
                return result;
            }
            catch (WebException err)
            {
                AddAXLError();
                MPF.report_error("Error Details:\r\n" + SoapRequest + "\r\n\r\nResult:\r\n" + err.Message.ToString() + "\r\n" + (err.InnerException != null ? err.InnerException.Message.ToString() : ""));
                throw err;
            }
        }

        /// <summary>
        /// Posts to /axl/ without stored cookies and returns the response's header collection
        /// instead of its body, so the caller can read the Set-Cookie values itself. It never reads
        /// ForceTLS12, so it uses whichever SecurityProtocol is currently set process-wide.
        /// </summary>
        public WebHeaderCollection ExecuteSOAPRequestGetCookie(string SOAPAction, string SoapRequest, AXLServiceType ServiceType)
        {
            Validate();

            try
            {
                SoapRequest = SoapRequest.Replace("http://www.cisco.com/AXL/API/7.0", apiver);

                ServicePointManager.ServerCertificateValidationCallback += ServerCertificateValidationCallbackMethod;
                System.Net.ServicePointManager.Expect100Continue = true;

                HttpWebRequest webrequest = (HttpWebRequest)WebRequest.Create(GetServiceURI2(ServiceType));
                webrequest.KeepAlive = false;
                webrequest.Credentials = GetCredentials();

                webrequest.Headers.Add("SOAPAction", SOAPAction);

                webrequest.PreAuthenticate = true;
                webrequest.Timeout = 10000;
                webrequest.ProtocolVersion = System.Net.HttpVersion.Version10;
                webrequest.ContentType = "text/xml";
                webrequest.Accept = "text/*";
                webrequest.Method = "POST";

                // create a byte array of the data we want to send
                Stream requestStream = webrequest.GetRequestStream();
                requestStream.Write(System.Text.Encoding.ASCII.GetBytes(SoapRequest), 0, SoapRequest.Length);
                requestStream.Close();

                WebResponse myResponse = webrequest.GetResponse();
                StreamReader sr = new StreamReader(myResponse.GetResponseStream());
                // The body is still read in full; it is used only for the optional log entry.
                string result = sr.ReadToEnd();

                // Captured before the response is closed, so the caller gets the headers of this
                // exchange.
                WebHeaderCollection myWHC = myResponse.Headers;

                try
                {
                    myResponse.Close();
                    sr.Close();
                }
                catch (WebException we)
                {
                    MPF.report_error("Request Action:\r\n" + SoapRequest + "\r\n\r\nResult:\r\n" + we.Message.ToString());
                }

                try
                {
                    if (logerrors == true)
                    {
                        MPF.report_info("Request Action:\r\n" + SoapRequest + "\r\n\r\nResult:\r\n" + result);
                    }
                }
                catch
                {
                }

                AddAXLSuccess();
                // The body text is not returned; callers that need it use one of the other
                // variants.
                return myWHC;
            }
            catch (WebException err)
            {
                AddAXLError();
                MPF.report_error("Error Details:\r\n" + SoapRequest + "\r\n\r\nResult:\r\n" + err.Message.ToString() + "\r\n" + (err.InnerException != null ? err.InnerException.Message.ToString() : ""));
                throw err;
            }
        }

        /// <summary>
        /// Reads a string registry value, increments it and writes it back: "41" becomes "42". A
        /// missing or non-numeric value throws inside the try and leaves the count unchanged, so
        /// AXLErrorCount must be seeded with a number before counting starts. At int.MaxValue the
        /// unchecked increment wraps to int.MinValue.
        /// </summary>
        public void AddAXLError()
        {
            try
            {
                int axlerr = System.Convert.ToInt32(MyRegKey.GetValue("AXLErrorCount").ToString());
                axlerr++;
                MyRegKey.SetValue("AXLErrorCount", axlerr.ToString());
            }
            catch
            {
                // ignore;
            }
        }

        /// <summary>
        /// Same read-increment-write scheme for AXLSuccessCount, with the same seeding rule; the
        /// request variants call it after a response has been read.
        /// </summary>
        public void AddAXLSuccess()
        {
            try
            {
                int axlscc = System.Convert.ToInt32(MyRegKey.GetValue("AXLSuccessCount").ToString());
                axlscc++;
                MyRegKey.SetValue("AXLSuccessCount", axlscc.ToString());
            }
            catch
            {
                // ignore;
            }
        }

        /// <summary>
        /// Builds a new basic NetworkCredential from the stored pair for each request.
        /// </summary>
        private ICredentials GetCredentials()
        {
            return new NetworkCredential(Username, Password);
        }

        private Uri GetServiceURI(AXLServiceType Service)
        {
            return new Uri(string.Format("https://{0}:8443/realtimeservice/services/{1}", ServerNameOrIPAddress, Service.ToString()));
        }

        private Uri GetServiceURI2(AXLServiceType Service)
        {
            return new Uri(string.Format("https://{0}:8443/axl/", ServerNameOrIPAddress, Service.ToString()));
        }

        /// <summary>
        /// Fixed RisPort path; Service is ignored because the format has no {1}.
        /// </summary>
        private Uri GetServiceURI3(AXLServiceType Service)
        {
            return new Uri(string.Format("https://{0}:8443/realtimeservice/services/RisPort", ServerNameOrIPAddress, Service.ToString()));
        }

        /// <summary>
        /// Fixed PerfmonPort path; Service is ignored.
        /// </summary>
        private Uri GetServiceURI4(AXLServiceType Service)
        {
            return new Uri(string.Format("https://{0}:8443/perfmonservice/services/PerfmonPort", ServerNameOrIPAddress, Service.ToString()));
        }

        /// <summary>
        /// Fixed CDRonDemand path; Service is ignored.
        /// </summary>
        private Uri GetServiceURICDR(AXLServiceType Service)
        {
            return new Uri(string.Format("https://{0}:8443/CDRonDemandService/services/CDRonDemand", ServerNameOrIPAddress, Service.ToString()));
        }

        /// <summary>
        /// Rejects an empty Username, Password or server name, in that order, with a plain
        /// Exception. A null value fails earlier, with NullReferenceException on .Length.
        /// </summary>
        private void Validate()
        {
            if (Username.Length == 0)
            {
                throw new Exception("Username must have a value!");
            }

            if (Password.Length == 0)
            {
                throw new Exception("Password must have a value!");
            }

            if (ServerNameOrIPAddress.Length == 0)
            {
                throw new Exception("ServerNameOrIPAddress must have a value!");
            }
        }

        /// <summary>
        /// Returns a name/description table built from an embedded query sent to the
        /// realtimeservice RisPort endpoint. The reply's Value nodes are read as one flat list and
        /// paired in order, first as name and second as description: Values [A, a, B, b] yield rows
        /// (A, a) and (B, b).
        /// </summary>
        public DataTable GetDevices()
        {
            DataTable Data = new DataTable();
            Data.Columns.Add("name", typeof(string));
            Data.Columns.Add("description", typeof(string));

            // GetManifestResourceStream returns null for a resource name that is not embedded, and
            // the StreamReader constructor then throws ArgumentNullException; every template load
            // in this class follows the same rule.
            var SoapRequestStream = System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream("AXLLibrary.GetDevices.xml");
            var SoapRequestSR = new StreamReader(SoapRequestStream);
            string SoapRequest = SoapRequestSR.ReadToEnd();

            // Goes through ExecuteSOAPRequest, so it uses the AXLSession1 cookie pair and the
            // realtimeservice URL.
            var xmlString = ExecuteSOAPRequest("#RisPort#SelectCmDevice", SoapRequest, AXLServiceType.RisPort);
            XmlDocument soapResponse = new XmlDocument();

            // The manager is built on the document's NameTable and both prefixes are registered,
            // because the XPath below uses soapenv and ns1.
            XmlNamespaceManager nsmgr = new XmlNamespaceManager(soapResponse.NameTable);
            nsmgr.AddNamespace("soapenv", "http://schemas.xmlsoap.org/soap/envelope/");
            nsmgr.AddNamespace("ns1", "http://schemas.cisco.com/ast/soap/");

            soapResponse.LoadXml(xmlString);
            // ExcuteSQLOutputData, item and Value carry no prefix, so they match only elements in
            // no namespace; the element name is spelled here exactly as the reply must spell it.
            XmlNodeList NodeList = soapResponse.SelectNodes("/soapenv:Envelope/soapenv:Body/ns1:ExecuteCCMSQLStatementResponse/ExcuteSQLOutputData/item/Value", nsmgr);


            // Assumes an even number of Value nodes: with an odd count, NodeList[i + 1] is null
            // for the last pair and reading its InnerText throws NullReferenceException.
            for (int i = 0; i < NodeList.Count; i += 2)
            {
                XmlNode lableNode = NodeList[i];
                XmlNode valueNode = NodeList[i + 1];

                DataRow row = Data.NewRow();
                row.ItemArray = new object[] { lableNode.InnerText, valueNode.InnerText };
                Data.Rows.Add(row);
            }

            // The template streams are closed only on the success path; an exception above leaves
            // them for the garbage collector.
            try
            {
                SoapRequestSR.Close();
                SoapRequestStream.Close();
            }
            catch
            {
            }

            return Data;
        }

        /// <summary>
        /// Puts the extension into the template's IIEXTII token through SqlValue and sends it via
        /// ExecuteSOAPRequest. Returns the text of the last matching Value node with single quotes
        /// removed, or "" when nothing matches.
        /// </summary>
        public string GetName(string ext)
        {
            string Name = "";

            var SoapRequestStream = System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream("AXLLibrary.GetNameFromExt.xml");
            var SoapRequestSR = new StreamReader(SoapRequestStream);
            string SoapRequest = SoapRequestSR.ReadToEnd();

            SoapRequest = SoapRequest.Replace("IIEXTII", SqlValue(ext));

            var xmlString = ExecuteSOAPRequest("#RisPort#SelectCmDevice", SoapRequest, AXLServiceType.RisPort);
            XmlDocument soapResponse = new XmlDocument();

            XmlNamespaceManager nsmgr = new XmlNamespaceManager(soapResponse.NameTable);
            nsmgr.AddNamespace("soapenv", "http://schemas.xmlsoap.org/soap/envelope/");
            nsmgr.AddNamespace("ns1", "http://schemas.cisco.com/ast/soap/");

            soapResponse.LoadXml(xmlString);

            try
            {
                SoapRequestSR.Close();
                SoapRequestStream.Close();
            }
            catch
            {
            }

            XmlNodeList NodeList = soapResponse.SelectNodes("/soapenv:Envelope/soapenv:Body/ns1:ExecuteCCMSQLStatementResponse/ExcuteSQLOutputData/item/Value", nsmgr);
            // Each pass overwrites Name, so with several Value nodes only the last one is kept.
            for (int i = 0; i < NodeList.Count; i++)
            {
                Name = NodeList[i].InnerText;
            }

            // Example: a reply of O'Neil is returned as ONeil.
            return Name.Replace("'","");
        }

        /// <summary>
        /// Reads Value nodes in groups of four and formats each group as second, first, third,
        /// fourth: Values [Ann, Lee, 100, Sales] give "Lee, Ann, 100, Sales". Only the last group
        /// is kept, and the node count must be a multiple of four, or a null lookup throws.
        /// </summary>
        public string GetEndUser(string ext)
        {
            string EndUser = "";

            var SoapRequestStream = System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream("AXLLibrary.GetEndUser.xml");
            var SoapRequestSR = new StreamReader(SoapRequestStream);
            string SoapRequest = SoapRequestSR.ReadToEnd();

            SoapRequest = SoapRequest.Replace("IIEXTII", SqlValue(ext));

            var xmlString = ExecuteSOAPRequest("#RisPort#SelectCmDevice", SoapRequest, AXLServiceType.RisPort);
            XmlDocument soapResponse = new XmlDocument();

            XmlNamespaceManager nsmgr = new XmlNamespaceManager(soapResponse.NameTable);
            nsmgr.AddNamespace("soapenv", "http://schemas.xmlsoap.org/soap/envelope/");
            nsmgr.AddNamespace("ns1", "http://schemas.cisco.com/ast/soap/");

            soapResponse.LoadXml(xmlString);

            try
            {
                SoapRequestSR.Close();
                SoapRequestStream.Close();
            }
            catch
            {
            }

            XmlNodeList NodeList = soapResponse.SelectNodes("/soapenv:Envelope/soapenv:Body/ns1:ExecuteCCMSQLStatementResponse/ExcuteSQLOutputData/item/Value", nsmgr);
            for (int i = 0; i < NodeList.Count; i += 4)
            {
                XmlNode lableNode = NodeList[i];
                XmlNode valueNode1 = NodeList[i+1];
                XmlNode valueNode2 = NodeList[i+2];
                XmlNode valueNode3 = NodeList[i+3];

                EndUser = valueNode1.InnerText + ", " + lableNode.InnerText + ", " + valueNode2.InnerText + ", " + valueNode3.InnerText;
                EndUser = EndUser.Replace("'", "");
            }

            return EndUser.Replace("'", "");
        }

        /// <summary>
        /// Same flow as GetName with the GetDNDForExt template; it returns the last Value node's
        /// text without removing quotes.
        /// </summary>
        public string GetDND(string ext)
        {
            string DND = "";

            var SoapRequestStream = System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream("AXLLibrary.GetDNDForExt.xml");
            var SoapRequestSR = new StreamReader(SoapRequestStream);
            string SoapRequest = SoapRequestSR.ReadToEnd();

            SoapRequest = SoapRequest.Replace("IIEXTII", SqlValue(ext));

            var xmlString = ExecuteSOAPRequest("#RisPort#SelectCmDevice", SoapRequest, AXLServiceType.RisPort);
            XmlDocument soapResponse = new XmlDocument();

            XmlNamespaceManager nsmgr = new XmlNamespaceManager(soapResponse.NameTable);
            nsmgr.AddNamespace("soapenv", "http://schemas.xmlsoap.org/soap/envelope/");
            nsmgr.AddNamespace("ns1", "http://schemas.cisco.com/ast/soap/");

            soapResponse.LoadXml(xmlString);

            try
            {
                SoapRequestSR.Close();
                SoapRequestStream.Close();
            }
            catch
            {
            }

            XmlNodeList NodeList = soapResponse.SelectNodes("/soapenv:Envelope/soapenv:Body/ns1:ExecuteCCMSQLStatementResponse/ExcuteSQLOutputData/item/Value", nsmgr);
            // Each pass overwrites DND, so the last match wins and no match leaves "".
            for (int i = 0; i < NodeList.Count; i++)
            {
                DND = NodeList[i].InnerText;

            }

            return DND;

        }

        /// <summary>
        /// Combines two lookups. GetDevices supplies device names and descriptions, then a single
        /// RisPort SelectCmDevice request asks for a live record for each of those names. The
        /// result has one row per GetDevices row, filled from the first matching RisPort record or,
        /// when none matches, with only the name and description.
        /// </summary>
        public DataTable GetDeviceIPAddresses()
        {
            DataTable Data = new DataTable();
            Data.Columns.Add("name", typeof(string));
            Data.Columns.Add("Description", typeof(string));
            Data.Columns.Add("IpAddress", typeof(string));
            Data.Columns.Add("DirNumber", typeof(string));
            Data.Columns.Add("Class", typeof(string));
            Data.Columns.Add("Model", typeof(string));
            Data.Columns.Add("Product", typeof(string));

            // NewData has the same seven columns as Data and receives the merged rows; Data is
            // kept separate because it becomes the child side of the relation.
            DataTable NewData = new DataTable();
            NewData.Columns.Add("name", typeof(string));
            NewData.Columns.Add("Description", typeof(string));
            NewData.Columns.Add("IpAddress", typeof(string));
            NewData.Columns.Add("DirNumber", typeof(string));
            NewData.Columns.Add("Class", typeof(string));
            NewData.Columns.Add("Model", typeof(string));
            NewData.Columns.Add("Product", typeof(string));


            // Runs first as a separate ExecuteSOAPRequest call; a WebException there ends this
            // method before its own request is built.
            DataTable Devices = GetDevices();

            var SoapRequestStream = System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream("AXLLibrary.getDeviceIPAddress.xml");
            var SoapRequestSR = new StreamReader(SoapRequestStream);
            string SoapRequest = SoapRequestSR.ReadToEnd();

            // {0} and {1} are literal tokens replaced with string.Replace, not composite-format
            // placeholders; {0} receives the number of device names requested.
            SoapRequest = SoapRequest.Replace("{0}", Devices.Rows.Count.ToString());

            var stringBuilder = new StringBuilder();
            // One SelectItem element per device name: a device named X produces an item element
            // whose inner Item text is X.
            var itemFormatBase = "<item xsi:type=\"ns1:SelectItem\"><Item xsi:type=\"xsd:string\">{0}</Item></item>";
            foreach (DataRow device in Devices.Rows)
            {
                // Column 0 of the GetDevices table is its name column.
                stringBuilder.AppendFormat(itemFormatBase, device[0].ToString());
            }

            // {0} is replaced before the items go in, so a device name that happens to contain
            // "{0}" is not overwritten with the count.
            SoapRequest = SoapRequest.Replace("{1}", stringBuilder.ToString());

            // Reaches the realtimeservice RisPort URL through ExecuteSOAPRequest, so it shares the
            // AXLSession1 cookie pair with GetDevices.
            var xmlString = ExecuteSOAPRequest("#RisPort#SelectCmDevice", SoapRequest, AXLServiceType.RisPort);
            XmlDocument soapResponse = new XmlDocument();

            XmlNamespaceManager nsmgr = new XmlNamespaceManager(soapResponse.NameTable);
            nsmgr.AddNamespace("soapenv", "http://schemas.xmlsoap.org/soap/envelope/");
            nsmgr.AddNamespace("ns1", "http://schemas.cisco.com/ast/soap/");

            soapResponse.LoadXml(xmlString);

            // Every CmDevices item under every CmNodes item is read, so a device reported under
            // several nodes yields several rows here.
            XmlNodeList NodeList = soapResponse.SelectNodes("/soapenv:Envelope/soapenv:Body/ns1:SelectCmDeviceResponse/SelectCmDeviceResult/CmNodes/item/CmDevices/item", nsmgr);
            foreach (XmlNode item in NodeList)
            {
                // GetNodeValue throws NullReferenceException if any of these seven child elements
                // is missing from an item, which aborts the whole method.
                var Name = GetNodeValue(item, "Name");
                var Description = GetNodeValue(item, "Description");
                var IpAddress = GetNodeValue(item, "IpAddress");
                var DirNumber = GetNodeValue(item, "DirNumber");
                var devClass = GetNodeValue(item, "Class");
                var Model = GetNodeValue(item, "Model");
                var Product = GetNodeValue(item, "Product");

                DataRow row = Data.NewRow();
                row.ItemArray = new object[] { Name, Description, IpAddress, DirNumber, devClass, Model, Product };
                Data.Rows.Add(row);
            }


            // Devices becomes table 0 (parent), Data table 1 (child) and NewData table 2; the
            // indexes below rely on this order.
            var CustomerData = new DataSet();
            CustomerData.Tables.Add(Devices);
            CustomerData.Tables.Add(Data);
            CustomerData.Tables.Add(NewData);

            // Adding the relation also creates a unique constraint on the parent name column and a
            // foreign key on the child name column. Duplicate names from GetDevices, or a RisPort
            // name missing from them, therefore make Add throw. Name matching follows the
            // DataSet's case-insensitive default.
            CustomerData.Relations.Add("NameName", CustomerData.Tables[0].Columns[0], CustomerData.Tables[1].Columns[0]);
            foreach (DataRow master in CustomerData.Tables[0].Rows)
            {
                DataRow newRow = NewData.NewRow();
                // Returns the Data rows whose name equals this device's name.
                DataRow[] details = master.GetChildRows(CustomerData.Relations[0]);
                if (details.Length == 0)
                {
                    // No RisPort record: only the parent's two values are copied, so Name and
                    // Description are set and the other five columns stay DBNull, which
                    // GetDeviceListX later writes as empty strings.
                    newRow.ItemArray = master.ItemArray;
                }
                else
                {
                    // With several matches only the first child row is used; its seven values
                    // replace the parent's, so the description comes from RisPort, not from
                    // GetDevices.
                    newRow.ItemArray = details[0].ItemArray;
                }
                // One output row per parent row, in GetDevices order, so devices that RisPort did
                // not report still appear.
                NewData.Rows.Add(newRow);
            }

            try
            {
                SoapRequestSR.Close();
                SoapRequestStream.Close();
            }
            catch
            {
            }

            return NewData;
        }

        /// <summary>
        /// Key is an XPath relative to item; SelectSingleNode returns null when nothing matches,
        /// and InnerText then throws.
        /// </summary>
        private string GetNodeValue(XmlNode item, string Key)
        {
            return item.SelectSingleNode(Key).InnerText;
        }

        /// <summary>
        /// Writes the GetDeviceIPAddresses result as a DeviceList document with one Device element
        /// per row and one-letter attributes. t takes the model, n the name, d the description and
        /// i the IP address; s is a flag derived from the IP, and c and p are always empty.
        /// </summary>
        public string GetDeviceListX()
        {
            DataTable Data = GetDeviceIPAddresses();
            System.IO.StringWriter sw = new System.IO.StringWriter();
            XmlTextWriter writer = new XmlTextWriter(sw);
            writer.Formatting = Formatting.Indented;
            writer.WriteRaw("<?xml version=\"1.0\" encoding=\"iso-8859-1\" ?>");
            writer.WriteStartElement("DeviceList");

            foreach (DataRow item in Data.Rows)
            {
                writer.WriteStartElement("Device");
                // A column lookup by name falls back to a case-insensitive match, so "description"
                // and "IPAddress" resolve to the Description and IpAddress columns.
                writer.WriteAttributeString("t", item["Model"].ToString());
                writer.WriteAttributeString("n", item["name"].ToString());
                writer.WriteAttributeString("d", item["description"].ToString());
                writer.WriteAttributeString("c", "");
                writer.WriteAttributeString("p", "");
                writer.WriteAttributeString("i", item["IPAddress"].ToString());
                // s is "1" whenever an IP address is present. A device with no RisPort match has
                // DBNull there, which ToString renders as "", so its s is empty.
                writer.WriteAttributeString("s", item["IPAddress"].ToString().Length == 0 ? "" : "1");
                writer.WriteEndElement();
            }
            writer.WriteEndElement();
            writer.Flush();
            writer.Close();

            return sw.ToString();
        }
        public void Dispose()
        {
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Queries through ExecuteSOAPRequest2 and extracts ten fields by their literal tag text,
        /// joining them with ", " in a fixed order. A missing tag gives an empty field, because
        /// GetStringInBetween returns "" rather than throwing. Each catch falls back to a single
        /// space only if the lookup itself throws.
        /// </summary>
        public string GetEndUser2(string ext)
        {
            string EndUser = "";

            var SoapRequestStream = System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream("AXLLibrary.GetEndUser2.xml");
            var SoapRequestSR = new StreamReader(SoapRequestStream);
            string SoapRequest = SoapRequestSR.ReadToEnd();

            SoapRequest = SoapRequest.Replace("IIEXTII", SqlValue(ext));

            // dbver travels as the SOAPAction header; the reply is searched as plain text, not
            // parsed as XML.
            string xmlString = ExecuteSOAPRequest2(dbver, SoapRequest, AXLServiceType.RisPort);

            string firstname, lastname, telephonenumber, department, manager, mailid, mobile, homephone, title, userid;

            try
            { firstname = GetStringInBetween("<firstname>", "</firstname>", xmlString, false, false)[0]; }
            catch
            { firstname = " "; }

            try
            { lastname = GetStringInBetween("<lastname>", "</lastname>", xmlString, false, false)[0]; }
            catch
            { lastname = " "; }

            try
            { telephonenumber = GetStringInBetween("<telephonenumber>", "</telephonenumber>", xmlString, false, false)[0]; }
            catch
            { telephonenumber = " "; }

            try
            { department = GetStringInBetween("<department>", "</department>", xmlString, false, false)[0]; }
            catch
            { department = " "; }

            try
            { manager = GetStringInBetween("<manager>", "</manager>", xmlString, false, false)[0]; }
            catch
            { manager = " "; }

            try
            { mailid = GetStringInBetween("<mailid>", "</mailid>", xmlString, false, false)[0]; }
            catch
            { mailid = " "; }

            try
            { mobile = GetStringInBetween("<mobile>", "</mobile>", xmlString, false, false)[0]; }
            catch
            { mobile = " "; }

            try
            { homephone = GetStringInBetween("<homephone>", "</homephone>", xmlString, false, false)[0]; }
            catch
            { homephone = " "; }

            try
            { title = GetStringInBetween("<title>", "</title>", xmlString, false, false)[0]; }
            catch
            { title = " "; }

            try
            { userid = GetStringInBetween("<userid>", "</userid>", xmlString, false, false)[0]; }
            catch
            { userid = " "; }


            // Example: a reply holding only <firstname>Ann</firstname> yields "Ann" followed by
            // nine ", " separators with empty fields between them.
            EndUser = firstname + ", " + lastname + ", " + telephonenumber + ", " + department + ", " + manager + ", " + mailid + ", " + mobile + ", " + homephone + ", " + title + ", " + userid;
            // Quotes are removed here and again on return; the second removal has nothing left to
            // change.
            EndUser = EndUser.Replace("'", "");


            try
            {
                SoapRequestSR.Close();
                SoapRequestStream.Close();
            }
            catch
            {
            }

            return EndUser.Replace("'", "");

        }
        /// <summary>
        /// Same text extraction as GetEndUser2, limited to four fields and with no per-field
        /// fallbacks; missing tags give empty fields, e.g. "Ann, Lee, , ".
        /// </summary>
        public string GetEndUser2FromEndUserID(string ext)
        {
            string EndUser = "";

            var SoapRequestStream = System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream("AXLLibrary.GetEndUser2FromEndUserID.xml");
            var SoapRequestSR = new StreamReader(SoapRequestStream);
            string SoapRequest = SoapRequestSR.ReadToEnd();

            SoapRequest = SoapRequest.Replace("IIEXTII", SqlValue(ext));

            string xmlString = ExecuteSOAPRequest2(dbver, SoapRequest, AXLServiceType.RisPort);

            string firstname = GetStringInBetween("<firstname>", "</firstname>", xmlString, false, false)[0];
            string lastname = GetStringInBetween("<lastname>", "</lastname>", xmlString, false, false)[0];
            string telephonenumber = GetStringInBetween("<telephonenumber>", "</telephonenumber>", xmlString, false, false)[0];
            string department = GetStringInBetween("<department>", "</department>", xmlString, false, false)[0];

            EndUser = firstname + ", " + lastname + ", " + telephonenumber + ", " + department;
            EndUser = EndUser.Replace("'", "");


            try
            {
                SoapRequestSR.Close();
                SoapRequestStream.Close();
            }
            catch
            {
            }

            return EndUser.Replace("'", "");

        }
        /// <summary>
        /// Same as GetEndUser2FromEndUserID, with the extension in IIEXTII and the partition in
        /// ||PART||, each passed through SqlValue.
        /// </summary>
        public string GetEndUser2Part(string ext, string part)
        {
            string EndUser = "";

            var SoapRequestStream = System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream("AXLLibrary.GetEndUser2Partition.xml");
            var SoapRequestSR = new StreamReader(SoapRequestStream);
            string SoapRequest = SoapRequestSR.ReadToEnd();

            SoapRequest = SoapRequest.Replace("IIEXTII", SqlValue(ext));
            SoapRequest = SoapRequest.Replace("||PART||", SqlValue(part));

            string xmlString = ExecuteSOAPRequest2(dbver, SoapRequest, AXLServiceType.RisPort);

            string firstname = GetStringInBetween("<firstname>", "</firstname>", xmlString, false, false)[0];
            string lastname = GetStringInBetween("<lastname>", "</lastname>", xmlString, false, false)[0];
            string telephonenumber = GetStringInBetween("<telephonenumber>", "</telephonenumber>", xmlString, false, false)[0];
            string department = GetStringInBetween("<department>", "</department>", xmlString, false, false)[0];

            EndUser = firstname + ", " + lastname + ", " + telephonenumber + ", " + department;
            EndUser = EndUser.Replace("'", "");


            try
            {
                SoapRequestSR.Close();
                SoapRequestStream.Close();
            }
            catch
            {
            }

            return EndUser.Replace("'", "");

        }
        /// <summary>
        /// Returns the text of the first dndstatus element in the ExecuteSOAPRequest2 reply, or ""
        /// when there is none; the reply is searched as text, so namespaces and nesting play no
        /// part.
        /// </summary>
        public string GetDND2(string ext)
        {
            string DND = "";

            var SoapRequestStream = System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream("AXLLibrary.GetDNDForExt2.xml");
            var SoapRequestSR = new StreamReader(SoapRequestStream);
            string SoapRequest = SoapRequestSR.ReadToEnd();

            SoapRequest = SoapRequest.Replace("IIEXTII", SqlValue(ext));

            string xmlString = ExecuteSOAPRequest2(dbver, SoapRequest, AXLServiceType.RisPort);

            DND = GetStringInBetween("<dndstatus>", "</dndstatus>", xmlString, false, false)[0];

            try
            {
                SoapRequestSR.Close();
                SoapRequestStream.Close();
            }
            catch
            {
            }


            return DND;

        }

        /// <summary>
        /// Creates or overwrites FullPath with strData in StreamWriter's default UTF-8 encoding and
        /// returns true. Any exception, such as a missing directory or denied access, yields false.
        /// </summary>
        public static bool SaveTextToFile(string strData, string FullPath)
        {
            bool bAns = false;
            try
            {
                StreamWriter writer = new StreamWriter(FullPath);
                writer.Write(strData);
                writer.Close();
                bAns = true;
            }
            catch
            {
                return bAns;
            }

            return bAns;
        }

        /// <summary>
        /// Returns "name,pkid" strings: a reply row holding
        /// &lt;pkid&gt;1&lt;/pkid&gt;&lt;name&gt;A&lt;/name&gt; gives "A,1".
        /// </summary>
        public List<string> GetPartitions()
        {
            String[] idarray;
            String[] namearray;

            List<string> masterlist = new List<string>();
            List<string> partidlist = new List<string>();
            List<string> partnamelist = new List<string>();

            var SoapRequestStream = System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream("AXLLibrary.GetPartitions.xml");
            var SoapRequestSR = new StreamReader(SoapRequestStream);
            string SoapRequest = SoapRequestSR.ReadToEnd();

            string xmlString = ExecuteSOAPRequest2(dbver, SoapRequest, AXLServiceType.RisPort);

            // Puts a line break between every pair of adjacent tags: "<a><b>1</b></a>" becomes the
            // lines "<a>", "<b>1</b>" and "</a>", so each line holds at most one leaf element.
            xmlString = xmlString.Replace("><", ">\r\n<");

            using (System.IO.StringReader reader = new System.IO.StringReader(xmlString))
            {
                String line;
                while ((line = reader.ReadLine()) != null)
                {
                    idarray = GetStringInBetween("<pkid>", "</pkid>", line, false, false);
                    namearray = GetStringInBetween("<name>", "</name>", line, false, false);

                    // idarray[0] is "" when the line has no pkid, so only lines holding one add to
                    // the list; the name check works the same way.
                    if ((!string.IsNullOrEmpty(idarray[0])))
                    {
                        partidlist.Add(idarray[0]);
                    }
                    if ((!string.IsNullOrEmpty(namearray[0])))
                    {
                        partnamelist.Add(namearray[0]);
                    }
                }
            }

            // Pairs the two lists by position, so the n-th pkid goes with the n-th name. This
            // relies on the reply listing names in step with their ids and on there being at least
            // as many names as ids; otherwise the indexer throws ArgumentOutOfRangeException.
            for (var i = 0; i < partidlist.Count; i++)
            {
                masterlist.Add(partnamelist[i] + "," + partidlist[i]);
            }

            try
            {
                SoapRequestSR.Close();
                SoapRequestStream.Close();
            }
            catch
            {
            }

            return masterlist;
        }

        /// <summary>
        /// Returns the first alertingname in the ExecuteSOAPRequest2 reply with single quotes
        /// removed, or "" when the tag is absent.
        /// </summary>
        public string GetName2(string ext)
        {
            string Name = "";

            var SoapRequestStream = System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream("AXLLibrary.GetNameFromExt2.xml");
            var SoapRequestSR = new StreamReader(SoapRequestStream);
            string SoapRequest = SoapRequestSR.ReadToEnd();

            SoapRequest = SoapRequest.Replace("IIEXTII", SqlValue(ext));

            string xmlString = ExecuteSOAPRequest2(dbver, SoapRequest, AXLServiceType.RisPort);

            Name = GetStringInBetween("<alertingname>", "</alertingname>", xmlString, false, false)[0];

            try
            {
                SoapRequestSR.Close();
                SoapRequestStream.Close();
            }
            catch
            {
            }


            return Name.Replace("'", "");
        }

        /// <summary>
        /// Same as GetName2 with the GetNameFromExt164 template.
        /// </summary>
        public string GetName164(string ext)
        {
            string Name = "";

            var SoapRequestStream = System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream("AXLLibrary.GetNameFromExt164.xml");
            var SoapRequestSR = new StreamReader(SoapRequestStream);
            string SoapRequest = SoapRequestSR.ReadToEnd();

            SoapRequest = SoapRequest.Replace("IIEXTII", SqlValue(ext));

            string xmlString = ExecuteSOAPRequest2(dbver, SoapRequest, AXLServiceType.RisPort);

            Name = GetStringInBetween("<alertingname>", "</alertingname>", xmlString, false, false)[0];

            try
            {
                SoapRequestSR.Close();
                SoapRequestStream.Close();
            }
            catch
            {
            }


            return Name.Replace("'", "");
        }
        
        /// <summary>
        /// Same as GetName2, with the partition also passed through SqlValue into ||PART||.
        /// </summary>
        public string GetName2Part(string ext, string part)
        {
            string Name = "";

            var SoapRequestStream = System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream("AXLLibrary.GetNameFromExt2Partition.xml");
            var SoapRequestSR = new StreamReader(SoapRequestStream);
            string SoapRequest = SoapRequestSR.ReadToEnd();

            SoapRequest = SoapRequest.Replace("IIEXTII", SqlValue(ext));
            SoapRequest = SoapRequest.Replace("||PART||", SqlValue(part));

            string xmlString = ExecuteSOAPRequest2(dbver, SoapRequest, AXLServiceType.RisPort);

            Name = GetStringInBetween("<alertingname>", "</alertingname>", xmlString, false, false)[0];

            try
            {
                SoapRequestSR.Close();
                SoapRequestStream.Close();
            }
            catch
            {
            }

            return Name.Replace("'", "");
        }

        /// <summary>
        /// Returns a two-element array: [0] is the text between the first strBegin and the next
        /// strEnd after it, and [1] is whatever follows that strEnd. Example:
        /// "a&lt;x&gt;1&lt;/x&gt;b" with "&lt;x&gt;" and "&lt;/x&gt;" gives ["1", "b"]. If strBegin
        /// is absent the result is ["", strSource]; if strBegin is found but strEnd is not, both
        /// elements are "". Index [0] always exists, so callers that index it never throw because a
        /// tag is missing.
        /// </summary>
        public static string[] GetStringInBetween(string strBegin, string strEnd, string strSource, bool includeBegin, bool includeEnd)
        {
            string[] result = { "", "" };
            int iIndexOfBegin = strSource.IndexOf(strBegin);
            if (iIndexOfBegin != -1)
            {
                // Stepping back by the marker's length makes the Substring below start at the
                // marker itself, so includeBegin keeps strBegin at the front of the result.
                if (includeBegin)
                    iIndexOfBegin -= strBegin.Length;
                // The source is cut just past strBegin, so strEnd is searched for only after it:
                // "</x><x>1</x>" still yields "1".
                strSource = strSource.Substring(iIndexOfBegin + strBegin.Length);
                int iEnd = strSource.IndexOf(strEnd);
                if (iEnd != -1)
                {
                    // includeEnd widens the slice so that strEnd is part of [0].
                    if (includeEnd)
                        iEnd += strEnd.Length;
                    result[0] = strSource.Substring(0, iEnd);
                    // [1] stays "" when strEnd ends the source: for "<x>1</x>" the cut text is
                    // "1</x>", and 1 + 4 is not less than 5.
                    if (iEnd + strEnd.Length < strSource.Length)
                        result[1] = strSource.Substring(iEnd + strEnd.Length);
                }
            }
            else
                result[1] = strSource;

            return result;
        }

        // a caller's value for an executeSQLQuery/executeSQLUpdate template: its quotes doubled for the SQL, then escaped for the XML around it
        private static string SqlValue(string value)
        {
            // Example: O'Neil becomes O''Neil and then O&apos;&apos;Neil, which the server's XML
            // parser reads back as O''Neil for the SQL. A null value stays null, and
            // string.Replace with a null replacement simply removes the placeholder.
            return SecurityElement.Escape(value?.Replace("'", "''"));
        }

        /// <summary>
        /// Puts msg into the IIEXTII token unchanged, so msg must already be valid for its place in
        /// the template, and returns the whole response text.
        /// </summary>
        public string GetSoapReturned(string msg)
        {
            var SoapRequestStream = System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream("AXLLibrary.GetSoapReturned.xml");
            var SoapRequestSR = new StreamReader(SoapRequestStream);
            string SoapRequest = SoapRequestSR.ReadToEnd();

            SoapRequest = SoapRequest.Replace("IIEXTII", msg);

            string xmlString = ExecuteSOAPRequest2(dbver, SoapRequest, AXLServiceType.RisPort);

            try
            {
                SoapRequestSR.Close();
                SoapRequestStream.Close();
            }
            catch
            {
            }

            return xmlString;
        }

        /// <summary>
        /// Reduces the reply's return section to one name per line:
        /// &lt;row&gt;&lt;name&gt;A&lt;/name&gt;&lt;/row&gt;&lt;row&gt;&lt;name&gt;B&lt;/name&gt;&lt;/row&gt;
        /// becomes "A\r\nB\r\n". Only row and name tags are stripped, so any other element inside a
        /// row stays as markup.
        /// </summary>
        public string GetMissingPhones(string user)
        {
            var SoapRequestStream = System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream("AXLLibrary.GetMissingPhones.xml");
            var SoapRequestSR = new StreamReader(SoapRequestStream);
            string SoapRequest = SoapRequestSR.ReadToEnd();

            SoapRequest = SoapRequest.Replace("||USER||", SqlValue(user));

            string xmlString = ExecuteSOAPRequest2(dbver, SoapRequest, AXLServiceType.RisPort);

            xmlString = GetStringInBetween("<return>", "</return>", xmlString, false, false)[0];
            xmlString = xmlString.Replace("<row>", "");
            xmlString = xmlString.Replace("</row>", "\r\n");
            xmlString = xmlString.Replace("<name>", "");
            xmlString = xmlString.Replace("</name>", "");

            try
            {
                SoapRequestSR.Close();
                SoapRequestStream.Close();
            }
            catch
            {
            }

            return xmlString;
        }

        /// <summary>
        /// Same flattening as GetMissingPhones, over the GetMissingPhonesSEP template.
        /// </summary>
        public string GetMissingPhonesSEP(string user)
        {
            var SoapRequestStream = System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream("AXLLibrary.GetMissingPhonesSEP.xml");
            var SoapRequestSR = new StreamReader(SoapRequestStream);
            string SoapRequest = SoapRequestSR.ReadToEnd();

            SoapRequest = SoapRequest.Replace("||USER||", SqlValue(user));

            string xmlString = ExecuteSOAPRequest2(dbver, SoapRequest, AXLServiceType.RisPort);

            xmlString = GetStringInBetween("<return>", "</return>", xmlString, false, false)[0];
            xmlString = xmlString.Replace("<row>", "");
            xmlString = xmlString.Replace("</row>", "\r\n");
            xmlString = xmlString.Replace("<name>", "");
            xmlString = xmlString.Replace("</name>", "");

            try
            {
                SoapRequestSR.Close();
                SoapRequestStream.Close();
            }
            catch
            {
            }

            return xmlString;
        }

        /// <summary>
        /// Same flattening as GetMissingPhones, over the GetMissingPhonesCSF template.
        /// </summary>
        public string GetMissingPhonesCSF(string user)
        {
            var SoapRequestStream = System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream("AXLLibrary.GetMissingPhonesCSF.xml");
            var SoapRequestSR = new StreamReader(SoapRequestStream);
            string SoapRequest = SoapRequestSR.ReadToEnd();

            SoapRequest = SoapRequest.Replace("||USER||", SqlValue(user));

            string xmlString = ExecuteSOAPRequest2(dbver, SoapRequest, AXLServiceType.RisPort);

            xmlString = GetStringInBetween("<return>", "</return>", xmlString, false, false)[0];
            xmlString = xmlString.Replace("<row>", "");
            xmlString = xmlString.Replace("</row>", "\r\n");
            xmlString = xmlString.Replace("<name>", "");
            xmlString = xmlString.Replace("</name>", "");

            try
            {
                SoapRequestSR.Close();
                SoapRequestStream.Close();
            }
            catch
            {
            }

            return xmlString;
        }

        /// <summary>
        /// Same flattening as GetMissingPhones, over the GetMissingPhonesANA template.
        /// </summary>
        public string GetMissingPhonesANA(string user)
        {
            var SoapRequestStream = System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream("AXLLibrary.GetMissingPhonesANA.xml");
            var SoapRequestSR = new StreamReader(SoapRequestStream);
            string SoapRequest = SoapRequestSR.ReadToEnd();

            SoapRequest = SoapRequest.Replace("||USER||", SqlValue(user));

            string xmlString = ExecuteSOAPRequest2(dbver, SoapRequest, AXLServiceType.RisPort);

            xmlString = GetStringInBetween("<return>", "</return>", xmlString, false, false)[0];
            xmlString = xmlString.Replace("<row>", "");
            xmlString = xmlString.Replace("</row>", "\r\n");
            xmlString = xmlString.Replace("<name>", "");
            xmlString = xmlString.Replace("</name>", "");

            try
            {
                SoapRequestSR.Close();
                SoapRequestStream.Close();
            }
            catch
            {
            }

            return xmlString;
        }

        /// <summary>
        /// Returns the text between the first '{' and the next '}' anywhere in the reply, braces
        /// excluded, or "" when the reply has no '{'.
        /// </summary>
        public string GetUUID(string SEP)
        {
            var SoapRequestStream = System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream("AXLLibrary.GetUUID.xml");
            var SoapRequestSR = new StreamReader(SoapRequestStream);
            string SoapRequest = SoapRequestSR.ReadToEnd();

            SoapRequest = SoapRequest.Replace("||SEP||", SqlValue(SEP));

            string xmlString = ExecuteSOAPRequest2(dbver, SoapRequest, AXLServiceType.RisPort);

            xmlString = GetStringInBetween("{", "}", xmlString, false, false)[0];

            try
            {
                SoapRequestSR.Close();
                SoapRequestStream.Close();
            }
            catch
            {
            }


            return xmlString;
        }

        /// <summary>
        /// Puts a backslash before a leading '+' on either number, so "+4412" is sent as "\+4412";
        /// both values then go through SqlValue into ||FROM|| and ||TO||. The return section is
        /// extracted but discarded, so callers learn of a failure only through exceptions.
        /// </summary>
        public void SetForward(string from, string to)
        {
            if (from.StartsWith("+"))
            {
                // "\\" in C# is one backslash character.
                from = "\\" + from;
            }
            if (to.StartsWith("+"))
            {
                to = "\\" + to;
            }

            var SoapRequestStream = System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream("AXLLibrary.SetForward.xml");
            var SoapRequestSR = new StreamReader(SoapRequestStream);
            string SoapRequest = SoapRequestSR.ReadToEnd();

            SoapRequest = SoapRequest.Replace("||FROM||", SqlValue(from));
            SoapRequest = SoapRequest.Replace("||TO||", SqlValue(to));

            string xmlString = ExecuteSOAPRequest2(dbver, SoapRequest, AXLServiceType.RisPort);

            try
            {
                SoapRequestSR.Close();
                SoapRequestStream.Close();
            }
            catch
            {
            }

            xmlString = GetStringInBetween("<return>", "</return>", xmlString, false, false)[0];
        }

        /// <summary>
        /// Sends through ExecuteSOAPRequest2NoHeader, so no SOAPAction header and no stored cookie
        /// go with it. The values are XML-escaped but their quotes are not doubled, and they get no
        /// backslash prefix.
        /// </summary>
        public void SetForwardOld(string from, string to)
        {
            var SoapRequestStream = System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream("AXLLibrary.SetForwardOld.xml");
            var SoapRequestSR = new StreamReader(SoapRequestStream);
            string SoapRequest = SoapRequestSR.ReadToEnd();

            SoapRequest = SoapRequest.Replace("||FROM||", SecurityElement.Escape(from));
            SoapRequest = SoapRequest.Replace("||TO||", SecurityElement.Escape(to));

            string xmlString = ExecuteSOAPRequest2NoHeader(dbver, SoapRequest, AXLServiceType.RisPort);

            try
            {
                SoapRequestSR.Close();
                SoapRequestStream.Close();
            }
            catch
            {
            }

            xmlString = GetStringInBetween("<return>", "</return>", xmlString, false, false)[0];
        }


        /// <summary>
        /// Posts the PhoneResetSoft template with the device name XML-escaped into ||SEP||; the
        /// reply's return section is extracted and dropped.
        /// </summary>
        public void PhoneResetSoft(String sep)
        {

            var SoapRequestStream = System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream("AXLLibrary.PhoneResetSoft.xml");
            var SoapRequestSR = new StreamReader(SoapRequestStream);
            string SoapRequest = SoapRequestSR.ReadToEnd();

            SoapRequest = SoapRequest.Replace("||SEP||", SecurityElement.Escape(sep));

            string xmlString = ExecuteSOAPRequest2(dbver, SoapRequest, AXLServiceType.RisPort);

            try
            {
                SoapRequestSR.Close();
                SoapRequestStream.Close();
            }
            catch
            {
            }

            xmlString = GetStringInBetween("<return>", "</return>", xmlString, false, false)[0];


        }
        /// <summary>
        /// Posts the HLOGInForSep template with the device name passed through SqlValue; the reply
        /// is not checked.
        /// </summary>
        public void HLOGIn(String sep)
        {

            var SoapRequestStream = System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream("AXLLibrary.HLOGInForSep.xml");
            var SoapRequestSR = new StreamReader(SoapRequestStream);
            string SoapRequest = SoapRequestSR.ReadToEnd();

            SoapRequest = SoapRequest.Replace("||SEP||", SqlValue(sep));

            string xmlString = ExecuteSOAPRequest2(dbver, SoapRequest, AXLServiceType.RisPort);

            try
            {
                SoapRequestSR.Close();
                SoapRequestStream.Close();
            }
            catch
            {
            }

            xmlString = GetStringInBetween("<return>", "</return>", xmlString, false, false)[0];


        }

        /// <summary>
        /// Same as HLOGIn with the HLOGOutForSep template.
        /// </summary>
        public void HLOGOut(String sep)
        {

            var SoapRequestStream = System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream("AXLLibrary.HLOGOutForSep.xml");
            var SoapRequestSR = new StreamReader(SoapRequestStream);
            string SoapRequest = SoapRequestSR.ReadToEnd();

            SoapRequest = SoapRequest.Replace("||SEP||", SqlValue(sep));

            string xmlString = ExecuteSOAPRequest2(dbver, SoapRequest, AXLServiceType.RisPort);

            xmlString = GetStringInBetween("<return>", "</return>", xmlString, false, false)[0];

            try
            {
                SoapRequestSR.Close();
                SoapRequestStream.Close();
            }
            catch
            {
            }

        }
        /// <summary>
        /// from is inserted exactly as given, so it must already be in the form the template
        /// expects; to is XML-escaped.
        /// </summary>
        public void SetForwardUUID(string from, string to)
        {
            var SoapRequestStream = System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream("AXLLibrary.SetForwardUUID.xml");
            var SoapRequestSR = new StreamReader(SoapRequestStream);
            string SoapRequest = SoapRequestSR.ReadToEnd();

            SoapRequest = SoapRequest.Replace("||FROM||", from);
            SoapRequest = SoapRequest.Replace("||TO||", SecurityElement.Escape(to));

            string xmlString = ExecuteSOAPRequest2(dbver, SoapRequest, AXLServiceType.RisPort);

            xmlString = GetStringInBetween("<return>", "</return>", xmlString, false, false)[0];

            try
            {
                SoapRequestSR.Close();
                SoapRequestStream.Close();
            }
            catch
            {
            }
        }

        /// <summary>
        /// Turns the return section into a comma list: rows named A and B become "A,B,", and
        /// TrimEnd drops the trailing comma to leave "A,B".
        /// </summary>
        public string GetCUCMs()
        {
            var SoapRequestStream = System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream("AXLLibrary.getCUCMs.xml");
            var SoapRequestSR = new StreamReader(SoapRequestStream);
            string SoapRequest = SoapRequestSR.ReadToEnd();

            string xmlString = ExecuteSOAPRequest2(dbver, SoapRequest, AXLServiceType.RisPort);

            xmlString = GetStringInBetween("<return>", "</return>", xmlString, false, false)[0];
            xmlString = xmlString.Replace("<row>", "");
            xmlString = xmlString.Replace("</row>", ",");
            xmlString = xmlString.Replace("<name>", "");
            xmlString = xmlString.Replace("</name>", "");
            xmlString = xmlString.TrimEnd(new char[] { ',' });

            try
            {
                SoapRequestSR.Close();
                SoapRequestStream.Close();
            }
            catch
            {
            }

            return xmlString;
        }

        /// <summary>
        /// Wraps the return section in a &lt;cm&gt; element so several sibling callManager elements
        /// parse as one document, then joins each one's processNodeName text with commas. An empty
        /// return section yields "&lt;cm&gt;&lt;/cm&gt;" and an empty result; a callManager without
        /// processNodeName throws NullReferenceException.
        /// </summary>
        public string GetCUCMs2()
        {
            var SoapRequestStream = System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream("AXLLibrary.getCUCMs2.xml");
            var SoapRequestSR = new StreamReader(SoapRequestStream);
            string SoapRequest = SoapRequestSR.ReadToEnd();

            string xmlString = ExecuteSOAPRequest2(dbver, SoapRequest, AXLServiceType.RisPort);

            xmlString = GetStringInBetween("<return>", "</return>", xmlString, false, false)[0];

            string Output = "";
            string CMxml = "<cm>" + xmlString + "</cm>";
            XmlDocument xmlDoc = new XmlDocument();
            xmlDoc.LoadXml(CMxml);
            XmlNodeList xnList1 = xmlDoc.SelectNodes("/cm/callManager");
            foreach (XmlNode xn in xnList1)
            {
                Output = Output + xn["processNodeName"].InnerText.ToString() + ",";
            }


            // Removes the comma after the last name: "A,B," becomes "A,B".
            Output = Output.TrimEnd(new char[] { ',' });

            try
            {
                SoapRequestSR.Close();
                SoapRequestStream.Close();
            }
            catch
            {
            }

            return Output;
        }

        /// <summary>
        /// Sends user and phone through SqlValue and flattens the return section the same way as
        /// GetMissingPhones.
        /// </summary>
        public string AddControlledDevice(string user, string phone)
        {
            var SoapRequestStream = System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream("AXLLibrary.AddControlledDevice.xml");
            var SoapRequestSR = new StreamReader(SoapRequestStream);
            string SoapRequest = SoapRequestSR.ReadToEnd();

            SoapRequest = SoapRequest.Replace("||USER||", SqlValue(user));
            SoapRequest = SoapRequest.Replace("||PHONE||", SqlValue(phone));

            string xmlString = ExecuteSOAPRequest2(dbver, SoapRequest, AXLServiceType.RisPort);

            xmlString = GetStringInBetween("<return>", "</return>", xmlString, false, false)[0];
            xmlString = xmlString.Replace("<row>", "");
            xmlString = xmlString.Replace("</row>", "\r\n");
            xmlString = xmlString.Replace("<name>", "");
            xmlString = xmlString.Replace("</name>", "");

            try
            {
                SoapRequestSR.Close();
                SoapRequestStream.Close();
            }
            catch
            {
            }

            return xmlString;
        }

        public string GetPhone(string name)
        {
            string dirn = "";

            var SoapRequestStream = System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream("AXLLibrary.GetPhone.xml");
            var SoapRequestSR = new StreamReader(SoapRequestStream);
            string SoapRequest = SoapRequestSR.ReadToEnd();

            SoapRequest = SoapRequest.Replace("IIEXTII", SecurityElement.Escape(name));

            // When apiver contains neither "6.1" nor "7.0", every occurrence of phoneName in the
            // template, start and end tags alike, is renamed to name.
            if (!apiver.Contains("6.1") && !apiver.Contains("7.0"))
            {
                SoapRequest = SoapRequest.Replace("phoneName", "name");
            }
            
            string xmlString = ExecuteSOAPRequest2(dbver, SoapRequest, AXLServiceType.RisPort);

            int val1;
            try
            {
                // Two markers are tried, an attribute form and an element form of line index 1;
                // IndexOf does not throw when a marker is missing, so the catch is reached only if
                // xmlString is null.
                val1 = xmlString.IndexOf("line index=\"1\"");
                if (val1 == -1)
                {
                    val1 = xmlString.IndexOf("<index>1</index>");
                }
            }
            catch
            {
                val1 = xmlString.IndexOf("<index>1</index>");
            }

            string rest = xmlString.Substring(val1, xmlString.Length - val1 - 10);
            dirn = GetStringInBetween("<dirn uuid=\"{", "}\"/>", rest, false, false)[0];

            // Example: "\+4412" becomes "+4412"; a value without '+' is returned unchanged.
            try { if (dirn.Contains("+")) { dirn = dirn.Substring(dirn.IndexOf('+'), dirn.Length - dirn.IndexOf('+')); } }
            catch { /* ignore */ }

            return dirn;
        }

        public string GetPhone85(string name)
        {
            string dirn = "";

            var SoapRequestStream = System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream("AXLLibrary.GetPhone.xml");
            var SoapRequestSR = new StreamReader(SoapRequestStream);
            string SoapRequest = SoapRequestSR.ReadToEnd();

            SoapRequest = SoapRequest.Replace("IIEXTII", SecurityElement.Escape(name));

            SoapRequest = SoapRequest.Replace("phoneName", "name");

            string xmlString = ExecuteSOAPRequest2(dbver, SoapRequest, AXLServiceType.RisPort);

            int val1;
            try
            {
                val1 = xmlString.IndexOf("line index=\"1\"");
                if (val1 == -1)
                {
                    val1 = xmlString.IndexOf("<index>1</index>");
                }
            }
            catch
            {
                val1 = xmlString.IndexOf("<index>1</index>");
            }

            string rest = xmlString.Substring(val1, xmlString.Length - val1 - 10);
            dirn = GetStringInBetween("<pattern>", "</pattern>", rest, false, false)[0];

            try { if (dirn.Contains("+")) { dirn = dirn.Substring(dirn.IndexOf('+'), dirn.Length - dirn.IndexOf('+')); } }
            catch { /* ignore */ }

            return dirn;
        }

        /// <summary>
        /// Returns the userId inside the first "&lt;enduser&gt;&lt;userId&gt;" pair; the reply must
        /// contain that exact adjacent text, or val1 is -1 and Substring throws.
        /// </summary>
        public string GetEndUserID(string SEP)
        {
            string eu = "";

            var SoapRequestStream = System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream("AXLLibrary.GetPhone.xml");
            var SoapRequestSR = new StreamReader(SoapRequestStream);
            string SoapRequest = SoapRequestSR.ReadToEnd();

            SoapRequest = SoapRequest.Replace("IIEXTII", SecurityElement.Escape(SEP));

            string xmlString = ExecuteSOAPRequest2(dbver, SoapRequest, AXLServiceType.RisPort);
            int val1 = xmlString.IndexOf("<enduser><userId>");
            string rest = xmlString.Substring(val1, xmlString.Length - val1 - 10);
            eu = GetStringInBetween("<enduser><userId>", "</userId></enduser>", rest, false, false)[0];

            return eu;
        }

        /// <summary>
        /// Returns the first asciiLabel text of the device reply; as in GetEndUserID, a reply
        /// without the tag makes Substring throw.
        /// </summary>
        public string GetASCIINameFromPhone(string SEP)
        {
            string eu = "";

            var SoapRequestStream = System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream("AXLLibrary.GetPhone.xml");
            var SoapRequestSR = new StreamReader(SoapRequestStream);
            string SoapRequest = SoapRequestSR.ReadToEnd();

            SoapRequest = SoapRequest.Replace("IIEXTII", SecurityElement.Escape(SEP));

            string xmlString = ExecuteSOAPRequest2(dbver, SoapRequest, AXLServiceType.RisPort);
            int val1 = xmlString.IndexOf("<asciiLabel>");
            string rest = xmlString.Substring(val1, xmlString.Length - val1 - 10);
            eu = GetStringInBetween("<asciiLabel>", "</asciiLabel>", rest, false, false)[0];

            return eu;
        }

        /// <summary>
        /// Puts ext into the template unchanged and returns the first pattern element, cut from its
        /// first '+' onward.
        /// </summary>
        public string GetLine(string ext)
        {
            string pattern = "";

            var SoapRequestStream = System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream("AXLLibrary.GetLine.xml");
            var SoapRequestSR = new StreamReader(SoapRequestStream);
            string SoapRequest = SoapRequestSR.ReadToEnd();

            SoapRequest = SoapRequest.Replace("IIEXTII", ext);

            string xmlString = ExecuteSOAPRequest2(dbver, SoapRequest, AXLServiceType.RisPort);

            pattern = GetStringInBetween("<pattern>", "</pattern>", xmlString, false, false)[0];

            try { if (pattern.Contains("+")) { pattern = pattern.Substring(pattern.IndexOf('+'), pattern.Length - pattern.IndexOf('+')); } }
            catch { /* ignore */ }

            return pattern;
        }

        /// <summary>
        /// Reuses the GetLine template and returns the routePartition uuid without its braces, or
        /// "" when absent.
        /// </summary>
        public string GetPart(string ext)
        {
            string SoapRequest = new StreamReader(System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream("AXLLibrary.GetLine.xml")).ReadToEnd().Replace("IIEXTII", ext);
            string result = ExecuteSOAPRequest2(dbver, SoapRequest, AXLServiceType.RisPort);
            return GetStringInBetween("<routePartition uuid=\"{", "}\"/>", result, false, false)[0];
        }

        /// <summary>
        /// Phone-based variant of GetDND2: sends the getDNDForPhone template and returns the first
        /// dndstatus text.
        /// </summary>
        public string GetDND3(string phone)
        {
            string SoapRequest = new StreamReader(System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream("AXLLibrary.getDNDForPhone.xml")).ReadToEnd().Replace("IIEXTII", SqlValue(phone));
            string result = ExecuteSOAPRequest2(dbver, SoapRequest, AXLServiceType.RisPort);
            return GetStringInBetween("<dndstatus>", "</dndstatus>", result, false, false)[0];
        }

        /// <summary>
        /// Returns the raw inner markup of the reply's first return element, rows and tags
        /// included, or "" when absent.
        /// </summary>
        public string GetDNDAll()
        {

            var SoapRequestStream = System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream("AXLLibrary.GetAllDND.xml");
            var SoapRequestSR = new StreamReader(SoapRequestStream);
            string SoapRequest = SoapRequestSR.ReadToEnd();

            string xmlString = ExecuteSOAPRequest2(dbver, SoapRequest, AXLServiceType.RisPort);

            string DND = "";
            try
            {
                DND = GetStringInBetween("<return>", "</return>", xmlString, false, false)[0];
            }
            catch
            {
            }

            try
            {
                SoapRequestSR.Close();
                SoapRequestStream.Close();
            }
            catch
            {
            }

            return DND;
        }

        /// <summary>
        /// Same as GetDNDAll for the GetExtensionMobility template; the variable name is reused but
        /// holds this template's return section.
        /// </summary>
        public string GetExtensionMobility()
        {

            var SoapRequestStream = System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream("AXLLibrary.GetExtensionMobility.xml");
            var SoapRequestSR = new StreamReader(SoapRequestStream);
            string SoapRequest = SoapRequestSR.ReadToEnd();

            string xmlString = ExecuteSOAPRequest2(dbver, SoapRequest, AXLServiceType.RisPort);

            string DND = "";
            try
            {
                DND = GetStringInBetween("<return>", "</return>", xmlString, false, false)[0];
            }
            catch
            {
            }

            try
            {
                SoapRequestSR.Close();
                SoapRequestStream.Close();
            }
            catch
            {
            }

            return DND;
        }

        /// <summary>
        /// Same as GetDND3, with the partition also passed through SqlValue into ||PART||.
        /// </summary>
        public string GetDND3Part(string phone, string part)
        {
            string DND = "";

            var SoapRequestStream = System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream("AXLLibrary.getDNDForPhonePartition.xml");
            var SoapRequestSR = new StreamReader(SoapRequestStream);
            string SoapRequest = SoapRequestSR.ReadToEnd();

            SoapRequest = SoapRequest.Replace("IIEXTII", SqlValue(phone));

            SoapRequest = SoapRequest.Replace("||PART||", SqlValue(part));

            string xmlString = ExecuteSOAPRequest2(dbver, SoapRequest, AXLServiceType.RisPort);

            DND = GetStringInBetween("<dndstatus>", "</dndstatus>", xmlString, false, false)[0];

            try
            {
                SoapRequestSR.Close();
                SoapRequestStream.Close();
            }
            catch
            {
            }


            return DND;
        }

        /// <summary>
        /// Returns the first cfadestination text, or "" when the reply has none.
        /// </summary>
        public string GetFWD(string phone)
        {
            string Fwd = "";

            var SoapRequestStream = System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream("AXLLibrary.GetFWDFromExt.xml");
            var SoapRequestSR = new StreamReader(SoapRequestStream);
            string SoapRequest = SoapRequestSR.ReadToEnd();

            SoapRequest = SoapRequest.Replace("IIEXTII", SqlValue(phone));

            string xmlString = ExecuteSOAPRequest2(dbver, SoapRequest, AXLServiceType.RisPort);

            Fwd = GetStringInBetween("<cfadestination>", "</cfadestination>", xmlString, false, false)[0];

            try
            {
                SoapRequestSR.Close();
                SoapRequestStream.Close();
            }
            catch
            {
            }


            return Fwd;
        }

        /// <summary>
        /// Same as GetFWD, with the partition also passed through SqlValue into ||PART||.
        /// </summary>
        public string GetFWDPart(string phone, string part)
        {
            string Fwd = "";

            var SoapRequestStream = System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream("AXLLibrary.GetFWDFromExtPartition.xml");
            var SoapRequestSR = new StreamReader(SoapRequestStream);
            string SoapRequest = SoapRequestSR.ReadToEnd();

            SoapRequest = SoapRequest.Replace("IIEXTII", SqlValue(phone));

            SoapRequest = SoapRequest.Replace("||PART||", SqlValue(part));

            string xmlString = ExecuteSOAPRequest2(dbver, SoapRequest, AXLServiceType.RisPort);

            Fwd = GetStringInBetween("<cfadestination>", "</cfadestination>", xmlString, false, false)[0];

            try
            {
                SoapRequestSR.Close();
                SoapRequestStream.Close();
            }
            catch
            {
            }


            return Fwd;
        }

        /// <summary>
        /// Returns the first version element's text without single quotes, or "" when absent.
        /// </summary>
        public string GetCMVer()
        {
            string CMVer = "";


            var SoapRequestStream = System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream("AXLLibrary.GetCMVersion.xml");
            var SoapRequestSR = new StreamReader(SoapRequestStream);
            string SoapRequest = SoapRequestSR.ReadToEnd();

            string xmlString = ExecuteSOAPRequest2(dbver, SoapRequest, AXLServiceType.RisPort);

            CMVer = GetStringInBetween("<version>", "</version>", xmlString, false, false)[0];


            try
            {
                SoapRequestSR.Close();
                SoapRequestStream.Close();
            }
            catch
            {
            }

            return CMVer.Replace("'", "");
        }

        /// <summary>
        /// Same as GetCMVer with the GetCMTSPVer template.
        /// </summary>
        public string GetCMTSPVer()
        {
            string CMVer = "";


            var SoapRequestStream = System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream("AXLLibrary.GetCMTSPVer.xml");
            var SoapRequestSR = new StreamReader(SoapRequestStream);
            string SoapRequest = SoapRequestSR.ReadToEnd();

            string xmlString = ExecuteSOAPRequest2(dbver, SoapRequest, AXLServiceType.RisPort);

            CMVer = GetStringInBetween("<version>", "</version>", xmlString, false, false)[0];


            try
            {
                SoapRequestSR.Close();
                SoapRequestStream.Close();
            }
            catch
            {
            }

            return CMVer.Replace("'", "");
        }

        /// <summary>
        /// Sends caller-built RisPort XML with the full SelectCmDevice action URI and returns the
        /// raw reply. Apart from the apiver namespace rewrite inside ExecuteSOAPRequest3, the text
        /// goes out as given.
        /// </summary>
        public string GetFullRisPort(string cmd)
        {
            string SoapRequest = cmd;

            string xmlString = ExecuteSOAPRequest3("http://schemas.cisco.com/ast/soap/action/#RisPort#SelectCmDevice", SoapRequest, AXLServiceType.RisPort);

            return xmlString;

        }

        /// <summary>
        /// Returns "Name,IpAddress,Httpd,Status" for the first device in the reply, matching start
        /// tags exactly, xsi:type attributes included, so a reply typed differently gives empty
        /// fields. Any exception, including a WebException from the request, makes the result
        /// "Error,Error,Error,Error".
        /// </summary>
        public string GetRisPortFromSEP(string SEP)
        {
            string result = "";

            try
            {

                var SoapRequestStream = System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream("AXLLibrary.GetIPFromSEP.xml");
                var SoapRequestSR = new StreamReader(SoapRequestStream);
                string SoapRequest = SoapRequestSR.ReadToEnd();

                // The device name is XML-escaped into the IISEPII token.
                SoapRequest = SoapRequest.Replace("IISEPII", SecurityElement.Escape(SEP));

                string xmlString = ExecuteSOAPRequest3("http://schemas.cisco.com/ast/soap/action/#RisPort#SelectCmDevice", SoapRequest, AXLServiceType.RisPort);


                string Name = GetStringInBetween("<Name xsi:type=\"xsd:string\">", "</Name>", xmlString, false, false)[0];
                string IpAddress = GetStringInBetween("<IpAddress xsi:type=\"xsd:string\">", "</IpAddress>", xmlString, false, false)[0];
                string Httpd = GetStringInBetween("<Httpd xsi:type=\"ns1:CmDevHttpd\">", "</Httpd>", xmlString, false, false)[0];
                string Status = GetStringInBetween("<Status xsi:type=\"ns1:CmDevRegStat\">", "</Status>", xmlString, false, false)[0];

                try
                {
                    SoapRequestSR.Close();
                    SoapRequestStream.Close();
                }
                catch
                {
                }

                result = Name + "," + IpAddress + "," + Httpd + "," + Status;
            }
            catch
            {
                result = "Error,Error,Error,Error";

            }



            // Single quotes are removed from the joined string.
            return result.Replace("'", "");
        }

        /// <summary>
        /// Sends msg as the complete request body through ExecuteSOAPRequest2 and returns the raw
        /// reply.
        /// </summary>
        public string GetFullSoapReturned(string msg)
        {
            string SoapRequest = msg;

            string xmlString = ExecuteSOAPRequest2(dbver, SoapRequest, AXLServiceType.RisPort);

            return xmlString;
        }

        /// <summary>
        /// Same request and result as GetFullSoapReturned.
        /// </summary>
        public string GetFullSoapReturned85(string msg)
        {
            string SoapRequest = msg;

            string xmlString = ExecuteSOAPRequest2(dbver, SoapRequest, AXLServiceType.RisPort);

            return xmlString;
        }


        /// <summary>
        /// The msg argument is not used; the embedded GetHuntPilots template is sent unchanged and
        /// the whole reply returned.
        /// </summary>
        public string GetHuntPilots(string msg) {
            var SoapRequestStream = System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream("AXLLibrary.GetHuntPilots.xml");
            var SoapRequestSR = new StreamReader(SoapRequestStream);
            string SoapRequest = SoapRequestSR.ReadToEnd();

            string xmlString = ExecuteSOAPRequest2(dbver, SoapRequest, AXLServiceType.RisPort);

            try
            {
                SoapRequestSR.Close();
                SoapRequestStream.Close();
            }
            catch
            {
            }

            return xmlString;
        }

        /// <summary>
        /// Puts date1 and date2 unchanged into IIDATE1II and IIDATE2II, sends the request to the
        /// CDR on Demand endpoint, and returns the inner markup of the first return element.
        /// </summary>
        public string GetCDRFileList(string date1, string date2)
        {
            var SoapRequestStream = System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream("AXLLibrary.GetCDRFileList.xml");
            var SoapRequestSR = new StreamReader(SoapRequestStream);
            string SoapRequest = SoapRequestSR.ReadToEnd();
            SoapRequest = SoapRequest.Replace("IIDATE1II", date1);
            SoapRequest = SoapRequest.Replace("IIDATE2II", date2);

            string xmlString = ExecuteSOAPRequestCDR(dbver, SoapRequest, AXLServiceType.RisPort);

            string lisr = "";
            try
            {
                 lisr = GetStringInBetween("<return>", "</return>", xmlString, false, false)[0];
            }
            catch
            {
            }

            try
            {
                SoapRequestSR.Close();
                SoapRequestStream.Close();
            }
            catch
            {
            }

            return lisr;

        }

        /// <summary>
        /// Flattens rows of telephonenumber into a comma list: rows 100 and 200 give "100,200,",
        /// trimmed to "100,200". The replacements match the exact adjacent tag text, so rows
        /// holding other elements or whitespace keep their markup.
        /// </summary>
        public string GetAllTelephone()
        {
            string lisr = "";

            var SoapRequestStream = System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream("AXLLibrary.GetAllTelephone.xml");
            var SoapRequestSR = new StreamReader(SoapRequestStream);
            string SoapRequest = SoapRequestSR.ReadToEnd();

            string xmlString = ExecuteSOAPRequest2(dbver, SoapRequest, AXLServiceType.RisPort);

            try
            {
                lisr = GetStringInBetween("<return>", "</return>", xmlString, false, false)[0].Replace("<row><telephonenumber>", "");
                lisr = lisr.Replace("</telephonenumber></row>", ",");
                lisr = lisr.TrimEnd(new char[] { ',' });
            }
            catch
            {
            }
            try
            {
                SoapRequestSR.Close();
                SoapRequestStream.Close();
            }
            catch
            {
            }

            return lisr;

        }

        /// <summary>
        /// Any failure, including a WebException from the request, yields "". A non-empty result is
        /// cut from its first '+' onward, e.g. "\+4412" becomes "+4412".
        /// </summary>
        public string GetPrimaryLineForGroup(string query)
        {
            string PrimaryLine = "";

            try
            {
                var SoapRequestStream = System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream("AXLLibrary.GetPrimaryLineForGroup.xml");
                var SoapRequestSR = new StreamReader(SoapRequestStream);
                string SoapRequest = SoapRequestSR.ReadToEnd();

                SoapRequest = SoapRequest.Replace("||NAME||", SqlValue(query));
 
                string xmlString = ExecuteSOAPRequest2(dbver, SoapRequest, AXLServiceType.RisPort);

                PrimaryLine = GetStringInBetween("<return>", "</return>", xmlString, false, false)[0];
                
                if (string.IsNullOrEmpty(PrimaryLine))
                {
                    PrimaryLine = "";
                }

            }
            catch
            {
                PrimaryLine = "";
            }

            try { if (PrimaryLine.Contains("+")) { PrimaryLine = PrimaryLine.Substring(PrimaryLine.IndexOf('+'), PrimaryLine.Length - PrimaryLine.IndexOf('+')); } }
            catch { /* ignore */ }

            return PrimaryLine;
        }

        /// <summary>
        /// Returns the raw return section of the GetHuntStatus template's reply, or "" on absence
        /// or any failure.
        /// </summary>
        public string GetHuntStatus()
        {
            string HuntStatus = "";

            try
            {
                var SoapRequestStream = System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream("AXLLibrary.GetHuntStatus.xml");
                var SoapRequestSR = new StreamReader(SoapRequestStream);
                string SoapRequest = SoapRequestSR.ReadToEnd();


                string xmlString = ExecuteSOAPRequest2(dbver, SoapRequest, AXLServiceType.RisPort);

                HuntStatus = GetStringInBetween("<return>", "</return>", xmlString, false, false)[0];

                try
                {
                    SoapRequestSR.Close();
                    SoapRequestStream.Close();
                }
                catch
                {
                }

                if (string.IsNullOrEmpty(HuntStatus))
                {
                    HuntStatus = "";
                }

            }
            catch
            {
                HuntStatus = "";
            }


            return HuntStatus;
        }

        /// <summary>
        /// Same as GetHuntStatus with the GetHuntStatusEM template.
        /// </summary>
        public string GetHuntStatusEM()
        {
            string HuntStatus = "";

            try
            {
                var SoapRequestStream = System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream("AXLLibrary.GetHuntStatusEM.xml");
                var SoapRequestSR = new StreamReader(SoapRequestStream);
                string SoapRequest = SoapRequestSR.ReadToEnd();


                string xmlString = ExecuteSOAPRequest2(dbver, SoapRequest, AXLServiceType.RisPort);

                HuntStatus = GetStringInBetween("<return>", "</return>", xmlString, false, false)[0];

                try
                {
                    SoapRequestSR.Close();
                    SoapRequestStream.Close();
                }
                catch
                {
                }

                if (string.IsNullOrEmpty(HuntStatus))
                {
                    HuntStatus = "";
                }

            }
            catch
            {
                HuntStatus = "";
            }


            return HuntStatus;
        }

        /// <summary>
        /// Like GetHuntStatus, but every backslash is removed from the return section, so "\+4412"
        /// becomes "+4412".
        /// </summary>
        public string GetCFWDALL()
        {
            string HuntStatus = "";

            try
            {
                var SoapRequestStream = System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream("AXLLibrary.GetFWDAll.xml");
                var SoapRequestSR = new StreamReader(SoapRequestStream);
                string SoapRequest = SoapRequestSR.ReadToEnd();


                string xmlString = ExecuteSOAPRequest2(dbver, SoapRequest, AXLServiceType.RisPort);

                HuntStatus = GetStringInBetween("<return>", "</return>", xmlString, false, false)[0];
                HuntStatus = HuntStatus.Replace("\\", "");

                try
                {
                    SoapRequestSR.Close();
                    SoapRequestStream.Close();
                }
                catch
                {
                }

                if (string.IsNullOrEmpty(HuntStatus))
                {
                    HuntStatus = "";
                }

            }
            catch
            {
                HuntStatus = "";
            }


            return HuntStatus;
        }

        /// <summary>
        /// Parameterless variant of GetPrimaryLineForGroup with its own template, the same '+'
        /// trimming and the same empty result on failure.
        /// </summary>
        public string GetPrimaryLineForGroupOdd()
        {
            string PrimaryLine = "";

            try
            {
                var SoapRequestStream = System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream("AXLLibrary.GetPrimaryLineFromGroupOdd.xml");
                var SoapRequestSR = new StreamReader(SoapRequestStream);
                string SoapRequest = SoapRequestSR.ReadToEnd();


                string xmlString = ExecuteSOAPRequest2(dbver, SoapRequest, AXLServiceType.RisPort);

                PrimaryLine = GetStringInBetween("<return>", "</return>", xmlString, false, false)[0];

                try
                {
                    SoapRequestSR.Close();
                    SoapRequestStream.Close();
                }
                catch
                {
                }

                if (string.IsNullOrEmpty(PrimaryLine))
                {
                    PrimaryLine = "";
                }

            }
            catch
            {
                PrimaryLine = "";
            }

            try { if (PrimaryLine.Contains("+")) { PrimaryLine = PrimaryLine.Substring(PrimaryLine.IndexOf('+'), PrimaryLine.Length - PrimaryLine.IndexOf('+')); } }
            catch { /* ignore */ }

            return PrimaryLine;
        }

        /// <summary>
        /// Returns the raw return section of the LDAPAuth template's reply, or "" when absent.
        /// </summary>
        public string GetLDAPAuth()
        {
            var SoapRequestStream = System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream("AXLLibrary.LDAPAuth.xml");
            var SoapRequestSR = new StreamReader(SoapRequestStream);
            string SoapRequest = SoapRequestSR.ReadToEnd();

            string xmlString = ExecuteSOAPRequest2(dbver, SoapRequest, AXLServiceType.RisPort);

            string lisr = "";
            try
            {
                lisr = GetStringInBetween("<return>", "</return>", xmlString, false, false)[0];
            }
            catch
            {
            }

            try
            {
                SoapRequestSR.Close();
                SoapRequestStream.Close();
            }
            catch
            {
            }

            return lisr;
        }

        /// <summary>
        /// Same as GetLDAPAuth with the LDAPConfig template.
        /// </summary>
        public string GetLDAPConfig()
        {
            var SoapRequestStream = System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream("AXLLibrary.LDAPConfig.xml");
            var SoapRequestSR = new StreamReader(SoapRequestStream);
            string SoapRequest = SoapRequestSR.ReadToEnd();

            string xmlString = ExecuteSOAPRequest2(dbver, SoapRequest, AXLServiceType.RisPort);

            string lisr = "";
            try
            {
                lisr = GetStringInBetween("<return>", "</return>", xmlString, false, false)[0];
            }
            catch
            {
            }

            try
            {
                SoapRequestSR.Close();
                SoapRequestStream.Close();
            }
            catch
            {
            }

            return lisr;
        }

        /// <summary>
        /// Same as GetLDAPAuth with the LDAPHost template.
        /// </summary>
        public string GetLDAPHost()
        {
            var SoapRequestStream = System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream("AXLLibrary.LDAPHost.xml");
            var SoapRequestSR = new StreamReader(SoapRequestStream);
            string SoapRequest = SoapRequestSR.ReadToEnd();

            string xmlString = ExecuteSOAPRequest2(dbver, SoapRequest, AXLServiceType.RisPort);

            string lisr = "";
            try
            {
                lisr = GetStringInBetween("<return>", "</return>", xmlString, false, false)[0];
            }
            catch
            {
            }

            try
            {
                SoapRequestSR.Close();
                SoapRequestStream.Close();
            }
            catch
            {
            }

            return lisr;
        }

        /// <summary>
        /// Sends caller-built Perfmon XML with the full PerfmonCollectCounterData action and
        /// returns the raw reply. It uses the AXLSession4 cookies unless the body contains
        /// q1:PerfmonOpenSession.
        /// </summary>
        public string GetFullPerfPort(string cmd)
        {
            string SoapRequest = cmd;

            string xmlString = ExecuteSOAPRequest4("http://schemas.cisco.com/ast/soap/action/#PerfmonPort#PerfmonCollectCounterData", SoapRequest, AXLServiceType.RisPort);

            return xmlString;
        }

        /// <summary>
        /// Opens a Perfmon session and returns its handle, which is the sess argument for the
        /// counter-adding, collecting and closing methods. Any failure returns "".
        /// </summary>
        public string GetPerfSession()
        {
            string PrimaryLine = "";

            try
            {
                var SoapRequestStream = System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream("AXLLibrary.PerfOpenSession.xml");
                var SoapRequestSR = new StreamReader(SoapRequestStream);
                string SoapRequest = SoapRequestSR.ReadToEnd();


                string xmlString = ExecuteSOAPRequest4(dbver, SoapRequest, AXLServiceType.RisPort);

                // The handle is the text after the closing quote and '>' of the SessionHandle type
                // attribute, so the reply must spell that attribute with the ns1 prefix.
                PrimaryLine = GetStringInBetween("\"ns1:SessionHandleType\">", "</SessionHandle>", xmlString, false, false)[0];

                try
                {
                    SoapRequestSR.Close();
                    SoapRequestStream.Close();
                }
                catch
                {
                }

                if (string.IsNullOrEmpty(PrimaryLine))
                {
                    PrimaryLine = "";
                }

            }
            catch
            {
                PrimaryLine = "";
            }


            return PrimaryLine;
        }

        /// <summary>
        /// Puts sess unchanged into ||SESSION|| and sends the close request; every error, including
        /// a failed request, is swallowed.
        /// </summary>
        public void ClosePerfSession(string sess)
        {
            try
            {
                var SoapRequestStream = System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream("AXLLibrary.PerfCloseSession.xml");
                var SoapRequestSR = new StreamReader(SoapRequestStream);
                string SoapRequest = SoapRequestSR.ReadToEnd();

                SoapRequest = SoapRequest.Replace("||SESSION||", sess);


                string xmlString = ExecuteSOAPRequest4(dbver, SoapRequest, AXLServiceType.RisPort);

            }
            catch
            {
            }
        }

        /// <summary>
        /// Puts sess and ctr unchanged into ||SESSION|| and ||COUNTER||, so ctr must already be
        /// valid text for its place in the XML. Failures are swallowed, so a counter that was not
        /// added goes unnoticed.
        /// </summary>
        public void AddPerfSessionCounter(string sess, string ctr)
        {
            try
            {
                var SoapRequestStream = System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream("AXLLibrary.PerfAddCounter.xml");
                var SoapRequestSR = new StreamReader(SoapRequestStream);
                string SoapRequest = SoapRequestSR.ReadToEnd();

                SoapRequest = SoapRequest.Replace("||SESSION||", sess);
                SoapRequest = SoapRequest.Replace("||COUNTER||", ctr);


                string xmlString = ExecuteSOAPRequest4(dbver, SoapRequest, AXLServiceType.RisPort);


            }
            catch
            {
            }
        }

        /// <summary>
        /// Fills ||SESSION|| and ||SERVER|| as given and ||NUMBER|| XML-escaped, then sends one
        /// request; failures are swallowed.
        /// </summary>
        public void AddPerfHuntListCounters(string server, string sess, string number)
        {
            try
            {
                var SoapRequestStream = System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream("AXLLibrary.PerfAddHuntListCounters.xml");
                var SoapRequestSR = new StreamReader(SoapRequestStream);
                string SoapRequest = SoapRequestSR.ReadToEnd();

                SoapRequest = SoapRequest.Replace("||SESSION||", sess);
                SoapRequest = SoapRequest.Replace("||NUMBER||", SecurityElement.Escape(number));
                SoapRequest = SoapRequest.Replace("||SERVER||", server);


                string xmlString = ExecuteSOAPRequest4(dbver, SoapRequest, AXLServiceType.RisPort);


            }
            catch
            {
            }
        }

        /// <summary>
        /// Returns the first name element of the reply without single quotes, or "" when absent.
        /// </summary>
        public string GetHuntName(string number)
        {
            string name = "";

            var SoapRequestStream = System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream("AXLLibrary.GetHuntName.xml");
            var SoapRequestSR = new StreamReader(SoapRequestStream);
            string SoapRequest = SoapRequestSR.ReadToEnd();

            SoapRequest = SoapRequest.Replace("||NUMBER||", SqlValue(number));

            string xmlString = ExecuteSOAPRequest2(dbver, SoapRequest, AXLServiceType.RisPort);

            name = GetStringInBetween("<name>", "</name>", xmlString, false, false)[0];

            try
            {
                SoapRequestSR.Close();
                SoapRequestStream.Close();
            }
            catch
            {
            }


            return name.Replace("'", "");
        }

        /// <summary>
        /// Same as AddPerfHuntListCounters with the PerfAddHuntPilotCounters template.
        /// </summary>
        public void AddPerfHuntPilotCounters(string server, string sess, string number)
        {
            try
            {
                var SoapRequestStream = System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream("AXLLibrary.PerfAddHuntPilotCounters.xml");
                var SoapRequestSR = new StreamReader(SoapRequestStream);
                string SoapRequest = SoapRequestSR.ReadToEnd();

                SoapRequest = SoapRequest.Replace("||SESSION||", sess);
                SoapRequest = SoapRequest.Replace("||NUMBER||", SecurityElement.Escape(number));
                SoapRequest = SoapRequest.Replace("||SERVER||", server);


                string xmlString = ExecuteSOAPRequest4(dbver, SoapRequest, AXLServiceType.RisPort);


            }
            catch
            {
            }
        }

        /// <summary>
        /// Collects the session's counter values and returns them as "name,value" strings;
        /// GetListFromXML never throws, so any failure here comes from the request and leaves the
        /// list empty.
        /// </summary>
        public List<string> GetPerfCounterData(string sess)
        {
            List<string> list = new List<string>();

            try
            {
                var SoapRequestStream = System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream("AXLLibrary.PerfCollect.xml");
                var SoapRequestSR = new StreamReader(SoapRequestStream);
                string SoapRequest = SoapRequestSR.ReadToEnd();

                SoapRequest = SoapRequest.Replace("||SESSION||", sess);


                string xmlString = ExecuteSOAPRequest4(dbver, SoapRequest, AXLServiceType.RisPort);


                list = GetListFromXML(xmlString);


                try
                {
                    SoapRequestSR.Close();
                    SoapRequestStream.Close();
                }
                catch
                {
                }

            }
            catch
            {
            }


            return list;
        }


        /// <summary>
        /// Rebuilds the counter array from the reply as a standalone document. The text from the
        /// first "&lt;item" through "&lt;/ArrayOfCounterInfo&gt;" gets an XML declaration and an
        /// opening ArrayOfCounterInfo tag in front. The type attributes, namespace declarations and
        /// xsi:/ns2: prefixes are then stripped so it parses with no declarations. Each child of
        /// the root yields "Name,Value": a counter named X with value 7 gives "X,7".
        /// </summary>
        public List<string> GetListFromXML(string myxml)
        {
            List<string> list = new List<string>();
            try
            {
                
                XmlDocument soapResponse = new XmlDocument();

                XmlNamespaceManager nsmgr = new XmlNamespaceManager(soapResponse.NameTable);
                nsmgr.AddNamespace("soapenv", "http://schemas.xmlsoap.org/soap/envelope/");
                nsmgr.AddNamespace("xsd", "http://www.w3.org/2001/XMLSchema");
                nsmgr.AddNamespace("xsi", "http://www.w3.org/2001/XMLSchema-instance");
                nsmgr.AddNamespace("soapenc", "http://schemas.xmlsoap.org/soap/encoding/");
                nsmgr.AddNamespace("ns1", "http://www.w3.org/2001/XMLSchema-instance");
                nsmgr.AddNamespace("ns2", "http://schemas.cisco.com/ast/soap/");

                String tmpxml = myxml;

                // Both markers are kept: includeBegin retains "<item" and includeEnd retains the
                // closing root tag, so the fragment is properly closed once the opening tag is
                // prepended.
                tmpxml = GetStringInBetween("<item", "</ArrayOfCounterInfo>", tmpxml, true,true)[0];
                tmpxml = "<?xml version=\"1.0\" encoding=\"UTF-8\"?><ArrayOfCounterInfo>" + tmpxml;

                // The removals run from specific to general: full type attributes go first, then
                // any remaining xsi: and ns2: prefixes, so an attribute without its own rule loses
                // only its prefix.
                tmpxml = tmpxml.Replace("xsi:type=\"soapenc:Array\"", "");
                tmpxml = tmpxml.Replace("xmlns:ns2=\"http://schemas.cisco.com/ast/soap/\" xmlns:soapenc=\"http://schemas.xmlsoap.org/soap/encoding/\"", "");
                tmpxml = tmpxml.Replace(" xsi:type=\"ns2:CounterNameType\"", "");
                tmpxml = tmpxml.Replace(" xsi:type=\"xsd:unsignedInt\"", "");
                tmpxml = tmpxml.Replace(" xsi:type=\"ns2:CounterInfoType\"", "");
                tmpxml = tmpxml.Replace(" xsi:type=\"xsd:long\"", "");
                tmpxml = tmpxml.Replace("xsi:", "");
                tmpxml = tmpxml.Replace("ns2:", "");
                // Matches both <item> and </item> and renames the elements Item; an opening tag
                // still carrying attributes at this point is not renamed, LoadXml then throws, and
                // the outer catch returns an empty list.
                tmpxml = tmpxml.Replace("item>", "Item>");

                soapResponse.LoadXml(tmpxml);

                // Selects the single root element; its children are the counter entries.
                XmlNodeList NodeList = soapResponse.SelectNodes("/ArrayOfCounterInfo");
                foreach (XmlNode item in NodeList)
                {
                    try
                    {
                        // A child missing Name or Value throws inside its own try and is skipped,
                        // so the other counters are still listed.
                        foreach (XmlNode listr in item.ChildNodes)
                        {
                            try
                            {
                                list.Add(listr["Name"].InnerText + "," + listr["Value"].InnerText);
                            }
                            catch
                            {

                            }

                        }
                    }
                    catch
                    {

                    }

                    }


            }
            catch
            {

            }

            return list;
        }

        /// <summary>
        /// Returns the first dnorpattern element for the device, or "" on absence or any failure;
        /// unlike the group variants, it does not cut the value at '+'.
        /// </summary>
        public string GetPrimaryLineForSEP(string sep)
        {
            string PrimaryLine = "";

            try
            {
                var SoapRequestStream = System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream("AXLLibrary.GetPrimaryLineFromSEP.xml");
                var SoapRequestSR = new StreamReader(SoapRequestStream);
                string SoapRequest = SoapRequestSR.ReadToEnd();

                SoapRequest = SoapRequest.Replace("||SEP||", SqlValue(sep));


                string xmlString = ExecuteSOAPRequest2(dbver, SoapRequest, AXLServiceType.RisPort);

                PrimaryLine = GetStringInBetween("<dnorpattern>", "</dnorpattern>", xmlString, false, false)[0];

                try
                {
                    SoapRequestSR.Close();
                    SoapRequestStream.Close();
                }
                catch
                {
                }

                if (string.IsNullOrEmpty(PrimaryLine))
                {
                    PrimaryLine = "";
                }

            }
            catch
            {
                PrimaryLine = "";
            }


            return PrimaryLine;
        }

        /// <summary>
        /// Passes the name through SqlValue into IINAMEII and returns the first description element
        /// with quotes kept, or "" when absent.
        /// </summary>
        public string GetDeviceDesc(string ext)
        {
            string Desc = "";

            var SoapRequestStream = System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream("AXLLibrary.GetDeviceDesc.xml");
            var SoapRequestSR = new StreamReader(SoapRequestStream);
            string SoapRequest = SoapRequestSR.ReadToEnd();

            SoapRequest = SoapRequest.Replace("IINAMEII", SqlValue(ext));

            string xmlString = ExecuteSOAPRequest2(dbver, SoapRequest, AXLServiceType.RisPort);

            Desc = GetStringInBetween("<description>", "</description>", xmlString, false, false)[0];

            try
            {
                SoapRequestSR.Close();
                SoapRequestStream.Close();
            }
            catch
            {
            }


            return Desc;
        }

    }
}
