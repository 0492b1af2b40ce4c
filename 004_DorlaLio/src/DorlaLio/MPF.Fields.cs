/*
 * Holds the static settings and shared lists of the partial MPF class, several small data-holder
 * classes, and two routines that copy CRM records into the globalab_table address book.
 * getCRMtoGABContacts and getCRMtoGABAccounts follow the same steps: call InitCRM, fetch the
 * records for a search letter, delete that category's rows whose name starts with the letter, then
 * insert one row per record. If the CRMCleanNumbers key is "1", phone numbers are first rewritten
 * through newphone. Every text value passes through SqlText before it is concatenated into the
 * SQL. Encrypt and Decrypt wrap StringCipher with a fixed passphrase and return an empty string
 * when it throws.
 */
namespace DorlaLio
{
    using System;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.Linq;
    using Microsoft.Win32;
    using PhoneNumbers;
    using DR;
    using BridgeCrm;

    partial class MPF
    {

        /// <summary>
        /// Groups an extension, a SEP string and a partition name; allPartition below holds a list
        /// of these.
        /// </summary>
        public class UserPartition
        {
            private string _SEP;
            private string _Ext;
            private string _Part;

            /// <summary>
            /// The arguments come in the order ext, sep, part, which differs from the property
            /// order, so SEP is set from the second argument; callers that pass them in property
            /// order would swap Ext and SEP.
            /// </summary>
            public UserPartition(string ext, string sep, string part)
            {
                this.SEP = sep;
                this.Ext = ext;
                this.Part = part;
            }

            public string SEP
            {
                get
                {
                    return _SEP;
                }
                set
                {
                    _SEP = value;
                }
            }
            public string Ext
            {
                get
                {
                    return _Ext;
                }
                set
                {
                    _Ext = value;
                }
            }
            public string Part
            {
                get
                {
                    return _Part;
                }
                set
                {
                    _Part = value;
                }
            }
        }

        /// <summary>
        /// These fields are static and shared by all code in the partial class. Most booleans start
        /// false; only NotifiyonFailedMessage, LDAPExactPhone and ADGetContacts start true.
        /// </summary>
        public static bool ProgClosing = false;
        public static bool OperationPending = false;
        public static bool RALTAVIODebugMode = false;
        public static bool NoLocalCIDUpdates = false;
        /// <summary>
        /// Counter that starts at zero and is held in a plain int field.
        /// </summary>
        public static int OperationsSkpped = 0;
        public static bool ForwardInternal = false;
        public static bool NightlyRestart = false;
        /// <summary>
        /// Starts empty, unlike EmergencyNumber below, which has a default.
        /// </summary>
        public static string Email911 = "";
        /// <summary>
        /// Default directory attribute name, held in a field so it can be replaced; LDAPPhotoField
        /// and LdapCustomField below follow the same pattern.
        /// </summary>
        public static String IpPhoneField = "ipphone";
        public static String CUPSJid = "";
        public static String CUPSPassword = "";
        public static string CUPSJidType = "";
        /// <summary>
        /// This switch is a string rather than a bool, so it must be compared against "0" or "1"
        /// text, the same way CRMCleanNumbers is tested below; ProxyEnabled and LDAPPhotos work the
        /// same way.
        /// </summary>
        public static string UseCUPS = "0";
        public static List<string> UpdateRequestsSent = new List<string>();
        public static bool AXLisPart = false;
        public static string AXLPart = "20928402398523098234";
        /// <summary>
        /// Filled with UserPartition entries; it starts empty.
        /// </summary>
        public static List<UserPartition> allPartition = new List<UserPartition>();
        public static bool ExtensionPrepend = false;
        public static string ExtensionPrependString = "";
        public static bool EnablePhoneMessages = false;
        public static bool PMessagesRunning = false;
        public static bool TAPMessagesRunning = false;
        public static string PMUser = "";
        public static string PMPassword = "";
        public static string PMServer = "";
        public static string ProxyEnabled = "0";
        public static string ProxyServer = "";
        public static string ProxyPort = "";
        public static string ProxyUser = "";
        public static string ProxyPassword = "";
        public static string ProxyDomain = "";
        public static string LDAPPhotos = "0";
        public static string LDAPPhotoField = "jpegPhoto";
        /// <summary>
        /// Default emergency number, kept as a string so it can be compared directly with dialed
        /// digits.
        /// </summary>
        public static string EmergencyNumber = "911";
        public static List<string> meetmeArray = new List<string>();
        public static List<CurrentDeviceInfo> CurrentDevices = new List<CurrentDeviceInfo>();
        public static List<CurrentLineInfo> CurrentLines = new List<CurrentLineInfo>();
        public static bool NotifiyonFailedMessage = true;
        public static string InternationalDialCode = "";
        public static string InternationalIgnore = "";
        public static bool EnableSockets = false;
        /// <summary>
        /// The socket port is a string, not an int, so it has to be parsed before it can be used as
        /// a number.
        /// </summary>
        public static string SocketPort = "18675";
        public static string LdapCustomField = "info";
        public static bool ADSearching = false;
        public static bool GroupPagingEnabled = false;
        public static string SocketHttpAddress = "";
        public static bool LDAPExactPhone = true;
        public static bool LDAPGetDisabled = false;
        public static bool UseAXLForward = false;
        public static bool EnableRedirect = false;
        public static bool NoPageOnPhone = false;
        public static bool HlogStatusGather = false;
        public static string JidPrepend = "";
        public static bool EnableExtensionMobility = false;
        public static bool PhoneMessageDebug = false;
        public static bool ADGetContacts = true;
        public static string CUCMVer = "CUCM:DB ver=7.0";
        public static string CUCMAXLAPI = "http://www.cisco.com/AXL/API/7.0";
        public static bool LogAXL = false;
        /// <summary>
        /// Ten comma-separated default labels, the same count as the custom1 to custom10 columns
        /// that the insert statements below fill with empty strings.
        /// </summary>
        public static string GABCustoms = "Column 1,Column 2,Column 3,Column 4,Column 5,Column 6,Column 7,Column 8,Column 9,Column 10";
        public static List<PrimaryPhone> PrimaryPhones = new List<PrimaryPhone>();
        public static bool NegotiateTSP = false;
        public static bool IgnorePlusOnDial = false;
        public static bool DoNotFillCallsTable = false;
        public static List<string> CallsCreated = new List<string>();
        public static bool XMPPPictures = false;
        public static List<string> ConsultCalls = new List<string>();
        public static string PSession = "";
        public static List<string> ActiveUsers = new List<string>();
        public static List<string> PresenceLog = new List<string>();
        public static List<string> VLANGroups = new List<string>();
        public static List<string> DialMatchNumbers = new List<string>();
        public static List<string> SentDialMatch = new List<string>();
        public static List<string> EMPhoneSEPs = new List<string>();
        public static List<multiClusterClass> AllClusterList = new List<multiClusterClass>();
        public static string LastSocketAllCalls = "";
        public static string LastSocketMCCalls = "";
        public static string LastJsonAllCalls = "";
        public static bool EnableMultiCluser = false;
        public static bool isStopping = false;
        public static bool v2xmppmode = false;
        public static bool phonedndtopmost = false;
        public static bool hasScreenPop = false;
        public static bool SecureSocket = false;
        public static string updateReason = "Windows Updates";
        /// <summary>
        /// Opened with write access once, when MPF's static fields are initialised.
        /// RegistryKey.OpenSubKey returns null when the key does not exist, so users must check for
        /// null. If opening throws, for example for lack of rights, the exception surfaces as a
        /// TypeInitializationException on the first use of MPF.
        /// </summary>
        public static RegistryKey MyRegKey = Registry.LocalMachine.OpenSubKey(@"Software\IxteRex\BOCServer", true);
        public static int NumberofErrors = 0;
        /// <summary>
        /// Filled with PopClass entries; it starts empty.
        /// </summary>
        public static List<PopClass> popClients = new List<PopClass>();

        /// <summary>
        /// Status record for one cluster: name, address and port as strings, last and average cycle
        /// as strings, the date of the last cycle, a running cycle count held as long, and the last
        /// result text.
        /// </summary>
        public class multiClusterClass
        {
            private string name;
            private string ip;
            private string port;
            private string lastcycle;
            private string avgcycle;
            private DateTime lastdate;
            private long cycles;
            private string lastresult;

            public multiClusterClass(string name, string ip, string port, string lastcycle, string avgcycle, DateTime lastdate, long cycles, string lastresult)
            {
                this.Name = name;
                this.Ip = ip;
                this.Port = port;
                this.Lastcycle = lastcycle;
                this.Avgcycle = avgcycle;
                this.Lastdate = lastdate;
                this.Cycles = cycles;
                this.Lastresult = lastresult;
            }

            public string Name
            {
                get
                {
                    return name;
                }
                set
                {
                    name = value;
                }
            }

            public string Ip
            {
                get
                {
                    return ip;
                }
                set
                {
                    ip = value;
                }
            }

            public string Port
            {
                get
                {
                    return port;
                }
                set
                {
                    port = value;
                }
            }

            public string Lastcycle
            {
                get
                {
                    return lastcycle;
                }
                set
                {
                    lastcycle = value;
                }
            }

            public string Avgcycle
            {
                get
                {
                    return avgcycle;
                }
                set
                {
                    avgcycle = value;
                }
            }

            public DateTime Lastdate
            {
                get
                {
                    return lastdate;
                }
                set
                {
                    lastdate = value;
                }
            }

            public long Cycles
            {
                get
                {
                    return cycles;
                }
                set
                {
                    cycles = value;
                }
            }

            public string Lastresult
            {
                get
                {
                    return lastresult;
                }
                set
                {
                    lastresult = value;
                }
            }
        }

        /// <summary>
        /// Plain five-part postal address. The constructor stores the values as given and does not
        /// check or reformat them.
        /// </summary>
        public class GEOAddress
        {
            private string addr;
            private string city;
            private string state;
            private string zip;
            private string country;

            public GEOAddress(string addr, string city, string state, string zip, string country)
            {
                this.Addr = addr;
                this.City = city;
                this.State = state;
                this.Zip = zip;
                this.Country = country;
            }

            public string Addr
            {
                get
                {
                    return addr;
                }
                set
                {
                    addr = value;
                }
            }

            public string City
            {
                get
                {
                    return city;
                }
                set
                {
                    city = value;
                }
            }

            public string State
            {
                get
                {
                    return state;
                }
                set
                {
                    state = value;
                }
            }

            public string Zip
            {
                get
                {
                    return zip;
                }
                set
                {
                    zip = value;
                }
            }

            public string Country
            {
                get
                {
                    return country;
                }
                set
                {
                    country = value;
                }
            }
        }

        /// <summary>
        /// Snapshot of one device's extension, display name, do-not-disturb, forward and
        /// new-voicemail state. The three state values are strings, so callers compare text rather
        /// than booleans.
        /// </summary>
        public class CurrentDeviceInfo
        {
            private string _Ext;
            private string _Name;
            private string _DND;
            private string _FWD;
            private string _VMNew;

            public CurrentDeviceInfo(string ext, string name, string dnd, string fwd, string vmnew)
            {
                this.Ext = ext;
                this.Name = name;
                this.DND = dnd;
                this.FWD = fwd;
                this.VMNew = vmnew;
            }
            public string Ext
            {
                get
                {
                    return _Ext;
                }
                set
                {
                    _Ext = value;
                }
            }
            public string Name
            {
                get
                {
                    return _Name;
                }
                set
                {
                    _Name = value;
                }
            }
            public string DND
            {
                get
                {
                    return _DND;
                }
                set
                {
                    _DND = value;
                }
            }
            public string FWD
            {
                get
                {
                    return _FWD;
                }
                set
                {
                    _FWD = value;
                }
            }
            public string VMNew
            {
                get
                {
                    return _VMNew;
                }
                set
                {
                    _VMNew = value;
                }
            }
        }

        /// <summary>
        /// Links a line address to its primary extension and an IP address, all as strings;
        /// CurrentLines holds these.
        /// </summary>
        public class CurrentLineInfo
        {
            private string _Address;
            private string _PriExt;
            private string _IPAddress;

            public CurrentLineInfo(string address, string priext, string ipaddress)
            {
                this.Address = address;
                this.PriExt = priext;
                this.IPAddress = ipaddress;
            }
            public string Address
            {
                get
                {
                    return _Address;
                }
                set
                {
                    _Address = value;
                }
            }
            public string PriExt
            {
                get
                {
                    return _PriExt;
                }
                set
                {
                    _PriExt = value;
                }
            }
            public string IPAddress
            {
                get
                {
                    return _IPAddress;
                }
                set
                {
                    _IPAddress = value;
                }
            }
        }


        /// <summary>
        /// Rebuilds the "Dynamics CRM Contacts" rows for one leading letter. For letter "B",
        /// contacts from getContactsBySearch("B") are fetched, all rows in that category with a
        /// name like 'B%' are deleted, and each contact is inserted again. Because the delete runs
        /// first, calling it twice for the same letter replaces the rows rather than duplicating
        /// them. Errors are logged and never rethrown.
        /// </summary>
        public static void getCRMtoGABContacts(string letter)
        {


            try
            {

                // Fetched once and reused for every contact in the loop.
                PhoneNumberUtil phoneUtil = PhoneNumberUtil.GetInstance();


                // The same category text appears literally in the delete statement below, so both
                // must change together or old rows would no longer be removed.
                string category = "Dynamics CRM Contacts";

                // InitCRM runs before myCrm is used for the search.
                InitCRM();
                List<Contact> contacts = myCrm.getContactsBySearch(letter);
                // The letter goes through SqlText, and the delete runs before any insert.
                RunSQLScript("delete from globalab_table where category = 'Dynamics CRM Contacts' and name like '" + SqlText(letter) + "%'",true);
                // If the search returned null, Count throws here, and the outer catch logs the
                // error before any rows are inserted.
                report_info("CRM Contacts to add (" + letter + "): " + contacts.Count.ToString());
                // Declared once and reset at the top of every pass, so a value from one contact
                // can never leak into the next contact's row.
                string primaryphone = "";
                string name = "";
                string company = "";
                string email = "";
                string email2 = "";
                string addr1 = "";
                string addr2 = "";
                string city = "";
                string state = "";
                string zip = "";
                string country = "";
                string firstname = "";
                string lastname = "";
                string title = "";
                string department = "";
                string ipphone = "";
                string mobile = "";
                string home = "";
                string pager = "";
                string fax = "";
                string manager = "";
                string office = "";
                string location = "";
                string notes = "";
                foreach (Contact c in contacts)
                {

                    primaryphone = "";
                    name = "";
                    company = "";
                    email = "";
                    email2 = "";
                    addr1 = "";
                    addr2 = "";
                    city = "";
                    state = "";
                    zip = "";
                    country = "";
                    firstname = "";
                    lastname = "";
                    title = "";
                    department = "";
                    ipphone = "";
                    mobile = "";
                    home = "";
                    pager = "";
                    fax = "";
                    manager = "";
                    office = "";
                    location = "";
                    notes = "";


                    // Per-contact guard: if one contact fails, the error is logged and the loop
                    // moves on to the next contact.
                    try
                    {
                        // Each read has its own empty catch, so a property that throws leaves only
                        // that field as "". A property that returns null is later turned into ""
                        // by SqlText.
                        try { primaryphone = c.Telephone1; } catch { }
                        // Name-like fields go through Dlib.SafeSubstring with a start of 0 and a
                        // length argument of 49; notes use 100. Phone numbers, emails, state, zip
                        // and country are copied as they are.
                        try { name = Dlib.SafeSubstring(c.FullName,0,49); } catch { }
                        try { company = Dlib.SafeSubstring(c.Company, 0, 49); } catch { }
                        try { email = c.EMailAddress1; } catch { }
                        try { email2 = c.EMailAddress2; } catch { }
                        try { addr1 = Dlib.SafeSubstring(c.Address1_Line1, 0, 49); } catch { }
                        try { addr2 = Dlib.SafeSubstring(c.Address1_Line2, 0, 49); } catch { }
                        try { city = Dlib.SafeSubstring(c.Address1_City, 0, 49); } catch { }
                        try { state = c.Address1_StateOrProvince; } catch { }
                        try { zip = c.Address1_PostalCode; } catch { }
                        try { country = c.Address1_Country; } catch { }
                        try { firstname = Dlib.SafeSubstring(c.FirstName, 0, 49); } catch { }
                        try { lastname = Dlib.SafeSubstring(c.LastName, 0, 49); } catch { }
                        try { title = Dlib.SafeSubstring(c.JobTitle, 0, 49); } catch { }
                        try { department = Dlib.SafeSubstring(c.Department, 0, 49); } catch { }
                        // The ipphone column is filled from Business2 and home from Home2.
                        try { ipphone = c.Business2; } catch { }
                        try { mobile = c.MobilePhone; } catch { }
                        try { home = c.Home2; } catch { }
                        try { pager = c.Pager; } catch { }
                        try { fax = c.Fax; } catch { }
                        try { manager = Dlib.SafeSubstring(c.ManagerName, 0, 49); } catch { }
                        // office repeats the Company value, so company and office are the same for
                        // contacts.
                        try { office =Dlib.SafeSubstring( c.Company, 0, 49); } catch { }
                        // Joins latitude and longitude with a comma. ToString uses the current
                        // culture, so 47.6 and -122.3 give "47.6,-122.3" under en-US but
                        // "47,6,-122,3" where the comma is the decimal separator.
                        try { location = c.Address1_Latitude.ToString() + "," + c.Address1_Longitude.ToString(); } catch { }
                        try { notes = Dlib.SafeSubstring(c.Description, 0, 100); } catch { }

                        // Cleaning has its own guard, so a failure here is logged but the row is
                        // still inserted. If newphone throws on mobile, primaryphone and ipphone
                        // are already rewritten while the remaining numbers keep their raw values.
                        try
                        {
                            // The key is read again for each contact, not once per call.
                            if (GetKey("CRMCleanNumbers") == "1")
                            {
                                // Each number is passed to newphone together with the contact's
                                // country and the shared PhoneNumberUtil.
                                primaryphone = newphone(primaryphone, phoneUtil, country);
                                ipphone = newphone(ipphone, phoneUtil, country);
                                mobile = newphone(mobile, phoneUtil, country);
                                home = newphone(home, phoneUtil, country);
                                pager = newphone(pager, phoneUtil, country);
                                fax = newphone(fax, phoneUtil, country);
                            }
                        }
                        catch (Exception e)
                        {
                            // Passing true collects file and line data. GetFrame(0) is the frame
                            // that threw, and GetFileLineNumber returns 0 when no symbol data is
                            // available.
                            StackTrace trace = new StackTrace(e, true);


                            report_error("getCRMtoGAB: An Error was trapped in BOC LICC Service.\r\n" + trace.GetFrame(0).GetMethod().Name + "\r\n" + e.Message.ToString() + "Line: " + trace.GetFrame(0).GetFileLineNumber() + "Column: " + trace.GetFrame(0).GetFileColumnNumber());
                        }





                        // The column list and the value list must stay in the same order: 25
                        // mapped fields, ten empty custom columns and updated set to 1, for 36
                        // columns in total.
                        RunSQLScript("insert into globalab_table (primaryphone,name,category,company,email,email2,addr1,addr2,city,state,zip,country,firstname,lastname,title,department,ipphone,mobile,home,pager,fax,manager,office,location,notes,custom1,custom2,custom3,custom4,custom5,custom6,custom7,custom8,custom9,custom10,updated) values ('" + SqlText(primaryphone) + "','" + SqlText(name) + "','" + SqlText(category) + "','" + SqlText(company) + "','" + SqlText(email) + "','" + SqlText(email2) + "','" + SqlText(addr1) + "','" + SqlText(addr2) + "','" + SqlText(city) + "','" + SqlText(state) + "','" + SqlText(zip) + "','" + SqlText(country) + "','" + SqlText(firstname) + "','" + SqlText(lastname) + "','" + SqlText(title) + "','" + SqlText(department) + "','" + SqlText(ipphone) + "','" + SqlText(mobile) + "','" + SqlText(home) + "','" + SqlText(pager) + "','" + SqlText(fax) + "','" + SqlText(manager) + "','" + SqlText(office) + "','" + SqlText(location) + "','" + SqlText(notes) + "','','','','','','','','','','',1)",true);


                    }
                    catch (Exception e)
                    {
                        StackTrace trace = new StackTrace(e, true);


                        report_error("getCRMtoGAB: An Error was trapped in BOC LICC Service.\r\n" + trace.GetFrame(0).GetMethod().Name + "\r\n" + e.Message.ToString() + "Line: " + trace.GetFrame(0).GetFileLineNumber() + "Column: " + trace.GetFrame(0).GetFileColumnNumber());
                    }
                }

            }
            catch (Exception e)
            {
                // Reached when InitCRM, the search or the delete fails. Only the message is
                // logged, with no stack details, and no rows are inserted.
                report_error("getCRMtoGAB: An Error was trapped in BOC LICC Service.\r\n" + e.Message.ToString());
            }
        }


        /// <summary>
        /// Same delete-then-insert flow as getCRMtoGABContacts, but for accounts, under the
        /// "Dynamics CRM Accounts" category and its own delete statement.
        /// </summary>
        public static void getCRMtoGABAccounts(string letter)
        {


            try
            {

                PhoneNumberUtil phoneUtil = PhoneNumberUtil.GetInstance();


                // Must match the literal in the delete statement below.
                string category = "Dynamics CRM Accounts";

                InitCRM();
                List<Account> accounts = myCrm.getAccountsBySearch(letter);
                RunSQLScript("delete from globalab_table where category = 'Dynamics CRM Accounts' and name like '" + SqlText(letter) + "%'",true);
                report_info("CRM Accounts to add (" + letter + "): " + accounts.Count.ToString());
                string primaryphone = "";
                string name = "";
                string company = "";
                string email = "";
                string email2 = "";
                string addr1 = "";
                string addr2 = "";
                string city = "";
                string state = "";
                string zip = "";
                string country = "";
                string firstname = "";
                string lastname = "";
                string title = "";
                string department = "";
                string ipphone = "";
                string mobile = "";
                string home = "";
                string pager = "";
                string fax = "";
                string manager = "";
                string office = "";
                string location = "";
                string notes = "";
                // Variables are reset at the top of each pass so one account's values never carry
                // into the next account's row.
                foreach (Account c in accounts)
                {

                    primaryphone = "";
                    name = "";
                    company = "";
                    email = "";
                    email2 = "";
                    addr1 = "";
                    addr2 = "";
                    city = "";
                    state = "";
                    zip = "";
                    country = "";
                    firstname = "";
                    lastname = "";
                    title = "";
                    department = "";
                    ipphone = "";
                    mobile = "";
                    home = "";
                    pager = "";
                    fax = "";
                    manager = "";
                    office = "";
                    location = "";
                    notes = "";



					// Per-account guard: one bad account is logged and skipped without stopping
					// the loop.
					try
					{
						try { primaryphone = c.Telephone1; } catch { }
						// The account Name fills three columns: name, company and office.
						try { name = Dlib.SafeSubstring(c.Name, 0, 49); } catch { }
						try { company = Dlib.SafeSubstring(c.Name, 0, 49); } catch { }
						try { email = c.EMailAddress1; } catch { }
						try { email2 = c.EMailAddress2; } catch { }
						try { addr1 = Dlib.SafeSubstring(c.Address1_Line1, 0, 49); } catch { }
						try { addr2 = Dlib.SafeSubstring(c.Address1_Line2, 0, 49); } catch { }
						try { city = Dlib.SafeSubstring(c.Address1_City, 0, 49); } catch { }
						try { state = c.Address1_StateOrProvince; } catch { }
						try { zip = c.Address1_PostalCode; } catch { }
						try { country = c.Address1_Country; } catch { }
						// firstname holds the primary contact's name. If reading
						// PrimaryContactId.Name throws, its catch leaves firstname empty.
						try { firstname = Dlib.SafeSubstring(c.PrimaryContactId.Name, 0, 49); } catch { }
						// lastname, department, home, pager and manager are always empty for
						// accounts; they are assigned only to keep the same column set as
						// contacts.
						try { lastname = ""; } catch { }
						// The title column carries the account's website address.
						try { title = Dlib.SafeSubstring(c.WebSiteURL, 0, 49); } catch { }
						try { department = ""; } catch { }
						// Telephone2 goes to the ipphone column and Telephone3 to mobile.
						try { ipphone = c.Telephone2; } catch { }
						try { mobile = c.Telephone3; } catch { }
						try { home = ""; } catch { }
						try { pager = ""; } catch { }
						try { fax = c.Fax; } catch { }
						try { manager = ""; } catch { }
						try { office = Dlib.SafeSubstring(c.Name, 0, 49); } catch { }

						try { location = c.Address1_Latitude.ToString() + "," + c.Address1_Longitude.ToString(); } catch { }
						try { notes = Dlib.SafeSubstring(c.Description, 0, 100); } catch { }

						// When cleaning is on, the empty home and pager values are also passed
						// through newphone.
						try
						{
							if (GetKey("CRMCleanNumbers") == "1")
							{
								primaryphone = newphone(primaryphone, phoneUtil, country);
								ipphone = newphone(ipphone, phoneUtil, country);
								mobile = newphone(mobile, phoneUtil, country);
								home = newphone(home, phoneUtil, country);
								pager = newphone(pager, phoneUtil, country);
								fax = newphone(fax, phoneUtil, country);
							}
						}
						catch (Exception e)
						{
							StackTrace trace = new StackTrace(e, true);


							// Uses the same "getCRMtoGAB" prefix as the contacts method, so the
							// log text alone does not show which of the two methods failed.
							report_error("getCRMtoGAB: An Error was trapped in BOC LICC Service.\r\n" + trace.GetFrame(0).GetMethod().Name + "\r\n" + e.Message.ToString() + "Line: " + trace.GetFrame(0).GetFileLineNumber() + "Column: " + trace.GetFrame(0).GetFileColumnNumber());
						}



						// Same 36-column insert as for contacts, with updated set to 1.
						RunSQLScript("insert into globalab_table (primaryphone,name,category,company,email,email2,addr1,addr2,city,state,zip,country,firstname,lastname,title,department,ipphone,mobile,home,pager,fax,manager,office,location,notes,custom1,custom2,custom3,custom4,custom5,custom6,custom7,custom8,custom9,custom10,updated) values ('" + SqlText(primaryphone) + "','" + SqlText(name) + "','" + SqlText(category) + "','" + SqlText(company) + "','" + SqlText(email) + "','" + SqlText(email2) + "','" + SqlText(addr1) + "','" + SqlText(addr2) + "','" + SqlText(city) + "','" + SqlText(state) + "','" + SqlText(zip) + "','" + SqlText(country) + "','" + SqlText(firstname) + "','" + SqlText(lastname) + "','" + SqlText(title) + "','" + SqlText(department) + "','" + SqlText(ipphone) + "','" + SqlText(mobile) + "','" + SqlText(home) + "','" + SqlText(pager) + "','" + SqlText(fax) + "','" + SqlText(manager) + "','" + SqlText(office) + "','" + SqlText(location) + "','" + SqlText(notes) + "','','','','','','','','','','',1)",true);

					}
					catch (Exception e)
					{
						StackTrace trace = new StackTrace(e, true);


						report_error("getCRMtoGAB: An Error was trapped in BOC LICC Service.\r\n" + trace.GetFrame(0).GetMethod().Name + "\r\n" + e.Message.ToString() + "Line: " + trace.GetFrame(0).GetFileLineNumber() + "Column: " + trace.GetFrame(0).GetFileColumnNumber());
					}
                }

            }
            catch (Exception e)
            {
                // Catches failures of InitCRM, the search or the delete; only the message is
                // logged.
                report_error("getCRMtoGAB: An Error was trapped in BOC LICC Service.\r\n" + e.Message.ToString());
            }
        }


        /// <summary>
        /// Returns "" for null and doubles each single quote, so O'Brien becomes O''Brien and fits
        /// inside the quoted SQL literals built above. No other characters are changed.
        /// </summary>
        private static string SqlText(string value)
        {
            return value == null ? "" : value.Replace("'", "''");
        }


        /// <summary>
        /// Runs StringCipher.Encrypt with a fixed passphrase. Any exception is swallowed and "" is
        /// returned, so callers should treat an empty result as a failure.
        /// </summary>
        public static String Encrypt(String s)
        {
            string result = "";

            try
            {
                result = StringCipher.Encrypt(s, "CIPHER_PASSPHRASE_PLACEHOLDER");
            }
            catch
            {

            }

            return result;
        }


        /// <summary>
        /// Must use the same passphrase as Encrypt, or the text will not decrypt. Any exception is
        /// swallowed and "" is returned, so corrupt input and empty input both come back as "".
        /// </summary>
        public static String Decrypt(String s)
        {
            string result = "";

            try
            {
                result = StringCipher.Decrypt(s, "CIPHER_PASSPHRASE_PLACEHOLDER");
            }
            catch
            {

            }

            return result;
        }


        /// <summary>
        /// Pairs a SEP string with its primary extension; PrimaryPhones holds a list of these.
        /// </summary>
        public class PrimaryPhone
        {
            private string sep;
            private string priext;

            public PrimaryPhone(string sep, string priext)
            {
                this.Sep = sep;
                this.Priext = priext;
            }

            public string Sep
            {
                get
                {
                    return sep;
                }
                set
                {
                    sep = value;
                }
            }

            public string Priext
            {
                get
                {
                    return priext;
                }
                set
                {
                    priext = value;
                }
            }
        }

        /// <summary>
        /// Holds a SEP string with the IP address and port, both as strings, that go with it;
        /// popClients holds a list of these.
        /// </summary>
        public class PopClass
        {
            private string sep;
            private string ip;
            private string port;

            public PopClass(string sep, string ip, string port)
            {
                this.Sep = sep;
                this.Ip = ip;
                this.Port = port;
            }

            public string Sep
            {
                get
                {
                    return sep;
                }
                set
                {
                    sep = value;
                }
            }

            public string Ip
            {
                get
                {
                    return ip;
                }
                set
                {
                    ip = value;
                }
            }

            public string Port
            {
                get
                {
                    return port;
                }
                set
                {
                    port = value;
                }
            }
        }
    }
}
