/*
 * Handles line events raised by the JulMar.Atapi TAPI manager and mirrors each line into SQL
 * tables on the RALTAVIO database. LineChanged and LineAdded open each line and start a lineworker
 * thread for it. They also write shared-line, status, heartbeat, security and AD rows per address.
 * Both handlers count events in the shared fields totalOOS and totalTapiAdded. When a count passes
 * half of totalPhones, they shut down the TAPI manager and kill the process. addPTCalls drains the
 * locked ptCallsList into callhistory_table, and EscapeSql doubles quotes for the SQL built by
 * string concatenation here.
 */
using System;
using System.ComponentModel;
using System.IO.Pipes;
using System.Linq;
using System.Data;
using System.Threading;
using System.ServiceProcess;
using System.Diagnostics;
using System.Security.Principal;
using System.Runtime.InteropServices;
using JulMar.Atapi;
using System.DirectoryServices;

using System.Data.SqlClient;
using Microsoft.Win32;
using System.Security.Cryptography;
using System.Web;


namespace DorlaLio
{
    public partial class RALTAVIOTapiService : ServiceBase
    {

        /// <summary>
        /// Runs the blocks below one after another for a single change notification. State feeds
        /// the restart counter, Capabilities registers the line and starts workers, and InUse is
        /// only counted and logged. Each block has its own try/catch, so a failure in one never
        /// stops the later blocks.
        /// </summary>
        private void tapiManager_LineChanged(object sender, LineInfoChangeEventArgs e)
        {

            #region out of Service Error
            try
            {
                // Each State change is counted as a possible out-of-service line toward the
                // restart threshold below.
                if (e.Change == LineInfoChangeTypes.State)
                {

                    try
                    {
                        MPF.report_info("Out of Service Detected: " + e.Line.Name.ToString());
                        totalOOS += 1;
                        try
                        {
                            // A ParkDevice line adds 100 on top of the 1 above, so one park line
                            // going out of service counts as 101 phones.
                            if (e.Line.Name.Contains("ParkDevice"))
                            {
                                totalOOS = totalOOS + 100;
                            }
                        }
                        catch { }

                        // If reading this registry value throws, the enclosing catch swallows it
                        // and the restart check below is skipped for this event.
                        string x = MyRegKey.GetValue("EnableExtensionMobility").ToString();

                        // Example: with totalPhones = 100, the 51st plain State change gives 51*2
                        // = 102 > 100 and triggers the restart. A single ParkDevice change gives
                        // 101*2 = 202, which trips it whenever totalPhones is below 202.
                        if ((totalOOS*2>totalPhones))
                        {

                            // The TAPI manager is shut down before the Windows Telephony service
                            // is stopped.
                            tapiManager.Shutdown();
                            
                            MPF.report_error("The Cisco TSP Driver has errored, we will attempt to restart it, BOC will now restart as well");
                            //lets restart the Telephony service
                            try
                            {
                                MPF.report_info("Attemping to stop Telephony Service");
                                // TapiSrv is the Windows Telephony service name. Failures to find
                                // or stop it are swallowed, so the process kill below still runs.
                                ServiceController ctlservice = new ServiceController("TapiSrv");
                                MPF.report_info(ctlservice.ServiceName + " found.  Current Status: " + ctlservice.Status.ToString() + "\r\nDescription: " + ctlservice.DisplayName.ToString());
                                ctlservice.Stop();
                            }
                            catch { }
                            // Ends the whole process immediately; nothing after this point in the
                            // handler runs on this path.
                            Process.GetCurrentProcess().Kill();

                        
                        }
                    
                    }
                    catch
                    {
                    }

                }
            }
            catch { }
            #endregion
            #region line state change

            // A Capabilities change is treated as a line joining the system: open it, start its
            // worker and register it in the database.
            if (e.Change == LineInfoChangeTypes.Capabilities)
                {

                    try
                    {
                        MPF.report_info("Adding Line to System: " + e.Line.Name.ToString());
                        

                        try
                        {
                            // Opens with every media mode the line reports; an open that fails is
                            // ignored and the rest of the registration still runs.
                            if (e.Line.IsOpen == false)
                            {
                                e.Line.Open(e.Line.Capabilities.MediaModes);
                            }
                        }
                        catch
                        {

                        }

                        try
                        {
                            // lineworker takes the line as an object argument, so it must be
                            // started with the TapiLine passed to Start.
                            Thread mythread = new Thread(lineworker);
                            mythread.Start(e.Line);
                        }
                        catch
                        {

                        }

                        //add this entry to the shared lines table

                        try
                        {
                            // Only the first match inside square brackets and round brackets of
                            // the line name is used as address and extension.
                            string address = MPF.GetStringInBetween("[", "]", e.Line.Name.ToString(), false, false)[0];
                            string ext = MPF.GetStringInBetween("(", ")", e.Line.Name.ToString(), false, false)[0];

                            // Deleting before inserting keeps a single sharedlines_table row per
                            // address and extension pair when the same line is reported again.
                            MPF.RunSQLScript(MPF.PServerIP, MPF.PServerUser, MPF.PServerPassword, "RALTAVIO", "delete from sharedlines_table where address = '" + EscapeSql(MPF.GetStringInBetween("[", "]", e.Line.Name.ToString(), false, false)[0]) + "' and ext='" + EscapeSql(MPF.GetStringInBetween("(", ")", e.Line.Name.ToString(), false, false)[0]) + "'");
                            MPF.RunSQLScript(MPF.PServerIP, MPF.PServerUser, MPF.PServerPassword, "RALTAVIO", "insert into sharedlines_table(name,address,ext) values ('" + EscapeSql(e.Line.Name.ToString()) + "','" + EscapeSql(address) + "','" + EscapeSql(ext) + "')");

                            MPF.report_info("Line Added: " + e.Line.Name.ToString() + ", " + address + ", " + ext);
                        }
                        catch
                        {
                            // Any failure in extracting the bracketed parts or running either
                            // statement lands here, and the line is logged as not added.
                            MPF.report_error("Error Adding " + e.Line.Name.ToString());
                        }






                        //add to status
                        foreach (TapiAddress myaddresses in e.Line.Addresses)
                        {
                            try
                            {
                                // Park devices get no status, heartbeat or security rows; only
                                // ordinary phone addresses do.
                                if (e.Line.Name.Contains("ParkDevice") == false)
                                {
                                    if (MPF.StatusExists(myaddresses.Address) == false)
                                    {
                                        // New extensions start with status IN; existing status
                                        // rows are left untouched.
                                        MPF.RunSQLScript(MPF.PServerIP, MPF.PServerUser, MPF.PServerPassword, "RALTAVIO", "insert into status_table(exten, status) values ('" + EscapeSql(myaddresses.Address) + "','IN')");
                                    }
                                    if (MPF.HeartbeatExists(myaddresses.Address) == false)
                                    {
                                        MPF.RunSQLScript(MPF.PServerIP, MPF.PServerUser, MPF.PServerPassword, "RALTAVIO", "insert into heartbeat_table(exten) values ('" + EscapeSql(myaddresses.Address) + "')");
                                    }
                                    if (MPF.SecurityExists(myaddresses.Address) == false)
                                    {
                                        // A security row is created with a fixed initial password
                                        // only when none exists for the extension, so existing
                                        // passwords are kept.
                                        MPF.RunSQLScript(MPF.PServerIP, MPF.PServerUser, MPF.PServerPassword, "RALTAVIO", "insert into security_table(ext,password) values ('" + EscapeSql(myaddresses.Address) + "','1234')");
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
                }
                
            #endregion

            #region set primary DN for SEP

            try
            {
                if (e.Change == LineInfoChangeTypes.Capabilities)
                {
                   // The primary extension lookup runs on its own thread, so the event handler
                   // returns without waiting for it.
                   Thread thread2go = new Thread( () =>
                     {
                         // thenewname is the text inside the first square brackets of the line
                         // name, passed to SetPrimaryExtforSEP.
                         string thenewname = MPF.GetStringInBetween("[","]",e.Line.Name.ToString(),false,false)[0];
                         MPF.report_info("Line Change Detected : " + e.Line.Name.ToString() + " " + e.Change.ToString() );
                        SetPrimaryExtforSEP(thenewname);


                     
                     
                     
                     }
                   
                     );

                   thread2go.Start();

                     try
                     {
                         Thread mythread = new Thread(lineworker);
                         mythread.Start(e.Line);
                     }
                     catch
                     {

                     }


                }

                // InUse changes are only counted and logged; they never trigger the restart path.
                if (e.Change == LineInfoChangeTypes.InUse)
                    {

                            // Logging is capped: counts 0 through 19 write a message, and from the
                            // 21st event on the counter keeps rising silently.
                            if (totalTAPICloseErrors < 20)
                            {
                              MPF.report_info("Line Change Detected : " + e.Line.Name.ToString() + " " + e.Change.ToString() + " This could indicate a problem with the TSP Driver");
                            }
                            totalTAPICloseErrors++;
                    
                    }
               

            }
            catch
            {



            }
            #endregion

        }



        /// <summary>
        /// Registers a newly reported line much like the Capabilities branch of
        /// tapiManager_LineChanged. It also counts the add toward a restart, adds an AD_table row
        /// and refreshes SEP and EM data on a background thread.
        /// </summary>
        private void tapiManager_LineAdded(object sender, LineAddedEventArgs e)
        {

            try
            {


                MPF.report_info("Line Add Detected : " + e.Line.Name.ToString());

                ProcessThreadCollection mythreads;
                mythreads=Process.GetCurrentProcess().Threads;

                MPF.report_info("Current Thread Count:" + mythreads.Count);
                

                // All work is skipped while the process has 200 or more threads, including the add
                // counter, so adds seen in that state never count toward a restart.
                if (mythreads.Count < 200)
                {
                    totalTapiAdded++;

                    try
                    {

                        //bounce the service if the going equals to the come
                        if ((totalTapiAdded * 2 > totalPhones) && (MPF.GetKey("NoTSPRestart") == "0"))
                        {
                            tapiManager.Shutdown();

                            MPF.report_error("The Cisco TSP Driver has restarted, BOC will now restart as well");
                            Process.GetCurrentProcess().Kill();
                        }
                    }
                    catch
                    {
                    }



                    try
                    {

                        try
                        {
                            // An open line is closed first, so the Open below always runs on a
                            // closed line with the full set of media modes.
                            if (e.Line.IsOpen == true)
                            {
                                e.Line.Close();
                            }

                            e.Line.Open(e.Line.Capabilities.MediaModes);

                        }
                        catch
                        {
                        }

                        try
                        {
                            Thread mythread = new Thread(lineworker);
                            mythread.Start(e.Line);
                        }
                        catch
                        {
                        }

                        try
                        {
                            string address = MPF.GetStringInBetween("[", "]", e.Line.Name.ToString(), false, false)[0];
                            string ext = MPF.GetStringInBetween("(", ")", e.Line.Name.ToString(), false, false)[0];

                            MPF.RunSQLScript(MPF.PServerIP, MPF.PServerUser, MPF.PServerPassword, "RALTAVIO", "delete from sharedlines_table where address = '" + EscapeSql(MPF.GetStringInBetween("[", "]", e.Line.Name.ToString(), false, false)[0]) + "' and ext='" + EscapeSql(MPF.GetStringInBetween("(", ")", e.Line.Name.ToString(), false, false)[0]) + "'");
                            MPF.RunSQLScript(MPF.PServerIP, MPF.PServerUser, MPF.PServerPassword, "RALTAVIO", "insert into sharedlines_table(name,address,ext) values ('" + EscapeSql(e.Line.Name.ToString()) + "','" + EscapeSql(address) + "','" + EscapeSql(ext) + "')");
                        }
                        catch { }


                        //add to status
                        foreach (TapiAddress myaddresses in e.Line.Addresses)
                        {
                            try
                            {
                                if (e.Line.Name.Contains("ParkDevice") == false)
                                {
                                    if (MPF.StatusExists(myaddresses.Address) == false)
                                    {
                                        MPF.RunSQLScript(MPF.PServerIP, MPF.PServerUser, MPF.PServerPassword, "RALTAVIO", "insert into status_table(exten, status) values ('" + EscapeSql(myaddresses.Address) + "','IN')");
                                    }

                                    // Extensions missing from AD_table are added only when the
                                    // LDAPExcludeNonAD registry value is "0"; any other value
                                    // leaves AD_table unchanged.
                                    if (MPF.ADExists(myaddresses.Address) == false  &&   MyRegKey.GetValue("LDAPExcludeNonAD").ToString()=="0")
                                    {
                                        MPF.RunSQLScript(MPF.PServerIP, MPF.PServerUser, MPF.PServerPassword, "RALTAVIO", "insert into AD_table(ext) values ('" + EscapeSql(myaddresses.Address) + "')");
                                    }

                                    if (MPF.HeartbeatExists(myaddresses.Address) == false)
                                    {
                                        MPF.RunSQLScript(MPF.PServerIP, MPF.PServerUser, MPF.PServerPassword, "RALTAVIO", "insert into heartbeat_table(exten) values ('" + EscapeSql(myaddresses.Address) + "')");
                                    }
                                    
                                    if (MPF.SecurityExists(myaddresses.Address) == false)
                                    {
                                        MPF.RunSQLScript(MPF.PServerIP, MPF.PServerUser, MPF.PServerPassword, "RALTAVIO", "insert into security_table(ext,password) values ('" + EscapeSql(myaddresses.Address) + "','1234')");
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






                    #region set primary DN for SEP

                    // The steps run in this order on one thread: primary extension for the
                    // bracketed name, then getIPforSEP for that name, then MPF.loadEMPhones.
                    Thread thread2go = new Thread(() =>
                                {
                                    string thenewname = MPF.GetStringInBetween("[", "]", e.Line.Name.ToString(), false, false)[0];
                                   
                                    MPF.report_info("Line Add Detected : " + e.Line.Name.ToString());
                                    SetPrimaryExtforSEP(thenewname);
                                    getIPforSEP(thenewname);
                                    MPF.loadEMPhones();


                                }

                            );

                    thread2go.Start();


         
                                #endregion
 



                }

            }
            catch { }




        }

        /// <summary>
        /// Tracks each new call by id in chantimes so a timing entry exists for it.
        /// </summary>
        private void tapiManager_NewCall(object sender, NewCallEventArgs e)
        {
            // Calls with id 0 get no entry.
            if (e.Call.Id != 0)
            {

                // myCallTimeExists guards against a second entry when the same call id is reported
                // more than once.
                if (myCallTimeExists(e.Call.Id.ToString()) == false)
                {

                    // Each entry starts with a time value of "0".
                    chantimes.Add(new myCallTime(e.Call.Id.ToString(), "0"));

                }
            }


        }

        /// <summary>
        /// Writes every queued PTClass call to callhistory_table as an outbound, unanswered row,
        /// then empties the queue.
        /// </summary>
        private void addPTCalls()
        {

            // The lock on ptCallsList is held for the whole database pass, so other code locking
            // the same list waits until the list is cleared.
            lock (ptCallsList)
            {

                MPF.report_info("Add PT Log Calls:" + ptCallsList.Count);

                try
                {

                    // One connection is opened for the whole batch, and every insert below runs
                    // through it.
                    SqlConnection myConn = new SqlConnection("DATABASE=RALTAVIO;MAX POOL SIZE=100000;SERVER=" + MPF.PServerIP + ";user id=" + MPF.PServerUser + ";password=" + MPF.PServerPassword);

                    try
                    {
                        myConn.Open();
                        SqlCommand myCmd = new SqlCommand();
                        myCmd.Connection = myConn;
                        string x;
                        string z;
                        myCmd.CommandText = "select redtype,redfrom,redto from redirectrules_table";

                        // Every queued call becomes one row with a fresh GUID as uniqueid. A
                        // failing row is logged with its command text, and the loop moves on to
                        // the next call.
                        foreach (PTClass myptcall in ptCallsList)
                        {


                            try
                            {
                                Guid guid;
                                guid = default(System.Guid);

                                // assign new guid
                                guid = System.Guid.NewGuid();

                                // Only date, caller name, source, destination and uniqueid vary
                                // per row. Every other column is fixed, including dcontext
                                // Outbound, disposition NO ANSWER and server TAPI.
                                myCmd.CommandText = "insert into callhistory_table(calldate,clid,src,dst,dcontext,channel,dstchannel,lastapp,lastdata,duration,billsec,disposition,amaflags,accountcode,uniqueid,userfield,server) values (@calldate,@clid,@src,@dst,'Outbound','0','0','','',0,0,'NO ANSWER',0,'',@uniqueid,'','TAPI')";
                                myCmd.Parameters.Clear();
                                myCmd.Parameters.AddWithValue("@calldate", myptcall.Cdate.ToString());
                                // MPF.GetName supplies the caller name; a null result becomes an
                                // empty string, as do null source and destination.
                                myCmd.Parameters.AddWithValue("@clid", MPF.GetName(myptcall.Src) ?? "");
                                myCmd.Parameters.AddWithValue("@src", myptcall.Src ?? "");
                                myCmd.Parameters.AddWithValue("@dst", myptcall.Dst ?? "");
                                myCmd.Parameters.AddWithValue("@uniqueid", guid.ToString());
                                myCmd.ExecuteNonQuery();
                            }
                            catch (Exception ex)
                            {
                                StackTrace st = new StackTrace(ex, true);

                                // Frame 0 is the frame where the exception was thrown; its line
                                // and column come from the StackTrace built with file information.
                                MPF.report_error("addPTCalls: An Error was trapped in BOC Tapi Service.\r\n" + st.GetFrame(0).GetMethod().Name + "\r\n" + ex.Message.ToString() + "Line: " + st.GetFrame(0).GetFileLineNumber() + "Column: " + st.GetFrame(0).GetFileColumnNumber());
                                MPF.report_error(myCmd.CommandText);
                            }

                        }

                        // The queue is cleared only after the loop. If the connection fails to
                        // open, the catch below runs instead and the queued calls stay for the
                        // next call of this method. Rows that failed inside the loop are dropped
                        // here along with the rest.
                        ptCallsList.Clear();
                        myConn.Close();
                    }
                    catch (Exception ex)
                    {
                        myConn.Close();
                        myConn.Dispose();
                        StackTrace st = new StackTrace(ex, true);

                        MPF.report_error("addPTCalls: An Error was trapped in BOC Tapi Service.\r\n" + st.GetFrame(0).GetMethod().Name + "\r\n" + ex.Message.ToString() + "Line: " + st.GetFrame(0).GetFileLineNumber() + "Column: " + st.GetFrame(0).GetFileColumnNumber());
                    }
                    finally
                    {
                        myConn.Dispose();
                    }


                }
                catch { }



            }


        }

        /// <summary>
        /// Thread entry point for a call; its argument must be a TapiCall.
        /// </summary>
        private void callworker(Object mycall)
        {
            DateTime start;
            start = DateTime.Now;

            TapiCall newcall = (TapiCall)mycall;

            // ts spans from entry to just after the cast, and it is reported only when
            // MPF.RALTAVIODebugMode is true.
            TimeSpan ts = DateTime.Now - start;

            if (MPF.RALTAVIODebugMode == true)
            {
                MPF.report_info("CallTimer has completed in " + ts.TotalMilliseconds + " miliseconds.");
            }


        }

        /// <summary>
        /// Thread entry point for a line. It registers forward and device records for each address
        /// of lines matching devicefilter, then syncs the message waiting lamp of the first
        /// address.
        /// </summary>
        private void lineworker(Object myline)
        {
            TapiLine newline = (TapiLine)myline;


            string linetosearch=newline.Name;

            try
            {
                // Park lines wait 60 seconds before doing anything when AXLisPart is "1"; a failed
                // registry read skips the wait.
                if ((linetosearch.Contains("ParkDevice") == true) && (MyRegKey.GetValue("AXLisPart").ToString() == "1"))
                {
                    Thread.Sleep(60000);
                }
            }
            catch { }

            // Lines whose name does not contain devicefilter get no forward, device or voicemail
            // handling.
            if (linetosearch.Contains(devicefilter) == true)
            {

                foreach (TapiAddress addys in newline.Addresses)
                {
                    try
                    {

                        string devicetype="PHONE";

                        // Park lines are typed PARK and get the caller id Park. All other
                        // addresses are typed PHONE and get a forward record instead.
                        if ((newline.Name.Contains("ParkDevice") == true))
                        {
                            devicetype = "PARK";
                            MPF.SetCIDLocal(addys.Address, "Park");
                        }
                        else
                        {

                            // A new forward record has an empty target and expires at the
                            // database's current time.
                            if (MPF.ForwardRecordExists(addys.Address) == false)
                            {
                                MPF.RunSQLScript(MPF.PServerIP, MPF.PServerUser, MPF.PServerPassword, "RALTAVIO", "insert into forwards_table(forwardfrom,forwardto,expires) values ('" + EscapeSql(addys.Address) + "','',getdate())");
                            }


                        }

                        

                        



                      
                        // Device rows are added once per address; an existing device is left as it
                        // is.
                        if (MPF.DeviceExists(addys.Address) == false)
                        {
                            string n_ext = "";
                            string n_pc = "";
                            try
                            {
                                n_ext = addys.Address.ToString();
                            }
                            catch
                            {

                            }
                            try
                            {

                                n_pc = newline.Name.ToString();

                            }
                            catch
                            {


                            }

                            if (devicetype == "PARK")
                            {
                                 MPF.DeviceAdd(devicetype, n_ext, n_pc, "CTIPark");
                            }
                            else
                            {
                                // Phones take their info from the associated phone's capabilities.
                                // If that lookup throws, the catch skips the device for this
                                // address and moves on to the next.
                                MPF.DeviceAdd(devicetype, n_ext, n_pc, newline.GetAssociatedPhone().Capabilities.PhoneInfo);
                            }


                        }
                    }
                    catch
                    {

                    }
                
                
                }
            

            
            
            }


            // Only the first address of the line is synced to the voicemail table.
            if (linetosearch.Contains(devicefilter) == true)
            {
                              try
                              {
                                // The lamp state maps to "1" when on and "0" when off. A missing
                                // voicemail row is created first, so the update always has a row
                                // to write to. With no addresses, Addresses[0] throws and the
                                // catch skips the sync.
                                if (newline.Status.MessageWaitingLampState == true)
                                {

                                    if (MPF.VMExtExists(newline.Addresses[0].Address) == true)
                                    {
                                        MPF.UpdateVMExt(newline.Addresses[0].Address, "1");

                                    }
                                    else
                                    {

                                        MPF.CreateVMExt(newline.Addresses[0].Address);
                                        MPF.UpdateVMExt(newline.Addresses[0].Address, "1");

                                    }

                                }
                                else
                                {

                                    if (MPF.VMExtExists(newline.Addresses[0].Address) == true)
                                    {
                                        MPF.UpdateVMExt(newline.Addresses[0].Address, "0");

                                    }
                                    else
                                    {

                                        MPF.CreateVMExt(newline.Addresses[0].Address);
                                        MPF.UpdateVMExt(newline.Addresses[0].Address, "0");

                                    }
                                }
                              }
                              catch
                              {

                              }
                    
                  
            }




        }


        /// <summary>
        /// Does the PHONE-path registration of lineworker for a bare extension that has no
        /// TapiLine: a forward record and a device row, with no park or voicemail handling.
        /// </summary>
        private void emlineworker(string ext)
        {




            try
            {
                string devicetype = "PHONE";




                if (MPF.ForwardRecordExists(ext) == false)
                {
                    MPF.RunSQLScript(MPF.PServerIP, MPF.PServerUser, MPF.PServerPassword, "RALTAVIO", "insert into forwards_table(forwardfrom,forwardto,expires) values ('" + EscapeSql(ext) + "','',getdate())");
                }


                if (MPF.DeviceExists(ext) == false)
                {
                    string n_ext = "";
                    string n_pc = "";
                    try
                    {
                        n_ext = ext;
                    }
                    catch
                    {

                    }
                    try
                    {

                        // Extension-based devices use this fixed label in place of a line name.
                        n_pc = "Extension Mobility";


                    }
                    catch
                    {


                    }

                    // No phone is available here, so the location is the fixed text No Location.
                    MPF.DeviceAdd(devicetype, n_ext, n_pc, "No Location");


                }
            }
            catch
            {

            }
        }

        /// <summary>
        /// Builds an AXLClass from the CMUser, CMPassword and CMServer registry values and returns
        /// its GetAllTelephone result.
        /// </summary>
        private string getEmphones()
        {
            string password = "";
            string host = "";
            string retvalue = "";

            try
            {
                string name = MyRegKey.GetValue("CMUser").ToString();
                // The stored password is base64 text and is decoded through MPF.base64Decode
                // before use.
                password = MPF.base64Decode(MyRegKey.GetValue("CMPassword").ToString());
                host = MyRegKey.GetValue("CMServer").ToString();

                retvalue = new AXLLibrary.AXLClass(name, password, host, MPF.CUCMVer, MPF.CUCMAXLAPI, MPF.LogAXL).GetAllTelephone();
            }
            catch
            {
            }

            // Any failure while reading the registry or calling AXL returns an empty string rather
            // than throwing.
            return retvalue;
        }

        /// <summary>
        /// Doubles each single quote so the value can sit inside a quoted SQL literal: it's becomes
        /// it''s. A null value is returned as null unchanged.
        /// </summary>
        private static string EscapeSql(string value)
        {
            return value == null ? null : value.Replace("'", "''");
        }


    }
}
