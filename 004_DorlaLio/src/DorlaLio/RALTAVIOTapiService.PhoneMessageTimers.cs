/*
 * Polls phonemessages_table on a timer and turns each due row into pushes to desk phones, paging
 * streams and XMPP or socket IM notices, then deletes the rows it handled; a second handler prunes
 * stale usage and chat rows. PhoneMessageTimer_Elapsed guards itself with MPF.PMessagesRunning,
 * reads sound and secure settings from MyRegKey and opens one SqlConnection. For each row it adds
 * an entry to SC.allPM and then switches on messagetype to choose recipients and commands. Each
 * push runs on its own Thread or Task, so the reader loop does not wait for the pushes. Row guids
 * gathered in the loop are deleted in the finally block, and only then is the running flag
 * cleared.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.ServiceProcess;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Timers;
using agsXMPP;
using JulMar.Atapi;
using Microsoft.Win32;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Runtime.CompilerServices;
namespace DorlaLio
{
    public partial class RALTAVIOTapiService : ServiceBase

        {
        /// <summary>
        /// Runs on every tick of the phone message timer and drains all due rows in one pass. The
        /// rows are deleted at the end of the pass even when individual pushes are still running on
        /// their own threads.
        /// </summary>
        private void PhoneMessageTimer_Elapsed(object sender, ElapsedEventArgs e)
            {
            // Skips the tick when phone messages are turned off or an earlier tick is still
            // draining the table. Without the running check, two passes could read the same rows
            // and push them twice before either deletes them.
            if (MPF.EnablePhoneMessages == true && MPF.PMessagesRunning == false)
                {
                // Set before any work, and cleared only in the finally block at the end of the
                // method, so a thrown exception cannot leave the flag stuck at true.
                MPF.PMessagesRunning = true;
                bool secure = false;
                string ParkForSound = "";
                string E911Sound = "";
                string ForwardSound = "";
                try
                    {
                    // All three sound reads share one try. If the first read throws, the later two
                    // keep their empty defaults even when those values are set. An empty sound
                    // name means the matching PMPushSound thread is never started.
                    ParkForSound = MyRegKey.GetValue("PhoneParkForSound").ToString();
                    E911Sound = MyRegKey.GetValue("Phone911Sound").ToString();
                    ForwardSound = MyRegKey.GetValue("PhoneForwardSound").ToString();
                    }
                catch
                    {
                    }
                try
                    {
                    // Kept in its own try so a missing or unreadable secure flag only leaves
                    // secure at false and does not affect the sound names read above. Only the
                    // exact string "1" turns it on.
                    if (MyRegKey.GetValue("EnablePhoneMessagesSecure").ToString() == "1") { secure = true; }
                    }
                catch
                    {
                    }
                // Holds debug text for the page cases. It is reset for each row and reported
                // through report_info only when MPF.PhoneMessageDebug is on.
                string debug = "";
                // Collects the trimmed rowguid of each row that reaches the dispatch switch; the
                // finally block deletes exactly these rows.
                List<string> guid = new List<string>();
                List<string> ipaddress = new List<string>();
                // Built from the MPF server settings on every tick and closed and disposed before
                // the method returns.
                SqlConnection conn = new SqlConnection("DATABASE=RALTAVIO;MAX POOL SIZE=100000;SERVER=" + MPF.PServerIP + ";user id=" + MPF.PServerUser + ";password=" + MPF.PServerPassword);
                try
                    {
                    conn.Open();
                    SqlCommand cmd = new SqlCommand();
                    cmd.Connection = conn;
                    // Picks only rows whose messagetime is already earlier than the database
                    // server's clock, so future-dated messages wait for a later tick. Oldest rows
                    // come first. The column order here fixes the ordinals read below: 0 is
                    // rowguid and 13 is messagetime. Inserting or reordering a column shifts every
                    // index.
                    cmd.CommandText = "select rowguid,toext,toname,fromext,fromname,phoneip,title,message,prompt,directoryname,directorynumber,soundfile,messagetype,messagetime from phonemessages_table where messagetime < getdate() order by messagetime";
                    SqlDataReader sqlReader = null;
                    sqlReader = cmd.ExecuteReader();
                    // Each row gets its own set of locals declared inside the loop, so the thread
                    // delegates started for one row keep that row's values while later rows are
                    // read.
                    while (sqlReader.Read())
                        {
                        string toext = "";
                        string togroup = "";
                        string fromext = "";
                        string fromname = "";
                        string rowguid = "";
                        string phoneip = "";
                        string directoryname = "";
                        string directorynumber = "";
                        string soundfile = "";
                        string messagetype = "";
                        string messagetime = "";
                        string title = "";
                        string message = "";
                        string prompt = "";
                        try
                            {
                            // Emptied for each row. Every case that needs recipients then replaces
                            // the list with the result of an MPF lookup.
                            ipaddress.Clear();
                            // GetGuid and GetDateTime throw when their column is null. That
                            // exception skips the rest of the row, including guid.Add, so such a
                            // row is only logged and is not deleted by this pass.
                            Guid guidhold = sqlReader.GetGuid(0);
                            rowguid = guidhold.ToString();
                            toext = sqlReader[1].ToString();
                            togroup = sqlReader[2].ToString();
                            fromext = sqlReader[3].ToString();
                            fromname = sqlReader[4].ToString();
                            phoneip = sqlReader[5].ToString();
                            title = sqlReader[6].ToString();
                            message = sqlReader[7].ToString();
                            prompt = sqlReader[8].ToString();
                            directoryname = sqlReader[9].ToString();
                            directorynumber = sqlReader[10].ToString();
                            soundfile = sqlReader[11].ToString();
                            messagetype = sqlReader[12].ToString();
                            DateTime datehold;
                            datehold = sqlReader.GetDateTime(13);
                            // Turned into text with the service's current culture before it is
                            // stored with the message.
                            messagetime = datehold.ToString();
                                debug = "";
                            
                            
                            try
                                {
                                // Wrapped on its own so a failure to record the message in
                                // SC.allPM does not stop the pushes below. The same rowguid is
                                // also put into the page URLs built in the cases.
                                SC.allPM.Add(new SC.SocketMessages(rowguid, toext, togroup, fromext, fromname, phoneip, title, message, prompt, directoryname, directorynumber, soundfile, messagetype, messagetime));                                
                                }
                                catch
                                {
                                }

                            
                            // From here on the row is queued for deletion, including when a case
                            // below throws. The stored value is the 36-character hyphenated Guid
                            // text, which is the form the delete query matches with cast(rowguid
                            // as varchar(36)).
                            guid.Add(rowguid.Trim());
                            // The match is case-insensitive because of ToUpper. A messagetype that
                            // matches no case does nothing, but the row is still deleted.
                            switch (messagetype.ToUpper())
                                {
                                case "911":
                                    // Targets come from get911PhoneIPforExt, which takes no
                                    // argument, so the row's toext is not used for 911 rows.
                                    ipaddress = MPF.get911PhoneIPforExt();
                                    foreach (string ip in ipaddress)
                                        {
                                        // Read again for every IP. "1" sends the phone an execute
                                        // push of the newmessage page; any other value sends plain
                                        // text. If the read throws, the row's catch logs it and
                                        // the remaining IPs for the row are skipped.
                                        if (MyRegKey.GetValue("NewParkScreen").ToString() == "1")
                                            {
                                            Thread newthread = new Thread(delegate ()
                                            {
                                                string myip = ip;
                                                // For a row with rowguid G this gives
                                                // SocketHttpAddress +
                                                // "newmessage.htm?a=1&rowguid=G&b=1", which is
                                                // passed through SC.XMLURL as the execute argument.
                                                string myurl = MPF.SocketHttpAddress + "newmessage.htm?a=1&rowguid=" + rowguid + "&b=1";
                                                MPF.PMPushExecute(myip, title, message, prompt, secure, MPF.PMUser, MPF.PMPassword, SC.XMLURL(myurl));
                                            });
                                            newthread.Start();
                                            }
                                        else
                                            {
                                            Thread newthread = new Thread(delegate ()
                                                {
                                                    MPF.PMPushText(ip, title, message, prompt, secure, MPF.PMUser, MPF.PMPassword);
                                                });
                                            newthread.Start();
                                            }
                                        // The alert sound runs on its own thread, separate from
                                        // the screen push, so there is no ordering between the
                                        // two.
                                        if (!string.IsNullOrEmpty(E911Sound))
                                            {
                                            Thread newthread = new Thread(delegate ()
                                                {
                                                    MPF.PMPushSound(ip, E911Sound, secure, MPF.PMUser, MPF.PMPassword);
                                                });
                                            newthread.Start();
                                            }
                                        }
                                    break;
                                case "PARKFOR":
                                    // A park notice goes to every phone resolved for the target
                                    // extension.
                                    ipaddress = MPF.getPhoneIPforExt(toext);
                                    foreach (string ip in ipaddress)
                                        {
                                        // With "1" the phone gets an execute push of pullpark.htm
                                        // for this row and an empty message body. Otherwise it
                                        // gets a directory push that carries the park location
                                        // plus the parker's name and extension.
                                        if (MyRegKey.GetValue("NewParkScreen").ToString() == "1")
                                            {
                                            Thread newthread = new Thread(delegate ()
                                            {
                                                string myurl = MPF.SocketHttpAddress + "pullpark.htm?a=1&rowguid=" + rowguid + "&b=1";
                                                MPF.PMPushExecute(ip, title, "", prompt, secure, MPF.PMUser, MPF.PMPassword, SC.XMLURL(myurl));
                                            });
                                            newthread.Start();
                                            }
                                        else
                                            {
                                            Thread newthread = new Thread(delegate ()
                                            {
                                                MPF.PMPushDirectoryWith2(ip, title, directoryname, directorynumber, fromname, fromext, prompt, secure, MPF.PMUser, MPF.PMPassword);
                                            });
                                            newthread.Start();
                                            }
                                        if (!string.IsNullOrEmpty(ParkForSound))
                                            {
                                            Thread newthread = new Thread(delegate ()
                                            {
                                                MPF.PMPushSound(ip, ParkForSound, secure, MPF.PMUser, MPF.PMPassword);
                                            });
                                            newthread.Start();
                                            }
                                        }
                                    //see if should send thru XMPP
                                    if (MyRegKey.GetValue("SendParkForOverXMPP").ToString() == "1" && MyRegKey.GetValue("UseCUPS").ToString() == "1")
                                        {
                                        Thread newthread = new Thread(delegate ()
                                        {
                                            MPF.SendParkForXMPP(toext, fromname + "(" + fromext + ") has parked a call for you from " + directoryname + " at park position " + directorynumber + ". Click Here to Dial http://www.dialer.example/jabber.php?dial=" + directorynumber);
                                        });
                                        newthread.Start();
                                        }
                                    //see if send thru Lync
                                    if (MyRegKey.GetValue("LyncSendIM").ToString() == "1")
                                        {
                                        string myuri = "";
                                        myuri = MPF.GetURIFromExt(toext).Replace("sip:","");
                                        Thread newthread = new Thread(delegate ()
                                        {
                                            if (!string.IsNullOrEmpty(myuri))
                                                {
                                                SendSocketToLync("<BOC><BOCLYNC><TO>" + myuri + "</TO><MSG>" + fromname + "(" + fromext + ") has parked a call for you from " + directoryname + " at park position " + directorynumber + ". Click Here to Dial tel:" + directorynumber + "</MSG>");                                                
                                                }
                                        });
                                        newthread.Start();
                                        }
                                    break;
                                case "PARKFORGROUP":
                                    // Recipients are resolved from the group, target and sender
                                    // columns together, and empty entries in the result are
                                    // skipped below.
                                    ipaddress = MPF.getPhoneIPforExtGroup(togroup, toext, fromext);
                                    foreach (string ip in ipaddress)
                                        {
                                        if (!string.IsNullOrEmpty(ip))
                                            {
                                            string myurl = MPF.SocketHttpAddress + "parkfor.htm?a=1&rowguid=" + rowguid + "&b=1";
                                            try
                                                {
                                                // The copies give the delegate its own values. Each
                                                // start sits in its own try, so a failure to start
                                                // one thread still lets the sound push be tried.
                                                string myip = ip;
                                                string mymyurl = myurl;
                                                bool mysecure = secure;
                                                Thread newthread = new Thread(delegate ()
                                                {
                                                    MPF.PMPushExecute(myip, "", "", "", mysecure, MPF.PMUser, MPF.PMPassword, SC.XMLURL(mymyurl));
                                                });
                                                newthread.Start();
                                                }
                                            catch { }
                                            try
                                                {
                                                if (!string.IsNullOrEmpty(ParkForSound))
                                                    {
                                                    string myip = ip;
                                                    bool mysecure = secure;
                                                    string myParkForSound = ParkForSound;
                                                    Thread newthread = new Thread(delegate ()
                                                    {
                                                        // Delays the sound push 200 ms behind the screen
                                                        // push started just before it for the same phone.
                                                        Thread.Sleep(200);
                                                        MPF.PMPushSound(myip, myParkForSound, mysecure, MPF.PMUser, MPF.PMPassword);
                                                    });
                                                    newthread.Start();
                                                    }
                                                }
                                            catch { }
                                            }
                                        }
                                    break;
                                case "PARKCLEAR":
                                    // Uses the same recipient lookup as PARKFORGROUP, so the
                                    // phones that were shown a group park notice are the ones
                                    // cleared.
                                    ipaddress = MPF.getPhoneIPforExtGroup(togroup, toext, fromext);
                                    foreach (string ip in ipaddress)
                                        {
                                        if (!string.IsNullOrEmpty(ip))
                                            {
                                            string myurl = MPF.SocketHttpAddress + "parkclear.htm?a=1&rowguid=" + rowguid + "&b=1";
                                            string myip = ip;
                                            string mymyurl = myurl;
                                            bool mysecure = secure;
                                            try
                                                {
                                                Thread newthread = new Thread(delegate ()
                                                {
                                                    // All three pushes run in order on one thread. The
                                                    // parkclear page is shown first, then after 1.5
                                                    // seconds the phone is sent "Init:Services" and then
                                                    // "App:Close". Splitting them over separate threads
                                                    // would lose this order.
                                                    MPF.PMPushExecute(myip, "", "", "", mysecure, MPF.PMUser, MPF.PMPassword, SC.XMLURL(mymyurl));
                                                    Thread.Sleep(1500);
                                                    MPF.PMPushExecute(myip, "", "", "", mysecure, MPF.PMUser, MPF.PMPassword, "Init:Services");
                                                    MPF.PMPushExecute(myip, "", "", "", mysecure, MPF.PMUser, MPF.PMPassword, "App:Close");
                                                });
                                                newthread.Start();
                                                }
                                            catch { }
                                            }
                                        }
                                    break;
                                case "DIRECTORY":
                                    // Each resolved phone gets a directory push of the row's name
                                    // and number.
                                    ipaddress = MPF.getPhoneIPforExt(toext);
                                    foreach (string ip in ipaddress)
                                        {
                                        Thread newthread = new Thread(delegate ()
                                        {
                                            MPF.PMPushDirectory(ip, title, directoryname, directorynumber, prompt, secure, MPF.PMUser, MPF.PMPassword);
                                        });
                                        newthread.Start();
                                        // Directory notices reuse the park sound,
                                        // PhoneParkForSound, because there is no separate
                                        // directory sound setting.
                                        if (!string.IsNullOrEmpty(ParkForSound))
                                            {
                                            Thread newthread2 = new Thread(delegate ()
                                            {
                                                MPF.PMPushSound(ip, ParkForSound, secure, MPF.PMUser, MPF.PMPassword);
                                            });
                                            newthread2.Start();
                                            }
                                        }
                                    break;
                                case "BOCFORWARD":
                                    ipaddress = MPF.getPhoneIPforExt(toext);
                                    foreach (string ip in ipaddress)
                                        {
                                        // The page-based path needs both MPF.EnableSockets and
                                        // NewParkScreen set to "1". Otherwise the else branch
                                        // sends plain text. Inside the page path the title text
                                        // picks forward.htm, forwardremove.htm, or the missed-call
                                        // page newmessage.htm.
                                        if (MPF.EnableSockets == true && MyRegKey.GetValue("NewParkScreen").ToString() == "1")
                                            {
                                            if (title.Contains("RALTAVIO Forw"))
                                                {
                                                Thread newthread = new Thread(delegate ()
                                                {
                                                    string myip = ip;
                                                    string myurl = MPF.SocketHttpAddress + "forward.htm?a=1&rowguid=" + rowguid + "&b=1";
                                                    MPF.PMPushExecute(myip, title, message, prompt, secure, MPF.PMUser, MPF.PMPassword, SC.XMLURL(myurl));
                                                });
                                                newthread.Start();
                                                }
                                            else if (title.Contains("RALTAVIO Unfor"))
                                                {
                                                Thread newthread = new Thread(delegate ()
                                                {
                                                    string myip = ip;
                                                    string myurl = MPF.SocketHttpAddress + "forwardremove.htm?a=1&rowguid=" + rowguid + "&b=1";
                                                    MPF.PMPushExecute(myip, title, message, prompt, secure, MPF.PMUser, MPF.PMPassword, SC.XMLURL(myurl));
                                                });
                                                newthread.Start();
                                                }
                                            else
                                                {
                                                //here is our missed call
                                                //save to Hx database
                                                MPF.RunSQLScript(MPF.PServerIP, MPF.PServerUser, MPF.PServerPassword, "RALTAVIO", "insert into phonemessageshistory_table select rowguid,toext,toname,fromext,fromname,phoneip,title,message,prompt,directoryname,directorynumber,soundfile,messagetype,messagetime from phonemessages_table where rowguid='" + rowguid + "'", true);
                                                Thread newthread = new Thread(delegate ()
                                                {
                                                    string myip = ip;
                                                    string myurl = MPF.SocketHttpAddress + "newmessage.htm?a=1&rowguid=" + rowguid + "&b=1";
                                                    MPF.PMPushExecute(myip, title, message, prompt, secure, MPF.PMUser, MPF.PMPassword, SC.XMLURL(myurl));
                                                });
                                                newthread.Start();
                                                }
                                            // Each of the three page choices above is followed by
                                            // the same forward sound when PhoneForwardSound is
                                            // set.
                                            if (!string.IsNullOrEmpty(ForwardSound))
                                                {
                                                Thread newthread = new Thread(delegate ()
                                                {
                                                    MPF.PMPushSound(ip, ForwardSound, secure, MPF.PMUser, MPF.PMPassword);
                                                });
                                                newthread.Start();
                                                }
                                            }
                                        else
                                            {
                                            try
                                                {
                                                Thread newthread = new Thread(delegate ()
                                                {
                                                    // When NotifiyonFailedMessage is on, the PMPushText
                                                    // overload that also takes fromext is used;
                                                    // otherwise the shorter overload is used.
                                                    if (MPF.NotifiyonFailedMessage == true)
                                                        {
                                                        MPF.PMPushText(ip, title, message, prompt, secure, MPF.PMUser, MPF.PMPassword,fromext);
                                                        }
                                                    else
                                                        {
                                                        MPF.PMPushText(ip, title, message, prompt, secure, MPF.PMUser, MPF.PMPassword);
                                                        }
                                                });
                                                newthread.Start();
                                                if (!string.IsNullOrEmpty(ForwardSound))
                                                    {
                                                    Thread newthread2 = new Thread(delegate ()
                                                    {
                                                        MPF.PMPushSound(ip, ForwardSound, secure, MPF.PMUser, MPF.PMPassword);
                                                    });
                                                    newthread2.Start();
                                                    }
                                                }
                                            catch { }
                                            }
                                        }
                                    break;
                                // DTMF, EXECUTE, KEY and DIAL push to the row's own phoneip column
                                // with no lookup. Only the command string differs: a message of
                                // "123" becomes "SendDigits:123:1", "Key:123" or "Dial:123", and
                                // EXECUTE sends the message text unchanged.
                                case "DTMF":
                                    Thread newthread3 = new Thread(delegate ()
                                    {
                                        MPF.PMPushExecute(phoneip, title, message, prompt, secure, MPF.PMUser, MPF.PMPassword, "SendDigits:" + message + ":1");
                                    });
                                    newthread3.Start();
                                    break;
                                case "EXECUTE":
                                    Thread newthread4 = new Thread(delegate ()
                                    {
                                        MPF.PMPushExecute(phoneip, title, message, prompt, secure, MPF.PMUser, MPF.PMPassword, message);
                                    });
                                    newthread4.Start();
                                    break;
                                case "KEY":
                                    Thread newthread6 = new Thread(delegate ()
                                    {
                                        MPF.PMPushExecute(phoneip, title, message, prompt, secure, MPF.PMUser, MPF.PMPassword, "Key:" + message);
                                    });
                                    newthread6.Start();
                                    break;
                                case "DIAL":
                                    Thread newthread5 = new Thread(delegate ()
                                    {
                                        MPF.PMPushExecute(phoneip, title, message, prompt, secure, MPF.PMUser, MPF.PMPassword, "Dial:" + message);
                                    });
                                    newthread5.Start();
                                    break;
                                case "PAGE1":
                                    string ippPage1 = MyRegKey.GetValue("XMLPhoneMCIP").ToString();
                                    // Always even, because the random value is doubled before
                                    // 20500 is added: a RandomNumber result of 7 gives 7*2+20500 =
                                    // 20514. Both ends of the page share this one port.
                                    int portnumber = RandomNumber(2, 3000) * 2 + 20500;
                                    string portnumberPage1 = portnumber.ToString();
                                    Thread newthread2PAGE1 = new Thread(delegate ()
                                    {
                                        // Here the first argument is fromext or toext and not an
                                        // IP from a lookup. The sender is told "RTPTx:" with the
                                        // receiver and port, and the receiver is told "RTPRx:"
                                        // with the sender and the same port. The two threads are
                                        // started without any order between them.
                                        MPF.PMPushExecute(fromext, title, message, prompt, secure, MPF.PMUser, MPF.PMPassword, "RTPTx:" + toext + ":" + portnumberPage1);
                                    });
                                    newthread2PAGE1.Start();
                                    Thread newthreadPage1 = new Thread(delegate ()
                                    {
                                        MPF.PMPushExecute(toext, title, message, prompt, secure, MPF.PMUser, MPF.PMPassword, "RTPRx:" + fromext + ":" + portnumberPage1);
                                    });
                                    newthreadPage1.Start();
                                    break;
                                case "PAGE1STOP":
                                    // Stops both ends of a one-to-one page. The same extension
                                    // columns as the start row are used, so the stop row must
                                    // carry the same fromext and toext.
                                    Thread newthread2PAGE1STOP = new Thread(delegate ()
                                    {
                                        MPF.PMPushExecute(fromext, title, message, prompt, secure, MPF.PMUser, MPF.PMPassword, "RTPTx:Stop");
                                    });
                                    newthread2PAGE1STOP.Start();
                                    Thread newthreadPage1STOP = new Thread(delegate ()
                                    {
                                        MPF.PMPushExecute(toext, title, message, prompt, secure, MPF.PMUser, MPF.PMPassword, "RTPRx:Stop");
                                    });
                                    newthreadPage1STOP.Start();
                                    break;                                
                                case "PAGEGROUP":
                                    // A group page uses the address from XMLPhoneMCIP. The sender
                                    // transmits to it with "RTPMTx:" and every receiver listens on
                                    // it with "RTPMRx:", all on one even port chosen as in PAGE1.
                                    string ippPageGroup = MyRegKey.GetValue("XMLPhoneMCIP").ToString();
                                    int portnumberPG = RandomNumber(2, 3000) * 2 + 20500;
                                    string portnumberPG2 = portnumberPG.ToString();

                                    // With NoPageOnPhone on, every TAPI line that has at least one
                                    // call adds the text between its first "[" and "]" to
                                    // ExtTalking, and those extensions are left out of the page. A
                                    // line name with no brackets makes the [0] index throw. The
                                    // empty catch then ends the scan, so lines after that one are
                                    // not checked.
                                    if (MPF.NoPageOnPhone)
                                        {
                                        List<string> ExtTalking = new List<string>();
                                        try
                                            {
                                            foreach (TapiLine line in tapiManager.Lines)
                                                {
                                                if (line.TotalCallCount > 0)
                                                    {
                                                    ExtTalking.Add(MPF.GetStringInBetween("[", "]", line.Name.ToString(), false, false)[0]);
                                                    if (MPF.PhoneMessageDebug == true) { debug = debug + "Skipping (on phone) - " + MPF.GetStringInBetween("[", "]", line.Name.ToString(), false, false)[0] + "\r\n"; }
                                                    }
                                                }
                                            }
                                        catch
                                            {
                                            }
                                        ipaddress = MPF.getPhoneIPforPageGroupNotTalking(toext, togroup, ExtTalking);
                                        }
                                    else
                                        {
                                        ipaddress = MPF.getPhoneIPforPageGroup(toext, togroup);
                                        }
                                    
                                    // The sender is started on a Thread and each receiver as a
                                    // thread-pool Task. Nothing orders the sender's start against
                                    // the receivers.
                                    Thread newthread2PGP1 = new Thread(delegate ()
                                    {
                                        MPF.PMPushExecute(fromext, title, message, prompt, secure, MPF.PMUser, MPF.PMPassword, "RTPMTx:" + ippPageGroup + ":" + portnumberPG2);
                                        if (MPF.PhoneMessageDebug == true) { debug = debug + "Sender - " + fromext + "\r\n"; }
                                    });
                                    newthread2PGP1.Start();
                                    foreach (string ip in ipaddress)
                                        {
                                        try
                                            {
                                            if (!string.IsNullOrEmpty(ip))
                                                {
                                                if (MPF.PhoneMessageDebug == true) { debug = debug + "Receiver - " + ip + "\r\n"; }
                                                // The copies give each Task its own values for this
                                                // IP.
                                                string myip = ip;
                                                string mytitle = title;
                                                string mymessage = message;
                                                string myprompt = prompt;
                                                string myippPageGroup = ippPageGroup;
                                                string myportnumberPG2 = portnumberPG2;
                                                bool mysecure = secure;
                                                Task.Factory.StartNew(() => MPF.PMPushExecute(myip, mytitle, mymessage, myprompt, mysecure, MPF.PMUser, MPF.PMPassword, "RTPMRx:" + myippPageGroup + ":" + myportnumberPG2));
                                                }
                                            }
                                        catch (Exception ex)
                                            {
                                            // The report names the method, source, message and
                                            // file position of the exception's top stack frame.
                                            System.Diagnostics.StackTrace st = new StackTrace(ex, true); string steperror = "PageGroup: An Error was trapped in " + "RALTAVIO Tapi Service." + "\r\n";
                                            steperror = steperror + ex.Source.ToString() + "\r\n";
                                            steperror = steperror + st.GetFrame(0).GetMethod().Name + "\r\n" + ex.Message.ToString() + "\r\n"; ;
                                            steperror = steperror + "Line: " + st.GetFrame(0).GetFileLineNumber();
                                            steperror = steperror + "Column: " + st.GetFrame(0).GetFileColumnNumber();
                                            MPF.report_error(steperror);
                                            }
                                        }
                                    // Reports the skipped, sender and receiver lines collected for
                                    // this row. A sender line appended by its thread after this
                                    // point is not part of the report.
                                    if (MPF.PhoneMessageDebug == true) { MPF.report_info("Start Group Page\r\n" + debug); }
                                    break;
                                case "PAGEEXTGROUP":
                                    string ippPageGroup2 = MyRegKey.GetValue("XMLPhoneMCIP").ToString();
                                    int portnumberPG3 = RandomNumber(2, 3000) * 2 + 20500;
                                    string portnumberPG3x = portnumberPG3.ToString();
                                    if (MPF.NoPageOnPhone)
                                        {
                                        List<string> ExtTalking = new List<string>();
                                        try
                                            {
                                            foreach (TapiLine line in tapiManager.Lines)
                                                {
                                                if (line.TotalCallCount > 0)
                                                    {
                                                    ExtTalking.Add(MPF.GetStringInBetween("[", "]", line.Name.ToString(), false, false)[0]);
                                                    if (MPF.PhoneMessageDebug == true) { debug = debug + "Skipping (on phone) - " + MPF.GetStringInBetween("[", "]", line.Name.ToString(), false, false)[0] + "\r\n"; }
                                                    }
                                                }
                                            }
                                        catch
                                            {
                                            }
                                        // For this page type the recipient lookups are given the
                                        // title, message and fromname columns instead of toext and
                                        // togroup.
                                        ipaddress = MPF.getPhoneIPforExtGroupNotTalking(title, message, fromname, ExtTalking);
                                        }
                                    else
                                        {
                                        ipaddress = MPF.getPhoneIPforExtGroup(title, message, fromname); 
                                        }
                                    
                                    Thread newthread2PGP2 = new Thread(delegate ()
                                    {
                                        MPF.PMPushExecute(fromext, title, message, prompt, secure, MPF.PMUser, MPF.PMPassword, "RTPMTx:" + ippPageGroup2 + ":" + portnumberPG3x);
                                        if (MPF.PhoneMessageDebug == true) { debug = debug + "Sender - " + fromext + "\r\n"; }
                                    });
                                    newthread2PGP2.Start();
                                    foreach (string ip in ipaddress)
                                        {
                                        // Unlike PAGEGROUP this loop has no per-IP try, so a
                                        // failure while starting one Task goes to the row's catch
                                        // and the remaining IPs are skipped.
                                        if (!string.IsNullOrEmpty(ip))
                                            {
                                            if (MPF.PhoneMessageDebug == true) { debug = debug + "Receiver - " + ip + "\r\n"; }
                                            string myip = ip;
                                            string mytitle = title;
                                            string mymessage = message;
                                            string myprompt = prompt;
                                            string myippPageGroup2 = ippPageGroup2;
                                            string myportnumberPG3x = portnumberPG3x;
                                            bool mysecure = secure;
                                            Task.Factory.StartNew(() => MPF.PMPushExecute(myip, mytitle, mymessage, myprompt, mysecure, MPF.PMUser, MPF.PMPassword, "RTPMRx:" + myippPageGroup2 + ":" + myportnumberPG3x));
                                            }
                                        }
                                    if (MPF.PhoneMessageDebug == true) { MPF.report_info("Start Group EG Page\r\n" + debug); }
                                    break;
                                case "PAGEGROUPSTOP":
                                    // The recipients are looked up again without the NoPageOnPhone
                                    // filter, so every phone in the group gets "RTPMRx:Stop",
                                    // including phones that were skipped when the page started.
                                    ipaddress = MPF.getPhoneIPforPageGroup(toext, togroup);
                                    Thread newthread2PGP1STOP = new Thread(delegate ()
                                    {
                                        MPF.PMPushExecute(fromext, title, message, prompt, secure, MPF.PMUser, MPF.PMPassword, "RTPMTx:Stop");
                                        if (MPF.PhoneMessageDebug == true) { debug = debug + "Sender - " + fromext + "\r\n"; }
                                    });
                                    newthread2PGP1STOP.Start();
                                    foreach (string ip in ipaddress)
                                        {
                                        try
                                            {
                                            if (!string.IsNullOrEmpty(ip))
                                                {
                                                if (MPF.PhoneMessageDebug == true) { debug = debug + "Receiver - " + ip + "\r\n"; }
                                                string myip = ip;
                                                string mytitle = title;
                                                string mymessage = message;
                                                string myprompt = prompt;
                                                bool mysecure = secure;
                                                Task.Factory.StartNew(() => MPF.PMPushExecute(myip, mytitle, mymessage, myprompt, mysecure, MPF.PMUser, MPF.PMPassword, "RTPMRx:Stop"));
                                                }
                                            }
                                        catch (Exception ex)
                                            {
                                            System.Diagnostics.StackTrace st = new StackTrace(ex, true); string steperror = "PageGroupStop: An Error was trapped in " + "RALTAVIO Tapi Service." + "\r\n";
                                            steperror = steperror + ex.Source.ToString() + "\r\n";
                                            steperror = steperror + st.GetFrame(0).GetMethod().Name + "\r\n" + ex.Message.ToString() + "\r\n"; ;
                                            steperror = steperror + "Line: " + st.GetFrame(0).GetFileLineNumber();
                                            steperror = steperror + "Column: " + st.GetFrame(0).GetFileColumnNumber();
                                            MPF.report_error(steperror);
                                            }
                                        }
                                    if (MPF.PhoneMessageDebug == true) { MPF.report_info("Group Page Stop\r\n" + debug); }
                                    break;
                                case "PAGEEXTGROUPSTOP":
                                    // Resolves the stop list with the same title, message and
                                    // fromname columns as PAGEEXTGROUP, again without the on-call
                                    // filter.
                                    ipaddress = MPF.getPhoneIPforExtGroup(title, message, fromname);
                                    Thread newthread2PGP2STOP = new Thread(delegate ()
                                    {
                                        MPF.PMPushExecute(fromext, title, message, prompt, secure, MPF.PMUser, MPF.PMPassword, "RTPMTx:Stop");
                                        if (MPF.PhoneMessageDebug == true) { debug = debug + "Sender - " + fromext + "\r\n"; }
                                    });
                                    newthread2PGP2STOP.Start();
                                    foreach (string ip in ipaddress)
                                        {
                                        if (!string.IsNullOrEmpty(ip))
                                            {
                                            if (MPF.PhoneMessageDebug == true) { debug = debug + "Receiver - " + ip + "\r\n"; }
                                            string myip = ip;
                                            string mytitle = title;
                                            string mymessage = message;
                                            string myprompt = prompt;
                                            bool mysecure = secure;
                                            Task.Factory.StartNew(() => MPF.PMPushExecute(myip, mytitle, mymessage, myprompt, mysecure, MPF.PMUser, MPF.PMPassword, "RTPMRx:Stop"));
                                            }
                                        }
                                    if (MPF.PhoneMessageDebug == true) { MPF.report_info("Group Page EG Stop\r\n" + debug); }
                                    break;
                                case "TEXTGROUP":
                                    // Uses the PAGEGROUP recipient lookup but sends plain text,
                                    // followed by the forward sound when PhoneForwardSound is set.
                                    ipaddress = MPF.getPhoneIPforPageGroup(toext, togroup);
                                    foreach (string ip in ipaddress)
                                        {
                                        if (!string.IsNullOrEmpty(ip))
                                            {
                                            string myip = ip;
                                            string mytitle = title;
                                            string mymessage = message;
                                            string myprompt = prompt;
                                            bool mysecure = secure;
                                            // The sound name is copied with the other values so
                                            // each thread uses the values taken for this IP.
                                            string mysound = ForwardSound;
                                            Thread newthread = new Thread(delegate ()
                                            {
                                                MPF.PMPushText(myip, mytitle, mymessage, myprompt, mysecure, MPF.PMUser, MPF.PMPassword);
                                            });
                                            newthread.Start();
                                            if (!string.IsNullOrEmpty(ForwardSound))
                                                {
                                                Thread newthread2 = new Thread(delegate ()
                                                {
                                                    MPF.PMPushSound(myip, mysound, mysecure, MPF.PMUser, MPF.PMPassword);
                                                });
                                                newthread2.Start();
                                                }
                                            }
                                        }
                                    break;
                                }
                            }
                        catch (Exception ex)
                            {
                            //on error, delete phone message and move on
                            System.Diagnostics.StackTrace st = new StackTrace(ex, true); string steperror = "Phone Messages Timer: An Error was trapped in " + "RALTAVIO Tapi Service." + "\r\n";
                            // Reports the top frame's method name, the exception message, and the
                            // line and column of that frame. The reader loop then goes on with the
                            // next row.
                            steperror = steperror + st.GetFrame(0).GetMethod().Name + "\r\n";
                            steperror = steperror + ex.Message.ToString(); ;
                            steperror = steperror + "Line: " + st.GetFrame(0).GetFileLineNumber();
                            steperror = steperror + "Column: " + st.GetFrame(0).GetFileColumnNumber();
                            MPF.report_error(steperror);
                            }
                        }
                    // Closing the connection also ends the open reader. Dispose in the finally
                    // block then releases the connection on both the success path and the error
                    // path.
                    conn.Close();
                    }
                catch (Exception ex)
                    {
                    // Reached when opening the connection, running the query or reading a row
                    // throws outside the per-row try. Rows already queued in guid are still
                    // deleted in the finally block.
                    conn.Close();
                    System.Diagnostics.StackTrace st = new StackTrace(ex, true); string steperror = "Phone Messages Timer: An Error was trapped in " + "RALTAVIO Tapi Service." + "\r\n";
                    steperror = steperror + st.GetFrame(0).GetMethod().Name + "\r\n";
                    steperror = steperror + ex.Message.ToString(); ;
                    steperror = steperror + "Line: " + st.GetFrame(0).GetFileLineNumber();
                    steperror = steperror + "Column: " + st.GetFrame(0).GetFileColumnNumber();
                    MPF.report_error(steperror);
                    }
                finally
                    {
                    conn.Dispose();
                    // Each delete is a separate RunSQLScript call that matches the text form of
                    // rowguid. These deletes run once the dispatch loop has finished, even though
                    // push threads started for those rows may still be running.
                    foreach (string myrow in guid)
                        {
                        MPF.RunSQLScript(MPF.PServerIP, MPF.PServerUser, MPF.PServerPassword, "RALTAVIO", "delete from phonemessages_table where cast(rowguid as varchar(36))='" + myrow.Trim() + "'");
                        }
                    // Cleared only after the deletes have finished, so the next tick cannot read
                    // rows that this pass has already handled.
                    MPF.PMessagesRunning = false;
                    }
                }
            }
        /// <summary>
        /// Housekeeping on its own timer. The three deletes run as independent calls.
        /// </summary>
        private void PFORTimer_Elapsed(object sender, ElapsedEventArgs e)
            {
            // Removes pforusage and usage rows whose lastdate is more than two minutes older than
            // the database server's clock. A row last touched at 10:00 is removed by the first
            // tick after 10:02.
            MPF.RunSQLScript(MPF.PServerIP, MPF.PServerUser, MPF.PServerPassword, "RALTAVIO", "delete from pforusage_table where lastdate < DATEADD(MINUTE,-2,GETDATE())");
            MPF.RunSQLScript(MPF.PServerIP, MPF.PServerUser, MPF.PServerPassword, "RALTAVIO", "delete from usage_table where lastdate < DATEADD(MINUTE,-2,GETDATE())");
            // Removes chat rows that have an empty toext.
            MPF.RunSQLScript(MPF.PServerIP, MPF.PServerUser, MPF.PServerPassword, "RALTAVIO", "delete from chat_table where toext=''");
            }
        }
    }
