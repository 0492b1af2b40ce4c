/*
 * Runs the telephony connector as a Windows service: OnStart prepares folders, database patches
 * and the telephony service, then registers TAPI devices, hooks line and call events, and starts a
 * set of System.Timers timers whose handlers do the recurring work. The instance fields are shared
 * state between those handlers, TAPI event handlers and background threads, and simple running
 * flags keep the longer handlers from overlapping themselves. The registry key opened at
 * construction supplies mail, messaging, debug and product settings throughout. OnStop raises
 * MPF.isStopping, stops timers, closes TAPI lines on a background task and ends the process a few
 * seconds later.
 */
using System;
using System.Data;
using System.Diagnostics;
using System.IO;
using System.Management;
using System.Threading;
using Microsoft.Win32;
using System.ServiceProcess;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using JulMar.Atapi;
using System.Data.SqlClient;
using System.Collections.Generic;
using System.Linq;
using System.Timers;
using System.Collections.Concurrent;
using System.Threading.Tasks;
using DR;
using Timer = System.Timers.Timer;

using PhoneMessageLibrary;

namespace DorlaLio
{
    public partial class RALTAVIOTapiService : ServiceBase
    {
        #region privates

        /// <summary>
        /// Running flags for timer handlers; IPTimerRunning keeps SEPIPTimer_Elapsed from entering
        /// its drain loop while an earlier tick is still inside it.
        /// </summary>
        private bool ALXRunning;
        private bool PhoneScanRunning;
        private bool IPTimerRunning;
        private int TapiDevices;
        int chanx;

        private int totalTAPICloseErrors;
        private int totalPhones;
        private int totalOOS;
        private int totalTapiAdded;
        /// <summary>
        /// The TAPI application name joins a fixed prefix, the machine name, the current
        /// millisecond, the process id and "TC", so two processes or restarts on one machine are
        /// unlikely to get the same name.
        /// </summary>
        private TapiManager tapiManager = new TapiManager("LanleVel.com" + System.Environment.MachineName + DateTime.Now.Millisecond.ToString() + Process.GetCurrentProcess().Id.ToString() + "TC");
        /// <summary>
        /// Opened writable at construction and used by OnStart, OnStop and the timers; if the key
        /// is missing this is null and every GetValue call on it throws.
        /// </summary>
        private RegistryKey MyRegKey = Registry.LocalMachine.OpenSubKey("Software\\IxteRex\\BOCServer", true);

        /// <summary>
        /// SQL batch separated by GO lines: it switches the database to full recovery, writes a
        /// formatted full backup to disk, shrinks the database and two log files, and returns to
        /// simple recovery.
        /// </summary>
        private string backupFix = "use RALTAVIO\r\nGO\r\nsp_removedbreplication\r\nGO\r\ncheckpoint\r\nGO\r\nALTER DATABASE RALTAVIO SET RECOVERY " +
                   "FULL\r\nGO\r\nBACKUP DATABASE RALTAVIO TO DISK = 'RALTAVIODaily.Bak' WITH FORMAT, MEDIANAME = 'RALTAVIOBackup', NAME = 'Daily Backup of RALTAVIO'\r\n" +
                   "GO\r\nDBCC SHRINKDATABASE('RALTAVIO')\r\nGO\r\nDBCC SHRINKFILE('RALTAVIO_log')\r\nGO\r\nDBCC SHRINKFILE('boclog2')\r\nGO\r\nALTER DATABASE " +
                   "RALTAVIO SET RECOVERY SIMPLE\r\nGO";

        private List<string> ConfArray = new List<string>();
        private List<string> HoldArray = new List<string>();

        private List<LineForwards> CurrentForwards = new List<LineForwards>();

        private List<string> Sent911Chan = new List<string>();
        private List<string> SEPSneedIP = new List<string>();
        private List<string> redirectedChannels = new List<string>();

        private List<cacheRedirect> redirectRules = new List<cacheRedirect>();

        private List<myCallTime> chantimes = new List<myCallTime>();

        private List<MainLines> AllLines = new List<MainLines>();

        private List<string> cidBlockVisible = new List<string>();

        /// <summary>
        /// A ConcurrentBag, unlike the List fields around it, can be added to from several threads
        /// without outside locking.
        /// </summary>
        private ConcurrentBag<string> LICCChannels = new ConcurrentBag<string>();
        private List<TapiCall> liccCalls = new List<TapiCall>();

        private List<PTClass> ptCallsList = new List<PTClass>();

        private TcpListener tcpListener;
        private Thread listenThread;

        private string[] activechannels;

        private System.ComponentModel.IContainer components;

        string devicefilter = "Cisco";

        private string node64install = "https://nodejs.org/dist/v10.16.0/node-v10.16.0-x64.msi";
        private string node32install = "https://nodejs.org/dist/v10.16.0/node-v10.16.0-x86.msi";
        #endregion

        #region Timers

        private Timer CallParkIncrementTimer = new Timer();
        private Timer OperationsTimer = new Timer();
        private Timer NewMainTimer = new Timer();
        private Timer CIDFixTimer = new Timer();
        private Timer PhoneScanTimer = new Timer();
        private Timer ArrayTimer = new Timer();
        private Timer AXLTimer = new Timer();
        private Timer PFORTimer = new Timer();
        private Timer PhoneMessageTimer = new Timer();
        private Timer TAPMessageTimer = new Timer();
        private Timer Hourlytimer = new Timer();
        private Timer WebTimer = new Timer();
        private Timer RedirectTimer = new Timer();

        private Timer SEPIPTimer = new Timer();
        private Timer MCTimer = new Timer();
        #endregion

        /// <summary>
        /// Sets the protocols that ServicePointManager allows for TLS connections before the
        /// designer components are built; the setting is process-wide, so it also covers the web
        /// requests made later from OnStart.
        /// </summary>
        public RALTAVIOTapiService()
        {
            System.Net.ServicePointManager.SecurityProtocol = System.Net.SecurityProtocolType.Tls
                    | System.Net.SecurityProtocolType.Tls11 | System.Net.SecurityProtocolType.Tls12;

            InitializeComponent();
        }

        #region The Service Starts

        /// <summary>
        /// Startup runs in a fixed order: local files and database checks, telephony service wait,
        /// product key check, TAPI registration, event hooks, data loads, timers, then optional
        /// features. Exceptions thrown outside a try here make the service fail to start, while
        /// most optional steps are wrapped in empty catches so that their failure only skips that
        /// feature.
        /// </summary>
        protected override void OnStart(string[] args)
        {

            try
            {
                // Fixes the culture of the starting thread so number and date strings built during
                // startup use en-US formatting.
                Thread.CurrentThread.CurrentCulture = new System.Globalization.CultureInfo("en-US");
            }
            catch { }
           

            //get CUCM version
            try
            {
                setCUCMver();
            }
            catch { }

            //check for a manual filter in case we dont key on device names
            try
            {
                // Resets the device filter to the same value its field initializer already holds.
                devicefilter = "Cisco";
            }
            catch { }


            

            MPF.report_info("Starting TAPI Connector, Processors Found : " + System.Environment.ProcessorCount.ToString());

           
            MPF.report_info("Checking Registry");
            RegistryCheck();

            

            // Writes a marker text file in the current directory.
            MPF.SaveTextToFile("do not delete", "RALTAVIOTapi.txt");

            //trim the log
            if (File.Exists("MyTrace.txt"))
            {
                File.Delete("MyTrace.txt");
            }

            // C:\BOCDATA must exist before the telephony wait loop below writes starttel.bat into
            // it.
            if (!Directory.Exists("C:\\BOCDATA"))
            {
                Directory.CreateDirectory("C:\\BOCDATA");
            }

            // A patch marker can sit in the current directory, C:\Windows or %SystemRoot%. Finding
            // it in the current directory runs datacheck and deletes all three copies, so the next
            // two checks normally find nothing and datacheck runs only once.
            if (File.Exists("BOCSQLPatchesNeeded.txt"))
            {
                MPF.report_info("Checking SQL Database");
                datacheck();
                File.Delete("BOCSQLPatchesNeeded.txt");
                File.Delete("C:\\Windows\\BOCSQLPatchesNeeded.txt");
                File.Delete(System.Environment.GetEnvironmentVariable("SystemRoot") + "\\BOCSQLPatchesNeeded.txt");
            }

            if (File.Exists("C:\\Windows\\BOCSQLPatchesNeeded.txt"))
            {
                MPF.report_info("Checking SQL Database");
                datacheck();
                File.Delete("C:\\Windows\\BOCSQLPatchesNeeded.txt");
            }

            // The else branch is tied only to this last marker location, so "Skipping SQL Patches"
            // is logged whenever no marker is left in %SystemRoot%.
            if (File.Exists(System.Environment.GetEnvironmentVariable("SystemRoot") + "\\BOCSQLPatchesNeeded.txt"))
            {
                MPF.report_info("Checking SQL Database");
                datacheck();
                File.Delete(System.Environment.GetEnvironmentVariable("SystemRoot") + "\\BOCSQLPatchesNeeded.txt");
            }
            else
            {
                MPF.report_info("Skipping SQL Patches");
            }


            //last ditch effort to check for db
            try
            {
                // Fallback when no patch marker was present: if the database is not found,
                // datacheck is run to create it.
                if (!isBOCDBThere())
                {
                    MPF.report_error("No RALTAVIO Database Found, Attempting to Create it");
                    datacheck();
                }
            }
            catch { }

            // A bad data server answer does not stop OnStart directly. dieDataBad waits 10 seconds
            // on its own thread and then throws, and an unhandled exception on a thread ends the
            // process.
            if (checkserver(MPF.PServerType, MPF.PServerIP, MPF.PServerUser, MPF.PServerPassword).Contains("ERROR"))
            {
                Thread x = new Thread(dieDataBad);
                x.Start();
            }

            //this might hang the service for SMTP servers that don't answer right
            try
            {
                // A missing SMTPFrom value makes ToString throw on null, which the outer catch
                // absorbs, so no start mail is sent. The stored SMTP password is base64-decoded
                // before use.
                if (!String.IsNullOrEmpty(MyRegKey.GetValue("SMTPFrom").ToString()))
                {
                    try
                    {
                        MPF.SendSMTPMessage(MyRegKey.GetValue("SMTPFrom").ToString(), MyRegKey.GetValue("SMTPFrom").ToString(),
                           "RALTAVIO TAPI Connector Service has started.", "RALTAVIO TAPI Connector Service has started.  " + System.Environment.MachineName.ToString(),
                           MyRegKey.GetValue("SMTPServer").ToString(), MyRegKey.GetValue("SMTPUser").ToString(),
                           MPF.base64Decode(MyRegKey.GetValue("SMTPPassword").ToString()));
                    }
                    catch { }
                }
            }
            catch { }




            //spin off internal calls on another thread
            Task.Factory.StartNew(() =>
            {
                try
                {
                    // Loads primary lines and active users on a pool thread so startup does not
                    // wait for them.
                    MPF.loadCurrentPrimaryLines();
                    MPF.loadActiveUsers();
                }
                catch { }
            });




            //wait for Telephony Server to Start

            int k = 0;
            // Polls TapiSrv once a second. For each of the first 50 rounds (k = 0 to 49) it tries
            // four ways to start the service and leaves the loop early if the ServiceController
            // already reports Running. On the 51st round (k = 50) it throws, and the service does
            // not start.
            while (MPF.ServiceStatus("TapiSrv") != "Running")
            {
                Thread.Sleep(1000);
                MPF.report_info("Waiting for Telephony service to start, state = " + MPF.ServiceStatus("TapiSrv"));
                if (k < 50)
                {
                    try
                    {
                        servicemgmt("StartService");
                    }
                    catch { }
                    try
                    {
                        MPF.report_info("Attemping to start Telephony Service");
                        ServiceController myService = new ServiceController("TapiSrv");
                        MPF.report_info(myService.ServiceName + " found.  Current Status: " + myService.Status.ToString() +
                                    "\r\nDescription: " + myService.DisplayName.ToString()); if (myService.Status.ToString() != "Running") { myService.Start(); }
                        else
                        {
                            break;
                        }
                    }
                    catch
                    {
                        MPF.report_info("Error starting the telephony service, please check your settings.");
                    }

                    //try the CMD version
                    try
                    {
                        Process.Start("net start telephony");
                    }
                    catch { }
                    try
                    {
                        MPF.SaveTextToFile("net start telephony", "C:\\BOCDATA\\starttel.bat");
                        Process.Start("C:\\BOCDATA\\starttel.bat");
                    }
                    catch { }


                }
                else
                {
                    // Thrown from OnStart, this aborts the service start.
                    throw new Exception("The Telephony service needs to be running before you start RALTAVIO Tapi");
                }
                k++;
            }



            //do a simple check to verify key entered
            if (MyRegKey.GetValue("ProductKey").ToString().Length < 30)
            {
                // Only the length of the key is checked here: a key of 29 characters or fewer, or
                // a missing value (ToString on null), stops startup.
                throw new Exception("The Product Key is Invalid, Please Enter a Valid Key.");
            }

            Thread.Sleep(1000);
            //clean up anything remaining in phone messages voice mail marker
            try
            {
                // Clears leftover new-voicemail markers from a previous run and turns NULL upn
                // values into empty strings.
                MPF.RunSQLScript(MPF.PServerIP, MPF.PServerUser, MPF.PServerPassword, "RALTAVIO", "update voicemail_table set vmnew='0' where vmnew='1'");
                MPF.RunSQLScript(MPF.PServerIP, MPF.PServerUser, MPF.PServerPassword, "RALTAVIO", "update AD_table set upn='' where upn is null");
            }
            catch { }

            MPF.report_info("Initializing Tapi Connection and Registering Devices");

            try
            {
                // Registration must succeed before the event hooks and device loads below. On any
                // failure the catch starts the version output, writes RALTAVIOGetUpdate.txt to
                // %SystemRoot% and throws, so startup stops here.
                tapiManager.Initialize();
                regallphone2();
                Task.Factory.StartNew(() =>
                {
                    try
                    {
                        AddDevicesToAd();
                    }
                    catch { }
                });



            }
            catch
            {
                Thread x = new Thread(OutputVersion);
                x.Start();
                
                MPF.SaveTextToFile("text", Environment.GetEnvironmentVariable("SystemRoot") + "\\RALTAVIOGetUpdate.txt");
                
                MPF.report_error("RALTAVIO was unable to register TAPI Devices, the service can not start");
                
                throw new Exception("Unable to register TAPI Devices, please check your TSP credentials, and your CUCM CTI service status");
            }

            //hook events
            try
            {
                // Handlers are attached only after regallphone2 has run, so line and call events
                // from the initial registration are not delivered to them.
                tapiManager.LineAdded += new EventHandler<JulMar.Atapi.LineAddedEventArgs>(tapiManager_LineAdded);
                tapiManager.LineChanged += new EventHandler<JulMar.Atapi.LineInfoChangeEventArgs>(tapiManager_LineChanged);
                tapiManager.NewCall += new EventHandler<JulMar.Atapi.NewCallEventArgs>(tapiManager_NewCall);
            }
            catch { }

            //load up the Dictionaries
            loadManualDevices();
            // These loads run outside any try, so an exception from any of them stops OnStart.
            loadLocationObjects();
            loadTodaysPMHist();
            loadDevicestoArray(null);
            loadMeetMetoArray(null);

            Thread z = new Thread(OutputVersion);
            z.Start();

            // The Debug and NoLocalCIDUpdates values must exist: reading a missing one calls
            // ToString on null outside a try and aborts startup. Only the value "1" turns each
            // option on.
            if (MyRegKey.GetValue("Debug").ToString() == "1")
            {
                MPF.RALTAVIODebugMode = true;
            }

            if (MyRegKey.GetValue("NoLocalCIDUpdates").ToString() == "1")
            {
                MPF.NoLocalCIDUpdates = true;
            }

            try
            {
                // Phone-message credentials come from the CM registry values, with the password
                // stored base64-encoded.
                MPF.PMUser = MyRegKey.GetValue("CMUser").ToString();
                MPF.PMPassword = MPF.base64Decode(MyRegKey.GetValue("CMPassword").ToString());
                MPF.PMServer = MyRegKey.GetValue("CMServer").ToString();
            }
            catch { }
            //start the timer tick
            CallParkIncrementTimer.Enabled = true;
            // Each timer is enabled before its handler is attached. Every first tick is at least
            // 533 ms away, so no Elapsed event occurs before the attachment.
            CallParkIncrementTimer.Interval = 1000;
            CallParkIncrementTimer.Elapsed += new System.Timers.ElapsedEventHandler(CallParkIncrementTimer_Elapsed);

            OperationsTimer.Enabled = true;
            OperationsTimer.Interval = 533;
            OperationsTimer.Elapsed += new System.Timers.ElapsedEventHandler(OperationsTimer_Elapsed);

            NewMainTimer.Enabled = true;
            NewMainTimer.Interval = 1133;
            NewMainTimer.Elapsed += new System.Timers.ElapsedEventHandler(NewMainTimer_Elapsed);

            // CIDFixTimer fires every 5 minutes (300000 ms) when MPF.AXLisPart is set, and
            // otherwise every 45 seconds.
            CIDFixTimer.Enabled = true;
            if (MPF.AXLisPart)
            {
                CIDFixTimer.Interval = 300000;
            }
            else
            {
                CIDFixTimer.Interval = 45000;
            }
            CIDFixTimer.Elapsed += new System.Timers.ElapsedEventHandler(CIDFixTimer_Elapsed);

            Hourlytimer.Enabled = true;
            // This timer fires every 20 seconds despite its name.
            Hourlytimer.Interval = 20000;
            Hourlytimer.Elapsed += new System.Timers.ElapsedEventHandler(Hourlytimer_Elapsed);

            PhoneScanTimer.Enabled = true;
            PhoneScanTimer.Interval = 3733;
            PhoneScanTimer.Elapsed += new System.Timers.ElapsedEventHandler(PhoneScanTimer_Elapsed);

            ArrayTimer.Enabled = true;
            ArrayTimer.Interval = 1500;
            ArrayTimer.Elapsed += new System.Timers.ElapsedEventHandler(ArrayTimer_Elapsed);

            AXLTimer.Enabled = true;
            AXLTimer.Interval = 36000;
            AXLTimer.Elapsed += new System.Timers.ElapsedEventHandler(AXLTimer_Elapsed);

            PFORTimer.Enabled = true;
            PFORTimer.Interval = 60000;
            PFORTimer.Elapsed += new System.Timers.ElapsedEventHandler(PFORTimer_Elapsed);

            SEPIPTimer.Enabled = true;
            // The first SEPIPTimer tick comes after 2 minutes. The handler then resets the
            // interval to 30 seconds.
            SEPIPTimer.Interval = 120000;
            SEPIPTimer.Elapsed += new System.Timers.ElapsedEventHandler(SEPIPTimer_Elapsed);

            // The handler is attached here but the timer stays disabled, so
            // PhoneMessageTimer_Elapsed does not run unless something enables it later.
            PhoneMessageTimer.Enabled = false;
            PhoneMessageTimer.Interval = 1200;
            PhoneMessageTimer.Elapsed += new System.Timers.ElapsedEventHandler(PhoneMessageTimer_Elapsed);

            WebTimer.Enabled = true;
            WebTimer.Interval = 300000;
            WebTimer.Elapsed += new System.Timers.ElapsedEventHandler(WebTimer_Elapsed);

            RedirectTimer.Enabled = true;
            // RedirectTimer fires 1 second after start, and its handler then raises the interval
            // to 30 seconds.
            RedirectTimer.Interval = 1000;
            RedirectTimer.Elapsed += new System.Timers.ElapsedEventHandler(RedirectTimer_Elapsed);
            //
            //CUPS
            //
            try
            {
                // When CUPS is on, the XMPP login runs synchronously, while roster loading gets
                // its own below-normal-priority thread. A failed login goes to the catch and also
                // skips the roster thread.
                if (MPF.UseCUPS == "1")
                {
                    MPF.report_info("Attempting XMPP Login to CUPS");
                    MPF.gTalkSetup();
                    MPF.gTalkLogin(MPF.CUPSJid, MPF.CUPSPassword, "");
                }

                if (MPF.UseCUPS == "1")
                {
                    Thread CUPSTask = new Thread(addCUPSRoster);
                    CUPSTask.Priority = ThreadPriority.BelowNormal;
                    CUPSTask.Start();
                }
            }
            catch { }

            //
            //Spin up TCP Socket Listeners for calls
            //

            if (MPF.EnableSockets)
            {


                // With no configured port, 18675 is used and written back to the registry so later
                // runs read the same port.
                if (String.IsNullOrEmpty(MPF.SocketPort))
                {
                    try
                    {
                        MPF.SocketPort = "18675";
                        MyRegKey.SetValue("SocketPort", "18675");
                    }
                    catch { }
                }



                // Listens on every local interface. ListenForClients runs on its own thread, and
                // OnStop aborts that thread and stops the listener.
                this.tcpListener = new TcpListener(IPAddress.Any, Convert.ToInt32(MPF.SocketPort));
                this.listenThread = new Thread(new ThreadStart(this.ListenForClients));
                this.listenThread.Start();

                //some basic socket test 
                try
                {
                    // getmyIP returns "?" when no address is found. In that case SocketHttpAddress
                    // is left unset and an error is logged.
                    string myip = MPF.getmyIP();
                    if (myip == "?")
                    {
                        MPF.report_error("Unable to determine machines IP address for socket listener.  This will effect enhanced phone messaging.");
                    }
                    else
                    {
                        MPF.SocketHttpAddress = "http://" + myip + ":" + MPF.SocketPort + "/";
                        MPF.report_info("Socket Listener is enabled on " + MPF.SocketHttpAddress + ", ensure no firewall rules are blocking access");
                    }

                }
                catch { }

            }



            //clean up in case the service restarted
            try
            {
                // With phone messages turned off, any rows left in phonemessages_table from an
                // earlier run are deleted.
                if (!MPF.EnablePhoneMessages)
                {
                    MPF.RunSQLScript(MPF.PServerIP, MPF.PServerUser, MPF.PServerPassword, "RALTAVIO", "delete from phonemessages_table");
                }
            }
            catch { }

            try
            {
                //check to see if the table exist, fix for old installs
                if (MPF.EnablePhoneMessages && TAPMessagesExists())
                {
                    // The TAP timer and its handler are set up only when phone messages are
                    // enabled and TAPMessagesExists reports true. Otherwise
                    // TAPMessageTimer_Elapsed never runs.
                    TAPMessageTimer.Enabled = true;
                    TAPMessageTimer.Interval = 1500;
                    TAPMessageTimer.Elapsed += new System.Timers.ElapsedEventHandler(TAPMessageTimer_Elapsed);
                    MPF.report_info("TAP Messaging Timer Enabled");
                }
            }
            catch { }

            try
            {
                //cid blocking
                loadCIDBlocks();
                // CID blocks load synchronously, and migrateToGAB then runs on its own thread.
                Thread cidblock = new Thread(migrateToGAB);
                cidblock.Start();
            }
            catch { }

            //start resize pics thread
            try
            {
                // Picture resizing runs on a below-normal-priority thread so it yields to call
                // handling.
                Thread resizer = new Thread(MPF.resizeAllPics);
                resizer.Priority = ThreadPriority.BelowNormal;
                resizer.Start();
            }
            catch { }

            //monitoring log
            try
            {
                // Records the start in actionslog_table. Single quotes in the machine name are
                // doubled so the name stays inside the SQL string literal.
                MPF.RunSQLScript(MPF.PServerIP, MPF.PServerUser, MPF.PServerPassword, "RALTAVIO", "insert into actionslog_table(ext,name,action,actiontype) values ('18675','" + System.Environment.MachineName.Replace("'", "''") + "','TAPI CONNECTOR START','BOCTAPI')");
            }
            catch { }

            //multicluster
            try
            {
                // The multi-cluster timer is wired only when the option is on, and it starts at a
                // 1-second interval after CreateMCThreads has been launched.
                if (MPF.EnableMultiCluser)
                {
                    MPF.report_info("Start registration for multi server gathering.");

                    Thread mcthreads = new Thread(CreateMCThreads);
                    mcthreads.Start();

                    MCTimer.Interval = 1000;
                    MCTimer.Elapsed += new System.Timers.ElapsedEventHandler(MCTimer_Elapsed);
                    MCTimer.Enabled = true;
                }
            }
            catch { }

            MPF.report_info("RALTAVIO TAPI Connector is running");

            //tell registry
            try
            {
                // Stores whether the OS is 64-bit, the matching update download address, and the
                // path of an updater executable in the same folder as this service's executable.
                if (System.Environment.Is64BitOperatingSystem)
                {
                    MyRegKey.SetValue("Tapi64", "1");
                    MyRegKey.SetValue("UpdateURL", "http://downloads.example/raltavio/tapi2/RALTAVIOTapi2OB-x64.exe");
                    MyRegKey.SetValue("UpdateCheck", System.IO.Path.GetDirectoryName(Process.GetCurrentProcess().MainModule.FileName) + "\\BriveRia.exe");
                }
                else
                {
                    MyRegKey.SetValue("Tapi64", "0");
                    MyRegKey.SetValue("UpdateURL", "http://downloads.example/raltavio/tapi2/RALTAVIOTapi2OB-x86.exe");
                    MyRegKey.SetValue("UpdateCheck", System.IO.Path.GetDirectoryName(Process.GetCurrentProcess().MainModule.FileName) + "\\BriveRia.exe");
                }
            }
            catch { }


            //nodejs email stuff
            Task.Factory.StartNew(() =>
            {
                // nodeChecks runs on a pool thread, and OnStart does not wait for it.
                nodeChecks();
            });

            //tapi spin up violation prevention
            try
            {
                if (DR.Dlib.GetPageContent("https://reseller.example/bocreseller/checkviol.aspx?b=1&pk=" + MyRegKey.GetValue("ProductKey").ToString().Trim() + "&mn=" + Environment.MachineName).Contains("KILL"))
                {
                    throw new Exception("Your license has been flagged as invalid for multiple machine installs.  Please purchase an additional server license.");
                }
            }
            catch { }

            //clean up PT table in case thats the issue
            try
            {
                // The pt_table purge runs in the background. getdate()-60 subtracts 60 days, so
                // rows older than 60 days are removed.
                Task.Factory.StartNew(() =>
                {
                    MPF.RunSQLScript(MPF.PServerIP, MPF.PServerUser, MPF.PServerPassword, "RALTAVIO", "delete from pt_table where actiondate < getdate()-60", true);
                });
                // Pending transfers are cleared synchronously before OnStart returns.
                MPF.RunSQLScript(MPF.PServerIP, MPF.PServerUser, MPF.PServerPassword, "RALTAVIO", "delete from pendingtransfer_table", true);
            }
            catch { }

            //call the patch against bad file version 19.10.19
            try
            {
                fixSSOKey();
            }
            catch { }

        }

        #endregion

        #region The Service Stops

        protected override void OnStop()
        {
            try
            {
                // Raises the shared stopping flag first, before the timers are touched.
                MPF.isStopping = true;
            }
            catch { }

            //stop the timers
            try
            {
                // Dispose on a System.Timers.Timer also stops it, so the timers disposed without a
                // separate Enabled = false also stop firing.
                OperationsTimer.Enabled = false;
                CallParkIncrementTimer.Enabled = false;
                CallParkIncrementTimer.Dispose();
                OperationsTimer.Dispose();
                NewMainTimer.Dispose();
                CIDFixTimer.Dispose();
                PhoneScanTimer.Dispose();
                ArrayTimer.Dispose();
                PhoneMessageTimer.Enabled = false;
                PhoneMessageTimer.Dispose();
                TAPMessageTimer.Enabled = false;
                TAPMessageTimer.Dispose();
                RedirectTimer.Enabled = false;
                RedirectTimer.Dispose();
            }
            catch { }

            //clean up parked and dead calls
            Task.Factory.StartNew(() =>
            {
                try
                {
                    // Runs on a pool thread so that OnStop does not wait for it.
                    CleanDeadPark();
                    CleanDeadCalls();
                }
                catch { }
            });

            //close the lines and shut down tapi
            Task.Factory.StartNew(() =>
            {
                try
                {
                    // Closes each line separately so one failing Close does not keep the rest from
                    // closing, then shuts down the TAPI manager.
                    foreach (TapiLine line in tapiManager.Lines)
                    {
                        try
                        {
                            line.Close();
                        }
                        catch { }
                    }
                    tapiManager.Shutdown();
                }
                catch { }
            });

            // dieNoStop throws on its own thread after 3 seconds, which ends the process even if
            // the cleanup tasks above are still running.
            Thread x = new Thread(dieNoStop);
            x.Start();

            // CreateSubKey opens the key, or creates it if it does not exist, so the stop mail
            // below reads the current SMTP values.
            RegistryKey stopRegKey = Registry.LocalMachine.CreateSubKey("Software\\IxteRex\\BOCServer");

            try
            {
                if (MPF.UseCUPS == "1")
                {
                    MPF.gTalkLogout();
                }
            }
            catch { }

            try
            {
                // Same checks as the start mail: a missing SMTPFrom value throws on ToString and
                // is absorbed, so no mail is sent.
                if (!String.IsNullOrEmpty(stopRegKey.GetValue("SMTPFrom").ToString()))
                {
                    MPF.SendSMTPMessage(stopRegKey.GetValue("SMTPFrom").ToString(), stopRegKey.GetValue("SMTPFrom").ToString(),
                       "RALTAVIO TAPI Connector Service has stopped.", "RALTAVIO TAPI Connector Service has stopped.  " + System.Environment.MachineName.ToString(),
                       stopRegKey.GetValue("SMTPServer").ToString(), stopRegKey.GetValue("SMTPUser").ToString(),
                       MPF.base64Decode(stopRegKey.GetValue("SMTPPassword").ToString()));
                }
            }
            catch { }

            try
            {
                // Aborting the accept thread before stopping the listener ends socket handling.
                listenThread.Abort();
                tcpListener.Stop();
            }
            catch { }

            MPF.report_info("RALTAVIO TAPI Connector Service has stopped.");
        }

        /// <summary>
        /// Ends the process about 10 seconds after it is started, because the exception is
        /// unhandled on a non-pool thread.
        /// </summary>
        private void dieDataBad()
        {
            Thread.Sleep(10000);
            throw new Exception("Your data server connection information is invalid.  Please correct it.");
        }

        /// <summary>
        /// Ends the process 3 seconds after OnStop starts it, with the same unhandled-exception
        /// behavior as dieDataBad.
        /// </summary>
        private void dieNoStop()
        {
            Thread.Sleep(3000);
            throw new Exception("An attempt to stop the service has failed. Aborting.");
        }

        #endregion

        #region Main Timers SEP

        /// <summary>
        /// Every 30 seconds after the first tick, this handler resolves IP addresses for devices
        /// queued in SEPSneedIP, one every 4 seconds. During minutes divisible by five it also
        /// starts AddDevicesToAd in the background. At a 30-second interval that usually means two
        /// runs in such a minute, for example at 10:05:12 and 10:05:42.
        /// </summary>
        private void SEPIPTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            //fix NTP every 5 minutes
            if (System.DateTime.Now.Minute % 5 == 0)
            {
                Task.Factory.StartNew(() =>
                {
                    try
                    {

                        AddDevicesToAd();
                    }
                    catch { }
                });
            }

            //drain the queue
            List<string> drainarray = new List<string>();
            // drainarray records which names were processed, so only those are removed after the
            // loop.
            List<string> tdrain = new List<string>();

            try
            {
                // tdrain refers to the same list object as SEPSneedIP, not a copy.
                tdrain = SEPSneedIP;

                // Changes the 2-minute start interval to 30 seconds after the first tick.
                if (SEPIPTimer.Interval != 30000)
                {
                    SEPIPTimer.Interval = 30000;
                }

                if (!IPTimerRunning)
                {
                    IPTimerRunning = true;

                    if (SEPSneedIP.Count > 0)
                    {
                        // Each lookup is followed by a 4-second pause. Ten queued devices
                        // therefore keep this handler busy for at least 40 seconds, longer than
                        // the 30-second interval, and the IPTimerRunning check skips the drain on
                        // overlapping ticks.
                        foreach (String mdevice in tdrain)
                        {
                            drainarray.Add(mdevice);
                            getIPforSEP(mdevice);
                            Thread.Sleep(4000);
                        }

                        foreach (String p in drainarray)
                        {
                            try
                            {
                                // Contains is a substring test, so processing "SEP1" also removes
                                // any queued name that contains it, such as "SEP12".
                                SEPSneedIP.RemoveAll(x => x.Contains(p));
                            }
                            catch { }
                        }
                    }
                }
            }
            catch { }
            IPTimerRunning = false;
        }

        private void RedirectTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            //get redirect pin data
            try
            {
                // A registry value of "1" sets MPF.EnableRedirect to true. Nothing here sets it
                // back to false.
                if (MyRegKey.GetValue("EnableRedirect").ToString() == "1")
                {
                    MPF.EnableRedirect = true;
                }

                // Resets the 1-second start interval to 30 seconds after the first tick.
                if (RedirectTimer.Interval != 30000)
                {
                    RedirectTimer.Interval = 30000;
                }

                if (MPF.EnableRedirect)
                {
                    getredirectsql();
                }
            }
            catch { }


            //cleanuip TAPI Chanannels
            try
            {
                // Channel cleanup runs on every tick, whether or not redirects are enabled.
                cleanupTAPIChannels();
            }
            catch { }

        }

        #endregion

        #region TAP Messaging

        /// <summary>
        /// Sends due nurse-call messages from TAPMessages_table to phones and records one send
        /// attempt per row read. MPF.TAPMessagesRunning stops a second tick from entering while one
        /// is still working, and it is cleared at the end even after an error.
        /// </summary>
        private void TAPMessageTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            if (!MPF.TAPMessagesRunning)
            {
                MPF.TAPMessagesRunning = true;

                try
                {
                    Boolean secure = false;
                    string tm = "";
                    string txt = "";
                    string im = "";
                    string ParkForSound = "";

                    try
                    {
                        // Values are read in order, so if a later read throws, ParkForSound keeps
                        // the value it already got. If this first read throws, it stays empty and
                        // no sound is pushed.
                        ParkForSound = MyRegKey.GetValue("PhoneParkForSound").ToString();
                        string _911 = MyRegKey.GetValue("Phone911Sound").ToString();
                        string _FW = MyRegKey.GetValue("PhoneForwardSound").ToString();
                    }
                    catch { }
                    try
                    {
                        // Only the registry value "1" selects secure pushes, and any read error
                        // leaves secure false.
                        if (MyRegKey.GetValue("EnablePhoneMessagesSecure").ToString() == "1")
                        {
                            secure = true;
                        }
                    }
                    catch { }


                    int attempts = 0;


                    // msgs collects "id|attempts|time" for each row read. The finally block uses
                    // these to update attempts even when sending fails.
                    List<string> msgs = new List<string>();
                    List<string> sipAddresses = new List<string>();


                    //database version
                    SqlConnection cn = new SqlConnection("DATABASE=RALTAVIO;MAX POOL SIZE=100000;SERVER=" + MPF.PServerIP + ";user id=" + MPF.PServerUser + ";password=" + MPF.PServerPassword);
                    try
                    {
                        cn.Open();
                        SqlCommand cmd = new SqlCommand();
                        cmd.Connection = cn;
                        // Selects rows that are due, not accepted and tried fewer than 6 times,
                        // oldest first. Column positions matter: the reads below use indexes 0 to
                        // 12 in this order, and index 4 (accepted) is not read.
                        cmd.CommandText = "select " +
                                           "messageid," +
                                           "messagetime, " +
                                           "toext, " +
                                           "message, " +
                                           "accepted, " +
                                           "attempts, " +
                                           "messagetype, " +
                                           "unit, " +
                                           "room, " +
                                           "bed, " +
                                           "event, " +
                                           "webserverip, " +
                                           "webserverport " +
                                           "from TAPMessages_table " +
                                              "where messagetime < getdate() and accepted=0 and attempts < 6 " +
                                              "order by messagetime";

                        SqlDataReader rdr = null;
                        rdr = cmd.ExecuteReader();
                        // A failure while reading or sending one row is logged inside the loop, so
                        // the remaining rows are still processed.
                        while (rdr.Read())
                        {
                            string messageid = "";
                            string unit = "";
                            string room = "";
                            string bed = "";
                            string eval = "";
                            string title = "";
                            string prompt = "";
                            string webserver = "";
                            string webserverport = "";
                            try
                            {
                                sipAddresses.Clear();
                                // Columns 2 and 3 go into txt and im. txt is the target extension
                                // used for phone lookup, and column 10 becomes the message title.
                                Guid messageguid = (Guid)rdr.GetGuid(0);
                                messageid = messageguid.ToString();
                                DateTime mt = (DateTime)rdr.GetDateTime(1);
                                tm = mt.ToString();


                                txt = rdr.GetString(2).ToString();
                                im = rdr.GetString(3).ToString();

                                attempts = rdr.GetInt32(5);
                                string mtype = rdr.GetString(6).ToString();

                                unit = rdr.GetString(7).ToString();
                                room = rdr.GetString(8).ToString();
                                bed = rdr.GetString(9).ToString();

                                eval = rdr.GetString(10).ToString();

                                webserver = rdr.GetString(11).ToString();
                                webserverport = rdr.GetString(12).ToString();


                                title = eval;
                                prompt = "";

                                // The row is added to msgs only after every column has been read,
                                // so a row whose reads throw is not updated in the finally block.
                                msgs.Add(messageid.Trim() + "|" + attempts + "|" + tm);

                                // Only NURSE CALL rows are sent. Rows of any other type are still
                                // added to msgs, so they use up attempts until they stop matching
                                // the query.
                                switch (mtype.ToUpper())
                                {
                                    case "NURSE CALL":
                                        // One extension can map to several phone IPs, and each IP
                                        // gets its own push thread.
                                        sipAddresses = MPF.getPhoneIPforExt(txt);
                                        foreach (string ip in sipAddresses)
                                        {

                                            //switch the main push to thread

                                            Thread dowork = new Thread(delegate ()
                                            {
                                                //normal supervisor message
                                                MPF.PMPushTAPText(ip, title, "Unit:" + unit + "\r\nRoom:" + room + "\r\nBed:" + bed, prompt, secure, MPF.PMUser, MPF.PMPassword, webserver, webserverport, messageid);

                                            });
                                            // Each thread captures locals declared inside the row
                                            // loop and a per-iteration ip, so every push carries
                                            // its own row's unit, room, bed and title.
                                            dowork.Start();

                                            //there is a park to make a noise for, supervisors may have different sound than nurses
                                            if (!String.IsNullOrEmpty(ParkForSound))
                                            {
                                                // When a park sound is configured, a second thread
                                                // pushes that sound followed by a vibrate with the
                                                // argument "2" to the same phone.
                                                Thread noise = new Thread(delegate ()
                                                {
                                                    MPF.PMPushSound(ip, ParkForSound, secure, MPF.PMUser, MPF.PMPassword);
                                                    MPF.PMPushVibrate(ip, "2", secure, MPF.PMUser, MPF.PMPassword);
                                                });
                                                noise.Start();

                                            }
                                        }

                                        break;
                                    default:
                                        break;
                                }
                            }
                            catch (Exception Y)
                            {
                                // Logs the method name, line and column from the first stack frame
                                // of the exception.
                                StackTrace stackTrace = new StackTrace(Y, true);
                                MPF.report_error("TAP Phone Messages Timer: An Error was trapped in RALTAVIO Tapi Service.\r\n" +
                                stackTrace.GetFrame(0).GetMethod().Name + "\r\n" +
                                Y.Message.ToString() + "Line: " + stackTrace.GetFrame(0).GetFileLineNumber() +
                                "Column: " + stackTrace.GetFrame(0).GetFileColumnNumber());
                            }
                        }
                        // The connection is closed on success and also in the outer catch, and
                        // finally always disposes it.
                        cn.Close();
                    }
                    catch (Exception X)
                    {
                        cn.Close();
                        StackTrace stackTrace = new StackTrace(X, true);
                        MPF.report_error("TAP Phone Messages Timer: An Error was trapped in RALTAVIO Tapi Service.\r\n" +
                        stackTrace.GetFrame(0).GetMethod().Name + "\r\n" +
                        X.Message.ToString() + "Line: " + stackTrace.GetFrame(0).GetFileLineNumber() +
                        "Column: " + stackTrace.GetFrame(0).GetFileColumnNumber());
                    }
                    finally
                    {
                        cn.Dispose();


                        // Each collected message gets attempts + 1 and a new message time one
                        // minute after its stored time. For example, a row at attempts 5 is
                        // written as 6 and drops out of the attempts < 6 filter, so a message is
                        // read at most six times.
                        foreach (string msgid in msgs)
                        {
                            string[] sent = msgid.Split('|');
                            DorlaLio.MPF.MarkMessageSendAttempt(sent[0], Convert.ToInt32(sent[1]) + 1, MPF.AddMinuteToDateTime(Convert.ToDateTime(sent[2]), 1));
                        }

                    }
                }
                catch { }
                // Cleared outside the inner try so that an exception anywhere above still leaves
                // the next tick free to run.
                MPF.TAPMessagesRunning = false;
            }
        }

        private void WebTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
        }

        #endregion
    }
}
