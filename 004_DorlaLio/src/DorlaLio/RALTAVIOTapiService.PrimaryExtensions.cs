/*
 * Keeps the RALTAVIO SQL Server tables in step with call manager data fetched through AXLLibrary.
 * For each phone address in sharedlines_table it resolves a primary extension, writes it back and
 * records partition data in allPartition. When phone messages are enabled, it also stores each
 * phone's RisPort IP address, httpd flag and registration state in registeredphones_table.
 * SetPrimaryExt does a full pass over all addresses, plus a throttled IP scan only during hour 3;
 * SetPrimaryExtforSEP and the Depreciated variant handle one address, and getIPforSEP refreshes
 * one phone's IP row. Each primary-extension pass ends with SQL fixups that turn the "EM" marker
 * into the number inside the name's parentheses and fall back to ext where primaryext is still
 * null. The remaining methods write caller names and one-number locations through parameterized
 * commands, opening a new connection per call.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net.Sockets;
using System.ServiceProcess;
using System.Threading;
using System.Timers;
using agsXMPP;
using System.Data.SqlClient;
using AXLLibrary;


using Microsoft.Win32;

namespace DorlaLio
{
    using System.Data;
    using static MPF;

    public partial class RALTAVIOTapiService : ServiceBase
    {
        #region TAPI Functions

        /// <summary>
        /// Doubles each single quote so the value can sit inside a '...' SQL literal built by
        /// string concatenation, e.g. a'b becomes a''b; null becomes the empty string, so the
        /// literal comes out as ''.
        /// </summary>
        private static string SqlEscape(string value)
        {
            return value == null ? "" : value.Replace("'", "''");
        }

        /// <summary>
        /// Resolves and stores the primary extension for one address, checking the phone's line
        /// count first, and queries RisPort inline for its IP row; SetPrimaryExtforSEP instead
        /// queues the address in SEPSneedIP.
        /// </summary>
        private void SetPrimaryExtforSEPDepreciated(string FindSEP)
        {
            string CUCMX = CUCMAXLAPI.Replace("http://www.cisco.com/AXL/API/", "");
            // The connection is created outside the try so the finally block can Dispose it
            // whether opening or reading failed or not.
            SqlConnection w5 = new SqlConnection("DATABASE=RALTAVIO;MAX POOL SIZE=100000;SERVER=" + PServerIP + ";user id=" + PServerUser + ";password=" + PServerPassword);

            // AXL
            string Pri = "";
            string part = "";
            string emu = "";

            string risStatus = "";
            string curipaddr = "";
            string httpd = "";
            string tip = "Phones without httpd service enabled (No Screen Messages) \r\n\r\n";
            string regstatus = "";
            string tip2 = "";
            string errs = "";

            try
            {
                // Two AXL clients with separate registry credentials: axl (CMUser) does the
                // configuration lookups and axl2 (CCMAdminUser) is used only for the RisPort
                // query. A missing registry value makes ToString throw, which the outer catch
                // absorbs, so the finally fixups still run.
                var axl = new AXLLibrary.AXLClass(MyRegKey.GetValue("CMUser").ToString(), MPF.base64Decode(MyRegKey.GetValue("CMPassword").ToString()), MyRegKey.GetValue("CMServer").ToString(), CUCMVer, CUCMAXLAPI, LogAXL);
                var axl2 = new AXLLibrary.AXLClass(MyRegKey.GetValue("CCMAdminUser").ToString(), MPF.base64Decode(MyRegKey.GetValue("CCMAdminPassword").ToString()), MyRegKey.GetValue("CMServer").ToString(), CUCMVer, CUCMAXLAPI, LogAXL);

                try
                {
                    // The extension mobility list is fetched once as a single string; a failure
                    // leaves it empty, so no address is treated as EM and every row goes through
                    // the normal lookup.
                    emu = axl.GetExtensionMobility();
                }
                catch
                {
                    emu = "";
                }


                SqlDataReader rdrw5 = null;
                w5.Open();
                SqlCommand cmdw5 = new SqlCommand();
                cmdw5.Connection = w5;
                // Parameterized, and a null FindSEP is sent as the empty string. Several rows, one
                // per shared line, can come back for the same address, and each row repeats the
                // lookups.
                cmdw5.CommandText = "select address, ext from sharedlines_table where address = @address";
                cmdw5.Parameters.AddWithValue("@address", FindSEP ?? "");
                rdrw5 = cmdw5.ExecuteReader();
                while (rdrw5.Read())
                {

                    /// Get Primary Ext
                    try
                    {
                        // Substring test on the whole EM string: an address found anywhere in it
                        // gets the marker "EM", which the finally block later rewrites from the
                        // row's name.
                        if (emu.Contains(rdrw5.GetString(0).ToString()))
                        {
                            Pri = "";
                            Pri = "EM";
                        }
                        else
                        {
                            // Defaults to 2 so that if lineCountonSEP throws, the phone is still
                            // looked up; only a count of 1 or less skips the AXL lookup.
                            int lines = 2;
                            try
                            {
                                lines = lineCountonSEP(rdrw5.GetString(0).ToString());
                            }
                            catch { }

                            if (lines > 1)
                            {
                                // Versions above 7 use the single GetPhone85 call; older ones take
                                // the device id from GetPhone and read its line with GetLine. A
                                // version string that doesn't parse throws here, and the outer
                                // catch clears Pri.
                                if (Convert.ToDouble(CUCMX) > 7)
                                {
                                    Pri = axl.GetPhone85(rdrw5.GetString(0).ToString());
                                }
                                else
                                {
                                    try
                                    {
                                        string ext = rdrw5.GetString(0).ToString();
                                        string uuid = axl.GetPhone(ext);
                                        Pri = axl.GetLine(uuid);
                                    }
                                    catch (Exception ex)
                                    {
                                        report_error(ex.Message.ToString());
                                    }
                                }
                            }
                        }

                    }
                    catch
                    {
                        Pri = "";
                    }


                    /// Get AXL partition info
                    try
                    {
                        // Partition lookup runs only when AXLisPart is set; any failure empties
                        // part, and the value is used only when Pri is non-empty.
                        if (AXLisPart)
                        {
                            part = axl.GetPart(axl.GetPhone(rdrw5.GetString(0).ToString()));
                        }
                    }
                    catch
                    {
                        part = "";
                    }

                    // An empty Pri means no primary was found, so neither sharedlines_table nor
                    // allPartition is touched for this row.
                    if (!string.IsNullOrEmpty(Pri))
                    {
                        updatePrimaryExt(rdrw5.GetString(0).ToString(), Pri);
                        try
                        {
                            if (AXLisPart)
                            {
                                // Entries are appended, one per row that has a primary while
                                // AXLisPart is set, rather than replacing earlier entries for the
                                // same address.
                                allPartition.Add(new UserPartition(Pri, rdrw5.GetString(0).ToString(), part));
                            }
                        }
                        catch { }
                    }

                    // RisPort is contacted for this row only when phone messages are enabled.
                    if (EnablePhoneMessages)
                    {
                        try
                        {
                            // RisPort answers with a comma-separated string whose first four
                            // fields are status, IP address, httpd flag and registration state. A
                            // reply with fewer than four fields throws IndexOutOfRangeException;
                            // the empty catch absorbs it and skips this row's IP update.
                            string[] riputil = axl2.GetRisPortFromSEP(rdrw5.GetString(0).ToString()).Split(',');
                            risStatus = riputil[0].ToString();
                            curipaddr = riputil[1].ToString();
                            httpd = riputil[2].ToString();
                            regstatus = riputil[3].ToString();

                            // A status of "Error" puts the address in errs. Otherwise, phones
                            // whose httpd field is anything but "Yes" are only listed in tip, and
                            // only httpd-enabled phones get a registeredphones_table row.
                            if (risStatus != "Error")
                            {
                                if (httpd != "Yes")
                                {
                                    tip = tip + rdrw5.GetString(0).ToString() + "\r\n";
                                }
                                else
                                {
                                    // When ArCurLine returns false, the row for this name is
                                    // deleted and reinserted, so the table keeps one row per phone
                                    // name; every value goes through SqlEscape because these
                                    // statements are built as text.
                                    if (!ArCurLine(Pri, rdrw5.GetString(0).ToString(), curipaddr))
                                    {
                                        RunSQLScript(PServerIP, PServerUser, PServerPassword, "RALTAVIO", "delete from registeredphones_table where name='" + SqlEscape(rdrw5.GetString(0).ToString()) + "'");
                                        tip2 = "insert into registeredphones_table(ext,name,ipaddr,httpd,reg) values ('" + SqlEscape(Pri) + "','" + SqlEscape(rdrw5.GetString(0).ToString()) + "','" + SqlEscape(curipaddr) + "','" + SqlEscape(httpd) + "','" + SqlEscape(regstatus) + "')";
                                        RunSQLScript(PServerIP, PServerUser, PServerPassword, "RALTAVIO", tip2);
                                    }
                                }
                            }
                            else
                            {
                                errs = errs + rdrw5.GetString(0).ToString() + "\r\n";
                            }
                        }
                        catch { }
                    }
                }
                w5.Close();
            }
            catch (Exception ex)
            {
                StackTrace st = new StackTrace(ex, true);
                string log = "SetPrimaryExt: An Error was trapped in BOC Tapi Service.\r\n" + st.GetFrame(0).GetMethod().Name + "\r\n" + ex.Message.ToString() + "Line: " + st.GetFrame(0).GetFileLineNumber() + "Column: " + st.GetFrame(0).GetFileColumnNumber();
            }
            finally
            {
                // Runs even after a failure, and covers every EM row in the table, not just
                // FindSEP. primaryext becomes the text between the first '(' and the first ')' of
                // name: for "Desk (1234)" CHARINDEX gives 6 and 11, so SUBSTRING(name, 7, 4)
                // returns "1234". An EM row whose name lacks '(' gives a negative length, which
                // SQL Server rejects.
                RunSQLScript(PServerIP, PServerUser, PServerPassword, "RALTAVIO", "update sharedlines_table set primaryext = SUBSTRING(name,CHARINDEX('(',name)+1, CHARINDEX(')',name) - CHARINDEX('(',name)-1) where primaryext='EM'");
                // Copies the first primaryext found for this address into its
                // registeredphones_table row. It runs before the null fallback below, so it copies
                // whatever primaryext holds at that moment.
                RunSQLScript(PServerIP, PServerUser, PServerPassword, "RALTAVIO", "update registeredphones_table set ext = (select top 1 primaryext from sharedlines_table where address = registeredphones_table.name) where name = '" + SqlEscape(FindSEP) + "'");
                // Rows for this address still without a primary take their own ext, so afterwards
                // primaryext is null only where ext itself is null.
                RunSQLScript(PServerIP, PServerUser, PServerPassword, "RALTAVIO", "update sharedlines_table set primaryext = ext where primaryext is null and address='" + SqlEscape(FindSEP) + "'");
                w5.Dispose();
            }
        }

        /// <summary>
        /// Full pass with two stages. It reads the EnablePhoneMessages setting, seeds primaries per
        /// SEP group, resolves a primary for every distinct address in sharedlines_table and runs
        /// the table-wide fixups. Then, only when phone messages are on and the local hour is 3, it
        /// queries RisPort for every address collected in the first stage.
        /// </summary>
        private void SetPrimaryExt()
        {
            string CUCMX = CUCMAXLAPI.Replace("http://www.cisco.com/AXL/API/", "");
            List<string> addresses = new List<string>();

            report_info("Starting primary extension lookup");
            try
            {
                // Only the exact registry value "1" switches the flag on. A missing value throws
                // on ToString and is ignored, and nothing here switches the flag off, so a flag
                // that is already true stays true.
                if (MyRegKey.GetValue("EnablePhoneMessages").ToString() == "1")
                {
                    EnablePhoneMessages = true;
                }
            }
            catch { }

            if (EnablePhoneMessages)
            {
                PhoneMessageTimer.Enabled = true;
                report_info("Phone Messaging is now enabled");
            }

            SqlConnection w5 = new SqlConnection("DATABASE=RALTAVIO;MAX POOL SIZE=100000;SERVER=" + PServerIP + ";user id=" + PServerUser + ";password=" + PServerPassword);

            // AXL
            string Pri = "";
            string part = "";
            string emu = "";


            string risStatus = "";
            string curipaddr = "";
            string regstatus = "";
            string tip = "";
            // Here tip2 carries the heading of the no-httpd report while tip receives each phone's
            // httpd field, the reverse of how the per-SEP methods use these names.
            string tip2 = "Phones without httpd service enabled (No Screen Messages) \r\n\r\n";
            string input = "";
            string errs = "";

            try
            {
                var axl = new AXLLibrary.AXLClass(MyRegKey.GetValue("CMUser").ToString(), MPF.base64Decode(MyRegKey.GetValue("CMPassword").ToString()), MyRegKey.GetValue("CMServer").ToString(), CUCMVer, CUCMAXLAPI, LogAXL);
                var axl2 = new AXLLibrary.AXLClass(MyRegKey.GetValue("CCMAdminUser").ToString(), MPF.base64Decode(MyRegKey.GetValue("CCMAdminPassword").ToString()), MyRegKey.GetValue("CMServer").ToString(), CUCMVer, CUCMAXLAPI, LogAXL);

                try
                {
                    // Calls GetPrimaryLineForGroup with "SEP" plus each hex digit 0 to F, which is
                    // 16 calls with suffix 0 to 15. It then calls GetPrimaryLineForGroupOdd once
                    // and passes each result to processPrimaryExts. A single catch wraps the loop,
                    // so one failure skips all remaining groups.
                    int suffix = 0;
                    char[] findans2 = "0123456789ABCDEF".ToCharArray();
                    while (suffix <= 15)
                    {
                        processPrimaryExts(axl.GetPrimaryLineForGroup("SEP" + findans2[suffix].ToString()));
                        suffix++;
                    }
                    processPrimaryExts(axl.GetPrimaryLineForGroupOdd());
                }
                catch { }

                try
                {
                    // A failure leaves emu empty, so no phone is marked EM in this pass.
                    emu = axl.GetExtensionMobility();
                }
                catch
                {
                    emu = "";
                }


                SqlDataReader rdrw5 = null;
                w5.Open();
                SqlCommand cmdw5 = new SqlCommand();
                cmdw5.Connection = w5;
                // GROUP BY returns each address once and the park device is excluded, so each
                // phone is resolved once per pass even when it has several shared lines.
                cmdw5.CommandText = "select address from sharedlines_table where address <> 'CtiParkDevice' group by address";
                rdrw5 = cmdw5.ExecuteReader();

                while (rdrw5.Read())
                {
                    try
                    {
                        // Every address is kept for the stage-two IP scan, including EM phones and
                        // phones whose lookup later fails, because the Add comes before any
                        // lookup.
                        addresses.Add(rdrw5.GetString(0).ToString());
                        if (emu.Contains(rdrw5.GetString(0).ToString()))
                        {
                            Pri = "";
                            Pri = "EM";


                        }
                        else
                        {
                            // Pri is cleared for each address. getPrimaryLineForSep is tried
                            // first, and AXL is asked only when that yields nothing or throws.
                            Pri = "";
                            try
                            {
                                Pri = getPrimaryLineForSep(rdrw5.GetString(0).ToString());
                            }
                            catch { }

                            try
                            {
                                if (string.IsNullOrEmpty(Pri))
                                {
                                    // Both version branches end in GetPrimaryLineForSEP, and the
                                    // older branch also calls GetPhone first. A bad version string
                                    // throws here and is reported through report_error, leaving
                                    // Pri empty.
                                    if (Convert.ToDouble(CUCMX) > 7)
                                    {

                                        Pri = axl.GetPrimaryLineForSEP(rdrw5.GetString(0).ToString());

                                    }
                                    else
                                    {
                                        string sep = rdrw5.GetString(0).ToString();
                                        string dev = axl.GetPhone(sep);
                                        Pri = axl.GetPrimaryLineForSEP(sep);
                                    }
                                }
                            }
                            catch (Exception ex)
                            {
                                report_error(ex.Message.ToString());
                            }

                        }
                    }
                    catch
                    {
                        Pri = "";
                    }



                    /// Get AXL partition info
                    try
                    {
                        if (AXLisPart)
                        {
                            part = axl.GetPart(axl.GetPhone(rdrw5.GetString(0).ToString()));
                        }
                    }
                    catch
                    {
                        part = "";
                    }

                    // Only a non-empty Pri is written back; phones left empty are picked up by the
                    // ext fallback in the finally block.
                    if (!string.IsNullOrEmpty(Pri))
                    {
                        updatePrimaryExt(rdrw5.GetString(0).ToString(), Pri);
                        try
                        {
                            if (AXLisPart)
                            {
                                allPartition.Add(new UserPartition(Pri, rdrw5.GetString(0).ToString(), part));
                            }
                        }
                        catch { }
                    }
                }
                w5.Close();
            }
            catch (Exception ex)
            {
                StackTrace st = new StackTrace(ex, true);
                string log = "SetPrimaryExt: An Error was trapped in BOC Tapi Service.\r\n" + st.GetFrame(0).GetMethod().Name + "\r\n" + ex.Message.ToString() + "Line: " + st.GetFrame(0).GetFileLineNumber() + "Column: " + st.GetFrame(0).GetFileColumnNumber();
            }
            finally
            {
                // The fixups run even if stage one failed, in this order: EM rows take the number
                // in their name's parentheses, SEP addresses with no primary fall back to ext,
                // then every remaining null row does. registeredphones_table extensions are copied
                // only after that, so the copy sees the fallbacks.
                RunSQLScript(PServerIP, PServerUser, PServerPassword, "RALTAVIO", "update sharedlines_table set primaryext = SUBSTRING(name,CHARINDEX('(',name)+1, CHARINDEX(')',name) - CHARINDEX('(',name)-1) where primaryext='EM'");
                RunSQLScript(PServerIP, PServerUser, PServerPassword, "RALTAVIO", "update sharedlines_table set primaryext = ext where primaryext is null and address like '%SEP%'");
                RunSQLScript(PServerIP, PServerUser, PServerPassword, "RALTAVIO", "update sharedlines_table set primaryext = ext where primaryext is null");
                RunSQLScript(PServerIP, PServerUser, PServerPassword, "RALTAVIO", "update registeredphones_table set ext = (select top 1 primaryext from sharedlines_table where address = registeredphones_table.name)");
                w5.Dispose();
            }
            // Reports the size of PrimaryPhones, not a count of the rows updated above.
            report_info("Finished primary extension lookup - " + PrimaryPhones.Count.ToString() + " Found");



            try
            {
                // The message timer is switched on here even when EnablePhoneMessages is false;
                // the flag gates only the scan and reports below.
                if (!PhoneMessageTimer.Enabled)
                {
                    PhoneMessageTimer.Enabled = true;
                }

                var axl2 = new AXLLibrary.AXLClass(MyRegKey.GetValue("CCMAdminUser").ToString(), MPF.base64Decode(MyRegKey.GetValue("CCMAdminPassword").ToString()), MyRegKey.GetValue("CMServer").ToString(), CUCMVer, CUCMAXLAPI, LogAXL);

                if (EnablePhoneMessages)
                {

                    // The IP scan runs only when the pass happens during the local 03:00 hour.
                    // Passes at other hours go straight to the reports, with errs empty and tip2
                    // holding only its heading.
                    if (DateTime.Now.Hour == 03)
                    {


                        /// Get IP Addresses

                        report_info("Begining scan for all IP phone TCP/IP Addresses");
                        try
                        {

                            // Uses the address list from stage one, so a stage-one read that
                            // failed early leaves nothing to scan. Pri is reset per phone and
                            // stays empty if GetDeviceExtFromAddressSQL throws.
                            foreach (string sep in addresses)
                            {
                                Pri = "";
                                try
                                {
                                    Pri = GetDeviceExtFromAddressSQL(sep);
                                }
                                catch { }

                                // Outside any inner try, so a RisPort failure or a reply with
                                // fewer than four fields ends the whole scan, not just this phone.
                                string[] riputil = axl2.GetRisPortFromSEP(sep).Split(',');
                                risStatus = riputil[0].ToString();
                                curipaddr = riputil[1].ToString();
                                tip = riputil[2].ToString();
                                regstatus = riputil[3].ToString();

                                if (risStatus != "Error")
                                {
                                    // Here tip holds the phone's httpd field, so only phones
                                    // reporting "Yes" are stored; the rest are appended to the
                                    // tip2 report.
                                    if (tip != "Yes")
                                    {
                                        tip2 = tip2 + sep + "\r\n";
                                    }
                                    else
                                    {
                                        if (!ArCurLine(Pri, sep, curipaddr))
                                        {
                                            // Same delete-then-insert as the per-SEP path, keeping
                                            // one row per phone name with every value
                                            // quote-escaped.
                                            RunSQLScript(PServerIP, PServerUser, PServerPassword, "RALTAVIO", "delete from registeredphones_table where name='" + SqlEscape(sep) + "'");
                                            input = "insert into registeredphones_table(ext,name,ipaddr,httpd,reg) values ('" + SqlEscape(Pri) + "','" + SqlEscape(sep) + "','" + SqlEscape(curipaddr) + "','" + SqlEscape(tip) + "','" + SqlEscape(regstatus) + "')";
                                            RunSQLScript(PServerIP, PServerUser, PServerPassword, "RALTAVIO", input);
                                        }
                                    }
                                }
                                else
                                {
                                    errs = errs + sep + "\r\n";
                                }

                                // Four seconds between phones spaces out the RisPort queries; 300
                                // addresses take at least 1200 s (20 minutes), all on the calling
                                // thread.
                                System.Threading.Thread.Sleep(4000);
                            }
                        }
                        catch { }
                    }

                }
                if (EnablePhoneMessages)
                {
                    if (!string.IsNullOrEmpty(errs))
                    {
                        // Lists every address whose RisPort status came back as "Error" during
                        // this scan.
                        report_error("CM failed to return ip address information for some of your phones.  This can be caused by the phones being off, a busy CM, or the default number of RisPort queries allowed per minute being too low.  They will be attempted again at the next interval.  Errors in the RisPort Service rights were detected for\r\n\r\n" + errs);
                    }
                    // Logged whenever messages are enabled, even if only the heading is present.
                    report_info(tip2);
                }
            }
            catch (Exception ex)
            {
                StackTrace st = new StackTrace(ex, true);
                string log2 = "SetPrimaryExt Stage 2: An Error was trapped in BOC Tapi Service.\r\n" + st.GetFrame(0).GetMethod().Name + "\r\n" + ex.Message.ToString() + "Line: " + st.GetFrame(0).GetFileLineNumber() + "Column: " + st.GetFrame(0).GetFileColumnNumber();
            }

        }

        /// <summary>
        /// Single-address version. It resolves the primary through getPrimaryLineForSep first, then
        /// AXL, and writes it back. Instead of querying RisPort inline, it adds the address to
        /// SEPSneedIP for a later IP lookup.
        /// </summary>
        private void SetPrimaryExtforSEP(string FindSEP)
        {
            string CUCMX = CUCMAXLAPI.Replace("http://www.cisco.com/AXL/API/", "");
            SqlConnection w5 = new SqlConnection("DATABASE=RALTAVIO;MAX POOL SIZE=100000;SERVER=" + PServerIP + ";user id=" + PServerUser + ";password=" + PServerPassword);

            // AXL
            string Pri = "";
            string part = "";
            string emu = "";


            try
            {
                var axl = new AXLLibrary.AXLClass(MyRegKey.GetValue("CMUser").ToString(), MPF.base64Decode(MyRegKey.GetValue("CMPassword").ToString()), MyRegKey.GetValue("CMServer").ToString(), CUCMVer, CUCMAXLAPI, LogAXL);
                var axl2 = new AXLLibrary.AXLClass(MyRegKey.GetValue("CCMAdminUser").ToString(), MPF.base64Decode(MyRegKey.GetValue("CCMAdminPassword").ToString()), MyRegKey.GetValue("CMServer").ToString(), CUCMVer, CUCMAXLAPI, LogAXL);



                try
                {
                    emu = axl.GetExtensionMobility();
                }
                catch
                {
                    emu = "";
                }


                SqlDataReader rdrw5 = null;
                w5.Open();
                SqlCommand cmdw5 = new SqlCommand();
                cmdw5.Connection = w5;
                cmdw5.CommandText = "select address, ext from sharedlines_table where address = @address";
                // A null FindSEP is sent as the empty string, and every matching row, one per
                // shared line, repeats the lookups below.
                cmdw5.Parameters.AddWithValue("@address", FindSEP ?? "");
                rdrw5 = cmdw5.ExecuteReader();
                while (rdrw5.Read())
                {

                    /// Get Primary Ext
                    try
                    {
                        // Same EM substring test as the full pass; EM rows are given a real number
                        // only by the finally block.
                        if (emu.Contains(rdrw5.GetString(0).ToString()))
                        {
                            Pri = "";
                            Pri = "EM";
                        }
                        else
                        {

                            try
                            {
                                // getPrimaryLineForSep is consulted first, and AXL is asked only
                                // when it returns nothing or throws.
                                Pri = getPrimaryLineForSep(rdrw5.GetString(0).ToString());
                            }
                            catch { }

                            try
                            {
                                if (string.IsNullOrEmpty(Pri))
                                {
                                    // Above version 7 this is one GetPhone85 call; otherwise
                                    // GetPhone supplies the device id for GetLine. Errors,
                                    // including a version string that doesn't parse, go to
                                    // report_error.
                                    if (Convert.ToDouble(CUCMX) > 7)
                                    {
                                        Pri = axl.GetPhone85(rdrw5.GetString(0).ToString());
                                    }
                                    else
                                    {
                                        string sep = rdrw5.GetString(0).ToString();
                                        string dev = axl.GetPhone(sep);
                                        Pri = axl.GetLine(dev);
                                    }
                                }
                            }
                            catch (Exception ex)
                            {
                                report_error(ex.Message.ToString());
                            }
                        }

                    }
                    catch
                    {
                        Pri = "";
                    }


                    /// Get AXL partition info
                    try
                    {
                        if (AXLisPart)
                        {
                            part = axl.GetPart(axl.GetPhone(rdrw5.GetString(0).ToString()));
                        }
                    }
                    catch
                    {
                        part = "";
                    }

                    if (!string.IsNullOrEmpty(Pri))
                    {
                        updatePrimaryExt(rdrw5.GetString(0).ToString(), Pri);
                        try
                        {
                            if (AXLisPart)
                            {
                                allPartition.Add(new UserPartition(Pri, rdrw5.GetString(0).ToString(), part));
                            }
                        }
                        catch { }
                    }

                    if (EnablePhoneMessages)
                    {
                        try
                        {
                            // Queues the address once for a later IP lookup. The queue is capped
                            // at 2000 entries, so with 2000 already waiting, a new address is not
                            // added.
                            if (!SEPSneedIP.Contains(rdrw5.GetString(0).ToString()) && SEPSneedIP.Count < 2000)
                            {
                                SEPSneedIP.Add(rdrw5.GetString(0).ToString());
                            }
                        }
                        catch { }
                    }
                }
                w5.Close();
            }
            catch (Exception ex)
            {
                StackTrace st = new StackTrace(ex, true);
                string log = "SetPrimaryExtForSEP: An Error was trapped in BOC Tapi Service.\r\n" + st.GetFrame(0).GetMethod().Name + "\r\n" + ex.Message.ToString() + "Line: " + st.GetFrame(0).GetFileLineNumber() + "Column: " + st.GetFrame(0).GetFileColumnNumber();
            }
            finally
            {
                // Same fixups as SetPrimaryExtforSEPDepreciated: the EM rewrite covers every EM
                // row in the table, while the two statements after it touch only FindSEP.
                RunSQLScript(PServerIP, PServerUser, PServerPassword, "RALTAVIO", "update sharedlines_table set primaryext = SUBSTRING(name,CHARINDEX('(',name)+1, CHARINDEX(')',name) - CHARINDEX('(',name)-1) where primaryext='EM'");
                RunSQLScript(PServerIP, PServerUser, PServerPassword, "RALTAVIO", "update registeredphones_table set ext = (select top 1 primaryext from sharedlines_table where address = registeredphones_table.name) where name = '" + SqlEscape(FindSEP) + "'");
                RunSQLScript(PServerIP, PServerUser, PServerPassword, "RALTAVIO", "update sharedlines_table set primaryext = ext where primaryext is null and address='" + SqlEscape(FindSEP) + "'");
                w5.Dispose();
            }
        }

        /// <summary>
        /// Refreshes one phone's registeredphones_table row from RisPort, and only when phone
        /// messages are enabled. The extension comes from GetDeviceExtFromAddressSQL. The row is
        /// replaced only for an httpd-enabled phone for which ArCurLine(ext, SEP, ip) returns
        /// false. Any failure is swallowed and leaves the row as it was.
        /// </summary>
        private void getIPforSEP(string SEP)
        {
            string ext = "";
            string risStatus = "";
            string curipaddr = "";
            string httpd = "";
            string regstatus = "";
            string tip = "Phones without httpd service enabled (No Screen Messages) \r\n\r\n";
            string errs = "";
            string input = "";

            if (EnablePhoneMessages)
            {
                try
                {
                    var axl = new AXLLibrary.AXLClass(MyRegKey.GetValue("CMUser").ToString(), MPF.base64Decode(MyRegKey.GetValue("CMPassword").ToString()), MyRegKey.GetValue("CMServer").ToString(), CUCMVer, CUCMAXLAPI, LogAXL);
                    var axl2 = new AXLLibrary.AXLClass(MyRegKey.GetValue("CCMAdminUser").ToString(), MPF.base64Decode(MyRegKey.GetValue("CCMAdminPassword").ToString()), MyRegKey.GetValue("CMServer").ToString(), CUCMVer, CUCMAXLAPI, LogAXL);


                    /// Get primary ext 

                    try
                    {
                        // A failed extension lookup leaves ext empty, and the row can still be
                        // written with that empty ext.
                        ext = GetDeviceExtFromAddressSQL(SEP);
                    }
                    catch { }



                    // The reply's first four comma-separated fields are status, IP, httpd flag and
                    // registration; a shorter reply throws into the empty catch, and nothing is
                    // written.
                    string[] riputil = axl2.GetRisPortFromSEP(SEP).Split(',');
                    risStatus = riputil[0].ToString();
                    curipaddr = riputil[1].ToString();
                    httpd = riputil[2].ToString();
                    regstatus = riputil[3].ToString();

                    if (risStatus != "Error")
                    {
                        if (httpd != "Yes")
                        {
                            tip = tip + SEP + "\r\n";

                        }
                        else
                        {
                            if (!ArCurLine(ext, SEP, curipaddr))
                            {
                                // Delete before insert keeps a single row per phone name; all
                                // values are quote-escaped because the statements are
                                // concatenated.
                                RunSQLScript(PServerIP, PServerUser, PServerPassword, "RALTAVIO", "delete from registeredphones_table where name='" + SqlEscape(SEP) + "'");
                                input = "insert into registeredphones_table(ext,name,ipaddr,httpd,reg) values ('" + SqlEscape(ext) + "','" + SqlEscape(SEP) + "','" + SqlEscape(curipaddr) + "','" + SqlEscape(httpd) + "','" + SqlEscape(regstatus) + "')";

                                RunSQLScript(PServerIP, PServerUser, PServerPassword, "RALTAVIO", input);
                            }
                        }
                    }
                    else
                    {
                        errs = errs + SEP + "\r\n";
                    }
                }
                catch { }


            }

        }

        /// <summary>
        /// Same as the one-argument overload except that force = true rewrites the row even when
        /// ArCurLine returns true. force does not bypass the EnablePhoneMessages, status or httpd
        /// checks.
        /// </summary>
        private void getIPforSEP(string SEP, bool force)
        {
            string ext = "";
            string risStatus = "";
            string curipaddr = "";
            string httpd = "";
            string regstatus = "";
            string tip = "Phones without httpd service enabled (No Screen Messages) \r\n\r\n";
            string errs = "";
            string input = "";

            if (EnablePhoneMessages)
            {
                try
                {
                    var axl = new AXLLibrary.AXLClass(MyRegKey.GetValue("CMUser").ToString(), MPF.base64Decode(MyRegKey.GetValue("CMPassword").ToString()), MyRegKey.GetValue("CMServer").ToString(), CUCMVer, CUCMAXLAPI, LogAXL);
                    var axl2 = new AXLLibrary.AXLClass(MyRegKey.GetValue("CCMAdminUser").ToString(), MPF.base64Decode(MyRegKey.GetValue("CCMAdminPassword").ToString()), MyRegKey.GetValue("CMServer").ToString(), CUCMVer, CUCMAXLAPI, LogAXL);


                    /// Get primary ext 

                    try
                    {
                        ext = GetDeviceExtFromAddressSQL(SEP);
                    }
                    catch { }



                    string[] riputil = axl2.GetRisPortFromSEP(SEP).Split(',');
                    risStatus = riputil[0].ToString();
                    curipaddr = riputil[1].ToString();
                    httpd = riputil[2].ToString();
                    regstatus = riputil[3].ToString();

                    if (risStatus != "Error")
                    {
                        if (httpd != "Yes")
                        {
                            tip = tip + SEP + "\r\n";

                        }
                        else
                        {
                            // ArCurLine is still called when force is true, because it is
                            // evaluated first in the ||.
                            if (!ArCurLine(ext, SEP, curipaddr) || force)
                            {
                                RunSQLScript(PServerIP, PServerUser, PServerPassword, "RALTAVIO", "delete from registeredphones_table where name='" + SqlEscape(SEP) + "'");
                                input = "insert into registeredphones_table(ext,name,ipaddr,httpd,reg) values ('" + SqlEscape(ext) + "','" + SqlEscape(SEP) + "','" + SqlEscape(curipaddr) + "','" + SqlEscape(httpd) + "','" + SqlEscape(regstatus) + "')";
                                RunSQLScript(PServerIP, PServerUser, PServerPassword, "RALTAVIO", input);
                            }
                        }
                    }
                    else
                    {
                        errs = errs + SEP + "\r\n";
                    }
                }
                catch { }


            }

        }

        /// <summary>
        /// Sets primaryext on every sharedlines_table row for the address. An empty or null priext
        /// does nothing, and a null address is sent as the empty string. Failures are reported
        /// rather than thrown, and the connection is disposed in either case.
        /// </summary>
        private void updatePrimaryExt(string address, string priext)
        {
            SqlConnection proc = new SqlConnection("DATABASE=RALTAVIO;MAX POOL SIZE=100000;SERVER=" + PServerIP + ";user id=" + PServerUser + ";password=" + PServerPassword);
            if (!string.IsNullOrEmpty(priext))
            {
                try
                {
                    SqlCommand qp = new SqlCommand();
                    qp.Connection = proc;
                    proc.Open();
                    qp.CommandText = "update sharedlines_table set primaryext=@priext where address=@address";
                    qp.Parameters.AddWithValue("@priext", priext);
                    qp.Parameters.AddWithValue("@address", address ?? "");
                    qp.ExecuteNonQuery();
                    proc.Close();
                }
                catch (Exception ex)
                {
                    StackTrace st = new StackTrace(ex, true);
                    string log = "updatePrimaryExt: An Error was trapped in BOC Tapi Service.\r\n" + st.GetFrame(0).GetMethod().Name + "\r\n" + ex.Message.ToString() + "Line: " + st.GetFrame(0).GetFileLineNumber() + "Column: " + st.GetFrame(0).GetFileColumnNumber();
                    report_error(log);
                }
                finally
                {
                    proc.Dispose();
                }
            }
        }

        /// <summary>
        /// Does nothing if name or ext is empty, if GetName already returns this name, or if
        /// NoLocalCIDUpdates is false. Otherwise, the name passed through STrim with 50 is written
        /// for the fixphone form of ext to tapinames_table, devices_table and ad_table, then
        /// inserted into tapinames_table.
        /// </summary>
        private void SetTAPIName(string ext, string name)
        {
            if (string.IsNullOrEmpty(name))
            {
                return;
            }
            if (string.IsNullOrEmpty(ext))
            {
                return;
            }

            // GetName runs before the NoLocalCIDUpdates check, so it is called on every call with
            // non-empty arguments.
            if (GetName(ext) != name && NoLocalCIDUpdates)
            {
                SqlConnection w = new SqlConnection("DATABASE=RALTAVIO;MAX POOL SIZE=100000;SERVER=" + PServerIP + ";user id=" + PServerUser + ";password=" + PServerPassword);
                try
                {
                    if (!string.IsNullOrEmpty(name))
                    {
                        SqlCommand wx = new SqlCommand();
                        wx.Connection = w;
                        w.Open();
                        // Both parameters stay attached to wx, so the four statements below reuse
                        // them and change only CommandText.
                        wx.Parameters.AddWithValue("@name", STrim(name, 50) ?? "");
                        wx.Parameters.AddWithValue("@ext", fixphone(ext) ?? "");
                        wx.CommandText = "update tapinames_table set name=@name where ext=@ext";
                        wx.ExecuteNonQuery();
                        wx.CommandText = "update devices_table set name=@name where number=@ext";
                        wx.ExecuteNonQuery();
                        // ad_table is updated only when exactly one row has this ext, because the
                        // subquery's count must equal 1; an ext shared by two rows leaves both
                        // unchanged.
                        wx.CommandText = "update ad_table set name=@name where ext=@ext and 1 in (select count(*) from ad_table where ext=@ext)";
                        wx.ExecuteNonQuery();
                        // The insert runs even when the first update matched, so whether it adds
                        // another row or fails depends on the table's keys. A failure lands in the
                        // catch after the updates have already been applied, since no transaction
                        // wraps them.
                        wx.CommandText = "insert into tapinames_table(ext,name) values (@ext,@name)";
                        wx.ExecuteNonQuery();
                        w.Close();

                    }
                }
                catch (Exception ex)
                {
                    StackTrace st = new StackTrace(ex, true);
                    string log = "SetTAPIName: An Error was trapped in BOC Tapi Service.\r\n" + st.GetFrame(0).GetMethod().Name + "\r\n" + ex.Message.ToString() + "Line: " + st.GetFrame(0).GetFileLineNumber() + "Column: " + st.GetFrame(0).GetFileColumnNumber();
                }
                finally
                {
                    w.Dispose();
                }
            }



        }

        /// <summary>
        /// Same four writes as SetTAPIName, but without the NoLocalCIDUpdates gate and without the
        /// empty-ext check, so an empty ext goes to GetName and fixphone as it is.
        /// </summary>
        private void SetTAPINameAXL(string ext, string name)
        {
            if (string.IsNullOrEmpty(name))
            {
                return;
            }

            if (GetName(ext) != name)
            {
                SqlConnection w = new SqlConnection("DATABASE=RALTAVIO;MAX POOL SIZE=100000;SERVER=" + PServerIP + ";user id=" + PServerUser + ";password=" + PServerPassword);
                try
                {
                    if (!string.IsNullOrEmpty(name))
                    {
                        SqlCommand wx = new SqlCommand();
                        wx.Connection = w;
                        w.Open();
                        wx.Parameters.AddWithValue("@name", STrim(name, 50) ?? "");
                        wx.Parameters.AddWithValue("@ext", fixphone(ext) ?? "");
                        wx.CommandText = "update tapinames_table set name=@name where ext=@ext";
                        wx.ExecuteNonQuery();
                        wx.CommandText = "update devices_table set name=@name where number=@ext";
                        wx.ExecuteNonQuery();
                        wx.CommandText = "update ad_table set name=@name where ext=@ext and 1 in (select count(*) from ad_table where ext=@ext)";
                        wx.ExecuteNonQuery();
                        wx.CommandText = "insert into tapinames_table(ext,name) values (@ext,@name)";
                        wx.ExecuteNonQuery();
                        w.Close();

                    }
                }
                catch (Exception ex)
                {
                    StackTrace st = new StackTrace(ex, true);
                    string log = "SetTAPIName: An Error was trapped in BOC Tapi Service.\r\n" + st.GetFrame(0).GetMethod().Name + "\r\n" + ex.Message.ToString() + "Line: " + st.GetFrame(0).GetFileLineNumber() + "Column: " + st.GetFrame(0).GetFileColumnNumber();
                }
                finally
                {
                    w.Dispose();
                }
            }



        }

        /// <summary>
        /// Records ext as a one-number location range, with startnum and endnum both set to ext.
        /// Deleting the identical row before inserting means repeated calls leave one row. Nothing
        /// is written when either argument is empty, and errors are swallowed after the connection
        /// is closed.
        /// </summary>
        private void AddLocation(string ext, string loc)
        {
            SqlConnection w = new SqlConnection("DATABASE=RALTAVIO;MAX POOL SIZE=100000;SERVER=" + PServerIP + ";user id=" + PServerUser + ";password=" + PServerPassword);
            try
            {
                if (!string.IsNullOrEmpty(loc) && !string.IsNullOrEmpty(ext))
                {
                    SqlCommand wx = new SqlCommand();
                    wx.Connection = w;
                    w.Open();
                    // Commas and apostrophes are dropped, so "North, Site" is stored as "North
                    // Site"; LocationExists compares its argument unchanged, so callers must pass
                    // the stripped form to find such a row.
                    wx.Parameters.AddWithValue("@location", loc.Replace(",", "").Replace("'", ""));
                    wx.Parameters.AddWithValue("@ext", ext);
                    wx.CommandText = "delete from tapilocations_table where location=@location and startnum=@ext and endnum=@ext";
                    wx.ExecuteNonQuery();
                    wx.CommandText = "insert into tapilocations_table(location,startnum,endnum) values (@location,@ext,@ext)";
                    wx.ExecuteNonQuery();
                    w.Close();

                }
            }
            catch (Exception ex)
            {
                w.Close();
                w.Dispose();
                StackTrace st = new StackTrace(ex, true);
                string log = "Add Location:An Error was trapped in BOC Tapi Service.\r\n" + st.GetFrame(0).GetMethod().Name + "\r\n" + ex.Message.ToString() + "Line: " + st.GetFrame(0).GetFileLineNumber() + "Column: " + st.GetFrame(0).GetFileColumnNumber();
            }
        }

        /// <summary>
        /// True when tapilocations_table holds a one-number range for ext under exactly this
        /// location name. Null arguments are matched as empty strings, and any error returns false.
        /// </summary>
        private bool LocationExists(string ext, string location)
        {
            bool src = false;
            SqlConnection srcdb = new SqlConnection("DATABASE=RALTAVIO;MAX POOL SIZE=100000;SERVER=" + PServerIP + ";user id=" + PServerUser + ";password=" + PServerPassword);
            try
            {
                srcdb.Open();
                SqlCommand srccmd = new SqlCommand();
                srccmd.Connection = srcdb;
                srccmd.CommandText = "select location from tapilocations_table where startnum=@ext and endnum=@ext and location=@location";
                srccmd.Parameters.AddWithValue("@ext", ext ?? "");
                srccmd.Parameters.AddWithValue("@location", location ?? "");

                // Row presence alone decides the result; no row is read.
                if (srccmd.ExecuteReader().HasRows)
                {
                    src = true;
                }
                srcdb.Close();
                return src;
            }
            catch
            {
                srcdb.Close();
                srcdb.Dispose();
                return false;
            }
        }
        #endregion


    }
}
