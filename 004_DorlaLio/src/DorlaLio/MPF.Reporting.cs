/*
 * Static helpers for a service that tracks calls. They write messages to the console and the
 * Windows Application event log, and run SQL against a SQL Server database (mostly RALTAVIO) to
 * archive and clear call, device and park rows for one server. They also read and write registry
 * settings through MyRegKey, send SMTP mail, fetch a web page to pull out a version string,
 * identify the machine through WMI, and look up extension names and locations. Most methods catch
 * their own exceptions and return a fallback value ("", 0, "No Name", "No Location") instead of
 * throwing, usually after sending a message built from the exception's deepest stack frame to
 * report_error. The PServer fields must be set before NumberOfServers, the two-argument
 * RunSQLScript, RunSQLScriptLong or the deprecated lookups run, because those build their
 * connection strings from them. The other database methods take the server and credentials as
 * arguments.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Mail;
using System.Data;
using System.Data.SqlClient;
using System.Diagnostics;
using Microsoft.Win32;
using agsXMPP; 
using System.Management;
using System.Reflection;
using System.Text;
using System.DirectoryServices;
using PhoneNumbers;
using System.Linq;

namespace DorlaLio
{
    partial class MPF
    {
        /// <summary>
        /// Connection settings for the main database. NumberOfServers, the two-argument
        /// RunSQLScript, RunSQLScriptLong and both deprecated lookups read these, so they must be
        /// assigned before any of those is called.
        /// </summary>
        public static string PServerIP;
        public static string PServerType;
        public static string PServerUser;
        public static string PServerPassword;
        public static bool PFirstRun;
        public static string PParkTimeout;
        public static string PVMPrepend;

        /// <summary>
        /// In-memory lookup tables, each starting as a single row or element of null cells. GetName
        /// reads namesArray as extension in column 0 and name in column 1, and scans Length / 2
        /// rows because each row holds two cells.
        /// </summary>
        public static string[,] namesArray = new string[1, 2];
        public static string[,] devicesArray = new string[1, 5];
        public static string[,] vmArray = new string[1, 2];
        /// <summary>
        /// GetLocation reads locArray as location name in column 0, with the inclusive start and
        /// end extension numbers in columns 1 and 2.
        /// </summary>
        public static string[,] locArray = new string[1, 5];
        public static string[,] slArray = new string[1, 3];
        public static string[,] cidArray = new string[1, 2];
        public static string[] treatasHuntArray = new string[1];
        public static string[] treatasArray = new string[1];


        /// <summary>
        /// Created once when the class is first initialized and shared by every caller, because the
        /// field is static.
        /// </summary>
        public static agsXMPP.XmppClientConnection xmppCon = new agsXMPP.XmppClientConnection();
        public static BridgeCrm.BridgeCRMClass myCrm = new BridgeCrm.BridgeCRMClass();

        /// <summary>
        /// Writes a message to the console and to the Application event log under its own source.
        /// Messages containing "GetStream" are dropped entirely. Every message that gets through
        /// also increments NumberofErrors, even though it is only informational.
        /// </summary>
        public static void report_info(string msg)
        {
            if (!msg.Contains("GetStream"))
            {
                NumberofErrors = NumberofErrors + 1;
                Console.WriteLine(msg);
                string sSource;
                string sLog;
                string sEvent;
                sSource = "BOC TAPI Service";
                sLog = "Application";
                sEvent = msg;
                // Registering a new event source needs administrative rights, and nothing here
                // catches a failure, so an exception from the event log calls reaches the caller.
                if (!EventLog.SourceExists(sSource))
                {
                    EventLog.CreateEventSource(sSource, sLog);
                }
                // Written with the fixed event ID 8675, which the other report methods use too, so
                // their entries are told apart only by source and entry type.
                EventLog.WriteEntry(sSource, sEvent, EventLogEntryType.Information,8675);
            }
        }
        /// <summary>
        /// Same path as report_info but under a separate event source, so call events can be
        /// filtered apart from service messages in the event viewer; the "GetStream" filter and the
        /// counter increment still apply.
        /// </summary>
        public static void report_call(string msg)
        {
            if (!msg.Contains("GetStream"))
            {
                NumberofErrors = NumberofErrors + 1;
                Console.WriteLine(msg);
                string sSource;
                string sLog;
                string sEvent;
                sSource = "BOC TAPI Call Event";
                sLog = "Application";
                sEvent = msg;
                if (!EventLog.SourceExists(sSource))
                {
                    EventLog.CreateEventSource(sSource, sLog);
                }
                EventLog.WriteEntry(sSource, sEvent, EventLogEntryType.Information,8675);
            }
        }
        /// <summary>
        /// Same path again, under a third event source for timer messages, with the same
        /// "GetStream" filter and counter increment.
        /// </summary>
        public static void report_time(string msg)
        {
            if (!msg.Contains("GetStream"))
            {
                NumberofErrors = NumberofErrors + 1;
                Console.WriteLine(msg);
                string sSource;
                string sLog;
                string sEvent;
                sSource = "BOC TAPI Timer End";
                sLog = "Application";
                sEvent = msg;
                if (!EventLog.SourceExists(sSource))
                {
                    EventLog.CreateEventSource(sSource, sLog);
                }
                EventLog.WriteEntry(sSource, sEvent, EventLogEntryType.Information,8675);
            }
        }
        /// <summary>
        /// Logs a Warning entry under the same source as report_info. Three kinds of message are
        /// suppressed before anything is written: those mentioning "GetStream", SQL Server deadlock
        /// messages containing "deadlocked on lock", and anything containing "DupCalls". A
        /// suppressed message is neither printed nor counted.
        /// </summary>
        public static void report_error(string msg)
        {
            if ((msg.Contains("GetStream") == false) && (msg.Contains("deadlocked on lock") == false) && (msg.Contains("DupCalls") == false))
            {
                NumberofErrors = NumberofErrors + 1;
                Console.WriteLine(msg);
                string sSource;
                string sLog;
                string sEvent;
                sSource = "BOC TAPI Service";
                sLog = "Application";
                sEvent = msg;
                if (!EventLog.SourceExists(sSource))
                {
                    EventLog.CreateEventSource(sSource, sLog);
                }
                EventLog.WriteEntry(sSource, sEvent, EventLogEntryType.Warning,8675);
                RegistryKey SMTPregistry = Registry.LocalMachine.OpenSubKey(@"Software\IxteRex\BOCServer");
                // CreateSubKey opens the key for writing and creates it under HKEY_LOCAL_MACHINE
                // if it is missing, which also needs administrative rights.
                SMTPregistry = Registry.LocalMachine.CreateSubKey(@"Software\IxteRex\BOCServer");
                if (!msg.Contains("SMTP"))
                {
                    string.IsNullOrEmpty(Convert.ToString(SMTPregistry.GetValue("SMTPFrom")));
                }
            }
        }
        /// <summary>
        /// Encodes the UTF-8 bytes of sData as Base64. For example, "hi" becomes the bytes 0x68
        /// 0x69 and then "aGk=". A null input throws inside the try, is reported, and yields an
        /// empty string.
        /// </summary>
        public static string base64Encode(string sData)
        {
            try
            {
                Byte[] bytes = new Byte[sData.Length];
                return System.Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(sData));
            }
            catch (Exception ex)
            {
                // Frame 0 of the exception's trace is the deepest frame, where the throw happened.
                // Its line and column come out as 0 when no debug symbols are present. Every catch
                // block in this file builds its message the same way.
                StackTrace MyTrace = new StackTrace(ex, true);
                report_error("b64e:An Error was trapped in BOC Tapi Service.\r\n" + MyTrace.GetFrame(0).GetMethod().Name + "\r\n" + ex.Message.ToString() + "Line: " + MyTrace.GetFrame(0).GetFileLineNumber() + "Column: " + MyTrace.GetFrame(0).GetFileColumnNumber());
                return "";
            }
        }
        /// <summary>
        /// Reverses base64Encode: "aGk=" decodes to the bytes 0x68 0x69 and then to "hi". Input
        /// that is null or not valid Base64 raises an exception, which is reported, and the method
        /// returns an empty string.
        /// </summary>
        public static string base64Decode(string sData)
        {
            try
            {
                // A UTF8Encoding made with the default constructor does not throw on invalid byte
                // sequences; it decodes them as the replacement character instead.
                System.Text.UTF8Encoding encoder = new System.Text.UTF8Encoding();
                System.Text.Decoder utf8Decode = encoder.GetDecoder();
                Byte[] todecode_byte = System.Convert.FromBase64String(sData);
                // The character count is taken first so that the output array is sized exactly
                // before GetChars fills it.
                int charCount = utf8Decode.GetCharCount(todecode_byte, 0, todecode_byte.Length);
                char[] decoded_char = new char[charCount];
                utf8Decode.GetChars(todecode_byte, 0, todecode_byte.Length, decoded_char, 0);
                return new String(decoded_char);
            }
            catch (Exception ex)
            {
                StackTrace MyTrace = new StackTrace(ex, true);
                report_error("b64d:An Error was trapped in BOC Tapi Service.\r\n" + MyTrace.GetFrame(0).GetMethod().Name + "\r\n" + ex.Message.ToString() + "Line: " + MyTrace.GetFrame(0).GetFileLineNumber() + "Column: " + MyTrace.GetFrame(0).GetFileColumnNumber());
                return "";
            }
        }



        /// <summary>
        /// Stores keyvalue as a string value named keyname under MyRegKey. A failed write, such as
        /// on a key opened read-only, is reported and otherwise ignored, so the caller gets no
        /// signal.
        /// </summary>
        public static void SetKey(string keyname, string keyvalue)
        {
            try
            {
                //Set the values using the SetValue method.
                MyRegKey.SetValue(keyname, keyvalue);
            }
            catch (Exception ex)
            {
                StackTrace MyTrace = new StackTrace(ex, true);
                string trapmsg = "SetKey: An Error was trapped in BOC Phone System Settings GUI.\r\n" + ex.Source.ToString() + "\r\n";
                trapmsg = trapmsg + MyTrace.GetFrame(0).GetMethod().Name + "\r\n" + ex.Message.ToString() + "\r\n";
                trapmsg = trapmsg + "Line: " + MyTrace.GetFrame(0).GetFileLineNumber();
                trapmsg = trapmsg + "Column: " + MyTrace.GetFrame(0).GetFileColumnNumber();
                report_error(trapmsg);
            }
        }
        /// <summary>
        /// Reads a value from MyRegKey as a string, or "" when it cannot. A missing value makes
        /// GetValue return null, so ToString throws and the catch returns "". Misses are reported
        /// through report_error, except for names containing "OV-LANG", which fall back to ""
        /// silently.
        /// </summary>
        public static string GetKey(string keyname)
        {
            string Mypath = "";
            try
            {
                //The value was written using the SetValue method. 
                //You can retrieve the value by calling the GetValue method.
                Mypath = MyRegKey.GetValue(keyname).ToString();
            }
            catch (Exception ex)
            {
                Mypath = "";
                StackTrace MyTrace = new StackTrace(ex, true);
                string trapmsg = "GetKey: (" + keyname + ") An Error was trapped in BOC Phone System Settings GUI.\r\n" + ex.Source.ToString() + "\r\n";
                trapmsg = trapmsg + MyTrace.GetFrame(0).GetMethod().Name + "\r\n" + ex.Message.ToString() + "\r\n";
                trapmsg = trapmsg + "Line: " + MyTrace.GetFrame(0).GetFileLineNumber();
                trapmsg = trapmsg + "Column: " + MyTrace.GetFrame(0).GetFileColumnNumber();
                if (!keyname.Contains("OV-LANG")) report_error(trapmsg);
            }
            return Mypath;
        }
        /// <summary>
        /// Removes the devices_table, voicemail_table and ringgroups rows belonging to server, in
        /// that order, over one connection. A null server matches rows whose server column is an
        /// empty string.
        /// </summary>
        public static void ClearDevicesForServer(string server, string serverip, string username, string secret, string servertype)
        {
            SqlConnection BOCODBCConn = new SqlConnection("DATABASE=RALTAVIO;SERVER=" + serverip + ";user id=" + username + ";" + "password=" + secret + "");
            try
            {
                SqlDataAdapter MyOdbcAdapter = new SqlDataAdapter();
                BOCODBCConn.Open();
                SqlCommand deleteCommand = new SqlCommand();
                deleteCommand.Connection = BOCODBCConn;
                deleteCommand.CommandText = "delete from devices_table where server=@server";
                // This parameter stays on the command and is reused by the two later deletes,
                // which only swap the command text.
                deleteCommand.Parameters.AddWithValue("@server", server ?? "");
                deleteCommand.ExecuteNonQuery();

                deleteCommand.CommandText = "delete from voicemail_table where server=@server";
                deleteCommand.ExecuteNonQuery();

                deleteCommand.CommandText = "delete from ringgroups where server=@server";
                deleteCommand.ExecuteNonQuery();

                // Each delete commits on its own, so if a later one fails, the earlier deletes
                // stay done and the failure is reported.
                BOCODBCConn.Close();
                BOCODBCConn.Dispose();
                deleteCommand.Dispose();
                MyOdbcAdapter.Dispose();
                return;
            }
            catch (Exception ex)
            {
                // If Open itself failed, Close on the unopened connection has no effect, so the
                // catch can close unconditionally.
                BOCODBCConn.Close();
                BOCODBCConn.Dispose();
                StackTrace MyTrace = new StackTrace(ex, true);
                report_error("ClearDevicesForServer: An Error was trapped in BOC Tapi Service.\r\n" + MyTrace.GetFrame(0).GetMethod().Name + "\r\n" + ex.Message.ToString() + "Line: " + MyTrace.GetFrame(0).GetFileLineNumber() + "Column: " + MyTrace.GetFrame(0).GetFileColumnNumber());
                return;
            }
            finally
            {
                BOCODBCConn.Dispose();
            }
        }
        /// <summary>
        /// Moves finished calls for server into history, then removes them. Rows in calls_table
        /// whose account is 'delete' are copied into callhistory_table: those with a state
        /// containing "Talk" as ANSWERED and those containing "Ring" as NO ANSWER. Marked rows in
        /// other states are not archived. The copies must run before the delete below, or the rows
        /// would be gone before they were saved.
        /// </summary>
        public static void ClearCallsForServer(string server, string serverip, string username, string secret, string servertype)
        {
            try
            {
                // calldate is back-dated by the call's seconds, so a call with seconds = 90 gets a
                // time 90 seconds before now. The server name is placed inside a string literal,
                // so each single quote is doubled: a'b becomes 'a''b'. This RunSQLScript overload
                // catches its own errors and logs only pool-related ones.
                RunSQLScript(serverip, username, secret, "RALTAVIO", "insert into callhistory_table select newid() as rowguid,DATEADD(SECOND,0-calls_table.seconds,GETDATE()) as calldate, calleridname as clid, callerid as src, extension as dst, context as dcontext, channel as channel, channel as dstchannel, '' as lastapp, '' as lastdata, seconds as duration, seconds as billsec, 'ANSWERED' as disposition,  0 as amaflags, '' as accountcode, callerid+extension+channel as uniqueid, '' as userfield, 'TAPI' as server from calls_table where account='delete' and server='" + (server ?? "").Replace("'", "''") + "' and state like '%Talk%'");
                RunSQLScript(serverip, username, secret, "RALTAVIO", "insert into callhistory_table select newid() as rowguid,DATEADD(SECOND,0-calls_table.seconds,GETDATE()) as calldate, calleridname as clid, callerid as src, extension as dst, context as dcontext, channel as channel, channel as dstchannel, '' as lastapp, '' as lastdata, seconds as duration, seconds as billsec, 'NO ANSWER' as disposition,  0 as amaflags, '' as accountcode, callerid+extension+channel as uniqueid, '' as userfield, 'TAPI' as server from calls_table where account='delete' and server='" + (server ?? "").Replace("'", "''") + "' and state like '%Ring%'");
            }
            catch{}
            // The delete uses the same 'delete' marker and server match as the copies above, so it
            // removes the archived rows and any marked rows in other states alike.
            SqlConnection BOCODBCConn = new SqlConnection("DATABASE=RALTAVIO;SERVER=" + serverip + ";user id=" + username + ";" + "password=" + secret + "");
            try
            {
                SqlDataAdapter MyOdbcAdapter = new SqlDataAdapter();
                BOCODBCConn.Open();
                SqlCommand deleteCommand = new SqlCommand();
                deleteCommand.Connection = BOCODBCConn;
                deleteCommand.CommandText = "delete from calls_table where account='delete' and server=@server";
                deleteCommand.Parameters.AddWithValue("@server", server ?? "");
                deleteCommand.ExecuteNonQuery();
                BOCODBCConn.Close();
                BOCODBCConn.Dispose();
                deleteCommand.Dispose();
                MyOdbcAdapter.Dispose();
                return;
            }
            catch (Exception ex)
            {
                BOCODBCConn.Close();
                BOCODBCConn.Dispose();
                StackTrace MyTrace = new StackTrace(ex, true);
                report_error("ClearCallsForServer: An Error was trapped in BOC Tapi Service.\r\n" + MyTrace.GetFrame(0).GetMethod().Name + "\r\n" + ex.Message.ToString() + "Line: " + MyTrace.GetFrame(0).GetFileLineNumber() + "Column: " + MyTrace.GetFrame(0).GetFileColumnNumber());
                return;
            }
            finally
            {
                BOCODBCConn.Dispose();
            }
        }
        /// <summary>
        /// Deletes parked_table rows for server whose calleridname is the marker 'delete'. Errors
        /// are reported and the method simply returns.
        /// </summary>
        public static void ClearParkedForServer(string server, string serverip, string username, string secret, string servertype)
        {
            SqlConnection BOCODBCConn = new SqlConnection("DATABASE=RALTAVIO;SERVER=" + serverip + ";user id=" + username + ";" + "password=" + secret + "");
            try
            {
                BOCODBCConn.Open();
                SqlCommand deleteCommand = new SqlCommand();
                deleteCommand.Connection = BOCODBCConn;
                deleteCommand.CommandText = "delete from parked_table where calleridname='delete' and server=@server";
                deleteCommand.Parameters.AddWithValue("@server", server ?? "");
                deleteCommand.ExecuteNonQuery();
                BOCODBCConn.Close();
                BOCODBCConn.Dispose();
                deleteCommand.Dispose();
                return;
            }
            catch (Exception ex)
            {
                BOCODBCConn.Close();
                BOCODBCConn.Dispose();
                StackTrace MyTrace = new StackTrace(ex, true);
                report_error("ClearParkedForServer: An Error was trapped in BOC Tapi Service.\r\n" + MyTrace.GetFrame(0).GetMethod().Name + "\r\n" + ex.Message.ToString() + "Line: " + MyTrace.GetFrame(0).GetFileLineNumber() + "Column: " + MyTrace.GetFrame(0).GetFileColumnNumber());
                return;
            }
            finally
            {
                BOCODBCConn.Dispose();
            }
        }
        /// <summary>
        /// Removes parkedfor_table rows whose channel no longer appears in parked_table, across all
        /// servers; the statement has no server filter, so the arguments only choose the
        /// connection. Under SQL's NOT IN rules, a NULL channel anywhere in parked_table makes the
        /// condition match nothing, and no rows are deleted.
        /// </summary>
        public static void ClearOldParkFor(string server, string serverip, string username, string secret, string servertype)
        {
            SqlConnection BOCODBCConn = new SqlConnection("DATABASE=RALTAVIO;SERVER=" + serverip + ";user id=" + username + ";" + "password=" + secret + "");
            try
            {
                SqlDataAdapter MyOdbcAdapter = new SqlDataAdapter();
                BOCODBCConn.Open();
                SqlCommand deleteCommand = new SqlCommand();
                deleteCommand.Connection = BOCODBCConn;
                deleteCommand.CommandText = "delete from parkedfor_table where channel not in (select channel from parked_table)";
                // With RALTAVIODebugMode on, the statement text is logged before it runs, and each
                // such entry also increments NumberofErrors through report_info.
                if (RALTAVIODebugMode == true) { report_info("ClearOldParkFor\r\n" + deleteCommand.CommandText); }
                deleteCommand.ExecuteNonQuery();
                BOCODBCConn.Close();
                return;
            }
            catch (Exception ex)
            {
                BOCODBCConn.Close();
                BOCODBCConn.Dispose();
                StackTrace MyTrace = new StackTrace(ex, true);
                report_error("ClearOldParkFor:An Error was trapped in BOC Tapi Service.\r\n" + MyTrace.GetFrame(0).GetMethod().Name + "\r\n" + ex.Message.ToString() + "Line: " + MyTrace.GetFrame(0).GetFileLineNumber() + "Column: " + MyTrace.GetFrame(0).GetFileColumnNumber());
                return;
            }
            finally
            {
                BOCODBCConn.Dispose();
            }
        }

        /// <summary>
        /// Counts the rows in servers_table on the main database. A failure is reported and returns
        /// 0, the same value as an empty table, so callers cannot tell the two apart from the
        /// result alone.
        /// </summary>
        public static int NumberOfServers()
        {
            SqlConnection BOCODBCConn = new SqlConnection("DATABASE=RALTAVIO;MAX POOL SIZE=100000;SERVER=" + PServerIP + ";user id=" + PServerUser + ";" + "password=" + PServerPassword + "");
            try
            {
                BOCODBCConn.Open();
                SqlCommand cmd = new SqlCommand();
                cmd.Connection = BOCODBCConn;
                cmd.CommandText = "select count(*) as cnt from servers_table";
                if (RALTAVIODebugMode == true) { report_info("NumberOfServers\r\n" + cmd.CommandText); }
                SqlDataReader MyReader = cmd.ExecuteReader();
                // count(*) always yields exactly one row, so a single Read without checking its
                // result is enough.
                MyReader.Read();
                int MyServerCount = MyReader.GetInt32(0);
                BOCODBCConn.Close();
                BOCODBCConn.Dispose();
                return MyServerCount;
            }
            catch (Exception ex)
            {
                BOCODBCConn.Close();
                BOCODBCConn.Dispose();
                StackTrace MyTrace = new StackTrace(ex, true);
                report_error("NumberofServers: An Error was trapped in BOC Tapi Service.\r\n" + MyTrace.GetFrame(0).GetMethod().Name + "\r\n" + ex.Message.ToString() + "Line: " + MyTrace.GetFrame(0).GetFileLineNumber() + "Column: " + MyTrace.GetFrame(0).GetFileColumnNumber());
                return 0;
            }
            finally
            {
                BOCODBCConn.Dispose();
            }

        }

        /// <summary>
        /// Sends a plain-text mail through cserver. When cfrom is null or empty, the recipient
        /// address is also used as the sender. Credentials are attached only when user is
        /// non-empty; otherwise the message is sent without them.
        /// </summary>
        public static void SendSMTPMessage(string cto, string cfrom, string csubj, string cmess, string cserver, string user, string password)
        {
            try
            {
                MailMessage msgMail = new MailMessage();
                msgMail.To.Add(cto);
                msgMail.Subject = csubj;
                if (!string.IsNullOrEmpty(cfrom))
                {
                    msgMail.From = new MailAddress(cfrom);
                }
                else
                {
                    msgMail.From = new MailAddress(cto);
                }
                msgMail.Body = cmess;
                SmtpClient cSMTP = new SmtpClient(cserver);
                if (!string.IsNullOrEmpty(user))
                {
                    cSMTP.Credentials = new NetworkCredential(user, password);
                }
                try
                {
                    // The port changes only when the SMTPPort setting differs from "25". A setting
                    // of "587" sets port 587. A missing setting comes back as "" after GetKey logs
                    // it, fails Convert.ToInt32, and leaves the client's default port in place.
                    if (GetKey("SMTPPort") != "25") { cSMTP.Port = Convert.ToInt32(GetKey("SMTPPort")); }
                }
                catch { }
                try
                {
                    // SSL is turned on only for the exact value "1"; any other value, or a missing
                    // one, leaves it off.
                    if (GetKey("SMTPSSL") == "1") { cSMTP.EnableSsl = true; }
                }
                catch { }
                // Any failure here or above, including an invalid address in cto or cfrom, is
                // reported through report_error rather than thrown.
                cSMTP.Send(msgMail);
            }
            catch (Exception ex)
            {
                StackTrace MyTrace = new StackTrace(ex, true);
                report_error("SendSMTPMesage: An Error was trapped in BOC Tapi Service.\r\n" + MyTrace.GetFrame(0).GetMethod().Name + "\r\n" + ex.Message.ToString() + "Line: " + MyTrace.GetFrame(0).GetFileLineNumber() + "Column: " + MyTrace.GetFrame(0).GetFileColumnNumber());
            }
        }


        /// <summary>
        /// Runs a SQL batch against any server and database the caller names, with no result
        /// returned. Failures are swallowed: only messages containing "POOL" in any letter case,
        /// such as connection-pool exhaustion, reach report_error, and all others pass silently.
        /// </summary>
        public static void RunSQLScript(string server, string username, string password, string dbfile, string script)
        {
            SqlConnection DBConn = new SqlConnection("DATABASE=" + dbfile + ";SERVER=" + server + ";user id=" + username + ";" + "password=" + password + "");
            try
            {
                SqlDataAdapter MyOdbcAdapter = new SqlDataAdapter();
                DBConn.Open();
                SqlCommand cmd = new SqlCommand();
                cmd.Connection = DBConn;
                cmd.CommandText = script;
                cmd.ExecuteNonQuery();           
                DBConn.Close();
                DBConn.Dispose();
                cmd.Dispose();
                MyOdbcAdapter.Dispose();
                return;
            }
            catch (Exception ex)
            {
                DBConn.Close();
                StackTrace MyTrace = new StackTrace(ex, true);
                string trapmsg = "RunSQLScript:An Error was trapped in BOC Tapi Service.\r\n";
                trapmsg = trapmsg + MyTrace.GetFrame(0).GetMethod().Name + "\r\n" + ex.Message.ToString();
                trapmsg = trapmsg + "Line: " + MyTrace.GetFrame(0).GetFileLineNumber();
                trapmsg = trapmsg + "Column: " + MyTrace.GetFrame(0).GetFileColumnNumber();
                if (trapmsg.ToUpper().Contains("POOL")) { report_error(trapmsg); }
                return;
            }
            finally
            {
                // The finally runs after both the success return and the catch return, so the
                // connection is released on every path.
                if (DBConn.State == ConnectionState.Open) { DBConn.Close(); }
                DBConn.Dispose();
            }
        }
        /// <summary>
        /// Same as the five-argument overload, except that logging follows reporterror. When it is
        /// true, the failing script and the error message are logged as two separate entries. When
        /// it is false, nothing is logged, pool errors included.
        /// </summary>
        public static void RunSQLScript(string server, string username, string password, string dbfile, string script, bool reporterror)
        {
            SqlConnection DBConn = new SqlConnection("DATABASE=" + dbfile + ";SERVER=" + server + ";user id=" + username + ";" + "password=" + password + "");
            try
            {
                SqlDataAdapter MyOdbcAdapter = new SqlDataAdapter();
                DBConn.Open();
                SqlCommand cmd = new SqlCommand();
                cmd.Connection = DBConn;
                cmd.CommandText = script;
                cmd.ExecuteNonQuery();
                DBConn.Close();
                DBConn.Dispose();
                cmd.Dispose();
                MyOdbcAdapter.Dispose();
                return;
            }
            catch (Exception ex)
            {
                DBConn.Close();
                StackTrace MyTrace = new StackTrace(ex, true);
                string trapmsg = "RunSQLScript:An Error was trapped in BOC Tapi Service.\r\n";
                trapmsg = trapmsg + MyTrace.GetFrame(0).GetMethod().Name + "\r\n" + ex.Message.ToString();
                trapmsg = trapmsg + "Line: " + MyTrace.GetFrame(0).GetFileLineNumber();
                trapmsg = trapmsg + "Column: " + MyTrace.GetFrame(0).GetFileColumnNumber();
                if (reporterror == true)
                {
                    report_error(script); report_error(trapmsg);
                }
                return;
            }
            finally
            {
                if (DBConn.State == ConnectionState.Open) { DBConn.Close(); }
                DBConn.Dispose();
            }
        }

        /// <summary>
        /// Runs a batch on the main database. When logerror is true, a failure is logged as one
        /// entry holding the script, a blank line and the error. The exception is SQL Server's
        /// duplicate-key insert error on a unique index, which is dropped, so repeated inserts of
        /// an existing row stay quiet.
        /// </summary>
        public static void RunSQLScript(string script, bool logerror)
        {
            SqlConnection DBConn = new SqlConnection("DATABASE=RALTAVIO;MAX POOL SIZE=100000;SERVER=" + PServerIP + ";user id=" + PServerUser + ";" + "password=" + PServerPassword + "");
            try
            {
                SqlDataAdapter MyOdbcAdapter = new SqlDataAdapter();
                DBConn.Open();
                SqlCommand cmd = new SqlCommand();
                cmd.Connection = DBConn;
                cmd.CommandText = script;
                cmd.ExecuteNonQuery();

                DBConn.Close();
                DBConn.Dispose();
                cmd.Dispose();
                MyOdbcAdapter.Dispose();
                return;
            }
            catch (Exception ex)
            {
                StackTrace MyTrace = new StackTrace(ex, true);
                string trapmsg = "BData..RunSQLScript: An Error was trapped in Northwind Telecom Operator Console.\r\n";
                trapmsg = trapmsg + MyTrace.GetFrame(0).GetMethod().Name + "\r\n" + ex.Message.ToString();
                trapmsg = trapmsg + "Line: " + MyTrace.GetFrame(0).GetFileLineNumber();
                trapmsg = trapmsg + "Column: " + MyTrace.GetFrame(0).GetFileColumnNumber();
                if (logerror == true && trapmsg.Contains("Cannot insert duplicate key row") == false) report_error(script + "\r\n\r\n" + trapmsg);
                return;
            }

            finally
            {
                if (DBConn != null)
                { DBConn.Dispose(); }
            }
        }
        /// <summary>
        /// Behaves like the two-argument RunSQLScript except for a command timeout of 1200 seconds
        /// (20 minutes) instead of the 30-second default, for batches that run longer.
        /// </summary>
        public static void RunSQLScriptLong(string script, bool logerror)
        {
            SqlConnection DBConn = new SqlConnection("DATABASE=RALTAVIO;MAX POOL SIZE=100000;SERVER=" + PServerIP + ";user id=" + PServerUser + ";" + "password=" + PServerPassword + "");
            try
            {
                SqlDataAdapter MyOdbcAdapter = new SqlDataAdapter();                            
                DBConn.Open();
                SqlCommand cmd = new SqlCommand();
                cmd.Connection = DBConn;
                cmd.CommandTimeout = 1200;
                cmd.CommandText = script;
                cmd.ExecuteNonQuery();
                DBConn.Close();
                DBConn.Dispose();
                cmd.Dispose();
                MyOdbcAdapter.Dispose();
                return;
            }
            catch (Exception ex)
            {
                StackTrace MyTrace = new StackTrace(ex, true);
                string trapmsg = "BData..RunSQLScriptLong: An Error was trapped in Northwind Telecom Operator Console.\r\n";
                trapmsg = trapmsg + MyTrace.GetFrame(0).GetMethod().Name + "\r\n" + ex.Message.ToString();
                trapmsg = trapmsg + "Line: " + MyTrace.GetFrame(0).GetFileLineNumber();
                trapmsg = trapmsg + "Column: " + MyTrace.GetFrame(0).GetFileColumnNumber();
                if (logerror == true && trapmsg.Contains("Cannot insert duplicate key row") == false) report_error(script + "\r\n\r\n" + trapmsg);
                return;
            }

            finally
            {
                if (DBConn != null)
                { DBConn.Dispose(); }
            }
        }
        /// <summary>
        /// Runs a batch with the 20-minute timeout and logs how many rows it affected through
        /// report_info. A failure always logs the script and the error as two entries. The verb in
        /// the log line comes from a plain substring search on the script.
        /// </summary>
        public static void RunSQLScriptHA(string server, string username, string password, string dbfile, string script)
        {
            SqlConnection DBConn = new SqlConnection("DATABASE=" + dbfile + ";SERVER=" + server + ";user id=" + username + ";" + "password=" + password + "");
            Int32 rowsAffected = 0;
            string rowmsg = "";
            // These checks run in order and a later match overwrites an earlier one, so DELETE
            // wins over UPDATE and UPDATE over INSERT. The search also sees column names: an
            // insert naming a column lastupdate logs "updated.", and a script with none of the
            // words logs the count with no suffix.
            if (script.ToUpper().Contains("INSERT")) rowmsg = " inserted.";
            if (script.ToUpper().Contains("UPDATE")) rowmsg = " updated.";
            if (script.ToUpper().Contains("DELETE")) rowmsg = " deleted.";
            try
            {
                SqlDataAdapter MyOdbcAdapter = new SqlDataAdapter();
                DBConn.Open();
                SqlCommand cmd = new SqlCommand();
                cmd.Connection = DBConn;
                cmd.CommandText = script;
                cmd.CommandTimeout = 1200;
                // ExecuteNonQuery returns the total rows changed by the batch's INSERT, UPDATE and
                // DELETE statements. It returns -1 when none of them reports a count, for example
                // under SET NOCOUNT ON.
                rowsAffected = cmd.ExecuteNonQuery();
                report_info("Rows Affected: " + rowsAffected.ToString() + rowmsg);
                DBConn.Close();
                DBConn.Dispose();
                cmd.Dispose();
                MyOdbcAdapter.Dispose();
                return;
            }
            catch (Exception ex)
            {
                DBConn.Close();
                StackTrace MyTrace = new StackTrace(ex, true);
                string trapmsg = "RunSQLScriptHA:An Error was trapped in BOC Tapi Service.\r\n";
                trapmsg = trapmsg + MyTrace.GetFrame(0).GetMethod().Name + "\r\n" + ex.Message.ToString();
                trapmsg = trapmsg + "Line: " + MyTrace.GetFrame(0).GetFileLineNumber();
                trapmsg = trapmsg + "Column: " + MyTrace.GetFrame(0).GetFileColumnNumber();
                report_error(script); report_error(trapmsg);
                return;
            }
            finally
            {
                if (DBConn.State == ConnectionState.Open) { DBConn.Close(); }
                DBConn.Dispose();
            }
        }
        /// <summary>
        /// Returns the text of a resource embedded in this assembly. The name must be the full
        /// manifest resource name. When it is not found the stream is null, the StreamReader
        /// constructor throws, and nothing here catches it.
        /// </summary>
        public static string GetResource(string resourceName)
        {
            Assembly currentAssem = Assembly.GetExecutingAssembly();
            StreamReader stream = new StreamReader(currentAssem.GetManifestResourceStream(resourceName));
            string res = stream.ReadToEnd();
            stream.Close();
            return res;
        }
        /// <summary>
        /// Reads a whole file as text. Any failure, such as a missing file or denied access,
        /// returns "", the same result an empty file gives.
        /// </summary>
        public static string GetFileContents(string FullPath)
        {
            string strContents = null;

            try
            {
                StreamReader sr = new StreamReader(FullPath);
                strContents = sr.ReadToEnd();
                sr.Close();
                return strContents;
            }
            catch { return ""; }
        }
        /// <summary>
        /// Writes strData to FullPath, replacing any existing file, in UTF-8 without a byte-order
        /// mark. Returns true only when both the write and the close succeed, and false on any
        /// exception.
        /// </summary>
        public static bool SaveTextToFile(string strData, string FullPath)
        {
            bool bAns = false;

            try
            {
                StreamWriter sw = new StreamWriter(FullPath);
                sw.Write(strData);
                sw.Close();
                bAns = true;
            }
            catch { return bAns; }
 
            return bAns;
        }
        /// <summary>
        /// Fetches wpage and extracts the text after "Result:" through ParsePage. Only the exact
        /// ProxyEnabled value "0" fetches directly; any other value, null included, goes through
        /// the configured proxy. Both fetch helpers return "" on failure and ParsePage turns ""
        /// into "", so a failed fetch comes back as an empty string.
        /// </summary>
        public static String GetLatestVersion(string wpage)
        {
            String targeturl = null;
            String sBuffer = null;
            
            try
            {
                targeturl = wpage;
                if (ProxyEnabled == "0")
                {
                    sBuffer = GetPageContent(targeturl);
                }
                else
                {
                    sBuffer = GetPageContentwithProxy(targeturl);
                }
                return ParsePage(sBuffer);
            }
            catch { return "Error"; }
        }
        /// <summary>
        /// Downloads url with the default WebRequest settings and returns the response body as
        /// text, or "" on any failure.
        /// </summary>
        public static string GetPageContent(string url)
        {
            try
            {
                string strContents = null;

                /* Create an instance of StreamReader for reading. */
                StreamReader sr = new StreamReader(WebRequest.Create(url).GetResponse().GetResponseStream());

                /* Read the contents. */
                strContents = sr.ReadToEnd();
                sr.Close();

                return strContents;
            }
            catch { return ""; }
        }
        public static string GetPageContentwithProxy(string url)
        {
            try
            {
                // Create a request for the URL.
                HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
                string strContents = null;

                //Server and port number of proxy.
                string Server = "http://" + ProxyServer + ":" + ProxyPort;
                // Get the default web proxy.
                IWebProxy defaultProxy = request.Proxy;
                WebProxy myproxy = new System.Net.WebProxy();

                request.AllowAutoRedirect = true;

                // Create a new URI using the proxy server and port number.
                Uri newUri = new Uri(Server);
                myproxy.Address = newUri;

                // Create a network credential using your windows identity.
                if (string.IsNullOrEmpty(ProxyUser) == false) {

                    myproxy.Credentials = new System.Net.NetworkCredential(ProxyUser, ProxyPassword, ProxyDomain);
                }
                else
                {
                    myproxy.Credentials = System.Net.CredentialCache.DefaultCredentials;
                }

                // Associate this proxy information with our web request.
                request.Proxy = myproxy;

                HttpWebResponse response = (HttpWebResponse)request.GetResponse();
                StreamReader sr = new StreamReader(response.GetResponseStream());

                /* Read the contents. */
                strContents = sr.ReadToEnd();
                sr.Close();

                return strContents;
            }
            catch { return ""; }
        }
        /// <summary>
        /// Returns the text between the first "Result:" and the first "&lt;/span&gt;" after it. For
        /// "&lt;b&gt;Result:X1&lt;/span&gt;", the first cut keeps "Result:X1&lt;/span&gt;", the
        /// second keeps "Result:X1", and removing the label leaves "X1". If either marker is
        /// missing, IndexOf gives -1, Substring throws, and the result is "".
        /// </summary>
        public static string ParsePage(string page)
        {
            try
            {
                int i = 0;
                i = page.IndexOf("Result:");
                page = page.Substring(i);
                i = page.IndexOf("</span>");
                page = page.Substring(0, i);
                page = page.Replace("Result:", "");
                return page;
            }
            catch { return ""; }
        }
        /// <summary>
        /// Returns the first motherboard serial number that WMI reports. A board whose SerialNumber
        /// is null makes ToString throw, and the loop moves on to the next board. If no board
        /// yields a value, the MAC address lookup is used. Errors from the WMI query itself are not
        /// caught here.
        /// </summary>
        public static string GetBoardSerNo()
        {
            // this fucntion will attempt to retrieve the mb serial number or fallback to mac address on failure.
            ManagementObjectSearcher query = new ManagementObjectSearcher("root\\CIMV2",
        "SELECT * FROM Win32_BaseBoard");
            foreach (ManagementObject mo in query.Get())
            {
                try { return mo.GetPropertyValue("SerialNumber").ToString(); }
                catch { }
            }
            return getmymacaddress();
        }

        /// <summary>
        /// Scans every network adapter configuration and keeps the last non-null MacAddress seen,
        /// so with several adapters the result is whichever comes last in WMI's enumeration order.
        /// Returns "" when no adapter has one, and the machine name when the WMI query fails.
        /// </summary>
        public static string getmymacaddress()
        {
            string id = "";
            try
            {
                ManagementObjectSearcher searcher = new ManagementObjectSearcher("SELECT * FROM Win32_NetworkAdapterConfiguration");

                foreach (ManagementObject info in searcher.Get())
                {
                    if (info["MacAddress"] != null)
                    {
                        id = info["MacAddress"].ToString();
                    }
                }
                return id;
            }
            catch { return Environment.MachineName.ToString(); }
        }

        /// <summary>
        /// Looks up an extension's name in tapinames_table on the main database and takes the first
        /// row returned. No match gives "No Name", and so does any error, after it is reported.
        /// GetName reads the same kind of pairing from namesArray without a database query.
        /// </summary>
        public static string GetNameDepreciated(string ext)
        {
            SqlConnection DBConn = new SqlConnection("DATABASE=RALTAVIO;MAX POOL SIZE=100000;SERVER=" + PServerIP + ";user id=" + PServerUser + ";" + "password=" + PServerPassword + "");
            try
            {
                string tName = "";
                DBConn.Open();
                SqlCommand cmd = new SqlCommand();
                cmd.Connection = DBConn;
                cmd.CommandText = "select name from tapinames_table where ext=@ext";
                cmd.Parameters.AddWithValue("@ext", ext ?? "");
                if (RALTAVIODebugMode == true) { report_info("GetName\r\n" + cmd.CommandText); }
                SqlDataReader myReader = null;
                myReader = cmd.ExecuteReader();
                if (!myReader.HasRows)
                {
                    tName = "No Name";
                }
                else
                {
                    myReader.Read();
                    // GetString throws when the name column is NULL; the catch then reports it and
                    // returns "No Name".
                    tName = myReader.GetString(0);
                }
                DBConn.Close();
                return tName;
            }
            catch (Exception ex)
            {
                DBConn.Close();
                DBConn.Dispose();
                StackTrace MyTrace = new StackTrace(ex, true);
                report_error("An Error was trapped in BOC Tapi Service.\r\n" + MyTrace.GetFrame(0).GetMethod().Name + "\r\n" + ex.Message.ToString() + "Line: " + MyTrace.GetFrame(0).GetFileLineNumber() + "Column: " + MyTrace.GetFrame(0).GetFileColumnNumber());
                return "No Name";
            }
        }
        /// <summary>
        /// Finds ext in column 0 of namesArray by exact, case-sensitive string match and returns
        /// column 1 of the first matching row. With a row {"201", "Front Desk"}, GetName("201")
        /// returns "Front Desk" while GetName(" 201") returns "No Name". A match whose name is
        /// empty also gives "No Name".
        /// </summary>
        public static string GetName(string ext)
        {
            string tName = "No Name";
            try
            {
                for (Int32 i = 0; i < (namesArray.Length / 2); i++)
                {
                    if (namesArray[i, 0] == ext)
                    {
                        // A null name cell makes ToString throw, which the catch turns into "No
                        // Name".
                        tName = namesArray[i, 1].ToString();
                        if (string.IsNullOrEmpty(tName)) tName = "No Name";
                        return tName;
                    }
                }
                return tName;
            }
            catch { return "No Name"; }
        }
        /// <summary>
        /// Returns the location of the first locArray row whose inclusive range, from column 1 to
        /// column 2, contains ext as a number. With a row {"Lobby", "100", "199"}, ext "150" gives
        /// "Lobby" and "200" gives "No Location".
        /// </summary>
        public static string GetLocation(string ext)
        {
            string tName = "No Location";
            try
            {
                for (Int32 i = 0; i < (locArray.Length / 3); i++)
                {
                    // ext and both bounds are parsed as Int32 on every pass. A null ext parses as
                    // 0. A non-numeric ext such as "XX1", a value beyond Int32, or a null bound
                    // cell throws, and the catch returns "No Location".
                    if (Convert.ToInt32(ext) >= Convert.ToInt32(locArray[i, 1].ToString()) && Convert.ToInt32(ext) <= Convert.ToInt32(locArray[i, 2].ToString()))
                    {
                        tName = locArray[i, 0].ToString();
                        if (string.IsNullOrEmpty(tName)) tName = "No Location";
                        return tName;
                    }
                }
                return tName;
            }
            catch { return "No Location"; }
        }
        /// <summary>
        /// Database form of GetLocation: finds a tapilocations_table row whose startnum to endnum
        /// range covers ext and returns its location, first row only. An ext containing "XX"
        /// returns "No Location" without opening a connection.
        /// </summary>
        public static string GetLocationDepreciated(string ext)
        {
            SqlConnection DBConn = new SqlConnection("DATABASE=RALTAVIO;MAX POOL SIZE=100000;SERVER=" + PServerIP + ";user id=" + PServerUser + ";" + "password=" + PServerPassword + "");
            try
            {
                // A null ext throws here, before any connection is opened; the catch reports it
                // and returns "No Location".
                if (ext.Contains("XX") == false)
                {
                    string tName = "";
                    DBConn.Open();
                    SqlCommand cmd = new SqlCommand();
                    cmd.Connection = DBConn;
                    cmd.CommandText = "select location from tapilocations_table where startnum <=@ext and endnum >=@ext";
                    cmd.Parameters.AddWithValue("@ext", ext);
                    if (RALTAVIODebugMode == true) { report_info("GetLocation\r\n" + cmd.CommandText); }
                    SqlDataReader myReader = null;
                    myReader = cmd.ExecuteReader();
                    if (!myReader.HasRows)
                    {
                        tName = "No Location";
                    }
                    else
                    {
                        myReader.Read();
                        tName = myReader.GetString(0);
                    }
                    DBConn.Close();
                    return tName;
                }else{ return "No Location";}
            }
            catch (Exception ex)
            {
                DBConn.Close();
                DBConn.Dispose();
                StackTrace MyTrace = new StackTrace(ex, true);
                report_error("An Error was trapped in BOC Tapi Service.\r\n" + MyTrace.GetFrame(0).GetMethod().Name + "\r\n" + ex.Message.ToString() + "Line: " + MyTrace.GetFrame(0).GetFileLineNumber() + "Column: " + MyTrace.GetFrame(0).GetFileColumnNumber());
                return "No Location";
            }
        }
    }
}
