/*
 * Keeps tables in the RALTAVIO SQL Server database in step with web sources, directory data and
 * local services, as part of a Windows service. Web content is fetched over HTTP, either directly
 * or through a proxy built from MPF settings, and stored as rows or blobs. Other methods ensure
 * that the CalroRex service is installed and running, rebuild the shared-line table from duplicate
 * extensions, push roster entries built from AD_table or devices_table, and format details for one
 * extension. Each database helper opens its own SqlConnection from MPF.PServerIP, PServerUser and
 * PServerPassword, so the methods share no connection; the state they share lives in MPF settings
 * and the database itself. ListenForClients accepts TCP clients and runs each one on its own
 * thread.
 */
using System;
using System.Data;
using System.Diagnostics;
using System.DirectoryServices;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.ServiceProcess;
using System.Threading;
using System.Management;
using System.Data.SqlClient;
using Microsoft.Win32;
using DorlaLio;

namespace DorlaLio
{
    public partial class RALTAVIOTapiService : ServiceBase
    {
        /// <summary>
        /// Downloads fname from the primary server into the working directory and falls back to a
        /// backup server when no file appeared. The file goes to MPF.saveSQLBLOB unless a readable
        /// assembly version differs from ver. Deleting any existing copy first keeps the
        /// File.Exists checks meaningful, because a stale file from an earlier run would otherwise
        /// pass as a fresh download. The outer catch swallows every failure, so the caller gets no
        /// signal of success or failure.
        /// </summary>
        private void getDeploymentfile4(string ver, string fname)
        {
            try
            {
                if (File.Exists(fname)) { File.Delete(fname); }
                WebClient client = new WebClient();
                if (MPF.ProxyEnabled == "1") { if (client.Proxy != null) { } WebProxy proxy = new WebProxy(); Uri newUri = new Uri("http://" + MPF.ProxyServer + ":" + MPF.ProxyPort); proxy.Address = newUri; if (!String.IsNullOrEmpty(MPF.ProxyUser)) { proxy.Credentials = new NetworkCredential(MPF.ProxyUser, MPF.ProxyPassword, MPF.ProxyDomain); } else { proxy.Credentials = CredentialCache.DefaultCredentials; } client.Proxy = proxy; }
                // A failed primary download is ignored here so that control still reaches the
                // backup-server check below.
                try { client.DownloadFile("https://vendor.example/BOC/BEC3/" + fname, fname); }
                catch { }
                // The 90-second pause runs after every primary attempt, successful or not, so each
                // call takes at least 90 seconds.
                Thread.Sleep(90000);//1.5 mins 90 seconds
                if (!File.Exists(fname))//Try backup server
                {
                    WebClient backupClient = new WebClient();
                    // Applies the same proxy rule as the primary client to a separate client for
                    // the backup server.
                    if (MPF.ProxyEnabled == "1") { if (backupClient.Proxy != null) { } WebProxy proxy = new WebProxy(); Uri newUri = new Uri("http://" + MPF.ProxyServer + ":" + MPF.ProxyPort); proxy.Address = newUri; if (!String.IsNullOrEmpty(MPF.ProxyUser)) { proxy.Credentials = new NetworkCredential(MPF.ProxyUser, MPF.ProxyPassword, MPF.ProxyDomain); } else { proxy.Credentials = CredentialCache.DefaultCredentials; } backupClient.Proxy = proxy; }
                    // This download is not wrapped, so a failure goes straight to the outer catch
                    // and skips both the version check and the save.
                    backupClient.DownloadFile("https://dl.mirror.example/BOC/BEC3/" + fname, fname);
                    Thread.Sleep(90000);//1.5 mins 90 seconds
                }
                if (File.Exists(fname))
                {
                    try
                    {
                        // Reads the version from the downloaded file's assembly metadata; a file
                        // that cannot be loaded as an assembly throws into the catch below.
                        Version AssemVer = Assembly.LoadFile(fname).GetName().Version;
                        if (ver == AssemVer.ToString())
                        { MPF.saveSQLBLOB(fname, ver, fname); }
                        else
                        {
                            // On a mismatch the downloaded file stays on disk but is not saved,
                            // and both versions appear in the report.
                            MPF.report_error("File version mismatch, this can be caused by proxy caching, please exclude BOC install files from proxy cache." + "\r\n" + "Ver:" + AssemVer.ToString() + "\r\n" + "Expected:" + ver);
                        }
                    }
                    catch
                    {
                        // When the version cannot be read at all the file is saved anyway, so only
                        // a readable, different version blocks the save.
                        MPF.saveSQLBLOB(fname, ver, fname);
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// Returns true when the text of obj parses as a DateTime other than MinValue or MaxValue.
        /// It first sets the calling thread's culture to en-US, so parsing is month-first, and that
        /// culture stays on the thread after the method returns. A null obj throws at ToString
        /// instead of returning false.
        /// </summary>
        public static bool IsDate(Object obj)
        {
            try { Thread.CurrentThread.CurrentCulture = new System.Globalization.CultureInfo("en-US"); }
            catch { }
            string strDate = obj.ToString();
            try
            {
                DateTime dt = DateTime.Parse(strDate);
                // Rejects strings that parse to an extreme value, such as the text form of
                // DateTime.MinValue itself.
                if (dt != DateTime.MinValue && dt != DateTime.MaxValue)
                    return true;
                return false;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Refreshes the license and deployment rows. It first checks the update page, then looks
        /// up the company, contract end and two counts by ProductKey. Empty or invalid answers fall
        /// back to values already stored, and then deploymentinfo_table and pforsettings_table are
        /// each cleared and rewritten.
        /// </summary>
        private void updateDeploymentInfo()
        {
            // Together with the next check, this lets the refresh run only from hour 6 through
            // hour 19, that is 06:00 to 19:59 local time. At 05:59 or 20:00 the method returns
            // immediately.
            if (DateTime.Now.Hour < 6) { return; }
            if (DateTime.Now.Hour > 19) { return; }
            
            try { Thread.CurrentThread.CurrentCulture = new System.Globalization.CultureInfo("en-US"); }
            catch { }
            try
            {
                // The whole refresh stops unless the update page's text contains the expected
                // marker. If the page fetch throws, the method also returns, silently and without
                // a report.
                if (!DR.Dlib.GetPageContent("http://www.vendor.example/boc/boc3/update.txt").Contains("ServerFileName=BOC3Setup-x86.exe")) { MPF.report_error("Unable to connect to license server, update aborting..."); return; }
            }
            catch { return; }
            // ClientVer and version are fixed literals that are written into the tables as they
            // stand.
            string ClientVer = "2.4.285";
            string WhatsNew = "Depreciated";
            string ProductKey = "";
            string MyCompany = "";
            string ContractEnds = "";
            string LicenseCount = "";
            string version = "2.4.285";
            string clc = "";
            string storedcenddate = "";
            string storedclc = "";
            string mycompany = "";
            string cenddate = "";

            // Keeps the stored contract end in its stored, undecoded form. This matches the
            // encoded form that ContractEnds holds at the IsDate check, where this value replaces
            // it.
            try { storedcenddate = MPF.getdeploymentinfo("cenddate"); }
            catch { }
            // All three reads share one try, so a failure at any step leaves the later ones empty.
            // For example, if decoding clc throws, mycompany and cenddate both stay "".
            try { storedclc = MPF.base64Decode(MPF.getdeploymentinfo("clc")); mycompany = MPF.getdeploymentinfo("mycompany"); cenddate = MPF.base64Decode(MPF.getdeploymentinfo("cenddate")); }
            catch { }//really do nothing with Exception

            try
            {
                // If the ProductKey registry value is missing, ToString throws. That skips every
                // lookup and encoding step in this block and leaves ContractEnds, LicenseCount and
                // clc empty and unencoded.
                ProductKey = MyRegKey.GetValue("ProductKey").ToString();

                MyCompany = MPF.GetLatestVersion("http://vendor.example/boc8675/MyCompanyFromProduct.aspx?id=" + ProductKey);
                ContractEnds = MPF.GetLatestVersion("http://vendor.example/boc8675/ContractEndsFromProduct.aspx?id=" + ProductKey);

                LicenseCount = MPF.GetLatestVersion("http://vendor.example/boc8675/thincount.aspx?pk=" + ProductKey);

                clc = MPF.GetLatestVersion("http://vendor.example/boc8675/thickcount.aspx?pk=" + ProductKey);
                try
                {
                    // Replaces empty web answers with the values read from the table earlier.
                    if (String.IsNullOrEmpty(clc)) { clc = storedclc; }
                    if (String.IsNullOrEmpty(MyCompany)) { MyCompany = mycompany; }
                    if (String.IsNullOrEmpty(ContractEnds)) { ContractEnds = cenddate; }
                }
                catch { }
                try
                {
                    // clc must parse as an integer of at least 1. A value of "0", a negative
                    // number, or non-numeric text such as "Error" falls back to storedclc.
                    if (Convert.ToInt32(clc) < 1) { clc = storedclc; }
                }
                catch { clc = storedclc; }

                ContractEnds = MPF.base64Encode(ContractEnds);
                LicenseCount = MPF.base64Encode(LicenseCount);
                clc = MPF.base64Encode(clc);

                // Decodes ContractEnds, parses it as an en-US date and re-encodes it in this
                // thread's culture, which was set to en-US above. If the text does not parse, the
                // throw leaves ContractEnds encoded but not normalised.
                DateTime cendate = DateTime.Now;
                cendate = DateTime.Parse(MPF.base64Decode(ContractEnds), new System.Globalization.CultureInfo("en-US", true));
                ContractEnds = MPF.base64Encode(cendate.ToString());
            }
            catch { }



            SqlConnection mycon = new SqlConnection("DATABASE=RALTAVIO;MAX POOL SIZE=10000;SERVER=" + MPF.PServerIP + ";user id=" + MPF.PServerUser + ";password=" + MPF.PServerPassword);
            try
            {
                mycon.Open();
                try
                {
                    SqlCommand mycomm = new SqlCommand();
                    mycomm.Connection = mycon;
                    // If the decoded contract end is not a usable date, the stored value replaces
                    // it unchanged.
                    try { if (!IsDate(MPF.base64Decode(ContractEnds))) { ContractEnds = storedcenddate; } }
                    catch { }
                    // The table is only wiped when neither value carries an "Error" marker and the
                    // contract end is non-empty, so a bad lookup leaves the previous row in place.
                    if (ClientVer != "Error" && MPF.base64Decode(clc) != "Error" && !MPF.base64Decode(ContractEnds).Contains("Error") && !String.IsNullOrEmpty(MPF.base64Decode(ContractEnds)))
                    {
                        mycomm.CommandText = ("delete from deploymentinfo_table");
                        mycomm.ExecuteNonQuery();
                        mycomm.CommandText = ("insert into deploymentinfo_table(clientver,whatsnew,productkey,mycompany,cenddate,clc) values (@clientver,@whatsnew,@productkey,@mycompany,@cenddate,@clc)");
                        mycomm.Parameters.AddWithValue("@clientver", ClientVer);
                        mycomm.Parameters.AddWithValue("@whatsnew", WhatsNew);
                        mycomm.Parameters.AddWithValue("@productkey", ProductKey ?? "");
                        mycomm.Parameters.AddWithValue("@mycompany", MyCompany ?? "");
                        mycomm.Parameters.AddWithValue("@cenddate", ContractEnds ?? "");
                        mycomm.Parameters.AddWithValue("@clc", clc ?? "");
                        mycomm.ExecuteNonQuery();
                        // Clears the parameters so that later commands on this SqlCommand start
                        // with an empty collection.
                        mycomm.Parameters.Clear();
                        // If the table is still empty after the insert, it is refilled from
                        // tempdeploymentinfo_table.
                        if (MPF.getRowCount("deploymentinfo_table") == "0")
                        {
                            mycomm.CommandText = ("insert into deploymentinfo_table (clientver,whatsnew,productkey,mycompany,cenddate,clc) select clientver,whatsnew,productkey,mycompany,cenddate,clc from tempdeploymentinfo_table");
                            mycomm.ExecuteNonQuery();
                        }
                    }
                    // Replaces pforsettings_table with a single row holding the encoded license
                    // count and the version literal.
                    if (version != "Error" && MPF.base64Decode(LicenseCount) != "Error")
                    {
                        mycomm.CommandText = ("delete from pforsettings_table");
                        mycomm.ExecuteNonQuery();
                        mycomm.CommandText = ("insert into pforsettings_table(licensecount, version) values (@licensecount,@version)");
                        mycomm.Parameters.AddWithValue("@licensecount", LicenseCount ?? "");
                        mycomm.Parameters.AddWithValue("@version", version);
                        mycomm.ExecuteNonQuery();
                    }
                    mycon.Close();
                }
                catch { mycon.Close(); }
                finally { mycon.Dispose(); }
            }
            catch (Exception ex)
            {
                // The report takes the method name and the line and column from the innermost
                // stack frame; line and column read as 0 when no debug symbols are present.
                StackTrace st = new StackTrace(ex, true); string fe = ("updateDeploymentInfo: An Error was trapped in BOC Tapi Service." + "\r\n" + st.GetFrame(0).GetMethod().Name + "\r\n" + ex.Message.ToString() + "Line: " + st.GetFrame(0).GetFileLineNumber() + "Column: " + st.GetFrame(0).GetFileColumnNumber()); MPF.report_error(fe);
            }

        }

        /// <summary>
        /// Uses WMI to enumerate every Win32_Service and find the one named CalroRex. If it is
        /// absent, an MSI is downloaded and installed quietly, and then the service is started. If
        /// it exists but is not in the Running state, it is simply started. Any failure is reported
        /// through MPF.report_error.
        /// </summary>
        private void WatchDogChecker()
        {
            try
            {
                int thecount = 0;
                bool watchdogexist = false;
                string watchdogstate = "Stopped";
                ManagementClass managementClass = new ManagementClass("Win32_Service");
                // The loop scans every service, and the watchdog state comes from whichever
                // service matches the name CalroRex.
                foreach (ManagementObject service in managementClass.GetInstances())
                {
                    if (service.GetPropertyValue("State").ToString() == "Running") { thecount += 1; }
                    if (service.GetPropertyValue("Name").ToString() == "CalroRex") { watchdogexist = true; watchdogstate = service.GetPropertyValue("State").ToString(); }
                }

                if (!watchdogexist)
                {
                    WebClient adr = new WebClient();
                    if (MPF.ProxyEnabled == "1") { if (adr.Proxy != null) { } WebProxy proxy = new WebProxy(); Uri newUri = new Uri("http://" + MPF.ProxyServer + ":" + MPF.ProxyPort); proxy.Address = newUri; if (!String.IsNullOrEmpty(MPF.ProxyUser)) { proxy.Credentials = new NetworkCredential(MPF.ProxyUser, MPF.ProxyPassword, MPF.ProxyDomain); } else { proxy.Credentials = CredentialCache.DefaultCredentials; } adr.Proxy = proxy; }
                    // Downloads to the working directory; the File.Exists check below guards the
                    // launch.
                    adr.DownloadFile("https://vendor.example/BOC/WatchDogSetup.msi", "WatchDogSetup.msi");
                    Thread.Sleep(60000);
                    if (File.Exists("WatchDogSetup.msi"))
                    {
                        // Opens the MSI through its file association with quiet, no-restart
                        // arguments. Process.Start does not wait, so the following 60-second sleep
                        // gives the installer time to finish before StartService is called.
                        Process.Start("WatchDogSetup.msi", " /quiet /norestart");
                    }
                    Thread.Sleep(60000);
                    // Binds to the CalroRex service by name in root\CIMV2 on this machine. If the
                    // service is still missing, InvokeMethod throws, and the catch below reports
                    // the failure.
                    ManagementObject Win32_Service = new ManagementObject(new ManagementPath { Server = Environment.MachineName, NamespacePath = @"root\CIMV2", RelativePath = @"Win32_service.Name='CalroRex'" });
                    Win32_Service.InvokeMethod("StartService", null, null);
                }
                else if (watchdogstate != "Running")
                {
                    ManagementObject Win32_Service = new ManagementObject(new ManagementPath { Server = Environment.MachineName, NamespacePath = @"root\CIMV2", RelativePath = @"Win32_service.Name='CalroRex'" });
                    Win32_Service.InvokeMethod("StartService", null, null);
                }
            }
            catch (Exception ex)
            {
                StackTrace st = new StackTrace(ex, true); string fe = ("WatchDogChecker: An Error was trapped in BOC Tapi Service." + "\r\n" + st.GetFrame(0).GetMethod().Name + "\r\n" + ex.Message.ToString() + "Line: " + st.GetFrame(0).GetFileLineNumber() + "Column: " + st.GetFrame(0).GetFileColumnNumber()); MPF.report_error(fe);
            }
        }

        /// <summary>
        /// Rebuilds treatasshared_table. It clears the table, runs loadTreatAstoArray(null) with
        /// errors ignored, and then inserts each extension that appears more than once in
        /// sharedlines_table; for example, an ext found in three rows yields one row. The finally
        /// block runs in every outcome and removes from otherext_table any extension now treated as
        /// shared.
        /// </summary>
        private void autoaddsharedlines()
        {
            MPF.RunSQLScript(MPF.PServerIP, MPF.PServerUser, MPF.PServerPassword, "RALTAVIO", "delete from treatasshared_table");
            try
            {
                loadTreatAstoArray(null);
            }
            catch { }
            SqlConnection mycon = new SqlConnection("DATABASE=RALTAVIO;MAX POOL SIZE=100000;SERVER=" + MPF.PServerIP + ";user id=" + MPF.PServerUser + ";password=" + MPF.PServerPassword);
            try
            {
                SqlCommand mycomm = new SqlCommand();
                mycomm.Connection = mycon;
                SqlDataReader cdr = null;
                mycomm.CommandText = ("select ext,COUNT(*) from sharedlines_table group by ext having COUNT(*) > 1");
                mycon.Open();
                cdr = mycomm.ExecuteReader();
                // Each extension is inserted on its own connection through insertShardeLine while
                // this reader stays open on the first connection.
                while (cdr.Read()) { insertShardeLine(cdr.GetString(0).ToString()); }
            }
            catch (Exception ex)
            {
                StackTrace st = new StackTrace(ex, true); string fe = ("autoaddsharedline: An Error was trapped in BOC Tapi Service." + "\r\n"); fe += (st.GetFrame(0).GetMethod().Name + "\r\n" + ex.Message.ToString()); fe += ("Line: " + st.GetFrame(0).GetFileLineNumber()); fe += ("Column: " + st.GetFrame(0).GetFileColumnNumber());
                // Errors whose text mentions a duplicate key are not reported.
                if (!fe.Contains("duplicate key")) { MPF.report_error(fe); }
            }
            finally
            {
                mycon.Dispose();
                MPF.RunSQLScript(MPF.PServerIP, MPF.PServerUser, MPF.PServerPassword, "RALTAVIO", "delete from otherext_table where otherext in (select ext from treatasshared_table)");
            }
        }

        /// <summary>
        /// Inserts one row for ext with an empty controlphone; a null ext is stored as "".
        /// Duplicate-key failures are not reported, so re-adding an existing ext is silent, while
        /// other errors are reported.
        /// </summary>
        private void insertShardeLine(string ext)
        {

            SqlConnection mycon = new SqlConnection("DATABASE=RALTAVIO;MAX POOL SIZE=100000;SERVER=" + MPF.PServerIP + ";user id=" + MPF.PServerUser + ";password=" + MPF.PServerPassword);
            try
            {
                mycon.Open();
                SqlCommand mycomm = new SqlCommand();
                mycomm.Connection = mycon;
                mycomm.CommandText = ("insert into treatasshared_table(ext,controlphone) values (@ext,'')");
                mycomm.Parameters.AddWithValue("@ext", ext ?? "");
                // The debug log holds only the SQL text, not the parameter value.
                if (MPF.RALTAVIODebugMode) { MPF.report_info("insertSharedLine" + "\r\n" + mycomm.CommandText); }
                mycomm.ExecuteNonQuery();
                mycon.Close();
                mycon.Dispose();
                mycomm.Dispose();
            }
            catch (Exception ex)
            {
                StackTrace st = new StackTrace(ex, true); string fe = ("insertSharedLine: An Error was trapped in BOC Tapi Service." + "\r\n"); fe += (st.GetFrame(0).GetMethod().Name + "\r\n" + ex.Message.ToString()); fe += ("Line: " + st.GetFrame(0).GetFileLineNumber()); fe += ("Column: " + st.GetFrame(0).GetFileColumnNumber());
                if (!fe.Contains("duplicate key")) { MPF.report_error(fe); }
            }
            finally { mycon.Dispose(); }

        }

        /// <summary>
        /// Returns the last IPv4 address in the order of the host's DNS entry, or "?" when there is
        /// none or the lookup fails. With two IPv4 entries, the second one wins.
        /// </summary>
        private string getmyIP()
        {
            string myip = "?";
            try
            {
                foreach (IPAddress ip in Dns.GetHostEntry(Dns.GetHostName()).AddressList)
                {
                    // Only look for IPv4 Addresses
                    if (ip.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork)
                        myip = ip.ToString();
                }
            }
            catch { }
            return myip;
        }

        /// <summary>
        /// Waits 10 seconds and then picks a roster source by MPF.CUPSJidType. "LDAP EMAIL" and
        /// "USER PRINCIPAL NAME" read directory rows, and any other value builds JIDs from device
        /// numbers, using the domain taken from MPF.CUPSJid. Exceptions are swallowed.
        /// </summary>
        private void addCUPSRoster()
        {
            try
            {
                System.Threading.Thread.Sleep(1000 * 10);
                if (MPF.CUPSJidType == "LDAP EMAIL" | MPF.CUPSJidType == "USER PRINCIPAL NAME") { addRosterLDAP(); }
                else { string domain = JidDomain(MPF.CUPSJid); addRosterOther(domain); }
            }
            catch { }
        }

        /// <summary>
        /// Returns the segment after the first '@', so "a@b" gives "b". A jid without '@', or a
        /// null jid, throws inside the try, and the method returns "nodomain.com".
        /// </summary>
        private string JidDomain(string jid)
        {
            try { string prefix = jid.Split('@')[0]; return jid.Split('@')[1]; }
            catch { return "nodomain.com"; }
        }

        /// <summary>
        /// Adds a roster entry for each AD_table row that has an email and a non-empty extension,
        /// in email order. In LDAP EMAIL mode the email is the JID; in UPN mode the upn is used,
        /// but only when it contains '@'. The display name is column 1. Each row has its own try,
        /// so a NULL column, which makes GetString throw, skips only that row. The collected list
        /// is reported once in finally, even after a failure.
        /// </summary>
        private void addRosterLDAP()
        {
            string result = "Add XMPP Roster" + "\r\n\r\n";
            SqlConnection mycon = new SqlConnection("DATABASE=RALTAVIO;MAX POOL SIZE=100000;SERVER=" + MPF.PServerIP + ";user id=" + MPF.PServerUser + ";password=" + MPF.PServerPassword);
            try
            {
                SqlCommand mycomm = new SqlCommand();
                mycomm.Connection = mycon;
                SqlDataReader cdr = null;
                mycomm.CommandText = ("select email, name, upn from AD_table where email<>'' and len(ext) > 0 order by email");
                mycon.Open();
                cdr = mycomm.ExecuteReader();
                while (cdr.Read())
                {
                    #region Email
                    if (MPF.CUPSJidType == "LDAP EMAIL")
                    {
                        try
                        {
                            result += (cdr.GetString(0).ToString() + "\r\n");
                            MPF.gTalk_AddtoRoster(cdr.GetString(0).ToString(), cdr.GetString(1).ToString());
                        }
                        catch { }
                    }
                    #endregion
                    #region UPN
                    if (MPF.CUPSJidType == "USER PRINCIPAL NAME")
                    {
                        try
                        {
                            if (!String.IsNullOrEmpty(cdr.GetString(2).ToString()) && cdr.GetString(2).ToString().Contains("@"))
                            {
                                result += (cdr.GetString(2).ToString() + "\r\n");
                                MPF.gTalk_AddtoRoster(cdr.GetString(2).ToString(), cdr.GetString(1).ToString());
                            }
                        }
                        catch { }
                    }
                    #endregion
                }
            }
            catch { }
            finally { mycon.Dispose(); MPF.report_info(result); }

        }

        /// <summary>
        /// Builds each JID as a PHONE device number plus "@" plus domain, with the device name as
        /// the display name. When JidPrepend is set, TrimStart removes leading characters that
        /// appear anywhere in JidPrepend, treating it as a set rather than a prefix. With "SEP",
        /// "SEP1234" becomes "1234", but "ES5" also becomes "5".
        /// </summary>
        private void addRosterOther(string domain)
        {
            string result = "Add XMPP Roster - " + domain + "\r\n\r\n";
            SqlConnection mycon = new SqlConnection("DATABASE=RALTAVIO;MAX POOL SIZE=100000;SERVER=" + MPF.PServerIP + ";user id=" + MPF.PServerUser + ";password=" + MPF.PServerPassword);
            try
            {
                SqlCommand mycomm = new SqlCommand();
                mycomm.Connection = mycon;
                SqlDataReader cdr = null;
                mycomm.CommandText = ("select number, name from devices_table where devicetype='PHONE' order by number");
                mycon.Open();
                cdr = mycomm.ExecuteReader();
                while (cdr.Read())
                {
                    try
                    {
                        if (!String.IsNullOrEmpty(MPF.JidPrepend))
                        {
                            // The trimmed JID is written to the report and passed to the roster
                            // call in the same form.
                            result += (cdr.GetString(0).ToString().TrimStart(MPF.JidPrepend.ToCharArray()) + "@" + domain + "\r\n");
                            MPF.gTalk_AddtoRoster(cdr.GetString(0).ToString().TrimStart(MPF.JidPrepend.ToCharArray()) + "@" + domain, cdr.GetString(1).ToString());
                        }
                        else
                        {
                            result += (cdr.GetString(0).ToString() + "@" + domain + "\r\n");
                            MPF.gTalk_AddtoRoster(cdr.GetString(0).ToString() + "@" + domain, cdr.GetString(1).ToString());
                        }


                    }
                    catch { }
                }
            }
            catch { }
            finally { mycon.Dispose(); MPF.report_info(result); }
        }

        /// <summary>
        /// Formats the first ad_table row for ext as labelled lines. Each field has its own try, so
        /// a NULL column drops only its own line; a NULL mobile, for example, leaves out the
        /// "Mobile Phone" line. Every line starts with CRLF, so a non-empty result begins with a
        /// line break. When there is no row or an error occurs, the result is "".
        /// </summary>
        private string getADForExt(string ext)
        {
            SqlConnection mycon = new SqlConnection("DATABASE=RALTAVIO;MAX POOL SIZE=100000;SERVER=" + MPF.PServerIP + ";user id=" + MPF.PServerUser + ";password=" + MPF.PServerPassword);
            string allinfo = "";
            try
            {
                mycon.Open();
                SqlCommand mycomm = new SqlCommand();
                mycomm.Connection = mycon;
                mycomm.CommandText = ("select top 1 title,department,company,home,mobile,manager,office,email,telephone,location,name from ad_table where ext=@ext");
                mycomm.Parameters.AddWithValue("@ext", ext ?? "");
                SqlDataReader cdr = null;
                cdr = mycomm.ExecuteReader();
                if (cdr.HasRows)
                {
                    while (cdr.Read())
                    {
                        try { allinfo += ("\r\nTitle: " + cdr.GetString(0).ToString()); }
                        catch { }
                        try { allinfo += ("\r\nDepartment: " + cdr.GetString(1).ToString()); }
                        catch { }
                        try { allinfo += ("\r\nCompany: " + cdr.GetString(2).ToString()); }
                        catch { }
                        try { allinfo += ("\r\nHome Phone: " + cdr.GetString(3).ToString()); }
                        catch { }
                        try { allinfo += ("\r\nMobile Phone: " + cdr.GetString(4).ToString()); }
                        catch { }
                        try { allinfo += ("\r\nManager: " + cdr.GetString(5).ToString()); }
                        catch { }
                        try { allinfo += ("\r\nOffice: " + cdr.GetString(6).ToString()); }
                        catch { }
                        try { allinfo += ("\r\nEmail: " + cdr.GetString(7).ToString()); }
                        catch { }
                        try { allinfo += ("\r\nTelephone: " + cdr.GetString(8).ToString()); }
                        catch { }
                        try { allinfo += ("\r\nLocation: " + cdr.GetString(9).ToString()); }
                        catch { }
                        try { allinfo += ("\r\nName: " + cdr.GetString(10).ToString()); }
                        catch { }
                    }
                }
                mycon.Close();
                return allinfo;
            }
            catch { mycon.Close(); mycon.Dispose(); return allinfo; }

        }

        /// <summary>
        /// Looks up the end user for ext through AXLLibrary, using the CMUser, CMPassword and
        /// CMServer registry values; the password is base64-decoded. When MPF.AXLisPart is true,
        /// the lookup also passes the partition from MPF.getPartFromExt.
        /// </summary>
        private string getAXLForExt(string ext)
        {
            string allinfo = "";
            string axlreturn = "";
            try
            {
                string DSN_UID = MyRegKey.GetValue("CMUser").ToString();
                string DSN_PWD = MPF.base64Decode(MyRegKey.GetValue("CMPassword").ToString());
                string DSN_SERVER = MyRegKey.GetValue("CMServer").ToString();
                AXLLibrary.AXLClass myaxl = new AXLLibrary.AXLClass(DSN_UID, DSN_PWD, DSN_SERVER, MPF.CUCMVer, MPF.CUCMAXLAPI, MPF.LogAXL);
                if (MPF.AXLisPart) { axlreturn = myaxl.GetEndUser2Part(ext, MPF.getPartFromExt(ext)); } else { axlreturn = myaxl.GetEndUser2(ext); }
                // A reply longer than 7 characters is read as comma-separated first name, last
                // name, extension and department, and shorter replies give "". A reply with fewer
                // than four fields throws on the index and returns the failure text below.
                if (axlreturn.Length > 7)
                {
                    string[] ss = axlreturn.Split(',');
                    allinfo += ("First Name: " + ss[0].ToString() + "\r\n");
                    allinfo += ("Last Name: " + ss[1].ToString() + "\r\n");
                    allinfo += ("Extension: " + ss[2].ToString() + "\r\n");
                    allinfo += ("Department: " + ss[3].ToString() + "\r\n");
                }
            }
            catch (Exception ex) { allinfo = "End User Lookup Failed " + ex.Message.ToString(); }
            return allinfo;
        }

        /// <summary>
        /// Fetches the system-message list, directly or through MPF's proxy helper, downloads each
        /// message page and stores it by id. Exceptions are swallowed.
        /// </summary>
        private void getSystemMessages()
        {
            try
            {
                string content = "";
                if (MPF.ProxyEnabled == "0") { content = DR.Dlib.GetPageContent("https://reseller.vendor.example/bocreseller/SystemMessages.aspx"); }
                else { content = MPF.GetPageContentwithProxy("https://reseller.vendor.example/bocreseller/SystemMessages.aspx"); }
                // "@@" separates records and "@,@" separates the id, subject and URL fields.
                // "1@,@Hi@,@u1@@2@,@Yo@,@u2" becomes "1|Hi|u1*2|Yo|u2", which gives two records.
                content = content.Replace("@@", "*");
                content = content.Replace("@,@", "|");
                string[] fields = content.Split('*');
                int loopto = fields.Length;
                int loopcount = 0;
                string messid = "";
                string messagesubject = "";
                string messageurl = "";
                WebClient myClient = new WebClient();
                if (MPF.ProxyEnabled == "1") { if (myClient.Proxy != null) { } WebProxy proxy = new WebProxy(); Uri newUri = new Uri("http://" + MPF.ProxyServer + ":" + MPF.ProxyPort); proxy.Address = newUri; if (!String.IsNullOrEmpty(MPF.ProxyUser)) { proxy.Credentials = new NetworkCredential(MPF.ProxyUser, MPF.ProxyPassword, MPF.ProxyDomain); } else { proxy.Credentials = CredentialCache.DefaultCredentials; } myClient.Proxy = proxy; }
                while (loopcount < loopto)
                {
                    // A record with fewer than three fields throws here, and that ends processing
                    // of that record and every later one.
                    string[] ss = fields[loopcount].Split('|');
                    messid = ss[0].ToString();
                    messagesubject = ss[1].ToString();
                    messageurl = ss[2].ToString();
                    // The same message.htm file is reused for each record, so the previous
                    // download is removed first.
                    if (File.Exists("message.htm")) { File.Delete("message.htm"); }
                    myClient.DownloadFile(messageurl, "message.htm");
                    // Ids that already exist are skipped inside saveSQLMessageBlob, but the page
                    // is still downloaded.
                    saveSQLMessageBlob(messid, messagesubject, "message.htm");
                    loopcount += 1;
                }
            }
            catch { }
        }

        /// <summary>
        /// Saves the file as a message row only when messid is not already stored. The whole file
        /// is read into memory before the database work, any row with that id is deleted, and then
        /// id, subject and bytes are inserted. Failures in the delete and the insert are swallowed,
        /// while failures opening the file or connection are reported.
        /// </summary>
        private void saveSQLMessageBlob(string messid, string subject, string imagename)
        {
            if (!messidExists(messid))
            {
                SqlConnection mycon = new SqlConnection("DATABASE=RALTAVIO;MAX POOL SIZE=10000;SERVER=" + MPF.PServerIP + ";user id=" + MPF.PServerUser + ";password=" + MPF.PServerPassword);
                try
                {
                    FileStream fs = new FileStream(imagename, FileMode.Open, FileAccess.Read);
                    byte[] imgbyte = new byte[fs.Length];
                    fs.Read(imgbyte, 0, imgbyte.Length);
                    fs.Close();
                    mycon.Open();
                    SqlCommand mycomm = new SqlCommand();
                    mycomm.Connection = mycon;

                    try
                    {
                        mycomm.CommandText = "delete from messages_table where messid=@messid";
                        // @messid stays in the collection and is reused by the insert below,
                        // because the parameters are not cleared between the two commands.
                        mycomm.Parameters.AddWithValue("@messid", messid ?? "");
                        mycomm.ExecuteNonQuery();
                    }
                    catch { }
                    // Sends the bytes as an Image-typed input parameter sized to the file length.
                    SqlParameter param = new SqlParameter("@pic", SqlDbType.Image, imgbyte.Length, ParameterDirection.Input, false, 0, 0, null, DataRowVersion.Current, imgbyte);
                    try
                    {
                        mycomm.CommandText = "insert into messages_table(messid,subject,messfile) values (@messid,@subject,@pic)";
                        mycomm.Parameters.AddWithValue("@subject", subject ?? "");
                        mycomm.Parameters.Add(param);
                        mycomm.ExecuteNonQuery();
                    }
                    catch { }
                    mycomm.Dispose();
                    mycon.Close();
                    mycon.Dispose();
                }
                catch (Exception ex)
                {
                    StackTrace st = new StackTrace(ex, true);
                    string fe = "saveSQLMessageBLOB: An Error was trapped in BOC Tapi Service." + "\r\n" + ex.Source.ToString() + "\r\n";
                    fe += (st.GetFrame(0).GetMethod().Name + "\r\n" + ex.Message.ToString() + "\r\n");
                    fe += ("Line: " + st.GetFrame(0).GetFileLineNumber());
                    fe += ("Column: " + st.GetFrame(0).GetFileColumnNumber());
                    MPF.report_error(fe);
                }
                finally { if (mycon != null) { mycon.Dispose(); } }
            }
        }

        /// <summary>
        /// Returns true when any messages_table row has this messid. Any error counts as "not
        /// present", which lets saveSQLMessageBlob go on to try the save.
        /// </summary>
        private bool messidExists(string messid)
        {
            SqlConnection mycon = new SqlConnection("DATABASE=RALTAVIO;MAX POOL SIZE=100000;SERVER=" + MPF.PServerIP + ";user id=" + MPF.PServerUser + ";password=" + MPF.PServerPassword);
            bool result = false;
            try
            {
                mycon.Open();
                SqlCommand mycomm = new SqlCommand();
                mycomm.Connection = mycon;
                mycomm.CommandText = "select messid from messages_table where messid=@messid";
                mycomm.Parameters.AddWithValue("@messid", messid ?? "");
                if (mycomm.ExecuteReader().HasRows) { result = true; }
                return result;
            }
            catch { result = false; return result; }
            finally { if (mycon != null) { mycon.Dispose(); } }
        }

        /// <summary>
        /// Searches from createDirectoryEntry() for a user or userProxy object whose cn equals
        /// userName, with an extra userAccountControl condition. It reads the MPF.LDAPPhotoField
        /// property as bytes and returns an Image, or null when the property is empty. Nothing is
        /// caught here, so any exception reaches the caller, including the one raised when no entry
        /// matches.
        /// </summary>
        private System.Drawing.Image GetUserPicture(string userName)
        {
            using (System.DirectoryServices.DirectorySearcher searcher = new System.DirectoryServices.DirectorySearcher(createDirectoryEntry()))
            {
                // define your filter to find e.g. the user's AD account
                searcher.Filter = "(&(|(objectClass=user)(objectClass=userProxy)) (cn=" + userName + ")(!userAccountControl:1.2.840.113556.1.4.803:=2))";
                // get the first matching directory entry
                using (System.DirectoryServices.DirectoryEntry user = new System.DirectoryServices.DirectoryEntry(searcher.FindOne().Path))
                {
                    // retrieve the property value
                    byte[] thumbnail = user.Properties[MPF.LDAPPhotoField].Value as byte[];
                    // check if it contains anything
                    if (thumbnail != null)
                    {
                        // pass it into an Image constructor, which keeps the stream
                        return System.Drawing.Image.FromStream(new System.IO.MemoryStream(thumbnail));
                    }
                    else
                    {
                        return null;
                    }
                }
            }
        }

        /// <summary>
        /// Turns raw image bytes into an Image; null input returns null. Bytes that do not decode
        /// are reported under the "GetUserPicture" label, and the method returns null.
        /// </summary>
        private System.Drawing.Image ImageFromByte(byte[] data)
        {
            try
            {
                // check if it contains anything
                if (data != null)
                {
                    // pass it into an Image constructor, which keeps the stream
                    return System.Drawing.Image.FromStream(new System.IO.MemoryStream(data));
                }
                else
                {
                    return null;
                }
            }
            catch (Exception ex)
            {
                MPF.report_error("GetUserPicture: " + ex.Message.ToString());
                return null;
            }
        }

        /// <summary>
        /// count(*) always yields one row, so the method returns true whenever the query succeeds,
        /// even on an empty table. It returns false only when the query fails.
        /// </summary>
        private bool TAPMessagesExists()
        {
            SqlConnection mycon = new SqlConnection("DATABASE=RALTAVIO;MAX POOL SIZE=100000;SERVER=" + MPF.PServerIP + ";user id=" + MPF.PServerUser + ";password=" + MPF.PServerPassword);
            bool result = false;
            try
            {
                SqlCommand mycomm = new SqlCommand();
                mycomm.Connection = mycon;
                mycon.Open();
                mycomm.CommandText = ("select count(*) as cnt from TAPMessages_table");
                SqlDataReader cdr = null;
                cdr = mycomm.ExecuteReader();
                if (cdr.Read()) { result = true; }
                mycon.Close();
                return result;
            }
            catch { return result; }
            finally { mycon.Dispose(); }

        }

        // Listen for client connections  
        private void ListenForClients()
        {
            // Start the server and listen for connections     
            this.tcpListener.Start();

            // The loop has no exit, so the calling thread is occupied for as long as the listener
            // accepts clients. An exception from AcceptTcpClient ends the loop and leaves the
            // method.
            while (true)
            {

                //——-blocks until a client has connected to the server——-  
                TcpClient client_action_tcpClient = this.tcpListener.AcceptTcpClient();

                //——-create a thread to handle communication with 
                //connected client——-  
                Thread clientThread_action = new Thread(new ParameterizedThreadStart(HandleClientComm));
                // Each client gets a new thread running HandleClientComm with the TcpClient as its
                // argument; this method does not track or join those threads.
                clientThread_action.Start(client_action_tcpClient);

            }

        }

    }
}
