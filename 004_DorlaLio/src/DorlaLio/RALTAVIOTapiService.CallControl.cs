/*
 * Carries out call-control commands (hang up, park, redirect, dial, blind and attended transfer,
 * conference and hold) against the TAPI lines held by tapiManager, and keeps the per-channel
 * second counters in chantimes. Most commands find their call by scanning tapiManager.Lines and
 * comparing each call id, as a string, with chan. The line is chosen in one of three ways: it has
 * an address equal to the extension, its name contains sep, or its name contains the device
 * address that MPF resolves from the extension. Dial strings get the registry's DialForInside or
 * DialForOutside prefix, chosen by a test on the destination, and calls are raised to owner
 * privilege before any existing call is acted on. Attended transfer takes two calls: a begin
 * method records the original-to-consult channel pair with setPendingTransferChannel and returns
 * the consult id, and the matching end method fetches that pair, completes the transfer and
 * deletes the pair.
 */
using System;
using System.Diagnostics;
using System.ServiceProcess;
using System.Threading;
using JulMar.Atapi;
using Microsoft.Win32;
using System.Collections.Generic;
using System.Reflection;
using System.Linq;
using agsXMPP;

namespace DorlaLio
{
    public partial class RALTAVIOTapiService : ServiceBase
    {
        /// <summary>
        /// Adds one second to every counter in chantimes. Seconds is held as a string, so each
        /// value is parsed, incremented and written back; for example, "41" becomes "42". If any
        /// value fails to parse, the exception ends the loop, so later entries miss this tick, and
        /// the empty catch hides the failure.
        /// </summary>
        private void updateTAPICallTimes()
        {
            try
            {
                foreach (myCallTime theChan in chantimes)
                {
                    theChan.Seconds = (Convert.ToInt32(theChan.Seconds) + 1).ToString();
                }
            }
            catch { }
        }
        /// <summary>
        /// Removes counters for channels that no longer have a live call on any line, so chantimes
        /// does not keep entries for finished calls.
        /// </summary>
        private void cleanupTAPIChannels()
        {
            try
            {
                // Gathers the id of every call on every line as a string, so it can be compared
                // directly with myCallTime.Channel.
                List<string> ch = new List<string>();
                foreach (TapiLine tl in tapiManager.Lines)
                {
                    foreach (TapiCall tc in tl.GetCalls())
                    {
                        ch.Add(tc.Id.ToString());
                    }
                }
                // Removal runs only after the whole scan has succeeded. If enumerating any line or
                // call throws, the catch skips this step and no entry is removed on this pass.
                chantimes.RemoveAll(r => !ch.Contains(r.Channel));
            }
            catch { }
        }
        /// <summary>
        /// Returns true when chantimes holds an entry whose Channel equals channel exactly, with
        /// case and spacing counting. Any exception during the lookup leaves the default of false.
        /// </summary>
        private bool myCallTimeExists(string channel)
        {
            bool itExists = false;
            try
            {
                if (chantimes.FirstOrDefault(r => r.Channel == channel) != null)
                {
                    itExists = true;
                }
            }
            catch { }
            return itExists;
        }
        /// <summary>
        /// Drops call chan on any line that has an address exactly equal to ext. The address only
        /// picks the line: every call on that line is checked, not only the calls on the matching
        /// address.
        /// </summary>
        private void hangupcall(string chan, string ext)
        {
            foreach (TapiLine tl in tapiManager.Lines)
            {
                foreach (TapiAddress ta in tl.Addresses)
                {
                    if (ta.Address == ext)
                    {
                        foreach (TapiCall tc in tl.GetCalls())
                        {
                            try
                            {
                                // Ids are compared as decimal strings, so chan must be formatted
                                // the same way as TapiCall.Id. A call whose features do not allow
                                // a drop is passed over without any report.
                                if (tc.Id.ToString() == chan && tc.Features.CanDrop)
                                {
                                    // TAPI accepts call-control requests such as a drop only from
                                    // an owner of the call handle, so privilege is raised before
                                    // the request.
                                    tc.Privilege = Privilege.Owner;
                                    tc.Drop();
                                    // The break leaves only the calls loop. The remaining
                                    // addresses of this line and all later lines are still
                                    // scanned, and any failure is swallowed silently.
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
        /// <summary>
        /// Works like the address-based drop, but a line is chosen when its name contains sep, and
        /// its addresses are not compared. Contains runs outside the try, so a null sep throws
        /// ArgumentNullException to the caller.
        /// </summary>
        private void hangupcall(string chan, string ext, string sep)
        {
            foreach (TapiLine tl in tapiManager.Lines)
            {
                if (tl.Name.Contains(sep))
                {
                    foreach (TapiCall tc in tl.GetCalls())
                    {
                        try
                        {
                            if (tc.Id.ToString() == chan && tc.Features.CanDrop)
                            {
                                tc.Privilege = Privilege.Owner;
                                tc.Drop();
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
        /// <summary>
        /// Drop for shared phones. MPF.GetDeviceAddressFromExt turns the extension into a device
        /// address, and every line whose name contains that address is searched for call chan.
        /// </summary>
        private void hangupcallshared(string chan, string ext)
        {
            string devaddy = MPF.GetDeviceAddressFromExt(ext);
            foreach (TapiLine tl in tapiManager.Lines)
            {
                if (tl.Name.ToString().Contains(devaddy))
                {
                    foreach (TapiAddress ta in tl.Addresses)
                    {
                        // The calls of the line are enumerated once for each of its addresses. The
                        // break below leaves only the current pass.
                        foreach (TapiCall tc in tl.GetCalls())
                        {
                            try
                            {
                                if (tc.Id.ToString() == chan && tc.Features.CanDrop)
                                {
                                    tc.Privilege = Privilege.Owner;
                                    tc.Drop();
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
        /// <summary>
        /// Parks call chan, found on a line with an address equal to ext, by calling Park with no
        /// destination; directedcallPark passes a destination instead. Calls that do not report
        /// CanPark are skipped, and failures are swallowed.
        /// </summary>
        private void parkcall(string chan, string ext)
        {
            foreach (TapiLine tl in tapiManager.Lines)
            {
                foreach (TapiAddress ta in tl.Addresses)
                {
                    if (ta.Address == ext)
                    {
                        foreach (TapiCall tc in tl.GetCalls())
                        {
                            try
                            {
                                if (tc.Id.ToString() == chan && tc.Features.CanPark)
                                {
                                    tc.Privilege = Privilege.Owner;
                                    tc.Park();
                                    // Leaves only the calls loop, so scanning goes on through the
                                    // other addresses and lines.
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
        /// <summary>
        /// Redirects call chan, found on a line with an address equal to fromext, to toext. Unlike
        /// dialing and transfers, toext is passed as given, with no DialForInside or DialForOutside
        /// prefix, and the call must report CanRedirect.
        /// </summary>
        private void redirectcall(string chan, string fromext, string toext)
        {
            foreach (TapiLine tl in tapiManager.Lines)
            {
                foreach (TapiAddress ta in tl.Addresses)
                {
                    if (ta.Address == fromext)
                    {
                        foreach (TapiCall tc in tl.GetCalls())
                        {
                            try
                            {
                                if (tc.Id.ToString() == chan && tc.Features.CanRedirect)
                                {
                                    tc.Privilege = Privilege.Owner;
                                    tc.Redirect(toext, 0);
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
        /// <summary>
        /// Redirect in which a line must satisfy both tests: its name contains sep and it has an
        /// address equal to fromext.
        /// </summary>
        private void redirectcall(string chan, string fromext, string toext, string sep)
        {
            foreach (TapiLine tl in tapiManager.Lines)
            {
                if (tl.Name.Contains(sep))
                {
                    foreach (TapiAddress ta in tl.Addresses)
                    {
                        if (ta.Address == fromext)
                        {
                            foreach (TapiCall tc in tl.GetCalls())
                            {
                                try
                                {
                                    if (tc.Id.ToString() == chan && tc.Features.CanRedirect)
                                    {
                                        tc.Privilege = Privilege.Owner;
                                        tc.Redirect(toext, 0);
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
        }
        /// <summary>
        /// Park without a destination, choosing lines whose name contains sep and comparing no
        /// address.
        /// </summary>
        private void parkcall(string chan, string ext, string sep)
        {
            foreach (TapiLine tl in tapiManager.Lines)
            {
                if (tl.Name.Contains(sep))
                {
                    foreach (TapiCall tc in tl.GetCalls())
                    {
                        try
                        {
                            if (tc.Id.ToString() == chan && tc.Features.CanPark)
                            {
                                tc.Privilege = Privilege.Owner;
                                tc.Park();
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
        /// <summary>
        /// Park for shared phones. It searches every line whose name contains the device address
        /// resolved from ext, as hangupcallshared does.
        /// </summary>
        private void parkcallshared(string chan, string ext)
        {
            string devaddy = MPF.GetDeviceAddressFromExt(ext);
            foreach (TapiLine tl in tapiManager.Lines)
            {
                if (tl.Name.ToString().Contains(devaddy))
                {
                    foreach (TapiAddress ta in tl.Addresses)
                    {
                        foreach (TapiCall tc in tl.GetCalls())
                        {
                            try
                            {
                                if (tc.Id.ToString() == chan && tc.Features.CanPark)
                                {
                                    tc.Privilege = Privilege.Owner;
                                    tc.Park();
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
        /// <summary>
        /// Places a new outgoing call to todial from an address equal to ext. Only the first such
        /// address in line order is used.
        /// </summary>
        private void makecall(string chan, string ext, string todial)
        {
            // il counts matching addresses across all lines, and only the first match dials. For
            // example, if ext appears on line A and then line B, A places the call and B's match
            // only raises il to 2.
            int il = 0;
            foreach (TapiLine tl in tapiManager.Lines)
            {
                foreach (TapiAddress ta in tl.Addresses)
                {
                    if (ta.Address == ext)
                    {
                        il++;
                        if (il == 1)
                        {
                            // A destination counts as inside when it is shorter than seven
                            // characters, is a device known to MPF, starts with "+" or contains
                            // "@". For example, "2041" gets DialForInside, and "5551234567" with
                            // no device match gets DialForOutside. The | operator evaluates every
                            // operand, so MPF.DeviceExists runs even for short numbers. If a
                            // registry value is missing, GetValue returns null and ToString
                            // throws, which lands in the catch.
                            try
                            {
                                //if we are an inside call return the prefix code
                                if (todial.Length < 7 | MPF.DeviceExists(todial) | todial.StartsWith("+") | todial.Contains("@"))
                                    ta.MakeCall(MyRegKey.GetValue("DialForInside").ToString() + todial);
                                else
                                    ta.MakeCall(MyRegKey.GetValue("DialForOutside").ToString() + todial);
                            }
                            catch (Exception exc)
                            {
                                // Builds the stack trace with file information. Frame 0 is the
                                // innermost frame of the exception, and its line and column read
                                // as 0 when no debug symbols are present.
                                System.Diagnostics.StackTrace stkError = new System.Diagnostics.StackTrace(exc, true);
                                MPF.report_error("MakeCall: An Error was trapped in RALTAVIO Tapi Service.\r\n" + stkError.GetFrame(0).GetMethod().Name + "\r\n" + exc.Message.ToString() + "Line: " + stkError.GetFrame(0).GetFileLineNumber() + "Column: " + stkError.GetFrame(0).GetFileColumnNumber());
                                // After a failure the loop moves to the next address, but il is
                                // already 1, so no other address tries again.
                                continue;
                            }
                            // A successful dial leaves the address loop. The outer line loop keeps
                            // running, but il now blocks any further dial.
                            break;
                        }
                    }
                }
            }
        }
        /// <summary>
        /// Dials from the first address equal to ext on every line whose name contains sep.
        /// </summary>
        private void makecall(string chan, string ext, string todial, string sep)
        {
            foreach (TapiLine tl in tapiManager.Lines)
            {
                // il is reset for each line, so each matching line can dial once; two lines with
                // matching names and addresses produce two calls.
                int il = 0;
                if (tl.Name.Contains(sep))
                {
                    foreach (TapiAddress ta in tl.Addresses)
                    {
                        if (ta.Address == ext)
                        {
                            il++;
                            if (il == 1)
                            {
                                try
                                {
                                    //if we are an inside call return the prefix code
                                    if (todial.Length < 7 | MPF.DeviceExists(todial) | todial.StartsWith("+") | todial.Contains("@"))
                                        ta.MakeCall(MyRegKey.GetValue("DialForInside").ToString() + todial);
                                    else
                                        ta.MakeCall(MyRegKey.GetValue("DialForOutside").ToString() + todial);
                                }
                                catch (Exception exc)
                                {
                                    System.Diagnostics.StackTrace stkError = new System.Diagnostics.StackTrace(exc, true);
                                    MPF.report_error("MakeCall: An Error was trapped in RALTAVIO Tapi Service.\r\n" + stkError.GetFrame(0).GetMethod().Name + "\r\n" + exc.Message.ToString() + "Line: " + stkError.GetFrame(0).GetFileLineNumber() + "Column: " + stkError.GetFrame(0).GetFileColumnNumber());
                                    continue;
                                }
                                // Leaves only this line's address loop. Later lines whose names
                                // contain sep can still place their own call.
                                break;
                            }
                        }
                    }
                }
            }
        }
        /// <summary>
        /// Places an outgoing call from a shared-phone device. The line is found by the device
        /// address in its name, not by an address equal to ext.
        /// </summary>
        private void makecallshared(string chan, string ext, string todial)
        {
            // Counts matched lines so that only the first one dials, even if several open lines
            // carry the same device address.
            int il = 0;
            try
            {
                //this is the User's ext, PD needs to find the device addy
                string devaddy = MPF.controlSharePhone(ext);
                // devaddy comes from MPF.controlSharePhone(ext). rta holds the first address of
                // the line being examined and is what dials.
                TapiAddress rta = null;
                //loop the tapi lines
                foreach (TapiLine tl in tapiManager.Lines)
                {
                    //loop the addresses, in this case we should have 1 per device, none shared
                    try
                    {
                        // A line with no addresses throws here, and the empty catch hides it. rta
                        // then keeps the previous line's address, or null on the first line.
                        rta = tl.Addresses[0];
                    }
                    catch
                    { }
                    // A line matches when it is open and the first string that
                    // MPF.GetStringInBetween returns for "[" and "]" in its name equals devaddy
                    // exactly. The && skips the extraction for closed lines. If no match is
                    // extracted, indexing throws, the failure is reported as MakeCallShared2, and
                    // the next line is tried.
                    try
                    {
                        //if we find the line thats open & contains the device name in brackets
                        if (tl.IsOpen && MPF.GetStringInBetween("[", "]", tl.Name)[0] == devaddy)
                        {
                            // Counts every matching line, including those after a failed dial, so
                            // no second attempt is made on another line.
                            il++;
                            //safety catch, man getting access violations
                            if (il == 1)
                            {
                                try
                                {
                                    // This inside test has no MPF.DeviceExists check. A device
                                    // number of seven or more characters therefore gets
                                    // DialForOutside unless it starts with "+" or contains "@".
                                    if (todial.Length < 7 | todial.StartsWith("+") | todial.Contains("@"))
                                        rta.MakeCall(MyRegKey.GetValue("DialForInside").ToString() + todial);
                                    else
                                        rta.MakeCall(MyRegKey.GetValue("DialForOutside").ToString() + todial);
                                    // A successful dial leaves the line loop. After a failure il
                                    // stays at 1, so no later line dials.
                                    break;
                                }
                                catch (Exception exc)
                                {
                                    System.Diagnostics.StackTrace stkError = new System.Diagnostics.StackTrace(exc, true);
                                    // The numbered tags MakeCallShared1, 2 and 3 tell apart a
                                    // failed dial, a failure in the line test, and a failure
                                    // outside the loop such as in controlSharePhone.
                                    MPF.report_error("MakeCallShared1: An Error was trapped in RALTAVIO Tapi Service.\r\n" + stkError.GetFrame(0).GetMethod().Name + "\r\n" + exc.Message.ToString() + "Line: " + stkError.GetFrame(0).GetFileLineNumber() + "Column: " + stkError.GetFrame(0).GetFileColumnNumber());

                                }
                            }
                        }
                    }
                    catch (Exception exc)
                    {
                        System.Diagnostics.StackTrace stkError = new System.Diagnostics.StackTrace(exc, true);
                        MPF.report_error("MakeCallShared2: An Error was trapped in RALTAVIO Tapi Service.\r\n" + stkError.GetFrame(0).GetMethod().Name + "\r\n" + exc.Message.ToString() + "Line: " + stkError.GetFrame(0).GetFileLineNumber() + "Column: " + stkError.GetFrame(0).GetFileColumnNumber());

                    }
                }
            }

            catch (Exception exc)
            {
                System.Diagnostics.StackTrace stkError = new System.Diagnostics.StackTrace(exc, true);
                // Reached only for exceptions thrown outside the per-line try blocks, for example
                // by controlSharePhone or by enumerating tapiManager.Lines.
                MPF.report_error("MakeCallShared3: An Error was trapped in RALTAVIO Tapi Service.\r\n" + stkError.GetFrame(0).GetMethod().Name + "\r\n" + exc.Message.ToString() + "Line: " + stkError.GetFrame(0).GetFileLineNumber() + "Column: " + stkError.GetFrame(0).GetFileColumnNumber());

            }
        }
        /// <summary>
        /// Parks call chan at dest, on a line with an address equal to ext. CanPark is not checked,
        /// so a refused park surfaces as an exception, which is reported before the scan moves to
        /// the next call.
        /// </summary>
        private void directedcallPark(string chan, string dest, string ext)
        {
            foreach (TapiLine tl in tapiManager.Lines)
            {
                foreach (TapiAddress ta in tl.Addresses)
                {
                    if (ta.Address == ext)
                    {
                        foreach (TapiCall tc in tl.GetCalls())
                        {
                            try
                            {
                                if (tc.Id.ToString() == chan)
                                {
                                    tc.Privilege = Privilege.Owner;
                                    // Parks at an explicit destination. dest is passed as given,
                                    // with no dial prefix.
                                    tc.Park(dest);
                                    break;
                                }
                            }
                            catch (Exception exc)
                            {
                                System.Diagnostics.StackTrace stkError = new System.Diagnostics.StackTrace(exc, true);
                                MPF.report_error("directedcallpark: An Error was trapped in RALTAVIO Tapi Service.\r\n" + stkError.GetFrame(0).GetMethod().Name + "\r\n" + exc.Message.ToString() + "Line: " + stkError.GetFrame(0).GetFileLineNumber() + "Column: " + stkError.GetFrame(0).GetFileColumnNumber());

                            }
                        }
                    }
                }
            }
        }
        /// <summary>
        /// Directed park that chooses lines by a name containing sep and compares no address.
        /// </summary>
        private void directedcallPark(string chan, string dest, string ext, string sep)
        {
            foreach (TapiLine tl in tapiManager.Lines)
            {
                if (tl.Name.Contains(sep))
                {
                    foreach (TapiCall tc in tl.GetCalls())
                    {
                        try
                        {
                            if (tc.Id.ToString() == chan)
                            {
                                tc.Privilege = Privilege.Owner;
                                tc.Park(dest);
                                break;
                            }
                        }
                        catch (Exception exc)
                        {
                            System.Diagnostics.StackTrace stkError = new System.Diagnostics.StackTrace(exc, true);
                            MPF.report_error("directedcallPark: An Error was trapped in RALTAVIO Tapi Service.\r\n" + stkError.GetFrame(0).GetMethod().Name + "\r\n" + exc.Message.ToString() + "Line: " + stkError.GetFrame(0).GetFileLineNumber() + "Column: " + stkError.GetFrame(0).GetFileColumnNumber());

                        }
                    }
                }
            }
        }
        /// <summary>
        /// Blind-transfers call chan to dest from a line with an address equal to ext, prefixing
        /// dest by the inside or outside rule.
        /// </summary>
        private void blindtransfer(string chan, string dest, string ext)
        {
            foreach (TapiLine tl in tapiManager.Lines)
            {
                foreach (TapiAddress ta in tl.Addresses)
                {
                    if (ta.Address == ext)
                    {
                        foreach (TapiCall tc in tl.GetCalls())
                        {
                            try
                            {
                                if (tc.Id.ToString() == chan && tc.Features.CanBlindTransfer)
                                {
                                    tc.Privilege = Privilege.Owner;
                                    // This inside test also counts a dest that starts with
                                    // MPF.PVMPrepend. Such a dest gets DialForInside whatever its
                                    // length, so a long number with that prefix still dials as
                                    // inside.
                                    if (dest.Length < 7 | MPF.DeviceExists(dest) | dest.StartsWith(MPF.PVMPrepend) | dest.StartsWith("+") | dest.Contains("@"))
                                        tc.BlindTransfer(MyRegKey.GetValue("DialForInside").ToString() + dest, 0);
                                    else
                                        tc.BlindTransfer(MyRegKey.GetValue("DialForOutside").ToString() + dest, 0);
                                    // Leaves only the calls loop after a transfer has been
                                    // requested.
                                    break;
                                }
                            }
                            catch (Exception exc)
                            {
                                System.Diagnostics.StackTrace stkError = new System.Diagnostics.StackTrace(exc, true);
                                MPF.report_error("blindtransfer: An Error was trapped in RALTAVIO Tapi Service.\r\n" + stkError.GetFrame(0).GetMethod().Name + "\r\n" + exc.Message.ToString() + "Line: " + stkError.GetFrame(0).GetFileLineNumber() + "Column: " + stkError.GetFrame(0).GetFileColumnNumber());

                            }
                        }
                    }
                }
            }
        }
        /// <summary>
        /// Blind transfer that chooses lines by a name containing sep, with the same prefix rule,
        /// including the MPF.PVMPrepend test.
        /// </summary>
        private void blindtransfer(string chan, string dest, string ext, string sep)
        {
            foreach (TapiLine tl in tapiManager.Lines)
            {
                if (tl.Name.Contains(sep))
                {
                    foreach (TapiCall tc in tl.GetCalls())
                    {
                        try
                        {
                            if (tc.Id.ToString() == chan && tc.Features.CanBlindTransfer)
                            {
                                tc.Privilege = Privilege.Owner;
                                if (dest.Length < 7 | MPF.DeviceExists(dest) | dest.StartsWith(MPF.PVMPrepend) | dest.StartsWith("+") | dest.Contains("@"))
                                    tc.BlindTransfer(MyRegKey.GetValue("DialForInside").ToString() + dest, 0);
                                else
                                    tc.BlindTransfer(MyRegKey.GetValue("DialForOutside").ToString() + dest, 0);
                                break;
                            }
                        }
                        catch (Exception exc)
                        {
                            System.Diagnostics.StackTrace stkError = new System.Diagnostics.StackTrace(exc, true);
                            MPF.report_error("blindtransfer: An Error was trapped in RALTAVIO Tapi Service.\r\n" + stkError.GetFrame(0).GetMethod().Name + "\r\n" + exc.Message.ToString() + "Line: " + stkError.GetFrame(0).GetFileLineNumber() + "Column: " + stkError.GetFrame(0).GetFileColumnNumber());

                        }
                    }
                }
            }
        }
        /// <summary>
        /// Blind transfer for shared phones. It searches every line whose name contains the device
        /// address resolved from ext.
        /// </summary>
        private void blindtrasfershared(string chan, string dest, string ext)
        {
            string devaddy = MPF.GetDeviceAddressFromExt(ext);
            // The resolved device address is written through MPF.report_error before the search.
            // Every shared blind transfer therefore leaves an error-log entry, even when it
            // succeeds.
            MPF.report_error(devaddy);
            foreach (TapiLine tl in tapiManager.Lines)
            {
                if (tl.Name.ToString().Contains(devaddy))
                {
                    foreach (TapiAddress ta in tl.Addresses)
                    {
                        foreach (TapiCall tc in tl.GetCalls())
                        {
                            try
                            {
                                if (tc.Id.ToString() == chan && tc.Features.CanBlindTransfer)
                                {
                                    tc.Privilege = Privilege.Owner;
                                    if (dest.Length < 7 | MPF.DeviceExists(dest) | dest.StartsWith(MPF.PVMPrepend) | dest.StartsWith("+") | dest.Contains("@"))
                                        tc.BlindTransfer(MyRegKey.GetValue("DialForInside").ToString() + dest, 0);
                                    else
                                        tc.BlindTransfer(MyRegKey.GetValue("DialForOutside").ToString() + dest, 0);
                                    break;
                                }
                            }
                            catch (Exception exc)
                            {
                                System.Diagnostics.StackTrace stkError = new System.Diagnostics.StackTrace(exc, true);
                                MPF.report_error("blindtransfershared: An Error was trapped in RALTAVIO Tapi Service.\r\n" + stkError.GetFrame(0).GetMethod().Name + "\r\n" + exc.Message.ToString() + "Line: " + stkError.GetFrame(0).GetFileLineNumber() + "Column: " + stkError.GetFrame(0).GetFileColumnNumber());

                            }
                        }
                    }
                }
            }
        }
        /// <summary>
        /// Starts an attended transfer on a shared phone. SetupTransfer on the original call
        /// creates a consult call, and the consult call dials dest. The method returns the consult
        /// call's id, or "" when no call matched or setup failed.
        /// </summary>
        private string beginattendedtransfershared(string chan, string dest, string ext)
        {
            string newchan = "";
            string devaddy = MPF.GetDeviceAddressFromExt(ext);
            foreach (TapiLine tl in tapiManager.Lines)
            {
                if (tl.Name.ToString().Contains(devaddy))
                {
                    foreach (TapiAddress ta in tl.Addresses)
                    {
                        foreach (TapiCall tc in tl.GetCalls())
                        {
                            try
                            {
                                if (tc.Id.ToString() == chan && tc.Features.CanSetupTransfer)
                                {
                                    tc.Privilege = Privilege.Owner;
                                    TapiCall tc2;
                                    MakeCallParams mcp = new MakeCallParams();
                                    // The new TapiCall is the consult leg. The original call keeps
                                    // its id, and that id is what the end step is later given as
                                    // chan.
                                    tc2 = tc.SetupTransfer(mcp);
                                    // Here the inside test has no MPF.PVMPrepend check, unlike the
                                    // sep-based begin.
                                    if (dest.Length < 7 | MPF.DeviceExists(dest) | dest.StartsWith("+") | dest.Contains("@"))
                                        tc2.Dial(MyRegKey.GetValue("DialForInside").ToString() + dest, 0);
                                    else
                                        tc2.Dial(MyRegKey.GetValue("DialForOutside").ToString() + dest, 0);
                                    newchan = tc2.Id.ToString();
                                    // Records the original-to-consult pair that
                                    // endattendedtransfershared fetches with
                                    // getPendingTransferChannel(chan). It runs only after Dial
                                    // returns, so if Dial throws, no pair is recorded and "" is
                                    // returned.
                                    setPendingTransferChannel(tc.Id.ToString(), tc2.Id.ToString());
                                    break;
                                }
                            }
                            catch (Exception exc)
                            {
                                System.Diagnostics.StackTrace stkError = new System.Diagnostics.StackTrace(exc, true);
                                MPF.report_error("blindtransfershared: An Error was trapped in RALTAVIO Tapi Service.\r\n" + stkError.GetFrame(0).GetMethod().Name + "\r\n" + exc.Message.ToString() + "Line: " + stkError.GetFrame(0).GetFileLineNumber() + "Column: " + stkError.GetFrame(0).GetFileColumnNumber());

                            }
                        }
                    }
                }
            }
            return newchan;
        }
        /// <summary>
        /// Starts an attended transfer on a line with an address equal to ext. It creates a consult
        /// call with SetupTransfer, dials dest and returns the consult id, or "" if nothing
        /// matched.
        /// </summary>
        private string beginattendedtransfer(string chan, string dest, string ext)
        {
            string newchan = "";
            foreach (TapiLine tl in tapiManager.Lines)
            {
                foreach (TapiAddress ta in tl.Addresses)
                {
                    if (ta.Address == ext)
                    {
                        foreach (TapiCall tc in tl.GetCalls())
                        {
                            try
                            {
                                if (tc.Id.ToString() == chan && tc.Features.CanSetupTransfer)
                                {
                                    tc.Privilege = Privilege.Owner;
                                    TapiCall tc2;
                                    MakeCallParams mcp = new MakeCallParams();
                                    tc2 = tc.SetupTransfer(mcp);
                                    if (dest.Length < 7 | MPF.DeviceExists(dest) | dest.StartsWith("+") | dest.Contains("@"))
                                        tc2.Dial(MyRegKey.GetValue("DialForInside").ToString() + dest, 0);
                                    else
                                        tc2.Dial(MyRegKey.GetValue("DialForOutside").ToString() + dest, 0);
                                    newchan = tc2.Id.ToString();
                                    // Stores the pair that endattendedtransfer reads back by chan.
                                    // The pair must exist before the end step runs.
                                    setPendingTransferChannel(tc.Id.ToString(), tc2.Id.ToString());
                                    break;
                                }
                            }
                            catch (Exception exc)
                            {
                                System.Diagnostics.StackTrace stkError = new System.Diagnostics.StackTrace(exc, true);
                                MPF.report_error("beginattendedtrasfer: An Error was trapped in RALTAVIO Tapi Service.\r\n" + stkError.GetFrame(0).GetMethod().Name + "\r\n" + exc.Message.ToString() + "Line: " + stkError.GetFrame(0).GetFileLineNumber() + "Column: " + stkError.GetFrame(0).GetFileColumnNumber());

                            }
                        }
                    }
                }
            }
            return newchan;
        }
        /// <summary>
        /// Attended-transfer start that chooses lines by a name containing sep. It also waits for
        /// the consult call to get a usable id, and lists that call in MPF.ConsultCalls.
        /// </summary>
        private string beginattendedtransfer(string chan, string dest, string ext, string sep)
        {
            string newchan = "";
            foreach (TapiLine tl in tapiManager.Lines)
            {
                if (tl.Name.Contains(sep))
                {
                    foreach (TapiCall tc in tl.GetCalls())
                    {
                        try
                        {
                            if (tc.Id.ToString() == chan && tc.Features.CanSetupTransfer)
                            {
                                tc.Privilege = Privilege.Owner;
                                TapiCall tc2;
                                MakeCallParams mcp = new MakeCallParams();
                                tc2 = tc.SetupTransfer(mcp);
                                // This inside test includes the MPF.PVMPrepend check, so such
                                // destinations get DialForInside.
                                if (dest.Length < 7 | MPF.DeviceExists(dest) | dest.StartsWith(MPF.PVMPrepend) | dest.StartsWith("+") | dest.Contains("@"))
                                    tc2.Dial(MyRegKey.GetValue("DialForInside").ToString() + dest, 0);
                                else
                                    tc2.Dial(MyRegKey.GetValue("DialForOutside").ToString() + dest, 0);

                                // Polls up to 20 times at 100 ms, about two seconds, while the
                                // consult call shows id "0" or an invalid handle. | and & evaluate
                                // both sides each time. After the limit, the code goes on with
                                // whatever id the call then has.
                                int tryID = 0;
                                while ((tc2.Id.ToString() == "0" | tc2.CallHandle.IsInvalid) & tryID < 20)
                                {
                                    MPF.report_info("Consult call has invalid id or handle : " + tc2.Id.ToString() + ", " + tc2.CallHandle.DangerousGetHandle().ToString());
                                    System.Threading.Thread.Sleep(100);
                                    tryID++;
                                }

                                MPF.report_info("Logging Consult call id : " + tc2.Id.ToString());
                                // Only this start method adds the consult id to MPF.ConsultCalls.
                                MPF.ConsultCalls.Add(tc2.Id.ToString());
                                newchan = tc2.Id.ToString();
                                // Records the pair that endattendedtransfer(chan, dest, ext, sep)
                                // fetches through getPendingTransferChannel(chan, sep).
                                setPendingTransferChannel(tc.Id.ToString(), tc2.Id.ToString());
                                break;
                            }
                        }
                        catch (Exception exc)
                        {
                            System.Diagnostics.StackTrace stkError = new System.Diagnostics.StackTrace(exc, true);
                            MPF.report_error("beginattendedtrasfer: An Error was trapped in RALTAVIO Tapi Service.\r\n" + stkError.GetFrame(0).GetMethod().Name + "\r\n" + exc.Message.ToString() + "Line: " + stkError.GetFrame(0).GetFileLineNumber() + "Column: " + stkError.GetFrame(0).GetFileColumnNumber());

                        }
                    }
                }
            }
            return newchan;
        }
        /// <summary>
        /// Completes a shared-phone attended transfer. It joins call chan with the consult call
        /// recorded by beginattendedtransfershared.
        /// </summary>
        private void endattendedtransfershared(string chan, string dest, string ext)
        {
            string devaddy = MPF.GetDeviceAddressFromExt(ext);
            foreach (TapiLine tl in tapiManager.Lines)
            {
                if (tl.Name.ToString().Contains(devaddy))
                {
                    foreach (TapiAddress ta in tl.Addresses)
                    {
                        foreach (TapiCall tc in tl.GetCalls())
                        {
                            try
                            {
                                if (tc.Id.ToString() == chan && tc.Features.CanCompleteTransfer)
                                {
                                    tc.Privilege = Privilege.Owner;
                                    TapiCall tc2 = getPendingTransferChannel(chan);
                                    // No break follows, so the scan goes on through the remaining
                                    // calls and addresses after a completion.
                                    tc.CompleteTransfer(tc2);
                                }
                            }
                            catch (Exception exc)
                            {
                                System.Diagnostics.StackTrace stkError = new System.Diagnostics.StackTrace(exc, true);
                                MPF.report_error("endattendedtransfer: An Error was trapped in RALTAVIO Tapi Service.\r\n" + stkError.GetFrame(0).GetMethod().Name + "\r\n" + exc.Message.ToString() + "Line: " + stkError.GetFrame(0).GetFileLineNumber() + "Column: " + stkError.GetFrame(0).GetFileColumnNumber());

                            }
                        }
                    }
                }
            }
            // The pending pair is deleted after the search whether or not a transfer completed. A
            // failed completion therefore cannot be retried through the same pair.
            deletePendingTransferChannel(chan);
        }
        /// <summary>
        /// Completes an attended transfer for call chan, found on a line with an address equal to
        /// ext. It requires CanCompleteTransfer and uses the consult call stored for chan.
        /// </summary>
        private void endattendedtransfer(string chan, string dest, string ext)
        {
            foreach (TapiLine tl in tapiManager.Lines)
            {
                foreach (TapiAddress ta in tl.Addresses)
                {
                    if (ta.Address == ext)
                    {
                        foreach (TapiCall tc in tl.GetCalls())
                        {
                            try
                            {
                                if (tc.Id.ToString() == chan && tc.Features.CanCompleteTransfer)
                                {
                                    tc.Privilege = Privilege.Owner;
                                    TapiCall tc2 = getPendingTransferChannel(chan);
                                    tc.CompleteTransfer(tc2);
                                    // Leaves only the calls loop, so lines or addresses later in
                                    // the scan can still be tried for the same chan.
                                    break;
                                }
                            }
                            catch (Exception exc)
                            {
                                System.Diagnostics.StackTrace stkError = new System.Diagnostics.StackTrace(exc, true);
                                MPF.report_error("endattendedtransfer: An Error was trapped in RALTAVIO Tapi Service.\r\n" + stkError.GetFrame(0).GetMethod().Name + "\r\n" + exc.Message.ToString() + "Line: " + stkError.GetFrame(0).GetFileLineNumber() + "Column: " + stkError.GetFrame(0).GetFileColumnNumber());

                            }
                        }
                    }
                }
            }
            // Runs even when nothing matched, so the stored pair is always removed at the end.
            deletePendingTransferChannel(chan);
        }
        /// <summary>
        /// Completes an attended transfer on lines whose names contain sep. It does not check
        /// CanCompleteTransfer, and it fetches the consult call with the sep-aware lookup.
        /// </summary>
        private void endattendedtransfer(string chan, string dest, string ext, string sep)
        {
            // Logging sits in its own try so that a reporting failure cannot stop the transfer.
            try
            {
                MPF.report_info("End Attended Transfer: looking for " + chan + "," + sep);
            }
            catch { }
            foreach (TapiLine tl in tapiManager.Lines)
            {
                if (tl.Name.Contains(sep))
                {
                    foreach (TapiCall tc in tl.GetCalls())
                    {
                        try
                        {
                            if (tc.Id.ToString() == chan)
                            {
                                // The empty catch swallows every failure in this block, including
                                // CompleteTransfer and a null consult call. The outer catch
                                // therefore reports only failures of the id comparison.
                                try
                                {
                                    tc.Privilege = Privilege.Owner;
                                    MPF.report_info("Attempting to end transfer on line: " + tl.Name.ToString());
                                    // The lookup takes sep as well as chan, matching the overload
                                    // used when the sep-based begin recorded the pair.
                                    TapiCall consultCall = getPendingTransferChannel(chan, sep);

                                    // Dereferences consultCall before completing, so a missing
                                    // pair fails here and is swallowed by the inner catch.
                                    MPF.report_info("Ending supervised transfer (call, consult call, handle)" + tc.Id.ToString() + " - " + consultCall.Id.ToString() + " - " + consultCall.CallHandle.DangerousGetHandle().ToString());

                                    tc.CompleteTransfer(consultCall);
                                }
                                catch { }
                            }
                        }
                        catch (Exception exc)
                        {
                            System.Diagnostics.StackTrace stkError = new System.Diagnostics.StackTrace(exc, true);
                            MPF.report_error("endattendedtransfer: An Error was trapped in RALTAVIO Tapi Service.\r\n" + stkError.GetFrame(0).GetMethod().Name + "\r\n" + exc.Message.ToString() + "Line: " + stkError.GetFrame(0).GetFileLineNumber() + "Column: " + stkError.GetFrame(0).GetFileColumnNumber());

                        }
                    }
                }
            }
            // The pair is deleted after the scan whatever the outcome.
            deletePendingTransferChannel(chan);

        }
        /// <summary>
        /// Adds dest to a conference with call chan. It places dest as a new call on the same line,
        /// waits for it to connect, then asks the original call to set up a conference with it.
        /// </summary>
        private void addtoconference(string chan, string dest, string ext, string sep)
        {
            foreach (TapiLine tl in tapiManager.Lines)
            {
                if (tl.Name.Contains(sep))
                {
                    foreach (TapiCall tc in tl.GetCalls())
                    {
                        try
                        {
                            if (tc.Id.ToString() == chan)
                            {
                                tc.Privilege = Privilege.Owner;
                                TapiCall tc2, tc3;
                                MakeCallParams mcp = new MakeCallParams();
                                // Same prefix rule as the blind transfers, including
                                // MPF.PVMPrepend. The call is placed on the line rather than on a
                                // particular address.
                                if (dest.Length < 7 | MPF.DeviceExists(dest) | dest.StartsWith(MPF.PVMPrepend) | dest.StartsWith("+") | dest.Contains("@"))
                                    tc3 = tl.MakeCall(MyRegKey.GetValue("DialForInside").ToString() + dest);
                                else
                                    tc3 = tl.MakeCall(MyRegKey.GetValue("DialForOutside").ToString() + dest);

                                // Polls up to ten times at one second, blocking this thread for up
                                // to about ten seconds, until the new call is Connected. If it
                                // never connects, the conference is still set up.
                                int il = 0;
                                while (tc3.CallState != CallState.Connected && il < 10)
                                {
                                    Thread.Sleep(1000);
                                    il++;
                                }
                                // The conference size is the line's call count plus one; for
                                // example, a line holding two calls gives 3. The connected call
                                // tc3 is the one passed in to join.
                                tc.SetupConference(tl.TotalCallCount + 1, mcp, out tc2, tc3);
                                break;
                            }
                        }
                        catch (Exception exc)
                        {
                            System.Diagnostics.StackTrace stkError = new System.Diagnostics.StackTrace(exc, true);
                            // Builds the same report as the other methods but uses
                            // Environment.NewLine between parts. The report still has no separator
                            // between the message and "Line:".
                            MPF.report_error("addtoconference: An Error was trapped in RALTAVIO Tapi Service." + Environment.NewLine +
                                              stkError.GetFrame(0).GetMethod().Name + Environment.NewLine +
                                              exc.Message.ToString() + "Line: " +
                                              stkError.GetFrame(0).GetFileLineNumber() + "Column: " +
                                              stkError.GetFrame(0).GetFileColumnNumber());

                        }
                    }
                }
            }
        }
        /// <summary>
        /// Puts call chan on hold, found on a line with an address equal to ext. Calls that do not
        /// report CanHold are skipped.
        /// </summary>
        private void holdcall(string chan, string ext)
        {
            foreach (TapiLine tl in tapiManager.Lines)
            {
                foreach (TapiAddress ta in tl.Addresses)
                {
                    if (ta.Address == ext)
                    {
                        foreach (TapiCall tc in tl.GetCalls())
                        {
                            try
                            {
                                if (tc.Id.ToString() == chan && tc.Features.CanHold)
                                {
                                    tc.Privilege = Privilege.Owner;
                                    tc.Hold();
                                    // The hold is recorded with MPF.SetCallonHold only after Hold
                                    // returns. If Hold throws, the catch reports it and the call
                                    // is not marked held.
                                    MPF.SetCallonHold(chan);
                                    break;
                                }
                            }
                            catch (Exception exc)
                            {
                                System.Diagnostics.StackTrace stkError = new System.Diagnostics.StackTrace(exc, true);
                                MPF.report_error("holdcall: An Error was trapped in RALTAVIO Tapi Service.\r\n" + stkError.GetFrame(0).GetMethod().Name + "\r\n" + exc.Message.ToString() + "Line: " + stkError.GetFrame(0).GetFileLineNumber() + "Column: " + stkError.GetFrame(0).GetFileColumnNumber());

                            }
                        }
                    }
                }
            }
        }
    }
}
