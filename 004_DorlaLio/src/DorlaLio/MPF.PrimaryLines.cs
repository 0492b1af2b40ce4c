/*
 * Keeps in-memory lookup lists for a telephony service in step with a SQL Server database, and
 * sends messages to outside servers. Most loaders open their own connection from the shared server
 * address and credentials, read one table or stored procedure, and then fill or replace a static
 * collection: primary lines, EM phones, paging VLANs, dial-match values or active users. Primary
 * lines are pairs of a device name and an extension; the loaders update them by delete-then-add,
 * so a reload replaces an entry instead of duplicating it, and getPrimaryLineForSep reads them
 * back. Other methods push text over TCP to endpoints read from the registry, shrink stored
 * pictures to 96 by 96, track pop client addresses by device name, and format phone numbers as
 * E.164. Errors in the loaders go to report_error with the method name and the first stack frame's
 * method, line and column.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Xml;
using Microsoft.Win32;
using JulMar.Atapi;

namespace DorlaLio
{


    internal partial class MPF
    {

        /// <summary>
        /// Turns NULLs in the text columns of one table into empty strings. The query asks the
        /// system tables to generate one UPDATE statement for each column, in each user table,
        /// whose type name ends in char or text. Each generated statement whose text contains
        /// tablename is then run through RunSQLScript, which uses its own connection. The match is
        /// a substring test over the whole statement, so a tablename of "ext" also matches a
        /// statement for a column named "extension" in any table.
        /// </summary>
        public static void nullCleanup(string tablename)
        {
            SqlConnection MyConnection2 = new SqlConnection("DATABASE=RALTAVIO;MAX POOL SIZE=100000;" + "SERVER=" + PServerIP + ";" + "user id=" + PServerUser + ";" + "password=" + PServerPassword + "");
            try
            {
                MyConnection2.Open();
                SqlCommand nCommand = new SqlCommand();
                nCommand.Connection = MyConnection2;
                // Inside the T-SQL literal, '''' yields two single quotes, so each generated row
                // reads like: UPDATE users_table SET name = '' WHERE name IS NULL.
                nCommand.CommandText = "SELECT 'UPDATE ' + o.name + ' SET ' + c.name + ' = ''''" +
                                                 " WHERE ' +c.name + ' IS NULL'" +
                                                 " FROM sysobjects o" +
                                                 " JOIN syscolumns c ON o.id = c.id" +
                                                 " JOIN systypes t ON c.xtype = t.xtype" +
                                                 " WHERE o.xtype = 'U'" +
                                                 " AND (t.name like '%char' or t.name like '%text')";
                SqlDataReader MyReader1 = null;
                MyReader1 = nCommand.ExecuteReader();
                while (MyReader1.Read())
                {
                    if (MyReader1.GetString(0).ToString().Contains(tablename))
                    {
                        // Each matching statement runs while this reader is still open, because
                        // RunSQLScript is called with the server settings rather than with this
                        // connection.
                        MPF.RunSQLScript(MPF.PServerIP, MPF.PServerUser, MPF.PServerPassword, "RALTAVIO", MyReader1.GetString(0).ToString());
                    }

                }

                MyConnection2.Close();
                MyConnection2.Dispose();
            }
            catch (Exception ex)
            {

                StackTrace stackTrace = new StackTrace(ex, true);
                // The line and column come from the first stack frame and are 0 when no debug
                // symbols are available.
                MPF.report_error("nullCleaner: An Error was trapped in BOC Tapi Service." + "\r\n" + stackTrace.GetFrame(0).GetMethod().Name + "\r\n" + ex.Message.ToString() + "Line: " + stackTrace.GetFrame(0).GetFileLineNumber() + "Column: " + stackTrace.GetFrame(0).GetFileColumnNumber());
            }
            finally
            {
                if (MyConnection2 != null)
                {
                    MyConnection2.Dispose();
                }
            }
        }

        /// <summary>
        /// Appends a device-name/extension pair only when both strings are non-empty. It does not
        /// check for an existing entry, so callers call delPrimaryLine first to keep one pair per
        /// name. Any exception from the list is swallowed.
        /// </summary>
        public static void addPrimaryLine(string mysep, string mypri)
        {
            try
            {
                if (!string.IsNullOrEmpty(mysep) && !string.IsNullOrEmpty(mypri))
                {
                    PrimaryPhones.Add(new PrimaryPhone(mysep, mypri));

                }

            }
            catch
            {
            }
        }
        /// <summary>
        /// Removes every entry whose Sep equals mysep under an exact, case-sensitive comparison. A
        /// name with no entry is a no-op.
        /// </summary>
        public static void delPrimaryLine(string mysep)
        {
            try
            {
                PrimaryPhones.RemoveAll(x => x.Sep == mysep);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Refreshes PrimaryPhones from sharedlines_table and skips addresses that contain "Park".
        /// Rows are grouped by address and extension and ordered by address. An address listed with
        /// two different extensions therefore yields two rows, and because each row deletes and
        /// then adds, the last row in that order wins. Entries for addresses no longer in the table
        /// stay in the list.
        /// </summary>
        public static void loadCurrentPrimaryLines()
        {
            SqlConnection MyConnection2 = new SqlConnection("DATABASE=RALTAVIO;MAX POOL SIZE=100000;" + "SERVER=" + PServerIP + ";" + "user id=" + PServerUser + ";" + "password=" + PServerPassword + "");
            try
            {
                MyConnection2.Open();
                SqlCommand nCommand = new SqlCommand();
                nCommand.Connection = MyConnection2;
                nCommand.CommandText = "select address,primaryext from sharedlines_table where address not like '%Park%' group by address,primaryext order by address";

                SqlDataReader MyReader1 = null;
                MyReader1 = nCommand.ExecuteReader();
                while (MyReader1.Read())
                {
                    // A NULL extension is skipped by IsDBNull. A NULL address makes GetString
                    // throw before IsNullOrEmpty runs, which ends the whole load through the
                    // catch.
                    if (!string.IsNullOrEmpty(MyReader1.GetString(0).ToString()) && !MyReader1.IsDBNull(1))
                    {
                        MPF.delPrimaryLine(MyReader1.GetString(0).ToString());
                        MPF.addPrimaryLine(MyReader1.GetString(0).ToString(), MyReader1.GetString(1).ToString());
                    }

                }

                MyConnection2.Close();
                MyConnection2.Dispose();
            }
            catch (Exception ex)
            {

                StackTrace stackTrace = new StackTrace(ex, true);
                MPF.report_error("loadCurrentPrimaryLines: An Error was trapped in BOC Tapi Service." + "\r\n" + stackTrace.GetFrame(0).GetMethod().Name + "\r\n" + ex.Message.ToString() + "Line: " + stackTrace.GetFrame(0).GetFileLineNumber() + "Column: " + stackTrace.GetFrame(0).GetFileColumnNumber());
            }
            finally
            {
                if (MyConnection2 != null)
                {
                    MyConnection2.Dispose();
                }
            }
        }
        /// <summary>
        /// Rebuilds EMPhoneSEPs from the GetEMPhones stored procedure. The list is cleared before
        /// connecting, so a failed connection or query leaves it empty instead of holding the old
        /// values.
        /// </summary>
        public static void loadEMPhones()
        {
            EMPhoneSEPs.Clear();
            SqlConnection MyConnection2 = new SqlConnection("DATABASE=RALTAVIO;MAX POOL SIZE=100000;" + "SERVER=" + PServerIP + ";" + "user id=" + PServerUser + ";" + "password=" + PServerPassword + "");
            try
            {
                MyConnection2.Open();
                SqlCommand nCommand = new SqlCommand();
                nCommand.Connection = MyConnection2;
                nCommand.CommandText = "exec GetEMPhones";

                SqlDataReader MyReader1 = null;
                MyReader1 = nCommand.ExecuteReader();
                while (MyReader1.Read())
                {
                    // Each row is added inside its own try, so a NULL first column skips only that
                    // row. Duplicates are kept.
                    try
                    {
                        EMPhoneSEPs.Add(MyReader1.GetString(0).ToString());

                    }

                    catch
                    { }


                }

                MyConnection2.Close();
                MyConnection2.Dispose();
            }
            catch (Exception ex)
            {

                StackTrace stackTrace = new StackTrace(ex, true);
                MPF.report_error("loadEMPHones: An Error was trapped in BOC Tapi Service." + "\r\n" + stackTrace.GetFrame(0).GetMethod().Name + "\r\n" + ex.Message.ToString() + "Line: " + stackTrace.GetFrame(0).GetFileLineNumber() + "Column: " + stackTrace.GetFrame(0).GetFileColumnNumber());
            }
            finally
            {
                if (MyConnection2 != null)
                {
                    MyConnection2.Dispose();
                }
            }
        }
        /// <summary>
        /// Gathers the non-empty names in pagingvlan_table into a local list and assigns it to
        /// VLANGroups only at the end. Readers therefore see either the old list or the new one,
        /// never a half-filled list. If the query fails partway, the rows read so far still replace
        /// the old list, and a failed connection replaces it with an empty one.
        /// </summary>
        public static void loadVLANS()
        {
            List<string> temp = new List<string>();
            SqlConnection MyConnection2 = new SqlConnection("DATABASE=RALTAVIO;MAX POOL SIZE=100000;" + "SERVER=" + PServerIP + ";" + "user id=" + PServerUser + ";" + "password=" + PServerPassword + "");

            try
            {
                MyConnection2.Open();
                SqlCommand nCommand = new SqlCommand();
                nCommand.Connection = MyConnection2;
                nCommand.CommandText = "select name from pagingvlan_table";

                SqlDataReader MyReader1 = null;
                MyReader1 = nCommand.ExecuteReader();
                while (MyReader1.Read())
                {
                    if (!string.IsNullOrEmpty(MyReader1.GetString(0).ToString()))
                    {
                        temp.Add(MyReader1.GetString(0).ToString());
                           
                    }
                   

                }

                MyConnection2.Close();
                MyConnection2.Dispose();
            }
            catch (Exception ex)
            {

                StackTrace stackTrace = new StackTrace(ex, true);
                MPF.report_error("loadVLANS: An Error was trapped in BOC Tapi Service." + "\r\n" + stackTrace.GetFrame(0).GetMethod().Name + "\r\n" + ex.Message.ToString() + "Line: " + stackTrace.GetFrame(0).GetFileLineNumber() + "Column: " + stackTrace.GetFrame(0).GetFileColumnNumber());
            }
            finally
            {
                if (MyConnection2 != null)
                {
                    MyConnection2.Dispose();
                }
            }

            try
            {
                MPF.VLANGroups = temp;
            }
            catch
            {
            }
        }

        /// <summary>
        /// Follows the same pattern as loadVLANS, but for dialmatch values. It skips any value
        /// already gathered, so DialMatchNumbers holds each distinct value once, in the order first
        /// seen.
        /// </summary>
        public static void loadDMVLANS()
        {
            List<string> temp = new List<string>();
            SqlConnection MyConnection2 = new SqlConnection("DATABASE=RALTAVIO;MAX POOL SIZE=100000;" + "SERVER=" + PServerIP + ";" + "user id=" + PServerUser + ";" + "password=" + PServerPassword + "");

            try
            {
                MyConnection2.Open();
                SqlCommand nCommand = new SqlCommand();
                nCommand.Connection = MyConnection2;
                nCommand.CommandText = "select dialmatch from dialmatchvlan_table";

                SqlDataReader MyReader1 = null;
                MyReader1 = nCommand.ExecuteReader();
                while (MyReader1.Read())
                {
                    if (!string.IsNullOrEmpty(MyReader1.GetString(0).ToString()) && !temp.Contains(MyReader1.GetString(0).ToString()))
                    {
                        temp.Add(MyReader1.GetString(0).ToString());
                    }


                }

                MyConnection2.Close();
                MyConnection2.Dispose();
            }
            catch (Exception ex)
            {

                StackTrace stackTrace = new StackTrace(ex, true);
                MPF.report_error("loadDMVLANS: An Error was trapped in BOC Tapi Service." + "\r\n" + stackTrace.GetFrame(0).GetMethod().Name + "\r\n" + ex.Message.ToString() + "Line: " + stackTrace.GetFrame(0).GetFileLineNumber() + "Column: " + stackTrace.GetFrame(0).GetFileColumnNumber());
            }
            finally
            {
                if (MyConnection2 != null)
                {
                    MyConnection2.Dispose();
                }
            }

            try
            {
                MPF.DialMatchNumbers = temp;
            }
            catch
            {
            }
        }
        /// <summary>
        /// Returns the lowercased extension of the first PrimaryPhones entry whose Sep matches sep
        /// exactly. Returns an empty string when no entry matches.
        /// </summary>
        public static string getPrimaryLineForSep(string sep)
        {
            string temp = "";
            PrimaryPhone myprimary = null;
            try
            {

             myprimary=PrimaryPhones.FirstOrDefault(r => r.Sep == sep);
            if (myprimary != null)
            {
                temp = myprimary.Priext;
            }
            }
            catch
            {
                temp = "";
            }
            try
            {
                if(temp.Contains("+"))
                {
                    // Drops everything before the first '+'. For "9+15551234", IndexOf gives 1 and
                    // the length is 10, so Substring(1, 9) yields "+15551234".
                    temp = temp.Substring(temp.IndexOf('+'), temp.Length - temp.IndexOf('+'));
                }
            }
            catch { }

            return temp.ToLower();
        }
        /// <summary>
        /// Reads text made of &lt;row&gt; elements, each holding &lt;name&gt; and
        /// &lt;dnorpattern&gt;, and replaces the primary-line entry for each name. Rows are
        /// separated by turning each &lt;/row&gt; into a comma and splitting on commas, so values
        /// must not contain commas, or one row becomes two chunks. An error on any chunk skips all
        /// the chunks after it through the catch.
        /// </summary>
        public static void processPrimaryExts(string fl)
        {
            try
            {
                string[] parsed = fl.Replace("<row>", "").Replace("</row>", ",").TrimEnd(',').Split(',');
                string primline = "";
                foreach (string chunk in parsed)
                {

                    primline = "";

                    string extname = MPF.GetStringInBetween("<name>","</name>", chunk, false, false)[0];
                    primline = MPF.GetStringInBetween("<dnorpattern>","</dnorpattern>", chunk, false, false)[0];

                    // Delete runs before add, and add ignores empty values, so a row whose
                    // extracted pattern is empty removes the name's entry without adding a new
                    // one.
                    MPF.delPrimaryLine(extname);
                    MPF.addPrimaryLine(extname, primline);



                }
            }
            catch (Exception ex)
            {

                StackTrace stackTrace = new StackTrace(ex, true);
                MPF.report_error("processPrimaryExts: An Error was trapped in BOC Tapi Service." + "\r\n" + stackTrace.GetFrame(0).GetMethod().Name + "\r\n" + ex.Message.ToString() + "Line: " + stackTrace.GetFrame(0).GetFileLineNumber() + "Column: " + stackTrace.GetFrame(0).GetFileColumnNumber());
            }


        }


        /// <summary>
        /// Sends msg to each chat address mapped to an extension. CUPSJidType picks the source:
        /// "LDAP EMAIL" reads ad_table emails, "USER PRINCIPAL NAME" reads ad_table's custom
        /// column, and any other value uses the extension itself. An extension with no matching
        /// rows gets no message. An exception from any send stops the remaining sends without a
        /// report.
        /// </summary>
        public static void SendParkForXMPP(string ext, string msg)
        {
            try
            {
                List<string> jidlist = new List<string>();
                if (MPF.CUPSJidType == "LDAP EMAIL")
                {
                    jidlist = getADEmailsforExt(ext);


                }
                else if (MPF.CUPSJidType == "USER PRINCIPAL NAME")
                {
                    jidlist = getUPNforExt(ext);
                }

                else
                {
                    jidlist.Add(ext);
                }

                foreach (string chunk in jidlist)
                {
                    gTalk_SendMessage(chunk, msg);
                }
            }
            catch
            {
            }
        }
            /// <summary>
            /// Returns the email values in ad_table for this extension. The extension is passed as
            /// a parameter, and null becomes an empty string. len(email) &gt; 1 drops empty and
            /// one-character values. On any error, the method returns the rows read so far, which
            /// may be none.
            /// </summary>
            public static List<string> getADEmailsforExt(string ext)
            {
                List<string> temp = new List<string>();
                SqlConnection MyConnection2 = new SqlConnection("DATABASE=RALTAVIO;MAX POOL SIZE=100000;" + "SERVER=" + PServerIP + ";" + "user id=" + PServerUser + ";" + "password=" + PServerPassword + "");

                try
                {
                    MyConnection2.Open();
                    SqlCommand nCommand = new SqlCommand();
                    nCommand.Connection = MyConnection2;
                    nCommand.CommandText = "select email from ad_table where ext=@ext and len(email) > 1";
                    nCommand.Parameters.AddWithValue("@ext", ext ?? "");

                    SqlDataReader MyReader1 = null;
                    MyReader1 = nCommand.ExecuteReader();
                    while (MyReader1.Read())
                    {
                        if (!string.IsNullOrEmpty(MyReader1.GetString(0).ToString()))
                        {
                            temp.Add(MyReader1.GetString(0).ToString());
                        }


                    }
                }
                catch
                {
                }
                finally
                {
                    MyConnection2.Dispose();
                }
                return temp;
            }

            /// <summary>
            /// Does the same lookup as getADEmailsforExt but returns the custom column, which
            /// SendParkForXMPP uses for the user principal name setting.
            /// </summary>
            public static List<string> getUPNforExt(string ext)
            {
                List<string> temp = new List<string>();
                SqlConnection MyConnection2 = new SqlConnection("DATABASE=RALTAVIO;MAX POOL SIZE=100000;" + "SERVER=" + PServerIP + ";" + "user id=" + PServerUser + ";" + "password=" + PServerPassword + "");

                try
                {
                    MyConnection2.Open();
                    SqlCommand nCommand = new SqlCommand();
                    nCommand.Connection = MyConnection2;
                    nCommand.CommandText = "select custom from ad_table where ext=@ext and len(custom) > 1";
                    nCommand.Parameters.AddWithValue("@ext", ext ?? "");

                    SqlDataReader MyReader1 = null;
                    MyReader1 = nCommand.ExecuteReader();
                    while (MyReader1.Read())
                    {
                        if (!string.IsNullOrEmpty(MyReader1.GetString(0).ToString()))
                        {
                            temp.Add(MyReader1.GetString(0).ToString());
                        }


                    }
                }
                catch
                {
                }
                finally
                {
                    MyConnection2.Dispose();
                }
                return temp;
            }

        
        /// <summary>
        /// Calls resizePic for each ext in pictures_table while this reader is open. Each resizePic
        /// opens its own connection, so this one stays held by the reader until the loop ends. A
        /// NULL ext makes GetString throw, which ends the loop through the catch.
        /// </summary>
        public static void resizeAllPics()
        {
            SqlConnection MyConnection2 = new SqlConnection("DATABASE=RALTAVIO;MAX POOL SIZE=100000;" + "SERVER=" + PServerIP + ";" + "user id=" + PServerUser + ";" + "password=" + PServerPassword + "");
            try
            {
                MyConnection2.Open();
                SqlCommand nCommand = new SqlCommand();
                nCommand.Connection = MyConnection2;
                nCommand.CommandText = "select ext from pictures_table";
                SqlDataReader MyReader1 = null;
                MyReader1 = nCommand.ExecuteReader();
                while (MyReader1.Read())
                {
                    MPF.resizePic(MyReader1.GetString(0));
                }

            }
            catch (Exception ex)
            {

                StackTrace stackTrace = new StackTrace(ex, true);
                MPF.report_error("resizeAllPics: An Error was trapped in BOC Tapi Service." + "\r\n" + stackTrace.GetFrame(0).GetMethod().Name + "\r\n" + ex.Message.ToString() + "Line: " + stackTrace.GetFrame(0).GetFileLineNumber() + "Column: " + stackTrace.GetFrame(0).GetFileColumnNumber());
            }
            finally
            {
                MyConnection2.Close();
                MyConnection2.Dispose();
            }

        }
        /// <summary>
        /// Loads the pictures_table rows for ext, decodes the last row's pic bytes as an image,
        /// scales it to 96 by 96 and writes it back through saveSQLImage. When several rows share
        /// the ext, only the last one returned is used. When there are no rows, nothing is written.
        /// A NULL pic fails the byte[] cast, or bad bytes fail to decode; either way the error is
        /// reported and saveSQLImage is never reached.
        /// </summary>
        public static void resizePic(string ext)
        {
            SqlConnection MyConnection2 = new SqlConnection("DATABASE=RALTAVIO;MAX POOL SIZE=100000;" + "SERVER=" + PServerIP + ";" + "user id=" + PServerUser + ";" + "password=" + PServerPassword + "");
            try
            {
                MyConnection2.Open();

                SqlCommand picCommand = new SqlCommand("select ext, pic from pictures_table where ext=@ext", MyConnection2);
                picCommand.Parameters.AddWithValue("@ext", ext ?? "");
                SqlDataAdapter sqldap = new SqlDataAdapter(picCommand);
                DataSet ds = new DataSet();
                sqldap.Fill(ds, "pictures_table");

                int mycount = ds.Tables["pictures_table"].Rows.Count;
                if (mycount > 0)
                {

                    Byte[] mybyte = new byte[0];
                    mybyte = (Byte[])(ds.Tables["pictures_table"].Rows[mycount - 1]["pic"]);

                    Image mypic = (System.Drawing.Image)System.Drawing.Image.FromStream(new System.IO.MemoryStream(mybyte));

                    Image newImage = null;
                    newImage = resizeImage(mypic, new Size(96, 96));
                    Byte[] newbyte = imageToByteArray(newImage);
                    saveSQLImage(ext, newbyte);
                }


            }
            catch (Exception ex)
            {

                StackTrace stackTrace = new StackTrace(ex, true);
                MPF.report_error("resizePic: An Error was trapped in BOC Tapi Service." + "\r\n" + stackTrace.GetFrame(0).GetMethod().Name + "\r\n" + ex.Message.ToString() + "Line: " + stackTrace.GetFrame(0).GetFileLineNumber() + "Column: " + stackTrace.GetFrame(0).GetFileColumnNumber());
            }
            finally
            {
                MyConnection2.Close();
                MyConnection2.Dispose();
            }

        }
        /// <summary>
        /// Adds each non-empty ext that appears in usage_table or actionslog_table to ActiveUsers,
        /// skipping any already present. Unlike the VLAN loaders, it never clears the list, so the
        /// list only grows across calls.
        /// </summary>
        public static void loadActiveUsers()
        {
            SqlConnection MyConnection2 = new SqlConnection("DATABASE=RALTAVIO;MAX POOL SIZE=100000;" + "SERVER=" + PServerIP + ";" + "user id=" + PServerUser + ";" + "password=" + PServerPassword + "");

            try
            {
                MyConnection2.Open();
                SqlCommand nCommand = new SqlCommand();
                nCommand.Connection = MyConnection2;
                // GROUP BY applies only to the second SELECT. UNION then removes duplicates across
                // the combined result anyway.
                nCommand.CommandText = "select ext from usage_table union select ext from actionslog_table group by ext";

                SqlDataReader MyReader1 = null;
                MyReader1 = nCommand.ExecuteReader();
                while (MyReader1.Read())
                {
                    if (!string.IsNullOrEmpty(MyReader1.GetString(0).ToString()) && !ActiveUsers.Contains(MyReader1.GetString(0).ToString()))
                    {
                        ActiveUsers.Add(MyReader1.GetString(0).ToString());
                    }


                }

                MyConnection2.Close();
                MyConnection2.Dispose();
            }
            catch (Exception ex)
            {

                StackTrace stackTrace = new StackTrace(ex, true);
                MPF.report_error("loadActiveUsers: An Error was trapped in BOC Tapi Service." + "\r\n" + stackTrace.GetFrame(0).GetMethod().Name + "\r\n" + ex.Message.ToString() + "Line: " + stackTrace.GetFrame(0).GetFileLineNumber() + "Column: " + stackTrace.GetFrame(0).GetFileColumnNumber());
            }
            finally
            {
                if (MyConnection2 != null)
                {
                    MyConnection2.Dispose();
                }
            }
        }


        /// <summary>
        /// Reports connectivity by fetching a fixed update text file. Returns true only if the
        /// uppercased content contains "PRODUCT". Any exception, including one from GetPageContent,
        /// gives false.
        /// </summary>
        public static bool CheckForInternet()
        {
            bool temp = false;

            try
            {
                if (GetPageContent("http://updates.example/boc/boc3/update.txt").ToUpper().Contains("PRODUCT"))
                {
                    temp = true;
                }
            }
            catch
            { }

            return temp;
        }
        /// <summary>
        /// Sends tosend as ASCII to port 18888 on the address stored in the registry value
        /// LyncConnIP. Returns everything the peer sends back, with trailing NUL characters
        /// trimmed. A doubled prefix is collapsed first, so "sip:sip:a@b" becomes "sip:a@b". A
        /// missing registry key or value, or any socket error, is reported and returns an empty
        /// string.
        /// </summary>
        public static string SendSocketToLync(string tosend)
        {
            if (tosend.Contains("sip:sip:"))
            {
                tosend = tosend.Replace("sip:sip:", "sip:");
            }
            string temp = "";
            string tempstr = "";


            RegistryKey radminregistrykey = Registry.LocalMachine.OpenSubKey(@"Software\IxteRex\BOCServer", true);

            try
            {
                TcpClient tcpcln = new TcpClient();

                IPEndPoint endp = new IPEndPoint(IPAddress.Parse(radminregistrykey.GetValue("LyncConnIP").ToString()), 18888);
                tcpcln.Connect(endp);
                NetworkStream str = tcpcln.GetStream();



                byte[] bb = (new ASCIIEncoding()).GetBytes(tosend);
                str.Write(bb, 0, bb.Length);
                str.Flush();
                byte[] receive = new byte[tcpcln.ReceiveBufferSize];
                int k = 0;
                bool blen = false;
                // Reads until Read returns 0. That happens only when the peer closes its side, so
                // the reply is complete only after the peer closes the connection.
                while (!blen)
                {
                    k = str.Read(receive, 0, tcpcln.ReceiveBufferSize);
                    try
                    {
                        if (k == 0)
                        {
                            blen = true;
                            break;
                        }
                    }
                    catch
                    { }

                    // Each chunk is decoded as ASCII and appended. Bytes above 127 become '?'.
                    tempstr += System.Text.Encoding.ASCII.GetString(receive, 0, k);
                }
                temp = tempstr;

                str.Close();
                tcpcln.Close();
            }
            catch (Exception exc)
            {
                MPF.report_error("Socket Send Error: " + exc.Message.ToString());
                temp = "";
            }
            return temp.TrimEnd('\0');

        }
        /// <summary>
        /// Builds a message of the form
        /// &lt;BOC&gt;&lt;BOCLYNC&gt;&lt;URI&gt;uri&lt;/URI&gt;&lt;STATE&gt;state&lt;/STATE&gt;&lt;CID&gt;cid&lt;/CID&gt;
        /// and sends it to LICCServer at LICCPort. It reads the reply the same way SendSocketToLync
        /// does. For example, uri "sip:a@b", state "Busy" and cid "100", with LICCSendCID set to
        /// "1", send
        /// &lt;BOC&gt;&lt;BOCLYNC&gt;&lt;URI&gt;sip:a@b&lt;/URI&gt;&lt;STATE&gt;Busy&lt;/STATE&gt;&lt;CID&gt;100&lt;/CID&gt;.
        /// </summary>
        public static string SendSocketToLICC(string uri, string state, string cid)
        {
            report_info("LICC Message Sent: " + uri + " : " + state + " : " + cid);
            string temp = "<BOC><BOCLYNC>";
            try
            {
                temp = temp + "<URI>" + uri + "</URI>";
                temp = temp + "<STATE>" + state + "</STATE>";


            }
            catch
            {
            }
            // The sip:sip: collapse runs before the CID is added, so it affects only the URI and
            // state text.
            if (temp.Contains("sip:sip:"))
            {
                temp = temp.Replace("sip:sip:", "sip:");
            }
            string temp2 = "";
            string tempstr = "";


            RegistryKey radminregistrykey = Registry.LocalMachine.OpenSubKey(@"Software\IxteRex\BOCServer", true);
            try
            {
                // LICCSendCID must be exactly "1" to include the caller id. Any other value sends
                // a single space inside CID. A missing value throws, and the CID element is left
                // out entirely.
                if (radminregistrykey.GetValue("LICCSendCID").ToString() == "1")
                {
                    temp = temp + "<CID>" + cid + "</CID>";
                }
                else
                {
                    temp += "<CID> </CID>";
                }
            }
            catch
            {
            }
            try
            {
                // Sending is skipped, with an empty result, when LICCEnabled is "0" or when the
                // base64-decoded DILICC value is not "LICC". If LICCEnabled is missing, the
                // exception also skips the DILICC check, and sending goes ahead.
                if (radminregistrykey.GetValue("LICCEnabled").ToString() == "0")
                {
                    return "";
                }

                if (MPF.base64Decode(radminregistrykey.GetValue("DILICC").ToString()) != "LICC")
                {
                    return "";
                }
            }
            catch
            {
            }
            try
            {

                TcpClient tcpcln = new TcpClient();

                IPEndPoint endp = new IPEndPoint(IPAddress.Parse(radminregistrykey.GetValue("LICCServer").ToString()), Convert.ToInt32(radminregistrykey.GetValue("LICCPort").ToString()));
                tcpcln.Connect(endp);
                NetworkStream str = tcpcln.GetStream();

                byte[] bb = (new ASCIIEncoding()).GetBytes(temp);
                str.Write(bb, 0, bb.Length);
                str.Flush();
                byte[] receive = new byte[tcpcln.ReceiveBufferSize];
                int k = 0;
                bool blen = false;
                while (!blen)
                {
                    k = str.Read(receive, 0, tcpcln.ReceiveBufferSize);
                    try
                    {
                        if (k == 0)
                        {
                            blen = true;
                            break;
                        }
                    }
                    catch
                    { }

                    tempstr += System.Text.Encoding.ASCII.GetString(receive, 0, k);
                }
                temp2 = tempstr;

                str.Close();
                tcpcln.Close();
            }
            catch (Exception exc)
            {
                // A connection reset by the peer is not reported. Every failure still returns an
                // empty string.
                if (!exc.Message.ToString().Contains("forcibly closed by the remote host"))
                {
                    MPF.report_error("Socket Send Error: " + exc.Message.ToString() + "\r\n" + uri + ", " + state + ", " + cid);
                }
                temp2 = "";
            }
            return temp2.TrimEnd('\0');
        }

        /// <summary>
        /// Deletes every tapilocations_table row whose startnum equals its endnum, meaning each
        /// single-number range. The log line calls these server-created extension groups.
        /// </summary>
        public static void purgeEG()
        {
            try
            {
                MPF.report_info("Purging Server Created Extension Groups");
                RunSQLScript(MPF.PServerIP, MPF.PServerUser, MPF.PServerPassword, "RALTAVIO", "delete from tapilocations_table where startnum = endnum");
            }
            catch { }
        }

        /// <summary>
        /// Returns true when either of two registry checks flags a pending update, and records the
        /// reason in updateReason. The first check fires when UpdateExeVolatile is anything but
        /// "0". The second fires when PendingFileRenameOperations, turned to a string, differs from
        /// a fixed comparison string; that text then overwrites the first reason. A missing key or
        /// value throws inside that check's try and leaves the check's result false.
        /// </summary>
        public static bool isUpdatePending()
        {
            bool returnstate = false;
            try
            {
                RegistryKey radminregistrykey = Registry.LocalMachine.OpenSubKey(@"Software\Microsoft\Updates", true);

                if (radminregistrykey.GetValue("UpdateExeVolatile").ToString() != "0")
                {
                    returnstate = true;
                    updateReason = "Windows Updates";
                }
            }
            catch
            {

            }


            try
            {

                RegistryKey radminregistrykey = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Control\Session Manager", true);

                if (radminregistrykey.GetValue("PendingFileRenameOperations").ToString() != "56a4654654651")
                {
                    returnstate = true;
                    updateReason = radminregistrykey.GetValue("PendingFileRenameOperations").ToString();
                }


            }
            catch
            {
            }


            return returnstate;
        }
        /// <summary>
        /// Returns "ip,port" for the pop client whose Sep matches sep ignoring case; an entry with
        /// Ip "A" and Port "B" gives "A,B". Returns an empty string when nothing matches. The loop
        /// does not stop at a match, so the last matching entry wins.
        /// </summary>
        public static string getPopIP(string sep)
        {
            string returnip = "";
           
            try
            {
                foreach (PopClass p in popClients)
                {
                    try
                    {
                        if (p.Sep.ToUpper() == sep.ToUpper())
                        {
                            returnip = p.Ip + "," + p.Port;
                        }
                    }
                    catch { }
                }
            }
            catch
            {
            }
            return returnip;
        }
        /// <summary>
        /// Records that sep is now reachable at ip and port. First it removes every entry already
        /// holding that ip and port. Then it updates each entry whose Sep matches sep ignoring
        /// case. If nothing matched, it adds a new entry. newpopclient is true when a match was
        /// found.
        /// </summary>
        public static void updatePop(string sep, string ip, string port)
        {

            bool newpopclient = false;
            try
            {
                lock (popClients)
                {
                    try
                    {
                        // This removal also drops the caller's own entry when it already has this
                        // exact ip and port. The add step below puts it back: updatePop("sep1", a,
                        // p) on an existing SEP1 at a:p removes it, finds no match, and re-adds it
                        // as SEP1.
                        popClients.RemoveAll(x => x.Port == port && x.Ip == ip);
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
                foreach (PopClass p in popClients)
                {

                    try
                    {
                        if (p.Sep.ToUpper() == sep.ToUpper())
                        {
                            newpopclient = true;
                            lock (popClients)
                            {
                                p.Ip = ip;
                                p.Port = port;
                            }
                        }
                    }
                    catch { }
                }
            }
            catch
            {
            }

            try
            {
                if (!newpopclient)
                {
                    lock (popClients)
                    {
                        // Sep is stored uppercased, and lookups uppercase both sides, so the case
                        // of sep never matters.
                        popClients.Add(new PopClass(sep.ToUpper(), ip, port));
                    }

                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Logs msg, a blank line, then the TapiCall serialized to XML with XmlSerializer. If
        /// serialization fails, the error is reported and the info line still goes out with
        /// whatever XML text was written before the failure.
        /// </summary>
        public static void logTapiCall(string msg, TapiCall tc)
        {

            string xmlizedString = "";
            try

            {

                string returnstr = msg + "\r\n\r\n";
                object objectToXml = tc;

                StringWriter sw = new StringWriter();
                XmlTextWriter xw = null;
                try
                {
                    System.Xml.Serialization.XmlSerializer xs = new System.Xml.Serialization.XmlSerializer(objectToXml.GetType());
                    xw = new XmlTextWriter(sw);
                    xs.Serialize(xw, objectToXml);
                }
                catch (Exception ex)
                {
                    MPF.report_error(ex.Message);
                }
                finally
                {
                    sw.Close();
                    if (xw != null)
                        xw.Close();
                    // StringWriter keeps its text after Close, so ToString still returns the
                    // serialized XML.
                    xmlizedString = sw.ToString();
                }
                MPF.report_info(returnstr + xmlizedString);
            }
            catch
            {
            }
        }

        public static void InitCRM()
        {
            try
            {
                string port = GetKey("CRMServer");

                string DiscoveryUri = GetKey("CRMServer");

                if (port.Contains("https"))
                {
                    port += ":443";

                }
                port = port.Replace("https://", "").Replace("http://", "").Replace("/", "");
                if (!DiscoveryUri.EndsWith("/"))
                {
                    DiscoveryUri += "/";
                }

                MPF.report_info(port + " - " + DiscoveryUri);

                MPF.myCrm = new BridgeCrm.BridgeCRMClass(port, GetKey("CRMOrg"), DiscoveryUri + "XRMServices/2011/Discovery.svc", DiscoveryUri + GetKey("CRMOrg") + "/XRMServices/2011/Organization.svc", GetKey("CRMUser"), GetKey("CRMDomain"), MPF.base64Decode(GetKey("CRMPassword")), GetKey("CRMAuth"));
            }
            catch
            {
            }
        }

        /// <summary>
        /// Formats phone as E.164 with the PhoneNumbers library. The default region comes from
        /// Country: US for "United States", "US", "USA" or an empty or null value; CA, GB, AU or NZ
        /// for the listed names; otherwise the CRMRegion setting. The region matters only for
        /// numbers written without a leading '+'. For "(555) 123-4567" with "Canada", the result is
        /// "+15551234567". On any parse or format error, the input comes back unchanged.
        /// </summary>
        public static string newphone(string phone, PhoneNumbers.PhoneNumberUtil pu, string Country)
        {
            string returnname = phone;
            string defaultRegion = "US";

            try
            {
                // '|' on bools is a non-short-circuit OR. It gives the same result as '||' here,
                // but evaluates every comparison.
                if (Country == "United States" | Country == "US" | Country == "USA" | string.IsNullOrEmpty(Country))
                {
                    defaultRegion = "US";
                }


                else if (Country == "Canada")
                {
                    defaultRegion = "CA";


                }


                else if (Country == "United Kingdom" | Country == "UK")
                {
                    defaultRegion = "GB";


                }

                else if (Country == "Australia")
                {
                    defaultRegion = "AU";


                }

                else if (Country == "New Zealand")
                {
                    defaultRegion = "NZ";


                }

                else
                {
                    defaultRegion = MPF.GetKey("CRMRegion");
                }
                returnname = pu.Format(pu.Parse(phone, defaultRegion), PhoneNumbers.PhoneNumberFormat.E164);
            }
            catch
            {
            }
            return returnname;
        }


        }
    }
