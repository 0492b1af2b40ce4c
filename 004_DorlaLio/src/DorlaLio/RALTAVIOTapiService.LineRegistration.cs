/*
 * Registers telephony lines for monitoring when the service starts and handles their call-state
 * events. regallphone2 first resets and prunes database tables through MPF.RunSQLScript. It then
 * walks tapiManager.Lines: each matching line is opened or monitored, gets its own lineworker
 * thread, and has status, AD, heartbeat, security and sharedlines rows written for its addresses.
 * Next it starts one emlineworker thread per Extension Mobility user and rebuilds settings_table
 * from values in the MyRegKey registry key. OnCallStateChanged is attached to every registered
 * line; it may send a screen-pop message over a socket, records call ids and PT entries, and hands
 * each call to ProcessChannel on a new thread.
 */
using JulMar.Atapi;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.ServiceProcess;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace DorlaLio
{
    public partial class RALTAVIOTapiService : ServiceBase
    {

        /// <summary>
        /// Removes every character that is not 0-9, so a day count concatenated into SQL is digits
        /// only. For example "30 days" becomes "30" and "-7" becomes "7". Null returns null.
        /// </summary>
        private static string SqlNumber(string value)
        {
            return value == null ? null : Regex.Replace(value, "[^0-9]", "");
        }

        /// <summary>
        /// Runs the whole startup registration in a fixed order: snapshot tables, clean tables,
        /// register lines, register EM users, rewrite settings, then repair empty values. Steps
        /// outside a try block stop the method if they throw, and everything after them is skipped.
        /// </summary>
        private void regallphone2()
        {
            // TapiDevices counts every line that passes the name filter, including park lines and
            // lines that fail to open. lcount counts only non-park lines whose Open call
            // succeeded.
            TapiDevices = 0;
            int lcount = 0;
            // stmp is kept for the line loop, where an empty value means every CtiPark line is
            // monitored.
            string stmp = "";
            List<string> Ecallpark = new List<string>();
            try
            {
                // ParkShow is a comma list with spaces removed, so " 1000, 1001" becomes the
                // entries "1000" and "1001". If the value is missing, GetValue returns null,
                // ToString throws, the catch swallows it, stmp stays empty, and every park line is
                // then accepted.
                stmp = MyRegKey.GetValue("ParkShow").ToString();
                if (!string.IsNullOrEmpty(stmp))
                {
                    foreach (string s in stmp.Replace(" ", "").Split(','))
                        Ecallpark.Add(s);
                }
            }
            catch
            {

            }

            // These two values are passed, converted to int, as the numeric arguments of
            // NegotiateExtensions for both normal and park lines.
            uint MMedia = 0x00060000;
            uint THype = 0x00200000;


            // Takes a snapshot of address/primaryext pairs before sharedlines_table is emptied
            // below, because primaryext is not rebuilt by the line loop. The values are copied
            // back at the end of the method. The order is fixed: drop the old copy, copy the
            // current rows, and only then delete.
            MPF.RunSQLScript(MPF.PServerIP, MPF.PServerUser, MPF.PServerPassword, "RALTAVIO", "drop table temprimary_table");
            MPF.RunSQLScript(MPF.PServerIP, MPF.PServerUser, MPF.PServerPassword, "RALTAVIO", "select address,primaryext into temprimary_table from sharedlines_table where primaryext is not null");
            // getRowCount returns a string, so the copy of deployment info is made only when that
            // string is not "0".
            if (MPF.getRowCount("deploymentinfo_table") != "0")
            {
                MPF.RunSQLScript(MPF.PServerIP, MPF.PServerUser, MPF.PServerPassword, "RALTAVIO", "drop table tempdeploymentinfo_table");
                MPF.RunSQLScript(MPF.PServerIP, MPF.PServerUser, MPF.PServerPassword, "RALTAVIO", "select clientver,whatsnew,productkey,mycompany,cenddate,clc into tempdeploymentinfo_table from deploymentinfo_table where productkey is not null");
            }

            // clean up tables & start process
            MPF.RunSQLScript(MPF.PServerIP, MPF.PServerUser, MPF.PServerPassword,"RALTAVIO", "delete from sharedlines_table");
            // Clears the PHONE FWD state that was persisted from the previous run, so every
            // extension starts as IN.
            MPF.RunSQLScript(MPF.PServerIP, MPF.PServerUser, MPF.PServerPassword,"RALTAVIO", "update status_table set status='IN', notes='' where status='PHONE FWD'");
            MPF.RunSQLScript(MPF.PServerIP, MPF.PServerUser, MPF.PServerPassword,"RALTAVIO", "delete from devices_table where devicetype='PARK'");
            try
            {
                // Only the exact registry string "1" enables this pruning. A missing value throws
                // inside the try and no rows are pruned.
                if (MyRegKey.GetValue("RemoveDevices").ToString() == "1")
                    MPF.RunSQLScript(MPF.PServerIP, MPF.PServerUser, MPF.PServerPassword, "RALTAVIO", "delete from devices_table where number not in (select ext from sharedlines_table)");
            }
            catch
            {
            }
            // Ensures that a location row named after the AllGroup registry value exists, covering
            // numbers 1 to 999999999. It runs outside any try, so a missing AllGroup value makes
            // ToString throw and ends regallphone2 at this point.
            MPF.RunSQLScript(MPF.PServerIP, MPF.PServerUser, MPF.PServerPassword,"RALTAVIO", "IF NOT EXISTS (SELECT * from tapilocations_table where location='" + SqlText(MyRegKey.GetValue("AllGroup").ToString()) + "') BEGIN Insert into tapilocations_table(location, startnum,endnum) values ('" + SqlText(MyRegKey.GetValue("AllGroup").ToString()) + "',1,999999999) END");
            // clear out cid lookup table 

            try
            {
                DateTime targetDate = new DateTime(2022, 10, 1);
                if (DateTime.Now < targetDate)
                    MPF.RunSQLScript(MPF.PServerIP, MPF.PServerUser, MPF.PServerPassword, "RALTAVIO", "delete from cidlookup_table");
            }
            catch (Exception ex)
            {

            }

            // add emergency number to specified with "Emergency Number"
            try
            {

                // Each comma-separated emergency number gets a CID lookup entry named "Emergency
                // Number". A null EmergencyNumber throws on Split and the catch skips them all.
                foreach (string s in MPF.EmergencyNumber.Split(','))
                {

                    MPF.SetCIDLookup(s, "Emergency Number");
                }
            }
            catch
            {
            }
            // start deleting old records from the callhistory on a separate task
            try { 
            // The call-history purge runs on a pool task so a long delete does not hold up line
            // registration. With CIDHistoryDays "30", the SQL becomes "getdate()-30", which in
            // T-SQL subtracts days and removes calls older than 30 days.
            Task.Factory.StartNew(() =>
            {
                MPF.RunSQLScriptLong("delete from callhistory_table where calldate < getdate()-" + SqlNumber(MyRegKey.GetValue("CIDHistoryDays").ToString()), true);
            });

            // Phone messages use the same CIDHistoryDays retention as call history, and chat uses
            // ChatHistoryDays. The action tables are fixed at 90 days. A missing registry value
            // throws and skips every later delete in this try block.
            MPF.RunSQLScript(MPF.PServerIP, MPF.PServerUser, MPF.PServerPassword,"RALTAVIO", "delete from phonemessageshistory_table where messagetime < getdate()-" + SqlNumber(MyRegKey.GetValue("CIDHistoryDays").ToString()));
            MPF.RunSQLScript(MPF.PServerIP, MPF.PServerUser, MPF.PServerPassword,"RALTAVIO", "delete from chat_table where msgtime < getdate()-" + SqlNumber(MyRegKey.GetValue("ChatHistoryDays").ToString()));
            MPF.RunSQLScript(MPF.PServerIP, MPF.PServerUser, MPF.PServerPassword,"RALTAVIO", "delete from actionslog_table where actiondate < getdate() - 90");
            MPF.RunSQLScript(MPF.PServerIP, MPF.PServerUser, MPF.PServerPassword,"RALTAVIO", "delete from actions_table where actiondate < getdate() - 90"); }
            catch
            {
            }
            // Subscribed before any line is opened, so a re-init signal raised during registration
            // is still reported.
            tapiManager.ReinitRequired += tapiManager_ReinitRequired;


            // Collects the names of monitored park lines, one per row, for the single log entry
            // written after the loop.
            string ParkDevices = "";

            foreach (TapiLine l in this.tapiManager.Lines)
            {
                // A line is taken when its name contains the DeviceFilter text and its provider is
                // not NDPROXY. An empty filter matches every name. A missing DeviceFilter value
                // throws outside the loop's try and ends regallphone2.
                if (l.Name.Contains(MyRegKey.GetValue("DeviceFilter").ToString()) && l.Capabilities.ProviderInfo != "NDPROXY" )
                {
                    try
                    {

                        TapiDevices++;
                        // The state handler is attached before the line is opened or monitored, so
                        // events from the first call are not missed. It is attached even if
                        // opening later fails.
                        l.CallStateChanged += OnCallStateChanged;
                        if (MPF.RALTAVIODebugMode)
                            MPF.report_info("Monitoring Phone .. " + l.Name.ToString());
                        try
                        {

                            // Lines whose name contains "CtiPark" are only monitored. All other
                            // matching lines are opened with their full media modes.
                            if (!l.Name.Contains("CtiPark"))
                            {
                                try
                                {
                                    try
                                    {
                                        // Negotiation failures are ignored, and the line is still
                                        // opened without extensions.
                                        if (MPF.NegotiateTSP == true)
                                            l.NegotiateExtensions(Convert.ToInt32(MMedia), Convert.ToInt32(THype), tapi_DevSpec);
                                    }
                                    catch
                                    {

                                    }
                                    // lcount is incremented only after Open returns. If Open
                                    // throws, the address seeding below is skipped and the error
                                    // is reported.
                                    l.Open(l.Capabilities.MediaModes);
                                    lcount += 1;
                                    foreach (TapiAddress a in l.Addresses)
                                    {
                                        try
                                        {
                                            // Seeds a current-device entry for every address on
                                            // the opened line with the name "No Name" and zero
                                            // values. A failure on one address does not stop the
                                            // others.
                                            MPF.ArCurDevUpdateAll(a.Address, "No Name", "0", "0", "0");
                                        }
                                        catch 
                                        {

                                        }
                                    }

                                }
                                catch (Exception ex)
                                {
                                    // Reports every stack frame. GetFileLineNumber and
                                    // GetFileColumnNumber return 0 when no debug symbols are
                                    // available.
                                    StackTrace st = new StackTrace(ex, true);
                                    String strMessage = "Regallphone2: An Error was trapped in BOC Tapi Service.\r\n";
                                    for (int i = 0; i < st.FrameCount; i++)
                                    {
                                        strMessage = strMessage + st.GetFrame(i).GetMethod().Name + "\r\n" + ex.Message.ToString();
                                        strMessage = strMessage + "Line: " + st.GetFrame(i).GetFileLineNumber().ToString();
                                        strMessage = strMessage + "Column: " + st.GetFrame(i).GetFileColumnNumber().ToString();
                                        strMessage = strMessage + "Method: " + st.GetFrame(i).GetMethod().Name;
                                    }
                                    MPF.report_error(strMessage);
                                }

                                // start line worker thread
                                try
                                {
                                    // The worker thread starts even when Open failed, because its
                                    // try is separate from the open block. The TapiLine is passed
                                    // as the thread parameter. The thread is a foreground thread,
                                    // since IsBackground is not set.
                                    Thread wt = new Thread(lineworker)
                                    {
                                        Priority = ThreadPriority.AboveNormal
                                    };
                                    wt.Start(l);
                                }
                                catch
                                {
                                }

                            }
                            else
                            {
                                // A park line is monitored when ParkShow was empty or when the
                                // text between parentheses in its name is listed. For example,
                                // "CtiPark (1000)" with ParkShow "1000,1001" is accepted. The
                                // non-short-circuit | evaluates GetStringInBetween in every case,
                                // so an exception from it sends the line to the catch below and it
                                // is not monitored.
                                if ((string.IsNullOrEmpty(stmp)) | (Ecallpark.Contains(GetStringInBetween("(", ")", l.Name, false, false)[0])))
                                {
                                    try
                                    {
                                        if (MPF.NegotiateTSP == true)
                                            l.NegotiateExtensions(Convert.ToInt32(MMedia), Convert.ToInt32(THype), tapi_DevSpec);
                                    }
                                    catch
                                    {

                                    }
                                    // Park lines are observed with Monitor instead of being opened
                                    // with media modes, and they are not counted in lcount.
                                    l.Monitor();
                                    ParkDevices = ParkDevices + l.Name.ToString() + "\r\n";

                                    // start line worker thread
                                    try
                                    {
                                        Thread wt = new Thread(lineworker)
                                        {
                                            Priority = ThreadPriority.AboveNormal
                                        };
                                        wt.Start(l);
                                    }
                                    catch
                                    {
                                    }
                                }

                            }
                        }
                        catch (Exception ex)
                        {
                            StackTrace st = new StackTrace(ex, true);
                            String strMessage = "RegallPhones2: An Error was trapped in BOC Tapi Service.\r\n";
                            for (int i = 0; i < st.FrameCount; i++)
                            {
                                strMessage = strMessage + st.GetFrame(i).GetMethod().Name + "\r\n" + ex.Message.ToString();
                                strMessage = strMessage + "Line: " + st.GetFrame(i).GetFileLineNumber().ToString();
                                strMessage = strMessage + "Column: " + st.GetFrame(i).GetFileColumnNumber().ToString();
                                strMessage = strMessage + "Method: " + st.GetFrame(i).GetMethod().Name;
                            }
                            MPF.report_error(strMessage);
                        }



                        // Runs for every address of every matching line, whether opening succeeded
                        // or not.
                        foreach (TapiAddress sharedwith in l.Addresses)
                        {
                            try
                            {
                                // Lines whose name contains "ParkDevice" skip the per-extension
                                // seeding but still get a sharedlines row below.
                                if (!l.Name.Contains("ParkDevice"))
                                {
                                    // Each insert is guarded by an existence check, so repeated
                                    // service starts do not duplicate rows for an extension.
                                    if (!MPF.StatusExists(sharedwith.Address))
                                    {
                                        MPF.RunSQLScript (MPF.PServerIP, MPF.PServerUser, MPF.PServerPassword, "RALTAVIO", "insert into status_table(exten, status) values ('" + SqlText(sharedwith.Address) + "','IN')");
                                    }
                                    // An AD row is added only when LDAPExcludeNonAD is exactly
                                    // "0". A missing value throws, and the heartbeat and security
                                    // inserts for this address are skipped.
                                    if (!MPF.ADExists(sharedwith.Address) && MyRegKey.GetValue("LDAPExcludeNonAD").ToString() == "0")
                                    {
                                        MPF.RunSQLScript(MPF.PServerIP, MPF.PServerUser, MPF.PServerPassword, "RALTAVIO", "insert into AD_table(ext) values ('" + SqlText(sharedwith.Address) + "')", true);
                                    }
                                    if (!MPF.HeartbeatExists(sharedwith.Address))
                                    {
                                        MPF.RunSQLScript(MPF.PServerIP, MPF.PServerUser, MPF.PServerPassword, "RALTAVIO", "insert into heartbeat_table(exten) values ('" + SqlText(sharedwith.Address) + "')");
                                    }
                                    if (!MPF.SecurityExists(sharedwith.Address))
                                    {
                                        // New extensions get a security row with a fixed default
                                        // password.
                                        MPF.RunSQLScript(MPF.PServerIP, MPF.PServerUser, MPF.PServerPassword, "RALTAVIO", "insert into security_table(ext,password) values ('" + SqlText(sharedwith.Address) + "','1234')");
                                    }

                                }

                                String stest = "Dialable : " + sharedwith.Address +
                                       "\r\nForwarding Modes : " + sharedwith.Capabilities.SupportedForwardingModes.ToString() +
                                       "\r\nConnect Modes : " + sharedwith.Capabilities.SupportedConnectModes +
                                       "\r\nMedia Modes : " + l.Capabilities.MediaModes.ToString();
                            }
                            catch
                            {

                            }

                            try
                            {
                                // Takes the text in square brackets as the partition and the text
                                // in parentheses as the extension. For example, "Phone [P1]
                                // (2131)" stores address "P1" and ext "2131". If either pair is
                                // absent, the catch skips the row.
                                string partitionname = GetStringInBetween("[", "]", l.Name.ToString(), false, false)[0];
                                string extnum = GetStringInBetween("(", ")", l.Name.ToString(), false, false)[0];          // should return 2131 from High Speed (2131)
                                MPF.RunSQLScript(MPF.PServerIP, MPF.PServerUser, MPF.PServerPassword, "RALTAVIO", "insert into sharedlines_table(name,address,ext) values ('" + SqlText(l.Name.ToString()) + "','" + SqlText(partitionname) + "','" + SqlText(extnum) + "')");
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
            try
            {
                // A single log entry lists all monitored park lines, or nothing after the header
                // when none matched.
                MPF.report_info("Parked Devices to Monitor:\r\n" + ParkDevices);
            }
            catch
            {

            }

            // Open and monitor all EM devices 
            try
            {
                // Extension Mobility users are handled only when the EM flag is set. Any exception
                // here skips the rest of the EM block.
                if (MPF.EnableExtensionMobility == true)
                {

                    MPF.report_info("Querying all EM Phones");


                    // getEmphones returns a comma list. An empty string still splits into one
                    // empty entry, so the log shows "1 Total End Users to Process".
                    string[] s = getEmphones().Split(',');
                    MPF.report_info(s.Length.ToString()+" Total End Users to Process");
                    foreach (string d in s)
                    {
                        {
                            try
                            {
                                // Each user gets its own above-normal thread. Since C# 5, the
                                // foreach variable is fresh per iteration, so each lambda keeps
                                // its own d. Exceptions from emlineworker are swallowed inside the
                                // thread.
                                Thread Emt3 = new Thread(() =>
                                {
                                    try
                                    {
                                        emlineworker(MPF.fixphone(d));
                                    }
                                    catch
                                    {
                                    }
                                }
                                )
                                {
                                    Priority = ThreadPriority.AboveNormal
                                };
                                Emt3.Start();
                            }
                            catch
                            {
                            }
                        }


                        // The same four seed rows as for TAPI lines are written. The inserts store
                        // fixphone(d) as the extension.
                        if (!MPF.StatusExists(d))
                        {
                            MPF.RunSQLScript(MPF.PServerIP, MPF.PServerUser, MPF.PServerPassword, "RALTAVIO", "insert into status_table(exten, status) values ('" + SqlText(MPF.fixphone(d)) + "','IN')");
                        }
                        if (!MPF.ADExists(d) && MyRegKey.GetValue("LDAPExcludeNonAD").ToString() == "0")
                        {
                            MPF.RunSQLScript(MPF.PServerIP, MPF.PServerUser, MPF.PServerPassword, "RALTAVIO", "insert into AD_table(ext) values ('" + SqlText(MPF.fixphone(d)) + "')");
                        }
                        if (!MPF.HeartbeatExists(d))
                        {
                            MPF.RunSQLScript(MPF.PServerIP, MPF.PServerUser, MPF.PServerPassword, "RALTAVIO", "insert into heartbeat_table(exten) values ('" + SqlText(MPF.fixphone(d)) + "')");
                        }
                        if (!MPF.SecurityExists(d))
                        {
                            MPF.RunSQLScript(MPF.PServerIP, MPF.PServerUser, MPF.PServerPassword, "RALTAVIO", "insert into security_table(ext,password) values ('" + SqlText(MPF.fixphone(d)) + "','1234')");
                        }
                    }

                    try {
                        // Fills empty AD names from devices_table after EM users have been added.
                        MPF.RunSQLScript(MPF.PServerIP, MPF.PServerUser, MPF.PServerPassword, "RALTAVIO", "update AD_table set name = (select name from devices_table where number=ad_table.ext) where LEN(ad_table.name)=0");
                    }
                    catch
                    {

                    }
                }

            }
            catch
            {
            }


            // Widens the settings value column so registry values of up to 250 characters can be
            // stored by the inserts below.
            MPF.RunSQLScript(MPF.PServerIP, MPF.PServerUser, MPF.PServerPassword, "RALTAVIO", "ALTER TABLE settings_table ALTER COLUMN value VARCHAR (250)");
            // This update has no null guard, so extensions without a tapinames row get a NULL
            // name. A later statement turns those NULLs into 'No Name'.
            MPF.RunSQLScript(MPF.PServerIP, MPF.PServerUser, MPF.PServerPassword, "RALTAVIO", "update status_table set name = (select name from tapinames_table where ext=status_table.exten)");
            // Unlike the status update, devices and CID lookup names are changed only when a
            // matching tapinames row exists, so existing names are kept otherwise.
            MPF.RunSQLScript(MPF.PServerIP, MPF.PServerUser, MPF.PServerPassword, "RALTAVIO", "update devices_table set name = (select name from tapinames_table where ext=devices_table.number) where (select name from tapinames_table where ext=devices_table.number) is not null");
            MPF.RunSQLScript(MPF.PServerIP, MPF.PServerUser, MPF.PServerPassword, "RALTAVIO", "update cidlookup_table set cidname = (select name from tapinames_table where ext=cidlookup_table.cid) where (select name from tapinames_table where ext=cidlookup_table.cid) is not null");

            MPF.RunSQLScript(MPF.PServerIP, MPF.PServerUser, MPF.PServerPassword, "RALTAVIO", "insert into settings_table(name,value) values ('AllowChat','True')");
            MPF.RunSQLScript(MPF.PServerIP, MPF.PServerUser, MPF.PServerPassword, "RALTAVIO", "insert into settings_table(name,value) values ('AllowFWD','True')");
            MPF.RunSQLScript(MPF.PServerIP, MPF.PServerUser, MPF.PServerPassword, "RALTAVIO", "insert into settings_table(name,value) values ('Security','False')");
            // Each named setting is deleted before it is inserted from the registry, which keeps
            // one row per name across restarts. The AllowFWD row inserted just above is removed
            // here as well and rewritten later from DisableAllFWD.
            MPF.RunSQLScript(MPF.PServerIP, MPF.PServerUser, MPF.PServerPassword, "RALTAVIO", "delete from settings_table where name='DIPaging'");
            MPF.RunSQLScript(MPF.PServerIP, MPF.PServerUser, MPF.PServerPassword, "RALTAVIO", "delete from settings_table where name='SocketPort'");
            MPF.RunSQLScript(MPF.PServerIP, MPF.PServerUser, MPF.PServerPassword, "RALTAVIO", "delete from settings_table where name='SocketIP'");
            MPF.RunSQLScript(MPF.PServerIP, MPF.PServerUser, MPF.PServerPassword, "RALTAVIO", "delete from settings_table where name='BackupServerIP'");
            MPF.RunSQLScript(MPF.PServerIP, MPF.PServerUser, MPF.PServerPassword, "RALTAVIO", "delete from settings_table where name='cmUser'");
            MPF.RunSQLScript(MPF.PServerIP, MPF.PServerUser, MPF.PServerPassword, "RALTAVIO", "delete from settings_table where name='cmPassword'");
            MPF.RunSQLScript(MPF.PServerIP, MPF.PServerUser, MPF.PServerPassword, "RALTAVIO", "delete from settings_table where name='VMPrepend'");
            MPF.RunSQLScript(MPF.PServerIP, MPF.PServerUser, MPF.PServerPassword, "RALTAVIO", "delete from settings_table where name='DialForOutside'");
            MPF.RunSQLScript(MPF.PServerIP, MPF.PServerUser, MPF.PServerPassword, "RALTAVIO", "delete from settings_table where name='AllowFWD'");
            MPF.RunSQLScript(MPF.PServerIP, MPF.PServerUser, MPF.PServerPassword, "RALTAVIO", "delete from settings_table where name='DisableAllUpdates'");
            MPF.RunSQLScript(MPF.PServerIP, MPF.PServerUser, MPF.PServerPassword, "RALTAVIO", "delete from settings_table where name='DIMC'");
            MPF.RunSQLScript(MPF.PServerIP, MPF.PServerUser, MPF.PServerPassword, "RALTAVIO", "delete from settings_table where name='HideAllGroup'");
            MPF.RunSQLScript(MPF.PServerIP, MPF.PServerUser, MPF.PServerPassword, "RALTAVIO", "delete from settings_table where name='DisableCIDVisibility'");
            MPF.RunSQLScript(MPF.PServerIP, MPF.PServerUser, MPF.PServerPassword, "RALTAVIO", "delete from settings_table where name='OnPageField'");
            MPF.RunSQLScript(MPF.PServerIP, MPF.PServerUser, MPF.PServerPassword, "RALTAVIO", "delete from settings_table where name='SecureSocket'");

            // These inserts are not wrapped in try. A missing registry value makes ToString throw
            // and ends regallphone2, leaving the remaining settings, null repairs and primaryext
            // restore undone.
            MPF.RunSQLScript(MPF.PServerIP, MPF.PServerUser, MPF.PServerPassword, "RALTAVIO", "insert into settings_table(name,value) values ('DIPaging','" + SqlText(MyRegKey.GetValue("DIPaging").ToString()) + "')");
            MPF.RunSQLScript(MPF.PServerIP, MPF.PServerUser, MPF.PServerPassword, "RALTAVIO", "insert into settings_table(name,value) values ('BackupServerIP','" + SqlText(MyRegKey.GetValue("BackupServerIP").ToString()) + "')");
            MPF.RunSQLScript(MPF.PServerIP, MPF.PServerUser, MPF.PServerPassword, "RALTAVIO", "insert into settings_table(name,value) values ('cmUser','" + SqlText(MyRegKey.GetValue("CMUser").ToString()) + "')");
            MPF.RunSQLScript(MPF.PServerIP, MPF.PServerUser, MPF.PServerPassword, "RALTAVIO", "insert into settings_table(name,value) values ('cmPassword','" + SqlText(MyRegKey.GetValue("CMPassword").ToString()) + "')");
            MPF.RunSQLScript(MPF.PServerIP, MPF.PServerUser, MPF.PServerPassword, "RALTAVIO", "insert into settings_table(name,value) values ('VMPrepend','" + SqlText(MyRegKey.GetValue("VMPrepend").ToString()) + "')");
            MPF.RunSQLScript(MPF.PServerIP, MPF.PServerUser, MPF.PServerPassword, "RALTAVIO", "insert into settings_table(name,value) values ('DialForOutside','" + SqlText(MyRegKey.GetValue("DialForOutside").ToString()) + "')");
            MPF.RunSQLScript(MPF.PServerIP, MPF.PServerUser, MPF.PServerPassword, "RALTAVIO", "insert into settings_table(name,value) values ('DisableAllUpdates','" + SqlText(MyRegKey.GetValue("DisableAllUpdates").ToString()) + "')");
            MPF.RunSQLScript(MPF.PServerIP, MPF.PServerUser, MPF.PServerPassword, "RALTAVIO", "insert into settings_table(name,value) values ('DisableCIDVisibility','" + SqlText(MyRegKey.GetValue("DisableCIDVisibility").ToString()) + "')");
            MPF.RunSQLScript(MPF.PServerIP, MPF.PServerUser, MPF.PServerPassword, "RALTAVIO", "insert into settings_table(name,value) values ('OnPageField','" + SqlText(MyRegKey.GetValue("OnPageField").ToString()) + "')");
            try
            {
                // The flag is inverted: DisableAllFWD "1" stores AllowFWD False, and any other
                // value stores True.
                if (MyRegKey.GetValue("DisableAllFWD").ToString() == "1")
                {
                    MPF.RunSQLScript(MPF.PServerIP, MPF.PServerUser, MPF.PServerPassword, "RALTAVIO", "insert into settings_table(name,value) values ('AllowFWD','False')");
                }
                else
                {
                    MPF.RunSQLScript(MPF.PServerIP, MPF.PServerUser, MPF.PServerPassword, "RALTAVIO", "insert into settings_table(name,value) values ('AllowFWD','True')");
                }
            }
            catch
            {
            }

            try
            {
                // Only the exact string "1" produces True. A missing value throws and leaves no
                // SecureSocket row, because it was deleted above.
                if (MyRegKey.GetValue("SecureSocket").ToString() == "1")
                {
                    MPF.RunSQLScript(MPF.PServerIP, MPF.PServerUser, MPF.PServerPassword, "RALTAVIO", "insert into settings_table(name,value) values ('SecureSocket','True')");
                }
                else
                {
                    MPF.RunSQLScript(MPF.PServerIP, MPF.PServerUser, MPF.PServerPassword, "RALTAVIO", "insert into settings_table(name,value) values ('SecureSocket','False')");
                }
            }
            catch
            {
            }

            try
            {
                // HideAllGroup follows the same rule: only "1" gives True, and a missing value
                // leaves no row.
                if (MyRegKey.GetValue("HideAllGroup").ToString() == "1")
                {
                    MPF.RunSQLScript(MPF.PServerIP, MPF.PServerUser, MPF.PServerPassword, "RALTAVIO", "insert into settings_table(name,value) values ('HideAllGroup','True')");
                }
                else
                {
                    MPF.RunSQLScript(MPF.PServerIP, MPF.PServerUser, MPF.PServerPassword, "RALTAVIO", "insert into settings_table(name,value) values ('HideAllGroup','False')");
                }
            }
            catch
            {
            }

            try
            {
                // SocketPort and SocketIP are written only when sockets are enabled. Otherwise
                // both stay deleted.
                if (MyRegKey.GetValue("EnableSockets").ToString() == "1")
                {
                    MPF.RunSQLScript(MPF.PServerIP, MPF.PServerUser, MPF.PServerPassword, "RALTAVIO", "insert into settings_table(name,value) values ('DIPaging','" + SqlText(MyRegKey.GetValue("DIPaging").ToString()) + "')");
                    MPF.RunSQLScript(MPF.PServerIP, MPF.PServerUser, MPF.PServerPassword, "RALTAVIO", "insert into settings_table(name,value) values ('SocketPort','" + SqlText(MyRegKey.GetValue("SocketPort").ToString()) + "')");
                    // An empty SocketDefaultIP falls back to the address returned by MPF.getmyIP.
                    if (!string.IsNullOrEmpty(MyRegKey.GetValue("SocketDefaultIP").ToString()))
                    {
                        MPF.RunSQLScript(MPF.PServerIP, MPF.PServerUser, MPF.PServerPassword, "RALTAVIO", "insert into settings_table(name,value) values ('SocketIP','" + SqlText(MyRegKey.GetValue("SocketDefaultIP").ToString()) + "')");
                    }
                    else
                    {
                        MPF.RunSQLScript(MPF.PServerIP, MPF.PServerUser, MPF.PServerPassword, "RALTAVIO", "insert into settings_table(name,value) values ('SocketIP','" + SqlText(MPF.getmyIP()) + "')");
                    }
                }
            }
            catch
            {
            }
            try
            {
                // The DIMC value is base64-decoded and must equal "Cluster" exactly. This sets
                // both the in-memory MPF.EnableMultiCluser flag and the DIMC setting. If decoding
                // throws, the flag keeps its previous value and no DIMC row is written.
                if (MPF.base64Decode(MyRegKey.GetValue("DIMC").ToString()) == "Cluster")
                {
                    MPF.EnableMultiCluser = true;
                    MPF.RunSQLScript(MPF.PServerIP, MPF.PServerUser, MPF.PServerPassword, "RALTAVIO", "insert into settings_table(name,value) values ('DIMC','True')");
                }
                else
                {
                    MPF.EnableMultiCluser = false;
                    MPF.RunSQLScript(MPF.PServerIP, MPF.PServerUser, MPF.PServerPassword, "RALTAVIO", "insert into settings_table(name,value) values ('DIMC','False')");
                }
            }
            catch
            {
            }

            try
            {
                // hasScreenPop is only ever set to true here, never cleared. OnCallStateChanged
                // reads it to decide whether to send screen pops.
                if (MPF.base64Decode(MyRegKey.GetValue("DIPopScreen").ToString()) == "PopScreen")
                {
                    MPF.hasScreenPop = true;
                }
            }
            catch
            {
            }

            try
            {
                // OnPage is stored as True only when the decoded value equals "OnPage". Every
                // other decoded value stores False.
                if (MPF.base64Decode(MyRegKey.GetValue("DIOnPage").ToString()) == "OnPage")
                {
                    MPF.RunSQLScript(MPF.PServerIP, MPF.PServerUser, MPF.PServerPassword, "RALTAVIO", "insert into settings_table(name,value) values ('OnPage','True')");                    
                }
                else
                {
                    MPF.RunSQLScript(MPF.PServerIP, MPF.PServerUser, MPF.PServerPassword, "RALTAVIO", "insert into settings_table(name,value) values ('OnPage','False')");
                }
            }
            catch
            {
            }

            // below update statements should fix empty values in the table after bulk upload
            
            MPF.RunSQLScript(MPF.PServerIP, MPF.PServerUser, MPF.PServerPassword, "RALTAVIO", "update security_table set groupname=\'None\' where groupname is null");
            // Null emails in speed dials become empty strings.
            MPF.RunSQLScript(MPF.PServerIP, MPF.PServerUser, MPF.PServerPassword, "RALTAVIO", "update speeddial_table set email=\'\' where email is null");
            // AD rows with a null iphone field are treated as never filled, and all their contact
            // fields are set to empty strings.
            MPF.RunSQLScript(MPF.PServerIP, MPF.PServerUser, MPF.PServerPassword, "RALTAVIO", "update ad_table set title=\'\',department=\'\',company=\'\',home=\'\',pager=\'\',mobile=\'\',fax=\'\',iphone=\'\',manager=\'\',office=\'\',email=\'\',telephone=\'\',location=\'\',assistant=\'\',secretary=\'\' where iphone is null");
            MPF.RunSQLScript(MPF.PServerIP, MPF.PServerUser, MPF.PServerPassword, "RALTAVIO", "update treatasshared_table set controlphone=\'\' where controlphone is null");
            MPF.RunSQLScript(MPF.PServerIP, MPF.PServerUser, MPF.PServerPassword, "RALTAVIO", "update customphonebook_table set location=\'My Custom\', locationtype=\'LOCAL\' where location is null");
            // Devices with a null name or "Not Available" both end up as "No Name".
            MPF.RunSQLScript(MPF.PServerIP, MPF.PServerUser, MPF.PServerPassword, "RALTAVIO", "update devices_table set name=\'No Name\' where name is null");
            MPF.RunSQLScript(MPF.PServerIP, MPF.PServerUser, MPF.PServerPassword, "RALTAVIO", "update devices_table set name=\'No Name\' where name =\'Not Available\'");
            MPF.RunSQLScript(MPF.PServerIP, MPF.PServerUser, MPF.PServerPassword, "RALTAVIO", "update status_table set name=\'No Name\' where name is null");
            MPF.RunSQLScript(MPF.PServerIP, MPF.PServerUser, MPF.PServerPassword, "RALTAVIO", "update status_table set status=\'IN\' where status like \'%DND%\'"); //After server reboot, BOC is showing extensions that are in DND as DND even when not in DND. This will correct that.
            MPF.RunSQLScript(MPF.PServerIP, MPF.PServerUser, MPF.PServerPassword, "RALTAVIO", "update status_table set status=\'IN\' where status like \'%PHONE FWD%\'"); //After server reboot, BOC is showing extensions that are in Phone FWD as FWD even when not in FWD. This will correct that. 
            // AD rows whose name is still empty are filled from the device name. This relies on
            // the device names repaired just above.
            MPF.RunSQLScript(MPF.PServerIP, MPF.PServerUser, MPF.PServerPassword, "RALTAVIO", "  update RALTAVIO..AD_table set name= (select name from devices_table where number = ad_table.ext) where LEN(name)<1");

            // Copies primaryext back from the snapshot taken at the start, matching on address,
            // which is the partition written by the line loop. "top 1" picks one value when the
            // snapshot has several rows for an address. Addresses with no snapshot value keep
            // NULL.
            MPF.RunSQLScript(MPF.PServerIP, MPF.PServerUser, MPF.PServerPassword, "RALTAVIO", "update sharedlines_table set primaryext = (select top 1 primaryext from temprimary_table where temprimary_table.address = sharedlines_table.address) where (select top 1 primaryext from temprimary_table where temprimary_table.address = sharedlines_table.address) is not null");
            
            MPF.report_info(lcount.ToString() + " Phones registered for monitoring.");
            // totalPhones counts only opened non-park lines, not park lines or EM users.
            this.totalPhones = lcount;
        }

        /// <summary>
        /// Passed as the device-specific callback to NegotiateExtensions. Such events are received
        /// and ignored.
        /// </summary>
        private void tapi_DevSpec(object sender, DeviceSpecificEventArgs e)
        {
        }

        /// <summary>
        /// Raised by tapiManager once regallphone2 subscribes. The handler only writes the error
        /// report.
        /// </summary>
        private void tapiManager_ReinitRequired(object sender, EventArgs e)
        {
            MPF.report_error("The TSP has signalled a re-init is required, the service will now stop");
        }
        /// <summary>
        /// Runs for every state change on every registered line. The screen-pop, call-time and PT
        /// steps each have their own try, so a failure in one does not stop the next. Each event
        /// ends by starting a ProcessChannel thread.
        /// </summary>
        private void OnCallStateChanged(object sender, CallStateEventArgs e)
        {

            try {
                if (MPF.hasScreenPop)
                {

                    // Pops only on a transition to Connected that does not come from OnHold, so
                    // resuming a held call does not pop again.
                    if (e.CallState == CallState.Connected && e.OldCallState != CallState.OnHold)
                    {

                        string partitionname = GetStringInBetween("[", "]", e.Call.Line.Name.ToString(), false, false)[0];
                        // The pop target is looked up by the partition in the line name. The code
                        // expects a comma-separated host and port, and an empty result means no
                        // pop is sent.
                        string ipinfo = MPF.getPopIP(partitionname);
                        if (!string.IsNullOrEmpty(ipinfo))
                        {


                            // The socket send runs on a pool task so the event handler returns
                            // without waiting for the network. Exceptions inside the task, such as
                            // a missing port field or a null CalledName, are not observed here.
                            Task.Factory.StartNew(() =>
                            {

                                // if it is a transfer return call screen pop
                                if (e.Call.CalledName.ToUpper().Contains("PARK NUMBER"))
                                {
                                    string parkspopstr = "";
                                    string getip = ipinfo.Split(',')[0];
                                    string getport = ipinfo.Split(',')[1];     // 8079
                                    string poprecnum = e.Call.RedirectionId;
                                    string poprecnam = e.Call.RedirectionName;
                                    parkspopstr = getip + " " + getport + " " + poprecnum + " " + poprecnam;

                                    // A pop is sent only when the number is not a known device, so
                                    // calls between internal extensions do not pop. The log line
                                    // gets " SENT." only when a message went out.
                                    if (!MPF.DeviceExists(poprecnum))
                                    {
                                        parkspopstr = parkspopstr + " SENT.";
                                        SendSocketToPop(getip, "<BOC><POP><CID>" + poprecnum + "</CID><CIDN>" + poprecnam + "</CIDN>", Convert.ToInt32(getport));
                                    }
                                    MPF.report_info("Scren Pop - " + parkspopstr);
                                }
                                else
                                {
                                    string popstr = "";
                                    string getip = ipinfo.Split(',')[0];
                                    // The port text is converted with Convert.ToInt32, so a
                                    // non-numeric port throws inside the task and no pop is sent.
                                    string getport = ipinfo.Split(',')[1];     // 8079
                                    string poprecnum = e.Call.CallerId;
                                    string poprecnam = e.Call.CallerName;

                                    popstr = getip + " " + getport + " " + poprecnum + " " + poprecnam;
                                    if (!MPF.DeviceExists(poprecnum))
                                    {
                                        popstr = popstr + " SENT.";
                                        SendSocketToPop(getip, "<BOC><POP><CID>" + poprecnum + "</CID><CIDN>" + poprecnam + "</CIDN>", Convert.ToInt32(getport));
                                    }

                                    MPF.report_info("Scren Pop - " + popstr);
                                }
                            });

                        }
                    }
                
                }
            }
            catch
            {

            }
            // grab the times on when the call started to populate the inside and end times when call ended
            try
            {
                // Calls with id 0 are skipped. Each other call id gets one chantimes entry with
                // start value "0", the first time any of its events arrives.
                if (e.Call.Id != 0)
                {
                    if (!myCallTimeExists(e.Call.Id.ToString()))
                    {
                        chantimes.Add(new myCallTime(e.Call.Id.ToString(), "0"));
                    }
                }

            }
            catch
            {

            }

            // grab the times on when the call started and ended for PT 
            try
            {
                // A PT entry is added on every Proceeding event while the PTCDR key is "1". It
                // records the caller id, the normalized called id and the current time.
                if (MPF.GetKey("PTCDR") == "1" && e.Call.CallState == CallState.Proceeding)
                {
                    try { 
                    ptCallsList.Add(new PTClass(e.Call.CallerId, MPF.fixphone(e.Call.CalledId), DateTime.Now));
                    }
                    catch
                    {

                    }
                }
            }
            catch
            {

            }

            try
            {
                TapiLine l = (TapiLine)sender;
                // Each event gets its own thread running ProcessChannel with the call. Events for
                // the same call can therefore be processed concurrently, in an order that is not
                // guaranteed.
                Thread th = new Thread(ProcessChannel);
                th.Start(e.Call);
            }
            catch (Exception ex)
            {
                // Only the top stack frame is reported here, unlike the full frame walk in
                // regallphone2.
                System.Diagnostics.StackTrace st = new System.Diagnostics.StackTrace(ex, true);

                MPF.report_error(("OnCallStateChanged:An Error was trapped in BOC Tapi Service.\r\n" + st.GetFrame(0).GetMethod().Name + "\r\n") + ex.Message.ToString() + "Line: " + st.GetFrame(0).GetFileLineNumber() + "Column: " + st.GetFrame(0).GetFileColumnNumber());

            }
        }


    }
}
