using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using Newtonsoft.Json.Linq;

namespace BridgeCrm
{
    // Searches Dynamics CRM through its Web API (OData v4, JSON), which sits beside the organization service:
    // <server>/<org>/XRMServices/2011/Organization.svc -> <server>/<org>/api/data/v9.0/.
    // The user, domain and password go to the server as a NetworkCredential (it answers with the scheme
    // it asks for: Negotiate/NTLM for CRMAuth "ActiveDirectory", or Basic).
    public class BridgeCRMClass
    {
        private string apiUrl = "";
        private NetworkCredential credential;

        public BridgeCRMClass()
        {
        }

        public BridgeCRMClass(string server, string org, string discoveryUrl, string organizationUrl, string user, string domain, string password, string auth)
        {
            apiUrl = organizationUrl.Replace("XRMServices/2011/Organization.svc", "api/data/v9.0/");
            credential = new NetworkCredential(user, password, domain);
        }

        // contacts whose full name starts with search
        public List<Contact> getContactsBySearch(string search)
        {
            List<Contact> contacts = new List<Contact>();
            foreach (JObject row in Query("contacts?$filter=" + Uri.EscapeDataString("startswith(fullname,'" + search.Replace("'", "''") + "')")))
            {
                contacts.Add(row.ToObject<Contact>());
            }
            return contacts;
        }

        // accounts whose name starts with search
        public List<Account> getAccountsBySearch(string search)
        {
            List<Account> accounts = new List<Account>();
            foreach (JObject row in Query("accounts?$filter=" + Uri.EscapeDataString("startswith(name,'" + search.Replace("'", "''") + "')")))
            {
                Account a = row.ToObject<Account>();
                a.PrimaryContactId = new EntityReference((string)row["_primarycontactid_value"], (string)row["_primarycontactid_value@OData.Community.Display.V1.FormattedValue"]);
                accounts.Add(a);
            }
            return accounts;
        }

        // every row of the query, following the server's @odata.nextLink pages
        private List<JObject> Query(string query)
        {
            List<JObject> rows = new List<JObject>();
            string url = apiUrl + query;
            while (!string.IsNullOrEmpty(url))
            {
                HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
                request.Credentials = credential;
                request.Accept = "application/json";
                request.Headers.Add("OData-MaxVersion", "4.0");
                request.Headers.Add("OData-Version", "4.0");
                request.Headers.Add("Prefer", "odata.include-annotations=\"OData.Community.Display.V1.FormattedValue\"");
                JObject page;
                using (WebResponse response = request.GetResponse())
                using (StreamReader sr = new StreamReader(response.GetResponseStream()))
                {
                    page = JObject.Parse(sr.ReadToEnd());
                }
                foreach (JObject row in page["value"])
                {
                    rows.Add(row);
                }
                url = (string)page["@odata.nextLink"];
            }
            return rows;
        }
    }

    // A lookup's target: its id and the name the server shows for it.
    public class EntityReference
    {
        public EntityReference(string id, string name)
        {
            Id = id;
            Name = name;
        }

        public string Id { get; private set; }
        public string Name { get; private set; }
    }

    // Properties are named as the CRM attributes (matched case-insensitively to the Web API's lowercase names).
    public class Contact
    {
        public string FullName { get; set; }
        public string FirstName { get; set; }
        public string LastName { get; set; }
        public string Company { get; set; }
        public string JobTitle { get; set; }
        public string Department { get; set; }
        public string ManagerName { get; set; }
        public string Telephone1 { get; set; }
        public string Business2 { get; set; }
        public string MobilePhone { get; set; }
        public string Home2 { get; set; }
        public string Pager { get; set; }
        public string Fax { get; set; }
        public string EMailAddress1 { get; set; }
        public string EMailAddress2 { get; set; }
        public string Address1_Line1 { get; set; }
        public string Address1_Line2 { get; set; }
        public string Address1_City { get; set; }
        public string Address1_StateOrProvince { get; set; }
        public string Address1_PostalCode { get; set; }
        public string Address1_Country { get; set; }
        public double? Address1_Latitude { get; set; }
        public double? Address1_Longitude { get; set; }
        public string Description { get; set; }
    }

    public class Account
    {
        public string Name { get; set; }
        public EntityReference PrimaryContactId { get; set; }
        public string WebSiteURL { get; set; }
        public string Telephone1 { get; set; }
        public string Telephone2 { get; set; }
        public string Telephone3 { get; set; }
        public string Fax { get; set; }
        public string EMailAddress1 { get; set; }
        public string EMailAddress2 { get; set; }
        public string Address1_Line1 { get; set; }
        public string Address1_Line2 { get; set; }
        public string Address1_City { get; set; }
        public string Address1_StateOrProvince { get; set; }
        public string Address1_PostalCode { get; set; }
        public string Address1_Country { get; set; }
        public double? Address1_Latitude { get; set; }
        public double? Address1_Longitude { get; set; }
        public string Description { get; set; }
    }
}
