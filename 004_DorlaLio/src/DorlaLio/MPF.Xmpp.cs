/*
 * Connects to an XMPP server through agsXMPP and copies each roster contact's presence into
 * xmppstatus_table and unifiedstatus_table. It also turns presence changes into the program's own
 * status values through SetMyStatus. gTalkSetup must run first, because it creates the shared
 * static xmppCon that every other method uses and wires its events; gTalkLogin then configures and
 * opens that connection. After login the roster arrives in order: OnRosterStart unsubscribes and
 * clears old rows, OnRosterItem writes one row per contact, and OnRosterEnd announces presence.
 * Each later presence updates rows, can fetch a vCard photo, and queues a unified status write.
 * The rest are SQL lookups between extensions, SEP names, partitions and phone addresses.
 */
using agsXMPP;
using agsXMPP.protocol.client;
using agsXMPP.protocol.iq.vcard;
using agsXMPP.protocol.x.vcard_update;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Data;
using System.Data.SqlClient;

namespace DorlaLio
{
    partial class MPF
    {
        /// <summary>
        /// Creates a new connection object and replaces whatever xmppCon held before, then attaches
        /// every handler in this class, so it must run before gTalkLogin or any method that touches
        /// xmppCon.
        /// </summary>
        public static void gTalkSetup()
        {
            xmppCon = new XmppClientConnection();
            xmppCon.OnLogin += xmppCon_OnLogin;
            xmppCon.OnRosterStart += xmppCon_OnRosterStart;
            xmppCon.OnRosterEnd += xmppCon_OnRosterEnd;
            xmppCon.OnRosterItem += xmppCon_OnRosterItem;
            xmppCon.OnPresence += xmppCon_OnPresence;
            xmppCon.OnAuthError += xmppCon_OnAuthError;
            xmppCon.OnError += xmppCon_OnError;
            xmppCon.OnClose += xmppCon_OnClose;
            xmppCon.OnMessage += xmppCon_OnMessage;
            xmppCon.OnReadXml += xmppCon_OnReadXml;
            xmppCon.OnRegisterError += xmppCon_OnRegisterError;
            // After a 5 second pause on a pool thread, marks as OFFLINE every stored row whose
            // saved presence XML carries either of the two unavailable markers, without blocking
            // the caller.
            Task.Factory.StartNew(() => {
                Thread.Sleep(5000);
                RunSQLScript(PServerIP, PServerUser, PServerPassword, "RALTAVIO", "update xmppstatus_table set presence='OFFLINE', status='User is signed out of Jabber', lastdate=getdate() where xml like'%<im-status>unavailable</im-status>%'", true);
                RunSQLScript(PServerIP, PServerUser, PServerPassword, "RALTAVIO", "update xmppstatus_table set presence='OFFLINE', status='User is signed out of Jabber', lastdate=getdate() where xml like'%<activities><unavailable /></activities>%'", true);


            });
        }

        /// <summary>
        /// Logs the element's inner XML; the try/catch keeps a failure in the logging step from
        /// escaping into the connection's event dispatch.
        /// </summary>
        private static void xmppCon_OnRegisterError(object sender, agsXMPP.Xml.Dom.Element e)
        {
            try
            {
                report_error("XMPP Registration error:" + e.InnerXml.ToString());
            }
            catch { }
        }

        private static void xmppCon_OnReadXml(object sender, string xml)
        {
        }

        /// <summary>
        /// Skips messages that have no body and only logs the sender's bare JID with the text;
        /// nothing is stored or answered.
        /// </summary>
        public static void xmppCon_OnMessage(object sender, agsXMPP.protocol.client.Message msg)
        {
            if (msg.Body == null)
                return;
            report_info("Message received :" + msg.From.Bare + "-" + msg.Body);
        }

        /// <summary>
        /// Only logs the closure.
        /// </summary>
        public static void xmppCon_OnClose(object sender)
        {
            report_info("XMPP Connection is closed");
            
        }

        /// <summary>
        /// Logs only the exception message, not its stack.
        /// </summary>
        public static void xmppCon_OnError(object sender, Exception ex)
        {
            report_error("XMPP Error: " + ex.Message.ToString());
        }

        public static void xmppCon_OnAuthError(object sender, agsXMPP.Xml.Dom.Element e)
        {
            report_error("XMPP Login Error: " + e.InnerXml.ToString());
        }

        /// <summary>
        /// Sends a vCard get request to the contact's bare JID, so the resource part of jid is
        /// dropped. The answer is handled later and on its own by VcardResult through the IqGrabber
        /// callback, which means this method returns before any photo is saved.
        /// </summary>
        public static void GetPhoto(Jid jid, XmppClientConnection xmppCon, string PhotoHash)
        {
            try
            {
                VcardIq viq = new VcardIq(IqType.get, new Jid(jid.Bare));
                xmppCon.IqGrabber.SendIq(viq, new IqCB(VcardResult), null);
            }
            catch (Exception ex)
            {
                // StackTrace(ex, true) gives line and column numbers only when debug symbols are
                // present, otherwise they come out as 0; frame 0 is the method where the exception
                // was thrown.
                StackTrace st = new StackTrace(ex, true);
                string errorMessage = "GetPhoto: An Error was trapped in RALTAVIO Tapi Service.\r\n";
                errorMessage = errorMessage + ex.Source.ToString() + "\r\n";
                errorMessage = errorMessage + st.GetFrame(0).GetMethod().Name + "\r\n";
                errorMessage = errorMessage + ex.Message.ToString() + "\r\n";
                errorMessage = errorMessage + "Line: " + st.GetFrame(0).GetFileLineNumber();
                errorMessage = errorMessage + "Column: " + st.GetFrame(0).GetFileColumnNumber();
                report_error(errorMessage);
            }

        }

        /// <summary>
        /// Same vCard request as the overload above, used when the presence carried no photo hash.
        /// </summary>
        public static void GetPhoto(Jid jid, XmppClientConnection xmppCon)
        {
            try
            {
                VcardIq viq = new VcardIq(IqType.get, new Jid(jid.Bare));
                xmppCon.IqGrabber.SendIq(viq, new IqCB(VcardResult), null);
            }
            catch (Exception ex)
            {
                StackTrace st = new StackTrace(ex, true);
                string errorMessage = "GetPhoto: An Error was trapped in RALTAVIO Tapi Service.\r\n";
                errorMessage = errorMessage + ex.Source.ToString() + "\r\n";
                errorMessage = errorMessage + st.GetFrame(0).GetMethod().Name + "\r\n";
                errorMessage = errorMessage + ex.Message.ToString() + "\r\n";
                errorMessage = errorMessage + "Line: " + st.GetFrame(0).GetFileLineNumber();
                errorMessage = errorMessage + "Column: " + st.GetFrame(0).GetFileColumnNumber();
                report_error(errorMessage);
            }

        }

        /// <summary>
        /// Callback for the vCard query; it acts only on a result-type IQ whose vCard has a photo.
        /// The photo's BINVAL text is base64-decoded and stored with saveSQLImage under an
        /// extension key derived from the sender.
        /// </summary>
        private static void VcardResult(object sender, IQ iq, object data)
        {
            try
            {
                if (iq.Type == IqType.result)
                {
                    Vcard v = iq.Vcard;
                    if (v != null)
                    {
                        if (v.Photo != null)
                        {
                            string tempExt = "";
                            // The key depends on CUPSJidType. In the two email-style modes it is
                            // looked up from the bare JID through getExtFromEmail; otherwise it is
                            // JidPrepend followed by JidUser of the bare JID, or JidUser alone
                            // when JidPrepend is empty. Note the non-short-circuit | here, which
                            // evaluates both comparisons.
                            if (CUPSJidType == "LDAP EMAIL" | CUPSJidType == "USER PRINCIPAL NAME")
                                tempExt = getExtFromEmail(iq.From.Bare.Split('/')[0]);
                            else if (!String.IsNullOrEmpty(JidPrepend))
                                tempExt = JidPrepend + JidUser(iq.From.Bare.ToString());
                            else
                                tempExt = JidUser(iq.From.Bare);
                            // An empty or missing BINVAL skips the save; malformed base64 throws
                            // in Convert.FromBase64String and lands in the catch below.
                            if (!String.IsNullOrEmpty(v.Photo.GetTag("BINVAL")))
                                saveSQLImage(tempExt, System.Convert.FromBase64String(v.Photo.GetTag("BINVAL")));
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                StackTrace st = new StackTrace(ex, true);
                string errorMessage = "VcardResults: An Error was trapped in RALTAVIO Tapi Service.\r\n";
                errorMessage = errorMessage + ex.Source.ToString() + "\r\n";
                errorMessage = errorMessage + st.GetFrame(0).GetMethod().Name + "\r\n";
                errorMessage = errorMessage + ex.Message.ToString() + "\r\n";
                errorMessage = errorMessage + "Line: " + st.GetFrame(0).GetFileLineNumber();
                errorMessage = errorMessage + "Column: " + st.GetFrame(0).GetFileColumnNumber();
                report_error(errorMessage);
            }
        }

        /// <summary>
        /// Scales the received image to 96x96 and stores it as bytes under the same extension key
        /// rules that VcardResult uses; a null photo does nothing.
        /// </summary>
        private static void OnPhotoReceived(object sender, Jid from, Photo tphoto)
        {
            try
            {
                if (tphoto != null)
                {
                    string tempExt = "";
                    Image image = resizeImage(tphoto.Image, new Size(96, 96));
                    if (CUPSJidType == "LDAP EMAIL" | CUPSJidType == "USER PRINCIPAL NAME")
                        tempExt = getExtFromEmail(from.Bare.Split('/')[0]);
                    else if (!String.IsNullOrEmpty(JidPrepend))
                        tempExt = JidPrepend + JidUser(from.Bare.ToString());
                    else
                        tempExt = JidUser(from.Bare);
                    report_info("Saving image for " + tempExt);
                    saveSQLImage(tempExt, imageToByteArray(image));
                }
            }
            catch (Exception ex)
            {
                StackTrace st = new StackTrace(ex, true);
                string errorMessage = "OnPhotoReceived: An Error was trapped in RALTAVIO Tapi Service.\r\n";
                errorMessage = errorMessage + ex.Source.ToString() + "\r\n";
                errorMessage = errorMessage + st.GetFrame(0).GetMethod().Name + "\r\n";
                errorMessage = errorMessage + ex.Message.ToString() + "\r\n";
                errorMessage = errorMessage + "Line: " + st.GetFrame(0).GetFileLineNumber();
                errorMessage = errorMessage + "Column: " + st.GetFrame(0).GetFileColumnNumber();
                report_error(errorMessage);
            }
        }

        /// <summary>
        /// Runs for every incoming presence. It first (optionally) asks for a vCard photo, then
        /// updates the contact's row in xmppstatus_table and derives the program's status from the
        /// show value. It then handles the explicit unavailable case and finally writes the unified
        /// status on a pool thread. Each stage has its own try/catch, so a failure in one does not
        /// stop the others, except that an outer failure silently ends the rest.
        /// </summary>
        public static void xmppCon_OnPresence(object sender, Presence pres)
        {
            try
            {
                // When XMPPPictures is on, every presence, including repeats with an unchanged
                // hash, sends a new vCard request.
                if (XMPPPictures)
                {
                    try
                    {
                        // Reads the vcard-update child element; if it is absent, photoHash stays
                        // null and the overload without a hash is used.
                        VcardUpdate vcardUpdate = pres.SelectSingleElement(typeof(VcardUpdate)) as VcardUpdate;
                        string photoHash = vcardUpdate != null ? vcardUpdate.Photo : null;

                        if (!String.IsNullOrEmpty(photoHash))
                            GetPhoto(pres.From, xmppCon, photoHash);
                        else
                            GetPhoto(pres.From, xmppCon);
                    }
                    catch (Exception ex)
                    {
                        report_error("Invalid:" + ex.Message.ToString());
                    }
                }
            }
            catch
            { }
            try
            {
                string source = "IN";
                string note = "";
                string name = "";
                string ext = "";

                // Appends a line of the form "timestamp|New Presence from jid/resource - show" to
                // the shared PresenceLog.
                PresenceLog.Add(DateTime.Now.ToString() + "|New Presence from " + pres.From.ToString() + " - " + pres.Show.ToString());

                try
                {
                    string presence = "";
                    string status = "";
                    string xml = "";
                    // Show's enum name in upper case, e.g. away becomes "AWAY"; if reading Show
                    // fails, "NONE" is stored instead. A null Status or InnerXml falls back to an
                    // empty string through its own catch.
                    try { presence =  pres.Show.ToString().ToUpper(); } catch{ presence = "NONE"; }
                    try { status = pres.Status.ToString();} catch { status = ""; }
                    try { xml = pres.InnerXml.ToString(); } catch { xml = ""; }
                    string final = "";
                    if (CUPSJidType == "LDAP EMAIL" | CUPSJidType == "USER PRINCIPAL NAME") 
                        final = "update xmppstatus_table set presence='" + presence.Replace("'", "''") + "', status='" + status.Replace("'", "''") + "', lastdate=getdate(), xml='" + xml.Replace("'", "''") + "' where jid='" + pres.From.Bare.ToString().Replace("'", "''") + "'";
                    else 
                        final	 = "update xmppstatus_table set presence='" + presence.Replace("'", "''") + "', status='" + status.Replace("'", "''") + "', lastdate=getdate(), xml='" + xml.Replace("'", "''") + "' where jid='" + JidPrepend + pres.From.Bare.ToString().Replace("'", "''").Split('@')[0] + "'";

                    RunSQLScript(PServerIP, PServerUser, PServerPassword, "RALTAVIO", final, true);
                } catch (Exception ex) { report_error("Error updating " + pres.From.Bare + " : " + ex.Message.ToString()); }
      
                // The extension used for status changes follows the same three-way rule as the
                // photo key, except that the email modes split the full JID at '/' to drop the
                // resource first.
                if (CUPSJidType == "LDAP EMAIL" | CUPSJidType == "USER PRINCIPAL NAME")
                {
                    ext = pres.From.ToString().Split('/')[0];
                    ext = getExtFromEmail(ext);
                }
                else if (!String.IsNullOrEmpty(JidPrepend))
                    ext = JidPrepend + pres.From.Bare.Replace("'", "'").Split('@')[0];
                else
                    ext = JidUser(pres.From.ToString());

                // Trims the status text and adds a trailing space when it is non-empty, so it
                // reads as a prefix, e.g. " In a meeting " becomes "In a meeting " before the
                // timestamped suffix. A null Status makes Trim throw, note stays null, and the
                // concatenations below treat it as empty.
                try { note = pres.Status; note = note.Trim(); } catch { }
                try { if (!String.IsNullOrEmpty(note)) note = note + " "; } catch { }

                // Both lookups are keyed by the derived extension; source is the current stored
                // status that the rules below compare against.
                name = GetName(ext);
                source = getUserStatus(ext);

                //If Jabber sends none or chat while the user is in a CUPS away or DND state, reset the user to "IN"
                if (pres.Show.ToString() == "NONE" | pres.Show.ToString() == "chat" && source == "CUPSAWAY" | source == "CUPSDND" && v2xmppmode)
                {
                    SetMyStatus(ext, name, "IN", "", "");
                }
                //If Jabber sends AWAY then set the user to cups away
                if (pres.Show.ToString() == "away" && source == "IN" | source == "CUPSDND" | source == "CUPSAWAY" && v2xmppmode)
                {
                    SetMyStatus(ext, name, "CUPSAWAY", note + "CUPS Set to Away at " + DateTime.Now.ToString("f"), "");
                }
                //If Jabber sends xa (extended away) then set to away
                if (pres.Show.ToString() == "xa" && source == "IN" | source == "CUPSDND" | source == "CUPSAWAY" && v2xmppmode)
                {
                    SetMyStatus(ext, name, "CUPSAWAY", note + "CUPS Now Extended Away at " + DateTime.Now.ToString("f"), "");
                }
                //If Jabber sends dnd (do not disturb) where it was not previously set, set the caller to the related state
                if (pres.Show.ToString() == "dnd" && source == "IN" | source == "CUPSAWAY" && v2xmppmode)
                {
                    SetMyStatus(ext, name, "CUPSDND", note + "CUPS Set to DND at " + DateTime.Now.ToString("f"), "");
                }
                // A presence with no show value is treated as a sign-out only when its inner XML,
                // lowercased, contains one of the two unavailable markers; a plain NONE without
                // them stays online.
                if (pres.Show.ToString() == "NONE" && (pres.InnerXml.ToString().ToLower().Contains("<activities><unavailable /></activities>") | pres.InnerXml.ToString().ToLower().Contains("<im-status>unavailable</im-status>")))
                {
                    // The status change applies only in v2xmppmode, but the table updates below
                    // run in every mode.
                    if (v2xmppmode)
                    {
                        SetMyStatus(ext, name, "CUPSOFFLINE", "User is logged out of Jabber", "");

                    }
                    // This update always keys on the full bare JID, whatever CUPSJidType is. The
                    // two sweeps that follow then mark every row whose stored xml holds either
                    // marker, not just this contact's row.
                    string final = "update xmppstatus_table set presence='OFFLINE', status='User is signed out of Jabber', lastdate=getdate(), xml='" + pres.InnerXml.ToString().Replace("'", "''") + "' where jid='" + pres.From.Bare.ToString().Replace("'", "''") + "'";
                    RunSQLScript(PServerIP, PServerUser, PServerPassword, "RALTAVIO", final, true);
                    RunSQLScript(PServerIP, PServerUser, PServerPassword, "RALTAVIO", "update xmppstatus_table set presence='OFFLINE', status='User is signed out of Jabber', lastdate=getdate() where xml like'%<im-status>unavailable</im-status>%'", true);
                    RunSQLScript(PServerIP, PServerUser, PServerPassword, "RALTAVIO", "update xmppstatus_table set presence='OFFLINE', status='User is signed out of Jabber', lastdate=getdate() where xml like'%<activities><unavailable /></activities>%'", true);
                }


                // The unified write runs on a pool thread and captures pres. Its show value is the
                // enum's own name, e.g. "away", and not the upper-cased value stored above; the
                // source is fixed as "Jabber" and the note is empty.
                Task.Factory.StartNew(() => {
                    unifiedP(ext, name, pres.Show.ToString(), pres.Status, "Jabber", "", pres.InnerXml.ToString());
                });
                
            }

            catch
            {
            }
        }

        /// <summary>
        /// Upserts one row of unifiedstatus_table keyed by ext and name. It first checks with
        /// upExists and then either updates every column plus lastUpdate, or inserts a new row. It
        /// does nothing when ext or name is null or empty. Each value passes through SqlText before
        /// it is quoted, and any exception is swallowed.
        /// </summary>
        public static void unifiedP(string ext, string name, string status, string statusDetail, string source, string note, string rawData)
        {
            if (String.IsNullOrEmpty(ext) | String.IsNullOrEmpty(name))
                return;
            try
            {
                // The existence check and the write are separate round trips on separate
                // connections.
                if (upExists(ext, name))
                {
                    string sql = "update unifiedstatus_table set status='" + SqlText(status) + "', statusDetail='" + SqlText(statusDetail) + "', source='" + SqlText(source) + "', note='" + SqlText(note) + "', rawData='" + SqlText(rawData) + "', lastUpdate=getdate() where ext='" + SqlText(ext) + "' and name='" + SqlText(name) + "'";
                    RunSQLScript(PServerIP, PServerUser, PServerPassword, "RALTAVIO", sql, true);
                }
                else
                {
                    string sql = "insert into unifiedstatus_table(ext,name,status,statusDetail,source,note,rawData) values ('" + SqlText(ext) + "','" + SqlText(name) + "','" + SqlText(status) + "','" + SqlText(statusDetail) + "','" + SqlText(source) + "','" + SqlText(note) + "','" + SqlText(rawData) + "')";
                    RunSQLScript(PServerIP, PServerUser, PServerPassword, "RALTAVIO", sql, true);
                }
            }catch
            { }
        }

        /// <summary>
        /// Returns true when at least one unifiedstatus_table row matches both ext and name, and
        /// false when none does. It also returns false when opening or querying fails, so the
        /// caller then goes to the insert path. Null arguments are sent as empty strings through
        /// parameters.
        /// </summary>
        public static bool upExists(string ext, string name)
        {
            bool ret = false;
            // Each call opens its own pooled connection to the database on PServerIP using SQL
            // login credentials; the finally block closes and disposes it on every path.
            SqlConnection SQlcon = new SqlConnection("DATABASE=RALTAVIO;MAX POOL SIZE=100000;SERVER=" + PServerIP + ";user id=" + PServerUser + ";password=" + PServerPassword);
            try
            {
                SQlcon.Open();
                SqlCommand cmd = new SqlCommand();
                cmd.Connection = SQlcon;
                cmd.CommandText = "select ext from unifiedstatus_table where ext=@ext and name=@name";
                cmd.Parameters.AddWithValue("@ext", ext ?? "");
                cmd.Parameters.AddWithValue("@name", name ?? "");
                // When RALTAVIODebugMode is set, logs the command text; the text contains only the
                // parameter names, not their values.
                if (RALTAVIODebugMode) report_info("upExists\r\n" + cmd.CommandText);
                SqlDataReader dr = null;
                dr = cmd.ExecuteReader();
                if (!dr.HasRows) ret = false;
                else ret = true;
            }
            catch (Exception ex)
            {
                SQlcon.Close(); SQlcon.Dispose();

                StackTrace st = new StackTrace(ex, true);

                string errorMessage = "upExists: An Error was trapped in RALTAVIO Tapi Service.\r\n";
                errorMessage = errorMessage + st.GetFrame(0).GetMethod().Name + "\r\n";
                errorMessage = errorMessage + ex.Message.ToString();
                errorMessage = errorMessage + "Line: " + st.GetFrame(0).GetFileLineNumber();
                errorMessage = errorMessage + "Column: " + st.GetFrame(0).GetFileColumnNumber();
                report_error(errorMessage);
                return false;
            }
            finally
            {
                SQlcon.Close(); SQlcon.Dispose();
            }
            return ret;


        }

        /// <summary>
        /// Fires once per contact while the roster loads. For each contact it deletes and then
        /// inserts a row in xmppstatus_table, so a contact always ends up with exactly one row
        /// whose presence starts as AWAY with an empty status and XML. The key uses the same mode
        /// rule as the presence update: bare JID in email modes, JidPrepend plus the local part
        /// otherwise.
        /// </summary>
        public static void xmppCon_OnRosterItem(object sender, agsXMPP.protocol.iq.roster.RosterItem item)
        {
            try
            {
                string request = "";
                string deleteExt = "";

                if (CUPSJidType == "LDAP EMAIL" | CUPSJidType == "USER PRINCIPAL NAME")
                {
                    request = "insert into xmppstatus_table (jid, presence, status, lastdate, xml) values ('" + item.Jid.Bare.Replace("'", "''") + "','AWAY','',getdate(),'')";
                    deleteExt = "delete from xmppstatus_table where jid='" + item.Jid.Bare.Replace("'", "''") + "'";

                }
                else
                {
                    request = "insert into xmppstatus_table (jid, presence, status, lastdate, xml) values ('" + JidPrepend + item.Jid.Bare.Replace("'", "''").Split('@')[0] + "','AWAY','',getdate(),'')";
                    deleteExt = "delete from xmppstatus_table where jid='" + JidPrepend + item.Jid.Bare.Replace("'", "''").Split('@')[0] + "'";
                }

                // Runs the delete before the insert; reversing the order would remove the row just
                // inserted.
                RunSQLScript(PServerIP, PServerUser, PServerPassword, "RALTAVIO", deleteExt);
                RunSQLScript(PServerIP, PServerUser, PServerPassword, "RALTAVIO", request);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Announces this client's own presence once the roster is complete; under standard XMPP
        /// presence rules the server then sends the current presence of subscribed contacts, which
        /// reaches xmppCon_OnPresence.
        /// </summary>
        public static void xmppCon_OnRosterEnd(object sender)
        {
            xmppCon.SendMyPresence();
        }

        /// <summary>
        /// unsubscribeAll must run before the delete, because it reads the JIDs to unsubscribe from
        /// the very table the delete then empties; the roster items that follow refill it.
        /// </summary>
        public static void xmppCon_OnRosterStart(object sender)
        {

            string deleteExt = "delete from xmppstatus_table";
            unsubscribeAll();
            RunSQLScript(PServerIP, PServerUser, PServerPassword, "RALTAVIO", deleteExt);
            report_info("Receiving XMPP Roster");
        }

        /// <summary>
        /// Sends a presence unsubscribe for every jid value stored in xmppstatus_table, passing it
        /// as both address and nickname. Any error stops the loop silently, leaving the remaining
        /// rows unprocessed.
        /// </summary>
        public static void unsubscribeAll()
        {

            SqlConnection SQlcon = new SqlConnection("DATABASE=RALTAVIO;MAX POOL SIZE=100000;SERVER=" + PServerIP + ";user id=" + PServerUser + ";password=" + PServerPassword);
            try
            {
                SQlcon.Open();
                SqlCommand cmd = new SqlCommand();
                cmd.Connection = SQlcon;
                cmd.CommandText = "select jid from xmppstatus_table";
                SqlDataReader dr = null;
                dr = cmd.ExecuteReader();
                while (dr.Read())
                {
                    gTalk_RemoveFromRoster(dr.GetString(0).ToString(), dr.GetString(0).ToString());
                }
                SQlcon.Close();
            }
            catch
            { }
            finally
            {
                SQlcon.Dispose();
            }
        }

        /// <summary>
        /// After authentication, requests the roster, which starts the OnRosterStart, OnRosterItem
        /// and OnRosterEnd sequence. It then sends a presence with no show value and the status
        /// text "Monitoring Status", followed by the connection's default presence.
        /// </summary>
        public static void xmppCon_OnLogin(object sender)
        {
            report_info("XMPP Login has occured");
            try
            {
                xmppCon.RequestRoster();
                Presence pres = new Presence(ShowType.NONE, "Monitoring Status");
                xmppCon.Send(pres);
                xmppCon.SendMyPresence();
            }
            catch
            { }
        }

        public static void gTalkLogin(string user, string password, string server)
        {
            try
            {
                var jid = new Jid(user);
                xmppCon.Username = jid.User;
                xmppCon.Server = jid.Server;
                xmppCon.Password = password;
                if (!String.IsNullOrEmpty(server))
                {
                    xmppCon.ConnectServer = server;
                    xmppCon.AutoResolveConnectServer = false;
                }
                else
                    xmppCon.AutoResolveConnectServer = true;

                xmppCon.KeepAlive = true;
                xmppCon.AutoPresence = true;
                xmppCon.AutoRoster = true;
                // The outcome of opening the connection is reported through the handlers wired in
                // gTalkSetup, such as OnLogin, OnAuthError and OnError, rather than through this
                // method.
                xmppCon.Open();
                // Repeats the delayed offline sweep from gTalkSetup, 5 seconds after the
                // connection is opened.
                Task.Factory.StartNew(() => {
                    Thread.Sleep(5000);
                    RunSQLScript(PServerIP, PServerUser, PServerPassword, "RALTAVIO", "update xmppstatus_table set presence='OFFLINE', status='User is signed out of Jabber', lastdate=getdate() where xml like'%<im-status>unavailable</im-status>%'", true);
                    RunSQLScript(PServerIP, PServerUser, PServerPassword, "RALTAVIO", "update xmppstatus_table set presence='OFFLINE', status='User is signed out of Jabber', lastdate=getdate() where xml like'%<activities><unavailable /></activities>%'", true);


                });
            }
            catch (Exception ex)
            {
                StackTrace st = new StackTrace(ex, true);
                string errorMessage = "XMPPLogin: An Error was trapped in RALTAVIO Tapi Service.\r\n";
                errorMessage = errorMessage + ex.Source.ToString() + "\r\n";
                errorMessage = errorMessage + st.GetFrame(0).GetMethod().Name + "\r\n";
                errorMessage = errorMessage + ex.Message.ToString() + "\r\n";
                errorMessage = errorMessage + "Line: " + st.GetFrame(0).GetFileLineNumber();
                errorMessage = errorMessage + "Column: " + st.GetFrame(0).GetFileColumnNumber();
                report_error(errorMessage);
            }

        }

        /// <summary>
        /// Closes the shared connection; any exception, such as xmppCon being null before setup, is
        /// ignored.
        /// </summary>
        public static void gTalkLogout()
        {
            try
            {
                xmppCon.Close();
            }
            catch
            { }
        }

        /// <summary>
        /// Sends one chat-type message; the to string is parsed as a JID and all errors are
        /// swallowed.
        /// </summary>
        public static void gTalk_SendMessage(string to, string body)
        {
            try
            {
				Message msg = new Message();
                msg.Type = MessageType.chat;
                msg.To = new Jid(to);
                msg.Body = body;
                xmppCon.Send(msg);
			}
            catch
            { }
		}

        /// <summary>
        /// Sends a presence subscription request to addr through the connection's PresenceManager.
        /// </summary>
        public static void gTalk_AddtoRoster(string addr, string nickname)
        {
            try
            {
                Jid jidBuddy = new Jid(addr);
                xmppCon.PresenceManager.Subscribe(jidBuddy);
            }
            catch
            { }
        }

        /// <summary>
        /// Sends a presence unsubscribe to addr; unsubscribeAll calls it for each stored jid.
        /// </summary>
        public static void gTalk_RemoveFromRoster(string addr, string nickname)
        {
            try
            {
                Jid jidBuddy = new Jid(addr);
                xmppCon.PresenceManager.Unsubscribe(jidBuddy);
            }
            catch
            { }
        }

        /// <summary>
        /// Finds the first entry in the in-memory allPartition list whose Ext equals ext and
        /// returns its Part in lower case. It returns "0" when there is no match or the lookup
        /// throws, for example when the list is null.
        /// </summary>
        public static string getPartFromExt(string ext)
        {
            string partition = "0";
            UserPartition f = null;
            try
            {
                f = allPartition.FirstOrDefault(r => r.Ext == ext);
                if (f != null)
                {
                    partition = f.Part;
                }
            }
            catch
            {
                partition = "0";
            }
            return partition.ToLower();
        }

        /// <summary>
        /// Same lookup as getPartFromExt, but it matches on the SEP field; "0" is the default here
        /// too.
        /// </summary>
        public static string getPartFromSEP(string sep)
        {
            string partition = "0";
            UserPartition f = null;
            try
            {
                f = allPartition.FirstOrDefault(r => r.SEP == sep);
                if (f != null)
                {
                    partition = f.Part;
                }
            }
            catch
            {
                partition = "0";
            }
            return partition.ToLower();

        }

        /// <summary>
        /// Returns every ext from the queried table in ascending order. On an error it logs and
        /// returns whatever rows were read before the failure, which may be none.
        /// </summary>
        public static List<string> getExtstoIgnore()
        {
            List<string> result = new List<string>();
            SqlConnection SQlcon = new SqlConnection("DATABASE=RALTAVIO;MAX POOL SIZE=100000;SERVER=" + PServerIP + ";user id=" + PServerUser + ";password=" + PServerPassword);
            try
            {
                SQlcon.Open();
                SqlCommand cmd = new SqlCommand();
                cmd.Connection = SQlcon;
                cmd.CommandText = "select ext from MelleTec_ptTable order by ext";
                SqlDataReader dr = null;
                dr = cmd.ExecuteReader();
                while (dr.Read())
                {
                    result.Add((dr.GetString(0).ToString()));
                }
                SQlcon.Close();
            }
            catch (Exception ex)
            {
                SQlcon.Close(); SQlcon.Dispose();

                StackTrace st = new StackTrace(ex, true);

                string errorMessage = "getExtstoIgnore: An Error was trapped in RALTAVIO Tapi Service.\r\n";
                errorMessage = errorMessage + st.GetFrame(0).GetMethod().Name + "\r\n";
                errorMessage = errorMessage + ex.Message.ToString();
                errorMessage = errorMessage + "Line: " + st.GetFrame(0).GetFileLineNumber();
                errorMessage = errorMessage + "Column: " + st.GetFrame(0).GetFileColumnNumber();
                report_error(errorMessage);
            }
            return result;


        }

        /// <summary>
        /// Finds phones through the shared-line table: each address whose primaryext equals ext is
        /// matched against registeredphones_table names, and every matching ipaddr is returned. If
        /// nothing matches, the list is empty.
        /// </summary>
        public static List<string> getPhoneIPforExt(string ext)
        {
            List<string> result = new List<string>();
            SqlConnection SQlcon = new SqlConnection("DATABASE=RALTAVIO;MAX POOL SIZE=100000;SERVER=" + PServerIP + ";user id=" + PServerUser + ";password=" + PServerPassword);
            try
            {
                SQlcon.Open();
                SqlCommand cmd = new SqlCommand();
                cmd.Connection = SQlcon;
                cmd.CommandText = "select ipaddr from registeredphones_table where name in (select address from sharedlines_table where primaryext=@ext)";
                cmd.Parameters.AddWithValue("@ext", ext ?? "");
                SqlDataReader dr = null;
                dr = cmd.ExecuteReader();
                while (dr.Read())
                {
                    result.Add((dr.GetString(0).ToString()));
                }
                SQlcon.Close();
            }
            catch (Exception ex)
            {
                SQlcon.Close(); SQlcon.Dispose();

                StackTrace st = new StackTrace(ex, true);

                string errorMessage = "getPhoneIPForExt: An Error was trapped in RALTAVIO Tapi Service.\r\n";
                errorMessage = errorMessage + st.GetFrame(0).GetMethod().Name + "\r\n";
                errorMessage = errorMessage + ex.Message.ToString();
                errorMessage = errorMessage + "Line: " + st.GetFrame(0).GetFileLineNumber();
                errorMessage = errorMessage + "Column: " + st.GetFrame(0).GetFileColumnNumber();
                report_error(errorMessage);
            }
            finally
            {
                SQlcon.Dispose();
            }
            return result;


        }

        /// <summary>
        /// Returns the address of the last matching shared-line row when several match. When no row
        /// matches or the query fails, it returns the fixed digit string it starts with.
        /// </summary>
        public static string getSEPFromPrimartEXT(string ext)
        {
            string result = "2098234098234092834";
            SqlConnection SQlcon = new SqlConnection("DATABASE=RALTAVIO;MAX POOL SIZE=100000;SERVER=" + PServerIP + ";user id=" + PServerUser + ";password=" + PServerPassword);
            try
            {
                SQlcon.Open();
                SqlCommand cmd = new SqlCommand();
                cmd.Connection = SQlcon;
                cmd.CommandText = "select address from sharedlines_table where primaryext=@ext";
                cmd.Parameters.AddWithValue("@ext", ext ?? "");
                SqlDataReader dr = null;
                dr = cmd.ExecuteReader();
                while (dr.Read())
                {
                    result = (dr.GetString(0).ToString());
                }
                SQlcon.Close();
            }
            catch (Exception ex)
            {
                SQlcon.Close(); SQlcon.Dispose();

                StackTrace st = new StackTrace(ex, true);

                string errorMessage = "getSEPFRomPimaryEXT: An Error was trapped in RALTAVIO Tapi Service.\r\n";
                errorMessage = errorMessage + st.GetFrame(0).GetMethod().Name + "\r\n";
                errorMessage = errorMessage + ex.Message.ToString();
                errorMessage = errorMessage + "Line: " + st.GetFrame(0).GetFileLineNumber();
                errorMessage = errorMessage + "Column: " + st.GetFrame(0).GetFileColumnNumber();
                report_error(errorMessage);
            }
            finally
            {
                SQlcon.Dispose();
            }
            return result;


        }

        /// <summary>
        /// Returns the ipaddr of the registered phone whose name equals sep, taking the last row if
        /// several match, or an empty string when none match or the query fails.
        /// </summary>
        public static string getPhoneIPforSEP(string sep)
        {
            string result = "";
            SqlConnection SQlcon = new SqlConnection("DATABASE=RALTAVIO;MAX POOL SIZE=100000;SERVER=" + PServerIP + ";user id=" + PServerUser + ";password=" + PServerPassword);
            try
            {
                SQlcon.Open();
                SqlCommand cmd = new SqlCommand();
                cmd.Connection = SQlcon;
                cmd.CommandText = "select ipaddr from registeredphones_table where name =@sep";
                cmd.Parameters.AddWithValue("@sep", sep ?? "");
                SqlDataReader dr = null;
                dr = cmd.ExecuteReader();
                while (dr.Read())
                {
                    result = (dr.GetString(0).ToString());
                }
                SQlcon.Close();
            }
            catch (Exception ex)
            {
                SQlcon.Close(); SQlcon.Dispose();

                StackTrace st = new StackTrace(ex, true);

                string errorMessage = "getPhoneIPForSEP: An Error was trapped in RALTAVIO Tapi Service.\r\n";
                errorMessage = errorMessage + st.GetFrame(0).GetMethod().Name + "\r\n";
                errorMessage = errorMessage + ex.Message.ToString();
                errorMessage = errorMessage + "Line: " + st.GetFrame(0).GetFileLineNumber();
                errorMessage = errorMessage + "Column: " + st.GetFrame(0).GetFileColumnNumber();
                report_error(errorMessage);
            }
            finally
            {
                SQlcon.Dispose();
            }
            return result;


        }

        /// <summary>
        /// Returns the ext of the registered phone whose name equals sep, taking the last row if
        /// several match. It returns an empty string when none match or the query fails.
        /// </summary>
        public static string getEXTforSEP(string sep)
        {
            string result = "";
            SqlConnection SQlcon = new SqlConnection("DATABASE=RALTAVIO;MAX POOL SIZE=100000;SERVER=" + PServerIP + ";user id=" + PServerUser + ";password=" + PServerPassword);
            try
            {
                SQlcon.Open();
                SqlCommand cmd = new SqlCommand();
                cmd.Connection = SQlcon;
                cmd.CommandText = "select ext from registeredphones_table where name =@sep";
                cmd.Parameters.AddWithValue("@sep", sep ?? "");
                SqlDataReader dr = null;
                dr = cmd.ExecuteReader();
                while (dr.Read())
                {
                    result = (dr.GetString(0).ToString());
                }
                SQlcon.Close();
            }
            catch (Exception ex)
            {
                SQlcon.Close(); SQlcon.Dispose();

                StackTrace st = new StackTrace(ex, true);

                string errorMessage = "getEXTForSEP: An Error was trapped in RALTAVIO Tapi Service.\r\n";
                errorMessage = errorMessage + st.GetFrame(0).GetMethod().Name + "\r\n";
                errorMessage = errorMessage + ex.Message.ToString();
                errorMessage = errorMessage + "Line: " + st.GetFrame(0).GetFileLineNumber();
                errorMessage = errorMessage + "Column: " + st.GetFrame(0).GetFileColumnNumber();
                report_error(errorMessage);
            }
            finally
            {
                SQlcon.Dispose();
            }
            return result;


        }
    }
}
