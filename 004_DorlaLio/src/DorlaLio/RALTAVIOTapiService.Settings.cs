/*
 * Loads the service's settings from the registry into shared MPF fields, applies SQL patch scripts
 * embedded as resources, works out the AXL API version from the installed TSP, and loads and
 * maintains working data in the RALTAVIO SQL Server database. The SQL methods build their
 * connection strings from MPF.PServerIP, PServerUser and PServerPassword, and getRegSettings is
 * what fills those fields, so the settings must be loaded before any database work. Other shared
 * state is MyRegKey, the redirectRules and cidBlockVisible lists, and tapiManager. Most methods
 * catch their own exceptions and either report them through MPF.report_error or drop them, so a
 * failure usually leaves fields and lists at their previous or partly loaded contents instead of
 * stopping the service.
 */
using JulMar.Atapi;
using Microsoft.Win32;
using System;
using System.Data.SqlClient;
using System.Diagnostics;
using System.Net.NetworkInformation;
using System.Threading.Tasks;

namespace DorlaLio
{
    public partial class RALTAVIOTapiService : System.ServiceProcess.ServiceBase
    {

        #region service Methods
        /// <summary>
        /// Joins the machine's host name and its DNS domain with a dot, so host "srv1" in domain
        /// "corp.local" gives "srv1.corp.local". If reading the network properties throws, the
        /// error is dropped and the initial value is returned unchanged.
        /// </summary>
        private string getmyHostName()
        {
            string hName = "";
            try
            {
                IPGlobalProperties computerProperties = IPGlobalProperties.GetIPGlobalProperties();
                string hostName = computerProperties.HostName;
                string domainName = computerProperties.DomainName; 
                hName = hostName + "." + domainName;
            }
            catch 
            {
                
            }
            return hName;
        }

        /// <summary>
        /// Writes the default only when the name is absent from MyRegKey, so an existing value is
        /// never overwritten, whatever it holds. A failed write is reported with its stack
        /// position, while a failure of the lookup itself falls to the outer catch and is dropped
        /// silently.
        /// </summary>
        private void CheckKey(string keyname, string defaultkeyvalue) {
            try
            {
                if (MyRegKey.GetValue(keyname) == null) {
                    try
                    {
                        MyRegKey.SetValue(keyname, defaultkeyvalue);
                    }
                    catch (Exception Ex)
                    {
                        // The trace is built with file information so the frame can give a line
                        // and column; without symbol files both come back as 0.
                        System.Diagnostics.StackTrace trace = new System.Diagnostics.StackTrace(Ex, true);
                        string strErrMsg = "CheckKey: An Error was trapped in BOC Phone System Settings.\r\n" + Ex.Source.ToString() + "\r\n";
                        strErrMsg += trace.GetFrame(0).GetMethod().Name + "\r\n" + Ex.Message.ToString() + "\r\n";
                        // Line and Column are appended with no separator between them, so a report
                        // ends like "Line: 12Column: 5".
                        strErrMsg += "Line: " + trace.GetFrame(0).GetFileLineNumber();
                        strErrMsg += "Column: " + trace.GetFrame(0).GetFileColumnNumber();
                        MPF.report_error(strErrMsg);
                    }
                }
            }
            catch
            {

            }
        }

        /// <summary>
        /// Copies registry values into MPF fields in the order written. Each read calls ToString on
        /// GetValue's result, so a missing value throws a NullReferenceException. The outer catch
        /// then ends the load at that point: fields already read keep their new values and every
        /// later field is left as it was. Only JidPrepend and the last three flags have their own
        /// try, so a missing one of those does not stop the reads after it.
        /// </summary>
        private void getRegSettings() {
            try
            {
                MPF.PServerType = MyRegKey.GetValue("ServerType").ToString();
                MPF.PServerIP = MyRegKey.GetValue("ServerIP").ToString();
                MPF.PServerUser = MyRegKey.GetValue("ServerUser").ToString();
                // The stored password goes through MPF.base64Decode before use; CUPSPassword and
                // ProxyPassword are read the same way.
                MPF.PServerPassword = MPF.base64Decode(MyRegKey.GetValue("ServerPassword").ToString());
                
                MPF.PParkTimeout = MyRegKey.GetValue("ParkTimeOut").ToString();
                MPF.PVMPrepend = MyRegKey.GetValue("VMPrepend").ToString();
                // For these two-way flags, only the exact text "1" turns the flag on; any other
                // text, such as "true" or "yes", turns it off.
                if (MyRegKey.GetValue("ForwardInternal").ToString().Equals("1"))
                {
                    MPF.ForwardInternal = true;
                }
                else
                {
                    MPF.ForwardInternal = false;
                }
                if (MyRegKey.GetValue("NightlyRestart").ToString().Equals("1"))
                {
                    MPF.NightlyRestart = true;
                }
                else
                {
                    MPF.NightlyRestart = false;
                }
                MPF.Email911 = MyRegKey.GetValue("Email911").ToString();
                MPF.IpPhoneField = MyRegKey.GetValue("LDAPIPPhoneField").ToString();
                MPF.LdapCustomField = MyRegKey.GetValue("LDAPCustomField").ToString();
                MPF.UseCUPS = MyRegKey.GetValue("UseCUPS").ToString();
                MPF.CUPSJid = MyRegKey.GetValue("CUPSJid").ToString();
                MPF.CUPSPassword = MPF.base64Decode(MyRegKey.GetValue("CUPSPassword").ToString());
                MPF.CUPSJidType = MyRegKey.GetValue("CUPSJidType").ToString();
                if (MyRegKey.GetValue("AXLisPart").ToString().Equals("1"))
                {
                    MPF.AXLisPart = true;
                }
                else
                {
                    MPF.AXLisPart = false;
                }
                MPF.AXLPart = MyRegKey.GetValue("AXLPart").ToString();
                if (MyRegKey.GetValue("ExtensionPrepend").ToString().Equals("1"))
                {
                    MPF.ExtensionPrepend = true;
                }
                else
                {
                    MPF.ExtensionPrepend = false;
                }
                MPF.ExtensionPrependString = MyRegKey.GetValue("ExtensionPrependString").ToString();
                // This flag works the other way round: only "0" turns it off. Any other value
                // turns it on and also turns EnableSockets on.
                if (MyRegKey.GetValue("EnablePhoneMessages").ToString().Equals("0"))
                {
                    MPF.EnablePhoneMessages = false;
                }
                else
                {
                    MPF.EnablePhoneMessages = true;
                    MPF.EnableSockets = true;
                }
                MPF.ProxyEnabled = MyRegKey.GetValue("ProxyEnabled").ToString();
                MPF.ProxyServer = MyRegKey.GetValue("ProxyServer").ToString();
                MPF.ProxyPort = MyRegKey.GetValue("ProxyPort").ToString();
                MPF.ProxyUser = MyRegKey.GetValue("ProxyUser").ToString();
                MPF.ProxyDomain = MyRegKey.GetValue("ProxyDomain").ToString();
                MPF.ProxyPassword = MPF.base64Decode(MyRegKey.GetValue("ProxyPassword").ToString());
                MPF.LDAPPhotos = MyRegKey.GetValue("LDAPPhotos").ToString();
                MPF.LDAPPhotoField = MyRegKey.GetValue("LDAPPhotoField").ToString();
                MPF.EmergencyNumber = MyRegKey.GetValue("EmergencyNumber").ToString();
                if (MyRegKey.GetValue("NotifyPM").ToString().Equals("1"))
                {
                    MPF.NotifiyonFailedMessage = true;
                }
                else
                {
                    MPF.NotifiyonFailedMessage = false;
                }
                MPF.InternationalDialCode = MyRegKey.GetValue("InternationalDialCode").ToString();
                MPF.InternationalIgnore = MyRegKey.GetValue("InternationalIgnore").ToString();

                // EnableSockets is set true here whatever EnablePhoneMessages held, so the sockets
                // flag is on whenever the load gets this far.
                MPF.EnableSockets = true;


                MPF.SocketPort = MyRegKey.GetValue("SocketPort").ToString();


                // From here on, several flags are only ever switched on. A value other than "1"
                // leaves the field holding whatever it already had, so clearing one of these in
                // the registry does not turn it off during the same run.
                if (MyRegKey.GetValue("ADSearching").ToString().Equals("1"))
                {
                    MPF.ADSearching = true;
                }

                // LDAPExactPhone is set both ways, unlike the one-way flags around it.
                if (MyRegKey.GetValue("LDAPExactPhone").ToString().Equals("1"))
                {
                    MPF.LDAPExactPhone = true;
                }
                else
                {
                    MPF.LDAPExactPhone = false;
                }

                if (MyRegKey.GetValue("LDAPGetDisabled").ToString().Equals("1"))
                {
                    MPF.LDAPGetDisabled = true;
                }

                if (MyRegKey.GetValue("UseAXLForward").ToString().Equals("1"))
                {
                    MPF.UseAXLForward = true;
                }
                if (MyRegKey.GetValue("NoGroupPageOnPhone").ToString().Equals("1"))
                {
                    MPF.NoPageOnPhone = true;
                }
                // The value is trimmed of surrounding whitespace. A missing JidPrepend is ignored
                // here, so the reads after it still run.
                try
                {
                    MPF.JidPrepend = MyRegKey.GetValue("JidPrepend").ToString().Trim();
                }
                catch
                {

                }
                if (MyRegKey.GetValue("PhoneMessageDebug").ToString().Equals("1"))
                {
                    MPF.PhoneMessageDebug = true;
                }
                if (MyRegKey.GetValue("ADGetContacts").ToString().Equals("1"))
                {
                    MPF.ADGetContacts = true;
                }
                if (MyRegKey.GetValue("LogAXLErrors").ToString().Equals("1"))
                {
                    MPF.LogAXL = true;
                }
                
                // GABCustom is not wrapped in its own try, so a missing value here skips the
                // HLOGStatusGather flag and the three reads that follow.
                MPF.GABCustoms = MyRegKey.GetValue("GABCustom").ToString();

                if (MyRegKey.GetValue("HLOGStatusGather").ToString().Equals("1"))
                {
                    MPF.HlogStatusGather = true;
                }

                // Each of the last three reads has its own try, so a missing one is skipped
                // without affecting the next. IgnorePlusOnDial is one-way, while the two XMPP
                // flags below are set both ways.
                try
                {
                    if (MyRegKey.GetValue("IgnorePlusOnDial").ToString().Equals("1"))
                    {
                        MPF.IgnorePlusOnDial = true;
                    }
                }
                catch
                {
                
                }
                try
                {
                    if (MyRegKey.GetValue("XMPPV2Status").ToString().Equals("1"))
                    {
                        MPF.v2xmppmode = true;
                    }
                    else
                    {
                        MPF.v2xmppmode = false;
                    }
                }
                catch
                {

                }
                try
                {
                    if (MyRegKey.GetValue("XMPPPhoneDNDTop").ToString().Equals("1"))
                    {
                        MPF.phonedndtopmost = true;
                    }
                    else
                    {
                        MPF.phonedndtopmost = false;
                    }
                }
                catch
                {

                }
            }
            catch
            {

            }
        }

        /// <summary>
        /// Runs SQL scripts embedded as resources against MPF.PServerIP using the stored
        /// credentials. Each script has its own try, so a missing resource or a failing script is
        /// skipped silently and the next one still runs. Every numbered script is attempted on each
        /// call, whether or not it was applied before.
        /// </summary>
        private void SQL_patches() {
            try
            {
                #region v3.0.75.0
                try
                {
                    // Sets the EnableSockets registry value to "1" before any script runs; a
                    // failed write is ignored.
                    MyRegKey.SetValue("EnableSockets", "1");
                }
                catch
                {

                }
                #endregion

                #region v3.0.41

                try
                {
                    string REGquery2;
                    // Script names are built from the counter, so i = 12 loads
                    // "DorlaLio.scripts.sqlpatch12.txt". The order of runs is 10–39 against master
                    // first, then 1–9, 39–130 and 130–590 against RALTAVIO.
                    for (int i = 10; i <= 39; i++)
                    {
                        try
                        {



                            REGquery2 = MPF.GetResource("DorlaLio.scripts.sqlpatch" + i.ToString() + ".txt");
                            // Each numbered script goes to MPF.RunSQLScript as one text, with the
                            // target database named by the fifth argument.
                            MPF.RunSQLScript(System.Convert.ToString(MPF.PServerIP), System.Convert.ToString(MPF.PServerUser), System.Convert.ToString(MPF.PServerPassword), "master", REGquery2);




                        }
                        catch
                        {

                        }
                    }
                    // Scripts 1 to 9 target RALTAVIO and run only after all the master scripts
                    // above have been tried.
                    for (int ii = 1; ii <= 9; ii++)
                    {
                        try
                        {



                            REGquery2 = MPF.GetResource("DorlaLio.scripts.sqlpatch" + ii.ToString() + ".txt");
                            MPF.RunSQLScript(System.Convert.ToString(MPF.PServerIP), System.Convert.ToString(MPF.PServerUser), System.Convert.ToString(MPF.PServerPassword), "RALTAVIO", REGquery2);




                        }
                        catch
                        {

                        }
                    }
                    //39 and above
                    for (int ii = 39; ii <= 130; ii++)
                    {
                        try
                        {



                            // This range starts again at 39, so sqlpatch39 runs here against
                            // RALTAVIO after it has already been run against master.
                            REGquery2 = MPF.GetResource("DorlaLio.scripts.sqlpatch" + ii.ToString() + ".txt");
                            MPF.RunSQLScript(System.Convert.ToString(MPF.PServerIP), System.Convert.ToString(MPF.PServerUser), System.Convert.ToString(MPF.PServerPassword), "RALTAVIO", REGquery2);




                        }
                        catch
                        {

                        }
                    }
                    //130 and above
                    for (int t = 130; t <= 590; t++)
                    {
                        try
                        {



                            // This range starts at 130, so sqlpatch130 is run a second time
                            // against RALTAVIO. Numbers up to 590 are tried, and any number
                            // without a resource just falls into the catch.
                            REGquery2 = MPF.GetResource("DorlaLio.scripts.sqlpatch" + t.ToString() + ".txt");
                            MPF.RunSQLScript(System.Convert.ToString(MPF.PServerIP), System.Convert.ToString(MPF.PServerUser), System.Convert.ToString(MPF.PServerPassword), "RALTAVIO", REGquery2);




                        }
                        catch
                        {

                        }
                    }

                }
                catch
                {

                }
                try
                {
                    // Splits the resource into batches at each GO line, because GO is a separator
                    // for SQL Server tools and the server itself does not accept it. Each
                    // "\r\nGO\r\n" is replaced with '^' and the text is then split on '^', so a
                    // '^' already in the script also starts a new batch. A GO without CRLF on both
                    // sides stays inside its batch.
                    String[] sqlcode = MPF.GetResource("DorlaLio.tsqlpatches.sql").Replace("\r\nGO\r\n", "^").Split('^');
                    foreach (string patch in sqlcode)
                    {
                        try
                        {
                            // Each batch runs on its own through the two-argument form of
                            // RunSQLScript; a failing batch is skipped and later batches still
                            // run.
                            MPF.RunSQLScript(patch, false);
                        }
                        catch
                        {

                        }
                    }
                }
                catch 
                {
                    
                }
                #endregion

            }
            catch
            {

            }
        }

        /// <summary>
        /// Picks the values for MPF.CUCMAXLAPI and MPF.CUCMVer from the installed TSP version. If
        /// the TSP key is absent, "6.1" is used; that gives 61, which passes no threshold, so both
        /// fields keep the values they already had.
        /// </summary>
        private void setCUCMver() {
            string ver_str = "6.1";
            

            try
            {
                // Reads from the local machine hive, so the service account needs read access to
                // that key.
                RegistryKey regkey = Microsoft.Win32.Registry.LocalMachine.OpenSubKey("Software\\Cisco Systems, Inc.\\Cisco TSP");

                if (regkey != null)
                {
                    // The two replacements turn brackets into dots, so "9.1(1)" becomes "9.1.1".
                    // If the key has no TSPVersion value, this line throws, the catch swallows it,
                    // and nothing is logged or set.
                    ver_str = regkey.GetValue("TSPVersion").ToString();
                    ver_str = ver_str.Replace("(", ".");
                    ver_str = ver_str.Replace(")", "");
                }

                MPF.report_info("CUCM Version: " + ver_str);




                // Takes the first three characters and removes the dots to get a number, so
                // "9.1.1" gives "9.1" and then 91. A version starting with "1" is read again with
                // four characters, so "10.5.2" gives "10.5" and then 105, where the first read
                // gave only 10. A string too short for the Substring throws, and the catch
                // swallows it.
                int verapi = System.Convert.ToInt32(ver_str.Substring(0, 3).Replace(".", ""));
                if (ver_str.StartsWith("1"))
                {
                    verapi = System.Convert.ToInt32(ver_str.Substring(0, 4).Replace(".", ""));
                }

                // This logged number is the value the threshold checks below compare against.
                MPF.report_info("Ver API: " + verapi.ToString());

                // The checks run in rising order and each one that passes overwrites the last, so
                // the highest threshold crossed wins. For example, 91 passes 69, 79, 84, 89 and 90
                // and ends on 9.1. A value of 105 selects the 10.5 namespace but keeps the 10.0
                // CUCMVer string, and 125 or higher ends on 12.5.
                if (verapi > 69)
                {
                    MPF.CUCMAXLAPI = "http://www.cisco.com/AXL/API/7.0";
                    MPF.CUCMVer = "CUCM:DB ver=7.0";
                }

                if (verapi > 79)
                {
                    MPF.CUCMAXLAPI = "http://www.cisco.com/AXL/API/8.0";
                    MPF.CUCMVer = "CUCM:DB ver=8.0";
                }
                if (verapi > 84)
                {
                    MPF.CUCMAXLAPI = "http://www.cisco.com/AXL/API/8.5";
                    MPF.CUCMVer = "CUCM:DB ver=8.5";
                }
                if (verapi > 89)
                {
                    MPF.CUCMAXLAPI = "http://www.cisco.com/AXL/API/9.0";
                    MPF.CUCMVer = "CUCM:DB ver=9.0";
                }
                if (verapi > 90)
                {
                    MPF.CUCMAXLAPI = "http://www.cisco.com/AXL/API/9.1";
                    MPF.CUCMVer = "CUCM:DB ver=9.1";
                }
                if (verapi > 99)
                {
                    MPF.CUCMAXLAPI = "http://www.cisco.com/AXL/API/10.0";
                    MPF.CUCMVer = "CUCM:DB ver=10.0";
                }
                if (verapi > 104)
                {
                    MPF.CUCMAXLAPI = "http://www.cisco.com/AXL/API/10.5";
                    MPF.CUCMVer = "CUCM:DB ver=10.0";
                }
                if (verapi > 109)
                {
                    MPF.CUCMAXLAPI = "http://www.cisco.com/AXL/API/11.0";
                    MPF.CUCMVer = "CUCM:DB ver=11.0";
                }
                if (verapi > 114)
                {
                    MPF.CUCMAXLAPI = "http://www.cisco.com/AXL/API/11.5";
                    MPF.CUCMVer = "CUCM:DB ver=11.5";
                }
                if (verapi > 119)
                {
                    MPF.CUCMAXLAPI = "http://www.cisco.com/AXL/API/12.0";
                    MPF.CUCMVer = "CUCM:DB ver=12.0";
                }
                if (verapi > 124)
                {
                    MPF.CUCMAXLAPI = "http://www.cisco.com/AXL/API/12.5";
                    MPF.CUCMVer = "CUCM:DB ver=12.5";
                }
            }
            catch
            {

            }
        }

        /// <summary>
        /// Reloads redirectRules from redirectrules_table. The list is cleared first, so old rules
        /// are gone even if the query then fails.
        /// </summary>
        private void getredirectsql() {
            redirectRules.Clear();

            // The connection string is built outside the try, so only opening and querying are
            // covered by the error report below.
            System.Data.SqlClient.SqlConnection objConnection8 = new SqlConnection("DATABASE=RALTAVIO;MAX POOL SIZE=100000;SERVER=" +
                        MPF.PServerIP
                        + ";user id=" +
                        MPF.PServerUser +
                        ";password=" +
                        MPF.PServerPassword);

            try
            {
                objConnection8.Open();
                System.Data.SqlClient.SqlCommand objCommand8 = new SqlCommand();
                SqlDataReader objdata;

                objCommand8.Connection = objConnection8;
                objCommand8.CommandText = "select redtype,redfrom,redto from redirectrules_table";
                objdata = null;
                objdata = objCommand8.ExecuteReader();

                while (objdata.Read())
                {
                    // Each row becomes a cacheRedirect built from redtype, redfrom and redto, with
                    // Regexp also set to redfrom and Devpin set to redtype. GetString throws on a
                    // NULL column, which ends the load at that row; earlier rows stay in the list
                    // and the error is reported.
                    redirectRules.Add(new cacheRedirect(objdata.GetString(0).ToString(), objdata.GetString(1).ToString(), objdata.GetString(2).ToString()) { Regexp = objdata.GetString(1).ToString(), Devpin = objdata.GetString(0).ToString() });
                }


                objConnection8.Close();
            }
            catch (Exception Ex)
            {
                objConnection8.Close();
                objConnection8.Dispose();
                System.Diagnostics.StackTrace trace = new System.Diagnostics.StackTrace(Ex, true);
                string strErrMsg = "getredirectsql: An Error was trapped in BOC Tapi Service.\r\n" + trace.GetFrame(0).GetMethod().Name + "\r\n" + Ex.Message.ToString();
                strErrMsg += "Line: " + trace.GetFrame(0).GetFileLineNumber();
                strErrMsg += "Column: " + trace.GetFrame(0).GetFileColumnNumber();
                MPF.report_error(strErrMsg);
            }
            finally
            {
                objConnection8.Dispose();
            }
        }

        /// <summary>
        /// Reloads cidBlockVisible with every ext value in cidblockvisible_table.
        /// </summary>
        private void loadCIDBlocks() {

            SqlConnection objConnection8 = new SqlConnection("DATABASE=RALTAVIO;MAX POOL SIZE=100000;SERVER=" +
                        MPF.PServerIP
                        + ";user id=" +
                        MPF.PServerUser +
                        ";password=" +
                        MPF.PServerPassword);

            try
            {
                // The list is cleared inside the try, before Open, so a connection failure leaves
                // it empty rather than holding the previous contents.
                cidBlockVisible.Clear();
                objConnection8.Open();
                SqlCommand objCommand8 = new SqlCommand();
                SqlDataReader objdata;

                objCommand8.Connection = objConnection8;
                objCommand8.CommandText = "select ext from cidblockvisible_table";
                objdata = null;
                objdata = objCommand8.ExecuteReader();

                while (objdata.Read())
                {
                    // A NULL ext makes GetString throw, which stops the load with the rows read so
                    // far kept.
                    cidBlockVisible.Add(objdata.GetString(0).ToString());
                }


                objConnection8.Close();
            }
            catch (Exception Ex)
            {
                objConnection8.Close();
                objConnection8.Dispose();
                System.Diagnostics.StackTrace trace = new System.Diagnostics.StackTrace(Ex, true);
                string strErrMsg = "loadCIDBlocks: An Error was trapped in BOC Tapi Service.\r\n" + trace.GetFrame(0).GetMethod().Name + "\r\n" + Ex.Message.ToString();
                strErrMsg += "Line: " + trace.GetFrame(0).GetFileLineNumber();
                strErrMsg += "Column: " + trace.GetFrame(0).GetFileColumnNumber();
                MPF.report_error(strErrMsg);
            }
            finally
            {
                objConnection8.Dispose();
            }
        }

        
        /// <summary>
        /// Indicates whether the BOC Database Exists on the SQL Server
        /// </summary>
        /// <returns>True or False indicating that the BOC Database exists on the SQL Server connected to</returns>
        private bool isBOCDBThere()
        {
            // The result stays false unless the query returns a row. Any connection or query
            // failure is reported and also returns false, so the caller cannot tell a missing
            // database from an unreachable server.
            bool result = false;
            SqlConnection objConnection8 = new SqlConnection("DATABASE=master;MAX POOL SIZE=100000;SERVER=" +
                        MPF.PServerIP
                        + ";user id=" +
                        MPF.PServerUser +
                        ";password=" +
                        MPF.PServerPassword);

            try
            {
                objConnection8.Open();
                SqlCommand objCommand8 = new SqlCommand();
                SqlDataReader objdata;

                objCommand8.Connection = objConnection8;
                // The query runs against the sysdatabases view in master, so the check works
                // before the RALTAVIO database exists.
                objCommand8.CommandText = "select name from sysdatabases where name = 'RALTAVIO'";
                objdata = null;
                objdata = objCommand8.ExecuteReader();

                // HasRows checks only whether a matching row exists; no rows are read.
                if (objdata.HasRows)
                {
                    result = true;
                }


                objConnection8.Close();
            }
            catch (Exception Ex)
            {
                objConnection8.Close();
                objConnection8.Dispose();
                System.Diagnostics.StackTrace trace = new System.Diagnostics.StackTrace(Ex, true);
                string strErrMsg = "isBOCDBThere: An Error was trapped in BOC Tapi Service.\r\n" + trace.GetFrame(0).GetMethod().Name + "\r\n" + Ex.Message.ToString();
                strErrMsg += "Line: " + trace.GetFrame(0).GetFileLineNumber();
                strErrMsg += "Column: " + trace.GetFrame(0).GetFileColumnNumber();
                MPF.report_error(strErrMsg);
            }
            finally
            {
                objConnection8.Dispose();
            }
            return result;
        }
        /// <summary>
        /// Backup High Availability
        /// </summary>
        private bool isBOCDBThereHA()
        {
            bool result = false;
            // Targets the server named by the BackupServerIP registry value but uses the primary
            // server's user and password. The string is built before the try, so a missing
            // BackupServerIP value throws a NullReferenceException out to the caller instead of
            // returning false.
            SqlConnection objConnection8 = new SqlConnection("DATABASE=master;MAX POOL SIZE=100000;SERVER=" +
                        
                        MyRegKey.GetValue("BackupServerIP").ToString()

                        + ";user id=" +
                        MPF.PServerUser +
                        ";password=" +
                        MPF.PServerPassword);

            try
            {
                objConnection8.Open();
                SqlCommand objCommand8 = new SqlCommand();
                SqlDataReader objdata;

                objCommand8.Connection = objConnection8;
                objCommand8.CommandText = "select name from sysdatabases where name = 'RALTAVIO'";
                objdata = null;
                objdata = objCommand8.ExecuteReader();

                if (objdata.HasRows)
                {
                    result = true;
                }


                objConnection8.Close();
            }
            catch (Exception Ex)
            {
                objConnection8.Close();
                objConnection8.Dispose();
                System.Diagnostics.StackTrace trace = new System.Diagnostics.StackTrace(Ex, true);
                string strErrMsg = "isBOCDBThere: An Error was trapped in BOC Tapi Service.\r\n" + trace.GetFrame(0).GetMethod().Name + "\r\n" + Ex.Message.ToString();
                strErrMsg += "Line: " + trace.GetFrame(0).GetFileLineNumber();
                strErrMsg += "Column: " + trace.GetFrame(0).GetFileColumnNumber();
                MPF.report_error(strErrMsg);
            }
            finally
            {
                objConnection8.Dispose();
            }
            return result;
        }

        /// <summary>
        /// Starts updateTAPICallTimes on a thread-pool task without waiting for it, so it runs
        /// alongside the SQL updates below and any exception it throws is dropped. Each call of
        /// this method then adds one to every row's seconds in calls_table and takes one off every
        /// timeout in parked_table.
        /// </summary>
        private void CallParkIncrementThread()
        {
            Task.Factory.StartNew(() =>
            {
                try
                {
                    updateTAPICallTimes();
                }
                catch
                {

                }
            });


            SqlConnection objConnection8 = new SqlConnection("DATABASE=RALTAVIO;MAX POOL SIZE=100000;SERVER=" +
                        MPF.PServerIP
                        + ";user id=" +
                        MPF.PServerUser +
                        ";password=" +
                        MPF.PServerPassword);

            try
            {
                objConnection8.Open();
                SqlCommand objCommand8 = new SqlCommand();
                objCommand8.Connection = objConnection8;
                // These three statements run one after another on the same connection, with no
                // transaction around them.
                objCommand8.CommandText = "update calls_table set seconds=seconds+1";
                objCommand8.ExecuteNonQuery();
                // The decrement comes before the delete, so a parked row is removed on the call
                // that takes its timeout below 0. A row with timeout 2 becomes 1, then 0, and is
                // deleted on the third call when it reaches -1.
                objCommand8.CommandText = "update parked_table set timeout=timeout-1";
                objCommand8.ExecuteNonQuery();
                objCommand8.CommandText = "delete from parked_table where timeout < 0";
                objCommand8.ExecuteNonQuery();
                objConnection8.Close();
            }
            catch (Exception Ex)
            {
                objConnection8.Close();
                objConnection8.Dispose();
                System.Diagnostics.StackTrace trace = new System.Diagnostics.StackTrace(Ex, true);
                string strErrMsg = "CallParkInc: An Error was trapped in BOC Tapi Service.\r\n" + trace.GetFrame(0).GetMethod().Name + "\r\n" + Ex.Message.ToString();
                strErrMsg += "Line: " + trace.GetFrame(0).GetFileLineNumber();
                strErrMsg += "Column: " + trace.GetFrame(0).GetFileColumnNumber();
                MPF.report_error(strErrMsg);
            }


        }

        /// <summary>
        /// Runs one pass: it deletes expired forwards, clears old parks through
        /// MPF.ClearOldParkFor, and resets TAPI when TapiDevices is below 1. It then reloads the
        /// device list and starts one lineworker task per line in tapiManager.Lines. The logged
        /// duration covers only starting the workers, because the tasks are not awaited.
        /// </summary>
        private void NewMainThread() {
            DateTime SWStart = System.DateTime.Now;

            // The expiry test uses getdate(), so expiry is judged by the database server's clock,
            // not this machine's.
            MPF.RunSQLScript(System.Convert.ToString(MPF.PServerIP), System.Convert.ToString(MPF.PServerUser), System.Convert.ToString(MPF.PServerPassword), "RALTAVIO", "delete from forwards_table where expires < getdate()");
            MPF.ClearOldParkFor("", System.Convert.ToString(MPF.PServerIP), System.Convert.ToString(MPF.PServerUser), System.Convert.ToString(MPF.PServerPassword), MPF.PServerType);
            

           

                if (TapiDevices < 1)
                {
                    MPF.report_info("No TAPI devices found, reinitializing...");

                    try
                    {
                        // Process.Start returns once net is launched and does not wait for the
                        // service to start, so the reset below can run before tapisrv is up. A
                        // launch failure is ignored.
                        Process.Start("net", "start tapisrv");
                    }
                    catch
                    {
                    }



                    // Shutdown comes before Initialize so tapiManager is reset before regallphone2
                    // and the worker loop below read its lines. Neither call is wrapped in a try
                    // here.
                    tapiManager.Shutdown();
                    tapiManager.Initialize();
                    regallphone2();
                }



                loadDevicestoArray(null);

                
                foreach (TapiLine line in tapiManager.Lines)
                {
                    if (MPF.RALTAVIODebugMode)
                        MPF.report_info("Staring Line Worker Thread: " + line.Name.ToString());    
                    // Each foreach iteration has its own line variable in C#, so every lambda
                    // captures its own line. An exception inside a worker stays in its task and is
                    // not caught here.
                    Task.Factory.StartNew(() => lineworker(line));
                }
            

            TimeSpan SWDuration = System.DateTime.Now - SWStart;
            if (MPF.RALTAVIODebugMode)
                MPF.report_info("MainTimer has completed in " + SWDuration.TotalMilliseconds.ToString() + " miliseconds.");
            try
            {
                // Waits for pending finalizers before forcing a collection; an exception from
                // either call is ignored.
                System.GC.WaitForPendingFinalizers();
                System.GC.Collect();
            }
            catch
            {
            }
        }

        #endregion

        
    }
}
