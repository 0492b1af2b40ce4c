/*
 * Keeps the service's SQL tables in step with the call manager through the AXL client: names and
 * end-user details for each phone, the primary extension of shared-line devices, DND and
 * forward-all state, hunt-group login state and hunt pilots. Each routine builds an
 * AXLLibrary.AXLClass from the CMUser/CMPassword/CMServer registry values, or from the CCMAdmin
 * ones. It reads data from the call manager and writes the results into the RALTAVIO database
 * through MPF.RunSQLScript or SetTAPINameAXL. RunAXLNow and RunAXLFixMissingNames share one
 * per-device flow and hold ALXRunning true while they run. SetPrimaryExtDepreciated resolves
 * shared-line addresses, runs fix-up SQL, and at the 3 o'clock hour scans phone IP addresses. Most
 * failures are caught and then logged through MPF.report_error or swallowed, rather than thrown to
 * the caller.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.IO;
using System.Timers;
using System.Diagnostics;
using System.ServiceProcess;
using System.Data;
using System.Data.SqlClient;
using System.DirectoryServices;
using System.Management;
using Microsoft.Win32;
using System.Text;
using JulMar.Atapi;
using agsXMPP;
using Newtonsoft.Json;
using PhoneNumbers;

namespace DorlaLio
{
    public partial class RALTAVIOTapiService : ServiceBase
    {
        /// <summary>
        ///     Runs the AXL process based on the parameters in the Registry, this is if the email/name/department should be
        ///     added to the extension using the CM AXL API
        /// </summary>
        private void RunAXLNow()
        {
            // justname comes from LDAPNameOnly; in Full mode only the value "0" lets a department
            // found through AXL be written with AddLocation.
            var justname = MyRegKey.GetValue("LDAPNameOnly").ToString();
            ALXRunning = true;
            var sUpdateType = "Name Only";
            var name = "";
            var department = "";
            var sManager = "";
            var sEmail = "";
            var sMobile = "";
            var sHome = "";
            var sTitle = "";
            var sUpn = "";
            // errorText collects one line per device and is saved to namelog.txt at the end. The
            // four counters feed the summary, and in Full mode one device can add to success
            // twice, once for its name and once for its department.
            var errorText = "Begining AXL Name Collection\r\n\r\n";
            var success = 0;
            var failed = 0;
            var notFound = 0;
            var notFoundDept = 0;
            var CMPassword = "";
            var CMServer = "";
            var CMUser = "";
            var ext = "";

            // CMUpdateType picks the per-device work: "Name Only" or "Full". Any other value
            // matches neither branch, so the devices are read but nothing is looked up.
            sUpdateType = MyRegKey.GetValue("CMUpdateType").ToString();
            CMUser = MyRegKey.GetValue("CMUser").ToString();
            // The registry holds the password base64-encoded, and MPF.base64Decode turns it back
            // into the text the AXL client needs.
            CMPassword = MPF.base64Decode(MyRegKey.GetValue("CMPassword").ToString());
            CMServer = MyRegKey.GetValue("CMServer").ToString();

            var ignoredExts = new List<string>();
            // These entries are compared against the raw device number, before any extension
            // prefix is added.
            ignoredExts = MPF.getExtstoIgnore();

            // With PurgeEG set to "1", MPF.purgeEG runs before any AXL work starts.
            if (MPF.GetKey("PurgeEG") == "1")
            {
                MPF.purgeEG();
            }

            try
            {
                // One AXL client serves the whole run: the missing-phone stage and every device
                // lookup below.
                var ax = new AXLLibrary.AXLClass(CMUser, CMPassword, CMServer, MPF.CUCMVer,
                                                 MPF.CUCMAXLAPI, MPF.LogAXL);
                try
                {
                    var missingPhones = "";
                    var missingCSFPhones = "";
                    var missingANAPhones = "";

                    // Each call returns a text list of devices of one kind that are not yet
                    // controlled by CMUser; only the SEP list is always used.
                    missingPhones = ax.GetMissingPhonesSEP(CMUser);
                    missingCSFPhones = ax.GetMissingPhonesCSF(CMUser);
                    missingANAPhones = ax.GetMissingPhonesANA(CMUser);

                    // Trimming first means a list of only whitespace counts as empty in the length
                    // checks that join the lists.
                    missingPhones = missingPhones.Trim();
                    missingANAPhones = missingANAPhones.Trim();
                    missingCSFPhones = missingCSFPhones.Trim();

                    if (MyRegKey.GetValue("AutoAssignPhonesCSF").ToString() == "1")
                    {
                        // The separator is added only when both sides have text. For example, SEP
                        // list "A" plus CSF list "B" gives "A\r\nB", while an empty SEP list gives
                        // just "B".
                        missingPhones += (missingPhones.Length > 0 && missingCSFPhones.Length > 0 ? "\r\n" : "") + missingCSFPhones;
                    }

                    if (MyRegKey.GetValue("AutoAssignPhonesANA").ToString() == "1")
                    {
                        missingPhones += (missingPhones.Length > 0 && missingANAPhones.Length > 0 ? "\r\n" : "") + missingANAPhones;
                    }

                    // The unassigned list is reported whenever it is non-empty, whether or not
                    // auto-assignment is switched on.
                    if (String.IsNullOrEmpty(missingPhones) == false)
                    {
                        MPF.report_error("Phones that aren't assigned to the RALTAVIO Application User in CM, and will not show up in the console until they are\r\n\r\n" + missingPhones);
                        // AutoAssignPhonesSEP gates assignment of the whole joined list, so CSF
                        // and ANA devices added above are assigned only when this flag is also
                        // "1".
                        if (MyRegKey.GetValue("AutoAssignPhonesSEP").ToString() == "1")
                        {
                            try
                            {
                                var missingPhonescount = 0;
                                var missingPhonesWritten = 0;
                                // The list goes through the file phonedevices.txt and is read back
                                // one line at a time. Each line is taken as one device name and
                                // trimmed before use.
                                MPF.SaveTextToFile(missingPhones, "C:\\BOCDATA\\phonedevices.txt");
                                string line;
                                var file = new StreamReader(@"C:\BOCDATA\phonedevices.txt");
                                while ((line = file.ReadLine()) != null)
                                {
                                    missingPhonescount = (missingPhonescount + 1);
                                    try
                                    {
                                        // A reply that contains ">1<" is counted as a device that
                                        // was written; any other reply is neither counted nor
                                        // reported.
                                        var myoutput = ax.AddControlledDevice(CMUser, line.Trim());
                                        if (myoutput.Contains(">1<"))
                                        {
                                            missingPhonesWritten = (missingPhonesWritten + 1);
                                        }
                                    }

                                    catch (Exception ex)
                                    {
                                        // A failure on one device is logged with the first stack
                                        // frame's method, line and column, and the loop moves on
                                        // to the next line of the file.
                                        StackTrace st = new StackTrace(ex, true);
                                        MPF.report_error("RunAXLNow: An Error was trapped in RALTAVIO Tapi Service." + "\r\n" +
                                                         st.GetFrame(0).GetMethod().Name + "\r\n" + ex.Message.ToString()
                                                         + "Line: " + st.GetFrame(0).GetFileLineNumber() + "Column: " +
                                                         st.GetFrame(0).GetFileColumnNumber());
                                    }
                                }
                                // The summary gives only the number of devices whose reply
                                // contained ">1<".
                                file.Close();
                                MPF.report_info("New Phones Auto Assigned to RALTAVIO Application User: " +
                                                missingPhonesWritten);
                            }
                            catch (Exception ex)
                            {
                                StackTrace st = new StackTrace(ex, true);
                                MPF.report_error("RunAXLNow: An Error was trapped in RALTAVIO Tapi Service." + "\r\n" +
                                                 st.GetFrame(0).GetMethod().Name + "\r\n" + ex.Message.ToString()
                                                 + "Line: " + st.GetFrame(0).GetFileLineNumber() + "Column: " +
                                                 st.GetFrame(0).GetFileColumnNumber());
                            }
                        }
                    }
                }
                catch
                {
                }

                // Any exception in the missing-phone stage above is swallowed by its empty catch,
                // so this name pass runs in every case. The connection is disposed in the finally
                // below.
                var SQLAXL = new SqlConnection("DATABASE=RALTAVIO;MAX POOL SIZE=100000;SERVER=" + MPF.PServerIP +
                                               ";user id=" + MPF.PServerUser + ";password=" +
                                               MPF.PServerPassword);
                try
                {
                    var myCommand = new SqlCommand {Connection = SQLAXL};
                    SQLAXL.Open();
                    // Only PHONE devices are read, in number order, so namelog.txt lists
                    // extensions in ascending order.
                    myCommand.CommandText = "select number from devices_table where devicetype='PHONE' order by number";
                    SqlDataReader myReader = null;
                    myReader = myCommand.ExecuteReader();
                    while (myReader.Read())
                    {
                        // Name and department are cleared for each device, so a failed lookup
                        // cannot carry the previous device's values into this one.
                        name = "";
                        department = "";
                        // With a prefix, the AXL lookups use the prefixed form. For example,
                        // prefix "9" and number "2001" give ext "92001".
                        if (MPF.ExtensionPrepend == true)
                        {
                            ext = MPF.ExtensionPrependString.Trim() + myReader.GetString(0).ToString().Trim();
                        }
                        else
                        {
                            ext = myReader.GetString(0).ToString().Trim();
                        }

                        // The ignore check uses the raw number, so ignore-list entries must not
                        // include the prefix.
                        if (!ignoredExts.Contains(myReader.GetString(0).ToString().Trim()))
                        {
                            // do name only
                            if (sUpdateType == "Name Only")
                            {
                                // nameupdater
                                try
                                {
                                    // In partition mode the name is read from the phone device
                                    // that MPF.getSEPFromPrimartEXT finds for the extension. When
                                    // that gives nothing or "No Name" (compared case-insensitively
                                    // through ToUpper), the lookup falls back to the directory
                                    // number.
                                    if (MPF.AXLisPart == true)
                                    {
                                        name = ax.GetASCIINameFromPhone(MPF.getSEPFromPrimartEXT(ext));
                                        // Each device waits here, so a run over 200 phones on this
                                        // path takes at least 200 seconds beyond the AXL calls
                                        // themselves.
                                        Thread.Sleep(1000);
                                        if (String.IsNullOrEmpty(name) || (name.ToUpper() == "NO NAME"))
                                        {
                                            // E164ASCII set to "1" selects GetName164 for the
                                            // directory-number lookup; any other value uses
                                            // GetName2.
                                            if (MyRegKey.GetValue("E164ASCII").ToString() == "1")
                                            {
                                                name = ax.GetName164(ext);
                                            }
                                            else
                                            {
                                                name = ax.GetName2(ext);
                                            }
                                        }
                                    }
                                    else
                                    {
                                        if (MyRegKey.GetValue("E164ASCII").ToString() == "1")
                                        {
                                            name = ax.GetName164(ext);
                                        }
                                        else
                                        {
                                            name = ax.GetName2(ext);
                                        }

                                        Thread.Sleep(500);
                                    }
                                    // Name Only accepts any non-empty name and has no minimum
                                    // length, unlike the Full path below.
                                    if (String.IsNullOrEmpty(name) == false)
                                    {
                                        // SetTAPINameAXL is keyed by the raw number, while the
                                        // lookups above used the prefixed ext.
                                        SetTAPINameAXL(myReader.GetString(0).ToString().Trim(), name);
                                        success = (success + 1);
                                        errorText = errorText + "Name Found : " + ext + " - " + name + "\r\n";
                                    }
                                    else
                                    {
                                        notFound = (notFound + 1);
                                    }
                                }

                                catch
                                {
                                    // One exception counts the device as both failed and not
                                    // found.
                                    errorText = errorText + "Error on (NameOnly) " + myReader.GetString(0) + "\r\n";
                                    failed = (failed + 1);
                                    notFound = (notFound + 1);
                                }
                            }

                            // full end user details
                            if (sUpdateType == "Full")
                            {
                                try
                                {
                                    // basereturn is a comma-separated end-user record: first name,
                                    // last name, an unread field, department, manager, email,
                                    // mobile, home, title and UPN at indexes 0 through 9.
                                    var basereturn = "";
                                    if (MPF.AXLisPart == true)
                                    {
                                        // In partition mode the record comes in three steps: phone
                                        // device from the extension, then end-user ID from that
                                        // device, then the record for that ID.
                                        basereturn =
                                            ax.GetEndUser2FromEndUserID(
                                                ax.GetEndUserID(MPF.getSEPFromPrimartEXT(ext)));
                                        Thread.Sleep(1000);
                                    }
                                    else
                                    {
                                        basereturn = ax.GetEndUser2(ext);
                                        Thread.Sleep(1000);
                                    }

                                    // A record with fewer than two fields makes the index [1]
                                    // below throw, and the outer catch counts the device as
                                    // failed.
                                    var basereturnsplit = basereturn.Split(',');
                                    // The record "First,Last,..." gives "Last,First" under the
                                    // "LAST, FIRST" format, with no space after the comma, and
                                    // "First Last" otherwise.
                                    if (MyRegKey.GetValue("CMAXLNameFormat").ToString() == "LAST, FIRST")
                                    {
                                        name = basereturnsplit[1].ToString().Trim() + "," +
                                               basereturnsplit[0].ToString().Trim();
                                    }
                                    else
                                    {
                                        name = basereturnsplit[0].ToString().Trim() + " " +
                                               basereturnsplit[1].ToString().Trim();
                                    }
                                    // The extra fields are read in order. The first missing index
                                    // ends the reading without failing the device, and fields
                                    // already read are kept.
                                    try
                                    {
                                        try
                                        {
                                            department = basereturnsplit[3].ToString().Trim();
                                        }
                                        catch
                                        {
                                        }
                                        sManager = basereturnsplit[4].ToString().Trim();
                                        try
                                        {
                                            sEmail = basereturnsplit[5].ToString().Trim();
                                        }
                                        catch
                                        {
                                        }
                                        sMobile = basereturnsplit[6].ToString().Trim();
                                        sHome = basereturnsplit[7].ToString().Trim();
                                        sTitle = basereturnsplit[8].ToString().Trim();
                                        sUpn = basereturnsplit[9].ToString().Trim();
                                    }
                                    catch
                                    {
                                    }

                                    // A name shorter than five characters after trimming is
                                    // rejected. For example, an empty record gives " " (length 0
                                    // trimmed) and "Al B" has length 4, so both go to the
                                    // alerting-name fallback.
                                    if ((String.IsNullOrEmpty(name) == false) && (name.Trim().Length > 4))
                                    {
                                        SetTAPINameAXL(myReader.GetString(0).ToString().Trim(), name);
                                        success = (success + 1);
                                        errorText = errorText + "Name Found : " + ext + " - " + name + "\r\n";
                                    }
                                    else
                                    {
                                        // The fallback reads the alerting name by directory
                                        // number. When that gives nothing or "No Name", GetName2
                                        // is tried again, and errors inside the fallback are
                                        // swallowed.
                                        try
                                        {
                                            if (MyRegKey.GetValue("E164ASCII").ToString() == "1")
                                            {
                                                name = ax.GetName164(ext);
                                            }
                                            else
                                            {
                                                name = ax.GetName2(ext);
                                            }
                                            try
                                            {
                                                if (String.IsNullOrEmpty(name) || (name.ToUpper() == "NO NAME"))
                                                {
                                                    name = ax.GetName2(ext);
                                                }
                                            }
                                            catch
                                            {
                                            }
                                            // Pauses for half a second after each fallback lookup,
                                            // on top of the one-second pause above.
                                            Thread.Sleep(500);
                                        }
                                        catch
                                        {
                                        }

                                        // The fallback result must pass the same five-character
                                        // rule, and it is logged as "Alerting Name Found" so it
                                        // can be told apart in namelog.txt.
                                        if ((String.IsNullOrEmpty(name) == false) && (name.Trim().Length > 4))
                                        {
                                            SetTAPINameAXL(myReader.GetString(0).ToString().Trim(), name);
                                            success = (success + 1);
                                            errorText = errorText + "Alerting Name Found : " + ext + " - " + name +
                                                        "\r\n";
                                        }
                                        else
                                        {
                                            notFound = (notFound + 1);
                                        }
                                    }
                                    // A missing department does not stop the name update; it only
                                    // adds to notFoundDept.
                                    if (String.IsNullOrEmpty(department) == false)
                                    {
                                        if (justname == "0")
                                        {
                                            AddLocation(myReader.GetString(0).ToString().Trim(), department);
                                            success = (success + 1);
                                            errorText = errorText + "Department Found : " + ext + " - " +
                                                        department + "\r\n";
                                        }
                                        if (String.IsNullOrEmpty(department) == false)
                                        {
                                            // The old ad_table row for this prefixed ext is
                                            // deleted first, so there is at most one row per ext.
                                            // If LDAPAddADFromAXL is not "1", the row stays
                                            // deleted.
                                            MPF.RunSQLScript(MPF.PServerIP, MPF.PServerUser, MPF.PServerPassword, "RALTAVIO",
                                                             "delete from ad_table where ext='" + EscapeSqlText(ext) + "'");
                                            if (MPF.GetKey("LDAPAddADFromAXL") == "1")
                                            {
                                                // The row is inserted with only ext and then filled
                                                // by an update; secretary and assistant are set to
                                                // empty text.
                                                MPF.RunSQLScript(MPF.PServerIP, MPF.PServerUser, MPF.PServerPassword, "RALTAVIO",
                                                                 "insert into ad_table (ext) values ('" + EscapeSqlText(ext) +
                                                                 "')");
                                                MPF.RunSQLScript(MPF.PServerIP, MPF.PServerUser, MPF.PServerPassword, "RALTAVIO",
                                                                 "update ad_table set secretary='', assistant='', name='" +
                                                                 EscapeSqlText(name) + "', department='" + EscapeSqlText(department) +
                                                                 "', manager='" + EscapeSqlText(sManager) + "', email='" +
                                                                 EscapeSqlText(sEmail) + "',mobile='" + EscapeSqlText(sMobile) + "',home='" + EscapeSqlText(sHome) +
                                                                 "',title='" + EscapeSqlText(sTitle) + "',upn='" + EscapeSqlText(sUpn) +
                                                                 "' where ext='" + EscapeSqlText(ext) + "'");
                                            }
                                        }
                                    }
                                    else
                                    {
                                        notFoundDept = (notFoundDept + 1);
                                    }
                                }

                                catch
                                {
                                    // An exception anywhere in the Full path counts the device as
                                    // failed, name not found and department not found.
                                    errorText = errorText + "Error on (Full) " + ext + " - " + name + " - " +
                                                department + "\r\n";
                                    failed = (failed + 1);
                                    notFound = (notFound + 1);
                                    notFoundDept = (notFoundDept + 1);
                                }
                            }
                        }
                    }
                    SQLAXL.Close();
                }

                catch
                {
                    // A failure in opening, querying or reading ends the loop with one generic
                    // message. Devices already handled keep their updates, and the summary below
                    // still reports the counts reached so far.
                    MPF.report_error("Make sure the service is running and devices have been added");
                }
                finally
                {
                    SQLAXL.Dispose();
                }
                // tell the user we succeded in updating
                MPF.report_info("Successful : " + success + "\r\nNames Not Found : " + notFound +
                                "\r\nDepartments Not Found : " + notFoundDept);
                // namelog.txt is a relative path, so it is resolved against the process's current
                // directory.
                MPF.SaveTextToFile(errorText, "namelog.txt");
                // Copies names from tapinames_table into devices_table for each device that has a
                // non-null name there; devices with no match keep their current name.
                MPF.RunSQLScript(MPF.PServerIP, MPF.PServerUser, MPF.PServerPassword, "RALTAVIO",
                                 "update devices_table set name = (select name from tapinames_table where ext=devices_table.number) where (select name from tapinames_table where ext=devices_table.number) is not null");
            }

            catch
            {
            }
            // Reached after the outer catch, so ALXRunning is cleared once the AXL work ends,
            // whether it succeeded or failed.
            ALXRunning = false;
        }

        /// <summary>
        /// Adds an ad_table row, with ext and name taken from devices_table, for each PHONE device
        /// that has no ad_table row yet.
        /// </summary>
        private void AddDevicesToAd()
        {
            var SQLAXL = new SqlConnection("DATABASE=RALTAVIO;MAX POOL SIZE=100000;SERVER=" + MPF.PServerIP + ";user id=" +
                                           MPF.PServerUser + ";password=" + MPF.PServerPassword);
            try
            {
                var myCommand = new SqlCommand {Connection = SQLAXL};
                SQLAXL.Open();
                // The subquery keeps out numbers already in ad_table, so repeated runs add no
                // duplicates for the same ext.
                myCommand.CommandText =
                    "select number,name from devices_table where devicetype='PHONE' and number not in (select ext from ad_table) order by number";
                SqlDataReader myReader = null;
                myReader = myCommand.ExecuteReader();
                while (myReader.Read())
                {
                    // GetString on a database null throws. That sends control to the catch below
                    // and ends the loop, and the rows not yet read are skipped.
                    MPF.RunSQLScript("insert into ad_table(ext,name) values ('" + EscapeSqlText(myReader.GetString(0).ToString()) +
                                     "','" + EscapeSqlText(myReader.GetString(1)) + "')", false);
                }
                SQLAXL.Close();
                // MPF.nullCleanup runs on ad_table only after every row has been inserted.
                MPF.nullCleanup("ad_table");
            }
            catch
            {
                // Any failure ends with this one message; rows inserted before the failure stay in
                // place.
                MPF.report_error("Make sure the service is running and devices have been added");
            }
            finally
            {
                SQLAXL.Dispose();
            }
        }

        /// <summary>
        /// Follows the same per-device flow as RunAXLNow but reads only extensions stored with the
        /// name 'No Name'. It runs no missing-phone stage and no purge.
        /// </summary>
        private void RunAXLFixMissingNames()
        {
            var CollectMissing = "1";
            ALXRunning = true;
            var sUpdateType = "Name Only";
            var name = "";
            var department = "";
            var sManager = "";
            var sEmail = "";
            var sMobile = "";
            var sHome = "";
            var sTitle = "";
            var sUpn = "";
            var errorText = "Begining AXL Name Looking for Missing Names\r\n\r\n";
            var success = 0;
            var failed = 0;
            var notFound = 0;
            var notFoundDept = 0;
            var CMPassword = "";
            var CMServer = "";
            var CMUser = "";
            var ext = "";

            // The same registry values as RunAXLNow choose the mode and the call-manager account.
            sUpdateType = MyRegKey.GetValue("CMUpdateType").ToString();
            CMUser = MyRegKey.GetValue("CMUser").ToString();
            CMPassword = MPF.base64Decode(MyRegKey.GetValue("CMPassword").ToString());
            CMServer = MyRegKey.GetValue("CMServer").ToString();

            var ignoredExts = new List<string>();
            ignoredExts = MPF.getExtstoIgnore();

            try
            {
                var ax = new AXLLibrary.AXLClass(CMUser, CMPassword, CMServer, MPF.CUCMVer,
                                                 MPF.CUCMAXLAPI, MPF.LogAXL);
                var SQLAXL = new SqlConnection("DATABASE=RALTAVIO;MAX POOL SIZE=100000;SERVER=" + MPF.PServerIP +
                                               ";user id=" + MPF.PServerUser + ";password=" +
                                               MPF.PServerPassword);
                try
                {
                    var myCommand = new SqlCommand {Connection = SQLAXL};
                    SQLAXL.Open();
                    // The match is on the exact stored text 'No Name'; an extension with an empty
                    // or null name is not selected.
                    myCommand.CommandText = "select ext from tapinames_table where name='No Name' order by ext";
                    SqlDataReader myReader = null;
                    myReader = myCommand.ExecuteReader();
                    while (myReader.Read())
                    {
                        name = "";
                        department = "";
                        if (MPF.ExtensionPrepend == true)
                        {
                            ext = MPF.ExtensionPrependString.Trim() + myReader.GetString(0).ToString().Trim();
                        }
                        else
                        {
                            ext = myReader.GetString(0).ToString().Trim();
                        }

                        // As in RunAXLNow, the ignore list is matched against the unprefixed ext
                        // from tapinames_table.
                        if (!ignoredExts.Contains(myReader.GetString(0).ToString().Trim()))
                        {
                            // do name only
                            if (sUpdateType == "Name Only")
                            {
                                // nameupdater
                                try
                                {
                                    // Partition mode looks up the name through the phone device
                                    // first and falls back to the directory number when that gives
                                    // nothing or "No Name".
                                    if (MPF.AXLisPart == true)
                                    {
                                        name = ax.GetASCIINameFromPhone(MPF.getSEPFromPrimartEXT(ext));
                                        Thread.Sleep(1000);
                                        if (String.IsNullOrEmpty(name) || (name.ToUpper() == "NO NAME"))
                                        {
                                            if (MyRegKey.GetValue("E164ASCII").ToString() == "1")
                                            {
                                                name = ax.GetName164(ext);
                                            }
                                            else
                                            {
                                                name = ax.GetName2(ext);
                                            }
                                        }
                                    }
                                    else
                                    {
                                        if (MyRegKey.GetValue("E164ASCII").ToString() == "1")
                                        {
                                            name = ax.GetName164(ext);
                                        }
                                        else
                                        {
                                            name = ax.GetName2(ext);
                                        }

                                        // Pauses for half a second after each directory-number
                                        // lookup.
                                        Thread.Sleep(500);
                                    }
                                    if (String.IsNullOrEmpty(name) == false)
                                    {
                                        // SetTAPINameAXL gets the unprefixed ext as read from
                                        // tapinames_table.
                                        SetTAPINameAXL(myReader.GetString(0).ToString().Trim(), name);
                                        success = (success + 1);
                                        errorText = errorText + "Name Found : " + ext + " - " + name + "\r\n";
                                    }
                                    else
                                    {
                                        notFound = (notFound + 1);
                                    }
                                }

                                catch
                                {
                                    errorText = errorText + "Error on (NameOnly) " + myReader.GetString(0) + "\r\n";
                                    failed = (failed + 1);
                                    notFound = (notFound + 1);
                                }
                            }

                            // full end user details
                            if (sUpdateType == "Full")
                            {
                                try
                                {
                                    var basereturn = "";
                                    if (MPF.AXLisPart == true)
                                    {
                                        basereturn =
                                            ax.GetEndUser2FromEndUserID(
                                                ax.GetEndUserID(MPF.getSEPFromPrimartEXT(ext)));
                                        Thread.Sleep(1000);
                                    }
                                    else
                                    {
                                        basereturn = ax.GetEndUser2(ext);
                                        Thread.Sleep(1000);
                                    }

                                    // The record uses the same ten-field comma layout as in
                                    // RunAXLNow; index 2 is not read.
                                    var basereturnsplit = basereturn.Split(',');
                                    if (MyRegKey.GetValue("CMAXLNameFormat").ToString() == "LAST, FIRST")
                                    {
                                        name = basereturnsplit[1].ToString().Trim() + "," +
                                               basereturnsplit[0].ToString().Trim();
                                    }
                                    else
                                    {
                                        name = basereturnsplit[0].ToString().Trim() + " " +
                                               basereturnsplit[1].ToString().Trim();
                                    }
                                    try
                                    {
                                        try
                                        {
                                            department = basereturnsplit[3].ToString().Trim();
                                        }
                                        catch
                                        {
                                        }
                                        sManager = basereturnsplit[4].ToString().Trim();
                                        try
                                        {
                                            sEmail = basereturnsplit[5].ToString().Trim();
                                        }
                                        catch
                                        {
                                        }
                                        sMobile = basereturnsplit[6].ToString().Trim();
                                        sHome = basereturnsplit[7].ToString().Trim();
                                        sTitle = basereturnsplit[8].ToString().Trim();
                                        sUpn = basereturnsplit[9].ToString().Trim();
                                    }
                                    catch
                                    {
                                    }

                                    // Applies the same five-character minimum as RunAXLNow before
                                    // a Full-mode name is accepted.
                                    if ((String.IsNullOrEmpty(name) == false) && (name.Trim().Length > 4))
                                    {
                                        SetTAPINameAXL(myReader.GetString(0).ToString().Trim(), name);
                                        success = (success + 1);
                                        errorText = errorText + "Name Found : " + ext + " - " + name + "\r\n";
                                    }
                                    else
                                    {
                                        try
                                        {
                                            if (MyRegKey.GetValue("E164ASCII").ToString() == "1")
                                            {
                                                name = ax.GetName164(ext);
                                            }
                                            else
                                            {
                                                name = ax.GetName2(ext);
                                            }
                                            try
                                            {
                                                if (String.IsNullOrEmpty(name) || (name.ToUpper() == "NO NAME"))
                                                {
                                                    name = ax.GetName2(ext);
                                                }
                                            }
                                            catch
                                            {
                                            }
                                            Thread.Sleep(500);
                                        }
                                        catch
                                        {
                                        }

                                        if ((String.IsNullOrEmpty(name) == false) && (name.Trim().Length > 4))
                                        {
                                            SetTAPINameAXL(myReader.GetString(0).ToString().Trim(), name);
                                            success = (success + 1);
                                            errorText = errorText + "Alerting Name Found : " + ext + " - " + name +
                                                        "\r\n";
                                        }
                                        else
                                        {
                                            notFound = (notFound + 1);
                                        }
                                    }
                                    if (String.IsNullOrEmpty(department) == false)
                                    {
                                        if (CollectMissing == "0")
                                        {
                                            AddLocation(myReader.GetString(0).ToString().Trim(), department);
                                            success = (success + 1);
                                            errorText = errorText + "Department Found : " + ext + " - " +
                                                        department + "\r\n";
                                        }
                                        if (String.IsNullOrEmpty(department) == false)
                                        {
                                            // The same delete-then-rebuild of the ad_table row as
                                            // in RunAXLNow, keyed by the prefixed ext.
                                            MPF.RunSQLScript(MPF.PServerIP, MPF.PServerUser, MPF.PServerPassword, "RALTAVIO",
                                                             "delete from ad_table where ext='" + EscapeSqlText(ext) + "'");
                                            if (MPF.GetKey("LDAPAddADFromAXL") == "1")
                                            {
                                                MPF.RunSQLScript(MPF.PServerIP, MPF.PServerUser, MPF.PServerPassword, "RALTAVIO",
                                                                 "insert into ad_table (ext) values ('" + EscapeSqlText(ext) +
                                                                 "')");
                                                MPF.RunSQLScript(MPF.PServerIP, MPF.PServerUser, MPF.PServerPassword, "RALTAVIO",
                                                                 "update ad_table set secretary='', assistant='', name='" +
                                                                 EscapeSqlText(name) + "', department='" + EscapeSqlText(department) +
                                                                 "', manager='" + EscapeSqlText(sManager) + "', email='" + EscapeSqlText(sEmail) +
                                                                 "',mobile='" + EscapeSqlText(sMobile) + "',home='" + EscapeSqlText(sHome) +
                                                                 "',title='" + EscapeSqlText(sTitle) + "',upn='" + EscapeSqlText(sUpn) +
                                                                 "' where ext='" + EscapeSqlText(ext) + "'");
                                            }
                                        }
                                    }
                                    else
                                    {
                                        notFoundDept = (notFoundDept + 1);
                                    }
                                }

                                catch
                                {
                                    errorText = errorText + "Error on (Full) " + ext + " - " + name + " - " +
                                                department + "\r\n";
                                    failed = (failed + 1);
                                    notFound = (notFound + 1);
                                    notFoundDept = (notFoundDept + 1);
                                }
                            }
                        }
                    }
                    SQLAXL.Close();
                }

                catch
                {
                    MPF.report_error("Make sure the service is running and devices have been added");
                }
                finally
                {
                    SQLAXL.Dispose();
                }
                // tell the user we succeded in updating
                MPF.report_info("Successful : " + success + "\r\nNames Not Found : " + notFound +
                                "\r\nDepartments Not Found : " + notFoundDept);
                // This run writes the same namelog.txt path as RunAXLNow.
                MPF.SaveTextToFile(errorText, "namelog.txt");
                MPF.RunSQLScript(MPF.PServerIP, MPF.PServerUser, MPF.PServerPassword, "RALTAVIO",
                                 "update devices_table set name = (select name from tapinames_table where ext=devices_table.number) where (select name from tapinames_table where ext=devices_table.number) is not null");
            }

            catch
            {
            }

            // ALXRunning goes back to false here, whether the run finished or stopped at an
            // exception.
            ALXRunning = false;
        }

        /// <summary>
        /// Counts the TAPI lines whose name contains the given address as a substring. It returns 0
        /// when none match, and if enumeration throws it returns the count reached so far.
        /// </summary>
        private int lineCountonSEP(string address)
        {
            var myreturn = 0;
            try
            {
                foreach (TapiLine tal in tapiManager.Lines)
                {
                    if (tal.Name.Contains(address))
                    {
                        myreturn = (myreturn + 1);
                    }
                }
            }
            catch
            {
            }
            return myreturn;
        }

        /// <summary>
        ///     If there is a shared line on a sep lets try and figure out which one is the actual primary ext
        /// </summary>
        private void SetPrimaryExtDepreciated()
        {
            // Removes the fixed namespace prefix from the AXL API string so that the rest parses
            // as a version number for the comparison below.
            var a = MPF.CUCMAXLAPI;
            var CCMXMLapi = a.Replace("http://www.cisco.com/AXL/API/", "");
            var addresses = new List<string>();
            MPF.report_info("Starting primary extension lookup");
            try
            {
                // Only a registry value of "1" turns phone messages on; a registry error leaves
                // MPF.EnablePhoneMessages as it was, and this code never sets it back to false.
                if (MyRegKey.GetValue("EnablePhoneMessages").ToString() == "1")
                {
                    MPF.EnablePhoneMessages = true;
                }
            }

            catch
            {
            }
            if (MPF.EnablePhoneMessages == true)
            {
                PhoneMessageTimer.Enabled = true;
                MPF.report_info("Phone Messaging is now enabled");
            }

            // The connection stays open while the address loop runs and is disposed in the
            // finally, after the fix-up SQL.
            var SQLSharedLine = new SqlConnection("DATABASE=RALTAVIO;MAX POOL SIZE=100000;SERVER=" + MPF.PServerIP +
                                                  ";user id=" + MPF.PServerUser + ";password=" +
                                                  MPF.PServerPassword);
            var myCommand = new SqlCommand();
            var ipAddress = "";
            var extfromSEP = "";
            var partfromEXT = "";
            var risStatus = "";
            string realTimeBack;
            string allowHTTP;
            var screenmsg = "Phones without httpd service enabled (No Screen Messages) \r\n\r\n";
            var phoneMessageretrytimertext = "";
            var allsheep = "";
            var updatecommand = "";

            try
            {
                // ax uses the CMUser account for the lookups here; axAdmin uses the CCMAdmin
                // account.
                var ax = new AXLLibrary.AXLClass(MyRegKey.GetValue("CMUser").ToString(),
                                                 MPF.base64Decode(MyRegKey.GetValue("CMPassword").ToString()),
                                                 MyRegKey.GetValue("CMServer").ToString(), MPF.CUCMVer,
                                                 MPF.CUCMAXLAPI, MPF.LogAXL);
                var axAdmin = new AXLLibrary.AXLClass(MyRegKey.GetValue("CCMAdminUser").ToString(),
                                                      MPF.base64Decode(MyRegKey.GetValue("CCMAdminPassword").ToString()),
                                                      MyRegKey.GetValue("CMServer").ToString(),
                                                      MPF.CUCMVer, MPF.CUCMAXLAPI, MPF.LogAXL);
                try
                {
                    // The extension mobility text is used only for substring checks. If it cannot
                    // be fetched it becomes empty, and then no address is treated as extension
                    // mobility.
                    allsheep = ax.GetExtensionMobility();
                }

                catch
                {
                    allsheep = "";
                }

                SQLSharedLine.Open();
                myCommand.Connection = SQLSharedLine;

                // Each distinct address appears once, and the park device entry is left out.
                myCommand.CommandText =
                    "select address from sharedlines_table where address <> 'CtiParkDevice' group by address";

                SqlDataReader myReader = null;
                myReader = myCommand.ExecuteReader(); // execute the query

                while (myReader.Read()) // start a loop
                {
                    try
                    {
                        // The address is stored before any lookup, so the 3 o'clock scan covers it
                        // even when its lookup fails.
                        addresses.Add(myReader.GetString(0).ToString());
                        // An address that appears in the mobility text gets the marker "EM". The
                        // finally block replaces that marker with the extension found in
                        // parentheses in the name column.
                        if (allsheep.Contains(myReader.GetString(0).ToString()))
                        {
                            extfromSEP = "";
                            extfromSEP = "EM";
                        }

                        else
                        {
                            extfromSEP = "";
                            // The count starts at 2, so if counting or the Int16 conversion fails,
                            // the address goes down the multi-line AXL path.
                            Int16 shareLines = 2;

                            try
                            {
                                shareLines =
                                    Convert.ToInt16(lineCountonSEP(myReader.GetString(0).ToString()));
                            }

                            catch
                            {
                            }

                            // More than one TAPI line on the device calls for an AXL lookup; a
                            // count of 0 or 1 uses MPF.getSingleLineExtFromSEP instead.
                            if (shareLines > 1)
                            {
                                // A remaining version such as "8.5" parses to 8.5, which is
                                // greater than 7, so GetPhone85 is used; 7 or lower reads the
                                // phone record and then its line.
                                if (Convert.ToDouble(CCMXMLapi) > 7)
                                {
                                    extfromSEP = (ax.GetPhone85(myReader.GetString(0).ToString()));
                                }

                                else
                                {
                                    try
                                    {
                                        string phonereturn;
                                        var ipPhone = myReader.GetString(0).ToString();
                                        phonereturn = (ax.GetPhone(ipPhone));
                                        extfromSEP = (ax.GetLine(phonereturn));
                                    }

                                    catch (Exception ex)
                                    {
                                        // A failure in the older two-step lookup is reported with
                                        // its message only, and extfromSEP stays empty.
                                        MPF.report_error(ex.Message.ToString());
                                    }
                                }
                            }

                            else
                            {
                                extfromSEP = (MPF.getSingleLineExtFromSEP(myReader.GetString(0).ToString()));
                            }
                        }
                    }

                    catch
                    {
                        extfromSEP = "";
                    }

                    try
                    {
                        // The partition is looked up only in partition mode, from the phone record
                        // of the address.
                        if (MPF.AXLisPart)
                        {
                            partfromEXT = (ax.GetPart(ax.GetPhone(myReader.GetString(0).ToString())));
                        }
                    }

                    catch
                    {
                        partfromEXT = "";
                    }

                    // An empty result leaves the address alone here. The rows still without a
                    // primary extension are filled by the fix-up SQL in the finally block.
                    if (String.IsNullOrEmpty(extfromSEP) == false)
                    {
                        updatePrimaryExt(myReader.GetString(0).ToString(), extfromSEP);
                        try
                        {
                            if (MPF.AXLisPart)
                            {
                                // Each entry ties extension, address and partition together in
                                // MPF.allPartition.
                                MPF.allPartition.Add(new MPF.UserPartition(extfromSEP, myReader.GetString(0).ToString(), partfromEXT));
                            }
                        }
                        catch
                        {}
                    }
                }
                SQLSharedLine.Close(); // close connection
            }

            catch (Exception ex)
            {
                // An exception here ends the address loop, and the fix-up SQL in the finally block
                // still runs.
                var st = new StackTrace(ex, true);
                var error = ("SetPrimaryExt: An Error was trapped in RALTAVIO Tapi Service." + "\r\n" +
                             st.GetFrame(0).GetMethod().Name + "\r\n" + ex.Message.ToString() + "Line: " +
                             st.GetFrame(0).GetFileLineNumber() + "Column: " +
                             st.GetFrame(0).GetFileColumnNumber());
            }
            finally
            {
                // For EM rows, the primary extension becomes the text between the first "(" and
                // the first ")" of name. For example, "Line (2001)" gives "2001".
                MPF.RunSQLScript(MPF.PServerIP, MPF.PServerUser, MPF.PServerPassword, "RALTAVIO",
                                 "update sharedlines_table set primaryext = SUBSTRING(name,CHARINDEX('(',name)+1, CHARINDEX(')',name) - CHARINDEX('(',name)-1) where primaryext='EM'");
                // Rows whose address contains SEP and that still have no primary extension fall
                // back to their own ext.
                MPF.RunSQLScript(MPF.PServerIP, MPF.PServerUser, MPF.PServerPassword, "RALTAVIO",
                                 "update sharedlines_table set primaryext = ext where primaryext is null and address like '%SEP%'");
                // Any row still without a primary extension after the two steps above takes its
                // own ext.
                MPF.RunSQLScript(MPF.PServerIP, MPF.PServerUser, MPF.PServerPassword, "RALTAVIO",
                                 "update sharedlines_table set primaryext = ext where primaryext is null");
                // registeredphones_table takes its ext from one matching shared-line row per
                // device name, found with top 1. If no row matches, the ext becomes null.
                MPF.RunSQLScript(MPF.PServerIP, MPF.PServerUser, MPF.PServerPassword, "RALTAVIO",
                                 "update registeredphones_table set ext = (select top 1 primaryext from sharedlines_table where address = registeredphones_table.name)");
                SQLSharedLine.Dispose();
            }

            MPF.report_info("Finished primary extension lookup");


            try
            {
                // The timer is switched on here even when phone messages are off.
                if (PhoneMessageTimer.Enabled == false)
                {
                    PhoneMessageTimer.Enabled = true;
                }
                // The RisPort queries use the CCMAdmin account.
                var ax = new AXLLibrary.AXLClass(MyRegKey.GetValue("CCMAdminUser").ToString(),
                                                 MPF.base64Decode(MyRegKey.GetValue("CCMAdminPassword").ToString()),
                                                 MyRegKey.GetValue("CMServer").ToString(), MPF.CUCMVer,
                                                 MPF.CUCMAXLAPI, MPF.LogAXL);

                // The scan runs only when this method is called during hour 3 of local time, and
                // it uses the addresses collected in the first stage.
                if (MPF.EnablePhoneMessages == true)
                {
                    // 3am scan for sep ip's
                    if (DateTime.Now.Hour == 3)
                    {
                        MPF.report_info("Begining scan for all IP phone TCP/IP Addresses");
                        try
                        {
                            // The try surrounds the whole loop, so one exception ends the scan for
                            // all the addresses that remain.
                            foreach (var line in addresses)
                            {
                                // The reply has comma-separated fields: status, IP address, a
                                // Yes/No realtime flag and an HTTP flag. A reply with fewer than
                                // four fields throws and ends the scan.
                                var strreturn = ax.GetRisPortFromSEP(line).Split(',');
                                risStatus = strreturn[0].ToString();
                                ipAddress = strreturn[1].ToString();
                                realTimeBack = strreturn[2].ToString();
                                allowHTTP = strreturn[3].ToString();
                                // An "Error" status puts the address on the retry list reported
                                // below, and no row is written for it.
                                if (risStatus != "Error")
                                {
                                    // A phone whose flag is not "Yes" is listed in screenmsg and
                                    // gets no registeredphones_table row.
                                    if (realTimeBack != "Yes")
                                    {
                                        screenmsg = screenmsg + line + "\r\n";
                                    }
                                    else
                                    {
                                        // Text before a "+" is cut off while the "+" is kept. For
                                        // example, "9+2001" gives "+2001".
                                        extfromSEP = MPF.GetDeviceExtFromAddressSQL(line);
                                        if (extfromSEP.Contains("+"))
                                        {
                                            extfromSEP = extfromSEP.Substring(extfromSEP.IndexOf('+'));
                                        }
                                        // When MPF.ArCurLine returns false, the phone's row is
                                        // replaced: deleted by name, then inserted again with the
                                        // new values.
                                        if (MPF.ArCurLine(extfromSEP, line, ipAddress) == false)
                                        {
                                            MPF.RunSQLScript(MPF.PServerIP, MPF.PServerUser, MPF.PServerPassword,
                                                             "RALTAVIO", "delete from registeredphones_table where name='" +
                                                                    EscapeSqlText(line) + "'");
                                            updatecommand =
                                                "insert into registeredphones_table(ext,name,ipaddr,httpd,reg) values ('" +
                                                EscapeSqlText(extfromSEP) + "','" + EscapeSqlText(line) + "','" + EscapeSqlText(ipAddress) + "','" + EscapeSqlText(realTimeBack) + "','" +
                                                EscapeSqlText(allowHTTP) + "')";
                                            MPF.RunSQLScript(MPF.PServerIP, MPF.PServerUser, MPF.PServerPassword,
                                                             "RALTAVIO", updatecommand);
                                        }
                                    }
                                }
                                else
                                {
                                    phoneMessageretrytimertext = phoneMessageretrytimertext + line + "\r\n";
                                }
                                // Each address waits four seconds, so scanning 100 addresses takes
                                // at least 400 seconds.
                                Thread.Sleep(4000);
                            }
                        }


                        catch
                        {
                        }
                    }
                }

                if (MPF.EnablePhoneMessages == true)
                {
                    if (String.IsNullOrEmpty(phoneMessageretrytimertext) == false)
                    {
                        MPF.report_error("CM failed to return ip address information for some of your phones.  This can be caused by the phones being off, a busy CM, or the default number of RisPort queries allowed per minute being too low.  They will be attempted again at the next interval.  Errors in the RisPort Service rights were detected for\r\n\r\n" + phoneMessageretrytimertext);
                    }
                    // screenmsg is reported whenever messages are enabled, even when it holds only
                    // its heading.
                    MPF.report_info(screenmsg);
                }
            }

            catch (Exception ex)
            {
                var st = new StackTrace(ex, true);
                var error = ("SetPrimaryExt Stage 2: An Error was trapped in RALTAVIO Tapi Service." + "\r\n" +
                             st.GetFrame(0).GetMethod().Name + "\r\n" + ex.Message.ToString() + "Line: " +
                             st.GetFrame(0).GetFileLineNumber() + "Column: " +
                             st.GetFrame(0).GetFileColumnNumber());
            }
        }

        /// <summary>
        /// Builds a new client on each call from the current CMUser registry values, so a change in
        /// the registry takes effect on the next call.
        /// </summary>
        private AXLLibrary.AXLClass AXLUser()
        {
            return new AXLLibrary.AXLClass(MyRegKey.GetValue("CMUser").ToString(), MPF.base64Decode(MyRegKey.GetValue("CMPassword").ToString()),
                                           MyRegKey.GetValue("CMServer").ToString(), MPF.CUCMVer, MPF.CUCMAXLAPI, MPF.LogAXL);
        }

        private void HLOGInAXL(string extension)
        {
            try
            {
                // The hunt-group login goes to the phone device that MPF.getSEPFromPrimartEXT
                // finds for the extension. Errors are reported and not thrown.
                AXLUser().HLOGIn(MPF.getSEPFromPrimartEXT(extension));
                MPF.report_info("Hunt Group Login for " + extension);
            }
            catch (Exception ex)
            {
                MPF.report_error("HLOGInAXL: An Error was trapped in RALTAVIO Tapi Service.\r\n" + ex.Message);
            }
        }

        private void HLOGOutAXL(string extension)
        {
            try
            {
                // The logout mirrors HLOGInAXL: same device lookup, same reporting of errors.
                AXLUser().HLOGOut(MPF.getSEPFromPrimartEXT(extension));
                MPF.report_info("Hunt Group Logout for " + extension);
            }
            catch (Exception ex)
            {
                MPF.report_error("HLOGOutAXL: An Error was trapped in RALTAVIO Tapi Service.\r\n" + ex.Message);
            }
        }

        /// <summary>
        ///     AXL poll: DND of every phone and Call Forward All of every line, shown in status_table as DND / PHONE FWD
        /// </summary>
        private void RunAXLFunctions(object state)
        {
            try
            {
                // The object parameter fits a timer callback; it is not read.
                var ax = AXLUser();
                // The reply is cut into rows at each "</row>"; empty pieces are dropped.
                foreach (var row in ax.GetDNDAll().Split(new[] {"</row>"}, StringSplitOptions.RemoveEmptyEntries))
                {
                    // The DND row names a phone device, and MPF.getPrimaryLineForSep maps it to
                    // its primary extension; an empty result skips the row.
                    var ext = MPF.getPrimaryLineForSep(MPF.GetStringInBetween("<name>", "</name>", row)[0]);
                    // A dndstatus of "t" means DND. Any other value means not in DND.
                    var dnd = MPF.GetStringInBetween("<dndstatus>", "</dndstatus>", row)[0] == "t" ? "DND" : "";
                    // The status table is written only when MPF.ArCurDevDND returns false for this
                    // extension and value.
                    if (ext != "" && !MPF.ArCurDevDND(ext, dnd))
                    {
                        // Clearing DND touches only rows whose status is DND, so any other status
                        // the extension has stays as it is.
                        MPF.RunSQLScript(MPF.PServerIP, MPF.PServerUser, MPF.PServerPassword, "RALTAVIO", dnd == "DND"
                            ? "update status_table set status='DND' where exten='" + EscapeSqlText(ext) + "'"
                            : "update status_table set status='IN' where status='DND' and exten='" + EscapeSqlText(ext) + "'");
                    }
                }
                // The list starts with "" so the NOT IN list below is never empty. With no
                // forwards it becomes "('')"; with two it is "('','2001','2002')".
                var forwarded = new List<string> {""};
                foreach (var row in ax.GetCFWDALL().Split(new[] {"</row>"}, StringSplitOptions.RemoveEmptyEntries))
                {
                    // Forward-all rows are keyed by directory number, not by phone device.
                    var ext = MPF.GetStringInBetween("<dnorpattern>", "</dnorpattern>", row)[0];
                    var fwd = MPF.GetStringInBetween("<cfadestination>", "</cfadestination>", row)[0];
                    forwarded.Add(ext);
                    // The status becomes PHONE FWD, with the destination in notes, only when
                    // MPF.ArCurDevFWD returns false.
                    if (ext != "" && !MPF.ArCurDevFWD(ext, fwd))
                    {
                        MPF.RunSQLScript(MPF.PServerIP, MPF.PServerUser, MPF.PServerPassword, "RALTAVIO",
                            "update status_table set status='PHONE FWD', notes='" + EscapeSqlText(fwd) + "' where exten='" + EscapeSqlText(ext) + "'");
                    }
                }
                // Extensions still marked PHONE FWD that are not forwarded any more go back to IN,
                // and their notes are cleared.
                MPF.RunSQLScript(MPF.PServerIP, MPF.PServerUser, MPF.PServerPassword, "RALTAVIO",
                    "update status_table set status='IN', notes='' where status='PHONE FWD' and exten not in ('" + string.Join("','", forwarded.ConvertAll(EscapeSqlText)) + "')");
                // In memory, FWD is cleared for each device whose Ext is missing from this pass's
                // forward list.
                MPF.CurrentDevices.ForEach(d => { if (!forwarded.Contains(d.Ext)) d.FWD = ""; });
            }
            catch (Exception ex)
            {
                MPF.report_error("RunAXLFunctions: An Error was trapped in RALTAVIO Tapi Service.\r\n" + ex.Message);
            }
        }

        /// <summary>
        ///     Hunt group login state of each phone (HLOGStatusGather), kept in unifiedstatus_table with source HLOG
        /// </summary>
        private void RunAXLHlogStatus()
        {
            try
            {
                // Builds a new AXL client for this pass and splits the hunt status reply into
                // rows.
                foreach (var row in AXLUser().GetHuntStatus().Split(new[] {"</row>"}, StringSplitOptions.RemoveEmptyEntries))
                {
                    var sep = MPF.GetStringInBetween("<name>", "</name>", row)[0];
                    // An hlog value of "t" means "Logged In"; any other value means "Logged Out".
                    var hlog = MPF.GetStringInBetween("<hlog>", "</hlog>", row)[0] == "t" ? "Logged In" : "Logged Out";
                    // Backslashes are removed from the directory number, so "\+2001" becomes
                    // "+2001". The raw row is passed along with source "HLOG".
                    MPF.unifiedP(MPF.GetStringInBetween("<dnorpattern>", "</dnorpattern>", row)[0].Replace("\\", ""), sep, hlog, "", "HLOG", "", row);
                }
            }
            catch (Exception ex)
            {
                MPF.report_error("RunAXLHlogStatus: An Error was trapped in RALTAVIO Tapi Service.\r\n" + ex.Message);
            }
        }

        /// <summary>
        ///     Hunt pilots from CM into huntstatus_table, and a PerfMon session with their counters for ProcessHuntPerf
        /// </summary>
        private void RunAXLHuntPilots()
        {
            try
            {
                // This admin client is built with AXL logging off and serves only the PerfMon
                // calls.
                var ax = new AXLLibrary.AXLClass(MyRegKey.GetValue("CCMAdminUser").ToString(), MPF.base64Decode(MyRegKey.GetValue("CCMAdminPassword").ToString()),
                                                 MyRegKey.GetValue("CMServer").ToString(), MPF.CUCMVer, MPF.CUCMAXLAPI, false);
                // The pilot list and the optional PerfMon session are fetched before
                // huntstatus_table is emptied, so a failure in either leaves the table as it was.
                var pilots = AXLUser().GetHuntPilots("").Split(new[] {"</row>"}, StringSplitOptions.RemoveEmptyEntries);
                // A new session is opened only when HuntStatusPerformance is "1"; otherwise sess
                // is empty and no counters are added.
                var sess = MyRegKey.GetValue("HuntStatusPerformance").ToString() == "1" ? ax.GetPerfSession() : "";
                // The table is rebuilt from scratch on each run: cleared here, then refilled one
                // pilot at a time.
                MPF.RunSQLScript(MPF.PServerIP, MPF.PServerUser, MPF.PServerPassword, "RALTAVIO", "delete from huntstatus_table");
                foreach (var row in pilots)
                {
                    var number = MPF.GetStringInBetween("<dnorpattern>", "</dnorpattern>", row)[0];
                    // Rows with no directory number are skipped and get neither a table row nor
                    // counters.
                    if (number == "")
                    {
                        continue;
                    }
                    var name = MPF.GetStringInBetween("<name>", "</name>", row)[0];
                    MPF.RunSQLScript(MPF.PServerIP, MPF.PServerUser, MPF.PServerPassword, "RALTAVIO",
                        "insert into huntstatus_table(name,number) values ('" + EscapeSqlText(name) + "','" + EscapeSqlText(number) + "')");
                    if (sess != "")
                    {
                        // Each pilot gets pilot counters keyed by its number and hunt-list
                        // counters keyed by its name, all in the new session.
                        ax.AddPerfHuntPilotCounters(MyRegKey.GetValue("CMServer").ToString(), sess, number);
                        ax.AddPerfHuntListCounters(MyRegKey.GetValue("CMServer").ToString(), sess, name);
                    }
                }
                // The previous session is closed only after the new one has been filled, and then
                // MPF.PSession is pointed at the new one, which may be empty.
                if (MPF.PSession != "")
                {
                    ax.ClosePerfSession(MPF.PSession);
                }
                MPF.PSession = sess;
            }
            catch (Exception ex)
            {
                MPF.report_error("RunAXLHuntPilots: An Error was trapped in RALTAVIO Tapi Service.\r\n" + ex.Message);
            }
        }

        /// <summary>
        /// Doubles each single quote so the value can sit inside a quoted SQL literal. For example,
        /// "O'Neil" becomes "O''Neil", and null is returned unchanged.
        /// </summary>
        private static string EscapeSqlText(string value)
        {
            return value == null ? null : value.Replace("'", "''");
        }
    }
}
