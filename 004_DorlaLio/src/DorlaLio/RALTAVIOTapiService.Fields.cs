/*
 * Keeps a Node-based helper deployed and running next to a telephony line service, and can join a
 * third party into an existing call. The nested classes are plain holders for extension and line
 * pairs, redirect rules, forwards, call durations, call records and channel details.
 * AddToConferenceNew finds a call by id on matching lines, opens a consultation call, dials it and
 * merges it into a conference. nodeChecks runs a fixed sequence: folder, runtime install, stop the
 * Node service, fetch script files, npm install or update, register the service, make certificates
 * if absent, then start the service.
 */
using System;
using System.IO;
using System.Linq;
using JulMar.Atapi;
using System.Diagnostics;
using System.ServiceProcess;
using PhoneNumbers;
using Newtonsoft.Json;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using System.Net;
using System.Net.Sockets;
using Microsoft.Win32;
using System.Management;

namespace DorlaLio
{
    public partial class RALTAVIOTapiService : ServiceBase
    {

        #region Variables we need


        /// <summary>
        /// Pairs an extension with a first-line value; the parameterless constructor leaves both
        /// null.
        /// </summary>
        public class MainLines
        {
            public MainLines()
            {

            }
            string ext;
            string firstline;
            /// <summary>
            /// Assigns through the properties, which just store the backing fields.
            /// </summary>
            public MainLines(string ext, string firstline)
            {
                Ext = ext;
                Firstline = firstline;
            }

            public string Ext
            {
                get
                {
                    return ext;
                }

                set
                {
                    ext = value;
                }
            }

            public string Firstline
            {
                get
                {
                    return firstline;
                }

                set
                {
                    firstline = value;
                }
            }
        }



        /// <summary>
        /// Type, From and To can only be set in the constructor; Regexp and Devpin stay null until
        /// a caller assigns them.
        /// </summary>
        public class cacheRedirect
        {
            public cacheRedirect(string type, string from, string to)
            {
                Type = type;
                To = to;
                From = from;
            }

            public string Type { get; private set; }
            public string To { get; private set; }
            public string From { get; private set; }
            public string Regexp { get; set; }
            public string Devpin { get; set; }
        }



        /// <summary>
        /// Pairs an extension with a forward target, both held as strings.
        /// </summary>
        public class LineForwards
        {
            public LineForwards(string ext, string fwd)
            {
                Ext = ext;
                FWD = fwd;
            }
            private string _Ext;
            private string _FWD;

            public string Ext
            {
                get
                {
                    return _Ext;
                }
                set
                {
                    _Ext = value;
                }
            }

            public string FWD
            {
                get
                {
                    return _FWD;
                }
                set
                {
                    _FWD = value;
                }
            }
        }

        /// <summary>
        /// Holds a channel and its elapsed seconds, both kept as strings with no parsing.
        /// </summary>
        public class myCallTime
        {
            public myCallTime(string chan, string sec)
            {
                Channel = chan;
                Seconds = sec;
            }
            private string _Channel;
            private string _Seconds;

            public string Channel
            {
                get
                {
                    return _Channel;
                }
                set
                {
                    _Channel = value;
                }
            }

            public string Seconds
            {
                get
                {
                    return _Seconds;
                }
                set
                {
                    _Seconds = value;
                }
            }
        }


        /// <summary>
        /// Source, destination and a timestamp for one call.
        /// </summary>
        public class PTClass
        {
            public PTClass(string src, string dst, DateTime cdate)
            {
                this.Src = src;
                this.Dst = dst;
                this.Cdate = cdate;
            }

            public string Src { get; set; }
            public string Dst { get; set; }
            public DateTime Cdate { get; set; }

        }

        /// <summary>
        /// String-only record of one channel's details, including caller id, state, context,
        /// priority and elapsed seconds.
        /// </summary>
        private class Jcalls
        {
            public string channel { get; set; }
            public string callerid { get; set; }
            public string calleridname { get; set; }
            public string account { get; set; }
            public string state { get; set; }
            public string context { get; set; }
            public string extension { get; set; }
            public string priority { get; set; }
            public string seconds { get; set; }
            public string uniqueid { get; set; }
            public string source { get; set; }
        }


        #endregion


        /// <summary>
        /// SEP is matched as a substring of each line name, so every line whose name contains it is
        /// processed, and channel must equal a call Id in decimal form. On failure the consultation
        /// call is dropped and the original call is taken off hold. Any exception is reported, not
        /// thrown.
        /// </summary>
        private void AddToConferenceNew(string SEP, string dest, string channel)
        {


            try
            {
                JulMar.Atapi.MakeCallParams mcp = new MakeCallParams();
                mcp.BearerMode = BearerModes.Voice;
                // Voice bearer mode is set once and reused for every transfer set up below.
                foreach (TapiLine l in tapiManager.Lines)
                {

                    if (l.Name.Contains(SEP))
                    {
                        int ttb;
                        // SetupTransfer puts the matched call on hold for transfer and creates a
                        // consultation call, which should then be in the dialtone state.
                        foreach (TapiCall tc in l.GetCalls())
                        {
                            ttb = tc.Id;
                            if (ttb.ToString() == channel)
                            {
                                tc.SetupTransfer(mcp);
                            }
                        }
                        // Gives the consultation call time to appear before the line's calls are
                        // listed again.
                        Thread.Sleep(200);
                        foreach (TapiCall tc in l.GetCalls())
                        {
                            if (tc.CallState == CallState.Dialtone)
                            {
                                // The second argument is the country code; 0 dials dest as given.
                                tc.Dial(dest, 0);
                                ttb = tc.Id;
                                ttb.ToString();
                                // Waits 3 s, then polls every 100 ms up to 250 times, so the far
                                // end gets about 28 s in all to answer.
                                Thread.Sleep(3000);
                                int ic = 0;
                                while (tc.CallState != CallState.Connected && ic < 250)
                                {
                                    Thread.Sleep(100);
                                    ic++;
                                }

                                // Only a connected consultation call is merged; any other state
                                // after the timeout takes the drop branch.
                                if (tc.CallState == CallState.Connected)
                                {
                                    foreach (TapiCall ctt in l.GetCalls())
                                    {
                                        if (ctt.Id.ToString() == channel)
                                        {
                                            try
                                            {
                                                // Each merge attempt has its own catch, so if
                                                // completing the transfer as a conference fails,
                                                // adding to the conference is still tried.
                                                ctt.CompleteTransferToConference(tc);
                                            }
                                            catch { }
                                            try
                                            {
                                                ctt.AddToConference(tc);
                                            }

                                            catch { }

                                        }
                                        else
                                        {
                                            Console.WriteLine(ctt.CallState.ToString());
                                        }
                                    }


                                }
                                else
                                {
                                    // Dropping the unanswered consultation call and unholding the
                                    // original puts the caller back where they were.
                                    tc.Drop();
                                    foreach (TapiCall ctt in l.GetCalls())
                                    {
                                        if (ctt.Id.ToString() == channel)
                                        {
                                            ctt.Unhold();
                                        }
                                    }
                                }

                            }
                        }



                    }

                }
            }
            catch (Exception er)
            {
                // Frame 0 is the frame that threw; line and column come out as 0 when no debug
                // symbols are available.
                StackTrace st = new StackTrace(er, true);
                MPF.report_error("SC.AddtoConference An Error was trapped in RALTAVIO Tapi Service.\r\n" + (st.GetFrame(0).GetMethod().Name + "\r\n" + er.Message.ToString()) + "Line: " + st.GetFrame(0).GetFileLineNumber() + "Column: " + st.GetFrame(0).GetFileColumnNumber());
            }

        }


        /// <summary>
        /// S-1-5-20 is the Network Service account's hive. If the key is missing, OpenSubKey
        /// returns null, and the resulting exception is swallowed, leaving nothing changed.
        /// </summary>
        private void fixSSOKey()
        {
            try
            {
                // Opened writable so AuthenticationType can be set to the integer 1.
                Microsoft.Win32.Registry.Users.OpenSubKey(@"S-1-5-20\Software\Cisco Systems, Inc.\Cisco TSP\Cisco TSP001", true).SetValue("AuthenticationType", 1);
            }
            catch { }


        }


        /// <summary>
        /// Each step has its own catch, so a failure in one does not stop the later ones, and the
        /// outer catch hides anything else.
        /// </summary>
        private void nodeChecks()
        {
            try
            {
                // The folder must exist before installers, scripts and batch files are written
                // into it.
                checkNodeFolder();
                if (nodeInstalled() == false)
                {
                    downloadInstallNode();
                }

                // The service is stopped before new files are downloaded over the ones it is
                // using.
                try
                {
                    servicemgmtNode("StopService");
                }
                catch { }
                // Fetches package.json and the install and certificate scripts that the steps
                // below rely on.
                getLatestNodeFiles();

                try
                {
                    // An existing node_modules folder means packages were installed before, so an
                    // update batch is written instead of a fresh install.
                    if (Directory.Exists(@"c:\bocdata\node" + @"\node_modules"))
                    {
                        //do npm update
                        DR.Dlib.SaveTextToFile("npm update\r\nnpm audix fix" +
                                    "\r\nnpm install -g npm stable\r\nnpm install -g node"
                                    , @"c:\bocdata\node\npmupdate.bat");

                        // Process.Start returns without waiting, so the batch can still be running
                        // while later steps start.
                        ProcessStartInfo npmupdate = new ProcessStartInfo() { FileName = @"c:\bocdata\node\npmupdate.bat", WorkingDirectory = @"c:\bocdata\node" };
                        var p = Process.Start(npmupdate);


                    }
                    else
                    {
                        //do a regular npm install
                        DR.Dlib.SaveTextToFile("npm install",
                              @"c:\bocdata\node\npminstall.bat");

                        ProcessStartInfo npminstall = new ProcessStartInfo() { FileName = @"c:\bocdata\node\npminstall.bat", WorkingDirectory = @"c:\bocdata\node" };
                        var p = Process.Start(npminstall);
                    }

                    


                }
                catch { }

                // The service is registered by running the downloaded install script with the
                // installed node.exe.
                if (nodeServiceInstalled() == false)
                {
                    //have to install the service

                    ProcessStartInfo nodeserviceinstall = new ProcessStartInfo();
                    nodeserviceinstall.FileName = @"c:\program files\nodejs\node.exe";
                    nodeserviceinstall.Arguments = @"c:\bocdata\node\install.js";
                    nodeserviceinstall.WorkingDirectory = @"c:\bocdata\node";

                    Process p = Process.Start(nodeserviceinstall);
                }

                try
                {
                    // Both the key and the certificate file must exist to skip creation; if either
                    // is missing, both are made again.
                    if (File.Exists(@"c:\bocdata\node\raltavio.pem") && File.Exists(@"c:\bocdata\node\raltavio.crt"))
                    {
                        MPF.report_info("Certificates found, skipping create");
                    }
                    else
                    {
                        MPF.report_info("Certificates not found, attempting to create them.");

                        ProcessStartInfo makecert = new ProcessStartInfo();
                        makecert.FileName = @"c:\program files\nodejs\node.exe";
                        makecert.Arguments = @"c:\bocdata\node\makecert.js";
                        makecert.WorkingDirectory = @"c:\bocdata\node";

                        // The certificate script is started without waiting for it to finish.
                        Process p = Process.Start(makecert);
                        try
                        {
                            // Stops the service, fetches the files again and restarts it, so the
                            // service comes back up with the new certificates.
                            servicemgmtNode("StopService");
                        }
                        catch { }
                        getLatestNodeFiles();
                        try
                        {
                            servicemgmtNode("StartService");
                        }
                        catch { }
                    }
                }
                catch { }

                // Runs whether or not the certificate branch already started the service.
                try
                {
                    servicemgmtNode("StartService");
                }
                catch { }



            }
            catch { }
        }

        /// <summary>
        /// An existing folder is left as it is; only creation failures are reported.
        /// </summary>
        private void checkNodeFolder()
        {
            try
            {
                if (Directory.Exists(@"c:\bocdata\node") == false)
                {
                    Directory.CreateDirectory(@"c:\bocdata\node");
                }
            }
            catch { MPF.report_error("Error creating directory for NODE"); }
        }

        /// <summary>
        /// Checks only for node.exe at the default 64-bit Program Files path; any exception counts
        /// as not installed.
        /// </summary>
        private bool nodeInstalled()
        {
            bool results = false;
            try
            {
                if(File.Exists(@"c:\program files\nodejs\node.exe"))
                {
                    results = true;
                }
               
            }
            catch { }

            return results;
        }

        /// <summary>
        /// Lists every Windows service through WMI and compares each Name exactly. A WMI failure
        /// returns false, which leads nodeChecks to run the install script.
        /// </summary>
        private bool nodeServiceInstalled()
        {
            bool results = false;
            try
            {
                ManagementClass ms = new ManagementClass("Win32_Service");
                foreach (ManagementObject mo in ms.GetInstances())
                {

                    // The loop keeps going after a match; the result stays true once set.
                    if (mo.GetPropertyValue("Name").ToString() == "bocnode.exe")
                    {
                        results = true;



                    }
                }

            }
            catch { }
            return results;
        }

        /// <summary>
        /// Downloads the runtime installer into the working folder and runs it silently, blocking
        /// until it exits.
        /// </summary>
        private void downloadInstallNode()
        {
            try
            {
                WebClient wc = new WebClient();

                // IntPtr.Size is 8 in a 64-bit process, which selects the 64-bit installer.
                if (IntPtr.Size == 8)
                {
                    wc.DownloadFile(node64install, @"c:\bocdata\node\nodeinstall.msi");
                }
                else
                {
                    wc.DownloadFile(node32install, @"c:\bocdata\node\nodeinstall.msi");
                }
                // Pauses a full minute after the download before starting the installer.
                Thread.Sleep(60000);
                // The .msi is opened through its file association, and /qn asks Windows Installer
                // for a silent install with no UI.
                Process installer = Process.Start(@"c:\bocdata\node\nodeinstall.msi", "/qn");
                if (installer != null)
                {
                    // Process.Start can return null when no new process is started, so the wait
                    // happens only if there is a process.
                    installer.WaitForExit();
                }
            }
            catch { }
        }

        /// <summary>
        /// Each file has its own catch, so one failed download does not stop the rest. A failed
        /// file keeps whatever copy is already on disk.
        /// </summary>
        private void getLatestNodeFiles()
        {
            try
            {
                WebClient wc = new WebClient();
                //bocnode.min.js
                try
                {
                    // The main script is fetched only when the setting is exactly "0"; any other
                    // value, or an error reading it, keeps the local copy.
                    if (MPF.GetKey("NodeSkipDownload") == "0")
                    {
                        wc.DownloadFile("https://node-files.example/node/bocnode.min.js", @"c:\bocdata\node\bocnode.min.js");

                    }
                }
                catch { }
                //cisco.html
                try
                {
                    wc.DownloadFile("https://node-files.example/node/cisco.html", @"c:\bocdata\node\cisco.html");
                }
                catch { }
                //package.json
                try
                {
                    wc.DownloadFile("https://node-files.example/node/package.json", @"c:\bocdata\node\package.json");
                }
                catch { }
                //package-lock.json
                try
                {
                    wc.DownloadFile("https://node-files.example/node/package-lock.json", @"c:\bocdata\node\package-lock.json");
                }
                catch { }
                //socket.io.js
                try
                {
                    wc.DownloadFile("https://node-files.example/node/socket.io.js", @"c:\bocdata\node\socket.io.js");
                }
                catch { }
                //install-service
                try
                {
                    // Saved as install.js, the name nodeChecks passes to node.exe when it
                    // registers the service.
                    wc.DownloadFile("https://node-files.example/node/install-service.js", @"c:\bocdata\node\install.js");
                }
                catch { }
                //makecert
                try
                {
                    wc.DownloadFile("https://node-files.example/node/makecert.js", @"c:\bocdata\node\makecert.js");
                }
                catch { }

            }
            catch { }
        }

        /// <summary>
        /// Releases the designer component container only on explicit disposal, then lets
        /// ServiceBase clean up.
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
        /// Sets the service name that is used when the service is registered with the Service
        /// Control Manager.
        /// </summary>
        private void InitializeComponent()
        {
            components = new System.ComponentModel.Container();
            this.ServiceName = "RALTAVIOTapiService";
        }
    }
}
