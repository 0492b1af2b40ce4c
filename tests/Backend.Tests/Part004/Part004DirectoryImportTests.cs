using System;
using System.Data;
using System.IO;
using System.Linq;
using System.Text;
using DorlaLio;
using Xunit;

namespace Backend.Tests
{
    // 004's directory imports: AD users (slapd with stubs/ldap's schema) into ad_table, caller names, Dynamics CRM (stubs/Crm) into globalab_table.
    public class Part004DirectoryImportTests
    {
        const string Lines = "Cisco Line: [SEP001122334455] (1001)|1|1001\nCisco Line: [SEP001122334466] (1002)|2|1002\n";

        static string User(string cn, string given, string sn, string ext, int accountControl) =>
            $"dn: cn={cn},{SlapdStandIn.Suffix}\nobjectClass: user\ncn: {cn}\nsn: {sn}\ngivenName: {given}\ndisplayName: {cn}\n" +
            $"mail: {given.ToLower()}@example.com\nipPhone: {ext}\nuserAccountControl: {accountControl}\ntitle: Engineer\n" +
            $"userPrincipalName: {given.ToLower()}@example.com\nobjectCategory: CN=Person,CN=Schema,CN=Configuration,{SlapdStandIn.Suffix}\n\n";

        static DorlaLioBehindGate Service(SlapdStandIn ldap, string password = SlapdStandIn.AdminPassword) =>
            new DorlaLioBehindGate(Lines, "UseLDAP", "1", "LDAPUseLDS", "1", "ADFQDN", "127.0.0.1:" + ldap.Port, "ADLDAPTail", SlapdStandIn.Suffix,
                "ADUser", SlapdStandIn.AdminDn, "ADPassword", Convert.ToBase64String(Encoding.UTF8.GetBytes(password)));

        static string Dump(DataTable t) => string.Join(";", t.Rows.Cast<DataRow>().Select(r => string.Join(",", r.ItemArray)));

        [Fact]
        public void FullImportFillsAdTableWithTheEnabledUsersInTheNameFormat()
        {
            using (var ldap = new SlapdStandIn(User("Ann Able", "Ann", "Able", "1001", 512) + User("Anna Ames", "Anna", "Ames", "1004", 512) +
                User("Bob Best", "Bob", "Best", "(555) 100-2", 512) + User("Dan Dis", "Dan", "Dis", "1003", 514)))
            using (var service = Service(ldap))
            {
                service.Run("updateADTableFull");
                Assert.Equal("1001,Able, Ann,ann@example.com,Engineer,ann@example.com;1004,Ames, Anna,anna@example.com,Engineer,anna@example.com;" +
                    "5551002,Best, Bob,bob@example.com,Engineer,bob@example.com", Dump(service.Rows("select ext,name,email,title,upn from ad_table order by ext")));
                // each user that one prefix (AN) finds gets the name
                Assert.Equal("1001,Able, Ann;1004,Ames, Anna", Dump(service.Rows("select ext,name from tapinames_table where ext in ('1001','1004') order by ext")));
            }
        }

        // one extension's import (getADEmailsforExt reads it back); a bind that the server refuses leaves ad_table as it was
        [Fact]
        public void OneExtensionImportAndARefusedBind()
        {
            using (var ldap = new SlapdStandIn(User("Ann Able", "Ann", "Able", "1001", 512) + User("Bob Best", "Bob", "Best", "1002", 512)))
            using (var service = Service(ldap))
            {
                service.Run("updateADTableforExt", "1002");
                Assert.Equal("1002,Best, Bob", Dump(service.Rows("select ext,name from ad_table")));
                Assert.Equal(new[] { "bob@example.com" }, MPF.getADEmailsforExt("1002"));

                service.Settings.SetValue("ADPassword", Convert.ToBase64String(Encoding.UTF8.GetBytes("wrong")));
                service.Run("updateADTableforExt", "1001");
                Assert.Equal("1002,Best, Bob", Dump(service.Rows("select ext,name from ad_table")));
            }
        }

        // ProcessChannel names a caller that the network sends without a name from the CID table (ArrayThread loads it for GetCIDLookup),
        // and SetCIDLookup keeps the name that the network gives for another caller
        [Fact]
        public void OutsideCallersGetTheirNamesInCallsTable()
        {
            using (var service = new DorlaLioBehindGate(Lines, "CIDHistoryLevel", "ALL"))
            {
                service.RegisterLines();
                service.LoadArrays();
                service.Execute("insert into cidlookup_table(cid,cidname) values ('5550101','Amy Alder')");
                service.Run("ArrayThread");
                DorlaLioBehindGate.Poll(() => MPF.GetCIDLookup("5550101") == "Amy Alder", "the CID array");

                File.AppendAllText(service.LinesFile + ".calls", "5550101||1001\n5550102|Bo Brand|1002\n");
                DorlaLioBehindGate.Poll(() => Dump(service.Rows("select callerid,calleridname,extension from calls_table order by callerid")) ==
                    "5550101,Amy Alder,1001;5550102,Bo Brand,1002", "the ringing calls");
                DorlaLioBehindGate.Poll(() => "Bo Brand".Equals(service.Scalar("select cidname from cidlookup_table where cid='5550102'")), "the kept name");
            }
        }

        // migrateToGAB (OnStart) moves the old phone book into the global address book; a row that it cannot move (no email) stays where it was
        [Fact]
        public void OldPhoneBookMovesToTheGlobalAddressBook()
        {
            using (var service = new DorlaLioBehindGate(Lines))
            {
                service.Execute("insert into globalphonebook_table(phone,name,phonetype,category,company,address,email) values ('5550101','Amy Alder','Work','Vendors','Acme','1 Main St','amy@example.com')");
                service.Execute("insert into globalphonebook_table(phone,name,phonetype,category,company,address) values ('5550102','Abe Ash','Work','Vendors','Acme','2 Main St')");
                service.Run("migrateToGAB");
                Assert.Equal("5550101,Amy Alder,Vendors,Acme,amy@example.com", Dump(service.Rows("select primaryphone,name,category,company,email from globalab_table")));
                Assert.Equal("Abe Ash", service.Scalar("select name from globalphonebook_table"));
            }
        }

        // CRMEnabled with the DICRM purchase: the test starts behind that check, at the calls that follow it
        [Fact]
        public void CrmContactsAndAccountsReachTheGlobalAddressBook()
        {
            const string crm = @"{ ""credentials"": { ""user"": ""crmsvc"", ""domain"": ""CORP"", ""password"": ""pw"" }, ""pageSize"": 1,
                ""contacts"": [ { ""contactid"": ""c1"", ""fullname"": ""Amy Alder"", ""firstname"": ""Amy"", ""lastname"": ""Alder"", ""telephone1"": ""5550101"", ""emailaddress1"": ""amy@crm.example"" },
                                { ""contactid"": ""c2"", ""fullname"": ""Abe Ash"", ""telephone1"": ""5550102"" },
                                { ""contactid"": ""c3"", ""fullname"": ""Zed Zane"", ""telephone1"": ""5550103"" } ],
                ""accounts"": [ { ""name"": ""Acme"", ""telephone1"": ""5550200"", ""_primarycontactid_value"": ""c3"" } ] }";
            using (var server = new DataFileStandIn("Crm", crm))
            using (var service = new DorlaLioBehindGate(Lines, "CRMEnabled", "1", "CRMServer", server.Url, "CRMOrg", "org1", "CRMUser", "crmsvc",
                "CRMDomain", "CORP", "CRMPassword", Convert.ToBase64String(Encoding.UTF8.GetBytes("pw"))))
            {
                MPF.getCRMtoGABContacts("A");
                MPF.getCRMtoGABAccounts("A");
                Assert.Equal("Dynamics CRM Accounts,Acme,5550200,Zed Zane;Dynamics CRM Contacts,Abe Ash,5550102,;Dynamics CRM Contacts,Amy Alder,5550101,Amy",
                    Dump(service.Rows("select category,name,primaryphone,firstname from globalab_table order by category,name")));

                server.Dispose();   // with the CRM server gone, an import keeps the entries it would replace
                MPF.getCRMtoGABContacts("A");
                MPF.getCRMtoGABAccounts("A");
                Assert.Equal(3, Convert.ToInt32(service.Scalar("select count(*) from globalab_table")));
            }
        }
    }
}
