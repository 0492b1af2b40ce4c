/*
 * Serves a telephony client and desk phones from a SQL Server database named RALTAVIO. Most public
 * methods open their own SqlConnection from the MPF server settings, run one query or statement,
 * and either flatten the rows into a delimited string or return phone XML built by string
 * concatenation. List results mostly use "," between single values, or "^" between records and
 * "||" between fields, with blank fields padded to spaces so a split keeps every slot. Writes use
 * parameterized SqlCommand objects or finished SQL text passed to MPF.RunSQLScript with literals
 * quoted by SqlText. Park-for inserts start a thread that polls parked_table for the park position
 * and then stores a phone message for the target extension.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace DorlaLio
{
    /// <summary>
    /// Holds no per-call state apart from allPM; each database method creates and disposes its own
    /// connection, so the only ordering between calls comes through the tables they share, for
    /// example chat rows written by SendChatMessage and read by ListChatNewMsg, or group rows
    /// written by NewExtGroup and read by the group listing methods.
    /// </summary>
    class SC
    {
        /// <summary>
        /// In-memory list that getPM and getPMForChannel search; no method in this class adds to it
        /// or removes from it. Being a static field, the same list is seen by every thread that
        /// calls those lookups.
        /// </summary>
        public static List<SocketMessages> allPM = new List<SocketMessages>();

        /// <summary>
        /// Holder for one phone message: fourteen string values whose constructor parameter order
        /// matches the column order of the phonemessageshistory_table select in PMSendTextHist,
        /// from rowguid through messagetime.
        /// </summary>
        public class SocketMessages
        {
            /// <summary>
            /// Backing fields for the properties below; none is validated, trimmed or converted, so
            /// null, empty or any text is kept exactly as given, and Messagetime is held as text
            /// rather than as a DateTime.
            /// </summary>
            string _Rowguid;
            string _Toext;
            string _Toname;
            string _Fromext;
            string _Fromname;
            string _Phoneip;
            string _Title;
            string _Message;
            string _Prompt;
            string _Directoryname;
            string _Directorynumber;
            string _Soundfile;
            string _Messagetype;
            string _Messagetime;
            

            /// <summary>
            /// Assigns through the public setters rather than the fields; the setters only store
            /// the value, so the effect is the same as writing the fields directly.
            /// </summary>
            public SocketMessages(string rowguid, string toext, string toname, string fromext, string fromname, string phoneip, string title, string message, string prompt, string directoryname, string directorynumber, string soundfile, string messagetype, string messagetime)
            {
                this.Rowguid = rowguid;
                this.Toext = toext;
                this.Toname = toname;
                this.Fromext = fromext;
                this.Fromname = fromname;
                this.Phoneip = phoneip;
                this.Title = title;
                this.Message = message;
                this.Prompt = prompt;
                this.Directoryname = directoryname;
                this.Directorynumber = directorynumber;
                this.Soundfile = soundfile;
                this.Messagetype = messagetype;
                this.Messagetime = messagetime;
            }

            /// <summary>
            /// getPM compares this value with C# string equality, which is ordinal and
            /// case-sensitive, so a GUID written in upper case or with braces will not match the
            /// same GUID written in lower case without braces.
            /// </summary>
            public string Rowguid
            {
                get
                {
                    return _Rowguid;
                }
                set
                {
                    _Rowguid = value;
                }
            }

            public string Toext
            {
                get
                {
                    return _Toext;
                }
                set
                {
                    _Toext = value;
                }
            }

            public string Toname
            {
                get
                {
                    return _Toname;
                }
                set
                {
                    _Toname = value;
                }
            }

            public string Fromext
            {
                get
                {
                    return _Fromext;
                }
                set
                {
                    _Fromext = value;
                }
            }

            public string Fromname
            {
                get
                {
                    return _Fromname;
                }
                set
                {
                    _Fromname = value;
                }
            }

            public string Phoneip
            {
                get
                {
                    return _Phoneip;
                }
                set
                {
                    _Phoneip = value;
                }
            }

            public string Title
            {
                get
                {
                    return _Title;
                }
                set
                {
                    _Title = value;
                }
            }

            public string Message
            {
                get
                {
                    return _Message;
                }
                set
                {
                    _Message = value;
                }
            }

            public string Prompt
            {
                get
                {
                    return _Prompt;
                }
                set
                {
                    _Prompt = value;
                }
            }

            public string Directoryname
            {
                get
                {
                    return _Directoryname;
                }
                set
                {
                    _Directoryname = value;
                }
            }

            public string Directorynumber
            {
                get
                {
                    return _Directorynumber;
                }
                set
                {
                    _Directorynumber = value;
                }
            }

            /// <summary>
            /// getPMForChannel compares this property rather than Rowguid; in the group park-for
            /// messages written by SendParkForPMGROUP the soundfile field carries the call's
            /// channel.
            /// </summary>
            public string Soundfile
            {
                get
                {
                    return _Soundfile;
                }
                set
                {
                    _Soundfile = value;
                }
            }

            public string Messagetype
            {
                get
                {
                    return _Messagetype;
                }
                set
                {
                    _Messagetype = value;
                }
            }

            public string Messagetime
            {
                get
                {
                    return _Messagetime;
                }
                set
                {
                    _Messagetime = value;
                }
            }
        }//end SocketMessages class

        /// <summary>
        /// Binds a named parameter and turns null into an empty string: SqlClient treats a
        /// parameter whose Value is null as not supplied and the command then fails, so callers can
        /// pass null arguments without that failure.
        /// </summary>
        private static void AddParameter(System.Data.SqlClient.SqlCommand cmd, string name, string value)
        {
            // AddWithValue infers the SQL type from the .NET value, so every value bound here goes
            // to the server as nvarchar and is converted by SQL Server when the column has another
            // type, such as a uniqueidentifier rowguid.
            cmd.Parameters.AddWithValue(name, value ?? "");
        }//end AddParameter

        /// <summary>
        /// Prepares a value for placement inside a single-quoted T-SQL literal by doubling each
        /// apostrophe, e.g. it's becomes it''s, which SQL Server reads back as it's; null becomes
        /// an empty string. It is applied wherever this class concatenates a statement for
        /// MPF.RunSQLScript, which receives finished SQL text.
        /// </summary>
        private static string SqlText(string value)
        {
            return value == null ? "" : value.Replace("'", "''");
        }//end SqlText

        /// <summary>
        /// Linear scan of allPM for the first entry whose Rowguid equals myguid; null comes back
        /// both when nothing matches and when the scan throws, so a caller cannot tell those two
        /// cases apart.
        /// </summary>
        public static SocketMessages getPM(string myguid)
        {
            SocketMessages result = null;
            try
            {
                // FirstOrDefault stops at the first match, so if two entries share a Rowguid the
                // one earlier in list order is returned.
                result = allPM.FirstOrDefault(r => r.Rowguid == myguid);
            }catch
            {

            }
            return result;
        }//end getPM
        /// <summary>
        /// Same scan as getPM but keyed on Soundfile; a null myguid matches entries whose Soundfile
        /// is also null, because C# string equality treats two nulls as equal.
        /// </summary>
        public static SocketMessages getPMForChannel(string myguid)
        {
            SocketMessages result = null;
            try
            {
                result = allPM.FirstOrDefault(r => r.Soundfile == myguid);
            }
            catch
            {

            }
            return result;
        }//end getPMForChannel

        //User Functions called through CTI Commands------------------------------
        public static bool Login(string user,string pw)
        {
            // Checks a password by reading the stored password for the extension and comparing
            // both sides after trimming surrounding whitespace, case-sensitively. Only an exact
            // trimmed match returns true; a missing row, a NULL stored value, a null pw or a
            // connection failure all throw inside the try, are reported, and leave the result
            // false.
            System.Data.SqlClient.SqlConnection dsArrCons = new System.Data.SqlClient.SqlConnection("DATABASE=RALTAVIO;MAX POOL SIZE=100000;SERVER=" + MPF.PServerIP + ";user id=" + MPF.PServerUser + ";password=" + MPF.PServerPassword);

            System.Data.SqlClient.SqlCommand cmd = new System.Data.SqlClient.SqlCommand();
            System.Data.SqlClient.SqlDataReader datRead;

            // Starts false so that every failure path, including ones that throw before the
            // comparison, returns false.
            bool result = false;

            try
            {
                dsArrCons.Open();
                cmd.Connection = dsArrCons;

                // The extension is bound as a parameter, so its text is compared as a value and
                // never becomes part of the statement.
                cmd.CommandText = "select password from security_table where ext=@user";
                AddParameter(cmd, "@user", user);
                datRead = cmd.ExecuteReader();
                // Only the first row the server returns is examined; if Read finds no row, the
                // GetString below throws InvalidOperationException, which the catch reports.
                datRead.Read();
                // Example: a stored "abc  " and a typed " abc" both trim to "abc" and pass, while
                // "ABC" fails because == is ordinal.
                if (datRead.GetString(0).ToString().Trim() == pw.Trim())
                {
                    result = true;
                }

                dsArrCons.Close();
                dsArrCons.Dispose();
            }
            catch (Exception myEx)
            {
                // new StackTrace(myEx, true) reads the exception's own trace with file
                // information; frame 0 is the innermost recorded frame, which may be inside
                // SqlClient rather than this method, and line and column read 0 when no symbol
                // file is available.
                System.Diagnostics.StackTrace myt = new System.Diagnostics.StackTrace(myEx, true);
                MPF.report_error("SC.Login: An Error was trapped in BOC Tapi Service.\r\n" + myt.GetFrame(0).GetMethod().Name + "\r\n" + myEx.Message.ToString() + "Line: " + myt.GetFrame(0).GetFileLineNumber() + "Column: " + myt.GetFrame(0).GetFileColumnNumber());
            }
            finally
            {
                // The finally disposes again so a connection opened before an exception is still
                // released; SqlConnection.Dispose may be called more than once, so the earlier
                // Dispose on the success path does no harm here.
                if(dsArrCons != null)
                {
                    dsArrCons.Dispose();
                }
            }
            return result;
        }//END Login

        /// <summary>
        /// Records a client check-in with three separate statements sent one at a time through
        /// MPF.RunSQLScript: update heartbeat_table for the extension, then delete and re-insert
        /// the usage_table row keyed by "ext-name". The method has no handler of its own, so a null
        /// ext, name or platform throws from Trim while building the statements, before any of them
        /// runs.
        /// </summary>
        public static string SendHeartBeat(string ext, string name, string notes, string version, string platform)
        {
            //Heartbeat Table Update
            string strUpdate = "";
            string strDelete = "";
            string strInsert = "";

            // This is an update only; with no heartbeat_table row for the extension nothing
            // changes and no row is created. ext here is not trimmed, unlike the usage_table key
            // built below.
            strUpdate = "update heartbeat_table set lastbeat=getdate(), notes='" + SqlText(notes) + "', version='" + SqlText(version) + "', platform='" + SqlText(platform) + "' where exten='" + SqlText(ext) + "'";
            // The usage key joins the trimmed ext and name, e.g. ext "201 " and name "PC1" give
            // "201-PC1", and pcname becomes name-platform such as "PC1-Win"; deleting that key
            // first keeps each beat from adding another row.
            strDelete = "delete from usage_table where ext='" + SqlText(ext.Trim()) + "-" + SqlText(name.Trim()) + "'";
            strInsert = "insert into usage_table (ext,pcname,lastdate) values ('" + SqlText(ext.Trim()) + "-" + SqlText(name.Trim()) + "','" + SqlText(name.Trim()) + "-" + SqlText(platform.Trim()) + "',getdate())";
            // Order matters: the delete must run before the insert, or the row just inserted would
            // match the delete and be removed.
            MPF.RunSQLScript(MPF.PServerIP, MPF.PServerUser, MPF.PServerPassword, "RALTAVIO", strUpdate);
            MPF.RunSQLScript(MPF.PServerIP, MPF.PServerUser, MPF.PServerPassword, "RALTAVIO", strDelete);
            MPF.RunSQLScript(MPF.PServerIP, MPF.PServerUser, MPF.PServerPassword, "RALTAVIO", strInsert);

            // "Success" is returned whenever the three calls return without throwing; what
            // MPF.RunSQLScript did with each statement is not examined.
            return "Success";
        }//end SendHeartBeat

        //Extension Functions-------------------------------------
        public static string ListExtensionGroups()
        {
            // Returns the distinct location names from tapilocations_table, sorted and
            // comma-joined, e.g. rows North, South, North give "North,South"; no rows or an early
            // error give an empty string.
            System.Data.SqlClient.SqlConnection dsArrCons = new System.Data.SqlClient.SqlConnection("DATABASE=RALTAVIO;MAX POOL SIZE=100000;SERVER=" + MPF.PServerIP + ";user id=" + MPF.PServerUser + ";password=" + MPF.PServerPassword);

            System.Data.SqlClient.SqlCommand cmd = new System.Data.SqlClient.SqlCommand();
            System.Data.SqlClient.SqlDataReader datRead;
            string retVal ="";

            try
            {
                dsArrCons.Open();
                cmd.Connection = dsArrCons;
                // group by location collapses repeated location values into one row, acting as a
                // distinct.
                cmd.CommandText = "select location from tapilocations_table group by location order by location";
                datRead = null;
                datRead = cmd.ExecuteReader();

                    // If a row throws part way, such as a NULL location in GetString, the catch
                    // reports it and the values already appended are returned, still ending in a
                    // comma because the TrimEnd below is skipped.
                    while (datRead.Read() == true)
                    {
                        retVal = retVal + datRead.GetString(0).ToString() + ",";
                    }

                   // TrimEnd(',') removes the separator left after the last value, and would also
                   // remove commas at the end of that last value itself.
                   retVal = retVal.TrimEnd(',');
                   dsArrCons.Close();
                   dsArrCons.Dispose();
            }
            catch (Exception myEx)
            {
                System.Diagnostics.StackTrace myt = new System.Diagnostics.StackTrace(myEx, true);
                MPF.report_error("SC.ListExtensionGroups: An Error was trapped in BOC Tapi Service.\r\n" + myt.GetFrame(0).GetMethod().Name + "\r\n" + myEx.Message.ToString() + "Line: " + myt.GetFrame(0).GetFileLineNumber() + "Column: " + myt.GetFrame(0).GetFileColumnNumber());
            }
            finally
            {
                if (dsArrCons != null)
                {
                    dsArrCons.Dispose();
                }
            }
            return retVal;
        }//END ListExtensionGroups

        public static string ListExtensionGroupsExt(string ext)
        {
            // Builds the list of groups an extension can pick from: every tapilocations_table
            // location, every GLOBAL custom phonebook location, and any custom phonebook location
            // whose localuser is this extension.
            System.Data.SqlClient.SqlConnection dsArrCons = new System.Data.SqlClient.SqlConnection("DATABASE=RALTAVIO;MAX POOL SIZE=100000;SERVER=" + MPF.PServerIP + ";user id=" + MPF.PServerUser + ";password=" + MPF.PServerPassword);

            System.Data.SqlClient.SqlCommand cmd = new System.Data.SqlClient.SqlCommand();
            System.Data.SqlClient.SqlDataReader datRead;
            string retVal = "";

            try
            {
                dsArrCons.Open();
                cmd.Connection = dsArrCons;
                // UNION removes duplicates across the three sources, so a name found in more than
                // one appears once, and the final order by sorts the combined set.
                cmd.CommandText = "select location from tapilocations_table union select location from customphonebook_table where locationtype='GLOBAL' union select location from customphonebook_table where localuser=@ext group by location order by location";
                AddParameter(cmd, "@ext", ext);
                datRead = null;
                datRead = cmd.ExecuteReader();

                while (datRead.Read() == true)
                {
                    retVal = retVal + datRead.GetString(0).ToString() + ",";
                }

                retVal = retVal.TrimEnd(',');
                dsArrCons.Close();
                dsArrCons.Dispose();
            }
            catch (Exception myEx)
            {
                System.Diagnostics.StackTrace myt = new System.Diagnostics.StackTrace(myEx, true);
                MPF.report_error("SC.ListExtensionGroupsExt: An Error was trapped in BOC Tapi Service.\r\n" + myt.GetFrame(0).GetMethod().Name + "\r\n" + myEx.Message.ToString() + "Line: " + myt.GetFrame(0).GetFileLineNumber() + "Column: " + myt.GetFrame(0).GetFileColumnNumber());
            }
            finally
            {
                if (dsArrCons != null)
                {
                    dsArrCons.Dispose();
                }
            }
            return retVal;
        }//END ListExtensionGroupsExt

        /// <summary>
        /// Lists custom objects as number,name,devicetype triples separated by "^"; unlike the "||"
        /// lists, fields here are comma-separated, e.g. "500,Lobby,X^501,Dock,Y".
        /// </summary>
        public static string ListLocationObjectsSearch(string tosearch)
        {
            System.Data.SqlClient.SqlConnection dsArrCons = new System.Data.SqlClient.SqlConnection("DATABASE=RALTAVIO;MAX POOL SIZE=100000;SERVER=" + MPF.PServerIP + ";user id=" + MPF.PServerUser + ";password=" + MPF.PServerPassword);

            System.Data.SqlClient.SqlCommand cmd = new System.Data.SqlClient.SqlCommand();
            System.Data.SqlClient.SqlDataReader datRead;
            string retVal = "";

            try
            {
                dsArrCons.Open();
                cmd.Connection = dsArrCons;
                // A null or empty search returns every object; otherwise the term is matched as a
                // substring of number or name.
                if (string.IsNullOrEmpty(tosearch))
                {
                    cmd.CommandText = "select number,name,devicetype from customobjects_table order by devicetype,name";
                }
                else
                {
                    // The term is concatenated between % signs on the server, so % or _ typed by
                    // the user still act as LIKE wildcards, e.g. "5_0" matches both 500 and 510.
                    cmd.CommandText = "select number,name,devicetype from customobjects_table where number like '%' + @tosearch + '%' or name like '%' + @tosearch + '%' order by devicetype,name";
                    AddParameter(cmd, "@tosearch", tosearch);
                }

                datRead = null;
                datRead = cmd.ExecuteReader();

                while (datRead.Read() == true)
                {
                    // All three columns are read with GetString, so a NULL in any of them throws
                    // and the list stops at that row.
                    retVal = retVal + datRead.GetString(0).ToString() + "," + datRead.GetString(1).ToString() + "," + datRead.GetString(2).ToString() + "^";
                }

                retVal = retVal.TrimEnd('^');
                dsArrCons.Close();
                dsArrCons.Dispose();
            }
            catch (Exception myEx)
            {
                System.Diagnostics.StackTrace myt = new System.Diagnostics.StackTrace(myEx, true);
                MPF.report_error("SC.ListLocationObjects: An Error was trapped in BOC Tapi Service.\r\n" + myt.GetFrame(0).GetMethod().Name + "\r\n" + myEx.Message.ToString() + "Line: " + myt.GetFrame(0).GetFileLineNumber() + "Column: " + myt.GetFrame(0).GetFileColumnNumber());

            }
            finally
            {
                if (dsArrCons != null)
                {
                    dsArrCons.Dispose();
                }
            }
            return retVal;
        }//END ListLocationObjectsSearch

        public static string ListExtensions()
        {
            // Comma-joined numbers of devices whose devicetype is PHONE, ordered by the number
            // column.
            System.Data.SqlClient.SqlConnection dsArrCons = new System.Data.SqlClient.SqlConnection("DATABASE=RALTAVIO;MAX POOL SIZE=100000;SERVER=" + MPF.PServerIP + ";user id=" + MPF.PServerUser + ";password=" + MPF.PServerPassword);

            System.Data.SqlClient.SqlCommand cmd = new System.Data.SqlClient.SqlCommand();
            System.Data.SqlClient.SqlDataReader datRead;
            string retVal = "";

            try
            {
                dsArrCons.Open();
                cmd.Connection = dsArrCons;
                // number is read with GetString, so it is text and sorts as text: "1000" comes
                // before "200".
                cmd.CommandText = "select number from devices_table where devicetype='PHONE' order by number";
                datRead = null;
                datRead = cmd.ExecuteReader();

                while (datRead.Read() == true)
                {
                    retVal = retVal + datRead.GetString(0).ToString() + ",";
                }

                retVal = retVal.TrimEnd(',');
                dsArrCons.Close();
                dsArrCons.Dispose();
            }
            catch (Exception myEx)
            {
                System.Diagnostics.StackTrace myt = new System.Diagnostics.StackTrace(myEx, true);
                MPF.report_error("SC.ListExtensions: An Error was trapped in BOC Tapi Service.\r\n" + myt.GetFrame(0).GetMethod().Name + "\r\n" + myEx.Message.ToString() + "Line: " + myt.GetFrame(0).GetFileLineNumber() + "Column: " + myt.GetFrame(0).GetFileColumnNumber());
            }
            finally
            {
                if (dsArrCons != null)
                {
                    dsArrCons.Dispose();
                }
            }
            return retVal;
        }//END ListExtensions

        public static string ListParkedCalls(string ext)
        {
            // Returns one "^"-separated record per parked call not hidden for this extension, each
            // with fifteen "||" fields. The full join pairs parked_table, read at ordinals 1 to 7,
            // with any parkedfor_table row on the same channel, read at ordinals 9 to 16 of select
            // *.
            System.Data.SqlClient.SqlConnection dsArrCons = new System.Data.SqlClient.SqlConnection("DATABASE=RALTAVIO;MAX POOL SIZE=100000;SERVER=" + MPF.PServerIP + ";user id=" + MPF.PServerUser + ";password=" + MPF.PServerPassword);

            System.Data.SqlClient.SqlCommand cmd = new System.Data.SqlClient.SqlCommand();
            System.Data.SqlClient.SqlDataReader datRead;
            string retVal = "";

            try
            {
                dsArrCons.Open();
                cmd.Connection = dsArrCons;
                // a.rowguid is not null keeps only rows that have a parked_table side, dropping
                // park-for rows whose call is no longer parked; the not in subquery hides parking
                // positions this extension added through InsertIntoExcluded.
                cmd.CommandText = "select * from parked_table  as a full join  parkedfor_table as b on b.channel = a.channel where a.exten not in (select exttoexclude from excluded_table where ext=@ext) and a.rowguid is not null order by a.exten";
                AddParameter(cmd, "@ext", ext);
                datRead = null;
                datRead = cmd.ExecuteReader();

                while (datRead.Read() == true)
                {
                    // Column 9 being NULL is taken to mean no parkedfor_table row joined; the
                    // record then repeats columns 5, 6 and 7 in the park-for slots, puts "None" in
                    // three of them and ends with column 3, so both shapes have fifteen fields.
                    if (datRead.IsDBNull(9))
                    {
                        // GetDateTime(...).ToString() formats with the service's current culture,
                        // so a consumer must parse dates in that same culture.
                        retVal = retVal + datRead.GetString(1).ToString() + "||" + datRead.GetString(2).ToString() + "||" + datRead.GetString(3).ToString() + "||" + datRead.GetString(4).ToString() + "||" + datRead.GetString(5).ToString() + "||" + datRead.GetString(6).ToString() + "||" + datRead.GetDateTime(7).ToString() + "||" + datRead.GetString(5).ToString() + "||" + datRead.GetString(6).ToString() + "||" + "None||" + datRead.GetDateTime(7).ToString() + "||" + "None||" + "None||" + datRead.GetDateTime(7).ToString() + "||" + datRead.GetString(3).ToString() + "^";
                    }
                    else
                    {
                        // With a park-for row present, the second half of the record comes from
                        // ordinals 9 to 16, with 12 and 15 read as dates.
                        retVal = retVal + datRead.GetString(1).ToString() + "||" + datRead.GetString(2).ToString() + "||" + datRead.GetString(3).ToString() + "||" + datRead.GetString(4).ToString() + "||" + datRead.GetString(5).ToString() + "||" + datRead.GetString(6).ToString() + "||" + datRead.GetDateTime(7).ToString() + "||" + datRead.GetString(9).ToString() + "||" + datRead.GetString(10).ToString() + "||" + datRead.GetString(11).ToString() + "||" + datRead.GetDateTime(12).ToString() + "||" + datRead.GetString(13).ToString() + "||" + datRead.GetString(14).ToString() + "||" + datRead.GetDateTime(15).ToString() + "||" + datRead.GetString(16).ToString() + "^";
                    }
                }

                retVal = retVal.TrimEnd('^');
                // Replace turns an empty field between two separators into a single space, e.g.
                // "a||||b" becomes "a|| ||b", so a consumer splitting on "||" sees " " in that
                // slot.
                retVal = retVal.Replace("||||", "|| ||");
                dsArrCons.Close();
                dsArrCons.Dispose();
            }
            catch (Exception myEx)
            {
                System.Diagnostics.StackTrace myt = new System.Diagnostics.StackTrace(myEx, true);
                MPF.report_error("SC.ListParkedCalls: An Error was trapped in BOC Tapi Service.\r\n" + myt.GetFrame(0).GetMethod().Name + "\r\n" + myEx.Message.ToString() + "Line: " + myt.GetFrame(0).GetFileLineNumber() + "Column: " + myt.GetFrame(0).GetFileColumnNumber());
            }
            finally
            {
                if (dsArrCons != null)
                {
                    dsArrCons.Dispose();
                }
            }
            return retVal;
        }//END ListParkedCalls

        public static string ListAllCalls()
        {
            // Dumps every calls_table row as ten "||" fields in select order, channel through
            // uniqueid.
            System.Data.SqlClient.SqlConnection dsArrCons = new System.Data.SqlClient.SqlConnection("DATABASE=RALTAVIO;MAX POOL SIZE=100000;SERVER=" + MPF.PServerIP + ";user id=" + MPF.PServerUser + ";password=" + MPF.PServerPassword);

            System.Data.SqlClient.SqlCommand cmd = new System.Data.SqlClient.SqlCommand();
            System.Data.SqlClient.SqlDataReader datRead;
            string retVal = "";

            try
            {
                dsArrCons.Open();
                cmd.Connection = dsArrCons;
                // No where clause, so the result grows with the table; every column is read with
                // GetString, so each must be text and non-NULL or the read throws and the list
                // stops at that row.
                cmd.CommandText = "select channel,callerid,calleridname,account,state,context,extension,priority,seconds,uniqueid from calls_table";
                datRead = null;
                datRead = cmd.ExecuteReader();

                while (datRead.Read() == true)
                {
                    // Field order in the record is the select order; a consumer indexes fields 0
                    // to 9 by that position.
                    retVal = retVal + datRead.GetString(0).ToString() + "||" + datRead.GetString(1).ToString() + "||" + datRead.GetString(2).ToString() + "||" + datRead.GetString(3).ToString() + "||" + datRead.GetString(4).ToString() + "||" + datRead.GetString(5).ToString() + "||" + datRead.GetString(6).ToString() + "||" + datRead.GetString(7).ToString() + "||" + datRead.GetString(8).ToString() + "||" + datRead.GetString(9).ToString() + "^";
                }

                retVal = retVal.TrimEnd('^');
                retVal = retVal.Replace("||||", "|| ||");
                dsArrCons.Close();
                dsArrCons.Dispose();
            }
            catch (Exception myEx)
            {
                System.Diagnostics.StackTrace myt = new System.Diagnostics.StackTrace(myEx, true);
                MPF.report_error("SC.ListParkedCalls: An Error was trapped in BOC Tapi Service.\r\n" + myt.GetFrame(0).GetMethod().Name + "\r\n" + myEx.Message.ToString() + "Line: " + myt.GetFrame(0).GetFileLineNumber() + "Column: " + myt.GetFrame(0).GetFileColumnNumber());

            }
            finally
            {
                if (dsArrCons != null)
                {
                    dsArrCons.Dispose();
                }
            }
            return retVal;
        }//END ListAllCalls


        public static string ListExtensionsForGroup(string ext, string group)
        {
            // Builds the phone list for one group as number||name||title||department records. The
            // query depends on the group kind, tested in order LOCAL, GLOBAL, then a server or
            // number-range location, and on MPF.ADSearching, which switches the row source between
            // AD_table and devices_table. Every variant joins a per-user sort table on @ext and
            // orders by sorder then name; SQL Server sorts NULL first, so entries with no custom
            // order come before ordered ones.
            System.Data.SqlClient.SqlConnection dsArrCons = new System.Data.SqlClient.SqlConnection("DATABASE=RALTAVIO;MAX POOL SIZE=100000;SERVER=" + MPF.PServerIP + ";user id=" + MPF.PServerUser + ";password=" + MPF.PServerPassword);

            System.Data.SqlClient.SqlCommand cmd = new System.Data.SqlClient.SqlCommand();
            System.Data.SqlClient.SqlDataReader datRead;
            string retVal = "";

            try
            {
                dsArrCons.Open();
                cmd.Connection = dsArrCons;
                // Parameters are bound before CommandText is chosen; SqlCommand keeps them in its
                // Parameters collection apart from the text, and each of the six queries below
                // refers to both @group and @ext.
                AddParameter(cmd, "@group", group);
                AddParameter(cmd, "@ext", ext);

                // IsCustomLocal and IsCustomGlobal each open their own connection, so choosing the
                // branch can take up to two extra round trips before the main query; a name stored
                // as both kinds takes this LOCAL branch.
                if (IsCustomLocal(group) == true)
                {
                    if (MPF.ADSearching == true)
                    {
                        // The AD_table half takes any extension listed under the group, whatever
                        // its localuser, with LEN(name)>1 dropping empty or one-character names;
                        // the UNION half adds PHONE devices missing from AD_table whose membership
                        // row belongs to @ext, with '' literals for title and department.
                        cmd.CommandText = "select distinct AD_table.ext as number, AD_table.name, customorderloc_table.sorder, AD_table.title, AD_table.department  from ad_table left outer join customorderloc_table on customorderloc_table.exten=ad_table.ext and customorderloc_table.location=@group and customorderloc_table.myext=@ext where ad_table.ext in (select ext from customphonebook_table where location=@group) and LEN(ad_table.name)>1 union  select devices_table.number, devices_table.name,customorderloc_table.sorder, '' as title, '' as department from devices_table left outer join customorderloc_table on customorderloc_table.exten=devices_table.number and customorderloc_table.location=@group and customorderloc_table.myext=@ext where number not in (select ext from AD_table) and devices_table.devicetype='PHONE' and devices_table.number in (select ext from customphonebook_table where location=@group and localuser=@ext) order by sorder, name";
                    }
                    else
                    {
                        // Without directory search only PHONE devices owned by @ext in this group
                        // are listed, taking title and department from a matching AD_table row
                        // when one exists and NULL otherwise.
                        cmd.CommandText = "select distinct devices_table.number, devices_table.name, customorderloc_table.sorder, AD_table.title, AD_table.department from devices_table left outer join customorderloc_table on customorderloc_table.exten=devices_table.number and customorderloc_table.location=@group and customorderloc_table.myext=@ext left outer join AD_table on AD_table.ext = devices_table.number where devices_table.devicetype='PHONE' and devices_table.number in (select ext from customphonebook_table where location=@group and localuser=@ext) order by sorder, name";
                        
                    }
                }
                else if (IsCustomGlobal(group) == true)
                {
                    if (MPF.ADSearching == true)
                    {
                        // Same shape as the LOCAL directory query, but the devices half accepts
                        // any membership row for the group, with no localuser test.
                        cmd.CommandText = "select distinct AD_table.ext as number, AD_table.name, customorderloc_table.sorder, AD_table.title, AD_table.department  from ad_table left outer join customorderloc_table on customorderloc_table.exten=ad_table.ext and customorderloc_table.location=@group and customorderloc_table.myext=@ext where ad_table.ext in (select ext from customphonebook_table where location=@group) and LEN(ad_table.name)>1 union  select devices_table.number, devices_table.name,customorderloc_table.sorder, '' as title, '' as department from devices_table left outer join customorderloc_table on customorderloc_table.exten=devices_table.number and customorderloc_table.location=@group and customorderloc_table.myext=@ext where number not in (select ext from AD_table) and devices_table.devicetype='PHONE' and devices_table.number in (select ext from customphonebook_table where location=@group) order by sorder, name";

                    }
                    else
                    {
                        // Lists every PHONE device that has any membership row for the group,
                        // regardless of which extension added it.
                        cmd.CommandText = "select distinct devices_table.number, devices_table.name, customorderloc_table.sorder, AD_table.title, AD_table.department  from devices_table left outer join customorderloc_table on customorderloc_table.exten=devices_table.number and customorderloc_table.location=@group and customorderloc_table.myext=@ext left outer join AD_table on AD_table.ext = devices_table.number where devices_table.devicetype='PHONE' and devices_table.number in (select ext from customphonebook_table where location=@group) order by sorder, name";
                    }
                }
                else
                {
                    // For a location of neither custom kind, membership is by number range: a
                    // numeric extension belongs when tapilocations_table has a row for @group with
                    // startnum <= number <= endnum, e.g. range 200 to 299 includes "250" but not
                    // "2500".
                    if (MPF.ADSearching == true)
                    {
                        // This variant sorts with customorder_table, keyed only on extension and
                        // myext, instead of the per-location customorderloc_table; the devices
                        // half also accepts devices whose server column equals @group.
                        cmd.CommandText = "select distinct ad_table.ext as number, ad_table.name, customorder_table.sorder, AD_table.title, AD_table.department from ad_table left outer join customorder_table on customorder_table.exten=ad_table.ext  and customorder_table.myext=@ext where ISNUMERIC(ad_table.ext)=1 and (@group in (select location as server from tapilocations_table where startnum<=CAST(AD_table.ext as bigint) and endnum >=CAST(AD_table.ext as bigint))) union select devices_table.number, devices_table.name, customorder_table.sorder,'' as title, '' as department from devices_table left outer join customorder_table on customorder_table.exten=devices_table.number and customorder_table.myext=@ext where devices_table.devicetype='PHONE' and devices_table.number not in (select ext from AD_table) and ISNUMERIC(devices_table.number)=1 and (server=@group or @group in (select location as server from tapilocations_table where startnum<=CAST(devices_table.number as bigint) and endnum >=CAST(devices_table.number as bigint))) order by sorder, name";
                    }
                    else
                    {
                        // Without directory search, the range or server test is applied to PHONE
                        // devices only, with AD_table left-joined for title and department.
                        cmd.CommandText = "select distinct devices_table.number, devices_table.name, customorder_table.sorder, AD_table.title, AD_table.department from devices_table left outer join customorder_table on customorder_table.exten=devices_table.number  and customorder_table.myext=@ext left outer join AD_table on AD_table.ext = devices_table.number where devices_table.devicetype='PHONE' and ISNUMERIC(devices_table.number)=1 and (server=@group or @group in (select location as server from tapilocations_table where startnum<=CAST(devices_table.number as bigint) and endnum >=CAST(devices_table.number as bigint))) order by sorder, name";
                    }
                }

                datRead = null;
                datRead = cmd.ExecuteReader();

                while (datRead.Read() == true)
                {
                    // Column 3 is title and column 4 department; a NULL title puts two spaces in
                    // its slot, and a NULL department under a NULL title does the same.
                    if (datRead.IsDBNull(3))
                    {
                        if (datRead.IsDBNull(4))
                        {
                            retVal = retVal + datRead.GetString(0).ToString() + "||" + datRead.GetString(1).ToString() + "||  ||  ^";
                        }
                        else
                        {
                            retVal = retVal + datRead.GetString(0).ToString() + "||" + datRead.GetString(1).ToString() + "||  ||" + datRead.GetString(4).ToString().PadRight(2, ' ') + "^";
                        }
                    }
                    else
                    {
                        // Non-NULL values go through PadRight(2), so "" becomes "  " and "A"
                        // becomes "A ", while longer values are unchanged.
                        retVal = retVal + datRead.GetString(0).ToString() + "||" + datRead.GetString(1).ToString() + "||" + datRead.GetString(3).ToString().PadRight(2, ' ') + "||" + datRead.GetString(4).ToString().PadRight(2, ' ') + "^";
                    }
                }

                retVal = retVal.TrimEnd('^');
                retVal = retVal.Replace("||||", "|| ||");
                dsArrCons.Close();
                dsArrCons.Dispose();
            }
            catch (Exception myEx)
            {
                System.Diagnostics.StackTrace myt = new System.Diagnostics.StackTrace(myEx, true);
                MPF.report_error("SC.ListExtensionsForGroup: An Error was trapped in BOC Tapi Service.\r\n" + myt.GetFrame(0).GetMethod().Name + "\r\n" + myEx.Message.ToString() + "Line: " + myt.GetFrame(0).GetFileLineNumber() + "Column: " + myt.GetFrame(0).GetFileColumnNumber());
            }
            finally
            {
                if (dsArrCons != null)
                {
                    dsArrCons.Dispose();
                }
            }
            return retVal;
        }//END ListExtensionsForGroup

        /// <summary>
        /// True when at least one customphonebook_table row has this location with locationtype
        /// LOCAL. A null or empty name returns false without touching the database, and any error
        /// is reported and also returns false, so false does not separate "not local" from "lookup
        /// failed".
        /// </summary>
        public static bool IsCustomLocal(string loc)
        {
            if (!string.IsNullOrEmpty(loc))
            {
                System.Data.SqlClient.SqlConnection dsArrCons = new System.Data.SqlClient.SqlConnection("DATABASE=RALTAVIO;MAX POOL SIZE=100000;SERVER=" + MPF.PServerIP + ";user id=" + MPF.PServerUser + ";password=" + MPF.PServerPassword);

                System.Data.SqlClient.SqlCommand cmd = new System.Data.SqlClient.SqlCommand();
                System.Data.SqlClient.SqlDataReader datRead;
                bool retVal = false;

                try
                {
                    dsArrCons.Open();
                    cmd.Connection = dsArrCons;
                    cmd.CommandText = "select location from customphonebook_table where location=@loc and locationtype='LOCAL'";
                    AddParameter(cmd, "@loc", loc);
                    datRead = null;
                    datRead = cmd.ExecuteReader();

                    // HasRows answers without reading any row, so it makes no difference whether
                    // one or many rows match.
                    if (datRead.HasRows == true)
                    {
                        retVal = true;
                    }
                    dsArrCons.Close();
                    dsArrCons.Dispose();
                    // Returning from inside the try still runs the finally, so the connection is
                    // disposed on this path too.
                    return retVal;
                }
                catch (Exception myEx)
                {
                    System.Diagnostics.StackTrace myt = new System.Diagnostics.StackTrace(myEx, true);
                    // This handler also adds myEx.Source to the report text, ahead of the method
                    // name and message.
                    string errorText = "IsCustomLocal: An Error was trapped in BOC Tapi Service.\r\n" + myEx.Source.ToString() + "\r\n";
                    errorText = errorText + myt.GetFrame(0).GetMethod().Name + "\r\n" + myEx.Message.ToString() + "\r\n";
                    errorText = errorText + "Line: " + myt.GetFrame(0).GetFileLineNumber();
                    errorText = errorText + "Column: " + myt.GetFrame(0).GetFileColumnNumber();
                    MPF.report_error(errorText);
                    // The method returns false after reporting, so callers such as NewExtGroup
                    // proceed as if the name were free.
                    return false;
                }
                finally
                {
                    if (dsArrCons != null)
                    {
                        dsArrCons.Dispose();
                    }
                }
            }
            else
            {
                return false;
            }
        }//END IsCustomLocal

        /// <summary>
        /// Mirror of IsCustomLocal for locationtype GLOBAL. Callers differ in which kind they test
        /// first: ListExtensionsForGroup tests LOCAL before GLOBAL, while ListExtensionGroupMembers
        /// and ExtensionGroupType test only GLOBAL and treat everything else as local.
        /// </summary>
        public static bool IsCustomGlobal(string loc)
        {
            if (!string.IsNullOrEmpty(loc))
            {
                System.Data.SqlClient.SqlConnection dsArrCons = new System.Data.SqlClient.SqlConnection("DATABASE=RALTAVIO;MAX POOL SIZE=100000;SERVER=" + MPF.PServerIP + ";user id=" + MPF.PServerUser + ";password=" + MPF.PServerPassword);

                System.Data.SqlClient.SqlCommand cmd = new System.Data.SqlClient.SqlCommand();
                System.Data.SqlClient.SqlDataReader datRead;
                bool retVal = false;

                try
                {
                    dsArrCons.Open();
                    cmd.Connection = dsArrCons;
                    cmd.CommandText = "select location from customphonebook_table where location=@loc and locationtype='GLOBAL'";
                    AddParameter(cmd, "@loc", loc);
                    datRead = null;
                    datRead = cmd.ExecuteReader();

                    if (datRead.HasRows == true)
                    {
                        retVal = true;
                    }
                    dsArrCons.Close();
                    dsArrCons.Dispose();
                    return retVal;
                }
                catch (Exception myEx)
                {
                    System.Diagnostics.StackTrace myt = new System.Diagnostics.StackTrace(myEx, true);
                    string errorText = "IsCustomGlobal: An Error was trapped in BOC Tapi Service.\r\n" + myEx.Source.ToString() + "\r\n";
                    errorText = errorText + myt.GetFrame(0).GetMethod().Name + "\r\n" + myEx.Message.ToString() + "\r\n";
                    errorText = errorText + "Line: " + myt.GetFrame(0).GetFileLineNumber();
                    errorText = errorText + "Column: " + myt.GetFrame(0).GetFileColumnNumber();
                    MPF.report_error(errorText);
                    return false;
                }
                finally
                {
                    if (dsArrCons != null)
                    {
                        dsArrCons.Dispose();
                    }
                }
            }
            else
            {
                return false;
            }
        }//END IsCustomGlobal
        public static string ListExtensionsForSearch(string tofind)
        {
            // Substring search on name or number returning number||name||title||department records
            // sorted by name.
            System.Data.SqlClient.SqlConnection dsArrCons = new System.Data.SqlClient.SqlConnection("DATABASE=RALTAVIO;MAX POOL SIZE=100000;SERVER=" + MPF.PServerIP + ";user id=" + MPF.PServerUser + ";password=" + MPF.PServerPassword);

            System.Data.SqlClient.SqlCommand cmd = new System.Data.SqlClient.SqlCommand();
            System.Data.SqlClient.SqlDataReader datRead;
            string retVal = "";

            try
            {
                dsArrCons.Open();
                cmd.Connection = dsArrCons;
                AddParameter(cmd, "@tofind", tofind);
                // With directory search on, AD_table matches whose ext is longer than one
                // character are unioned with devices of any device type that are not in AD_table,
                // and those devices get '' for title and department.
                if (MPF.ADSearching == true)
                {
                    cmd.CommandText = "select distinct AD_table.ext as number, AD_table.name, AD_table.title, AD_table.department from AD_table where (AD_table.name like '%' + @tofind + '%' or AD_TABLE.ext like '%' + @tofind + '%') and len(AD_Table.ext)>1  union select devices_table.number, devices_table.name, '' as title, '' as department from devices_table where (number like '%' + @tofind + '%' or name like '%' + @tofind + '%') and number not in (select ext from AD_table) order by name";
                }
                else
                {
                    // Without directory search only PHONE devices are searched, and title and
                    // department come from a left-joined AD_table row when one exists.
                    cmd.CommandText = "select distinct devices_table.number, devices_table.name, AD_table.title, AD_table.department from devices_table left outer join AD_table on AD_table.ext = devices_table.number where devices_table.devicetype='PHONE' and (devices_table.name like '%' + @tofind + '%' or devices_table.number like '%' + @tofind + '%') order by name";
                }

                datRead = null;
                datRead = cmd.ExecuteReader();

                while (datRead.Read() == true)
                {
                    // Title and department are padded to two characters, so an empty value still
                    // leaves a visible two-space field.
                    retVal = retVal + datRead.GetString(0).ToString() + "||" + datRead.GetString(1).ToString() + "||" + datRead.GetString(2).ToString().PadRight(2, ' ') + "||" + datRead.GetString(3).ToString().PadRight(2, ' ') + "^";
                }

                retVal = retVal.TrimEnd('^');
                retVal = retVal.Replace("||||", "|| ||");
                dsArrCons.Close();
                dsArrCons.Dispose();
            }
            catch (Exception myEx)
            {
                System.Diagnostics.StackTrace myt = new System.Diagnostics.StackTrace(myEx, true);
                MPF.report_error("SC.ListExtensionsForSearch: An Error was trapped in BOC Tapi Service.\r\n" + myt.GetFrame(0).GetMethod().Name + "\r\n" + myEx.Message.ToString() + "Line: " + myt.GetFrame(0).GetFileLineNumber() + "Column: " + myt.GetFrame(0).GetFileColumnNumber());
            }
            finally
            {
                if (dsArrCons != null)
                {
                    dsArrCons.Dispose();
                }
            }
            return retVal;
        }//END ListExtensionsForSearch
        public static string getUsageCount(string ext)
        {
            // Counts usage_table rows whose ext differs from the argument and returns the number
            // as text, e.g. "3". SendHeartBeat writes usage_table ext values in the form
            // "ext-name".
            System.Data.SqlClient.SqlConnection dsArrCons = new System.Data.SqlClient.SqlConnection("DATABASE=RALTAVIO;MAX POOL SIZE=100000;SERVER=" + MPF.PServerIP + ";user id=" + MPF.PServerUser + ";password=" + MPF.PServerPassword);

            System.Data.SqlClient.SqlCommand cmd = new System.Data.SqlClient.SqlCommand();
            System.Data.SqlClient.SqlDataReader datRead;
            string retVal = "";

            int uCount = 0;

            try
            {
                dsArrCons.Open();
                cmd.Connection = dsArrCons;
                // count(*) without group by yields exactly one row, so the loop below reads a
                // single value.
                cmd.CommandText = "select count(*) from usage_table where ext<>@ext";
                AddParameter(cmd, "@ext", ext);
                datRead = null;
                datRead = cmd.ExecuteReader();

                if (datRead.HasRows == true)
                {
                    while(datRead.Read())
                    {
                        uCount = datRead.GetInt32(0) ; //this should return a number which is the count of users connected to the server
                    }
                    
                }
                // The string is set only after the read, so a failure anywhere earlier returns ""
                // rather than "0".
                retVal = uCount.ToString();
                dsArrCons.Close();
                dsArrCons.Dispose();
            }
            catch (Exception myEx)
            {
                System.Diagnostics.StackTrace myt = new System.Diagnostics.StackTrace(myEx, true);
                MPF.report_error("SC.getUsageCount: An Error was trapped in BOC Tapi Service.\r\n" + myt.GetFrame(0).GetMethod().Name + "\r\n" + myEx.Message.ToString() + "Line: " + myt.GetFrame(0).GetFileLineNumber() + "Column: " + myt.GetFrame(0).GetFileColumnNumber());
            }
            finally
            {
                if (dsArrCons != null)
                {
                    dsArrCons.Dispose();
                }
            }
            return retVal;
        }//END getUsageCount

        public static string getDeploymentInfo(string setting)
        {
            // Reads one named column from the first deploymentinfo_table row and returns it as
            // text. An empty table, a NULL value, a name that matches no column or a null setting
            // all throw inside the try, are reported, and give "".
            System.Data.SqlClient.SqlConnection dsArrCons = new System.Data.SqlClient.SqlConnection("DATABASE=RALTAVIO;MAX POOL SIZE=100000;SERVER=" + MPF.PServerIP + ";user id=" + MPF.PServerUser + ";password=" + MPF.PServerPassword);

            System.Data.SqlClient.SqlCommand cmd = new System.Data.SqlClient.SqlCommand();
            System.Data.SqlClient.SqlDataReader datRead;

            string result = "";
            try
            {
                dsArrCons.Open();
                cmd.Connection = dsArrCons;
                // The column name is wrapped in brackets with each ] doubled, so "a]b" becomes
                // [a]]b] and is read as the single identifier a]b.
                cmd.CommandText = "select [" + setting.Replace("]", "]]") + "] from deploymentinfo_table";
                datRead = null;
                datRead = cmd.ExecuteReader();
                // Only the first row is read; with several rows in the table, whichever the server
                // returns first wins.
                datRead.Read();
                result = datRead.GetString(0).ToString();
                dsArrCons.Close();
                dsArrCons.Dispose();
            }
            catch (Exception myEx)
            {
                System.Diagnostics.StackTrace myt = new System.Diagnostics.StackTrace(myEx, true);
                MPF.report_error("SC.getDeploymentInfo: An Error was trapped in BOC Tapi Service.\r\n" + myt.GetFrame(0).GetMethod().Name + "\r\n" + myEx.Message.ToString() + "Line: " + myt.GetFrame(0).GetFileLineNumber() + "Column: " + myt.GetFrame(0).GetFileColumnNumber());

            }
            finally
            {
                if (dsArrCons != null)
                {
                    dsArrCons.Dispose();
                }
            }
            return result;
        }//END getDeploymentInfo


        public static string ListOtherExtensions(string ext, string sep)
        {
            // Given an extension and a shared-line address, lists the other extensions on that
            // address, comma-joined; ListSEPSForExt gives the addresses to pass as sep.
            System.Data.SqlClient.SqlConnection dsArrCons = new System.Data.SqlClient.SqlConnection("DATABASE=RALTAVIO;MAX POOL SIZE=100000;SERVER=" + MPF.PServerIP + ";user id=" + MPF.PServerUser + ";password=" + MPF.PServerPassword);

            System.Data.SqlClient.SqlCommand cmd = new System.Data.SqlClient.SqlCommand();
            System.Data.SqlClient.SqlDataReader datRead;
            string retVal = "";

            try
            {
                dsArrCons.Open();
                cmd.Connection = dsArrCons;
                // ext<>@ext leaves the asking extension itself out of the list, so a line used by
                // only that extension returns "".
                cmd.CommandText = "select ext from sharedlines_table where address=@sep and ext<>@ext";
                AddParameter(cmd, "@sep", sep);
                AddParameter(cmd, "@ext", ext);
                datRead = null;
                datRead = cmd.ExecuteReader();

                while (datRead.Read() == true)
                {
                    retVal = retVal + datRead.GetString(0).ToString() + ",";
                }

                retVal = retVal.TrimEnd(',');
                dsArrCons.Close();
                dsArrCons.Dispose();
            }
            catch (Exception myEx)
            {
                System.Diagnostics.StackTrace myt = new System.Diagnostics.StackTrace(myEx, true);
                MPF.report_error("SC.ListOtherExtensions: An Error was trapped in BOC Tapi Service.\r\n" + myt.GetFrame(0).GetMethod().Name + "\r\n" + myEx.Message.ToString() + "Line: " + myt.GetFrame(0).GetFileLineNumber() + "Column: " + myt.GetFrame(0).GetFileColumnNumber());

            }
            finally
            {
                if (dsArrCons != null)
                {
                    dsArrCons.Dispose();
                }
            }
            return retVal;
        }//END ListOtherExtensions

        public static string ListSEPSForExt(string ext)
        {
            // Comma-joined addresses of every sharedlines_table row for the extension, one per
            // row, with repeats kept because there is no distinct or group by.
            System.Data.SqlClient.SqlConnection dsArrCons = new System.Data.SqlClient.SqlConnection("DATABASE=RALTAVIO;MAX POOL SIZE=100000;SERVER=" + MPF.PServerIP + ";user id=" + MPF.PServerUser + ";password=" + MPF.PServerPassword);

            System.Data.SqlClient.SqlCommand cmd = new System.Data.SqlClient.SqlCommand();
            System.Data.SqlClient.SqlDataReader datRead;
            string retVal = "";

            try
            {
                dsArrCons.Open();
                cmd.Connection = dsArrCons;
                cmd.CommandText = "select address from sharedlines_table where ext=@ext";
                AddParameter(cmd, "@ext", ext);
                datRead = null;
                datRead = cmd.ExecuteReader();

                while (datRead.Read() == true)
                {
                    retVal = retVal + datRead.GetString(0).ToString() + ",";
                }

                retVal = retVal.TrimEnd(',');
                dsArrCons.Close();
                dsArrCons.Dispose();
            }
            catch (Exception myEx)
            {
                System.Diagnostics.StackTrace myt = new System.Diagnostics.StackTrace(myEx, true);
                MPF.report_error("SC.ListSEPSForExt: An Error was trapped in BOC Tapi Service.\r\n" + myt.GetFrame(0).GetMethod().Name + "\r\n" + myEx.Message.ToString() + "Line: " + myt.GetFrame(0).GetFileLineNumber() + "Column: " + myt.GetFrame(0).GetFileColumnNumber());

            }
            finally
            {
                if (dsArrCons != null)
                {
                    dsArrCons.Dispose();
                }
            }
            return retVal;
        }//END ListSEPSForExt
        public static string ListStatus()
        {
            // Returns exten||name||status||notes records sorted by extension.
            System.Data.SqlClient.SqlConnection dsArrCons = new System.Data.SqlClient.SqlConnection("DATABASE=RALTAVIO;MAX POOL SIZE=100000;SERVER=" + MPF.PServerIP + ";user id=" + MPF.PServerUser + ";password=" + MPF.PServerPassword);

            System.Data.SqlClient.SqlCommand cmd = new System.Data.SqlClient.SqlCommand();
            System.Data.SqlClient.SqlDataReader datRead;
            string retVal = "";

            try
            {
                dsArrCons.Open();
                cmd.Connection = dsArrCons;
                cmd.CommandText = "select exten,name,status,notes,returndate from status_table order by exten";
                datRead = null;
                datRead = cmd.ExecuteReader();

                while (datRead.Read() == true)
                {
                    // Notes is padded to one character, so an empty note becomes " ", while name
                    // and status are not padded.
                    retVal = retVal + datRead.GetString(0).ToString() + "||" + datRead.GetString(1).ToString() + "||" + datRead.GetString(2).ToString() + "||" + datRead.GetString(3).ToString().PadRight(1, ' ') + "^";
                }
                retVal = retVal.TrimEnd('^');
                retVal = retVal.Replace("||||", "|| ||");
                // CR LF pairs inside any field become single spaces so a record never spans lines;
                // only the exact pair is replaced, and a lone \n or \r stays.
                retVal = retVal.Replace("\r\n", " ");
                dsArrCons.Close();
                dsArrCons.Dispose();
            }
            catch (Exception myEx)
            {
                System.Diagnostics.StackTrace myt = new System.Diagnostics.StackTrace(myEx, true);
                MPF.report_error("SC.ListStatus: An Error was trapped in BOC Tapi Service.\r\n" + myt.GetFrame(0).GetMethod().Name + "\r\n" + myEx.Message.ToString() + "Line: " + myt.GetFrame(0).GetFileLineNumber() + "Column: " + myt.GetFrame(0).GetFileColumnNumber());
            }
            finally
            {
                if (dsArrCons != null)
                {
                    dsArrCons.Dispose();
                }
            }
            return retVal;
        }//END ListStatus

        public static string ListForwards()
        {
            // Lists active forwards as forwardfrom||forwardto records; unlike the other record
            // lists, the "^" after the last record is kept, so a split on "^" ends with an empty
            // element.
            System.Data.SqlClient.SqlConnection dsArrCons = new System.Data.SqlClient.SqlConnection("DATABASE=RALTAVIO;MAX POOL SIZE=100000;SERVER=" + MPF.PServerIP + ";user id=" + MPF.PServerUser + ";password=" + MPF.PServerPassword);

            System.Data.SqlClient.SqlCommand cmd = new System.Data.SqlClient.SqlCommand();
            System.Data.SqlClient.SqlDataReader datRead;
            string retVal = "";

            try
            {
                dsArrCons.Open();
                cmd.Connection = dsArrCons;
                // Rows whose forwardto is empty or NULL are skipped, so only forwards with a
                // target are listed.
                cmd.CommandText = "select forwardfrom, forwardto from forwards_table where forwardto <> '' and forwardto is not null";
                datRead = null;
                datRead = cmd.ExecuteReader();

                while (datRead.Read() == true)
                {
                    // forwardto is padded to two characters; forwardfrom is not padded.
                    retVal = retVal + datRead.GetString(0).ToString() + "||" + datRead.GetString(1).ToString().PadRight(2, ' ') + "^";
                }
                retVal = retVal.Replace("||||", "|| ||");
                retVal = retVal.Replace("\r\n", " ");
                dsArrCons.Close();
                dsArrCons.Dispose();
            }
            catch (Exception myEx)
            {
                System.Diagnostics.StackTrace myt = new System.Diagnostics.StackTrace(myEx, true);
                MPF.report_error("SC.ListForwards An Error was trapped in BOC Tapi Service.\r\n" + myt.GetFrame(0).GetMethod().Name + "\r\n" + myEx.Message.ToString() + "Line: " + myt.GetFrame(0).GetFileLineNumber() + "Column: " + myt.GetFrame(0).GetFileColumnNumber());
            }
            finally
            {
                if (dsArrCons != null)
                {
                    dsArrCons.Dispose();
                }
            }
            return retVal;
        }//END ListForwards
        public static string ListCallHistory(string ext, string numrec)
        {
            // Returns the newest numrec calls where the extension was source or destination, as
            // calldate||clid||src||dst||duration||disposition records.
            System.Data.SqlClient.SqlConnection dsArrCons = new System.Data.SqlClient.SqlConnection("DATABASE=RALTAVIO;MAX POOL SIZE=100000;SERVER=" + MPF.PServerIP + ";user id=" + MPF.PServerUser + ";password=" + MPF.PServerPassword);

            System.Data.SqlClient.SqlCommand cmd = new System.Data.SqlClient.SqlCommand();
            System.Data.SqlClient.SqlDataReader datRead;
            string retVal = "";

            try
            {
                dsArrCons.Open();
                cmd.Connection = dsArrCons;
                // numrec goes through int.Parse and the parsed number, not the raw text, is put
                // into TOP, e.g. "25" gives "SELECT top 25"; text that is not an integer throws
                // FormatException, which is reported, and the result is "".
                cmd.CommandText = "SELECT top " + int.Parse(numrec).ToString() + " calldate, clid, src, dst, duration, disposition from callhistory_table where src=@ext or dst=@ext order by calldate desc";
                AddParameter(cmd, "@ext", ext);
                datRead = null;
                datRead = cmd.ExecuteReader();

                while (datRead.Read() == true)
                {
                    // duration is read with GetInt32, so the column must be int; calldate is
                    // formatted with the current culture.
                    retVal = retVal + datRead.GetDateTime(0).ToString() + "||" + datRead.GetString(1).ToString() + "||" + datRead.GetString(2).ToString() + "||" + datRead.GetString(3).ToString() + "||" + datRead.GetInt32(4).ToString() + "||" + datRead.GetString(5).ToString() + "^";
                }
                retVal = retVal.TrimEnd('^');
                retVal = retVal.Replace("||||", "|| ||");
                dsArrCons.Close();
                dsArrCons.Dispose();
            }
            catch (Exception myEx)
            {
                System.Diagnostics.StackTrace myt = new System.Diagnostics.StackTrace(myEx, true);
                MPF.report_error("SC.ListCallHistory: An Error was trapped in BOC Tapi Service.\r\n" + myt.GetFrame(0).GetMethod().Name + "\r\n" + myEx.Message.ToString() + "Line: " + myt.GetFrame(0).GetFileLineNumber() + "Column: " + myt.GetFrame(0).GetFileColumnNumber());
            }
            finally
            {
                if (dsArrCons != null)
                {
                    dsArrCons.Dispose();
                }
            }
            return retVal;
        }//END ListCallHistory

        public static void AddParkFor(string callerid, string calleridname, string parkedby, string parkedbyname, string parkedforname, string parkedforext, string channel)
        {
            // Stores a park-for record for a channel and then starts a thread that waits for the
            // call to appear in parked_table and messages the target. parkedbyname is not written
            // to the row; it reaches only the message text.
            System.Data.SqlClient.SqlConnection dsArrCons = new System.Data.SqlClient.SqlConnection("DATABASE=RALTAVIO;MAX POOL SIZE=100000;SERVER=" + MPF.PServerIP + ";user id=" + MPF.PServerUser + ";password=" + MPF.PServerPassword);


            try
            {
                dsArrCons.Open();
                System.Data.SqlClient.SqlCommand cmd;
                cmd = new System.Data.SqlClient.SqlCommand();
                cmd.Connection = dsArrCons;
                // The insert finishes before the thread starts, so the notifier never runs for a
                // row that failed to insert.
                cmd.CommandText = "insert into parkedfor_table(callerid, calleridname, parkedby, parkedforname, parkedforext,channel) values (@callerid,@calleridname,@parkedby,@parkedforname,@parkedforext,@channel)";
                AddParameter(cmd, "@callerid", callerid);
                AddParameter(cmd, "@calleridname", calleridname);
                AddParameter(cmd, "@parkedby", parkedby);
                AddParameter(cmd, "@parkedforname", parkedforname);
                AddParameter(cmd, "@parkedforext", parkedforext);
                AddParameter(cmd, "@channel", channel);
                cmd.ExecuteNonQuery();

                try
                {
                    // The delegate captures the method's arguments; a new Thread is a foreground
                    // thread by default, so it keeps the process alive until its polling, up to
                    // about five seconds, is done.
                    System.Threading.Thread PM = new System.Threading.Thread(delegate ()
                    {
                        SendParkForPM(callerid, calleridname, channel, parkedforext, parkedforname, parkedby, parkedbyname);
                    });
                    PM.Start();
                }
                catch
                {
                }
                // The thread does not use this connection, so closing it right after Start does
                // not affect the notification.
                dsArrCons.Close();
                dsArrCons.Dispose();
            }
            catch (Exception myEx)
            {
                System.Diagnostics.StackTrace myt = new System.Diagnostics.StackTrace(myEx, true);
                string errorText = "AddParkFor: An Error was trapped in BOC Tapi Service.\r\n" + myEx.Source.ToString() + "\r\n";
                errorText = errorText + myt.GetFrame(0).GetMethod().Name + "\r\n" + myEx.Message.ToString() + "\r\n";
                errorText = errorText + "Line: " + myt.GetFrame(0).GetFileLineNumber();
                errorText = errorText + "Column: " + myt.GetFrame(0).GetFileColumnNumber();
                MPF.report_error(errorText);
            }
            finally
            {
                if (dsArrCons != null)
                {
                    dsArrCons.Dispose();
                }
            }
        }//END AddParkFor

        /// <summary>
        /// Runs on the thread from AddParkFor. It polls GetParkPositionForChannel up to ten times,
        /// sleeping 500 ms before each try, and after about five seconds with no position it stops
        /// without sending anything. With a position, it writes one PARKFOR message row addressed
        /// to parkedforext, using the position as directorynumber.
        /// </summary>
        public static void SendParkForPM(string callerid, string calleridname, string channel, string parkedforext, string parkedforname, string Extension, string ExtName)
        {
            //sends a PM to parkedforext saying a call is parked for them
            int trys = 0;
            string pospark = "";

            try
            {
                // The loop stops at the first non-empty position; a channel that shows up on the
                // third check is found after about 1.5 seconds with trys at 3.
                while (trys < 10 && string.IsNullOrEmpty(pospark))
                {
                    // Sleeping before the first query gives the parked_table row time to appear
                    // before the first lookup.
                    System.Threading.Thread.Sleep(500);
                    pospark = GetParkPositionForChannel(channel);
                    trys = trys + 1;
                }
            }
            catch
            {
            }

            try
            {
                // An empty position after the loop means the channel never showed in parked_table,
                // and no message is stored.
                if (!string.IsNullOrEmpty(pospark))
                {
                    // The body lines are joined with CR LF: caller ID, caller name, the parker's
                    // extension and name, and the current local time.
                    string msg = "CID:" + callerid + "\r\nNAME:" + calleridname + "\r\nPARK BY:" + Extension + " " + ExtName + "\r\nTIME:" + System.DateTime.Now.ToString();

                    // With no caller ID the directory name is "Parked Call"; otherwise it is
                    // name-number, e.g. "Lobby-5551234".
                    if (string.IsNullOrEmpty(callerid))
                    {
                        // Arguments map by position to toext, toname, fromext, fromname, phoneip
                        // (empty), title, message, prompt, directoryname, directorynumber,
                        // soundfile (empty) and messagetype; this overload leaves messagetime out
                        // of the insert.
                        PMInsertMessage(parkedforext, parkedforname, Extension, ExtName, "", "Time: " + System.DateTime.Now.ToString(), msg, "PK POS: " + pospark + ",  PK BY: " + Extension, "Parked Call", pospark, "", "PARKFOR");
                    }
                    else
                    {
                        PMInsertMessage(parkedforext, parkedforname, Extension, ExtName, "", "Time: " + System.DateTime.Now.ToString(), msg, "PK POS: " + pospark + ", PK BY: " + Extension, calleridname + "-" + callerid, pospark, "", "PARKFOR");
                    }
                }
            }catch {
            }
        }//END SendParkForPM

        public static void AddParkForGroup(string callerid, string calleridname, string parkedby, string parkedbyname,string parkedforname,string parkedforext, string channel)
        {
            // Same insert as AddParkFor; the difference is the notifier it starts,
            // SendParkForPMGROUP, which tags the message PARKFORGROUP and stores the channel in
            // its soundfile field.
            System.Data.SqlClient.SqlConnection dsArrCons = new System.Data.SqlClient.SqlConnection("DATABASE=RALTAVIO;MAX POOL SIZE=100000;SERVER=" + MPF.PServerIP + ";user id=" + MPF.PServerUser + ";password=" + MPF.PServerPassword);


            try
            {
                dsArrCons.Open();
                System.Data.SqlClient.SqlCommand cmd;
                cmd = new System.Data.SqlClient.SqlCommand();
                cmd.Connection = dsArrCons;
                cmd.CommandText = "insert into parkedfor_table(callerid, calleridname, parkedby, parkedforname, parkedforext,channel) values (@callerid,@calleridname,@parkedby,@parkedforname,@parkedforext,@channel)";
                AddParameter(cmd, "@callerid", callerid);
                AddParameter(cmd, "@calleridname", calleridname);
                AddParameter(cmd, "@parkedby", parkedby);
                AddParameter(cmd, "@parkedforname", parkedforname);
                AddParameter(cmd, "@parkedforext", parkedforext);
                AddParameter(cmd, "@channel", channel);
                cmd.ExecuteNonQuery();

                try
                {
                    System.Threading.Thread PM = new System.Threading.Thread(delegate ()
                    {
                        SendParkForPMGROUP(callerid, calleridname, channel, parkedforext, parkedforname, parkedby, parkedbyname);
                    });
                    PM.Start();
                }
                catch
                {
                }
                dsArrCons.Close();
                dsArrCons.Dispose();
            }
            catch (Exception myEx)
            {
                System.Diagnostics.StackTrace myt = new System.Diagnostics.StackTrace(myEx, true);
                string errorText = "AddParkForGroup: An Error was trapped in BOC Tapi Service.\r\n" + myEx.Source.ToString() + "\r\n";
                errorText = errorText + myt.GetFrame(0).GetMethod().Name + "\r\n" + myEx.Message.ToString() + "\r\n";
                errorText = errorText + "Line: " + myt.GetFrame(0).GetFileLineNumber();
                errorText = errorText + "Column: " + myt.GetFrame(0).GetFileColumnNumber();
                MPF.report_error(errorText);
            }
            finally
            {
                if (dsArrCons != null)
                {
                    dsArrCons.Dispose();
                }
            }
        }//END AddParkForGroup

        /// <summary>
        /// Same polling as SendParkForPM, up to ten tries half a second apart, then one message row
        /// if a position is found.
        /// </summary>
        public static void SendParkForPMGROUP(string callerid, string calleridname, string channel, string parkedforext, string parkedforname, string Extension, string ExtName)
        {
            //sends a PM to parkedforext saying a call is parked for them
            int trys = 0;
            string pospark = "";

            try
            {
                while (trys < 10 && string.IsNullOrEmpty(pospark))
                {
                    System.Threading.Thread.Sleep(500);
                    pospark = GetParkPositionForChannel(channel);
                    trys = trys + 1;
                }
            }
            catch
            {
            }

            try
            {
                if (!string.IsNullOrEmpty(pospark))
                {
                    string msg = "CID:" + callerid + "\r\nNAME:" + calleridname + "\r\nPARK BY:" + Extension + " " + ExtName + "\r\nTIME:" + System.DateTime.Now.ToString();

                    if (string.IsNullOrEmpty(callerid))
                    {
                        // Differs from SendParkForPM in passing the channel as soundfile and
                        // PARKFORGROUP as the type; with a caller ID the directory name uses " - "
                        // with spaces, e.g. "Lobby - 5551234".
                        PMInsertMessage(parkedforext, parkedforname, Extension, ExtName, "", "Time: " + System.DateTime.Now.ToString(), msg, "PK POS: " + pospark + ",  PK BY: " + Extension, "Parked Call", pospark, channel,"PARKFORGROUP");
                    }
                    else
                    {
                        PMInsertMessage(parkedforext, parkedforname, Extension, ExtName, "", "Time: " + System.DateTime.Now.ToString(), msg, "PK POS: " + pospark + ", PK BY: " + Extension, calleridname + " - " + callerid, pospark, channel, "PARKFORGROUP");
                    }
                }
            }
            catch
            {
            }
        }//END SendParkForPMGROUP

        /// <summary>
        /// Writes one row to phonemessages_table by putting the twelve values, each through
        /// SqlText, into a single INSERT for MPF.RunSQLScript; rowguid and messagetime are not
        /// supplied.
        /// </summary>
        public static void PMInsertMessage(string toext, string toname, string fromext, string fromname, string phoneip, string title, string message, string prompt, string directoryname, string directorynumber, string soundfile, string messagetype)
        {
            //Add this Message to the Phone Messages Table for this extension.
            try
            {
                // Every value is quoted, so numbers such as directorynumber are stored from text,
                // and a null argument is stored as an empty string rather than NULL.
                string strInsert = "insert into phonemessages_table(toext,toname,fromext,fromname,phoneip,title,message,prompt,directoryname,directorynumber,soundfile,messagetype) values ('" + SqlText(toext) + "','" + SqlText(toname) + "','" + SqlText(fromext) + "','" + SqlText(fromname) + "','" + SqlText(phoneip) + "','" + SqlText(title) + "','" + SqlText(message) + "','" + SqlText(prompt) + "','" + SqlText(directoryname) + "','" + SqlText(directorynumber) + "','" + SqlText(soundfile) + "','" + SqlText(messagetype) + "')";
                MPF.RunSQLScript(MPF.PServerIP, MPF.PServerUser, MPF.PServerPassword, "RALTAVIO", strInsert);
            }catch{
            }
        }//END PMInsertMessage

        /// <summary>
        /// Same as the twelve-value version but also supplies messagetime, quoted like every other
        /// value.
        /// </summary>
        public static void PMInsertMessage(string toext, string toname, string fromext, string fromname, string phoneip, string title, string message, string prompt, string directoryname, string directorynumber, string soundfile, string messagetype,string messagetime)
        {
            //Add this Message to the Phone Messages Table for this extension.
            //This version of PMInsertMessage includes the message time as an additional parameter
            try
            {
                string strInsert = "insert into phonemessages_table(toext,toname,fromext,fromname,phoneip,title,message,prompt,directoryname,directorynumber,soundfile,messagetype,messagetime) values ('" + SqlText(toext) + "','" + SqlText(toname) + "','" + SqlText(fromext) + "','" + SqlText(fromname) + "','" + SqlText(phoneip) + "','" + SqlText(title) + "','" + SqlText(message) + "','" + SqlText(prompt) + "','" + SqlText(directoryname) + "','" + SqlText(directorynumber) + "','" + SqlText(soundfile) + "','" + SqlText(messagetype) + "','" + SqlText(messagetime) + "')";
                MPF.RunSQLScript(MPF.PServerIP, MPF.PServerUser, MPF.PServerPassword, "RALTAVIO", strInsert);
            }
            catch
            {
            }
        }//END PMInsertMessage

        /// <summary>
        /// Returns the parked_table exten for a channel, or "" when no row exists or on any error;
        /// errors are not reported, and SendParkForPM treats "" as not yet parked and tries again.
        /// </summary>
        public static string GetParkPositionForChannel(string channel)
        {
            string result = "";
            System.Data.SqlClient.SqlConnection dsArrCons = new System.Data.SqlClient.SqlConnection("DATABASE=RALTAVIO;MAX POOL SIZE=100000;SERVER=" + MPF.PServerIP + ";user id=" + MPF.PServerUser + ";password=" + MPF.PServerPassword);
            try
            {
                dsArrCons.Open();
                System.Data.SqlClient.SqlCommand cmd = new System.Data.SqlClient.SqlCommand();
                cmd.Connection = dsArrCons;
                cmd.CommandText = "select exten from parked_table where channel=@channel";
                AddParameter(cmd, "@channel", channel);
                System.Data.SqlClient.SqlDataReader datRead = null;
                datRead = cmd.ExecuteReader();

                // If several rows share the channel, the loop keeps overwriting result, so the
                // last row read wins.
                if (datRead.HasRows)
                {
                    while (datRead.Read() == true)
                    {
                        result = datRead.GetString(0).ToString();
                    }

                }
                cmd.Dispose();
                dsArrCons.Close();
            }
            catch
            {
                // On an error only Close runs here; the finally then disposes the connection on
                // both paths.
                dsArrCons.Close();
            }
            finally
            {
                dsArrCons.Dispose();
            }
            return result;
        }//END GetParkPositionForChannel
        public static string GetAnotherPhonesIP(string ext)
        {
            // Returns ipaddr from the first registeredphones_table row for the extension whose
            // httpd is 'Yes'.
            string result = "";
            System.Data.SqlClient.SqlConnection dsArrCons = new System.Data.SqlClient.SqlConnection("DATABASE=RALTAVIO;MAX POOL SIZE=100000;SERVER=" + MPF.PServerIP + ";user id=" + MPF.PServerUser + ";password=" + MPF.PServerPassword);
            System.Data.SqlClient.SqlCommand cmd;
            System.Data.SqlClient.SqlDataReader datRead;

            try
            {
                dsArrCons.Open();
                cmd = new System.Data.SqlClient.SqlCommand();
                cmd.Connection = dsArrCons;
                // With no matching row, Read returns false and GetString throws; the catch reports
                // it and "" is returned.
                cmd.CommandText = "select ipaddr from registeredphones_table where ext=@ext and httpd='Yes'";
                AddParameter(cmd, "@ext", ext);
                datRead = null;
                datRead = cmd.ExecuteReader();
                datRead.Read();
                result = datRead.GetString(0).ToString();
                dsArrCons.Close(); ;
                dsArrCons.Dispose();
            }
            catch (Exception myEx)
            {
                System.Diagnostics.StackTrace myt = new System.Diagnostics.StackTrace(myEx, true);
                MPF.report_error("getAnotherPhonesIP: An Error was trapped in BOC Tapi Service.\r\n" + myt.GetFrame(0).GetMethod().Name + "\r\n" + myEx.Message.ToString() + "Line: " + myt.GetFrame(0).GetFileLineNumber() + "Column: " + myt.GetFrame(0).GetFileColumnNumber());

            }
            finally
            {
                if (dsArrCons != null)
                {
                    dsArrCons.Dispose();
                }
            }
            return result;
        }//End GetAnotherPhonesIP


        //Paging Group Functions-----------------------------------
        public static string ListGMVoiceGroups()
        {
            // Distinct paging group names of type VOICE, sorted and comma-joined.
            System.Data.SqlClient.SqlConnection dsArrCons = new System.Data.SqlClient.SqlConnection("DATABASE=RALTAVIO;MAX POOL SIZE=100000;SERVER=" + MPF.PServerIP + ";user id=" + MPF.PServerUser + ";password=" + MPF.PServerPassword);

            System.Data.SqlClient.SqlCommand cmd = new System.Data.SqlClient.SqlCommand();
            System.Data.SqlClient.SqlDataReader datRead;
            string retVal = "";

            try
            {
                dsArrCons.Open();
                cmd.Connection = dsArrCons;
                cmd.CommandText = "select name from paginggroups_table where type='VOICE' group by name order by name";
                datRead = null;
                datRead = cmd.ExecuteReader();

                while (datRead.Read() == true)
                {
                    retVal = retVal + datRead.GetString(0).ToString() + ",";
                }

                retVal = retVal.TrimEnd(',');
                dsArrCons.Close();
                dsArrCons.Dispose();
            }
            catch (Exception myEx)
            {
                System.Diagnostics.StackTrace myt = new System.Diagnostics.StackTrace(myEx, true);
                MPF.report_error("SC.ListGMVoicegroups: An Error was trapped in BOC Tapi Service.\r\n" + myt.GetFrame(0).GetMethod().Name + "\r\n" + myEx.Message.ToString() + "Line: " + myt.GetFrame(0).GetFileLineNumber() + "Column: " + myt.GetFrame(0).GetFileColumnNumber());
            }
            finally
            {
                if (dsArrCons != null)
                {
                    dsArrCons.Dispose();
                }
            }
            return retVal;
        }//END ListGMVoiceGroups

        /// <summary>
        /// TEXT counterpart of ListGMVoiceGroups; group by name collapses repeated names into one.
        /// </summary>
        public static string ListGMTextGroups()
        {
            System.Data.SqlClient.SqlConnection dsArrCons = new System.Data.SqlClient.SqlConnection("DATABASE=RALTAVIO;MAX POOL SIZE=100000;SERVER=" + MPF.PServerIP + ";user id=" + MPF.PServerUser + ";password=" + MPF.PServerPassword);

            System.Data.SqlClient.SqlCommand cmd = new System.Data.SqlClient.SqlCommand();
            System.Data.SqlClient.SqlDataReader datRead;
            string retVal = "";

            try
            {
                dsArrCons.Open();
                cmd.Connection = dsArrCons;
                cmd.CommandText = "select name from paginggroups_table where type='TEXT' group by name order by name";
                datRead = null;
                datRead = cmd.ExecuteReader();

                while (datRead.Read() == true)
                {
                    retVal = retVal + datRead.GetString(0).ToString() + ",";
                }

                retVal = retVal.TrimEnd(',');
                dsArrCons.Close();
                dsArrCons.Dispose();
            }
            catch (Exception myEx)
            {
                System.Diagnostics.StackTrace myt = new System.Diagnostics.StackTrace(myEx, true);
                MPF.report_error("SC.ListGMTextgroups: An Error was trapped in BOC Tapi Service.\r\n" + myt.GetFrame(0).GetMethod().Name + "\r\n" + myEx.Message.ToString() + "Line: " + myt.GetFrame(0).GetFileLineNumber() + "Column: " + myt.GetFrame(0).GetFileColumnNumber());
            }
            finally
            {
                if (dsArrCons != null)
                {
                    dsArrCons.Dispose();
                }
            }
            return retVal;
        }//END ListGMTextGroups

        //My Address Book Function-------------------------------------
        public static string ListMyABForCat(string ext, string cat)
        {
            // Lists one extension's personal address book entries in a category as
            // rowguid||number||name||category||notes||email records sorted by name.
            System.Data.SqlClient.SqlConnection dsArrCons = new System.Data.SqlClient.SqlConnection("DATABASE=RALTAVIO;MAX POOL SIZE=100000;SERVER=" + MPF.PServerIP + ";user id=" + MPF.PServerUser + ";password=" + MPF.PServerPassword);

            System.Data.SqlClient.SqlCommand cmd = new System.Data.SqlClient.SqlCommand();
            System.Data.SqlClient.SqlDataReader datRead;
            string retVal = "";

            try
            {
                dsArrCons.Open();
                cmd.Connection = dsArrCons;

                cmd.CommandText = "select rowguid,number,name,category,notes,email from speeddial_table where exten=@ext and category=@cat order by name";
                AddParameter(cmd, "@ext", ext);
                AddParameter(cmd, "@cat", cat);

                datRead = null;
                datRead = cmd.ExecuteReader();

                while (datRead.Read() == true)
                {
                    // rowguid is read as a GUID and printed in the standard 36-character
                    // lower-case form, which DeleteMyABRecord takes back; every other field is
                    // padded to at least two characters.
                    retVal = retVal + datRead.GetGuid(0).ToString() + "||" + datRead.GetString(1).ToString().PadRight(2, ' ') + "||" + datRead.GetString(2).ToString().PadRight(2, ' ') + "||" + datRead.GetString(3).ToString().PadRight(2, ' ') + "||" + datRead.GetString(4).ToString().PadRight(2, ' ') + "||" + datRead.GetString(5).ToString().PadRight(2, ' ') + "^";
                }

                retVal = retVal.TrimEnd('^');
                retVal = retVal.Replace("||||", "|| ||");
                dsArrCons.Close();
                dsArrCons.Dispose();
            }
            catch (Exception myEx)
            {
                System.Diagnostics.StackTrace myt = new System.Diagnostics.StackTrace(myEx, true);
                MPF.report_error("SC.ListMyABForCat: An Error was trapped in BOC Tapi Service.\r\n" + myt.GetFrame(0).GetMethod().Name + "\r\n" + myEx.Message.ToString() + "Line: " + myt.GetFrame(0).GetFileLineNumber() + "Column: " + myt.GetFrame(0).GetFileColumnNumber());
            }
            finally
            {
                if (dsArrCons != null)
                {
                    dsArrCons.Dispose();
                }
            }
            return retVal;
        }//END ListMyABForCat

        public static string ListMyABForSearch(string ext, string search)
        {
            // Same record layout as ListMyABForCat, but filters by a substring of name across all
            // of the extension's categories.
            System.Data.SqlClient.SqlConnection dsArrCons = new System.Data.SqlClient.SqlConnection("DATABASE=RALTAVIO;MAX POOL SIZE=100000;SERVER=" + MPF.PServerIP + ";user id=" + MPF.PServerUser + ";password=" + MPF.PServerPassword);

            System.Data.SqlClient.SqlCommand cmd = new System.Data.SqlClient.SqlCommand();
            System.Data.SqlClient.SqlDataReader datRead;
            string retVal = "";

            try
            {
                dsArrCons.Open();
                cmd.Connection = dsArrCons;

                // A null search binds as '' and '%' + '' + '%' matches every non-NULL name, so an
                // empty search lists the whole address book.
                cmd.CommandText = "select rowguid,number,name,category,notes,email from speeddial_table where exten=@ext and name like '%' + @search + '%' order by name";
                AddParameter(cmd, "@ext", ext);
                AddParameter(cmd, "@search", search);

                datRead = null;
                datRead = cmd.ExecuteReader();

                while (datRead.Read() == true)
                {
                    retVal = retVal + datRead.GetGuid(0).ToString() + "||" + datRead.GetString(1).ToString().PadRight(2, ' ') + "||" + datRead.GetString(2).ToString().PadRight(2, ' ') + "||" + datRead.GetString(3).ToString().PadRight(2, ' ') + "||" + datRead.GetString(4).ToString().PadRight(2, ' ') + "||" + datRead.GetString(5).ToString().PadRight(2, ' ') + "^";
                }

                retVal = retVal.TrimEnd('^');
                retVal = retVal.Replace("||||", "|| ||");
                dsArrCons.Close();
                dsArrCons.Dispose();
            }
            catch (Exception myEx)
            {
                System.Diagnostics.StackTrace myt = new System.Diagnostics.StackTrace(myEx, true);
                MPF.report_error("SC.ListMyABForCat: An Error was trapped in BOC Tapi Service.\r\n" + myt.GetFrame(0).GetMethod().Name + "\r\n" + myEx.Message.ToString() + "Line: " + myt.GetFrame(0).GetFileLineNumber() + "Column: " + myt.GetFrame(0).GetFileColumnNumber());
            }
            finally
            {
                if (dsArrCons != null)
                {
                    dsArrCons.Dispose();
                }
            }
            return retVal;
        }//END ListMyABForSearch

        public static void DeleteMyABRecord(string guid)
        {
            //Deletes a Personal Address Book Record from the Address Book
            try
            {
                // Deletes the address book row with the given rowguid. The text is converted by
                // SQL Server to match the rowguid column, so a string that is not a GUID makes the
                // command fail and the error is reported; an unknown GUID deletes nothing and is
                // not an error.
                System.Data.SqlClient.SqlConnection dsArrCons = new System.Data.SqlClient.SqlConnection("DATABASE=RALTAVIO;MAX POOL SIZE=100000;SERVER=" + MPF.PServerIP + ";user id=" + MPF.PServerUser + ";password=" + MPF.PServerPassword);

                dsArrCons.Open();
                System.Data.SqlClient.SqlCommand cmd = new System.Data.SqlClient.SqlCommand();
                cmd.Connection = dsArrCons;
                cmd.CommandText = "delete from speeddial_table where rowguid=@guid";
                // Any exception goes to the catch, which builds a report including myEx.Source;
                // the connection is closed only on the success path.
                AddParameter(cmd, "@guid", guid);
                cmd.ExecuteNonQuery();
                cmd.Dispose();
                dsArrCons.Close();
            }
            catch (Exception myEx)
            {
                System.Diagnostics.StackTrace myt = new System.Diagnostics.StackTrace(myEx, true);
                string errorText = "SC.DeleteMyABRecord: An Error was trapped in BOC Tapi Service.\r\n" + myEx.Source.ToString() + "\r\n";
                errorText = errorText + myt.GetFrame(0).GetMethod().Name + "\r\n" + myEx.Message.ToString() + "\r\n";
                errorText = errorText + "Line: " + myt.GetFrame(0).GetFileLineNumber();
                errorText = errorText + "Column: " + myt.GetFrame(0).GetFileColumnNumber();
                MPF.report_error(errorText);
            }
        }//END DeleteMyABRecord

        public static void DeleteMyABCategory(string ext, string cat)
        {
            //Deletes a Personal Address Book Category from the Address Book
            try
            {
                // Removes every entry the extension has in the category; categories exist only as
                // values on entries, so the category also disappears from ListMyABCategories.
                System.Data.SqlClient.SqlConnection dsArrCons = new System.Data.SqlClient.SqlConnection("DATABASE=RALTAVIO;MAX POOL SIZE=100000;SERVER=" + MPF.PServerIP + ";user id=" + MPF.PServerUser + ";password=" + MPF.PServerPassword);

                dsArrCons.Open();
                System.Data.SqlClient.SqlCommand cmd = new System.Data.SqlClient.SqlCommand();
                cmd.Connection = dsArrCons;
                cmd.CommandText = "delete from speeddial_table where exten=@ext and category=@cat";
                AddParameter(cmd, "@ext", ext);
                AddParameter(cmd, "@cat", cat);
                cmd.ExecuteNonQuery();
                cmd.Dispose();
                dsArrCons.Close();
            }
            catch (Exception myEx)
            {
                System.Diagnostics.StackTrace myt = new System.Diagnostics.StackTrace(myEx, true);
                string errorText = "SC.DeleteMyABCategory: An Error was trapped in BOC Tapi Service.\r\n" + myEx.Source.ToString() + "\r\n";
                errorText = errorText + myt.GetFrame(0).GetMethod().Name + "\r\n" + myEx.Message.ToString() + "\r\n";
                errorText = errorText + "Line: " + myt.GetFrame(0).GetFileLineNumber();
                errorText = errorText + "Column: " + myt.GetFrame(0).GetFileColumnNumber();
                MPF.report_error(errorText);
            }
        }//END DeleteMyABCategory

        public static void NewMyABRecord(string ext, string number, string name, string category, string notes, string email)
        {
            try
            {
                // Adds an address book entry for the extension; a null name or notes throws from
                // Replace below, and the empty catch means nothing is inserted and nothing is
                // reported.
                System.Data.SqlClient.SqlConnection dsArrCons = new System.Data.SqlClient.SqlConnection("DATABASE=RALTAVIO;MAX POOL SIZE=100000;SERVER=" + MPF.PServerIP + ";user id=" + MPF.PServerUser + ";password=" + MPF.PServerPassword);

                dsArrCons.Open();
                System.Data.SqlClient.SqlCommand cmd = new System.Data.SqlClient.SqlCommand();
                cmd.Connection = dsArrCons;
                // The column list order differs from the method's parameter order; parameters bind
                // by name, so the order of the AddParameter calls does not matter.
                cmd.CommandText = "insert into speeddial_table(exten,number,category,name,notes,email) values (@ext,@number,@category,@name,@notes,@email)";
                AddParameter(cmd, "@ext", ext);
                AddParameter(cmd, "@number", number);
                AddParameter(cmd, "@category", category);
                // Apostrophes are removed from name and notes before binding, e.g. "Lobby's phone"
                // is stored as "Lobbys phone"; number, category and email are stored as given.
                AddParameter(cmd, "@name", name.Replace("'", ""));
                AddParameter(cmd, "@notes", notes.Replace("'", ""));
                AddParameter(cmd, "@email", email);
                cmd.ExecuteNonQuery();
            }
            catch
            {
            }
        }//END NewMyABRecord

        public static string ListMyABCategories(string ext)
        {
            // Distinct categories for one extension, sorted and comma-joined; an extension with no
            // entries gets "".
            System.Data.SqlClient.SqlConnection dsArrCons = new System.Data.SqlClient.SqlConnection("DATABASE=RALTAVIO;MAX POOL SIZE=100000;SERVER=" + MPF.PServerIP + ";user id=" + MPF.PServerUser + ";password=" + MPF.PServerPassword);

            System.Data.SqlClient.SqlCommand cmd = new System.Data.SqlClient.SqlCommand();
            System.Data.SqlClient.SqlDataReader datRead;
            string retVal = "";

            try
            {
                dsArrCons.Open();
                cmd.Connection = dsArrCons;

                cmd.CommandText = "select category from speeddial_table where exten=@ext group by category order by category";
                AddParameter(cmd, "@ext", ext);

                datRead = null;
                datRead = cmd.ExecuteReader();

                while (datRead.Read() == true)
                {
                    retVal = retVal + datRead.GetString(0).ToString() + ",";
                }

                retVal = retVal.TrimEnd(',');
                dsArrCons.Close();
                dsArrCons.Dispose();
            }
            catch (Exception myEx)
            {
                System.Diagnostics.StackTrace myt = new System.Diagnostics.StackTrace(myEx, true);
                MPF.report_error("SC.ListMyABCategories An Error was trapped in BOC Tapi Service.\r\n" + myt.GetFrame(0).GetMethod().Name + "\r\n" + myEx.Message.ToString() + "Line: " + myt.GetFrame(0).GetFileLineNumber() + "Column: " + myt.GetFrame(0).GetFileColumnNumber());
            }
            finally
            {
                if (dsArrCons != null)
                {
                    dsArrCons.Dispose();
                }
            }
            return retVal;
        }//END ListMyABCategories



        //AD Functions----------------------------------------------------------
        public static string ListADForSearch(string tosearch)
        {
            // Searches AD_table for rows whose name, ext, office or department contains the term,
            // returning fifteen "||" fields per record, starting with the rowguid.
            System.Data.SqlClient.SqlConnection dsArrCons = new System.Data.SqlClient.SqlConnection("DATABASE=RALTAVIO;MAX POOL SIZE=100000;SERVER=" + MPF.PServerIP + ";user id=" + MPF.PServerUser + ";password=" + MPF.PServerPassword);

            System.Data.SqlClient.SqlCommand cmd = new System.Data.SqlClient.SqlCommand();
            System.Data.SqlClient.SqlDataReader datRead;
            string retVal = "";

            try
            {
                dsArrCons.Open();
                cmd.Connection = dsArrCons;

                // TOP 500 applies after ordering by name, so the first 500 names in alphabetical
                // order are kept.
                cmd.CommandText = "select top 500 rowguid,name,ext,office,department,company,title,manager,location,email,telephone,mobile,home,pager,fax from ad_table where name like '%' + @tosearch + '%' or ext like '%' + @tosearch + '%' or office like '%' + @tosearch + '%' or department like '%' + @tosearch + '%' order by name";
                AddParameter(cmd, "@tosearch", tosearch);

                datRead = null;
                datRead = cmd.ExecuteReader();

                while (datRead.Read() == true)
                {
                    // All fields after the GUID are padded to at least two characters; a NULL in
                    // any of them throws from GetString and the list stops at that row.
                    retVal = retVal + datRead.GetGuid(0).ToString() + "||" + datRead.GetString(1).ToString().PadRight(2, ' ') + "||" + datRead.GetString(2).ToString().PadRight(2, ' ') + "||" + datRead.GetString(3).ToString().PadRight(2, ' ') + "||" + datRead.GetString(4).ToString().PadRight(2, ' ') + "||" + datRead.GetString(5).ToString().PadRight(2, ' ') + "||" + datRead.GetString(6).ToString().PadRight(2, ' ') + "||" + datRead.GetString(7).ToString().PadRight(2, ' ') + "||" + datRead.GetString(8).ToString().PadRight(2, ' ') + "||" + datRead.GetString(9).ToString().PadRight(2, ' ') + "||" + datRead.GetString(10).ToString().PadRight(2, ' ') + "||" + datRead.GetString(11).ToString().PadRight(2, ' ') + "||" + datRead.GetString(12).ToString().PadRight(2, ' ') + "||" + datRead.GetString(13).ToString().PadRight(2, ' ') + "||" + datRead.GetString(14).ToString().PadRight(2, ' ') + "^";
                }

                retVal = retVal.TrimEnd('^');
                retVal = retVal.Replace("||||", "|| ||");
                dsArrCons.Close();
                dsArrCons.Dispose();
            }
            catch (Exception myEx)
            {
                System.Diagnostics.StackTrace myt = new System.Diagnostics.StackTrace(myEx, true);
                MPF.report_error("SC.ListADForCat: An Error was trapped in BOC Tapi Service.\r\n" + myt.GetFrame(0).GetMethod().Name + "\r\n" + myEx.Message.ToString() + "Line: " + myt.GetFrame(0).GetFileLineNumber() + "Column: " + myt.GetFrame(0).GetFileColumnNumber());
            }
            finally
            {
                if (dsArrCons != null)
                {
                    dsArrCons.Dispose();
                }
            }
            return retVal;
        }//END ListADForSearch

        public static string ListGLOBALForSearch(string tosearch)
        {
            // Same fifteen-field layout as ListADForSearch but over globalab_table, where the
            // third field comes from ipphone and the eleventh from primaryphone in place of ext
            // and telephone, so both results parse with one layout.
            System.Data.SqlClient.SqlConnection dsArrCons = new System.Data.SqlClient.SqlConnection("DATABASE=RALTAVIO;MAX POOL SIZE=100000;SERVER=" + MPF.PServerIP + ";user id=" + MPF.PServerUser + ";password=" + MPF.PServerPassword);

            System.Data.SqlClient.SqlCommand cmd = new System.Data.SqlClient.SqlCommand();
            System.Data.SqlClient.SqlDataReader datRead;
            string retVal = "";

            try
            {
                dsArrCons.Open();
                cmd.Connection = dsArrCons;

                cmd.CommandText = "select top 500 rowguid,name,ipphone,office,department,company,title,manager,location,email,primaryphone,mobile,home,pager,fax from globalab_table where name like '%' + @tosearch + '%' or ipphone like '%' + @tosearch + '%' or office like '%' + @tosearch + '%' or department like '%' + @tosearch + '%' order by name";
                AddParameter(cmd, "@tosearch", tosearch);

                datRead = null;
                datRead = cmd.ExecuteReader();

                while (datRead.Read() == true)
                {
                    retVal = retVal + datRead.GetGuid(0).ToString() + "||" + datRead.GetString(1).ToString().PadRight(2, ' ') + "||" + datRead.GetString(2).ToString().PadRight(2, ' ') + "||" + datRead.GetString(3).ToString().PadRight(2, ' ') + "||" + datRead.GetString(4).ToString().PadRight(2, ' ') + "||" + datRead.GetString(5).ToString().PadRight(2, ' ') + "||" + datRead.GetString(6).ToString().PadRight(2, ' ') + "||" + datRead.GetString(7).ToString().PadRight(2, ' ') + "||" + datRead.GetString(8).ToString().PadRight(2, ' ') + "||" + datRead.GetString(9).ToString().PadRight(2, ' ') + "||" + datRead.GetString(10).ToString().PadRight(2, ' ') + "||" + datRead.GetString(11).ToString().PadRight(2, ' ') + "||" + datRead.GetString(12).ToString().PadRight(2, ' ') + "||" + datRead.GetString(13).ToString().PadRight(2, ' ') + "||" + datRead.GetString(14).ToString().PadRight(2, ' ') + "^";
                }

                retVal = retVal.TrimEnd('^');
                retVal = retVal.Replace("||||", "|| ||");
                dsArrCons.Close();
                dsArrCons.Dispose();
            }
            catch (Exception myEx)
            {
                System.Diagnostics.StackTrace myt = new System.Diagnostics.StackTrace(myEx, true);
                MPF.report_error("SC.ListGlobalForSearch: An Error was trapped in BOC Tapi Service.\r\n" + myt.GetFrame(0).GetMethod().Name + "\r\n" + myEx.Message.ToString() + "Line: " + myt.GetFrame(0).GetFileLineNumber() + "Column: " + myt.GetFrame(0).GetFileColumnNumber());
            }
            finally
            {
                if (dsArrCons != null)
                {
                    dsArrCons.Dispose();
                }
            }
            return retVal;
        }//END ListGLOBALForSearch

        //Chat Functions-------------------------------------
        public static string ListChatUsers()
        {
            // Lists number||name for PHONE devices whose number is not in manualdevices_table,
            // sorted by name.
            System.Data.SqlClient.SqlConnection dsArrCons = new System.Data.SqlClient.SqlConnection("DATABASE=RALTAVIO;MAX POOL SIZE=100000;SERVER=" + MPF.PServerIP + ";user id=" + MPF.PServerUser + ";password=" + MPF.PServerPassword);

            System.Data.SqlClient.SqlCommand cmd = new System.Data.SqlClient.SqlCommand();
            System.Data.SqlClient.SqlDataReader datRead;
            string retVal = "";

            try
            {
                dsArrCons.Open();
                cmd.Connection = dsArrCons;

                // If manualdevices_table.number contains a NULL, NOT IN compares unknown for every
                // device and the list comes back empty, per SQL Server's three-valued logic.
                cmd.CommandText = "select number,name from devices_table where devicetype='PHONE' and number not in (select number from manualdevices_table) order by name";

                datRead = null;
                datRead = cmd.ExecuteReader();

                while (datRead.Read() == true)
                {
                    retVal = retVal + datRead.GetString(0).ToString() + "||" + datRead.GetString(1).ToString() + "^";
                }

                retVal = retVal.TrimEnd('^');
                retVal = retVal.Replace("||||", "|| ||");
                retVal = retVal.Replace("\r\n", " ");
                dsArrCons.Close();
                dsArrCons.Dispose();
            }
            catch (Exception myEx)
            {
                System.Diagnostics.StackTrace myt = new System.Diagnostics.StackTrace(myEx, true);
                MPF.report_error("SC.ListChatUsers: An Error was trapped in BOC Tapi Service.\r\n" + myt.GetFrame(0).GetMethod().Name + "\r\n" + myEx.Message.ToString() + "Line: " + myt.GetFrame(0).GetFileLineNumber() + "Column: " + myt.GetFrame(0).GetFileColumnNumber());

            }
            finally
            {
                if (dsArrCons != null)
                {
                    dsArrCons.Dispose();
                }
            }
            return retVal;
        }//END ListChatUsers

        public static string ListChatNewMsg(string toExt)
        {
            // Returns the single newest unread chat message for the extension as
            // fromext||msg||rowguid, or "" when none is unread.
            System.Data.SqlClient.SqlConnection dsArrCons = new System.Data.SqlClient.SqlConnection("DATABASE=RALTAVIO;MAX POOL SIZE=100000;SERVER=" + MPF.PServerIP + ";user id=" + MPF.PServerUser + ";password=" + MPF.PServerPassword);

            System.Data.SqlClient.SqlCommand cmd = new System.Data.SqlClient.SqlCommand();
            System.Data.SqlClient.SqlDataReader datRead;
            string retVal = "";

            try
            {
                dsArrCons.Open();
                cmd.Connection = dsArrCons;

                // Only msgread=0 rows qualify, so after the caller passes the rowguid to
                // ReadChatMessage, the next call returns the next older unread message.
                cmd.CommandText = "select top 1 fromext,msg,rowguid from chat_table where msgread=0 and toext=@toExt order by msgtime desc";
                AddParameter(cmd, "@toExt", toExt);

                datRead = null;
                datRead = cmd.ExecuteReader();

                while (datRead.Read() == true)
                {
                    // TOP 1 means at most one record, so TrimEnd only removes the one trailing
                    // "^".
                    retVal = retVal + datRead.GetString(0).ToString() + "||" + datRead.GetString(1).ToString() + "||" + datRead.GetGuid(2).ToString() + "^";
                }

                retVal = retVal.TrimEnd('^');
                retVal = retVal.Replace("||||", "|| ||");
                retVal = retVal.Replace("\r\n", " ");
                dsArrCons.Close();
                dsArrCons.Dispose();
            }
            catch (Exception myEx)
            {

                System.Diagnostics.StackTrace myt = new System.Diagnostics.StackTrace(myEx, true);
                MPF.report_error("SC.ListChatNewMsg: An Error was trapped in BOC Tapi Service.\r\n" + myt.GetFrame(0).GetMethod().Name + "\r\n" + myEx.Message.ToString() + "Line: " + myt.GetFrame(0).GetFileLineNumber() + "Column: " + myt.GetFrame(0).GetFileColumnNumber());

            }
            finally
            {
                if (dsArrCons != null)
                {
                    dsArrCons.Dispose();
                }
            }
            return retVal;
        }//END ListChatNewMsg

        public static string ListChatMessages(string toExt, string fromExt)
        {
            // Returns the whole conversation between two extensions, newest first, as
            // toext||fromext||msgtime||msg||read||rowguid records; read prints as True or False.
            System.Data.SqlClient.SqlConnection dsArrCons = new System.Data.SqlClient.SqlConnection("DATABASE=RALTAVIO;MAX POOL SIZE=100000;SERVER=" + MPF.PServerIP + ";user id=" + MPF.PServerUser + ";password=" + MPF.PServerPassword);

            System.Data.SqlClient.SqlCommand cmd = new System.Data.SqlClient.SqlCommand();
            System.Data.SqlClient.SqlDataReader datRead;
            string retVal = "";

            try
            {
                dsArrCons.Open();
                cmd.Connection = dsArrCons;

                // The two bracketed conditions match messages in either direction, so the same
                // call works whichever extension asks.
                cmd.CommandText = "select toext, fromext, msgtime, msg, msgread, rowguid from chat_table where (toext=@toExt and fromext=@fromExt) or (fromext=@toExt and toext=@fromExt) order by msgtime desc";
                AddParameter(cmd, "@toExt", toExt);
                AddParameter(cmd, "@fromExt", fromExt);

                datRead = null;
                datRead = cmd.ExecuteReader();

                while (datRead.Read() == true)
                {
                    // Inside msg, "||" is reduced to "|" and "^" removed before the text is placed
                    // between separators, e.g. "a||b^c" becomes "a|bc".
                    retVal = retVal + datRead.GetString(0).ToString() + "||" + datRead.GetString(1).ToString() + "||" + datRead.GetDateTime(2).ToString() + "||" + datRead.GetString(3).ToString().Replace("||", "|").Replace("^", "") + "||" + datRead.GetBoolean(4).ToString() + "||" + datRead.GetGuid(5).ToString() + "^";
                }

                retVal = retVal.TrimEnd('^');
                retVal = retVal.Replace("||||", "|| ||");
                retVal = retVal.Replace("\r\n", " ");
                dsArrCons.Close();
                dsArrCons.Dispose();
            }
            catch (Exception myEx)
            {
                System.Diagnostics.StackTrace myt = new System.Diagnostics.StackTrace(myEx, true);
                MPF.report_error("SC.ListChatMessages An Error was trapped in BOC Tapi Service.\r\n" + myt.GetFrame(0).GetMethod().Name + "\r\n" + myEx.Message.ToString() + "Line: " + myt.GetFrame(0).GetFileLineNumber() + "Column: " + myt.GetFrame(0).GetFileColumnNumber());

            }
            finally
            {
                if (dsArrCons != null)
                {
                    dsArrCons.Dispose();
                }
            }
            return retVal;
        }//END ListChatMessages

        public static void ReadChatMessage(string rowguid)
        {
            // Marks one chat row read by rowguid, which removes it from what ListChatNewMsg
            // returns; an unknown GUID updates nothing and is not an error.
            System.Data.SqlClient.SqlConnection dsArrCons = new System.Data.SqlClient.SqlConnection("DATABASE=RALTAVIO;MAX POOL SIZE=100000;SERVER=" + MPF.PServerIP + ";user id=" + MPF.PServerUser + ";password=" + MPF.PServerPassword);

            try
            {
                dsArrCons.Open();
                System.Data.SqlClient.SqlCommand cmd = new System.Data.SqlClient.SqlCommand();
                cmd.Connection = dsArrCons;
                // Setting the flag is idempotent, so marking the same message twice leaves the
                // same state.
                cmd.CommandText = "update chat_table set msgread=1 where rowguid=@rowguid";
                AddParameter(cmd, "@rowguid", rowguid);
                cmd.ExecuteNonQuery();
                dsArrCons.Close();
                dsArrCons.Dispose();
            }
            catch (Exception myEx)
            {
                System.Diagnostics.StackTrace myt = new System.Diagnostics.StackTrace(myEx, true);
                MPF.report_error("SC.ReadChatMessage An Error was trapped in BOC Tapi Service.\r\n" + myt.GetFrame(0).GetMethod().Name + "\r\n" + myEx.Message.ToString() + "Line: " + myt.GetFrame(0).GetFileLineNumber() + "Column: " + myt.GetFrame(0).GetFileColumnNumber());
            }
            finally
            {
                if (dsArrCons != null)
                {
                    dsArrCons.Dispose();
                }
            }
        }//END ReadChatMessage

        public static void SendChatMessage(string toExt, string fromExt, string msg)
        {
            // Inserts only toext, fromext and msg; the other columns that ListChatMessages reads,
            // msgtime, msgread and rowguid, are not set by this call.
            System.Data.SqlClient.SqlConnection dsArrCons = new System.Data.SqlClient.SqlConnection("DATABASE=RALTAVIO;MAX POOL SIZE=100000;SERVER=" + MPF.PServerIP + ";user id=" + MPF.PServerUser + ";password=" + MPF.PServerPassword);

            try
            {
                dsArrCons.Open();
                System.Data.SqlClient.SqlCommand cmd = new System.Data.SqlClient.SqlCommand();
                cmd.Connection = dsArrCons;
                // The message text is bound as a parameter, so quotes and separators in msg are
                // stored as typed; ListChatMessages strips separators only when reading.
                cmd.CommandText = "insert into chat_table (toext, fromext, msg) values (@toExt,@fromExt,@msg)";
                AddParameter(cmd, "@toExt", toExt);
                AddParameter(cmd, "@fromExt", fromExt);
                AddParameter(cmd, "@msg", msg);
                cmd.ExecuteNonQuery();
                dsArrCons.Close();
                dsArrCons.Dispose();
            }
            catch (Exception myEx)
            {
                System.Diagnostics.StackTrace myt = new System.Diagnostics.StackTrace(myEx, true);
                MPF.report_error("SC.SendChatMessage An Error was trapped in BOC Tapi Service.\r\n" + myt.GetFrame(0).GetMethod().Name + "\r\n" + myEx.Message.ToString() + "Line: " + myt.GetFrame(0).GetFileLineNumber() + "Column: " + myt.GetFrame(0).GetFileColumnNumber());
            }
            finally
            {
                if (dsArrCons != null)
                {
                    dsArrCons.Dispose();
                }
            }
        }//END SendChatMessage

        //Any Extension Function----------------------------------
        public static void UpdateExtStatus(string ext, string status, string notes)
        {
            // Sets status and notes on the extension's existing status_table row; with no row for
            // the extension nothing changes, as this is an update only.
            System.Data.SqlClient.SqlConnection dsArrCons = new System.Data.SqlClient.SqlConnection("DATABASE=RALTAVIO;MAX POOL SIZE=100000;SERVER=" + MPF.PServerIP + ";user id=" + MPF.PServerUser + ";password=" + MPF.PServerPassword);


            try
            {
                dsArrCons.Open();
                System.Data.SqlClient.SqlCommand cmd = new System.Data.SqlClient.SqlCommand();
                cmd.Connection = dsArrCons;
                // returndate is blanked on every status change, so ListStatus and other readers
                // see no return date after any update made here.
                cmd.CommandText = "update status_table set status=@status, returndate='', notes=@notes where exten=@ext";
                AddParameter(cmd, "@status", status);
                AddParameter(cmd, "@notes", notes);
                AddParameter(cmd, "@ext", ext);
                cmd.ExecuteNonQuery();
                dsArrCons.Close();
                dsArrCons.Dispose();
            }
            catch (Exception myEx)
            {
                System.Diagnostics.StackTrace myt = new System.Diagnostics.StackTrace(myEx, true);
                MPF.report_error("SC.UpdateStatus An Error was trapped in BOC Tapi Service.\r\n" + myt.GetFrame(0).GetMethod().Name + "\r\n" + myEx.Message.ToString() + "Line: " + myt.GetFrame(0).GetFileLineNumber() + "Column: " + myt.GetFrame(0).GetFileColumnNumber());
            }
            finally
            {
                if (dsArrCons != null)
                {
                    dsArrCons.Dispose();
                }
            }
        }//END UpdateExtStatus

        public static void DeleteForward(string ext)
        {
            // Removes every forwards_table row whose forwardfrom is the extension, so ListForwards
            // no longer lists it; AckForward runs the same delete through a concatenated
            // statement.
            System.Data.SqlClient.SqlConnection dsArrCons = new System.Data.SqlClient.SqlConnection("DATABASE=RALTAVIO;MAX POOL SIZE=100000;SERVER=" + MPF.PServerIP + ";user id=" + MPF.PServerUser + ";password=" + MPF.PServerPassword);


            try
            {
                dsArrCons.Open();
                System.Data.SqlClient.SqlCommand cmd = new System.Data.SqlClient.SqlCommand();
                cmd.Connection = dsArrCons;
                cmd.CommandText = "delete from forwards_table where forwardfrom=@ext";
                AddParameter(cmd, "@ext", ext);
                cmd.ExecuteNonQuery();
                dsArrCons.Close();
                dsArrCons.Dispose();
            }
            catch (Exception myEx)
            {
                System.Diagnostics.StackTrace myt = new System.Diagnostics.StackTrace(myEx, true);

                MPF.report_error("SC.DeleteForward An Error was trapped in BOC Tapi Service.\r\n" + myt.GetFrame(0).GetMethod().Name + "\r\n" + myEx.Message.ToString() + "Line: " + myt.GetFrame(0).GetFileLineNumber() + "Column: " + myt.GetFrame(0).GetFileColumnNumber());
            }
            finally
            {
                if (dsArrCons != null)
                {
                    dsArrCons.Dispose();
                }
            }
        }//END DeleteForward
        public static void SetForward(string fromext, string toext, string forwardtime, string setbyext, string setbyname)
        {
            // Adds a forwards_table row with the expiry text as given, then stores a phone message
            // for the forwarded extension naming who set it and until when.
            System.Data.SqlClient.SqlConnection dsArrCons = new System.Data.SqlClient.SqlConnection("DATABASE=RALTAVIO;MAX POOL SIZE=100000;SERVER=" + MPF.PServerIP + ";user id=" + MPF.PServerUser + ";password=" + MPF.PServerPassword);


            try
            {
                dsArrCons.Open();
                System.Data.SqlClient.SqlCommand cmd = new System.Data.SqlClient.SqlCommand();
                cmd.Connection = dsArrCons;
                cmd.CommandText = "insert into forwards_table(forwardfrom,forwardto,expires) values (@fromext,@toext,@forwardtime)";
                AddParameter(cmd, "@fromext", fromext);
                AddParameter(cmd, "@toext", toext);
                AddParameter(cmd, "@forwardtime", forwardtime);
                cmd.ExecuteNonQuery();

                // The message has its own empty catch, so a failure there does not reach the outer
                // report, and the forward row stays in place.
                try
                {
                    // Example: setbyname "Front Desk", setbyext "100", toext "200" and forwardtime
                    // "17:00" give "Front Desk(100) Forwarded Your Phone to 200 Until 17:00";
                    // AckForward later rewrites this title's "Forwarded" to "Unforwarded".
                    PMInsertMessage(fromext, "", "", "", "", "RALTAVIO Forwarded Your Phone", setbyname + "(" + setbyext + ") Forwarded Your Phone to " + toext + " Until " + forwardtime, "Phone Forwarded to " + toext, "", "", "", "BOCFORWARD");
                }
                catch
                {

                }

                dsArrCons.Close();
                dsArrCons.Dispose();
            }
            catch (Exception myEx)
            {
                System.Diagnostics.StackTrace myt = new System.Diagnostics.StackTrace(myEx, true);
                MPF.report_error("SC.SetForward An Error was trapped in BOC Tapi Service.\r\n" + myt.GetFrame(0).GetMethod().Name + "\r\n" + myEx.Message.ToString() + "Line: " + myt.GetFrame(0).GetFileLineNumber() + "Column: " + myt.GetFrame(0).GetFileColumnNumber());

            }
            finally
            {
                if (dsArrCons != null)
                {
                    dsArrCons.Dispose();
                }
            }
        }//END SetForward

        /// <summary>
        /// Records a forward request as a BEGINFORWARD row in operations_table with server TAPI and
        /// an empty sep, rather than writing forwards_table.
        /// </summary>
        public static void SetPhoneForward(string fromext, string toext)
        {
            // toext is trimmed and fromext is not; with no handler in this method, a null toext
            // throws from Trim to the caller.
            MPF.RunSQLScript(MPF.PServerIP, MPF.PServerUser, MPF.PServerPassword, "RALTAVIO", "insert into operations_table(operation, server, exten, destination, sep) values ('BEGINFORWARD','TAPI','" + SqlText(fromext) + "','" + SqlText(toext.Trim()) + "','')");
        }//END SetPhoneForward

        public static string ListLocationObjects(string Ext)
        {
            // Lists custom objects other than PARK type as number||name||devicetype records,
            // hiding numbers the extension has excluded.
            System.Data.SqlClient.SqlConnection dsArrCons = new System.Data.SqlClient.SqlConnection("DATABASE=RALTAVIO;MAX POOL SIZE=100000;SERVER=" + MPF.PServerIP + ";user id=" + MPF.PServerUser + ";password=" + MPF.PServerPassword);

            System.Data.SqlClient.SqlCommand cmd = new System.Data.SqlClient.SqlCommand();
            System.Data.SqlClient.SqlDataReader datRead;
            string retVal = "";

            try
            {
                dsArrCons.Open();
                cmd.Connection = dsArrCons;

                // Compared with ListLocationObjectsSearch, this query drops PARK objects and
                // applies the excluded_table filter, and the output uses "||" between fields
                // instead of commas.
                cmd.CommandText = "select number,name,devicetype from customobjects_table where devicetype!='PARK' and number not in (select exttoexclude from excluded_table where ext=@Ext) order by devicetype,name";
                AddParameter(cmd, "@Ext", Ext);


                datRead = null;
                datRead = cmd.ExecuteReader();

                while (datRead.Read() == true)
                {
                    retVal = retVal + datRead.GetString(0).ToString() + "||" + datRead.GetString(1).ToString() + "||" + datRead.GetString(2).ToString() + "^";
                }

                retVal = retVal.TrimEnd('^');
                retVal = retVal.Replace("||||", "|| ||");
                retVal = retVal.Replace("\r\n", " ");
                dsArrCons.Close();
                dsArrCons.Dispose();
            }
            catch (Exception myEx)
            {
                System.Diagnostics.StackTrace myt = new System.Diagnostics.StackTrace(myEx, true);
                MPF.report_error("SC.ListLocationObjects: An Error was trapped in BOC Tapi Service.\r\n" + myt.GetFrame(0).GetMethod().Name + "\r\n" + myEx.Message.ToString() + "Line: " + myt.GetFrame(0).GetFileLineNumber() + "Column: " + myt.GetFrame(0).GetFileColumnNumber());
            }
            finally
            {
                if (dsArrCons != null)
                {
                    dsArrCons.Dispose();
                }
            }
            return retVal;
        }//END ListLocationObjects

        public static void InsertIntoExcluded(string ext, string exttoexclude)
        {
            // Adds one exclusion pair, which ListParkedCalls, DisplayParkedCalls and
            // ListLocationObjects then use to hide the number from that extension.
            System.Data.SqlClient.SqlConnection dsArrCons = new System.Data.SqlClient.SqlConnection("DATABASE=RALTAVIO;MAX POOL SIZE=100000;SERVER=" + MPF.PServerIP + ";user id=" + MPF.PServerUser + ";password=" + MPF.PServerPassword);

            try
            {
                dsArrCons.Open();
                System.Data.SqlClient.SqlCommand cmd = new System.Data.SqlClient.SqlCommand();
                cmd.Connection = dsArrCons;
                // The NOT IN filters give the same result whether a pair is stored once or several
                // times, so repeating this call does not change what is hidden.
                cmd.CommandText = "insert into excluded_table(ext, exttoexclude) values (@ext,@exttoexclude)";
                AddParameter(cmd, "@ext", ext);
                AddParameter(cmd, "@exttoexclude", exttoexclude);
                cmd.ExecuteNonQuery();
                dsArrCons.Close();
                dsArrCons.Dispose();
            }
            catch (Exception myEx)
            {
                System.Diagnostics.StackTrace myt = new System.Diagnostics.StackTrace(myEx, true);
                MPF.report_error("SC.InsertintoExcluded An Error was trapped in BOC Tapi Service.\r\n" + myt.GetFrame(0).GetMethod().Name + "\r\n" + myEx.Message.ToString() + "Line: " + myt.GetFrame(0).GetFileLineNumber() + "Column: " + myt.GetFrame(0).GetFileColumnNumber());
            }
            finally
            {
                if (dsArrCons != null)
                {
                    dsArrCons.Dispose();
                }
            }
        }//END InsertintoExcluded

        // UC2 Group Management------------
        public static string ListExtensionGroupsEditable(string ext)
        {
            // Group names the extension may manage: every GLOBAL group plus any group with a row
            // whose localuser is this extension, distinct and sorted.
            System.Data.SqlClient.SqlConnection dsArrCons = new System.Data.SqlClient.SqlConnection("DATABASE=RALTAVIO;MAX POOL SIZE=100000;SERVER=" + MPF.PServerIP + ";user id=" + MPF.PServerUser + ";password=" + MPF.PServerPassword);

            System.Data.SqlClient.SqlCommand cmd = new System.Data.SqlClient.SqlCommand();
            System.Data.SqlClient.SqlDataReader datRead;
            string retVal = "";

            try
            {
                dsArrCons.Open();
                cmd.Connection = dsArrCons;
                // Unlike ListExtensionGroupsExt, tapilocations_table locations are not included,
                // so range-based locations never appear here.
                cmd.CommandText = "select location from customphonebook_table where locationtype='GLOBAL' or localuser=@ext group by location order by location";
                AddParameter(cmd, "@ext", ext);
                datRead = null;
                datRead = cmd.ExecuteReader();

                while (datRead.Read() == true)
                {
                    retVal = retVal + datRead.GetString(0).ToString() + ",";
                }

                retVal = retVal.TrimEnd(',');
                dsArrCons.Close();
                dsArrCons.Dispose();
            }
            catch (Exception myEx)
            {
                System.Diagnostics.StackTrace myt = new System.Diagnostics.StackTrace(myEx, true);
                MPF.report_error("SC.ListExtensionGroups: An Error was trapped in BOC Tapi Service.\r\n" + myt.GetFrame(0).GetMethod().Name + "\r\n" + myEx.Message.ToString() + "Line: " + myt.GetFrame(0).GetFileLineNumber() + "Column: " + myt.GetFrame(0).GetFileColumnNumber());
            }
            finally
            {
                if (dsArrCons != null)
                {
                    dsArrCons.Dispose();
                }
            }
            return retVal;
        }//END ListExtensionGroupsEditable

        public static string ListExtensionGroupMembers(string ext, string group)
        {
            // Lists number||name members of a group from devices_table, sorted by name; members
            // whose number is not in devices_table are not listed.
            System.Data.SqlClient.SqlConnection dsArrCons = new System.Data.SqlClient.SqlConnection("DATABASE=RALTAVIO;MAX POOL SIZE=100000;SERVER=" + MPF.PServerIP + ";user id=" + MPF.PServerUser + ";password=" + MPF.PServerPassword);

            System.Data.SqlClient.SqlCommand cmd = new System.Data.SqlClient.SqlCommand();
            System.Data.SqlClient.SqlDataReader datRead;
            string retVal = "";

            try
            {
                dsArrCons.Open();
                cmd.Connection = dsArrCons;
                AddParameter(cmd, "@group", group);
                AddParameter(cmd, "@ext", ext);

                // A GLOBAL group shows every member; any other name, including a LOCAL group,
                // shows only rows whose localuser is this extension.
                if (IsCustomGlobal(group) == true)
                {
                    cmd.CommandText = "select number,name from devices_table where number in (select ext from customphonebook_table where location=@group) order by name";
                }
                else
                {
                    cmd.CommandText = "select number,name from devices_table where number in (select ext from customphonebook_table where location=@group and localuser=@ext) order by name";
                }

                datRead = null;
                datRead = cmd.ExecuteReader();

                while (datRead.Read() == true)
                {
                    retVal = retVal + datRead.GetString(0).ToString() + "||" + datRead.GetString(1).ToString() + "^";
                }

                retVal = retVal.TrimEnd('^');
                retVal = retVal.Replace("||||", "|| ||");
                retVal = retVal.Replace("\r\n", " ");
                dsArrCons.Close();
                dsArrCons.Dispose();
            }
            catch (Exception myEx)
            {
                System.Diagnostics.StackTrace myt = new System.Diagnostics.StackTrace(myEx, true);
                MPF.report_error("SC.ListExtensionGroupMembers An Error was trapped in BOC Tapi Service.\r\n" + myt.GetFrame(0).GetMethod().Name + "\r\n" + myEx.Message.ToString() + "Line: " + myt.GetFrame(0).GetFileLineNumber() + "Column: " + myt.GetFrame(0).GetFileColumnNumber());
            }
            finally
            {
                if (dsArrCons != null)
                {
                    dsArrCons.Dispose();
                }
            }
            return retVal;
        }//END ListExtensionGroupMembers

        public static string ListAllExtName()
        {
            // number||name for every devices_table row of any device type, sorted by name.
            System.Data.SqlClient.SqlConnection dsArrCons = new System.Data.SqlClient.SqlConnection("DATABASE=RALTAVIO;MAX POOL SIZE=100000;SERVER=" + MPF.PServerIP + ";user id=" + MPF.PServerUser + ";password=" + MPF.PServerPassword);

            System.Data.SqlClient.SqlCommand cmd = new System.Data.SqlClient.SqlCommand();
            System.Data.SqlClient.SqlDataReader datRead;
            string retVal = "";

            try
            {
                dsArrCons.Open();
                cmd.Connection = dsArrCons;

                cmd.CommandText = "select number,name from devices_table order by name";

                datRead = null;
                datRead = cmd.ExecuteReader();

                while (datRead.Read() == true)
                {
                    retVal = retVal + datRead.GetString(0).ToString() + "||" + datRead.GetString(1).ToString()+ "^";
                }

                retVal = retVal.TrimEnd('^');
                retVal = retVal.Replace("||||", "|| ||");
                retVal = retVal.Replace("\r\n", " ");
                dsArrCons.Close();
                dsArrCons.Dispose();
            }
            catch (Exception myEx)
            {
                System.Diagnostics.StackTrace myt = new System.Diagnostics.StackTrace(myEx, true);
                MPF.report_error("SC.ListAllExtName An Error was trapped in BOC Tapi Service.\r\n" + myt.GetFrame(0).GetMethod().Name + "\r\n" + myEx.Message.ToString() + "Line: " + myt.GetFrame(0).GetFileLineNumber() + "Column: " + myt.GetFrame(0).GetFileColumnNumber());
            }
            finally
            {
                if (dsArrCons != null)
                {
                    dsArrCons.Dispose();
                }
            }
            return retVal;
        }//END ListAllExtName

        public static string NewExtGroup(string ext, string group, string type)
        {
            // Creates a group by inserting its first membership row, with the creating extension
            // as both localuser and member; no separate group row is written.
            System.Data.SqlClient.SqlConnection dsArrCons = new System.Data.SqlClient.SqlConnection("DATABASE=RALTAVIO;MAX POOL SIZE=100000;SERVER=" + MPF.PServerIP + ";user id=" + MPF.PServerUser + ";password=" + MPF.PServerPassword);
            string retVal = "";

            // Both kinds are checked, and since the LOCAL test runs second, its message is the one
            // returned when the name exists as both kinds.
            if (IsCustomGlobal(group) == true)
            {
                retVal = "A global group with that name already exists.";
            }

            // IsCustomLocal returns false on a database error, so a failed check lets the insert
            // go ahead.
            if (IsCustomLocal(group) == true)
            {
                retVal = "A local group with that name already exists.";
            }

            if (string.IsNullOrEmpty(retVal))
            {
                try
                {
                    dsArrCons.Open();
                    System.Data.SqlClient.SqlCommand cmd = new System.Data.SqlClient.SqlCommand();
                    cmd.Connection = dsArrCons;
                    AddParameter(cmd, "@ext", ext);
                    AddParameter(cmd, "@group", group);

                    // type must be exactly "LOCAL" for a local group; any other value, including
                    // "local" or null, creates a GLOBAL one.
                    if (type == "LOCAL")
                    {
                        // ext is bound twice, as localuser and as ext, making the creator the
                        // group's owner and first member.
                        cmd.CommandText = "insert into customphonebook_table(locationtype,localuser, ext, location) values ('LOCAL',@ext,@ext,@group)";
                        retVal = "Added Local Group - " + group;
                    }
                    else
                    {
                        cmd.CommandText = "insert into customphonebook_table(locationtype,localuser, ext, location) values ('GLOBAL',@ext,@ext,@group)";
                        retVal = "Added Global Group - " + group;
                    }
                    cmd.ExecuteNonQuery();
                    dsArrCons.Close();
                    dsArrCons.Dispose();
                }
                catch (Exception myEx)
                {
                    System.Diagnostics.StackTrace myt = new System.Diagnostics.StackTrace(myEx, true);
                    MPF.report_error("SC.NewExtGroup An Error was trapped in BOC Tapi Service.\r\n" + myt.GetFrame(0).GetMethod().Name + "\r\n" + myEx.Message.ToString() + "Line: " + myt.GetFrame(0).GetFileLineNumber() + "Column: " + myt.GetFrame(0).GetFileColumnNumber());
                }
                finally
                {
                    if (dsArrCons != null)
                    {
                        dsArrCons.Dispose();
                    }
                }
            }
            return retVal;
        }//END NewExtGroup

        public static string NewExtGroupRecord(string ext, string group, string type, string newext)
        {
            // Adds newext to a group as a row owned by ext, with the same exact "LOCAL" test as
            // NewExtGroup. It does not check that the group exists or that newext is already a
            // member; a second call stores another row, and ListExtensionGroupMembers, which uses
            // IN, still shows the member once.
            System.Data.SqlClient.SqlConnection dsArrCons = new System.Data.SqlClient.SqlConnection("DATABASE=RALTAVIO;MAX POOL SIZE=100000;SERVER=" + MPF.PServerIP + ";user id=" + MPF.PServerUser + ";password=" + MPF.PServerPassword);
            string retVal = "";

            if (string.IsNullOrEmpty(retVal))
            {
                try
                {
                    dsArrCons.Open();
                    System.Data.SqlClient.SqlCommand cmd = new System.Data.SqlClient.SqlCommand();
                    cmd.Connection = dsArrCons;
                    AddParameter(cmd, "@ext", ext);
                    AddParameter(cmd, "@newext", newext);
                    AddParameter(cmd, "@group", group);

                    // The return text names newext and the group, e.g. "Added 250 to Local Group -
                    // Sales".
                    if (type == "LOCAL")
                    {
                        cmd.CommandText = "insert into customphonebook_table(locationtype,localuser, ext, location) values ('LOCAL',@ext,@newext,@group)";
                        retVal = "Added " + newext + " to Local Group - " + group;
                    }
                    else
                    {
                        cmd.CommandText = "insert into customphonebook_table(locationtype,localuser, ext, location) values ('GLOBAL',@ext,@newext,@group)";
                        retVal = "Added " + newext + " to Global Group - " + group;
                    }
                    cmd.ExecuteNonQuery();
                    dsArrCons.Close();
                    dsArrCons.Dispose();
                }
                catch (Exception myEx)
                {
                    System.Diagnostics.StackTrace myt = new System.Diagnostics.StackTrace(myEx, true);
                    MPF.report_error("SC.NewExtGroup An Error was trapped in BOC Tapi Service.\r\n" + myt.GetFrame(0).GetMethod().Name + "\r\n" + myEx.Message.ToString() + "Line: " + myt.GetFrame(0).GetFileLineNumber() + "Column: " + myt.GetFrame(0).GetFileColumnNumber());
                }
                finally
                {
                    if (dsArrCons != null)
                    {
                        dsArrCons.Dispose();
                    }
                }
            }
            return retVal;
        }//END NewExtGroupRecord

        public static string DeleteExtGroupRecord(string ext, string group, string type, string newext)
        {
            // Removes one member from a group and returns a message naming it.
            System.Data.SqlClient.SqlConnection dsArrCons = new System.Data.SqlClient.SqlConnection("DATABASE=RALTAVIO;MAX POOL SIZE=100000;SERVER=" + MPF.PServerIP + ";user id=" + MPF.PServerUser + ";password=" + MPF.PServerPassword);
            string retVal = "";
            
            if (string.IsNullOrEmpty(retVal))
            {
                try
                {
                    dsArrCons.Open();
                    System.Data.SqlClient.SqlCommand cmd = new System.Data.SqlClient.SqlCommand();
                    cmd.Connection = dsArrCons;
                    AddParameter(cmd, "@group", group);
                    AddParameter(cmd, "@ext", ext);
                    AddParameter(cmd, "@newext", newext);

                    // From a LOCAL group only the row owned by ext is removed.
                    if(type=="LOCAL")
                    {
                        cmd.CommandText = "delete from  customphonebook_table where locationtype='LOCAL' and location=@group and localuser=@ext and ext=@newext";
                        retVal = "Removed " + newext + " from Local Group - " + group;
                    }
                    else
                    {
                        // From a GLOBAL group every row for newext is removed, whoever added it.
                        // Removing the creator's own row removes the group once no other rows
                        // remain, as that row is all NewExtGroup wrote.
                        cmd.CommandText = "delete from  customphonebook_table where locationtype='GLOBAL' and location=@group and ext=@newext";
                        retVal = "Removed " + newext + " from Global Group - " + group;
                    }
                    cmd.ExecuteNonQuery();
                    dsArrCons.Close();
                    dsArrCons.Dispose();
                }
                catch (Exception myEx)
                {
                    System.Diagnostics.StackTrace myt = new System.Diagnostics.StackTrace(myEx, true);
                    MPF.report_error("SC.DeleteExtGroup An Error was trapped in BOC Tapi Service.\r\n" + myt.GetFrame(0).GetMethod().Name + "\r\n" + myEx.Message.ToString() + "Line: " + myt.GetFrame(0).GetFileLineNumber() + "Column: " + myt.GetFrame(0).GetFileColumnNumber());
                }
                finally
                {
                    if (dsArrCons != null)
                    {
                        dsArrCons.Dispose();
                    }
                }
            }
            return retVal;
        }//END DeleteExtGroupRecord
        public static string RemoveEntireExtGroup(string ext, string group, string type)
        {
            // Deletes the whole group and returns "Removed " plus the name.
            System.Data.SqlClient.SqlConnection dsArrCons = new System.Data.SqlClient.SqlConnection("DATABASE=RALTAVIO;MAX POOL SIZE=100000;SERVER=" + MPF.PServerIP + ";user id=" + MPF.PServerUser + ";password=" + MPF.PServerPassword);
            string retVal = "";

            if (string.IsNullOrEmpty(retVal))
            {
                try
                {
                    dsArrCons.Open();
                    System.Data.SqlClient.SqlCommand cmd = new System.Data.SqlClient.SqlCommand();
                    cmd.Connection = dsArrCons;
                    AddParameter(cmd, "@group", group);
                    AddParameter(cmd, "@ext", ext);

                    // type is upper-cased first, so "local" counts as LOCAL here; a null type
                    // throws inside the try, is reported, and "" is returned with nothing deleted.
                    if (type.ToUpper() == "LOCAL")
                    {
                        cmd.CommandText = "delete from customphonebook_table where locationtype='LOCAL' and location=@group and localuser=@ext";
                        retVal = "Removed " + group;
                    }
                    else
                    {
                        // For GLOBAL every row of that name goes, whichever extension created or
                        // joined it; for LOCAL only rows owned by ext are deleted.
                        cmd.CommandText = "delete from customphonebook_table where locationtype='GLOBAL' and location=@group";
                        retVal = "Removed " + group;
                    }
                    cmd.ExecuteNonQuery();
                    dsArrCons.Close();
                    dsArrCons.Dispose();
                }
                catch (Exception myEx)
                {
                    System.Diagnostics.StackTrace myt = new System.Diagnostics.StackTrace(myEx, true);
                    MPF.report_error("SC.RemoveEntireExtGroup An Error was trapped in BOC Tapi Service.\r\n" + myt.GetFrame(0).GetMethod().Name + "\r\n" + myEx.Message.ToString() + "Line: " + myt.GetFrame(0).GetFileLineNumber() + "Column: " + myt.GetFrame(0).GetFileColumnNumber());
                }
                finally
                {
                    if (dsArrCons != null)
                    {
                        dsArrCons.Dispose();
                    }
                }
            }
            return retVal;
        }//END RemoveEntireExtGroup

        public static string ExtensionGroupType(string group)
        {
            // Returns "GLOBAL" when IsCustomGlobal finds the name and "LOCAL" otherwise, which
            // includes names found in no table and an empty name.
            string retVal = "";

            if (string.IsNullOrEmpty(retVal))
            {
                try
                {
                    // IsCustomGlobal catches its own errors and returns false, so a database
                    // failure also yields "LOCAL".
                    if (IsCustomGlobal(group) == true)
                    {
                        retVal = "GLOBAL";
                    }
                    else
                    {
                        retVal = "LOCAL";
                    }

                }
                catch (Exception myEx)
                {
                    System.Diagnostics.StackTrace myt = new System.Diagnostics.StackTrace(myEx, true);
                    MPF.report_error("SC.RemoveEntireExtGroup An Error was trapped in BOC Tapi Service.\r\n" + myt.GetFrame(0).GetMethod().Name + "\r\n" + myEx.Message.ToString() + "Line: " + myt.GetFrame(0).GetFileLineNumber() + "Column: " + myt.GetFrame(0).GetFileColumnNumber());
                }

            }
            return retVal;
        }//END ExtensionGroupType


        //Conference Functions-----------------------------
        public static string ListConferences()
        {
            // Comma-joined numbers of MEET-ME custom objects, sorted as text.
            System.Data.SqlClient.SqlConnection dsArrCons = new System.Data.SqlClient.SqlConnection("DATABASE=RALTAVIO;MAX POOL SIZE=100000;SERVER=" + MPF.PServerIP + ";user id=" + MPF.PServerUser + ";password=" + MPF.PServerPassword);

            System.Data.SqlClient.SqlCommand cmd = new System.Data.SqlClient.SqlCommand();
            System.Data.SqlClient.SqlDataReader datRead;
            string retVal = "";

            try
            {
                dsArrCons.Open();
                cmd.Connection = dsArrCons;

                cmd.CommandText = "select number from customobjects_table where devicetype='MEET-ME' order by number";

                datRead = null;
                datRead = cmd.ExecuteReader();

                while (datRead.Read() == true)
                {
                    retVal = retVal + datRead.GetString(0).ToString() + ",";
                }

                retVal = retVal.TrimEnd(',');
                dsArrCons.Close();
                dsArrCons.Dispose();
            }
            catch (Exception myEx)
            {
                System.Diagnostics.StackTrace myt = new System.Diagnostics.StackTrace(myEx, true);
                MPF.report_error("SC.ListConferences: An Error was trapped in BOC Tapi Service.\r\n" + myt.GetFrame(0).GetMethod().Name + "\r\n" + myEx.Message.ToString() + "Line: " + myt.GetFrame(0).GetFileLineNumber() + "Column: " + myt.GetFrame(0).GetFileColumnNumber());

            }
            finally
            {
                if (dsArrCons != null)
                {
                    dsArrCons.Dispose();
                }
            }
            return retVal;
        }//END ListConferences

        public static string ListConfAct(string conf)
        {
            // Lists participants of one conference as
            // usernum||calleridname||state||seconds||callerid||status records.
            System.Data.SqlClient.SqlConnection dsArrCons = new System.Data.SqlClient.SqlConnection("DATABASE=RALTAVIO;MAX POOL SIZE=100000;SERVER=" + MPF.PServerIP + ";user id=" + MPF.PServerUser + ";password=" + MPF.PServerPassword);

            System.Data.SqlClient.SqlCommand cmd = new System.Data.SqlClient.SqlCommand();
            System.Data.SqlClient.SqlDataReader datRead;
            string retVal = "";

            try
            {
                dsArrCons.Open();
                cmd.Connection = dsArrCons;
                // The comma join with b.channel=a.channel is an inner join, so a meetme_table row
                // with no live calls_table row is not listed; distinct removes records that repeat
                // all six values.
                cmd.CommandText = "select distinct a.usernum, b.calleridname,b.state,b.seconds,b.callerid,a.status from meetme_table a, calls_table b where a.meetme=@conf and b.channel=a.channel";
                AddParameter(cmd, "@conf", conf);
                datRead = null;
                datRead = cmd.ExecuteReader();

                while (datRead.Read() == true)
                {
                    // Field 3, seconds, is the one cleaned of "||" and "^"; it is read with
                    // GetString, so the column must be text.
                    retVal = retVal + datRead.GetString(0).ToString() + "||" + datRead.GetString(1).ToString() + "||" + datRead.GetString(2).ToString() + "||" + datRead.GetString(3).ToString().Replace("||","|").Replace("^","") + "||" + datRead.GetString(4).ToString() + "||" + datRead.GetString(5).ToString() + "^";
                }

                retVal = retVal.TrimEnd('^');
                retVal = retVal.Replace("||||", "|| ||");
                retVal = retVal.Replace("\r\n", " ");
                dsArrCons.Close();
                dsArrCons.Dispose();
            }
            catch (Exception myEx)
            {
                System.Diagnostics.StackTrace myt = new System.Diagnostics.StackTrace(myEx, true);
                MPF.report_error("SC.ListConfAct An Error was trapped in BOC Tapi Service.\r\n" + myt.GetFrame(0).GetMethod().Name + "\r\n" + myEx.Message.ToString() + "Line: " + myt.GetFrame(0).GetFileLineNumber() + "Column: " + myt.GetFrame(0).GetFileColumnNumber());

            }
            finally
            {
                if (dsArrCons != null)
                {
                    dsArrCons.Dispose();
                }
            }
            return retVal;
        }//END ListConfAct

        //Calendar Functions
        public static string ListExtPropCal(string ext)
        {
            // Returns the extension's calendar rows as
            // event||location||startdate||enddate||freebusy records.
            System.Data.SqlClient.SqlConnection dsArrCons = new System.Data.SqlClient.SqlConnection("DATABASE=RALTAVIO;MAX POOL SIZE=100000;SERVER=" + MPF.PServerIP + ";user id=" + MPF.PServerUser + ";password=" + MPF.PServerPassword);

            System.Data.SqlClient.SqlCommand cmd = new System.Data.SqlClient.SqlCommand();
            System.Data.SqlClient.SqlDataReader datRead;
            string retVal = "";

            try
            {
                dsArrCons.Open();
                cmd.Connection = dsArrCons;
                // Rows are ordered by startdate converted to DateTime while the output keeps the
                // stored text; a startdate that cannot convert makes the query fail, which is
                // reported and gives "".
                cmd.CommandText = "select event, location, startdate, enddate,freebusy from calendar_table where ext=@ext order by CAST(startdate as DateTime)";
                AddParameter(cmd, "@ext", ext);
                datRead = null;
                datRead = cmd.ExecuteReader();

                while (datRead.Read() == true)
                {
                    retVal = retVal + datRead.GetString(0).ToString() + "||" + datRead.GetString(1).ToString() + "||" + datRead.GetString(2).ToString() + "||" + datRead.GetString(3).ToString() + "||" + datRead.GetString(4).ToString() + "^";
                }

                retVal = retVal.TrimEnd('^');
                retVal = retVal.Replace("||||", "|| ||");
                retVal = retVal.Replace("\r\n", " ");
                dsArrCons.Close();
                dsArrCons.Dispose();
            }
            catch (Exception myEx)
            {
                System.Diagnostics.StackTrace myt = new System.Diagnostics.StackTrace(myEx, true);
                MPF.report_error("SC.ListExtProp An Error was trapped in BOC Tapi Service.\r\n" + myt.GetFrame(0).GetMethod().Name + "\r\n" + myEx.Message.ToString() + "Line: " + myt.GetFrame(0).GetFileLineNumber() + "Column: " + myt.GetFrame(0).GetFileColumnNumber());
            }
            finally
            {
                if (dsArrCons != null)
                {
                    dsArrCons.Dispose();
                }
            }
            return retVal;
        }//END ListExtPropCal

        /// <summary>
        /// Builds a 200 OK header for an XML body, ending with the blank line, so the body is
        /// appended directly after it.
        /// </summary>
        public static string GetHTTPHeader(string fullmsg)
        {
            // Content-Length is fullmsg.Length, a count of UTF-16 characters, which equals the
            // byte count only when the body is sent one byte per character, e.g. as ASCII.
            return ("HTTP/1.1 200 OK\r\nContent-Type: text/xml\r\nContent-Length: " + fullmsg.Length.ToString() + "\r\n\r\n");
        }//end getHTTPHeaders

        /// <summary>
        /// Escapes the five XML special characters for use in element text or an attribute value.
        /// </summary>
        public static string XMLURL(string url)
        {
            // & is replaced first; done later, the entities just produced would become &amp;lt;
            // and similar. Example: a?x=1&y=<2> becomes a?x=1&amp;y=&lt;2&gt;. A null url throws
            // NullReferenceException.
            return (url.Replace("&", "&amp;").Replace("\"", "&quot;").Replace("'", "&apos;").Replace("<", "&lt;").Replace(">", "&gt;"));
        }//end XMLURL

        /// <summary>
        /// SecurityElement.Escape replaces &lt;, &gt;, &amp;, " and ' with entities; null becomes
        /// "" so callers can pass missing fields.
        /// </summary>
        private static string XMLText(string value)
        {
            return value == null ? "" : System.Security.SecurityElement.Escape(value);
        }//end XMLText



        /// <summary>
        /// Renders a message screen with Send OK, Reply, History and Exit softkeys at positions 1
        /// to 4, each of the first three linking back with the message rowguid. Returns "" only if
        /// building the XML throws.
        /// </summary>
        public static string PMSendText(string rowguid, string message, string prompt, string title, string fromext, string fromname, string toext)
        {
            string result = "";

            //shorten the prompt
            try
            {
                // A prompt over 30 characters is cut to its first 30; a null prompt makes Length
                // throw, the empty catch skips this step, and XMLText renders null as empty.
                if(prompt.Length > 30)
                {
                    prompt = prompt.Substring(0, 30);
                }
            }catch
            {

            }
            
            //shorten the title
            try
            {
                // Example: "Message From Front Desk" is 23 characters and is kept; "Message From
                // Reception Desk" is 27 and becomes "From Reception Desk". A long title without
                // that phrase is left as it is.
                if(title.Length >24)
                {
                    title = title.Replace("Message From", "From");
                }
            }catch
            {

            }
                
            //build the xml
            try
            {
                // rowguid is put raw into the query string and the whole URL is then XML-escaped,
                // so the & separators become &amp; in the output.
                string PSenddial = XMLURL(MPF.SocketHttpAddress + "ackmessage.htm?a=1&rowguid=" + rowguid + "&b=1");
                string PReplydial = XMLURL(MPF.SocketHttpAddress + "replymessage.htm?a=1&rowguid=" + rowguid + "&b=1");
                string PViewdial = XMLURL(MPF.SocketHttpAddress + "messagehistory.htm?a=1&rowguid=" + rowguid + "&b=1");
                // Init:Services is a phone URI rather than an HTTP link, used as the Exit
                // softkey's target here and in the other screens.
                string Exitdial = "Init:Services";
                string PSoftkeys = "<SoftKeyItem><Name>Send OK</Name><URL>" + PSenddial + "</URL><Position>1</Position></SoftKeyItem><SoftKeyItem><Name>Reply</Name><URL>" + PReplydial + "</URL><Position>2</Position></SoftKeyItem><SoftKeyItem><Name>History</Name><URL>" + PViewdial + "</URL><Position>3</Position></SoftKeyItem><SoftKeyItem><Name>Exit</Name><URL>" + Exitdial + "</URL><Position>4</Position></SoftKeyItem>";
                // title, prompt and message go through XMLText, so markup characters in a message
                // show as text.
                result = "<CiscoIPPhoneText><Title>" + XMLText(title) + "</Title><Prompt>" + XMLText(prompt) + "</Prompt><Text>" + XMLText(message) + "</Text>" + PSoftkeys + "</CiscoIPPhoneText>";

            }catch
            {

            }
            return result;
        }//end PMSendText
        public static string PMSendTextHist(string rowguid, string message, string prompt, string title, string fromext, string fromname, string toext)
        {
            // Same screen as PMSendText, but an empty message first pulls the stored message from
            // history by rowguid.
            string result = "";

            //load the message from history
            try
            {
                // Only when message is null or empty is history read, which overwrites rowguid,
                // toext, fromext, fromname, title, message and prompt; with no matching row or a
                // failed lookup, the passed values are used and nothing is reported.
                if (string.IsNullOrEmpty(message))
                {
                    System.Data.SqlClient.SqlConnection dsArrCons = new System.Data.SqlClient.SqlConnection("DATABASE=RALTAVIO;MAX POOL SIZE=100000;SERVER=" + MPF.PServerIP + ";user id=" + MPF.PServerUser + ";password=" + MPF.PServerPassword);
                    try
                    {
                        dsArrCons.Open();
                        System.Data.SqlClient.SqlCommand cmd = new System.Data.SqlClient.SqlCommand();
                        cmd.Connection = dsArrCons;

                        // The select list follows SocketMessages' constructor order, and the
                        // indexes read below rely on it.
                        cmd.CommandText = "select rowguid,toext,toname,fromext,fromname,phoneip,title,message,prompt,directoryname,directorynumber,soundfile,messagetype,messagetime from phonemessageshistory_table where rowguid=@rowguid";
                        AddParameter(cmd, "@rowguid", rowguid);

                        System.Data.SqlClient.SqlDataReader datRead;
                        datRead = null;
                        datRead = cmd.ExecuteReader();

                        while (datRead.Read() == true)
                        {
                            
                            // Indexes follow the select list: 1 toext, 3 fromext, 4 fromname, 6
                            // title, 7 message, 8 prompt; the indexer's ToString turns DBNull into
                            // "" instead of throwing.
                            try
                            {
                                // Reading rowguid back with GetGuid normalises its text to lower
                                // case, so links built below use that form whatever case was
                                // passed in.
                                rowguid = datRead.GetGuid(0).ToString();
                                toext = datRead[1].ToString();
                                fromext = datRead[3].ToString();
                                fromname = datRead[4].ToString();
                                title = datRead[6].ToString();
                                message = datRead[7].ToString();
                                prompt = datRead[8].ToString();
                            }
                            catch
                            {
                            }
                        }
                    }catch
                    {
                    }
                    finally
                    {
                        // Only Dispose is called; it also closes the connection.
                        dsArrCons.Dispose();
                    }

                    
                }

            }
            catch
            {
            }
            //shorten the prompt
            try
            {
                // Same truncation and title shortening as PMSendText, applied after any history
                // values were loaded.
                if (prompt.Length > 30)
                {
                    prompt = prompt.Substring(0, 30);
                }
            }
            catch
            {

            }

            //shorten the title
            try
            {
                if (title.Length > 24)
                {
                    title = title.Replace("Message From", "From");
                }
            }
            catch
            {

            }

            //build the xml
            try
            {
                // Links are built from the rowguid that may have come from history, so Send OK,
                // Reply and History refer to the stored message.
                string PSenddial = XMLURL(MPF.SocketHttpAddress + "ackmessage.htm?a=1&rowguid=" + rowguid + "&b=1");
                string PReplydial = XMLURL(MPF.SocketHttpAddress + "replymessage.htm?a=1&rowguid=" + rowguid + "&b=1");
                string PViewdial = XMLURL(MPF.SocketHttpAddress + "messagehistory.htm?a=1&rowguid=" + rowguid + "&b=1");
                string Exitdial = "Init:Services";
                string PSoftkeys = "<SoftKeyItem><Name>Send OK</Name><URL>" + PSenddial + "</URL><Position>1</Position></SoftKeyItem><SoftKeyItem><Name>Reply</Name><URL>" + PReplydial + "</URL><Position>2</Position></SoftKeyItem><SoftKeyItem><Name>History</Name><URL>" + PViewdial + "</URL><Position>3</Position></SoftKeyItem><SoftKeyItem><Name>Exit</Name><URL>" + Exitdial + "</URL><Position>4</Position></SoftKeyItem>";
                result = "<CiscoIPPhoneText><Title>" + XMLText(title) + "</Title><Prompt>" + XMLText(prompt) + "</Prompt><Text>" + XMLText(message) + "</Text>" + PSoftkeys + "</CiscoIPPhoneText>";

            }
            catch
            {

            }
            
            return result;
        }//end PMSendTextHist

        /// <summary>
        /// Handles an acknowledgement: writes a chat row back to the sender, then returns a short
        /// confirmation screen.
        /// </summary>
        public static string AckText(string rowguid, string message, string fromext, string toext)
        {
            //acknowledge from user
            string result = "";

            //update the title
            string Title = "Message Sent";
            //update the prompt
            string Prompt = "Notification";

            // In the insert, the toext column receives fromext and fromext receives toext,
            // pointing the chat at the original sender. In message each %20 becomes a space and
            // quotes are doubled, with other percent escapes left as they are; a null message
            // throws from Replace, the chat row is skipped, and the screen is still returned.
            try
            {
                //send chat msg to the user
                string strInsert = "insert into chat_table(toext,fromext,msg) values('"+SqlText(fromext)+"','"+SqlText(toext)+"','Message Acknowledged\r\n[" + message.Replace("%20"," ").Replace("'","''") + "]')";
                MPF.RunSQLScript(MPF.PServerIP, MPF.PServerUser, MPF.PServerPassword, "RALTAVIO", strInsert);
            }
            catch
            {
            }

            try
            {
                string Exitdial = "Init:Services";
                string PSoftkeys = "<SoftKeyItem><Name>Exit</Name><URL>" + Exitdial + "</URL><Position>4</Position></SoftKeyItem>";
                // The Prompt variable fills the Title element and Title fills Prompt, so the
                // screen's title is "Notification" and its prompt "Message Sent"; fromext is
                // escaped, the fixed strings are not.
                result = "<CiscoIPPhoneText><Title>" + Prompt + "</Title><Prompt>" + Title + "</Prompt><Text>Acknowledgement Sent to " + XMLText(fromext) + "</Text>" + PSoftkeys + "</CiscoIPPhoneText>";

            }
            catch
            {

            }
            return result;
        }//end AckText

        /// <summary>
        /// Builds a confirmation screen only; nothing is written to the database.
        /// </summary>
        public static string AckAlert(string rowguid, string message, string fromext, string toext)
        {
            //acknowledge from user
            string result = "";

            //update the title
            string Title = "Alert Toggled";
            //update the prompt
            string Prompt = message;

            try
            {
                string Exitdial = "Init:Services";
                string PSoftkeys = "<SoftKeyItem><Name>Exit</Name><URL>" + Exitdial + "</URL><Position>4</Position></SoftKeyItem>";
                // The passed message becomes the escaped screen title, and "Alert Toggled" is the
                // prompt.
                result = "<CiscoIPPhoneText><Title>" + XMLText(Prompt) + "</Title><Prompt>" + Title + "</Prompt><Text>Acknowledgement Sent to " + XMLText(fromext) + "</Text>" + PSoftkeys + "</CiscoIPPhoneText>";

            }
            catch
            {

            }
            return result;
        }//end AckAlert


        /// <summary>
        /// Builds a directory screen with two dialable entries, name and number then name2 and
        /// number2, and Dial, EditDial, Decline and Exit softkeys.
        /// </summary>
        public static string PullPark(string rowguid, string title, string name, string number, string name2, string number2, string prompt, string fromext, string toext)
        {
            string result = "";

            try
            {
                // Only Decline links back to this service, to decline.htm with the rowguid; the
                // other three softkeys use built-in SoftKey: actions.
                string decpark = XMLURL(MPF.SocketHttpAddress + "decline.htm?a=1&rowguid=" + rowguid + "&b=1");

                //CiscoIPPhoneDirectory format - allows for a Prompt and for a title
                result = ("<CiscoIPPhoneDirectory>"
                    + "<Title>" + XMLText(title) + "</Title>" + "<Prompt>" + XMLText(prompt) + "</Prompt>"
                    + "<DirectoryEntry>" + "<Name>" + XMLText(name) + "</Name>" + "<Telephone>" + XMLText(number) + "</Telephone>" + "</DirectoryEntry>"
                    + "<DirectoryEntry>" + "<Name>" + XMLText(name2) + "</Name>" + "<Telephone>" + XMLText(number2) + "</Telephone>" + "</DirectoryEntry>"
                    + "<SoftKeyItem><Name>Dial</Name><URL>SoftKey:Dial</URL><Position>1</Position></SoftKeyItem>"
                    + "<SoftKeyItem><Name>EditDial</Name><URL>SoftKey:EditDial</URL><Position>2</Position></SoftKeyItem>"
                    + "<SoftKeyItem><Name>Decline</Name><URL>" + decpark + "</URL><Position>3</Position></SoftKeyItem>"
                    + "<SoftKeyItem><Name>Exit</Name><URL>SoftKey:Exit</URL><Position>4</Position></SoftKeyItem></CiscoIPPhoneDirectory>");
            }
            catch
            {

            }
            return result;
        }//end PullPark

        /// <summary>
        /// Records that the target declined a parked call: sends a chat to fromext, then clears
        /// parkedforext and prefixes parkedforname with "DECLINED BY-" on every parkedfor_table row
        /// for this target and parker, e.g. "Front Desk" becomes "DECLINED BY-Front Desk".
        /// </summary>
        public static string DeclinePark(string rowguid, string message, string fromext, string toext)
        {
            //unpark the call for the user
            string result = "";

            //update the title
            string Title = "Message Sent";
            //update the prompt

            string Prompt = "Notification";

            //message field contains the name/ext of who declined the call
            try
            {
                //send chat msg to the user
                string strInsert = "insert into chat_table(toext,fromext,msg) values('" + SqlText(fromext) + "','" + SqlText(toext) + "','Declined Acceptance of Parked Call - " + SqlText(message) + "')";
                // Both statements sit in one try, so if the first call throws the update is not
                // run. After the update, ListParkedCalls still lists the call, with the empty
                // park-for extension shown as a single space.
                MPF.RunSQLScript(MPF.PServerIP, MPF.PServerUser, MPF.PServerPassword, "RALTAVIO", strInsert);

                //set the parked_for extension to blank - so you dont see the parked for, and see the parked by person
                MPF.RunSQLScript(MPF.PServerIP, MPF.PServerUser, MPF.PServerPassword, "RALTAVIO", "update parkedfor_table set parkedforext='', parkedforname='DECLINED BY-'+parkedforname where parkedforext='"+SqlText(toext)+"' and parkedby='"+SqlText(fromext)+"'");
            }
            catch
            {
            }

            try
            {
                string Exitdial = "Init:Services";
                string PSoftkeys = "<SoftKeyItem><Name>Exit</Name><URL>" + Exitdial + "</URL><Position>4</Position></SoftKeyItem>";
                // The confirmation text is fixed and does not name who declined.
                result = "<CiscoIPPhoneText><Title>" + Prompt + "</Title><Prompt>" + Title + "</Prompt><Text>Decline Message Sent</Text>" + PSoftkeys + "</CiscoIPPhoneText>";

            }
            catch
            {

            }
            return result;
        }//end DeclinePark

        /// <summary>
        /// Returns an input screen; the entered text is submitted under the query parameter name
        /// message, with the rowguid, toext and fromext of this call in the same URL.
        /// </summary>
        public static string ReplyForm(string rowguid, string message, string fromext, string toext)
        {
            //form for the user to fill out to submit a reply
            string result = "";

            try
            {
                // rowguid, toext and fromext are placed raw into the URL and the whole URL is
                // XML-escaped afterwards, as in the other link builders.
                result = "<CiscoIPPhoneInput><Title>Reply to " + XMLText(fromext) + "</Title><Prompt>Reply Message</Prompt><URL>" + XMLURL(MPF.SocketHttpAddress + "/sendreply.htm?p=1&rowguid=" + rowguid + "&toext=" + toext + "&fromext=" + fromext + "&b1") + "</URL><InputItem><DisplayName>Reply</DisplayName><QueryStringParam>message</QueryStringParam><DefaultValue></DefaultValue><InputFlags>A</InputFlags></InputItem></CiscoIPPhoneInput>";
            }
            catch
            {

            }
            return result;
        }//end ReplyForm

        /// <summary>
        /// Posts a phone reply to the original sender, with the same column swap as AckText.
        /// </summary>
        public static string ReplyText(string rowguid, string message, string fromext, string toext)
        {

            //send chat to the original sender with the reply text
            string result = "";

            //update the title
            string Title = "Message Sent";
            //update the prompt
            string Prompt = "Notification";

            // The text is prefixed "[From Phone] " with %20 turned into spaces and quotes doubled;
            // a null message skips the chat row but still returns the screen.
            try
            {
                //send chat msg to the user
                string strInsert = "insert into chat_table(toext,fromext,msg) values('" + SqlText(fromext) + "','" + SqlText(toext) + "','[From Phone] " + message.Replace("%20", " ").Replace("'", "''") + "')";
                MPF.RunSQLScript(MPF.PServerIP, MPF.PServerUser, MPF.PServerPassword, "RALTAVIO", strInsert);
            }
            catch
            {
            }

            try
            {
                string Exitdial = "Init:Services";
                string PSoftkeys = "<SoftKeyItem><Name>Exit</Name><URL>" + Exitdial + "</URL><Position>4</Position></SoftKeyItem>";
                // The confirmation names fromext, the extension that receives the reply.
                result = "<CiscoIPPhoneText><Title>" + Prompt + "</Title><Prompt>" + Title + "</Prompt><Text>Message Sent to " + XMLText(fromext) + "</Text>" + PSoftkeys + "</CiscoIPPhoneText>";

            }
            catch
            {

            }
            return result;
        }//end ReplyText

        /// <summary>
        /// Renders the forward notice with an Undo FW softkey linking clearforward.htm with the
        /// rowguid.
        /// </summary>
        public static string PMSendForward(string rowguid, string message, string prompt, string title, string fromext, string fromname, string toext)
        {
            string result = "";

            //build the xml with the Undo Forward and Call softkeys
            try
            {
                string FWDUNDOdial = XMLURL(MPF.SocketHttpAddress + "clearforward.htm?a=1&rowguid=" + rowguid + "&b=1");
                // Dial:fromext goes through XMLURL, so characters such as & in fromext become
                // entities.
                string PLCallDial = XMLURL("Dial:"+fromext);
                string Exitdial = "Init:Services";
                string PSoftkeys = "";

                //agent that is sending will not show fromext
                if (!string.IsNullOrEmpty(fromext))
                {
                    // The Call softkey is added only when fromext is non-empty; Exit stays at
                    // position 4 either way, leaving position 3, and 2 when there is no Call,
                    // empty.
                    PSoftkeys = "<SoftKeyItem><Name>Undo FW</Name><URL>" + FWDUNDOdial + "</URL><Position>1</Position></SoftKeyItem><SoftKeyItem><Name>Call</Name><URL>" + PLCallDial + "</URL><Position>2</Position></SoftKeyItem><SoftKeyItem><Name>Exit</Name><URL>" + Exitdial + "</URL><Position>4</Position></SoftKeyItem>";
                }
                else
                {
                    PSoftkeys = "<SoftKeyItem><Name>Undo FW</Name><URL>" + FWDUNDOdial + "</URL><Position>1</Position></SoftKeyItem><SoftKeyItem><Name>Exit</Name><URL>" + Exitdial + "</URL><Position>4</Position></SoftKeyItem>";
                }

                result = "<CiscoIPPhoneText><Title>" + XMLText(title) + "</Title><Prompt>" + XMLText(prompt) + "</Prompt><Text>" + XMLText(message) + "</Text>" + PSoftkeys + "</CiscoIPPhoneText>";
            }
            catch
            {

            }
            return result;
        }//end PMSendForward

        /// <summary>
        /// Undoes a forward when the user presses Undo FW and shows a screen with fixed text.
        /// </summary>
        public static string AckForward(string rowguid, string message, string fromext, string toext, string title, string prompt)
        {
            //acknowledge from user
            string result = "";

            //update the message and the title
            message = "The forward was removed from your phone.";
            // Outside any try, so a null title throws to the caller; "RALTAVIO Forwarded Your
            // Phone", the title SetForward writes, becomes "RALTAVIO Unforwarded Your Phone".
            title = title.Replace("Forwarded", "Unforwarded");

            try
            {
                // toext is the message recipient, which SetForward made the forwarded extension,
                // so its forwards_table rows are deleted, matching DeleteForward.
                string strInsert = "delete from forwards_table where forwardfrom='" + SqlText(toext) + "'";
                MPF.RunSQLScript(MPF.PServerIP, MPF.PServerUser, MPF.PServerPassword, "RALTAVIO", strInsert);
            }
            catch
            {
            }

            try
            {
                string Exitdial = "Init:Services";
                string PSoftkeys = "<SoftKeyItem><Name>Exit</Name><URL>" + Exitdial + "</URL><Position>4</Position></SoftKeyItem>";
                result = "<CiscoIPPhoneText><Title>" + XMLText(title) + "</Title><Prompt>" + XMLText(prompt) + "</Prompt><Text>" + XMLText(message) + "</Text>" + PSoftkeys + "</CiscoIPPhoneText>";

            }
            catch
            {

            }
            return result;
        }//end AckForward

        /// <summary>
        /// Builds a park-for menu with three items labelled "(ext) name".
        /// </summary>
        public static string PFSend(string rowguid, string message, string prompt, string title, string fromext, string fromname, string toext, string toname)
        {
            string result = "";

            //build the menu xml
            try
            {
                // fromext's item opens unpark.htm with dial=fromext and toext's item opens
                // dial.htm with dial=toext.
                string PSenddial = XMLURL(MPF.SocketHttpAddress + "unpark.htm?a=1&rowguid=" + rowguid + "&dial=" + fromext + "&b=1");
                string PReplydial = XMLURL(MPF.SocketHttpAddress + "dial.htm?a=1&rowguid=" + rowguid + "&dial=" + toext + "&b=1");
                // The literal token #DEVICENAME# is passed as the name value; this code does not
                // replace it.
                string PViewdial = XMLURL(MPF.SocketHttpAddress + "viewparkedcalls.htm?a=1&rowguid=" + rowguid + "&name=#DEVICENAME#&b=1");

                string PSoftkeys = "<MenuItem><Name>(" + XMLText(fromext) + ") " + XMLText(fromname) + "</Name><URL>" + PSenddial + "</URL></MenuItem><MenuItem><Name>(" + XMLText(toext) + ") " + XMLText(toname) + "</Name><URL>" + PReplydial + "</URL></MenuItem><MenuItem><Name>Show All Parked Calls</Name><URL>" + PViewdial + "</URL></MenuItem>";
                result = "<CiscoIPPhoneMenu><Title>" + XMLText(title) + "</Title><Prompt>" + XMLText(prompt) + "</Prompt>" + PSoftkeys + "</CiscoIPPhoneMenu>";

            }
            catch
            {

            }
            return result;
        }//end PFSend

        /// <summary>
        /// Returns an execute object with a Dial: URL for the given number.
        /// </summary>
        public static string SendDial(string dial)
        {
            string result = "";

            try
            {
                // The number sits inside a double-quoted attribute, so it is XML-escaped, e.g. a
                // quote in dial becomes &quot;.
                result = "<CiscoIPPhoneExecute><ExecuteItem URL=\"Dial:" + XMLURL(dial) + "\"/></CiscoIPPhoneExecute>";

            }
            catch
            {

            }
            return result;
        }//end SendDial
        public static string DisplayParkedCalls(string ext)
        {      
            // Same query and exclusions as ListParkedCalls, rendered as a menu in which each call
            // becomes an item labelled "(column 2) column 6" opening dial.htm with column 2 as the
            // number and a fixed rowguid of 1.
            System.Data.SqlClient.SqlConnection dsArrCons = new System.Data.SqlClient.SqlConnection("DATABASE=RALTAVIO;MAX POOL SIZE=100000;SERVER=" + MPF.PServerIP + ";user id=" + MPF.PServerUser + ";password=" + MPF.PServerPassword);

            System.Data.SqlClient.SqlCommand cmd = new System.Data.SqlClient.SqlCommand();
            System.Data.SqlClient.SqlDataReader datRead;
            string retVal = "";
            string entries = "";
            string patr = "";

            try
            {
                dsArrCons.Open();
                cmd.Connection = dsArrCons;
                // Select * again, so the ordinals read below depend on the column order of
                // parked_table and parkedfor_table.
                cmd.CommandText = "select * from parked_table  as a full join  parkedfor_table as b on b.channel = a.channel where a.exten not in (select exttoexclude from excluded_table where ext=@ext) and a.rowguid is not null order by a.exten";
                AddParameter(cmd, "@ext", ext);
                datRead = null;
                datRead = cmd.ExecuteReader();

                while (datRead.Read() == true)
                {

                    // Both branches of the column 9 test build the same item, so park-for rows and
                    // plain parked rows look alike in this menu.
                    if (datRead.IsDBNull(9))
                    {
                        patr = XMLURL(MPF.SocketHttpAddress + "dial.htm?a=1&rowguid=1&dial=" + datRead.GetString(2).ToString() + "&b=1");
                        entries = entries + "<MenuItem><Name>(" + XMLText(datRead.GetString(2).ToString()) + ") " + XMLText(datRead.GetString(6).ToString()) + "</Name><URL>" + patr + "</URL></MenuItem>";
                    }else
                    {
                        patr = XMLURL(MPF.SocketHttpAddress + "dial.htm?a=1&rowguid=1&dial=" + datRead.GetString(2).ToString() + "&b=1");
                        entries = entries + "<MenuItem><Name>(" + XMLText(datRead.GetString(2).ToString()) + ") " + XMLText(datRead.GetString(6).ToString()) + "</Name><URL>" + patr + "</URL></MenuItem>";
                    }
                }

                // With no rows the result is still a menu, with no items; only an error returns
                // "".
                retVal = "<CiscoIPPhoneMenu><Title>Parked Calls</Title><Prompt>Parked Calls</Prompt>" + entries + "</CiscoIPPhoneMenu>";
                dsArrCons.Close();
                dsArrCons.Dispose();
            }
            catch (Exception myEx)
            {
                System.Diagnostics.StackTrace myt = new System.Diagnostics.StackTrace(myEx, true);
                MPF.report_error("SC.DisplayParkedCalls: An Error was trapped in BOC Tapi Service.\r\n" + myt.GetFrame(0).GetMethod().Name + "\r\n" + myEx.Message.ToString() + "Line: " + myt.GetFrame(0).GetFileLineNumber() + "Column: " + myt.GetFrame(0).GetFileColumnNumber());

            }
            finally
            {
                if (dsArrCons != null)
                {
                    dsArrCons.Dispose();
                }
            }
            return retVal;
        }//end DisplayParkedCalls
        public static string DisplayMessageHistory(string sguid)
        {
            // Given any message rowguid, lists the 20 newest history messages to that message's
            // toext as items "(fromname) time", each opening newmessagehist.htm for its own
            // rowguid.
            System.Data.SqlClient.SqlConnection dsArrCons = new System.Data.SqlClient.SqlConnection("DATABASE=RALTAVIO;MAX POOL SIZE=100000;SERVER=" + MPF.PServerIP + ";user id=" + MPF.PServerUser + ";password=" + MPF.PServerPassword);

            System.Data.SqlClient.SqlCommand cmd = new System.Data.SqlClient.SqlCommand();
            System.Data.SqlClient.SqlDataReader datRead;
            string retVal = "";

            string entries = "";
            string result = "";

            try
            {
                dsArrCons.Open();
                cmd = new System.Data.SqlClient.SqlCommand();
                cmd.Connection = dsArrCons;
                // An unknown rowguid makes the subquery NULL, toext = NULL matches nothing, and
                // the menu comes back empty.
                cmd.CommandText = "select top 20 rowguid, messagetime,fromname from phonemessageshistory_table where toext = (select toext from phonemessageshistory_table where rowguid=@sguid) order by messagetime desc";
                AddParameter(cmd, "@sguid", sguid);
                datRead = null;
                datRead = cmd.ExecuteReader();

                while (datRead.Read() == true)
                {
                    result = XMLURL(MPF.SocketHttpAddress + "newmessagehist.htm?a=1&rowguid=" + datRead.GetGuid(0).ToString() + "&b=1");
                    // datRead[2].ToString() is used for fromname so a NULL shows as empty instead
                    // of throwing as GetString would; the time uses the current culture.
                    entries = entries + "<MenuItem><Name>(" + XMLText(datRead[2].ToString()) + ") " + XMLText(datRead.GetDateTime(1).ToString()) + "</Name><URL>" + result + "</URL></MenuItem>";
                }

                // Title and prompt are fixed; on error the caller gets "" instead of this menu.
                retVal = "<CiscoIPPhoneMenu><Title>MSG Hist</Title><Prompt>MSG Hist</Prompt>" + entries + "</CiscoIPPhoneMenu>";
                dsArrCons.Close();
                dsArrCons.Dispose();
            }
            catch (Exception myEx)
            {
                System.Diagnostics.StackTrace myt = new System.Diagnostics.StackTrace(myEx, true);
                MPF.report_error("SC.DisplayParkedCalls: An Error was trapped in BOC Tapi Service.\r\n" + myt.GetFrame(0).GetMethod().Name + "\r\n" + myEx.Message.ToString() + "Line: " + myt.GetFrame(0).GetFileLineNumber() + "Column: " + myt.GetFrame(0).GetFileColumnNumber());

            }
            finally
            {
                if (dsArrCons != null)
                {
                    dsArrCons.Dispose();
                }
            }
            return retVal;
        }//end DisplayMessageHistory
        /// <summary>
        /// Builds the five-item main menu, or an error screen when ext is empty.
        /// </summary>
        public static string MainMenu(string ext)
        {
            //create the Main Menu XML
            string retVal = "";

            string entries = "";

            string lmhrg = "";


            // lastPMHistGuid runs before the ext check, so even an empty ext costs one query; its
            // result becomes the rowguid of the Message History link.
            lmhrg = lastPMHistGuid(ext);


            entries = entries + "<MenuItem><Name>Change Status</Name><URL>" + XMLURL(MPF.SocketHttpAddress + "userstatus.htm?a=1&ext=" + ext + "&b=2") + "</URL></MenuItem>";
            entries = entries + "<MenuItem><Name>View Parked Calls</Name><URL>" + XMLURL(MPF.SocketHttpAddress + "viewparkedcalls.htm?a=1&name=#DEVICENAME#&ext=" + ext + "&b=2") + "</URL></MenuItem>";
            // With a history row this link opens history for the extension's newest message;
            // otherwise it carries the preset "4".
            entries = entries + "<MenuItem><Name>Message History</Name><URL>" + XMLURL(MPF.SocketHttpAddress + "messagehistory.htm?a=1&name=#DEVICENAME#&rowguid="+lmhrg+"&b=2") + "</URL></MenuItem>";
            entries = entries + "<MenuItem><Name>Search Active Directory</Name><URL>" + XMLURL(MPF.SocketHttpAddress + "searchAD.htm?a=1&name=#DEVICENAME#&ext=" + ext + "&b=2") + "</URL></MenuItem>";
            entries = entries + "<MenuItem><Name>Search My Address Book</Name><URL>" + XMLURL(MPF.SocketHttpAddress + "searchAB.htm?a=1&name=#DEVICENAME#&ext=" + ext + "&b=2") + "</URL></MenuItem>";

            try
            {
                // The entries are built either way, but only a non-empty ext gets the menu.
                if (!string.IsNullOrEmpty(ext))
                {
                    retVal = "<CiscoIPPhoneMenu><Title>BOC Main Menu</Title><Prompt>BOC Main Menu</Prompt>" + entries + "</CiscoIPPhoneMenu>";
                }
                else
                {
                    retVal = "<CiscoIPPhoneText><Title>Error</Title><Prompt>And Error Occured</Prompt><Text>Your Extension Could Not Be Found</Text></CiscoIPPhoneText>";
                }
            }catch (Exception myEx)
            {
                System.Diagnostics.StackTrace myt = new System.Diagnostics.StackTrace(myEx, true);
                MPF.report_error("SC.Main Menu: An Error was trapped in BOC Tapi Service.\r\n" + myt.GetFrame(0).GetMethod().Name + "\r\n" + myEx.Message.ToString() + "Line: " + myt.GetFrame(0).GetFileLineNumber() + "Column: " + myt.GetFrame(0).GetFileColumnNumber());
            }
            return retVal;
        }//end MainMenu

        /// <summary>
        /// Returns the rowguid of the newest history message to ext.
        /// </summary>
        public static string lastPMHistGuid(string ext)
        {
            // The preset "4" is returned when no row exists or the query fails, and callers place
            // it in a URL as it is.
            string retVal = "4";
            System.Data.SqlClient.SqlConnection dsArrCons = new System.Data.SqlClient.SqlConnection("DATABASE=RALTAVIO;MAX POOL SIZE=100000;SERVER=" + MPF.PServerIP + ";user id=" + MPF.PServerUser + ";password=" + MPF.PServerPassword);
            try
            {
                dsArrCons.Open();
                System.Data.SqlClient.SqlCommand cmd = new System.Data.SqlClient.SqlCommand();
                cmd.Connection = dsArrCons;

                // Ordering by messagetime desc with TOP 1 picks the newest; ties go to whichever
                // row the server returns first.
                cmd.CommandText = "select top 1 rowguid from phonemessageshistory_table where toext=@ext order by messagetime desc";
                AddParameter(cmd, "@ext", ext);

                System.Data.SqlClient.SqlDataReader datRead;
                datRead = null;
                datRead = cmd.ExecuteReader();

                while (datRead.Read() == true)
                {
                    retVal = datRead.GetGuid(0).ToString();
                }
            }catch
            {

            }
            finally
            {
                // The finally only calls Close, which releases the connection to the pool.
                dsArrCons.Close();
               
            }
            
            return retVal;
        }//end lastPMHistGuid
        /// <summary>
        /// Builds the four-item status menu, each item linking setstatus.htm with ext and a status
        /// value, or an error screen for an empty ext.
        /// </summary>
        public static string ChangeStatusMenu(string ext)
        {
            //create the Change Status Menu XML
            string retVal = "";
            string entries = "";

            entries = entries + "<MenuItem><Name>IN</Name><URL>" + XMLURL(MPF.SocketHttpAddress + "setstatus.htm?a=1&ext=" + ext + "&status=IN&b=2") + "</URL></MenuItem>";
            entries = entries + "<MenuItem><Name>AWAY</Name><URL>" + XMLURL(MPF.SocketHttpAddress + "setstatus.htm?a=1&ext=" + ext + "&status=AWAY&b=2") + "</URL></MenuItem>";
            // The DND item submits its own status string rather than the label text, so "DND" is
            // not what ChangeStatus receives.
            entries = entries + "<MenuItem><Name>DND</Name><URL>" + XMLURL(MPF.SocketHttpAddress + "setstatus.htm?a=1&ext=" + ext + "&status=BOCDND&b=2") + "</URL></MenuItem>";
            entries = entries + "<MenuItem><Name>OUT</Name><URL>" + XMLURL(MPF.SocketHttpAddress + "setstatus.htm?a=1&ext=" + ext + "&status=OUT&b=2") + "</URL></MenuItem>"; 

            try
            {
                if (!string.IsNullOrEmpty(ext))
                {
                    retVal = "<CiscoIPPhoneMenu><Title>BOC Set Status</Title><Prompt>Change Presence</Prompt>" + entries + "</CiscoIPPhoneMenu>";
                }
                else
                {
                    retVal = "<CiscoIPPhoneText><Title>Error</Title><Prompt>And Error Occured</Prompt><Text>Your Extension Could Not Be Found</Text></CiscoIPPhoneText>";
                }
            }catch (Exception myEx)
            {
                System.Diagnostics.StackTrace myt = new System.Diagnostics.StackTrace(myEx, true);
                MPF.report_error("SC.Change Status Menu: An Error was trapped in BOC Tapi Service.\r\n" + myt.GetFrame(0).GetMethod().Name + "\r\n" + myEx.Message.ToString() + "Line: " + myt.GetFrame(0).GetFileLineNumber() + "Column: " + myt.GetFrame(0).GetFileColumnNumber());
            }
            return retVal;
        }//end ChangeStatusMenu

        /// <summary>
        /// Applies a status chosen on the phone and returns a confirmation showing ext and status.
        /// </summary>
        public static string ChangeStatus(string ext, string status)
        {
            string retVal = "";

            try
            {
                // MPF.GetName supplies the name and "Changed on Phone" is passed as the note; if
                // either MPF call throws, the error is reported and "" is returned.
                MPF.SetMyStatus(ext, MPF.GetName(ext), status, "Changed on Phone", "");

                retVal = "<CiscoIPPhoneText><Title>Status Changed - " + XMLText(ext) + "</Title><Prompt>Status Changed</Prompt><Text>Your presence status was updated to : " + XMLText(status) + "</Text></CiscoIPPhoneText>";
            }
            catch (Exception myEx)
            {
                System.Diagnostics.StackTrace myt = new System.Diagnostics.StackTrace(myEx, true);
                MPF.report_error("SC.Change Status Menu: An Error was trapped in BOC Tapi Service.\r\n" + myt.GetFrame(0).GetMethod().Name + "\r\n" + myEx.Message.ToString() + "Line: " + myt.GetFrame(0).GetFileLineNumber() + "Column: " + myt.GetFrame(0).GetFileColumnNumber());
            }
            return retVal;
        }//end ChangeStatus

        /// <summary>
        /// Returns an input screen whose text is submitted to displayAD.htm under the parameter
        /// name message, with ext in the same URL.
        /// </summary>
        public static string SearchAD(string ext)
        {
            //form for the user to fill out to submit a search
            string result = "";

            try
            {
                // The address is MPF.SocketHttpAddress plus the path text shown, then XML-escaped.
                result = "<CiscoIPPhoneInput><Title>Search AD</Title><Prompt>Enter Search String</Prompt><URL>" + XMLURL(MPF.SocketHttpAddress + "/displayAD.htm?p=1&ext=" + ext + "&b1") + "</URL><InputItem><DisplayName>Search</DisplayName><QueryStringParam>message</QueryStringParam><DefaultValue></DefaultValue><InputFlags>A</InputFlags></InputItem></CiscoIPPhoneInput>";
            }
            catch
            {

            }
            return result;
        }//end SearchAD

        /// <summary>
        /// Searches AD_table names for msg and lists one directory entry per non-empty number kind,
        /// labelled with a suffix, e.g. a person with an extension and a mobile gives "Name (EXT)"
        /// and "Name (MOBILE)".
        /// </summary>
        public static string DisplayAD(string ext, string msg)
        {
            //create the AD search results XML
            string retVal = "";
            string responses = "";

            System.Data.SqlClient.SqlConnection dsArrCons = new System.Data.SqlClient.SqlConnection("DATABASE=RALTAVIO;MAX POOL SIZE=100000;SERVER=" + MPF.PServerIP + ";user id=" + MPF.PServerUser + ";password=" + MPF.PServerPassword);
            try
            {
                dsArrCons.Open();
                System.Data.SqlClient.SqlCommand cmd = new System.Data.SqlClient.SqlCommand();
                cmd.Connection = dsArrCons;

                // UNION drops exact duplicate name and number pairs; a NULL number fails the LEN
                // test because LEN(NULL) is NULL, and with no order by the entries come in the
                // order the server returns them.
                cmd.CommandText = "select  name + ' (EXT)' as name, ext as ext from AD_table where name like '%' + @msg + '%' and LEN(ext) >0 union " +
                                  "select name + ' (TEL)' as name, telephone as ext from AD_table where name like '%' + @msg + '%' and LEN(telephone) >0 union " +
                                  "select name + ' (MOBILE)' as name, mobile as ext from AD_table where name like '%' + @msg + '%' and LEN(mobile) >0 union " +
                                  "select name + ' (HOME)' as name, home as ext from AD_table where name like '%' + @msg + '%' and LEN(home)>0 union " +
                                  "select name + ' (PAGER)' as name, pager as ext from AD_table where name like '%' + @msg + '%' and LEN(pager)>0";
                AddParameter(cmd, "@msg", msg);

                System.Data.SqlClient.SqlDataReader datRead;
                datRead = null;
                datRead = cmd.ExecuteReader();

                while (datRead.Read() == true)
                {
                    responses = responses + "<DirectoryEntry><Name>" + XMLText(datRead.GetString(0).ToString()) + "</Name><Telephone>" + XMLText(datRead.GetString(1).ToString()) + "</Telephone></DirectoryEntry>";
                }

                // An empty search result still yields a directory object with no entries; only an
                // error returns "".
                retVal = "<CiscoIPPhoneDirectory><Title>AD Search Results</Title><Prompt>From Active Directory</Prompt>" + responses + "</CiscoIPPhoneDirectory>";
                dsArrCons.Close();
                dsArrCons.Dispose();
            }
            catch (Exception myEx)
            {
                System.Diagnostics.StackTrace myt = new System.Diagnostics.StackTrace(myEx, true);
                MPF.report_error("SC.DisplayAD: An Error was trapped in BOC Tapi Service.\r\n" + myt.GetFrame(0).GetMethod().Name + "\r\n" + myEx.Message.ToString() + "Line: " + myt.GetFrame(0).GetFileLineNumber() + "Column: " + myt.GetFrame(0).GetFileColumnNumber());

            }
            finally
            {
                if (dsArrCons != null)
                {
                    dsArrCons.Dispose();
                }
            }
            return retVal;
        }//end DisplayAD

        /// <summary>
        /// Address book counterpart of SearchAD, submitting to displayAB.htm with the same
        /// parameter name message.
        /// </summary>
        public static string SearchAB(string ext)
        {
            //form for the user to fill out to submit a search
            string result = "";

            try
            {
                result = "<CiscoIPPhoneInput><Title>Search My AB</Title><Prompt>Enter Search String</Prompt><URL>" + XMLURL(MPF.SocketHttpAddress + "/displayAB.htm?p=1&ext=" + ext + "&b1") + "</URL><InputItem><DisplayName>Search</DisplayName><QueryStringParam>message</QueryStringParam><DefaultValue></DefaultValue><InputFlags>A</InputFlags></InputItem></CiscoIPPhoneInput>";
            }
            catch
            {

            }
            return result;
        }//end SearchAB

        /// <summary>
        /// Searches the extension's own address book by name and lists entries labelled "(category)
        /// name" with their number.
        /// </summary>
        public static string DisplayAB(string ext, string msg)
        {
            //create the address book search results XML
            string retVal = "";
            string responses = "";

            System.Data.SqlClient.SqlConnection dsArrCons = new System.Data.SqlClient.SqlConnection("DATABASE=RALTAVIO;MAX POOL SIZE=100000;SERVER=" + MPF.PServerIP + ";user id=" + MPF.PServerUser + ";password=" + MPF.PServerPassword);
            try
            {
                dsArrCons.Open();
                System.Data.SqlClient.SqlCommand cmd = new System.Data.SqlClient.SqlCommand();
                cmd.Connection = dsArrCons;

                // Entries with an empty number are left out; if category or name is NULL the
                // concatenated label is NULL under SQL Server's default rules, and GetString then
                // throws, ending the list with an error report.
                cmd.CommandText = "select '(' + category +') ' + name, number from speeddial_table where exten=@ext and name like '%' + @msg + '%' and LEN(number) >0";
                AddParameter(cmd, "@ext", ext);
                AddParameter(cmd, "@msg", msg);

                System.Data.SqlClient.SqlDataReader datRead;
                datRead = null;
                datRead = cmd.ExecuteReader();

                while (datRead.Read() == true)
                {
                    responses = responses + "<DirectoryEntry><Name>" + XMLText(datRead.GetString(0).ToString()) + "</Name><Telephone>" + XMLText(datRead.GetString(1).ToString()) + "</Telephone></DirectoryEntry>";
                }

                retVal = "<CiscoIPPhoneDirectory><Title>My AB Search Results</Title><Prompt>From My AB</Prompt>" + responses + "</CiscoIPPhoneDirectory>";
                dsArrCons.Close();
                dsArrCons.Dispose();
            }
            catch (Exception myEx)
            {
                System.Diagnostics.StackTrace myt = new System.Diagnostics.StackTrace(myEx, true);
                MPF.report_error("SC.DisplayAD: An Error was trapped in BOC Tapi Service.\r\n" + myt.GetFrame(0).GetMethod().Name + "\r\n" + myEx.Message.ToString() + "Line: " + myt.GetFrame(0).GetFileLineNumber() + "Column: " + myt.GetFrame(0).GetFileColumnNumber());

            }
            finally
            {
                if (dsArrCons != null)
                {
                    dsArrCons.Dispose();
                }
            }
            return retVal;
        }//end DisplayAB

        /// <summary>
        /// Passes the setting name through to MPF.getSetting and returns its result unchanged.
        /// </summary>
        public static string GetSetting(string setting)
        {
            return MPF.getSetting(setting);
        }//end GetSetting
    }//end SC Class
}//end Namespace
