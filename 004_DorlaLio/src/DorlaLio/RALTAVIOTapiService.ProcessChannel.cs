/*
 * Turns each TAPI call-state event into call, park and meet-me record changes made through MPF
 * helpers. It also starts side actions: LICC processing, dial-match and emergency notices,
 * forwarding and rule-based redirects. ProcessChannel first reads the caller, called, connected,
 * redirecting and redirection fields, using "Unknown" when a read fails and filling empty names
 * through MPF.GetCIDLookup. It then applies the CIDHistoryLevel registry filter, and a switch on
 * CallState chooses what to create, update or delete. The call Id as a string is the channel key
 * for every record and every per-channel list (chantimes, ConfArray, HoldArray,
 * redirectedChannels, Sent911Chan, MPF.SentDialMatch); these lists outlive a single call of the
 * method and keep one-shot actions from repeating. The remaining helpers store a pending-transfer
 * pair, read a channel's recorded seconds and escape text for SQL literals.
 */
using System;
using System.ServiceProcess;
using JulMar.Atapi;
using System.Data.SqlClient;
using Microsoft.Win32;
using System.Diagnostics;
using System.Data;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Serialization;

namespace DorlaLio
{
    public partial class RALTAVIOTapiService : System.ServiceProcess.ServiceBase
    {
        /// <summary>
        /// Handles one call-state event. It takes object so it fits a thread or task start
        /// signature, but the argument must be a TapiCall. Each event is rebuilt from the call's
        /// current properties. Repeated events for the same state therefore depend on the
        /// ChannelExists checks and the per-channel lists to avoid duplicate records and repeated
        /// actions.
        /// </summary>
        private void ProcessChannel(object mycall)
        {


            // The cast sits outside every try block, so an argument that is not a TapiCall throws
            // to the caller instead of being logged by the catch at the end.
            TapiCall c = (TapiCall)mycall;

            try
            {
                // LICC runs only when the LICCEnabled registry value is exactly "1" and the call
                // is Connected or Idle. If the value is missing, ToString throws and the empty
                // catch skips LICC without affecting the rest of the method.
                if (MyRegKey.GetValue("LICCEnabled").ToString() == "1" && (c.CallState == CallState.Connected | c.CallState == CallState.Idle))
                {

                    // ProcesLICC runs on its own task, so it does not delay the record handling
                    // below, and its order relative to that handling is not fixed.
                    Task.Factory.StartNew(() =>
                    {

                        TapiCall CurrCall = c;

                        ProcesLICC(CurrCall);
                    });
                }
            }
            catch { }



            // Everything from here runs inside one try. An exception that no inner catch handles
            // ends processing of this event, and the final catch reports it.
            try
            {
                // Every field starts as an empty string, so a read that fails still leaves a
                // usable value. Most reads below replace a failure with "Unknown".
                string channel = "";
                string CalledIDName = "";
                string CalledIDNumber = "";
                string CallerID = "";
                string CallerIDNumber = "";
                string RedirectingName = "";
                string RedirectingNumber = "";
                string ConnectedIDName = "";
                string ConnectedIDNumber = "";
                string RedirectionName = "";
                string RedirectionNumber = "";
                // isHuntLine changes how the called number is taken and how display names are
                // built in the Connected and Accepted cases.
                bool isHuntLine = false;
                // This is set when the pre-switch block has already forwarded an Accepted call, so
                // the Accepted case does not forward the same call a second time.
                bool forwardHandled = false;
                try
                {
                    // The channel string keys every record and list used below. If reading Id
                    // throws, it stays empty.
                    channel = c.Id.ToString();
                }
                catch { }
                // A key longer than 50 characters is cut to its first 49; for example, 60
                // characters become 49.
                if (channel.Length > 50)
                {
                    channel = channel.Substring(0, 49);
                }

                try
                {
                    // For a hunt line, the called number is the address the call arrived on, not
                    // the called ID. The raw called ID is still used in the braced "{number} -
                    // name" display of the Accepted case.
                    if (MPF.IsHuntLine(c.CalledId))
                    {
                        isHuntLine = true;
                        CalledIDNumber = c.Address.Address;
                    }
                    else
                    {
                        try
                        {
                            // Outside the hunt-line path, a non-empty called ID is trimmed. A null
                            // or empty ID, or any read failure, becomes "Unknown".
                            if (!string.IsNullOrEmpty(c.CalledId))
                            {
                                CalledIDNumber = c.CalledId.Trim();
                            }
                            else
                            {
                                CalledIDNumber = "Unknown";
                            }
                        }
                        catch
                        {
                            CalledIDNumber = "Unknown";
                        }
                    }
                }
                catch
                {
                    CalledIDNumber = "Unknown";
                }


                // The called number gets the same 50-character limit as the channel key, so a
                // 51-character number becomes 49 characters.
                if (CalledIDNumber.Length > 50)
                {
                    CalledIDNumber = CalledIDNumber.Substring(0, 49);
                }
                try
                {
                    try
                    {
                        CalledIDName = c.CalledName;
                    }
                    catch
                    {
                        CalledIDName = "Unknown";
                    }
                    // A missing name is filled from MPF.GetCIDLookup using the number. Because
                    // "Unknown" is non-empty, a number that failed to read is also looked up, with
                    // "Unknown" as the key.
                    if (string.IsNullOrEmpty(CalledIDName) && !string.IsNullOrEmpty(CalledIDNumber))
                    {
                        CalledIDName = MPF.GetCIDLookup(CalledIDNumber);
                    }
                }
                catch
                {
                    CalledIDName = "Unknown";
                }
                try
                {


                    // Trim runs before the empty check. A null caller ID throws and the catch sets
                    // "Unknown". An empty ID becomes "Unknown" at the check. An all-space ID such
                    // as "  " trims to "" and stays empty, because the check tests the untrimmed
                    // value.
                    CallerIDNumber = c.CallerId.Trim();
                    if (string.IsNullOrEmpty(c.CallerId))
                    {
                        CallerIDNumber = "Unknown";
                    }
                }
                catch
                {
                    CallerIDNumber = "Unknown";
                }

                try
                {
                    try
                    {
                        // The caller name uses the same fallback as the called party: a failed
                        // read gives "Unknown", and an empty name is looked up by CallerIDNumber.
                        CallerID = c.CallerName;
                    }
                    catch
                    {
                        CallerID = "Unknown";
                    }

                    if (string.IsNullOrEmpty(CallerID) && !string.IsNullOrEmpty(CallerIDNumber))
                    {
                        CallerID = MPF.GetCIDLookup(CallerIDNumber);
                    }
                }
                catch
                {
                    CallerID = "Unknown";
                }
                try
                {
                    // Connected, redirecting and redirection numbers are kept as read, untrimmed,
                    // and may be null. Only a read that throws gives "Unknown".
                    ConnectedIDNumber = c.ConnectedId;
                }
                catch { ConnectedIDNumber = "Unknown";
                }
                try
                {
                    try
                    {
                        ConnectedIDName = c.ConnectedName;
                    }
                    catch
                    {
                        ConnectedIDName = "Unknown";
                    }
                    // An empty connected name is looked up by the connected number, but only when
                    // that number is neither null nor empty.
                    if (string.IsNullOrEmpty(ConnectedIDName) && !string.IsNullOrEmpty(ConnectedIDNumber))
                    {
                        ConnectedIDName = MPF.GetCIDLookup(ConnectedIDNumber);
                    }
                }
                catch
                {
                    ConnectedIDName = "Unknown";
                }

                try
                {
                    // RedirectingNumber is later compared with CalledIDNumber. A match means the
                    // call has come back to the called party, which drives the Accepted-case
                    // number choice and the "Ringback:" prefix.
                    RedirectingNumber = c.RedirectingId;

                }
                catch { RedirectingNumber = "Unknown";
                }
                try
                {


                    try
                    {
                        RedirectingName = c.RedirectingName;
                    }
                    catch
                    {
                        RedirectingName = "Unknown";
                    }



                    if (string.IsNullOrEmpty(RedirectingName) && !string.IsNullOrEmpty(RedirectingNumber))
                    {
                        RedirectingName = MPF.GetCIDLookup(RedirectingNumber);
                    }
                }
                catch
                {
                    RedirectingName = "Unknown";
                }
                try
                {
                    // In the Connected case, a RedirectionNumber that is empty or "Unknown" marks
                    // a direct call. Any other value marks a call that arrived by transfer or
                    // park.
                    RedirectionNumber = c.RedirectionId;
                }
                catch { RedirectionNumber = "Unknown";
                }


                try
                {
                    try
                    {
                        RedirectionName = c.RedirectionName;
                    }
                    catch
                    {
                        RedirectionName = "Unknown";
                    }


                    // The redirection name matters beyond display: the Disconnected, Idle and
                    // OnHold cases test it for "Park" to decide between park and calls records.
                    if (string.IsNullOrEmpty(RedirectionName) && !string.IsNullOrEmpty(RedirectionNumber))
                    {
                        RedirectionName = MPF.GetCIDLookup(RedirectionNumber);
                    }
                }
                catch
                {
                    RedirectionName = "Unknown";
                }

                try
                {
                    // A caller name containing "Park Number" is replaced by a lookup on the caller
                    // number, so records show the party rather than the park label.
                    if (CallerID.Contains("Park Number"))
                    {
                        CallerID = MPF.GetCIDLookup(CallerIDNumber);
                    }
                }
                catch { }
                try
                {
                    // The same replacement applies to a called name containing "Park Number",
                    // looked up by the called number.
                    if (CalledIDName.Contains("Park Number"))
                    {
                        CalledIDName = MPF.GetCIDLookup(CalledIDNumber);
                    }
                }
                catch { }

                // In debug mode every event logs all resolved fields before any filtering. Events
                // that CIDHistoryLevel later drops therefore still appear in the log.
                if (MPF.RALTAVIODebugMode)
                {
                    MPF.report_call("Call State Event : " + c.CallState.ToString() + "\r\n\r\nChannel : " + channel + "\r\nCallerIDName : " + CallerID + "\r\nCallerIDNumber : " + CallerIDNumber + "\r\nCalledIDName : " + CalledIDName + "\r\nCalledIDNumber : " + CalledIDNumber + "\r\nConnectedIDName : " + ConnectedIDName + "\r\nConnectedIDNumber : " + ConnectedIDNumber + "\r\nRedirectingName : " + RedirectingName + "\r\nRedirectingNumber : " + RedirectingNumber + "\r\nRedirectionName : " + RedirectionName + "\r\nRedirectionNumber : " + RedirectionNumber);
                }

                try
                {
                    // Because | binds more tightly than &&, this reads as: any of the three
                    // numbers is in DialMatchNumbers, and the channel is not yet in SentDialMatch.
                    // The channel is added right after the task starts, so later events on the
                    // same call are not reported again.
                    if (MPF.DialMatchNumbers.Contains(CalledIDNumber) | MPF.DialMatchNumbers.Contains(CallerIDNumber) | MPF.DialMatchNumbers.Contains(ConnectedIDNumber) && !MPF.SentDialMatch.Contains(channel))
                    {
                        MPF.report_info("Dial Match Found Channel " + channel);
                        Task.Factory.StartNew(() =>
                        {


                            // The lambda captures local number variables that are not reassigned
                            // after this point, so the task sees the values resolved above.
                            NotifyDialMatch(c, CalledIDNumber, CallerIDNumber, ConnectedIDNumber);

                        });
                        MPF.SentDialMatch.Add(channel);
                    }
                }
                catch { }


                 try
                {
                    // EmergencyNumber is a comma-separated list, split again on every check.
                    // Entries are compared exactly as split, so "911, 112" gives "911" and " 112".
                    // Either the called or the connected number must match, and the channel must
                    // not already be in Sent911Chan.
                    if (Array.IndexOf(MPF.EmergencyNumber.Split(','), CalledIDNumber) >= 0 | Array.IndexOf(MPF.EmergencyNumber.Split(','), ConnectedIDNumber) >= 0 && !Sent911Chan.Contains(channel))
                    {
                        try { 
                        Notify911(CallerIDNumber, CallerID, CalledIDNumber, CalledIDName);
                        // The channel is recorded only after Notify911 returns. If Notify911
                        // throws, the channel is not added, and the next event on the call tries
                        // again.
                        Sent911Chan.Add(channel);
                        }
                        catch { }
                    }
                }
                catch
                {

                }






                    // This block runs only when the line name lacks PARKDEVICE in any letter case,
                    // the state is not Offering, and CIDHistoryLevel is not "ALL". With "ALL" the
                    // block is skipped, so Accepted calls are forwarded in the switch instead and
                    // no events are filtered out.
                    if (!c.Line.Name.ToUpper().Contains("PARKDEVICE") && c.CallState != CallState.Offering && MyRegKey.GetValue("CIDHistoryLevel").ToString() != "ALL")
                {

                    // For an Accepted call, this block does the forwarding and the redirect-rule
                    // check, and sets forwardHandled so the Accepted case does not forward again.
                    if (c.CallState == CallState.Accepted)
                    {
                        forwardHandled = true;
                        // When both numbers are known devices (an internal call), forwarding also
                        // requires ForwardInternal. An external call is forwarded whenever
                        // ForwardExt returns a target for the called number.
                        if ((MPF.DeviceExists(CalledIDNumber) & MPF.DeviceExists(CallerIDNumber)))
                        {

                            if (MPF.ForwardInternal && !string.IsNullOrEmpty(MPF.ForwardExt(CalledIDNumber)))
                            {
                                MPF.report_info("Forwarding call from " + CalledIDNumber + " to " + MPF.ForwardExt(CalledIDNumber));
                                // UseAXLForward chooses a blind transfer to the forward target;
                                // otherwise the call is redirected. Each happens only if the
                                // call's features allow it. If neither is allowed, nothing is
                                // sent, but the forwarding message has already been logged.
                                if (MPF.UseAXLForward)
                                {
                                    if (c.Features.CanBlindTransfer)
                                    {
                                        this.blindtransfer(channel, MPF.ForwardExt(CalledIDNumber), CalledIDNumber);
                                    }

                                }
                                else if (c.Features.CanRedirect)
                                {
                                    this.redirectcall(channel, CalledIDNumber, MPF.ForwardExt(CalledIDNumber));
                                }
                            }

                        }
                        else if (!string.IsNullOrEmpty(MPF.ForwardExt(CalledIDNumber)))
                        {
                            MPF.report_info("Forwarding call from " + CalledIDNumber + " to " + MPF.ForwardExt(CalledIDNumber));

                            if (MPF.UseAXLForward)
                            {
                                if (c.Features.CanBlindTransfer)
                                {
                                    this.blindtransfer(channel, MPF.ForwardExt(CalledIDNumber), CalledIDNumber);
                                }
                            }
                            else if (c.Features.CanRedirect)
                            {
                                this.redirectcall(channel, CalledIDNumber, MPF.ForwardExt(CalledIDNumber));
                            }
                        }


                        try
                        {

                            // The channel is added to redirectedChannels before redirectcall runs.
                            // Each channel is therefore redirected by a rule at most once, even if
                            // the redirect itself fails.
                            if (MPF.EnableRedirect && !redirectedChannels.Contains(channel))
                            {
                                string redirecttext = "";
                                redirecttext = this.checkredirect(c);
                                if (!string.IsNullOrEmpty(redirecttext))
                                {
                                    MPF.report_info("Rediction match found, Redirecting call " + CallerIDNumber + " " + CallerID + " to " + redirecttext);
                                    redirectedChannels.Add(channel);
                                    this.redirectcall(channel, CalledIDNumber, redirecttext);
                                }
                            }
                        }
                        catch { }
                    }


                    // At level "USERS", the event is dropped unless the trimmed caller, called or
                    // connected number, or the line address, is in ActiveUsers. For Accepted
                    // calls, forwarding and redirects above have already run by then.
                    if (MyRegKey.GetValue("CIDHistoryLevel").ToString() == "USERS" && !MPF.ActiveUsers.Contains(CallerIDNumber.Trim()) && !MPF.ActiveUsers.Contains(CalledIDNumber.Trim()) && !MPF.ActiveUsers.Contains(ConnectedIDNumber.Trim()) && !MPF.ActiveUsers.Contains(c.Address.Address))
                    {
                        return;
                    }
                    // At level "NONE", every event that reaches this point is dropped after any
                    // forwarding above. Park-device lines and Offering events never get here, so
                    // they are not dropped.
                    if (MyRegKey.GetValue("CIDHistoryLevel").ToString() == "NONE")
                    {
                        return;
                    }
                }


                // Each state maps to record changes. Dialtone, OnHoldPendingConference and any
                // state not listed change nothing.
                switch (c.CallState)
                {
                    case CallState.Connected:

                        try
                        {
                            // One start entry with "0" seconds is kept for each non-zero call id.
                            // getCallTimeSeconds and getchansecs read it back using the same
                            // string.
                            if (c.Id != 0)
                            {
                                if (!myCallTimeExists(c.Id.ToString()))
                                {
                                    chantimes.Add(new myCallTime(c.Id.ToString(), "0"));
                                }
                            }
                        }
                        catch { }

                        try
                        {
                            // When the called ID is in meetmeArray, a row goes into meetme_table
                            // on a new thread so this event is not held up. The channel fills both
                            // the channel and uniqueid columns, and SqlText escapes the text
                            // values.
                            if (MPF.meetmeArray.Contains(c.CalledId.ToString().Trim()))
                            {
                                string valuetext = "'" + channel + "','" + SqlText(CallerIDNumber) + "','" + SqlText(CallerID) + "','" + channel + "','" + SqlText(c.CalledId.ToString()) + "','" + SqlText(CallerIDNumber) + "','IN'";
                                Thread meetmethread = new Thread(() => MPF.RunSQLScript(MPF.PServerIP, MPF.PServerUser, MPF.PServerPassword, "RALTAVIO", "insert into meetme_table(channel,cidnum,cidname,uniqueid,meetme,usernum,status) values (" + valuetext + ")"));
                                meetmethread.Start();

                            }
                        }
                        catch { }
                        // ConfArray gathers every connected or conferenced channel, once each.
                        if (!ConfArray.Contains(channel))
                        {
                            ConfArray.Add(channel);
                        }

                        // A call whose features do not allow a redirect only has its shared-call
                        // record for this line removed. All record logic below runs only for
                        // redirectable calls.
                        if (!c.Features.CanRedirect)
                        {
                            MPF.DeleteSharedCallForChannel(channel, c.Line.Name.ToString());
                        }
                        else
                        {


                            // A call whose redirecting name contains "Park" and that has no record
                            // on this line gets a new Inbound Talking record showing the
                            // redirection party.
                            if (RedirectingName.Contains("Park") && MPF.ChannelExists(channel, c.Line.Name.ToString()) == false)
                            {

                                MPF.CreateCallRecord(channel, RedirectionNumber, RedirectionName, "Talking", CallerIDNumber, "Inbound", c.Line.Name.ToString());
                            }
                            // Creating or updating a record requires both the caller and the
                            // called numbers to be non-empty.
                            if (!string.IsNullOrEmpty(CallerIDNumber) && !string.IsNullOrEmpty(CalledIDNumber))
                            {
                                // SetCalloffHold runs only for channels not listed in HoldArray,
                                // which the OnHold and OnHoldPendingTransfer cases fill.
                                if (!HoldArray.Contains(channel))
                                {
                                    MPF.SetCalloffHold(channel);
                                }
                                // With no redirection party, the call is treated as direct.
                                // Otherwise it is handled in the else branch as coming from a
                                // transfer or park.
                                if (RedirectionNumber == "Unknown" | string.IsNullOrEmpty(RedirectionNumber))
                                {

                                    if (MPF.RALTAVIODebugMode)
                                    {
                                        MPF.report_info("CS_CONNECTED: 1");
                                    }
                                    // For an internal call with no record, a new Outbound Talking
                                    // record uses the called device's name, unless the connected
                                    // name contains "Park". An existing record is updated to show
                                    // both names, as "<called name> - <caller name>".
                                    if ((MPF.DeviceExists(CalledIDNumber) & MPF.DeviceExists(CallerIDNumber)))
                                    {
                                        if (MPF.RALTAVIODebugMode)
                                        {
                                            MPF.report_info("CS_CONNECTED: 2 New Internal Call");
                                        }
                                        if (MPF.ChannelExists(channel, c.Line.Name.ToString()) == false)
                                        {
                                            if (!ConnectedIDName.Contains("Park"))
                                            {
                                                MPF.CreateCallRecord(channel, CalledIDNumber, MPF.GetName(CalledIDNumber), "Talking", CallerIDNumber, "Outbound", c.Line.Name.ToString());
                                            }
                                        }
                                        else
                                        {
                                            MPF.UpdateCallsRecord(channel, CallerIDNumber, MPF.GetName(CalledIDNumber) + " - " + MPF.GetName(CallerIDNumber), CalledIDNumber, "Talking");
                                        }
                                    }
                                    else
                                    {
                                        // For an external call with no record, an Outbound record
                                        // is created first. The stored context then decides what
                                        // happens: an Inbound record only changes its state to
                                        // Talking, and any other record is rewritten.
                                        if (MPF.ChannelExists(channel, c.Line.Name.ToString()) == false)
                                        {
                                            MPF.CreateCallRecord(channel, CalledIDNumber, MPF.GetCIDLookup(CallerIDNumber), "Talking", CallerIDNumber, "Outbound", c.Line.Name.ToString());
                                        }
                                        if (MPF.GetChannelContext(channel) == "Inbound")
                                        {
                                            if (MPF.RALTAVIODebugMode)
                                            {
                                                MPF.report_info("CS_CONNECTED: 3 New Inbound Call From Outside");
                                            }
                                            MPF.UpdateCallsRecordState(channel, "Talking");
                                        }
                                        else
                                        {
                                            if (MPF.RALTAVIODebugMode)
                                            {
                                                MPF.report_info("CS_CONNECTED: 4 New Outbound Call From Inside");
                                            }
                                            // The rewrite stores the party that is not a device.
                                            // For example, device 2001 calling 5550100 stores
                                            // 5550100 with its lookup name and keeps 2001 as the
                                            // other number.
                                            if (MPF.DeviceExists(CalledIDNumber))
                                            {
                                                MPF.UpdateCallsRecord(channel, CallerIDNumber, MPF.GetCIDLookup(CallerIDNumber), CalledIDNumber, "Talking");
                                            }
                                            else
                                            {
                                                MPF.UpdateCallsRecord(channel, CalledIDNumber, MPF.GetCIDLookup(CalledIDNumber), CallerIDNumber, "Talking");
                                            }

                                        }
                                    }
                                    // A hunt-line call also gets a record that uses the called
                                    // number as its line name, with the redirection number shown
                                    // in braces in front of the caller name.
                                    if (isHuntLine && c.Features.CanRedirect)
                                    {
                                        MPF.CreateCallRecord(channel, CalledIDNumber, "{" + RedirectionNumber + "} - " + CallerID, "Talking", CallerIDNumber, "Outbound", CalledIDNumber);
                                    }

                                }
                                else
                                {
                                    if (MPF.RALTAVIODebugMode)
                                    {
                                        MPF.report_info("CS_CONNECTED: 5 Redirected Call From Transfer or Park");
                                    }
                                    // A call returning from park with no record on this line first
                                    // has its call and park records for the channel removed and
                                    // dead calls cleaned. It then gets a new Talking record
                                    // showing the redirection party.
                                    if (RedirectingName.Contains("Park"))
                                    {
                                        if (MPF.RALTAVIODebugMode)
                                        {
                                            MPF.report_info("CS_CONNECTED: 6 Call became Connected From Park");
                                        }
                                        if (!MPF.ChannelExists(channel, c.Line.Name.ToString()) && c.Features.CanRedirect)
                                        {
                                            MPF.DeleteCallandParkForChannel(channel);
                                            CleanDeadCalls();
                                            MPF.CreateCallRecord(channel, RedirectionNumber, CallerID, "Talking", CallerIDNumber, "Outbound", c.Line.Name.ToString());
                                        }
                                    }
                                    else if (isHuntLine)
                                    {
                                        // A transferred hunt-line call gets the same braced record
                                        // as a direct one, but only if it can be redirected.
                                        if (c.Features.CanRedirect)
                                        {
                                            MPF.CreateCallRecord(channel, CalledIDNumber, "{" + RedirectionNumber + "} - " + CallerID, "Talking", CallerIDNumber, "Outbound", CalledIDNumber);
                                        }
                                    }
                                    else
                                    {
                                        if (MPF.RALTAVIODebugMode)
                                        {
                                            MPF.report_info("CS_CONNECTED: 7 Call Became Connected From Transfer");
                                        }
                                        // A call that arrives by transfer either gets a new
                                        // record, if it can be redirected, or has its existing
                                        // record updated to the redirection number and caller
                                        // name.
                                        if (!MPF.ChannelExists(channel, c.Line.Name.ToString()))
                                        {
                                            if (c.Features.CanRedirect)
                                            {
                                                MPF.CreateCallRecord(channel, RedirectionNumber, CallerID, "Talking", CallerIDNumber, "Outbound", c.Line.Name.ToString());
                                            }
                                        }
                                        else
                                        {
                                            MPF.UpdateCallsRecord(channel, RedirectionNumber, CallerID, CallerIDNumber, "Talking");
                                        }
                                    }
                                }
                            }
                        }
                        // The caller name, or failing that the connected name, is written to
                        // calleridname. MPF.CallsCreated stores the exact SQL text, so an
                        // identical update runs once, while a changed name builds new text and
                        // runs again. This update runs on the current thread, unlike the meet-me
                        // insert.
                        if (!string.IsNullOrEmpty(c.CallerName))
                        {
                            string curaction = "update calls_table set calleridname='" + SqlText(c.CallerName) + "' where channel='" + channel + "'";
                            if (!MPF.CallsCreated.Contains(curaction))
                            {
                                MPF.CallsCreated.Add(curaction);
                                MPF.RunSQLScript(MPF.PServerIP, MPF.PServerUser, MPF.PServerPassword, "RALTAVIO", curaction);
                            }

                        }
                        else if (!string.IsNullOrEmpty(c.ConnectedName))
                        {

                            string curaction = "update calls_table set calleridname='" + SqlText(c.ConnectedName) + "' where channel='" + channel + "'";
                            if (!MPF.CallsCreated.Contains(curaction))
                            {
                                MPF.CallsCreated.Add(curaction);
                                MPF.RunSQLScript(MPF.PServerIP, MPF.PServerUser, MPF.PServerPassword, "RALTAVIO", curaction);
                            }
                        }

                        break;
                    case CallState.Conferenced:
                        // A conferenced call with a connected number gets a record named
                        // "Conferenced" if none exists on this line. The caller number goes in the
                        // second argument and the called number in the fifth, the reverse of the
                        // Proceeding records.
                        if (!string.IsNullOrEmpty(ConnectedIDNumber))
                        {

                            if (MPF.ChannelExists(channel, c.Line.Name.ToString()) == false)
                            {
                                MPF.CreateCallRecord(channel, CallerIDNumber, "Conferenced", "Talking", CalledIDNumber, "Outbound", c.Line.Name.ToString());
                            }
                        }


                        // Conferenced channels join ConfArray once; the log line is written only
                        // the first time.
                        if (!ConfArray.Contains(channel))
                        {
                            MPF.report_info("Added conference channel " + channel + " to array");
                            ConfArray.Add(channel);
                        }
                        break;
                    case CallState.Disconnected:
                        if (MPF.RALTAVIODebugMode)
                        {
                            MPF.report_info("CS_DISCONNECTED: 1");
                        }
                        // A redirection name containing "Park" marks a parked call: its park
                        // record is deleted and old park entries are cleared. Any other call has
                        // its calls record deleted.
                        if (!RedirectionName.Contains("Park"))
                        {
                            if (MPF.RALTAVIODebugMode)
                            {
                                MPF.report_info("CS_DISCONNECTED: 2 Deleting Calls Record");
                            }
                            MPF.DeleteCallForChannel(channel);
                        }
                        else
                        {
                            if (MPF.RALTAVIODebugMode)
                            {
                                MPF.report_info("CS_DISCONNECTED: 3 Deleting Parked Record");
                            }
                            MPF.DeleteParkForChannel(channel);
                            MPF.ClearOldParkFor("", MPF.PServerIP, MPF.PServerUser, MPF.PServerPassword, MPF.PServerType);
                        }


                        break;
                    case CallState.OnHold:
                        if (MPF.RALTAVIODebugMode)
                        {
                            MPF.report_info("CS_HOLD: 1");
                        }
                        // A call counts as parked when the redirection name contains "Park" or "¬
                        // 5", or the line name contains "ParkDevice". This line-name check is
                        // case-sensitive, unlike the PARKDEVICE check before the switch.
                        if (RedirectionName.Contains("Park")| RedirectionName.Contains("¬ 5") | c.Line.Name.Contains("ParkDevice"))
                        {
                            try
                            {
                                // Parking details are logged only when the ParkLogging registry
                                // value is "1". If the value is missing, the catch ignores it.
                                if (MyRegKey.GetValue("ParkLogging").ToString() == "1")
                                {
                                    MPF.report_info("Parked Call Found:\r\nChannel:" + channel + "\r\nAddress:" + c.Address + "\r\nConnected ID:" + ConnectedIDNumber +"\r\nConnected Name:"+ConnectedIDName);
                                }
                            }
                            catch { }
                            // Inbound and outbound parks go through the same steps here; only the
                            // debug text differs. A park record is made only when
                            // MPF.ChannelExistsAny returns false, and the calls record is then
                            // deleted so the call shows only as parked.
                            if (MPF.GetChannelContext(channel) == "Inbound")
                            {
                                if (MPF.RALTAVIODebugMode)
                                {
                                    MPF.report_info("CS_HOLD: 2 Inbound Call Parked");
                                }
                                if (MPF.ChannelExistsAny(channel, c.Line.Name.ToString()) == false)
                                {
                                    // With no connected name, the park record's name comes from a
                                    // lookup on the connected number.
                                    if (string.IsNullOrEmpty(ConnectedIDName))
                                    {
                                        MPF.CreateParkRecord(channel, c.Address.Address, ConnectedIDNumber, MPF.GetCIDLookup(ConnectedIDNumber));
                                    }
                                    else
                                    {
                                        MPF.CreateParkRecord(channel, c.Address.Address, ConnectedIDNumber, ConnectedIDName);
                                    }
                                    MPF.DeleteCallForChannel(channel);
                                }
                            }
                            else
                            {
                                if (MPF.RALTAVIODebugMode)
                                {
                                    MPF.report_info("CS_HOLD: 3 Outbound Call Parked");
                                }
                                if (MPF.ChannelExistsAny(channel, c.Line.Name.ToString()) == false)
                                {
                                    if (string.IsNullOrEmpty(ConnectedIDName))
                                    {
                                        MPF.CreateParkRecord(channel, c.Address.Address, ConnectedIDNumber, MPF.GetCIDLookup(ConnectedIDNumber));
                                    }
                                    else
                                    {
                                        MPF.CreateParkRecord(channel, c.Address.Address, ConnectedIDNumber, ConnectedIDName);
                                    }


                                    MPF.DeleteCallForChannel(channel);
                                }
                            }
                        }
                        else
                        {
                            // An ordinary hold marks the record as on hold and adds the channel to
                            // HoldArray once. That entry later stops the Connected case from
                            // calling SetCalloffHold for this channel.
                            MPF.SetCallonHold(channel);
                            if (!HoldArray.Contains(channel))
                            {
                                HoldArray.Add(channel);
                            }
                        }

                        break;
                    case CallState.OnHoldPendingTransfer:
                        // Hold pending transfer gets the same handling as an ordinary hold.
                        MPF.SetCallonHold(channel);
                        if (!HoldArray.Contains(channel))
                        {
                            HoldArray.Add(channel);
                        }


                        break;

                    case CallState.Idle:
                        // Idle gets the same handling as Disconnected: a park record is deleted
                        // when the redirection name contains "Park", and otherwise the calls
                        // record is deleted.
                        if (!RedirectionName.Contains("Park"))
                        {
                            if (MPF.RALTAVIODebugMode)
                            {
                                MPF.report_info("CS_IDLE 1: Deleting Calls Record");
                            }
                            MPF.DeleteCallForChannel(channel);
                        }
                        else
                        {
                            if (MPF.RALTAVIODebugMode)
                            {
                                MPF.report_info("CS_IDLE 2: Deleting Parked Record");
                            }
                            MPF.DeleteParkForChannel(channel);
                            MPF.ClearOldParkFor("", MPF.PServerIP, MPF.PServerUser, MPF.PServerPassword, MPF.PServerType);
                        }
                        break;

                    // A call being dialed gets a Ringing Outbound record when MPF.ChannelExistsAny
                    // returns false. Internal calls use the device name from MPF.GetName; external
                    // calls use the lookup name.
                    case CallState.Proceeding:
                        if (MPF.RALTAVIODebugMode) {
                            MPF.report_info("CS_INPROGRESS: 1");
                        }
                        if ((MPF.DeviceExists(CalledIDNumber) & MPF.DeviceExists(CallerIDNumber)))
                        {
                            if (MPF.RALTAVIODebugMode)
                            {
                                MPF.report_info("CS_INPROGRESS: 2 Outgoing Internal Call");
                            }
                            if (MPF.ChannelExistsAny(channel, c.Line.Name.ToString()) == false)
                            {
                                MPF.CreateCallRecord(channel, CalledIDNumber, MPF.GetName(CalledIDNumber), "Ringing", CallerIDNumber, "Outbound", c.Line.Name.ToString());
                            }
                        }
                        else
                        {
                            if (MPF.RALTAVIODebugMode)
                            {
                                MPF.report_info("CS_INPROGRESS: 3 Outgoing External Call");
                            }
                            if (MPF.ChannelExistsAny(channel, c.Line.Name.ToString()) == false)
                            {
                                MPF.CreateCallRecord(channel, CalledIDNumber, MPF.GetCIDLookup(CalledIDNumber), "Ringing", CallerIDNumber, "Outbound", c.Line.Name.ToString());
                            }
                        }
                        break;
                    case CallState.Offering:
                               // Offering is excluded from the pre-switch block, so forwarding and
                               // the redirect-rule check run here, with the same rules the block
                               // applies to Accepted calls.
                               if ((MPF.DeviceExists(CalledIDNumber) & MPF.DeviceExists(CallerIDNumber)))
                        {
                            if (MPF.ForwardInternal && !string.IsNullOrEmpty(MPF.ForwardExt(CalledIDNumber)))
                            {
                                MPF.report_info("Forwarding call from " + CalledIDNumber + " to " + MPF.ForwardExt(CalledIDNumber));
                                if (MPF.UseAXLForward)
                                {
                                    if (c.Features.CanBlindTransfer)
                                    {
                                        this.blindtransfer(channel, MPF.ForwardExt(CalledIDNumber), CalledIDNumber);

                                    }


                                }
                                else if (c.Features.CanRedirect)
                                {
                                    this.redirectcall(channel, CalledIDNumber, MPF.ForwardExt(CalledIDNumber));
                                }
                            }

                        }
                        else if (!string.IsNullOrEmpty(MPF.ForwardExt(CalledIDNumber)))
                        {
                            MPF.report_info("Forwarding call from " + CalledIDNumber + " to " + MPF.ForwardExt(CalledIDNumber));
                            if (MPF.UseAXLForward)
                            {
                                if (c.Features.CanBlindTransfer)
                                {
                                    this.blindtransfer(channel, MPF.ForwardExt(CalledIDNumber), CalledIDNumber);
                                }
                            }
                            else if (c.Features.CanRedirect)
                            {
                                this.redirectcall(channel, CalledIDNumber, MPF.ForwardExt(CalledIDNumber));
                            }
                        }
                        try
                        {

                            if (MPF.EnableRedirect && !redirectedChannels.Contains(channel))
                            {
                                string redirecttext = "";
                                redirecttext = this.checkredirect(c);
                                if (!string.IsNullOrEmpty(redirecttext))
                                {
                                    MPF.report_info("Rediction match found, Redirecting call " + CallerIDNumber + " " + CallerID + " to " + redirecttext);
                                    redirectedChannels.Add(channel);
                                    this.redirectcall(channel, CalledIDNumber, redirecttext);
                                }
                            }
                        }
                        catch { }

                        break;
                    case CallState.Accepted:
                        if (MPF.RALTAVIODebugMode)
                        {
                            MPF.report_info("CS_ACCEPTED: 1");
                        }
                        if ((MPF.DeviceExists(CalledIDNumber) & MPF.DeviceExists(CallerIDNumber)))
                        {
                            if (MPF.RALTAVIODebugMode)
                            {
                                MPF.report_info("CS_ACCEPTED: 2 Incoming Internal Call");
                            }
                            if (MPF.ChannelExistsAny(channel, c.Line.Name.ToString()) == false)
                            {

                                // When the redirecting number equals the called number,
                                // RedirectionNumber is stored as the dialed party; otherwise the
                                // called number is stored. For example, called 2001 with
                                // redirecting 2001 and redirection 2002 stores 2002.
                                if (RedirectingNumber == CalledIDNumber && !string.IsNullOrEmpty(RedirectingNumber) && !string.IsNullOrEmpty(CalledIDNumber))
                                {
                                    MPF.CreateCallRecord(channel, CallerIDNumber, MPF.GetName(CalledIDNumber) + " - " + MPF.GetName(CallerIDNumber), "Ringing", RedirectionNumber, "Inbound", c.Line.Name.ToString());
                                }
                                else
                                {
                                    MPF.CreateCallRecord(channel, CallerIDNumber, MPF.GetName(CalledIDNumber) + " - " + MPF.GetName(CallerIDNumber), "Ringing", CalledIDNumber, "Inbound", c.Line.Name.ToString());
                                }
                            }
                            else
                            {

                                if (RedirectingNumber == CalledIDNumber && !string.IsNullOrEmpty(RedirectingNumber) && !string.IsNullOrEmpty(CalledIDNumber))
                                {
                                    MPF.UpdateCallsRecord(channel, CallerIDNumber, MPF.GetName(CalledIDNumber) + " - " + MPF.GetName(CallerIDNumber), RedirectionNumber, "Ringing");
                                }
                                else
                                {
                                    MPF.UpdateCallsRecord(channel, CallerIDNumber, MPF.GetName(CalledIDNumber) + " - " + MPF.GetName(CallerIDNumber), CalledIDNumber, "Ringing");
                                }
                            }
                            // forwardHandled is true only when the pre-switch block already
                            // handled this Accepted call. That happens when CIDHistoryLevel is not
                            // "ALL" and the line name lacks PARKDEVICE.
                            if (!forwardHandled && MPF.ForwardInternal && !string.IsNullOrEmpty(MPF.ForwardExt(CalledIDNumber)))
                            {
                                MPF.report_info("Forwarding call from " + CalledIDNumber + " to " + MPF.ForwardExt(CalledIDNumber));
                                if (MPF.UseAXLForward)
                                {
                                    if (c.Features.CanBlindTransfer)
                                    {
                                        this.blindtransfer(channel, MPF.ForwardExt(CalledIDNumber), CalledIDNumber);

                                    }
                                    
                                    
                                }
                                else if (c.Features.CanRedirect)
                                {
                                    this.redirectcall(channel, CalledIDNumber, MPF.ForwardExt(CalledIDNumber));
                                }
                            }
                        }
                        else
                        {
                            if (MPF.RALTAVIODebugMode)
                            {
                                MPF.report_info("CS_ACCEPTED: 3 Incoming External Call");
                            }
                            if (MPF.ChannelExistsAny(channel, c.Line.Name.ToString()) == false)
                            {
                                // A hunt-line call is named "{called ID} - caller name". The raw
                                // called ID is used here because CalledIDNumber holds the line
                                // address.
                                if (isHuntLine)
                                {
                                    MPF.CreateCallRecord(channel, CallerIDNumber, "{" + c.CalledId.ToString() + "} - " + CallerID, "Ringing", CalledIDNumber, "Inbound", c.Line.Name.ToString());
                                }
                                else
                                {
                                    MPF.CreateCallRecord(channel, CallerIDNumber, CallerID, "Ringing", CalledIDNumber, "Inbound", c.Line.Name.ToString());
                                }
                            }
                            else
                            {
                                // An existing record is refreshed only for calls that are not on a
                                // hunt line, so a hunt record keeps its braced name.
                                if (!isHuntLine)
                                {
                                    MPF.UpdateCallsRecord(channel, CallerIDNumber, MPF.GetCIDLookup(CallerIDNumber), CalledIDNumber, "Ringing");
                                }
                            }
                            // The resolved caller name is passed to MPF.SetCIDLookup together with
                            // the caller number after the record is written.
                            MPF.SetCIDLookup(CallerIDNumber, CallerID);
                            if (!forwardHandled && !string.IsNullOrEmpty(MPF.ForwardExt(CalledIDNumber)))
                            {
                                MPF.report_info("Forwarding call from " + CalledIDNumber + " to " + MPF.ForwardExt(CalledIDNumber));
                                if (MPF.UseAXLForward)
                                {
                                    if (c.Features.CanBlindTransfer)
                                    {
                                        this.blindtransfer(channel, MPF.ForwardExt(CalledIDNumber), CalledIDNumber);
                                    }
                                }
                                else if (c.Features.CanRedirect)
                                {
                                    this.redirectcall(channel, CalledIDNumber, MPF.ForwardExt(CalledIDNumber));
                                }
                            }
                        }

                        // When the called number is also the redirecting number on a call that is
                        // not on a hunt line, the record's name gets a "Ringback:" prefix. The
                        // not-like clause stops the prefix being added twice on repeated events.
                        if (CalledIDNumber == RedirectingNumber && !isHuntLine)
                        {
                            MPF.RunSQLScript(MPF.PServerIP, MPF.PServerUser, MPF.PServerPassword, "RALTAVIO", "update calls_table set calleridname = 'Ringback:'+calleridname where channel='" + channel + "' and calleridname not like '%Ringback:%'");


                        }
                        try
                        {

                            // This is the same once-per-channel redirect-rule check used for
                            // Offering calls and in the pre-switch block.
                            if (MPF.EnableRedirect && !redirectedChannels.Contains(channel))
                            {
                                string redirecttext = "";
                                redirecttext = this.checkredirect(c);
                                if (!string.IsNullOrEmpty(redirecttext))
                                {
                                    MPF.report_info("Rediction match found, Redirecting call " + CallerIDNumber + " " + CallerID + " to " + redirecttext);
                                    redirectedChannels.Add(channel);
                                    this.redirectcall(channel, CalledIDNumber, redirecttext);
                                }
                            }
                        }
                        catch { }
                        break;
                    case CallState.Ringback:
                        // Ringback only logs the forwarding message; no transfer or redirect is
                        // made in this state.
                        if ((MPF.DeviceExists(CalledIDNumber) & MPF.DeviceExists(CallerIDNumber)))
                        {
                            if (MPF.ForwardInternal && !string.IsNullOrEmpty(MPF.ForwardExt(CalledIDNumber)))
                            {
                                MPF.report_info("Forwarding call from " + CalledIDNumber + " to " + MPF.ForwardExt(CalledIDNumber));
                            }
                        }
                        else if (!string.IsNullOrEmpty(MPF.ForwardExt(CalledIDNumber)))
                        {
                            MPF.report_info("Forwarding call from " + CalledIDNumber + " to " + MPF.ForwardExt(CalledIDNumber));
                        }
                        break;
                    case CallState.Dialtone:
                        break;
                    case CallState.OnHoldPendingConference:
                        break;
                }





            }


            catch (Exception ex)
            {

                // Frame 0 of the exception's trace is where the exception was thrown. Its method
                // name, file line and column (zero when symbol files are absent) are reported
                // together with the message.
                StackTrace t = new StackTrace(ex, true);


                MPF.report_error("Process Channel : An Error was trapped in RALTAVIO Tapi Service." + Environment.NewLine + t.GetFrame(0).GetMethod().Name + Environment.NewLine + ex.Message.ToString() + "Line: " + t.GetFrame(0).GetFileLineNumber() + "Column: " + t.GetFrame(0).GetFileColumnNumber());




            }
        }



        private void setPendingTransferChannel(string chan, string tempchan)
        {
            SqlConnection PDBConnection;
            PDBConnection = new SqlConnection("DATABASE=RALTAVIO;MAX POOL SIZE=100000;SERVER=" + MPF.PServerIP + ";user id=" + MPF.PServerUser + ";password=" + MPF.PServerPassword);
            try
            {
                PDBConnection.Open();
                SqlCommand PDBCommand = new SqlCommand();
                PDBCommand.Connection = PDBConnection;

                // Deleting first means that, when calls run one after another, a channel keeps
                // only its latest pair. For example, calling twice for channel 17 leaves only the
                // second tempchannel.
                PDBCommand.CommandText = "delete from pendingtransfer_table where channel = @channel";
                PDBCommand.Parameters.AddWithValue("@channel", chan ?? "");
                PDBCommand.ExecuteNonQuery();


                PDBCommand.CommandText = "insert into pendingtransfer_table(channel,tempchannel) values (@channel,@tempchannel)";
                PDBCommand.Parameters.AddWithValue("@tempchannel", tempchan ?? "");
                PDBCommand.ExecuteNonQuery();

                PDBConnection.Close();
                PDBConnection.Dispose();

            }
            catch (Exception ex)
            {
                // The connection is closed and disposed on the failure path as well, and the error
                // is reported in the same format as ProcessChannel's.
                PDBConnection.Close();
                PDBConnection.Dispose();
                StackTrace t = new StackTrace(ex, true);
                MPF.report_error("setPendingTransfer: An Error was trapped in RALTAVIO Tapi Service." + Environment.NewLine + t.GetFrame(0).GetMethod().Name + Environment.NewLine + ex.Message.ToString() + "Line: " + t.GetFrame(0).GetFileLineNumber() + "Column: " + t.GetFrame(0).GetFileColumnNumber());
            }
        }

        /// <summary>
        /// Returns the Seconds text of the first chantimes entry for the channel. It returns "0"
        /// when no entry matches or the search throws.
        /// </summary>
        private string getCallTimeSeconds(string channel)
        {
            string ret = "0";
            myCallTime myCall = null;
            try
            { 
            myCall = chantimes.FirstOrDefault(r => r.Channel == channel);
                if(myCall != null)
                {
                    ret = myCall.Seconds;
                }
            }
            catch { ret = "0"; }

            return ret;
        }

        /// <summary>
        /// Gives the same result as getCallTimeSeconds for the same channel, by the same search of
        /// chantimes.
        /// </summary>
        private string getchansecs(string channel)
        {
            string ret = "0";


            myCallTime myCall = null;
            try
            {
                myCall = chantimes.FirstOrDefault(r => r.Channel == channel);
                if (myCall != null)
                {
                    ret = myCall.Seconds;
                }
            }
            catch { ret = "0"; }
            return ret;
        }

        /// <summary>
        /// Doubles each single quote so the value can sit inside a '...' SQL literal, e.g. it's
        /// becomes it''s. A null value becomes an empty string.
        /// </summary>
        private static string SqlText(string value)
        {
            if (value == null)
            {
                return "";
            }
            return value.Replace("'", "''");
        }
    }
}
