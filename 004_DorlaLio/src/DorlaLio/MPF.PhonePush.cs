/*
 * Static helpers on the partial MPF class that look up phone IP addresses in a SQL Server database
 * and push text, directory, sound, vibrate and execute messages to phones through
 * PhoneMessageLibrary.PMLClass, one phone IP per push call. The lookup methods walk from a group
 * or table of extensions to shared-line addresses and then to registered-phone IPs. Each database
 * method opens its own connection from the shared PServerIP, PServerUser and PServerPassword
 * values. Failures are reported through report_error or discarded, so callers get an empty list,
 * the text "Error", false, or nothing rather than an exception. The ArCur methods keep the shared
 * CurrentDevices and CurrentLines caches in step and return true only when the stored value
 * already matched. The remaining helpers resize and store images, clean phone numbers and strings,
 * read settings, find the local IP and pull address fields from JSON-like text.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using Microsoft.Win32;
using System.Diagnostics;
using System.Data;

namespace DorlaLio
{
    partial class MPF
    {
        /// <summary>
        /// Returns the IP of every registered phone whose name is a shared-line address for any
        /// extension listed in phonemessage911_table. Rows are added in reader order with no empty
        /// check and no de-duplication, unlike the page-group lookups. On failure the error is
        /// reported and whatever was read before it is returned, which may be an empty list.
        /// </summary>
        public static List<string> get911PhoneIPforExt()
        {
            List<string> IPs = new List<string>();
            // A new connection object is built on every call; ADO.NET pooling, which is on by
            // default, lets repeated opens reuse physical connections.
            SqlConnection conn = new SqlConnection("DATABASE=RALTAVIO;MAX POOL SIZE=100000;SERVER=" + PServerIP + ";user id=" + PServerUser + ";password=" + PServerPassword);

            try
            {
                conn.Open();
                SqlCommand comm = new SqlCommand();
                comm.Connection = conn;
                comm.CommandText = "select ipaddr from registeredphones_table where name in " +
                    "(select address from sharedlines_table where ext in (select ext from phonemessage911_table))";
                SqlDataReader r = null;
                r = comm.ExecuteReader();
                while (r.Read())
                {
                    // GetString throws on a NULL ipaddr, which jumps to the catch and ends the
                    // read with only the earlier rows kept.
                    IPs.Add(r.GetString(0).ToString());
                }

                conn.Close();
            }
            catch (Exception e)
            {
                // The finally block disposes the connection again; a second Dispose on a
                // SqlConnection has no further effect.
                conn.Close();
                conn.Dispose();
                StackTrace st = new StackTrace(e, true);
                // The method name, line and column come from the exception's innermost stack
                // frame; line and column read as 0 when no debug symbols are available.
                report_error("get911PhoneIPForExt: An Error was trapped in BOC Tapi Service.\r\n" + st.GetFrame(0).GetMethod().Name + "\r\n" + e.Message.ToString() + "Line: " + st.GetFrame(0).GetFileLineNumber() + "Column: " + st.GetFrame(0).GetFileColumnNumber());
            }
            finally
            {
                conn.Dispose();
            }
            return IPs;
        }

        /// <summary>
        /// Splits the script on lines holding only GO and runs each piece as its own batch, in
        /// order, on the caller's connection, which must already be open. For example,
        /// "A\r\nGO\r\nB" runs "A" and then "B". The first failing batch stops the rest and is
        /// reported, and batches that already ran stay applied.
        /// </summary>
        public static void RunScript(SqlConnection connection, string script)
        {
            try
            {
                // The match is case-sensitive and needs a newline on both sides of GO, so a
                // lowercase "go", or a GO at the very end with no newline after it, stays inside
                // the batch text.
                Regex regex = new Regex(@"\r{0,1}\nGO\r{0,1}\n");
                string[] lines = regex.Split(script);
                for (int i = 0; i < lines.Length; i++)
                {
                    // Only pieces that are exactly empty are skipped, for example the first piece
                    // of a script that begins with a GO line; whitespace-only pieces are still
                    // sent to the server.
                    if (lines[i] != String.Empty)
                    {
                        using (var cmd = new SqlCommand(lines[i], connection))
                        {
                            cmd.ExecuteNonQuery();
                            cmd.Dispose();
                        }
                    }
                }
            }
            catch (Exception e)
            {
                StackTrace st = new StackTrace(e, true);
                report_error("runScript: An Error was trapped in BOC Tapi Service.\r\n" + st.GetFrame(0).GetMethod().Name + "\r\n" + e.Message.ToString() + "Line: " + st.GetFrame(0).GetFileLineNumber() + "Column: " + st.GetFrame(0).GetFileColumnNumber());
            }
        }

        /// <summary>
        /// Creates a fresh PMLClass for each push and passes the arguments through unchanged. Any
        /// exception is discarded, so the caller gets no sign that the push failed.
        /// </summary>
        public static void PMPushDirectory(string phoneip, string title, string name, string number, string prompt, bool secure, string user, string password)
        {
            try
            {
                PhoneMessageLibrary.PMLClass pml = new PhoneMessageLibrary.PMLClass();
                pml.push_Directory(phoneip, title, name, number, prompt, secure, user, password);
            }
            catch { }
        }

        /// <summary>
        /// Pushes a directory entry with two name and number pairs plus a decline URL. Errors are
        /// discarded, as in the other push wrappers.
        /// </summary>
        public static void PMPushDirectoryWith2(string phoneip, string title, string name, string number, string name2, string number2, string prompt, bool secure, string user, string password, string declineurl)
        {
            try
            {
                PhoneMessageLibrary.PMLClass pml = new PhoneMessageLibrary.PMLClass();
                pml.push_DirectoryWith2(phoneip, title, name, number, name2, number2, prompt, secure, user, password, declineurl);
            }
            catch { }
        }

        /// <summary>
        /// Same two-entry push without a decline URL, calling the library overload that takes no
        /// such argument.
        /// </summary>
        public static void PMPushDirectoryWith2(string phoneip, string title, string name, string number, string name2, string number2, string prompt, bool secure, string user, string password)
        {
            try
            {
                PhoneMessageLibrary.PMLClass pml = new PhoneMessageLibrary.PMLClass();
                pml.push_DirectoryWith2(phoneip, title, name, number, name2, number2, prompt, secure, user, password);
            }
            catch { }
        }

        /// <summary>
        /// Pushes a text message and ignores the result string returned by push_Text.
        /// </summary>
        public static void PMPushText(string phoneip, string title, string message, string prompt, bool secure, string user, string password)
        {
            try
            {
                PhoneMessageLibrary.PMLClass pml = new PhoneMessageLibrary.PMLClass();
                pml.push_Text(phoneip, title, message, prompt, secure, user, password);
            }
            catch { }
        }

        /// <summary>
        /// Text push that checks delivery: when the result string lacks "SUCCESS", it writes a
        /// chat_table row with fromext as both sender and recipient, so the sender sees a "Message
        /// Delivery Failed" note followed by the original text. If push_Text throws, or returns
        /// null so that Contains throws, the exception is discarded and no failure row is written.
        /// </summary>
        public static void PMPushText(string phoneip, string title, string message, string prompt, bool secure, string user, string password, string fromext)
        {
            try
            {
                PhoneMessageLibrary.PMLClass pml = new PhoneMessageLibrary.PMLClass();
                // The test is a substring match, so any result containing "SUCCESS" anywhere
                // counts as delivered.
                if(!pml.push_Text(phoneip, title, message, prompt, secure, user, password).Contains("SUCCESS"))
                {
                    //Message Not Delivered - Return with Failure Notice in Log
                    RunBOCNonQuery("insert into chat_table(toext,fromext,msg,msgtime,msgread) values (@fromext,@fromext,@msg,getdate(),0)",
                        new SqlParameter("@fromext", fromext ?? ""),
                        new SqlParameter("@msg", "Message Delivery Failed\r\n" + message));
                }
            }
            catch { }
        }

        /// <summary>
        /// Forwards the push together with the web server, port and message id to TAPpush_Text; the
        /// result is ignored and exceptions are discarded.
        /// </summary>
        public static void PMPushTAPText(string phoneip, string title, string message, string prompt, bool secure, string user, string password, string webserver, string webserverport, string messageid)
        {
            try
            {
                PhoneMessageLibrary.PMLClass pml = new PhoneMessageLibrary.PMLClass();
                pml.TAPpush_Text(phoneip, title, message, prompt, secure, user, password, webserver, webserverport, messageid);

            }
            catch { }
        }

        /// <summary>
        /// A null or empty sound skips the push entirely, and no library object is created.
        /// </summary>
        public static void PMPushSound(string phoneip, string sound, bool secure, string user, string password)
        {
            if (!string.IsNullOrEmpty(sound))
            {
                try 
                {
                    PhoneMessageLibrary.PMLClass pml = new PhoneMessageLibrary.PMLClass();
                    pml.push_Sound(phoneip, sound, secure, user, password);
                }
                catch { }
            }
        }

        /// <summary>
        /// The vibrate count is passed on as a string without parsing; a null or empty count skips
        /// the push.
        /// </summary>
        public static void PMPushVibrate(string phoneip, string count, bool secure, string user, string password)
        {
            if (!string.IsNullOrEmpty(count))
            {
                try 
                {
                    PhoneMessageLibrary.PMLClass pml = new PhoneMessageLibrary.PMLClass();
                    pml.push_Vibrate(phoneip, count, secure, user, password);
                }
                catch { }
            }
        }

        /// <summary>
        /// Inserts one row into phonemessages_table with all twelve columns bound as parameters and
        /// every null replaced by an empty string. RunBOCNonQuery reports its own database errors
        /// and does not rethrow them, so a failed insert never reaches the caller.
        /// </summary>
        public static void PMInsertMessage(string toext, string toname, string fromext, string fromname, string phoneip, string title, string message, string prompt, string directoryname, string directorynumber, string soundfile, string messagetype)
        {
            try
            {
                string insert = "insert into phonemessages_table(toext,toname,fromext,fromname,phoneip,title,message,prompt,directoryname,directorynumber,soundfile,messagetype) values (@toext,@toname,@fromext,@fromname,@phoneip,@title,@message,@prompt,@directoryname,@directorynumber,@soundfile,@messagetype)";
                RunBOCNonQuery(insert,
                    new SqlParameter("@toext", toext ?? ""),
                    new SqlParameter("@toname", toname ?? ""),
                    new SqlParameter("@fromext", fromext ?? ""),
                    new SqlParameter("@fromname", fromname ?? ""),
                    new SqlParameter("@phoneip", phoneip ?? ""),
                    new SqlParameter("@title", title ?? ""),
                    new SqlParameter("@message", message ?? ""),
                    new SqlParameter("@prompt", prompt ?? ""),
                    new SqlParameter("@directoryname", directoryname ?? ""),
                    new SqlParameter("@directorynumber", directorynumber ?? ""),
                    new SqlParameter("@soundfile", soundfile ?? ""),
                    new SqlParameter("@messagetype", messagetype ?? ""));
            }
            catch { }
        }

        /// <summary>
        /// Unlike the other push wrappers, this one reports its errors. It calls push_ExecuteDebug
        /// when the shared PhoneMessageDebug flag is set and push_Execute otherwise, passing the
        /// same arguments to each.
        /// </summary>
        public static void PMPushExecute(string phoneip, string title, string message, string prompt, bool secure, string user, string password, string text)
        {
            try
            {
                if (PhoneMessageDebug)
                {
                    PhoneMessageLibrary.PMLClass pml = new PhoneMessageLibrary.PMLClass();
                    pml.push_ExecuteDebug(phoneip, "", secure, user, password, text);
                }
                else
                {
                    PhoneMessageLibrary.PMLClass pml = new PhoneMessageLibrary.PMLClass();
                    pml.push_Execute(phoneip, "", secure, user, password, text);
                }
            }
            catch (Exception e)
            {
                StackTrace st = new StackTrace(e, true);
                // The report adds the exception's source to the usual method name, message, line
                // and column.
                string errtip = "PushPhoneExecute: An Error was trapped in BOC Tapi Service.\r\n" + e.Source.ToString() + "\r\n";
                errtip += st.GetFrame(0).GetMethod().Name + "\r\n" + e.Message.ToString() + "\r\n";
                errtip += "Line: " + st.GetFrame(0).GetFileLineNumber();
                errtip += "Column: " + st.GetFrame(0).GetFileColumnNumber();
                report_error(errtip);
            }
        }

        public static List<string> getPhoneIPforPageGroup(string group, string type)
        {
            List<string> IPs = new List<string>();
            SqlConnection conn = new SqlConnection("DATABASE=RALTAVIO;MAX POOL SIZE=100000;SERVER=" + PServerIP + ";user id=" + PServerUser + ";password=" + PServerPassword);

            try
            {
                conn.Open();
                SqlCommand comm = new SqlCommand();
                comm.Connection = conn;
                comm.CommandText = "select ipaddr from registeredphones_table where name in " +
                    "(select address from sharedlines_table where ext in (select ext from paginggroups_table where name=@group and type=@type))";
                // The VLAN query replaces the whole command text; both parameters are still added
                // below, and the replacement query only reads @group.
                if (VLANGroups.Contains(group))
                {
                    comm.CommandText = "select ipaddr from registeredphones_table where ipaddr like (select vlan +'%' from pagingvlan_table where name=@group)";
                }
                comm.Parameters.AddWithValue("@group", group ?? "");
                comm.Parameters.AddWithValue("@type", type ?? "");
                SqlDataReader r = null;
                r = comm.ExecuteReader();
                while (r.Read())
                {
                    // Empty IPs and IPs already added are skipped, so a phone reached through
                    // several shared lines appears once.
                    if(!string.IsNullOrEmpty(r.GetString(0).ToString()) && !IPs.Contains(r.GetString(0).ToString()))
                        IPs.Add(r.GetString(0).ToString());
                }

                conn.Close();
            }
            catch (Exception e)
            {
                conn.Close();
                conn.Dispose();
                StackTrace st = new StackTrace(e, true);
                report_error("getPhoneIPForPageGroup: An Error was trapped in BOC Tapi Service.\r\n" + st.GetFrame(0).GetMethod().Name + "\r\n" + e.Message.ToString() + "Line: " + st.GetFrame(0).GetFileLineNumber() + "Column: " + st.GetFrame(0).GetFileColumnNumber());
            }
            finally
            {
                conn.Dispose();
            }
            return IPs;
        }

        /// <summary>
        /// Same lookup as getPhoneIPforPageGroup, but it also reads each phone's name and leaves
        /// out phones whose name is in oncall. A null oncall throws on the first row; the error is
        /// reported and an empty list is returned. Empty IPs are not filtered out here.
        /// </summary>
        public static List<string> getPhoneIPforPageGroupNotTalking(string group, string type, List<string> oncall)
        {
            List<string> IPs = new List<string>();
            SqlConnection conn = new SqlConnection("DATABASE=RALTAVIO;MAX POOL SIZE=100000;SERVER=" + PServerIP + ";user id=" + PServerUser + ";password=" + PServerPassword);

            try
            {
                conn.Open();
                SqlCommand comm = new SqlCommand();
                comm.Connection = conn;
                comm.CommandText = "select ipaddr,name from registeredphones_table where name in " +
                    "(select address from sharedlines_table where ext in (select ext from paginggroups_table where name=@group and type=@type))";
                if (VLANGroups.Contains(group))
                {
                    comm.CommandText = "select ipaddr,name from registeredphones_table where ipaddr like (select vlan +'%' from pagingvlan_table where name=@group)";
                }
                comm.Parameters.AddWithValue("@group", group ?? "");
                comm.Parameters.AddWithValue("@type", type ?? "");
                SqlDataReader r = null;
                r = comm.ExecuteReader();
                while (r.Read())
                {
                    // oncall is matched against the registered-phone name in column 1, not against
                    // the IP.
                    if (!oncall.Contains(r.GetString(1).ToString()) && !IPs.Contains(r.GetString(0).ToString()))
                        IPs.Add(r.GetString(0).ToString());
                }

                conn.Close();
            }
            catch (Exception e)
            {
                conn.Close();
                conn.Dispose();
                StackTrace st = new StackTrace(e, true);
                report_error("getPhoneIPForPageGroup: An Error was trapped in BOC Tapi Service.\r\n" + st.GetFrame(0).GetMethod().Name + "\r\n" + e.Message.ToString() + "Line: " + st.GetFrame(0).GetFileLineNumber() + "Column: " + st.GetFrame(0).GetFileColumnNumber());
            }
            finally
            {
                conn.Dispose();
            }
            return IPs;
        }



        /// <summary>
        /// Picks one of three queries in order. When type is exactly "LOCAL", it uses custom phone
        /// book entries at location group that belong to localuser cext. Otherwise, when
        /// SC.IsCustomGlobal(group) is true, it uses every custom phone book entry at that
        /// location. Otherwise it uses numeric device numbers whose server is group or whose number
        /// lies within a tapilocations_table range named group. For example, with a range 200 to
        /// 299 named "East", device 215 on server "West" is returned for both "East" and "West".
        /// Every branch leaves out cext itself.
        /// </summary>
        public static List<string> getPhoneIPforExtGroup(string group, string type, string cext)
        {
            List<string> IPs = new List<string>();
            SqlConnection conn = new SqlConnection("DATABASE=RALTAVIO;MAX POOL SIZE=100000;SERVER=" + PServerIP + ";user id=" + PServerUser + ";password=" + PServerPassword);

            try
            {
                conn.Open();
                SqlCommand comm = new SqlCommand();
                comm.Connection = conn;
                if(type=="LOCAL")
                    comm.CommandText = "select ipaddr from registeredphones_table where name in (select address from sharedlines_table where ext in (select ext from customphonebook_table where location=@group and localuser=@cext and ext<>@cext))";
                else if(SC.IsCustomGlobal(group))
                    comm.CommandText = "select ipaddr from registeredphones_table where name in (select address from sharedlines_table where ext in (select ext from customphonebook_table where location=@group and ext<>@cext))";
                else
                    comm.CommandText = "select ipaddr from registeredphones_table where name in (select address from sharedlines_table where ext in (select number from devices_table where ISNUMERIC(number)=1 and number <> @cext and (server=@group or @group in (select location as server from tapilocations_table where startnum<=CAST(devices_table.number as bigint) and endnum >=CAST(devices_table.number as bigint)))))";
                comm.Parameters.AddWithValue("@group", group ?? "");
                comm.Parameters.AddWithValue("@cext", cext ?? "");
                SqlDataReader r = null;
                r = comm.ExecuteReader();
                while (r.Read())
                {
                    // De-duplicates and drops empty IPs, as in the page-group lookup.
                    if (!string.IsNullOrEmpty(r.GetString(0).ToString()) && !IPs.Contains(r.GetString(0).ToString()))
                        IPs.Add(r.GetString(0).ToString());
                }

                conn.Close();
            }
            catch (Exception e)
            {
                conn.Close();
                conn.Dispose();
                StackTrace st = new StackTrace(e, true);
                report_error("getPhoneIPForEXTGroup: An Error was trapped in BOC Tapi Service.\r\n" + st.GetFrame(0).GetMethod().Name + "\r\n" + e.Message.ToString() + "Line: " + st.GetFrame(0).GetFileLineNumber() + "Column: " + st.GetFrame(0).GetFileColumnNumber());
            }
            finally
            {
                conn.Dispose();
            }
            return IPs;
        }

        /// <summary>
        /// Same three-way query choice as getPhoneIPforExtGroup, also reading the phone name so
        /// that phones named in nocall can be dropped. Empty IPs are not filtered out in this
        /// variant.
        /// </summary>
        public static List<string> getPhoneIPforExtGroupNotTalking(string group, string type, string cext, List<string> nocall)
        {
            List<string> IPs = new List<string>();
            SqlConnection conn = new SqlConnection("DATABASE=RALTAVIO;MAX POOL SIZE=100000;SERVER=" + PServerIP + ";user id=" + PServerUser + ";password=" + PServerPassword);

            try
            {
                conn.Open();
                SqlCommand comm = new SqlCommand();
                comm.Connection = conn;
                if (type == "LOCAL")
                    comm.CommandText = "select ipaddr,name from registeredphones_table where name in (select address from sharedlines_table where ext in (select ext from customphonebook_table where location=@group and localuser=@cext and ext<>@cext))";
                else if (SC.IsCustomGlobal(group))
                    comm.CommandText = "select ipaddr,name from registeredphones_table where name in (select address from sharedlines_table where ext in (select ext from customphonebook_table where location=@group and ext<>@cext))";
                else
                    comm.CommandText = "select ipaddr,name from registeredphones_table where name in (select address from sharedlines_table where ext in (select number from devices_table where ISNUMERIC(number)=1 and number <> @cext and (server=@group or @group in (select location as server from tapilocations_table where startnum<=CAST(devices_table.number as bigint) and endnum >=CAST(devices_table.number as bigint)))))";
                comm.Parameters.AddWithValue("@group", group ?? "");
                comm.Parameters.AddWithValue("@cext", cext ?? "");
                SqlDataReader r = null;
                r = comm.ExecuteReader();
                while (r.Read())
                {
                    if (!IPs.Contains(r.GetString(0).ToString()) && !nocall.Contains(r.GetString(1).ToString()))
                        IPs.Add(r.GetString(0).ToString());
                }

                conn.Close();
            }
            catch (Exception e)
            {
                conn.Close();
                conn.Dispose();
                StackTrace st = new StackTrace(e, true);
                report_error("getPhoneIPForEXTGroup: An Error was trapped in BOC Tapi Service.\r\n" + st.GetFrame(0).GetMethod().Name + "\r\n" + e.Message.ToString() + "Line: " + st.GetFrame(0).GetFileLineNumber() + "Column: " + st.GetFrame(0).GetFileColumnNumber());
            }
            finally
            {
                conn.Dispose();
            }
            return IPs;
        }


        /// <summary>
        /// Replaces the stored picture for ext: it deletes any existing rows, then inserts one row
        /// with the bytes as an Image parameter. The two steps have separate empty catches. A
        /// failed delete still tries the insert, which can leave more than one row for the ext, and
        /// a failed insert after a successful delete leaves the ext with no picture. A null byte
        /// array throws at Length and is reported by the outer catch.
        /// </summary>
        public static void saveSQLImage(string ext, byte[] bytBLOBData)
        {
            SqlConnection con = new SqlConnection("DATABASE=RALTAVIO;MAX POOL SIZE=10000;SERVER=" + PServerIP + ";user id=" + PServerUser + ";password=" + PServerPassword);
            try
            {
                con.Open();
                SqlCommand cmd = new SqlCommand();
                cmd.Connection = con;
                // The same command object serves both statements, so @ext is bound once and reused
                // by the delete and the insert.
                cmd.Parameters.AddWithValue("@ext", ext ?? "");
                try
                {
                    //delete any older entries...
                    cmd.CommandText = "delete from pictures_table where ext=@ext";
                    cmd.ExecuteNonQuery();
                }
                catch { }
                // The parameter size is the full array length, so the whole image is sent in one
                // value.
                SqlParameter sqlParam = new SqlParameter("@pic", SqlDbType.Image, bytBLOBData.Length, ParameterDirection.Input, false, 0, 0, null, DataRowVersion.Current, bytBLOBData);
                try
                {
                    cmd.CommandText = "insert into pictures_table(ext,pic) values (@ext,@pic)";
                    cmd.Parameters.Add(sqlParam);
                    cmd.ExecuteNonQuery();
                }
                catch { }
                cmd.Dispose();
                con.Close();
                con.Dispose();
            }
            catch (Exception e)
            {
                StackTrace st = new StackTrace(e, true);
                string errtip = "saveSQLImage: An Error was trapped in BOC Tapi Service.\r\n" + e.Source.ToString() + "\r\n";
                errtip += st.GetFrame(0).GetMethod().Name + "\r\n" + e.Message.ToString() + "\r\n";
                errtip += "Line: " + st.GetFrame(0).GetFileLineNumber();
                errtip += "Column: " + st.GetFrame(0).GetFileColumnNumber();
                report_error(errtip);
            }
            finally
            {
                if (con != null) con.Dispose();
            }
        }

        /// <summary>
        /// Scales the image to fit inside size while keeping its aspect ratio, using the smaller of
        /// the width and height ratios. For example, 800x600 into 200x200 gives ratios 0.25 and
        /// 0.333, uses 0.25, and yields 200x150. A smaller image is enlarged: 100x50 into 400x400
        /// uses ratio 4 and yields 400x200. The int cast truncates, so a very thin image can round
        /// a side down to 0, and new Bitmap then throws. The caller owns the returned bitmap, and
        /// the source image is not disposed.
        /// </summary>
        public static System.Drawing.Image resizeImage(System.Drawing.Image imgToResize, Size size)
        {
            //first we get the original height and widthj
            int sourceWidth = imgToResize.Width;
            int sourceHeight = imgToResize.Height;
            float nPercent = 0;
            float nPercentW = 0;
            float nPercentH = 0;
            nPercentW = ((float)size.Width / (float)sourceWidth);
            nPercentH = ((float)size.Height / (float)sourceHeight);
            if (nPercentH < nPercentW)
            {
                nPercent = nPercentH;
            }
            else
            {
                nPercent = nPercentW;
            }
            int destWidth = (int)(sourceWidth * nPercent);
            int destHeight = (int)(sourceHeight * nPercent);
            //now we resize the image 
            Bitmap b = new Bitmap(destWidth, destHeight);
            Graphics g = Graphics.FromImage((System.Drawing.Image)b);
            g.InterpolationMode = InterpolationMode.HighQualityBicubic;
            // SourceCopy writes the scaled pixels directly instead of blending them with the new
            // bitmap's empty background.
            g.CompositingMode = CompositingMode.SourceCopy;
            g.PixelOffsetMode = PixelOffsetMode.HighQuality;
            g.DrawImage(imgToResize, 0, 0, destWidth, destHeight);
            g.Dispose();
            return (System.Drawing.Image)b;
        }

        /// <summary>
        /// Always encodes as JPEG whatever the source format, so any transparency is lost. The
        /// bytes can go straight to saveSQLImage.
        /// </summary>
        public static byte[] imageToByteArray(System.Drawing.Image imageIn)
        {
            MemoryStream ms = new MemoryStream();
            imageIn.Save(ms, System.Drawing.Imaging.ImageFormat.Jpeg);
            return ms.ToArray();
        }

        /// <summary>
        /// Removes spaces, hyphens, dots, parentheses and commas. When IgnorePlusOnDial is true, it
        /// then removes every "+1" and any remaining "+". For example, "+1 (555) 123-4567" becomes
        /// "+15551234567" and then "5551234567", while "+44 20" becomes "4420". A null phone throws
        /// before the try block is reached.
        /// </summary>
        public static string fixphone(string phone)
        {
            //clean up phone number to remove spaces, dots, hihens and parentheses
            string a=phone.Replace(" ", "");
            a = a.Replace("-", "");
            a = a.Replace(".", "");
            a = a.Replace(")", "");
            a = a.Replace("(", "");
            a = a.Replace(",", "");
            try
            {
                if (IgnorePlusOnDial == true)
                {
                    a = a.Replace("+1", "");
                    a = a.Replace("+", "");
                }
            }
            catch { }
            return a;
        }

        /// <summary>
        /// Upserts the cached entry for ext. FindIndex returns -1 when no entry matches, and
        /// indexing with -1 throws, so the catch appends a new CurrentDeviceInfo. Any other
        /// exception in the update path also ends in an append.
        /// </summary>
        public static void ArCurDevUpdateAll(string ext, string name, string dnd, string fwd, string vmnew)
        {
            int n = 0;
            try
            {
                n = CurrentDevices.FindIndex(r => r.Ext == ext);
                if (CurrentDevices[n].Name != name)
                {
                    CurrentDevices[n].Name = name;
                }
                if (CurrentDevices[n].DND != dnd)
                {
                    CurrentDevices[n].DND = dnd;
                }
                if (CurrentDevices[n].FWD != fwd)
                {
                    CurrentDevices[n].FWD = fwd;
                }
                if (CurrentDevices[n].VMNew != vmnew)
                {
                    CurrentDevices[n].VMNew = vmnew;
                }
            }
            catch
            {
                CurrentDevices.Add(new CurrentDeviceInfo(ext, name, dnd, fwd, vmnew));
            }
        }

        /// <summary>
        /// Returns true only when the cached name already equals name; otherwise it stores the new
        /// name and returns false. An unknown ext returns false and, unlike ArCurDevUpdateAll, adds
        /// no entry.
        /// </summary>
        public static Boolean ArCurDevName(string ext, string name)
        {
            Boolean retval = false;
            int n = 0;
            try
            {
                n = CurrentDevices.FindIndex(r => r.Ext == ext);
                if (CurrentDevices[n].Name == name)
                {
                    retval = true;
                }
                else
                {
                    CurrentDevices[n].Name = name;
                }
            }
            catch { retval = false; }
            return retval;
        }

        /// <summary>
        /// Blanks the forward value of every cached device. If the list changes during the loop,
        /// enumeration throws, the exception is discarded, and later entries keep their old values.
        /// </summary>
        public static void clearAllFWD()
        {
            try
            {
                foreach (CurrentDeviceInfo C in CurrentDevices)
                {
                    C.FWD = "";
                }
            }
            catch { }
        }

        /// <summary>
        /// Same check-and-store on FWD as ArCurDevFWD: true when unchanged; otherwise store and
        /// return false; an unknown ext returns false.
        /// </summary>
        public static Boolean ArCurDevFW(string ext, string fwd)
        {
            Boolean retval = false;
            int n = 0;
            try
            {
                n = CurrentDevices.FindIndex(r => r.Ext == ext);
                if (CurrentDevices[n].FWD == fwd)
                {
                    retval = true;
                }
                else
                {
                    CurrentDevices[n].FWD = fwd;
                }
            }
            catch { retval = false; }
            return retval;
        }

        /// <summary>
        /// On a change, this writes vmnew to voicemail_table first and then updates the cache.
        /// RunBOCNonQuery reports and absorbs its own failures, so the cache is updated even when
        /// the database write did not succeed.
        /// </summary>
        public static Boolean ArCurDevVMNew(string ext, string vmnew)
        {
            Boolean retval = false;
            int n = 0;
            try
            {
                n = CurrentDevices.FindIndex(r => r.Ext == ext);
                if (CurrentDevices[n].VMNew == vmnew)
                {
                    retval = true;
                }
                else
                {
                    try
                    {
                        RunBOCNonQuery("update voicemail_table set vmnew=@vmnew where extension=@ext",
                            new SqlParameter("@vmnew", vmnew ?? ""),
                            new SqlParameter("@ext", ext ?? ""));
                        CurrentDevices[n].VMNew = vmnew;
                    }
                    catch { }
                }
            }
            catch { retval = false; }
            return retval;
        }

        /// <summary>
        /// Check-and-store on DND: returns true when unchanged, otherwise stores the new value and
        /// returns false; an unknown ext returns false without adding an entry.
        /// </summary>
        public static Boolean ArCurDevDND(string ext, string dnd)
        {
            Boolean retval = false;
            int n = 0;
            try
            {
                n = CurrentDevices.FindIndex(r => r.Ext == ext);
                if (CurrentDevices[n].DND == dnd)
                {
                    retval = true;
                }
                else
                {
                    CurrentDevices[n].DND = dnd;
                }
            }
            catch { retval = false; }
            return retval;
        }

        /// <summary>
        /// Check-and-store on FWD with the same true, false and unknown-ext rules as ArCurDevDND.
        /// </summary>
        public static Boolean ArCurDevFWD(string ext, string fwd)
        {
            Boolean retval = false;
            int n = 0;
            try
            {
                n = CurrentDevices.FindIndex(r => r.Ext == ext);
                if (CurrentDevices[n].FWD == fwd)
                {
                    retval = true;
                }
                else
                {
                    CurrentDevices[n].FWD = fwd;
                }
            }
            catch { retval = false; }
            return retval;
        }

        /// <summary>
        /// Keyed on PriExt. It returns true only when both address and ip already match; otherwise
        /// it overwrites both and returns false. An unknown ext appends a new CurrentLineInfo,
        /// built with address first and then ext and ip, and returns false.
        /// </summary>
        public static Boolean ArCurLine(string ext, string address, string ip)
        {
            Boolean retval = false;
            int n = 0;
            try
            {
                n = CurrentLines.FindIndex(r => r.PriExt == ext);
                if ((CurrentLines[n].Address == address) && (CurrentLines[n].IPAddress == ip))
                {
                    retval = true;
                }
                else
                {
                    CurrentLines[n].Address = address;
                    CurrentLines[n].IPAddress = ip;
                }
            }
            catch 
            {
                CurrentLines.Add(new CurrentLineInfo(address, ext, ip));
                retval = false; 
            }
            return retval;
        }

        /// <summary>
        /// Formats the result with the default culture-dependent DateTime format, so the text
        /// differs between machines. For example, 10:30 plus 15 minutes gives 10:45, and a negative
        /// value moves the time back.
        /// </summary>
        public static String AddMinuteToDateTime(DateTime dt, double mintoadd)
        {
            return dt.AddMinutes(mintoadd).ToString();
        }

        /// <summary>
        /// Updates messagetime and attempts on the TAPMessages_table row with this messageid.
        /// attempts is typed explicitly as Int, while newdatetime is bound as a string.
        /// </summary>
        public static void MarkMessageSendAttempt(string messageid, int attempts, string newdatetime)
        {
            string sqlcom = "update TAPMessages_table set messagetime = @messagetime, attempts = @attempts where messageid=@messageid";
            RunBOCNonQuery(sqlcom,
                new SqlParameter("@messagetime", newdatetime ?? ""),
                new SqlParameter("@attempts", SqlDbType.Int) { Value = attempts },
                new SqlParameter("@messageid", messageid ?? ""));
        }

        /// <summary>
        /// Opens a fresh connection for each call, attaches the given parameters and runs the
        /// statement; the using blocks dispose the command and connection even on failure. Errors
        /// are reported and not rethrown, so callers cannot tell whether the statement ran. A
        /// SqlParameter can belong to only one command's collection, so each call needs new
        /// parameter objects, as every caller here builds.
        /// </summary>
        private static void RunBOCNonQuery(string commandText, params SqlParameter[] parameters)
        {
            try
            {
                using (SqlConnection conn = new SqlConnection("DATABASE=RALTAVIO;MAX POOL SIZE=100000;SERVER=" + PServerIP + ";user id=" + PServerUser + ";password=" + PServerPassword))
                using (SqlCommand comm = new SqlCommand(commandText, conn))
                {
                    comm.Parameters.AddRange(parameters);
                    conn.Open();
                    comm.ExecuteNonQuery();
                }
            }
            catch (Exception e)
            {
                StackTrace st = new StackTrace(e, true);
                report_error("RunBOCNonQuery: An Error was trapped in BOC Tapi Service.\r\n" + st.GetFrame(0).GetMethod().Name + "\r\n" + e.Message.ToString() + "Line: " + st.GetFrame(0).GetFileLineNumber() + "Column: " + st.GetFrame(0).GetFileColumnNumber());
            }
        }

        public static string getmyIP()
        {
            //get IP Address information
            List<string> myIPs = new List<string>();
            RegistryKey key = Registry.LocalMachine.OpenSubKey("Software\\IxteRex\\BOCServer");
            // CreateSubKey opens the key, or creates it if missing, with write access under
            // LocalMachine; it runs outside any try, so a permission failure propagates to the
            // caller.
            key = Registry.LocalMachine.CreateSubKey("Software\\IxteRex\\BOCServer");
            String ipstr = "?";
            try
            {
                foreach (IPAddress ip in Dns.GetHostEntry(Dns.GetHostName()).AddressList)
                {
                    if (ip.AddressFamily == AddressFamily.InterNetwork)
                    {
                        myIPs.Add(ip.ToString());
                        ipstr = ip.ToString();
                    }
                }
            }
            catch { }
            try
            {
                // A missing value makes GetValue return null, so ToString throws and the catch
                // keeps the DNS-derived address.
                if (!string.IsNullOrEmpty(key.GetValue("SocketDefaultIP").ToString()))
                {
                    if (myIPs.Contains(key.GetValue("SocketDefaultIP").ToString()))
                        ipstr = key.GetValue("SocketDefaultIP").ToString();
                }
            }
            catch { }
            return ipstr;
        }

        /// <summary>
        /// Resolves name through DNS and returns the last address in the result, which can be IPv6
        /// since no family filter is applied. When resolution fails or returns nothing, name itself
        /// is returned, so an IP literal comes back unchanged.
        /// </summary>
        public static string getIPFromName(string name)
        { 
            string ipstr = name;
            try
            {
                IPAddress[] ipv4Addresses = Dns.GetHostAddresses(name);
                foreach (IPAddress ip in ipv4Addresses)
                {
                    ipstr = ip.ToString();
                }
            }
            catch { }
            return ipstr;
        }

        /// <summary>
        /// Trims s, doubles single quotes when s contains '@' and removes them otherwise, replaces
        /// "&amp;" with "and", and keeps only len-1 characters when the result is longer than len.
        /// For example, "O'Neil &amp; Co" with len 8 becomes "ONeil and Co" (12 characters) and
        /// then "ONeil a". A null s is returned as null, and when len is 0 the Substring throws and
        /// the cleaned but untruncated text is returned.
        /// </summary>
        public static string STrim(string s, int len)
        {
            string ss = s;
            try
            {
                ss = ss.Trim();
                if (ss.Contains('@'))
                {
                    ss = ss.Replace("'", "''");
                }
                else
                {
                    ss = ss.Replace("'", "");
                }
                ss = ss.Replace("&", "and");
                if (ss.Length > len)
                {
                    // The cut is taken after the replacements, so the "&" expansion counts toward
                    // the length.
                    ss = ss.Substring(0, len - 1);
                }
            }
            catch { }
            return ss;
        }

        /// <summary>
        /// Returns the value of the first settings_table row named setting. When no row exists, or
        /// the value is NULL, GetString throws and the method reports the error and returns
        /// "Error", which callers cannot tell apart from a stored value of "Error".
        /// </summary>
        public static string getSetting(string setting)
        {
            SqlConnection conn = new SqlConnection("DATABASE=RALTAVIO;MAX POOL SIZE=100000;SERVER=" + PServerIP + ";user id=" + PServerUser + ";password=" + PServerPassword);
            try
            {
                conn.Open();
                SqlCommand comm = new SqlCommand();
                comm.Connection = conn;
                comm.CommandText = "select value from settings_table where name=@setting";
                comm.Parameters.AddWithValue("@setting", setting ?? "");
                SqlDataReader r =  comm.ExecuteReader();
                r.Read();
                string returnval = r.GetString(0).ToString();
                conn.Close();
                conn.Dispose();
                return returnval;
            }
            catch (Exception e)
            {
                StackTrace st = new StackTrace(e, true);
                report_error("getSetting: An Error was trapped in BOC Tapi Service.\r\n" + st.GetFrame(0).GetMethod().Name + "\r\n" + e.Message.ToString() + "Line: " + st.GetFrame(0).GetFileLineNumber() + "Column: " + st.GetFrame(0).GetFileColumnNumber());
                return "Error";
            }
            finally
            {
                if (conn != null) conn.Dispose();
            }
        }

        /// <summary>
        /// Counts the rows in the table named by setting, which becomes part of the FROM clause. A
        /// null setting leaves the text ending after "from", so the query fails and "Error" is
        /// returned.
        /// </summary>
        public static string getRowCount(string setting)
        {
            SqlConnection conn = new SqlConnection("DATABASE=RALTAVIO;MAX POOL SIZE=100000;SERVER=" + PServerIP + ";user id=" + PServerUser + ";password=" + PServerPassword);
            try
            {
                conn.Open();
                SqlCommand comm = new SqlCommand();
                comm.Connection = conn;
                comm.CommandText = "select count(*) as cnt from "+setting??"";
                SqlDataReader r = comm.ExecuteReader();
                r.Read();
                // count(*) yields an int, which matches GetInt32.
                int rowValue = r.GetInt32(0);
                string returnval = rowValue.ToString();
                conn.Close();
                conn.Dispose();
                return returnval;
            }
            catch (Exception e)
            {
                StackTrace st = new StackTrace(e, true);
                report_error("getRowCount: An Error was trapped in BOC Tapi Service.\r\n" + st.GetFrame(0).GetMethod().Name + "\r\n" + e.Message.ToString() + "Line: " + st.GetFrame(0).GetFileLineNumber() + "Column: " + st.GetFrame(0).GetFileColumnNumber());
                return "Error";
            }
            finally
            {
                if (conn != null) conn.Dispose();
            }
        }

        /// <summary>
        /// Scans JSON-like text line by line. A line containing a quoted key loses that key, and
        /// the first quoted text left on the line is taken as the value. For example,
        /// "LocalityName" : "Springfield", leaves : "Springfield", and yields Springfield. A later
        /// line with the same key overwrites the earlier value. Null or empty input, or any
        /// failure, returns an address with every part empty.
        /// </summary>
        public static GEOAddress getAddressParts(string address)
        {
            GEOAddress res = new GEOAddress("", "", "", "", "");
            //address string actually comes back in JSON :(  replace them for now
            string Thoroughfare = "";
            string LocalityName = "";
            string AdministrativeAreaName = "";
            string PostalCodeNumber = "";
            string CountryName = "";
            string x = "";
            if (!String.IsNullOrEmpty(address))
            {
                try
                {
                    foreach (string s in address.Split('\n'))
                    {
                        // The key is matched with its quotes, so a line with
                        // "SubAdministrativeAreaName" or "DependentLocalityName" does not match
                        // the shorter keys.
                        if (s.Contains("\"ThoroughfareName\""))
                        {
                            x = s.Replace("\"ThoroughfareName\"", "");
                            // If no quoted value follows the key, indexing the first element
                            // throws, and the catch discards every field, including those already
                            // parsed.
                            Thoroughfare = GetStringInBetween("\"", "\"", x, false, false)[0];
                        }
                        if (s.Contains("\"LocalityName\""))
                        {
                            x = s.Replace("\"LocalityName\"", "");
                            LocalityName = GetStringInBetween("\"", "\"", x, false, false)[0];
                        }
                        if (s.Contains("\"AdministrativeAreaName\""))
                        {
                            x = s.Replace("\"AdministrativeAreaName\"", "");
                            AdministrativeAreaName = GetStringInBetween("\"", "\"", x, false, false)[0];
                        }
                        if (s.Contains("\"PostalCodeNumber\""))
                        {
                            x = s.Replace("\"PostalCodeNumber\"", "");
                            PostalCodeNumber = GetStringInBetween("\"", "\"", x, false, false)[0];
                        }
                        if (s.Contains("\"CountryName\""))
                        {
                            x = s.Replace("\"CountryName\"", "");
                            CountryName = GetStringInBetween("\"", "\"", x, false, false)[0];
                        }
                    }
                    // The result is built only after every line is read, so the parts are filled
                    // all together or not at all, each trimmed of surrounding whitespace.
                    res = new GEOAddress(Thoroughfare.Trim(), LocalityName.Trim(), AdministrativeAreaName.Trim(), PostalCodeNumber.Trim(), CountryName.Trim());
                }
                catch { }
            }
            return res;
        }
    }
}
