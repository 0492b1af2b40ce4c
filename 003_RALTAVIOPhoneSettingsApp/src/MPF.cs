/*
 * Static helpers for a settings application. They cover reading and writing values under one
 * writable registry key, reporting to the Windows event log, running SQL Server commands and
 * queries, converting images, normalising dialled numbers and refreshing deployment details
 * fetched from web pages into SQL tables. State is shared through public static fields: the
 * connection string, the registry key, the error counter, the version strings, the phone list and
 * the CRM client. `ConnString` must be set before the database helpers that read it are called.
 * Most methods catch their own exceptions, log them through `report_error` and hand back a
 * fallback value such as "", "Error", 0, false or null, so callers must check for those values
 * rather than catch exceptions.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Management;
using System.Net;
using System.Net.Mail;
using System.Text;
using System.Threading;
using System.Timers;
using System.Windows;
using System.Windows.Media.Imaging;
using Microsoft.Win32;

namespace BriveRia
{
    /// <summary>
    /// Holds only static members, so every caller in the process shares the same registry key,
    /// connection string, counters and cached lists.
    /// </summary>
    class MPF
    {
        #region "Declarations"

        /// <summary>
        /// Defaults used until `setCUCMver` finds a TSP version in the registry and overwrites this
        /// and `CUCMAXLAPI` with a matching pair.
        /// </summary>
        public static string CUCMVer = "CUCM:DB ver=7.0";
        public static string CUCMAXLAPI = "http://www.cisco.com/AXL/API/7.0";

        
        /// <summary>
        /// Empty until assigned. `RunSQLScriptLong`, the count and info queries, `SQLTest`, the
        /// image, phone and extension helpers and `updateDeploymentInfo` all open connections from
        /// it, so it must be set before any of them run.
        /// </summary>
        public static string ConnString = "";

        /// <summary>
        /// Incremented by both `report_error` and `report_info`, so it counts informational entries
        /// as well as errors, but never messages containing "GetStream".
        /// </summary>
        public static int NumberofErrors = 0;
        public static string PSession = "";
        public static string ActivationString = "";
        /// <summary>
        /// Full path of the license data file in the machine-wide common application data folder,
        /// built once at type initialisation.
        /// </summary>
        public static string LicenseFile = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + "\\boclicense.dat";

        public static bool settingPWGood = false;
        /// <summary>
        /// Opened writable once when the class is first used. If the subkey does not exist,
        /// `OpenSubKey` returns null, and every `SetKey` or `GetKey` call then fails inside its try
        /// block and is logged.
        /// </summary>
        public static RegistryKey MyRegKey = Registry.LocalMachine.OpenSubKey("Software\\IxteRex\\BOCServer", true);
        /// <summary>
        /// Replaced wholesale by `loadSEPSlist` rather than edited in place, so a reader holding
        /// the old reference keeps a complete list.
        /// </summary>
        public static List<string> SEPSlist = new List<string>();
        /// <summary>
        /// Stays null until `InitCRM` succeeds, and keeps its previous value if `InitCRM` fails.
        /// </summary>
        public static BridgeCrm.BridgeCRMClass myCrm = null;
        #endregion
        #region "Settings"
        /// <summary>
        /// Writes the value as a registry string (REG_SZ), since `SetValue` with a string argument
        /// stores that type. Any failure, including a missing key, is logged and not rethrown.
        /// </summary>
        public static void SetKey(string keyname, string keyvalue)
        {
            try
            {
                MyRegKey.SetValue(keyname, keyvalue);
            }
            catch (Exception c)
            {
                StackTrace s = new StackTrace(c, true);
                string msg = "SetKey: An Error was trapped in BOC Phone System Settings GUI.\r\n" + c.Source.ToString() + "\r\n";
                msg = msg + s.GetFrame(0).GetMethod().Name + "\r\n" + c.Message.ToString() + "\r\n";
                msg = msg + "Line: " + s.GetFrame(0).GetFileLineNumber();
                msg = msg + "Column: " + s.GetFrame(0).GetFileColumnNumber();
                report_error(msg);
            }
        }
        /// <summary>
        /// Returns "" both when the value is absent and when the key itself could not be opened, so
        /// callers cannot tell an empty setting from a missing one.
        /// </summary>
        public static string GetKey(string keyname)
        {
            string myReturn = "";
            try
            {
                // `GetValue` returns null for a missing name, and `ToString` on that null throws,
                // which is how a missing value reaches the catch block.
                myReturn = MyRegKey.GetValue(keyname).ToString();
            }
            catch (Exception c)
            {
                myReturn = "";
                StackTrace s = new StackTrace(c, true);
                string msg = "GetKey: (" + keyname + ") An Error was trapped in BOC Phone System Settings GUI.\r\n" + c.Source.ToString() + "\r\n";
                msg = msg + s.GetFrame(0).GetMethod().Name + "\r\n" + c.Message.ToString() + "\r\n";
                msg = msg + "Line: " + s.GetFrame(0).GetFileLineNumber();
                msg = msg + "Column: " + s.GetFrame(0).GetFileColumnNumber();
                // Missing values whose names contain "OV-LANG" are silently treated as empty, with
                // no event log entry.
                if (!keyname.Contains("OV-LANG")) 
                {
                    
                    report_error(msg);
                }                
            }
            return myReturn;
        }
        #endregion
        /// <summary>
        /// Writes to the Application event log under its own source name, with a fixed event ID and
        /// Warning level. Note that the `logName` variable is actually passed as the source and
        /// `source` as the log.
        /// </summary>
        public static void report_error(string msg)
        {
            // Messages containing "GetStream" are dropped entirely: no count, no console line, no
            // log entry.
            if (!msg.Contains("GetStream"))
            {
                NumberofErrors++;
                Console.WriteLine(msg);
                string logName = "BOC Phone Settings";
                string source = "Application";
                string message = msg;
                // The source is registered on first use, which touches machine-wide event log
                // configuration and usually needs elevated rights. Exceptions here are not caught,
                // so they propagate to the caller of `report_error`.
                if (!EventLog.SourceExists(logName))
                {
                    EventLog.CreateEventSource(logName, source);
                }
                EventLog.WriteEntry(logName, message, EventLogEntryType.Warning, 8675);
            }
        }
        /// <summary>
        /// Same path as `report_error` but logs at Information level; it still increments
        /// `NumberofErrors`.
        /// </summary>
        public static void report_info(string msg)
        {
            if (!msg.Contains("GetStream"))
            {
                NumberofErrors++;
                Console.WriteLine(msg);
                string logName = "BOC Phone Settings";
                string source = "Application";
                string message = msg;
                if (!EventLog.SourceExists(logName))
                {
                    EventLog.CreateEventSource(logName, source);
                }
                EventLog.WriteEntry(logName, message, EventLogEntryType.Information, 8675);
            }
        }
        /// <summary>
        /// Encodes the UTF-8 bytes of the string, so "abc" becomes "YWJj". A null input throws, is
        /// logged, and yields "".
        /// </summary>
        public static string base64Encode(string sData)
        {
            try
            {
                byte[] encData_byte = new byte[sData.Length];
                return System.Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(sData));
            }
            catch (Exception c)
            {
                StackTrace st = new StackTrace(c, true);
                string msg = "An Error was trapped in BOC Phone System Settings GUI.\r\n" + st.GetFrame(0).GetMethod().Name + "\r\n" + c.Message.ToString();
                report_error(msg + "Line: " + st.GetFrame(0).GetFileLineNumber() + "Column: " + st.GetFrame(0).GetFileColumnNumber());
                return "";
            }
        }

        /// <summary>
        /// Inverse of `base64Encode`: Base64 text becomes bytes and is then decoded as UTF-8. Input
        /// that is not valid Base64, such as a length that is not a multiple of four, is logged and
        /// returns "", which callers treat as an empty value.
        /// </summary>
        public static string base64Decode(string sData)
        {
            try
            {
                System.Text.UTF8Encoding encoder = new System.Text.UTF8Encoding();
                System.Text.Decoder utf8Decode = encoder.GetDecoder();
                byte[] todecode_byte = System.Convert.FromBase64String(sData);
                // Counting characters first sizes the output array exactly, so the returned string
                // has no trailing padding characters.
                int charCount = utf8Decode.GetCharCount(todecode_byte, 0, todecode_byte.Length);
                char[] decoded_char = new char[charCount];
                utf8Decode.GetChars(todecode_byte, 0, todecode_byte.Length, decoded_char, 0);
                return new String(decoded_char);
            }
            catch (Exception c)
            {
                StackTrace st = new StackTrace(c, true);
                string msg = "An Error was trapped in BOC Phone System Settings GUI.\r\n" + st.GetFrame(0).GetMethod().Name + "\r\n" + c.Message.ToString();
                report_error(msg + "Line: " + st.GetFrame(0).GetFileLineNumber() + "Column: " + st.GetFrame(0).GetFileColumnNumber());
                return "";
            }
        }
        #region "Phone Numbers"
        /// <summary>
        /// Normalises a dialled number. For numbers longer than 10 characters that start with the
        /// registry's outside-dial prefix, the leading prefix characters are removed. Spaces,
        /// dashes, dots and parentheses are then stripped, and the plus sign is dropped when
        /// IgnorePlusOnDial is "1".
        /// </summary>
        public static string fixphone(string phone)
        {
            string retval = phone;
            try
            {
                if (phone.Length > 10)
                {
                    // If DialForOutside is missing from the registry, the `ToString` call throws
                    // and the empty catch leaves the number unchanged at this stage.
                    if (!(string.IsNullOrEmpty(MyRegKey.GetValue("DialForOutside").ToString())))
                    {
                        if (phone.StartsWith(MyRegKey.GetValue("DialForOutside").ToString()))
                        {
                            // `TrimStart` with a character array removes every leading character
                            // found in that set, repeating until it meets a character outside it,
                            // rather than removing the prefix string once.
                            retval = phone.TrimStart(MyRegKey.GetValue("DialForOutside").ToString().ToCharArray());
                        }
                    }
                }
            }
            catch
            {
            }
            // For example, "(555) 123-4567" loses the spaces, dash and parentheses and becomes
            // "5551234567".
            retval = retval.Replace(" ", "");
            retval = retval.Replace("-", "");
            retval = retval.Replace(".", "");
            retval = retval.Replace(")", "");
            retval = retval.Replace("(", "");
            // This lookup sits outside the try block, so a missing IgnorePlusOnDial value throws
            // to the caller. "+1" is removed before the lone "+", so "+15551234567" becomes
            // "5551234567".
            if (MyRegKey.GetValue("IgnorePlusOnDial").ToString() == "1")
            {
                retval = retval.Replace("+1", "");
                retval = retval.Replace("+", "");
            }
            return retval;
        }

        #endregion
        #region "E-Mail and SMTP"
        

        /// <summary>
        /// Builds and sends one plain-text message. The sender address and credentials are applied
        /// only when non-empty, and the port and SSL settings come from the registry through
        /// `GetKey`. Every failure, including a send failure, is logged and swallowed, so the
        /// caller gets no signal that delivery failed.
        /// </summary>
        public static void SendSMTPMessage(string cto, string cfrom, string csubj, string cmess, string cserver, string user, string password)
        {
            try
            {
                System.Net.Mail.MailMessage message = new System.Net.Mail.MailMessage();
                message.To.Add(cto);
                message.Subject = csubj;
                if (!(string.IsNullOrEmpty(cfrom)))
                {
                    message.From = new System.Net.Mail.MailAddress(cfrom);
                }
                message.Body = cmess;

                SmtpClient smtpMail = new SmtpClient(cserver);

                if (!(string.IsNullOrEmpty(user)))
                {
                    smtpMail.Credentials = new System.Net.NetworkCredential(user, password);
                }

                try
                {
                    // An empty or non-numeric SMTPPort makes `ToInt32` throw; the empty catch then
                    // keeps the client's default port.
                    if (GetKey("SMTPPort") != "25")
                    {
                        smtpMail.Port = Convert.ToInt32(GetKey("SMTPPort"));
                    }
                }
                catch
                {
                }

                try
                {
                    // SSL is enabled only for the exact value "1"; any other value, including an
                    // empty one, leaves it off.
                    if (GetKey("SMTPSSL") == "1")
                    {
                        smtpMail.EnableSsl = true;
                    }
                }
                catch
                {
                }

                smtpMail.Send(message);
            }
            catch (Exception c)
            {
                StackTrace s = new StackTrace(c, true);
                string msg = "SendSMTPMessage: An Error was trapped in BOC Phone System Settings GUI.\r\n";
                msg = msg + s.GetFrame(0).GetMethod().Name + "\r\n" + c.Message.ToString();
                msg = msg + "Line: " + s.GetFrame(0).GetFileLineNumber();
                msg = msg + "Column: " + s.GetFrame(0).GetFileColumnNumber();
                report_error(msg);
            }
        }
        #endregion
        #region "File I/O and SQL Scripts"

        /// <summary>
        /// Reads the whole file with the reader's default encoding detection. Any failure returns
        /// "", so a missing file and an empty file look the same to callers.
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
        /// Overwrites any existing file at the path. Returns true only after both the write and the
        /// close succeed; any exception yields false.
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
        /// Executes one non-query on the given connection string rather than `ConnString`. On
        /// failure the logged message includes the full script text.
        /// </summary>
        public static void RunSQLScript(string cstring, string script)
        {
            try
            {
                SqlDataAdapter d1 = new SqlDataAdapter();
                SqlConnection cn = new SqlConnection(cstring);
                cn.Open();
                SqlCommand cmd = new SqlCommand();
                cmd.Connection = cn;
                cmd.CommandText = script;
                cmd.ExecuteNonQuery();
                cn.Close();
            }
            catch (Exception c)
            {
                StackTrace s = new StackTrace(c, true);
                string msg = "RunSQLScript:An Error was trapped in BOC Phone System Settings GUI.\r\n" + script + "\r\n";
                msg = msg + s.GetFrame(0).GetMethod().Name + "\r\n" + c.Message.ToString();
                msg = msg + "Line: " + s.GetFrame(0).GetFileLineNumber();
                msg = msg + "Column: " + s.GetFrame(0).GetFileColumnNumber();
                report_error(msg);
            }
        }
        
        /// <summary>
        /// Runs a script against `ConnString` with a longer timeout. When `logerror` is false,
        /// failures are swallowed entirely.
        /// </summary>
        public static void RunSQLScriptLong(string script, bool logerror)
        {
            SqlConnection cn = new SqlConnection(ConnString);
            try

            {
                SqlDataAdapter d1 = new SqlDataAdapter();
                cn.Open();
                SqlCommand cmd = new SqlCommand();
                cmd.Connection = cn;
                // 1200 seconds, i.e. 20 minutes, instead of the 30-second default command timeout.
                cmd.CommandTimeout = 1200;
                cmd.CommandText = script;
                cmd.ExecuteNonQuery();
                cn.Close();
                cn.Dispose();
                cmd.Dispose();
                d1.Dispose();
            }
            catch (Exception c)
            {
                StackTrace st = new StackTrace(c, true);
                string msg = "BData..RunSQLScriptLong: An Error was trapped in Contoso Operator Console.\r\n";
                msg = msg + st.GetFrame(0).GetMethod().Name + "\r\n" + c.Message.ToString();
                msg = msg + "Line: " + st.GetFrame(0).GetFileLineNumber();
                msg = msg + "Column: " + st.GetFrame(0).GetFileColumnNumber();
                if (logerror)
                {
                    // Unique-key violations are not logged, so re-inserting an existing row is
                    // quietly ignored.
                    if (!msg.Contains("Cannot insert duplicate key row"))
                    {
                        report_error(script + "\r\n\r\n" + msg);
                    }
                }
            }
            finally
            {

                // Dispose runs again here even after the success path disposed the connection;
                // calling Dispose on an already-disposed `SqlConnection` is harmless.
                if (cn != null)
                {
                    cn.Dispose();
                }
            }
        }

        #endregion
        #region "SQL SETTINGS"
        /// <summary>
        /// Prepares text for embedding in SQL string literals. Text containing "@" keeps its
        /// apostrophes, doubled as '' so they stay inside the literal; other text has them removed.
        /// Ampersands become "and", and over-long text is cut. A null input throws on `Trim`, and
        /// the catch returns null unchanged.
        /// </summary>
        public static string STrim(string s, int len)
        {
            string tStr = s;
            try
            {
                tStr = tStr.Trim();
                if (tStr.Contains( '@' ))
                {
                    tStr = tStr.Replace("'", "''");
                }
                else
                {
                    tStr = tStr.Replace("'", "");
                }
                tStr = tStr.Replace("&", "and");
                if (tStr.Length > len)
                {
                    tStr = tStr.Substring(0, len - 1);
                }
            }
            catch
            {

            }
            return tStr;
        }
        #endregion
        #region "TSP"
        public static string TSPVer()
        {
            string tVersion = "Error";
            
            try
            {
                RegistryKey rgstry;
                rgstry = Registry.LocalMachine.OpenSubKey("Software\\Cisco Systems, Inc.\\Cisco TSP");
                if (rgstry != null)
                {
                    tVersion = rgstry.GetValue("TSPVersion").ToString();
                    tVersion = tVersion.Replace("(", ".");
                    tVersion = tVersion.Replace(")", "");
                }
            }
            catch
            {
            }
            return tVersion;
        }
        /// <summary>
        /// Looks in the Network Service account's registry hive (S-1-5-20) at the first TSP
        /// instance's settings. Returns true only when AuthenticationType reads as zero; a missing
        /// key or value yields false.
        /// </summary>
        public static bool TSPSSO()
        {
            bool n = false;
            try
            {
                RegistryKey rg;
                rg = Registry.Users.OpenSubKey("S-1-5-20\\Software\\Cisco Systems, Inc.\\Cisco TSP\\Cisco TSP001");
                if (rg != null)
                {
                    // A DWORD value converts with `ToString` to "0", so the "0x00000000"
                    // comparison only matters if the value was stored as a string.
                    if ((rg.GetValue("AuthenticationType").ToString() == "0") || (rg.GetValue("AuthenticationType").ToString() == "0x00000000"))
                    {
                        n = true;
                    }
                }
            }
            catch
            {
            }
            return n;
        }
        #endregion
        #region "Database"
        /// <summary>
        /// Returns the row count of usage_table, or 0 after logging any failure.
        /// </summary>
        public static int getUsageCount(bool includeme)
        {
            SqlConnection cn = new SqlConnection(ConnString);
            try
            {
                cn.Open();
                SqlCommand cmd = new SqlCommand();
                cmd.Connection = cn;
                if (includeme)
                {
                    cmd.CommandText = "select count(*) from usage_table";
                }
                SqlDataReader myreader = cmd.ExecuteReader();
                myreader.Read();
                int x = myreader.GetInt32(0);
                cn.Close();
                cn.Dispose();
                return x;
            }
            catch (Exception c)
            {
                StackTrace s = new StackTrace(c, true);
                string msg = "getUsageCount: An Error was trapped in BOC Phone System Settings GUI.\r\n" + s.GetFrame(0).GetMethod().Name + "\r\n" + c.Message.ToString();
                msg = msg + "Line: " + s.GetFrame(0).GetFileLineNumber() + "Column: " + s.GetFrame(0).GetFileColumnNumber();
                report_error(msg);
                return 0;
            }
            finally
            {

                if (cn != null)
                {
                    cn.Dispose();
                }
            }
        }
        /// <summary>
        /// Same pattern as `getUsageCount` but counts pforusage_table; failures also return 0.
        /// </summary>
        public static int getPFUsageCount(bool includeme)
        {
            SqlConnection cn = new SqlConnection(ConnString);
            try
            {
                cn.Open();
                SqlCommand cmd = new SqlCommand();
                cmd.Connection = cn;
                if (includeme)
                {
                    cmd.CommandText = "select count(*) from pforusage_table";
                }
                SqlDataReader myreader = cmd.ExecuteReader();
                myreader.Read();
                int x = myreader.GetInt32(0);
                cn.Close();
                cn.Dispose();
                return x;
            }
            catch (Exception c)
            {
                StackTrace s = new StackTrace(c, true);
                string msg = "getUsageCount: An Error was trapped in BOC Phone System Settings GUI.\r\n" + s.GetFrame(0).GetMethod().Name + "\r\n" + c.Message.ToString();
                msg = msg + "Line: " + s.GetFrame(0).GetFileLineNumber() + "Column: " + s.GetFrame(0).GetFileColumnNumber();
                report_error(msg);
                return 0;
            }
            finally
            {

                if (cn != null)
                {
                    cn.Dispose();
                }
            }
        }
        /// <summary>
        /// Returns the first row's value of the named column in deploymentinfo_table. An empty
        /// table, a NULL value or a non-string column makes the read throw, which is logged and
        /// returns "Error".
        /// </summary>
        public static string getDeploymentInfo(string setting)
        {           
            SqlConnection cn = new SqlConnection(ConnString);
            try
            {
                cn.Open();
                SqlCommand cmd = new SqlCommand();
                cmd.Connection = cn;
                // The setting is placed into the SQL text as a column name, so only a plain column
                // name from that table gives a valid query.
                cmd.CommandText = "select " + setting + " from deploymentinfo_table";
                SqlDataReader myreader = cmd.ExecuteReader();
                myreader.Read();
                // Only the first row is read, which matches `updateDeploymentInfo` keeping at most
                // one row in this table.
                string x = myreader.GetString(0).ToString();
                cn.Close();
                cn.Dispose();
                return x;
                
            }
            catch (Exception c)
            {
                StackTrace s = new StackTrace(c, true);
                string msg = "getDeploymentInfo: An Error was trapped in BOC Phone System Settings GUI.\r\n" + s.GetFrame(0).GetMethod().Name + "\r\n" + c.Message.ToString();
                msg = msg + "Line: " + s.GetFrame(0).GetFileLineNumber() + "Column: " + s.GetFrame(0).GetFileColumnNumber();
                report_error(msg);
                return "Error";
            }
            finally
            {

                if (cn != null)
                {
                    cn.Dispose();
                }
            }
        }
        /// <summary>
        /// Same as `getDeploymentInfo` but reads pforsettings_table, the table
        /// `updateDeploymentInfo` fills with the licensecount and version columns.
        /// </summary>
        public static string getPFDeploymentInfo(string setting)
        {
            SqlConnection cn = new SqlConnection(ConnString);
            try
            {
                cn.Open();
                SqlCommand cmd = new SqlCommand();
                cmd.Connection = cn;
                cmd.CommandText = "select " + setting + " from pforsettings_table";
                SqlDataReader myreader = cmd.ExecuteReader();
                myreader.Read();
                string x = myreader.GetString(0).ToString();
                cn.Close();
                cn.Dispose();
                return x;

            }
            catch (Exception c)
            {
                StackTrace s = new StackTrace(c, true);
                string msg = "getDeploymentInfo: An Error was trapped in BOC Phone System Settings GUI.\r\n" + s.GetFrame(0).GetMethod().Name + "\r\n" + c.Message.ToString();
                msg = msg + "Line: " + s.GetFrame(0).GetFileLineNumber() + "Column: " + s.GetFrame(0).GetFileColumnNumber();
                report_error(msg);
                return "Error";
            }
            finally
            {

                if (cn != null)
                {
                    cn.Dispose();
                }
            }
        }
        /// <summary>
        /// Runs the given text as a full query and returns column 0 of the first row as a string.
        /// No rows, NULL or a non-string column all produce "Error".
        /// </summary>
        public static string getSQLInfo(string setting)
        {
            string myReturn = "Error";
            SqlConnection cn = new SqlConnection(ConnString);
            try
            {
                cn.Open();
                SqlCommand cmd = new SqlCommand();
                cmd.Connection = cn;
                cmd.CommandText = setting;
                SqlDataReader myreader = cmd.ExecuteReader();
                myreader.Read();
                myReturn = myreader.GetString(0).ToString();
                cn.Close();
                cn.Dispose();

            }
            catch (Exception c)
            {
                StackTrace s = new StackTrace(c, true);
                string msg = "getSQLInfo: An Error was trapped in BOC Phone System Settings GUI.\r\n" + s.GetFrame(0).GetMethod().Name + "\r\n" + c.Message.ToString();
                msg = msg + "Line: " + s.GetFrame(0).GetFileLineNumber() + "Column: " + s.GetFrame(0).GetFileColumnNumber();
                report_error(msg);
                return "Error";
            }
            finally
            {

                if (cn != null)
                {
                    cn.Dispose();
                }
            }


            return myReturn;
        }
        /// <summary>
        /// Same as the one-argument overload but reads the column at the given zero-based index.
        /// </summary>
        public static string getSQLInfo(string setting, int column)
        {
            string myReturn = "Error";
            SqlConnection cn = new SqlConnection(ConnString);
            try
            {
                cn.Open();
                SqlCommand cmd = new SqlCommand();
                cmd.Connection = cn;
                cmd.CommandText = setting;
                SqlDataReader myreader = cmd.ExecuteReader();
                myreader.Read();
                myReturn = myreader.GetString(column).ToString();
                cn.Close();
                cn.Dispose();

            }
            catch (Exception c)
            {
                StackTrace s = new StackTrace(c, true);
                string msg = "getSQLInfo: An Error was trapped in BOC Phone System Settings GUI.\r\n" + s.GetFrame(0).GetMethod().Name + "\r\n" + c.Message.ToString();
                msg = msg + "Line: " + s.GetFrame(0).GetFileLineNumber() + "Column: " + s.GetFrame(0).GetFileColumnNumber();
                report_error(msg);
                return "Error";
            }
            finally
            {

                if (cn != null)
                {
                    cn.Dispose();
                }
            }


            return myReturn;
        }
        /// <summary>
        /// Connectivity probe: true only when the connection opens and settings_table has at least
        /// one row. Every error yields false and nothing is logged.
        /// </summary>
        public static bool SQLTest()
        {
            bool blue = false;
            SqlConnection cn = new SqlConnection(ConnString);
            try
            {
                cn.Open();
                SqlCommand cmd = new SqlCommand();
                cmd.Connection = cn;
                cmd.CommandText = "select top 1 name from settings_table";
                SqlDataReader rdr = cmd.ExecuteReader();
                if (rdr.HasRows)
                {
                    blue = true;
                }
            }
            catch
            {
            }
            finally
            {
                cn.Close();
                cn.Dispose();
            }


            return blue;
        }
        /// <summary>
        /// Returns true when some machine other than this one has logged a BOCTAPI action within
        /// the past day. Query failures are logged and return false.
        /// </summary>
        public static bool multipleServersRunning()
        {
            SqlConnection cn = new SqlConnection(ConnString);
            bool others = false;
            try
            {
                cn.Open();
                SqlCommand cmd = new SqlCommand();
                cmd.Connection = cn;
                // In SQL Server, `getdate()-1` subtracts one day, so the window is the last 24
                // hours.
                cmd.CommandText = "select name from actionslog_table where actiontype='BOCTAPI' and actiondate > getdate()-1";
                SqlDataReader MyReader = null;
                MyReader = cmd.ExecuteReader();
                if (MyReader.HasRows)
                {
                    while (MyReader.Read())
                    {
                        // Rows from this machine's own name are ignored, so a single server never
                        // reports itself.
                        if (MyReader.GetString(0).ToString() != Environment.MachineName)
                        {
                            others = true;
                        }
                    }
                }
                cn.Close();
                cn.Dispose();
            }
            catch (Exception c)
            {
                StackTrace s = new StackTrace(c, true);
                string msg = "multipleserversrunning: An Error was trapped in BOC Phone System Settings GUI.\r\n" + s.GetFrame(0).GetMethod().Name + "\r\n" + c.Message.ToString();
                msg = msg + "Line: " + s.GetFrame(0).GetFileLineNumber() + "Column: " + s.GetFrame(0).GetFileColumnNumber();
                report_error(msg);
                return false;
            }
            finally
            {

                if (cn != null)
                {
                    cn.Dispose();
                }
            }
            return others;
        }
        #endregion
        #region "Image Stuff"
        /// <summary>
        /// Replaces the picture for an extension: the delete and the insert run inside one
        /// transaction, so a successful call leaves exactly one row for that extension. A failed
        /// insert is rolled back and then logged.
        /// </summary>
        public static void saveSQLImage(string ext, byte[] bytBLOBData)
        {
            SqlConnection cn = new SqlConnection(ConnString);
            try
            {
                cn.Open();
                SqlCommand cmd = new SqlCommand();
                cmd.Connection = cn;
                // The transaction must be attached to the command, because a command on a
                // connection with an open transaction fails unless it is enlisted in that
                // transaction.
                SqlTransaction tran = cn.BeginTransaction();
                cmd.Transaction = tran;
                try
                {
                    // A failed delete is swallowed, and the insert still runs in the same
                    // transaction.
                    cmd.CommandText = "delete from pictures_table where ext=@ext";
                    cmd.Parameters.AddWithValue("@ext", ext ?? "");
                    cmd.ExecuteNonQuery();
                }
                catch
                {
                }
                // The Image parameter is sized to the array length. A null array throws here,
                // before any commit, and the error is logged.
                SqlParameter objUploadFileSizeParam = new SqlParameter("@pic", SqlDbType.Image, bytBLOBData.Length, ParameterDirection.Input, false, 0, 0, null, DataRowVersion.Current, bytBLOBData);
                try
                {
                    cmd.CommandText = "insert into pictures_table(ext,pic) values (@ext,@pic)";
                    // The @ext parameter added for the delete is still on the command, so the
                    // insert reuses it and only @pic is added.
                    cmd.Parameters.Add(objUploadFileSizeParam);
                    cmd.ExecuteNonQuery();
                    tran.Commit();
                }
                catch
                {
                    // Rethrowing sends the error to the outer catch, which logs it.
                    tran.Rollback();
                    throw;
                }
                cmd.Dispose();                
                cn.Close();
                cn.Dispose();
            }
            catch (Exception c)
            {
                StackTrace s = new StackTrace(c, true);
                string msg = "saveSQLImage: An Error was trapped in BOC Phone System Settings GUI.\r\n" + c.Source.ToString() + "\r\n";
                msg = msg + s.GetFrame(0).GetMethod().Name + "\r\n" + c.Message.ToString() + "\r\n";
                msg = msg + "Line: " + s.GetFrame(0).GetFileLineNumber();
                msg = msg + "Column: " + s.GetFrame(0).GetFileColumnNumber();
                report_error(msg);
            }
            finally
            {

                if (cn != null)
                {
                    cn.Dispose();
                }
            }
        }
        /// <summary>
        /// Decodes the bytes straight to h by w pixels, which is cheaper than decoding at full size
        /// and then scaling.
        /// </summary>
        public static BitmapImage resizeImage(byte[] ImageByte,int h,int w)
        {
            BitmapImage myRet = new BitmapImage();
            try
            {
                System.IO.MemoryStream ms = new System.IO.MemoryStream(ImageByte);
                myRet = new BitmapImage();
                myRet.BeginInit();
                myRet.DecodePixelHeight = h;
                myRet.DecodePixelWidth = w;
                myRet.StreamSource = ms;
                // With OnLoad, the whole stream is read during `EndInit`, so the image stays valid
                // after the `MemoryStream` is no longer referenced.
                myRet.CacheOption = BitmapCacheOption.OnLoad;
                myRet.EndInit();
                // Freezing makes the image read-only and usable from threads other than the one
                // that created it.
                myRet.Freeze();
            }
            catch
            {
            }
            return myRet;
        }
        /// <summary>
        /// Returns PNG bytes for the image. When the image's DPI is not 96, it first tries to
        /// rebuild the pixels at 96 DPI from a PNG decode of its source stream. If that path is
        /// skipped or fails, it encodes the image as-is, and it returns null only if that also
        /// fails.
        /// </summary>
        public static byte[] imageToByteArray(BitmapImage imageIn)
        {
            byte[] data=null;
            try
            {
                // The non-short-circuit `|` evaluates both comparisons; the result is the same as
                // `||` here.
                if ((imageIn.DpiY != 96) | (imageIn.DpiX != 96))
                {
                    PngBitmapDecoder decoder = new PngBitmapDecoder(imageIn.StreamSource, BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.Default);
                    if (decoder != null)
                    {
                        BitmapSource bitmapSource = decoder.Frames.First();

                        double dpi = 96;
                        if (bitmapSource.DpiX != 96 || bitmapSource.DpiY != 96)
                        {
                            // The stride assumes 4 bytes per pixel: a 100 x 50 image gives a
                            // stride of 400 and a 20000-byte buffer. If the real pixel format
                            // needs more bytes, `CopyPixels` throws and the catch falls through to
                            // plain encoding.
                            int bytesPerPixel = 4;
                            int bitmapWidth = bitmapSource.PixelWidth;
                            int bitmapHeight = bitmapSource.PixelHeight;
                            int rawStride = bitmapWidth * bytesPerPixel;
                            byte[] myRawImageData = new byte[rawStride * bitmapHeight];
                            bitmapSource.CopyPixels(myRawImageData, rawStride, 0);
                            bitmapSource = BitmapSource.Create(bitmapWidth, bitmapHeight, dpi, dpi, bitmapSource.Format, null, myRawImageData, rawStride);
                            PngBitmapEncoder encoder = new PngBitmapEncoder();
                            encoder.Frames.Add(BitmapFrame.Create(bitmapSource));
                            using (var memoryStream = new System.IO.MemoryStream())
                            {
                                encoder.Save(memoryStream);
                                data = memoryStream.ToArray();
                                // Returning inside the using block still disposes the stream, and
                                // the array already holds a copy of its bytes.
                                return data;
                            }
                        }
                    }
                }
            }
            catch
            {
            }

            // Reached when the DPI is already 96, when the rebuilt decode's frame reports 96 DPI,
            // or after any exception in the rebuild path.
            try
            {
                PngBitmapEncoder encoder = new PngBitmapEncoder();
                encoder.Frames.Add(BitmapFrame.Create(imageIn));
                using (var memoryStream = new System.IO.MemoryStream())
                {
                    encoder.Save(memoryStream);
                    data = memoryStream.ToArray();
                    
                }
            }
            catch
            {
            }
            return data;
        }
        #endregion
        #region "Get ExtToIgnore"
        /// <summary>
        /// Lists the extensions stored in DI_Medical_ptTable in ascending order. On a read failure
        /// the error is logged and the extensions read so far are returned, possibly an empty list.
        /// </summary>
        public static List<string> getExtstoIgnore()
        {
            List<string> ignores = new List<string>();
            SqlConnection cn = new SqlConnection(ConnString);
            try
            {
                cn.Open();
                SqlCommand cmd = new SqlCommand();
                cmd.Connection = cn;
                cmd.CommandText = "select ext from DI_Medical_ptTable order by ext";
                SqlDataReader MyReader = null;
                MyReader = cmd.ExecuteReader();
                while (MyReader.Read())
                {
                    ignores.Add(MyReader.GetString(0).ToString());
                }
                cn.Close();
            }
            catch (Exception c)
            {
                cn.Close();
                cn.Dispose();
                StackTrace s = new StackTrace(c, true);
                string msg = "getExtstoIgnore: An Error was trapped in BOC Phone System Settings GUI.\r\n" + s.GetFrame(0).GetMethod().Name + "\r\n" + c.Message.ToString();
                msg = msg + "Line: " + s.GetFrame(0).GetFileLineNumber() + "Column: " + s.GetFrame(0).GetFileColumnNumber();
                report_error(msg);
            }
            // The success path closes the connection but never disposes it.
            return ignores;
        }
        #endregion
        #region "Registered Phones"
        // the phones of the registered-phones grid, as the messaging window's test-device list names them
        public static void loadSEPSlist()
        {
            // Names are gathered into a local list first, so `SEPSlist` only ever changes by a
            // single reference swap.
            List<string> seps = new List<string>();
            SqlConnection cn = new SqlConnection(ConnString);
            try
            {
                cn.Open();
                SqlDataReader MyReader = new SqlCommand("select name from registeredphones_table where ext is not null order by name", cn).ExecuteReader();
                while (MyReader.Read())
                {
                    seps.Add("Cisco Phone: [" + MyReader.GetString(0) + "]");
                }
            }
            catch (Exception c)
            {
                report_error("loadSEPSlist: An Error was trapped in BOC Phone System Settings GUI.\r\n" + c.Message.ToString());
            }
            finally
            {
                cn.Dispose();
            }
            // The swap also happens after an error, so a failed read leaves `SEPSlist` holding
            // whatever was read before the failure, possibly nothing.
            SEPSlist = seps;
        }
        #endregion
        
        #region "New Serial Getter"
        /// <summary>
        /// Uses WMI to return the serial number of the first motherboard entry that has one. A null
        /// serial makes `ToString` throw, and the loop moves on. With no usable board serial, the
        /// MAC address lookup is used instead.
        /// </summary>
        public static string GetBoardSerNo()
        {
            ManagementObjectSearcher mbs = new ManagementObjectSearcher("root\\CIMV2", "SELECT * FROM Win32_BaseBoard");
            foreach (ManagementObject mo in mbs.Get())
            {
                try
                {
                    // Returning from inside the foreach ends enumeration at the first readable
                    // serial.
                    return mo.GetPropertyValue("SerialNumber").ToString();

                }
                catch
                {

                }

            }
            // For machines without a readable board serial, the identifier comes from the MAC
            // address lookup.
            return getmymacaddress();
        }
        /// <summary>
        /// Walks every network adapter configuration and keeps the last non-null MAC address, so
        /// the choice depends on WMI enumeration order. Returns "" when no adapter has one, and the
        /// machine name when the WMI query throws.
        /// </summary>
        public static string getmymacaddress()
        {
            string macAddresses = "";
            try
            {
                ManagementObjectSearcher searcher = new ManagementObjectSearcher("SELECT * FROM Win32_NetworkAdapterConfiguration");
                foreach (ManagementObject share in searcher.Get())
                {
                    // Adapter configurations without a MAC address leave the previous value in
                    // place.
                    if (share["MacAddress"] != null)
                    {
                        // get MAC address
                        macAddresses = share["MacAddress"].ToString();
                    }
                }
                return macAddresses;
            }
            catch
            {
                return Environment.MachineName.ToString();
            }
        }
        #endregion
        #region "Block System Stuff"
        /// <summary>
        /// Splits `strSource` around the first `strBegin` and the next `strEnd` after it.
        /// `result[0]` is the text between them, and `result[1]` is what follows `strEnd`. For
        /// "x&lt;a&gt;hi&lt;/a&gt;y" with "&lt;a&gt;" and "&lt;/a&gt;" and both flags false, the
        /// result is ["hi", "y"]. If `strBegin` is absent, `result[1]` is the whole source; if
        /// `strEnd` is absent, both entries stay "".
        /// </summary>
        public static string[] GetStringInBetween(string strBegin, string strEnd, string strSource, bool includeBegin, bool includeEnd)
        {
            string[] result = { "", "" };
            int iIndexOfBegin = strSource.IndexOf(strBegin);
            if (iIndexOfBegin != -1)
            {
                // Stepping back by the begin marker's length cancels the forward step on the next
                // line. In the example, index 1 becomes -2, and -2 + 3 = 1 keeps "<a>" at the
                // start of the remaining text.
                if(includeBegin) iIndexOfBegin -= strBegin.Length;
                strSource = strSource.Substring(iIndexOfBegin + strBegin.Length);
                int iEnd = strSource.IndexOf(strEnd);
                if (iEnd != -1)
                {
                    // With `includeEnd` set, the first entry also keeps the end marker, giving
                    // "hi</a>" in the example.
                    int iLen = includeEnd ? iEnd + strEnd.Length : iEnd;
                    result[0] = strSource.Substring(0, iLen);
                    // When the end marker closes the source, nothing follows it and the second
                    // entry stays "".
                    if (iEnd + strEnd.Length < strSource.Length)
                        result[1] = strSource.Substring(iEnd + strEnd.Length);
                }
            }
            else
                result[1] = strSource;

            return result;
        }
        /// <summary>
        /// Connects with Windows integrated authentication to the RALTAVIO database on the server
        /// named in the ServerIP registry value. It sets the sa login's password to the decoded
        /// ServerPassword registry value and unlocks the login in one statement. Failures are
        /// logged.
        /// </summary>
        public static void UnlockSAAccount()
        {
            SqlConnection cn = new SqlConnection("DATABASE=RALTAVIO;MAX POOL SIZE=100000;SERVER=" + MPF.GetKey("ServerIP") + ";Integrated Security=SSPI");
            
            try
            {
                cn.Open();
                SqlCommand cmd = new SqlCommand();
                cmd.Connection = cn;
                // Doubling apostrophes keeps any quote in the password inside the SQL string
                // literal, since the password cannot be passed as a parameter in `ALTER LOGIN`.
                cmd.CommandText = "ALTER LOGIN sa WITH PASSWORD = '" + MPF.base64Decode(MPF.GetKey("ServerPassword")).Replace("'", "''") + "' UNLOCK";
                cmd.ExecuteNonQuery();                
                cn.Close();
                cn.Dispose();

            }
            catch (Exception c)
            {
                cn.Close();
                cn.Dispose();
                StackTrace s = new StackTrace(c, true);
                string msg = "UnlockSAAccount: An Error was trapped in BOC Phone System Settings GUI.\r\n" + s.GetFrame(0).GetMethod().Name + "\r\n" + c.Message.ToString();
                msg = msg + "Line: " + s.GetFrame(0).GetFileLineNumber() + "Column: " + s.GetFrame(0).GetFileColumnNumber();
                report_error(msg);
            }
            finally
            {

                if (cn != null)
                {
                    cn.Dispose();
                }
            }
        }
        #endregion
        #region "CUCMVersion"
        /// <summary>
        /// Maps the installed TSP version to the AXL namespace and database version strings in
        /// `CUCMAXLAPI` and `CUCMVer`. If the registry key is missing, or parsing throws, the
        /// fields keep their current values.
        /// </summary>
        public static void setCUCMver()
        {
            
            string tVersion = "6.1";
            try
            {
                RegistryKey rgstry;
                rgstry = Registry.LocalMachine.OpenSubKey("Software\\Cisco Systems, Inc.\\Cisco TSP");
                if (rgstry != null)
                {
                    tVersion = rgstry.GetValue("TSPVersion").ToString();
                    tVersion = tVersion.Replace("(", ".");
                    tVersion = tVersion.Replace(")", "");
                }
                else
                {
                    // Without the registry key, the method returns before any comparison, so the
                    // initial "6.1" never takes part in the mapping.
                    return;
                }
                int verapi = Convert.ToInt32(tVersion.Split('.')[0]) * 10 + Convert.ToInt32(tVersion.Split('.')[1].Substring(0, 1));

                // The thresholds are checked in ascending order, so the last one passed wins. For
                // 86, the checks for >69, >79 and >84 pass, giving the 8.5 pair. A value of 69 or
                // less changes nothing.
                if (verapi > 69)
                {
                    CUCMAXLAPI = "http://www.cisco.com/AXL/API/7.0";
                    CUCMVer = "CUCM:DB ver=7.0";
                }
                if (verapi > 79)
                {
                    CUCMAXLAPI = "http://www.cisco.com/AXL/API/8.0";
                    CUCMVer = "CUCM:DB ver=8.0";
                }
                if (verapi > 84)
                {
                    CUCMAXLAPI = "http://www.cisco.com/AXL/API/8.5";
                    CUCMVer = "CUCM:DB ver=8.5";
                }
                if (verapi > 89)
                {
                    CUCMAXLAPI = "http://www.cisco.com/AXL/API/9.0";
                    CUCMVer = "CUCM:DB ver=9.0";
                }
                if (verapi > 90)
                {
                    CUCMAXLAPI = "http://www.cisco.com/AXL/API/9.1";
                    CUCMVer = "CUCM:DB ver=9.1";
                }
                if (verapi > 99)
                {
                    CUCMAXLAPI = "http://www.cisco.com/AXL/API/10.0";
                    CUCMVer = "CUCM:DB ver=10.0";
                }
                if (verapi > 104)
                {
                    CUCMAXLAPI = "http://www.cisco.com/AXL/API/10.5";
                    CUCMVer = "CUCM:DB ver=10.0";
                }
                if (verapi > 109)
                {
                    CUCMAXLAPI = "http://www.cisco.com/AXL/API/11.0";
                    CUCMVer = "CUCM:DB ver=11.0";
                }
                if (verapi > 114)
                {
                    CUCMAXLAPI = "http://www.cisco.com/AXL/API/11.5";
                    CUCMVer = "CUCM:DB ver=11.5";
                }
                if (verapi > 119)
                {
                    CUCMAXLAPI = "http://www.cisco.com/AXL/API/12.0";
                    CUCMVer = "CUCM:DB ver=12.0";
                }
                if (verapi > 124)
                {
                    CUCMAXLAPI = "http://www.cisco.com/AXL/API/12.5";
                    CUCMVer = "CUCM:DB ver=12.5";
                }



            }
            catch
            {
            }
        }
        #endregion
        #region "WEBSITE STUFF"
        /// <summary>
        /// Fetches a URL and returns the whole response body as text. Any failure, including an
        /// error HTTP status raised as a `WebException`, returns "".
        /// </summary>
        public static string GetPageContent(string url)
        {
            
            try
            {
                
                
                string strContents = null;
            
                WebRequest oReq = HttpWebRequest.Create(url);
                WebResponse oResp = oReq.GetResponse();
                Stream SourceStream = oResp.GetResponseStream();
                StreamReader objReader = new StreamReader(SourceStream);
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
        /// Returns the text between the first "Result:" and the next "&lt;/span&gt;" after it, with
        /// the "Result:" label removed. If "Result:" is missing, `Substring(-1)` throws and "" is
        /// returned; a missing "&lt;/span&gt;" also gives "".
        /// </summary>
        public static string ParsePage(string page)
        {
            try
            {
                int i = 0;
                // After cutting at the label's position, the search for the closing tag starts
                // from the label, so an earlier closing tag is skipped.
                i = page.IndexOf("Result:");
                page = page.Substring((i));
                i = page.IndexOf("</span>");
                page = page.Substring(0, i);
                page = page.Replace("Result:", "");
                return page;
            }
            catch
            {
                return "";
            }
        }
        /// <summary>
        /// Builds a WPF image from a vCard photo element of the agsXMPP library. It tries inline
        /// Base64 in BINVAL first, then an external URI in EXTVAL, then Base64 text held directly
        /// in the element. Returns null when the photo is null, has none of these, or fails to
        /// decode.
        /// </summary>
        public static BitmapImage ImageFromPhoto(agsXMPP.protocol.iq.vcard.Photo photo)
        {
            try
            {
                if (photo == null)
                {
                    return null;
                }
                else if (photo.HasTag("BINVAL"))
                {
                    // Inline data is decoded from Base64 and loaded with OnLoad, so the image does
                    // not depend on the stream afterwards.
                    byte[] data = Convert.FromBase64String(photo.GetTag("BINVAL"));
                    System.IO.MemoryStream ms = new System.IO.MemoryStream(data, 0, data.Length);
                    BitmapImage ret = new BitmapImage();
                    ret.BeginInit();
                    ret.CacheOption = BitmapCacheOption.OnLoad;
                    ret.StreamSource = ms;
                    ret.EndInit();
                    return ret;
                }
                else if (photo.HasTag("EXTVAL"))
                {
                    BitmapImage ret = new BitmapImage();
                    ret.BeginInit();
                    ret.CacheOption = BitmapCacheOption.OnLoad;

                    // An EXTVAL that is not a valid absolute URI throws, and the method returns
                    // null. With OnLoad, a remote image is fetched during `EndInit`.
                    ret.UriSource = new Uri(photo.GetTag("EXTVAL"));
                    ret.EndInit();
                    return ret;
                }
                else if (photo.TextBase64.Length > 0)
                {
                    // This branch checks `TextBase64` but decodes `Value`, the element's own text
                    // content.
                    byte[] data = Convert.FromBase64String(photo.Value);
                    System.IO.MemoryStream ms = new System.IO.MemoryStream(data, 0, data.Length);
                    BitmapImage ret = new BitmapImage();
                    ret.CacheOption = BitmapCacheOption.OnLoad;
                    ret.BeginInit();
                    ret.StreamSource = ms;
                    ret.EndInit();
                    return ret;
                }
                else
                {
                    return null;
                }
            }
            catch
            {
                return null;
            }
        }
        #endregion
        #region "Python Check"
        /// <summary>
        /// Returns true when a fixed update page can be fetched and its text contains "PRODUCT" in
        /// any letter case. `GetPageContent` returns "" on failure, so no connection simply gives
        /// false.
        /// </summary>
        public static bool CheckForInternet()
        {
            bool y = false;
            try
            {
                if (GetPageContent("http://www.lanlevel.com/boc/boc3/update.txt").ToUpper().Contains("PRODUCT"))
                {
                    y = true;
                }
            }
            catch
            {
            }
            return y;
        }
        #endregion

        #region "Bridge Page Calls"
        /// <summary>
        /// Refreshes the single deployment row and the single pfor-settings row. It first reads the
        /// stored values as fallbacks, then fetches the current values from web pages. Empty or
        /// unusable remote values are replaced by the stored ones, and the results are written back
        /// only when the guards below pass. Any network or parse failure leaves the later fields at
        /// whatever they held at that point.
        /// </summary>
        public static void updateDeploymentInfo()
        {
            try
            {
                // Switches the calling thread's culture to en-US for the rest of that thread's
                // life, which also affects date and number formatting in code that runs after this
                // call.
                Thread.CurrentThread.CurrentCulture = new CultureInfo("en-US");
            }
            catch
            {
            }
            string version_client = "";
            string version_text = "";
            string pkey = "";
            string mycomp = "";
            string cenddate = "";
            string wt = "";
            string lcount = "";
            string lc = "";
            string cendDate1 = "";
            string lc1 = "";
            string mycompregpost = "";
            string cendDateDecoded = "";
            // The stored end date is kept in its Base64 form, to be written back unchanged if the
            // fetched date turns out invalid.
            try
            {
                cendDate1 = MPF.getDeploymentInfo("cenddate");
            }
            catch
            {
            }
            // Stored license count and end date are decoded, and the stored company is read as-is,
            // to serve as fallbacks for empty web results.
            try
            {
                lc1 = MPF.base64Decode(MPF.getDeploymentInfo("clc"));
                mycompregpost = MPF.getDeploymentInfo("mycompany");
                cendDateDecoded = MPF.base64Decode(MPF.getDeploymentInfo("cenddate"));
                
            }
            catch
            {
            }
            // `GetLatestVersion` goes through `GetPageContent` and `ParsePage`, which catch their
            // own failures, so a page that cannot be fetched normally comes back as "" rather than
            // "Error".
            try
            {
                pkey = MyRegKey.GetValue("ProductKey").ToString();
                mycomp = GetLatestVersion("http://lanlevel.com/boc8675/MyCompanyFromProduct.aspx?id=" + pkey);
                version_text = GetLatestVersion("http://lanlevel.com/boc8675/whatsnew.aspx");
                version_client = GetLatestVersion("http://lanlevel.com/boc8675/version.aspx").Trim();
                lc = GetLatestVersion("http://lanlevel.com/boc8675/version_thin.aspx").Trim();
                cenddate = GetLatestVersion("http://lanlevel.com/boc8675/ContractEndsFromProduct.aspx?id=" + pkey);
                wt = GetLatestVersion("http://lanlevel.com/boc8675/thincount.aspx?pk=" + pkey);
                lcount = GetLatestVersion("http://lanlevel.com/boc8675/thickcount.aspx?pk=" + pkey);
                try
                {

                    // Empty web results fall back to the values already stored in
                    // deploymentinfo_table.
                    if (string.IsNullOrEmpty(lcount))
                    {
                        lcount = lc1;
                    }
                    if (string.IsNullOrEmpty(mycomp))
                    {
                        mycomp = mycompregpost;
                    }
                    if (string.IsNullOrEmpty(cenddate))
                    {
                        cenddate = cendDateDecoded;
                    }
                   
                }
                catch
                {
                }
                // A count that is below 1 or not numeric, for example "0" or "", falls back to the
                // stored decoded count.
                try
                {
                    if (Convert.ToInt32(lcount) < 1)
                    {
                        lcount = lc1;
                    }
                }
                catch
                {
                    lcount = lc1;
                }
                
                    // The end date, web count and license count are stored Base64-encoded, and
                    // `getDeploymentInfo` callers decode them.
                    cenddate = MPF.base64Encode(cenddate);
               
                
                    wt = MPF.base64Encode(wt);
               
                    lcount = MPF.base64Encode(lcount);
               
                DateTime x111 = System.DateTime.Now;
                // Normalises the end date by parsing it as en-US and re-encoding the
                // `DateTime.ToString` text. If parsing throws, the outer catch skips this step and
                // `cenddate` keeps its encoded unparsed value.
                x111 = DateTime.Parse(MPF.base64Decode(cenddate), new CultureInfo("en-US"));
                cenddate = MPF.base64Encode(x111.ToString());
            }
            catch
            {
            }
        
            SqlConnection cn = new SqlConnection(MPF.ConnString);
            try
            {
                cn.Open();
                try
                {
                    SqlCommand cmd = new SqlCommand();
                    cmd.Connection = cn;
                    try
                    {
                        // If the decoded date is not a valid date, the value stored before this
                        // run is written back instead. If that read had failed too, its "Error"
                        // text decodes to "", and the empty-date check below then blocks the
                        // write.
                        if (!(MPF.IsDate(MPF.base64Decode(cenddate))))
                        {
                            cenddate = cendDate1;
                        }
                    }
                    catch
                    {
                    }
                    // The deployment row is replaced only when the client version, the license
                    // count and the end date all passed their checks; otherwise the existing row
                    // stays.
                    if (version_client != "Error")
                    {
                        if (MPF.base64Decode(lcount) != "Error")
                        {
                            if (!(MPF.base64Decode(cenddate).Contains("Error")))
                            {
                                if (!(string.IsNullOrEmpty(MPF.base64Decode(cenddate))))
                                {
                                    // Deleting before inserting keeps deploymentinfo_table at one
                                    // row, which is the row `getDeploymentInfo` reads first.
                                    cmd.CommandText = "delete from deploymentinfo_table";
                                    cmd.ExecuteNonQuery();
                                    cmd.CommandText = "insert into deploymentinfo_table(clientver,whatsnew,productkey,mycompany,cenddate,clc) values (@clientver,@whatsnew,@productkey,@mycompany,@cenddate,@clc)";
                                    cmd.Parameters.AddWithValue("@clientver", version_client);
                                    cmd.Parameters.AddWithValue("@whatsnew", version_text);
                                    cmd.Parameters.AddWithValue("@productkey", pkey);
                                    cmd.Parameters.AddWithValue("@mycompany", mycomp);
                                    cmd.Parameters.AddWithValue("@cenddate", cenddate);
                                    cmd.Parameters.AddWithValue("@clc", lcount);
                                    cmd.ExecuteNonQuery();
                                }
                            }
                        }
                    }
                
                    // The pfor-settings row is refreshed independently of the deployment row,
                    // guarded only by the version and count values.
                    if (lc != "Error")
                    {
                        if (MPF.base64Decode(wt) != "Error")
                        {
                            // Clearing removes the deployment parameters added above, so this
                            // command sends only its own two parameters.
                            cmd.Parameters.Clear();
                            cmd.CommandText = "delete from pforsettings_table";
                            cmd.ExecuteNonQuery();
                            cmd.CommandText = "insert into pforsettings_table(licensecount, version) values (@licensecount,@version)";
                            cmd.Parameters.AddWithValue("@licensecount", wt);
                            cmd.Parameters.AddWithValue("@version", lc);
                            cmd.ExecuteNonQuery();
                        }
                    }
                   
                    cn.Close();
                   
                }
                catch
                {
                    cn.Close();
                }
                finally
                {
                    if (cn != null)
                    {
                        cn.Dispose();
                    }
                }
            }
            catch (Exception x)
            {
                StackTrace s = new StackTrace(x, true);
                string msg = "updateDeploymentInfo: An Error was trapped in BOC Tapi Service.\r\n";
                msg = msg + s.GetFrame(0).GetMethod().Name + "\r\n" + x.Message.ToString();
                MPF.report_error(msg + "Line: " + s.GetFrame(0).GetFileLineNumber() + "Column: " + s.GetFrame(0).GetFileColumnNumber());
                
            }
        }
        /// <summary>
        /// Fetches a page and returns the text after its "Result:" label, trimmed by `ParsePage`.
        /// "Error" is returned only if something outside those two helpers throws; fetch and parse
        /// failures come back as "".
        /// </summary>
        public static string GetLatestVersion(string wpage)
        {
            string ans = "0";
            string wwww = null;
            string theWebPage = null;
            try
            {
                wwww = wpage;
                // `ans` is always "0" at this point, so the page is fetched on every call.
                if (ans == "0")
                {
                    theWebPage = MPF.GetPageContent(wwww);
                }
                theWebPage = MPF.ParsePage(theWebPage);
                return theWebPage;
            }
            catch
            {
                return "Error";
            }
        }
        #endregion
        #region "System Stuff"
        /// <summary>
        /// Tests whether the object's text parses as a date under en-US rules, so month-first text
        /// passes and day-first text with a day above 12 fails. A null object throws outside the
        /// try block.
        /// </summary>
        public static bool IsDate(object obj)
        {
            try
            {
                // Like `updateDeploymentInfo`, this changes the calling thread's culture
                // permanently, not only for this check.
                Thread.CurrentThread.CurrentCulture = new CultureInfo("en-US");
            }
            catch
            {
            }
            string strDate = obj.ToString();
            try
            {
                DateTime dt = DateTime.Parse(strDate);
                // Parsed values equal to `DateTime.MinValue` or `DateTime.MaxValue` count as not a
                // date.
                if (dt != DateTime.MinValue && dt != DateTime.MaxValue)
                {
                    return true;
                }
                return false;
            }
            catch
            {                
                return false;
            }
        }
        #endregion
        #region "Purge Extension Groups"
        /// <summary>
        /// Logs through `report_error`, which also increments `NumberofErrors`, then deletes every
        /// extension-group row whose range starts and ends on the same number.
        /// </summary>
        public static void purgeEG()
        {
            try
            {
                report_error("Purging Server Created Extension Groups");
                // `RunSQLScript` logs its own failures, so the empty catch here only covers
                // exceptions from the logging call itself.
                RunSQLScript(MPF.ConnString, "delete from tapilocations_table where startnum = endnum");                
            }
            catch
            {
            }
        }
        #endregion
        #region "CRM INIT"
        /// <summary>
        /// Builds the CRM client from registry settings: a host string and a base URL ending in
        /// "/", from which the discovery and organization service URLs are made. Any failure leaves
        /// `myCrm` unchanged.
        /// </summary>
        public static void InitCRM()
        {
            try
            {
                string url = MPF.GetKey("CRMServer");
                string url2 = MPF.GetKey("CRMServer");
                if (url.Contains("https"))
                {
                    url = url + ":443";
                }
                url = url.Replace("https://", "").Replace("http://", "").Replace("/", "");
                if (!url2.EndsWith("/"))
                {
                    url2 = url2 + "/";
                }
                MPF.report_info(url + " - " + url2);
                // The CRM password is stored Base64-encoded in the registry and decoded here
                // before use.
                myCrm = new BridgeCrm.BridgeCRMClass(url, MPF.GetKey("CRMOrg"), url2 + "XRMServices/2011/Discovery.svc", url2 + MPF.GetKey("CRMOrg") + "/XRMServices/2011/Organization.svc", MPF.GetKey("CRMUser"), MPF.GetKey("CRMDomain"), MPF.base64Decode(MPF.GetKey("CRMPassword")), MPF.GetKey("CRMAuth"));
            }
            catch
            {
            }
        }
        #endregion

        /// <summary>
        /// Loads an extension's stored picture, decodes it at 32 and 16 pixels, writes both sizes
        /// as PNG files under C:\temp, and returns the 32-pixel image. Returns null when no picture
        /// exists or the load fails. The 32-pixel image is still returned if only the file writes
        /// fail, because `bit` is assigned before them.
        /// </summary>
        public static BitmapImage getimageFromSQL(string ext)
        {
            try
            {
                // Characters that are not allowed in Windows file names are removed, because `ext`
                // becomes part of the output file names; the same characters are also removed from
                // the value used in the query.
                ext = ext.Replace("\\", "");
                ext = ext.Replace("/", "");
                ext = ext.Replace(":", "");
                ext = ext.Replace("*", "");
                ext = ext.Replace("?", "");
                ext = ext.Replace("\"", "");
                ext = ext.Replace("<", "");
                ext = ext.Replace(">", "");
                ext = ext.Replace("|", "");
                ext = ext.Replace("\"", "");
            }
            catch
            {
            }
            BitmapImage bit = null;
            BitmapImage smbit = null;
            SqlConnection cn = new SqlConnection(ConnString);
            try
            {
                cn.Open();
                SqlCommand picCmd = new SqlCommand("select ext, pic from pictures_table where ext=@ext", cn);
                picCmd.Parameters.AddWithValue("@ext", ext ?? "");
                SqlDataAdapter da1 = new SqlDataAdapter(picCmd);
                DataSet ds1 = new DataSet();
                da1.Fill(ds1, "pictures_table");
                int RowCnt = ds1.Tables["pictures_table"].Rows.Count;
                if (RowCnt > 0)
                {
                    byte[] rawImageData = new byte[0];
                    // If several rows match, the last one filled into the table is used.
                    rawImageData = (byte[])ds1.Tables["pictures_table"].Rows[RowCnt - 1]["pic"];

                    System.IO.MemoryStream ms = new System.IO.MemoryStream(rawImageData);
                    System.IO.MemoryStream ms1 = new System.IO.MemoryStream(rawImageData);
                    bit = new BitmapImage();
                    smbit = new BitmapImage();
                    bit.BeginInit();
                    // Both decodes read the same bytes through separate streams, because each
                    // `BitmapImage` consumes its own stream source.
                    bit.DecodePixelHeight = 32;
                    bit.DecodePixelWidth = 32;
                    bit.StreamSource = ms;
                    bit.CacheOption = BitmapCacheOption.OnLoad;
                    bit.EndInit();
                    bit.Freeze();
                    smbit.BeginInit();
                    smbit.DecodePixelHeight = 16;
                    smbit.DecodePixelWidth = 16;
                    smbit.StreamSource = ms1;
                    smbit.CacheOption = BitmapCacheOption.OnLoad;
                    smbit.EndInit();
                    smbit.Freeze();

                    PngBitmapEncoder encoder = new PngBitmapEncoder();
                    // Writing fails if C:\temp does not exist, and that failure is logged by the
                    // catch below. Existing files are overwritten because of FileMode.Create.
                    string fileNameWithPath = @"C:\temp\" + ext + ".png";
                    encoder.Frames.Add(BitmapFrame.Create(bit));
                    using (var fileStream = new System.IO.FileStream(fileNameWithPath, System.IO.FileMode.Create))
                    {
                        encoder.Save(fileStream);
                    }
                    PngBitmapEncoder encoder1 = new PngBitmapEncoder();
                    string fileNameWithPath1 = @"C:\temp\" + ext + "small.png";
                    encoder1.Frames.Add(BitmapFrame.Create(smbit));
                    using (var fileStream1 = new System.IO.FileStream(fileNameWithPath1, System.IO.FileMode.Create))
                    {
                        encoder1.Save(fileStream1);
                    }
                }
            }
            catch (Exception c)
            {
                StackTrace s = new StackTrace(c, true);
                string msg = "Globals.getimageFromSQL: An Error was trapped in BOC Phone System Settings GUI.\r\n" + c.Source.ToString() + "\r\n";
                msg = msg + s.GetFrame(0).GetMethod().Name + "\r\n" + c.Message.ToString() + "\r\n";
                msg = msg + "Line: " + s.GetFrame(0).GetFileLineNumber();
                msg = msg + "Column: " + s.GetFrame(0).GetFileColumnNumber();
                report_error(msg);
            }
            finally
            {
                cn.Close();
                cn.Dispose();
            }
            return bit;
        }
        #region "My Id from CUCM"
        /// <summary>
        /// Returns the address of the last shared-line row whose primary extension matches. When no
        /// row matches or the query fails, the initial value of `cls` is returned unchanged.
        /// </summary>
        public static string getSEPFromPrimartEXT(string ext)
        {
            string cls = "2098234098234092834";
            SqlConnection cn = new SqlConnection(ConnString);
            try
            {
                cn.Open();
                SqlCommand cmd = new SqlCommand();
                cmd.Connection = cn;
                cmd.CommandText = "select address from sharedlines_table where primaryext=@ext";
                cmd.Parameters.AddWithValue("@ext", ext ?? "");
                SqlDataReader MyReader = null;
                MyReader = cmd.ExecuteReader();
                // Each row overwrites `cls`, so with several matches the row read last wins.
                while (MyReader.Read())
                {
                    cls = MyReader.GetString(0).ToString();
                }
                cn.Close();
            }
            catch (Exception c)
            {
                cn.Close();
                cn.Dispose();
                StackTrace s = new StackTrace(c, true);
                string msg = "getSEPFRomPimaryEXT: An Error was trapped in BOC Phone System Settings GUI.\r\n" + s.GetFrame(0).GetMethod().Name + "\r\n" + c.Message.ToString();
                msg = msg + "Line: " + s.GetFrame(0).GetFileLineNumber() + "Column: " + s.GetFrame(0).GetFileColumnNumber();
                report_error(msg);
            }
            finally
            {
                cn.Dispose();
            }
            return cls;
        }
        #endregion
    }
}
