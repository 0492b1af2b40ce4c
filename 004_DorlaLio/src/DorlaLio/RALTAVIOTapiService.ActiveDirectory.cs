/*
 * Fills the AD_table SQL table from the directory and sends each entry's display name to its
 * extension through SetTAPINameAXL. updateADTableFull walks every two-letter prefix from AA to ZZ.
 * For each prefix it calls updateADTableforLetter for user and userProxy entries, then
 * updateADTableforLetterContact for contact entries. Each of these runs a paged LDAP search, turns
 * every attribute into a quote-free, length-capped string, replaces the person's rows, can store a
 * 96x96 photo, and ends with table-wide cleanup statements. updateADTableforExt refreshes the row
 * for a single extension, and TapiFWDExt reads the forward target held for an extension in
 * CurrentForwards. Settings come from MyRegKey and MPF, and every statement goes to
 * MPF.RunSQLScript with the MPF connection settings and the RALTAVIO catalog name.
 */
using System;
using PhoneNumbers;
using System.Security.Principal;
using System.ServiceProcess;
using PhoneMessageLibrary;
using agsXMPP;
using agsXMPP.Exceptions;
using Microsoft.Win32;
using DR;
using System.Data;
using System.Diagnostics;
using System.DirectoryServices;
using System.Drawing;
using System.Linq;
using System.Management;

using System.Windows.Forms;

using DorlaLio;
using Newtonsoft.Json.Linq;

namespace DorlaLio
{
public partial class RALTAVIOTapiService : ServiceBase
{

#region Methods
    /// <summary>
    /// Rewrites the AD_table rows of every user or userProxy entry whose displayName starts with
    /// letter. Each result becomes plain strings, and a field is empty when its attribute is absent
    /// or cannot be read. The row is deleted by name+upn and by name+ext, then inserted again.
    /// Failures are contained at three levels: a per-field catch blanks that one field, the catch
    /// around the result loop stops the remaining results without a report, and the outer catch
    /// reports through MPF.report_error.
    /// </summary>
    private void updateADTableforLetter(string letter)
    {
        // LDAPDigitsToStrip must exist and parse as an integer. This read sits before any try, so
        // a missing or non-numeric value throws straight to the caller and no search runs.
        int stripDigit = Convert.ToInt32(this.MyRegKey.GetValue("LDAPDigitsToStrip").ToString());
        // The sn/givenName name form is only used when the registry value is exactly "LAST,
        // FIRST". Any other text, or no value at all, keeps displayName.
        var LDAPNameFormat = false;
        try
        {
            // GetValue returns null for a missing value, so ToString throws here, and the empty
            // catch leaves the flag false.
            if (this.MyRegKey.GetValue("CMAXLNameFormat").ToString() == "LAST, FIRST")
            {
                LDAPNameFormat = true;
            }
        }
        catch
        {
        }

        try
        {
            // The search is rooted at whatever entry createDirectoryEntry returns, and
            // SearchScope.Subtree below widens it to every container under that root.
            DirectorySearcher search = new System.DirectoryServices.DirectorySearcher(createDirectoryEntry());
            // A nonzero PageSize turns on paged results, so FindAll keeps fetching pages of 1000
            // instead of stopping at the server's size limit.
            search.PageSize = 1000;
            search.SearchScope = SearchScope.Subtree;
            // When LDAPGetDisabled is true, disabled accounts are included, because the filter has
            // no userAccountControl clause.
            if (MPF.LDAPGetDisabled == true)
            {
                // For letter "Jo" the clause is (displayName=Jo*), a prefix match.
                // LDAPSearchFilter is added inside the outer (&...), so it must be empty or one or
                // more complete parenthesised clauses, or the whole filter is invalid and FindAll
                // throws to the outer catch.
                search.Filter = "(&(objectCategory=*)(|(objectClass=user)(objectClass=userProxy))(displayName=" + letter + "*)" + MPF.GetKey("LDAPSearchFilter") + ")";
            }
            else
            {
                // The userAccountControl clause uses the LDAP bitwise-AND matching rule. Negating
                // the test on bit 2, the account-disabled flag, keeps only enabled accounts.
                search.Filter = "(&(objectCategory=*)(|(objectClass=user)(objectClass=userProxy))(displayName=" + letter + "*)(!(userAccountControl:1.2.840.113556.1.4.803:=2))" + MPF.GetKey("LDAPSearchFilter") + ")";
            }

            // Only the attributes added here come back in each result. An attribute the entry
            // lacks is simply missing from result.Properties, and the [0] reads below then throw
            // into their per-field catch.
            search.PropertiesToLoad.Add("cn");
            search.PropertiesToLoad.Add("displayName");
            search.PropertiesToLoad.Add("mail");
            search.PropertiesToLoad.Add("ipphone");
            search.PropertiesToLoad.Add("company");
            search.PropertiesToLoad.Add("homephone");
            search.PropertiesToLoad.Add("location");
            search.PropertiesToLoad.Add("manager");
            search.PropertiesToLoad.Add("mobile");
            search.PropertiesToLoad.Add("ipphone");
            search.PropertiesToLoad.Add("department");
            search.PropertiesToLoad.Add("pager");
            search.PropertiesToLoad.Add("facsimileTelephoneNumber");
            search.PropertiesToLoad.Add("telephoneNumber");
            search.PropertiesToLoad.Add("physicalDeliveryOfficeName");
            search.PropertiesToLoad.Add("givenName");
            search.PropertiesToLoad.Add("userPrincipalName");
            search.PropertiesToLoad.Add("title");
            search.PropertiesToLoad.Add("sn");
            search.PropertiesToLoad.Add("assistant");
            search.PropertiesToLoad.Add("secretary");
            // The ADNameAppendField attribute is loaded so that its value can be appended to the
            // name when ADNameAppend is "1".
            search.PropertiesToLoad.Add(MPF.GetKey("ADNameAppendField"));
            search.PropertiesToLoad.Add(MPF.LdapCustomField);

            // ext is read from MPF.IpPhoneField. If that setting is empty, the attribute is never
            // loaded, and every ext ends up empty.
            if (!string.IsNullOrEmpty(MPF.IpPhoneField))
            {
                search.PropertiesToLoad.Add(MPF.IpPhoneField);
            }
            try
            {
                // The photo attribute name is read from the registry here. A missing registry
                // value throws inside this try and simply leaves photos unloaded.
                if(MPF.LDAPPhotos == "1")
                {
                    search.PropertiesToLoad.Add(this.MyRegKey.GetValue("LDAPPhotoField").ToString());
                }
            }
            catch
            {
            }
            // FindAll runs the search. Any LDAP error from a bad filter or an unreachable server
            // goes to the outer catch before a single row is touched.
            SearchResultCollection deCollection = search.FindAll();

            // These locals are declared once and reused for every result, so each one has to be
            // reset at the top of the loop.
            string ext = "";
            string email = "";
            string company = "";
            string home = "";
            string location = "";
            string manager = "";
            string mobile = "";
            string department = "";
            string pager = "";
            string fax = "";
            string telephone = "";
            string office = "";
            string title = "";
            string name = "";
            string cn = "";
            byte[] photo = null;
            string custom = "";
            string upn = "";
            string secretary = "";
            string assistant = "";
            try
            {
                foreach (SearchResult result in deCollection)
                {
                    // The per-result reset makes sure an attribute missing on this entry is stored
                    // as empty and not left over from the previous entry.
                    email = "";
                    company = "";
                    home = "";
                    location = "";
                    manager = "";
                    mobile = "";
                    department = "";
                    pager = "";
                    fax = "";
                    ext = "";
                    telephone = "";
                    office = "";
                    title = "";
                    cn = "";
                    photo = null;
                    custom = "";
                    upn = "";
                    secretary = "";
                    assistant = "";
                    // Entries without a cn value are not gathered or stored. Because ext was just
                    // reset, they also never reach the SetTAPINameAXL call below.
                    if (result.Properties["cn"].Count > 0)
                    {
                        
                        #region Gather Data
                        try
                        {
                            cn = result.Properties["cn"][0].ToString();
                        }
                        catch
                        {
                            cn = "";
                        }
                        try
                        {
                            if (MPF.LDAPPhotos == "1")
                            {
                                // The as-cast yields null when the value is not binary. A missing
                                // attribute throws on [0], and the catch also leaves null.
                                photo = result.Properties[MPF.LDAPPhotoField][0] as byte[];
                            }
                            else
                            {
                                photo = null;
                            }
                        }
                        catch
                        {
                            photo = null;
                        }
                        try
                        {
                            // An absent custom attribute leaves custom empty. Its quotes are not
                            // removed here; they are doubled when the insert statement is built.
                            custom = result.Properties[MPF.LdapCustomField][0].ToString();
                        }
                        catch
                        {
                            custom = "";
                        }
                        try
                        {
                            // The raw extension text is normalised in three steps: quotes are
                            // removed and the length is capped, leading characters are stripped,
                            // then separators are removed.
                            ext = result.Properties[MPF.IpPhoneField][0].ToString();
                            #region "fix phone number"
                            try
                            {
                                ext = ext.Replace("'", "");
                                //Trim Length to 50
                                if (ext.Length > 50)
                                {
                                    ext = ext.Substring(0, 49);
                                }

                                // stripDigit counts raw characters, because it runs before the
                                // separators are removed. For example, with stripDigit 2,
                                // "55-1234" becomes "-1234" and then "1234". If ext is shorter
                                // than stripDigit, Substring throws, the inner catch keeps the
                                // unstripped text, and only the separator removal below still
                                // applies.
                                if (stripDigit > 0)
                                {
                                    ext = ext.Substring(stripDigit);

                                }
                            }
                            catch
                            {
                            }
                            // Spaces, dashes, dots and parentheses are removed, so "(555)
                            // 123.4567" becomes "5551234567". Other characters such as "+" or "/"
                            // stay in place.
                            ext = ext.Replace(" ", "");
                            ext = ext.Replace("-", "");
                            ext = ext.Replace(".", "");
                            ext = ext.Replace("(", "");
                            ext = ext.Replace(")", "");
                            #endregion
                        }
                        catch
                        {
                            ext = "";
                        }
                        try
                        {
                            // For email, quotes are doubled, not removed. Doubling a quote is the
                            // SQL literal escape, so an address such as o'neil@x keeps its quote
                            // in the table.
                            email = result.Properties["mail"][0].ToString();
                            #region "fix sql email"
                            try
                            {
                                email = email.Replace("'", "''");
                                //Trim Length to 200
                                if (email.Length > 200)
                                {
                                    email = email.Substring(0, 199);
                                }

                            }
                            catch
                            {
                            }
                            #endregion

                        }
                        catch
                        {
                            email = "";
                        }
                        try
                        {
                            // upn keeps its quotes doubled for the insert. The delete by name+upn
                            // below removes them instead.
                            upn = result.Properties["userPrincipalName"][0].ToString();
                            #region "fix sql upn"
                            try
                            {
                                upn = upn.Replace("'", "''");
                                //Trim Length to 100
                                if (upn.Length > 100)
                                {
                                    upn = upn.Substring(0, 99);
                                }

                            }
                            catch
                            {
                            }
                            #endregion
                        }
                        catch
                        {
                            upn = "";
                        }
                        try
                        {
                            // displayName is the base name. A missing displayName throws, and the
                            // catch sets name to empty, so the whole entry is skipped when rows
                            // are written.
                            name = result.Properties["displayName"][0].ToString();
                            if (LDAPNameFormat == true)
                            {
                                // In LAST, FIRST mode the name is built as "sn, givenName", for
                                // example "Lee, Ann". If either attribute is missing, the read
                                // throws, name becomes empty, and the entry is not stored.
                                name = result.Properties["sn"][0].ToString() + ", " + result.Properties["givenName"][0].ToString();
                            }

                            if (name.Length > 0)
                            {
                                // A value that contains ",CN=" is treated as a distinguished name
                                // and cut down to the text between "CN=" and the next ",CN=".
                                if (name.Contains(",CN="))
                                {
                                    name = GetStringInBetween("CN=", ",CN=", name, false, false)[0];
                                }
                                // Backslashes are removed after the cut, so escape characters from
                                // a distinguished name do not reach the table.
                                name = name.Replace(@"\", "");
                            }
                            try
                            {
                                // With ADNameAppend set to "1", the configured attribute is added
                                // in angle brackets, for example "Ann Lee <Sales>". The suffix is
                                // added before the quote removal and length cap, so it counts
                                // toward the cap. A missing attribute leaves the name unchanged.
                                if (MPF.GetKey("ADNameAppend") == "1")
                                {
                                    name = name + " <" + result.Properties[MPF.GetKey("ADNameAppendField")][0].ToString() + ">";
                                }
                            }
                            catch
                            {
                            }
                            #region "fix sql for name"
                            try
                            {
                                // Quotes are removed from the name, not doubled. The same name
                                // text is then used unchanged in the delete and insert statements.
                                name = name.Replace("'", "");
                                //Trim length to 50
                                if (name.Length > 50)
                                {
                                    name = name.Substring(0, 49);
                                }

                            }
                            catch
                            {
                            }
                            #endregion
                        }
                        catch
                        {
                            name = "";
                        }
                        try
                        {
                            // Like most text fields below, company has its quotes removed and its
                            // length capped. An absent attribute gives an empty string.
                            company = result.Properties["company"][0].ToString();
                            #region "fix sql company"
                            try
                            {
                                company = company.Replace("'", "");
                                //Trim length to 50
                                if (company.Length > 50)
                                {
                                    company = company.Substring(0, 49);
                                }
                            }
                            catch
                            {
                            }
                            #endregion

                        }
                        catch
                        {
                            company = "";
                        }
                        try
                        {
                            // The home number keeps its separators. Only ext is stripped down to
                            // digits and letters.
                            home = result.Properties["homephone"][0].ToString();
                            #region "fix number"
                            try
                            {
                                home = home.Replace("'", "");
                                //Trim Length to 50
                                if (home.Length > 50)
                                {
                                    home = home.Substring(0, 49);
                                }

                            }
                            catch
                            {
                            }
                            #endregion
                        }
                        catch
                        {
                            home = "";
                        }

                        try
                        {
                            // location follows the same quote-removal and length-cap rule as
                            // company.
                            location = result.Properties["location"][0].ToString();
                            #region "fix SQL for location"
                            try
                            {
                                location = location.Replace("'", "");
                                //Trim length to 50
                                if (location.Length > 50)
                                {
                                    location = location.Substring(0, 49);
                                }
                            }
                            catch
                            {
                            }
                            #endregion

                        }
                        catch
                        {
                            location = "";
                        }
                        try
                        {
                            // manager holds a distinguished name, and only its first CN value is
                            // kept.
                            manager = result.Properties["manager"][0].ToString();
                            // An escaped comma is hidden as "*" so that the "," end marker does
                            // not cut inside the name. For example, "CN=Smith\, John,OU=Staff"
                            // becomes "CN=Smith* John,OU=Staff", the cut gives "Smith* John", and
                            // the "*" is turned back into "," below, giving "Smith, John". A real
                            // "*" in the name also becomes ",".
                            manager = manager.Replace("\\,", "*");
                            if (manager.Length > 0)
                            {
                                manager = GetStringInBetween("CN=", ",", manager, false, false)[0];
                                try
                                {
                                    // If a backslash is still in the cut text, the raw value is
                                    // read again, cut at ",OU", and stripped of backslashes. If
                                    // the raw value has no ",OU", the inner catch keeps the first
                                    // cut.
                                    if (manager.Contains(@"\"))
                                    {
                                        manager = result.Properties["manager"][0].ToString();
                                        manager = GetStringInBetween("CN=", ",OU", manager, false, false)[0];
                                        manager = manager.Replace(@"\", "");

                                    }
                                }
                                catch
                                {
                                }

                            }

                            // This step turns the "*" placeholders back into commas. It runs after
                            // any reread, so a value from the ",OU" path is also affected.
                            manager = manager.Replace("*", ",");

                            #region "fix SQL for manager"
                            try
                            {
                                manager = manager.Replace("'", "");
                                //Trim length to 50
                                if (manager.Length > 50)
                                {
                                    manager = manager.Substring(0, 49);
                                }
                            }
                            catch
                            {
                            }
                            #endregion

                        }
                        catch
                        {
                            manager = "";
                        }

                        try
                        {
                            // secretary gets the same "\," masking and CN cut as manager, capped
                            // by the 100-character rule. Its quotes are doubled only when the
                            // insert is built.
                            secretary = result.Properties["secretary"][0].ToString();
                            secretary = secretary.Replace("\\,", "*");
                            if (secretary.Length > 0)
                            {
                                secretary = GetStringInBetween("CN=", ",", secretary, false, false)[0];
                                if (secretary.Length > 100)
                                {
                                    secretary = secretary.Substring(0, 99);
                                }

                            }

                            secretary = secretary.Replace("*", ",");


                        }
                        catch
                        {
                            secretary = "";
                        }

                        try
                        {
                            // assistant is handled exactly like secretary: "\," masking, CN cut,
                            // the 100-character cap, and quote doubling at insert time.
                            assistant = result.Properties["assistant"][0].ToString();
                            assistant = assistant.Replace("\\,", "*");
                            if (assistant.Length > 0)
                            {
                                assistant = GetStringInBetween("CN=", ",", assistant, false, false)[0];
                                if (assistant.Length > 100)
                                {
                                    assistant = assistant.Substring(0, 99);
                                }

                            }

                            assistant = assistant.Replace("*", ",");
                        }
                        catch
                        {
                            assistant = "";
                        }

                        try
                        {
                            // mobile, department, pager, office, fax, telephone and title below
                            // all follow the same quote-removal and 50-character rule.
                            mobile = result.Properties["mobile"][0].ToString();
                            #region "fix SQL for mobile"
                            try
                            {
                                mobile = mobile.Replace("'", "");
                                //Trim length to 50
                                if (mobile.Length > 50)
                                {
                                    mobile = mobile.Substring(0, 49);
                                }
                            }
                            catch
                            {
                            }
                            #endregion

                        }
                        catch
                        {
                            mobile = "";
                        }

                        try
                        {
                            department = result.Properties["department"][0].ToString();
                            #region "fix SQL department"
                            try
                            {
                                department = department.Replace("'", "");
                                //Trim length to 50
                                if (department.Length > 50)
                                {
                                    department = department.Substring(0, 49);
                                }
                            }
                            catch
                            {
                            }
                            #endregion
                        }
                        catch
                        {
                            department = "";
                        }

                        try
                        {
                            pager = result.Properties["pager"][0].ToString();
                            #region "fix SQL mobile"
                            try
                            {
                                pager = pager.Replace("'", "");
                                //Trim length to 50
                                if (pager.Length > 50)
                                {
                                    pager = pager.Substring(0, 49);
                                }

                            }
                            catch
                            {
                            }
                            #endregion
                        }
                        catch
                        {
                            pager = "";
                        }

                        try
                        {
                            // The office value comes from physicalDeliveryOfficeName and is stored
                            // in the office column.
                            office = result.Properties["physicalDeliveryOfficeName"][0].ToString();
                            #region "fix SQL for company"
                            try
                            {
                                office = office.Replace("'", "");
                                //Trim length to 50
                                if (office.Length > 50)
                                {
                                    office = office.Substring(0, 49);
                                }
                            }
                            catch
                            {
                            }
                            #endregion

                        }
                        catch
                        {
                            office = "";
                        }
                        try
                        {
                            // The fax value comes from facsimileTelephoneNumber. Like the other
                            // numbers except ext, it keeps its separators.
                            fax = result.Properties["facsimileTelephoneNumber"][0].ToString();
                            #region "fix SQL number for fax"
                            try
                            {
                                fax = fax.Replace("'", "");
                                //Trim length to 50
                                if (fax.Length > 50)
                                {
                                    fax = fax.Substring(0, 49);
                                }

                            }
                            catch
                            {
                            }
                            #endregion
                        }
                        catch
                        {
                            fax = "";
                        }
                        try
                        {
                            telephone = result.Properties["telephoneNumber"][0].ToString();
                            #region "fix SQL number for phone"
                            try
                            {
                                telephone = telephone.Replace("'", "");
                                //Trim length to 50
                                if (telephone.Length > 50)
                                {
                                    telephone = telephone.Substring(0, 49);
                                }

                            }
                            catch
                            {
                            }
                            #endregion
                        }
                        catch
                        {
                            telephone = "";
                        }
                        try
                        {
                            title = result.Properties["title"][0].ToString();
                            #region "fix SQL number for title"
                            try
                            {
                                title = title.Replace("'", "");
                                //Trim length to 50
                                if (title.Length > 50)
                                {
                                    title = title.Substring(0, 49);
                                }

                            }
                            catch
                            {
                            }
                            #endregion
                        }
                        catch
                        {
                            title = "";
                        }
                        #endregion
                        #region "Update AD table"
                        // A non-empty name is the only condition for writing a row. An entry with
                        // no ext is still stored, with an empty ext.
                        if (!string.IsNullOrEmpty(name))
                        {
                            try
                            {
                                // Deleting by name and upn, then inserting, means a rerun replaces
                                // a person's row instead of adding a second one.
                                MPF.RunSQLScript(MPF.PServerIP, MPF.PServerUser, MPF.PServerPassword, "RALTAVIO", "delete from AD_table where name='" + MPF.STrim(name, 50) + "' and upn='" + upn.Replace("'", "") + "'");
                                // The second delete, by name and ext, also removes a row for the
                                // same name and extension whose upn has changed since the last
                                // run.
                                MPF.RunSQLScript(MPF.PServerIP, MPF.PServerUser, MPF.PServerPassword, "RALTAVIO", "delete from AD_table where name='" + MPF.STrim(name, 50) + "' and ext='" + MPF.fixphone(MPF.STrim(ext, 50)) + "'");
                                // The ext column gets the fixphone form of the extension, while
                                // the iphone column gets the trimmed text before fixphone. custom,
                                // assistant and secretary have their quotes doubled here because
                                // no earlier step removed them. Any SQL failure is swallowed, and
                                // the photo step still runs.
                                MPF.RunSQLScript(MPF.PServerIP, MPF.PServerUser, MPF.PServerPassword, "RALTAVIO", "insert into AD_table(ext,title,department,company,home,pager,mobile,fax,iphone,manager,office,email,telephone,location,name,custom,upn,assistant,secretary) values('" + MPF.fixphone(MPF.STrim(ext, 50)) + "','" + MPF.STrim(title, 50) + "','" + MPF.STrim(department, 50) + "','" + MPF.STrim(company, 50) + "','" + MPF.STrim(home, 50) + "','" + MPF.STrim(pager, 50) + "','" + MPF.STrim(mobile, 50) + "','" + MPF.STrim(fax, 50) + "','" + MPF.STrim(ext, 50) + "','" + MPF.STrim(manager, 50) + "','" + MPF.STrim(office, 50) + "','" + MPF.STrim(email, 200) + "','" + MPF.STrim(telephone, 50) + "','" + MPF.STrim(location, 50) + "','" + MPF.STrim(name, 50) + "','" + MPF.STrim(custom, 50).Replace("'", "''") + "','" + MPF.STrim(upn, 100) + "','" + MPF.STrim(assistant, 100).Replace("'", "''") + "','" + MPF.STrim(secretary, 100).Replace("'", "''") + "')");
                            }
                            catch
                            {
                            }
                            try
                            {
                                // A photo is stored only when photos are enabled and the entry has
                                // both a cn and an ext. An entry with a name but no extension
                                // therefore never gets a photo.
                                if (MPF.LDAPPhotos == "1" && !string.IsNullOrEmpty(cn) && !string.IsNullOrEmpty(ext))
                                {
                                    // When ImageFromByte returns null, for example because photo
                                    // is null, nothing is saved.
                                    Image image = ImageFromByte(photo);
                                    
                                    if (image != null)
                                    {
                                        Image resizedImage = image;
                                        // The image is resized to 96x96 before it is converted
                                        // back to bytes for storage.
                                        resizedImage = MPF.resizeImage(image, new Size(96,96));
                                        // StorePhotosByName set to "1" keys the image by name, and
                                        // any other value keys it by the fixphone form of ext. If
                                        // the key is missing, the exception is caught and no photo
                                        // is saved.
                                        if(MPF.GetKey("StorePhotosByName").ToString() == "1")
                                        {
                                            MPF.saveSQLImage(name, MPF.imageToByteArray(resizedImage));
                                        }
                                        else
                                        {
                                            MPF.saveSQLImage(MPF.fixphone(ext), MPF.imageToByteArray(resizedImage)); 
                                        }
                                    }
                                }
                            }
                            catch
                            {
                            }
                        #endregion
                        }
                           
                    }
                    #region "update directory name on phone"
                    // This call is outside the cn check but inside the loop, so it runs for each
                    // result that has both an ext and a name, whether or not the SQL statements
                    // succeeded.
                    if (!string.IsNullOrEmpty(ext) && !string.IsNullOrEmpty(name))
                    {
                        SetTAPINameAXL(ext, name);
                    }
                }   //end AD
            }
            catch
            {
            }
            #endregion
            //replace null with ''
            MPF.RunSQLScript(MPF.PServerIP, MPF.PServerUser, MPF.PServerPassword, "RALTAVIO", "update AD_table set name='' where name is null");
            // The null-to-empty updates run after every prefix, even when the result loop ended
            // early. They let later comparisons such as name='' match rows that were stored with
            // nulls.
            MPF.RunSQLScript(MPF.PServerIP, MPF.PServerUser, MPF.PServerPassword, "RALTAVIO", "update AD_table set custom='' where custom is null");
            // The following delete removes unnamed rows whose extension is shared. For example,
            // with two rows for ext '1234', one named 'Ann' and one with name '', only the row
            // with the empty name is deleted. A lone unnamed row is kept.
            MPF.RunSQLScript(MPF.PServerIP, MPF.PServerUser, MPF.PServerPassword, "RALTAVIO", "update AD_table set upn='' where upn is null");
            //delete duplicates on name
            MPF.RunSQLScript(MPF.PServerIP, MPF.PServerUser, MPF.PServerPassword, "RALTAVIO", "delete from AD_table where ext in (select ext from AD_table where ext <>'' group by ext having COUNT(*) > 1) and name=''");
        }
        catch (Exception ex)
        {
            // Passing true asks for file and line data. Frame 0 is the deepest frame the exception
            // passed through, and the line and column read as 0 when no symbols are available.
            StackTrace ErrorTrack = new StackTrace(ex, true);

            // Only the message and position of the first frame are reported. The method then
            // returns normally, so updateADTableFull carries on with the next prefix.
            MPF.report_error("updateADTableForLetter: An Error was trapped in RALTAVIO TAPI Connector." +
            "\r\n" + ErrorTrack.GetFrame(0).GetMethod().Name + "\r\n" + ex.Message.ToString() + "Line: " + ErrorTrack.GetFrame(0).GetFileLineNumber() + "Column: " + ErrorTrack.GetFrame(0).GetFileColumnNumber());
        }
    }

    /// <summary>
    /// Does the same as updateADTableforLetter, but for contact objects. The filter has no
    /// LDAPSearchFilter clause, names get no ADNameAppend suffix, manager has no "\," masking, and
    /// rows are deleted only by name+upn before the insert.
    /// </summary>
    private void updateADTableforLetterContact(string letter)
    {
        // As in the user variant, a missing or non-numeric LDAPDigitsToStrip throws to the caller
        // before the search starts.
        int stripDigit = Convert.ToInt32(this.MyRegKey.GetValue("LDAPDigitsToStrip").ToString());
        var LDAPNameFormat = false;
        try
        {
            if (this.MyRegKey.GetValue("CMAXLNameFormat").ToString() == "LAST, FIRST")
            {
                LDAPNameFormat = true;
            }
        }
        catch
        {
        }

        try
        {
            DirectorySearcher search = new System.DirectoryServices.DirectorySearcher(createDirectoryEntry());
            search.PageSize = 1000;
            search.SearchScope = SearchScope.Subtree;
            if (MPF.LDAPGetDisabled == true)
            {
                // Only person-category contact entries whose displayName starts with letter are
                // matched. The configured LDAPSearchFilter is not applied to contacts.
                search.Filter = "(&(objectCategory=person)(objectClass=contact)(displayName=" + letter + "*))";
            }
            else
            {
                // The userAccountControl clause is added when disabled entries are excluded,
                // exactly as in the user variant.
                search.Filter = "(&(objectCategory=person)(objectClass=contact)(displayName=" + letter + "*)(!(userAccountControl:1.2.840.113556.1.4.803:=2)))";
            }
            search.PropertiesToLoad.Add("cn");
            search.PropertiesToLoad.Add("displayName");
            search.PropertiesToLoad.Add("mail");
            search.PropertiesToLoad.Add("ipphone");
            search.PropertiesToLoad.Add("company");
            search.PropertiesToLoad.Add("homephone");
            search.PropertiesToLoad.Add("location");
            search.PropertiesToLoad.Add("manager");
            search.PropertiesToLoad.Add("mobile");
            search.PropertiesToLoad.Add("ipphone");
            search.PropertiesToLoad.Add("department");
            search.PropertiesToLoad.Add("pager");
            search.PropertiesToLoad.Add("facsimileTelephoneNumber");
            search.PropertiesToLoad.Add("telephoneNumber");
            search.PropertiesToLoad.Add("physicalDeliveryOfficeName");
            search.PropertiesToLoad.Add("givenName");
            search.PropertiesToLoad.Add("userPrincipalName");
            search.PropertiesToLoad.Add("title");
            search.PropertiesToLoad.Add("sn");
            search.PropertiesToLoad.Add("assistant");
            search.PropertiesToLoad.Add("secretary");
            // Neither IpPhoneField nor ADNameAppendField is added here. ext is read from
            // IpPhoneField below, so it is only filled when that attribute name is among those
            // loaded above.
            search.PropertiesToLoad.Add(MPF.LdapCustomField);
            try
            {
                if (MPF.LDAPPhotos == "1")
                {
                    search.PropertiesToLoad.Add(this.MyRegKey.GetValue("LDAPPhotoField").ToString());
                }
            }
            catch
            {
            }
            SearchResultCollection deCollection = search.FindAll();

            string ext = "";
            string email = "";
            string company = "";
            string home = "";
            string location = "";
            string manager = "";
            string mobile = "";
            string department = "";
            string pager = "";
            string fax = "";
            string telephone = "";
            string office = "";
            string title = "";
            string name = "";
            string cn = "";
            byte[] photo = null;
            string custom = "";
            string upn = "";
            string secretary = "";
            string assistant = "";
            try
            {
                foreach (SearchResult result in deCollection)
                {
                    // Here the fields are reset only for entries that have a cn. Entries without
                    // one keep nothing, because every later step sits inside this check.
                    if (result.Properties["cn"].Count > 0)
                    {
                        email = "";
                        company = "";
                        ext = "";
                        location = "";
                        manager = "";
                        mobile = "";
                        department = "";
                        pager = "";
                        fax = "";
                        telephone = "";
                        office = "";
                        title = "";
                        name = "";
                        cn = "";
                        custom = "";
                        upn = "";
                        secretary = "";
                        assistant = "";
                        #region Gather Data
                        try
                        {
                            cn = result.Properties["cn"][0].ToString();
                        }
                        catch
                        {
                            cn = "";
                        }
                        try
                        {
                            if (MPF.LDAPPhotos == "1")
                            {
                                // Photos are read from MPF.LDAPPhotoField, while the attribute
                                // loaded above came from the registry's LDAPPhotoField value.
                                photo = result.Properties[MPF.LDAPPhotoField][0] as byte[];
                            }
                            else
                            {
                                photo = null;
                            }
                        }
                        catch
                        {
                            photo = null;
                        }
                        try
                        {
                            custom = result.Properties[MPF.LdapCustomField][0].ToString();
                        }
                        catch
                        {
                            custom = "";
                        }
                        try
                        {
                            upn = result.Properties["userPrincipalName"][0].ToString();
                            #region "fix sql upn"
                            try
                            {
                                upn = upn.Replace("'", "''");
                                //Trim Length to 100
                                if (upn.Length > 100)
                                {
                                    upn = upn.Substring(0, 99);
                                }

                            }
                            catch
                            {
                            }
                            #endregion
                        }
                        catch
                        {
                            upn = "";
                        }
                        try
                        {
                            // The extension goes through the same steps as for users: quotes
                            // removed, length capped, leading characters stripped, then separators
                            // removed.
                            ext = result.Properties[MPF.IpPhoneField][0].ToString();
                            #region "fix phone number"
                            try
                            {
                                ext = ext.Replace("'", "");
                                //Trim Length to 50
                                if (ext.Length > 50)
                                {
                                    ext = ext.Substring(0, 49);
                                }

                                if (stripDigit > 0)
                                {
                                    ext = ext.Substring(stripDigit);

                                }
                            }
                            catch
                            {
                            }
                            ext = ext.Replace(" ", "");
                            ext = ext.Replace("-", "");
                            ext = ext.Replace(".", "");
                            ext = ext.Replace("(", "");
                            ext = ext.Replace(")", "");
                            #endregion
                        }
                        catch
                        {
                            ext = "";
                        }
                        try
                        {
                            email = result.Properties["mail"][0].ToString();
                            #region "fix sql email"
                            try
                            {
                                email = email.Replace("'", "''");
                                //Trim Length to 200
                                if (email.Length > 200)
                                {
                                    email = email.Substring(0, 199);
                                }

                            }
                            catch
                            {
                            }
                            #endregion

                        }
                        catch
                        {
                            email = "";
                        }
                        try
                        {
                            // Contact names are built the same way as user names, but with no
                            // appended attribute.
                            name = result.Properties["displayName"][0].ToString();
                            if (LDAPNameFormat == true)
                            {
                                name = result.Properties["sn"][0].ToString() + ", " + result.Properties["givenName"][0].ToString();
                            }

                            if (name.Length > 0)
                            {
                                if (name.Contains(",CN="))
                                {
                                    name = GetStringInBetween("CN=", ",CN=", name, false, false)[0];
                                }
                                name = name.Replace(@"\", "");
                            }
                            #region "fix sql for name"
                            try
                            {
                                name = name.Replace("'", "");
                                //Trim length to 50
                                if (name.Length > 50)
                                {
                                    name = name.Substring(0, 49);
                                }

                            }
                            catch
                            {
                            }
                            #endregion
                        }
                        catch
                        {
                            name = "";
                        }
                        try
                        {
                            company = result.Properties["company"][0].ToString();
                            #region "fix sql company"
                            try
                            {
                                company = company.Replace("'", "");
                                //Trim length to 50
                                if (company.Length > 50)
                                {
                                    company = company.Substring(0, 49);
                                }
                            }
                            catch
                            {
                            }
                            #endregion

                        }
                        catch
                        {
                            company = "";
                        }
                        try
                        {
                            home = result.Properties["homephone"][0].ToString();
                            #region "fix number"
                            try
                            {
                                home = home.Replace("'", "");
                                //Trim Length to 50
                                if (home.Length > 50)
                                {
                                    home = home.Substring(0, 49);
                                }

                            }
                            catch
                            {
                            }
                            #endregion
                        }
                        catch
                        {
                            home = "";
                        }

                        try
                        {
                            location = result.Properties["location"][0].ToString();
                            #region "fix SQL for location"
                            try
                            {
                                location = location.Replace("'", "");
                                //Trim length to 50
                                if (location.Length > 50)
                                {
                                    location = location.Substring(0, 49);
                                }
                            }
                            catch
                            {
                            }
                            #endregion

                        }
                        catch
                        {
                            location = "";
                        }
                        try
                        {
                            // Without the "\," masking, "CN=Smith\, John,OU=Staff" is first cut to
                            // a text ending in a backslash. The branch below then rereads the
                            // value, cuts it at ",OU" and removes backslashes, which gives "Smith,
                            // John".
                            manager = result.Properties["manager"][0].ToString();
                            if (manager.Length > 0)
                            {
                                manager = GetStringInBetween("CN=", ",", manager, false, false)[0];
                                try
                                {
                                    if (manager.Contains(@"\"))
                                    {
                                        manager = result.Properties["manager"][0].ToString();
                                        manager = GetStringInBetween("CN=", ",OU", manager, false, false)[0];
                                        manager = manager.Replace(@"\", "");

                                    }
                                }
                                catch
                                {
                                }

                            }
                            #region "fix SQL for manager"
                            try
                            {
                                manager = manager.Replace("'", "");
                                //Trim length to 50
                                if (manager.Length > 50)
                                {
                                    manager = manager.Substring(0, 49);
                                }
                            }
                            catch
                            {
                            }
                            #endregion

                        }
                        catch
                        {
                            manager = "";
                        }

                        try
                        {
                            // secretary and assistant are cut at the first comma and capped at the
                            // 100-character rule, with no escape handling.
                            secretary = result.Properties["secretary"][0].ToString();
                            if (secretary.Length > 0)
                            {
                                secretary = GetStringInBetween("CN=", ",", secretary, false, false)[0];
                                if (secretary.Length > 100)
                                {
                                    secretary = secretary.Substring(0, 99);
                                }

                            }

                        }
                        catch
                        {
                            secretary = "";
                        }

                        try
                        {
                            assistant = result.Properties["assistant"][0].ToString();
                            if (assistant.Length > 0)
                            {
                                assistant = GetStringInBetween("CN=", ",", assistant, false, false)[0];
                                if (assistant.Length > 100)
                                {
                                    assistant = assistant.Substring(0, 99);
                                }

                            }
                        }
                        catch
                        {
                            assistant = "";
                        }

                        try
                        {
                            mobile = result.Properties["mobile"][0].ToString();
                            #region "fix SQL for mobile"
                            try
                            {
                                mobile = mobile.Replace("'", "");
                                //Trim length to 50
                                if (mobile.Length > 50)
                                {
                                    mobile = mobile.Substring(0, 49);
                                }
                            }
                            catch
                            {
                            }
                            #endregion

                        }
                        catch
                        {
                            mobile = "";
                        }

                        try
                        {
                            department = result.Properties["department"][0].ToString();
                            #region "fix SQL department"
                            try
                            {
                                department = department.Replace("'", "");
                                //Trim length to 50
                                if (department.Length > 50)
                                {
                                    department = department.Substring(0, 49);
                                }
                            }
                            catch
                            {
                            }
                            #endregion
                        }
                        catch
                        {
                            department = "";
                        }

                        try
                        {
                            pager = result.Properties["pager"][0].ToString();
                            #region "fix SQL mobile"
                            try
                            {
                                pager = pager.Replace("'", "");
                                //Trim length to 50
                                if (pager.Length > 50)
                                {
                                    pager = pager.Substring(0, 49);
                                }

                            }
                            catch
                            {
                            }
                            #endregion
                        }
                        catch
                        {
                            pager = "";
                        }

                        try
                        {
                            office = result.Properties["physicalDeliveryOfficeName"][0].ToString();
                            #region "fix SQL for company"
                            try
                            {
                                office = office.Replace("'", "");
                                //Trim length to 50
                                if (office.Length > 50)
                                {
                                    office = office.Substring(0, 49);
                                }
                            }
                            catch
                            {
                            }
                            #endregion

                        }
                        catch
                        {
                            office = "";
                        }
                        try
                        {
                            fax = result.Properties["facsimileTelephoneNumber"][0].ToString();
                            #region "fix SQL number for fax"
                            try
                            {
                                fax = fax.Replace("'", "");
                                //Trim length to 50
                                if (fax.Length > 50)
                                {
                                    fax = fax.Substring(0, 49);
                                }

                            }
                            catch
                            {
                            }
                            #endregion
                        }
                        catch
                        {
                            fax = "";
                        }
                        try
                        {
                            telephone = result.Properties["telephoneNumber"][0].ToString();
                            #region "fix SQL number for phone"
                            try
                            {
                                telephone = telephone.Replace("'", "");
                                //Trim length to 50
                                if (telephone.Length > 50)
                                {
                                    telephone = telephone.Substring(0, 49);
                                }

                            }
                            catch
                            {
                            }
                            #endregion
                        }
                        catch
                        {
                            telephone = "";
                        }
                        try
                        {
                            title = result.Properties["title"][0].ToString();
                            #region "fix SQL number for title"
                            try
                            {
                                title = title.Replace("'", "");
                                //Trim length to 50
                                if (title.Length > 50)
                                {
                                    title = title.Substring(0, 49);
                                }

                            }
                            catch
                            {
                            }
                            #endregion
                        }
                        catch
                        {
                            title = "";
                        }
                        #endregion
                        #region "Update AD table"
                        if (!string.IsNullOrEmpty(name))
                        {
                            try
                            {
                                // Only the name+upn delete runs for contacts before the insert.
                                // The column values match the user variant.
                                MPF.RunSQLScript(MPF.PServerIP, MPF.PServerUser, MPF.PServerPassword, "RALTAVIO", "delete from AD_table where name='" + MPF.STrim(name, 50) + "' and upn='" + upn.Replace("'", "") + "'");
                                MPF.RunSQLScript(MPF.PServerIP, MPF.PServerUser, MPF.PServerPassword, "RALTAVIO", "insert into AD_table(ext,title,department,company,home,pager,mobile,fax,iphone,manager,office,email,telephone,location,name,custom,upn,assistant,secretary) values('" + MPF.fixphone(MPF.STrim(ext, 50)) + "','" + MPF.STrim(title, 50) + "','" + MPF.STrim(department, 50) + "','" + MPF.STrim(company, 50) + "','" + MPF.STrim(home, 50) + "','" + MPF.STrim(pager, 50) + "','" + MPF.STrim(mobile, 50) + "','" + MPF.STrim(fax, 50) + "','" + MPF.STrim(ext, 50) + "','" + MPF.STrim(manager, 50) + "','" + MPF.STrim(office, 50) + "','" + MPF.STrim(email, 200) + "','" + MPF.STrim(telephone, 50) + "','" + MPF.STrim(location, 50) + "','" + MPF.STrim(name, 50) + "','" + MPF.STrim(custom, 50).Replace("'", "''") + "','" + MPF.STrim(upn, 100) + "','" + MPF.STrim(assistant, 100).Replace("'", "''") + "','" + MPF.STrim(secretary, 100).Replace("'", "''") + "')");
                            }
                            catch (Exception)
                            {
                            }

                            try
                            {
                                // The photo rules match the user variant: photos must be enabled,
                                // and cn and ext must be non-empty.
                                if (MPF.LDAPPhotos == "1" && !string.IsNullOrEmpty(cn) && !string.IsNullOrEmpty(ext))
                                {
                                    Image image = ImageFromByte(photo);
                                    
                                    if (image != null)
                                    {
                                        Image resizedImage = image;
                                        resizedImage = MPF.resizeImage(image, new Size(96,96));
                                        if(MPF.GetKey("StorePhotosByName").ToString() == "1")
                                        {
                                            MPF.saveSQLImage(name, MPF.imageToByteArray(resizedImage));
                                        }
                                        else
                                        {
                                            MPF.saveSQLImage(MPF.fixphone(ext), MPF.imageToByteArray(resizedImage)); 
                                        }
                                    }
                                }
                            }
                            catch
                            {
                            }
                        #endregion
                        }
                        #region "update directory name on phone"
                        // Here the phone name update sits inside the cn check, so it only runs for
                        // gathered entries with both an ext and a name.
                        if (!string.IsNullOrEmpty(ext) && !string.IsNullOrEmpty(name))
                        {
                            SetTAPINameAXL(ext, name);
                        }
                    }   //end AD
                }
            }
            catch
            {
            }
            #endregion
            //replace null with ''
            MPF.RunSQLScript(MPF.PServerIP, MPF.PServerUser, MPF.PServerPassword, "RALTAVIO", "update AD_table set name='' where name is null");
            // The same cleanup as the user variant runs after each contact prefix, plus a delete
            // of null names. That delete runs after names were already set to '' where null.
            MPF.RunSQLScript(MPF.PServerIP, MPF.PServerUser, MPF.PServerPassword, "RALTAVIO", "update AD_table set custom='' where custom is null");
            MPF.RunSQLScript(MPF.PServerIP, MPF.PServerUser, MPF.PServerPassword, "RALTAVIO", "update AD_table set upn='' where upn is null");
            MPF.RunSQLScript(MPF.PServerIP, MPF.PServerUser, MPF.PServerPassword, "RALTAVIO", "delete from AD_table where name is null");
            //delete duplicates on name
            MPF.RunSQLScript(MPF.PServerIP, MPF.PServerUser, MPF.PServerPassword, "RALTAVIO", "delete from AD_table where ext in (select ext from AD_table where ext <>'' group by ext having COUNT(*) > 1) and name=''");
        }
        catch (Exception ex)
        {
            // Errors are reported under the contact method's label. Control then returns to
            // updateADTableFull, which moves on to the next prefix.
            StackTrace ErrorTrack = new StackTrace(ex, true);

            MPF.report_error("updateADTableLetterContact: An Error was trapped in RALTAVIO TAPI Connector." +
            "\r\n" + ErrorTrack.GetFrame(0).GetMethod().Name + "\r\n" + ex.Message.ToString() + "Line: " + ErrorTrack.GetFrame(0).GetFileLineNumber() + "Column: " + ErrorTrack.GetFrame(0).GetFileColumnNumber());
        }
    }

    /// <summary>
    /// Runs 26 x 26 = 676 prefixes and makes two calls per prefix, 1352 searches in all, each
    /// followed by its own cleanup statements. A displayName is only reached if its first two
    /// characters form a prefix from AA to ZZ, so names such as "X" or "3D Lab" are never loaded.
    /// </summary>
    private void updateADTableFull()
    {
        foreach (char a in "ABCDEFGHIJKLMNOPQRSTUVWXYZ")
        {
            foreach (char b in "ABCDEFGHIJKLMNOPQRSTUVWXYZ")
            {
                // For each prefix, users are processed before contacts. If both produce a row with
                // the same name and upn, the contact's delete removes the user's row.
                updateADTableforLetter(a.ToString() + b);
                updateADTableforLetterContact(a.ToString() + b);
            }
        }
    }

    /// <summary>
    /// Refreshes the AD_table row for one extension from the first matching user or userProxy entry
    /// that has a name, then updates that phone's name. If no entry matches, the table is left
    /// unchanged.
    /// </summary>
    private void updateADTableforExt(string ext)
    {
        try
        {
            DirectorySearcher search = new System.DirectoryServices.DirectorySearcher(createDirectoryEntry());
            search.SearchScope = SearchScope.Subtree;
            // "=*" + ext is a suffix match, so ext "1234" matches an IpPhoneField value of
            // "5551234". No PageSize is set, and the configured LDAPSearchFilter and the
            // disabled-account rule apply as in the letter search.
            search.Filter = "(&(objectCategory=*)(|(objectClass=user)(objectClass=userProxy))(" + MPF.IpPhoneField + "=*" + ext + ")" + (MPF.LDAPGetDisabled ? "" : "(!(userAccountControl:1.2.840.113556.1.4.803:=2))") + MPF.GetKey("LDAPSearchFilter") + ")";
            // p returns the first value of attribute n with quotes removed and cut by STrim to
            // len, or "" when the attribute is absent. The ?. guard makes a null collection
            // compare as not greater than 0.
            Func<SearchResult, string, int, string> p = (r, n, len) => r.Properties[n]?.Count > 0 ? MPF.STrim(r.Properties[n][0].ToString().Replace("'", ""), len) : "";
            foreach (SearchResult r in search.FindAll())
            {
                // In LAST, FIRST mode the sn and givenName parts are joined, and stray commas and
                // spaces are trimmed from the ends. For example, sn "Lee" with no givenName gives
                // "Lee, ", which becomes "Lee", and both parts missing gives "". The registry read
                // is not guarded here, so a missing value goes to the outer catch.
                string name = MyRegKey.GetValue("CMAXLNameFormat").ToString() == "LAST, FIRST" ? MPF.STrim((p(r, "sn", 50) + ", " + p(r, "givenName", 50)).Trim(',', ' '), 50) : p(r, "displayName", 50);
                if (string.IsNullOrEmpty(name))
                {
                    // An entry without a usable name is skipped, and the next search result is
                    // tried.
                    continue;
                }
                // The manager DN is read with a 200-character limit and then cut to its first CN
                // value. The cut text is not capped again before the insert.
                string manager = GetStringInBetween("CN=", ",", p(r, "manager", 200), false, false)[0];
                // All rows for this extension are deleted, whatever their name. Unlike the letter
                // methods, it matches on ext alone.
                MPF.RunSQLScript(MPF.PServerIP, MPF.PServerUser, MPF.PServerPassword, "RALTAVIO", "delete from AD_table where ext='" + MPF.fixphone(ext) + "'");
                // Both ext and iphone come from the ext parameter, not from the directory value.
                // Assistant and secretary are cut to their first CN value just as manager is.
                MPF.RunSQLScript(MPF.PServerIP, MPF.PServerUser, MPF.PServerPassword, "RALTAVIO", "insert into AD_table(ext,title,department,company,home,pager,mobile,fax,iphone,manager,office,email,telephone,location,name,custom,upn,assistant,secretary) values('" + MPF.fixphone(ext) + "','" + p(r, "title", 50) + "','" + p(r, "department", 50) + "','" + p(r, "company", 50) + "','" + p(r, "homephone", 50) + "','" + p(r, "pager", 50) + "','" + p(r, "mobile", 50) + "','" + p(r, "facsimileTelephoneNumber", 50) + "','" + MPF.STrim(ext, 50) + "','" + manager + "','" + p(r, "physicalDeliveryOfficeName", 50) + "','" + p(r, "mail", 200) + "','" + p(r, "telephoneNumber", 50) + "','" + p(r, "location", 50) + "','" + name + "','" + p(r, MPF.LdapCustomField, 50) + "','" + p(r, "userPrincipalName", 100) + "','" + GetStringInBetween("CN=", ",", p(r, "assistant", 200), false, false)[0] + "','" + GetStringInBetween("CN=", ",", p(r, "secretary", 200), false, false)[0] + "')");
                SetTAPINameAXL(ext, name);
                // The loop stops after the first written entry, so an extension maps to at most
                // one row even when several directory entries match it.
                break;
            }
        }
        catch (Exception ex)
        {
            // The error is reported in the same way as the letter methods report theirs.
            StackTrace ErrorTrack = new StackTrace(ex, true);
            MPF.report_error("updateADTableforExt: An Error was trapped in RALTAVIO TAPI Connector." +
            "\r\n" + ErrorTrack.GetFrame(0).GetMethod().Name + "\r\n" + ex.Message.ToString() + "Line: " + ErrorTrack.GetFrame(0).GetFileLineNumber() + "Column: " + ErrorTrack.GetFrame(0).GetFileColumnNumber());
        }
    }

    /// <summary>
    /// Returns the FWD value of the first CurrentForwards entry whose Ext equals ext. It returns ""
    /// when there is no such entry or the lookup fails.
    /// </summary>
    private string TapiFWDExt(string ext)
    {
        int CurrentForwardIndex = 0;
        string forwardlocation = "";
        try
        {
            // FindIndex returns -1 when no entry matches. With duplicate Ext values, the first
            // match in list order wins.
            CurrentForwardIndex = CurrentForwards.FindIndex(
                     delegate (LineForwards r) { return r.Ext == ext; }
                    );
            // An index of -1 makes this indexer throw, and the catch turns that into the empty
            // result.
            forwardlocation = CurrentForwards[CurrentForwardIndex].FWD;
        }
        catch
        {
            forwardlocation = "";
        }
        return forwardlocation;
    }
    #endregion
}
}
