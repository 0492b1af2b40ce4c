/*
 * Serves one accepted TCP connection for the telephony service: it reads a request, picks a reply
 * and writes it back before closing. Requests that contain <BOC> use a tag protocol. Each command
 * tag either builds a reply string from SC, MPF or the cached call lists, or starts a background
 * thread that performs a call-control, parking or paging action. Requests that contain "GET " are
 * treated as HTTP from phone browsers. Those load a stored message by rowguid and answer with
 * SC.GetHTTPHeader followed by HTML built by SC. When MPF.SecureSocket is set, tag requests are
 * decrypted on arrival and tag replies are encrypted before sending, while HTTP replies always go
 * out as plain ASCII.
 */
using System;
using System.Collections.Generic;
using System.DirectoryServices;
using System.Linq;
using System.ServiceProcess;
using System.Text;
using PhoneNumbers;
using PhoneMessageLibrary;
using System.Net.NetworkInformation;
using Microsoft.Win32;
using System.Net;
using System.Timers;
using System.Reflection;
using System.Diagnostics;
using System.Media;
using System.Threading;
using System.Runtime;
using System.Net.Sockets;

namespace DorlaLio
{
    public partial class RALTAVIOTapiService : ServiceBase
    {
        /// <summary>
        /// The object parameter fits the ParameterizedThreadStart shape, so this can run as a
        /// thread body for each accepted client. The cast below throws InvalidCastException for
        /// anything that is not a TcpClient. The method loops over reads on the client stream.
        /// After each read it dispatches on the accumulated text to the tag branch, the HTTP branch
        /// or the unknown branch. It ends when a read fails or returns zero bytes, and then closes
        /// the client.
        /// </summary>
        private void HandleClientComm(object client)
        {
            TcpClient tcpClient = (TcpClient)client;
            // Disabling Nagle's algorithm lets the short replies written below leave at once
            // instead of waiting to be coalesced with later writes.
            tcpClient.NoDelay = true;
            NetworkStream clientStream = tcpClient.GetStream();

            // data is appended to on every read and never cleared inside the loop, so it holds
            // everything received on this connection so far. response is reset before each
            // dispatch.
            string data = "";
            string response = "";
            // Each branch below closes clientStream on its normal path. The next Read on the
            // closed stream then throws ObjectDisposedException, and the catch breaks the loop, so
            // one connection normally carries a single request and a single reply.
            while (true)
            {
                int bytesRead = 0;

                // A fresh 24096-byte buffer is allocated on every pass. The branches run after
                // every read, so a request longer than one read is dispatched on whatever part has
                // arrived so far.
                byte[] message = new byte[24096];
                try
                {
                    //blocks until a client sends a message
                    bytesRead = clientStream.Read(message, 0, 24096);

                }
                catch
                {
                    //a socket error has occured
                    break;
                }

                // A zero-byte read means the peer has shut down its sending side; no more data
                // will come on this stream.
                if (bytesRead == 0)
                {
                    //the client has disconnected from the server
                    break;
                }

                //message has successfully been received
                ASCIIEncoding encoder = new ASCIIEncoding();
                try
                {
                    // ASCII decoding turns every byte above 127 into '?'. Trim is applied to each
                    // chunk separately, so whitespace at chunk edges is lost. For example, chunks
                    // "A " and " B" are stored as "AB".
                    data = data + Encoding.ASCII.GetString(message, 0, bytesRead).ToString().Trim();
                }
                catch (Exception ex)
                {
                    StackTrace st = new StackTrace(ex, true);
                    // The log names the method and reports the line and column of the topmost
                    // stack frame. File line numbers appear only when debug symbols are available;
                    // otherwise they report 0.
                    MPF.report_error("SocketHandleClientComm: An Error was trapped in BOC Tapi Service.\r\n" + st.GetFrame(0).GetMethod().Name + "\r\n" + ex.Message.ToString() + "Line: " + st.GetFrame(0).GetFileLineNumber() + "Column: " + st.GetFrame(0).GetFileColumnNumber());
                }

                // If no tag below assigns response, an empty string is what gets encrypted (when
                // enabled) and written back.
                response = "";
                // An encrypted payload does not contain the literal "<BOC>", so its absence is the
                // cue to decrypt. If Decrypt throws, data keeps its raw text and falls through to
                // the "GET " test or the unknown-message branch.
                if (MPF.SecureSocket && !data.Contains("<BOC>"))
                {
                    try { data = MPF.Decrypt(data); } catch { }
                }

                // The tag tests are independent ifs, not else-ifs. A request carrying several
                // command tags runs every matching handler, and the last one that assigns response
                // decides the reply. Each test includes the closing '>', which keeps tags with
                // shared prefixes apart: "<LISTALLCALLS>" does not match inside
                // "<LISTALLCALLSJSON>".
                if (data.Contains("<BOC>"))
                {
                    // Only this POP block swallows exceptions. The handlers that follow run
                    // outside any try, so an exception in one of them leaves the method before a
                    // reply is written or the client is closed.
                    try
                    {

                        if (data.Contains("<POP>"))
                        {
                            // Every field in this method is read by passing the opening and
                            // closing tag to GetStringInBetween and taking element [0] of its
                            // result.
                            string ext = GetStringInBetween("<SEP>", "</SEP>", data, false, false)[0];
                            string port = GetStringInBetween("<PORT>", "</PORT>", data, false, false)[0];
                            // The peer's IP address comes from the socket itself, not from the
                            // message. RemoteEndPoint is cast to IPEndPoint, and Address.ToString
                            // gives dotted IPv4 or colon-separated IPv6 text.
                            string boc = ((System.Net.IPEndPoint)tcpClient.Client.RemoteEndPoint).Address.ToString();
                            MPF.updatePop(ext, boc, port);
                        }
                    }
                    catch { }

                    // The reply is four comma-joined fields, starting with the literal "MSSQL",
                    // followed by MPF's PServerIP, PServerUser and PServerPassword. The values are
                    // inserted as-is, so a comma inside one would read as an extra separator.
                    if (data.Contains("<BOCSETTINGS>"))
                    {
                        response = "MSSQL" + "," + MPF.PServerIP + "," + MPF.PServerUser + "," + MPF.PServerPassword;
                    }
                    // The reply is three comma-joined values read through MPF.GetKey, with no
                    // leading type field, unlike the <BOCSETTINGS> reply above.
                    if (data.Contains("<SETTINGS>"))
                    {
                        response = MPF.GetKey("ServerIP") + "," + MPF.GetKey("ServerUser") + "," + MPF.GetKey("ServerPassword");
                    }
                    // The EXT and PWD fields go to SC.Login, and the reply is the literal text
                    // TRUE or FALSE.
                    if (data.Contains("<LOGIN>"))
                    {
                        string user = GetStringInBetween("<EXT>", "</EXT>", data, false, false)[0];
                        string passwd = GetStringInBetween("<PWD>", "</PWD>", data, false, false)[0];

                        if (SC.Login(user, passwd))
                        {
                            response = "TRUE";
                        }
                        else
                        {
                            response = "FALSE";
                        }
                    }
                    // Five fields are extracted and forwarded. The reply is whatever string
                    // SC.SendHeartBeat returns.
                    if (data.Contains("<HEARTBEAT>"))
                    {
                        string ext = GetStringInBetween("<EXT>", "</EXT>", data, false, false)[0];
                        string name = GetStringInBetween("<NAME>", "</NAME>", data, false, false)[0];
                        string notes = GetStringInBetween("<NOTES>", "</NOTES>", data, false, false)[0];
                        string version = GetStringInBetween("<VERSION>", "</VERSION>", data, false, false)[0];
                        string platform = GetStringInBetween("<PLATFORM>", "</PLATFORM>", data, false, false)[0];

                        response = SC.SendHeartBeat(ext, name, notes, version, platform);
                    }
                    if (data.Contains("<LISTEXTENSIONGROUPS>"))
                    {
                        response = SC.ListExtensionGroups();
                    }
                    // This tag also matches a request that carries <LISTEXTENSIONGROUPS>. If both
                    // are present, this handler runs later and its reply wins.
                    if (data.Contains("<LISTEXTENSIONGROUPSEXT>"))
                    {
                        string fromext = GetStringInBetween("<EXT>", "</EXT>", data, false, false)[0];
                        response = SC.ListExtensionGroupsExt(fromext);
                    }
                    if (data.Contains("<LISTLOCATIONOBJECTSSEARCH>"))
                    {
                        string search = GetStringInBetween("<SEARCH>", "</SEARCH>", data, false, false)[0];
                        response = SC.ListLocationObjectsSearch(search);
                    }
                    if (data.Contains("<LISTEXTENSIONS>"))
                    {
                        response = SC.ListExtensions();
                    }
                    if (data.Contains("<LISTPARKEDCALLS>"))
                    {
                        string ext = GetStringInBetween("<EXT>", "</EXT>", data, false, false)[0];
                        response = SC.ListParkedCalls(ext);
                    }
                    // These are cached strings held on MPF, so the reply reflects the last cached
                    // state rather than a fresh query. With EnableMultiCluser set, the
                    // multi-cluster list is placed in front of the single-cluster list with no
                    // separator added between them.
                    if (data.Contains("<LISTALLCALLS>"))
                    {
                        if (MPF.EnableMultiCluser)
                        {
                            response = MPF.LastSocketMCCalls + MPF.LastSocketAllCalls;
                        }
                        else
                        {
                            response = MPF.LastSocketAllCalls;
                        }
                    }
                    // The JSON form of the call list is also a cached MPF value, returned
                    // unchanged.
                    if (data.Contains("<LISTALLCALLSJSON>"))
                    {
                        response = MPF.LastJsonAllCalls;
                    }
                    // The EXT and SEP fields are passed straight into getmycallstapijson; they are
                    // not stored in locals first.
                    if (data.Contains("<LISTMYCALLSJSON>"))
                    {
                        response = getmycallstapijson(GetStringInBetween("<EXT>", "</EXT>", data, false, false)[0], GetStringInBetween("<SEP>", "</SEP>", data, false, false)[0]);
                    }
                    // These two tags return the multi-cluster and single-cluster caches
                    // separately. Together they supply the same two pieces that <LISTALLCALLS>
                    // joins.
                    if (data.Contains("<LISTALLCALLSMC>"))
                    {
                        response = MPF.LastSocketMCCalls;
                    }
                    if (data.Contains("<LISTALLCALLSSC>"))
                    {
                        response = MPF.LastSocketAllCalls;
                    }
                    if (data.Contains("<LISTMYCALLS>"))
                    {

                        // This is the same argument pair as the JSON variant above, sent to
                        // getmycallstapi for the non-JSON form.
                        response = getmycallstapi(GetStringInBetween("<EXT>", "</EXT>", data, false, false)[0], GetStringInBetween("<SEP>", "</SEP>", data, false, false)[0]);

                    }
                    if (data.Contains("<LISTEXTENSIONSFORGROUP>"))
                    {
                        string ext = GetStringInBetween("<EXT>", "</EXT>", data, false, false)[0];
                        string group = GetStringInBetween("<GROUP>", "</GROUP>", data, false, false)[0];
                        response = SC.ListExtensionsForGroup(ext, group);
                    }
                    if (data.Contains("<LISTEXTENSIONSFORSEARCH>"))
                    {
                        string search = GetStringInBetween("<SEARCH>", "</SEARCH>", data, false, false)[0];

                        response = SC.ListExtensionsForSearch(search);
                    }
                    if (data.Contains("<LISTLICENSEUSAGE>"))
                    {
                        string ext = GetStringInBetween("<EXT>", "</EXT>", data, false, false)[0];

                        response = SC.getUsageCount(ext);
                    }
                    // The count and end-date values come back from getDeploymentInfo in base64 and
                    // are decoded before sending. The company value below is sent without
                    // decoding.
                    if (data.Contains("<LISTLICENSECOUNT>"))
                    {
                        response = MPF.base64Decode(SC.getDeploymentInfo("clc"));
                    }
                    if (data.Contains("<LISTLICENSEEND>"))
                    {
                        response = MPF.base64Decode(SC.getDeploymentInfo("cenddate"));
                    }
                    if (data.Contains("<LISTLICENSECOMPANY>"))
                    {
                        response = SC.getDeploymentInfo("mycompany");
                    }
                    if (data.Contains("<LISTMYOTHEREXT>"))
                    {
                        string ext = GetStringInBetween("<EXT>", "</EXT>", data, false, false)[0];
                        string sep = GetStringInBetween("<SEP>", "</SEP>", data, false, false)[0];
                        response = SC.ListOtherExtensions(ext, sep);
                    }
                    if (data.Contains("<LISTSEPSFOREXT>"))
                    {
                        string ext = GetStringInBetween("<EXT>", "</EXT>", data, false, false)[0];
                        response = SC.ListSEPSForExt(ext);
                    }
                    if (data.Contains("<LISTSTATUS>"))
                    {

                        response = SC.ListStatus();
                    }
                    if (data.Contains("<LISTFORWARDS>"))
                    {

                        response = SC.ListForwards();
                    }
                    // The reply is the device name that MPF.DeviceName returns for the EXT field.
                    // SC is not involved.
                    if (data.Contains("<LISTNAMEFOREXT>"))
                    {

                        string ext = GetStringInBetween("<EXT>", "</EXT>", data, false, false)[0];
                        response = MPF.DeviceName(ext);
                    }
                    if (data.Contains("<LISTEXTPROPCAL>"))
                    {

                        string ext = GetStringInBetween("<EXT>", "</EXT>", data, false, false)[0];
                        response = SC.ListExtPropCal(ext);
                    }
                    // Both EXT and NUM are passed to SC.ListCallHistory.
                    if (data.Contains("<LISTCALLHISTORY>"))
                    {
                        string ext = GetStringInBetween("<EXT>", "</EXT>", data, false, false)[0];
                        string num = GetStringInBetween("<NUM>", "</NUM>", data, false, false)[0];
                        response = SC.ListCallHistory(ext, num);
                    }
                    if (data.Contains("<LISTMYABCATEGORIES>"))
                    {

                        string ext = GetStringInBetween("<EXT>", "</EXT>", data, false, false)[0];
                        response = SC.ListMyABCategories(ext);
                    }
                    if (data.Contains("<LISTMYABFORCAT>"))
                    {

                        string ext = GetStringInBetween("<EXT>", "</EXT>", data, false, false)[0];
                        string cat = GetStringInBetween("<CAT>", "</CAT>", data, false, false)[0];
                        response = SC.ListMyABForCat(ext, cat);
                    }
                    if (data.Contains("<LISTMYABFORSEARCH>"))
                    {
                        string ext = GetStringInBetween("<EXT>", "</EXT>", data, false, false)[0];
                        string search = GetStringInBetween("<SEARCH>", "</SEARCH>", data, false, false)[0];
                        response = SC.ListMyABForSearch(ext, search);
                    }
                    // This tag and the two record-editing tags after it never assign response, so
                    // the client receives an empty reply (encrypted when SecureSocket is on).
                    if (data.Contains("<DELETEMYABRECORD>"))
                    {

                        string guid = GetStringInBetween("<GUID>", "</GUID>", data, false, false)[0];
                        SC.DeleteMyABRecord(guid);


                    }
                    if (data.Contains("<DELETEMYABCAT>"))
                    {
                        string ext = GetStringInBetween("<EXT>", "</EXT>", data, false, false)[0];
                        string cat = GetStringInBetween("<CAT>", "</CAT>", data, false, false)[0];
                        SC.DeleteMyABCategory(ext, cat);
                    }
                    // Six fields are taken from the request and passed in this order: EXT, NUMBER,
                    // NAME, CAT, NOTES, EMAIL.
                    if (data.Contains("<NEWMYABRECORD>"))
                    {
                        string ext = GetStringInBetween("<EXT>", "</EXT>", data, false, false)[0];
                        string number = GetStringInBetween("<NUMBER>", "</NUMBER>", data, false, false)[0];
                        string name = GetStringInBetween("<NAME>", "</NAME>", data, false, false)[0];
                        string cat = GetStringInBetween("<CAT>", "</CAT>", data, false, false)[0];
                        string notes = GetStringInBetween("<NOTES>", "</NOTES>", data, false, false)[0];
                        string email = GetStringInBetween("<EMAIL>", "</EMAIL>", data, false, false)[0];
                        SC.NewMyABRecord(ext, number, name, cat, notes, email);
                    }
                    if (data.Contains("<LISTADFORSEARCH>"))
                    {

                        string search = GetStringInBetween("<SEARCH>", "</SEARCH>", data, false, false)[0];
                        response = SC.ListADForSearch(search);
                    }
                    if (data.Contains("<LISTGLOBALFORSEARCH>"))
                    {

                        string search = GetStringInBetween("<SEARCH>", "</SEARCH>", data, false, false)[0];
                        response = SC.ListGLOBALForSearch(search);
                    }
                    if (data.Contains("<LISTCHATUSERS>"))
                    {

                        response = SC.ListChatUsers();
                    }
                    if (data.Contains("<LISTCHATNEWMSG>"))
                    {
                        string myext = GetStringInBetween("<EXT>", "</EXT>", data, false, false)[0];
                        response = SC.ListChatNewMsg(myext);
                    }
                    if (data.Contains("<LISTCHATMESSAGES>"))
                    {
                        string toext = GetStringInBetween("<TOEXT>", "</TOEXT>", data, false, false)[0];
                        string fromext = GetStringInBetween("<FROMEXT>", "</FROMEXT>", data, false, false)[0];
                        response = SC.ListChatMessages(toext, fromext);
                    }
                    // The literal DONE is sent whenever ReadChatMessage returns normally, whatever
                    // it did. The same pattern holds for the other DONE replies below.
                    if (data.Contains("<READCHATMESSAGE>"))
                    {
                        string rowguid = GetStringInBetween("<ROWGUID>", "</ROWGUID>", data, false, false)[0];
                        SC.ReadChatMessage(rowguid);
                        response = "DONE";
                    }
                    if (data.Contains("<SENDCHATMESSAGE>"))
                    {
                        string toext = GetStringInBetween("<TOEXT>", "</TOEXT>", data, false, false)[0];
                        string fromext = GetStringInBetween("<FROMEXT>", "</FROMEXT>", data, false, false)[0];
                        string msg = GetStringInBetween("<MSG>", "</MSG>", data, false, false)[0];
                        SC.SendChatMessage(toext, fromext, msg);
                        response = "DONE";
                    }
                    if (data.Contains("<SETEXTSTATUS>"))
                    {
                        string ext = GetStringInBetween("<EXT>", "</EXT>", data, false, false)[0];
                        string status = GetStringInBetween("<STATUS>", "</STATUS>", data, false, false)[0];
                        string notes = GetStringInBetween("<NOTES>", "</NOTES>", data, false, false)[0];
                        SC.UpdateExtStatus(ext, status, notes);
                        response = "DONE";
                    }
                    // DeleteForward and SetForward are called in that order with the same FROMEXT
                    // value. The TIME, EXT and NAME fields go only to SetForward.
                    if (data.Contains("<SETFORWARD>"))
                    {
                        string fromext = GetStringInBetween("<FROMEXT>", "</FROMEXT>", data, false, false)[0];
                        string toext = GetStringInBetween("<TOEXT>", "</TOEXT>", data, false, false)[0];
                        string time = GetStringInBetween("<TIME>", "</TIME>", data, false, false)[0];
                        string ext = GetStringInBetween("<EXT>", "</EXT>", data, false, false)[0];
                        string name = GetStringInBetween("<NAME>", "</NAME>", data, false, false)[0];
                        SC.DeleteForward(fromext);
                        SC.SetForward(fromext, toext, time, ext, name);
                        response = "DONE";
                    }
                    // Only FROMEXT and TOEXT are used here. Unlike <SETFORWARD>, no delete call
                    // comes first.
                    if (data.Contains("<SETPHONEFORWARD>"))
                    {
                        string fromext = GetStringInBetween("<FROMEXT>", "</FROMEXT>", data, false, false)[0];
                        string toext = GetStringInBetween("<TOEXT>", "</TOEXT>", data, false, false)[0];

                        SC.SetPhoneForward(fromext, toext);
                        response = "DONE";
                    }
                    if (data.Contains("<LISTLOCATIONOBJECTS>"))
                    {
                        string ext = GetStringInBetween("<EXT>", "</EXT>", data, false, false)[0];
                        response = SC.ListLocationObjects(ext);
                    }
                    // The EXCLEXT field is recorded against EXT through SC.InsertIntoExcluded, and
                    // the reply is DONE.
                    if (data.Contains("<EXCLLOCATIONOBJECT>"))
                    {
                        string ext = GetStringInBetween("<EXT>", "</EXT>", data, false, false)[0];
                        string exclext = GetStringInBetween("<EXCLEXT>", "</EXCLEXT>", data, false, false)[0];
                        SC.InsertIntoExcluded(ext, exclext);
                        response = "DONE";
                    }
                    if (data.Contains("<LISTEXTENSIONGROUPSEDITABLE>"))
                    {
                        string ext = GetStringInBetween("<EXT>", "</EXT>", data, false, false)[0];
                        response = SC.ListExtensionGroupsEditable(ext);
                    }
                    if (data.Contains("<LISTEXTENSIONGROUPMEMBERS>"))
                    {
                        string ext = GetStringInBetween("<EXT>", "</EXT>", data, false, false)[0];
                        string group = GetStringInBetween("<GROUP>", "</GROUP>", data, false, false)[0];
                        response = SC.ListExtensionGroupMembers(ext, group);
                    }
                    if (data.Contains("<LISTALLEXTNAME>"))
                    {
                        response = SC.ListAllExtName();
                    }
                    // The group-editing tags in this run pass EXT, GROUP and TYPE (and NEWEXT
                    // where present) to SC and send SC's returned string as the reply.
                    if (data.Contains("<NEWEXTGROUP>"))
                    {
                        string ext = GetStringInBetween("<EXT>", "</EXT>", data, false, false)[0];
                        string groupname = GetStringInBetween("<GROUP>", "</GROUP>", data, false, false)[0];
                        string grouptype = GetStringInBetween("<TYPE>", "</TYPE>", data, false, false)[0];
                        response = SC.NewExtGroup(ext, groupname, grouptype);
                    }
                    if (data.Contains("<NEWEXTGROUPRECORD>"))
                    {
                        string ext = GetStringInBetween("<EXT>", "</EXT>", data, false, false)[0];
                        string groupname = GetStringInBetween("<GROUP>", "</GROUP>", data, false, false)[0];
                        string grouptype = GetStringInBetween("<TYPE>", "</TYPE>", data, false, false)[0];
                        string newext = GetStringInBetween("<NEWEXT>", "</NEWEXT>", data, false, false)[0];
                        response = SC.NewExtGroupRecord(ext, groupname, grouptype, newext);
                    }
                    if (data.Contains("<DELETEEXTGROUPRECORD>"))
                    {
                        string ext = GetStringInBetween("<EXT>", "</EXT>", data, false, false)[0];
                        string groupname = GetStringInBetween("<GROUP>", "</GROUP>", data, false, false)[0];
                        string grouptype = GetStringInBetween("<TYPE>", "</TYPE>", data, false, false)[0];
                        string newext = GetStringInBetween("<NEWEXT>", "</NEWEXT>", data, false, false)[0];
                        response = SC.DeleteExtGroupRecord(ext, groupname, grouptype, newext);
                    }
                    if (data.Contains("<REMOVEENTIREEXTGROUP>"))
                    {
                        string ext = GetStringInBetween("<EXT>", "</EXT>", data, false, false)[0];
                        string groupname = GetStringInBetween("<GROUP>", "</GROUP>", data, false, false)[0];
                        string grouptype = GetStringInBetween("<TYPE>", "</TYPE>", data, false, false)[0];
                        response = SC.RemoveEntireExtGroup(ext, groupname, grouptype);
                    }
                    if (data.Contains("<EXTENSIONGROUPTYPE>"))
                    {
                        string groupname = GetStringInBetween("<GROUP>", "</GROUP>", data, false, false)[0];
                        response = SC.ExtensionGroupType(groupname);
                    }
                    if (data.Contains("<LISTCONFERENCES>"))
                    {
                        response = SC.ListConferences();
                    }
                    if (data.Contains("<LISTCONFACT>"))
                    {
                        string conf = GetStringInBetween("<CONF>", "</CONF>", data, false, false)[0];
                        response = SC.ListConfAct(conf);
                    }
                    // Call-control tags run on new threads, and this handler never assigns
                    // response. The reply is therefore written without waiting for the action. The
                    // anonymous delegate captures the local variable data itself, not a copy, so
                    // the thread reads whatever data holds when the thread executes.
                    if (data.Contains("<MAKECALL>"))
                    {
                        Thread key1Thread = new Thread(delegate ()
                        {
                            // The EXT field is passed as both the first and second argument. The
                            // DIAL field is passed through MPF.fixphone before use.
                            makecall(GetStringInBetween("<EXT>", "</EXT>", data, false, false)[0], GetStringInBetween("<EXT>", "</EXT>", data, false, false)[0], MPF.fixphone(GetStringInBetween("<DIAL>", "</DIAL>", data, false, false)[0]), GetStringInBetween("<SEP>", "</SEP>", data, false, false)[0]);
                        });
                        key1Thread.Start();
                    }
                    // Answer, hangup, hold and unhold all take CHANNEL, EXT and SEP in that order,
                    // each on its own thread.
                    if (data.Contains("<ANSWERCALL>"))
                    {
                        Thread key1Thread = new Thread(delegate ()
                        {
                            answercall(GetStringInBetween("<CHANNEL>", "</CHANNEL>", data, false, false)[0], GetStringInBetween("<EXT>", "</EXT>", data, false, false)[0], GetStringInBetween("<SEP>", "</SEP>", data, false, false)[0]);
                        });
                        key1Thread.Start();
                    }
                    if (data.Contains("<HANGUPCALL>"))
                    {
                        Thread key1Thread = new Thread(delegate ()
                        {
                            hangupcall(GetStringInBetween("<CHANNEL>", "</CHANNEL>", data, false, false)[0], GetStringInBetween("<EXT>", "</EXT>", data, false, false)[0], GetStringInBetween("<SEP>", "</SEP>", data, false, false)[0]);
                        });
                        key1Thread.Start();
                    }
                    if (data.Contains("<HOLDCALL>"))
                    {
                        Thread key1Thread = new Thread(delegate ()
                        {
                            holdcall(GetStringInBetween("<CHANNEL>", "</CHANNEL>", data, false, false)[0], GetStringInBetween("<EXT>", "</EXT>", data, false, false)[0], GetStringInBetween("<SEP>", "</SEP>", data, false, false)[0]);
                        });
                        key1Thread.Start();
                    }
                    if (data.Contains("<UNHOLDCALL>"))
                    {
                        Thread key1Thread = new Thread(delegate ()
                        {
                            unholdcall(GetStringInBetween("<CHANNEL>", "</CHANNEL>", data, false, false)[0], GetStringInBetween("<EXT>", "</EXT>", data, false, false)[0], GetStringInBetween("<SEP>", "</SEP>", data, false, false)[0]);
                        });
                        key1Thread.Start();
                    }
                    // For DTMF, the DIGIT field takes the second argument position, where the
                    // other channel commands pass EXT.
                    if (data.Contains("<DTMFCALL>"))
                    {
                        Thread key1Thread = new Thread(delegate ()
                        {
                            dtmfcall(GetStringInBetween("<CHANNEL>", "</CHANNEL>", data, false, false)[0], GetStringInBetween("<DIGIT>", "</DIGIT>", data, false, false)[0], GetStringInBetween("<SEP>", "</SEP>", data, false, false)[0]);
                        });
                        key1Thread.Start();
                    }
                    if (data.Contains("<TRANSFERCALL>"))
                    {
                        Thread key1Thread = new Thread(delegate ()
                        {
                            // The <VM> variant first logs the full request through report_info. It
                            // then removes every '+' from data, which is the same variable the
                            // request thread holds, and after that reads the fields.
                            if (data.Contains("<VM>"))
                            {
                                MPF.report_info(data);
                                data = data.Replace("+", "");
                                // The registry value VMPrepend is placed in front of the fixed-up
                                // DIAL number. Convert.ToString on a null registry result yields
                                // an empty string, so a missing value adds no prefix.
                                blindtransfer(GetStringInBetween("<CHANNEL>", "</CHANNEL>", data, false, false)[0], Convert.ToString(MyRegKey.GetValue("VMPrepend")) + MPF.fixphone(GetStringInBetween("<DIAL>", "</DIAL>", data, false, false)[0]), GetStringInBetween("<EXT>", "</EXT>", data, false, false)[0], GetStringInBetween("<SEP>", "</SEP>", data, false, false)[0]);
                            }
                            else
                            {
                                blindtransfer(GetStringInBetween("<CHANNEL>", "</CHANNEL>", data, false, false)[0], MPF.fixphone(GetStringInBetween("<DIAL>", "</DIAL>", data, false, false)[0]), GetStringInBetween("<EXT>", "</EXT>", data, false, false)[0], GetStringInBetween("<SEP>", "</SEP>", data, false, false)[0]);
                            }
                        });
                        key1Thread.Start();
                    }
                    if (data.Contains("<REDIRECTCALL>"))
                    {
                        Thread key1Thread = new Thread(delegate ()
                        {
                            // With <NOSEP> present, the three-argument redirectcall overload is
                            // called without the SEP field. Otherwise SEP is passed as a fourth
                            // argument.
                            if (data.Contains("<NOSEP>"))
                            {
                                redirectcall(GetStringInBetween("<CHANNEL>", "</CHANNEL>", data, false, false)[0], GetStringInBetween("<EXT>", "</EXT>", data, false, false)[0], MPF.fixphone(GetStringInBetween("<DIAL>", "</DIAL>", data, false, false)[0]));
                            }
                            else
                            {
                                redirectcall(GetStringInBetween("<CHANNEL>", "</CHANNEL>", data, false, false)[0], GetStringInBetween("<EXT>", "</EXT>", data, false, false)[0], MPF.fixphone(GetStringInBetween("<DIAL>", "</DIAL>", data, false, false)[0]), GetStringInBetween("<SEP>", "</SEP>", data, false, false)[0]);
                            }
                        });
                        key1Thread.Start();
                    }
                    if (data.Contains("<STARTSUPERVISEDTRANSFER>"))
                    {
                        // Starting a supervised transfer runs on the request thread, because the
                        // string from beginattendedtransfer becomes the reply. Ending one is
                        // fire-and-forget, like the other call actions.
                        response = beginattendedtransfer(GetStringInBetween("<CHANNEL>", "</CHANNEL>", data, false, false)[0], MPF.fixphone(GetStringInBetween("<DIAL>", "</DIAL>", data, false, false)[0]), GetStringInBetween("<EXT>", "</EXT>", data, false, false)[0], GetStringInBetween("<SEP>", "</SEP>", data, false, false)[0]);
                    }
                    if (data.Contains("<ENDSUPERVISEDTRANSFER>"))
                    {
                        Thread key1Thread = new Thread(delegate ()
                        {
                            endattendedtransfer(GetStringInBetween("<CHANNEL>", "</CHANNEL>", data, false, false)[0], MPF.fixphone(GetStringInBetween("<DIAL>", "</DIAL>", data, false, false)[0]), GetStringInBetween("<EXT>", "</EXT>", data, false, false)[0], GetStringInBetween("<SEP>", "</SEP>", data, false, false)[0]);
                        });
                        key1Thread.Start();
                    }
                    if (data.Contains("<PARKCALL>"))
                    {
                        Thread key1Thread = new Thread(delegate ()
                        {
                            parkcall(GetStringInBetween("<CHANNEL>", "</CHANNEL>", data, false, false)[0], GetStringInBetween("<EXT>", "</EXT>", data, false, false)[0], GetStringInBetween("<SEP>", "</SEP>", data, false, false)[0]);
                        });
                        key1Thread.Start();
                    }
                    // Both park-for variants pass seven fields in the same order: CID, CIDNAME,
                    // MYEXT, MYNAME, NAME, EXT, CHANNEL. They differ only in the SC method called.
                    if (data.Contains("<PARKFOR>"))
                    {
                        Thread key1Thread = new Thread(delegate ()
                        {
                            SC.AddParkFor(GetStringInBetween("<CID>", "</CID>", data, false, false)[0], GetStringInBetween("<CIDNAME>", "</CIDNAME>", data, false, false)[0], GetStringInBetween("<MYEXT>", "</MYEXT>", data, false, false)[0], GetStringInBetween("<MYNAME>", "</MYNAME>", data, false, false)[0], GetStringInBetween("<NAME>", "</NAME>", data, false, false)[0], GetStringInBetween("<EXT>", "</EXT>", data, false, false)[0], GetStringInBetween("<CHANNEL>", "</CHANNEL>", data, false, false)[0]);
                        });
                        key1Thread.Start();
                    }
                    if (data.Contains("<PARKFORGROUP>"))
                    {
                        Thread key1Thread = new Thread(delegate ()
                        {
                            SC.AddParkForGroup(GetStringInBetween("<CID>", "</CID>", data, false, false)[0], GetStringInBetween("<CIDNAME>", "</CIDNAME>", data, false, false)[0], GetStringInBetween("<MYEXT>", "</MYEXT>", data, false, false)[0], GetStringInBetween("<MYNAME>", "</MYNAME>", data, false, false)[0], GetStringInBetween("<NAME>", "</NAME>", data, false, false)[0], GetStringInBetween("<EXT>", "</EXT>", data, false, false)[0], GetStringInBetween("<CHANNEL>", "</CHANNEL>", data, false, false)[0]);
                        });
                        key1Thread.Start();
                    }
                    if (data.Contains("<ADDTOCONFERENCE>"))
                    {
                        Thread key1Thread = new Thread(delegate ()
                        {
                            // The argument order here is SEP, fixed-up DIAL, CHANNEL. This differs
                            // from the CHANNEL-first order of the other call commands.
                            AddToConferenceNew(GetStringInBetween("<SEP>", "</SEP>", data, false, false)[0], MPF.fixphone(GetStringInBetween("<DIAL>", "</DIAL>", data, false, false)[0]), GetStringInBetween("<CHANNEL>", "</CHANNEL>", data, false, false)[0]);
                        });
                        key1Thread.Start();
                    }

                    // The SETTING field selects the value SC.GetSetting returns as the reply.
                    if (data.Contains("<GETSETTING>"))
                    {
                        string setting = GetStringInBetween("<SETTING>", "</SETTING>", data, false, false)[0];

                        response = SC.GetSetting(setting);
                    }
                    if (data.Contains("<LISTPHONEIP>"))
                    {
                        string ext = GetStringInBetween("<EXT>", "</EXT>", data, false, false)[0];

                        response = SC.GetAnotherPhonesIP(ext);
                    }

                    if (data.Contains("<LISTGMVOICEGROUPS>"))
                    {

                        response = SC.ListGMVoiceGroups();
                    }
                    if (data.Contains("<LISTGMTEXTGROUPS>"))
                    {

                        response = SC.ListGMTextGroups();
                    }
                    // The page target is chosen by tag. <GROUP> together with <EXTGROUP> gives
                    // PAGEEXTGROUP, <GROUP> alone gives PAGEGROUP addressed by group name, and
                    // neither gives PAGE1 addressed by TOIP. The last argument of PMInsertMessage
                    // carries that kind.
                    if (data.Contains("<PAGEPHONE>"))
                    {
                        Thread key1Thread = new Thread(delegate ()
                        {
                            if (data.Contains("<GROUP>"))
                            {
                                if (data.Contains("<EXTGROUP>"))
                                {
                                    // In the extension-group form, TOIP fills both the first and
                                    // sixth argument. EXT and EGTYPE are also passed.
                                    SC.PMInsertMessage(GetStringInBetween("<TOIP>", "</TOIP>", data, false, false)[0], "VOICE", GetStringInBetween("<FROMIP>", "</FROMIP>", data, false, false)[0], GetStringInBetween("<EXT>", "</EXT>", data, false, false)[0], "", GetStringInBetween("<TOIP>", "</TOIP>", data, false, false)[0], GetStringInBetween("<EGTYPE>", "</EGTYPE>", data, false, false)[0], "", "", "", "", "PAGEEXTGROUP");
                                }
                                else
                                {
                                    SC.PMInsertMessage(GetStringInBetween("<GROUP>", "</GROUP>", data, false, false)[0], "VOICE", GetStringInBetween("<FROMIP>", "</FROMIP>", data, false, false)[0], "", "", "", "", "", "", "", "", "PAGEGROUP");
                                }
                            }
                            else
                            {
                                SC.PMInsertMessage(GetStringInBetween("<TOIP>", "</TOIP>", data, false, false)[0], "VOICE", GetStringInBetween("<FROMIP>", "</FROMIP>", data, false, false)[0], "", "", "", "", "", "", "", "", "PAGE1");
                            }
                        });
                        key1Thread.Start();
                    }
                    // This mirrors <PAGEPHONE> with the same three targets, but each kind gets a
                    // STOP suffix so the matching page can be ended.
                    if (data.Contains("<PAGEPHONEEND>"))
                    {
                        Thread key1Thread = new Thread(delegate ()
                        {
                            if (data.Contains("<GROUP>"))
                            {
                                if (data.Contains("<EXTGROUP>"))
                                {
                                    SC.PMInsertMessage(GetStringInBetween("<TOIP>", "</TOIP>", data, false, false)[0], "VOICE", GetStringInBetween("<FROMIP>", "</FROMIP>", data, false, false)[0], GetStringInBetween("<EXT>", "</EXT>", data, false, false)[0], "", GetStringInBetween("<TOIP>", "</TOIP>", data, false, false)[0], GetStringInBetween("<EGTYPE>", "</EGTYPE>", data, false, false)[0], "", "", "", "", "PAGEEXTGROUPSTOP");
                                }
                                else
                                {
                                    SC.PMInsertMessage(GetStringInBetween("<GROUP>", "</GROUP>", data, false, false)[0], "VOICE", GetStringInBetween("<FROMIP>", "</FROMIP>", data, false, false)[0], "", "", "", "", "", "", "", "", "PAGEGROUPSTOP");
                                }
                            }
                            else
                            {
                                SC.PMInsertMessage(GetStringInBetween("<TOIP>", "</TOIP>", data, false, false)[0], "VOICE", GetStringInBetween("<FROMIP>", "</FROMIP>", data, false, false)[0], "", "", "", "", "", "", "", "", "PAGE1STOP");
                            }
                        });
                        key1Thread.Start();
                    }
                    // Text messages use TEXTGROUP when <GROUP> is present and BOCFORWARD
                    // otherwise. When <TIME> is present, its value is passed as an extra trailing
                    // argument.
                    if (data.Contains("<MESSAGEPHONE>"))
                    {

                        Thread key1Thread = new Thread(delegate ()
                        {
                            if (data.Contains("<GROUP>"))
                            {
                                if (data.Contains("<TIME>"))
                                {
                                    // The title and sender line are built from FROMNAME and
                                    // FROMEXT. For FROMNAME "Lobby" and FROMEXT "1001", this gives
                                    // "Message From Lobby" and "From: Lobby(1001)". In the group
                                    // form, the literal "TEXT" fills the second argument.
                                    SC.PMInsertMessage(GetStringInBetween("<TOEXT>", "</TOEXT>", data, false, false)[0], "TEXT", GetStringInBetween("<FROMEXT>", "</FROMEXT>", data, false, false)[0], GetStringInBetween("<FROMNAME>", "</FROMNAME>", data, false, false)[0], "", "Message From " + GetStringInBetween("<FROMNAME>", "</FROMNAME>", data, false, false)[0], GetStringInBetween("<MESSAGE>", "</MESSAGE>", data, false, false)[0], "From: " + GetStringInBetween("<FROMNAME>", "</FROMNAME>", data, false, false)[0] + "(" + GetStringInBetween("<FROMEXT>", "</FROMEXT>", data, false, false)[0] + ")", "", "", "", "TEXTGROUP", GetStringInBetween("<TIME>", "</TIME>", data, false, false)[0]);
                                }
                                else
                                {
                                    SC.PMInsertMessage(GetStringInBetween("<TOEXT>", "</TOEXT>", data, false, false)[0], "TEXT", GetStringInBetween("<FROMEXT>", "</FROMEXT>", data, false, false)[0], GetStringInBetween("<FROMNAME>", "</FROMNAME>", data, false, false)[0], "", "Message From " + GetStringInBetween("<FROMNAME>", "</FROMNAME>", data, false, false)[0], GetStringInBetween("<MESSAGE>", "</MESSAGE>", data, false, false)[0], "From: " + GetStringInBetween("<FROMNAME>", "</FROMNAME>", data, false, false)[0] + "(" + GetStringInBetween("<FROMEXT>", "</FROMEXT>", data, false, false)[0] + ")", "", "", "", "TEXTGROUP");
                                }

                            }
                            else
                            {
                                if (data.Contains("<TIME>"))
                                {
                                    // In the non-group form, the TONAME field takes the second
                                    // argument position instead of the literal "TEXT".
                                    SC.PMInsertMessage(GetStringInBetween("<TOEXT>", "</TOEXT>", data, false, false)[0], GetStringInBetween("<TONAME>", "</TONAME>", data, false, false)[0], GetStringInBetween("<FROMEXT>", "</FROMEXT>", data, false, false)[0], GetStringInBetween("<FROMNAME>", "</FROMNAME>", data, false, false)[0], "", "Message From " + GetStringInBetween("<FROMNAME>", "</FROMNAME>", data, false, false)[0], GetStringInBetween("<MESSAGE>", "</MESSAGE>", data, false, false)[0], "From: " + GetStringInBetween("<FROMNAME>", "</FROMNAME>", data, false, false)[0] + "(" + GetStringInBetween("<FROMEXT>", "</FROMEXT>", data, false, false)[0] + ")", "", "", "", "BOCFORWARD", GetStringInBetween("<TIME>", "</TIME>", data, false, false)[0]);
                                }
                                else
                                {
                                    SC.PMInsertMessage(GetStringInBetween("<TOEXT>", "</TOEXT>", data, false, false)[0], GetStringInBetween("<TONAME>", "</TONAME>", data, false, false)[0], GetStringInBetween("<FROMEXT>", "</FROMEXT>", data, false, false)[0], GetStringInBetween("<FROMNAME>", "</FROMNAME>", data, false, false)[0], "", "Message From " + GetStringInBetween("<FROMNAME>", "</FROMNAME>", data, false, false)[0], GetStringInBetween("<MESSAGE>", "</MESSAGE>", data, false, false)[0], "From: " + GetStringInBetween("<FROMNAME>", "</FROMNAME>", data, false, false)[0] + "(" + GetStringInBetween("<FROMEXT>", "</FROMEXT>", data, false, false)[0] + ")", "", "", "", "BOCFORWARD");
                                }
                            }

                        });
                        key1Thread.Start();
                    }

                    // The reply is written once, after all tag handlers have run, so it carries
                    // the last response assigned.
                    try
                    {
                        string resp = response;
                        try
                        {
                            // If Encrypt throws, resp keeps the plain response and that is sent
                            // instead.
                            if (MPF.SecureSocket)
                            {
                                resp = MPF.Encrypt(response);
                            }
                        }
                        catch { }
                        // ASCII encoding writes every character above 127 in the reply as '?'.
                        byte[] resptoBytes = System.Text.Encoding.ASCII.GetBytes(resp);
                        clientStream.Write(resptoBytes, 0, resptoBytes.Length);
                        clientStream.Flush();
                        // The handler thread pauses for 100 ms between Flush and Close.
                        System.Threading.Thread.Sleep(100);
                        // Closing here makes the loop's next Read throw and end the loop. If Write
                        // or Flush throws first, the catch logs the error, the stream stays open,
                        // and the next read appends to the same data.
                        clientStream.Close();
                    }
                    catch (Exception ex)
                    {
                        StackTrace st = new StackTrace(ex, true);
                        MPF.report_error("SocketHandleClientComm: An Error was trapped in BOC Tapi Service.\r\n" + st.GetFrame(0).GetMethod().Name + "\r\n" + ex.Message.ToString() + "Line: " + st.GetFrame(0).GetFileLineNumber() + "Column: " + st.GetFrame(0).GetFileColumnNumber());
                    }
                }
                else if (data.Contains("GET "))
                {
                    List<string> sockResult = new List<string>();

                    // Every message field defaults to an empty string. Pages that need no stored
                    // message, or requests whose rowguid is not found, still call SC with empty
                    // values.
                    string xRowguid = "";
                    string xToext = "";
                    string xToname = "";
                    string xFromext = "";
                    string xFromname = "";
                    string xPhoneip = "";
                    string xDirectoryname = "";
                    string xDirectorynumber = "";
                    string xSoundfile = "";
                    string xMessagetype = "";
                    string xMessagetime = "";
                    string xTitle = "";
                    string xMessage = "";
                    string xPrompt = "";

                    // The whole request text is searched below, including the request line and all
                    // headers.
                    string httpMessage = data;

                    //get rowguid for server
                    try
                    {
                        // The delimiters are "&rowguid=" and "&", so the parameter is only looked
                        // for after an ampersand. If nothing usable comes back, the fields stay
                        // empty; an exception is logged together with the full request.
                        xRowguid = GetStringInBetween("&rowguid=", "&", httpMessage, false, false)[0];
                        if (!String.IsNullOrEmpty(xRowguid))
                        {
                            // getPM returns a record whose properties fill every x field in one
                            // step. A null result leaves them empty and logs "Message Not Found".
                            SC.SocketMessages sockmsg = SC.getPM(xRowguid);
                            if (sockmsg != null)
                            {
                                xToext = sockmsg.Toext;
                                xToname = sockmsg.Toname;
                                xFromext = sockmsg.Fromext;
                                xFromname = sockmsg.Fromname;
                                xPhoneip = sockmsg.Phoneip;
                                xDirectoryname = sockmsg.Directoryname;
                                xDirectorynumber = sockmsg.Directorynumber;
                                xSoundfile = sockmsg.Soundfile;
                                xMessagetype = sockmsg.Messagetype;
                                xMessagetime = sockmsg.Messagetime;
                                xTitle = sockmsg.Title;
                                xMessage = sockmsg.Message;
                                xPrompt = sockmsg.Prompt;
                            }
                            else
                            {
                                MPF.report_error("Message Not Found");
                            }
                        }

                    }
                    catch (Exception ext)
                    {
                        MPF.report_error("ERROR FINDING ROWGUID: " + httpMessage);
                    }





                    // Paths are matched by substring, and the tests are independent ifs. If the
                    // request text contains more than one known path, for example one in a header,
                    // every matching branch runs and the last one's response is sent.
                    if (httpMessage.Contains("/newmessage.htm"))
                    {
                        string htmldata = "";
                        htmldata = SC.PMSendText(xRowguid, xMessage, xPrompt, xTitle, xFromext, xFromname, xToext);
                        // Every HTML reply in this branch is the header built from the body by
                        // SC.GetHTTPHeader, followed by that same body.
                        response = SC.GetHTTPHeader(htmldata) + htmldata;
                    }
                    if (httpMessage.Contains("/newmessagehist.htm"))
                    {
                        string htmldata = "";
                        // Only the rowguid is passed on. The other six arguments are empty
                        // strings, whatever the loaded record holds.
                        htmldata = SC.PMSendTextHist(xRowguid, "", "", "", "", "", "");
                        response = SC.GetHTTPHeader(htmldata) + htmldata;
                    }
                    if (httpMessage.Contains("/messagehistory.htm"))
                    {
                        string htmldata = "";
                        htmldata = SC.DisplayMessageHistory(xRowguid);
                        response = SC.GetHTTPHeader(htmldata) + htmldata;
                    }
                    if (httpMessage.Contains("/ackmessage.htm"))
                    {
                        string htmldata = "";
                        htmldata = SC.AckText(xRowguid, xMessage, xFromext, xToext);
                        response = SC.GetHTTPHeader(htmldata) + htmldata;
                    }
                    if (httpMessage.Contains("/replymessage.htm"))
                    {
                        string htmldata = "";
                        htmldata = SC.ReplyForm(xRowguid, xMessage, xFromext, xToext);
                        response = SC.GetHTTPHeader(htmldata) + htmldata;
                    }
                    if (httpMessage.Contains("/sendreply.htm"))
                    {
                        try
                        {
                            // The reply text runs from "message=" up to the first space. In a
                            // request line this is the space before the HTTP version. Only %20 is
                            // decoded, so "On%20my%20way" becomes "On my way" while other escapes
                            // such as %2C stay as written.
                            xMessage = GetStringInBetween("message=", " ", httpMessage, false, false)[0];
                            xMessage = xMessage.Replace("%20", " ");

                        }
                        catch (Exception exc) { }
                        string htmldata = "";
                        // xMessage is overwritten with the reply text, but the rowguid and
                        // extensions still come from the loaded record.
                        htmldata = SC.ReplyText(xRowguid, xMessage, xFromext, xToext);
                        response = SC.GetHTTPHeader(htmldata) + htmldata;
                    }
                    if (httpMessage.Contains("/forward.htm"))
                    {
                        string htmldata = "";
                        htmldata = SC.PMSendForward(xRowguid, xMessage, xPrompt, xTitle, xFromext, xFromname, xToext);
                        response = SC.GetHTTPHeader(htmldata) + htmldata;
                    }
                    // Both /clearforward.htm and /forwardremove.htm call AckForward with the same
                    // six loaded fields.
                    if (httpMessage.Contains("/clearforward.htm"))
                    {
                        string htmldata = "";
                        htmldata = SC.AckForward(xRowguid, xMessage, xFromext, xToext, xTitle, xPrompt);
                        response = SC.GetHTTPHeader(htmldata) + htmldata;
                    }
                    if (httpMessage.Contains("/forwardremove.htm"))
                    {
                        string htmldata = "";
                        htmldata = SC.AckForward(xRowguid, xMessage, xFromext, xToext, xTitle, xPrompt);
                        response = SC.GetHTTPHeader(htmldata) + htmldata;
                    }
                    if (httpMessage.Contains("/parkfor.htm"))
                    {
                        string htmldata = "";
                        // The directory number and name from the loaded record go to PFSend
                        // together with the sender fields.
                        htmldata = SC.PFSend(xRowguid, xMessage, xPrompt, xTitle, xDirectorynumber, xDirectoryname, xFromext, xFromname);
                        response = SC.GetHTTPHeader(htmldata) + htmldata;
                    }
                    if (httpMessage.Contains("/pullpark.htm"))
                    {
                        string htmldata = "";
                        // xFromext is passed in two argument positions, with xToext last.
                        htmldata = SC.PullPark(xRowguid, xTitle, xDirectoryname, xDirectorynumber, xFromname, xFromext, xPrompt, xFromext, xToext);
                        response = SC.GetHTTPHeader(htmldata) + htmldata;
                    }
                    if (httpMessage.Contains("/unpark.htm"))
                    {
                        string htmldata = "";
                        string dial = "";
                        try
                        {
                            // The number runs from "dial=" up to the next '&'. Only %20 is turned
                            // into a space.
                            dial = GetStringInBetween("dial=", "&", httpMessage, false, false)[0];
                            dial = dial.Replace("%20", " ");
                        }
                        catch (Exception exc) { }
                        htmldata = SC.SendDial(dial);
                        response = SC.GetHTTPHeader(htmldata) + htmldata;
                        // After the dial page is built, a PARKCLEAR message is inserted through
                        // MPF, not SC. For record values To 2001 "Front", From 1001 "Lobby" and
                        // directory 5550100 "Caller", the body reads "TO:2001 Front", "FROM:1001
                        // Lobby", "CID:5550100 Caller" on three lines.
                        MPF.PMInsertMessage(xToext, xToname, xFromext, xFromname, "", "Call Has Been UnParked", "TO:" + xToext + " " + xToname + "\r\nFROM:" + xFromext + " " + xFromname + "\r\nCID:" + xDirectorynumber + " " + xDirectoryname, "Call UnParked", xDirectoryname, xDirectorynumber, "", "PARKCLEAR");
                    }
                    // Alert pages act only when the DIAlert key base64-decodes to exactly "Alert".
                    // Otherwise, or if anything in the try throws, response stays empty and an
                    // empty reply is sent.
                    if (httpMessage.Contains("/alerton.htm"))
                    {
                        try
                        {
                            if (MPF.base64Decode(MPF.GetKey("DIAlert"))=="Alert")
                            {

                                string htmldata = "";
                                string ext = GetStringInBetween("ext=", "&", httpMessage, false, false)[0];
                                xMessage = GetStringInBetween("msg=", "&", httpMessage, false, false)[0];
                                xMessage = xMessage.Replace("%20", " ");

                                // An ext value that starts with "SEP" is replaced by the extension
                                // MPF.getEXTforSEP maps it to. Any other value is used as given.
                                if (ext.StartsWith("SEP"))
                                {
                                    ext = MPF.getEXTforSEP(ext);
                                }
                                // The SQL is built as text. Each single quote in the message and
                                // the extension is doubled so that it stays inside its string
                                // literal, turning "Don't" into "Don''t". The null-coalescing
                                // guard lets a null result from getEXTforSEP become an empty
                                // exten.
                                MPF.RunSQLScript(MPF.PServerIP, MPF.PServerUser, MPF.PServerPassword, "RALTAVIO", "update status_table set status='ALERT', notes='" + xMessage.Replace("'", "''") + "', returndate='' where exten='" + (ext ?? "").Replace("'", "''") + "'");

                                htmldata = SC.AckAlert("", "Alert has been enabled", ext, ext);

                                response = SC.GetHTTPHeader(htmldata) + htmldata;
                            }
                        }
                        catch (Exception exc){}
                    }
                    if (httpMessage.Contains("/alertoff.htm"))
                    {
                        try
                        {
                            if (MPF.base64Decode(MPF.GetKey("DIAlert")) == "Alert")
                            {

                                string htmldata = "";
                                string ext = GetStringInBetween("ext=", "&", httpMessage, false, false)[0];
                                xMessage = GetStringInBetween("msg=", "&", httpMessage, false, false)[0];
                                xMessage = xMessage.Replace("%20", " ");

                                if (ext.StartsWith("SEP"))
                                {
                                    ext = MPF.getEXTforSEP(ext);
                                }
                                // Turning the alert off blanks status, notes and returndate for
                                // the extension. The msg parameter is still read but not used in
                                // the SQL.
                                MPF.RunSQLScript(MPF.PServerIP, MPF.PServerUser, MPF.PServerPassword, "RALTAVIO", "update status_table set status='', notes='', returndate='' where exten='" + (ext ?? "").Replace("'", "''") + "'");

                                htmldata = SC.AckAlert("", "Alert has been disabled", ext, ext);

                                response = SC.GetHTTPHeader(htmldata) + htmldata;
                            }
                        }
                        catch (Exception exc) { }
                    }
                    if (httpMessage.Contains("/alerttoggle.htm"))
                    {
                        try
                        {
                            if (MPF.base64Decode(MPF.GetKey("DIAlert")) == "Alert")
                            {

                                string htmldata = "";
                                string ext = GetStringInBetween("ext=", "&", httpMessage, false, false)[0];
                                xMessage = GetStringInBetween("msg=", "&", httpMessage, false, false)[0];
                                xMessage = xMessage.Replace("%20", " ");

                                if (ext.StartsWith("SEP"))
                                {
                                    ext = MPF.getEXTforSEP(ext);
                                }
                                // The toggle reads the current status first. Any value other than
                                // exactly "ALERT", including an empty one, switches the alert on;
                                // "ALERT" switches it off.
                                string estatus = MPF.getUserStatus(ext);
                                if (estatus!="ALERT")
                                {
                                    MPF.RunSQLScript(MPF.PServerIP, MPF.PServerUser, MPF.PServerPassword, "RALTAVIO", "update status_table set status='ALERT', notes='" + xMessage.Replace("'", "''") + "', returndate='' where exten='" + (ext ?? "").Replace("'", "''") + "'");

                                    htmldata = SC.AckAlert("", "Alert has been enabled", ext, ext);

                                    response = SC.GetHTTPHeader(htmldata) + htmldata;
                                }
                                else
                                {
                                    MPF.RunSQLScript(MPF.PServerIP, MPF.PServerUser, MPF.PServerPassword, "RALTAVIO", "update status_table set status='', notes='', returndate='' where exten='" + (ext ?? "").Replace("'", "''") + "'");

                                    htmldata = SC.AckAlert("", "Alert has been disabled", ext, ext);

                                    response = SC.GetHTTPHeader(htmldata) + htmldata;
                                }
                            }
                        }
                        catch (Exception ex) { }
                    }
                    if (httpMessage.Contains("/dial.htm"))
                    {
                        string htmldata = "";
                        string dial = "";
                        try
                        {
                            dial = GetStringInBetween("dial=", "&", httpMessage, false, false)[0];
                            dial = dial.Replace("%20", " ");
                        }
                        catch (Exception exc) { }
                        // This is the same dial-page path as /unpark.htm, but without inserting
                        // the PARKCLEAR message.
                        htmldata = SC.SendDial(dial);
                        response = SC.GetHTTPHeader(htmldata) + htmldata;
                    }
                    if (httpMessage.Contains("/decline.htm"))
                    {
                        string htmldata = "";
                        // The caller identity is passed as the directory number and name joined by
                        // one space.
                        htmldata = SC.DeclinePark(xRowguid, (xDirectorynumber + " " + xDirectoryname), xFromext, xToext);
                        response = SC.GetHTTPHeader(htmldata) + htmldata;
                    }
                    if (httpMessage.Contains("/viewparkedcalls.htm"))
                    {
                        string htmldata = "";
                        string name = "";
                        try
                        {
                            name = GetStringInBetween("name=", "&", httpMessage, false, false)[0];
                            name = name.Replace("%20", " ");
                        }
                        catch (Exception exc) { }
                        // The name parameter is always passed through getEXTforSEP. There is no
                        // StartsWith("SEP") check here, unlike the alert pages.
                        htmldata = SC.DisplayParkedCalls(MPF.getEXTforSEP(name));
                        response = SC.GetHTTPHeader(htmldata) + htmldata;
                    }
                    if (httpMessage.Contains("/parkclear.htm"))
                    {
                        string htmldata = "";
                        // This builds the same page as /newmessage.htm, from the same loaded
                        // fields.
                        htmldata = SC.PMSendText(xRowguid, xMessage, xPrompt, xTitle, xFromext, xFromname, xToext);
                        response = SC.GetHTTPHeader(htmldata) + htmldata;
                    }
                    if (httpMessage.Contains("/mainmenu.htm"))
                    {
                        string htmldata = "";
                        string ext = "";
                        // An explicit ext= parameter is used directly. Otherwise the name=
                        // parameter is mapped through getEXTforSEP.
                        if (httpMessage.Contains("ext="))
                        {
                            ext = GetStringInBetween("ext=", "&", httpMessage, false, false)[0];
                        }
                        else
                        {

                            try
                            {
                                // When locale= is present, name= is taken as one of several query
                                // parameters ending at '&'. Otherwise it is assumed to end the
                                // query and stop at the space before the HTTP version.
                                if (httpMessage.Contains("locale="))
                                {
                                    xMessage = GetStringInBetween("name=", "&", httpMessage, false, false)[0];
                                    xMessage = xMessage.Replace("%20", " ");
                                }
                                else
                                {
                                    xMessage = GetStringInBetween("name=", " ", httpMessage, false, false)[0];
                                    xMessage = xMessage.Replace("%20", " ");
                                }

                            }
                            catch (Exception exc) { }

                            ext = MPF.getEXTforSEP(xMessage);
                        }
                        // An empty extension only triggers a log of the full request. The menu is
                        // still built with the empty value.
                        if (string.IsNullOrEmpty(ext))
                        {
                            MPF.report_error(httpMessage);
                        }
                        htmldata = SC.MainMenu(ext);
                        response = SC.GetHTTPHeader(htmldata) + htmldata;
                    }
                    if (httpMessage.Contains("/userstatus.htm"))
                    {
                        string htmldata = "";

                        try
                        {
                            // xMessage is reused here to hold the ext parameter, not a message
                            // text.
                            xMessage = GetStringInBetween("ext=", "&", httpMessage, false, false)[0];
                            xMessage = xMessage.Replace("%20", " ");

                        }
                        catch (Exception exc) { }


                        htmldata = SC.ChangeStatusMenu(xMessage);
                        response = SC.GetHTTPHeader(htmldata) + htmldata;
                    }
                    if (httpMessage.Contains("/setstatus.htm"))
                    {
                        string htmldata = "";
                        // If reading the status parameter throws, the default status "IN" is what
                        // gets passed on.
                        string status = "IN";

                        try
                        {
                            xMessage = GetStringInBetween("ext=", "&", httpMessage, false, false)[0];
                            xMessage = xMessage.Replace("%20", " ");

                        }
                        catch (Exception exc) { }
                        try
                        {
                            // Unlike the ext value, status is not %20-decoded.
                            status = GetStringInBetween("status=", "&", httpMessage, false, false)[0];
                        }
                        catch (Exception exc) { }


                        htmldata = SC.ChangeStatus(xMessage, status);
                        response = SC.GetHTTPHeader(htmldata) + htmldata;
                    }

                    if (httpMessage.Contains("/searchAD.htm"))
                    {
                        string htmldata = "";
                        string ext = "";
                        try
                        {
                            ext = GetStringInBetween("ext=", "&", httpMessage, false, false)[0];

                        }
                        catch (Exception exc) { }
                        htmldata = SC.SearchAD(ext);
                        response = SC.GetHTTPHeader(htmldata) + htmldata;
                    }
                    if (httpMessage.Contains("/displayAD.htm"))
                    {
                        string htmldata = "";
                        string ext = "";
                        try
                        {
                            // The display pages take the search text from "message=" to the next
                            // space, the same way /sendreply.htm does, and the ext value up to the
                            // next '&'.
                            xMessage = GetStringInBetween("message=", " ", httpMessage, false, false)[0];
                            xMessage = xMessage.Replace("%20", " ");

                        }
                        catch (Exception exc) { }
                        try
                        {
                            ext = GetStringInBetween("ext=", "&", httpMessage, false, false)[0];

                        }
                        catch (Exception exc) { }

                        htmldata = SC.DisplayAD(ext, xMessage);
                        response = SC.GetHTTPHeader(htmldata) + htmldata;
                    }
                    if (httpMessage.Contains("/searchAB.htm"))
                    {
                        string htmldata = "";
                        string ext = "";
                        try
                        {
                            ext = GetStringInBetween("ext=", "&", httpMessage, false, false)[0];

                        }
                        catch (Exception exc) { }
                        htmldata = SC.SearchAB(ext);
                        response = SC.GetHTTPHeader(htmldata) + htmldata;
                    }
                    if (httpMessage.Contains("/displayAB.htm"))
                    {
                        string htmldata = "";
                        string ext = "";
                        try
                        {
                            xMessage = GetStringInBetween("message=", " ", httpMessage, false, false)[0];
                            xMessage = xMessage.Replace("%20", " ");

                        }
                        catch (Exception exc) { }
                        try
                        {
                            ext = GetStringInBetween("ext=", "&", httpMessage, false, false)[0];

                        }
                        catch (Exception exc) { }
                        htmldata = SC.DisplayAB(ext, xMessage);
                        response = SC.GetHTTPHeader(htmldata) + htmldata;
                    }
                    try
                    {
                        // HTTP replies skip encryption and the 100 ms pause used for tag replies.
                        // Closing makes the loop's next Read throw and end the loop.
                        byte[] resptoBytes = System.Text.Encoding.ASCII.GetBytes(response);
                        clientStream.Write(resptoBytes, 0, resptoBytes.Length);
                        clientStream.Flush();
                        
                        clientStream.Close();
                    }
                    catch (Exception ex)
                    {
                        StackTrace st = new StackTrace(ex, true);
                        MPF.report_error("SocketHandleClientComm: An Error was trapped in BOC Tapi Service.\r\n" + st.GetFrame(0).GetMethod().Name + "\r\n" + ex.Message.ToString() + "Line: " + st.GetFrame(0).GetFileLineNumber() + "Column: " + st.GetFrame(0).GetFileColumnNumber());
                    }
                }
                else
                {
                    // Text that is neither a tag request nor contains "GET " is logged in full.
                    // The stream is then closed, so the next Read ends the loop.
                    MPF.report_error("Unknown Msg Received: " + data);
                    clientStream.Close();
                }
            }

            // This is reached only after the loop breaks, and it releases the client socket,
            // whatever state the stream was left in.
            tcpClient.Close();

        }

    }
}
