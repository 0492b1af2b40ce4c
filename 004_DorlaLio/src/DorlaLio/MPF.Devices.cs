/*
 * Static helpers read and write rows in the RALTAVIO SQL Server database for devices, forwards,
 * shared channels, status, deployment files and extension lookups, plus two helpers that split an
 * address at '@' and one that reads a Windows service state. Nearly every database method builds
 * its own SqlConnection from the shared PServerIP, PServerUser and PServerPassword values, opens
 * it, runs one parameterised command, and disposes the connection in finally, or in the catch and
 * the normal path for the methods without one. Errors are mostly caught inside, reported through
 * report_error with the first stack frame's method, line and column, and turned into a fixed
 * fallback value, so callers normally get a value rather than an exception.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.Diagnostics;
using System.IO;
using System.Management;
using System.Reflection;
using System.ServiceProcess;
using System.Reflection.Emit;
using PhoneNumbers;
using System.DirectoryServices;

namespace DorlaLio
{
    internal partial class MPF
    {
        /// <summary>
        /// Inserts a device row whose location comes from GetLocation when the caller passes none,
        /// and whose name comes from GetName(number) rather than the name argument; the name
        /// argument only reaches SetCIDLookup. The number is written to both the number and dial
        /// columns.
        /// </summary>
        public static void DeviceAdd(string devicetype, string number, string name, string server)
        {
            try
            {
                // A failure inside GetLocation is swallowed, so server stays empty or null and is
                // stored as "" by the null-coalescing parameter below.
                if (string.IsNullOrEmpty(server))
                {
                    server = GetLocation(number);
                }
            }
            catch { }
            SqlConnection conn = new SqlConnection("DATABASE=RALTAVIO;MAX POOL SIZE=100000;SERVER=" + PServerIP + ";user id=" + PServerUser + ";password=" + PServerPassword);
            try
            {
                // SetCIDLookup runs before the "XX" check, so it is called even for numbers that
                // never get a devices_table row; its exceptions are discarded.
                try { SetCIDLookup(number, name); } catch { }
                // A null number throws here; that exception is caught below and the method returns
                // without a report.
                if (!number.Contains("XX"))
                {
                    conn.Open();
                    SqlCommand cmd = new SqlCommand();
                    cmd.Connection = conn;
                    cmd.CommandText = "insert into devices_table(server, devicetype, number, name, dial) values (@server, @devicetype, @number, @name, @number)";
                    cmd.Parameters.AddWithValue("@server", server ?? "");
                    cmd.Parameters.AddWithValue("@devicetype", devicetype ?? "");
                    cmd.Parameters.AddWithValue("@number", number);
                    cmd.Parameters.AddWithValue("@name", GetName(number) ?? "");

                    // Only the command text is logged; parameter values do not appear in the debug
                    // output.
                    if (RALTAVIODebugMode) report_info("DeviceAdd\r\n" + cmd.CommandText);
                    cmd.ExecuteNonQuery();
                    conn.Close();
                    conn.Dispose();
                    cmd.Dispose();
                }
            }
            catch (Exception)
            {
                conn.Close();
                conn.Dispose();
            }
            finally
            {
                // Dispose runs on every path; calling it again after an earlier Close/Dispose is
                // allowed for SqlConnection and has no further effect.
                conn.Dispose();
            }
            return;
        }

        /// <summary>
        /// Same insert as DeviceAdd, but the location column is the literal 'No Location' and the
        /// stored name is the caller's name argument instead of a value looked up from the number.
        /// </summary>
        public static void DeviceAddManual(string devicetype, string number, string name)
        {
            // The caller-id call happens before the connection is built and before the "XX"
            // filter, so it runs for every number, including null or "XX" numbers.
            try { SetCIDLookup(number, name); } catch { }
            SqlConnection conn = new SqlConnection("DATABASE=RALTAVIO;MAX POOL SIZE=100000;SERVER=" + PServerIP + ";user id=" + PServerUser + ";password=" + PServerPassword);
            try
            {
                if (!number.Contains("XX"))
                {
                    conn.Open();
                    SqlCommand cmd = new SqlCommand();
                    cmd.Connection = conn;
                    cmd.CommandText = "insert into devices_table(server, devicetype, number, name, dial) values ('No Location', @devicetype, @number, @name, @number)";
                    cmd.Parameters.AddWithValue("@devicetype", devicetype ?? "");
                    cmd.Parameters.AddWithValue("@number", number);
                    cmd.Parameters.AddWithValue("@name", name ?? "");

                    if (RALTAVIODebugMode) report_info("DeviceAdd\r\n" + cmd.CommandText);
                    cmd.ExecuteNonQuery();
                    conn.Close();
                    conn.Dispose();
                    cmd.Dispose();
                }
            }
            catch (Exception)
            {
                conn.Close();
                conn.Dispose();
            }
            finally
            {
                conn.Dispose();
            }
            return;
        }

        /// <summary>
        /// Refreshes a device's location and name only when ArCurDevName reports false for the
        /// current looked-up name and GetName still differs from DeviceName; otherwise nothing
        /// touches the database.
        /// </summary>
        public static void DeviceUpdate(string number)
        {
            if (!ArCurDevName(number, GetName(number)))
            {
                SqlConnection conn = new SqlConnection("DATABASE=RALTAVIO;MAX POOL SIZE=100000;SERVER=" + PServerIP + ";user id=" + PServerUser + ";password=" + PServerPassword);
                try
                {
                    if (!number.Contains("XX"))
                    {
                        // GetName is called again here and once more for the parameter, so the
                        // value written is whatever the third call returns.
                        if (GetName(number) != DeviceName(number))
                        {
                            conn.Open();
                            SqlCommand cmd = new SqlCommand();
                            cmd.Connection = conn;
                            // The subquery makes the update a no-op for numbers listed in the
                            // exclusion table, even though the WHERE on number matches.
                            cmd.CommandText = "update devices_table set server=@server, name=@name where number=@number and @number not in (select ext from MelleTec_ptTable)";
                            cmd.Parameters.AddWithValue("@server", GetLocation(number) ?? "");
                            cmd.Parameters.AddWithValue("@name", GetName(number) ?? "");
                            cmd.Parameters.AddWithValue("@number", number);
                            if (RALTAVIODebugMode) report_info("DeviceUpdate\r\n" + cmd.CommandText);
                            cmd.ExecuteNonQuery();
                            conn.Close();
                            conn.Dispose();
                            cmd.Dispose();
                        }
                    }
                }
                catch (Exception ex)
                {
                    conn.Close();
                    conn.Dispose();
                    // StackTrace built from the exception with file info: GetFileLineNumber and
                    // GetFileColumnNumber return 0 when no debug symbols are available, so the
                    // report may show "Line: 0".
                    StackTrace stackTrace2 = new StackTrace(ex, true);
                    report_error("DeviceUpdate: An Error was trapped in RALTAVIO Tapi Service.\r\n" + stackTrace2.GetFrame(0).GetMethod().Name + "\r\n" + ex.Message.ToString() + "Line: " + stackTrace2.GetFrame(0).GetFileLineNumber().ToString() + "Column: " + stackTrace2.GetFrame(0).GetFileColumnNumber().ToString());
                }
                finally
                {
                    conn.Dispose();
                }
            }
            return;
        }

        /// <summary>
        /// Removes every devices_table row for the number; a null number becomes "" and so only
        /// matches rows whose number is an empty string.
        /// </summary>
        public static void DeviceDelete(string number)
        {
            SqlConnection conn = new SqlConnection("DATABASE=RALTAVIO;MAX POOL SIZE=100000;SERVER=" + PServerIP + ";user id=" + PServerUser + ";password=" + PServerPassword);
            try
            {
                conn.Open();
                SqlCommand cmd = new SqlCommand();
                cmd.Connection = conn;
                cmd.CommandText = "delete from devices_table where number=@number";
                cmd.Parameters.AddWithValue("@number", number ?? "");
                if (RALTAVIODebugMode) report_info("DeviceDelete\r\n" + cmd.CommandText);
                cmd.ExecuteNonQuery();
                conn.Close();
            }
            catch (Exception ex)
            {
                conn.Close();
                conn.Dispose();
                StackTrace stackTrace2 = new StackTrace(ex, true);
                report_error("DeleteDevice:An Error was trapped in RALTAVIO Tapi Service.\r\n" + stackTrace2.GetFrame(0).GetMethod().Name + "\r\n" + ex.Message.ToString() + "Line: " + stackTrace2.GetFrame(0).GetFileLineNumber().ToString() + "Column: " + stackTrace2.GetFrame(0).GetFileColumnNumber().ToString());
            }
            finally
            {
                conn.Dispose();
            }
            return;
        }

        /// <summary>
        /// Looks up a Windows service through WMI's Win32_Service class and returns its State text,
        /// comparing names case-insensitively by lowering both sides.
        /// </summary>
        public static string ServiceStatus(string ServiceName)
        {
            ManagementClass managementClass = new ManagementClass("Win32_Service");
            // Enumerates every installed service until a name matches; a null ServiceName throws
            // at ToLower and leaves the method uncaught.
            foreach (ManagementObject mo in managementClass.GetInstances())
            {
                if ((mo.GetPropertyValue("Name").ToString()).ToLower() == ServiceName.ToLower())
                {
                    return mo.GetPropertyValue("State").ToString();
                }
            }
            // A service that is not installed is reported the same way as one that is installed
            // and stopped.
            return "Stopped";
        }

        /// <summary>
        /// Counts all rows in calls_table; on any database failure the error is reported and 1 is
        /// returned instead of a count.
        /// </summary>
        public static int CurrentCalls()
        {
            SqlConnection conn = new SqlConnection("DATABASE=RALTAVIO;MAX POOL SIZE=100000;SERVER=" + PServerIP + ";user id=" + PServerUser + ";password=" + PServerPassword);
            try
            {
                SqlCommand cmd = new SqlCommand();
                cmd.Connection = conn;
                cmd.CommandText = "select count(*) from calls_table";
                conn.Open();
                // ExecuteScalar returns the single count(*) value, which Convert.ToInt32 turns
                // from the boxed result into an int.
                int numcalls = Convert.ToInt32(cmd.ExecuteScalar());
                conn.Close();
                return numcalls;
            }
            catch (Exception ex)
            {
                conn.Close();
                conn.Dispose();
                StackTrace stackTrace2 = new StackTrace(ex, true);
                report_error("CurrentCalls: An Error was trapped in RALTAVIO Tapi Service.\r\n" + stackTrace2.GetFrame(0).GetMethod().Name + "\r\n" + ex.Message.ToString() + "Line: " + stackTrace2.GetFrame(0).GetFileLineNumber().ToString() + "Column: " + stackTrace2.GetFrame(0).GetFileColumnNumber().ToString());
                return 1;
            }
            finally
            {
                conn.Dispose();
            }
        }

        /// <summary>
        /// Returns the forwardto target for an extension, or "" when there is no forward or the
        /// query fails; failures are not reported.
        /// </summary>
        public static string ForwardExt(string ext)
        {
            SqlConnection conn = new SqlConnection("DATABASE=RALTAVIO;MAX POOL SIZE=100000;SERVER=" + PServerIP + ";user id=" + PServerUser + ";password=" + PServerPassword);
            var forwardstring = "";
            try
            {
                conn.Open();
                SqlCommand cmd = new SqlCommand();
                cmd.Connection = conn;
                cmd.CommandText = "select forwardto from forwards_table where forwardfrom=@ext";
                cmd.Parameters.AddWithValue("@ext", ext ?? "");
                SqlDataReader rdr = null;
                rdr = cmd.ExecuteReader();
                // When several rows match, each Read overwrites the value, so the last row
                // returned wins; with no rows the initial "" is kept.
                while (rdr.Read())
                {
                    // A NULL forwardto makes GetString throw, which lands in the catch and yields
                    // "".
                    forwardstring = rdr.GetString(0);
                }
                conn.Close();
                return forwardstring;
            }
            catch (Exception)
            {
                conn.Close();
                conn.Dispose();
                return "";
            }
            finally
            {
                conn.Dispose();
            }
        }

        /// <summary>
        /// True when calls_table has a row for this channel whose extension is listed in
        /// treatasshared_table; the ext argument is not used by the query.
        /// </summary>
        public static Boolean ChannelisShared(string chan, string ext)
        {
            SqlConnection conn = new SqlConnection("DATABASE=RALTAVIO;MAX POOL SIZE=100000;SERVER=" + PServerIP + ";user id=" + PServerUser + ";password=" + PServerPassword);
            try
            {
                bool isShared = false;
                conn.Open();
                SqlCommand cmd = new SqlCommand();
                cmd.Connection = conn;
                cmd.CommandText = "select channel from calls_table where channel=@chan and extension in (select ext from treatasshared_table)";
                cmd.Parameters.AddWithValue("@chan", chan ?? "");
                if (RALTAVIODebugMode) report_info("ChannelisShared\r\n" + cmd.CommandText);
                SqlDataReader rdr = null;
                rdr = cmd.ExecuteReader();
                // HasRows false short-circuits to false; otherwise the first Read succeeds and
                // sets true, so any match of one or more rows gives true.
                if (rdr.HasRows == false)
                {
                    isShared = false;
                }
                else if (rdr.Read())
                {
                    isShared = true;
                }
                conn.Close();
                return isShared;
            }
            catch (Exception ex)
            {
                conn.Close();
                conn.Dispose();
                StackTrace stackTrace2 = new StackTrace(ex, true);
                report_error("ChannelisShared: An Error was trapped in RALTAVIO Tapi Service.\r\n" + stackTrace2.GetFrame(0).GetMethod().Name + "\r\n" + ex.Message.ToString() + "Line: " + stackTrace2.GetFrame(0).GetFileLineNumber().ToString() + "Column: " + stackTrace2.GetFrame(0).GetFileColumnNumber().ToString());
                return false;
            }
            finally
            {
                conn.Dispose();
            }
        }

        /// <summary>
        /// Existence check on status_table by exten; null or empty input returns false without
        /// building a connection.
        /// </summary>
        public static Boolean StatusExists(string ext)
        {
            if (string.IsNullOrEmpty(ext))
            {
                return false;
            }
            SqlConnection conn = new SqlConnection("DATABASE=RALTAVIO;MAX POOL SIZE=100000;SERVER=" + PServerIP + ";user id=" + PServerUser + ";password=" + PServerPassword);
            try
            {
                bool exists = false;
                // Extensions containing "XX" are never queried and report false, the same answer
                // as a missing row.
                if (!ext.Contains("XX"))
                {
                    conn.Open();
                    SqlCommand cmd = new SqlCommand();
                    cmd.Connection = conn;
                    cmd.CommandText = "select exten from status_table where exten=@ext";
                    cmd.Parameters.AddWithValue("@ext", ext);
                    if (RALTAVIODebugMode) report_info("StatusExists\r\n" + cmd.CommandText);
                    SqlDataReader rdr = null;
                    rdr = cmd.ExecuteReader();
                    if (rdr.HasRows == false)
                    {
                        exists = false;
                    }
                    else if (rdr.Read())
                    {
                        exists = true;
                    }
                    conn.Close();
                }
                return exists;
            }
            catch (Exception ex)
            {
                conn.Close();
                conn.Dispose();
                StackTrace stackTrace2 = new StackTrace(ex, true);
                report_error("(StatusExits: An Error was trapped in RALTAVIO Tapi Service.\r\n" + stackTrace2.GetFrame(0).GetMethod().Name + "\r\n" + ex.Message.ToString() + "Line: " + stackTrace2.GetFrame(0).GetFileLineNumber().ToString() + "Column: " + stackTrace2.GetFrame(0).GetFileColumnNumber().ToString());
                return false;
            }
            finally
            {
                conn.Dispose();
            }
        }

        /// <summary>
        /// Same pattern as StatusExists, checked against AD_table's ext column.
        /// </summary>
        public static Boolean ADExists(string ext)
        {
            if (string.IsNullOrEmpty(ext))
            {
                return false;
            }
            SqlConnection conn = new SqlConnection("DATABASE=RALTAVIO;MAX POOL SIZE=100000;SERVER=" + PServerIP + ";user id=" + PServerUser + ";password=" + PServerPassword);
            try
            {
                bool exists = false;
                if (!ext.Contains("XX"))
                {
                    conn.Open();
                    SqlCommand cmd = new SqlCommand();
                    cmd.Connection = conn;
                    cmd.CommandText = "select ext from AD_table where ext=@ext";
                    cmd.Parameters.AddWithValue("@ext", ext);
                    if (RALTAVIODebugMode) report_info("ADExists\r\n" + cmd.CommandText);
                    SqlDataReader rdr = null;
                    rdr = cmd.ExecuteReader();
                    if (rdr.HasRows == false)
                    {
                        exists = false;
                    }
                    else if (rdr.Read())
                    {
                        exists = true;
                    }
                    conn.Close();
                }
                return exists;
            }
            catch (Exception ex)
            {
                conn.Close();
                conn.Dispose();
                StackTrace stackTrace2 = new StackTrace(ex, true);
                report_error("ADExists: An Error was trapped in RALTAVIO Tapi Service.\r\n" + stackTrace2.GetFrame(0).GetMethod().Name + "\r\n" + ex.Message.ToString() + "Line: " + stackTrace2.GetFrame(0).GetFileLineNumber().ToString() + "Column: " + stackTrace2.GetFrame(0).GetFileColumnNumber().ToString());
                return false;
            }
            finally
            {
                conn.Dispose();
            }
        }

        /// <summary>
        /// Same pattern as StatusExists, checked against heartbeat_table's exten column.
        /// </summary>
        public static Boolean HeartbeatExists(string ext)
        {
            if (string.IsNullOrEmpty(ext))
            {
                return false;
            }
            SqlConnection conn = new SqlConnection("DATABASE=RALTAVIO;MAX POOL SIZE=100000;SERVER=" + PServerIP + ";user id=" + PServerUser + ";password=" + PServerPassword);
            try
            {
                bool exists = false;
                if (!ext.Contains("XX"))
                {
                    conn.Open();
                    SqlCommand cmd = new SqlCommand();
                    cmd.Connection = conn;
                    cmd.CommandText = "select exten from heartbeat_table where exten=@ext";
                    cmd.Parameters.AddWithValue("@ext", ext);
                    if (RALTAVIODebugMode) report_info("HeartBeatExists\r\n" + cmd.CommandText);
                    SqlDataReader rdr = null;
                    rdr = cmd.ExecuteReader();
                    if (rdr.HasRows == false)
                    {
                        exists = false;
                    }
                    else if (rdr.Read())
                    {
                        exists = true;
                    }
                    conn.Close();
                }
                return exists;
            }
            catch (Exception ex)
            {
                conn.Close();
                conn.Dispose();
                StackTrace stackTrace2 = new StackTrace(ex, true);
                report_error("(HeartBeatExits: An Error was trapped in RALTAVIO Tapi Service.\r\n" + stackTrace2.GetFrame(0).GetMethod().Name + "\r\n" + ex.Message.ToString() + "Line: " + stackTrace2.GetFrame(0).GetFileLineNumber().ToString() + "Column: " + stackTrace2.GetFrame(0).GetFileColumnNumber().ToString());
                return false;
            }
            finally
            {
                conn.Dispose();
            }
        }

        /// <summary>
        /// Same pattern as StatusExists, checked against security_table's ext column.
        /// </summary>
        public static Boolean SecurityExists(string ext)
        {
            if (string.IsNullOrEmpty(ext)) { 
                return false; 
            }
            SqlConnection conn = new SqlConnection("DATABASE=RALTAVIO;MAX POOL SIZE=100000;SERVER=" + PServerIP + ";user id=" + PServerUser + ";password=" + PServerPassword);
            try
            {
                bool exists = false;
                if (!ext.Contains("XX"))
                {
                    conn.Open();
                    SqlCommand cmd = new SqlCommand();
                    cmd.Connection = conn;
                    cmd.CommandText = "select ext from security_table where ext=@ext";
                    cmd.Parameters.AddWithValue("@ext", ext);
                    if (RALTAVIODebugMode) report_info("SecurityExists\r\n" + cmd.CommandText);
                    SqlDataReader rdr = null;
                    rdr = cmd.ExecuteReader();
                    if (rdr.HasRows == false)
                    {
                        exists = false;
                    }
                    else if (rdr.Read())
                    {
                        exists = true;
                    }
                    conn.Close();
                }
                return exists;
            }
            catch (Exception ex)
            {
                conn.Close();
                conn.Dispose();
                StackTrace stackTrace2 = new StackTrace(ex, true);
                report_error("SecurityExits: An Error was trapped in RALTAVIO Tapi Service.\r\n" + stackTrace2.GetFrame(0).GetMethod().Name + "\r\n" + ex.Message.ToString() + "Line: " + stackTrace2.GetFrame(0).GetFileLineNumber().ToString() + "Column: " + stackTrace2.GetFrame(0).GetFileColumnNumber().ToString());
                return false;
            }
            finally
            {
                conn.Dispose();
            }
        }

        /// <summary>
        /// Same pattern as StatusExists, checked against forwards_table's forwardfrom column;
        /// ForwardExt reads the value that this method only tests for.
        /// </summary>
        public static Boolean ForwardRecordExists(string ext)
        {
            if (string.IsNullOrEmpty(ext))
            {
                return false;
            }
            SqlConnection conn = new SqlConnection("DATABASE=RALTAVIO;MAX POOL SIZE=100000;SERVER=" + PServerIP + ";user id=" + PServerUser + ";password=" + PServerPassword);
            try
            {
                bool exists = false;
                if (!ext.Contains("XX"))
                {
                    conn.Open();
                    SqlCommand cmd = new SqlCommand();
                    cmd.Connection = conn;
                    cmd.CommandText = "select forwardfrom from forwards_table where forwardfrom=@ext";
                    cmd.Parameters.AddWithValue("@ext", ext);
                    if (RALTAVIODebugMode) report_info("StatusExists\r\n" + cmd.CommandText);
                    SqlDataReader rdr = null;
                    rdr = cmd.ExecuteReader();
                    if (rdr.HasRows == false)
                    {
                        exists = false;
                    }
                    else if (rdr.Read())
                    {
                        exists = true;
                    }
                    conn.Close();
                }
                return exists;
            }
            catch (Exception ex)
            {
                conn.Close();
                conn.Dispose();
                StackTrace stackTrace2 = new StackTrace(ex, true);
                report_error("ForwardRecordExits: An Error was trapped in RALTAVIO Tapi Service.\r\n" + stackTrace2.GetFrame(0).GetMethod().Name + "\r\n" + ex.Message.ToString() + "Line: " + stackTrace2.GetFrame(0).GetFileLineNumber().ToString() + "Column: " + stackTrace2.GetFrame(0).GetFileColumnNumber().ToString());
                return false;
            }
        }

        /// <summary>
        /// Replaces the stored copy of a file: the whole file at imagename is read into memory, any
        /// deployment_table rows with the same filename are deleted, and one new row with the
        /// version and bytes is inserted.
        /// </summary>
        public static void saveSQLBLOB(string name, string ver, string imagename)
        {
            // This pool size differs from the other methods, and ADO.NET keys pools by the exact
            // connection string, so these deployment methods use a separate pool.
            SqlConnection conn = new SqlConnection("DATABASE=RALTAVIO;MAX POOL SIZE=10000;SERVER=" + PServerIP + ";user id=" + PServerUser + ";password=" + PServerPassword);
            try
            {
                FileStream fs = new FileStream(imagename, System.IO.FileMode.Open, System.IO.FileAccess.Read);
                // The buffer is sized from the file length and filled by one Read call, so the
                // file must fit in a single byte array.
                byte[] b = new byte[fs.Length];
                fs.Read(b, 0, b.Length);
                fs.Close();
                conn.Open();
                SqlCommand cmd = new SqlCommand();
                cmd.Connection = conn;
                // A failed delete is ignored and the insert still runs, which can leave more than
                // one row for the same filename.
                try
                {
                    cmd.CommandText = "delete from deployment_table where filename=@name";
                    // The @name parameter added for the delete stays on the reused command and is
                    // what the insert's @name picks up, so the delete must come first or the
                    // insert needs its own @name.
                    cmd.Parameters.AddWithValue("@name", name ?? "");
                    cmd.ExecuteNonQuery();
                }
                catch { }
                // The bytes go in as an Image-typed input parameter sized to the buffer, with zero
                // precision and scale and no source column.
                SqlParameter parameter = new SqlParameter("@pic", SqlDbType.Image, b.Length, ParameterDirection.Input, false, 0x00, 0x00, null, DataRowVersion.Current, b);
                cmd.CommandText = "insert into deployment_table(filename,filever,filedata) values (@name,@ver,@pic)";
                cmd.Parameters.AddWithValue("@ver", ver ?? "");
                cmd.Parameters.Add(parameter);
                cmd.ExecuteNonQuery();
                cmd.Dispose();
                conn.Close();
                conn.Dispose();
                return;
            }
            catch (Exception ex)
            {
                StackTrace stackTrace2 = new StackTrace(ex, true);
                string details = "saveSQLBLOB: An Error was trapped in RALTAVIO Tapi Service.\r\n" + ex.Source.ToString() + "\r\n";
                details += stackTrace2.GetFrame(0).GetMethod().Name + "\r\n" + ex.Message.ToString() + "\r\n";
                details += "Line: " + stackTrace2.GetFrame(0).GetFileLineNumber().ToString();
                details += "Column: " + stackTrace2.GetFrame(0).GetFileColumnNumber().ToString();
                report_error(details);
            }
            finally
            {
                if (conn != null)
                {
                    conn.Dispose();
                }
            }
        }

        /// <summary>
        /// Returns the stored filever text for a filename: "1" when no row exists, and "1.0" when
        /// the connection cannot be opened.
        /// </summary>
        public static string getfilever(string fname)
        {
            SqlConnection conn = new SqlConnection("DATABASE=RALTAVIO;MAX POOL SIZE=10000;SERVER=" + PServerIP + ";user id=" + PServerUser + ";password=" + PServerPassword);
            try
            {
                conn.Open();
                string result = null;
                try
                {
                    SqlCommand cmd = new SqlCommand();
                    cmd.Connection = conn;
                    cmd.CommandText = "select filever from deployment_table where filename=@fname";
                    cmd.Parameters.AddWithValue("@fname", fname ?? "");
                    SqlDataReader rdr = null;
                    rdr = cmd.ExecuteReader();
                    // Only the first matching row is read, so with duplicate filenames the version
                    // depends on the row order SQL Server returns.
                    if (rdr.HasRows)
                    {
                        rdr.Read();
                        result = rdr.GetString(0);
                    }
                    else
                    {
                        result = "1";
                    }
                    conn.Close();
                }
                catch
                {
                    conn.Close();
                }
                finally
                {
                    conn.Dispose();
                }
                return result;
            }
            catch (Exception ex)
            {
                StackTrace stackTrace2 = new StackTrace(ex, true);
                report_error("getfilever: An Error was trapped in RALTAVIO Tapi Service.\r\n" + stackTrace2.GetFrame(0).GetMethod().Name + "\r\n" + ex.Message.ToString() + "Line: " + stackTrace2.GetFrame(0).GetFileLineNumber().ToString() + "Column: " + stackTrace2.GetFrame(0).GetFileColumnNumber().ToString());
                return "1.0";
            }
        }

        /// <summary>
        /// Reads one value from deploymentinfo_table, where fname names the column rather than a
        /// row key; the first row's value is returned, or "ERROR" when the table is empty or the
        /// connection cannot be opened.
        /// </summary>
        public static string getdeploymentinfo(string fname)
        {
            SqlConnection conn = new SqlConnection("DATABASE=RALTAVIO;MAX POOL SIZE=10000;SERVER=" + PServerIP + ";user id=" + PServerUser + ";password=" + PServerPassword);
            try
            {
                conn.Open();
                string result = null;
                try
                {
                    SqlCommand cmd = new SqlCommand();
                    cmd.Connection = conn;
                    // A column name cannot be passed as a parameter, so fname is placed inside
                    // square brackets with each ']' doubled; for example "a]b" becomes "[a]]b]"
                    // and is read as the single column named a]b.
                    cmd.CommandText = "select [" + fname.Replace("]", "]]") + "] from deploymentinfo_table";
                    SqlDataReader rdr = null;
                    rdr = cmd.ExecuteReader();
                    if (rdr.HasRows)
                    {
                        rdr.Read();
                        // GetString requires the column to hold character data; other types throw
                        // into the inner catch.
                        result = rdr.GetString(0);
                    }
                    else
                    {
                        result = "ERROR";
                    }
                    conn.Close();
                }
                catch
                {
                    conn.Close();
                }
                finally
                {
                    conn.Dispose();
                }
                return result;
            }
            catch (Exception ex)
            {
                StackTrace stackTrace2 = new StackTrace(ex, true);
                report_error("getdeploymentinfo: An Error was trapped in RALTAVIO Tapi Service.\r\n" + stackTrace2.GetFrame(0).GetMethod().Name + "\r\n" + ex.Message.ToString() + "Line: " + stackTrace2.GetFrame(0).GetFileLineNumber().ToString() + "Column: " + stackTrace2.GetFrame(0).GetFileColumnNumber().ToString());
                return "ERROR";
            }
        }

        /// <summary>
        /// Returns the controlphone recorded for an extension in treatasshared_table, with "None"
        /// when there is no row or the query fails; the last matching row wins.
        /// </summary>
        public static string controlSharePhone(string ext)
        {
            SqlConnection conn = new SqlConnection("DATABASE=RALTAVIO;MAX POOL SIZE=100000;SERVER=" + PServerIP + ";user id=" + PServerUser + ";password=" + PServerPassword);
            var controlphone = "None";
            try
            {
                conn.Open();
                SqlCommand cmd = new SqlCommand();
                cmd.Connection = conn;
                cmd.CommandText = "select controlphone from treatasshared_table where ext=@ext";
                cmd.Parameters.AddWithValue("@ext", ext ?? "");
                SqlDataReader rdr = null;
                rdr = cmd.ExecuteReader();
                while (rdr.Read())
                {
                    controlphone = rdr.GetString(0).ToString();
                }
                conn.Close();
                return controlphone;
            }
            catch (Exception ex)
            {
                StackTrace stackTrace2 = new StackTrace(ex, true);
                report_error("controlSharePHone: An Error was trapped in RALTAVIO Tapi Service.\r\n" + stackTrace2.GetFrame(0).GetMethod().Name + "\r\n" + ex.Message.ToString() + "Line: " + stackTrace2.GetFrame(0).GetFileLineNumber().ToString() + "Column: " + stackTrace2.GetFrame(0).GetFileColumnNumber().ToString());
                return controlphone;
            }
            finally
            {
                conn.Dispose();
            }
        }

        /// <summary>
        /// Maps an alternate extension to its main one through otherext_table, e.g. a row with ext
        /// "100" and otherext "2100" makes MainExt("2100") return "100"; with no row, or on error,
        /// the input comes back unchanged.
        /// </summary>
        public static string MainExt(string ext)
        {
            SqlConnection conn = new SqlConnection("DATABASE=RALTAVIO;MAX POOL SIZE=100000;SERVER=" + PServerIP + ";user id=" + PServerUser + ";password=" + PServerPassword);
            var mainext = ext;
            try
            {
                conn.Open();
                SqlCommand cmd = new SqlCommand();
                cmd.Connection = conn;
                cmd.CommandText = "select ext from otherext_table where otherext=@ext";
                cmd.Parameters.AddWithValue("@ext", ext ?? "");
                SqlDataReader rdr = null;
                rdr = cmd.ExecuteReader();
                while (rdr.Read())
                {
                    mainext = rdr.GetString(0).ToString();
                }
                conn.Close();
                return mainext;
            }
            catch (Exception ex)
            {
                StackTrace stackTrace2 = new StackTrace(ex, true);
                // The report text carries the controlSharePHone label, so log entries from this
                // method appear under that name.
                report_error("controlSharePHone: An Error was trapped in RALTAVIO Tapi Service.\r\n" + stackTrace2.GetFrame(0).GetMethod().Name + "\r\n" + ex.Message.ToString() + "Line: " + stackTrace2.GetFrame(0).GetFileLineNumber().ToString() + "Column: " + stackTrace2.GetFrame(0).GetFileColumnNumber().ToString());
                return ext;
            }
            finally
            {
                conn.Dispose();
            }
        }


        /// <summary>
        /// Reads the status_table row for an extension by ordinal: column 1 must equal ext, and
        /// column 3 is returned; no row or a mismatch gives "", and any exception gives "IN".
        /// </summary>
        public static string getUserStatus(string ext)
        {
            SqlConnection conn = new SqlConnection("DATABASE=RALTAVIO;MAX POOL SIZE=100000;SERVER=" + PServerIP + ";user id=" + PServerUser + ";password=" + PServerPassword);
            var userstatus = "";
            try
            {
                conn.Open();
                SqlCommand cmd = new SqlCommand();
                cmd.Connection = conn;
                cmd.CommandText = "select * from status_table where exten=@ext";
                cmd.Parameters.AddWithValue("@ext", ext ?? "");
                SqlDataReader rdr = null;
                rdr = cmd.ExecuteReader();
                if (rdr.HasRows)
                {
                    rdr.Read();
                    // This compares with case-sensitive string equality, so a row found by SQL
                    // Server's own collation can still fail this check and yield "".
                    if (rdr.GetString(1).ToString() == ext)
                    {
                        userstatus = rdr.GetString(3).ToString();
                    }
                }               
                conn.Close();
                return userstatus;
            }
            catch
            {
                // This catch neither closes nor reports; the finally's Dispose releases the
                // connection.
                return "IN";
            }
            finally
            {
                conn.Dispose();
            }
        }

        /// <summary>
        /// Finds the extension whose email or upn equals the argument, taking the first row; no
        /// match gives "" and any failure gives "9999".
        /// </summary>
        public static string getExtFromEmail(string email)
        {
            SqlConnection conn = new SqlConnection("DATABASE=RALTAVIO;MAX POOL SIZE=100000;SERVER=" + PServerIP + ";user id=" + PServerUser + ";password=" + PServerPassword);
            var extension = "";
            try
            {
                conn.Open();
                SqlCommand cmd = new SqlCommand();
                cmd.Connection = conn;
                cmd.CommandText = "select ext from ad_table where email=@email or upn=@email";
                cmd.Parameters.AddWithValue("@email", email ?? "");
                SqlDataReader rdr = null;
                rdr = cmd.ExecuteReader();
                if (rdr.HasRows)
                {
                    rdr.Read();
                    extension = rdr.GetString(0).ToString();
                }
                conn.Close();
                return extension;
            }
            catch
            {
                return "9999";
            }
            finally
            {
                conn.Dispose();
            }
        }

        /// <summary>
        /// Looks up the ext stored in sharedlines_table for an address, taking the first row; both
        /// no match and a failure give "".
        /// </summary>
        public static string getSingleLineExtFromSEP(string sep)
        {
            SqlConnection conn = new SqlConnection("DATABASE=RALTAVIO;MAX POOL SIZE=100000;SERVER=" + PServerIP + ";user id=" + PServerUser + ";password=" + PServerPassword);
            var extension = "";
            try
            {
                conn.Open();
                SqlCommand cmd = new SqlCommand();
                cmd.Connection = conn;
                cmd.CommandText = "select ext from sharedlines_table where address=@sep";
                cmd.Parameters.AddWithValue("@sep", sep ?? "");
                SqlDataReader rdr = null;
                rdr = cmd.ExecuteReader();
                if (rdr.HasRows)
                {
                    rdr.Read();
                    extension = rdr.GetString(0).ToString();
                }
                conn.Close();
                return extension;
            }
            catch
            {
                return "";
            }
            finally
            {
                conn.Dispose();
            }
        }

        /// <summary>
        /// Overwrites name, status, returndate and notes on the existing status_table row for ext,
        /// with nulls stored as ""; if no row has that exten the update affects zero rows and no
        /// row is created.
        /// </summary>
        public static void SetMyStatus(string ext, string name, string status, string notes, string returndate)
        {
            SqlConnection conn = new SqlConnection("DATABASE=RALTAVIO;MAX POOL SIZE=100000;SERVER=" + PServerIP + ";user id=" + PServerUser + ";password=" + PServerPassword);
            try
            {
                conn.Open();
                SqlCommand cmd = new SqlCommand();
                cmd.Connection = conn;
                cmd.CommandText = "update status_table set name=@name, status=@status, returndate=@returndate, notes=@notes where exten=@ext";
                cmd.Parameters.AddWithValue("@name", name ?? "");
                cmd.Parameters.AddWithValue("@status", status ?? "");
                cmd.Parameters.AddWithValue("@returndate", returndate ?? "");
                cmd.Parameters.AddWithValue("@notes", notes ?? "");
                cmd.Parameters.AddWithValue("@ext", ext ?? "");
                cmd.ExecuteNonQuery();
                cmd.Dispose();
                conn.Close();
                conn.Dispose();
            }
            catch (Exception ex)
            {
                StackTrace stackTrace2 = new StackTrace(ex, true);
                string details = "SetMyStatus: An Error was trapped in RALTAVIO Tapi Service.\r\n" + ex.Source.ToString() + "\r\n";
                details += stackTrace2.GetFrame(0).GetMethod().Name + "\r\n" + ex.Message.ToString() + "\r\n";
                details += "Line: " + stackTrace2.GetFrame(0).GetFileLineNumber().ToString();
                details += "Column: " + stackTrace2.GetFrame(0).GetFileColumnNumber().ToString();
                report_error(details);
            }
            finally
            {
                if (conn != null)
                {
                    conn.Dispose();
                }
            }
        }
        public static string JidDomain(string jid)
        {
            try
            {
                // Split cuts at every '@', so "a@b@c" gives "b" here, not "b@c".
                var user = jid.Split('@')[0];
                var domain = jid.Split('@')[1];
                return domain;
            }
            catch
            {
                return "nodomain.com";
            }
        }
        public static string JidUser(string jid)
        {
            try
            {
                var user = jid.Split('@')[0];
                var domain = jid.Split('@')[1];
                return user;
            }
            catch
            {
                return "9999";
            }
        }
    }
}
