/*
 * Builds a JSON list of the active TAPI calls on every line, choosing the number and name to show
 * for each call through getTAPICIDNumber and getTAPICIDName. The other members work against the
 * RALTAVIO SQL Server database named by MPF.PServerIP: loading the last day of phone message
 * history into SC.allPM, moving phone book rows into globalab_table with geocoded address parts,
 * copying a fixed set of tables to an HA server through a linked server, and writing hunt list and
 * hunt pilot counters into huntstatus_table. The file also downloads phone configuration files
 * over TFTP and sends ASCII text over TCP, collecting the reply until the peer closes. Most steps
 * catch and ignore or report their own exceptions, so one failing call, row, table or phone does
 * not stop the rest.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.ServiceProcess;
using System.Data.SqlClient;
using JulMar.Atapi;
using DR;
using Newtonsoft.Json;

namespace DorlaLio
{
    public partial class RALTAVIOTapiService : ServiceBase
    {
        /// <summary>
        /// Works in two passes: the first gathers candidate calls from all lines into acalls, and
        /// the second turns each one into a Jcalls record. ext replaces the extension of shared
        /// lines and is the caller's own number when getTAPICIDNumber picks which party to show.
        /// </summary>
        string getallcallstapijson(string ext, string sep)
        {
            // Collects the output records; if no call qualifies, the empty list serializes as
            // "[]".
            List<Jcalls> allcalls = new List<Jcalls>(); ;
            bool isCTI = false;
            bool isShared = false;
            // Holds calls that passed the state and feature filter and are waiting to be described
            // in the second pass.
            List<TapiCall> acalls = new List<TapiCall>();
            string id, callerid, calleridname, account, state, context, extension, priority, ssec, uniqueid;
            int chan;

            // If enumerating tapiManager.Lines throws, the calls already gathered in acalls are
            // still reported.
            try
            {
                foreach (TapiLine ln in tapiManager.Lines)
                {
                    try
                    {
                        // Lines that report no calls are skipped without calling GetCalls.
                        if (ln.TotalCallCount > 0)
                        {
                            foreach (TapiCall tc in ln.GetCalls())
                            {
                                // Idle calls are never collected, whatever their features.
                                if (tc.CallState != CallState.Idle)
                                {
                                    try
                                    {
                                        // A Connected call is kept only when it supports both
                                        // redirect and drop; if reading its Features throws, that
                                        // call is skipped.
                                        if (tc.CallState == CallState.Connected)
                                        {
                                            try
                                            {
                                                if (tc.Features.CanRedirect == true && tc.Features.CanDrop == true)
                                                {
                                                    acalls.Add(tc);
                                                }
                                            }
                                            catch { };
                                        }
                                        else if (tc.CallState == CallState.Dialtone || tc.CallState == CallState.Accepted || tc.CallState == CallState.Conferenced ||
                                          tc.CallState == CallState.OnHold || tc.CallState == CallState.OnHoldPendingTransfer || tc.CallState == CallState.OnHoldPendingConference ||
                                          tc.CallState == CallState.Ringback)
                                        {
                                            // Calls in these seven states are kept without any
                                            // feature check; calls in other states are left out.
                                            acalls.Add(tc);
                                        }
                                    }
                                    catch { };
                                }
                            }
                        }
                    }
                    catch { };
                }
            }
            catch { };

            // Initial values; each field is set again at the top of every loop pass.
            id = "";
            callerid = "";
            calleridname = "";
            account = "";
            state = "";
            context = "";
            extension = "";
            priority = "";
            ssec = "0";
            uniqueid = "";

            foreach (TapiCall mc in acalls)
            {
                // Resets every field per call so values from the previous call cannot carry over;
                // callerid and calleridname default to "Unknown", context to "Outbound" and ssec
                // to "0".
                isCTI = false;
                isShared = false;
                id = "";
                callerid = "Unknown";
                calleridname = "Unknown";
                account = "";
                state = "";
                context = "Outbound";
                extension = "";
                priority = "";
                ssec = "0";
                uniqueid = "";
                try
                {
                    // The TAPI call id is the channel id, and getchansecs is asked for that
                    // channel's seconds as a string.
                    chan = mc.Id;
                    id = chan.ToString();
                    ssec = getchansecs(id);
                    // uniqueid carries the line name and extension the call's address, which
                    // shared-line and hunt-line handling below may replace.
                    uniqueid = mc.Line.Name.ToString();
                    extension = mc.Address.Address.ToString();
                    try
                    {
                        // isCTI depends on the called id being a hunt line and isShared on the
                        // address; if either lookup throws, both keep the false set above.
                        isCTI = MPF.IsHuntLine(mc.CalledId);
                        isShared = MPF.IsSharedLine(extension);
                    }
                    catch { };
                    // A shared line reports the caller-supplied ext for now; the shared-line block
                    // after the switch sets extension again from the line name.
                    if (isShared)
                    {
                        extension = ext;
                    };
                }
                catch { };
                // Sets state, context, account and the caller number and name per call state;
                // states not listed keep the defaults from the reset.
                switch (mc.CallState)
                {
                    // A connected call is "Talking" in the "Outbound" context with an empty
                    // account.
                    case CallState.Connected:
                        try
                        {
                            state = "Talking";
                            context = "Outbound";
                            try
                            {
                                // When the redirecting name contains "Park", the redirection id
                                // stands in for the called id; a null RedirectingName throws
                                // inside this try and callerid becomes "Unknown".
                                if (mc.RedirectingName.Contains("Park"))
                                {
                                    callerid = getTAPICIDNumber(mc.CallerId.ToString(), mc.RedirectionId.ToString(), ext);
                                }
                                else
                                {
                                    callerid = getTAPICIDNumber(mc.CallerId.ToString(), mc.CalledId.ToString(), ext);
                                }
                            }
                            catch { callerid = "Unknown"; }
                            try
                            {
                                if (mc.RedirectingName.Contains("Park"))
                                {
                                    // For a parked call the redirection name and id replace the
                                    // called name and id when choosing the display name.
                                    calleridname = getTAPICIDName(mc.CallerName.ToString(), mc.RedirectionName.ToString(), mc.RedirectionId.ToString(), mc.CallerId.ToString());
                                }
                                else
                                {
                                    calleridname = getTAPICIDName(mc.CallerName.ToString(), mc.CalledName.ToString(), mc.CalledId.ToString(), mc.CallerId.ToString());
                                }
                            }
                            catch { calleridname = "Unknown"; }
                        }
                        catch { };
                        break;
                    case CallState.OnHold:
                        try
                        {
                            // A held call keeps state "Talking" and is marked by account "Hold";
                            // context stays "Outbound" from the reset.
                            account = "Hold";
                            state = "Talking";
                            try
                            {
                                if (mc.RedirectingName.Contains("Park"))
                                {
                                    callerid = getTAPICIDNumber(mc.CallerId.ToString(), mc.RedirectionId.ToString(), ext);
                                }
                                else
                                {
                                    callerid = getTAPICIDNumber(mc.CallerId.ToString(), mc.CalledId.ToString(), ext);
                                }
                            }
                            catch { callerid = "Unknown"; }
                            try
                            {
                                if (mc.RedirectingName.Contains("Park"))
                                {
                                    calleridname = getTAPICIDName(mc.CallerName.ToString(), mc.RedirectionName.ToString(), mc.RedirectionId.ToString(), mc.CallerId.ToString());
                                }
                                else
                                {
                                    calleridname = getTAPICIDName(mc.CallerName.ToString(), mc.CalledName.ToString(), mc.CalledId.ToString(), mc.CallerId.ToString());
                                }
                            }
                            catch { calleridname = "Unknown"; }
                        }
                        catch { };
                        break;
                    //Conf STATES
                    case CallState.OnHoldPendingConference:
                        // Pending conference is handled like hold, but without the "Park" check,
                        // so the called id and name are always used.
                        try
                        {
                            account = "Hold";
                            state = "Talking";
                            try { callerid = getTAPICIDNumber(mc.CallerId.ToString(), mc.CalledId.ToString(), ext); }
                            catch { callerid = "Unknown"; }
                            try { calleridname = getTAPICIDName(mc.CallerName.ToString(), mc.CalledName.ToString(), mc.CalledId.ToString(), mc.CallerId.ToString()); }
                            catch { calleridname = "Unknown"; }
                        }
                        catch { };
                        break;
                    case CallState.OnHoldPendingTransfer:
                        // Pending transfer is handled the same way as pending conference.
                        try
                        {
                            account = "Hold";
                            state = "Talking";
                            try { callerid = getTAPICIDNumber(mc.CallerId.ToString(), mc.CalledId.ToString(), ext); }
                            catch { callerid = "Unknown"; }
                            try { calleridname = getTAPICIDName(mc.CallerName.ToString(), mc.CalledName.ToString(), mc.CalledId.ToString(), mc.CallerId.ToString()); }
                            catch { calleridname = "Unknown"; }
                        }
                        catch { };
                        break;

                    //Incoming
                    case CallState.Accepted:
                        try
                        {
                            // An Accepted call is an inbound call still ringing at this device.
                            context = "Inbound";
                            state = "Ringing";
                            try
                            {
                                // When the called id equals the redirecting id, the number gets a
                                // "Ringback:" prefix; for example caller id "2001" gives
                                // "Ringback:2001", and an empty caller id gives
                                // "Ringback:Unknown".
                                if (mc.CalledId == mc.RedirectingId)
                                {
                                    if (!String.IsNullOrEmpty(mc.CallerId)) { callerid = mc.CallerId.ToString(); };
                                    callerid = "Ringback:" + callerid;
                                }
                                else { if (!String.IsNullOrEmpty(mc.CallerId)) { callerid = mc.CallerId.ToString(); }; };
                            }
                            catch { callerid = "Unknown"; }
                            // The caller name is used as given, without the device lookup that
                            // getTAPICIDName does.
                            try { if (!String.IsNullOrEmpty(mc.CallerName)) { calleridname = mc.CallerName.ToString(); }; }
                            catch { calleridname = "Unknown"; }
                        }
                        catch { };
                        break;

                    //EXTERNAL
                    case CallState.Ringback:
                        try
                        {
                            // During ringback the far party is the called one, so the called id
                            // and name become the displayed number and name.
                            context = "Outbound";
                            state = "Ringing";
                            try { if (!String.IsNullOrEmpty(mc.CalledId)) { callerid = mc.CalledId.ToString(); }; }
                            catch { callerid = "Unknown"; }
                            try { if (!String.IsNullOrEmpty(mc.CalledName)) { calleridname = mc.CalledName.ToString(); }; }
                            catch { calleridname = "Unknown"; }
                        }
                        catch { };
                        break;
                    //EXTERNAL
                    case CallState.Dialtone:
                        try
                        {
                            // Dialtone sets the same fields as ringback, but the Dialtone block
                            // after the switch sets the name and number again, and the record
                            // filter below leaves Dialtone calls out.
                            context = "Outbound";
                            state = "Ringing";
                            try { if (!String.IsNullOrEmpty(mc.CalledId)) { callerid = mc.CalledId.ToString(); }; }
                            catch { callerid = "Unknown"; }
                            try { if (!String.IsNullOrEmpty(mc.CalledName)) { calleridname = mc.CalledName.ToString(); }; }
                            catch { calleridname = "Dialtone - Unknown"; }
                        }
                        catch { };
                        break;
                    //Conference
                    case CallState.Conferenced:
                        try
                        {
                            // A conference clears account and prefixes the chosen name with
                            // "{Conf} - ", also on failure, where the name becomes "{Conf} -
                            // Unknown".
                            account = "";
                            state = "Talking";
                            try { callerid = getTAPICIDNumber(mc.CallerId.ToString(), mc.CalledId.ToString(), ext); }
                            catch { callerid = "Unknown"; }
                            try
                            {
                                calleridname = getTAPICIDName(mc.CallerName.ToString(), mc.CalledName.ToString(), mc.CalledId.ToString(), mc.CallerId.ToString());
                                calleridname = "{Conf} - " + calleridname;
                            }
                            catch { calleridname = "{Conf} - Unknown"; }
                        }
                        catch { };
                        break;
                }
                try
                {
                    // Shared lines get their own address in parentheses before the name, for
                    // example "(2001) - Front Desk", and the extension becomes the primary line
                    // for the text between the first "[" and "]" of the line name; any exception
                    // here is swallowed and keeps the values set so far.
                    if (isShared)
                    {
                        calleridname = "(" + mc.Address.Address.ToString() + ") - " + calleridname;
                        extension = MPF.getPrimaryLineForSep(MPF.GetStringInBetween("[", "]", mc.Line.Name.ToString(), false, false)[0]);
                    };

                    // Runs after the shared-line block, so when both flags are set the hunt prefix
                    // ends up outermost, as in "(5000) - (2001) - Front Desk", and this extension
                    // lookup is the one kept.
                    if (isCTI)
                    {
                        calleridname = "(" + mc.CalledId.ToString() + ") - " + calleridname;
                        extension = MPF.getPrimaryLineForSep(MPF.GetStringInBetween("[", "]", mc.Line.Name.ToString(), false, false)[0]);
                    };
                    try
                    {
                        // Dialtone calls are given a fixed name and the caller id as the number,
                        // replacing what the switch set.
                        if (mc.CallState == CallState.Dialtone)
                        {
                            calleridname = "Phone Off Hook - Dialtone";
                            callerid = mc.CallerId.ToString();
                        };
                    }
                    catch { };
                }
                catch { };
                // The outer test admits eight states, but the inner test leaves out Dialtone, so
                // only Accepted, Connected, Ringback, OnHold, Conferenced and the two pending
                // states produce a record; a phone off hook on dial tone is not listed.
                if (mc.CallState == CallState.Dialtone || mc.CallState == CallState.Accepted || mc.CallState == CallState.Connected ||
                    mc.CallState == CallState.Ringback || mc.CallState == CallState.OnHold || mc.CallState == CallState.Conferenced ||
                    mc.CallState == CallState.OnHoldPendingTransfer || mc.CallState == CallState.OnHoldPendingConference)
                {
                    if (mc.CallState == CallState.Accepted || mc.CallState == CallState.Connected ||
                        mc.CallState == CallState.Ringback || mc.CallState == CallState.OnHold || mc.CallState == CallState.Conferenced ||
                        mc.CallState == CallState.OnHoldPendingTransfer || mc.CallState == CallState.OnHoldPendingConference)
                    {
                        // priority is always the empty string here and source is set to "", while
                        // seconds carries the getchansecs text.
                        Jcalls jc = new Jcalls();
                        jc.account = account;
                        jc.callerid = callerid;
                        jc.calleridname = calleridname;
                        jc.channel = id;
                        jc.context = context;
                        jc.extension = extension;
                        jc.priority = priority;
                        jc.seconds = ssec;
                        jc.state = state;
                        jc.uniqueid = uniqueid;
                        jc.source = "";
                        allcalls.Add(jc);
                    }
                };
            };
            // The result is a JSON array with one object per qualifying call, in the order the
            // lines and their calls were enumerated.
            return JsonConvert.SerializeObject(allcalls);
        }

        /// <summary>
        /// Picks the number to show, testing in a fixed order where the first match wins. With
        /// caller "2001", called "2002" and both known devices, ext "2002" gives "2001", ext "2001"
        /// gives "2002", and any other ext gives "2002 - 2001".
        /// </summary>
        private string getTAPICIDNumber(string callerid, string calledid, string ext)
        {
            // Both ids empty means nothing can be shown.
            if (String.IsNullOrEmpty(calledid) && String.IsNullOrEmpty(callerid)) { return "Unknown"; };

            // A call to a hunt line always shows the caller, or "Unknown" when the caller id is
            // empty, before any device check.
            if (MPF.IsHuntLine(calledid))
            {
                if (String.IsNullOrEmpty(callerid)) { return "Unknown"; } else { return callerid; };
            };
            // When only one id is present, that one is returned.
            if (String.IsNullOrEmpty(calledid) && (!String.IsNullOrEmpty(callerid))) { return callerid; };
            if ((!String.IsNullOrEmpty(calledid)) && (String.IsNullOrEmpty(callerid))) { return calledid; };
            // When exactly one side is a known device, the other side is returned, so the party
            // that is not a known device is the one shown.
            if (MPF.DeviceExists(calledid) && (!MPF.DeviceExists(callerid))) { return callerid; };
            if (!MPF.DeviceExists(calledid) && (MPF.DeviceExists(callerid))) { return calledid; };

            if (MPF.DeviceExists(calledid) && MPF.DeviceExists(callerid))
            {
                if (calledid == ext) { return callerid; };
                if (callerid == ext) { return calledid; };
                return calledid + " - " + callerid;
            };
            // Reached when neither id is a known device.
            return "Unknown";
        }

        /// <summary>
        /// Fills empty names from the device directory and then picks the name to show, like
        /// getTAPICIDNumber but comparing device existence only. When both or neither ids are known
        /// devices the result joins both names, for example "Front Desk -&gt; Lobby".
        /// </summary>
        private string getTAPICIDName(string calleridname, string calledidname, string calledid, string callerid)
        {
            try
            {
                // An empty caller name becomes "Unknown" first, so it stays "Unknown" if the
                // device lookup throws or finds no device.
                if (String.IsNullOrEmpty(calleridname)) { calleridname = "Unknown"; if (MPF.DeviceExists(callerid)) { calleridname = MPF.DeviceName(callerid); }; };
            }
            catch { };
            try
            {
                // The called name is filled the same way from the called id.
                if (String.IsNullOrEmpty(calledidname)) { calledidname = "Unknown"; if (MPF.DeviceExists(calledid)) { calledidname = MPF.DeviceName(calledid); }; };
            }
            catch { };

            // These device checks sit outside any try, so an exception here reaches the caller,
            // whose catch sets the name to "Unknown".
            if (MPF.DeviceExists(calledid) && (!MPF.DeviceExists(callerid))) { return calleridname.ToString(); };
            if (!MPF.DeviceExists(calledid) && (MPF.DeviceExists(callerid))) { return calledidname.ToString(); };

            return calleridname + " -> " + calledidname;
        }

        /// <summary>
        /// Reads phone message history rows whose messagetime falls in the last day, oldest first,
        /// and appends one SC.SocketMessages per row to SC.allPM. Values are taken by column
        /// position, so the local variable names follow the constructor arguments rather than the
        /// selected column names: column 1, toext, fills fromUser.
        /// </summary>
        private void loadTodaysPMHist()
        {
            // The connection string is assembled from the server address, user and password held
            // in MPF.
            SqlConnection myConnection = new SqlConnection("DATABASE=RALTAVIO;MAX POOL SIZE=100000;SERVER=" + MPF.PServerIP + ";user id=" + MPF.PServerUser + ";password=" + MPF.PServerPassword);
            string fromUser, fromName, fromExt, fromPos, fromIP, title, message, promptDir, promptNum, toDir, toNum, timeMSG, guidMSG, soundFile;
            fromUser = ""; fromName = ""; fromExt = ""; fromPos = ""; fromIP = ""; title = ""; message = ""; promptDir = "";
            promptNum = ""; toDir = ""; toNum = ""; timeMSG = ""; guidMSG = ""; soundFile = "";

            // A failure to open or run the query ends the method silently, leaving SC.allPM with
            // whatever was added so far.
            try
            {
                myConnection.Open();
                SqlCommand myCommand = new SqlCommand();
                myCommand.Connection = myConnection;
                myCommand.CommandText = "select rowguid,toext,toname,fromext,fromname,phoneip,title,message,prompt,directoryname," +
                  "directorynumber,soundfile,messagetype,messagetime from phonemessageshistory_table where messagetime > getdate()-1 order by messagetime";

                SqlDataReader myReader = null;
                myReader = myCommand.ExecuteReader();
                while (myReader.Read())// this is reading rows of data 
                {
                    // A row whose rowguid or messagetime is NULL makes GetGuid or GetDateTime
                    // throw, and only that row is skipped.
                    try
                    {
                        guidMSG = myReader.GetGuid(0).ToString();
                        fromUser = myReader[1].ToString();
                        fromName = myReader[2].ToString();
                        fromExt = myReader[3].ToString();
                        fromPos = myReader[4].ToString();
                        fromIP = myReader[5].ToString();
                        title = myReader[6].ToString();
                        message = myReader[7].ToString();
                        promptDir = myReader[8].ToString();
                        promptNum = myReader[9].ToString();
                        toDir = myReader[10].ToString();
                        toNum = myReader[11].ToString();
                        soundFile = myReader[12].ToString();
                        // The message time is passed on as text in the current culture's date
                        // format.
                        timeMSG = myReader.GetDateTime(13).ToString();
                        try
                        {
                            SC.allPM.Add(new SC.SocketMessages(guidMSG, fromUser, fromName, fromExt, fromPos, fromIP, title, message,
                                promptDir, promptNum, toDir, toNum, soundFile, timeMSG));
                        }
                        catch { };
                    }
                    catch { };
                }
            }
            catch { };
        }

        /// <summary>
        /// Doubles every single quote so the value can sit inside a quoted T-SQL string literal,
        /// and turns null into ""; for example "O'Neil" becomes "O''Neil".
        /// </summary>
        private static string sqlSafe(string value)
        {
            return value == null ? "" : value.Replace("'", "''");
        }

        /// <summary>
        /// Moves every globalphonebook_table row into globalab_table: each row's address is
        /// geocoded into parts, an insert is run, and the row's guid is recorded. Only after the
        /// read loop and connection close are the recorded rows deleted, so a row whose insert
        /// threw stays in the source table.
        /// </summary>
        private void migrateToGAB()
        {
            SqlConnection myConnection = new SqlConnection("DATABASE=RALTAVIO;MAX POOL SIZE=100000;SERVER=" + MPF.PServerIP + ";user id=" + MPF.PServerUser + ";password=" + MPF.PServerPassword);
            // Guids of rows already inserted, deleted from the source after reading ends.
            List<string> removeList = new List<string>();
            string SQLinsert = "";
            string addressToConvert = "";
            try
            {
                myConnection.Open();
                SqlCommand myCommand = new SqlCommand();
                myCommand.Connection = myConnection;
                myCommand.CommandText = "select rowguid, phone, name, phonetype, category, company, address, email from globalphonebook_table";

                SqlDataReader myReader = null;
                myReader = myCommand.ExecuteReader();
                while (myReader.Read())// this is reading rows of data 
                {
                    try
                    {
                        addressToConvert = "";
                        // A NULL address makes GetString throw, and that row is skipped without
                        // being inserted or deleted.
                        addressToConvert = myReader.GetString(6).ToString();
                        // Collapses double spaces once, then turns commas and spaces into '+'; for
                        // example "12  Main St, Springfield" becomes "12+Main+St++Springfield".
                        addressToConvert = addressToConvert.Replace("  ", " ");
                        addressToConvert = addressToConvert.Replace(',', '+');
                        addressToConvert = addressToConvert.Replace(' ', '+');
                        // The fetched page content is handed to MPF.getAddressParts, whose Addr,
                        // City, State, Zip and Country fill addr1, city, state, zip and country.
                        MPF.GEOAddress cleanAddr = MPF.getAddressParts(Dlib.GetPageContent("http://maps.google.com/maps/geo?q=" + addressToConvert));
                        // Maps phone, name, category, company and email by column position to
                        // primaryphone, name, category, company and email; every other text column
                        // is empty and updated is 1. Each value goes through sqlSafe because the
                        // statement is built as a string.
                        SQLinsert = "insert into globalab_table(primaryphone,name,category,company,email,email2,addr1,addr2,city,state,zip,country," +
                        "firstname,lastname,title,department,ipphone,mobile,home,pager,fax,manager,office,location,notes,custom1,custom2,custom3," +
                        "custom4,custom5,custom6,custom7,custom8,custom9,custom10,updated) values ('" + sqlSafe(myReader.GetString(1).ToString()) + "','" +
                        sqlSafe(myReader.GetString(2).ToString()) + "','" + sqlSafe(myReader.GetString(4).ToString()) + "','" + sqlSafe(myReader.GetString(5).ToString()) + "','" +
                        sqlSafe(myReader.GetString(7).ToString()) + "','','" + sqlSafe(cleanAddr.Addr) + "','','" + sqlSafe(cleanAddr.City) + "','" + sqlSafe(cleanAddr.State) + "','" +
                        sqlSafe(cleanAddr.Zip) + "','" + sqlSafe(cleanAddr.Country) + "','','','','','','','','','','','','','','','','','','','','','','','',1)";
                        MPF.RunSQLScript(MPF.PServerIP, MPF.PServerUser, MPF.PServerPassword, "RALTAVIO", SQLinsert);
                        // The guid is recorded only after RunSQLScript returns without throwing.
                        removeList.Add(myReader.GetGuid(0).ToString());
                    }
                    catch { };
                }
            }
            catch (Exception ex)
            {
                // The report names the method, message, line and column of the first stack frame
                // of the exception.
                StackTrace st = new StackTrace(ex, true);
                MPF.report_error("migrateToGAB: An Error was trapped in RALTAVIO Tapi Service.\r\n" + st.GetFrame(0).GetMethod().Name + "\r\n" + ex.Message.ToString() +
                  "Line: " + st.GetFrame(0).GetFileLineNumber() + "Column: " + st.GetFrame(0).GetFileColumnNumber());
            }
            finally
            {
                // Closes the connection whether or not reading failed, before the deletes run.
                myConnection.Close();
                myConnection.Dispose();
            }

            // If one delete throws, the remaining guids are not processed.
            try { foreach (string g in removeList) { MPF.RunSQLScript(MPF.PServerIP, MPF.PServerUser, MPF.PServerPassword, "RALTAVIO", "delete from globalphonebook_table where rowguid='" + g + "'"); }; }
            catch { };
        }

        /// <summary>
        /// Replaces the contents of a fixed list of tables on the HA server with the primary
        /// server's data, provided the HA address passes isHAIPValid and isBOCDBThereHA succeeds.
        /// Each table copy catches its own failures, so the rest still run, and the finished
        /// message is logged on both failure branches too.
        /// </summary>
        private void backuptoHA()
        {
            try
            {
                MPF.report_info("Begining Data Sync with HA Server...");
                // If GetValue yields null, ToString throws and the outer catch reports the error.
                string haIP = MyRegKey.GetValue("BackupServerIP").ToString();
                if (isHAIPValid(haIP))
                {
                    if (isBOCDBThereHA())
                    {
                        // Registers the HA address as a linked server on the primary so the
                        // four-part names built in HATableCopy can be resolved there.
                        MPF.RunSQLScript(MPF.PServerIP, MPF.PServerUser, MPF.PServerPassword, "RALTAVIO", "Execute sp_addlinkedserver '" + haIP + "'");
                        //Copy over the all the following tables:
                        HATableCopy("chat_table", "Chat Data", haIP, "toext,fromext,msg,msgtime,msgread");
                        // Each call gives the table, a label for the log and the column list used
                        // on both sides of the copy.
                        HATableCopy("customphonebook_table", "User Extension Groups Data", haIP, "localuser,ext,location,locationtype");
                        HATableCopy("excluded_table", "Excluded Extensions Data", haIP, "ext,exttoexclude");
                        HATableCopy("excludedeg_table", "Excluded EG Data", haIP, "ext,location");
                        HATableCopy("excludedlco_table", "Excluded Location Object Data", haIP, "ext,exttoexclude");
                        // The column list matches the insert in migrateToGAB.
                        HATableCopy("globalab_table", "Global Address Book Data", haIP, "primaryphone,name,category,company,email,email2,addr1,addr2,city,state,zip,country," +
                            "firstname,lastname,title,department,ipphone,mobile,home,pager,fax,manager,office,location,notes,custom1,custom2,custom3,custom4,custom5,custom6,custom7,custom8,custom9,custom10,updated");
                        HATableCopy("globalabpermissions_table", "GAB Permission Data", haIP, "ext");
                        HATableCopy("manualdevices_table", "Manual Devices Data", haIP, "number,name");
                        HATableCopy("notes_table", "Extension Notes Data", haIP, "ext,notes");
                        HATableCopy("paginggroups_table", "Paging Groups Data", haIP, "type,ext,name");
                        HATableCopy("security_table", "Security Data", haIP, "ext,password,slevel,notes,groupname");
                        HATableCopy("securitygroups_table", "Security Groups Data", haIP, "groupname,CID,FWD,TRANSFER");
                        HATableCopy("redirectusers_table", "Redirection Privileges Data", haIP, "ext");
                        HATableCopy("speeddial_table", "My Address Book Data", haIP, "exten,number,category,notes,name,email");
                        HATableCopy("tapilocations_table", "System Extension Group Data", haIP, "location,startnum,endnum");
                        HATableCopy("customobjects_table", "Location Objects Data", haIP, "number,name,devicetype");
                        HATableCopy("pagingvlan_table", "Paging VLAN Objects Data", haIP, "name,vlan");

                    }
                    else
                    {
                        MPF.report_error("No RALTAVIO Database was found on the HA server, Data Sync Failed.");
                    }
                }
                else
                {
                    MPF.report_error("Your HA Server Address is invalid, Data Sync Failed.");
                };
                MPF.report_info("Data Sync with HA Server Has Finished");
            }
            catch (Exception ex)
            {
                StackTrace st = new StackTrace(ex, true);
                MPF.report_error("BackupToHA: An Error was trapped in RALTAVIO Tapi Service.\r\n" + st.GetFrame(0).GetMethod().Name + "\r\n" + ex.Message.ToString() +
                  "Line: " + st.GetFrame(0).GetFileLineNumber() + "Column: " + st.GetFrame(0).GetFileColumnNumber());
            }
        }

        private bool isHAIPValid(string ip)
        {
            bool result = true;
            try
            {
                if (String.IsNullOrEmpty(ip)) { result = false; }
                if (ip.Trim() == "0.0.0.0") { result = false; }
                if (ip.Trim() == "127.0.0.1") { result = false; }
                if (ip.Trim() == MPF.PServerIP) { result = false; }
            }
            catch { result = false; }
            return result;
        }

        /// <summary>
        /// Empties the table on the HA server, then runs on the primary an INSERT INTO
        /// [HAip].RALTAVIO.dbo.tablename (fields) SELECT fields FROM tablename through the linked
        /// server. Deleting first keeps the copy from adding duplicate rows; if the insert then
        /// fails, the HA table is left empty and the failure is swallowed.
        /// </summary>
        private void HATableCopy(string tablename, string tabledesc, string HAip, string HAfields)
        {
            try
            {
                //Build query string that will copy the data over
                string sqlcopy = "INSERT INTO [" + HAip + "].RALTAVIO.dbo." + tablename + " (" + HAfields + ") SELECT " + HAfields + " FROM " + tablename;
                //Start the query
                MPF.report_info("Attemping HA Copy Operation on " + tabledesc);
                //Drop the old table data off the HA machine
                MPF.RunSQLScriptHA(HAip, MPF.PServerUser, MPF.PServerPassword, "RALTAVIO", "delete from " + tablename);
                //Copy the SQL Table data from main server to HA server
                MPF.RunSQLScriptHA(MPF.PServerIP, MPF.PServerUser, MPF.PServerPassword, "RALTAVIO", sqlcopy);
            }
            catch { };
        }

        /// <summary>
        /// Gets performance counter strings through AXLLibrary.AXLClass, using credentials and the
        /// server from the registry with the password base64-decoded, and turns each into update
        /// statements for huntstatus_table. Hunt list counters match rows by name and hunt pilot
        /// counters by number. The object is the text inside the first parentheses and the value is
        /// the second comma-separated field; for example a "Cisco Hunt Lists" string with "(Sales)"
        /// and "CallsActive" whose second field is "3" gives set CallsActive='3' where
        /// name='Sales'.
        /// </summary>
        private void ProcessHuntPerf()
        {
            List<string> fullSQlist = new List<string>();
            try
            {
                List<string> huntperf = new AXLLibrary.AXLClass(MyRegKey.GetValue("CCMAdminUser").ToString(), MPF.base64Decode(MyRegKey.GetValue("CCMAdminPassword").ToString()),
                  MyRegKey.GetValue("CMServer").ToString(), MPF.CUCMVer, MPF.CUCMAXLAPI, false).GetPerfCounterData(MPF.PSession);
                string theObj = "";
                foreach (string hp in huntperf)
                {
                    // If this extraction or a Split index throws, the outer empty catch ends the
                    // method before any update runs.
                    theObj = sqlSafe(MPF.GetStringInBetween("(", ")", hp, false, false)[0]);
                    //String results
                    if (hp.Contains("Cisco Hunt Lists"))
                    {
                        if (hp.Contains("CallsAbandoned")) { fullSQlist.Add("update huntstatus_table set CallsAbandoned='" + sqlSafe(hp.Split(',')[1]) + "' where name='" + theObj + "'"); };
                        if (hp.Contains("CallsActive")) { fullSQlist.Add("update huntstatus_table set CallsActive='" + sqlSafe(hp.Split(',')[1]) + "' where name='" + theObj + "'"); };
                        if (hp.Contains("CallsBusyAttempts")) { fullSQlist.Add("update huntstatus_table set CallsBusyAttempts='" + sqlSafe(hp.Split(',')[1]) + "' where name='" + theObj + "'"); };
                        if (hp.Contains("CallsInProgress")) { fullSQlist.Add("update huntstatus_table set CallsInProgress='" + sqlSafe(hp.Split(',')[1]) + "' where name='" + theObj + "'"); };
                        if (hp.Contains("CallsRingNoAnswer")) { fullSQlist.Add("update huntstatus_table set CallsRingNoAnswer='" + sqlSafe(hp.Split(',')[1]) + "' where name='" + theObj + "'"); };
                        if (hp.Contains("HuntListInService")) { fullSQlist.Add("update huntstatus_table set HuntListInService='" + sqlSafe(hp.Split(',')[1]) + "' where name='" + theObj + "'"); };
                        if (hp.Contains("MembersAvailable")) { fullSQlist.Add("update huntstatus_table set MembersAvailable='" + sqlSafe(hp.Split(',')[1]) + "' where name='" + theObj + "'"); };
                    }
                    if (hp.Contains("Cisco Hunt Pilots"))
                    {
                        if (hp.Contains("CallsQueued")) { fullSQlist.Add("update huntstatus_table set CallsQueued='" + sqlSafe(hp.Split(',')[1]) + "' where number='" + theObj + "'"); };
                        if (hp.Contains("LineGroupMembersAvailable")) { fullSQlist.Add("update huntstatus_table set LineGroupMembersAvailable='" + sqlSafe(hp.Split(',')[1]) + "' where number='" + theObj + "'"); };
                        if (hp.Contains("LongestCallWaitingInQueue")) { fullSQlist.Add("update huntstatus_table set LongestCallWaitingInQueue='" + sqlSafe(hp.Split(',')[1]) + "' where number='" + theObj + "'"); };
                        if (hp.Contains("MaxQueueDepthExceeded")) { fullSQlist.Add("update huntstatus_table set MaxQueueDepthExceeded='" + sqlSafe(hp.Split(',')[1]) + "' where number='" + theObj + "'"); };
                        if (hp.Contains("MaxQueueWaitTimerExceeded")) { fullSQlist.Add("update huntstatus_table set MaxQueueWaitTimerExceeded='" + sqlSafe(hp.Split(',')[1]) + "' where number='" + theObj + "'"); };
                        if (hp.Contains("QueueCallsAbandoned")) { fullSQlist.Add("update huntstatus_table set QueueCallsAbandoned='" + sqlSafe(hp.Split(',')[1]) + "' where number='" + theObj + "'"); };
                        if (hp.Contains("QueueCallsRingNoAnswer")) { fullSQlist.Add("update huntstatus_table set QeueCallsRingNoAnswer='" + sqlSafe(hp.Split(',')[1]) + "' where number='" + theObj + "'"); };
                    };
                };
                // All updates share one connection and command, run one at a time in list order.
                var con = new SqlConnection("DATABASE=RALTAVIO;MAX POOL SIZE=100000;SERVER=" + MPF.PServerIP + ";user id=" + MPF.PServerUser + ";password=" + MPF.PServerPassword);
                try
                {
                    con.Open();
                    SqlCommand myCommand = new SqlCommand();
                    myCommand.Connection = con;
                    foreach (string sq in fullSQlist)
                    {
                        // A failing update is reported and the loop goes on with the next
                        // statement.
                        try { myCommand.CommandText = sq; myCommand.ExecuteNonQuery(); }
                        catch (Exception ex)
                        {
                            StackTrace st = new StackTrace(ex, true);
                            MPF.report_error("huntStatusUpdate: An Error was trapped in RALTAVIO Tapi Service.\r\n" + st.GetFrame(0).GetMethod().Name + "\r\n" + ex.Message.ToString() +
                              "Line: " + st.GetFrame(0).GetFileLineNumber() + "Column: " + st.GetFrame(0).GetFileColumnNumber());
                        }
                    }
                }
                catch (Exception ex)
                {
                    StackTrace st = new StackTrace(ex, true);
                    MPF.report_error("processHuntPerf: An Error was trapped in RALTAVIO Tapi Service.\r\n" + st.GetFrame(0).GetMethod().Name + "\r\n" + ex.Message.ToString() +
                      "Line: " + st.GetFrame(0).GetFileLineNumber() + "Column: " + st.GetFrame(0).GetFileColumnNumber());
                }
                finally { con.Close(); con.Dispose(); }
            }
            catch
            {
            }
        }

        /// <summary>
        /// For each TAPI phone, fetches the file named by the text between the first "[" and "]" of
        /// its name plus ".cnf.xml" from the CMServer over TFTP into c:\temp, then deletes the
        /// local copy when it declares the SCCP device protocol, so only other configurations
        /// remain on disk. A failure for one phone is reported and the loop moves on.
        /// </summary>
        private void getPhoneTFTPConfigs()
        {
            try
            {
                string CUCM = MyRegKey.GetValue("CMServer").ToString().Trim();
                string rFile = "";
                string lFile = "";
                Comzept.Genesis.NetworkTools.TFTPClient xy = new Comzept.Genesis.NetworkTools.TFTPClient(CUCM);
                foreach (TapiPhone ph in tapiManager.Phones)
                {
                    try
                    {
                        rFile = MPF.GetStringInBetween("[", "]", ph.Name, false, false)[0] + ".cnf.xml";
                        // The local path reuses the remote file name, so a later download for the
                        // same device overwrites the earlier one.
                        lFile = @"c:\temp\" + rFile;
                        xy.Get(rFile, lFile);
                        try
                        {
                            if (MPF.GetFileContents(lFile).Contains("<deviceProtocol>SCCP</deviceProtocol>"))
                            {
                                File.Delete(lFile);
                            }
                        }
                        catch { };
                    }
                    catch (Exception ex) { MPF.report_error(ex.Message.ToString()); };
                };
            }
            catch (Exception ex) { MPF.report_error(ex.Message.ToString()); };
        }

        /// <summary>
        /// Sends the text to the address in the LyncConnIP registry value on port 18888 and returns
        /// the whole reply. Every doubled "sip:sip:" is first shortened to "sip:", so
        /// "sip:sip:2001" becomes "sip:2001". On any exception the error is reported and "" is
        /// returned.
        /// </summary>
        private string SendSocketToLync(string tosend)
        {
            if (tosend.Contains("sip:sip:"))
            {
                tosend = tosend.Replace("sip:sip:", "sip:");
            };
            string response = "";
            string myString = "";
            try
            {
                TcpClient client = new TcpClient();
                IPEndPoint serverEndPoint = new IPEndPoint(
                  IPAddress.Parse(MyRegKey.GetValue("LyncConnIP").ToString()), 18888);
                client.Connect(serverEndPoint);
                NetworkStream clientStream = client.GetStream();
                // ASCII encoding turns any character outside ASCII into '?'.
                byte[] buffer = new ASCIIEncoding().GetBytes(tosend);
                clientStream.Write(buffer, 0, buffer.Length);
                clientStream.Flush();
                // The receive buffer is sized to the client's ReceiveBufferSize, and each Read may
                // fill it only partly.
                byte[] message = new byte[client.ReceiveBufferSize];
                int bytesRead = 0;
                bool doBreak = false;
                // Read blocks until data arrives, and the loop ends only when Read returns 0,
                // which happens when the remote side closes the connection; the reply is
                // everything received until then.
                while (doBreak == false)
                {
                    bytesRead = clientStream.Read(message, 0, client.ReceiveBufferSize);
                    try
                    {
                        if (bytesRead == 0) { doBreak = true; break; };
                    }
                    catch { };
                    myString = myString + System.Text.Encoding.ASCII.GetString(message, 0, bytesRead);
                }
                response = myString;
            }
            catch (Exception se)
            {
                MPF.report_error("Socket Send Error: " + se.Message.ToString());
                response = "";
            }
            // Trailing NUL characters are removed from the reply before it is returned.
            return response.TrimEnd('\0');
        }

        /// <summary>
        /// Works like SendSocketToLync but with the address and port given by the caller and no
        /// "sip:" rewrite. IPAddress.Parse needs a literal IP, so a host name throws, is reported
        /// as a PopSocket error, and "" is returned.
        /// </summary>
        private string SendSocketToPop(string ip, string tosend, int port)
        {
            string response = "";
            string myString = "";
            try
            {
                TcpClient client = new TcpClient();
                IPEndPoint serverEndPoint = new IPEndPoint(IPAddress.Parse(ip), port);
                client.Connect(serverEndPoint);
                NetworkStream clientStream = client.GetStream();
                byte[] buffer = new ASCIIEncoding().GetBytes(tosend);
                clientStream.Write(buffer, 0, buffer.Length);
                clientStream.Flush();
                byte[] message = new byte[client.ReceiveBufferSize];
                int bytesRead = 0;
                bool doBreak = false;
                while (doBreak == false)
                {
                    bytesRead = clientStream.Read(message, 0, client.ReceiveBufferSize);
                    try
                    {
                        if (bytesRead == 0) { doBreak = true; break; };
                    }
                    catch { };
                    // Each chunk is decoded with only bytesRead bytes, so stale buffer bytes from
                    // an earlier, longer read are not appended.
                    myString = myString + System.Text.Encoding.ASCII.GetString(message, 0, bytesRead);
                }
                response = myString;
            }
            catch (Exception se)
            {
                MPF.report_error("PopSocket Send Error: " + se.Message.ToString());
                response = "";
            }
            return response.TrimEnd('\0');
        }
    }
}
