/*
 * Shared static helpers for a Windows service, plus its entry point and installer. They cover
 * event-log reporting, UTF-8 Base64 conversion, SMTP sending, SQL Server commands and lookups,
 * reading files, embedded resources and web pages, and normalizing phone numbers. The static
 * PServerIP, PServerUser and PServerPassword fields are shared state that IsTAPI and getEndDate
 * read to build their connection strings, so they must be assigned before either is called. Most
 * helpers catch their own exceptions, pass a message to report_error, and return a fallback value
 * such as "" or false instead of throwing. getEndDate chains a SQL read into base64Decode and a
 * DateTime conversion, and GetLatestVersion chains GetPageContent into ParsePage.
 */
using Microsoft.Exchange.WebServices.Data;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.ServiceProcess;
using System.Data.SqlClient;
using System.DirectoryServices;
using System.Timers;
namespace ExchangeConnector
{
    internal class MPF
    {
        /// <summary>
        /// Counts every message that gets past the filters in report_info and report_error, so
        /// informational messages raise it too.
        /// </summary>
        public static int NumberofErrors = 0;
        /// <summary>
        /// Connection settings are read by IsTAPI and getEndDate but never assigned in this class,
        /// so they stay null until some caller sets them.
        /// </summary>
        public static string PServerIP;
        public static string PServerType;
        public static string PServerUser;
        public static string PServerPassword;
        public static string SQLPickerSelection = "";
        public static bool PFirstRun;
        public static bool TAPI = false;
        public static string IpPhoneField = "ipphone";
        public static bool ShowSubject = false;
        public static bool ShowMessage = false;
        /// <summary>
        /// Messages containing "GetStream" are dropped entirely. Any other message is counted,
        /// written to the console, and logged as Information in the Application log, and its event
        /// source is created the first time it is needed.
        /// </summary>
        public static void report_info(string msg)
        {
            if (!msg.Contains("GetStream"))
            {
                NumberofErrors++;
                Console.WriteLine(msg);
                string sSource = "BOC Exchange Service";
                string sLog = "Application";
                string sEvent = msg;
                if (!EventLog.SourceExists(sSource)) { EventLog.CreateEventSource(sSource, sLog); }
                EventLog.WriteEntry(sSource, sEvent, EventLogEntryType.Information, 8675);
            }
        }

        /// <summary>
        /// Works like report_info, except it also drops messages containing "no mailbox" and logs
        /// under a different source with Warning severity. Both methods use the same event ID.
        /// </summary>
        public static void report_error(string msg)
        {
            if ((!msg.Contains("GetStream")) && (!msg.Contains("no mailbox")))
            {
                NumberofErrors++;
                Console.WriteLine(msg);
                string sSource = "Northwind Systems Exchange Connector";
                string sLog = "Application";
                string sEvent = msg;
                if (!EventLog.SourceExists(sSource)) { EventLog.CreateEventSource(sSource, sLog); }
                EventLog.WriteEntry(sSource, sEvent, EventLogEntryType.Warning, 8675);
            }
        }
        /// <summary>
        /// Converts the text to UTF-8 bytes and then to Base64, so "abc" becomes "YWJj". A null
        /// input throws inside the try block, so the caller gets back an empty string.
        /// </summary>
        public static string base64Encode(string sData)
        {
            try
            {
                byte[] encData_byte = new byte[sData.Length];
                return System.Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(sData));
            }
            catch (Exception ex)
            {
                StackTrace st = new StackTrace(ex, true);
                // The method name, line and column come from the first frame of the exception's
                // stack trace. Line and column are 0 when no debug symbols are available.
                report_error("base64Encode:An Error was trapped in Northwind Systems Operator Console.\r\n" + st.GetFrame(0).GetMethod().Name + "\r\n" + ex.Message.ToString() + "Line: " + st.GetFrame(0).GetFileLineNumber() + "Column: " + st.GetFrame(0).GetFileColumnNumber());
                return "";
            }
        }
        /// <summary>
        /// Reverses base64Encode: "YWJj" becomes "abc". The decoder first counts the characters so
        /// the array is sized exactly. Input that is not valid Base64 raises FormatException, which
        /// is reported, and the method returns "".
        /// </summary>
        public static string base64Decode(string sData)
        {
            try
            {
                System.Text.UTF8Encoding encoder = new System.Text.UTF8Encoding();
                System.Text.Decoder utf8Decode = encoder.GetDecoder();
                byte[] todecode_byte = System.Convert.FromBase64String(sData);
                int charCount = utf8Decode.GetCharCount(todecode_byte, 0, todecode_byte.Length);
                char[] decoded_char = new char[charCount];
                utf8Decode.GetChars(todecode_byte, 0, todecode_byte.Length, decoded_char, 0);
                string result = new String(decoded_char);
                return result;
            }
            catch (Exception ex)
            {
                StackTrace st = new StackTrace(ex, true);
                report_error("base64Decode:An Error was trapped in Northwind Systems Operator Console.\r\n" + st.GetFrame(0).GetMethod().Name + "\r\n" + ex.Message.ToString() + "Line: " + st.GetFrame(0).GetFileLineNumber() + "Column: " + st.GetFrame(0).GetFileColumnNumber());
                return "";
            }
        }
        /// <summary>
        /// Builds a message with one To entry. Credentials are attached only when user is
        /// non-empty, so an empty user sends without explicit credentials. A bad address or an
        /// unreachable server is reported, not thrown.
        /// </summary>
        public static void SendSMTPMessage(String cto, String cfrom, String csubj, String cmess, string cserver, string user, string password)
        {
            try
            {
                System.Net.Mail.MailMessage msg = new System.Net.Mail.MailMessage();
                msg.To.Add(cto);
                msg.Subject = csubj;
                msg.From = new System.Net.Mail.MailAddress(cfrom);
                msg.Body = cmess;
                System.Net.Mail.SmtpClient smtp = new System.Net.Mail.SmtpClient(cserver);
                if (!String.IsNullOrEmpty(user))
                    smtp.Credentials = new System.Net.NetworkCredential(user, password);
                smtp.Send(msg);
            }
            catch (Exception ex)
            {
                StackTrace st = new StackTrace(ex, true);
                report_error("SentSMTP:An Error was trapped in Northwind Systems Operator Console.\r\n" + st.GetFrame(0).GetMethod().Name + "\r\n" + ex.Message.ToString() + "Line: " + st.GetFrame(0).GetFileLineNumber() + "Column: " + st.GetFrame(0).GetFileColumnNumber());
            }
        }
        /// <summary>
        /// The connection string is assembled by concatenating the arguments, with dbfile used as
        /// the database name. The whole script runs as one command and its result is ignored. The
        /// script text is added to the error report so the failing statement can be seen.
        /// </summary>
        public static void RunSQLScript(string server, string username, string password, string dbfile, string script)
        {
            SqlConnection Conn_SQL = new SqlConnection("DATABASE=" + dbfile + ";SERVER=" + server + ";user id=" + username + ";password=" + password);
            SqlCommand cmd = new SqlCommand();
            SqlDataAdapter da = new SqlDataAdapter();
            try
            {
                Conn_SQL.Open();
                cmd.Connection = Conn_SQL;
                cmd.CommandText = script;
                cmd.ExecuteNonQuery();
                Conn_SQL.Close();
            }
            catch (Exception ex)
            {
                StackTrace st = new StackTrace(ex, true);
                report_error("RunSQLScript:An Error was trapped in Northwind Systems Operator Console.\r\n" + st.GetFrame(0).GetMethod().Name + "\r\n" + ex.Message.ToString() + "Line: " + st.GetFrame(0).GetFileLineNumber() + "Column: " + st.GetFrame(0).GetFileColumnNumber() + "\r\n" + script);
            }
            finally
            {
                // Dispose also closes the connection, so the connection is released even when Open
                // or ExecuteNonQuery throws.
                Conn_SQL.Dispose();
            }
        }
        /// <summary>
        /// Reads an embedded manifest resource as text, looked up by its full resource name. There
        /// is no catch here, so an unknown name surfaces as an exception in the caller, because the
        /// stream is null.
        /// </summary>
        public static string GetResource(String resourceName)
        {
            StreamReader oStreamReader = new StreamReader(Assembly.GetExecutingAssembly().GetManifestResourceStream(resourceName));
            string sContents = oStreamReader.ReadToEnd();
            oStreamReader.Close();
            return sContents;
        }
        /// <summary>
        /// Any failure (missing file, access denied, null path) returns "", so an empty file and an
        /// unreadable file look the same to the caller.
        /// </summary>
        public static string GetFileContents(string FullPath)
        {
            string strContents = null;
            try
            {
                StreamReader objReader = new StreamReader(FullPath);
                strContents = objReader.ReadToEnd();
                objReader.Close();
                return strContents;
            }
            catch
            {
                return "";
            }
        }
        /// <summary>
        /// StreamWriter creates the file or overwrites it. The method returns true only after both
        /// the write and the close have succeeded.
        /// </summary>
        public static bool SaveTextToFile(string strData, string FullPath)
        {
            bool bAns = false;
            try
            {
                StreamWriter objReader = new StreamWriter(FullPath);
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

        /// <summary>
        /// Returns true when tapilocations_table holds at least one row. The database name is
        /// fixed, while the server and login come from the shared P-fields. A connection failure or
        /// a missing table yields false after being reported.
        /// </summary>
        public static bool IsTAPI()
        {
            bool bAns = false;
            SqlConnection Conn_SQL = new SqlConnection("DATABASE=RALTAVIO;MAX POOL SIZE=10000;SERVER=" + MPF.PServerIP + ";user id=" + MPF.PServerUser + ";password=" + MPF.PServerPassword);

            try
            {
                Conn_SQL.Open();
                SqlCommand cmd = new SqlCommand();
                cmd.Connection = Conn_SQL;
                cmd.CommandText = "select top 1 * from tapilocations_table";
                SqlDataReader dr = null;
                dr = cmd.ExecuteReader();

                if (dr.HasRows)
                {
                    if (dr.Read())
                    {
                        bAns = true;
                    }
                }
                Conn_SQL.Close();
                Conn_SQL.Dispose();
                return bAns;
            }
            catch (Exception ex1)
            {
                Conn_SQL.Close();
                Conn_SQL.Dispose();
                StackTrace st = new StackTrace(ex1, true);
                string mss = "IsTAPI: An Error was trapped in Northwind Systems Operator Console.\r\n";
                mss += ex1.Source.ToString() + "\r\n";
                mss += st.GetFrame(0).GetMethod().Name + "\r\n";
                mss += ex1.Message.ToString() + "\r\n";
                mss += "Line: " + st.GetFrame(0).GetFileLineNumber();
                mss += "Column: " + st.GetFrame(0).GetFileColumnNumber();

                report_error(mss);
                return false;
            }
        }

        /// <summary>
        /// The first row's cenddate column holds Base64 text. It is decoded to a date string and
        /// then parsed.
        /// </summary>
        public static DateTime getEndDate()
        {
            SqlConnection Conn_SQL = new SqlConnection("DATABASE=RALTAVIO;MAX POOL SIZE=100000;SERVER=" + MPF.PServerIP + ";user id=" + MPF.PServerUser + ";password=" + MPF.PServerPassword);
            string sdate = "";
            try
            {
                Conn_SQL.Open();
                SqlCommand cmd = new SqlCommand();
                cmd.Connection = Conn_SQL;

                cmd.CommandText = "select cenddate from deploymentinfo_table";
                SqlDataReader dr = null;
                dr = cmd.ExecuteReader();

                // With no row, sdate stays "".
                if (dr.Read())
                {
                    sdate = dr.GetString(0).ToString();
                }
                Conn_SQL.Close();
                Conn_SQL.Dispose();
            }
            catch (Exception ex)
            {
                Conn_SQL.Close();
                Conn_SQL.Dispose();
                StackTrace st = new StackTrace(ex, true);
                report_error("GetEndDate: An Error was trapped in BOC Medical TAP.\r\n" + st.GetFrame(0).GetMethod().Name + "\r\n" + ex.Message.ToString() + "Line: " + st.GetFrame(0).GetFileLineNumber() + "Column: " + st.GetFrame(0).GetFileColumnNumber());
            }
            finally
            {
                Conn_SQL.Dispose();
            }
            // If the query found nothing or failed, sdate is "", base64Decode returns "", and
            // Convert.ToDateTime throws FormatException to the caller. Otherwise the decoded text
            // is parsed using the current culture.
            return System.Convert.ToDateTime(base64Decode(sdate));
        }

        /// <summary>
        /// GetPageContent returns "" when the download fails, and ParsePage turns "" into "", so a
        /// failed fetch normally produces an empty string.
        /// </summary>
        public static string GetLatestVersion(string wpage)
        {
            try
            {
                return ParsePage(GetPageContent(wpage));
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
                string strContents = null;
                StreamReader objReader = new StreamReader(System.Net.WebRequest.Create(url).GetResponse().GetResponseStream());
                strContents = objReader.ReadToEnd();
                objReader.Close();
                return strContents;
            }
            catch
            {
                return "";
            }
        }
        /// <summary>
        /// Keeps the text between the first "Result:" and the next "&lt;/span&gt;", then removes
        /// the label. For "x&lt;span&gt;Result:2.1&lt;/span&gt;", the first Substring leaves
        /// "Result:2.1&lt;/span&gt;", "&lt;/span&gt;" is found at index 10, the slice is
        /// "Result:2.1", and the result is "2.1". If either marker is missing, IndexOf returns -1,
        /// Substring throws, and the method returns "".
        /// </summary>
        public static string ParsePage(string page)
        {
            try
            {
                int fpos;
                fpos = 0;
                fpos = page.IndexOf("Result:");
                page = page.Substring(fpos);
                fpos = page.IndexOf("</span>");
                page = page.Substring(0, fpos);
                page = page.Replace("Result:", "");
                return page;
            }
            catch
            {
                return "";
            }
        }
        /// <summary>
        /// Order matters here: "+1" is removed before any other "+", so "+1 (555) 123-4567" becomes
        /// "5551234567", while "+44 20" becomes "4420". "+1" is removed wherever it appears, not
        /// only at the start. A null phone throws.
        /// </summary>
        public static string fixphone(string phone)
        {
            return phone.Replace(" ", "").Replace("-", "").Replace(".", "").Replace(")", "").Replace("(", "").Replace("+1", "").Replace("+", "");
        }
    }

    static class Program
    {
        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        static void Main()
        {
            // ServiceBase.Run blocks until the service stops, and it works only when the process
            // is started by the Service Control Manager.
            ServiceBase[] ServicesToRun;
            ServicesToRun = new ServiceBase[] { new RALTAVIOExchange() };
            ServiceBase.Run(ServicesToRun);
        }
    }
    public partial class ProjectInstaller : System.Configuration.Install.Installer
    {
        private System.ComponentModel.IContainer components = null;
        /// <summary>
        /// The process installer runs the service under LocalSystem, which is why Username and
        /// Password are left null.
        /// </summary>
        private System.ServiceProcess.ServiceProcessInstaller BOCExchangeInstaller1;
        private System.ServiceProcess.ServiceInstaller serviceInstaller1;

        /// <summary>
        /// The components container is disposed only on an explicit Dispose (disposing true), while
        /// the base installer is always disposed.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// ServiceName is the key the Service Control Manager uses, and StartType Automatic starts
        /// the service at boot. Both installers must be in Installers for installation to register
        /// the process account and the service together.
        /// </summary>
        private void InitializeComponent()
        {
            this.BOCExchangeInstaller1 = new System.ServiceProcess.ServiceProcessInstaller();
            this.serviceInstaller1 = new System.ServiceProcess.ServiceInstaller();
            // 
            // BOCExchangeInstaller1
            // 
            this.BOCExchangeInstaller1.Account = System.ServiceProcess.ServiceAccount.LocalSystem;
            this.BOCExchangeInstaller1.Password = null;
            this.BOCExchangeInstaller1.Username = null;
            // 
            // serviceInstaller1
            // 
            this.serviceInstaller1.Description = "BOC Exchange Connector";
            this.serviceInstaller1.DisplayName = "BOC Exchange Connector";
            this.serviceInstaller1.ServiceName = "BOCExchange";
            this.serviceInstaller1.StartType = System.ServiceProcess.ServiceStartMode.Automatic;
            // 
            // ProjectInstaller
            // 
            this.Installers.AddRange(new System.Configuration.Install.Installer[] {
            this.BOCExchangeInstaller1,
            this.serviceInstaller1});

        }
    }
}
