/*
 * Runs the service's background work. One method reads queued rows from operations_table and
 * dispatches each one by its type string to call-control or maintenance routines. Another starts
 * parallel tasks that reload cached lookup data. A third scans TAPI lines for held and active
 * calls, and a fourth prunes conference call IDs whose calls no longer exist. The rest sync device
 * and directory data between SQL tables and an AXLClass client. Each database method builds its
 * own SqlConnection from MPF server settings. OperationsThread and PhoneScanThread use the flags
 * MPF.OperationPending and PhoneScanRunning to keep runs from overlapping. PhoneScanThread
 * rebuilds HoldArray before it starts per-call tasks, and every call to it starts scanConference,
 * which trims ConfArray.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Diagnostics;
using System.DirectoryServices;
using System.IO;
using System.Linq;
using System.ServiceProcess;
using System.Text;
using System.Threading;
using System.Timers;
using System.Runtime.InteropServices;
using Microsoft.Win32;
using System.Management;
using agsXMPP;
using AXLLibrary;
using JulMar.Atapi;

namespace DorlaLio
{
    public partial class RALTAVIOTapiService : System.ServiceProcess.ServiceBase
    {

        /// <summary>
        /// Reads every row of operations_table, oldest first, and runs the action named by the
        /// string in column 1. Column 0 holds the row's Guid and is used to delete the row. Columns
        /// 2, 3, 4 and 6 are passed on as arguments. For most types a non-empty column 6 selects an
        /// overload that takes it as an extra argument. Otherwise a shared-line check chooses the
        /// "shared" variant, and the plain three-argument call is the fallback.
        /// </summary>
        private void OperationsThread()
        {
            // Created before the try so the outer catch can close and dispose it when any step
            // fails.
            SqlConnection myConnection2 = new SqlConnection("DATABASE=RALTAVIO;MAX POOL SIZE=100000;SERVER=" + MPF.PServerIP + ";user id=" + MPF.PServerUser + ";password=" + MPF.PServerPassword);
            try
            {
                // Guards against overlapping runs: while a previous pass still has
                // OperationPending set, this call only counts a skip and returns.
                if (!MPF.OperationPending)
                {

                    // Set before any database work. It is cleared at the end of the pass, in the
                    // per-row catch and in the outer catch.
                    MPF.OperationPending = true;
                    SqlCommand myCommand2 = new SqlCommand();
                    myCommand2.Connection = myConnection2;
                    myConnection2.Open();
                    // The reader is read by column position, so the column order of
                    // operations_table matters. Ordering by operationdate runs queued operations
                    // in the order they were submitted.
                    myCommand2.CommandText = "select * from operations_table order by operationdate";
                    SqlDataReader tmpreader = null;
                    tmpreader = myCommand2.ExecuteReader();

                    // Each row is tested against every type in turn with separate if statements,
                    // not else-if. A row whose type matches none of them is simply deleted further
                    // down.
                    while ((tmpreader.Read()))
                    {

                        Guid operationID;
                        try
                        {
                            // CALL passes columns 2, 3 and 4 in that order. Most other types pass
                            // 3, 4 and then 2.
                            if (tmpreader.GetString(1) == "CALL")
                            {
                                try
                                {
                                    // The row is deleted before dialing. Deletion is repeated
                                    // after the try and again at the end of the row, so the row is
                                    // removed whether or not the dial succeeds.
                                    operationID = tmpreader.GetGuid(0);
                                    MPF.delete_operation(operationID.ToString());
                                    // GetString throws on a NULL column. Inside this try that
                                    // exception is swallowed, and the row is still deleted after
                                    // the try.
                                    if (!string.IsNullOrEmpty(tmpreader.GetString(6).ToString()))
                                    {
                                        makecall(tmpreader.GetString(2), tmpreader.GetString(3), tmpreader.GetString(4), tmpreader.GetString(6));
                                    }
                                    else if (MPF.IsSharedLine(tmpreader.GetString(3)))
                                    {
                                        // For CALL the shared choice depends only on column 3,
                                        // through MPF.IsSharedLine. The other call-control types
                                        // use MPF.ChannelisShared with columns 3 and 4.
                                        makecallshared(tmpreader.GetString(2), tmpreader.GetString(3), tmpreader.GetString(4));
                                    }
                                    else
                                    {
                                        makecall(tmpreader.GetString(2), tmpreader.GetString(3), tmpreader.GetString(4));
                                    }
                                }
                                catch
                                {
                                }
                                operationID = tmpreader.GetGuid(0);
                                MPF.delete_operation(operationID.ToString());
                            }
                            // Begins an attended transfer. Any exception stays inside this block's
                            // empty catch, and the row is deleted at the end of the loop body.
                            if (tmpreader.GetString(1) == "BTRANSFER")
                            {
                                try
                                {
                                    if (!string.IsNullOrEmpty(tmpreader.GetString(6).ToString()))
                                    {
                                        beginattendedtransfer(tmpreader.GetString(3), tmpreader.GetString(4), tmpreader.GetString(2), tmpreader.GetString(6));
                                    }
                                    else if (MPF.ChannelisShared(tmpreader.GetString(3), tmpreader.GetString(4)))
                                    {
                                        // The shared variant gets no column 6 value. It only gets
                                        // here when column 6 is empty.
                                        beginattendedtransfershared(tmpreader.GetString(3), tmpreader.GetString(4), tmpreader.GetString(2));
                                    }
                                    else
                                    {
                                        beginattendedtransfer(tmpreader.GetString(3), tmpreader.GetString(4), tmpreader.GetString(2));
                                    }
                                }
                                catch
                                {
                                }
                            }
                            // Completes an attended transfer, using the same three-way choice as
                            // BTRANSFER.
                            if (tmpreader.GetString(1) == "ETRANSFER")
                            {
                                try
                                {
                                    if (!string.IsNullOrEmpty(tmpreader.GetString(6).ToString()))
                                    {
                                        endattendedtransfer(tmpreader.GetString(3), tmpreader.GetString(4), tmpreader.GetString(2), tmpreader.GetString(6));
                                    }
                                    else if (MPF.ChannelisShared(tmpreader.GetString(3), tmpreader.GetString(4)))
                                    {
                                        endattendedtransfershared(tmpreader.GetString(3), tmpreader.GetString(4), tmpreader.GetString(2));
                                    }
                                    else
                                    {
                                        endattendedtransfer(tmpreader.GetString(3), tmpreader.GetString(4), tmpreader.GetString(2));
                                    }
                                }
                                catch
                                {
                                }
                            }
                            // A blind transfer uses the same argument order as the attended one:
                            // columns 3, 4, then 2.
                            if (tmpreader.GetString(1) == "TRANSFER")
                            {
                                try
                                {
                                    if (!string.IsNullOrEmpty(tmpreader.GetString(6).ToString()))
                                    {
                                        blindtransfer(tmpreader.GetString(3), tmpreader.GetString(4), tmpreader.GetString(2), tmpreader.GetString(6));
                                    }
                                    else if (MPF.ChannelisShared(tmpreader.GetString(3), tmpreader.GetString(4)))
                                    {
                                        // The shared variant is called by its name as spelled,
                                        // blindtrasfershared.
                                        blindtrasfershared(tmpreader.GetString(3), tmpreader.GetString(4), tmpreader.GetString(2));
                                    }
                                    else
                                    {
                                        blindtransfer(tmpreader.GetString(3), tmpreader.GetString(4), tmpreader.GetString(2));
                                    }
                                }
                                catch
                                {
                                }
                            }
                            // Calls directedcallPark with the four-argument overload when column 6
                            // is set and with the three-argument overload otherwise.
                            // ChannelisShared is still evaluated on the way.
                            if (tmpreader.GetString(1) == "DPARK")
                            {
                                try
                                {
                                    if (!string.IsNullOrEmpty(tmpreader.GetString(6).ToString()))
                                    {
                                        directedcallPark(tmpreader.GetString(3), tmpreader.GetString(4), tmpreader.GetString(2), tmpreader.GetString(6));
                                    }
                                    else if (MPF.ChannelisShared(tmpreader.GetString(3), tmpreader.GetString(4)))
                                    {
                                        directedcallPark(tmpreader.GetString(3), tmpreader.GetString(4), tmpreader.GetString(2));
                                    }
                                    else
                                    {
                                        directedcallPark(tmpreader.GetString(3), tmpreader.GetString(4), tmpreader.GetString(2));
                                    }
                                }
                                catch
                                {
                                }
                            }
                            // CONFERENCE deletes its row first. It acts only when column 6 is
                            // non-empty, and otherwise does nothing beyond the deletion.
                            if (tmpreader.GetString(1) == "CONFERENCE")
                            {
                                try
                                {
                                    operationID = tmpreader.GetGuid(0);
                                    MPF.delete_operation(operationID.ToString());
                                    if (!string.IsNullOrEmpty(tmpreader.GetString(6).ToString()))
                                    {
                                        addtoconference(tmpreader.GetString(3), tmpreader.GetString(4), tmpreader.GetString(2), tmpreader.GetString(6));
                                    }
                                }
                                catch
                                {
                                }
                            }
                            // Works like TRANSFER, but the destination is the registry value
                            // VMPrepend with column 4 appended. For example, a prefix "8" and
                            // column 4 "2001" give "82001". A missing value concatenates as an
                            // empty string.
                            if (tmpreader.GetString(1) == "VOICEMAIL")
                            {

                                try
                                {
                                    if (!string.IsNullOrEmpty(tmpreader.GetString(6).ToString()))
                                    {

                                        // The shared test below still uses the unprefixed column
                                        // 4. Only the transfer target carries the prefix.
                                        blindtransfer(tmpreader.GetString(3), MyRegKey.GetValue("VMPrepend") + tmpreader.GetString(4), tmpreader.GetString(2), tmpreader.GetString(6));

                                    }
                                    else if (MPF.ChannelisShared(tmpreader.GetString(3), tmpreader.GetString(4)))
                                    {
                                        blindtrasfershared(tmpreader.GetString(3), MyRegKey.GetValue("VMPrepend") + tmpreader.GetString(4), tmpreader.GetString(2));
                                    }
                                    else
                                    {
                                        blindtransfer(tmpreader.GetString(3), MyRegKey.GetValue("VMPrepend") + tmpreader.GetString(4), tmpreader.GetString(2));
                                    }
                                }
                                catch
                                {
                                }
                            }
                            // The argument sets differ by path. Column 6 gives (3, 4, 6), the
                            // shared variant gets (3, 2) and the plain call gets (3, 4).
                            if (tmpreader.GetString(1) == "PARK")
                            {
                                try
                                {
                                    if (!string.IsNullOrEmpty(tmpreader.GetString(6).ToString()))
                                    {
                                        parkcall(tmpreader.GetString(3), tmpreader.GetString(4), tmpreader.GetString(6));
                                    }
                                    else if (MPF.ChannelisShared(tmpreader.GetString(3), tmpreader.GetString(4)))
                                    {
                                        parkcallshared(tmpreader.GetString(3), tmpreader.GetString(2));
                                    }
                                    else
                                    {
                                        parkcall(tmpreader.GetString(3), tmpreader.GetString(4));
                                    }
                                }
                                catch
                                {
                                }
                            }
                            // Like PARK, the shared variant gets columns 3 and 2 rather than 3 and
                            // 4.
                            if (tmpreader.GetString(1) == "HANGUP")
                            {
                                try
                                {
                                    if (!string.IsNullOrEmpty(tmpreader.GetString(6).ToString()))
                                    {
                                        hangupcall(tmpreader.GetString(3), tmpreader.GetString(4), tmpreader.GetString(6));
                                    }
                                    else if (!string.IsNullOrEmpty(tmpreader.GetString(6).ToString()))
                                    {
                                        hangupcall(tmpreader.GetString(3), tmpreader.GetString(4), tmpreader.GetString(6));
                                    }
                                    else if (MPF.ChannelisShared(tmpreader.GetString(3), tmpreader.GetString(4)))
                                    {
                                        hangupcallshared(tmpreader.GetString(3), tmpreader.GetString(2));
                                    }
                                    else
                                    {
                                        hangupcall(tmpreader.GetString(3), tmpreader.GetString(4));
                                    }
                                }
                                catch
                                {
                                }
                            }
                            // Hold follows the same pattern as PARK: (3, 4, 6), shared (3, 2), or
                            // (3, 4).
                            if (tmpreader.GetString(1) == "HOLD")
                            {
                                try
                                {
                                    if (!string.IsNullOrEmpty(tmpreader.GetString(6).ToString()))
                                    {
                                        holdcall(tmpreader.GetString(3), tmpreader.GetString(4), tmpreader.GetString(6));
                                    }
                                    else if (MPF.ChannelisShared(tmpreader.GetString(3), tmpreader.GetString(4)))
                                    {
                                        holdcallshared(tmpreader.GetString(3), tmpreader.GetString(2));
                                    }
                                    else
                                    {
                                        holdcall(tmpreader.GetString(3), tmpreader.GetString(4));
                                    }
                                }
                                catch
                                {
                                }
                            }
                            // Unhold mirrors HOLD's argument choices exactly.
                            if (tmpreader.GetString(1) == "UNHOLD")
                            {
                                try
                                {
                                    if (!string.IsNullOrEmpty(tmpreader.GetString(6).ToString()))
                                    {
                                        unholdcall(tmpreader.GetString(3), tmpreader.GetString(4), tmpreader.GetString(6));
                                    }
                                    else if (MPF.ChannelisShared(tmpreader.GetString(3), tmpreader.GetString(4)))
                                    {
                                        unholdcallshared(tmpreader.GetString(3), tmpreader.GetString(2));
                                    }
                                    else
                                    {
                                        unholdcall(tmpreader.GetString(3), tmpreader.GetString(4));
                                    }
                                }
                                catch
                                {
                                }
                            }
                            // Answer mirrors HOLD's argument choices exactly.
                            if (tmpreader.GetString(1) == "ANSWER")
                            {
                                try
                                {
                                    if (!string.IsNullOrEmpty(tmpreader.GetString(6).ToString()))
                                    {
                                        answercall(tmpreader.GetString(3), tmpreader.GetString(4), tmpreader.GetString(6));
                                    }
                                    else if (MPF.ChannelisShared(tmpreader.GetString(3), tmpreader.GetString(4)))
                                    {
                                        answercallshared(tmpreader.GetString(3), tmpreader.GetString(2));
                                    }
                                    else
                                    {
                                        answercall(tmpreader.GetString(3), tmpreader.GetString(4));
                                    }
                                }
                                catch
                                {
                                }
                            }
                            // Forwarding does no column 6 or shared-line check. It passes columns
                            // 3 and 4 straight through.
                            if (tmpreader.GetString(1) == "BEGINFORWARD")
                            {
                                try
                                {
                                    beginforward(tmpreader.GetString(3), tmpreader.GetString(4));
                                }
                                catch
                                {
                                }
                            }
                            // Cancelling a forward needs only column 3.
                            if (tmpreader.GetString(1) == "CANCELFORWARD")
                            {
                                try
                                {
                                    cancelforward(tmpreader.GetString(3));
                                }
                                catch
                                {
                                }
                            }
                            // Only writes a single space to RALTAVIOServiceRestart.txt through
                            // MPF.SaveTextToFile. Nothing in this method restarts the service
                            // itself.
                            if (tmpreader.GetString(1) == "RESTART")
                            {
                                try
                                {
                                    MPF.SaveTextToFile(" ", "RALTAVIOServiceRestart.txt");

                                }
                                catch
                                {
                                }
                            }
                            // Like RESTART, this only writes a one-space marker file, here
                            // RALTAVIOGetUpdate.txt.
                            if (tmpreader.GetString(1) == "UPGRADE")
                            {
                                try
                                {
                                    MPF.SaveTextToFile(" ", "RALTAVIOGetUpdate.txt");

                                }
                                catch
                                {
                                }
                            }



                            // backuptoHA runs on its own thread. The loop does not wait for it, so
                            // the row is deleted while the backup may still be running.
                            if (tmpreader.GetString(1) == "HABACKUP")
                            {
                                try
                                {
                                    Thread backuptohathread = new Thread(backuptoHA);
                                    backuptohathread.Start();
                                    
                                }
                                catch
                                {
                                }
                            }

                            // The row is deleted before the shutdown starts. The forced restart
                            // can end the process before the loop reaches its later deletes, and a
                            // row left behind would be read again on the next pass.
                            if (tmpreader.GetString(1) == "REBOOT")
                            {
                                try
                                {
                                    operationID = tmpreader.GetGuid(0);
                                    MPF.delete_operation(operationID.ToString());
                                    MPF.report_info("RALTAVIO Connector is now rebooting the machine.");
                                    // The standard Windows shutdown command with /r restarts the
                                    // machine, and /f forces running applications to close.
                                    Process.Start("shutdown", "/r /f");
                                }
                                catch
                                {
                                }
                            }
                            // The full directory update runs on a separate below-normal-priority
                            // thread and is not awaited.
                            if (tmpreader.GetString(1) == "LDAP")
                            {
                                try
                                {
                                    Thread UpdateADThread = new Thread(updateADTableFull) { Priority = ThreadPriority.BelowNormal };
                                    UpdateADThread.Start();
                                }
                                catch
                                {
                                }
                            }
                            // Unlike the other types, this call has no local try. An exception
                            // from it goes to the per-row catch, which clears OperationPending,
                            // deletes the row and reports "Operations Timer Error".
                            if (tmpreader.GetString(1) == "REDIRECT")
                            {
                                redirectcall(tmpreader.GetString(2).ToString(), tmpreader.GetString(3).ToString(), tmpreader.GetString(4).ToString());
                            }
                            // The extension is copied into a local before the lambda is created,
                            // so the new thread does not read the reader after it has moved to a
                            // later row.
                            if (tmpreader.GetString(1) == "HLOGIN")
                            {
                                try
                                {
                                    String extension = tmpreader.GetString(2).ToString();
                                    var thread = new Thread(() => {
                                        HLOGInAXL(extension);
                                        
                                    });
                                    thread.Start();
                                    
                                    
                                }
                                catch
                                {
                                }
                            }
                            // Same pattern as HLOGIN: the value is captured first, then HLOGOutAXL
                            // runs on its own thread.
                            if (tmpreader.GetString(1) == "HLOGOUT")
                            {
                                try
                                {                                   
                                    String extension = tmpreader.GetString(2).ToString();
                                    var thread = new Thread(() => {
                                        HLOGOutAXL(extension);

                                    });
                                    thread.Start();

                                    
                                    
                                }
                                catch
                                {
                                }
                            }
                            // The scan runs as a fire-and-forget task. The scan sleeps four
                            // seconds per phone, so waiting for it here would hold up the whole
                            // queue.
                            if (tmpreader.GetString(1) == "PHONEIPSCAN")
                            {
                                try
                                {
                                    System.Threading.Tasks.Task.Factory.StartNew(() => {
                                        scanForNewMessagePhones();


                                    });

                                }
                                catch
                                {
                                }

                            }

                            // Every row, whatever its type, is deleted once the type checks
                            // finish, so a processed operation is not read again on the next pass.
                            operationID = tmpreader.GetGuid(0);
                            MPF.delete_operation(operationID.ToString());

                        }
                        catch
                        {
                            // Clears the flag even though the loop goes on with the next row. If
                            // GetGuid throws here, control leaves the loop for the outer catch and
                            // the rest of the pass is abandoned.
                            MPF.OperationPending = false;
                            operationID = tmpreader.GetGuid(0);
                            MPF.delete_operation(operationID.ToString());
                            MPF.report_error("Operations Timer Error");
                        }
                        // A further delete after the try/catch. Together with the ones above, a
                        // row may be passed to MPF.delete_operation more than once.
                        operationID = tmpreader.GetGuid(0);
                        MPF.delete_operation(operationID.ToString());
                       
                    }
                    // The whole queue has been read: the pass ends and the connection is closed.
                    MPF.OperationPending = false;
                    myConnection2.Close();

                }
                else
                {
                    // Counts calls that found a pass still pending. Once the count passes 10, the
                    // flag is forced off and this call still returns, so the next call runs.
                    // Example: with the flag stuck, calls 1 to 10 raise the count to 10 and
                    // return, call 11 makes it 11 and clears the flag, and call 12 processes the
                    // queue. This method does not reset the counter, so after that every skipped
                    // call clears the flag at once.
                    MPF.OperationsSkpped += 1;
                    if (MPF.OperationsSkpped > 10)
                    {
                        MPF.OperationPending = false;
                    }
                    return;
                }
                MPF.OperationPending = false;

            }
            catch (Exception ex)
            {
                // The flag is cleared so later calls are not blocked by a failed pass. The
                // connection opened above is closed and released here.
                MPF.OperationPending = false;
                myConnection2.Close();
                myConnection2.Dispose();

                // The report is built from the exception's first stack frame: method name,
                // message, file line and column. Line and column are 0 when no debug symbols are
                // available.
                StackTrace st = new StackTrace(ex, true);
                MPF.report_error("Operations Timer: An Error was trapped in RALTAVIO Tapi Service." + "\r\n" + st.GetFrame(0).GetMethod().Name + "\r\n" + ex.Message.ToString() + "Line: " + st.GetFrame(0).GetFileLineNumber() + "Column: " + st.GetFrame(0).GetFileColumnNumber());

            }

        }



        /// <summary>
        /// Starts nine independent tasks and returns at once without waiting for any of them. Eight
        /// call the load*toArray loaders with a null argument, and one runs SQL cleanups. Because
        /// the tasks run concurrently, none of them can rely on another having finished.
        /// </summary>
        private void ArrayThread()
        {

            var taskA = System.Threading.Tasks.Task.Factory.StartNew(() => {
                loadNamestoArray(null);


            });

            var taskB = System.Threading.Tasks.Task.Factory.StartNew(() => {
                loadLoctoArray(null);


            });

            var taskC = System.Threading.Tasks.Task.Factory.StartNew(() => {
                loadVMtoArray(null);

            });

            var taskD = System.Threading.Tasks.Task.Factory.StartNew(() => {
                loadSLtoArray(null);

            });

            var taskE = System.Threading.Tasks.Task.Factory.StartNew(() => {
                loadCIDtoArray(null);

            });

            var taskF = System.Threading.Tasks.Task.Factory.StartNew(() => {
                loadTreatAstoArray(null);

            });

            var taskG = System.Threading.Tasks.Task.Factory.StartNew(() => {
                loadTreatAsHunttoArray(null);


            });

            var taskH = System.Threading.Tasks.Task.Factory.StartNew(() => {
                loadMeetMetoArray(null);


            });

            var taskI = System.Threading.Tasks.Task.Factory.StartNew(() => {
                // Inside this one task the four updates run one after another. This first one
                // blanks forwardto for every forward whose expires is earlier than the SQL
                // server's current time.
                MPF.RunSQLScript(MPF.PServerIP, MPF.PServerUser, MPF.PServerPassword, "RALTAVIO", "update forwards_table set forwardto='' where expires < getdate()");
                // These three updates turn NULLs into empty strings in status_table.returndate,
                // status_table.notes and AD_table.name. A NULL read with SqlDataReader.GetString
                // would throw.
                MPF.RunSQLScript(MPF.PServerIP, MPF.PServerUser, MPF.PServerPassword, "RALTAVIO", "update status_table set returndate='' where returndate is null");
                MPF.RunSQLScript(MPF.PServerIP, MPF.PServerUser, MPF.PServerPassword, "RALTAVIO", "update status_table set notes='' where notes is null");
                MPF.RunSQLScript(MPF.PServerIP, MPF.PServerUser, MPF.PServerPassword, "RALTAVIO", "update AD_table set name='' where name is null");

            });

        }


        /// <summary>
        /// Refreshes channel state, rebuilds HoldArray and hands each live call to ProcessChannel
        /// on its own task. PhoneScanRunning stops a second scan from starting while one is in
        /// progress. scanConference is started on every call, even when the scan itself was
        /// skipped.
        /// </summary>
        private void PhoneScanThread()
        {
            if (!PhoneScanRunning)
            {
                PhoneScanRunning = true;

                // Start time for the debug timing report below.
                DateTime started = DateTime.Now;



                GetActiveChannels();

                // Emptied and refilled from current line state before any ProcessChannel task is
                // started, so it lists only calls that are on hold at this scan.
                HoldArray.Clear();
                try
                {
                    //start of get calls on hold;
                    foreach (TapiLine line in tapiManager.Lines)
                    {
                        // Lines with no calls are skipped without calling GetCalls.
                        if (line.TotalCallCount > 0)
                        {
                            foreach (TapiCall call in line.GetCalls())
                            {
                                if (call.CallState == CallState.OnHold)
                                {
                                    HoldArray.Add(call.Id.ToString());
                                }
                            }
                        }
                    }
                }
                catch
                {
                }
                //end of get calls on hold;

                //start of process call loop
                try
                {
                foreach (TapiLine line in tapiManager.Lines)
                {
                    if (line.TotalCallCount > 0)
                    {
                        foreach (TapiCall call in line.GetCalls())
                        {
                            // Calls whose Id is "0", and calls in the Idle state, are not
                            // processed.
                            if ((call.Id.ToString() != "0") && (call.CallState != CallState.Idle))
                            {

                                // Since C# 5 each foreach iteration has its own call variable, so
                                // each task captures its own call. The tasks are not awaited, so
                                // the timing below covers only the scan and task start-up.
                                System.Threading.Tasks.Task.Factory.StartNew(() => {
                                    ProcessChannel(call);


                                });


                            } //end if
                        } //end foreach loop

                    } //end if        
                }
                }
                catch
                {
                }
                //end of process call loop
                TimeSpan duration = DateTime.Now - started;
                // Only in debug mode is the elapsed time reported, in milliseconds.
                if (MPF.RALTAVIODebugMode == true)
                {
                    MPF.report_time("PhoneScanTimer has completed in " + duration.TotalMilliseconds.ToString() + " miliseconds.");
                }

                PhoneScanRunning = false;
            }//end if not scan running
            // Started outside the PhoneScanRunning check, so the conference cleanup runs on its
            // own below-normal thread on every invocation.
            new Thread(scanConference) { Priority = ThreadPriority.BelowNormal }.Start();


        }





        /// <summary>
        /// For each call ID in ConfArray, searches all TAPI lines for a call with that Id. IDs with
        /// no matching call have their rows removed through MPF.DeleteCallForChannel and are
        /// collected. They are removed from ConfArray only in a second loop, so the collection is
        /// not changed while the first foreach is enumerating it. Any exception ends the sweep
        /// silently.
        /// </summary>
        private void scanConference()
        {

            //start delete dead calls in calls_table
            List<string> DeleteThese = new List<string>();

            try
            {
                bool callFound = false;
                foreach (string callID in ConfArray)
                {
                    // Reset for each ID. The search continues through every line even after a
                    // match, and a single match keeps the ID.
                    callFound = false;
                    foreach (TapiLine line in tapiManager.Lines)
                    {
                        if (line.TotalCallCount > 0)
                        {
                            foreach (var call in line.GetCalls())
                            {
                                if (call.Id.ToString() == callID)
                                {
                                    callFound = true;
                                }

                            }

                        }

                    }
                    if (!callFound)
                    {
                        MPF.DeleteCallForChannel(callID);
                        DeleteThese.Add(callID);
                    }
                }

                foreach (var callid in DeleteThese)
                {
                    // Removes each ID gathered above. IDs whose calls still exist stay in
                    // ConfArray.
                    ConfArray.Remove(callid);
                }

            }
            catch
            {
            }
        }




        /// <summary>
        /// Adds one "PHONE" device through MPF.DeviceAddManual for each row of manualdevices_table,
        /// with the number normalized by MPF.fixphone. There is no per-row try, so the first
        /// failing row ends the load with one error report, and rows added before it stay added.
        /// </summary>
        private void loadManualDevices()
        {
            SqlConnection myConnection2 = new SqlConnection("DATABASE=RALTAVIO;MAX POOL SIZE=100000;SERVER=" + MPF.PServerIP + ";user id=" + MPF.PServerUser + ";password=" + MPF.PServerPassword);
            try
            {
                SqlCommand myCommand2 = new SqlCommand();
                myCommand2.Connection = myConnection2;
                myConnection2.Open();
                myCommand2.CommandText = "select number,name from manualdevices_table order by number";
                SqlDataReader tmpreader = null;
                tmpreader = myCommand2.ExecuteReader();
                while ((tmpreader.Read()))
                {
                    MPF.DeviceAddManual("PHONE", MPF.fixphone(tmpreader.GetString(0).ToString()), tmpreader.GetString(1).ToString());

                }
                myConnection2.Close();
            }
            catch
            {
                MPF.report_error("Add of Manual Device Failed");
            }
            finally
            {
                // Disposed in finally, so the connection is released on both success and failure.
                myConnection2.Dispose();
            }
        }


        /// <summary>
        /// Loads customobjects_table. Rows with devicetype QUEUE or HUNTGROUP become "HUNT" devices
        /// and all other rows become "PHONE" devices. Every row is also registered through
        /// AddLocation under "Location Objects". Each row has its own try, so a bad row is skipped
        /// while the rest still load.
        /// </summary>
        private void loadLocationObjects()
        {
            SqlConnection myConnection2 = new SqlConnection("DATABASE=RALTAVIO;MAX POOL SIZE=100000;SERVER=" + MPF.PServerIP + ";user id=" + MPF.PServerUser + ";password=" + MPF.PServerPassword);
            try
            {
                SqlCommand myCommand2 = new SqlCommand();
                myCommand2.Connection = myConnection2;
                myConnection2.Open();
                myCommand2.CommandText = "select number,name,devicetype from customobjects_table order by number";
                SqlDataReader tmpreader = null;
                tmpreader = myCommand2.ExecuteReader();
                while ((tmpreader.Read()))
                {
                    try
                    {
                        // The single | evaluates both comparisons. The outcome is the same as with
                        // ||.
                        if ((tmpreader.GetString(2).ToString() == "QUEUE") | (tmpreader.GetString(2).ToString() == "HUNTGROUP"))
                        {
                            MPF.DeviceAddManual("HUNT", MPF.fixphone(tmpreader.GetString(0).ToString()), tmpreader.GetString(1).ToString());
                            AddLocation(MPF.fixphone(tmpreader.GetString(0).ToString()), "Location Objects");
                        }
                        else
                        {
                            MPF.DeviceAddManual("PHONE", MPF.fixphone(tmpreader.GetString(0).ToString()), tmpreader.GetString(1).ToString());
                            AddLocation(MPF.fixphone(tmpreader.GetString(0).ToString()), "Location Objects");
                        }
                    }
                    catch
                    {
                    }
                    
                }
                myConnection2.Close();
            }
            catch
            {
                MPF.report_error("Add of Manual Device Failed");
            }
            finally
            {
                myConnection2.Dispose();
            }
        }

        /// <summary>
        /// Works in two phases. It first collects shared-line addresses that have no entry yet in
        /// registeredphones_table and closes the connection. It then calls getIPforSEP for each
        /// one, pausing four seconds between calls, so 30 addresses take at least two minutes.
        /// </summary>
        private void scanForNewMessagePhones()
        {
            List<string> messagePhones = new List<string>();
            SqlConnection myConnection = new SqlConnection("DATABASE=RALTAVIO;MAX POOL SIZE=100000;SERVER=" + MPF.PServerIP + ";user id=" + MPF.PServerUser + ";password=" + MPF.PServerPassword);
            try
            {
                //find all new sharedline = address that are not in registeredphones_table
                myConnection.Open();
                SqlCommand myCommand = new SqlCommand();
                myCommand.Connection = myConnection;
                // CtiParkDevice addresses are excluded, and GROUP BY address makes each address
                // appear only once even when it is on several shared lines.
                myCommand.CommandText = "select address from sharedlines_table where address <> 'CtiParkDevice' and address not in (select name from registeredphones_table) group by address";
                SqlDataReader myReader = null;
                myReader = myCommand.ExecuteReader();
                while (myReader.Read())
                {
                    messagePhones.Add(myReader.GetString(0).ToString());
                }
                myConnection.Close();
            }
            catch (Exception ex)
            {
                // Addresses read before a failure are still in messagePhones and are processed by
                // the loop below.
                myConnection.Close();
                myConnection.Dispose();
                StackTrace st = new StackTrace(ex, true);
                MPF.report_error("scanForNewMessagePhones: An Error was trapped in RALTAVIO Tapi Service." + "\r\n" + st.GetFrame(0).GetMethod().Name + "\r\n" + ex.Message.ToString() + "Line: " + st.GetFrame(0).GetFileLineNumber() + "Column: " + st.GetFrame(0).GetFileColumnNumber());
            }
            finally
            {
                myConnection.Dispose();
            }

            //send message to eventually get phone ip and hostname
            int loopcounter = 0;
            foreach (var name in messagePhones)
            {
                try
                {
                    getIPforSEP(name, true);

                    try
                    {
                        // Both branches sleep 4000 ms, so the pause is the same at any hour.
                        if (DateTime.Now.Hour > 5)
                        {
                            System.Threading.Thread.Sleep(4000);
                        }
                        else
                        {

                            System.Threading.Thread.Sleep(4000);
                        }
                    }
                    catch
                    {
                    }


                }
                catch
                {
                }

                loopcounter++;
            }
        }


        /// <summary>
        /// Rebuilds cucm_table from the server list returned by AXLClass.GetCUCMs2. The credentials
        /// come from the CMUser, CMPassword and CMServer registry values, with CMPassword passed
        /// through MPF.base64Decode. Nothing happens when CMUser is empty. A missing registry value
        /// makes ToString throw, and that is swallowed by the outer catch, leaving the table
        /// untouched.
        /// </summary>
        private void findCUCMs()
        {
            try
            {
                string CUCMusername = "";
                string CUCMpassword = "";
                string CUCMserver = "";
                String acctype = MyRegKey.GetValue("CMUpdateType").ToString();
                CUCMusername = MyRegKey.GetValue("CMUser").ToString();
                CUCMpassword = MPF.base64Decode(MyRegKey.GetValue("CMPassword").ToString());
                CUCMserver = MyRegKey.GetValue("CMServer").ToString();
                if (!string.IsNullOrEmpty(CUCMusername))
                {
                    AXLClass fincms = new AXLClass(CUCMusername, CUCMpassword, CUCMserver, MPF.CUCMVer, MPF.CUCMAXLAPI, MPF.LogAXL);
                    String cucms = fincms.GetCUCMs2();
                    cucms = cucms.Trim();
                    if (!string.IsNullOrEmpty(cucms))
                    {
                        // The table is emptied and then refilled with one row per comma-separated
                        // entry. For example, "a,b" gives two inserts, each holding the address
                        // MPF.getIPFromName returns for that name.
                        MPF.RunSQLScript(MPF.PServerIP, MPF.PServerUser, MPF.PServerPassword, "RALTAVIO", "delete cucm_table");
                        foreach (string strIp in cucms.Split(','))
                        {
                            // Prefixing "" turns a null result into an empty string. Single quotes
                            // are doubled so the value fits inside the SQL string literal.
                            MPF.RunSQLScript(MPF.PServerIP, MPF.PServerUser, MPF.PServerPassword, "RALTAVIO", "insert into cucm_table(ipaddress) values ('" + ("" + MPF.getIPFromName(strIp)).Replace("'", "''") + "')");
                        }
                    }
                    else
                    {
                        // When the server list comes back empty, the table falls back to a single
                        // row holding the configured CMServer value.
                        MPF.RunSQLScript(MPF.PServerIP, MPF.PServerUser, MPF.PServerPassword, "RALTAVIO", "delete cucm_table");
                        MPF.RunSQLScript(MPF.PServerIP, MPF.PServerUser, MPF.PServerPassword, "RALTAVIO", "insert into cucm_table(ipaddress) values ('" + MyRegKey.GetValue("CMServer").ToString().Replace("'", "''") + "')");
                    }

                }
            }
            catch
            {
            }
        }


        /// <summary>
        /// Returns at once when LDAPExcludeNonAD is "1". Otherwise it runs three stages in order.
        /// First, it reports phones missing from the application user in CM and may auto-assign
        /// them. Second, it updates directory data for each eligible phone extension. Third, it
        /// runs SQL cleanups and finishes with RunAXLFixMissingNames. Failures in the first two
        /// stages are caught, so the later stages still run.
        /// </summary>
        private void RunLDAPForExts()
        {

            if (MyRegKey.GetValue("LDAPExcludeNonAD").ToString() == "1")
            {
                return;
            }

            try
            {
                String acctype = MyRegKey.GetValue("CMUpdateType").ToString();
                string CUCMusername = "";
                string CUCMpassword = "";
                string CUCMserver = "";

                CUCMusername = MyRegKey.GetValue("CMUser").ToString();
                CUCMpassword = MPF.base64Decode(MyRegKey.GetValue("CMPassword").ToString());
                CUCMserver = MyRegKey.GetValue("CMServer").ToString();
                if (!string.IsNullOrEmpty(CUCMusername))
                {

                    AXLClass fincms = new AXLClass(CUCMusername, CUCMpassword, CUCMserver, MPF.CUCMVer, MPF.CUCMAXLAPI, MPF.LogAXL);
                    String phones = "";
                    String phonesCSF = "";
                    String phonesANA = "";
                    try
                    {
                        // Each AutoAssignPhones flag (SEP, CSF, ANA) adds that kind's missing
                        // phones. The CSF and ANA results are trimmed and appended to the same
                        // string as the SEP result.
                        if (MyRegKey.GetValue("AutoAssignPhonesSEP").ToString() == "1")
                        {
                            phones = fincms.GetMissingPhonesSEP(CUCMusername);
                        }
                        phones = phones.Trim();
                        if (MyRegKey.GetValue("AutoAssignPhonesCSF").ToString() == "1")
                        {
                            phonesCSF = fincms.GetMissingPhonesCSF(CUCMusername);
                            phonesCSF = phonesCSF.Trim();
                            phones = phones + phonesCSF;
                        }
                        if (MyRegKey.GetValue("AutoAssignPhonesANA").ToString() == "1")
                        {
                            phonesANA = fincms.GetMissingPhonesANA(CUCMusername);
                            phonesANA = phonesANA.Trim();
                            phones = phones + phonesANA;
                        }

                    }
                    catch
                    {
                    }



                    phones = phones.Trim();
                    // The combined list is always reported when it is non-empty. Assignment only
                    // happens when the SEP flag is on, and then every listed line, including
                    // appended CSF or ANA entries, is sent to AddControlledDevice.
                    if (!string.IsNullOrEmpty(phones))
                    {
                        MPF.report_error("Phones that aren't assigned to the RALTAVIO Application User in CM, and will not show up in the console until they are" + "\r\n" + "\r\n" + phones);
                        if (MyRegKey.GetValue("AutoAssignPhonesSEP").ToString() == "1")
                        {
                            try
                            {
                                int phonesloop = 0;
                                int phonesadded = 0;
                                // The list is written to phonedevices.txt and read back so that
                                // each line of the combined string is handled as one device name.
                                MPF.SaveTextToFile(phones, "C:\\BOCDATA\\phonedevices.txt");
                                String phone;
                                System.IO.StreamReader file =
                                   new System.IO.StreamReader("C:\\BOCDATA\\phonedevices.txt");
                                while ((phone = file.ReadLine()) != null)
                                {
                                    phonesloop++;
                                    try
                                    {
                                        String result = fincms.AddControlledDevice(CUCMusername, phone.Trim());
                                        // A response containing ">1<" is counted as added. Any
                                        // other response, or an exception, leaves the count
                                        // unchanged and the loop moves to the next line.
                                        if (result.Contains(">1<"))
                                        {
                                            phonesadded++;
                                        }
                                    }
                                    catch
                                    {
                                    }
                                }
                                file.Close();
                                MPF.report_info("New Phones Auto Assigned to RALTAVIO Application User: " + phonesadded.ToString());
                            }
                            catch (Exception ex)
                            {
                                StackTrace st = new StackTrace(ex, true);
                                MPF.report_error("RunLDAPForExts: An Error was trapped in RALTAVIO Tapi Service." + "\r\n" + st.GetFrame(0).GetMethod().Name + "\r\n" + ex.Message.ToString() + "Line: " + st.GetFrame(0).GetFileLineNumber() + "Column: " + st.GetFrame(0).GetFileColumnNumber());
                            }
                        }

                    }
                }
            }
            catch (Exception ex)
            {
                StackTrace st = new StackTrace(ex, true);
                MPF.report_error("RunLDAPForExts: An Error was trapped in RALTAVIO Tapi Service." + "\r\n" + st.GetFrame(0).GetMethod().Name + "\r\n" + ex.Message.ToString() + "Line: " + st.GetFrame(0).GetFileLineNumber() + "Column: " + st.GetFrame(0).GetFileColumnNumber());
            }

            // Extensions on this list are skipped in the per-extension directory update below.
            List<string> skipexts = new List<string>();
            skipexts = MPF.getExtstoIgnore();
            try
            {
                int loopcounter = 0;
                SqlConnection myConnection2 = new SqlConnection("DATABASE=RALTAVIO;MAX POOL SIZE=100000;SERVER=" + MPF.PServerIP + ";user id=" + MPF.PServerUser + ";password=" + MPF.PServerPassword);
                try
                {
                    SqlCommand myCommand2 = new SqlCommand();
                    myCommand2.Connection = myConnection2;
                    myConnection2.Open();
                    // Only PHONE devices qualify. Numbers in manualdevices_table or
                    // DI_Medical_ptTable are excluded, and the results come in number order.
                    myCommand2.CommandText = "select number from devices_table where devicetype='PHONE' and number not in (select number from manualdevices_table) and number not in (select ext from DI_Medical_ptTable) order by number";
                    SqlDataReader myReader2 = null;
                    myReader2 = myCommand2.ExecuteReader();
                    while ((myReader2.Read()))
                    {
                        loopcounter++;
                        try
                        {
                            // Numbers are trimmed before the ignore-list check. LDAPFullOnly is
                            // read for every row, and only the value "0" allows the per-extension
                            // update.
                            if ((!skipexts.Contains(myReader2.GetString(0).ToString().Trim())) == true)
                            {
                                if ((MPF.GetKey("LDAPFullOnly")).ToString() == "0")
                                {
                                    updateADTableforExt(myReader2.GetString(0).ToString().Trim());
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
            catch
            {
            }

            // Directory rows for extensions listed in DI_Medical_ptTable are removed, matching
            // their exclusion from the update loop above.
            MPF.RunSQLScript(MPF.PServerIP, MPF.PServerUser, MPF.PServerPassword, "RALTAVIO", "delete from ad_table where ext in (select ext from DI_Medical_ptTable)");
            // Copies a device's name from tapinames_table only where a row for that extension
            // exists with a non-null name, so other devices keep their current name.
            MPF.RunSQLScript(MPF.PServerIP, MPF.PServerUser, MPF.PServerPassword, "RALTAVIO", "update devices_table set name = (select name from tapinames_table where ext=devices_table.number) where (select name from tapinames_table where ext=devices_table.number) is not null");
            // T-SQL LEN ignores trailing spaces, so names that are empty or contain only spaces
            // are both deleted.
            MPF.RunSQLScript(MPF.PServerIP, MPF.PServerUser, MPF.PServerPassword, "RALTAVIO", "delete from ad_table where len(name) < 1");

            // Runs last, after the name cleanups above have finished.
            RunAXLFixMissingNames();

        }
    }
}
