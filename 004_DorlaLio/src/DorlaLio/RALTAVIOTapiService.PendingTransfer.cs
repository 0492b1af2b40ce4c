/*
 * Finds the telephony call involved in a pending transfer and reports call state changes for a
 * line to a remote listener. Both getPendingTransferChannel overloads look up the channel's
 * tempchannel value in the pendingtransfer_table of the RALTAVIO database, then search the live
 * calls exposed by tapiManager for a match or a fallback connected call. The two-argument overload
 * also consults the shared MPF.ConsultCalls list and only searches lines whose name contains the
 * given text. ProcesLICC turns a call's line name into an extension and URI, then sends CONNECTED
 * or IDLE messages over MPF.SendSocketToLICC.
 */
using System;
using System.Data;
using System.Linq;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.ServiceProcess;
using System.Diagnostics;
using JulMar.Atapi;
using System.Timers;
using Microsoft.Win32;
using System.Collections.Concurrent;

namespace DorlaLio
{
    public partial class RALTAVIOTapiService : ServiceBase
    {
        /// <summary>
        /// Returns the connected call whose Id matches the tempchannel stored for chan. If no such
        /// call exists, it returns the last connected call met while walking every line, so the
        /// result may be unrelated to chan, or null when nothing is connected.
        /// </summary>
        private TapiCall getPendingTransferChannel(string chan)
        {
            // The connection is built from the MPF server IP, user and password fields and is
            // closed explicitly on each exit path rather than by a using block.
            System.Data.SqlClient.SqlConnection connection0 = new System.Data.SqlClient.SqlConnection("DATABASE=RALTAVIO;MAX POOL SIZE=100000;SERVER=" + MPF.PServerIP + ";user id=" + MPF.PServerUser + ";password=" + MPF.PServerPassword);
            TapiCall ret = null;
            try
            {
                connection0.Open();
                System.Data.SqlClient.SqlCommand cmd = new System.Data.SqlClient.SqlCommand();
                cmd.Connection = connection0;
                cmd.CommandText = "select tempchannel from pendingtransfer_table where channel=@channel";
                // A null chan is sent as an empty string, which normally matches no row and leads
                // to the fallback search.
                cmd.Parameters.AddWithValue("@channel", chan ?? "");
                if (MPF.RALTAVIODebugMode) { MPF.report_info("GetPendingTransferChannel\r\n" + cmd.CommandText); }

                System.Data.SqlClient.SqlDataReader reader = null; reader = cmd.ExecuteReader();

                // With no row, the result is the last connected call seen. For example, if line A
                // and then line B each hold one connected call, B's call is returned.
                if (!reader.HasRows)
                {
                    ret = null;
                    // mAddress is not used inside this loop, so each line's calls are scanned once
                    // per address on that line.
                    foreach (TapiLine mLine in tapiManager.Lines)
                    {
                        foreach (TapiAddress mAddress in mLine.Addresses)
                        {
                            foreach (TapiCall mCall in mLine.GetCalls())
                            {
                                // An exception while reading a call's state skips only that call
                                // and the scan goes on.
                                try
                                {
                                    if (mCall.CallState == CallState.Connected)
                                    {
                                        ret = mCall;
                                    }
                                }
                                catch { }
                            }
                        }

                    }
                }
                else
                {
                    // Only the first row is read, so if several rows share the channel, any after
                    // the first are ignored.
                    reader.Read();
                    foreach (TapiLine mLine in tapiManager.Lines)
                    {
                        foreach (TapiAddress mAddress in mLine.Addresses)
                        {
                            foreach (TapiCall mCall in mLine.GetCalls())
                            {
                                try
                                {
                                    // Any connected call is kept as a fallback, so a later
                                    // non-matching connected call can replace an earlier one until
                                    // an exact match returns.
                                    if (mCall.CallState == CallState.Connected)
                                    {
                                        ret = mCall;
                                    }

                                    // A match needs both the Id string equal to tempchannel and a
                                    // Connected state. If GetString throws, for example on a NULL
                                    // column, the inner catch skips the call silently.
                                    if (mCall.Id.ToString() == reader.GetString(0).ToString() && mCall.CallState == CallState.Connected)
                                    {
                                        ret = mCall;
                                        connection0.Close();
                                        return ret;
                                    }
                                }
                                catch { }
                            }
                        }
                    }
                }
                // Reached when no exact match was found; ret holds the fallback, which may be
                // null.
                connection0.Close();
                return ret;
            }
            catch (Exception e)
            {
                // On failure the partial result is still returned, so callers cannot tell an error
                // from a successful fallback.
                connection0.Close();
                connection0.Dispose();
                StackTrace st = new StackTrace(e, true);
                // Only the top stack frame is reported: its method name, source line and column.
                // These are available only when debugging symbols are present.
                MPF.report_error("GetPendingTransfer: An Error was trapped in RALTAVIO Tapi Service.\r\n" + st.GetFrame(0).GetMethod().Name + "\r\n" + e.Message.ToString() + "Line: " + st.GetFrame(0).GetFileLineNumber() + "Column: " + st.GetFrame(0).GetFileColumnNumber());
                return ret;
            }
        }

        /// <summary>
        /// Limits the search to lines whose name contains sep and returns the first qualifying
        /// call, not the last. Each return path logs a numbered message (1 to 4) that shows which
        /// rule found the call. The finally block disposes the connection on every exit, including
        /// the early returns.
        /// </summary>
        private TapiCall getPendingTransferChannel(string chan, string sep)
        {
            // Wrapped in try because a null chan would throw on ToString here; the lookup
            // continues anyway.
            try
            {
                MPF.report_info("Get Pending: Looking up Consult Call: " + chan.ToString());
            }
            catch{}
            System.Data.SqlClient.SqlConnection connection0 = new System.Data.SqlClient.SqlConnection("DATABASE=RALTAVIO;MAX POOL SIZE=100000;SERVER=" + MPF.PServerIP + ";user id=" + MPF.PServerUser + ";password=" + MPF.PServerPassword);

            TapiCall ret = null;
            try
            {
                connection0.Open();
                System.Data.SqlClient.SqlCommand cmd = new System.Data.SqlClient.SqlCommand();
                cmd.Connection = connection0;
                cmd.CommandText = "select tempchannel from pendingtransfer_table where channel=@channel";
                cmd.Parameters.AddWithValue("@channel", chan ?? "");

                if (MPF.RALTAVIODebugMode) { MPF.report_info("GetPendingTransferChannel\r\n" + cmd.CommandText); }

                System.Data.SqlClient.SqlDataReader reader = null; reader = cmd.ExecuteReader();
                
                // Without a table row, the saved consult call Ids in MPF.ConsultCalls come first,
                // then any other connected call on the matching lines.
                if (!reader.HasRows)
                {
                    ret = null;

                    try
                    {
                        // Lists every saved consult call Id in the log before searching. A failure
                        // while building the list is ignored.
                        string sMsg = "Consult Call Not Found in Table, Checkign Array\r\nList of Consult Call IDs:\r\n";
                        foreach (string s in MPF.ConsultCalls)
                        {
                            sMsg += s + "\r\n";
                        }
                        MPF.report_info(sMsg);

                    }
                    catch { }

                    foreach (TapiLine mLine in tapiManager.Lines)
                    {
                        // Contains is case-sensitive and throws if sep is null, which sends
                        // control to the outer catch and returns null.
                        if (mLine.Name.Contains(sep))
                        {
                            foreach (TapiCall mCall in mLine.GetCalls())
                            {
                                try
                                {
                                    // Membership is tested per call in line order, so a connected
                                    // non-consult call that comes earlier than a saved consult
                                    // call on the same line is still returned first by the next
                                    // rule.
                                    if (MPF.ConsultCalls.Contains(mCall.Id.ToString())) //first, check the looking for a saved consult call id
                                    {
                                        ret = mCall;
                                        MPF.report_info("1 Found pending consult call id : " + ret.Id.ToString() + ", " + ret.CallHandle.DangerousGetHandle().ToString());
                                        return ret;
                                    }
                                    else //the consult call id , of the call being transfered, was not found in array. lets try and find another connected call
                                    if (mCall.Id.ToString() != chan) // this call is different than the call being transferred
                                    {
                                        // Skips the call whose Id equals chan, so the call being
                                        // transferred is never returned as its own consult call.
                                        if (mCall.CallState == CallState.Connected) //this call is connected, it is probably the consult call
                                        {
                                            ret = mCall;
                                            MPF.report_info("4 Found pending consult call id : " + ret.Id.ToString() + ", " + ret.CallHandle.DangerousGetHandle().ToString());
                                            return ret;
                                        }

                                    }
                                }
                                catch { }
                            }
                        }
                    }

                    
                }
                else
                {
                    // With a table row, a call is accepted if its Id is a saved consult Id or
                    // equals tempchannel. Unlike the one-argument overload, no Connected check is
                    // made.
                    reader.Read();
                    foreach (TapiLine mLine in tapiManager.Lines)
                    {
                        if (mLine.Name.Contains(sep))
                        {
                            foreach (TapiCall mCall in mLine.GetCalls())
                            {
                                try
                                {
                                    // A saved consult Id wins only when its call comes first in
                                    // the scan; a tempchannel match on an earlier call returns
                                    // before it.
                                    if (MPF.ConsultCalls.Contains(mCall.Id.ToString()))
                                    {
                                        ret = mCall;
                                        MPF.report_info("2 Found pending consult call id : " + ret.Id.ToString() + ", " + ret.CallHandle.DangerousGetHandle().ToString());
                                        return ret;
                                    }
                                    else
                                    if (mCall.Id.ToString() == reader.GetString(0).ToString())
                                    {
                                        ret = mCall;
                                        MPF.report_info("3 Found pending consult call id : " + ret.Id.ToString() + ", " + ret.CallHandle.DangerousGetHandle().ToString());
                                        return ret;
                                    }
                                }
                                catch { }
                            }
                        }
                    }
                }
                // Close before leaving the try; the finally then disposes the connection as well.
                connection0.Close();
            }
            catch (Exception e)
            {
                connection0.Close();
                connection0.Dispose();
                StackTrace st = new StackTrace(e, true);
                MPF.report_error("GetPendingTransfer: An Error was trapped in RALTAVIO Tapi Service.\r\n" + st.GetFrame(0).GetMethod().Name + "\r\n" + e.Message.ToString() + "Line: " + st.GetFrame(0).GetFileLineNumber() + "Column: " + st.GetFrame(0).GetFileColumnNumber());
                return ret;
            }
            finally
            {
                // Runs after the return paths inside try and catch too, so the connection is
                // released even when a call is returned early.
                connection0.Dispose();
            }
            // Reached only when no rule matched on any line whose name contains sep; ret is still
            // null here.
            return ret;
        }

        /// <summary>
        /// Pushes a call's state to the LICC endpoint for its extension. Connected calls send
        /// caller details once per Id not listed in LICCChannels; idle calls always send IDLE.
        /// </summary>
        private void ProcesLICC(TapiCall tc)
        {
            try
            {
                
                // The extension is the first value GetStringInBetween yields for the parentheses
                // in the line name. An empty result throws on [0] and ends in the outer catch.
                string sLine = GetStringInBetween("(", ")", tc.Line.Name.ToString() , false, false)[0];
                string sPrim = "";
                // The bracketed part of the line name is checked against MPF.EMPhoneSEPs; only
                // lines not listed there may switch to their primary line.
                if (!MPF.EMPhoneSEPs.Contains(GetStringInBetween("[", "]", tc.Line.Name.ToString(), false, false)[0]))
                {
                    try
                    {
                        sPrim = MPF.getPrimaryLineForSep(GetStringInBetween("[", "]", tc.Line.Name.ToString(), false, false)[0]);
                        // The primary line replaces the extension only when LICCShowPrimary is "1"
                        // in the registry. A missing value makes ToString throw; that is logged
                        // and the parenthesised extension is kept.
                        if (!string.IsNullOrEmpty(sPrim) && MyRegKey.GetValue("LICCShowPrimary").ToString() == "1")
                        {
                            sLine = sPrim;
                        }
                    }
                    catch (Exception e)
                    {
                        StackTrace st = new StackTrace(e, true);
                        MPF.report_error("Process LICC : An Error was trapped in RALTAVIO Tapi Service.\r\n" + st.GetFrame(0).GetMethod().Name + "\r\n" + e.Message.ToString() + "Line: " + st.GetFrame(0).GetFileLineNumber() + "Column: " + st.GetFrame(0).GetFileColumnNumber());
                    }
                }
                // An empty or null URI means there is nowhere to send the message, and the call is
                // only logged.
                string sURI = MPF.GetURIFromExt(sLine);
                if (!string.IsNullOrEmpty(sURI))
                {
                    if (tc.CallState == CallState.Connected) //connected and task not yet created
                    {
                        // LICCChannels is only read here; a call whose Id is in it sends no
                        // CONNECTED message.
                        if (!LICCChannels.Contains(tc.Id.ToString()))
                        {
                            string cID = "";
                            try {
                                // Shows the other party: if CallerId contains the extension, for
                                // example CallerId "2001" with extension "2001", the called number
                                // and name are used; otherwise the caller's. On error cID stays
                                // empty.
                                if (tc.CallerId.Contains(sLine))
                                    {
                                        cID = tc.CalledId + " - " + tc.CalledName;
                                    }
                                    else
                                    {
                                        cID = tc.CallerId + " - " + tc.CallerName;
                                    }
                            }catch { }

                            try
                            {
                                // The non-short-circuit | evaluates both checks. A hit on either
                                // the extension or the called number blanks the caller details,
                                // but the message is still sent.
                                if (cidBlockVisible.Contains(sLine) | cidBlockVisible.Contains(tc.CalledId))
                                {
                                    cID = "";
                                }
                            }
                            catch { }

                            // CONNECTED is sent only when the call can be blind transferred or
                            // dropped; otherwise nothing goes out for this state.
                            if (tc.Features.CanBlindTransfer || tc.Features.CanDrop)
                            {
                                MPF.SendSocketToLICC(sURI, "CONNECTED", cID);
                            }
                        }

                    }
                    // Checked separately from the connected branch, so IDLE is sent whenever the
                    // state is Idle, with an empty payload and regardless of LICCChannels.
                    if (tc.CallState == CallState.Idle) //idle
                    {
                        MPF.SendSocketToLICC(sURI, "IDLE", "");
                    }
                }
                else
                {
                    MPF.logTapiCall("No URI found for call", tc);
                }
            }
            catch (Exception e)
            {
                // Any other failure, such as a missing line name or a send error, is logged with
                // its top stack frame and the event is dropped.
                StackTrace st = new StackTrace(e, true);
                MPF.report_error("Process LICC : An Error was trapped in RALTAVIO Tapi Service.\r\n" + st.GetFrame(0).GetMethod().Name + "\r\n" + e.Message.ToString() + "Line: " + st.GetFrame(0).GetFileLineNumber() + "Column: " + st.GetFrame(0).GetFileColumnNumber());
            }
        }
    }
}
