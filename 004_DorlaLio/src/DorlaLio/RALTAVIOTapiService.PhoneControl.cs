/*
 * Drives TAPI call control, call forwarding and polling of peer clusters for the service. The
 * hold, unhold and answer methods walk tapiManager.Lines and pick lines in one of three ways: by a
 * device-name substring (sep), by a device address looked up from an extension, or by an exact
 * address match. On those lines they find the call whose Id text equals chan, take Owner privilege
 * and act, and hold and unhold also record the new state through MPF. CreateMCThreads reads
 * cluster rows from SQL, seeds MPF.AllClusterList and starts one ServerListenThread per row; each
 * thread polls its peer through SendSocketMC and writes the results into the list entry with the
 * same name.
 */
using JulMar.Atapi;
using Microsoft.Win32;
using System;
using System.Data;
using System.Data.OleDb;
using System.Data.SqlClient;
using System.Diagnostics;
using System.DirectoryServices;
using System.DirectoryServices.ActiveDirectory;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Security.Principal;
using System.ServiceProcess;
using System.Text;
using System.Threading;
namespace DorlaLio
{
    public partial class RALTAVIOTapiService : ServiceBase
    {
        /// <summary>
        /// Holds call chan on each line whose name contains sep, as a substring. Owner privilege is
        /// set first because TAPI lets only the owner of a call change its state, not a monitor.
        /// The break ends only the scan of that line's calls, so later lines whose names contain
        /// sep are still searched.
        /// </summary>
        void holdcall(string chan, string ext, string sep)
        {

            foreach (TapiLine line in tapiManager.Lines)
            {
                if (line.Name.Contains(sep))
                {
                    foreach (TapiCall call in line.GetCalls())
                    {
                        try
                        {
                            // chan is compared with the call Id as text, an exact case-sensitive
                            // match, so chan must be the Id written exactly as ToString renders
                            // it.
                            if (call.Id.ToString() == chan)
                            {
                                {
                                    if (call.Features.CanHold == true)
                                    {
                                        call.Privilege = Privilege.Owner;
                                        call.Hold();
                                        // MPF.SetCallonHold runs only after Hold returns without
                                        // throwing, so a failed hold leaves the recorded state
                                        // unchanged and goes to the catch below.
                                        MPF.SetCallonHold(chan);
                                        break;
                                    }
                                }

                            }
                        }
                        catch (Exception hc)
                        {
                            // StackTrace built with true reads file information. Frame 0 is the
                            // method where the exception was thrown, and the line and column come
                            // out as 0 when no debug symbols are present.
                            StackTrace stackTrace = new StackTrace(hc, true);
                            MPF.report_error("holdcall: An Error was trapped in RALTAVIO Tapi Service.\r\n" + stackTrace.GetFrame(0).GetMethod().Name + "\r\n" + hc.Message.ToString() + "Line: " + stackTrace.GetFrame(0).GetFileLineNumber().ToString() + "Column: " + stackTrace.GetFrame(0).GetFileColumnNumber().ToString());
                        }
                    }
                }
            }
        }
        /// <summary>
        /// Shared-line variant: MPF.GetDeviceAddressFromExt turns ext into a device address, and
        /// every line whose name contains that address is searched. The call list of a matching
        /// line is fetched again for each of its addresses, so a line with several addresses is
        /// scanned several times.
        /// </summary>
        void holdcallshared(string chan, string ext)
        {
            string adr = MPF.GetDeviceAddressFromExt(ext);
            foreach (TapiLine line in tapiManager.Lines)
            {
                if (line.Name.ToString().Contains(adr))
                {
                    foreach (TapiAddress address in line.Addresses)
                    {
                        foreach (TapiCall call in line.GetCalls())
                        {
                            try
                            {
                                if (call.Id.ToString() == chan)
                                {
                                    {
                                        if (call.Features.CanHold == true)
                                        {
                                            call.Privilege = Privilege.Owner;
                                            call.Hold();
                                            MPF.SetCallonHold(chan);
                                            break;
                                        }
                                    }

                                }
                            }
                            catch (Exception hcs)

                            {
                                StackTrace stackTrace = new StackTrace(hcs, true);
                                MPF.report_error("holdcallshared: An Error was trapped in RALTAVIO Tapi Service.\r\n" + stackTrace.GetFrame(0).GetMethod().Name + "\r\n" + hcs.Message.ToString() + "Line: " + stackTrace.GetFrame(0).GetFileLineNumber().ToString() + "Column: " + stackTrace.GetFrame(0).GetFileColumnNumber().ToString());
                            }
                        }
                    }

                }
            }
        }
        /// <summary>
        /// Picks lines that carry an address exactly equal to ext, unlike the sep overload, which
        /// matches a substring of the line name. Unhold is tried only when the call reports
        /// CanUnhold, and MPF.SetCalloffHold follows only a successful Unhold.
        /// </summary>
        void unholdcall(string chan, string ext)
        {

            foreach (TapiLine line in tapiManager.Lines)
            {
                foreach (TapiAddress address in line.Addresses)
                {
                    {
                        if (address.Address == ext)
                        {
                            foreach (TapiCall call in line.GetCalls())
                            {
                                try
                                {
                                    if (call.Id.ToString() == chan)
                                    {
                                        {
                                            if (call.Features.CanUnhold == true)
                                            {
                                                call.Privilege = Privilege.Owner;
                                                call.Unhold();
                                                MPF.SetCalloffHold(chan);
                                                break;
                                            }
                                        }

                                    }
                                }
                                catch (Exception uhc)
                                {
                                    StackTrace stackTrace = new StackTrace(uhc, true);
                                    MPF.report_error("unholdcall: An Error was trapped in RALTAVIO Tapi Service.\r\n" + stackTrace.GetFrame(0).GetMethod().Name + "\r\n" + uhc.Message.ToString() + "Line: " + stackTrace.GetFrame(0).GetFileLineNumber().ToString() + "Column: " + stackTrace.GetFrame(0).GetFileColumnNumber().ToString());
                                }
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Device-name overload. Unlike the other unhold methods, it also tries Unhold when
        /// CanUnhold is false.
        /// </summary>
        void unholdcall(string chan, string ext, string sep)
        {

            foreach (TapiLine line in tapiManager.Lines)
            {
                if (line.Name.Contains(sep))
                {
                    foreach (TapiCall call in line.GetCalls())
                    {
                        try
                        {
                            if (call.Id.ToString() == chan)
                            {
                                {
                                    if (call.Features.CanUnhold == true)
                                    {
                                        call.Privilege = Privilege.Owner;
                                        call.Unhold();
                                        MPF.SetCalloffHold(chan);
                                        break;
                                    }
                                    else
                                    {
                                        // If this attempt throws, the empty catch drops the error:
                                        // nothing reaches report_error, MPF's hold state stays as
                                        // it was, and the scan moves on to the next call.
                                        try
                                        {
                                            call.Privilege = Privilege.Owner;
                                            call.Unhold();
                                            MPF.SetCalloffHold(chan);
                                            break;
                                        }
                                        catch
                                        {

                                        }
                                    }
                                }


                            }
                        }
                        catch (Exception uhc2)
                        {
                            StackTrace stackTrace = new StackTrace(uhc2, true);
                            MPF.report_error("unholdcall: An Error was trapped in RALTAVIO Tapi Service.\r\n" + stackTrace.GetFrame(0).GetMethod().Name + "\r\n" + uhc2.Message.ToString() + "Line: " + stackTrace.GetFrame(0).GetFileLineNumber().ToString() + "Column: " + stackTrace.GetFrame(0).GetFileColumnNumber().ToString());
                        }
                    }
                }
            }
        }

        void messagetophone(string ext, string message)
        {
            foreach (TapiPhone phone in tapiManager.Phones)
            {
            }
        }

        /// <summary>
        /// Mirror of holdcallshared, using the same address lookup and line-name match, but calling
        /// Unhold and then MPF.SetCalloffHold when CanUnhold is set.
        /// </summary>
        void unholdcallshared(string chan, string ext)
        {
            string adr = MPF.GetDeviceAddressFromExt(ext);
            foreach (TapiLine line in tapiManager.Lines)
            {
                if (line.Name.ToString().Contains(adr))
                {
                    foreach (TapiAddress address in line.Addresses)
                    {
                        foreach (TapiCall call in line.GetCalls())
                        {
                            try
                            {
                                if (call.Id.ToString() == chan)
                                {
                                    {
                                        if (call.Features.CanUnhold == true)
                                        {
                                            call.Privilege = Privilege.Owner;
                                            call.Unhold();
                                            MPF.SetCalloffHold(chan);
                                            break;
                                        }
                                    }

                                }
                            }
                            catch (Exception uhcs)
                            {
                                StackTrace stackTrace = new StackTrace(uhcs, true);
                                MPF.report_error("unholdcallshared: An Error was trapped in RALTAVIO Tapi Service.\r\n" + stackTrace.GetFrame(0).GetMethod().Name + "\r\n" + uhcs.Message.ToString() + "Line: " + stackTrace.GetFrame(0).GetFileLineNumber().ToString() + "Column: " + stackTrace.GetFrame(0).GetFileColumnNumber().ToString());
                            }
                        }
                    }

                }
            }
        }

        /// <summary>
        /// Answers call chan on shared lines found through the device address. Unlike hold and
        /// unhold, it records no MPF state after Answer.
        /// </summary>
        void answercallshared(string chan, string ext)
        {
            string adr = MPF.GetDeviceAddressFromExt(ext);
            foreach (TapiLine line in tapiManager.Lines)
            {
                if (line.Name.ToString().Contains(adr))
                {
                    foreach (TapiAddress address in line.Addresses)
                    {
                        foreach (TapiCall call in line.GetCalls())
                        {
                            try
                            {
                                if (call.Id.ToString() == chan)
                                {
                                    if (call.Features.CanAnswer == true)
                                    {
                                        call.Privilege = Privilege.Owner;
                                        call.Answer();
                                        break;
                                    }

                                }
                            }
                            catch (Exception aa)
                            {
                                StackTrace stackTrace = new StackTrace(aa, true);
                                MPF.report_error("answercallshared: An Error was trapped in RALTAVIO Tapi Service.\r\n" + stackTrace.GetFrame(0).GetMethod().Name + "\r\n" + aa.Message.ToString() + "Line: " + stackTrace.GetFrame(0).GetFileLineNumber().ToString() + "Column: " + stackTrace.GetFrame(0).GetFileColumnNumber().ToString());
                            }
                        }
                    }

                }
            }
        }

        /// <summary>
        /// Maps ext through MPF.MainExt and looks only at lines that have an address exactly equal
        /// to the result.
        /// </summary>
        void answercall(string chan, string ext)
        {
            string mext = MPF.MainExt(ext);
            foreach (TapiLine line in tapiManager.Lines)
            {
                foreach (TapiAddress address in line.Addresses)
                {
                    if (address.Address == mext)
                    {
                        foreach (TapiCall call in line.GetCalls())
                        {
                            try
                            {
                                if (call.Id.ToString() == chan)
                                {
                                    if (call.Features.CanAnswer == true)
                                    {
                                        call.Privilege = Privilege.Owner;
                                        call.Answer();
                                        break;
                                    }

                                }
                            }
                            catch (Exception ac1)
                            {
                                StackTrace stackTrace = new StackTrace(ac1, true);
                                MPF.report_error("answercall: An Error was trapped in RALTAVIO Tapi Service.\r\n" + stackTrace.GetFrame(0).GetMethod().Name + "\r\n" + ac1.Message.ToString() + "Line: " + stackTrace.GetFrame(0).GetFileLineNumber().ToString() + "Column: " + stackTrace.GetFrame(0).GetFileColumnNumber().ToString());
                            }
                        }
                    }
                }
            }
        }
        /// <summary>
        /// Device-name overload: any line whose name contains sep is searched for call chan, and
        /// the call is answered when it reports CanAnswer.
        /// </summary>
        void answercall(string chan, string ext, string sep)
        {

            foreach (TapiLine line in tapiManager.Lines)
            {
                if (line.Name.Contains(sep))
                {
                    foreach (TapiCall call in line.GetCalls())
                    {
                        try
                        {
                            if (call.Id.ToString() == chan)
                            {
                                if (call.Features.CanAnswer == true)
                                {
                                    call.Privilege = Privilege.Owner;
                                    call.Answer();
                                    break;
                                }

                            }
                        }
                        catch (Exception ac2)
                        {
                            StackTrace stackTrace = new StackTrace(ac2, true);
                            MPF.report_error("answercall: An Error was trapped in RALTAVIO Tapi Service.\r\n" + stackTrace.GetFrame(0).GetMethod().Name + "\r\n" + ac2.Message.ToString() + "Line: " + stackTrace.GetFrame(0).GetFileLineNumber().ToString() + "Column: " + stackTrace.GetFrame(0).GetFileColumnNumber().ToString());
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Sets call forwarding for ext to dest through AXL. The client is built from the registry
        /// values CMUser, CMPassword (decoded by MPF.base64Decode) and CMServer, plus MPF's
        /// version, API and logging settings. A missing registry value makes GetValue return null
        /// and ToString throw, which the outer catch reports.
        /// </summary>
        void beginforward(string ext, string dest)
        {
            try
            {
                string user = "";
                string pass = "";
                string user1 = MyRegKey.GetValue("CMUser").ToString();
                pass = MPF.base64Decode(MyRegKey.GetValue("CMPassword").ToString());
                string server = MyRegKey.GetValue("CMServer").ToString();
                AXLLibrary.AXLClass aXLClass = new AXLLibrary.AXLClass(user1, pass, server, MPF.CUCMVer, MPF.CUCMAXLAPI, MPF.LogAXL);
                // When MPF.AXLisPart is false, the extension itself is the target, and the request
                // form depends on whether MPF.CUCMVer contains "ver=10".
                if (!MPF.AXLisPart)
                {
                    if (MPF.CUCMVer.Contains("ver=10"))
                    {
                        aXLClass.SetForward(ext, dest);
                    }
                    else
                    {
                        // Errors from the older request form are dropped here, so they never reach
                        // report_error.
                        try
                        {
                            aXLClass.SetForwardOld(ext, dest);
                        }
                        catch { };
                    }
                }
                else
                {
                    // Otherwise the device name for ext is looked up, resolved to a UUID through
                    // AXL, and forwarding is set on that UUID.
                    string sep = MPF.getSEPFromPrimartEXT(ext);
                    
                    string uuid = aXLClass.GetUUID(sep);
                    aXLClass.SetForwardUUID(uuid, dest);
                }
            }
            catch (Exception cfe)
            {
                StackTrace stackTrace = new StackTrace(cfe, true);
                MPF.report_error("beginForward:An Error was trapped in RALTAVIO Tapi Service.\r\n" + stackTrace.GetFrame(0).GetMethod().Name + "\r\n" + cfe.Message.ToString() + "Line: " + stackTrace.GetFrame(0).GetFileLineNumber().ToString() + "Column: " + stackTrace.GetFrame(0).GetFileColumnNumber().ToString());

            }
        }
        /// <summary>
        /// Clears forwarding by sending the same requests as beginforward with an empty
        /// destination. Every failure, including a missing registry value or a failed AXL call, is
        /// swallowed by the final catch with no report.
        /// </summary>
        void cancelforward(string ext)
        {
            try
            {
                string user = "";
                string pass = "";

                string user1 = MyRegKey.GetValue("CMUser").ToString();
                pass = MPF.base64Decode(MyRegKey.GetValue("CMPassword").ToString());
                string server = MyRegKey.GetValue("CMServer").ToString();
                AXLLibrary.AXLClass aXLClass = new AXLLibrary.AXLClass(user1, pass, server, MPF.CUCMVer, MPF.CUCMAXLAPI, MPF.LogAXL);
                // When MPF.UseAXLForward is set, the calling thread blocks for 2 seconds before
                // any request is sent.
                if (MPF.UseAXLForward)
                {
                    Thread.Sleep(2000);
                }
                if (!MPF.AXLisPart)
                {
                    if (MPF.CUCMVer.Contains("ver=10"))
                    {
                        aXLClass.SetForward(ext, "");
                    }
                    else
                    {
                        aXLClass.SetForwardOld(ext, "");
                    }
                }
                else
                {
                    string sep = MPF.getSEPFromPrimartEXT(ext);

                    string uuid = aXLClass.GetUUID(sep);
                    aXLClass.SetForwardUUID(uuid, "");
                }
            }
            catch { }

        }
        /// <summary>
        /// Sends the digits in dig as DTMF tones on call chan, on lines whose name contains sep.
        /// Any failure is ignored, so callers get no sign when no tones were sent.
        /// </summary>
        void dtmfcall(string chan, string dig, string sep)
        {
            foreach (TapiLine line in tapiManager.Lines)
            {
                if (line.Name.Contains(sep))
                {
                    foreach (TapiCall call in line.GetCalls())
                    {
                        try
                        {
                            {
                                if (call.Id.ToString() == chan)
                                {
                                    // The third argument is the tone duration; in TAPI, zero
                                    // selects the provider's default duration.
                                    call.GenerateDigits(DigitModes.Dtmf, dig, 0);
                                    break;
                                }

                            }
                        }
                        catch { }
                    }
                }
            }
        }

        /// <summary>
        /// Reads every row of DI_MC_table (name, ip, port). Each column is read with GetString, so
        /// each must be a string column. For each row it starts a polling thread and adds an entry
        /// to MPF.AllClusterList. The name links the two: ServerListenThread updates only entries
        /// whose Name equals its own name, so duplicate names in the table make each such thread
        /// update every entry that shares the name.
        /// </summary>
        void CreateMCThreads()
        {

            // Credentials and the server address come from MPF's primary server settings. MAX POOL
            // SIZE sets the ADO.NET pool limit for this connection string.
            SqlConnection sd2 = new SqlConnection("DATABASE=RALTAVIO;MAX POOL SIZE=100000" + ";SERVER=" + MPF.PServerIP + ";user id=" + MPF.PServerUser + ";password=" + MPF.PServerPassword);
            try
            {
                SqlCommand Select = new SqlCommand(); Select.Connection = sd2;
                sd2.Open();
                Select.CommandText = "select name, ip, port from DI_MC_table";
                SqlDataReader tmpreader = null;

                tmpreader = Select.ExecuteReader();
                while (tmpreader.Read())
                {
                    try
                    {
                        MPF.report_info("Starting Listening Thread for " + tmpreader.GetString(0));
                        string mcName = tmpreader.GetString(0);
                        string mcIp = tmpreader.GetString(1);
                        string mcPort = tmpreader.GetString(2);
                        // The lambda captures the copied strings, not the reader, so the thread
                        // never touches the reader after Read advances or the connection closes.
                        // BelowNormal lowers the scheduling priority of the polling threads.
                        new Thread(() => ServerListenThread(mcName, mcIp, mcPort)) { Priority = ThreadPriority.BelowNormal }.Start();
                    }
                    catch { }
                    try
                    {
                        // Each entry starts with the fixed values shown, and the listener
                        // overwrites its result, timing and count fields on every poll.
                        MPF.AllClusterList.Add(new MPF.multiClusterClass(tmpreader.GetString(0), tmpreader.GetString(1), tmpreader.GetString(2), "0", "0", DateTime.Now, 0, "None"));
                    }
                    catch (Exception cMCT)
                    {
                        StackTrace stackTrace = new StackTrace(cMCT, true);
                        MPF.report_error("CreateMCThreads.\r\n" + stackTrace.GetFrame(0).GetMethod().Name + "\r\n" + cMCT.Message.ToString() + "Line: " + stackTrace.GetFrame(0).GetFileLineNumber().ToString() + "Column: " + stackTrace.GetFrame(0).GetFileColumnNumber().ToString());
                    }
                }

                // Closing here happens only on the success path; the finally below disposes the
                // connection in every case.
                sd2.Close();
            }
            catch
            {
                // Any failure to open the connection or run the query gives this one generic
                // message, and no polling threads start after that point.
                MPF.report_error("Could not start Multi Server Thread");
            }
            finally
            {
                sd2.Dispose();
            }
        }

        /// <summary>
        /// Polls one peer cluster until MPF.isStopping is set. Each pass sends
        /// &lt;BOC&gt;&lt;LISTALLCALLSSC&gt; and stores the reply and timing figures on the
        /// matching AllClusterList entry. An error in one pass is reported and the loop goes on;
        /// only an error outside the loop ends the thread, with no report.
        /// </summary>
        void ServerListenThread(string name, string ip, string port)
        {
           

            try
            {
                MPF.report_info("Server Listening Thread for " + name + " started.");
                string result = "";
                TimeSpan ts;
                ts = new TimeSpan();
                Stopwatch stopWatch11 = new Stopwatch();
                while (!MPF.isStopping)
                {
                    try
                    {
                        stopWatch11 = Stopwatch.StartNew();
                        // An unreachable peer does not throw here: SendSocketMC reports the error
                        // itself and returns an empty string, which is then stored as Lastresult.
                        result = SendSocketMC(ip, port, "<BOC><LISTALLCALLSSC>");
                        stopWatch11.Stop();
                        ts = stopWatch11.Elapsed;
                        try
                        {
                            foreach (MPF.multiClusterClass mcdata in MPF.AllClusterList)
                            {
                                if (mcdata.Name == name)
                                {
                                    mcdata.Lastresult = result;
                                    try
                                    {
                                        // Milliseconds is the millisecond part of the TimeSpan,
                                        // from 0 to 999, not its total length.
                                        mcdata.Lastcycle = ts.Milliseconds.ToString() + " ms";
                                    }
                                    catch { }
                                    // Cycles is raised before the average below is computed,
                                    // because the formula depends on the new count.
                                    mcdata.Cycles = mcdata.Cycles + 1;
                                    mcdata.Lastdate = DateTime.Now;
                                    try
                                    {
                                        // Running average: the previous average, with " ms"
                                        // stripped and null read as "0", is weighted by the
                                        // earlier cycle count. The new time is added, and the sum
                                        // is divided by the new count using integer division.
                                        // Example: Avgcycle "200 ms", Cycles now 3, ts 500 ms
                                        // gives (200*2+500)/3 = 300, stored as "300 ms". A
                                        // non-numeric stored value makes Convert throw, and the
                                        // empty catch leaves Avgcycle unchanged.
                                        mcdata.Avgcycle = ((((Convert.ToInt64((mcdata.Avgcycle ?? "0").Replace(" ms", "")) * (mcdata.Cycles - 1)) + ts.Milliseconds) / mcdata.Cycles).ToString()) + " ms";
                                    }
                                    catch { }
                                }
                            }
                        }
                        catch (Exception sc1)
                        {
                            StackTrace stackTrace = new StackTrace(sc1, true);
                            MPF.report_error("Server Listen Thread -" + name + ".\r\n" + stackTrace.GetFrame(0).GetMethod().Name + "\r\n" + sc1.Message.ToString() + "Line: " + stackTrace.GetFrame(0).GetFileLineNumber().ToString() + "Column: " + stackTrace.GetFrame(0).GetFileColumnNumber().ToString());
                        }
                        // Pads each pass to about one second: a request that took 250 ms is
                        // followed by a 750 ms sleep.
                        if (ts.Milliseconds < 1000)
                        {
                            Thread.Sleep(1000 - ts.Milliseconds);
                        }
                        stopWatch11.Reset();
                    }
                    catch (Exception scOuter)
                    {
                        StackTrace stackTrace = new StackTrace(scOuter, true);
                        MPF.report_error("Server Listen Thread -" + name + ".\r\n" + stackTrace.GetFrame(0).GetMethod().Name + "\r\n" + scOuter.Message.ToString() + "Line: " + stackTrace.GetFrame(0).GetFileLineNumber().ToString() + "Column: " + stackTrace.GetFrame(0).GetFileColumnNumber().ToString());
                    }
                }
            }
            catch
            {

            }
        }

        /// <summary>
        /// Opens a new TCP connection for each request and writes tosend as ASCII. It then reads
        /// until the peer closes its side and Read returns 0, so a peer that keeps the connection
        /// open leaves this call blocked. ip must be a literal address because IPAddress.Parse is
        /// used, and port must parse as an integer. On any error it reports through
        /// MPF.report_error and returns an empty string.
        /// </summary>
        string SendSocketMC(string ip, string port, string tosend)
        {
            string spacket = "";
            string msg = "";
           
            try
            {
                TcpClient tcpc = new TcpClient();
                IPEndPoint endpnt = new IPEndPoint(IPAddress.Parse(ip), Convert.ToInt32(port));
                tcpc.Connect(endpnt);
                NetworkStream Netstrm = tcpc.GetStream();
                ASCIIEncoding asen = new ASCIIEncoding();
                byte[] ba = asen.GetBytes(tosend);
                Netstrm.Write(ba, 0, ba.Length);
                Netstrm.Flush();
                // The buffer matches the socket's receive buffer size, and each chunk of k bytes
                // is appended to msg, so a reply of any length builds up across reads.
                byte[] bb = new byte[tcpc.ReceiveBufferSize];
                int k = 0;
                bool done = false;
                while (!done)
                {
                    k = Netstrm.Read(bb, 0, tcpc.ReceiveBufferSize);
                    try
                    {
                        if (k == 0)
                        {
                            done = true;
                            break;
                        }
                    }
                    catch
                    {
                    }
                    msg += System.Text.Encoding.ASCII.GetString(bb, 0, k);

                }
                tcpc.Close();
                spacket = msg;
            }
            catch (Exception sse)
            {
                MPF.report_error("Socket Read Error (" + ip + ") \r\n" + sse.Message.ToString());
                spacket = "";
            }
            // Trailing NUL characters are removed from the reply before it is returned.
            return spacket.TrimEnd('\0');
             
        }
        /// <summary>
        /// Prepares the database in a fixed order. It sets the default database and language of the
        /// sa login, creates C:\BOCDATA with xp_create_subdir, and runs the embedded SQLCREAT.sql
        /// script against master. It then widens globalab_table.notes to varchar(1000) and calls
        /// SQL_patches. Errors in the first two steps are ignored.
        /// </summary>
        void datacheck()
        {
            try
            {
                MPF.RunSQLScript(MPF.PServerIP, MPF.PServerUser, MPF.PServerPassword, "master", "ALTER LOGIN [sa] WITH DEFAULT_DATABASE=[master], DEFAULT_LANGUAGE=[us_english]");
            }
            catch
            {
            }
            // The directory step and the creation script share one try: if the directory step
            // throws, the script is skipped too.
            try
            {
                MPF.RunSQLScript(MPF.PServerIP, MPF.PServerUser, MPF.PServerPassword, "master", "EXEC master.dbo.xp_create_subdir 'C:\\BOCDATA'");
                string sql = MPF.GetResource("DorlaLio.scripts.SQLCREAT.sql");

                MPF.RunSQLScript(MPF.PServerIP, MPF.PServerUser, MPF.PServerPassword, "master", sql);
            }
            catch
            {
            }
            // This step is not guarded, so if it throws, SQL_patches does not run and the
            // exception goes to the caller.
            MPF.RunSQLScript(MPF.PServerIP, MPF.PServerUser, MPF.PServerPassword, "raltavio", "alter table globalab_table alter column notes varchar(1000)");
            SQL_patches();
        }
    }    
}
