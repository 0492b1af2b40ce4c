/*
 * Loads the service's settings from the HKLM Software\IxteRex\BOCServer registry key and seeds any
 * value that is missing. It first resets the per-run AXL session and counter values. It then walks
 * a long, fixed list of value names: each absent name gets a default string, and many values are
 * then copied into properties on MPF. Flags count as enabled only for the exact string "1", with
 * one exception noted below. Password-like values and the DI* flags are stored base64-encoded. A
 * few later steps depend on earlier ones, such as EnableSockets, the CUPSJidType migration and
 * NoReboot, and the method ends by flushing the key.
 */
#region Namespace Includes

#region System Includes
using System;
using System.Data;
using System.Data.SqlClient;
using System.DirectoryServices;
using System.Diagnostics;
using System.ServiceProcess;
using System.Windows.Forms;
using agsXMPP;
using Microsoft.Win32;
using System.Linq;
using System.Security.Principal;
using System.Net.NetworkInformation;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Net.Mail;
using System.Xml.Serialization;
#endregion System Includes

#endregion Namespace Includes
namespace DorlaLio
{
    public partial class RALTAVIOTapiService : System.ServiceProcess.ServiceBase
    {
        #region Functions

        /// <summary>
        /// Any value already present keeps its stored text, and only absent names get defaults. The
        /// exceptions are values this method rewrites on every call or under a condition: the
        /// session pairs, the two counters, DBWarnSize, EnableSockets, CUPSJidType, CIDHistoryDays,
        /// NoReboot and the three AutoAssignPhones sub-keys.
        /// </summary>
        void RegistryCheck()
        {
            // MyRegKey is a class field, so the handle opened here is reused by later calls and by
            // the rest of the partial class. CreateSubKey opens the key if it exists or creates
            // it, and it needs write access to HKEY_LOCAL_MACHINE.
            if (MyRegKey == null)
            {
                MyRegKey = Registry.LocalMachine.CreateSubKey("Software\\IxteRex\\BOCServer");
            }
            try
            {
                // Blanks all four numbered R/S session pairs on every call, whatever they held
                // before. If one write throws, the rest of this block is skipped and the exception
                // is swallowed.
                MyRegKey.SetValue("AXLSession1R", "");
                MyRegKey.SetValue("AXLSession1S", "");
                MyRegKey.SetValue("AXLSession2R", "");
                MyRegKey.SetValue("AXLSession2S", "");
                MyRegKey.SetValue("AXLSession3R", "");
                MyRegKey.SetValue("AXLSession3S", "");
                MyRegKey.SetValue("AXLSession4R", "");
                MyRegKey.SetValue("AXLSession4S", "");
            }
            catch { }

            try
            {
                // Both AXL counters restart at the text "0" on every call. Like every value in
                // this method, they are stored as strings rather than DWORDs.
                MyRegKey.SetValue("AXLErrorCount", "0");
                MyRegKey.SetValue("AXLSuccessCount", "0");

            }
            catch { }
            // RegistryKey.GetValue returns null only when the name is absent, so this test chooses
            // between reading and seeding. An existing empty string counts as present. From here
            // on most calls sit outside any try, so a registry exception escapes RegistryCheck and
            // the Flush at the end is not reached.
            if (MyRegKey.GetValue("ServerType") != null)
            {
                MPF.PServerType = MyRegKey.GetValue("ServerType").ToString();
            }
            else
            {
                // An absent ServerType is the only condition that sets MPF.PFirstRun, and this
                // method never sets it back to false.
                MPF.PFirstRun = true;
                MyRegKey.SetValue("ServerType", "MSSQL");
                // The value is read back from the registry after seeding instead of the literal
                // being assigned. This keeps the MPF property equal to what the key now holds, and
                // the same write-then-read pattern recurs throughout.
                MPF.PServerType = MyRegKey.GetValue("ServerType").ToString();
            }
            if (MyRegKey.GetValue("ServerIP") != null)
            {
                MPF.PServerIP = MyRegKey.GetValue("ServerIP").ToString();
            }
            else
            {
                MyRegKey.SetValue("ServerIP", "127.0.0.1");
                MPF.PServerIP = MyRegKey.GetValue("ServerIP").ToString();
            }
            if (MyRegKey.GetValue("ServerUser") != null)
            {
                MPF.PServerUser = MyRegKey.GetValue("ServerUser").ToString();
            }
            else
            {
                MyRegKey.SetValue("ServerUser", "sa");
                MPF.PServerUser = MyRegKey.GetValue("ServerUser").ToString();
            }
            if (MyRegKey.GetValue("ServerPassword") != null)
            {
                //DO NOT ENCRYPT HERE....ALREADY ENCRYPTED... "You cannot encrypt an already encrypted item"
                MPF.PServerPassword = MPF.base64Decode( MyRegKey.GetValue("ServerPassword").ToString());
            }
            else
            {
                // Encodes the default before storing it and then decodes it straight back. On the
                // first run the property therefore receives the same plain text as on any later
                // run.
                MyRegKey.SetValue("ServerPassword", MPF.base64Encode("PLACEHOLDER_PASSWORD"));
                MPF.PServerPassword = MPF.base64Decode(MyRegKey.GetValue("ServerPassword").ToString());
            }
            // CompanyName, ProductKey and the SMTP, Debug, Restart and DeviceFilter values below
            // are only seeded here and are not copied into MPF by this method.
            if (MyRegKey.GetValue("CompanyName") == null)
            {
                MyRegKey.SetValue("CompanyName", "Not Entered");
            }
            if (MyRegKey.GetValue("ProductKey") == null)
            {
                MyRegKey.SetValue("ProductKey", "Not Entered");
            }

            if (MyRegKey.GetValue("SMTPServer") == null)
            {
                MyRegKey.SetValue("SMTPServer", "");
            }

            if (MyRegKey.GetValue("SMTPUser") == null)
            {
                MyRegKey.SetValue("SMTPUser", "");
            }
            if (MyRegKey.GetValue("SMTPPassword") == null)
            {
                MyRegKey.SetValue("SMTPPassword", "");
            }
            if (MyRegKey.GetValue("SMTPFrom") == null)
            {
                MyRegKey.SetValue("SMTPFrom", "");
            }
            if (MyRegKey.GetValue("SMTPPort") == null)
            {
                MyRegKey.SetValue("SMTPPort", "25");
            }
            if (MyRegKey.GetValue("SMTPSSL") == null)
            {
                MyRegKey.SetValue("SMTPSSL", "0");
            }
            if (MyRegKey.GetValue("SMTPFrom911") == null)
            {
                MyRegKey.SetValue("SMTPFrom911", "");
            }

            if (MyRegKey.GetValue("Debug") == null)
            {
                MyRegKey.SetValue("Debug", "0");
            }

            if (MyRegKey.GetValue("Restart") == null)
            {
                // Restart defaults to a single space, not an empty string, so string.IsNullOrEmpty
                // reports it as non-empty.
                MyRegKey.SetValue("Restart", " ");
            }

            if (MyRegKey.GetValue("DeviceFilter") == null)
            {
                MyRegKey.SetValue("DeviceFilter", "Cisco");
            }

            // When ParkTimeOut is missing, "60" is written but MPF.PParkTimeout is not assigned on
            // this call. The property keeps its previous value until a later call finds the
            // registry value present. VMPrepend and Email911 below behave the same way.
            if (MyRegKey.GetValue("ParkTimeOut") == null)
            {
                MyRegKey.SetValue("ParkTimeOut", "60");
            }
            else
            {
                MPF.PParkTimeout = MyRegKey.GetValue("ParkTimeOut").ToString();
            }



            if (MyRegKey.GetValue("VMPrepend") == null)
            {
                MyRegKey.SetValue("VMPrepend", "*");
            }
            else
            {
                //CUPS QUEUEING SUITE UPDATES VMPREPEND;
                //ONLY WHEN NOT NULL                                                            ;
                MPF.PVMPrepend = MyRegKey.GetValue("VMPrepend").ToString();

            }

            if (MyRegKey.GetValue("DialForOutside") == null)
            {
                MyRegKey.SetValue("DialForOutside", "");
            }

            if (MyRegKey.GetValue("DialForInside") == null)
            {
                MyRegKey.SetValue("DialForInside", "");
            }
            if (MyRegKey.GetValue("RunNightCalls") == null)
            {
                MyRegKey.SetValue("RunNightCalls", "0");
            }
            if (MyRegKey.GetValue("UseLDAP") == null)
            {
                MyRegKey.SetValue("UseLDAP", "0");
            }

            if (MyRegKey.GetValue("ADDomainName") == null)
            {
                MyRegKey.SetValue("ADDomainName", "yourdomain.com");
            }
            if (MyRegKey.GetValue("ADUser") == null)
            {
                MyRegKey.SetValue("ADUser", "administrator");
            }
            if (MyRegKey.GetValue("ADPassword") == null)
            {
                // Follows the same base64 storage convention as ServerPassword, but nothing is
                // decoded into MPF here.
                MyRegKey.SetValue("ADPassword", MPF.base64Encode("Password")); 
            }
            if (MyRegKey.GetValue("ADFQDN") == null)
            {
                MyRegKey.SetValue("ADFQDN", "yourserver.yourdomain.com");
            }
            if (MyRegKey.GetValue("ADLDAPTail") == null)
            {
                MyRegKey.SetValue("ADLDAPTail", "DC=yourdomain,DC=com");
            }
            if (MyRegKey.GetValue("NoLocalCIDUpdates") == null)
            {
                MyRegKey.SetValue("NoLocalCIDUpdates", "0");
            }
            // ForwardInternal is assigned in both directions. Only the exact text "1" gives true,
            // so values such as "true" or " 1" give false.
            if (MyRegKey.GetValue("ForwardInternal") == null)
            {
                MyRegKey.SetValue("ForwardInternal", "0");
                MPF.ForwardInternal = false;
            }
            else
            {
                if (MyRegKey.GetValue("ForwardInternal").ToString() == "1")
                {
                    MPF.ForwardInternal = true;
                }
                else
                {
                    MPF.ForwardInternal = false;
                }
            }
            // When NightlyRestart is missing, the registry gets "0" but MPF.NightlyRestart is not
            // touched on this call. It keeps whatever value it had.
            if (MyRegKey.GetValue("NightlyRestart") == null)
            {
                MyRegKey.SetValue("NightlyRestart", "0");

            }
            else
            {
                if (MyRegKey.GetValue("NightlyRestart").ToString() == "1")
                {
                    MPF.NightlyRestart = true;
                }
                else
                {
                    MPF.NightlyRestart = false;
                }

            }
            if (MyRegKey.GetValue("Email911") == null)
            {
                MyRegKey.SetValue("Email911", "");
            }
            else
            {
                MPF.Email911 = MyRegKey.GetValue("Email911").ToString();
            }
            //New Settings Added for CallManager
            if (MyRegKey.GetValue("CMEnableAXL") == null)
            {
                // The CallManager values below (CMEnableAXL through LDAPField) are seeded only.
                // None of them is copied into MPF by this method.
                MyRegKey.SetValue("CMEnableAXL", "1");
            }
            if (MyRegKey.GetValue("CMUpdateType") == null)
            {
                MyRegKey.SetValue("CMUpdateType", "Name Only");
            }
            if (MyRegKey.GetValue("CMAXLNameFormat") == null)
            {
                MyRegKey.SetValue("CMAXLNameFormat", "LAST, FIRST");
            }
            if (MyRegKey.GetValue("CMServer") == null)
            {
                MyRegKey.SetValue("CMServer", "127.0.0.1");
            }
            if (MyRegKey.GetValue("CMUser") == null)
            {
                MyRegKey.SetValue("CMUser", "BOC-Admin");
            }
            if (MyRegKey.GetValue("CMPassword") == null)
            {
                // CMPassword is stored encoded like the other passwords.
                MyRegKey.SetValue("CMPassword", MPF.base64Encode("PLACEHOLDER_PASSWORD"));
            }
            if (MyRegKey.GetValue("RemoveDevices") == null)
            {
                MyRegKey.SetValue("RemoveDevices", "1");
            }
            if (MyRegKey.GetValue("LDAPNameOnly") == null)
            {
                MyRegKey.SetValue("LDAPNameOnly", "1");
            }
            if (MyRegKey.GetValue("LDAPField") == null)
            {
                MyRegKey.SetValue("LDAPField", "DEPARTMENT");
            }
            if (MyRegKey.GetValue("LDAPIPPhoneField") == null)
            {
                // Both branches set MPF.IpPhoneField. In the missing case the property gets the
                // same literal that is written, "ipphone".
                MyRegKey.SetValue("LDAPIPPhoneField", "ipphone");
                MPF.IpPhoneField = "ipphone";

            }
            else
            {
                MPF.IpPhoneField = MyRegKey.GetValue("LDAPIPPhoneField").ToString();
            }
            // LDAPCustomField has to be settled before the migration block reads it with ToString.
            // Because it always exists by then, that read cannot hit a null value from an absent
            // name.
            if (MyRegKey.GetValue("LDAPCustomField") == null)
            {
                MyRegKey.SetValue("LDAPCustomField", "info");
                MPF.LdapCustomField = "info";
            }
            else
            {
                MPF.LdapCustomField = MyRegKey.GetValue("LDAPCustomField").ToString();
            }

            // From UseCUPS onward the pattern is to seed the value if missing and then always copy
            // it into MPF. The property is therefore set on every call, including the first.
            if (MyRegKey.GetValue("UseCUPS") == null)
            {
                MyRegKey.SetValue("UseCUPS", "0");
            }
            MPF.UseCUPS = MyRegKey.GetValue("UseCUPS").ToString();
            if (MyRegKey.GetValue("CUPSJid") == null)
            {
                MyRegKey.SetValue("CUPSJid", "you@yourdomain.com");
            }
            MPF.CUPSJid = MyRegKey.GetValue("CUPSJid").ToString();
            if (MyRegKey.GetValue("CUPSPassword") == null)
            {
                MyRegKey.SetValue("CUPSPassword", MPF.base64Encode("password"));
            }
            // The CUPS password is decoded like the server password, so MPF.CUPSPassword holds
            // plain text while the registry holds base64.
            MPF.CUPSPassword = MPF.base64Decode(MyRegKey.GetValue("CUPSPassword").ToString());
            if (MyRegKey.GetValue("CUPSJidType") == null)
            {
                MyRegKey.SetValue("CUPSJidType", "LDAP EMAIL");
            }
            MPF.CUPSJidType = MyRegKey.GetValue("CUPSJidType").ToString();
            //v1006-->1007 migration action, take LDAP EMAIL and set to User Principal name
            //in case field has been changed to UPN from Email
#region v1006-->1007 TEMP MIGRATION TO NEW UPN SYSTEM
            try
            {
                // Only the exact pair CUPSJidType "LDAP EMAIL" with LDAPCustomField
                // "userPrincipalName" is rewritten, to "USER PRINCIPAL NAME" in both the registry
                // and MPF.CUPSJidType. After the rewrite the condition no longer matches, so later
                // calls leave the value alone. Any other combination, for example "LDAP EMAIL"
                // with "info", is unchanged.
                if (MyRegKey.GetValue("CUPSJidType").ToString() == "LDAP EMAIL" &&
                       MyRegKey.GetValue("LDAPCustomField").ToString() == "userPrincipalName")
                {
                    //set to new setting:
                    MyRegKey.SetValue("CUPSJidType", "USER PRINCIPAL NAME");
                    MPF.CUPSJidType = MyRegKey.GetValue("CUPSJidType").ToString();
                }
            }
            catch { }
#endregion 
            if (MyRegKey.GetValue("AXLisPart") == null)
            {
                MyRegKey.SetValue("AXLisPart", "0");
            }
            // The seed just above guarantees the value exists, so ToString here cannot meet null.
            if (MyRegKey.GetValue("AXLisPart").ToString() == "1")
            {
                MPF.AXLisPart = true;
            }
            else
            {
                MPF.AXLisPart = false;
            }

            if (MyRegKey.GetValue("AXLPart") == null)
            {
                MyRegKey.SetValue("AXLPart", "None");
            }
            // The default is the literal word "None", not an empty string, so code comparing
            // against "" would treat it as a set value.
            MPF.AXLPart = MyRegKey.GetValue("AXLPart").ToString();


            // The DI* flags store the base64 encoding of "FALSE" rather than plain "0"/"1".
            // Comparisons against them must use the encoded or decoded form, not "0".
            if (MyRegKey.GetValue("DIMedical") == null)
            {
                MyRegKey.SetValue("DIMedical", MPF.base64Encode("FALSE"));
            }
            if (MyRegKey.GetValue("DIPaging") == null)
            {
                MyRegKey.SetValue("DIPaging", MPF.base64Encode("FALSE"));
            }
            if (MyRegKey.GetValue("DIOnPage") == null)
            {
                MyRegKey.SetValue("DIOnPage", MPF.base64Encode("FALSE"));
            }
            if (MyRegKey.GetValue("DIPopScreen") == null)
            {
                MyRegKey.SetValue("DIPopScreen", MPF.base64Encode("FALSE"));
            }
            if (MyRegKey.GetValue("DIAlert") == null)
            {
                MyRegKey.SetValue("DIAlert", MPF.base64Encode("FALSE"));
            }
            if (MyRegKey.GetValue("OnPageField") == null)
            {
                MyRegKey.SetValue("OnPageField", "Pager");
            }
            if (MyRegKey.GetValue("ExtensionPrepend") == null)
            {
                MyRegKey.SetValue("ExtensionPrepend", "0");
            }
            if (MyRegKey.GetValue("ExtensionPrependString") == null)
            {
                MyRegKey.SetValue("ExtensionPrependString", "#");
            }
            // Both ExtensionPrepend values are seeded above, so these reads always find a value.
            // Only "1" enables the prepend, and the string itself defaults to "#".
            if (MyRegKey.GetValue("ExtensionPrepend").ToString() == "1")
            {
                MPF.ExtensionPrepend = true;
            }
            else
            {
                MPF.ExtensionPrepend = false;
            }
            MPF.ExtensionPrependString = MyRegKey.GetValue("ExtensionPrependString").ToString();
            if (MyRegKey.GetValue("AXLPollTimer") == null)
            {
                MyRegKey.SetValue("AXLPollTimer", "10");
            }
            if (MyRegKey.GetValue("CCMAdminUser") == null)
            {
                MyRegKey.SetValue("CCMAdminUser", "BOC-Risport");
            }
            if (MyRegKey.GetValue("CCMAdminPassword") == null)
            {
                MyRegKey.SetValue("CCMAdminPassword", MPF.base64Encode("PLACEHOLDER_PASSWORD"));
            }
            if (MyRegKey.GetValue("EnablePhoneMessages") == null)
            {
                MyRegKey.SetValue("EnablePhoneMessages", "0");
            }
            // This flag is inverted compared with the others: anything except the exact text "0"
            // enables phone messages, e.g. "1", "2" or "". Enabling also writes EnableSockets =
            // "1" and sets MPF.EnableSockets. The EnableSockets check further down therefore finds
            // "1" regardless of its earlier setting.
            if (MyRegKey.GetValue("EnablePhoneMessages").ToString() == "0")
            {
                MPF.EnablePhoneMessages = false;
            }
            else
            {
                MPF.EnablePhoneMessages = true;
                MPF.EnableSockets = true;
                MyRegKey.SetValue("EnableSockets", "1");
            }

            if (MyRegKey.GetValue("PhoneParkForSound") == null)
            {
                MyRegKey.SetValue("PhoneParkForSound", "chime.raw");
            }
            if (MyRegKey.GetValue("Phone911Sound") == null)
            {
                MyRegKey.SetValue("Phone911Sound", "chime.raw");
            }
            if (MyRegKey.GetValue("PhoneForwardSound") == null)
            {
                MyRegKey.SetValue("PhoneForwardSound", "chime.raw");
            }

            if (MyRegKey.GetValue("EnablePhoneMessagesSecure") == null)
            {
                MyRegKey.SetValue("EnablePhoneMessagesSecure", "0");
            }


            if (MyRegKey.GetValue("XMLPhoneMCIP") == null)
            {
                MyRegKey.SetValue("XMLPhoneMCIP", "224.8.6.75");
            }

            if (MyRegKey.GetValue("ProxyEnabled") == null)
            {
                MyRegKey.SetValue("ProxyEnabled", "0");
            }
            // Proxy settings are copied as raw strings. ProxyPort stays the text "8080" and is not
            // parsed here.
            MPF.ProxyEnabled = MyRegKey.GetValue("ProxyEnabled").ToString();

            if (MyRegKey.GetValue("ProxyServer") == null)
            {
                MyRegKey.SetValue("ProxyServer", "127.0.0.1");
            }
            MPF.ProxyServer = MyRegKey.GetValue("ProxyServer").ToString();

            if (MyRegKey.GetValue("ProxyPort") == null)
            {
                MyRegKey.SetValue("ProxyPort", "8080");
            }
            MPF.ProxyPort = MyRegKey.GetValue("ProxyPort").ToString();

            if (MyRegKey.GetValue("ProxyUser") == null)
            {
                MyRegKey.SetValue("ProxyUser", "");
            }
            MPF.ProxyUser = MyRegKey.GetValue("ProxyUser").ToString();

            if (MyRegKey.GetValue("ProxyDomain") == null)
            {
                MyRegKey.SetValue("ProxyDomain", "");
            }
            MPF.ProxyDomain = MyRegKey.GetValue("ProxyDomain").ToString();

            if (MyRegKey.GetValue("ProxyPassword") == null)
            {
                MyRegKey.SetValue("ProxyPassword", MPF.base64Encode("password"));
            }

            // The proxy password is decoded into plain text for MPF.ProxyPassword, like the other
            // stored passwords.
            MPF.ProxyPassword = MPF.base64Decode(MyRegKey.GetValue("ProxyPassword").ToString());
            if (MyRegKey.GetValue("LDAPPhotos") == null)
            {
                MyRegKey.SetValue("LDAPPhotos", "1");
            }
            MPF.LDAPPhotos = MyRegKey.GetValue("LDAPPhotos").ToString();

            if (MyRegKey.GetValue("LDAPPhotoField") == null)
            {
                MyRegKey.SetValue("LDAPPhotoField", "jpegPhoto");
            }
            MPF.LDAPPhotoField = MyRegKey.GetValue("LDAPPhotoField").ToString();

            if (MyRegKey.GetValue("EmergencyNumber") == null)
            {
                MyRegKey.SetValue("EmergencyNumber", "911");
            }
            MPF.EmergencyNumber = MyRegKey.GetValue("EmergencyNumber").ToString();
            if (MyRegKey.GetValue("EmergencyMessage") == null)
            {
                MyRegKey.SetValue("EmergencyMessage", "Emergency Call Dialed");
            }

            if (MyRegKey.GetValue("LDAPDigitsToStrip") == null)
            {
                MyRegKey.SetValue("LDAPDigitsToStrip", "0");
            }

            if (MyRegKey.GetValue("NameTimerInterval") == null)
            {
                MyRegKey.SetValue("NameTimerInterval", "18");
            }
            if (MyRegKey.GetValue("NotifyPM") == null)
            {
                MyRegKey.SetValue("NotifyPM", "0");
            }
            // NotifyPM feeds MPF.NotifiyonFailedMessage, assigned in both directions, with only
            // "1" giving true.
            if (MyRegKey.GetValue("NotifyPM").ToString() == "1")
            {
                MPF.NotifiyonFailedMessage = true;
            }
            else
            {
                MPF.NotifiyonFailedMessage = false;
            }

            if (MyRegKey.GetValue("InternationalDialCode") == null)
            {
                // The default is a single space, so the dial code counts as present even though it
                // holds no digits.
                MyRegKey.SetValue("InternationalDialCode", " ");
            }
            MPF.InternationalDialCode = MyRegKey.GetValue("InternationalDialCode").ToString();

            if (MyRegKey.GetValue("InternationalIgnore") == null)
            {
                MyRegKey.SetValue("InternationalIgnore", "+1");
            }
            MPF.InternationalIgnore = MyRegKey.GetValue("InternationalIgnore").ToString();

            if (MyRegKey.GetValue("EnableSockets") == null)
            {
                MyRegKey.SetValue("EnableSockets", "1");
            }
            // This branch only sets MPF.EnableSockets to true. A "0" leaves the property as it
            // was, which includes true if EnablePhoneMessages enabled it above.
            if (MyRegKey.GetValue("EnableSockets").ToString() == "1")
            {
                MPF.EnableSockets = true;
            }

            if (MyRegKey.GetValue("SocketPort") == null)
            {
                MyRegKey.SetValue("SocketPort", "18675");
            }
            // SocketPort is kept as a string, default "18675", and is not validated as a port
            // number here.
            MPF.SocketPort = MyRegKey.GetValue("SocketPort").ToString();

            if (MyRegKey.GetValue("ADSearching") == null)
            {
                MyRegKey.SetValue("ADSearching", "0");
            }
            // ADSearching, LDAPGetDisabled, UseAXLForward, EnableExtensionMobility,
            // NoGroupPageOnPhone, PhoneMessageDebug, ADGetContacts, LogAXLErrors and
            // HLOGStatusGather only ever set their MPF flag to true in this method. A stored "0"
            // leaves the existing value in place.
            if (MyRegKey.GetValue("ADSearching").ToString() == "1")
            {
                MPF.ADSearching = true;
            }
            if (MyRegKey.GetValue("LDAPExactPhone") == null)
            {
                MyRegKey.SetValue("LDAPExactPhone", "1");
            }
            // Unlike the flags listed above, LDAPExactPhone is assigned both ways and defaults to
            // enabled ("1").
            if (MyRegKey.GetValue("LDAPExactPhone").ToString() == "1")
            {
                MPF.LDAPExactPhone = true;
            }
            else
            {
                MPF.LDAPExactPhone = false;
            }
            if (MyRegKey.GetValue("LDAPGetDisabled") == null)
            {
                MyRegKey.SetValue("LDAPGetDisabled", "0");
            }
            if (MyRegKey.GetValue("LDAPGetDisabled").ToString() == "1")
            {
                MPF.LDAPGetDisabled = true;
            }
            if (MyRegKey.GetValue("BackupServerIP") == null)
            {
                MyRegKey.SetValue("BackupServerIP", "0.0.0.0");
            }
            if (MyRegKey.GetValue("AutoAssignPhonesSEP") == null)
            {
                MyRegKey.SetValue("AutoAssignPhonesSEP", "0");
            }
            if (MyRegKey.GetValue("AutoAssignPhonesCSF") == null)
            {
                MyRegKey.SetValue("AutoAssignPhonesCSF", "0");
            }
            if (MyRegKey.GetValue("AutoAssignPhonesANA") == null)
            {
                MyRegKey.SetValue("AutoAssignPhonesANA", "0");
            }
            if (MyRegKey.GetValue("AutoAssignPhones") == null)
            {
                MyRegKey.SetValue("AutoAssignPhones", "0");
            }
            // AutoAssignPhones acts as a master switch. When it is "1", all three SEP/CSF/ANA
            // sub-keys are overwritten with "1" on every call, even if one was set to "0" by
            // itself. When it is "0", the sub-keys keep their stored values.
            if (MyRegKey.GetValue("AutoAssignPhones").ToString() == "1")
            {
                MyRegKey.SetValue("AutoAssignPhonesSEP", "1");
                MyRegKey.SetValue("AutoAssignPhonesCSF", "1");
                MyRegKey.SetValue("AutoAssignPhonesANA", "1");
            }
            if (MyRegKey.GetValue("UseAXLForward") == null)
            {
                MyRegKey.SetValue("UseAXLForward", "0");
            }
            if (MyRegKey.GetValue("UseAXLForward").ToString() == "1")
            {
                MPF.UseAXLForward = true;
            }
            if (MyRegKey.GetValue("AllGroup") == null)
            {
                MyRegKey.SetValue("AllGroup", "All");
            }
            // Also catches a value that exists but is empty, e.g. "" becomes "All". ToString is
            // safe because the block above guarantees the name exists.
            if (string.IsNullOrEmpty(MyRegKey.GetValue("AllGroup").ToString()))
            {
                MyRegKey.SetValue("AllGroup", "All");
            }
            #region CIDHISTORYDAYS CONTROL,  SET TO 14 IF EMPTY
            // CIDHistoryDays takes two different defaults: a missing value becomes "60", while an
            // existing empty value becomes "14".
            if (MyRegKey.GetValue("CIDHistoryDays") == null)
            {
                MyRegKey.SetValue("CIDHistoryDays", "60");
            }
            if (string.IsNullOrEmpty(MyRegKey.GetValue("CIDHistoryDays").ToString()))
            {
                MyRegKey.SetValue("CIDHistoryDays", "14");
                if (MPF.GetKey("CIDHistoryDays") == "0")
                {
                    MyRegKey.SetValue("CIDHistoryDays", "3");
                }
                if (Convert.ToInt32(MPF.GetKey("CIDHistoryDays")) > 365)
                {
                    MyRegKey.SetValue("CIDHistoryDays", "30");
                }
            }
            //BACK FROM 180 TO 60 IN SEPTEMBER 2016
            try
            {
                // Compares the clock's month and year with fixed values. Only inside that window
                // does a stored "180" become "60", and any other date or value is left unchanged.
                if (System.DateTime.Now.Month == 9)
                {
                    if (System.DateTime.Now.Year == 2016
                            && MPF.GetKey("CIDHistoryDays") == "180") //set to 60 only one time when 180
                    {
                        MPF.SetKey("CIDHistoryDays", "60");
                    }
                }
            }
            catch { }
            #endregion

            if (MyRegKey.GetValue("ChatHistoryDays") == null)
            {
                MyRegKey.SetValue("ChatHistoryDays", "18000");
            }
            // ChatHistoryDays is treated the same way whether missing or empty: both cases end up
            // as "18000".
            if (string.IsNullOrEmpty(MyRegKey.GetValue("ChatHistoryDays").ToString()))
            {
                MyRegKey.SetValue("ChatHistoryDays", "18000");
            }

            if (MyRegKey.GetValue("EnableRedirect") == null)
            {
                MyRegKey.SetValue("EnableRedirect", "0");
            }
            if (MyRegKey.GetValue("NoGroupPageOnPhone") == null)
            {
                MyRegKey.SetValue("NoGroupPageOnPhone", "0");
            }
            if (MyRegKey.GetValue("EnableExtensionMobility") == null)
            {
                MyRegKey.SetValue("EnableExtensionMobility", "0");
            }
            if (MyRegKey.GetValue("EnableExtensionMobility").ToString() == "1")
            {
                MPF.EnableExtensionMobility = true;
            }
            if (MyRegKey.GetValue("NoGroupPageOnPhone").ToString() == "1")
            {
                MPF.NoPageOnPhone = true;
            }
            if (MyRegKey.GetValue("JidPrepend") == null)
            {
                MyRegKey.SetValue("JidPrepend", "");
            }
            // Trim removes surrounding whitespace before the value reaches MPF, e.g. " ab "
            // becomes "ab". The registry keeps the untrimmed text.
            try
            {
                MPF.JidPrepend = MyRegKey.GetValue("JidPrepend").ToString().Trim();
            }
            catch { }
            if (MyRegKey.GetValue("PhoneMessageDebug") == null)
            {
                MyRegKey.SetValue("PhoneMessageDebug", "0");
            }
            if (MyRegKey.GetValue("PhoneMessageDebug").ToString() == "1")
            {
                MPF.PhoneMessageDebug = true;
            }
            //ADGetContacts
            if (MyRegKey.GetValue("ADGetContacts") == null)
            {
                MyRegKey.SetValue("ADGetContacts", "1");
            }
            if (MyRegKey.GetValue("ADGetContacts").ToString() == "1")
            {
                MPF.ADGetContacts = true;
            }

            if (MyRegKey.GetValue("LogAXLErrors") == null)
            {
                MyRegKey.SetValue("LogAXLErrors", "0");
            }
            if (MyRegKey.GetValue("LogAXLErrors").ToString() == "1")
            {
                MPF.LogAXL = true;
            }
            try
            {
                if (MyRegKey.GetValue("GABCustom") == null)
                {
                    // The default is a single comma-separated string of ten column labels.
                    // MPF.GABCustoms receives the whole string unsplit, and a failure leaves the
                    // property unchanged.
                    MyRegKey.SetValue("GABCustom", "Column 1,Column 2,Column 3, Column 4,Column 5,Column 6,Column 7,Column 8,Column 9,Column 10");
                }
                MPF.GABCustoms =
                MyRegKey.GetValue("GABCustom").ToString();
            }
            catch { }
            //UpdateTimerStartHour
            try
            {
                if (MyRegKey.GetValue("UpdateTimerStartHour") == null)
                {
                    // UpdateTimerStartHour is seeded as "20" only, and nothing here reads it back
                    // or checks its range.
                    MyRegKey.SetValue("UpdateTimerStartHour", "20");
                }
            }
            catch { }
            if (MyRegKey.GetValue("HLOGStatusGather") == null)
            {
                MyRegKey.SetValue("HLOGStatusGather", "1");
            }
            if (MyRegKey.GetValue("HLOGStatusGather").ToString() == "1")
            {
                MPF.HlogStatusGather = true;
            }
            if (MyRegKey.GetValue("SendParkForOverXMPP") == null)
            {
                MyRegKey.SetValue("SendParkForOverXMPP", "0");
            }

            if (MyRegKey.GetValue("HADataSync") == null)
            {
                MyRegKey.SetValue("HADataSync", "0");
            }
            try
            {
                // Seeding and reading NegotiateTSP sit in separate try blocks. If the seed fails,
                // the later ToString on a null value throws inside its own try and
                // MPF.NegotiateTSP stays unchanged. IgnorePlusOnDial, DoNotFillCallsTable and
                // XMPPPictures follow the same two-step pattern.
                if (MyRegKey.GetValue("NegotiateTSP") == null)
                {
                    MyRegKey.SetValue("NegotiateTSP", "0");
                }
            }
            catch { }
            try
            {
                if (MyRegKey.GetValue("NegotiateTSP").ToString() == "1")
                {
                    MPF.NegotiateTSP = true;
                }
            }
            catch { }

            try
            {
                if (MyRegKey.GetValue("IgnorePlusOnDial") == null)
                {
                    MyRegKey.SetValue("IgnorePlusOnDial", "0");
                }
            }
            catch { }

            try
            {
                if (MyRegKey.GetValue("IgnorePlusOnDial").ToString() == "1")
                {
                    MPF.IgnorePlusOnDial = true;
                }
            }
            catch { }

            try
            {
                if (MyRegKey.GetValue("DoNotFillCallsTable") == null)
                {
                    MyRegKey.SetValue("DoNotFillCallsTable", "0");
                }
            }
            catch { }

            try
            {
                if (MyRegKey.GetValue("DoNotFillCallsTable").ToString() == "1")
                {
                    MPF.DoNotFillCallsTable = true;
                }
            }
            catch { }
            try
            {
                if (MyRegKey.GetValue("XMPPPictures") == null)
                {
                    MyRegKey.SetValue("XMPPPictures", "0");
                }
            }
            catch { }
            try
            {
                if (MyRegKey.GetValue("XMPPPictures").ToString() == "1")
                {
                    MPF.XMPPPictures = true;
                }
            }
            catch { }
            try
            {
                // DisableAllFWD through HuntStatusPerformance are seeded only, each guarded so one
                // failure does not stop the rest.
                if (MyRegKey.GetValue("DisableAllFWD") == null)
                {
                    MyRegKey.SetValue("DisableAllFWD", "0");
                }
            }
            catch { }

            try
            {
                if (MyRegKey.GetValue("DailyADPurge") == null)
                {
                    MyRegKey.SetValue("DailyADPurge", "0");
                }
            }
            catch { }
            //add new parking scheme to dial parks from outside
            try
            {
                if (MyRegKey.GetValue("NewParkScreen") == null)
                {
                    MyRegKey.SetValue("NewParkScreen", "0");
                }
            }
            catch { }
            try
            {
                if (MyRegKey.GetValue("DisableBackups") == null)
                {
                    MyRegKey.SetValue("DisableBackups", "0");
                }
            }
            catch { }
            try
            {
                if (MyRegKey.GetValue("CIDHistoryLevel") == null)
                {//PROD = 0, DEV = 1, USERS = 2
                    MyRegKey.SetValue("CIDHistoryLevel", "USERS");
                }
            }
            catch { }
            try
            {
                if (MyRegKey.GetValue("HuntStatusPerformance") == null)
                {
                    MyRegKey.SetValue("HuntStatusPerformance", "1");
                }
            }
            catch { }

            // Each CheckKey call pairs a value name with a string. Password-type values and DI
            // flags are passed already encoded with MPF.base64Encode, matching the convention
            // above. These calls must run before the GetKey reads of SecureSocket and ProductKey,
            // and before the NoReboot override below.
            CheckKey("SettingsLock", "0");
            CheckKey("SettingsPassword", MPF.base64Encode("PLACEHOLDER_SETTINGS_PASSWORD"));
            CheckKey("DownloadDeployments", "1");
            CheckKey("ParkShow", "");
            CheckKey("OV-LANG", "");
            CheckKey("HideAllGroup", "0");
            CheckKey("DisableLDAPNightFullScan", "0");
            CheckKey("LDAPSsl", "0");
            CheckKey("BackupPhoneConfig", "0");
            CheckKey("DisableAllUpdates", "0");
            CheckKey("DIMC", MPF.base64Encode("FALSE"));
            CheckKey("SocketDefaultIP", "");
            CheckKey("LDAPUseLDS", "0");
            CheckKey("LDAPAddADFromAXL", "1");
            CheckKey("LDAPMaxHour", "24");
            CheckKey("LDAPSearchFilter", "");
            CheckKey("ADNameAppend", "0");
            CheckKey("ADNameAppendField", "sAMAccountName");
            CheckKey("CMEnableAXLEveryMinute", "0");
            CheckKey("PurgeTapiNames", "0");
            CheckKey("NoReboot", "0");
            CheckKey("DICRM", MPF.base64Encode("FALSE"));
            CheckKey("CRMEnabled", "0");
            CheckKey("CRMServer", "https://crm.dynamics.com");
            CheckKey("CRMOrg", "YourOrgName");
            CheckKey("CRMAuth", "ActiveDirectory");
            CheckKey("CRMUser", "user");
            CheckKey("CRMPassword", MPF.base64Encode("password"));
            CheckKey("CRMDomain", "domain");
            CheckKey("CRMCleanNumbers", "0");
            CheckKey("CRMRegion", "US");
            CheckKey("NoTSPRestart", "0");
            CheckKey("SecureSocket", "0");
            CheckKey("VMPilot", "9999");
            // getmyHostName is evaluated on every call because C# evaluates arguments eagerly,
            // even when NodeFQDN already exists.
            CheckKey("NodeFQDN", getmyHostName());
            CheckKey("NodePort", "443");
            CheckKey("NodeFolder", @"C:\BOCDATA\Node");
            CheckKey("NodeFinesse", "0");
            CheckKey("NodeFinesseFQDN", "uccx.mydomain.com");
            CheckKey("NodeFinessePort", "8445");
            CheckKey("NodeFinesseAdminUser", "admin");
            CheckKey("NodeFinesseAdminPwd", MPF.base64Encode("PLACEHOLDER_PASSWORD"));
            CheckKey("NodeDebug", "0");
            CheckKey("NodeUCCXFQDN", "uccx.mydomain.com");
            CheckKey("NodeUCCXPort", "9080");
            CheckKey("NodeSkipDownload", "0");
            CheckKey("ForceTLS12", "0");
            #region EXPERIMENTAL
            try //ONLY FEATURE THAT CAN ONLY BE ENABLED, NOT DISABLED FROM MENU
            {
                // This only sets MPF.SecureSocket to true when the value reads "1"; any other
                // value leaves it unchanged.
                if (MPF.GetKey("SecureSocket") == "1")
                {
                    MPF.SecureSocket = true;
                }
            }
            catch { }

            try //Experimental keys for setting services to not reboot when set
            {
                // The single | is the non-short-circuit OR on bools, so both GetKey calls always
                // run. A match forces NoReboot to "1", overriding what CheckKey left. Any
                // exception is swallowed and leaves NoReboot as stored.
                if (MPF.GetKey("ProductKey").ToLower() == "00000000-0000-0000-0000-000000000001"
                    |
                    MPF.GetKey("ProductKey").ToLower() == "00000000-0000-0000-0000-000000000002"
                    )
                {
                    MyRegKey.SetValue("NoReboot", "1");
                }
            }
            catch { }
            try
            {
                // XMPPV2Status is seeded and read in one try. A failure in either step leaves
                // MPF.v2xmppmode unchanged.
                if (MyRegKey.GetValue("XMPPV2Status") == null)
                {
                    MyRegKey.SetValue("XMPPV2Status", "0");
                }
                if (MyRegKey.GetValue("XMPPV2Status").ToString() == "1")
                {
                    MPF.v2xmppmode = true;
                }
            }
            catch { }
            try
            {
                // Same pattern as XMPPV2Status: only "1" sets MPF.phonedndtopmost, and this method
                // never clears it.
                if (MyRegKey.GetValue("XMPPPhoneDNDTop") == null)
                {
                    MyRegKey.SetValue("XMPPPhoneDNDTop", "0");
                }
                if (MyRegKey.GetValue("XMPPPhoneDNDTop").ToString() == "1")
                {
                    MPF.phonedndtopmost = true;
                }
            }
            catch { }


            // LDAPExcludeNonAD and LDAPFullOnly are only seeded here, not copied into MPF.
            CheckKey("LDAPExcludeNonAD", "0");
            CheckKey("LDAPFullOnly", "0");
            #endregion
            #region EXPERIMENTAL 2
            try
            {
                if (MyRegKey.GetValue("AXLForCFWD") == null)
                {
                    MyRegKey.SetValue("AXLForCFWD", "0");
                }
            }
            catch { }

            try
            {
                if (MyRegKey.GetValue("DBWarnSize") == null)
                {
                    // The seed in this block is overwritten by the unconditional write that
                    // follows, so it has no lasting effect on the stored value.
                    MyRegKey.SetValue("DBWarnSize", "6048");
                }
            }
            catch { }
            // This write is unconditional, so DBWarnSize is "6048" after every call. A value
            // changed between calls does not survive the next call.
            MyRegKey.SetValue("DBWarnSize", "6048");
            // DILICC sits outside any try and uses the same base64 "FALSE" convention as the other
            // DI* flags.
            if (MyRegKey.GetValue("DILICC") == null)
            {
                MyRegKey.SetValue("DILICC", MPF.base64Encode("FALSE"));
            }
            try
            {
                // The LICC values below (server, port, enabled, send CID, show primary) are seeded
                // only. LICCShowPrimary defaults to "1", unlike its neighbours.
                if (MyRegKey.GetValue("LICCServer") == null)
                {
                    MyRegKey.SetValue("LICCServer", "127.0.0.1");
                }

            }
            catch { }
            try
            {
                if (MyRegKey.GetValue("LICCPort") == null)
                {
                    MyRegKey.SetValue("LICCPort", "19876");
                }
            }
            catch { }

            try
            {
                if (MyRegKey.GetValue("LICCEnabled") == null)
                {
                    MyRegKey.SetValue("LICCEnabled", "0");
                }
            }
            catch { }
            try
            {
                if (MyRegKey.GetValue("LICCSendCID") == null)
                {
                    MyRegKey.SetValue("LICCSendCID", "0");
                }
            }
            catch { }
            try
            {
                if (MyRegKey.GetValue("LICCShowPrimary") == null)
                {
                    MyRegKey.SetValue("LICCShowPrimary", "1");
                }
            }
            catch { }
            try
            {
                // ParkLogging through StorePhotosByName are seeded as "0" only, each in its own
                // try so one failure does not block the next.
                if (MyRegKey.GetValue("ParkLogging") == null)
                {
                    MyRegKey.SetValue("ParkLogging", "0");
                }
            }
            catch { }
            try
            {
                if (MyRegKey.GetValue("E164ASCII") == null)
                {
                    MyRegKey.SetValue("E164ASCII", "0");
                }
            }
            catch { }
            try
            {
                if (MyRegKey.GetValue("DisableCIDVisibility") == null)
                {
                    MyRegKey.SetValue("DisableCIDVisibility", "0");
                }
            }
            catch { }
            try
            {
                if (MyRegKey.GetValue("DisableExchangeService") == null)
                {
                    MyRegKey.SetValue("DisableExchangeService", "0");
                }
            }
            catch { }
            try
            {
                if (MyRegKey.GetValue("PurgeEG") == null)
                {
                    MyRegKey.SetValue("PurgeEG", "0");
                }
            }
            catch { }
            try
            {
                if (MyRegKey.GetValue("StorePhotosByName") == null)
                {
                    MyRegKey.SetValue("StorePhotosByName", "0");
                }
            }
            catch { }
            try
            {
                // PTCDR defaults to enabled ("1"), unlike most of the seeded flags around it.
                if (MyRegKey.GetValue("PTCDR") == null)
                {
                    MyRegKey.SetValue("PTCDR", "1");
                }
            }
            catch { }
            // Flush writes the key's pending changes to storage immediately instead of waiting for
            // the system to do so. It comes after every write so all resets and defaults are
            // covered, and it is skipped if an unguarded call above throws. The handle stays open
            // in MyRegKey.
            MyRegKey.Flush();


            #endregion
        }
#endregion
    }
}
