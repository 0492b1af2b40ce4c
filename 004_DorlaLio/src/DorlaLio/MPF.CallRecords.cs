/*
 * Keeps call, caller-ID, display-name and voicemail rows in a SQL Server database up to date, and
 * answers device, voicemail and caller-ID lookups from the in-memory arrays devicesArray, vmArray
 * and cidArray. Each database method builds its own pooled connection, runs parameterized commands
 * and closes the connection again. Most methods catch exceptions and fall back to a fixed value
 * such as "Unknown", "", false or "Outbound" instead of throwing. Several writers are guarded by a
 * check: StateExists before UpdateCallsRecordState, HoldExists before the hold setters,
 * VMExtExists before CreateVMExt, and DeviceExists to choose the SetCIDLookup branch.
 * UpdateCallsRecord skips repeats through the shared UpdateRequestsSent collection, and debug mode
 * echoes command text through report_info.
 */
using System;
using System.Data.SqlClient;
using System.Diagnostics;

namespace DorlaLio
{
    internal partial class MPF
    {
        /// <summary>
        /// Writes a caller-ID name into cidlookup_table for a number. DeviceExists, which searches
        /// the in-memory devicesArray, picks the branch: for a number that is not a known device
        /// the cidname argument is stored, and for a known device the name from GetName(cid) is
        /// stored instead. Exceptions in either branch are caught and not rethrown.
        /// </summary>
        public static void SetCIDLookup(string cid, string cidname)
        {
            // A null or empty cidname makes the whole call a no-op in both branches, even though
            // the device branch never writes cidname itself.
            if (!string.IsNullOrEmpty(cidname))
            {
                if (!DeviceExists(cid))
                {
                    // Every database method in this class rebuilds this same string from
                    // PServerIP, PServerUser and PServerPassword. Because the strings are
                    // identical, ADO.NET pooling serves them all from one shared pool, which is
                    // capped by MAX POOL SIZE.
                    SqlConnection sqlConnection = new SqlConnection("DATABASE=RALTAVIO" + ';'
                        + "MAX POOL SIZE=100000" + ';'
                        + "SERVER=" + PServerIP + ';'
                        + "user id=" + PServerUser + ';'
                        + "password=" + PServerPassword);
                    try
                    {
                        SqlCommand selectCommand = new SqlCommand();
                        selectCommand.Connection = sqlConnection;
                        sqlConnection.Open();
                        // The values are sent as parameters, so apostrophes in a caller-ID name
                        // reach the table as text and do not change the SQL. A null cid is sent as
                        // an empty string.
                        selectCommand.Parameters.AddWithValue("@cidname", cidname);
                        selectCommand.Parameters.AddWithValue("@cid", cid ?? "");
                        selectCommand.CommandText = "update cidlookup_table set cidname=@cidname where cid=@cid";
                        // Debug logging prints only the command text with its @ placeholders, not
                        // the number or name being written.
                        if (RALTAVIODebugMode)
                        {
                            report_info("SetCIDLookup : Device Does Not Exist");
                            report_info("SetCIDLookup\r\n" + selectCommand.CommandText);
                        }
                        selectCommand.ExecuteNonQuery();
                        // The same command object is reused here. Its parameters stay bound and
                        // only CommandText changes, so the insert sends the same @cid and @cidname
                        // pair. The insert runs after the update no matter how many rows the
                        // update touched, and any exception from either statement goes to the
                        // catch.
                        selectCommand.CommandText = "insert into cidlookup_table(cid,cidname) values (@cid,@cidname)";
                        if (RALTAVIODebugMode)
                        {
                            report_info("SetCIDLookup\r\n" + selectCommand.CommandText);
                        }
                        selectCommand.ExecuteNonQuery();
                        // Close and Dispose run here only when both statements succeed; the catch
                        // repeats them for the failure path.
                        sqlConnection.Close();
                        sqlConnection.Dispose();
                        selectCommand.Dispose();
                    }
                    catch (System.Exception ex)
                    {
                        sqlConnection.Close();
                        sqlConnection.Dispose();
                        StackTrace stackTrace = new StackTrace(ex, true);
                        string.Concat(new object[]
                        {
                            "SetCIDLookup: An Error was trapped in RALTAVIO Tapi Service.\r\n" + stackTrace.GetFrame(0).GetMethod().Name + "\r\n" + ex.Message.ToString() + "Line: " + stackTrace.GetFrame(0).GetFileLineNumber(),
                            "Column: ",
                            stackTrace.GetFrame(0).GetFileColumnNumber()
                        });
                    }
                }
                else
                {
                    SqlConnection sqlConnection2 = new SqlConnection("DATABASE=RALTAVIO" + ';'
                        + "MAX POOL SIZE=100000" + ';'
                        + "SERVER=" + PServerIP + ';'
                        + "user id=" + PServerUser + ';'
                        + "password=" + PServerPassword);
                    try
                    {
                        SqlCommand selectCommand2 = new SqlCommand();
                        selectCommand2.Connection = sqlConnection2;
                        sqlConnection2.Open();
                        // In this branch the stored name comes from GetName for the device, so the
                        // cidname argument only has to be non-empty to reach here. A null result
                        // from GetName is stored as an empty string.
                        selectCommand2.Parameters.AddWithValue("@cidname", GetName(cid) ?? "");
                        selectCommand2.Parameters.AddWithValue("@cid", cid ?? "");
                        selectCommand2.CommandText = "update cidlookup_table set cidname=@cidname where cid=@cid";
                        if (RALTAVIODebugMode)
                        {
                            report_info("SetCIDLookup : Device Does Exist\r\n" + selectCommand2.CommandText);
                        }
                        selectCommand2.ExecuteNonQuery();
                        // As in the other branch, the insert follows the update and reuses the
                        // same bound @cid and @cidname values.
                        selectCommand2.CommandText = "insert into cidlookup_table(cid,cidname) values (@cid,@cidname)";
                        if (RALTAVIODebugMode)
                        {
                            report_info("SetCIDLookup\r\n" + selectCommand2.CommandText);
                        }
                        selectCommand2.ExecuteNonQuery();
                        sqlConnection2.Close();
                        sqlConnection2.Dispose();
                        selectCommand2.Dispose();
                    }
                    catch (System.Exception ex2)
                    {
                        sqlConnection2.Close();
                        sqlConnection2.Dispose();
                        StackTrace stackTrace2 = new StackTrace(ex2, true);
                        string.Concat(new object[]
                        {
                            "SetCIDLookup: An Error was trapped in RALTAVIO Tapi Service.\r\n" + stackTrace2.GetFrame(0).GetMethod().Name + "\r\n" + ex2.Message.ToString() + "Line: " + stackTrace2.GetFrame(0).GetFileLineNumber(),
                            "Column: ",
                            stackTrace2.GetFrame(0).GetFileColumnNumber()
                        });
                    }
                }
            }
        }

        /// <summary>
        /// Stores a display name for an extension in tapinames_table, using the same
        /// update-then-insert pair as SetCIDLookup. Nothing is written unless the name is
        /// non-empty, DeviceExists finds ext in devicesArray, and NoLocalCIDUpdates is false. When
        /// any of these checks fails, the connection object is created but never opened.
        /// </summary>
        public static void SetCIDLocal(string ext, string name)
        {
            SqlConnection selectConnection = new SqlConnection("DATABASE=RALTAVIO" + ';'
                + "MAX POOL SIZE=100000" + ';'
                + "SERVER=" + PServerIP + ';'
                + "user id=" + PServerUser + ';'
                + "password=" + PServerPassword);
            try
            {
                // The conditions are tested left to right and stop at the first false one, so
                // DeviceExists is not consulted for an empty name. DeviceExists returns false for
                // a null ext instead of throwing.
                if (!string.IsNullOrEmpty(name) && DeviceExists(ext) && !NoLocalCIDUpdates)
                {
                    SqlCommand selectCommand = new SqlCommand();
                    selectCommand.Connection = selectConnection;
                    selectConnection.Open();
                    selectCommand.Parameters.AddWithValue("@name", name);
                    selectCommand.Parameters.AddWithValue("@ext", ext ?? "");
                    // The update runs first, and the insert below reuses the bound @ext and @name
                    // values.
                    selectCommand.CommandText = "update tapinames_table set name=@name where ext=@ext";
                    if (RALTAVIODebugMode)
                    {
                        report_info("SetCIDLocal\r\n" + selectCommand.CommandText);
                    }
                    selectCommand.ExecuteNonQuery();
                    selectCommand.CommandText = "insert into tapinames_table(ext,name) values (@ext,@name)";
                    if (RALTAVIODebugMode)
                    {
                        report_info("SetCIDLocal\r\n" + selectCommand.CommandText);
                    }
                    selectCommand.ExecuteNonQuery();
                    selectConnection.Close();
                    selectConnection.Dispose();
                    selectCommand.Dispose();
                }
            }
            catch (System.Exception ex)
            {
                selectConnection.Close();
                selectConnection.Dispose();
                StackTrace stackTrace = new StackTrace(ex, true);
                string.Concat(new object[]
                {
                    "SetCIDLocal: An Error was trapped in RALTAVIO Tapi Service.\r\n" + stackTrace.GetFrame(0).GetMethod().Name + "\r\n" + ex.Message.ToString() + "Line: " + stackTrace.GetFrame(0).GetFileLineNumber(),
                    "Column: ",
                    stackTrace.GetFrame(0).GetFileColumnNumber()
                });
            }
        }

        /// <summary>
        /// Resolves a caller-ID number to a name from the in-memory cidArray, read as rows of
        /// [number, name]. It returns the name from the first row whose number equals cid exactly,
        /// with no trimming. A miss, a blank name or an exception all give the literal "Unknown".
        /// </summary>
        public static string GetCIDLookup(string cid)
        {
            // The comparison with "UNKNOWN" goes through ToUpper, so "unknown" and "Unknown" both
            // return here without scanning the array.
            if (string.IsNullOrEmpty(cid) || cid.ToUpper() == "UNKNOWN")
            {
                return "Unknown";
            }
            string text = "Unknown";
            try
            {
                // For a rectangular two-column array, Length counts every cell, so halving it
                // gives the row count. For example, a 3-row array has Length 6 and the loop visits
                // rows 0 to 2.
                int num = cidArray.Length / 2;
                for (int i = 0; i < num; i++)
                {
                    if (cidArray[i, 0] == cid)
                    {
                        // ToString on a null name cell throws, and the catch then also returns
                        // "Unknown".
                        text = cidArray[i, 1].ToString();
                        if (string.IsNullOrEmpty(text))
                        {
                            text = "Unknown";
                        }
                        return text;
                    }
                }
                return text;
            }
            catch
            {
                return "Unknown";
            }
        }

        /// <summary>
        /// Database version of the caller-ID lookup. It reads cidname from cidlookup_table for the
        /// number. When no row exists, it returns GetName for numbers that DeviceExists recognises
        /// and "Unknown" for all others.
        /// </summary>
        public static string GetCIDLookupDepreciated(string cid)
        {
            if (string.IsNullOrEmpty(cid))
            {
                return "Unknown";
            }
            SqlConnection sqlConnection = new SqlConnection("DATABASE=RALTAVIO" + ';'
                + "MAX POOL SIZE=100000" + ';'
                + "SERVER=" + PServerIP + ';'
                + "user id=" + PServerUser + ';'
                + "password=" + PServerPassword);
            try
            {
                string result = "Unknown";
                sqlConnection.Open();
                SqlCommand selectCommand = new SqlCommand();
                selectCommand.Connection = sqlConnection;
                selectCommand.Parameters.AddWithValue("@cid", cid);
                selectCommand.CommandText = "select cidname from cidlookup_table where cid=@cid";
                if (RALTAVIODebugMode)
                {
                    report_info("GetCIDLookup\r\n" + selectCommand.CommandText);
                }
                SqlDataReader sqlDataReader = null;
                sqlDataReader = selectCommand.ExecuteReader();
                // When several rows share the cid, only the first row returned is read. A NULL
                // cidname in that row makes GetString throw, and the catch returns "Unknown".
                if (!sqlDataReader.HasRows)
                {
                    result = "Unknown";
                    if (DeviceExists(cid))
                    {
                        result = GetName(cid);
                    }
                }
                else
                {
                    sqlDataReader.Read();
                    result = sqlDataReader.GetString(0);
                }
                sqlConnection.Close();
                return result;
            }
            catch (System.Exception ex)
            {
                sqlConnection.Close();
                sqlConnection.Dispose();
                StackTrace stackTrace = new StackTrace(ex, true);
                report_error(string.Concat(new object[]
                {
                    "GetCIDLookupDep:An Error was trapped in RALTAVIO Tapi Service.\r\n" + stackTrace.GetFrame(0).GetMethod().Name + "\r\n" + ex.Message.ToString() + "Line: " + stackTrace.GetFrame(0).GetFileLineNumber(),
                    "Column: ",
                    stackTrace.GetFrame(0).GetFileColumnNumber()
                }));
                return "Unknown";
            }
        }

        /// <summary>
        /// Maps an extension to a uri by going through an e-mail address. The subquery takes an
        /// email for the extension from AD_table, and the outer query takes a uri from
        /// lyncusers_table whose non-empty CCOtherPhone equals that email. No match, or any
        /// exception, returns an empty string.
        /// </summary>
        public static string GetURIFromExt(string ext)
        {
            SqlConnection sqlConnection = new SqlConnection("DATABASE=RALTAVIO" + ';'
                + "MAX POOL SIZE=100000" + ';'
                + "SERVER=" + PServerIP + ';'
                + "user id=" + PServerUser + ';'
                + "password=" + PServerPassword);
            string result;
            try
            {
                string text = "";
                sqlConnection.Open();
                SqlCommand selectCommand = new SqlCommand();
                selectCommand.Connection = sqlConnection;
                selectCommand.Parameters.AddWithValue("@ext", ext ?? "");
                // If the subquery finds no row it yields NULL, so the equality fails for every row
                // and Read returns false, leaving the empty default. With TOP 1 and no ORDER BY,
                // the server chooses which row is used when several match.
                selectCommand.CommandText = "select top 1 uri from lyncusers_table where LEN(ccotherphone) > 0 and CCOtherPhone = (select top 1 email from AD_table where ext = @ext)";
                SqlDataReader sqlDataReader = null;
                sqlDataReader = selectCommand.ExecuteReader();
                if (sqlDataReader.Read())
                {
                    text = sqlDataReader.GetString(0);
                }
                sqlConnection.Close();
                sqlConnection.Dispose();
                result = text;
            }
            catch (System.Exception ex)
            {
                sqlConnection.Close();
                sqlConnection.Dispose();
                StackTrace stackTrace = new StackTrace(ex, true);
                report_error(string.Concat(new object[]
                {
                    "GetURIFromExt: An Error was trapped in RALTAVIO Tapi Service.\r\n" + stackTrace.GetFrame(0).GetMethod().Name + "\r\n" + ex.Message.ToString() + "Line: " + stackTrace.GetFrame(0).GetFileLineNumber(),
                    "Column: ",
                    stackTrace.GetFrame(0).GetFileColumnNumber()
                }));
                result = "";
            }
            finally
            {
                sqlConnection.Dispose();
            }
            return result;
        }

        /// <summary>
        /// Returns the context column of the first calls_table row for a channel. The two fallbacks
        /// differ: a channel with no row gives an empty string, while a database error gives
        /// "Outbound".
        /// </summary>
        public static string GetChannelContext(string channel)
        {
            SqlConnection sqlConnection = new SqlConnection("DATABASE=RALTAVIO" + ';'
                + "MAX POOL SIZE=100000" + ';'
                + "SERVER=" + PServerIP + ';'
                + "user id=" + PServerUser + ';'
                + "password=" + PServerPassword);
            string result;
            try
            {
                string text = "";
                sqlConnection.Open();
                SqlCommand selectCommand = new SqlCommand();
                selectCommand.Connection = sqlConnection;
                selectCommand.Parameters.AddWithValue("@channel", channel ?? "");
                // TOP 1 without ORDER BY lets the server pick among several rows on the same
                // channel. A NULL context in the chosen row makes GetString throw, so the method
                // returns "Outbound".
                selectCommand.CommandText = "select top 1 context from calls_table where channel=@channel";
                if (RALTAVIODebugMode)
                {
                    report_info("GetChannelContext\r\n" + selectCommand.CommandText);
                }
                SqlDataReader sqlDataReader = null;
                sqlDataReader = selectCommand.ExecuteReader();
                if (sqlDataReader.Read())
                {
                    text = sqlDataReader.GetString(0);
                }
                sqlConnection.Close();
                sqlConnection.Dispose();
                result = text;
            }
            catch (System.Exception ex)
            {
                sqlConnection.Close();
                sqlConnection.Dispose();
                StackTrace stackTrace = new StackTrace(ex, true);
                report_error(string.Concat(new object[]
                {
                    "GetChannelContext: An Error was trapped in RALTAVIO Tapi Service.\r\n" + stackTrace.GetFrame(0).GetMethod().Name + "\r\n" + ex.Message.ToString() + "Line: " + stackTrace.GetFrame(0).GetFileLineNumber(),
                    "Column: ",
                    stackTrace.GetFrame(0).GetFileColumnNumber()
                }));
                result = "Outbound";
            }
            finally
            {
                sqlConnection.Dispose();
            }
            return result;
        }

        /// <summary>
        /// Decides whether calls_table holds outdated data for a channel. It compares the first row
        /// whose priority is not 'L' with the values the caller now has. A missing row, matching
        /// values or an error all give false.
        /// </summary>
        public static bool CallNeedsUpdate(string channel, string callerid, string calleridname, string extension, string state)
        {
            SqlConnection sqlConnection = new SqlConnection("DATABASE=RALTAVIO" + ';'
                + "MAX POOL SIZE=100000" + ';'
                + "SERVER=" + PServerIP + ';'
                + "user id=" + PServerUser + ';'
                + "password=" + PServerPassword);
            bool result;
            try
            {
                bool flag = false;
                sqlConnection.Open();
                SqlCommand selectCommand = new SqlCommand();
                selectCommand.Connection = sqlConnection;
                selectCommand.Parameters.AddWithValue("@channel", channel ?? "");
                // The with (nolock) hint reads without waiting on other transactions' locks, so
                // the comparison can see changes that are not yet committed.
                selectCommand.CommandText = "select channel,account,state,callerid,calleridname,extension from calls_table with (nolock) where channel=@channel and priority<>'L'";
                if (RALTAVIODebugMode)
                {
                    report_info("CallNeedsUpdate\r\n" + selectCommand.CommandText);
                }
                SqlDataReader sqlDataReader = null;
                sqlDataReader = selectCommand.ExecuteReader();
                // The condition below uses the non-short-circuit | operator, so all five columns
                // are read every time. A NULL in any of them makes GetString throw, and the catch
                // returns false even if an earlier column already differed. A non-empty account
                // counts as a difference, so a row that SetCallonHold marked 'Hold' always reports
                // true. Example: stored state "Ring" with state "Up" passed in gives true, and a
                // null callerid compared with a stored "" also gives true.
                if (!sqlDataReader.HasRows)
                {
                    flag = false;
                }
                else if (sqlDataReader.Read() && (
                    !string.IsNullOrEmpty(sqlDataReader.GetString(1).ToString()) | sqlDataReader.GetString(2).ToString() != state |
                    sqlDataReader.GetString(3).ToString() != callerid | sqlDataReader.GetString(4).ToString() != calleridname |
                    sqlDataReader.GetString(5).ToString() != extension))
                {
                    flag = true;
                }
                sqlConnection.Close();
                sqlConnection.Dispose();
                result = flag;
            }
            catch (System.Exception ex)
            {
                sqlConnection.Close();
                sqlConnection.Dispose();
                StackTrace stackTrace = new StackTrace(ex, true);
                report_error(string.Concat(new object[]
                {
                    "CallNeedsUpdate: An Error was trapped in RALTAVIO Tapi Service.\r\n" + stackTrace.GetFrame(0).GetMethod().Name + "\r\n" + ex.Message.ToString() + "Line: " + stackTrace.GetFrame(0).GetFileLineNumber(),
                    "Column: ",
                    stackTrace.GetFrame(0).GetFileColumnNumber()
                }));
                result = false;
            }
            finally
            {
                sqlConnection.Dispose();
            }
            return result;
        }

        /// <summary>
        /// Writes the latest state, caller ID, name and extension for a channel into calls_table,
        /// at most once for each distinct combination. First the values are shortened. Then a text
        /// key built from them is checked against the shared UpdateRequestsSent collection and
        /// added to it. Only a new key leads to the database write.
        /// </summary>
        public static void UpdateCallsRecord(string channel, string callerid, string calleridname, string extension, string state)
        {
            // Only calleridname is given a default. A null callerid, channel or extension throws
            // inside the truncation block below, and the empty catch swallows it, which also skips
            // any truncation that comes after that point.
            calleridname = calleridname ?? "";
            try
            {
                // Each value is cut one character below the length it is tested against. For
                // example, a 40-character name becomes 34 characters and a 60-character channel
                // becomes 49.
                if (calleridname.Length > 35)
                {
                    calleridname = calleridname.Substring(0, 34);
                }
                if (callerid.Length > 50)
                {
                    callerid = callerid.Substring(0, 49);
                }
                if (channel.Length > 50)
                {
                    channel = channel.Substring(0, 49);
                }
                if (extension.Length > 50)
                {
                    extension = extension.Substring(0, 49);
                }
            }
            catch
            {
            }
            // The key is the text of an UPDATE statement with the values spliced in and
            // apostrophes removed from the name; it is only compared and never executed. Example:
            // state "Up", callerid "100", name "O'Neil", extension "201" and channel "SIP/201-1"
            // produce a key containing calleridname='ONeil'. A second call with the same five
            // values returns here without touching the database.
            if (!UpdateRequestsSent.Contains("update calls_table set state='" + state + "',callerid='" + callerid + "', calleridname='" + calleridname.Replace("'", "") + "', extension='" + extension + "' where channel='" + channel + "' and priority<>'L'"))
            {
                // The key is recorded before the write is attempted. If the database step below
                // fails, the same combination is not sent again on later calls for as long as it
                // stays in UpdateRequestsSent.
                UpdateRequestsSent.Add("update calls_table set state='" + state + "',callerid='" + callerid + "', calleridname='" + calleridname.Replace("'", "") + "', extension='" + extension + "' where channel='" + channel + "' and priority<>'L'");
                SqlConnection sqlConnection = new SqlConnection("DATABASE=RALTAVIO" + ';'
                    + "MAX POOL SIZE=100000" + ';'
                    + "SERVER=" + PServerIP + ';'
                    + "user id=" + PServerUser + ';'
                    + "password=" + PServerPassword);
                try
                {
                    sqlConnection.Open();
                    SqlCommand selectCommand = new SqlCommand();
                    selectCommand.Connection = sqlConnection;
                    selectCommand.Parameters.AddWithValue("@state", state ?? "");
                    selectCommand.Parameters.AddWithValue("@callerid", callerid ?? "");
                    // Apostrophes are also removed from the stored name, matching the key built
                    // above; as a parameter, the name would otherwise be stored with them.
                    selectCommand.Parameters.AddWithValue("@calleridname", calleridname.Replace("'", ""));
                    selectCommand.Parameters.AddWithValue("@extension", extension ?? "");
                    selectCommand.Parameters.AddWithValue("@channel", channel ?? "");
                    // Rows whose priority is 'L' are left out of this full update.
                    selectCommand.CommandText = "update calls_table set state=@state,callerid=@callerid, calleridname=@calleridname, extension=@extension where channel=@channel and priority<>'L'";
                    if (RALTAVIODebugMode)
                    {
                        report_info("UpdateCallsRecord\r\n" + selectCommand.CommandText);
                    }
                    selectCommand.ExecuteNonQuery();
                    // The second statement changes only state, and it has no priority filter, so
                    // rows marked 'L' on the channel still get the new state. The state<>@state
                    // test skips rows that already hold it.
                    selectCommand.CommandText = "update calls_table set state=@state where channel=@channel and state<>@state";
                    selectCommand.ExecuteNonQuery();
                    sqlConnection.Close();
                }
                catch (System.Exception ex)
                {
                    StackTrace stackTrace = new StackTrace(ex, true);
                    report_error(string.Concat(new object[]
                    {
                        "UpdateCallsRecord: An Error was trapped in RALTAVIO Tapi Service.\r\n" + stackTrace.GetFrame(0).GetMethod().Name + "\r\n" + ex.Message.ToString() + "Line: " + stackTrace.GetFrame(0).GetFileLineNumber(),
                        "Column: ",
                        stackTrace.GetFrame(0).GetFileColumnNumber()
                    }));
                }
                finally
                {
                    sqlConnection.Dispose();
                }
            }
        }

        /// <summary>
        /// Reports whether calls_table has any row with exactly this channel and state;
        /// UpdateCallsRecordState uses it to skip redundant writes. The nolock read can see
        /// uncommitted changes. An error returns false, which lets the caller go ahead with its
        /// update.
        /// </summary>
        public static bool StateExists(string chan, string state)
        {
            SqlConnection sqlConnection = new SqlConnection("DATABASE=RALTAVIO" + ';'
                + "MAX POOL SIZE=100000" + ';'
                + "SERVER=" + PServerIP + ';'
                + "user id=" + PServerUser + ';'
                + "password=" + PServerPassword);
            bool result;
            try
            {
                bool flag = false;
                sqlConnection.Open();
                SqlCommand selectCommand = new SqlCommand();
                selectCommand.Connection = sqlConnection;
                selectCommand.Parameters.AddWithValue("@chan", chan ?? "");
                selectCommand.Parameters.AddWithValue("@state", state ?? "");
                selectCommand.CommandText = "select channel from calls_table with (nolock) where channel=@chan and state=@state";
                if (RALTAVIODebugMode)
                {
                    report_info("StateExists\r\n" + selectCommand.CommandText);
                }
                SqlDataReader sqlDataReader = null;
                sqlDataReader = selectCommand.ExecuteReader();
                if (!sqlDataReader.HasRows)
                {
                    flag = false;
                }
                else if (sqlDataReader.Read())
                {
                    flag = true;
                }
                sqlConnection.Close();
                sqlConnection.Dispose();
                result = flag;
            }
            catch (System.Exception ex)
            {
                sqlConnection.Close();
                sqlConnection.Dispose();
                StackTrace stackTrace = new StackTrace(ex, true);
                report_error(string.Concat(new object[]
                {
                    "StateExists: An Error was trapped in RALTAVIO Tapi Service.\r\n" + stackTrace.GetFrame(0).GetMethod().Name + "\r\n" + ex.Message.ToString() + "Line: " + stackTrace.GetFrame(0).GetFileLineNumber(),
                    "Column: ",
                    stackTrace.GetFrame(0).GetFileColumnNumber()
                }));
                result = false;
            }
            finally
            {
                sqlConnection.Dispose();
            }
            return result;
        }

        /// <summary>
        /// Sets the state of each calls_table row on the channel that does not already have it. The
        /// update runs only when StateExists finds no row holding that state. If even one row
        /// already has it, the update is skipped, even when other rows on the same channel still
        /// hold a different state.
        /// </summary>
        public static void UpdateCallsRecordState(string channel, string state)
        {
            if (!StateExists(channel, state))
            {
                SqlConnection sqlConnection = new SqlConnection("DATABASE=RALTAVIO" + ';'
                    + "MAX POOL SIZE=100000" + ';'
                    + "SERVER=" + PServerIP + ';'
                    + "user id=" + PServerUser + ';'
                    + "password=" + PServerPassword);
                try
                {
                    sqlConnection.Open();
                    SqlCommand selectCommand = new SqlCommand();
                    selectCommand.Connection = sqlConnection;
                    selectCommand.Parameters.AddWithValue("@state", state ?? "");
                    selectCommand.Parameters.AddWithValue("@channel", channel ?? "");
                    selectCommand.CommandText = "update calls_table set state=@state where channel=@channel and state<>@state";
                    if (RALTAVIODebugMode)
                    {
                        report_info("UpdateCallsRecordState\r\n" + selectCommand.CommandText);
                    }
                    selectCommand.ExecuteNonQuery();
                    sqlConnection.Close();
                    sqlConnection.Dispose();
                    selectCommand.Dispose();
                }
                catch (System.Exception ex)
                {
                    sqlConnection.Close();
                    sqlConnection.Dispose();
                    StackTrace stackTrace = new StackTrace(ex, true);
                    report_error(string.Concat(new object[]
                    {
                        "UpdateCallsRecordState: An Error was trapped in RALTAVIO Tapi Service.\r\n" + stackTrace.GetFrame(0).GetMethod().Name + "\r\n" + ex.Message.ToString() + "Line: " + stackTrace.GetFrame(0).GetFileLineNumber(),
                        "Column: ",
                        stackTrace.GetFrame(0).GetFileColumnNumber()
                    }));
                }
                finally
                {
                    sqlConnection.Dispose();
                }
            }
        }

        /// <summary>
        /// Returns true when any calls_table row for the channel has account 'Hold', the marker
        /// that SetCallonHold writes and SetCalloffHold clears. A missing row or an error gives
        /// false.
        /// </summary>
        public static bool HoldExists(string chan)
        {
            SqlConnection sqlConnection = new SqlConnection("DATABASE=RALTAVIO" + ';'
                + "MAX POOL SIZE=100000" + ';'
                + "SERVER=" + PServerIP + ';'
                + "user id=" + PServerUser + ';'
                + "password=" + PServerPassword);
            bool result;
            try
            {
                bool flag = false;
                sqlConnection.Open();
                SqlCommand selectCommand = new SqlCommand();
                selectCommand.Connection = sqlConnection;
                selectCommand.Parameters.AddWithValue("@chan", chan ?? "");
                selectCommand.CommandText = "select channel from calls_table with (nolock) where channel=@chan and account='Hold'";
                if (RALTAVIODebugMode)
                {
                    report_info("HoldExists\r\n" + selectCommand.CommandText);
                }
                SqlDataReader sqlDataReader = null;
                sqlDataReader = selectCommand.ExecuteReader();
                if (!sqlDataReader.HasRows)
                {
                    flag = false;
                }
                else if (sqlDataReader.Read())
                {
                    flag = true;
                }
                sqlConnection.Close();
                sqlConnection.Dispose();
                result = flag;
            }
            catch (System.Exception ex)
            {
                sqlConnection.Close();
                sqlConnection.Dispose();
                StackTrace stackTrace = new StackTrace(ex, true);
                report_error(string.Concat(new object[]
                {
                    "HoldExists: An Error was trapped in RALTAVIO Tapi Service.\r\n" + stackTrace.GetFrame(0).GetMethod().Name + "\r\n" + ex.Message.ToString() + "Line: " + stackTrace.GetFrame(0).GetFileLineNumber(),
                    "Column: ",
                    stackTrace.GetFrame(0).GetFileColumnNumber()
                }));
                result = false;
            }
            finally
            {
                sqlConnection.Dispose();
            }
            return result;
        }

        /// <summary>
        /// Marks every row of the channel with account 'Hold', unless HoldExists already finds one.
        /// The update has no filter on account, so any earlier value in that column is overwritten.
        /// SetCalloffHold later sets it to an empty string, not back to the earlier value.
        /// </summary>
        public static void SetCallonHold(string channel)
        {
            if (!HoldExists(channel))
            {
                SqlConnection sqlConnection = new SqlConnection("DATABASE=RALTAVIO" + ';'
                    + "MAX POOL SIZE=100000" + ';'
                    + "SERVER=" + PServerIP + ';'
                    + "user id=" + PServerUser + ';'
                    + "password=" + PServerPassword);
                try
                {
                    sqlConnection.Open();
                    SqlCommand selectCommand = new SqlCommand();
                    selectCommand.Connection = sqlConnection;
                    selectCommand.Parameters.AddWithValue("@channel", channel ?? "");
                    // All rows sharing the channel are marked, including those with priority 'L',
                    // which CallNeedsUpdate and the first UpdateCallsRecord statement ignore.
                    selectCommand.CommandText = "update calls_table set account='Hold' where channel=@channel";
                    if (RALTAVIODebugMode)
                    {
                        report_info("SetCallonHold\r\n" + selectCommand.CommandText);
                    }
                    selectCommand.ExecuteNonQuery();
                    sqlConnection.Close();
                    sqlConnection.Dispose();
                    selectCommand.Dispose();
                }
                catch (System.Exception ex)
                {
                    sqlConnection.Close();
                    sqlConnection.Dispose();
                    StackTrace stackTrace = new StackTrace(ex, true);
                    string.Concat(new object[]
                    {
                        "SetCallonHold: An Error was trapped in RALTAVIO Tapi Service.\r\n" + stackTrace.GetFrame(0).GetMethod().Name + "\r\n" + ex.Message.ToString() + "Line: " + stackTrace.GetFrame(0).GetFileLineNumber(),
                        "Column: ",
                        stackTrace.GetFrame(0).GetFileColumnNumber()
                    });
                }
                finally
                {
                    sqlConnection.Dispose();
                }
            }
        }

        /// <summary>
        /// Clears the 'Hold' marker back to an empty account for the channel, touching only rows
        /// that carry it. Nothing runs when HoldExists reports none, and errors are caught without
        /// being rethrown.
        /// </summary>
        public static void SetCalloffHold(string channel)
        {
            if (HoldExists(channel))
            {
                SqlConnection sqlConnection = new SqlConnection("DATABASE=RALTAVIO" + ';'
                    + "MAX POOL SIZE=100000" + ';'
                    + "SERVER=" + PServerIP + ';'
                    + "user id=" + PServerUser + ';'
                    + "password=" + PServerPassword);
                try
                {
                    sqlConnection.Open();
                    SqlCommand selectCommand = new SqlCommand();
                    selectCommand.Connection = sqlConnection;
                    selectCommand.Parameters.AddWithValue("@channel", channel ?? "");
                    selectCommand.CommandText = "update calls_table set account='' where channel=@channel and account='Hold'";
                    if (RALTAVIODebugMode)
                    {
                        report_info("SetCalloffHold\r\n" + selectCommand.CommandText);
                    }
                    selectCommand.ExecuteNonQuery();
                    sqlConnection.Close();
                    sqlConnection.Dispose();
                    selectCommand.Dispose();
                }
                catch (System.Exception ex)
                {
                    sqlConnection.Close();
                    sqlConnection.Dispose();
                    StackTrace stackTrace = new StackTrace(ex, true);
                    string.Concat(new object[]
                    {
                        "SetCalloffHold: An Error was trapped in RALTAVIO Tapi Service.\r\n" + stackTrace.GetFrame(0).GetMethod().Name + "\r\n" + ex.Message.ToString() + "Line: " + stackTrace.GetFrame(0).GetFileLineNumber(),
                        "Column: ",
                        stackTrace.GetFrame(0).GetFileColumnNumber()
                    });
                }
                finally
                {
                    sqlConnection.Dispose();
                }
            }
        }

        /// <summary>
        /// Adds a voicemail_table row for the extension, unless VMExtExists finds the extension in
        /// the in-memory vmArray. Because the check reads vmArray and the insert writes the table,
        /// a row that is in the table but not yet in vmArray can make the insert fail with a
        /// duplicate-key error.
        /// </summary>
        public static void CreateVMExt(string ext)
        {
            if (!VMExtExists(ext))
            {
                SqlConnection sqlConnection = new SqlConnection("DATABASE=RALTAVIO" + ';'
                    + "MAX POOL SIZE=100000" + ';'
                    + "SERVER=" + PServerIP + ';'
                    + "user id=" + PServerUser + ';'
                    + "password=" + PServerPassword);
                try
                {
                    sqlConnection.Open();
                    SqlCommand selectCommand = new SqlCommand();
                    selectCommand.Connection = sqlConnection;
                    selectCommand.Parameters.AddWithValue("@ext", ext ?? "");
                    // Only the extension is a parameter. The server column is always the literal
                    // 'TAPI', and vmnew and vmold both start as the text '0'.
                    selectCommand.CommandText = "insert into voicemail_table(extension, server, vmnew, vmold) values (@ext,'TAPI','0','0')";
                    if (RALTAVIODebugMode)
                    {
                        report_info("CreateVMExt\r\n" + selectCommand.CommandText);
                    }
                    selectCommand.ExecuteNonQuery();
                    sqlConnection.Close();
                    sqlConnection.Dispose();
                    selectCommand.Dispose();
                }
                catch (System.Exception ex)
                {
                    sqlConnection.Close();
                    sqlConnection.Dispose();
                    StackTrace stackTrace = new StackTrace(ex, true);
                    string text = "CreateVMExt: An Error was trapped in RALTAVIO Tapi Service.\r\n";
                    text = text + stackTrace.GetFrame(0).GetMethod().Name + "\r\n" + ex.Message.ToString();
                    text = string.Concat(new object[]
                    {
                        text,
                        "Line: ",
                        stackTrace.GetFrame(0).GetFileLineNumber()
                    });
                    text = string.Concat(new object[]
                    {
                        text,
                        "Column: ",
                        stackTrace.GetFrame(0).GetFileColumnNumber()
                    });
                    // The test is on the assembled text, which includes ex.Message. An exception
                    // whose message contains "duplicate key" is dropped silently, and any other
                    // error goes to report_error.
                    if (!text.Contains("duplicate key"))
                    {
                        report_error(text);
                    }
                }
                finally
                {
                    sqlConnection.Dispose();
                }
            }
        }

        /// <summary>
        /// Sets vmnew for the extension to vm, but only when ArCurDevVMNew returns false for this
        /// pair. Every row with that extension is updated, and no row is inserted if the extension
        /// is absent.
        /// </summary>
        public static void UpdateVMExt(string ext, string vm)
        {
            if (!ArCurDevVMNew(ext, vm))
            {
                SqlConnection sqlConnection = new SqlConnection("DATABASE=RALTAVIO" + ';'
                    + "MAX POOL SIZE=100000" + ';'
                    + "SERVER=" + PServerIP + ';'
                    + "user id=" + PServerUser + ';'
                    + "password=" + PServerPassword);
                try
                {
                    sqlConnection.Open();
                    SqlCommand selectCommand = new SqlCommand();
                    selectCommand.Connection = sqlConnection;
                    selectCommand.Parameters.AddWithValue("@vm", vm ?? "");
                    selectCommand.Parameters.AddWithValue("@ext", ext ?? "");
                    selectCommand.CommandText = "update voicemail_table set vmnew=@vm where extension=@ext";
                    selectCommand.ExecuteNonQuery();
                    sqlConnection.Close();
                    sqlConnection.Dispose();
                    selectCommand.Dispose();
                }
                catch (System.Exception ex)
                {
                    sqlConnection.Close();
                    sqlConnection.Dispose();
                    StackTrace stackTrace = new StackTrace(ex, true);
                    report_error(string.Concat(new object[]
                    {
                        "UpdateVMExt: An Error was trapped in RALTAVIO Tapi Service.\r\n" + stackTrace.GetFrame(0).GetMethod().Name + "\r\n" + ex.Message.ToString() + "Line: " + stackTrace.GetFrame(0).GetFileLineNumber(),
                        "Column: ",
                        stackTrace.GetFrame(0).GetFileColumnNumber()
                    }));
                }
                finally
                {
                    sqlConnection.Dispose();
                }
            }
        }

        /// <summary>
        /// Removes every voicemail_table row for the extension. It does not change vmArray, so
        /// VMExtExists and VMHasNew, which read that array, give the same answers after this call.
        /// </summary>
        public static void DeleteVMExt(string ext)
        {
            SqlConnection sqlConnection = new SqlConnection("DATABASE=RALTAVIO" + ';'
                + "MAX POOL SIZE=100000" + ';'
                + "SERVER=" + PServerIP + ';'
                + "user id=" + PServerUser + ';'
                + "password=" + PServerPassword);
            try
            {
                sqlConnection.Open();
                SqlCommand selectCommand = new SqlCommand();
                selectCommand.Connection = sqlConnection;
                selectCommand.Parameters.AddWithValue("@ext", ext ?? "");
                selectCommand.CommandText = "delete from voicemail_table where extension=@ext";
                if (RALTAVIODebugMode)
                {
                    report_info("DeleteVMExt\r\n" + selectCommand.CommandText);
                }
                selectCommand.ExecuteNonQuery();
                sqlConnection.Close();
                sqlConnection.Dispose();
                selectCommand.Dispose();
            }
            catch (System.Exception ex)
            {
                sqlConnection.Close();
                sqlConnection.Dispose();
                StackTrace stackTrace = new StackTrace(ex, true);
                report_error(string.Concat(new object[]
                {
                    "DeleteVMExt: An Error was trapped in RALTAVIO Tapi Service.\r\n" + stackTrace.GetFrame(0).GetMethod().Name + "\r\n" + ex.Message.ToString() + "Line: " + stackTrace.GetFrame(0).GetFileLineNumber(),
                    "Column: ",
                    stackTrace.GetFrame(0).GetFileColumnNumber()
                }));
            }
            finally
            {
                sqlConnection.Dispose();
            }
        }

        /// <summary>
        /// Searches column 0 of vmArray with both sides trimmed, so " 201" matches "201". A null
        /// ext, a null array, or a null cell reached before a match throws, and the catch returns
        /// false.
        /// </summary>
        public static bool VMExtExists(string ext)
        {
            bool result;
            try
            {
                bool flag = false;
                // Row count as in GetCIDLookup: for a two-column array, half of Length is the
                // number of rows.
                int num = vmArray.Length / 2;
                for (int i = 0; i < num; i++)
                {
                    if (vmArray[i, 0].Trim() == ext.Trim())
                    {
                        flag = true;
                        return flag;
                    }
                }
                result = flag;
            }
            catch
            {
                result = false;
            }
            return result;
        }

        /// <summary>
        /// Finds the first vmArray row whose trimmed column 0 equals the trimmed extension and
        /// returns true only if its trimmed column 1 is exactly "1". Example: a row ["201", " 1 "]
        /// gives true and ["201", "2"] gives false. Later rows for the same extension are never
        /// checked, and no match or an exception gives false.
        /// </summary>
        public static bool VMHasNew(string ext)
        {
            bool result;
            try
            {
                bool flag = false;
                int num = vmArray.Length / 2;
                for (int i = 0; i < num; i++)
                {
                    if (vmArray[i, 0].Trim() == ext.Trim())
                    {
                        if (vmArray[i, 1].Trim() == "1")
                        {
                            flag = true;
                            result = flag;
                            return result;
                        }
                        flag = false;
                        result = flag;
                        return result;
                    }
                }
                result = flag;
            }
            catch
            {
                result = false;
            }
            return result;
        }

        /// <summary>
        /// Database version of VMExtExists. It returns true when voicemail_table has any row with
        /// this extension, and false when there is none or an error occurs.
        /// </summary>
        public static bool VMExtExistsDepreciated(string ext)
        {
            SqlConnection sqlConnection = new SqlConnection("DATABASE=RALTAVIO" + ';'
                + "MAX POOL SIZE=100000" + ';'
                + "SERVER=" + PServerIP + ';'
                + "user id=" + PServerUser + ';'
                + "password=" + PServerPassword);
            bool result;
            try
            {
                bool flag = false;
                sqlConnection.Open();
                SqlCommand selectCommand = new SqlCommand();
                selectCommand.Connection = sqlConnection;
                selectCommand.Parameters.AddWithValue("@ext", ext ?? "");
                selectCommand.CommandText = "select extension from voicemail_table where extension=@ext";
                SqlDataReader sqlDataReader = null;
                sqlDataReader = selectCommand.ExecuteReader();
                if (!sqlDataReader.HasRows)
                {
                    flag = false;
                }
                else if (sqlDataReader.Read())
                {
                    flag = true;
                }
                sqlConnection.Close();
                result = flag;
            }
            catch (System.Exception ex)
            {
                sqlConnection.Close();
                sqlConnection.Dispose();
                StackTrace stackTrace = new StackTrace(ex, true);
                report_error(string.Concat(new object[]
                {
                    "VMExists: An Error was trapped in RALTAVIO Tapi Service.\r\n" + stackTrace.GetFrame(0).GetMethod().Name + "\r\n" + ex.Message.ToString() + "Line: " + stackTrace.GetFrame(0).GetFileLineNumber(),
                    "Column: ",
                    stackTrace.GetFrame(0).GetFileColumnNumber()
                }));
                result = false;
            }
            return result;
        }

        /// <summary>
        /// Checks the extension against column 0 of the in-memory devicesArray, with both sides
        /// trimmed. A null ext throws on Contains, and the catch returns false.
        /// </summary>
        public static bool DeviceExists(string ext)
        {
            bool result;
            try
            {
                bool flag = false;
                // Any ext containing upper-case "XX" is treated as absent without scanning;
                // lower-case "xx" is not excluded. Example: "2XX" returns false at once, while "
                // 201 " is trimmed and matches a stored "201".
                if (!ext.Contains("XX"))
                {
                    int num = devicesArray.Length / 2;
                    for (int i = 0; i < num; i++)
                    {
                        if (devicesArray[i, 0].Trim() == ext.Trim())
                        {
                            flag = true;
                            return flag;
                        }
                    }
                }
                result = flag;
            }
            catch
            {
                result = false;
            }
            return result;
        }

        /// <summary>
        /// Returns the trimmed column 1 of the first devicesArray row whose trimmed column 0
        /// matches ext, using the same "XX" exclusion as DeviceExists. No match, a null ext or any
        /// exception gives an empty string.
        /// </summary>
        public static string DeviceName(string ext)
        {
            string result;
            try
            {
                string text = "";
                if (!ext.Contains("XX"))
                {
                    int num = devicesArray.Length / 2;
                    for (int i = 0; i < num; i++)
                    {
                        if (devicesArray[i, 0].Trim() == ext.Trim())
                        {
                            text = devicesArray[i, 1].Trim();
                            return text;
                        }
                    }
                }
                result = text;
            }
            catch
            {
                result = "";
            }
            return result;
        }

        /// <summary>
        /// Database version of DeviceExists, checked against devices_table.number. A null or empty
        /// ext returns false before any connection is made, and an ext containing "XX" returns
        /// false without opening one.
        /// </summary>
        public static bool DeviceExistsDepreciated(string ext)
        {
            if (string.IsNullOrEmpty(ext))
            {
                return false;
            }
            SqlConnection sqlConnection = new SqlConnection("DATABASE=RALTAVIO" + ';'
                + "MAX POOL SIZE=100000" + ';'
                + "SERVER=" + PServerIP + ';'
                + "user id=" + PServerUser + ';'
                + "password=" + PServerPassword);
            bool result;
            try
            {
                bool flag = false;
                if (!ext.Contains("XX"))
                {
                    sqlConnection.Open();
                    SqlCommand selectCommand = new SqlCommand();
                    selectCommand.Connection = sqlConnection;
                    // Unlike DeviceExists, the value is sent untrimmed, so a leading space such as
                    // " 201" blocks a match that the in-memory check would find.
                    selectCommand.Parameters.AddWithValue("@ext", ext);
                    selectCommand.CommandText = "select number from devices_table where number=@ext";
                    if (RALTAVIODebugMode)
                    {
                        report_info("DeviceExists\r\n" + selectCommand.CommandText);
                    }
                    SqlDataReader sqlDataReader = null;
                    sqlDataReader = selectCommand.ExecuteReader();
                    if (!sqlDataReader.HasRows)
                    {
                        flag = false;
                    }
                    else if (sqlDataReader.Read())
                    {
                        flag = true;
                    }
                    sqlConnection.Close();
                }
                result = flag;
            }
            catch (System.Exception ex)
            {
                sqlConnection.Close();
                sqlConnection.Dispose();
                StackTrace stackTrace = new StackTrace(ex, true);
                report_error(string.Concat(new object[]
                {
                    "(DeviceExits: An Error was trapped in RALTAVIO Tapi Service.\r\n" + stackTrace.GetFrame(0).GetMethod().Name + "\r\n" + ex.Message.ToString() + "Line: " + stackTrace.GetFrame(0).GetFileLineNumber(),
                    "Column: ",
                    stackTrace.GetFrame(0).GetFileColumnNumber()
                }));
                result = false;
            }
            return result;
        }
    }
}
