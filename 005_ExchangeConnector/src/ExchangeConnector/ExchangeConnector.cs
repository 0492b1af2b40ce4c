/*
 * Runs as a Windows service that periodically reads extensions from a SQL Server database, matches
 * them to mailbox addresses through LDAP, and writes Exchange calendar and contact data back into
 * that database. Startup seeds missing registry settings, copies the database settings into static
 * MPF fields, checks the database connection and the product key, and only then enables two
 * timers. Each calendar tick validates the Exchange login, builds a UserStatus list with
 * getSQLStatus, fills each record's Email through getADStatus, and hands the list to getCALStatus,
 * either on the timer thread or split across worker threads. getCALStatus rewrites calendar_table
 * and moves status_table rows between IN, OUT and EXCDND. Each contact tick builds a similar list
 * and rebuilds speeddial_table from each mailbox's contacts. Both cycles append their progress to
 * the shared cycleLog field and read their settings from the same registry key on every use.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.ServiceProcess;
using Microsoft.Win32;
using System.DirectoryServices;
using Diagnostics = System.Diagnostics;
using System.IO;
using System.Net;
using System.Data.SqlClient;
using System.Threading;
using System.Timers;
using Microsoft.Exchange.WebServices.Data;

namespace ExchangeConnector
{
    /// <summary>
    /// Service class that holds all of the connector's logic. Its instance fields are shared by
    /// both timer callbacks and by any worker threads a calendar tick starts: the registry key, the
    /// timers, the user list, the exclusion list, the log text and the counters. Any method here
    /// can therefore run at the same time as another tick.
    /// </summary>
    public class RALTAVIOExchange : ServiceBase
    {
        /// <summary>
        /// Opened writable in the field initializer, so this runs before the constructor body.
        /// OpenSubKey returns null when the key does not exist, and RegistryCheck then creates it.
        /// Every later setting lookup reads through this handle. A value edited in the registry
        /// therefore takes effect at the next read, without a restart.
        /// </summary>
        RegistryKey MyRegKey = Registry.LocalMachine.OpenSubKey(
                        "Software\\IxteRex\\RALTAVIOServer", true);
        /// <summary>
        /// Drives the calendar cycle. Elapsed is raised on a thread-pool thread, so a tick can
        /// arrive while the previous cycle is still working. StatusUpdateTimer_Elapsed uses
        /// calrunning to skip such a tick.
        /// </summary>
        System.Timers.Timer StatusUpdateTimer = new System.Timers.Timer();
        /// <summary>
        /// Drives the contact import cycle. Its handler has no overlap guard, so a slow import can
        /// run alongside the next contact tick and alongside calendar ticks.
        /// </summary>
        System.Timers.Timer ContactUpdateTimer = new System.Timers.Timer();

        /// <summary>
        /// Per-extension record built from one row of getSQLStatus's query. getADStatus later fills
        /// in Email. The calendar and contact passes read Exten, Email, Status and Name from it.
        /// </summary>
        public class UserStatus
        {
            private string exten;
            private string name;
            private string status;
            private string notes;
            private string returnDate;
            private string email;
            private bool changed;

            public UserStatus()
            {
            }
            /// <summary>
            /// The argument order matches the column order of getSQLStatus's query: exten, name,
            /// status, notes and returndate, followed by email and the changed flag. getSQLStatus
            /// always passes an empty email, which getADStatus fills in afterwards.
            /// </summary>
            public UserStatus(string mexten, string mname,string mstatus,string mnotes,string mreturndate,string memail,bool mchanged)
            {
                this.exten = mexten;
                this.name = mname;
                this.status = mstatus;
                this.notes = mnotes;
                this.returnDate = mreturndate;
                this.email = memail;
                this.changed = mchanged;
            }

            public string Exten
            {
                get { return exten; }
                set { exten = value; }
            }


            public string Name
            {
                get { return name; }
                set { name = value; }
            }

            /// <summary>
            /// Holds the status_table value read at the start of the cycle. getCALStatus chooses
            /// its transition from this snapshot and does not read the table again. A status
            /// changed elsewhere during a cycle is only seen on the next tick.
            /// </summary>
            public string Status
            {
                get { return status; }
                set { status = value; }
            }

            public string Notes
            {
                get { return notes; }
                set { notes = value; }
            }

            public string ReturnDate
            {
                get { return returnDate; }
                set { returnDate = value; }
            }
            /// <summary>
            /// Empty until getADStatus finds a directory entry whose phone attribute ends in this
            /// extension and has a mail value. getCALStatus and getCONTACTStatus skip every record
            /// whose Email is still empty.
            /// </summary>
            public string Email
            {
                get { return email; }
                set { email = value; }
            }
            public bool Changed
            {
                get { return changed; }
                set { changed = value; }
            }

        }



        /// <summary>
        /// Recreated at the start of every contact cycle and used only by that cycle. The calendar
        /// cycle keeps its own list in a local variable.
        /// </summary>
        List<UserStatus> LocalUserStatus = null;
        /// <summary>
        /// Extensions to skip, checked by getSQLStatus and getCALStatus. OnStart fills it once by
        /// splitting ExchExcluded on commas without trimming. "101, 102" yields "101" and " 102",
        /// and the second matches only an extension stored with that leading space. The seeded
        /// default "None" yields one entry that matches no numeric extension.
        /// </summary>
        List<string> exclUsers = new List<string>();
        /// <summary>
        /// Overlap guard for the calendar cycle. It is set at the start of a tick and cleared at
        /// the end, or in the outer catch when the cycle fails. A tick that finds it true only logs
        /// the skip and returns.
        /// </summary>
        bool calrunning = false;
        /// <summary>
        /// Result of the latest validateLogin call. Both timer handlers return at once while it is
        /// false, so no database or directory work happens until the Exchange login succeeds again.
        /// </summary>
        bool validLogin = false;
        /// <summary>
        /// Limits the connection-failure report to once per run of consecutive failures.
        /// validateLogin clears it after a successful check, so the next failure is reported again.
        /// </summary>
        bool validReported = false;
        /// <summary>
        /// Progress text for one cycle. Both timer cycles reset it when they start and append to
        /// it. In a parallel calendar pass, every worker thread appends to it as well. Before it is
        /// reported it is cut to the first 30000 characters plus "...".
        /// </summary>
        string cycleLog = "";
        /// <summary>
        /// Counts the appointment rows ProcessCalendar inserts. getCALStatus sets it to 0 when it
        /// starts and reports it when it ends. In a parallel pass every worker resets and reports
        /// this same field.
        /// </summary>
        long calcount = 0;
        /// <summary>
        /// Counts the speed-dial rows ProcessContact inserts during one contact cycle.
        /// getCONTACTStatus sets it to 0 before the mailbox loop and reports it afterwards.
        /// </summary>
        long concount = 0;

        /// <summary>
        /// Designer container. InitializeComponent creates it and Dispose releases it.
        /// </summary>
        private System.ComponentModel.IContainer components = null;

        public RALTAVIOExchange()
        {
            // Sets which protocols ServicePointManager allows for outgoing HTTPS for the whole
            // process. The EWS calls, checkUnlock and SendURLVersion can then negotiate TLS 1.0,
            // 1.1 or 1.2.
            System.Net.ServicePointManager.SecurityProtocol = System.Net.SecurityProtocolType.Tls |
             System.Net.SecurityProtocolType.Tls11 |
             System.Net.SecurityProtocolType.Tls12;

            // Creates the component container and sets ServiceName, the name under which this
            // service runs.
            InitializeComponent();
            
        }





        /// <summary>
        /// The start order matters. RegistryCheck must run first because it fills MPF.PServerIP,
        /// PServerUser and PServerPassword, which checkserver and every later SQL call read. An
        /// exception from RegistryCheck (an expired subscription) or from the connection check
        /// escapes OnStart and makes the start fail. The timers are enabled only after both checks
        /// pass.
        /// </summary>
        protected override void OnStart(string[] args)
        {
            try
            {
                // Fixes the en-US culture on the start thread, so formatting here does not depend
                // on the machine locale. Any failure is ignored. Timer callbacks run on other
                // threads, which is why the calendar handler and getCALStatus set the culture
                // again.
                System.Threading.Thread.CurrentThread.CurrentCulture = new System.Globalization.CultureInfo("en-US");
            }
            catch
            {

            }
            MPF.report_info("Starting Exchange Connector, Processors Found : " + System.Environment.ProcessorCount.ToString());
            MPF.report_info("Checking Registry");
            RegistryCheck();
            // Written before the connection check, so this file exists even when the start then
            // fails.
            MPF.SaveTextToFile("do not delete", "RALTAVIOExchange.txt");
            // checkserver returns either a row count as text or "ERROR". Any result containing
            // "ERROR" aborts the start with an exception, so the service never runs its timers
            // without a reachable status_table.
            if (checkserver(MPF.PServerType, MPF.PServerIP, MPF.PServerUser, MPF.PServerPassword).Contains("ERROR"))
            {
                throw new Exception("Your data server connection information is invalid.  Please correct it.");
            }

            // Version reporting runs on its own thread because OutputVersion sleeps for 15 to 75
            // seconds before its web request. On the start thread that sleep would delay OnStart.
            Thread TOutputVersion = new Thread(OutputVersion);
            TOutputVersion.Start();

            // The first calendar tick comes about 6 seconds after start. The handler then replaces
            // this interval with ExchCalInterval from the registry, which defaults to 60000 ms,
            // one tick per minute.
            StatusUpdateTimer.Enabled = true;
            StatusUpdateTimer.Interval = 6000;
            StatusUpdateTimer.Elapsed += new ElapsedEventHandler(StatusUpdateTimer_Elapsed);

            // The first contact tick comes about 36 seconds after start. The handler then switches
            // to ExchConInterval, whose seeded default of 21600000 ms is six hours.
            ContactUpdateTimer.Enabled = true;
            ContactUpdateTimer.Interval = 36000;
            ContactUpdateTimer.Elapsed += new ElapsedEventHandler(ContactUpdateTimer_Elapsed);

            MPF.report_info("RALTAVIO Exchange Connector is now up and running");
            try
            {
                MPF.TAPI = true;
            }
            catch
            {

            }

            // Raises the thread pool's minimum worker and I/O completion thread counts to 50. Pool
            // work such as timer callbacks can then start without waiting for the pool's gradual
            // thread injection.
            ThreadPool.SetMinThreads(50, 50);


            try
            {
                // When ExchExcluded is absent, GetValue returns null, ToString throws, and the
                // catch leaves the list empty. RegistryCheck normally seeds the value with "None"
                // before this runs. This code runs after the timers are enabled, but their first
                // ticks are still 6 and 36 seconds away.
                foreach (string myuser in MyRegKey.GetValue("ExchExcluded").ToString().Split(',')){
                    exclUsers.Add(myuser);
                }
            }
            catch
            {
            }

        }

        /// <summary>
        /// Contact cycle. It validates the Exchange login, builds a fresh user list from the
        /// database, and attaches mailbox addresses only to extensions that appear in
        /// actionslog_table. It then imports each addressed mailbox's contacts into
        /// speeddial_table. Errors in the outer block are reported with the method, line and column
        /// of the first stack frame.
        /// </summary>
        void ContactUpdateTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            validateLogin();
            if (!validLogin) { return; }
            
            MPF.report_info("Contact Status Update Beginning");
            // Reads ExchConInterval on every tick and applies it when it differs. This comparison
            // sits before the try, so a missing or non-numeric value throws out of the handler
            // before any work is done.
            if (ContactUpdateTimer.Interval != Convert.ToInt32(MyRegKey.GetValue("ExchConInterval").ToString()))
            {
                ContactUpdateTimer.Interval = Convert.ToInt32(MyRegKey.GetValue("ExchConInterval").ToString());
            }

            try
            {
                // Replaced each cycle, so no record from a previous cycle can carry an old Email
                // value into this one.
                LocalUserStatus = new List<UserStatus>();
                cycleLog = "";
                cycleLog += "Started:" + DateTime.Now.ToString() + "\r\n\r\n";
                // Fills the list with every non-excluded extension from status_table plus
                // extensions that exist only in ad_table. The LDAP lookups below run only when at
                // least one was found.
                getSQLStatus(ref LocalUserStatus);
                if (LocalUserStatus.Count > 0)
                {
                    using (var con = new SqlConnection("DATABASE=RALTAVIO;MAX POOL SIZE=100000;" + "SERVER=" + MPF.PServerIP + ";user id=" + MPF.PServerUser + ";password=" + MPF.PServerPassword))
                    {
                        try
                        {
                            con.Open();
                            SqlCommand myadam = new SqlCommand();
                            myadam.Connection = con;
                            // Limits address lookups to numbers found in actionslog_table, either
                            // as device numbers or as AD extensions. Contact import therefore only
                            // touches extensions with logged activity. The union removes
                            // duplicates and the numbers come back sorted.
                            myadam.CommandText = "select number from devices_table where number in (select distinct ext from actionslog_table) union select ext as number from ad_table where ext in (select ext from actionslog_table) order by number";

                            SqlDataReader adamreader = null;
                            adamreader = myadam.ExecuteReader();
                            while (adamreader.Read())
                            {
                                // Each number triggers its own LDAP search. getADStatus writes the
                                // found address into the matching record of LocalUserStatus in
                                // place. If any call throws, the reader loop ends in the catch
                                // below and the remaining numbers get no address this cycle.
                                getADStatus(ref LocalUserStatus, adamreader.GetString(0).ToString());
                            }
                            con.Close();
                        }
                        catch
                        {
                            con.Close();
                            con.Dispose();
                        }
                        finally
                        {
                            con.Dispose();
                        }
                    }
                }

                // Contacts are imported only when the list is not empty. Errors from
                // getCONTACTStatus are swallowed, so the cycle log below is still reported.
                if (LocalUserStatus.Count > 0)
                {
                    try
                    {
                        getCONTACTStatus(ref LocalUserStatus);
                    }
                    catch
                    {

                    }
                }

                cycleLog += "Ended:" + DateTime.Now.ToString() + "\r\n\r\n";

                // Caps the text sent to report_info at 30003 characters: the first 30000
                // characters plus "...".
                if (cycleLog.Length > 30000)
                {
                    cycleLog = cycleLog.Substring(0, 30000) + "...";
                }
                MPF.report_info("Contact Import:\r\n" + cycleLog);

                // Waits for pending finalizers and then forces a collection, so objects left over
                // from this cycle are reclaimed before the next tick.
                GC.WaitForPendingFinalizers();
                GC.Collect();
            }
            catch (Exception err)
            {
                // The StackTrace is built with file information. GetFrame(0) is the frame where
                // the exception was thrown. Its line and column are 0 when no debug symbols are
                // deployed with the service.
                System.Diagnostics.StackTrace bt = new System.Diagnostics.StackTrace(err, true);
                MPF.report_error("ContactUpdateTimer_Elapsed: An Error was trapped in RALTAVIO Exchange Connector." + "\r\n" + bt.GetFrame(0).GetMethod().Name + "\r\n" + err.Message.ToString() + "Line: " + bt.GetFrame(0).GetFileLineNumber() + "Column: " + bt.GetFrame(0).GetFileColumnNumber());
            }

        }

        /// <summary>
        /// Calendar cycle. After the login check and the overlap guard, it refreshes the interval
        /// and builds the user list. It then attaches mailbox addresses for every device number and
        /// AD extension. Finally it runs getCALStatus either on this thread or across worker
        /// threads, waiting for all of them before reporting the log and clearing calrunning.
        /// </summary>
        void StatusUpdateTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            validateLogin();
            if (!validLogin) { return; }
            MPF.report_info("Calendar Status Update Beginning");
            try
            {
                // Timer callbacks run on pool threads that carry the machine's culture. Setting
                // en-US here keeps date formatting consistent within the cycle. getCALStatus sets
                // it again because worker threads start without this setting.
                System.Threading.Thread.CurrentThread.CurrentCulture = new System.Globalization.CultureInfo("en-US");
            }
            catch
            {

            }

            // When a tick arrives while the previous cycle is still running, it sees true and goes
            // to the else branch, which only logs the skip.
            if (calrunning == false)
            {
                calrunning = true;
                try
                {
                    // Reads ExchCalInterval on each tick. When it differs from the current
                    // interval, it logs the new value in seconds (60000 logs as "60 Seconds") and
                    // applies it. A missing or non-numeric value is caught here and the current
                    // interval stays.
                    if (StatusUpdateTimer.Interval != Convert.ToInt32(MyRegKey.GetValue("ExchCalInterval").ToString()))
                    {
                        MPF.report_info("Setting Calendar Timer Interval to " + (Convert.ToInt32(MyRegKey.GetValue("ExchCalInterval").ToString()) / 1000).ToString() + " Seconds");
                        StatusUpdateTimer.Interval = Convert.ToInt32(MyRegKey.GetValue("ExchCalInterval").ToString());
                    }
                }
                catch
                {
                }

                try
                {
                    List<UserStatus> MyStatus = new List<UserStatus>();
                    cycleLog = "";
                    cycleLog += "Started:" + DateTime.Now.ToString() + "\r\n\r\n";
                    getSQLStatus(ref MyStatus);
                    if (MyStatus.Count > 0)
                    {
                        using (var con = new SqlConnection("DATABASE=RALTAVIO;MAX POOL SIZE=100000;" + "SERVER=" + MPF.PServerIP + ";user id=" + MPF.PServerUser + ";password=" + MPF.PServerPassword))
                        {
                            try
                            {
                                con.Open();
                                SqlCommand myadam = new SqlCommand();
                                myadam.Connection = con;
                                // Unlike the contact query, this takes every device number plus
                                // every AD extension that is non-null, non-empty and not 'XXXX'.
                                // Every known extension therefore gets an address lookup.
                                myadam.CommandText = "select number from devices_table union select ext as number from ad_table where ext is not null and ext<> 'XXXX' and ext<>'' order by number";

                                SqlDataReader adamreader = null;
                                adamreader = myadam.ExecuteReader();
                                while (adamreader.Read())
                                {
                                    try
                                    {
                                        // A failure for one number is swallowed, so the remaining
                                        // numbers are still looked up.
                                        getADStatus(ref MyStatus, adamreader.GetString(0).ToString());
                                    }
                                    catch
                                    {

                                    }
                                }
                                con.Close();
                            }
                            catch
                            {
                                con.Close();
                                con.Dispose();
                            }
                            finally
                            {
                                con.Dispose();
                                GC.Collect();
                            }
                        }
                    }


                    if (MyStatus.Count > 0)
                    {
                        MPF.report_info(MyStatus.Count.ToString() + " users to check.");


                        // ExchThreadThreshold, which defaults to 300, chooses the mode. With the
                        // default, 299 users run sequentially on this thread and 300 or more go to
                        // worker threads. A missing or non-numeric value throws into the outer
                        // catch. That catch reports the error and clears calrunning without
                        // checking any calendar.
                        if (MyStatus.Count < Convert.ToInt32(MyRegKey.GetValue("ExchThreadThreshold").ToString()))
                        {
                            //run sequential
                            try
                            {
                                // Runs on the timer thread with the full list. Calendar rows and
                                // status changes are written to the database as each user is
                                // processed.
                                getCALStatus(ref MyStatus);
                            }
                            catch (Exception erra)
                            {
                                System.Diagnostics.StackTrace btc = new System.Diagnostics.StackTrace(erra, true);
                                MPF.report_error("StatusUpdateTimer_Elapsed2: An Error was trapped in RALTAVIO Exchange Connector." + "\r\n" + btc.GetFrame(0).GetMethod().Name + "\r\n" + erra.Message.ToString() + "Line: " + btc.GetFrame(0).GetFileLineNumber() + "Column: " + btc.GetFrame(0).GetFileColumnNumber());
                            }

                        }
                        else
                        {
                            // run parallel 
                            try
                            {
                                // Splits the list into chunks, one worker thread per chunk. Trace
                                // with chunk 300 and 650 users: index 0 closes a chunk holding one
                                // user, index 300 closes users 1 to 300, and index 600 closes
                                // users 301 to 600. The last 49 users join the final chunk added
                                // after the loop, so four threads run. The modulo is taken before
                                // i is incremented.
                                List<List<UserStatus>> chunkMasterList = new List<List<UserStatus>>();
                                int i = 0;
                                List<UserStatus> workingchunk = new List<UserStatus>();
                                List<Thread> workers = new List<Thread>();

                                foreach (UserStatus user in MyStatus){
                                    try
                                    {
                                        workingchunk.Add(user);
                                        // ExchThreadChunk is read once per user. If it is 0 or
                                        // unreadable, the exception comes after Add, so the user
                                        // stays in workingchunk and i is not advanced. Every user
                                        // then lands in the single chunk added after the loop.
                                        if (i % Convert.ToInt32(MyRegKey.GetValue("ExchThreadChunk").ToString()) == 0)
                                        {
                                            chunkMasterList.Add(workingchunk);
                                            workingchunk = new List<UserStatus>();
                                        }
                                        i++;
                                    }
                                    catch
                                    {

                                    }
                                }
                                // Adds the remainder. It is empty when the last index is a
                                // multiple of the chunk size, for example 601 users with chunk
                                // 300. An empty chunk still gets a thread, which only logs its
                                // start and reports a count.
                                chunkMasterList.Add(workingchunk);

                                foreach (List<UserStatus> chunk in chunkMasterList)
                                {
                                    try
                                    {
                                        // temp2 is declared inside the loop body, so each lambda
                                        // captures its own list. The UserStatus objects themselves
                                        // are shared with MyStatus. Every thread appends to
                                        // cycleLog and updates calcount.
                                        List<UserStatus> temp2 = new List<UserStatus>();
                                        temp2.AddRange(chunk);
                                        Thread workerThread = new Thread(() => getCALStatus(ref temp2));
                                        workerThread.Start();
                                        workers.Add(workerThread);
                                    }
                                    catch
                                    {

                                    }
                                }
                                foreach (Thread worker in workers)
                                {
                                    // Join blocks this timer thread until every worker finishes.
                                    // calrunning therefore stays true for the whole parallel pass,
                                    // and the log reported below contains every worker's output.
                                    worker.Join();
                                }
                            }
                            catch (Exception errb)
                            {
                                System.Diagnostics.StackTrace bt2 = new System.Diagnostics.StackTrace(errb, true);
                                MPF.report_error("StatusUpdateTimer_Elapsed2: An Error was trapped in RALTAVIO Exchange Connector." + "\r\n" + bt2.GetFrame(0).GetMethod().Name + "\r\n" + errb.Message.ToString() + "Line: " + bt2.GetFrame(0).GetFileLineNumber() + "Column: " + bt2.GetFrame(0).GetFileColumnNumber());
                            }

                        }
                    }



                    try
                    {
                        // Stamps the end time and then applies the same 30000-character cap used
                        // by the contact cycle before reporting.
                        cycleLog += "\r\nFinished:" + DateTime.Now.ToString();

                        if (cycleLog.Length > 30000)
                        {
                            cycleLog = cycleLog.Substring(0, 30000) + "...";
                        }
                        MPF.report_info(cycleLog);
                    }
                    catch
                    {

                    }

                    GC.WaitForPendingFinalizers();
                    GC.Collect();
                }
                catch (Exception err)
                {
                    // Clears the guard so the next tick can run, then reports the error together
                    // with whatever cycleLog held when the exception was thrown.
                    calrunning = false;
                    System.Diagnostics.StackTrace bt = new System.Diagnostics.StackTrace(err, true);
                    MPF.report_error("StatusUpdateTimer_Elapsed: An Error was trapped in RALTAVIO Exchange Connector." + "\r\n" + bt.GetFrame(0).GetMethod().Name + "\r\n" + err.Message.ToString() + "Line: " + bt.GetFrame(0).GetFileLineNumber() + "Column: " + bt.GetFrame(0).GetFileColumnNumber());
                    MPF.report_info(cycleLog);
                }
                calrunning = false;
            }
            else
            {
                // A skipped tick returns without touching cycleLog or the user list, so the
                // running cycle's log is not disturbed.
                MPF.report_info("Skipping calendar process, previous attempt is still running");
                return;
            }
        }

        /// <summary>
        /// Checks the configured Exchange account. It builds an ExchangeService from the registry
        /// settings and lists up to 50 item ids from that account's own Inbox, without
        /// impersonation. Any exception marks the login invalid, including a missing registry
        /// value, a wrong password or an account without an inbox. The error is reported only on
        /// the first failure after a success.
        /// </summary>
        void validateLogin()
        {
            try
            {
                string exchver = MyRegKey.GetValue("ExchVer").ToString();
                string exchuser = MyRegKey.GetValue("ExchUser").ToString();
                string exchpass = MPF.base64Decode(MyRegKey.GetValue("ExchPassword").ToString());
                string exchdomain = MyRegKey.GetValue("ExchDomain").ToString();
                string exchpath = MyRegKey.GetValue("ExchPath").ToString();
                ExchangeService binding = new ExchangeService();
                // Maps ExchVer to an EWS schema version. "2007" and any unrecognised value both
                // select Exchange2007_SP1, so "2016" also runs as Exchange2007_SP1. getCALStatus
                // repeats the same mapping.
                if (exchver == "2007")
                {
                    binding = new ExchangeService(ExchangeVersion.Exchange2007_SP1);
                }
                else if (exchver == "2007_SP1")
                {
                    binding = new ExchangeService(ExchangeVersion.Exchange2007_SP1);
                }
                else if (exchver == "2010")
                {
                    binding = new ExchangeService(ExchangeVersion.Exchange2010);
                }
                else if (exchver == "2010_SP1")
                {
                    binding = new ExchangeService(ExchangeVersion.Exchange2010_SP1);
                }
                else if (exchver == "2010_SP2")
                {
                    binding = new ExchangeService(ExchangeVersion.Exchange2010_SP2);
                }
                else if (exchver == "2013")
                {
                    binding = new ExchangeService(ExchangeVersion.Exchange2013);
                }
                else if (exchver == "2013_SP1")
                {
                    binding = new ExchangeService(ExchangeVersion.Exchange2013_SP1);
                }
                else
                {
                    binding = new ExchangeService(ExchangeVersion.Exchange2007_SP1);
                }
                // Uses the stored user name, the base64-decoded password and the domain. With
                // PreAuthenticate, the credentials are sent with the first request.
                binding.Credentials = new NetworkCredential(exchuser, exchpass, exchdomain);
                binding.PreAuthenticate = true;
                binding.Url = new Uri(exchpath);
                // Turns on the EWS library's request and response tracing for this binding.
                binding.TraceEnabled = true;
                int offset = 0;

                // Asks for at most 50 items starting at offset 0, with ids only, to keep the
                // response small. The results are discarded; only whether the call succeeds
                // matters.
                ItemView view = new ItemView(50, offset, OffsetBasePoint.Beginning);
                view.PropertySet = PropertySet.IdOnly;

                binding.FindItems(Microsoft.Exchange.WebServices.Data.WellKnownFolderName.Inbox, view);
                // A success re-arms the failure report, so a later outage is announced again.
                validLogin = true;
                validReported = false;
            }
            catch
            {
                validLogin = false;
                if (validReported == false)
                {
                    validReported = true;
                    MPF.report_error("Your exchange connection failed, please repair to continue using the Exchange Connector.  Make sure your account has an inbox in order to pass this test and continue.");
                }
            }
        }

        protected override void OnStop()
        {
            // Disposing the timers stops further ticks. A cycle already running on a pool thread
            // is not waited for and finishes on its own.
            StatusUpdateTimer.Dispose();
            ContactUpdateTimer.Dispose();
            MPF.report_info("RALTAVIO Exchange Connector has stopped");
            // Writes a stop notice to the same message file that the error handlers write to.
            MPF.SaveTextToFile("RALTAVIO Exchange Connector service has stopped", "RALTAVIOExchMessage.txt");
        }

        /// <summary>
        /// Copies the four database settings into MPF fields, writing a default to the registry
        /// whenever a value is absent; a missing ServerType also sets MPF.PFirstRun. It then writes
        /// defaults for the LDAP, Exchange, interval and display settings that other methods read
        /// without null checks. Everything up to LDAPIPPhoneField shares one catch, so an exception
        /// partway through leaves the remaining defaults unwritten. Afterwards it runs the
        /// activation check and the expiry check.
        /// </summary>
        void RegistryCheck()
        {
            try
            {
                // OpenSubKey in the field initializer returns null for a missing key. CreateSubKey
                // creates the key and returns a writable handle to it.
                if (MyRegKey == null)
                {
                    MyRegKey = Registry.LocalMachine.CreateSubKey("Software\\IxteRex\\RALTAVIOServer");

                }
                if (MyRegKey.GetValue("ServerType") != null)
                {
                    MPF.PServerType = MyRegKey.GetValue("ServerType").ToString();
                }
                else
                {
                    MPF.PFirstRun = true;
                    MyRegKey.SetValue("ServerType", "MSSQL");
                    // The default is written and then read back, so the MPF field always matches
                    // what the registry holds.
                    MPF.PServerType = MyRegKey.GetValue("ServerType").ToString();
                }
                if (MyRegKey.GetValue("ServerIP") != null)
                {
                    MPF.PServerIP = MyRegKey.GetValue("ServerIP").ToString();
                }
                else
                {
                    MyRegKey.SetValue("ServerIP", "127.0.0.1");
                    MPF.PServerIP = MyRegKey.GetValue("ServerIP").ToString();
                }

                if (MyRegKey.GetValue("ServerUser") != null)
                {
                    MPF.PServerUser = MyRegKey.GetValue("ServerUser").ToString();
                }
                else
                {
                    MyRegKey.SetValue("ServerUser", "sa");
                    MPF.PServerUser = MyRegKey.GetValue("ServerUser").ToString();
                }

                if (MyRegKey.GetValue("ServerPassword") != null)
                {
                    // Passwords are stored base64-encoded in the registry. They are decoded once
                    // here, and the plain value in MPF.PServerPassword is what the connection
                    // strings use.
                    MPF.PServerPassword = MPF.base64Decode(MyRegKey.GetValue("ServerPassword").ToString());
                }
                else
                {
                    MyRegKey.SetValue("ServerPassword", MPF.base64Encode("CHANGE_ME_SQL_PASSWORD"));
                    MPF.PServerPassword = MPF.base64Decode(MyRegKey.GetValue("ServerPassword").ToString());
                }
                if (MyRegKey.GetValue("CompanyName") == null)
                {
                    MyRegKey.SetValue("CompanyName", "Not Entered");
                }
                if (MyRegKey.GetValue("ProductKey") == null)
                {
                    MyRegKey.SetValue("ProductKey", "Not Entered");
                }
                if (MyRegKey.GetValue("ADDomainName") == null)
                {
                    MyRegKey.SetValue("ADDomainName", "yourdomain.com");
                }
                if (MyRegKey.GetValue("ADUser") == null)
                {
                    MyRegKey.SetValue("ADUser", "administrator");
                }
                if (MyRegKey.GetValue("ADPassword") == null)
                {
                    MyRegKey.SetValue("ADPassword", MPF.base64Encode("Password"));
                }
                if (MyRegKey.GetValue("ADFQDN") == null)
                {
                    MyRegKey.SetValue("ADFQDN", "yourserver.yourdomain.com");
                }
                if (MyRegKey.GetValue("ADLDAPTail") == null)
                {
                    MyRegKey.SetValue("ADLDAPTail", "DC=yourdomain,DC=com");
                }
                if (MyRegKey.GetValue("ExchVer") == null)
                {
                    MyRegKey.SetValue("ExchVer", "2010_SP1");
                }
                if (MyRegKey.GetValue("ExchPath") == null)
                {
                    MyRegKey.SetValue("ExchPath", "https://yourserver/EWS/exchange.asmx");
                }
                if (MyRegKey.GetValue("ExchUser") == null)
                {
                    MyRegKey.SetValue("ExchUser", "bocexchange");
                }
                if (MyRegKey.GetValue("ExchPassword") == null)
                {
                    MyRegKey.SetValue("ExchPassword", MPF.base64Encode("CHANGE_ME_EXCH_PASSWORD"));
                }
                if (MyRegKey.GetValue("ExchDomain") == null)
                {
                    MyRegKey.SetValue("ExchDomain", "YOURDOMAIN");
                }
                // Intervals are in milliseconds: the calendar default 60000 is one minute and the
                // contact default 21600000 is six hours. ExchCalendarDays, which defaults to 14,
                // sets how many days ahead ProcessCalendar reads.
                if (MyRegKey.GetValue("ExchCalInterval") == null)
                {
                    MyRegKey.SetValue("ExchCalInterval", "60000");
                }
                if (MyRegKey.GetValue("ExchConInterval") == null)
                {
                    MyRegKey.SetValue("ExchConInterval", "21600000");
                }
                if (MyRegKey.GetValue("ExchCalendarDays") == null)
                {
                    MyRegKey.SetValue("ExchCalendarDays", "14");
                }

                // Both values default to 300. With these defaults, a calendar cycle with 300 or
                // more users switches to worker threads, each handling up to about 300 users.
                if (MyRegKey.GetValue("ExchThreadThreshold") == null)
                {
                    MyRegKey.SetValue("ExchThreadThreshold", "300");
                }
                if (MyRegKey.GetValue("ExchThreadChunk") == null)
                {
                    MyRegKey.SetValue("ExchThreadChunk", "300");
                }


                if (MyRegKey.GetValue("ExchCalendarShowSubject") == null)
                {
                    MyRegKey.SetValue("ExchCalendarShowSubject", "0");
                }
                // Only "1" enables subject display. This method only ever sets MPF.ShowSubject to
                // true, so setting the value back to "0" has no effect from here within the
                // running service.
                if (MyRegKey.GetValue("ExchCalendarShowSubject").ToString() == "1")
                {
                    MPF.ShowSubject = true;
                    MPF.report_info("Meeting Subject Display Enabled");
                }
                if (MyRegKey.GetValue("ExchCalendarShowMessage") == null)
                {
                    MyRegKey.SetValue("ExchCalendarShowMessage", "0");
                }
                if (MyRegKey.GetValue("ExchExcluded") == null)
                {
                    MyRegKey.SetValue("ExchExcluded", "None");
                }
                // Works the same way as the subject flag. Body display causes one extra server
                // call per appointment in ProcessCalendar.
                if (MyRegKey.GetValue("ExchCalendarShowMessage").ToString() == "1")
                {
                    MPF.ShowMessage = true;
                    MPF.report_info("Meeting Body Display Enabled");
                }
                // Names the LDAP attribute that holds each user's extension. It defaults to
                // ipphone and is kept in MPF.IpPhoneField for getADStatus and the AD table
                // updates.
                if (MyRegKey.GetValue("LDAPIPPhoneField") == null)
                {
                    MyRegKey.SetValue("LDAPIPPhoneField", "ipphone");
                    MPF.IpPhoneField = "ipphone";
                }
                else
                {
                    MPF.IpPhoneField = MyRegKey.GetValue("LDAPIPPhoneField").ToString();
                }


            }
            catch
            {
            }
            // This step is outside the try, so it runs even when the block above failed.
            // ExchActData holds the base64 form of the product key that last passed the remote
            // check.
            if (MyRegKey.GetValue("ExchActData") == null)
            {
                MyRegKey.SetValue("ExchActData", MPF.base64Encode("Not Entered"));

            }
            // Flushes the key so the values written above reach the registry before the checks
            // that follow.
            MyRegKey.Flush();
            // Compares the decoded ExchActData with ProductKey. A match means this key was already
            // accepted, so the remote check runs only when the key has changed or was never
            // accepted. A missing ProductKey makes ToString throw here, and the exception escapes
            // OnStart.
            if (MPF.base64Decode(MyRegKey.GetValue("ExchActData").ToString()) != MyRegKey.GetValue("ProductKey").ToString())
            {
                string ret = checkUnlock();
                // checkUnlock returns the page text or "Error". The key is accepted when that text
                // contains "EXCHANGE" or "Exchange" anywhere. The single | evaluates both Contains
                // calls. Storing the encoded key makes the next start skip the request.
                if (ret.Contains("EXCHANGE") | ret.Contains("Exchange"))
                {
                    MyRegKey.SetValue("ExchActData", MPF.base64Encode(MyRegKey.GetValue("ProductKey").ToString()));
                }
                else
                {
                    try
                    {
                        MPF.report_info("Your Product Key is not authorized to use this software.");
                        // Requests a stop from inside OnStart. Any exception is swallowed, and the
                        // method goes on to the expiry check.
                        this.Stop();
                    }
                    catch
                    {
                    }

                }
            }

            // An end date earlier than now throws. The exception propagates out of OnStart and the
            // service fails to start.
            if (MPF.getEndDate() < DateTime.Now)
            {
                throw new Exception("Your subscription has expired, please renew to continue software usage.");
            }


        }

        /// <summary>
        /// Requests a remote page with the product key appended as a query parameter. It returns
        /// the response text, or "Error" when the request throws, and RegistryCheck treats "Error"
        /// as not authorised.
        /// </summary>
        private string checkUnlock()
        {
            string data = "";
            try
            {
                data = MPF.GetPageContent("https://reseller.lanlevel.com/bocreseller/DIFeatures.aspx?pk=" + MyRegKey.GetValue("ProductKey").ToString());
            }
            catch
            {
                data = "Error";
            }
            return data;
        }

        /// <summary>
        /// Writes the assembly version to a text file and then waits 15 to 75 seconds. It then
        /// sends the product key, the machine name and the version as a query string through
        /// SendURLVersion. Any failure, such as a missing ProductKey value, ends the thread without
        /// a report.
        /// </summary>
        void OutputVersion()
        {
            try
            {
                string version = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version.ToString();
                MPF.SaveTextToFile(version, "RALTAVIOExchangeVersion.txt");
         

                // Now send this info out for stats
                Thread.Sleep(RandomNumber(15000, 75000));
                SendURLVersion("https://reseller.lanlevel.com/bocreseller/DetectVersion.aspx?key=YOUR_STATS_KEY&platform=exchange&pk=" + MyRegKey.GetValue("ProductKey").ToString() + "&cname=" + System.Environment.MachineName.ToString() + "&ver=" + version);

            }
            catch
            {

            }
        }
        /// <summary>
        /// Creates a new Random on each call. Next treats its upper bound as exclusive, so
        /// RandomNumber(15000, 75000) returns 15000 to 74999.
        /// </summary>
        private int RandomNumber(int min, int max)
        {
            Random random = new Random();
            return random.Next(min, max);
        }

        /// <summary>
        /// Sends a GET, reads the body to the end and discards it. Every error is swallowed,
        /// because only the request reaching the server matters.
        /// </summary>
        void SendURLVersion(string url)
        {
            try
            {
                WebRequest wrGETURL;
                wrGETURL = WebRequest.Create(url);
                Stream objStream;
                objStream = wrGETURL.GetResponse().GetResponseStream();
                StreamReader objReader = new StreamReader(objStream);
                objReader.ReadToEnd();
                objReader.Close();
            }
            catch
            {

            }

        }

        /// <summary>
        /// Opens a connection to the RALTAVIO database with the given settings and counts the rows
        /// of status_table. It returns the count as text, or "ERROR" after reporting the exception
        /// when connecting or querying fails.
        /// </summary>
        string checkserver(string PServerType, string PServerIP, string PServerUser, string PServerPassword)
        {

            using (var con = new SqlConnection("DATABASE=RALTAVIO;" + "SERVER=" + PServerIP + ";user id=" + PServerUser + ";password=" + PServerPassword))
            {
                try
                {
                    string myCounts = "0";
                    SqlCommand cmd = new SqlCommand();
                    cmd.Connection = con;
                    con.Open();
                    cmd.CommandText = "select count(*) from status_table";
                    SqlDataReader reader = null;
                    reader = cmd.ExecuteReader();
                    if (reader.Read())
                    {
                        // count(*) yields an int, so GetInt32 reads it directly; 42 rows return
                        // "42". An empty table returns "0", which still passes the OnStart check.
                        myCounts = reader.GetInt32(0).ToString();
                    }
                    con.Close();
                    return myCounts;
                }
                catch (Exception er)
                {
                    System.Diagnostics.StackTrace bt = new System.Diagnostics.StackTrace(er, true);
                    MPF.report_error("CheckServer:" + "An Error was trapped in IxteRex Operator Console." + "\r\n" + bt.GetFrame(0).GetMethod().Name + "\r\n" + er.Message.ToString() + "Line: " + bt.GetFrame(0).GetFileLineNumber() + "Column: " + bt.GetFrame(0).GetFileColumnNumber());
                    return "ERROR";
                }
                finally
                {
                    con.Close();
                    con.Dispose();
                }
            }
        }

        /// <summary>
        /// Appends one UserStatus per readable, non-excluded row to the caller's list and leaves
        /// existing entries in place. Both timer cycles pass a fresh list. Failures are reported
        /// and also written to the message file, and the list keeps whatever rows were added before
        /// the failure.
        /// </summary>
        void getSQLStatus(ref List<UserStatus> MyStatus)
        {

            using (var con = new SqlConnection("DATABASE=RALTAVIO;MAX POOL SIZE=100000;" + "SERVER=" + MPF.PServerIP + ";user id=" + MPF.PServerUser + ";password=" + MPF.PServerPassword))
            {
                int deviceCounter = 0;
                UserStatus myStatus = new UserStatus("", "", "", "", "", "",false);
                try
                {
                    con.Open();
                    SqlCommand myreader = new SqlCommand();
                    myreader.Connection = con;
                    // The first half of the union returns status_table rows with an extension and
                    // a name. The second half adds ad_table extensions that have no devices_table
                    // entry, marked as status IN with empty notes and return date. The ORDER BY
                    // sorts the combined result by extension.
                    myreader.CommandText = "select exten,name,status,notes,returndate from status_table where exten is not null and name is not null union select ext as exten, name, 'IN' as status, '' as notes, '' as returndate from ad_table where ext<>'' and ext is not null and ext <> 'XXXX' and ext not in (select number from devices_table) order by exten";
                    
                    SqlDataReader reader = null;
                    reader = myreader.ExecuteReader();
                    while (reader.Read())
                    {
                        try
                        {
                            // GetString throws on a NULL column, for example a status_table row
                            // whose notes or returndate is NULL. Such a row is dropped by the
                            // catch below without any log entry and takes no part in either cycle.
                            if (!string.IsNullOrEmpty(reader.GetString(0)))
                            {
                                // Excluded extensions never enter the list, so no later step looks
                                // up their address or calendar.
                                if (exclUsers.Contains(reader.GetString(0).ToString()) == false)
                                {
                                    myStatus = new UserStatus(reader.GetString(0).ToString(), reader.GetString(1).ToString(), reader.GetString(2).ToString(), reader.GetString(3).ToString(), reader.GetString(4).ToString(), "",false);
                                    MyStatus.Add(myStatus);
                                    deviceCounter++;
                                }
                            }
                        }
                        catch
                        {

                        }
                    }
                    con.Close();
                    // deviceCounter counts only the rows added, so excluded and unreadable rows
                    // are not part of the "Devices found" figure.
                    cycleLog += "SQL Lookup of Extensions\r\n";
                    cycleLog += deviceCounter.ToString() + " Devices found to check status on\r\n\r\n";
                }
                catch (Exception er)
                {
                    System.Diagnostics.StackTrace bt = new System.Diagnostics.StackTrace(er, true);
                    string msgadd = "getSQLStatus: An Error was trapped in RALTAVIO Exchange Connector." + "\r\n" + bt.GetFrame(0).GetMethod().Name + "\r\n" + er.Message.ToString() + "Line: " + bt.GetFrame(0).GetFileLineNumber() + "Column: " + bt.GetFrame(0).GetFileColumnNumber();
                    MPF.report_error(msgadd);
                    MPF.SaveTextToFile(msgadd, "RALTAVIOExchMessage.txt");
                }
                finally
                {
                    con.Dispose();
                }
            }

        }

        /// <summary>
        /// For one extension, runs an LDAP subtree search for user or userProxy objects whose phone
        /// attribute ends with ext. It copies each result's mail value into the first list record
        /// with exactly that extension. The record is changed in place, so the caller's list
        /// carries the address into the calendar or contact pass. The directory objects are
        /// disposed in finally whether or not the search succeeded.
        /// </summary>
        void getADStatus(ref List<UserStatus> MyStatus, string ext)
        {
            DirectoryEntry entry = null;
            DirectorySearcher search = null;
            SearchResultCollection allusers = null;
            try
            {
                entry = createDirectoryEntry();
                search = new DirectorySearcher(entry);
                // A PageSize above zero makes FindAll use paged results. Directories with more
                // matches than the server's size limit are then still read completely.
                search.PageSize = 1000;
                search.SearchScope = SearchScope.Subtree;
                // The filter value "*" + ext is a suffix match: ext 101 matches 101 and also 5101
                // or 2101. Every matching entry with a mail value writes into the same record, so
                // the last one returned wins. The ext value is inserted into the filter unescaped.
                search.Filter = "(&(objectCategory=*)(|(objectClass=user)(objectClass=userProxy))(" + MPF.IpPhoneField + "=*" + ext + "))";
                search.PropertiesToLoad.Add("cn");
                search.PropertiesToLoad.Add("displayName");
                search.PropertiesToLoad.Add("mail");
                search.PropertiesToLoad.Add(MPF.IpPhoneField);

                allusers = search.FindAll();

                string myExt = "";
                string cn = "";
                string mydisplayname = "";
                int counter = 0;
                try
                {
                    foreach (SearchResult dirresult in allusers)
                    {
                        mydisplayname = "";
                        // Directory results without a cn value are skipped entirely.
                        if (dirresult.Properties["cn"].Count > 0)  // or whatever check you need
                        {
                            try
                            {
                                myExt = ext;

                            }
                            catch
                            {
                                myExt = "";
                            }
                            try
                            {
                                // cn receives the first mail value. An entry without mail throws
                                // here and leaves cn empty, which skips the assignment below.
                                cn = dirresult.Properties["mail"][0].ToString();

                            }
                            catch
                            {
                                cn = "";
                            }
                            mydisplayname = mydisplayname + myExt + ", " + cn;
                            if (!string.IsNullOrEmpty(myExt) && !string.IsNullOrEmpty(cn))
                            {
                                foreach (var item in MyStatus)
                                {
                                    mydisplayname = mydisplayname + "\r\nChecking..." + item.Exten;
                                    try
                                    {
                                        // Stops at the first record with this extension. A second
                                        // record with the same extension later in the list keeps
                                        // an empty Email.
                                        if (item.Exten == myExt)
                                        {
                                            item.Email = cn;
                                            counter++;
                                            cycleLog += "Matched: " + item.Exten + ", " + item.Name + " with " + cn + "\r\n";
                                            break;
                                        }
                                    }
                                    catch
                                    {
                                    }
                                }
                            }
                        }
                    }
                }
                catch
                {
                }

                // Only searches that matched something add a line to cycleLog, so extensions
                // without directory entries do not lengthen the log.
                if (counter > 0)
                {
                    cycleLog += counter.ToString() + " matching Active Directory items found\r\n\r\n";
                }
            }
            catch (Exception er)
            {
                System.Diagnostics.StackTrace bt = new System.Diagnostics.StackTrace(er, true);
                string msg = "getADStatus: An Error was trapped in RALTAVIO Exchange Connector." + "\r\n" + bt.GetFrame(0).GetMethod().Name + "\r\n" + er.Message.ToString() + "Line: " + bt.GetFrame(0).GetFileLineNumber() + "Column: " + bt.GetFrame(0).GetFileColumnNumber();
                MPF.report_error(msg);
                MPF.SaveTextToFile(msg, "RALTAVIOExchMessage.txt");
            }
            finally
            {
                if (allusers != null) { allusers.Dispose(); }
                if (search != null) { search.Dispose(); }
                if (entry != null) { entry.Dispose(); }
            }

        }

        /// <summary>
        /// Finds directory users whose phone attribute ends in ext. For each result with a cn, when
        /// the list holds a record with that exact extension, it overwrites that extension's
        /// AD_table row with thirteen column values taken from the directory. Values are stripped
        /// of apostrophes and limited in length before they are placed in the statement. Errors
        /// outside the inner loop are reported and written to the message file.
        /// </summary>
        void updateADTable(ref List<UserStatus> MyStatus, string ext)
        {
            try
            {

                DirectorySearcher search = new DirectorySearcher(createDirectoryEntry());
                search.PageSize = 1000;
                search.SearchScope = SearchScope.Subtree;
                search.Filter = "(&(objectCategory=*)(|(objectClass=user)(objectClass=userProxy))(" + MPF.IpPhoneField + "=*" + ext + "))";
                search.PropertiesToLoad.Add("cn");
                search.PropertiesToLoad.Add("displayName");
                search.PropertiesToLoad.Add("mail");
                search.PropertiesToLoad.Add("ipphone");
                search.PropertiesToLoad.Add("company");
                search.PropertiesToLoad.Add("homephone");
                search.PropertiesToLoad.Add("location");
                search.PropertiesToLoad.Add("manager");
                search.PropertiesToLoad.Add("mobile");
                search.PropertiesToLoad.Add(MPF.IpPhoneField);
                search.PropertiesToLoad.Add("department");
                search.PropertiesToLoad.Add("pager");
                search.PropertiesToLoad.Add("facsimileTelephoneNumber");
                search.PropertiesToLoad.Add("telephoneNumber");
                search.PropertiesToLoad.Add("physicalDeliveryOfficeName");
                search.PropertiesToLoad.Add("title");

                SearchResultCollection allusers = search.FindAll();

                string myExt = "";
                string mail = "";
                string company = "";
                string home = "";
                string location = "";
                string manager = "";
                string mobile = "";
                string department = "";
                string pager = "";
                string fax = "";
                string telephone = "";
                string office = "";
                string title = "";
                string dName = "";

                try
                {
                    foreach (SearchResult dirresult in allusers)
                    {
                        if (dirresult.Properties["cn"].Count > 0)  // or whatever check you need
                        {
                            try
                            {
                                myExt = ext;

                                
                            }
                            catch
                            {
                                myExt = "";
                            }
                            try
                            {
                                mail = dirresult.Properties["mail"][0].ToString();
                                try
                                {
                                    // Apostrophes are removed because every value is wrapped in
                                    // single quotes in the SQL text. Mail longer than 200
                                    // characters is cut to 199, so a value of exactly 200
                                    // characters stays whole.
                                    mail = mail.Replace("'", "");
                                    if (mail.Length > 200)
                                    {
                                        mail = mail.Substring(0, 199);
                                    }
                                }
                                catch
                                {
                                }
                                
                            }
                            catch
                            {
                                mail = "";
                            }

                            try
                            {
                                dName = dirresult.Properties["displayName"][0].ToString();
                                if (dName.Length > 0)
                                {
                                    // Handles a display name stored in DN form. "CN=Lee,CN=Users"
                                    // yields "Lee", the text between the first "CN=" and the next
                                    // ",CN=". Backslashes are then removed, and the result is
                                    // limited to 49 characters when it is longer than 50.
                                    if (dName.Contains(",CN="))
                                    {
                                        dName = GetStringInBetween("CN=", ",CN=", dName, false, false)[0];
                                    }
                                    dName = dName.Replace("\\", "");
                                }
                                try
                                {
                                    dName = dName.Replace("'", "");
                                    if (dName.Length > 50)
                                    {
                                        dName = dName.Substring(0, 49);
                                    }
                                }
                                catch
                                {
                                }
                                
                            }
                            catch
                            {
                                dName = "";
                            }
                            try
                            {
                                company = dirresult.Properties["company"][0].ToString();
                                try
                                {
                                    company = company.Replace("'", "");
                                    if (company.Length > 50)
                                    {
                                        company = company.Substring(0, 49);
                                    }
                                }
                                catch
                                {
                                }
                                
                            }
                            catch
                            {
                                company = "";
                            }

                            try
                            {
                                home = dirresult.Properties["homephone"][0].ToString();
                                try
                                {
                                    home = home.Replace("'", "");
                                    if (home.Length > 50)
                                    {
                                        home = home.Substring(0, 49);
                                    }
                                }
                                catch
                                {
                                }
                                
                            }
                            catch
                            {
                                home = "";
                            }

                            try
                            {
                                location = dirresult.Properties["location"][0].ToString();
                                try
                                {
                                    location = location.Replace("'", "");
                                    if (location.Length > 50)
                                    {
                                        location = location.Substring(0, 49);
                                    }
                                }
                                catch
                                {
                                }
                                
                            }
                            catch
                            {
                                location = "";
                            }
                            try
                            {
                                manager = dirresult.Properties["manager"][0].ToString();
                                if (manager.Length > 0)
                                {
                                    // Takes the manager's CN from the DN. For "CN=Last\,
                                    // First,OU=Staff,DC=x", the first cut stops at the escaped
                                    // comma and gives "Last\". Because that contains a backslash,
                                    // the DN is cut again up to ",OU", giving "Last\, First", and
                                    // removing the backslash yields "Last, First".
                                    manager = GetStringInBetween("CN=", ",", manager, false, false)[0];
                                    try
                                    {
                                        if (manager.Contains("\\"))
                                        {
                                            manager = dirresult.Properties["manager"][0].ToString();
                                            manager = GetStringInBetween("CN=", ",OU", manager, false, false)[0];
                                            manager = manager.Replace("\\", "");
                                        }
                                    }
                                    catch
                                    {
                                    }
                                    
                                }
                                try
                                {
                                    manager = manager.Replace("'", "");
                                    if (manager.Length > 50)
                                    {
                                        manager = manager.Substring(0, 49);
                                    }
                                }
                                catch
                                {
                                }
                                
                            }
                            catch
                            {
                                manager = "";
                            }

                            try
                            {
                                mobile = dirresult.Properties["mobile"][0].ToString();
                                try
                                {
                                    mobile = mobile.Replace("'", "");
                                    if (mobile.Length > 50)
                                    {
                                        mobile = mobile.Substring(0, 49);
                                    }
                                }
                                catch
                                {
                                }
                                
                            }
                            catch
                            {
                                mobile = "";
                            }

                            try
                            {
                                department = dirresult.Properties["department"][0].ToString();
                                try
                                {
                                    department = department.Replace("'", "");
                                    if (department.Length > 50)
                                    {
                                        department = department.Substring(0, 49);
                                    }
                                }
                                catch
                                {
                                }
                                
                            }
                            catch
                            {
                                department = "";
                            }

                            try
                            {
                                pager = dirresult.Properties["pager"][0].ToString();
                                try
                                {
                                    pager = pager.Replace("'", "");
                                    if (pager.Length > 50)
                                    {
                                        pager = pager.Substring(0, 49);
                                    }
                                }
                                catch
                                {
                                }
                                
                            }
                            catch
                            {
                                pager = "";
                            }
                            try
                            {
                                office = dirresult.Properties["physicalDeliveryOfficeName"][0].ToString();
                                try
                                {
                                    office = office.Replace("'", "");
                                    if (office.Length > 50)
                                    {
                                        office = office.Substring(0, 49);
                                    }
                                }
                                catch
                                {
                                }
                                
                            }
                            catch
                            {
                                office = "";
                            }

                            try
                            {
                                fax = dirresult.Properties["facsimileTelephoneNumber"][0].ToString();
                                try
                                {
                                    fax = fax.Replace("'", "");
                                    if (fax.Length > 50)
                                    {
                                        fax = fax.Substring(0, 49);
                                    }
                                }
                                catch
                                {
                                }
                                
                            }
                            catch
                            {
                                fax = "";
                            }

                            try
                            {
                                telephone = dirresult.Properties["telephoneNumber"][0].ToString();
                                try
                                {
                                    telephone = telephone.Replace("'", "");
                                    if (telephone.Length > 50)
                                    {
                                        telephone = telephone.Substring(0, 49);
                                    }
                                }
                                catch
                                {
                                }
                                
                            }
                            catch
                            {
                                telephone = "";
                            }

                            try
                            {
                                title = dirresult.Properties["title"][0].ToString();
                                try
                                {
                                    title = title.Replace("'", "");
                                    if (title.Length > 50)
                                    {
                                        title = title.Substring(0, 49);
                                    }
                                }
                                catch
                                {
                                }
                                
                            }
                            catch
                            {
                                title = "";
                            }
                            //lets lookup the extension state in the list


                            if (!string.IsNullOrEmpty(myExt))
                            {
                                // Only extensions present in the caller's list are updated. Only
                                // one update runs per directory result, because the loop stops at
                                // the first record that matches.
                                foreach (var item in MyStatus)
                                {
                                    try
                                    {
                                        if (item.Exten == myExt)
                                        {
                                            // MPF.RunSQLScript receives the server, the user, the
                                            // password, the database name and the statement. The
                                            // WHERE clause targets ext, while the iphone column is
                                            // set to the searched extension.
                                            MPF.RunSQLScript(MPF.PServerIP, MPF.PServerUser, MPF.PServerPassword, "RALTAVIO", "update AD_table set title='" + title + "', department='" + department + "', company='" + company + "', home='" + home + "', pager='" + pager + "', mobile='" + mobile + "', fax='" + fax + "', iphone='" + myExt + "', manager='" + manager + "', office='" + office + "', email='" + mail + "', telephone='" + telephone + "', location='" + location + "' where ext = '" + myExt + "'");
                                            
                                            break;
                                        }
                                    }
                                    catch
                                    {
                                    }
                                }
                            }


                        }
                    }
                }
                catch
                {
                }
            }
            catch (Exception er)
            {
                System.Diagnostics.StackTrace bt = new System.Diagnostics.StackTrace(er, true);
                string msg = "updateADTable: An Error was trapped in RALTAVIO Exchange Connector." + "\r\n" + bt.GetFrame(0).GetMethod().Name + "\r\n" + er.Message.ToString() + "Line: " + bt.GetFrame(0).GetFileLineNumber() + "Column: " + bt.GetFrame(0).GetFileColumnNumber();
                MPF.report_error(msg);
                MPF.SaveTextToFile(msg, "RALTAVIOExchMessage.txt");
            }

        }

        /// <summary>
        /// Builds the DirectoryEntry that every LDAP search here starts from. The user name comes
        /// from ADUser and the base64-decoded password from ADPassword. A missing ADDomainName,
        /// ADUser, ADPassword, ADFQDN or ADLDAPTail value makes ToString throw, and the exception
        /// goes to the caller's catch.
        /// </summary>
        DirectoryEntry createDirectoryEntry()
        {
            // create and return new LDAP connection with desired settings 
            DirectoryEntry ldapConnection = new DirectoryEntry(MyRegKey.GetValue("ADDomainName").ToString(), MyRegKey.GetValue("ADUser").ToString(), MPF.base64Decode(MyRegKey.GetValue("ADPassword").ToString()));
            ldapConnection.Path = "LDAP://" + MyRegKey.GetValue("ADFQDN").ToString() + "/" + MyRegKey.GetValue("ADLDAPTail").ToString();
            ldapConnection.AuthenticationType = AuthenticationTypes.Secure;
            try
            {
                // LDAPUseLDS "1" switches to AuthenticationTypes.None. A missing value throws
                // inside the try and leaves Secure in place. LDAPSsl is checked afterwards, so "1"
                // in both settings ends with Encryption.
                if (MyRegKey.GetValue("LDAPUseLDS").ToString() == "1")
                {
                    ldapConnection.AuthenticationType = AuthenticationTypes.None;
                }
            }
            catch
            {

            }
            try
            {
                if (MyRegKey.GetValue("LDAPSsl").ToString() == "1")
                {
                    ldapConnection.AuthenticationType = AuthenticationTypes.Encryption;
                }
            }
            catch
            {

            }
            return ldapConnection;
        }

        /// <summary>
        /// Processes one list of users against Exchange. It builds its own ExchangeService from the
        /// registry settings, so parallel workers never share a binding. For each addressed,
        /// non-excluded user, it first rebuilds that extension's calendar_table rows and then sets
        /// the status_table row from the appointment in progress right now. Errors for one user are
        /// reported and the loop moves on to the next.
        /// </summary>
        void getCALStatus(ref List<UserStatus> MyStatus)
        {
            try
            {
                System.Threading.Thread.CurrentThread.CurrentCulture = new System.Globalization.CultureInfo("en-US");
            }
            catch
            {

            }
            // In a parallel pass every worker appends this line, so the log shows it once per
            // chunk.
            cycleLog += "Scanning Exchange Calendars for Changes\r\n";

            // Use this to set Exchange Version. Otherwise use the one created in the setup
            string exchver = MyRegKey.GetValue("ExchVer").ToString();
            string exchuser = MyRegKey.GetValue("ExchUser").ToString();
            string exchpass = MPF.base64Decode(MyRegKey.GetValue("ExchPassword").ToString());
            string exchdomain = MyRegKey.GetValue("ExchDomain").ToString();
            string exchpath = MyRegKey.GetValue("ExchPath").ToString();
            ExchangeService binding = new ExchangeService();
            try
            {
                // Each call resets the shared counter. In a parallel pass, the count each worker
                // reports therefore depends on when the other workers reset it.
                calcount = 0;
                if (exchver == "2007")
                {
                    binding = new ExchangeService(ExchangeVersion.Exchange2007_SP1);
                }
                else if (exchver == "2007_SP1")
                {
                    binding = new ExchangeService(ExchangeVersion.Exchange2007_SP1);
                }
                else if (exchver == "2010")
                {
                    binding = new ExchangeService(ExchangeVersion.Exchange2010);
                }
                else if (exchver == "2010_SP1")
                {
                    binding = new ExchangeService(ExchangeVersion.Exchange2010_SP1);
                }
                else if (exchver == "2010_SP2")
                {
                    binding = new ExchangeService(ExchangeVersion.Exchange2010_SP2);
                }
                else if (exchver == "2013")
                {
                    binding = new ExchangeService(ExchangeVersion.Exchange2013);
                }
                else if (exchver == "2013_SP1")
                {
                    binding = new ExchangeService(ExchangeVersion.Exchange2013_SP1);
                }
                else
                {
                    binding = new ExchangeService(ExchangeVersion.Exchange2007_SP1);
                }

                binding.Credentials = new NetworkCredential(exchuser, exchpass, exchdomain);
                binding.PreAuthenticate = true;
                binding.Url = new Uri(exchpath);
                binding.TraceEnabled = true;
            }
            catch (Exception eat)
            {
                System.Diagnostics.StackTrace bt7 = new System.Diagnostics.StackTrace(eat, true);
                string msgadd = "getCALStatus:Make Exchange Connection: An Error was trapped in RALTAVIO Exchange Connector." + "\r\n" + bt7.GetFrame(0).GetMethod().Name + "\r\n" + eat.Message.ToString() + "Line: " + bt7.GetFrame(0).GetFileLineNumber() + "Column: " + bt7.GetFrame(0).GetFileColumnNumber();
                MPF.report_error(msgadd);
                MPF.SaveTextToFile(msgadd, "RALTAVIOExchMessage.txt");
            }
            
            // Both variables are declared once outside the loop. aptmp is set to null before each
            // lookup, so a failed lookup never leaves the previous user's appointment in place.
            Appointment aptmp = null;
            string mynotes = "";
            try
            {
                foreach (var item in MyStatus)
                {
                    try
                    {
                        if (exclUsers.Contains(item.Exten) == false)
                        {
                            try
                            {
                                if (!string.IsNullOrEmpty(item.Email) && !string.IsNullOrEmpty(item.Exten))
                                {
                                    try
                                    {
                                        // The calendar rows are rebuilt before the status is
                                        // decided. A failure in ProcessCalendar is swallowed, so
                                        // the status update below still runs.
                                        ProcessCalendar(ref binding, item.Email, item.Exten);
                                    }
                                    catch
                                    {
                                    }
                                    try
                                    {
                                        aptmp = null;
                                        // Returns the appointment in progress right now, or null
                                        // when there is none or the lookup failed. Both of those
                                        // cases take the else branch at the bottom.
                                        aptmp = GetCurrentCalendarItem(ref binding, item.Email);


                                        //We need to set the status here based on information we have
                                        if (aptmp != null)
                                        {
                                            // Transitions are chosen from the Status read at the
                                            // start of the cycle together with the appointment's
                                            // free/busy value. Only IN, OUT and EXCDND are ever
                                            // written here.
                                            if (item.Status == "IN")
                                            {
                                                // For a user who is IN, OOF moves the row to OUT and
                                                // Busy moves it to EXCDND. Both store the
                                                // appointment's end as the return date. Tentative or
                                                // Free leaves an IN user unchanged.
                                                if (aptmp.LegacyFreeBusyStatus.ToString() == "OOF" | aptmp.LegacyFreeBusyStatus.ToString() == "Busy")
                                                {
                                                    if (aptmp.LegacyFreeBusyStatus.ToString() == "OOF")
                                                    {
                                                        // The notes list start, end, the meeting and
                                                        // recurring flags and the free/busy value. Times use
                                                        // the "f" pattern, full date with short time, in the
                                                        // thread's en-US culture, and the return date uses
                                                        // the same pattern.
                                                        mynotes = "Exchange Calendar Event\r\n Start:" + aptmp.Start.ToLocalTime().ToString("f") + "\r\n End:" + aptmp.End.ToLocalTime().ToString("f") + "\r\n Is Meeting:" + aptmp.IsMeeting.ToString() + "\r\n Is Recurring:" + aptmp.IsRecurring.ToString() + "\r\n Free / Busy:" + aptmp.LegacyFreeBusyStatus.ToString();
                                                        MPF.RunSQLScript(MPF.PServerIP, MPF.PServerUser, MPF.PServerPassword, "RALTAVIO", "update status_table set status='OUT', notes='" + mynotes + "', returndate='" + aptmp.End.ToLocalTime().ToString("f") + "' where exten='" + item.Exten + "'");
                                                        cycleLog += "Changed Status to OUT : " + item.Exten + ", " + item.Name + "\r\n";
                                                    }
                                                    if (aptmp.LegacyFreeBusyStatus.ToString() == "Busy")
                                                    {
                                                        mynotes = "Exchange Calendar Event\r\n Start:" + aptmp.Start.ToLocalTime().ToString("f") + "\r\n End:" + aptmp.End.ToLocalTime().ToString("f") + "\r\n Is Meeting:" + aptmp.IsMeeting.ToString() + "\r\n Is Recurring:" + aptmp.IsRecurring.ToString() + "\r\n Free / Busy:" + aptmp.LegacyFreeBusyStatus.ToString();
                                                        MPF.RunSQLScript(MPF.PServerIP, MPF.PServerUser, MPF.PServerPassword, "RALTAVIO", "update status_table set status='EXCDND', notes='" + mynotes + "', returndate='" + aptmp.End.ToLocalTime().ToString("f") + "' where exten='" + item.Exten + "'");
                                                        cycleLog += "Changed Status to DND : " + item.Exten + ", " + item.Name + "\r\n";
                                                    }
                                                }
                                            }
                                            else if (aptmp.LegacyFreeBusyStatus.ToString() == "Tentative" | aptmp.LegacyFreeBusyStatus.ToString() == "Free")
                                            {
                                                MPF.RunSQLScript(MPF.PServerIP, MPF.PServerUser, MPF.PServerPassword, "RALTAVIO", "update status_table set status='IN', notes='', returndate='' where exten='" + item.Exten + "'");
                                                cycleLog += "Changed Status to IN : " + item.Exten + ", " + item.Name + "\r\n";
                                            }
                                            else
                                            {
                                                // For a user not IN with a Busy or OOF appointment,
                                                // the row is rewritten on every tick even when it
                                                // already has that status, refreshing the notes and
                                                // return date from the current appointment.
                                                if (aptmp.LegacyFreeBusyStatus.ToString() == "OOF")
                                                {
                                                    mynotes = "Exchange Calendar Event\r\n Start:" + aptmp.Start.ToLocalTime().ToString("f") + "\r\n End:" + aptmp.End.ToLocalTime().ToString("f") + "\r\n Is Meeting:" + aptmp.IsMeeting.ToString() + "\r\n Is Recurring:" + aptmp.IsRecurring.ToString() + "\r\n Free / Busy:" + aptmp.LegacyFreeBusyStatus.ToString();
                                                    MPF.RunSQLScript(MPF.PServerIP, MPF.PServerUser, MPF.PServerPassword, "RALTAVIO", "update status_table set status='OUT', notes='" + mynotes + "', returndate='" + aptmp.End.ToLocalTime().ToString("f") + "' where exten='" + item.Exten + "'");
                                                    cycleLog += "Changed Status to OUT : " + item.Exten + ", " + item.Name + "\r\n";
                                                }
                                                if (aptmp.LegacyFreeBusyStatus.ToString() == "Busy")
                                                {
                                                    mynotes = "Exchange Calendar Event\r\n Start:" + aptmp.Start.ToLocalTime().ToString("f") + "\r\n End:" + aptmp.End.ToLocalTime().ToString("f") + "\r\n Is Meeting:" + aptmp.IsMeeting.ToString() + "\r\n Is Recurring:" + aptmp.IsRecurring.ToString() + "\r\n Free / Busy:" + aptmp.LegacyFreeBusyStatus.ToString();
                                                    MPF.RunSQLScript(MPF.PServerIP, MPF.PServerUser, MPF.PServerPassword, "RALTAVIO", "update status_table set status='EXCDND', notes='" + mynotes + "', returndate='" + aptmp.End.ToLocalTime().ToString("f") + "' where exten='" + item.Exten + "'");
                                                    cycleLog += "Changed Status to DND : " + item.Exten + ", " + item.Name + "\r\n";
                                                }
                                            }
                                        }
                                        else
                                        {
                                            // With no appointment in progress, only OUT and EXCDND
                                            // return to IN. Any other status is left as it is.
                                            if (item.Status == "OUT" | item.Status == "EXCDND")
                                            {
                                                MPF.RunSQLScript(MPF.PServerIP, MPF.PServerUser, MPF.PServerPassword, "RALTAVIO", "update status_table set status='IN', notes='', returndate='' where exten='" + item.Exten + "'");
                                                cycleLog += "Changed Status to IN : " + item.Exten + ", " + item.Name + "\r\n";
                                            }
                                        }
                                    }
                                    catch (Exception erz)
                                    {
                                        System.Diagnostics.StackTrace bt2 = new System.Diagnostics.StackTrace(erz, true);
                                        string msgadd = "getCALStatus: An Error was trapped in RALTAVIO Exchange Connector." + "\r\n" + bt2.GetFrame(0).GetMethod().Name + "\r\n" + erz.Message.ToString() + "Line: " + bt2.GetFrame(0).GetFileLineNumber() + "Column: " + bt2.GetFrame(0).GetFileColumnNumber();
                                        MPF.report_error(msgadd);
                                        MPF.SaveTextToFile(msgadd, "RALTAVIOExchMessage.txt");
                                    }

                                }
                            }
                            catch (Exception ead)
                            {
                                System.Diagnostics.StackTrace bt2 = new System.Diagnostics.StackTrace(ead, true);
                                string msgadd = "getCALStatus:Make Exchange Connection: An Error was trapped in RALTAVIO Exchange Connector." + "\r\n" + bt2.GetFrame(0).GetMethod().Name + "\r\n" + ead.Message.ToString() + "Line: " + bt2.GetFrame(0).GetFileLineNumber() + "Column: " + bt2.GetFrame(0).GetFileColumnNumber();
                                MPF.report_error(msgadd);
                                MPF.SaveTextToFile(msgadd, "RALTAVIOExchMessage.txt");
                            }


                        }
                        else
                        {
                            // Logs each excluded extension found in the list. getSQLStatus already
                            // drops extensions that exclUsers held when it ran.
                            cycleLog += "Skipping Exluded : " + item.Exten + ", " + item.Name + "\r\n";
                        }
                    }
                    catch
                    {
                    }
                }
            }
            catch (Exception eaf)
            {
                System.Diagnostics.StackTrace bt7 = new System.Diagnostics.StackTrace(eaf, true);
                string msgadd = "getCALStatus:Make Exchange Connection: An Error was trapped in RALTAVIO Exchange Connector." + "\r\n" + bt7.GetFrame(0).GetMethod().Name + "\r\n" + eaf.Message.ToString() + "Line: " + bt7.GetFrame(0).GetFileLineNumber() + "Column: " + bt7.GetFrame(0).GetFileColumnNumber();
                MPF.report_error(msgadd);
                MPF.SaveTextToFile(msgadd, "RALTAVIOExchMessage.txt");
            }
            try
            {
                // Reports the shared counter after this list is done. In a parallel pass each
                // worker makes its own report.
                MPF.report_info("Calendar Items Updated: " + calcount.ToString());
            }
            catch
            {

            }
        }

        /// <summary>
        /// Returns the calendar entry that decides the user's current status. Trace: for
        /// overlapping appointments returned as Free A, Busy B, OOF C, the result is C; for
        /// Tentative A, Free B, it is A. The first appointment is taken and then replaced by each
        /// later Busy or OOF one, so the last Busy or OOF wins and the first item is kept
        /// otherwise.
        /// </summary>
        Appointment GetCurrentCalendarItem(ref ExchangeService binding, string emailAddress)
        {
            Appointment myOldestAppointment = null;
            try
            {
                // Start and end are both now, so the view returns only appointments that overlap
                // this instant, up to 100 of them.
                CalendarView cView = new CalendarView(DateTime.Now.AddDays(0), DateTime.Now.AddDays(0), 100);
                // Impersonation is set on the caller's binding and stays set after this method
                // returns. Each user's calls set it again before searching.
                binding.ImpersonatedUserId = new ImpersonatedUserId(ConnectingIdType.SmtpAddress, emailAddress);


                // Send the request to get calendar events.
                foreach (Appointment ap in binding.FindAppointments(WellKnownFolderName.Calendar, cView).Items)
                {
                    try
                    {
                        if (myOldestAppointment == null)
                        {
                            myOldestAppointment = ap;
                        }
                        else
                        {
                            Appointment xap = ap;
                            if (xap.LegacyFreeBusyStatus.ToString() == "Busy" | xap.LegacyFreeBusyStatus.ToString() == "OOF")
                            {

                                myOldestAppointment = xap;
                            }

                        }
                    }
                    catch (Exception erc)
                    {
                        System.Diagnostics.StackTrace bt = new System.Diagnostics.StackTrace(erc, true);
                        string msg = "getCurrentCalendarItem: An Error was trapped in RALTAVIO Exchange Connector." + "\r\n" + bt.GetFrame(0).GetMethod().Name + "\r\n" + erc.Message.ToString() + "Line: " + bt.GetFrame(0).GetFileLineNumber() + "Column: " + bt.GetFrame(0).GetFileColumnNumber();
                        MPF.report_error(msg);
                        MPF.SaveTextToFile(msg, "RALTAVIOExchMessage.txt");
                        // Returning null makes getCALStatus treat the user as having no current
                        // appointment, so an OUT or EXCDND row is set back to IN.
                        return null;
                    }
                }
            }
            catch (Exception er)
            {
                System.Diagnostics.StackTrace bt = new System.Diagnostics.StackTrace(er, true);
                string msg = "getCurrentCalendarItem: An Error was trapped in RALTAVIO Exchange Connector." + "\r\n" + bt.GetFrame(0).GetMethod().Name + "\r\n" + er.Message.ToString() + "Line: " + bt.GetFrame(0).GetFileLineNumber() + "Column: " + bt.GetFrame(0).GetFileColumnNumber();
                MPF.report_error(msg);
                MPF.SaveTextToFile(msg, "RALTAVIOExchMessage.txt");
            }
            return myOldestAppointment;
        }

        /// <summary>
        /// Replaces all calendar_table rows for one extension with the mailbox's appointments from
        /// now through ExchCalendarDays ahead. Each appointment becomes one row with subject,
        /// location, local start and end times, four flags, the free/busy value and optional body
        /// text. Any failure for one appointment is reported and the next one is processed.
        /// </summary>
        void ProcessCalendar(ref ExchangeService binding,string emailAddress,string myext)
        {
            // Empty out what is there for this extension for future calendar items
            MPF.RunSQLScript(MPF.PServerIP, MPF.PServerUser, MPF.PServerPassword, "RALTAVIO", "delete from calendar_table where ext='" + myext + "'");
            // Declared once for all appointments, so a value that is not reassigned carries over.
            // The subject stays "MS Exchange Event" while ShowSubject is off, and notes stays
            // empty while ShowMessage is off. A failure while building the subject keeps the
            // previous appointment's subject.
            string meetingsubject, location, startdate, enddate, ismeeting, isallday, isrecurring,isonlinemeeting, freebusy, notes;
            meetingsubject = "MS Exchange Event";
            location = "";
            startdate = "";
            enddate = "";
            ismeeting = "";
            isallday = "";
            isonlinemeeting = "";
            isrecurring = "";
            freebusy = "";
            notes = "";

            try
            {
                binding.ImpersonatedUserId = new ImpersonatedUserId(ConnectingIdType.SmtpAddress, emailAddress);
                // Search for calendar items for the next X days
                CalendarView cView = new CalendarView(DateTime.Now.AddDays(0), DateTime.Now.AddDays(Convert.ToDouble(MyRegKey.GetValue("ExchCalendarDays").ToString())), 1000);
                // Send the request to get calendar events.
                foreach (Appointment ap in binding.FindAppointments(WellKnownFolderName.Calendar, cView).Items)
                {
                    Appointment meeting = ap;
                    try
                    {
                        try
                        {
                            try
                            {
                                if (MPF.ShowSubject)
                                {
                                    if (meeting.Sensitivity == Sensitivity.Private)
                                    {
                                        meetingsubject = "MSEXC:Private";
                                    }
                                    else
                                    {
                                        // The subject is prefixed with "MSEXC:" and stripped of
                                        // apostrophes. A result longer than 49 characters is cut
                                        // to 49, so a 60-character subject keeps its first 49.
                                        // Private appointments show only "MSEXC:Private".
                                        meetingsubject = "MSEXC:" + meeting.Subject.ToString();
                                    }
                                    meetingsubject = meetingsubject.Replace("'", "");
                                    if (meetingsubject.Length > 49)
                                    {
                                        meetingsubject = meetingsubject.Substring(0, 49);
                                    }
                                }
                            }
                            catch
                            {
                                
                            }
                            
                            try
                            {
                                if (MPF.ShowMessage)
                                {
                                    string notetemp = "";
                                    if (meeting.Sensitivity == Sensitivity.Private)
                                    {
                                        notetemp = "Private";
                                    }
                                    else
                                    {
                                        // The body is fetched only for non-private appointments
                                        // and only while ShowMessage is on. Empty text becomes an
                                        // empty notes value.
                                        notetemp = GetMeetingBody(ref binding, ref meeting);
                                    }
                                    if (!string.IsNullOrEmpty(notetemp))
                                    {
                                        notes = notetemp;
                                        notes = notes.Replace("'", "");
                                        if (notes.Length > 2000)
                                        {
                                            // Body text longer than 2000 characters is cut to
                                            // 1999, and a value of exactly 2000 stays whole.
                                            notes = notes.Substring(0, 1999);
                                        }

                                    }
                                    else
                                    {
                                        notes = "";
                                    }
                                }
                            }
                            catch (Exception erm)
                            {
                                // Clears the notes so a failed body fetch does not reuse the
                                // previous appointment's text.
                                MPF.report_error(erm.Message.ToString());
                                notes = "";
                            }


                            try
                            {
                                if (meeting.Sensitivity == Sensitivity.Private)
                                {
                                    location = "Private";
                                }
                                else
                                {
                                    location = meeting.Location.ToString();
                                }
                            }
                            catch
                            {
                                location = "Not Specified";
                            }
                            try
                            {
                                // The two passes collapse runs of spaces partially: four spaces
                                // become one, and eight become two. The location is then limited
                                // to 49 characters when it is longer than 50.
                                location = location.Replace("  ", " ");
                                location = location.Replace("  ", " ");
                                if (location.Length > 50)
                                {
                                    location = location.Substring(0, 49);
                                }
                            }
                            catch
                            {
                            }


                            try
                            {
                                // Formatted in the thread's culture, which getCALStatus set to
                                // en-US. Below, Convert.ToDateTime parses the text back in that
                                // same culture.
                                startdate = meeting.Start.ToLocalTime().ToString();
                                enddate = meeting.End.ToLocalTime().ToString();
                            }
                            catch
                            {
                                startdate = "";
                                enddate = "";
                            }
                            try
                            {
                                if (meeting.IsMeeting)
                                {
                                    ismeeting = "True";
                                }
                                else
                                {
                                    ismeeting = "False";
                                }

                            }
                            catch
                            {
                                ismeeting = "False";
                            }
                            try
                            {
                                if (meeting.IsAllDayEvent)
                                {
                                    isallday = "True";
                                }
                                else
                                {
                                    isallday = "False";
                                }
                            }
                            catch
                            {
                                isallday = "False";
                            }

                            try
                            {
                                if (meeting.IsRecurring)
                                {
                                    isrecurring = "True";
                                }
                                else
                                {
                                    isrecurring = "False";
                                }
                            }
                            catch
                            {
                                isrecurring = "False";
                            }
                            try
                            {
                                if (meeting.IsOnlineMeeting)
                                {
                                    isonlinemeeting = "True";
                                }
                                else
                                {
                                    isonlinemeeting = "False";
                                }
                            }
                            catch
                            {
                                isonlinemeeting = "False";
                            }

                            try
                            {
                                freebusy = meeting.LegacyFreeBusyStatus.ToString();
                            }
                            catch
                            {
                                // An unreadable free/busy value is stored as Free.
                                freebusy = "Free";
                            }
                            // An empty location is stored as "Not Specified", and apostrophes are
                            // removed before it is quoted in the insert.
                            if (String.IsNullOrEmpty(location))
                            {
                                location = "Not Specified";
                            }
                            location = location.Replace("'", "");
                            // When the start could not be read, startdate is empty and
                            // Convert.ToDateTime throws. The row is then skipped and the catch
                            // below reports the appointment.
                            MPF.RunSQLScript(MPF.PServerIP, MPF.PServerUser, MPF.PServerPassword, "RALTAVIO", "insert into calendar_table(ext,event,location,startdate,enddate,ismeeting,isallday,isrecurring,isonlinemeeting,freebusy,notes) values ('" + myext + "','" + meetingsubject + "','" + location + "','" + convertoUSDate(Convert.ToDateTime(startdate)) + "','" + convertoUSDate(Convert.ToDateTime(enddate)) + "','" + ismeeting + "','" + isallday + "','" + isrecurring +"','" + isonlinemeeting + "','" + freebusy + "','" + notes + "')");
                            try
                            {
                                // Counts only appointments whose insert call returned without
                                // throwing.
                                calcount++;
                            }
                            catch
                            {

                            }
                               
                        }
                        catch
                        {
                            // If reading Subject throws here as well, the outer catch reports that
                            // exception with a stack trace instead.
                            MPF.report_error("Error Adding CAL Item for " + myext + ", " + meeting.Subject.ToString());

                        }
                    }
                    catch (Exception er)
                    {
                        System.Diagnostics.StackTrace bt = new System.Diagnostics.StackTrace(er, true);
                        string msg = "ProcessCalendarItem: An Error was trapped in RALTAVIO Exchange Connector." + "\r\n" + bt.GetFrame(0).GetMethod().Name + "\r\n" + er.Message.ToString() + "Line: " + bt.GetFrame(0).GetFileLineNumber() + "Column: " + bt.GetFrame(0).GetFileColumnNumber();
                        MPF.report_error(msg);
                        MPF.SaveTextToFile(msg, "RALTAVIOExchMessage.txt");
                    }
                }
            }
            catch (Exception er)
            {
                System.Diagnostics.StackTrace bt = new System.Diagnostics.StackTrace(er, true);
                string msg = "ProcessCalendar: An Error was trapped in RALTAVIO Exchange Connector." + "\r\n" + bt.GetFrame(0).GetMethod().Name + "\r\n" + er.Message.ToString() + "Line: " + bt.GetFrame(0).GetFileLineNumber() + "Column: " + bt.GetFrame(0).GetFileColumnNumber();
                MPF.report_error(msg);
                MPF.SaveTextToFile(msg, "RALTAVIOExchMessage.txt");
            }
        }

        /// <summary>
        /// The appointments from FindAppointments do not include the body. Load makes a further
        /// server call to fetch the full property set. The returned MessageBody converts implicitly
        /// to its text.
        /// </summary>
        string GetMeetingBody(ref ExchangeService binding, ref Appointment meeting)
        {
            meeting.Load();
            meeting.Body.BodyType = BodyType.Text;
            return meeting.Body;
        }

        /// <summary>
        /// Contact counterpart of getCALStatus. It builds its own ExchangeService from the registry
        /// settings, resets concount, and passes each record that has both an address and an
        /// extension to ProcessContact. A failure for one mailbox skips that mailbox only.
        /// </summary>
        void getCONTACTStatus(ref List<UserStatus> MyStatus)
        {
            cycleLog += "Scanning Exchange Contacts and Importing\r\n";
            string exchver = MyRegKey.GetValue("ExchVer").ToString();
            string exchuser = MyRegKey.GetValue("ExchUser").ToString();
            string exchpass = MPF.base64Decode(MyRegKey.GetValue("ExchPassword").ToString());
            string exchdomain = MyRegKey.GetValue("ExchDomain").ToString();
            string exchpath = MyRegKey.GetValue("ExchPath").ToString();
            ExchangeService binding = new ExchangeService();
            try
            {
                concount = 0;
                // This mapping has no "2013_SP1" case, so that value falls through to
                // Exchange2007_SP1 here, while getCALStatus uses Exchange2013_SP1 for it.
                if (exchver == "2007")
                {
                    binding = new ExchangeService(ExchangeVersion.Exchange2007_SP1);
                }
                else if (exchver == "2007_SP1")
                {
                    binding = new ExchangeService(ExchangeVersion.Exchange2007_SP1);
                }
                else if (exchver == "2010")
                {
                    binding = new ExchangeService(ExchangeVersion.Exchange2010);
                }
                else if (exchver == "2010_SP1")
                {
                    binding = new ExchangeService(ExchangeVersion.Exchange2010_SP1);
                }
                else if (exchver == "2010_SP2")
                {
                    binding = new ExchangeService(ExchangeVersion.Exchange2010_SP2);
                }
                else if (exchver == "2013")
                {
                    binding = new ExchangeService(ExchangeVersion.Exchange2013);
                }
                else
                {
                    binding = new ExchangeService(ExchangeVersion.Exchange2007_SP1);
                }
                binding.Credentials = new NetworkCredential(exchuser, exchpass, exchdomain);
                binding.PreAuthenticate = true;
                binding.Url = new Uri(exchpath);
            }
            catch (Exception eas)
            {
                System.Diagnostics.StackTrace bt = new System.Diagnostics.StackTrace(eas, true);
                string msg = "getCONTACTStatus:Make Exchange Connection: An Error was trapped in RALTAVIO Exchange Connector." + "\r\n" + bt.GetFrame(0).GetMethod().Name + "\r\n" + eas.Message.ToString() + "Line: " + bt.GetFrame(0).GetFileLineNumber() + "Column: " + bt.GetFrame(0).GetFileColumnNumber();
                MPF.report_error(msg);
                MPF.SaveTextToFile(msg, "RALTAVIOExchMessage.txt");
            }

            foreach (var item in MyStatus)
            {
                try
                {
                    if (!string.IsNullOrEmpty(item.Email) && !string.IsNullOrEmpty(item.Exten))
                    {
                        ProcessContact(item.Exten, item.Email, ref binding);
                    }


                }
                catch
                {

                }

            }
            // Reports the number of speed-dial rows inserted across all mailboxes in this cycle.
            MPF.report_info("Contacts Updated: " + concount.ToString());
        }

        /// <summary>
        /// Replaces one extension's "Exchange Contacts" speed dials with rows built from the
        /// mailbox's Contacts folder. Each contact yields up to four rows: business, home, mobile
        /// and primary phone. Each row carries the contact's name, first e-mail address and a note
        /// giving the phone type and department.
        /// </summary>
        void ProcessContact(string myext, string myemail, ref ExchangeService binding)
        {
            binding.ImpersonatedUserId = new ImpersonatedUserId(ConnectingIdType.SmtpAddress, myemail);
            // Reads up to 10000 items. When the search throws, the exception reaches
            // getCONTACTStatus before the delete below, so the existing rows stay in place.
            FindItemsResults<Item> foundItems = binding.FindItems(WellKnownFolderName.Contacts, new ItemView(10000));
            // Only rows in the 'Exchange Contacts' category for this extension are removed. Other
            // speed dials for the extension are left as they are.
            MPF.RunSQLScript(MPF.PServerIP, MPF.PServerUser, MPF.PServerPassword, "RALTAVIO", "delete from speeddial_table where exten='" + myext + "' and category='Exchange Contacts'");

            string ext, number, category, name, notes, email;

            ext = myext;
            number = "";
            category = "Exchange Contacts";
            name = "";
            notes = "";
            email = "";
            foreach (Item item in foundItems)
            {
                try
                {
                    // Items that are not contacts become null. Every field access on them then
                    // throws into its own catch, the number stays empty, and no row is written.
                    Contact thecont = item as Contact;
                    try
                    {
                        name = thecont.CompleteName.FullName.ToString();
                        name = name.Replace("'", "");
                        if (name.Length > 49)
                        {
                            // Names longer than 49 characters are cut to 49. E-mail addresses
                            // longer than 199 are cut to 199.
                            name = name.Substring(0, 49);
                        }
                    }
                    catch
                    {
                        name = "";
                    }
                    try
                    {
                        email = thecont.EmailAddresses[EmailAddressKey.EmailAddress1].Address;
                        email = email.Replace("'", "");
                        if (email.Length > 199)
                        {
                            email = email.Substring(0, 199);
                        }
                    }
                    catch
                    {
                        email = "";
                    }

                    //Bus Phone
                    try
                    {
                        // Each phone type starts its note again, so notes never carry text from
                        // the previous row.
                        notes = "Type: Business Phone\r\n";
                        notes = notes.Replace("'", "");
                    }
                    catch
                    {
                    }
                    try
                    {
                        // When Department is missing, ToString throws and the note keeps only its
                        // type line.
                        notes = notes + "Dept: " + thecont.Department.ToString() + "\r\n";
                        notes = notes.Replace("'", "");
                        if (notes.Length > 199)
                        {
                            notes = notes.Substring(0, 199);
                        }
                    }
                    catch
                    {

                    }
                    try
                    {
                        // A missing or unreadable entry for this key leaves the number empty, and
                        // no row is written for that phone type.
                        number = thecont.PhoneNumbers[PhoneNumberKey.BusinessPhone].ToString();
                        number = number.Replace("'", "");
                        if (number.Length > 49)
                        {
                            number = number.Substring(0, 49);
                        }
                    }
                    catch
                    {
                        number = "";
                    }
                    if (!string.IsNullOrEmpty(number))
                    {
                        // The same extension, name and e-mail are written with each phone type, so
                        // one contact with three numbers produces three rows.
                        MPF.RunSQLScript(MPF.PServerIP, MPF.PServerUser, MPF.PServerPassword, "RALTAVIO", "insert into speeddial_table(exten,number,category,name,notes,email) values ('" + ext + "','" + number + "','" + category + "','" + name + "','" + notes + "','" + email + "')");
                        try
                        {
                            concount++;
                        }
                        catch
                        {

                        }
                    }

                    //Home Phone
                    try
                    {
                        notes = "Type: Home Phone\r\n";
                        notes = notes.Replace("'", "");
                    }
                    catch
                    {
                    }
                    try
                    {
                        notes = notes + "Dept: " + thecont.Department.ToString() + "\r\n";
                        notes = notes.Replace("'", "");
                        if (notes.Length > 199)
                        {
                            notes = notes.Substring(0, 199);
                        }
                    }
                    catch
                    {

                    }
                    try
                    {
                        number = thecont.PhoneNumbers[PhoneNumberKey.HomePhone].ToString();
                        number = number.Replace("'", "");
                        if (number.Length > 49)
                        {
                            number = number.Substring(0, 49);
                        }
                    }
                    catch
                    {
                        number = "";
                    }
                    if (!string.IsNullOrEmpty(number))
                    {
                        MPF.RunSQLScript(MPF.PServerIP, MPF.PServerUser, MPF.PServerPassword, "RALTAVIO", "insert into speeddial_table(exten,number,category,name,notes,email) values ('" + ext + "','" + number + "','" + category + "','" + name + "','" + notes + "','" + email + "')");
                        try
                        {
                            concount++;
                        }
                        catch
                        {

                        }
                    }

                    //Mobile Phone
                    try
                    {
                        notes = "Type: Mobile Phone\r\n";
                        notes = notes.Replace("'", "");
                    }
                    catch
                    {
                    }
                    try
                    {
                        notes = notes + "Dept: " + thecont.Department.ToString() + "\r\n";
                        notes = notes.Replace("'", "");
                        if (notes.Length > 199)
                        {
                            notes = notes.Substring(0, 199);
                        }
                    }
                    catch
                    {

                    }
                    try
                    {
                        number = thecont.PhoneNumbers[PhoneNumberKey.MobilePhone].ToString();
                        number = number.Replace("'", "");
                        if (number.Length > 49)
                        {
                            number = number.Substring(0, 49);
                        }
                    }
                    catch
                    {
                        number = "";
                    }
                    if (!string.IsNullOrEmpty(number))
                    {
                        MPF.RunSQLScript(MPF.PServerIP, MPF.PServerUser, MPF.PServerPassword, "RALTAVIO", "insert into speeddial_table(exten,number,category,name,notes,email) values ('" + ext + "','" + number + "','" + category + "','" + name + "','" + notes + "','" + email + "')");
                        try
                        {
                            concount++;
                        }
                        catch
                        {

                        }
                    }

                    //Primary Phone
                    try
                    {
                        notes = "Type: Primary Phone\r\n";
                        notes = notes.Replace("'", "");
                    }
                    catch
                    {
                    }
                    try
                    {
                        notes = notes + "Dept: " + thecont.Department.ToString() + "\r\n";
                        notes = notes.Replace("'", "");
                        if (notes.Length > 199)
                        {
                            notes = notes.Substring(0, 199);
                        }
                    }
                    catch
                    {

                    }
                    try
                    {
                        number = thecont.PhoneNumbers[PhoneNumberKey.PrimaryPhone].ToString();
                        number = number.Replace("'", "");
                        if (number.Length > 49)
                        {
                            number = number.Substring(0, 49);
                        }
                    }
                    catch
                    {
                        number = "";
                    }
                    if (!string.IsNullOrEmpty(number))
                    {
                        MPF.RunSQLScript(MPF.PServerIP, MPF.PServerUser, MPF.PServerPassword, "RALTAVIO", "insert into speeddial_table(exten,number,category,name,notes,email) values ('" + ext + "','" + number + "','" + category + "','" + name + "','" + notes + "','" + email + "')");
                        try
                        {
                            concount++;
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

        /// <summary>
        /// Rebuilds AD_table entries for directory users whose cn starts with the given text. For
        /// each user with a display name, the old row with that name is deleted and a new one is
        /// inserted with the extension, contact fields and manager. Here apostrophes are doubled
        /// rather than removed, and the values are not shortened.
        /// </summary>
        void updateADTableforLetterOld(string letter)
        {
            try
            {
                DirectorySearcher search = new DirectorySearcher(createDirectoryEntry());
                search.PageSize = 1000;
                search.SearchScope = SearchScope.Subtree;
                search.Filter = "(&(objectCategory=*)(|(objectClass=user)(objectClass=userProxy))(cn=" + letter + "*))";
                search.PropertiesToLoad.Add("cn");
                search.PropertiesToLoad.Add("displayName");
                search.PropertiesToLoad.Add("mail");
                search.PropertiesToLoad.Add("ipphone");
                search.PropertiesToLoad.Add("company");
                search.PropertiesToLoad.Add("homephone");
                search.PropertiesToLoad.Add("location");
                search.PropertiesToLoad.Add("manager");
                search.PropertiesToLoad.Add("mobile");
                search.PropertiesToLoad.Add(MPF.IpPhoneField);
                search.PropertiesToLoad.Add("department");
                search.PropertiesToLoad.Add("pager");
                search.PropertiesToLoad.Add("facsimileTelephoneNumber");
                search.PropertiesToLoad.Add("telephoneNumber");
                search.PropertiesToLoad.Add("physicalDeliveryOfficeName");
                search.PropertiesToLoad.Add("title");

                SearchResultCollection allusers = search.FindAll();

                string myExt = "";
                string mail = "";
                string company = "";
                string home = "";
                string location = "";
                string manager = "";
                string mobile = "";
                string department = "";
                string pager = "";
                string fax = "";
                string telephone = "";
                string office = "";
                string title = "";
                string dName = "";

                try
                {
                    foreach (SearchResult dirresult in allusers)
                    {
                        if (dirresult.Properties["cn"].Count > 0)  // or whatever check you need
                        {
                            try
                            {
                                // The extension is read from the configured phone attribute and
                                // not from a search match. A user without one is stored with an
                                // empty extension.
                                myExt = dirresult.Properties[MPF.IpPhoneField][0].ToString();
                            }
                            catch
                            {
                                myExt = "";
                            }
                            try
                            {
                                mail = dirresult.Properties["mail"][0].ToString();
                            }
                            catch
                            {
                                mail = "";
                            }

                            try
                            {
                                dName = dirresult.Properties["displayName"][0].ToString();
                                if (dName.Length > 0)
                                {
                                    // Keeps only the text between "CN=" and the next comma. A
                                    // plain display name such as "Sam Lee" contains no "CN=",
                                    // produces an empty result, and is skipped below.
                                    dName = GetStringInBetween("CN=", ",", dName, false, false)[0];
                                }
                            }
                            catch
                            {
                                dName = "";
                            }
                            try
                            {
                                company = dirresult.Properties["company"][0].ToString();
                            }
                            catch
                            {
                                company = "";
                            }

                            try
                            {
                                home = dirresult.Properties["homephone"][0].ToString();
                            }
                            catch
                            {
                                home = "";
                            }

                            try
                            {
                                location = dirresult.Properties["location"][0].ToString();
                            }
                            catch
                            {
                                location = "";
                            }
                            try
                            {
                                manager = dirresult.Properties["manager"][0].ToString();
                                if (manager.Length > 0)
                                {
                                    manager = GetStringInBetween("CN=", ",", manager, false, false)[0];
                                    try
                                    {
                                        if (manager.Contains("\\"))
                                        {
                                            manager = dirresult.Properties["manager"][0].ToString();
                                            manager = GetStringInBetween("CN=", ",OU", manager, false, false)[0];
                                            manager = manager.Replace("\\", "");
                                        }
                                    }
                                    catch
                                    {
                                    }
                                }
                            }
                            catch
                            {
                                manager = "";
                            }

                            try
                            {
                                mobile = dirresult.Properties["mobile"][0].ToString();
                            }
                            catch
                            {
                                mobile = "";
                            }

                            try
                            {
                                department = dirresult.Properties["department"][0].ToString();
                            }
                            catch
                            {
                                department = "";
                            }

                            try
                            {
                                pager = dirresult.Properties["pager"][0].ToString();
                            }
                            catch
                            {
                                pager = "";
                            }
                            try
                            {
                                office = dirresult.Properties["physicalDeliveryOfficeName"][0].ToString();
                            }
                            catch
                            {
                                office = "";
                            }

                            try
                            {
                                fax = dirresult.Properties["facsimileTelephoneNumber"][0].ToString();
                            }
                            catch
                            {
                                fax = "";
                            }

                            try
                            {
                                telephone = dirresult.Properties["telephoneNumber"][0].ToString();
                            }
                            catch
                            {
                                telephone = "";
                            }

                            try
                            {
                                title = dirresult.Properties["title"][0].ToString();
                            }
                            catch
                            {
                                title = "";
                            }


                            if (!string.IsNullOrEmpty(dName))
                            {
                                try
                                {
                                    // The delete by name followed by the insert leaves one row per
                                    // name. The last update then replaces any NULL names with
                                    // empty strings.
                                    MPF.RunSQLScript(MPF.PServerIP, MPF.PServerUser, MPF.PServerPassword, "RALTAVIO", "delete from AD_table where name='" + dName.Replace("'", "''") + "'");
                                    MPF.RunSQLScript(MPF.PServerIP, MPF.PServerUser, MPF.PServerPassword, "RALTAVIO", "insert into AD_table(ext,title,department,company,home,pager,mobile,fax,iphone,manager,office,email,telephone,location,name) values('" + myExt.Replace("'", "''") + "','" + title.Replace("'", "''") + "','" + department.Replace("'", "''") + "','" + company.Replace("'", "''") + "','" + home.Replace("'", "''") + "','" + pager.Replace("'", "''") + "','" + mobile.Replace("'", "''") + "','" + fax.Replace("'", "''") + "','" + myExt.Replace("'", "''") + "','" + manager.Replace("'", "''") + "','" + office.Replace("'", "''") + "','" + mail.Replace("'", "''") + "','" + telephone.Replace("'", "''") + "','" + location.Replace("'", "''") + "','" + dName.Replace("'", "''") + "')");
                                    MPF.RunSQLScript(MPF.PServerIP, MPF.PServerUser, MPF.PServerPassword, "RALTAVIO", "update AD_table set name='' where name is null");
                                }
                                catch
                                {
                                }
                            }


                        }
                    }
                }
                catch
                {
                }
            }
            catch (Exception er)
            {
                System.Diagnostics.StackTrace bt = new System.Diagnostics.StackTrace(er, true);
                MPF.report_error("updateADTable: An Error was trapped in RALTAVIO Exchange Connector." + "\r\n" + bt.GetFrame(0).GetMethod().Name + "\r\n" + er.Message.ToString() + "Line: " + bt.GetFrame(0).GetFileLineNumber() + "Column: " + bt.GetFrame(0).GetFileColumnNumber());
            }

        }

        /// <summary>
        /// Queues one updateADTableforLetter job on the thread pool for each two-letter prefix from
        /// AA to ZZ, 676 jobs in all. The 10 ms pause between jobs means queuing takes at least
        /// about 6.8 seconds. The method returns after queuing and does not wait for the jobs to
        /// finish.
        /// </summary>
        void updateADTableFull(object dob)
        {
            char[] lettersa = "ABCDEFGHIJKLMNOPQRSTUVWXYZ".ToCharArray();
            char[] lettersb = "ABCDEFGHIJKLMNOPQRSTUVWXYZ".ToCharArray();
            string letter;
            int i, j;
            i = 0;
            j = 0;
            try
            {
                do
                {
                    do
                    {
                        // j moves fastest: i=0, j=0 gives "AA", and i=0, j=25 gives "AZ". After
                        // that j resets and i advances, up to i=25, j=25, which gives "ZZ".
                        letter = lettersa[i].ToString() + lettersb[j].ToString();
                        ThreadPool.QueueUserWorkItem(updateADTableforLetter, letter);
                        j = j + 1;
                        Thread.Sleep(10);
                    }
                    while (j <= 25);
                    i = i + 1;
                    j = 0;
                }
                while (i <= 25);
            }
            catch
            {

            }
        }
        /// <summary>
        /// Thread-pool job for one cn prefix. It reads every matching directory user, normalises
        /// each attribute, and replaces that user's AD_table row by display name. It then removes
        /// nameless duplicates. Errors outside the inner loop are reported but not written to the
        /// message file.
        /// </summary>
        void updateADTableforLetter(object data)
        {
            string letter = data.ToString();
            try
            {
                DirectorySearcher search = new DirectorySearcher(createDirectoryEntry());
                search.PageSize = 1000;
                search.SearchScope = SearchScope.Subtree;
                // A two-letter prefix such as "LE" matches every cn beginning with those letters.
                // A cn that starts with a digit or a non-Latin letter matches none of the 676
                // prefixes.
                search.Filter = "(&(objectCategory=*)(|(objectClass=user)(objectClass=userProxy))(cn=" + letter + "*))";
                search.PropertiesToLoad.Add("cn");
                search.PropertiesToLoad.Add("displayName");
                search.PropertiesToLoad.Add("mail");
                search.PropertiesToLoad.Add("ipphone");
                search.PropertiesToLoad.Add("company");
                search.PropertiesToLoad.Add("homephone");
                search.PropertiesToLoad.Add("location");
                search.PropertiesToLoad.Add("manager");
                search.PropertiesToLoad.Add("mobile");
                search.PropertiesToLoad.Add(MPF.IpPhoneField);
                search.PropertiesToLoad.Add("department");
                search.PropertiesToLoad.Add("pager");
                search.PropertiesToLoad.Add("facsimileTelephoneNumber");
                search.PropertiesToLoad.Add("telephoneNumber");
                search.PropertiesToLoad.Add("physicalDeliveryOfficeName");
                search.PropertiesToLoad.Add("title");

                SearchResultCollection allusers = search.FindAll();

                string myExt = "";
                string mail = "";
                string company = "";
                string home = "";
                string location = "";
                string manager = "";
                string mobile = "";
                string department = "";
                string pager = "";
                string fax = "";
                string telephone = "";
                string office = "";
                string title = "";
                string dName = "";

                try
                {
                    foreach (SearchResult dirresult in allusers)
                    {
                        if (dirresult.Properties["cn"].Count > 0)  // or whatever check you need
                        {
                            try
                            {
                                // The extension comes from the configured phone attribute.
                                // Apostrophes are removed, and values longer than 50 characters
                                // are cut to 49.
                                myExt = dirresult.Properties[MPF.IpPhoneField][0].ToString();
                                try
                                {
                                    myExt = myExt.Replace("'", "");
                                    if (myExt.Length > 50)
                                    {
                                        myExt = myExt.Substring(0, 49);
                                    }
                                }
                                catch
                                {
                                }
                                
                            }
                            catch
                            {
                                myExt = "";
                            }
                            try
                            {
                                mail = dirresult.Properties["mail"][0].ToString();
                                try
                                {
                                    mail = mail.Replace("'", "");
                                    if (mail.Length > 200)
                                    {
                                        mail = mail.Substring(0, 199);
                                    }
                                }
                                catch
                                {
                                }
                                
                            }
                            catch
                            {
                                mail = "";
                            }

                            try
                            {
                                dName = dirresult.Properties["displayName"][0].ToString();
                                if (dName.Length > 0)
                                {
                                    // A display name stored in DN form, such as "CN=Lee,CN=Users",
                                    // is reduced to "Lee". Backslashes are then removed, and the
                                    // result is limited to 49 characters when it is longer than
                                    // 50.
                                    if (dName.Contains(",CN="))
                                    {
                                        dName = GetStringInBetween("CN=", ",CN=", dName, false, false)[0];
                                    }
                                    dName = dName.Replace("\\", "");
                                }
                                try
                                {
                                    dName = dName.Replace("'", "");
                                    if (dName.Length > 50)
                                    {
                                        dName = dName.Substring(0, 49);
                                    }
                                }
                                catch
                                {
                                }
                                
                            }
                            catch
                            {
                                dName = "";
                            }
                            try
                            {
                                company = dirresult.Properties["company"][0].ToString();
                                try
                                {
                                    company = company.Replace("'", "");
                                    if (company.Length > 50)
                                    {
                                        company = company.Substring(0, 49);
                                    }
                                }
                                catch
                                {
                                }
                                
                            }
                            catch
                            {
                                company = "";
                            }

                            try
                            {
                                home = dirresult.Properties["homephone"][0].ToString();
                                try
                                {
                                    home = home.Replace("'", "");
                                    if (home.Length > 50)
                                    {
                                        home = home.Substring(0, 49);
                                    }
                                }
                                catch
                                {
                                }
                                
                            }
                            catch
                            {
                                home = "";
                            }

                            try
                            {
                                location = dirresult.Properties["location"][0].ToString();
                                try
                                {
                                    location = location.Replace("'", "");
                                    if (location.Length > 50)
                                    {
                                        location = location.Substring(0, 49);
                                    }
                                }
                                catch
                                {
                                }
                                
                            }
                            catch
                            {
                                location = "";
                            }
                            try
                            {
                                manager = dirresult.Properties["manager"][0].ToString();
                                if (manager.Length > 0)
                                {
                                    // For "CN=Last\, First,OU=Staff,DC=x", the first cut gives
                                    // "Last\". The backslash then triggers a cut up to ",OU" and
                                    // its removal, giving "Last, First".
                                    manager = GetStringInBetween("CN=", ",", manager, false, false)[0];
                                    try
                                    {
                                        if (manager.Contains("\\"))
                                        {
                                            manager = dirresult.Properties["manager"][0].ToString();
                                            manager = GetStringInBetween("CN=", ",OU", manager, false, false)[0];
                                            manager = manager.Replace("\\", "");
                                        }
                                    }
                                    catch
                                    {
                                    }
                                    
                                }
                                try
                                {
                                    manager = manager.Replace("'", "");
                                    if (manager.Length > 50)
                                    {
                                        manager = manager.Substring(0, 49);
                                    }
                                }
                                catch
                                {
                                }
                                
                            }
                            catch
                            {
                                manager = "";
                            }

                            try
                            {
                                mobile = dirresult.Properties["mobile"][0].ToString();
                                try
                                {
                                    mobile = mobile.Replace("'", "");
                                    if (mobile.Length > 50)
                                    {
                                        mobile = mobile.Substring(0, 49);
                                    }
                                }
                                catch
                                {
                                }
                                
                            }
                            catch
                            {
                                mobile = "";
                            }

                            try
                            {
                                department = dirresult.Properties["department"][0].ToString();
                                try
                                {
                                    department = department.Replace("'", "");
                                    if (department.Length > 50)
                                    {
                                        department = department.Substring(0, 49);
                                    }
                                }
                                catch
                                {
                                }
                                
                            }
                            catch
                            {
                                department = "";
                            }

                            try
                            {
                                pager = dirresult.Properties["pager"][0].ToString();
                                try
                                {
                                    pager = pager.Replace("'", "");
                                    if (pager.Length > 50)
                                    {
                                        pager = pager.Substring(0, 49);
                                    }
                                }
                                catch
                                {
                                }
                                
                            }
                            catch
                            {
                                pager = "";
                            }
                            try
                            {
                                office = dirresult.Properties["physicalDeliveryOfficeName"][0].ToString();
                                try
                                {
                                    office = office.Replace("'", "");
                                    if (office.Length > 50)
                                    {
                                        office = office.Substring(0, 49);
                                    }
                                }
                                catch
                                {
                                }
                                
                            }
                            catch
                            {
                                office = "";
                            }

                            try
                            {
                                fax = dirresult.Properties["facsimileTelephoneNumber"][0].ToString();
                                try
                                {
                                    fax = fax.Replace("'", "");
                                    if (fax.Length > 50)
                                    {
                                        fax = fax.Substring(0, 49);
                                    }
                                }
                                catch
                                {
                                }
                                
                            }
                            catch
                            {
                                fax = "";
                            }

                            try
                            {
                                telephone = dirresult.Properties["telephoneNumber"][0].ToString();
                                try
                                {
                                    telephone = telephone.Replace("'", "");
                                    if (telephone.Length > 50)
                                    {
                                        telephone = telephone.Substring(0, 49);
                                    }
                                }
                                catch
                                {
                                }
                                
                            }
                            catch
                            {
                                telephone = "";
                            }

                            try
                            {
                                title = dirresult.Properties["title"][0].ToString();
                                try
                                {
                                    title = title.Replace("'", "");
                                    if (title.Length > 50)
                                    {
                                        title = title.Substring(0, 49);
                                    }
                                }
                                catch
                                {
                                }
                                
                            }
                            catch
                            {
                                title = "";
                            }


                            // Users without a usable display name are not written, since the row
                            // is keyed by name.
                            if (!string.IsNullOrEmpty(dName))
                            {
                                //Save AD List to the database (first remove what is there)
                                try
                                {
                                    // Deleting by name before inserting keeps one row per display
                                    // name. Two directory users with the same name end as a single
                                    // row, from whichever was processed last.
                                    MPF.RunSQLScript(MPF.PServerIP, MPF.PServerUser, MPF.PServerPassword, "RALTAVIO", "delete from AD_table where name='" + dName + "'");
                                    // The ext column receives the value returned by MPF.fixphone
                                    // for the extension, while the iphone column keeps the raw
                                    // attribute value.
                                    MPF.RunSQLScript(MPF.PServerIP, MPF.PServerUser, MPF.PServerPassword, "RALTAVIO", "insert into AD_table(ext,title,department,company,home,pager,mobile,fax,iphone,manager,office,email,telephone,location,name) values('" + MPF.fixphone(myExt) + "','" + title + "','" + department + "','" + company + "','" + home + "','" + pager + "','" + mobile + "','" + fax + "','" + myExt + "','" + manager + "','" + office + "','" + mail + "','" + telephone + "','" + location + "','" + dName + "')");
                                    MPF.RunSQLScript(MPF.PServerIP, MPF.PServerUser, MPF.PServerPassword, "RALTAVIO", "update AD_table set name='' where name is null");
                                    // Removes rows with an empty name whose ext also appears in at
                                    // least one other row. A named row for the same extension is
                                    // kept.
                                    MPF.RunSQLScript(MPF.PServerIP, MPF.PServerUser, MPF.PServerPassword, "RALTAVIO", "delete from AD_table where ext in (select ext from AD_table where ext <>'' group by ext having COUNT(*) > 1) and name=''");

                                }
                                catch
                                {
                                }
                            }


                        }
                    }
                }
                catch
                {
                }
            }
            catch (Exception er)
            {
                System.Diagnostics.StackTrace bt = new System.Diagnostics.StackTrace(er, true);
                MPF.report_error("updateADTable: An Error was trapped in RALTAVIO Exchange Connector." + "\r\n" + bt.GetFrame(0).GetMethod().Name + "\r\n" + er.Message.ToString() + "Line: " + bt.GetFrame(0).GetFileLineNumber() + "Column: " + bt.GetFrame(0).GetFileColumnNumber());
            }

        }




        /// <summary>
        /// Returns a two-element array: the text between the first strBegin and the next strEnd,
        /// and the text after that strEnd. Trace: ("CN=", ",", "CN=Bob,OU=X") gives {"Bob",
        /// "OU=X"}. When strBegin is absent the result is {"", source}, and when strEnd is absent
        /// after strBegin it is {"", ""}.
        /// </summary>
        public static string[] GetStringInBetween(string strBegin, string strEnd, string strSource, bool includeBegin, bool includeEnd)
        {
            string[] result = { "", "" };
            int iIndexOfBegin = strSource.IndexOf(strBegin);
            if (iIndexOfBegin != -1)
            {
                // include the Begin string if desired
                if (includeBegin)
                    iIndexOfBegin -= strBegin.Length;
                strSource = strSource.Substring(iIndexOfBegin + strBegin.Length);
                int iEnd = strSource.IndexOf(strEnd);
                if (iEnd != -1)
                {
                    // include the End string if desired
                    if (includeEnd)
                        iEnd += strEnd.Length;
                    result[0] = strSource.Substring(0, iEnd);
                    // advance beyond this segment
                    if (iEnd + strEnd.Length < strSource.Length)
                        result[1] = strSource.Substring(iEnd + strEnd.Length);
                }
            }
            else
                // stay where we are
                result[1] = strSource;
            return result;
        }

        /// <summary>
        /// Formats the value in the thread's culture, parses that text as en-US, and formats the
        /// result in the thread's culture again. Under the en-US culture that getCALStatus sets,
        /// this returns the normal ToString text. When parsing fails, for example a day-first text
        /// whose first number is above 12, the original value is returned formatted in the thread's
        /// culture.
        /// </summary>
        public static string convertoUSDate(DateTime nonus)
        {
            DateTime us = nonus;
            try
            {
                IFormatProvider culture = new System.Globalization.CultureInfo("en-US", true);
                us = DateTime.Parse(nonus.ToString(), culture, System.Globalization.DateTimeStyles.AssumeLocal);
            }
            catch
            {
            }
            return us.ToString();
        }

        /// <summary>
        /// Releases the designer container and then lets ServiceBase release its own resources. The
        /// timers are released in OnStop, not here.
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
        /// Sets the name under which the service runs. This must run before the service starts,
        /// which is why the constructor calls it.
        /// </summary>
        private void InitializeComponent()
        {
            components = new System.ComponentModel.Container();
            this.ServiceName = "RALTAVIOExchangeConnector";
        }
    }
}
