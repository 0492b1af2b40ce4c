/*
 * Builds snapshots of the active TAPI calls in tapiManager in three forms. The first is a
 * '^'-separated list of '||'-delimited records for lines whose name contains a given separator.
 * The second is the same selection as a JSON array of Jcalls objects. The third is a supervisor
 * list in the record format that covers every line. Each method works in two passes: it walks
 * tapiManager.Lines to gather calls in a reportable state, then turns each gathered call into
 * fields, using getTAPICIDNumber and getTAPICIDName for party details and MPF to detect hunt and
 * shared lines. Almost every TAPI read sits in a catch-all block, so a failing line, call or
 * property leaves defaults such as "Unknown" rather than aborting the snapshot.
 */
using System;
using System.Linq;
using System.ServiceProcess;
using System.Timers;
using System.DirectoryServices;
using System.Collections.Generic;
using JulMar.Atapi;
using agsXMPP;
using agsXMPP.Xml.Dom;
using System.Management;
namespace DorlaLio
{
    public partial class RALTAVIOTapiService : ServiceBase
    {
        #region TAPI Single Keyset
        /// <summary>
        /// Returns one record per reported call on lines whose Name contains sep, in the order
        /// id||number||name||calltype||talking||context||extension||priority||seconds||line2, with
        /// records joined by '^'. ext goes to getTAPICIDNumber and replaces the address of shared
        /// lines in the extension field. seconds is always "0" here and priority is never assigned,
        /// so both keep their defaults. When nothing matches, the result is an empty string.
        /// </summary>
        private string getmycallstapi(string ext, string sep)
        {
            // Each record is appended with a trailing '^', which is trimmed once after the loop.
            string msgreturn = "";
            // Hunt and shared flags are reset for every call in the second pass; these initial
            // values only matter if the list is empty.
            bool ishuntline = false;
            bool issharedline = false;
            // Calls are gathered into this list first and formatted afterwards, so the formatting
            // pass never runs while line.GetCalls() is being enumerated.
            List<TapiCall> calls = new List<TapiCall>();
            // This outer catch ends the scan on a failure in tapiManager.Lines itself, while
            // keeping every call already added to the list.
            try
            {
                foreach (TapiLine line in tapiManager.Lines)
                {
                    // A failure on one line is swallowed here, so the loop moves on to the next
                    // line instead of ending the scan.
                    try
                    {
                        // TotalCallCount lets lines with no calls skip GetCalls entirely. sep is
                        // matched as an ordinal, case-sensitive substring, so sep "12" also
                        // selects a line named "A123".
                        if ((line.TotalCallCount > 0) && (line.Name.Contains(sep)))
                        {
                            foreach (TapiCall call in line.GetCalls())
                            {
                                // Idle calls are skipped before any feature or state checks are
                                // made on them.
                                if (call.CallState != CallState.Idle)
                                {
                                    try
                                    {
                                        // A Connected call is kept only if it can be redirected.
                                        // The else branch keeps six other states. Any other state,
                                        // such as Dialtone, is never reported by this method.
                                        if (call.CallState == CallState.Connected)
                                        {
                                            if (call.Features.CanRedirect == true)
                                            {
                                                calls.Add(call);
                                            }
                                        }
                                        else if (call.CallState == CallState.Accepted || call.CallState == CallState.Conferenced || call.CallState == CallState.OnHold || call.CallState == CallState.OnHoldPendingConference || call.CallState == CallState.OnHoldPendingTransfer || call.CallState == CallState.Ringback)
                                        {
                                            calls.Add(call);
                                        }

                                    }
                                    catch { }
                                }
                            }
                        }
                    }
                    catch { }
                }
            }
            catch { }
            // These locals are declared once and reset at the top of every iteration, so no value
            // leaks from one call's record into the next.
            string id = "";
            string number = "";
            string name = "";
            string calltype = "";
            string talking = "";
            string context = "";
            string extension = "";
            string priority = "";
            string seconds = "0";
            string line2 = "";

            foreach (TapiCall call in calls)
            {
                // The MPF checks below may throw, so the flags must be cleared first; otherwise a
                // previous call's hunt or shared status would carry over.
                ishuntline = false;
                issharedline = false;

                id = "";
                // "Unknown" stays whenever a lookup below throws or finds nothing. context starts
                // as "Outbound" and only the Accepted branch changes it to "Inbound".
                number = "Unknown";
                name = "Unknown";
                calltype = "";
                talking = "";
                context = "Outbound";
                extension = "";
                priority = "";
                seconds = "0";
                line2 = "";
                // This is filled only by the Connected branch; the other branches read
                // call.RedirectingName directly.
                string redirectingName = "";
                // If call.Id, Line.Name or Address throws, the fields after it keep their
                // defaults, but the call still goes through the switch and can still produce a
                // record.
                try
                {
                    id = call.Id.ToString();
                    line2 = call.Line.Name.ToString();
                    extension = call.Address.Address.ToString();

                    try
                    {
                        // The MPF checks have their own catch, so a failure there leaves both
                        // flags false while id, line2 and extension keep the values already read.
                        ishuntline = MPF.IsHuntLine(call.CalledId);
                        issharedline = MPF.IsSharedLine(extension);
                    }
                    catch
                    {
                    }

                    // For a shared line, the extension field reports the caller's ext instead of
                    // the line's own address. The real address is read again from call.Address for
                    // the name prefix below.
                    if (issharedline == true)
                    {
                        extension = ext;
                    }
                }
                catch
                {
                }

                seconds = "0";
                // Each case fills number, name, talking, context and calltype for one call state.
                // A state not listed here keeps the defaults.
                switch (call.CallState)
                {
                    case CallState.Connected:
                        try
                        {
                            talking = "Talking";

                            context = "Outbound";
                            // RedirectingName is copied into a local with a "" fallback. A failed
                            // or null read therefore just means "not parked" instead of forcing
                            // number and name to "Unknown".
                            try
                            {
                                redirectingName = call.RedirectingName.ToString();
                            }
                            catch
                            {
                                redirectingName = "";
                            }
                            try
                            {
                                // A redirecting name containing "Park" (case-sensitive) switches
                                // the other party from CalledId to RedirectionId. For example,
                                // "Park 3" uses RedirectionId, while "" uses CalledId.
                                if (redirectingName.Contains("Park"))
                                {
                                    // getTAPICIDNumber receives the caller id, the other party's
                                    // id and ext, in that order. Any null among them throws on
                                    // ToString and the catch sets "Unknown".
                                    number = getTAPICIDNumber(call.CallerId.ToString(), call.RedirectionId.ToString(), ext);
                                }
                                else
                                {
                                    number = getTAPICIDNumber(call.CallerId.ToString(), call.CalledId.ToString(), ext);
                                }
                            }
                            catch
                            {
                                number = "Unknown";
                            }
                            try
                            {
                                if (redirectingName.Contains("Park"))
                                {
                                    // getTAPICIDName receives caller name, other party name, other
                                    // party id and caller id, in that order. The parked case takes
                                    // name and id from the Redirection fields.
                                    name = getTAPICIDName(call.CallerName.ToString(), call.RedirectionName.ToString(), call.RedirectionId.ToString(), call.CallerId.ToString());
                                }
                                else
                                {
                                    name = getTAPICIDName(call.CallerName.ToString(), call.CalledName.ToString(), call.CalledId.ToString(), call.CallerId.ToString());
                                }
                            }
                            catch
                            {
                                name = "Unknown";
                            }
                        }
                        catch
                        {
                        }

                        break;
                    // A held call is labelled calltype "Hold" but its state stays "Talking". Its
                    // parties are resolved the same way as a connected call.
                    case CallState.OnHold:
                        try
                        {
                            calltype = "Hold";
                            talking = "Talking";

                            try
                            {
                                // Unlike the Connected branch, RedirectingName is used directly
                                // here. A null value throws in Contains and the catch leaves
                                // number as "Unknown".
                                if (call.RedirectingName.Contains("Park"))
                                {
                                    number = getTAPICIDNumber(call.CallerId.ToString(), call.RedirectionId.ToString(), ext);
                                }
                                else
                                {
                                    number = getTAPICIDNumber(call.CallerId.ToString(), call.CalledId.ToString(), ext);
                                }
                            }
                            catch
                            {
                                number = "Unknown";
                            }
                            try
                            {
                                // A null RedirectingName throws here too, so name becomes
                                // "Unknown" independently of whether the number lookup above
                                // succeeded.
                                if (call.RedirectingName.Contains("Park"))
                                {
                                    name = getTAPICIDName(call.CallerName.ToString(), call.RedirectionName.ToString(), call.RedirectionId.ToString(), call.CallerId.ToString());
                                }
                                else
                                {
                                    name = getTAPICIDName(call.CallerName.ToString(), call.CalledName.ToString(), call.CalledId.ToString(), call.CallerId.ToString());
                                }
                            }
                            catch
                            {
                                name = "Unknown";
                            }
                        }
                        catch
                        {
                        }
                        break;
                    // Holds pending a transfer or a conference ignore parking and always resolve
                    // the other party from CalledId and CalledName.
                    case CallState.OnHoldPendingTransfer:
                        try
                        {
                            calltype = "Hold";
                            talking = "Talking";

                            try
                            {
                                number = getTAPICIDNumber(call.CallerId.ToString(), call.CalledId.ToString(), ext);
                            }
                            catch
                            {
                                number = "Unknown";
                            }
                            try
                            {
                                name = getTAPICIDName(call.CallerName.ToString(), call.CalledName.ToString(), call.CalledId.ToString(), call.CallerId.ToString());
                            }
                            catch
                            {
                                name = "Unknown";
                            }
                        }
                        catch
                        {

                        }
                        break;

                    case CallState.OnHoldPendingConference:
                        try
                        {
                            calltype = "Hold";
                            talking = "Talking";

                            try
                            {
                                number = getTAPICIDNumber(call.CallerId.ToString(), call.CalledId.ToString(), ext);
                            }
                            catch
                            {
                                number = "Unknown";
                            }
                            try
                            {
                                name = getTAPICIDName(call.CallerName.ToString(), call.CalledName.ToString(), call.CalledId.ToString(), call.CallerId.ToString());
                            }
                            catch
                            {
                                name = "Unknown";
                            }
                        }
                        catch
                        {

                        }
                        break;


                    // Accepted is reported as an inbound call still ringing. number and name come
                    // straight from CallerId and CallerName, without the getTAPICIDNumber and
                    // getTAPICIDName helpers and without ext.
                    case CallState.Accepted:
                        try
                        {
                            context = "Inbound";
                            talking = "Ringing";
                            try
                            {
                                // When CalledId equals RedirectingId the number gets a "Ringback:"
                                // prefix. With CalledId "2001", RedirectingId "2001" and CallerId
                                // "1001" the result is "Ringback:1001". An empty CallerId gives
                                // "Ringback:Unknown".
                                if (call.CalledId == call.RedirectingId)
                                {
                                    if (!string.IsNullOrEmpty(call.CallerId))
                                    {
                                        number = call.CallerId.ToString();
                                    }
                                    number = "Ringback:" + number;
                                }
                                else
                                {
                                    if (!string.IsNullOrEmpty(call.CallerId))
                                    {
                                        number = call.CallerId.ToString();
                                    }
                                }
                            }
                            catch
                            {
                                number = "Unknown";
                            }
                            try
                            {
                                // IsNullOrEmpty keeps the "Unknown" default when no caller name is
                                // present, instead of reporting an empty field.
                                if (!string.IsNullOrEmpty(call.CallerName))
                                {
                                    name = call.CallerName.ToString();
                                }
                            }
                            catch
                            {
                                name = "Unknown";
                            }
                        }
                        catch
                        {

                        }
                        break;
                    // Ringback is an outbound call ringing at the far end, so the reported party
                    // is the called one rather than the caller.
                    case CallState.Ringback:
                        try
                        {
                            context = "Outbound";
                            talking = "Ringing";
                            try
                            {
                                if (!string.IsNullOrEmpty(call.CalledId))
                                {
                                    number = call.CalledId.ToString();
                                }
                            }
                            catch
                            {
                                number = "Unknown";
                            }
                            try
                            {
                                if (!string.IsNullOrEmpty(call.CalledName))
                                {
                                    name = call.CalledName.ToString();
                                }
                            }
                            catch
                            {
                                name = "Unknown";
                            }
                        }
                        catch
                        {

                        }
                        break;
                    // Conferenced calls clear calltype and prefix the name with "{Conf} - ". If
                    // either read fails, the name becomes "{Conf} - Unknown", so the marker
                    // survives a failed lookup.
                    case CallState.Conferenced:
                        try
                        {
                            calltype = "";
                            talking = "Talking";
                            try
                            {
                                number = getTAPICIDNumber(call.CallerId.ToString(), call.CalledId.ToString(), ext);
                            }
                            catch
                            {
                                number = "Unknown";
                            }
                            try
                            {
                                name = getTAPICIDName(call.CallerName.ToString(), call.CalledName.ToString(), call.CalledId.ToString(), call.CallerId.ToString());
                                name = "{Conf} - " + name;
                            }
                            catch
                            {
                                name = "{Conf} - Unknown";
                            }
                        }
                        catch
                        {
                        }
                        break;
                }
                // The shared prefix is added first and the hunt prefix second, so a call that is
                // both reads "{CalledId} - {Address} - name". If the first step throws, the hunt
                // prefix is skipped.
                try
                {
                    if (issharedline == true)
                    {
                        name = "{" + call.Address.Address.ToString() + "} - " + name;
                    }
                    if (ishuntline == true)
                    {
                        name = "{" + call.CalledId.ToString() + "} - " + name;
                    }
                }
                catch
                {
                }

                // The state is read again here, so a call whose CallState no longer matches one of
                // these values at this point produces no record.
                if ((call.CallState == CallState.Accepted) || (call.CallState == CallState.Connected) || (call.CallState == CallState.Ringback) || (call.CallState == CallState.OnHold) || (call.CallState == CallState.Conferenced) || (call.CallState == CallState.OnHoldPendingConference) || (call.CallState == CallState.OnHoldPendingTransfer))
                {
                    // Example record: "7||1001||Bob||Hold||Talking||Outbound||2001||||0||LineA^",
                    // where the empty run after 2001 is the unset priority.
                    msgreturn = msgreturn + id + "||" + number + "||" + name + "||" + calltype + "||" + talking + "||" + context + "||" + extension + "||" + priority + "||" + seconds + "||" + line2 + "^";
                }
            }
            // TrimEnd removes every trailing '^', so the last record ends without a separator and
            // an empty list stays "".
            msgreturn = msgreturn.TrimEnd(new char[] { '^' });
            // Replace puts a space inside an empty field that sits between two separators. For
            // example, "Bob||||Talking" becomes "Bob|| ||Talking".
            msgreturn = msgreturn.Replace("||||", "|| ||");
            return msgreturn;
        }
        #endregion

        #region TAPI Multi-Keyset JSON
        /// <summary>
        /// Uses the same call selection and per-state texts as getmycallstapi, but returns a JSON
        /// array of Jcalls objects. seconds comes from getchansecs, and hunt or shared origin goes
        /// into a separate source field instead of a name prefix. When nothing matches, Newtonsoft
        /// serializes the empty list as "[]".
        /// </summary>
        private string getmycallstapijson(string ext, string sep)
        {
            // Holds one Jcalls object per reported call, in the order the calls were gathered.
            List<Jcalls> jsoncalls = new List<Jcalls>();
            bool ishuntline = false;
            bool issharedline = false;
            List<TapiCall> calls = new List<TapiCall>();
            try
            {
                foreach (TapiLine line in tapiManager.Lines)
                {
                    try
                    {
                        // Same substring match on sep as the single-keyset method; only lines with
                        // at least one call are enumerated.
                        if ((line.TotalCallCount > 0) && (line.Name.Contains(sep)))
                        {
                            foreach (TapiCall call in line.GetCalls())
                            {
                                if (call.CallState != CallState.Idle)
                                {
                                    try
                                    {
                                        // Connected calls need only CanRedirect here; Dialtone and
                                        // other unlisted states are left out, as in
                                        // getmycallstapi.
                                        if (call.CallState == CallState.Connected)
                                        {
                                            if (call.Features.CanRedirect == true)
                                            {
                                                calls.Add(call);
                                            }
                                        }
                                        else if (call.CallState == CallState.Accepted || call.CallState == CallState.Conferenced || call.CallState == CallState.OnHold || call.CallState == CallState.OnHoldPendingConference || call.CallState == CallState.OnHoldPendingTransfer || call.CallState == CallState.Ringback)
                                        {
                                            calls.Add(call);
                                        }

                                    }
                                    catch { }
                                }
                            }
                        }
                    }
                    catch { }
                }
            }
            catch { }
            string id = "";
            string number = "";
            string name = "";
            string calltype = "";
            string talking = "";
            string context = "";
            string extension = "";
            string priority = "";
            string seconds = "0";
            string line2 = "";
            // from fills the source property; it stays "Direct" unless the call is on a shared or
            // hunt line.
            string from = "Direct";

            foreach (TapiCall call in calls)
            {
                ishuntline = false;
                issharedline = false;

                id = "";
                number = "Unknown";
                name = "Unknown";
                calltype = "";
                talking = "";
                context = "Outbound";
                extension = "";
                priority = "";
                seconds = "0";
                line2 = "";
                // from is reset with the other fields so one call's shared or hunt origin is never
                // carried into the next object.
                from = "Direct";
                string redirectingName = "";
                try
                {
                    // id is the call's integer Id as text. If reading it throws, id stays "" and
                    // that empty id is what getchansecs receives below.
                    int intid = call.Id;
                    id = intid.ToString();
                    line2 = call.Line.Name.ToString();
                    extension = call.Address.Address.ToString();

                    try
                    {
                        ishuntline = MPF.IsHuntLine(call.CalledId);
                        issharedline = MPF.IsSharedLine(extension);
                    }
                    catch
                    {
                    }

                    // As in getmycallstapi, shared lines report ext in the extension property,
                    // while the line's own address goes into source below.
                    if (issharedline == true)
                    {
                        extension = ext;
                    }
                }
                catch
                {
                }

                seconds = "0";
                // This call sits outside every try block in the loop, so an exception from
                // getchansecs is not caught in this method and propagates to the caller.
                seconds = getchansecs(id);

                switch (call.CallState)
                {
                    case CallState.Connected:
                        try
                        {
                            talking = "Talking";

                            context = "Outbound";
                            try
                            {
                                // Same "" fallback for RedirectingName as the single-keyset
                                // method, so a missing value only disables the park lookup.
                                redirectingName = call.RedirectingName.ToString();
                            }
                            catch
                            {
                                redirectingName = "";
                            }
                            try
                            {
                                // "Park" in the redirecting name selects RedirectionId and
                                // RedirectionName as the other party; otherwise CalledId and
                                // CalledName are used.
                                if (redirectingName.Contains("Park"))
                                {
                                    number = getTAPICIDNumber(call.CallerId.ToString(), call.RedirectionId.ToString(), ext);
                                }
                                else
                                {
                                    number = getTAPICIDNumber(call.CallerId.ToString(), call.CalledId.ToString(), ext);
                                }
                            }
                            catch
                            {
                                number = "Unknown";
                            }
                            try
                            {
                                if (redirectingName.Contains("Park"))
                                {
                                    name = getTAPICIDName(call.CallerName.ToString(), call.RedirectionName.ToString(), call.RedirectionId.ToString(), call.CallerId.ToString());
                                }
                                else
                                {
                                    name = getTAPICIDName(call.CallerName.ToString(), call.CalledName.ToString(), call.CalledId.ToString(), call.CallerId.ToString());
                                }
                            }
                            catch
                            {
                                name = "Unknown";
                            }
                        }
                        catch
                        {
                        }

                        break;
                    case CallState.OnHold:
                        try
                        {
                            calltype = "Hold";
                            talking = "Talking";

                            try
                            {
                                // Reads RedirectingName directly, so a null value throws and
                                // leaves "Unknown" for this number.
                                if (call.RedirectingName.Contains("Park"))
                                {
                                    number = getTAPICIDNumber(call.CallerId.ToString(), call.RedirectionId.ToString(), ext);
                                }
                                else
                                {
                                    number = getTAPICIDNumber(call.CallerId.ToString(), call.CalledId.ToString(), ext);
                                }
                            }
                            catch
                            {
                                number = "Unknown";
                            }
                            try
                            {
                                if (call.RedirectingName.Contains("Park"))
                                {
                                    name = getTAPICIDName(call.CallerName.ToString(), call.RedirectionName.ToString(), call.RedirectionId.ToString(), call.CallerId.ToString());
                                }
                                else
                                {
                                    name = getTAPICIDName(call.CallerName.ToString(), call.CalledName.ToString(), call.CalledId.ToString(), call.CallerId.ToString());
                                }
                            }
                            catch
                            {
                                name = "Unknown";
                            }
                        }
                        catch
                        {
                        }
                        break;
                    // Pending transfer and pending conference holds use CalledId and CalledName
                    // without the park check.
                    case CallState.OnHoldPendingTransfer:
                        try
                        {
                            calltype = "Hold";
                            talking = "Talking";

                            try
                            {
                                number = getTAPICIDNumber(call.CallerId.ToString(), call.CalledId.ToString(), ext);
                            }
                            catch
                            {
                                number = "Unknown";
                            }
                            try
                            {
                                name = getTAPICIDName(call.CallerName.ToString(), call.CalledName.ToString(), call.CalledId.ToString(), call.CallerId.ToString());
                            }
                            catch
                            {
                                name = "Unknown";
                            }
                        }
                        catch
                        {

                        }
                        break;

                    case CallState.OnHoldPendingConference:
                        try
                        {
                            calltype = "Hold";
                            talking = "Talking";

                            try
                            {
                                number = getTAPICIDNumber(call.CallerId.ToString(), call.CalledId.ToString(), ext);
                            }
                            catch
                            {
                                number = "Unknown";
                            }
                            try
                            {
                                name = getTAPICIDName(call.CallerName.ToString(), call.CalledName.ToString(), call.CalledId.ToString(), call.CallerId.ToString());
                            }
                            catch
                            {
                                name = "Unknown";
                            }
                        }
                        catch
                        {

                        }
                        break;


                    // Inbound ringing calls report the raw caller id and name, with "Ringback:"
                    // added when CalledId equals RedirectingId.
                    case CallState.Accepted:
                        try
                        {
                            context = "Inbound";
                            talking = "Ringing";
                            try
                            {
                                if (call.CalledId == call.RedirectingId)
                                {
                                    if (!string.IsNullOrEmpty(call.CallerId))
                                    {
                                        number = call.CallerId.ToString();
                                    }
                                    number = "Ringback:" + number;
                                }
                                else
                                {
                                    if (!string.IsNullOrEmpty(call.CallerId))
                                    {
                                        number = call.CallerId.ToString();
                                    }
                                }
                            }
                            catch
                            {
                                number = "Unknown";
                            }
                            try
                            {
                                if (!string.IsNullOrEmpty(call.CallerName))
                                {
                                    name = call.CallerName.ToString();
                                }
                            }
                            catch
                            {
                                name = "Unknown";
                            }
                        }
                        catch
                        {

                        }
                        break;
                    // Outbound ringing calls report the called party's id and name, keeping
                    // "Unknown" when either is empty.
                    case CallState.Ringback:
                        try
                        {
                            context = "Outbound";
                            talking = "Ringing";
                            try
                            {
                                if (!string.IsNullOrEmpty(call.CalledId))
                                {
                                    number = call.CalledId.ToString();
                                }
                            }
                            catch
                            {
                                number = "Unknown";
                            }
                            try
                            {
                                if (!string.IsNullOrEmpty(call.CalledName))
                                {
                                    name = call.CalledName.ToString();
                                }
                            }
                            catch
                            {
                                name = "Unknown";
                            }
                        }
                        catch
                        {

                        }
                        break;
                    // Conferenced calls keep the "{Conf} - " name prefix in the JSON too; only the
                    // hunt and shared prefixes move into source.
                    case CallState.Conferenced:
                        try
                        {
                            calltype = "";
                            talking = "Talking";
                            try
                            {
                                number = getTAPICIDNumber(call.CallerId.ToString(), call.CalledId.ToString(), ext);
                            }
                            catch
                            {
                                number = "Unknown";
                            }
                            try
                            {
                                name = getTAPICIDName(call.CallerName.ToString(), call.CalledName.ToString(), call.CalledId.ToString(), call.CallerId.ToString());
                                name = "{Conf} - " + name;
                            }
                            catch
                            {
                                name = "{Conf} - Unknown";
                            }
                        }
                        catch
                        {
                        }
                        break;
                }
                // source gets the shared line's address first, then is overwritten with
                // MPF.GetName of CalledId for a hunt line. A call that is both therefore reports
                // the hunt value.
                try
                {
                    if (issharedline == true)
                    {
                        from = call.Address.Address.ToString();
                    }
                    if (ishuntline == true)
                    {
                        from = MPF.GetName(call.CalledId.ToString());
                    }
                }
                catch
                {
                }

                // Re-checks the state so a call that has moved to an unlisted state since
                // gathering is left out of the array.
                if ((call.CallState == CallState.Accepted) || (call.CallState == CallState.Connected) || (call.CallState == CallState.Ringback) || (call.CallState == CallState.OnHold) || (call.CallState == CallState.Conferenced) || (call.CallState == CallState.OnHoldPendingConference) || (call.CallState == CallState.OnHoldPendingTransfer))
                {
                    // Property names do not match their contents. account holds calltype, callerid
                    // the number, calleridname the name, channel the call id, state the Talking or
                    // Ringing text, uniqueid the line name, and source the origin.
                    Jcalls jobj = new Jcalls();
                    jobj.account = calltype;
                    jobj.callerid = number;
                    jobj.calleridname = name;
                    jobj.channel = id;
                    jobj.context = context;
                    jobj.extension = extension;
                    jobj.priority = priority;
                    jobj.seconds = seconds;
                    jobj.state = talking;
                    jobj.uniqueid = line2;
                    jobj.source = from;
                    jsoncalls.Add(jobj);
                }
            }
            // Serialized with default Newtonsoft settings. If the gathering pass found no calls,
            // the result is "[]".
            return Newtonsoft.Json.JsonConvert.SerializeObject(jsoncalls);
        }
        #endregion

        #region TAPI Single Keyset Supervisor
        /// <summary>
        /// Supervisor variant that reports calls on every line, ignoring sep. It also reports
        /// Dialtone calls as off-hook phones and takes seconds from getchansecs. For shared and
        /// hunt lines, the extension field is rebuilt from the bracketed part of the line name.
        /// Output uses the same record format as getmycallstapi.
        /// </summary>
        private string getallcallstapi(string ext, string sep)
        {
            string msgreturn = "";
            bool ishuntline = false;
            bool issharedline = false;
            List<TapiCall> calls = new List<TapiCall>();
            try
            {
                foreach (TapiLine line in tapiManager.Lines)
                {
                    try
                    {
                        // No sep filter here, so every line with at least one call is scanned.
                        if (line.TotalCallCount > 0)
                        {
                            foreach (TapiCall call in line.GetCalls())
                            {
                                if (call.CallState != CallState.Idle)
                                {
                                    try
                                    {
                                        // A Connected call must be able to both redirect and drop.
                                        // A connected call that lacks either feature is left out
                                        // of the supervisor list.
                                        if (call.CallState == CallState.Connected)
                                        {
                                            if (call.Features.CanRedirect == true && call.Features.CanDrop == true)
                                            {
                                                calls.Add(call);
                                            }
                                        }
                                        else if (call.CallState == CallState.Dialtone || call.CallState == CallState.Accepted || call.CallState == CallState.Conferenced || call.CallState == CallState.OnHold || call.CallState == CallState.OnHoldPendingConference || call.CallState == CallState.OnHoldPendingTransfer || call.CallState == CallState.Ringback)
                                        {
                                            // The accepted states include Dialtone, which only
                                            // this method reports.
                                            calls.Add(call);
                                        }

                                    }
                                    catch { }
                                }
                            }
                        }
                    }
                    catch { }
                }
            }
            catch { }
            string id = "";
            string number = "";
            string name = "";
            string calltype = "";
            string talking = "";
            string context = "";
            string extension = "";
            string priority = "";
            string seconds = "0";
            string line2 = "";

            foreach (TapiCall call in calls)
            {
                ishuntline = false;
                issharedline = false;

                id = "";
                number = "Unknown";
                name = "Unknown";
                calltype = "";
                talking = "";
                context = "Outbound";
                extension = "";
                priority = "";
                seconds = "0";
                line2 = "";
                try
                {
                    // Here getchansecs runs inside the try, so a failure there leaves seconds as
                    // "0" and skips line2, extension and the hunt and shared checks for this call.
                    int intid = call.Id;
                    id = intid.ToString();
                    seconds = getchansecs(id);
                    line2 = call.Line.Name.ToString();
                    extension = call.Address.Address.ToString();

                    try
                    {
                        ishuntline = MPF.IsHuntLine(call.CalledId);
                        issharedline = MPF.IsSharedLine(extension);
                    }
                    catch
                    {
                    }

                    // ext replaces a shared line's address at this point, but the block after the
                    // switch overwrites extension again for shared and hunt lines.
                    if (issharedline == true)
                    {
                        extension = ext;
                    }
                }
                catch
                {
                }


                switch (call.CallState)
                {
                    case CallState.Connected:
                        try
                        {
                            talking = "Talking";

                            context = "Outbound";
                            try
                            {
                                // RedirectingName is read directly in this Connected branch as
                                // well, so a null value sends number to "Unknown" instead of just
                                // disabling the park lookup.
                                if (call.RedirectingName.Contains("Park"))
                                {
                                    number = getTAPICIDNumber(call.CallerId.ToString(), call.RedirectionId.ToString(), ext);
                                }
                                else
                                {
                                    number = getTAPICIDNumber(call.CallerId.ToString(), call.CalledId.ToString(), ext);
                                }
                            }
                            catch
                            {
                                number = "Unknown";
                            }
                            try
                            {
                                if (call.RedirectingName.Contains("Park"))
                                {
                                    name = getTAPICIDName(call.CallerName.ToString(), call.RedirectionName.ToString(), call.RedirectionId.ToString(), call.CallerId.ToString());
                                }
                                else
                                {
                                    name = getTAPICIDName(call.CallerName.ToString(), call.CalledName.ToString(), call.CalledId.ToString(), call.CallerId.ToString());
                                }
                            }
                            catch
                            {
                                name = "Unknown";
                            }
                        }
                        catch
                        {
                        }

                        break;
                    case CallState.OnHold:
                        try
                        {
                            // Held calls are marked calltype "Hold" with state "Talking", and
                            // their parties are resolved with the park check.
                            calltype = "Hold";
                            talking = "Talking";

                            try
                            {
                                if (call.RedirectingName.Contains("Park"))
                                {
                                    number = getTAPICIDNumber(call.CallerId.ToString(), call.RedirectionId.ToString(), ext);
                                }
                                else
                                {
                                    number = getTAPICIDNumber(call.CallerId.ToString(), call.CalledId.ToString(), ext);
                                }
                            }
                            catch
                            {
                                number = "Unknown";
                            }
                            try
                            {
                                if (call.RedirectingName.Contains("Park"))
                                {
                                    name = getTAPICIDName(call.CallerName.ToString(), call.RedirectionName.ToString(), call.RedirectionId.ToString(), call.CallerId.ToString());
                                }
                                else
                                {
                                    name = getTAPICIDName(call.CallerName.ToString(), call.CalledName.ToString(), call.CalledId.ToString(), call.CallerId.ToString());
                                }
                            }
                            catch
                            {
                                name = "Unknown";
                            }
                        }
                        catch
                        {
                        }
                        break;
                    // Holds pending transfer resolve the other party from CalledId and CalledName
                    // only.
                    case CallState.OnHoldPendingTransfer:
                        try
                        {
                            calltype = "Hold";
                            talking = "Talking";

                            try
                            {
                                number = getTAPICIDNumber(call.CallerId.ToString(), call.CalledId.ToString(), ext);
                            }
                            catch
                            {
                                number = "Unknown";
                            }
                            try
                            {
                                name = getTAPICIDName(call.CallerName.ToString(), call.CalledName.ToString(), call.CalledId.ToString(), call.CallerId.ToString());
                            }
                            catch
                            {
                                name = "Unknown";
                            }
                        }
                        catch
                        {

                        }
                        break;

                    // Holds pending conference resolve the other party the same way, from CalledId
                    // and CalledName only.
                    case CallState.OnHoldPendingConference:
                        try
                        {
                            calltype = "Hold";
                            talking = "Talking";

                            try
                            {
                                number = getTAPICIDNumber(call.CallerId.ToString(), call.CalledId.ToString(), ext);
                            }
                            catch
                            {
                                number = "Unknown";
                            }
                            try
                            {
                                name = getTAPICIDName(call.CallerName.ToString(), call.CalledName.ToString(), call.CalledId.ToString(), call.CallerId.ToString());
                            }
                            catch
                            {
                                name = "Unknown";
                            }
                        }
                        catch
                        {

                        }
                        break;


                    // Inbound ringing: caller id and name come straight from the call, and
                    // "Ringback:" is added when CalledId equals RedirectingId.
                    case CallState.Accepted:
                        try
                        {
                            context = "Inbound";
                            talking = "Ringing";
                            try
                            {
                                if (call.CalledId == call.RedirectingId)
                                {
                                    if (!string.IsNullOrEmpty(call.CallerId))
                                    {
                                        number = call.CallerId.ToString();
                                    }
                                    number = "Ringback:" + number;
                                }
                                else
                                {
                                    if (!string.IsNullOrEmpty(call.CallerId))
                                    {
                                        number = call.CallerId.ToString();
                                    }
                                }
                            }
                            catch
                            {
                                number = "Unknown";
                            }
                            try
                            {
                                if (!string.IsNullOrEmpty(call.CallerName))
                                {
                                    name = call.CallerName.ToString();
                                }
                            }
                            catch
                            {
                                name = "Unknown";
                            }
                        }
                        catch
                        {

                        }
                        break;
                    // Outbound ringing reports the called party, keeping "Unknown" for an empty id
                    // or name.
                    case CallState.Ringback:
                        try
                        {
                            context = "Outbound";
                            talking = "Ringing";
                            try
                            {
                                if (!string.IsNullOrEmpty(call.CalledId))
                                {
                                    number = call.CalledId.ToString();
                                }
                            }
                            catch
                            {
                                number = "Unknown";
                            }
                            try
                            {
                                if (!string.IsNullOrEmpty(call.CalledName))
                                {
                                    name = call.CalledName.ToString();
                                }
                            }
                            catch
                            {
                                name = "Unknown";
                            }
                        }
                        catch
                        {

                        }
                        break;
                    // Dialtone is labelled as outbound ringing, and its called fields are read
                    // here. Both name and number are replaced by the Dialtone override after the
                    // switch, unless an earlier step in that block throws.
                    case CallState.Dialtone:
                        try
                        {
                            context = "Outbound";
                            talking = "Ringing";
                            try
                            {
                                if (!string.IsNullOrEmpty(call.CalledId))
                                {
                                    number = call.CalledId.ToString();
                                }
                            }
                            catch
                            {
                                number = "Unknown";
                            }
                            try
                            {
                                if (!string.IsNullOrEmpty(call.CalledName))
                                {
                                    name = call.CalledName.ToString();
                                }
                            }
                            catch
                            {
                                name = "Dialtone - Unknown";
                            }
                        }
                        catch
                        {

                        }
                        break;
                    // Conferenced calls get the "{Conf} - " prefix before any shared or hunt
                    // prefix is added around it.
                    case CallState.Conferenced:
                        try
                        {
                            calltype = "";
                            talking = "Talking";
                            try
                            {
                                number = getTAPICIDNumber(call.CallerId.ToString(), call.CalledId.ToString(), ext);
                            }
                            catch
                            {
                                number = "Unknown";
                            }
                            try
                            {
                                name = getTAPICIDName(call.CallerName.ToString(), call.CalledName.ToString(), call.CalledId.ToString(), call.CallerId.ToString());
                                name = "{Conf} - " + name;
                            }
                            catch
                            {
                                name = "{Conf} - Unknown";
                            }
                        }
                        catch
                        {
                        }
                        break;
                }
                // One try covers the shared, hunt and Dialtone steps. An exception in an earlier
                // step skips every later one, including the Dialtone override.
                try
                {
                    if (issharedline == true)
                    {
                        name = "{" + call.Address.Address.ToString() + "} - " + name;
                        // The extension becomes the value getPrimaryLineForSep returns for the
                        // first element that GetStringInBetween yields for "[" and "]" over the
                        // line name. This replaces the ext substitution made before the switch.
                        extension = MPF.getPrimaryLineForSep(((MPF.GetStringInBetween("[", "]", call.Line.Name.ToString(), false, false))[0]));
                    }
                    if (ishuntline == true)
                    {
                        // The hunt prefix wraps any shared prefix, and its extension lookup, made
                        // from the same line name, overwrites the shared one.
                        name = "{" + call.CalledId.ToString() + "} - " + name;
                        extension = MPF.getPrimaryLineForSep(((MPF.GetStringInBetween("[", "]", call.Line.Name.ToString(), false, false))[0]));
                    }
                    try
                    {
                        // Runs after the prefixes, so for a Dialtone call it discards them. name
                        // is assigned before number, so a null CallerId leaves the new name with
                        // the number from the switch.
                        if (call.CallState == CallState.Dialtone)
                        {
                            name = "Phone Off Hook - Dialtone";
                            number = call.CallerId.ToString();
                        }
                    }
                    catch { }
                }
                catch
                {
                }

                // Dialtone is part of the final state check here, unlike in the other two methods.
                if ((call.CallState == CallState.Dialtone) || (call.CallState == CallState.Accepted) || (call.CallState == CallState.Connected) || (call.CallState == CallState.Ringback) || (call.CallState == CallState.OnHold) || (call.CallState == CallState.Conferenced) || (call.CallState == CallState.OnHoldPendingConference) || (call.CallState == CallState.OnHoldPendingTransfer))
                {
                    // Same ten-field record as getmycallstapi, but seconds comes from getchansecs
                    // and extension may hold the primary line resolved above.
                    msgreturn = msgreturn + id + "||" + number + "||" + name + "||" + calltype + "||" + talking + "||" + context + "||" + extension + "||" + priority + "||" + seconds + "||" + line2 + "^";
                }
            }
            // Removes the trailing '^' of the last record, so an empty scan returns "".
            msgreturn = msgreturn.TrimEnd(new char[] { '^' });
            // Puts a space into an empty field between separators, as in getmycallstapi;
            // "Hold||||Talking" would become "Hold|| ||Talking".
            msgreturn = msgreturn.Replace("||||", "|| ||");
            return msgreturn;
        }
        #endregion
    }
}
