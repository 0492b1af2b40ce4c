/*
 * Keeps SQL Server tables of live calls, parked calls and related rows in step with telephony
 * events, and adds a few string and lookup helpers. Each database method builds its own connection
 * from the shared PServerIP, PServerUser and PServerPassword fields, runs one or a few commands,
 * and reports failures through report_error instead of throwing; when RALTAVIODebugMode is set,
 * command text also goes to report_info. The existence checks feed the create and delete paths.
 * Before the delete paths remove rows, they copy matching calls_table rows into callhistory_table
 * through RunSQLScript. Shared-line handling reads the in-memory arrays treatasArray and slArray,
 * and CallsCreated stops the same insert from running twice.
 */
using System;
using System.Linq;
using System.Text;
using System.Data.SqlClient;
using System.Diagnostics;

namespace DorlaLio
{
    partial class MPF
    {
        /// <summary>
        /// Returns true when calls_table has at least one row whose channel and uniqueid (the
        /// device string) both match. Null arguments are sent as empty strings. Any exception is
        /// reported and turns into false, so a caller can't tell a database failure from a missing
        /// row.
        /// </summary>
        public static bool ChannelExists(string chan, string device)
        {
            // The connection string is rebuilt from the shared server fields on every call.
            // ADO.NET pools connections by identical connection string, so repeated opens can
            // reuse a pooled connection.
            SqlConnection myConnection = new SqlConnection("DATABASE=RALTAVIO;MAX POOL SIZE=100000;SERVER=" + PServerIP + ";user id=" + PServerUser + ";password=" + PServerPassword);

            try
            {
                bool chanF = false;
                myConnection.Open();
                SqlCommand myCommand = new SqlCommand();
                myCommand.Connection = myConnection;
                myCommand.CommandText = "select channel from calls_table where channel=@chan and uniqueid=@device";
                myCommand.Parameters.AddWithValue("@chan", chan ?? "");
                myCommand.Parameters.AddWithValue("@device", device ?? "");
                // Only the command text with its @ placeholders is logged here, not the parameter
                // values.
                if (RALTAVIODebugMode) {report_info("ChannelExists\r\n" + myCommand.CommandText);}


                SqlDataReader myReader = null;
                myReader = myCommand.ExecuteReader();

                // When HasRows is true the first Read succeeds, so the result is true exactly when
                // a matching row exists.
                if (myReader.HasRows == false)
                {
                    chanF = false;
                }
                else
                {
                    if (myReader.Read())
                    {
                        chanF = true;
                    }
                }
                // The try path closes the connection itself; the finally block closes it again
                // only if it is still open, then disposes it.
                myConnection.Close();
                return chanF;
            }

            catch (Exception e)
            {
                // The connection is disposed here and again in finally; a second Dispose on a
                // SqlConnection has no further effect.
                myConnection.Close();
                myConnection.Dispose();
                StackTrace st = new StackTrace(e, true);
                // Frame 0 of a StackTrace built from the exception is the frame where it was
                // thrown; line and column come out as 0 when no debug symbols are available.
                report_error("Channel Exists: An Error was trapped in RALTAVIO Tapi Service.\r\n" + st.GetFrame(0).GetMethod().Name + "\r\n" + e.Message.ToString() + "Line: " + st.GetFrame(0).GetFileLineNumber() + "Column: " + st.GetFrame(0).GetFileColumnNumber());
                return false;

            }

            finally
            {
                if (myConnection.State == System.Data.ConnectionState.Open)
                {
                    myConnection.Close();
                }
                myConnection.Dispose();
            }
        }

        /// <summary>
        /// Same check as ChannelExists but matches the channel alone, across any device.
        /// DeleteCallForChannel uses it to decide whether to run its deletes. Errors are reported
        /// and give false.
        /// </summary>
        public static bool ChannelOnlyExists(string chan)
        {
            SqlConnection myConnection = new SqlConnection("DATABASE=RALTAVIO;MAX POOL SIZE=100000;SERVER=" + PServerIP + ";user id=" + PServerUser + ";password=" + PServerPassword);

            try
            {
                bool chanF = true;
                myConnection.Open();
                SqlCommand myCommand = new SqlCommand();
                myCommand.Connection = myConnection;
                myCommand.CommandText = "select channel from calls_table where channel=@chan";
                myCommand.Parameters.AddWithValue("@chan", chan ?? "");
                if (RALTAVIODebugMode) { report_info("ChannelExists\r\n" + myCommand.CommandText); }

                SqlDataReader myReader = null;
                myReader = myCommand.ExecuteReader();

                // If rows exist, the first Read succeeds and chanF ends true; if none exist, it is
                // set to false.
                if (myReader.HasRows == false)
                {
                    chanF = false;
                }
                else
                {
                    if (myReader.Read())
                    {
                        chanF = true;
                    }
                }
                myConnection.Close();
                return chanF;
            }

            catch (Exception e)
            {
                myConnection.Close();
                myConnection.Dispose();
                StackTrace st = new StackTrace(e, true);
                report_error("ChannelExistsOnly: An Error was trapped in RALTAVIO Tapi Service.\r\n" + st.GetFrame(0).GetMethod().Name + "\r\n" + e.Message.ToString() + "Line: " + st.GetFrame(0).GetFileLineNumber() + "Column: " + st.GetFrame(0).GetFileColumnNumber());
                return false;

            }

            finally
            {
                if (myConnection.State == System.Data.ConnectionState.Open)
                {
                    myConnection.Close();
                }
                myConnection.Dispose();
            }
        }


        /// <summary>
        /// Linear scan of treatasArray using ==, which compares strings ordinally and with case,
        /// without trimming. Example: with {"201","305"}, "305" returns true at ii = 1, while "
        /// 305" returns false. If the array is null, reading Length throws, and the catch returns
        /// false.
        /// </summary>
        public static bool IsSharedLine(string ext)
        {
            bool isShared = false;

            try
            {
                for (int ii = 0; ii < treatasArray.Length;ii++)
                {
                    if (treatasArray[ii] == ext)
                    {
                        isShared = true;
                        return isShared;
                    }
                }
                return isShared;
            }
            catch
            {
                return false;
            }
        }


        /// <summary>
        /// Same scan as IsSharedLine but over treatasHuntArray; the local keeps the name isShared.
        /// </summary>
        public static bool IsHuntLine(string ext)
        {
            bool isShared = false;

            try
            {
                for (int ii = 0; ii < treatasHuntArray.Length; ii++)
                {
                    if (treatasHuntArray[ii] == ext)
                    {
                        isShared = true;
                        return isShared;
                    }
                }
                return isShared;
            }
            catch
            {
                return false;
            }
        }

        //depreciated
        public static bool IsSharedLineDepreciated(string ext)
        {
            // Database form of the shared-line test. It returns true when treatasshared_table
            // holds a row with that ext and reads the table on every call, unlike IsSharedLine,
            // which reads treatasArray. Errors are reported and give false.
            SqlConnection myConnection = new SqlConnection("DATABASE=RALTAVIO;MAX POOL SIZE=100000;SERVER=" + PServerIP + ";user id=" + PServerUser + ";password=" + PServerPassword);

            try
            {
                bool chanF = false;
                myConnection.Open();
                SqlCommand myCommand = new SqlCommand();
                myCommand.Connection = myConnection;
                myCommand.CommandText = "select ext from treatasshared_table where ext=@ext";
                myCommand.Parameters.AddWithValue("@ext", ext ?? "");
                if (RALTAVIODebugMode) { report_info("IsSharedLine\r\n" + myCommand.CommandText); }


                SqlDataReader myReader = null;
                myReader = myCommand.ExecuteReader();

                if (myReader.HasRows == false)
                {
                    chanF = false;
                }
                else
                {
                    if (myReader.Read())
                    {
                        chanF = true;
                    }
                }
                myConnection.Close();
                return chanF;
            }

            catch (Exception e)
            {
                myConnection.Close();
                myConnection.Dispose();
                StackTrace st = new StackTrace(e, true);
                report_error("IsSharedLine: An Error was trapped in RALTAVIO Tapi Service.\r\n" + st.GetFrame(0).GetMethod().Name + "\r\n" + e.Message.ToString() + "Line: " + st.GetFrame(0).GetFileLineNumber() + "Column: " + st.GetFrame(0).GetFileColumnNumber());
                return false;

            }
        }


        /// <summary>
        /// True when the channel is a call on this device in calls_table, or is parked under that
        /// channel in parked_table, whatever the device. The union merges both lookups into one
        /// result set; only whether any row comes back matters.
        /// </summary>
        public static bool ChannelExistsAny(string chan, string device)
        {
            SqlConnection myConnection = new SqlConnection("DATABASE=RALTAVIO;MAX POOL SIZE=100000;SERVER=" + PServerIP + ";user id=" + PServerUser + ";password=" + PServerPassword);

            try
            {
                bool chanF = false;
                myConnection.Open();
                SqlCommand myCommand = new SqlCommand();
                myCommand.Connection = myConnection;
                // @chan appears in both halves of the union, so one parameter covers both tables.
                myCommand.CommandText = "select channel from calls_table where channel=@chan and uniqueid=@device union select channel from parked_table where channel=@chan";
                myCommand.Parameters.AddWithValue("@chan", chan ?? "");
                myCommand.Parameters.AddWithValue("@device", device ?? "");
                if (RALTAVIODebugMode) {report_info("ChannelExistsAny\r\n" + myCommand.CommandText);}

                SqlDataReader myReader = null;
                myReader = myCommand.ExecuteReader();

                if (myReader.HasRows == false)
                {
                    chanF = false;
                }
                else
                {
                    if (myReader.Read())
                    {
                        chanF = true;
                    }
                }
                myConnection.Close();
                return chanF;
            }

            catch (Exception e)
            {
                myConnection.Close();
                myConnection.Dispose();
                StackTrace st = new StackTrace(e, true);
                report_error("Channel Exists Any: An Error was trapped in RALTAVIO Tapi Service.\r\n" + st.GetFrame(0).GetMethod().Name + "\r\n" + e.Message.ToString() + "Line: " + st.GetFrame(0).GetFileLineNumber() + "Column: " + st.GetFrame(0).GetFileColumnNumber());
                return false;

            }

            finally
            {
                myConnection.Dispose();
            }
        }

        /// <summary>
        /// Removes the operations_table row whose rowguid matches; a null delguid is sent as an
        /// empty string. Failures are reported, never thrown.
        /// </summary>
        public static void delete_operation(string delguid)
        {

            SqlConnection myConnection = new SqlConnection("DATABASE=RALTAVIO;MAX POOL SIZE=100000;SERVER=" + PServerIP + ";user id=" + PServerUser + ";password=" + PServerPassword);
            try
            {
                SqlCommand myCommand = new SqlCommand();
                myCommand.Connection = myConnection;
                myConnection.Open();
                myCommand.CommandText = "delete from operations_table where rowguid=@delguid";
                myCommand.Parameters.AddWithValue("@delguid", delguid ?? "");
                if (RALTAVIODebugMode) {report_info("delete_operation\r\n" + myCommand.CommandText);}
                myCommand.ExecuteNonQuery();
                myConnection.Close();
            }
            catch (Exception e)
            {
                myConnection.Close();
                myConnection.Dispose();
                StackTrace st = new StackTrace(e, true);
                report_error("delete_operation: An Error was trapped in RALTAVIO Tapi Service.\r\n" + st.GetFrame(0).GetMethod().Name + "\r\n" + e.Message.ToString() + "Line: " + st.GetFrame(0).GetFileLineNumber() + "Column: " + st.GetFrame(0).GetFileColumnNumber());

            }
            finally
            {
                myConnection.Dispose();
            }
        }


        /// <summary>
        /// Empties six tables in turn through one reused command. There is no transaction, so if
        /// one delete fails, the tables already emptied stay empty and the later ones are left
        /// untouched.
        /// </summary>
        public static void clear_calls()
        {
            SqlConnection myConnection = new SqlConnection("DATABASE=RALTAVIO;MAX POOL SIZE=100000;SERVER=" + PServerIP + ";user id=" + PServerUser + ";password=" + PServerPassword);

            try
            {
                SqlCommand myCommand = new SqlCommand();
                myCommand.Connection = myConnection;
                myConnection.Open();
                myCommand.CommandText = "delete from calls_table";
                myCommand.ExecuteNonQuery();
                myCommand.CommandText = "delete from parked_table";
                myCommand.ExecuteNonQuery();
                myCommand.CommandText = "delete from pendingtransfer_table";
                myCommand.ExecuteNonQuery();
                myCommand.CommandText = "delete from operations_table";
                myCommand.ExecuteNonQuery();
                myCommand.CommandText = "delete from phonemessages_table";
                myCommand.ExecuteNonQuery();
                myCommand.CommandText = "delete from meetme_table";
                myCommand.ExecuteNonQuery();
                myConnection.Close();
                // This debug line runs only after all six deletes succeed.
                if (RALTAVIODebugMode) {report_info("clear_calls\r\ndelete from calls_table, delete from parked_table");}
                
            }
            catch (Exception e)
            {
                myConnection.Close();
                myConnection.Dispose();
                StackTrace st = new StackTrace(e, true);
                report_error("clear_calls:An Error was trapped in RALTAVIO Tapi Service.\r\n" + st.GetFrame(0).GetMethod().Name + "\r\n" + e.Message.ToString() + "Line: " + st.GetFrame(0).GetFileLineNumber() + "Column: " + st.GetFrame(0).GetFileColumnNumber());


            }
            finally
            {
                myConnection.Dispose();
            }
        }


        /// <summary>
        /// Returns a two-element array: [0] is the text after the first strBegin up to the next
        /// strEnd, and [1] is what follows that strEnd. Example: "[", "]", "SIP [1234] x" finds "["
        /// at 4, cuts to "1234] x", finds "]" at 4, giving [0] = "1234" and [1] = " x". If strBegin
        /// is missing, [0] is "" and [1] is the whole source. If strEnd is missing after the start,
        /// both are "". A null strSource throws.
        /// </summary>
        public static string[] GetStringInBetween(string strBegin,
           string strEnd, string strSource, bool includeBegin, bool
           includeEnd)
        {
            string[] result = { "", "" };
            int iIndexOfBegin = strSource.IndexOf(strBegin);
            if (iIndexOfBegin != -1)
            {
                // include the Begin string if desired
                if (includeBegin)
                    iIndexOfBegin -= strBegin.Length;
                // After any includeBegin shift, adding strBegin.Length puts the cut at the begin
                // marker itself (included) or just past it (excluded).
                strSource = strSource.Substring(iIndexOfBegin
                    + strBegin.Length);
                // strEnd is searched only in the text after strBegin, so an earlier strEnd is
                // ignored.
                int iEnd = strSource.IndexOf(strEnd);
                if (iEnd != -1)
                {
                    // include the End string if desired
                    if (includeEnd)
                        iEnd += strEnd.Length;
                    // result[1] stays "" when strEnd closes the source, because no text follows
                    // it.
                    result[0] = strSource.Substring(0, iEnd);
                    // advance beyond this segment
                    if (iEnd + strEnd.Length < strSource.Length)
                        result[1] = strSource.Substring(iEnd +
                            strEnd.Length);
                }
            }
            else
                // stay where we are
                result[1] = strSource;
            return result;
        }

        /// <summary>
        /// Convenience form that leaves both markers out of result[0].
        /// </summary>
        public static string[] GetStringInBetween(string strBegin, string strEnd, string strSource)
        {
            return GetStringInBetween(strBegin, strEnd, strSource, false, false);
        }


        /// <summary>
        /// slArray is a two-dimensional array with three columns, so Length / 3 is the row count (4
        /// rows means Length 12 and 4 passes). Column 2 is matched against ext and column 1 is
        /// returned, both trimmed. The loop doesn't stop at a match, so the last matching row wins;
        /// "" means no match. A null ext or a null cell throws.
        /// </summary>
        public static string GetDeviceAddressFromExt(string ext)
        {
            string address = "";
            for (int ii = 0; ii < slArray.Length / 3; ii++)
            {
                if (slArray[ii, 2].Trim() == ext.Trim())
                {
                    address = slArray[ii, 1].Trim();
                }
            }
            return address;
        }


        /// <summary>
        /// Reverse of GetDeviceExtFromAddress: matches column 1 against address and returns column
        /// 2. Again the last match wins, and "" means none.
        /// </summary>
        public static string GetDeviceExtFromAddress(string address)
        {
            string ext = "";
            for (int ii = 0; ii < slArray.Length / 3; ii++)
            {
                if (slArray[ii, 1].Trim() == address.Trim())
                {
                    ext = slArray[ii, 2].Trim();
                }
            }
            return ext;
        }

        /// <summary>
        /// Reads primaryext from sharedlines_table for an address. With no ORDER BY, "top 1"
        /// returns an unspecified one of several matches. A database NULL makes GetString throw,
        /// which is reported, and "" is returned.
        /// </summary>
        public static string GetDeviceExtFromAddressSQL(string address)
        {
            SqlConnection myConnection = new SqlConnection("DATABASE=RALTAVIO;MAX POOL SIZE=100000;SERVER=" + PServerIP + ";user id=" + PServerUser + ";password=" + PServerPassword);
            string ext = "";
                try
                {
                    myConnection.Open();
                    SqlCommand myCommand = new SqlCommand();
                    myCommand.Connection = myConnection;
                    myCommand.CommandText = "select top 1 primaryext from sharedlines_table where address=@address";
                    myCommand.Parameters.AddWithValue("@address", address ?? "");


                    SqlDataReader myReader = null;
                    myReader = myCommand.ExecuteReader();

                    // Without a row, ext stays "" and that is returned.
                    if (myReader.Read())
                    {
                        ext = myReader.GetString(0);
                    }
                    myConnection.Close();
                    myConnection.Dispose();
                    return ext;
                }

                catch (Exception e)
                {
                    myConnection.Close();
                    myConnection.Dispose();
                    StackTrace st = new StackTrace(e, true);
                    report_error("GetDeviceExtFromAddressSQL: An Error was trapped in RALTAVIO Tapi Service.\r\n" + st.GetFrame(0).GetMethod().Name + "\r\n" + e.Message.ToString() + "Line: " + st.GetFrame(0).GetFileLineNumber() + "Column: " + st.GetFrame(0).GetFileColumnNumber() + "\r\n\r\n" + address);

                }

                finally
                {
                    myConnection.Dispose();
                 }

            // This return is reached only after the catch block, with ext still "".
            return ext;

            
        }

        /// <summary>
        /// Returns at once when DoNotFillCallsTable is set. Otherwise it queues
        /// CreateCallRecordAction on the thread pool and returns without waiting, so the insert
        /// happens later and its errors are reported from the worker. Queued records may finish in
        /// any order.
        /// </summary>
        public static void CreateCallRecord(string channel, string callerid, string calleridname, string state, string extension, string direction, string device)
        {
            try
            {
                if(DoNotFillCallsTable)
                {
                    return;
                }
                // The lambda captures the parameter values as they were at queue time.
                System.Threading.ThreadPool.QueueUserWorkItem(_ =>
                {
                    CreateCallRecordAction(channel, callerid, calleridname, state, extension, direction, device);
                });
            }
            catch
            {

            }
        }


        /// <summary>
        /// Writes one or more calls_table rows for a call event. Fields are shortened first,
        /// channel "0" is skipped, and the branch depends on whether the extension is a shared
        /// line. Each insert is guarded by a key in CallsCreated, so an identical event inserts
        /// nothing the second time.
        /// </summary>
        public static void CreateCallRecordAction(string channel, string callerid, string calleridname, string state, string extension, string direction, string device)
        {

            try
            {
                // Names longer than 35 characters are cut to their first 34, so a 40-character
                // name becomes 34. The other fields are cut from over 50 to 49. A null field
                // throws here, which skips the cuts for that field and every later one.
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

            // A channel of "0" writes no rows at all.
            if (channel != "0")
            {

                SqlConnection myConnection = new SqlConnection("DATABASE=RALTAVIO;MAX POOL SIZE=100000;SERVER=" + PServerIP + ";user id=" + PServerUser + ";password=" + PServerPassword);


                try
                {

                    // Apostrophes are stripped before the name goes into both the CallsCreated key
                    // and the insert. A null name throws here, and the error is reported.
                    calleridname = calleridname.Replace("'", "");
                    SqlCommand myCommand = new SqlCommand();
                    myCommand.Connection = myConnection;

                    string linestring = "";

                    // The device text inside the first brackets is the line address, e.g. "Phone
                    // [A12]" gives "A12". Without brackets it is "".
                    string address = GetStringInBetween("[", "]", device, false, false)[0];

                    // Shared line: every slArray row with the same address gets its own row under
                    // that row's extension, unless that extension is itself a shared line. The
                    // call's own extension is then inserted once more after the loop.
                    if (IsSharedLine(extension)) //extension is a shared line.
                    {
                        for (int ii = 0; ii < slArray.Length / 3; ii++)
                        {
                            try
                            {


                                if (slArray[ii, 1].Trim() == address.Trim())
                                {
                                    // The row for the call's own extension gets an empty priority;
                                    // every other extension on the address gets "L" in the
                                    // priority column.
                                    if (slArray[ii, 2].Trim() == extension.Trim())
                                    {
                                        linestring = "";
                                    }
                                    else
                                    {
                                        linestring = "L";
                                    }

                                    if (IsSharedLine(slArray[ii, 2].Trim()) == false)
                                    {
                                        try
                                        {//make sure this is who the call is on


                                            // callText is never executed. It serves only as the
                                            // de-duplication key in CallsCreated, while
                                            // SetCallInsert builds the parameterised insert that
                                            // actually runs. The name column is prefixed as "{ext}
                                            // - name".
                                            string callText = "insert into calls_table(channel, callerid, calleridname, state, extension, seconds, server, context, privilege, account, priority, uniqueid, linkid) values ('" + channel + "','" + callerid + "','{" + extension + "} - " + calleridname + "','" + state + "','" + slArray[ii, 2].Trim() + "','0','TAPI','" + direction + "','','','" + linestring + "','" + device + "','')";
                                            if (RALTAVIODebugMode) {report_info("CreateCallRecord\r\n" + callText);}
                                            // While this exact key is in CallsCreated, a repeated
                                            // event with the same values inserts nothing.
                                            if(!CallsCreated.Contains(callText))
                                            {
                                                CallsCreated.Add(callText);
                                                // The connection is opened lazily, only when an
                                                // insert is needed, and then reused across loop
                                                // passes and the final insert.
                                                if (myConnection.State != System.Data.ConnectionState.Open)
                                                {
                                                    myConnection.Open();
                                                }
                                                // SetCallInsert clears and refills the parameters,
                                                // so the one command can run once per row.
                                                SetCallInsert(myCommand, channel, callerid, "{" + extension + "} - " + calleridname, state, slArray[ii, 2].Trim(), direction, linestring, device);
                                                myCommand.ExecuteNonQuery();
                                            }

                                        }
                                        catch
                                        {

                                        }
                                    }
                                }
                            }
                            catch
                            {

                            }
                        } //for loop end 

                        // Base row under the call's own extension, with a plain name and empty
                        // priority. It is guarded only by CallsCreated, not by ChannelExists.
                        try
                        {
                            string callText = "insert into calls_table(channel, callerid, calleridname, state, extension, seconds, server, context, privilege, account, priority, uniqueid, linkid) values ('" + channel + "','" + callerid + "','" + calleridname + "','" + state + "','" + extension + "','0','TAPI','" + direction + "','','','" + "','" + device + "','')";
                            if (RALTAVIODebugMode) { report_info("CreateCallRecord\r\n" + callText); }
                            if (!CallsCreated.Contains(callText))
                            {
                                CallsCreated.Add(callText);
                                if (myConnection.State != System.Data.ConnectionState.Open)
                                {
                                    myConnection.Open();
                                }
                                SetCallInsert(myCommand, channel, callerid, calleridname, state, extension, direction, "", device);
                                myCommand.ExecuteNonQuery();
                            }

                        }
                        catch
                        {

                        }

                    }
                    else
                    {
                        // ChannelExists uses its own connection. Because it returns false on
                        // error, a failed check still lets the insert be tried.
                        if (ChannelExists(channel, device) == false)
                        {
                            string callText = "insert into calls_table(channel, callerid, calleridname, state, extension, seconds, server, context, privilege, account, priority, uniqueid, linkid) values ('" + channel + "','" + callerid + "','" + calleridname + "','" + state + "','" + extension + "','0','TAPI','" + direction + "','','','" + "','" + device + "','')";
                            if (RALTAVIODebugMode) { report_info("CreateCallRecord\r\n" + callText); }
                            if (!CallsCreated.Contains(callText))
                            {
                                CallsCreated.Add(callText);
                                if (myConnection.State != System.Data.ConnectionState.Open)
                                {
                                    myConnection.Open();
                                }
                                SetCallInsert(myCommand, channel, callerid, calleridname, state, extension, direction, "", device);
                                myCommand.ExecuteNonQuery();
                            }
                        }
                    }



                    // Normal path: close and dispose, then dispose the command. The finally block
                    // repeats the dispose, which has no further effect.
                    myConnection.Close();
                    myConnection.Dispose();
                    myCommand.Dispose();
                }
                catch (Exception e)
                {
                    myConnection.Close();

                    StackTrace st = new StackTrace(e, true);

                    // The error text also carries the call's identifying fields, so a failed
                    // insert can be traced to its call.
                    string strError = "CreateCallRecord: An Error was trapped in RALTAVIO Tapi Service.\r\n";
                    strError = strError + st.GetFrame(0).GetMethod().Name + "\r\n" + e.Message.ToString();
                    strError = strError + "Line: " + st.GetFrame(0).GetFileLineNumber();
                    strError = strError + "Column: " + st.GetFrame(0).GetFileColumnNumber();
                    strError = strError + "\r\nCallerid:" + callerid + " CalleridName: " + calleridname + " Channel: " + channel + " Ext: " + extension;
                    report_error(strError);

                }

                finally
                {
                    if (myConnection.State == System.Data.ConnectionState.Open)
                    {
                        myConnection.Close();
                    }
                    myConnection.Dispose();
                }

            }
        }

        /// <summary>
        /// Sets the insert text and replaces all parameters. seconds is '0', server is 'TAPI',
        /// privilege, account and linkid are empty, direction goes into context and device into
        /// uniqueid. Null values become "". AddWithValue infers nvarchar from the string type.
        /// </summary>
        private static void SetCallInsert(SqlCommand myCommand, string channel, string callerid, string calleridname, string state, string extension, string direction, string priority, string device)
        {
            myCommand.CommandText = "insert into calls_table(channel, callerid, calleridname, state, extension, seconds, server, context, privilege, account, priority, uniqueid, linkid) values (@channel,@callerid,@calleridname,@state,@extension,'0','TAPI',@direction,'','',@priority,@device,'')";
            myCommand.Parameters.Clear();
            myCommand.Parameters.AddWithValue("@channel", channel ?? "");
            myCommand.Parameters.AddWithValue("@callerid", callerid ?? "");
            myCommand.Parameters.AddWithValue("@calleridname", calleridname ?? "");
            myCommand.Parameters.AddWithValue("@state", state ?? "");
            myCommand.Parameters.AddWithValue("@extension", extension ?? "");
            myCommand.Parameters.AddWithValue("@direction", direction ?? "");
            myCommand.Parameters.AddWithValue("@priority", priority ?? "");
            myCommand.Parameters.AddWithValue("@device", device ?? "");
        }

        /// <summary>
        /// Doubles each single quote so the value can sit inside a quoted SQL literal, e.g. O'Neil
        /// becomes O''Neil; null becomes "". It is used where SQL is built as text for
        /// RunSQLScript.
        /// </summary>
        private static string SqlEscape(string value)
        {
            return value == null ? "" : value.Replace("'", "''");
        }

        /// <summary>
        /// Inserts one parked_table row with server 'TAPI' and PParkTimeout as timeout. A channel
        /// of "0" is skipped before any connection is made.
        /// </summary>
        public static void CreateParkRecord(string channel, string exten, string callerid, string calleridname)
        {

            if (channel == "0")
            {
                return;
            }
            try
            {
                // A null name makes Replace throw; that is ignored here, and the null is later
                // sent as "".
                calleridname = calleridname.Replace("'", "");
            }
            catch
            {

            }

            SqlConnection myConnection = new SqlConnection("DATABASE=RALTAVIO;MAX POOL SIZE=100000;SERVER=" + PServerIP + ";user id=" + PServerUser + ";password=" + PServerPassword);

            try
            {

                myConnection.Open();
                SqlCommand myCommand = new SqlCommand();
                myCommand.Connection = myConnection;

                myCommand.CommandText = "insert into parked_table(server, exten, channel, timeout, callerid, calleridname) values ('TAPI',@exten,@channel,@timeout,@callerid,@calleridname)";
                myCommand.Parameters.AddWithValue("@exten", exten ?? "");
                myCommand.Parameters.AddWithValue("@channel", channel ?? "");
                myCommand.Parameters.AddWithValue("@timeout", PParkTimeout ?? "");
                myCommand.Parameters.AddWithValue("@callerid", callerid ?? "");
                myCommand.Parameters.AddWithValue("@calleridname", calleridname ?? "");
                if (RALTAVIODebugMode) {report_info("CreateParkRecord\r\n" + myCommand.CommandText);}
                myCommand.ExecuteNonQuery();

                myConnection.Close();
                myConnection.Dispose();
                myCommand.Dispose();
            }
            catch (Exception e)
            {
                myConnection.Close();
                myConnection.Dispose();
                StackTrace st = new StackTrace(e, true);

                string strError = "CreateParkRecord: An Error was trapped in RALTAVIO Tapi Service.\r\n";
                strError = strError + st.GetFrame(0).GetMethod().Name + "\r\n" + e.Message.ToString();
                strError = strError + "Line: " + st.GetFrame(0).GetFileLineNumber();
                strError = strError + "Column: " + st.GetFrame(0).GetFileColumnNumber();
                // Errors whose message contains lowercase "duplicate" are not reported (Contains
                // is case-sensitive), so parking the same key again fails quietly.
                if (!e.Message.ToString().Contains("duplicate"))
                {
                    report_error(strError);
                }

            }

            finally
            {
                myConnection.Dispose();
            }
        }

        /// <summary>
        /// Copies this channel's calls_table rows into callhistory_table without deleting them.
        /// Skipped when DoNotFillCallsTable is set.
        /// </summary>
        public static void CreateCDRFromChannel(string channel)
        {
            if(DoNotFillCallsTable)
            {
                return;
            }
            try
            {
                // States containing "Talk" are stored as ANSWERED and those containing "Ring" as
                // NO ANSWER; rows in any other state are not copied. calldate is now minus
                // seconds, so seconds = 90 gives 90 seconds before GETDATE(). uniqueid is
                // callerid, extension and channel joined together.
                RunSQLScript(PServerIP, PServerUser, PServerPassword, "RALTAVIO", "insert into callhistory_table select newid() as rowguid,DATEADD(SECOND,0-calls_table.seconds,GETDATE()) as calldate, calleridname as clid, callerid as src, extension as dst, context as dcontext, channel as channel, channel as dstchannel, '' as lastapp, '' as lastdata, seconds as duration, seconds as billsec, 'ANSWERED' as disposition,  0 as amaflags, '' as accountcode, callerid+extension+channel as uniqueid, '' as userfield, 'TAPI' as server from calls_table where channel='" + SqlEscape(channel) + "' and state like '%Talk%'");
                RunSQLScript(PServerIP, PServerUser, PServerPassword, "RALTAVIO", "insert into callhistory_table select newid() as rowguid,DATEADD(SECOND,0-calls_table.seconds,GETDATE()) as calldate, calleridname as clid, callerid as src, extension as dst, context as dcontext, channel as channel, channel as dstchannel, '' as lastapp, '' as lastdata, seconds as duration, seconds as billsec, 'NO ANSWER' as disposition,  0 as amaflags, '' as accountcode, callerid+extension+channel as uniqueid, '' as userfield, 'TAPI' as server from calls_table where channel='" + SqlEscape(channel) + "' and state like '%Ring%'");

            }
            catch
            {

            }
        }

        /// <summary>
        /// Archives the channel's calls to history, then deletes it from calls_table, parked_table
        /// and meetme_table. The archive must come first because it selects from calls_table.
        /// Archive failures are swallowed and the deletes still run.
        /// </summary>
        public static void DeleteCallandParkForChannel(string channel)
        {
            try
            {
                RunSQLScript(PServerIP, PServerUser, PServerPassword, "RALTAVIO", "insert into callhistory_table select newid() as rowguid,DATEADD(SECOND,0-calls_table.seconds,GETDATE()) as calldate, calleridname as clid, callerid as src, extension as dst, context as dcontext, channel as channel, channel as dstchannel, '' as lastapp, '' as lastdata, seconds as duration, seconds as billsec, 'ANSWERED' as disposition,  0 as amaflags, '' as accountcode, callerid+extension+channel as uniqueid, '' as userfield, 'TAPI' as server from calls_table where channel='" + SqlEscape(channel) + "' and state like '%Talk%'");
                RunSQLScript(PServerIP, PServerUser, PServerPassword, "RALTAVIO", "insert into callhistory_table select newid() as rowguid,DATEADD(SECOND,0-calls_table.seconds,GETDATE()) as calldate, calleridname as clid, callerid as src, extension as dst, context as dcontext, channel as channel, channel as dstchannel, '' as lastapp, '' as lastdata, seconds as duration, seconds as billsec, 'NO ANSWER' as disposition,  0 as amaflags, '' as accountcode, callerid+extension+channel as uniqueid, '' as userfield, 'TAPI' as server from calls_table where channel='" + SqlEscape(channel) + "' and state like '%Ring%'");

            }
            catch
            {

            }

            SqlConnection myConnection = new SqlConnection("DATABASE=RALTAVIO;MAX POOL SIZE=100000;SERVER=" + PServerIP + ";user id=" + PServerUser + ";password=" + PServerPassword);

            try
            {
                SqlCommand myCommand = new SqlCommand();
                myCommand.Connection = myConnection;
                myConnection.Open();
                // One @channel parameter serves all three deletes because only CommandText changes
                // between them.
                myCommand.Parameters.AddWithValue("@channel", channel ?? "");
                myCommand.CommandText = "delete from calls_table where channel=@channel";
                if (RALTAVIODebugMode) {report_info("DeleteCallandParkForChannel\r\n" + myCommand.CommandText);}
                myCommand.ExecuteNonQuery();

                myCommand.CommandText = "delete from parked_table where channel=@channel";
                if (RALTAVIODebugMode) {report_info("DeleteCallandParkForChannel\r\n" + myCommand.CommandText);}
                myCommand.ExecuteNonQuery();

                myCommand.CommandText = "delete from meetme_table where channel=@channel";
                if (RALTAVIODebugMode) {report_info("DeleteCallandParkForChannel\r\n" + myCommand.CommandText);}
                myCommand.ExecuteNonQuery();

                myConnection.Close();
                myConnection.Dispose();
            }
            catch (Exception e)
            {
                myConnection.Close();
                myConnection.Dispose();
                StackTrace st = new StackTrace(e, true);
                report_error("DeleteCallandParkForChannel: An Error was trapped in RALTAVIO Tapi Service.\r\n" + st.GetFrame(0).GetMethod().Name + "\r\n" + e.Message.ToString() + "Line: " + st.GetFrame(0).GetFileLineNumber() + "Column: " + st.GetFrame(0).GetFileColumnNumber());

            }

            finally
            {
                myConnection.Dispose();
            }
        }


        /// <summary>
        /// Same archive step as DeleteCallandParkForChannel, but deletes only from calls_table and
        /// meetme_table, and only when ChannelOnlyExists finds the channel. Parked rows stay.
        /// </summary>
        public static void DeleteCallForChannel(string channel)
        {
            try
            {
                RunSQLScript(PServerIP, PServerUser, PServerPassword, "RALTAVIO", "insert into callhistory_table select newid() as rowguid,DATEADD(SECOND,0-calls_table.seconds,GETDATE()) as calldate, calleridname as clid, callerid as src, extension as dst, context as dcontext, channel as channel, channel as dstchannel, '' as lastapp, '' as lastdata, seconds as duration, seconds as billsec, 'ANSWERED' as disposition,  0 as amaflags, '' as accountcode, callerid+extension+channel as uniqueid, '' as userfield, 'TAPI' as server from calls_table where channel='" + SqlEscape(channel) + "' and state like '%Talk%'");
                RunSQLScript(PServerIP, PServerUser, PServerPassword, "RALTAVIO", "insert into callhistory_table select newid() as rowguid,DATEADD(SECOND,0-calls_table.seconds,GETDATE()) as calldate, calleridname as clid, callerid as src, extension as dst, context as dcontext, channel as channel, channel as dstchannel, '' as lastapp, '' as lastdata, seconds as duration, seconds as billsec, 'NO ANSWER' as disposition,  0 as amaflags, '' as accountcode, callerid+extension+channel as uniqueid, '' as userfield, 'TAPI' as server from calls_table where channel='" + SqlEscape(channel) + "' and state like '%Ring%'");

            }
            catch
            {

            }
            // If the check errors, it returns false and no delete runs.
            if (ChannelOnlyExists(channel))
            {
                SqlConnection myConnection = new SqlConnection("DATABASE=RALTAVIO;MAX POOL SIZE=100000;SERVER=" + PServerIP + ";user id=" + PServerUser + ";password=" + PServerPassword);

                try
                {
                    SqlCommand myCommand = new SqlCommand();
                    myCommand.Connection = myConnection;
                    myConnection.Open();
                    myCommand.Parameters.AddWithValue("@channel", channel ?? "");
                    myCommand.CommandText = "delete from calls_table where channel=@channel";
                    if (RALTAVIODebugMode) {report_info("DeleteCallForChannel\r\n" + myCommand.CommandText);}
                    myCommand.ExecuteNonQuery();

                    myCommand.CommandText = "delete from meetme_table where channel=@channel";
                    myCommand.ExecuteNonQuery();

                    myConnection.Close();
                    myConnection.Dispose();
                }
                catch (Exception e)
                {
                    myConnection.Close();
                    myConnection.Dispose();
                    StackTrace st = new StackTrace(e, true);
                    report_error("DeleteCallForChannel: An Error was trapped in RALTAVIO Tapi Service.\r\n" + st.GetFrame(0).GetMethod().Name + "\r\n" + e.Message.ToString() + "Line: " + st.GetFrame(0).GetFileLineNumber() + "Column: " + st.GetFrame(0).GetFileColumnNumber());

                }

                finally
                {
                    myConnection.Dispose();
                }

            }
        }
        /// <summary>
        /// Device-scoped form: it archives and deletes only rows whose channel and uniqueid both
        /// match, so other devices' rows for the same channel stay. meetme_table is not touched.
        /// </summary>
        public static void DeleteSharedCallForChannel(string channel, string device)
        {
            try
            {
                RunSQLScript(PServerIP, PServerUser, PServerPassword, "RALTAVIO", "insert into callhistory_table select newid() as rowguid,DATEADD(SECOND,0-calls_table.seconds,GETDATE()) as calldate, calleridname as clid, callerid as src, extension as dst, context as dcontext, channel as channel, channel as dstchannel, '' as lastapp, '' as lastdata, seconds as duration, seconds as billsec, 'ANSWERED' as disposition,  0 as amaflags, '' as accountcode, callerid+extension+channel as uniqueid, '' as userfield, 'TAPI' as server from calls_table where channel='" + SqlEscape(channel) + "' and state like '%Talk%' and uniqueid='" + SqlEscape(device) + "'");
                RunSQLScript(PServerIP, PServerUser, PServerPassword, "RALTAVIO", "insert into callhistory_table select newid() as rowguid,DATEADD(SECOND,0-calls_table.seconds,GETDATE()) as calldate, calleridname as clid, callerid as src, extension as dst, context as dcontext, channel as channel, channel as dstchannel, '' as lastapp, '' as lastdata, seconds as duration, seconds as billsec, 'NO ANSWER' as disposition,  0 as amaflags, '' as accountcode, callerid+extension+channel as uniqueid, '' as userfield, 'TAPI' as server from calls_table where channel='" + SqlEscape(channel) + "' and state like '%Ring%' and uniqueid='" + SqlEscape(device) + "'");

            }
            catch
            {

            }
            // The check uses the same channel-and-device match as the delete below, so nothing
            // runs when no such row exists.
            if (ChannelExists(channel,device) == true)
            {
                SqlConnection myConnection = new SqlConnection("DATABASE=RALTAVIO;MAX POOL SIZE=100000;SERVER=" + PServerIP + ";user id=" + PServerUser + ";password=" + PServerPassword);

                try
                {
                    SqlCommand myCommand = new SqlCommand();
                    myCommand.Connection = myConnection;
                    myConnection.Open();
                    myCommand.CommandText = "delete from calls_table where channel=@channel and uniqueid=@device";
                    myCommand.Parameters.AddWithValue("@channel", channel ?? "");
                    myCommand.Parameters.AddWithValue("@device", device ?? "");
                    if (RALTAVIODebugMode) {report_info("DeleteCallForChannel\r\n" + myCommand.CommandText);}
                    myCommand.ExecuteNonQuery();

                    myConnection.Close();
                    myConnection.Dispose();
                    myCommand.Dispose();
                }
                catch (Exception e)
                {
                    myConnection.Close();
                    myConnection.Dispose();
                    StackTrace st = new StackTrace(e, true);
                    report_error("DeleteSharedCallforChannel: An Error was trapped in RALTAVIO Tapi Service.\r\n" + st.GetFrame(0).GetMethod().Name + "\r\n" + e.Message.ToString() + "Line: " + st.GetFrame(0).GetFileLineNumber() + "Column: " + st.GetFrame(0).GetFileColumnNumber());

                }

                finally
                {
                    myConnection.Dispose();
                }

            }
        }
        /// <summary>
        /// Removes the channel from parked_table and then parkedfor_table, without copying anything
        /// to history.
        /// </summary>
        public static void DeleteParkForChannel(string channel)
        {
            SqlConnection myConnection = new SqlConnection("DATABASE=RALTAVIO;MAX POOL SIZE=100000;SERVER=" + PServerIP + ";user id=" + PServerUser + ";password=" + PServerPassword);

            try
            {
                SqlCommand myCommand = new SqlCommand();
                myCommand.Connection = myConnection;
                myConnection.Open();
                myCommand.Parameters.AddWithValue("@channel", channel ?? "");
                myCommand.CommandText = "delete from parked_table where channel=@channel";
                if (RALTAVIODebugMode) {report_info("DeleteParkForChannel\r\n" + myCommand.CommandText);}
                myCommand.ExecuteNonQuery();

                // A failure on parkedfor_table is swallowed in this inner block, so it is never
                // reported, while the parked_table delete stands.
                try
                {
                    myCommand.CommandText = "delete from parkedfor_table where channel=@channel";
                    myCommand.ExecuteNonQuery();
                }
                catch
                { 
                
                }

                myConnection.Close();
                myConnection.Dispose();
                myCommand.Dispose();
            }
            catch (Exception e)
            {
                myConnection.Close();
                myConnection.Dispose();
                StackTrace st = new StackTrace(e, true);
                report_error("DeleteParkForChannel: An Error was trapped in RALTAVIO Tapi Service.\r\n" + st.GetFrame(0).GetMethod().Name + "\r\n" + e.Message.ToString() + "Line: " + st.GetFrame(0).GetFileLineNumber() + "Column: " + st.GetFrame(0).GetFileColumnNumber());

            }

            finally
            {
                myConnection.Dispose();
            }

        }

        /// <summary>
        /// Empty body: calling it has no effect.
        /// </summary>
        public static void SetCIDLookup2(string cid, string cidname)
        {
        }


    }
}
