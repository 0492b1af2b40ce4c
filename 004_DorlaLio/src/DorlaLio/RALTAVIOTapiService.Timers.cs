/*
 * Runs the periodic timer handlers of a Windows service that watches TAPI lines and calls, keeps a
 * SQL Server database current, and keeps optional XMPP, LDAP and AXL links alive. Each Elapsed
 * handler runs a fixed set of checks and hands longer work to new threads or pool Tasks, so the
 * handler returns quickly and none of that work is awaited. Several handlers set their own timer's
 * Interval on the first tick, often from the registry or from the device count. Shared state sits
 * in the MyRegKey registry key, in MPF members and in fields such as ALXRunning, TapiDevices and
 * totalPhones, which decide what work starts. Most steps are wrapped in empty catch blocks, so one
 * failing step does not stop the ones after it; the hourly handler also picks its work by clock
 * hour and weekday.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Data;
using JulMar.Atapi;
using System.Diagnostics;
using System.Threading;
using System.Net.Sockets;
using System.Data.SqlClient;
using System.DirectoryServices;
using Microsoft.Win32;
using Newtonsoft.Json;
using PhoneMessageLibrary;
using agsXMPP;
using agsXMPP.protocol.iq.version;
using agsXMPP.Net;
using Message = agsXMPP.protocol.client.Message;
using Element = agsXMPP.Xml.Dom.Element;
using System.Management;
using System.ServiceProcess;
using System.Timers;
using PhoneNumbers;
using DirectoryEntry = System.DirectoryServices.DirectoryEntry;
using DirectorySearcher = System.DirectoryServices.DirectorySearcher;
using Environment = System.Environment;
using Process = System.Diagnostics.Process;
using ProcessWindowStyle = System.Diagnostics.ProcessWindowStyle;
using SearchResult = System.DirectoryServices.SearchResult;
using Task = System.Threading.Tasks.Task;

namespace DorlaLio
{
    public partial class RALTAVIOTapiService : ServiceBase
    {
        /// <summary>
        /// Sets the AXL polling interval from the registry, then queues the AXL pass and hunt
        /// performance processing on pool threads when a remote CMServer is set.
        /// </summary>
        private void AXLTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            // The registry value is in seconds. This default is used only when the read or the
            // conversion throws, which gives 10000 * 1000 = 10,000,000 ms below.
            int AXLPollTime = 10000;

            try
            {
                AXLPollTime = Convert.ToInt32(MyRegKey.GetValue("AXLPollTimer").ToString());
            }
            catch
            {

            }

            // Interval is written only when it changes. For example, a registry value of 30 gives
            // 30,000 ms. Writing Interval on a System.Timers.Timer restarts its countdown, so
            // writing it on every tick would keep pushing the next tick back.
            if (AXLTimer.Interval != (AXLPollTime*1000))
            {
                AXLTimer.Interval = (AXLPollTime*1000);
            }

            try
            {
                // When CMServer is the loopback address, both tasks are skipped. A missing
                // CMServer value throws inside this try, which also skips them.
                if (MyRegKey.GetValue("CMServer").ToString() != "127.0.0.1")
                {
                    // ALXRunning keeps a new AXL pass from being queued while one is still flagged
                    // as running.
                    if (!ALXRunning)
                    {
                        Task.Factory.StartNew(() =>
                         {
                             RunAXLFunctions(null);
    
                         });
                    }

                    // Hunt performance processing is queued on every qualifying tick, whether or
                    // not an AXL pass is running.
                    Task.Factory.StartNew(() =>
                     {
                         ProcessHuntPerf();

                     });
                }
            }
            catch
            {

            }
        }
        /// <summary>
        /// Refreshes the cached call snapshots, clears the per-interval update list, starts the
        /// park increment thread and, at second 0 of a minute, may start the AXL name check.
        /// </summary>
        private void CallParkIncrementTimer_Elapsed(object sender, System.Timers.ElapsedEventArgs e)
        {

            try
            {
                // Both snapshots are built on pool threads and stored on MPF only when each one
                // finishes. Until then, readers see the previous tick's text.
                Task.Factory.StartNew(() =>
                 {
                     MPF.LastSocketAllCalls = getallcallstapi("", "");
                 });
                Task.Factory.StartNew(() =>
                {
                    MPF.LastJsonAllCalls = getallcallstapijson("", "");
                });
            }
            catch
            {

            }

            try
            {
                // Emptying UpdateRequestsSent on each tick means it only holds requests made since
                // the last tick.
                MPF.UpdateRequestsSent.Clear();
            }
            catch
            {

            }

            // The park increment work runs on its own thread and is not joined. A slow run can
            // overlap the next tick's thread.
            Thread tstarter = new Thread(CallParkIncrementThread);
            tstarter.Start();

            Thread tstarter1;

            try
            {

                // Only a tick that lands in second 0 of a minute qualifies. For example, a tick at
                // 10:15:00 can start the check, while one at 10:15:01 skips that minute. Both
                // registry flags must be "1", and a missing value throws and is swallowed.
                if (System.DateTime.Now.Second == 0 && MyRegKey.GetValue("CMEnableAXL").ToString() == "1" && MyRegKey.GetValue("CMEnableAXLEveryMinute").ToString() == "1")
                {
                    MPF.report_info("Checking AXL for name changes");
                    if (!ALXRunning)
                    {
                        tstarter1 = new Thread(RunAXLNow);
                        tstarter1.Start();
                    }
                }

            }
            catch
            {

            }
        }
        /// <summary>
        /// Starts the main background pass on a low-priority thread at each tick.
        /// </summary>
        private void NewMainTimer_Elapsed(object sender, System.Timers.ElapsedEventArgs e)
        {

            // Whatever the first interval was, every later tick comes 120,000 ms (two minutes)
            // apart.
            if (NewMainTimer.Interval != 120000)
            {
                NewMainTimer.Interval = 120000;
            }

            Thread tstarter = new Thread(NewMainThread);
            // BelowNormal priority lets this pass yield to normal-priority threads in the process.
            tstarter.Priority = ThreadPriority.BelowNormal;
            tstarter.Start();

        }
        /// <summary>
        /// Starts the operations pass on a new thread at each tick, and shortens the interval for
        /// large device counts.
        /// </summary>
        private void OperationsTimer_Elapsed(object sender, System.Timers.ElapsedEventArgs e)
        {
            try
            {
                // Above 1000 TAPI devices the interval drops to 833 ms. At 1000 or fewer the
                // configured interval is left as it is. Nothing in this handler raises it again
                // once it has been lowered.
                if (TapiDevices > 1000)
                {
                    if (OperationsTimer.Interval != 833)
                    {
                        OperationsTimer.Interval = 833;
                    }
                }
            }
            catch
            {

            }

            // A new thread starts on every tick, even if the previous OperationsThread has not
            // finished.
            Thread tstarter = new Thread(OperationsThread);
            tstarter.Start();

        }
        /// <summary>
        /// Runs the roughly 31-second housekeeping cycle. It reloads phone lists, rewrites names
        /// from patient rows when a decoded key matches, keeps the XMPP session up, and queues
        /// several refresh tasks.
        /// </summary>
        private void ArrayTimer_Elapsed(object sender, System.Timers.ElapsedEventArgs e)
        {
            // After the first tick, the cycle repeats every 31,211 ms (about 31.2 s).
            if (ArrayTimer.Interval != 31211)
            {
                ArrayTimer.Interval = 31211;
            }

            try
            {
                MPF.loadEMPhones();
            }
            catch
            {

            }

            try
            {
                // The key text is upper-cased first and then decoded. The three updates run only
                // when the decoded text equals the literal.
                if (MPF.base64Decode(MPF.GetKey("DIMedical").ToString().ToUpper()) == "MEDICAL")
                {
                    // Each update sets name to 'RM:' + room + '-' + bed + ' ' + ptlname + ', ' +
                    // ptfname for extensions that have a patient row. For example, room 12, bed B,
                    // ptlname X and ptfname Y give 'RM:12-B X, Y'. The same rule is applied to
                    // tapinames_table by ext and to devices_table and manualdevices_table by
                    // number.
                    MPF.RunSQLScript(MPF.PServerIP, MPF.PServerUser, MPF.PServerPassword, "RALTAVIO", "update tapinames_table set name = (select 'RM:' + room + '-' + bed + ' ' + ptlname + ', ' + ptfname FROM DI_Medical_ptTable where ext=tapinames_table.ext and LEN(ptid)>1) where (select ptfname from DI_Medical_ptTable where ext=tapinames_table.ext) is not null");
                    MPF.RunSQLScript(MPF.PServerIP, MPF.PServerUser, MPF.PServerPassword, "RALTAVIO", "update devices_table set name = (select 'RM:' + room + '-' + bed + ' ' + ptlname + ', ' + ptfname FROM DI_Medical_ptTable where ext=devices_table.number and LEN(ptid)>1) where (select ptfname from DI_Medical_ptTable where ext=devices_table.number) is not null");
                    MPF.RunSQLScript(MPF.PServerIP, MPF.PServerUser, MPF.PServerPassword, "RALTAVIO", "update manualdevices_table set name = (select 'RM:' + room + '-' + bed + ' ' + ptlname + ', ' + ptfname FROM DI_Medical_ptTable where ext=manualdevices_table.number and LEN(ptid)>1) where (select ptfname from DI_Medical_ptTable where ext=manualdevices_table.number) is not null");
                }
            }
            catch
            {

            }

            // The array pass runs on a low-priority thread that is not joined.
            Thread tstarter = new Thread(ArrayThread);
            tstarter.Priority = ThreadPriority.BelowNormal;
            tstarter.Start();

            try
            {
                // Presence logging and XMPP upkeep run only when UseCUPS is the string "1".
                if (MPF.UseCUPS == "1")
                {
                    try
                    {


                        // Buffered presence lines are joined with CRLF into one report. For
                        // example, ["a", "b"] gives "a\r\nb\r\n", so each tick logs at most one
                        // block and then empties the buffer.
                        if (MPF.PresenceLog.Count > 0)
                        {
                            string sp = "";

                            foreach (string x in MPF.PresenceLog)
                            {
                                sp = sp + x + "\r\n";
                            }

                            MPF.PresenceLog.Clear();

                            MPF.report_info(sp);

                        }
                    }
                    catch
                    {

                    }

                    // A disconnected session is set up again and then logged in with the stored
                    // JID and password. States other than Disconnected and SessionStarted are only
                    // logged, so recovery waits for the state to reach Disconnected on a later
                    // tick.
                    if (MPF.xmppCon.XmppConnectionState == XmppConnectionState.Disconnected)
                    {

                        MPF.report_info("Attempting XMPP Login to CUPS");



                        MPF.gTalkSetup();
                        MPF.gTalkLogin(MPF.CUPSJid, MPF.CUPSPassword, "");



                    }
                    else if (MPF.xmppCon.XmppConnectionState != XmppConnectionState.SessionStarted)
                    {
                        // Connected is kept out of the log; only the other in-between states are
                        // reported.
                        if (MPF.xmppCon.XmppConnectionState.ToString() != "Connected")
                        {
                            MPF.report_info("XMPP Status: " + MPF.xmppCon.XmppConnectionState.ToString());
                        }
                    }

                }
            }
            catch
            {

            }

            try
            {
                // Hlog status gathering starts on its own thread on every tick while
                // HlogStatusGather is set.
                if (MPF.HlogStatusGather)
                {
                    Thread stx = new Thread(RunAXLHlogStatus);
                    stx.Start();
                }
            }
            catch
            {

            }


            try
            {
                // CallsCreated is emptied on every array tick, so it only holds calls made in
                // roughly the last 31 seconds.
                MPF.CallsCreated.Clear();
            }
            catch
            {

            }

            try
            {
                // vmTimerGo also starts from VMTimer_Elapsed, so the two timers can run it at the
                // same time.
                Thread vmt1 = new Thread(vmTimerGo);
                vmt1.Start();
            }
            catch
            {

            }

            try
            {
                Task.Factory.StartNew(() =>
                 {
                     // Registry settings and both VLAN lists are reloaded on pool threads with no
                     // set order between them.
                     getRegSettings();
                 });
            }
            catch
            {

            }

            try
            {
                Task.Factory.StartNew(() =>
                 {
                     MPF.loadVLANS();
                 });
            }
            catch
            {

            }

            try
            {
                Task.Factory.StartNew(() =>
                 {
                     MPF.loadDMVLANS();
                 });
            }
            catch
            {

            }

            try
            {
                this.liccCalls.Clear();
            }
            catch
            {

            }

            try
            {
                // Minute % 17 == 0 matches minutes 0, 17, 34 and 51. With a 31.2-second interval,
                // one or two ticks fall in each such minute, so addPTCalls can be queued twice
                // there while ptCallsList is not empty.
                if (DateTime.Now.Minute % 17 == 0)
                {
                    if (ptCallsList.Count > 0)
                    {
                        Task.Factory.StartNew(() =>
                         {
                             addPTCalls();
                         });
                    }
                }

            }
            catch
            {

            }

            try
            {
                Task.Factory.StartNew(() =>
                 {
                     // The StartService request goes out on every tick, not only when a service is
                     // down.
                     servicemgmtNode("StartService");
                 });
            }
            catch
            {

            }

        }
        /// <summary>
        /// Loads active users, sets the scan interval from the TAPI device count and, for one
        /// device filter value, starts a phone scan thread.
        /// </summary>
        private void PhoneScanTimer_Elapsed(object sender, System.Timers.ElapsedEventArgs e)
        {
            // Active users are loaded on the timer thread itself, before any interval change or
            // scan.
            MPF.loadActiveUsers();
             
             
            // The TAPI close error count starts again from zero in each scan period.
            totalTAPICloseErrors = 0;

            try
            {
                // 1001 to 1500 devices give 7466 ms, and more than 1500 give 10466 ms. At 1000 or
                // fewer the current interval is kept. For example, 1200 devices give 7466 ms.
                if (TapiDevices > 1000 && TapiDevices < 1501)
                {
                    if (PhoneScanTimer.Interval != 7466)
                    {
                        PhoneScanTimer.Interval = 7466;
                    }
                }
            }
            catch
            {

            }

            try
            {
                if (TapiDevices > 1500)
                {
                    if (PhoneScanTimer.Interval != 10466)
                    {
                        PhoneScanTimer.Interval = 10466;
                    }
                }
            }
            catch
            {

            }

            // Only this one devicefilter value starts a phone scan. With any other value, the user
            // load and the interval changes above still happen.
            if (this.devicefilter == "Cisco")
            {


                Thread tstarter = new Thread(PhoneScanThread);
                tstarter.Priority = ThreadPriority.BelowNormal;
                tstarter.Start();

            }
        }
        /// <summary>
        /// Runs the hourly maintenance. Some steps run every hour; others depend on the hour or
        /// weekday: night process cleanup and updates, backups, shrinks, LDAP refreshes, restarts,
        /// deployment downloads and CRM imports.
        /// </summary>
        private void Hourlytimer_Elapsed(object sender, System.Timers.ElapsedEventArgs e)
        {
            try
            {
                try
                {
                    // All eight AXL session registry values are blanked every hour.
                    MyRegKey.SetValue("AXLSession1R", "");
                    MyRegKey.SetValue("AXLSession1S", "");

                    MyRegKey.SetValue("AXLSession2R", "");
                    MyRegKey.SetValue("AXLSession2S", "");

                    MyRegKey.SetValue("AXLSession3R", "");
                    MyRegKey.SetValue("AXLSession3S", "");

                    MyRegKey.SetValue("AXLSession4R", "");
                    MyRegKey.SetValue("AXLSession4S", "");
                }
                catch
                {

                }
            }
            catch
            {

            }

            try
            {
                // Status rows whose stored XML shows an unavailable im-status or an unavailable
                // activity are marked OFFLINE with the current time. This runs once an hour and
                // also catches sign-outs that no event reported.
                MPF.RunSQLScript(MPF.PServerIP, MPF.PServerUser, MPF.PServerPassword, "RALTAVIO", "update xmppstatus_table set presence='OFFLINE', status='User is signed out of Jabber', lastdate=getdate() where xml like'%<im-status>unavailable</im-status>%'", true);
                MPF.RunSQLScript(MPF.PServerIP, MPF.PServerUser, MPF.PServerPassword, "RALTAVIO", "update xmppstatus_table set presence='OFFLINE', status='User is signed out of Jabber', lastdate=getdate() where xml like'%<activities><unavailable /></activities>%'", true);
            }
            catch
            {

            }

            try
            {
                // Caller-ID blocks are reloaded before the checkpoint. If the load throws, the
                // checkpoint is skipped for this hour.
                loadCIDBlocks();
                MPF.RunSQLScript(MPF.PServerIP, MPF.PServerUser, MPF.PServerPassword, "RALTAVIO", "checkpoint");
            }
            catch
            {

            }


            try
            {
                // Hour > 22 or hour < 4 selects hours 23, 0, 1, 2 and 3. The single | evaluates
                // both sides but gives the same result as ||.
                if (DateTime.Now.Hour > 22 | DateTime.Now.Hour < 4)
                {
                    try
                    {
                        // Every running process with each listed name is killed. Each name has its
                        // own try, so a process that refuses to die does not stop the names after
                        // it.
                        var processstokill = Process.GetProcessesByName("cmd");
                        foreach (var process in processstokill)
                            process.Kill();
                    }
                    catch
                    {

                    }

                    try
                    {
                        var processstokill2 = Process.GetProcessesByName("tapi2updater");
                        foreach (var process in processstokill2)
                            process.Kill();
                    }
                    catch
                    {

                    }

                    try
                    {
                        var processstokill3 = Process.GetProcessesByName("msiexec");
                        foreach (var process in processstokill3)
                            process.Kill();
                    }
                    catch
                    {

                    }

                    try
                    {
                        var processstokill4 = Process.GetProcessesByName("RALTAVIOTapi2OB-x64");
                        foreach (var process in processstokill4)
                            process.Kill();
                    }
                    catch
                    {

                    }

                    try
                    {
                        var processstokill5 = Process.GetProcessesByName("RALTAVIOTapi2OB-x86");
                        foreach (var process in processstokill5)
                            process.Kill();
                    }
                    catch
                    {

                    }

                    try
                    {
                        var processstokill6 = Process.GetProcessesByName("RALTAVIOTapi2-x64");
                        foreach (var process in processstokill6)
                            process.Kill();
                    }
                    catch
                    {

                    }

                    try
                    {
                        var processstokill9 = Process.GetProcessesByName("RALTAVIOTapi2-x86");
                        foreach (var process in processstokill9)
                            process.Kill();
                    }
                    catch
                    {

                    }

                    try
                    {

                        // When an update is pending, the machine restarts only when NoReboot is
                        // "0". With nothing pending and DisableAllUpdates set to "0", the updater
                        // runs only on Friday, Saturday or Sunday nights.
                        if (MPF.isUpdatePending())
                        {
                            if (MPF.GetKey("NoReboot") == "0")
                            {
                                // shutdown /r /f forces a restart, and the /c text carries
                                // MPF.updateReason.
                                System.Diagnostics.Process.Start("shutdown", "/r /f /d p:0:0 /c \"Restart for Pending Updates by RALTAVIO TAPI2 - " + MPF.updateReason + "\"");
                            }
                        }
                        else
                        {

                            if (MPF.GetKey("DisableAllUpdates") == "0")
                            {
                                if ((DateTime.Now.DayOfWeek == DayOfWeek.Friday | DateTime.Now.DayOfWeek == DayOfWeek.Saturday | DateTime.Now.DayOfWeek == DayOfWeek.Sunday))
                                {
                                    // The updater is started from the same folder as the running
                                    // service executable, with silent flags. It is not waited on.
                                    Process.Start(Path.GetDirectoryName(System.Diagnostics.Process.GetCurrentProcess().MainModule.FileName) + "\\tapi2updater.exe", "/silentall -nofreqcheck");
                                }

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

            try
            {
                // The phone config backup and SQL patches run only at hour 4, both on pool
                // threads.
                if (DateTime.Now.Hour == 4)
                {
                    Task.Factory.StartNew(() =>
                     {
                         try
                         {
                             // TFTP configs are fetched only when BackupPhoneConfig is "1". A
                             // missing value throws and is swallowed inside the task.
                             if (MyRegKey.GetValue("BackupPhoneConfig").ToString() == "1")
                             {
                                 getPhoneTFTPConfigs();
                             }
                         }
                         catch
                         {

                         }
                     });


                    // SQL_patches is skipped when the CompanyName key contains the listed
                    // upper-case token.
                    if (MPF.GetKey("CompanyName").ToUpper().Contains("DALRONEX") == false)
                    {
                        Task.Factory.StartNew(() =>
                         {
                             SQL_patches();
                         });
                    }

                }
            }
            catch
            {

            }

            double opspct = 0;
            totalOOS = 0;
            try
            {
                // The prune walks a ToList copy, so removing from allPM during the loop does not
                // break the enumeration. An entry whose Messagetime is more than two hours old is
                // removed; for example, 09:59 is removed at a 12:00 run. A Messagetime that will
                // not convert ends the whole pass through the catch.
                Thread prune = new Thread(() =>
                                                {
                                                    try
                                                    {
                                                        foreach (SC.SocketMessages sockmsg in SC.allPM.ToList())
                                                        {
                                                            if (Convert.ToDateTime(sockmsg.Messagetime) < DateTime.Now.AddHours(-2))
                                                            {
                                                                SC.allPM.Remove(sockmsg);
                                                            }
                                                        }
                                                    }
                                                    catch
                                                    {

                                                    }
                                                });
                prune.Start();
            }
            catch
            {

            }

            try
            {
                // The skip count is scaled by 7200 into opspct and then reset to zero, so each
                // hour counts from scratch.
                opspct = MPF.OperationsSkpped / 7200;
            }
            catch
            {

            }

            MPF.OperationsSkpped = 0;

            // After the first tick this handler runs every 3,600,000 ms (one hour).
            if (Hourlytimer.Interval != 3600000)
            {
                Hourlytimer.Interval = 3600000;
            }


            try
            {
                // Phone IP discovery runs on its own thread every hour while phone messages are
                // enabled.
                if (MPF.EnablePhoneMessages)
                {
                    MPF.report_info("Checking for Undiscovered Phone IP Addresses");
                    Thread stsd = new Thread(scanForNewMessagePhones);
                    stsd.Start();
                }
            }
            catch
            {

            }



            try
            {
                // At hour 1, with LDAP on and the night full scan not disabled, ad_table is first
                // emptied on Sundays or when DailyADPurge is "1". The purge runs on this thread
                // before the task is queued, so on those days the refresh fills an empty table.
                if (DateTime.Now.Hour == 1 && MyRegKey.GetValue("UseLDAP").ToString() == "1" && MyRegKey.GetValue("DisableLDAPNightFullScan").ToString() == "0")
                {
                    if (DateTime.Now.DayOfWeek == DayOfWeek.Sunday | MyRegKey.GetValue("DailyADPurge").ToString() == "1")
                    {
                        MPF.RunSQLScript(MPF.PServerIP, MPF.PServerUser, MPF.PServerPassword, "RALTAVIO", "delete from ad_table");
                    }


                    Task.Factory.StartNew(() =>
                     {

                         // The EG purge runs before the AD refresh, and only when PurgeEG is "1".
                         if (MPF.GetKey("PurgeEG").ToString() == "1")
                         {
                             MPF.purgeEG();
                         }

                         // Each stage has its own catch, so a failed full table update still lets
                         // the extension lookup and the device add run, in that order.
                         try
                         {
                             updateADTableFull();
                         }
                         catch
                         {

                         }

                         try
                         {
                             RunLDAPForExts();
                         }
                         catch
                         {
                         }

                         try
                         {
                             AddDevicesToAd();
                         }
                         catch
                         {

                         }


                     });
                }
            }
            catch
            {

            }


            // At hour 5 on a Sunday, with NightlyRestart set, the machine is restarted at once
            // with a forced shutdown.
            if (DateTime.Now.Hour == 5)
            {
                if (DateTime.Now.DayOfWeek.ToString() == "Sunday" && MPF.NightlyRestart)
                {
                    MPF.report_info("RALTAVIO Connector is now rebooting the machine.");
                    System.Diagnostics.Process.Start("shutdown", "/r /f");
                }


            }

            if (DateTime.Now.Hour == 22)
            {
                // The weekly backup runs only at hour 22 on Mondays, unless DisableBackups is set.
                // It runs before the daily work below in the same tick.
                if (DateTime.Now.DayOfWeek.ToString() == "Monday")
                {
                    if (MyRegKey.GetValue("DisableBackups").ToString() == "0")
                    {
                        // This connection is used only to run backupFix. The backup and shrink
                        // calls go through MPF's own connection handling.
                        string connstr = "DATABASE=RALTAVIO;MAX POOL SIZE=100000;SERVER=" + MPF.PServerIP + ";user id=" + MPF.PServerUser + ";password=" + MPF.PServerPassword;
                        SqlConnection myConnection = new SqlConnection(connstr);
                        // The weekly backup and shrinks run on the timer thread. With the two
                        // 120,000 ms sleeps, this branch holds the thread for over four minutes
                        // plus the SQL time.
                        MPF.RunSQLScriptLong("BACKUP DATABASE RALTAVIO TO DISK = 'RALTAVIOWeekly.Bak' WITH FORMAT, MEDIANAME = 'RALTAVIOBackupW', NAME = 'Weekly Backup of RALTAVIO'", true);
                        MPF.RunSQLScriptLong("dbcc shrinkfile('boclog2')", true);
                        MPF.RunSQLScriptLong("dbcc shrinkfile('raltavio_log')", true);
                        if (MPF.GetKey("CompanyName").ToUpper().Contains("DALRONEX") == false)
                        {
                            Thread.Sleep(120000);
                            MPF.RunScript(myConnection, backupFix);
                            Thread.Sleep(120000);
                        }

                    }
                }

                try
                {
                    // Each listed table goes through MPF's null cleanup before the nightly backup.
                    MPF.nullCleanup("chat_table");
                    MPF.nullCleanup("status_table");
                    MPF.nullCleanup("globalab_table");
                    MPF.nullCleanup("customphonebook_table");
                    MPF.nullCleanup("speeddial_table");
                }
                catch
                {

                }

                // The daily backup writes RALTAVIODaily.Bak WITH FORMAT, so each night's backup
                // replaces the media set.
                if (MyRegKey.GetValue("DisableBackups").ToString() == "0")
                {
                    MPF.RunSQLScriptLong("BACKUP DATABASE RALTAVIO TO DISK = 'RALTAVIODaily.Bak' WITH FORMAT, MEDIANAME = 'RALTAVIOBackup', NAME = 'Daily Backup of RALTAVIO'", true);
                }

                // A two-minute pause comes before the shrinks, even when backups are disabled.
                Thread.Sleep(120000);
                MPF.RunSQLScriptLong("dbcc shrinkfile('boclog2')", true);
                MPF.RunSQLScriptLong("dbcc shrinkfile('raltavio_log')", true);
                MPF.RunSQLScriptLong("DBCC SHRINKDATABASE('RALTAVIO')", true);

                // shrinkfile with a target of 1 asks SQL Server to shrink each file toward 1 MB,
                // after the plain shrinks and the database shrink.
                MPF.RunSQLScriptLong("dbcc shrinkfile('boclog2',1)", true);
                MPF.RunSQLScriptLong("dbcc shrinkfile('raltavio_log',1)", true);


                // HA data sync starts on its own thread after the shrinks, only when HADataSync is
                // "1".
                if (MyRegKey.GetValue("HADataSync").ToString() == "1")
                {

                    Thread stx = new Thread(backuptoHA);
                    stx.Start();

                }
            }

            try
            {
                // Hours 23, 0 and 2 run a checkpoint followed by the same shrink sequence as hour
                // 22. Hour 22 itself is not in this list.
                if (DateTime.Now.Hour == 23 | DateTime.Now.Hour == 0 | DateTime.Now.Hour == 2)
                {
                    MPF.RunSQLScript(MPF.PServerIP, MPF.PServerUser, MPF.PServerPassword, "RALTAVIO", "checkpoint");
                    MPF.RunSQLScriptLong("dbcc shrinkfile('boclog2')", true);
                    MPF.RunSQLScriptLong("dbcc shrinkfile('raltavio_log')", true);
                    MPF.RunSQLScriptLong("DBCC SHRINKDATABASE('RALTAVIO')", true);

                    MPF.RunSQLScriptLong("dbcc shrinkfile('boclog2',1)", true);
                    MPF.RunSQLScriptLong("dbcc shrinkfile('raltavio_log',1)", true);
                }
            }
            catch
            {

            }

            // The new version check runs on this thread every hour.
            this.newveravail();

            // Both deployment downloads start on every Friday tick, on the first run, or at hour 3
            // on any day.
            if (DateTime.Now.DayOfWeek == DayOfWeek.Friday | MPF.PFirstRun | DateTime.Now.Hour == 3)
            {
                try
                {
                    Thread stx = new Thread(DownloadDeployment3);
                    stx.Start();
                }
                catch
                {

                }

                try
                {
                    Thread stx = new Thread(DownloadDeployment4);
                    stx.Start();
                }
                catch
                {

                }
            }


            updateDeploymentInfo();

            updateDeploymentInfo();

            // The watchdog check starts on its own thread every hour.
            Thread th = new Thread(WatchDogChecker);
            th.Start();

            // System messages are fetched at hours 7 and 14.
            if (DateTime.Now.Hour == 7 | DateTime.Now.Hour == 14)
            {
                Thread ssm = new Thread(getSystemMessages);
                ssm.Start();
            }

            try
            {
                MPF.report_info("Operations Timer was skipped " + MPF.OperationsSkpped.ToString() + ", this represents " + opspct.ToString() + "% of attempts.  A high percent can indicate db latency or high utilization.");
            }
            catch
            {

            }

            try
            {
                // These two log shrinks run every hour, apart from the hour-specific shrink blocks
                // above.
                MPF.RunSQLScript(MPF.PServerIP, MPF.PServerUser, MPF.PServerPassword, "RALTAVIO", "dbcc shrinkfile('boclog2')");
                MPF.RunSQLScript(MPF.PServerIP, MPF.PServerUser, MPF.PServerPassword, "RALTAVIO", "dbcc shrinkfile('raltavio_log')");
            }
            catch
            {

            }

            try
            {

                Task.Factory.StartNew(() =>
                 {
                     // When CRM is enabled and the decoded DICRM key matches, category rows with
                     // an empty name are deleted first. Contacts and then accounts are then
                     // imported into the global address book.
                     if (MPF.GetKey("CRMEnabled") == "1")
                     {
                         if (MPF.base64Decode(MPF.GetKey("DICRM")) == "CRM")
                         {
                             MPF.RunSQLScript("delete from globalab_table where category like 'Dynamics%' and name = ''", false);
                             // Each character of this string is passed to the import calls as its
                             // own query value, in order.
                             char[] skpdchrs = "ABCDEFGHIJKLMNOPQRSTUVWXYZ1234567890".ToCharArray();
                             int skpdcntr = 0;
                             try
                             {
                                 for (skpdcntr = 0; skpdcntr <= 36; skpdcntr++)
                                 {
                                     MPF.getCRMtoGABContacts(skpdchrs[skpdcntr].ToString());
                                     MPF.getCRMtoGABAccounts(skpdchrs[skpdcntr].ToString());
                                 }
                             }
                             catch
                             {

                             }
                         }
                     }
                 });
            }
            catch
            {

            }

            //clean up call history
            Task.Factory.StartNew(() =>
             {
                 // CIDHistoryDays must parse as an integer. For example, 90 deletes at most 1000
                 // rows older than getdate()-90 each hour, so a large backlog is trimmed over
                 // several ticks. A missing value throws inside the task and nothing is deleted.
                 int cidHistoryDays;
                 if (int.TryParse(this.MyRegKey.GetValue("CIDHistoryDays").ToString(), out cidHistoryDays))
                 {
                     MPF.RunSQLScriptLong("delete from callhistory_table where rowguid in (select top 1000 rowguid from callhistory_table where calldate < getdate()-" + cidHistoryDays.ToString() + ")", true);
                 }
             });
        }
        /// <summary>
        /// Sets the name fix interval in hours, then starts hunt pilot, CUCM discovery, AXL,
        /// primary extension and LDAP work as the clock and phone count allow. It ends with a
        /// missing-name fix on the timer thread.
        /// </summary>
        private void CIDFixTimer_Elapsed(object sender, System.Timers.ElapsedEventArgs e)
        {
            // NameTimerInterval is in hours: 4 gives 4 * 3,600,000 = 14,400,000 ms. This read is
            // outside any try, so a missing or non-numeric value ends the handler here.
            int nametime = Convert.ToInt32(this.MyRegKey.GetValue("NameTimerInterval").ToString()) * 3600000;

            if (CIDFixTimer.Interval != nametime)
            {
                CIDFixTimer.Interval = nametime;

            }


            try
            {
                // Hunt pilot and CUCM lookups each start on their own thread on every tick.
                Thread huntst = new Thread(RunAXLHuntPilots);
                huntst.Start();
            }
            catch
            {

            }

            try
            {
                Thread st = new Thread(findCUCMs);
                st.Start();
            }
            catch
            {

            }

            try
            {
                // When AXL is enabled and not already running, SOAP queries start at hour 6, or on
                // every tick when there are fewer than 200 phones.
                if (MyRegKey.GetValue("CMEnableAXL").ToString() == "1")
                {
                    MPF.report_info("Checking AXL for name changes");
                    if (!ALXRunning)
                    {
                        if (DateTime.Now.Hour == 6 | totalPhones < 200)
                        {
                            MPF.report_info("Beginning SOAP Queries");
                            Thread stx1 = new Thread(RunAXLNow);
                            stx1.Start();
                        }
                    }
                }

            }
            catch
            {
                // This is one of the few catches in this handler that reports its failure.
                MPF.report_error("AXL Error Occurred");
            }

            // SetPrimaryExt starts whenever CMServer is not loopback. A missing value throws out
            // of the handler here, because this read is not in a try.
            if (MyRegKey.GetValue("CMServer").ToString() != "127.0.0.1")
            {

                Thread setst = new Thread(SetPrimaryExt);
                setst.Start();
            }



            try
            {
                // Hour 1 is skipped, since the hourly handler runs the full LDAP scan then.
                // Otherwise lookups run at hour 6, or on even hours when there are fewer than 2500
                // phones, but never after LDAPMaxHour. For example, 1000 phones and LDAPMaxHour 18
                // allow hours 0, 2, 4 and so on up to 18.
                if (DateTime.Now.Hour != 1)
                {
                    if (MyRegKey.GetValue("UseLDAP").ToString() == "1")
                    {

                        if (DateTime.Now.Hour == 6 | (totalPhones < 2500 && DateTime.Now.Hour % 2 == 0))
                        {

                            if (DateTime.Now.Hour <= Convert.ToInt32(MyRegKey.GetValue("LDAPMaxHour").ToString()))
                            {

                                MPF.report_info("Beginning LDAP Queries");

                                Thread sad = new Thread(RunLDAPForExts);
                                sad.Priority = ThreadPriority.BelowNormal;
                                sad.Start();
                            }
                        }
                    }
                }
            }
            catch
            {

            }


            // Missing names are fixed on the timer thread, so this tick ends only after the fix
            // returns.
            RunAXLFixMissingNames();
        }
        /// <summary>
        /// Starts one callworker thread per current call on every line that reports calls. The
        /// threads are not joined, so slow workers can overlap the next tick.
        /// </summary>
        private void CallsTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            MPF.report_info("Starting Calls Timer");

            foreach (TapiLine line in tapiManager.Lines)
            {
                if (line.TotalCallCount > 0)
                {
                    foreach (TapiCall call in line.GetCalls())
                    {
                        Thread tstarter = new Thread(callworker);
                        tstarter.Start(call);
                    }
                }
            }

        }
        /// <summary>
        /// Walks every call on every TAPI line and rebuilds call or park records for calls that
        /// have no channel yet, using caller-ID lookups to fill blank names.
        /// </summary>
        private void MissingChannelsTimer_Elapsed(object sender, System.Timers.ElapsedEventArgs e)
        {
            MPF.report_info("Starting Missing Channel Timer");

            foreach (TapiLine line in tapiManager.Lines)
            {
                foreach (TapiCall call in line.GetCalls())
                {


                    try
                    {
                        // Each field starts empty and each property read has its own try. A
                        // property that throws falls back to "Unknown", or stays empty for CallId,
                        // without losing the other fields.
                        string CallId = "";
                        string CalledId = "";
                        string CalledName = "";
                        string CallerId = "";
                        string CallerName = "";
                        string ConnectedId = "";
                        string RedirectingId = "";
                        string RedirectionId = "";
                        string RedirectionName = "";

                        try
                        {
                            CallId = call.Id.ToString();
                        }
                        catch
                        {
                            //channel was lost continue
                        }

                        try
                        {
                            CalledId = call.CalledId;
                        }
                        catch
                        {
                            CalledId = "Unknown";
                        }

                        try
                        {
                            // A blank called name is filled from the caller-ID lookup, but only
                            // when a called number is present.
                            CalledName = call.CalledName;
                            if (String.IsNullOrEmpty(CalledName))
                            {
                                if (!String.IsNullOrEmpty(CalledId))
                                {
                                    CalledName = MPF.GetCIDLookup(CalledId);
                                }
                            }
                        }
                        catch
                        {
                            CalledName = "Unknown";
                        }

                        try
                        {
                            CallerId = call.CallerId;
                        }
                        catch
                        {
                            CallerId = "Unknown";
                        }

                        try
                        {
                            CallerName = call.CallerName;
                            if (string.IsNullOrEmpty(CallerName) && String.IsNullOrEmpty(CallerId) == false)
                            {
                                CallerName = MPF.GetCIDLookup(CallerId);
                            }
                        }
                        catch
                        {
                            CallerName = "Unknown";
                        }

                        try
                        {
                            ConnectedId = call.ConnectedId;
                        }
                        catch
                        {
                            ConnectedId = "Unknown";
                        }

                        try
                        {
                            if (String.IsNullOrEmpty(call.ConnectedName) && String.IsNullOrEmpty(ConnectedId) == false)
                            {
                                MPF.GetCIDLookup(ConnectedId);
                            }
                        }
                        catch
                        {
                            
                        }

                        try
                        {
                            RedirectingId = call.RedirectingId;
                        }
                        catch
                        {
                            RedirectingId = "Unknown";
                        }

                        try
                        {
                            if (string.IsNullOrEmpty(call.RedirectingName) && String.IsNullOrEmpty(RedirectingId) == false)
                            {
                                MPF.GetCIDLookup(RedirectingId);
                            }
                        }
                        catch
                        {
                            
                        }

                        try
                        {
                            RedirectionId = call.RedirectionId;
                        }
                        catch
                        {
                            RedirectionId = "Unknown";
                        }

                        try
                        {
                            RedirectionName = call.RedirectionName;
                            if (string.IsNullOrEmpty(RedirectionName) && String.IsNullOrEmpty(RedirectionId) == false)
                            {
                                RedirectionName = MPF.GetCIDLookup(RedirectionId);
                            }
                        }
                        catch
                        {
                            RedirectionName = "Unknown";
                        }


                        // A name that contains "Park Number" is replaced by a lookup of the number
                        // itself.
                        if (CallerName.Contains("Park Number"))
                        {
                            CallerName = MPF.GetCIDLookup(CallerId);
                        }

                        if (CalledName.Contains("Park Number"))
                        {
                            CalledName = MPF.GetCIDLookup(CalledId);
                        }


                        // Records are created only when no channel exists for this call id and
                        // line name.
                        if (MPF.ChannelExistsAny(CallId, call.Line.Name.ToString()) == false)
                        {
                            //on hold
                            if (call.CallState == CallState.OnHold && RedirectionName.Contains("Park"))
                            {
                                //do as a parked call and see its oposite
                                if (!String.IsNullOrEmpty(CallerName))
                                {
                                    // A held call whose redirection name mentions Park becomes a
                                    // park record. The caller is used when a caller name exists;
                                    // otherwise the called party is used with a looked-up name.
                                    MPF.CreateParkRecord(CallId, call.Address.Address, CallerId, CallerName);
                                }
                                else
                                {
                                    MPF.CreateParkRecord(CallId, call.Address.Address, CalledId, MPF.GetCIDLookup(CalledId));
                                }
                            }

                            //connected (Missing "Connected Channel") 
                            if (call.CallState == CallState.Connected)
                            {
                                // Direction comes from which numbers are known devices. A known
                                // caller gives Outbound with the called party's name; an unknown
                                // caller gives Inbound with the caller's name. When both are
                                // known, the result matches the known-caller case.
                                if (MPF.DeviceExists(CalledId) & MPF.DeviceExists(CallerId))
                                {
                                    MPF.CreateCallRecord(CallId, CallerId, MPF.GetName(CalledId), "Talking", CalledId, "Outbound", call.Line.Name.ToString());
                                }
                                else
                                {
                                    if (MPF.DeviceExists(CallerId))
                                    {
                                        MPF.CreateCallRecord(CallId, CallerId, MPF.GetName(CalledId), "Talking", CalledId, "Outbound", call.Line.Name.ToString());
                                    }
                                    else
                                    {
                                        MPF.CreateCallRecord(CallId, CallerId, MPF.GetName(CallerId), "Talking", CalledId, "Inbound", call.Line.Name.ToString());

                                    }
                                }
                            }
                        }
                    }
                    catch
                    {

                    }
                }
            }
        }
        private void PerfTimer_Elapsed(object sender, EventArgs e)
        {
        }
        /// <summary>
        /// Logs the start and runs vmTimerGo on a new thread. ArrayTimer_Elapsed also starts
        /// vmTimerGo.
        /// </summary>
        private void VMTimer_Elapsed(object sender, EventArgs e)
        {
            MPF.report_info("Starting VM Timer");
            Thread tstarter = new Thread(vmTimerGo);
            tstarter.Start();
        }
        /// <summary>
        /// Logs the start and runs devTimerGo on a new thread that is not joined.
        /// </summary>
        private void DevicesTimer_Elapsed(object sender, System.Timers.ElapsedEventArgs e)
        {
            MPF.report_info("Starting Devices Timer");

            Thread tstarter = new Thread(devTimerGo);
            tstarter.Start();
        }
        /// <summary>
        /// Concatenates each cluster's last result into LastSocketMCCalls and builds a per-server
        /// statistics block of cycle counts and times.
        /// </summary>
        private void MCTimer_Elapsed(object sender, System.Timers.ElapsedEventArgs e)
        {
            try
            {
                string tstr = "";
                string dump2 = "Multi Server Statistics";

                foreach (MPF.multiClusterClass x in MPF.AllClusterList)
                {
                    // A cluster entry that throws while being read is skipped, and the loop goes
                    // on to the next one.
                    try
                    {
                        tstr = tstr + x.Lastresult;
                        dump2 = dump2 + "Server: " + x.Name;
                        dump2 = dump2 + "\r\nCycles: " + x.Cycles;
                        dump2 = dump2 + "\r\nLast Cycle: " + x.Lastcycle;
                        dump2 = dump2 + "\r\nAvg Cycle: " + x.Avgcycle;
                        dump2 = dump2 + "\r\n\r\n";
                    }
                    catch
                    {

                    }

                }

                // The cached text is replaced on every tick; an empty cluster list gives an empty
                // string.
                MPF.LastSocketMCCalls = tstr;


                // The statistics block is logged only on a tick at second 0 of minutes 0, 10, 20,
                // 30, 40 or 50. For example, a tick at 10:20:00 logs and one at 10:20:01 does not.
                if (DateTime.Now.Minute % 10 == 0)
                {
                    if (DateTime.Now.Second == 0)
                    {
                        try
                        {
                            MPF.report_info(dump2);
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
        }
    }
}
