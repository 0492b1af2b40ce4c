// Test fixture: a real slapd (Debian's slapd package) started by stubs/ldap/start.sh on 127.0.0.1:<free port> with the given users under dc=example,dc=com.
using System;
using System.Diagnostics;
using System.IO;

namespace Backend.Tests
{
    public sealed class SlapdStandIn : IDisposable
    {
        public const string Suffix = "dc=example,dc=com", AdminDn = "cn=admin,dc=example,dc=com", AdminPassword = "secret";
        readonly Process slapd;
        public int Port { get; }
        public string Dir { get; } = Path.Combine(Path.GetTempPath(), "slapd-" + Guid.NewGuid().ToString("N"));

        // users: LDIF entries below Suffix (see User)
        public SlapdStandIn(string users)
        {
            Directory.CreateDirectory(Dir);
            string ldif = Path.Combine(Dir, "users.ldif");
            File.WriteAllText(ldif, users);
            Port = StandIn.FreePort();
            // the script ends in exec slapd -d 0 (foreground): this process is slapd, and Dispose kills it
            slapd = Process.Start(new ProcessStartInfo("/bin/sh", $"\"{Path.Combine(SqlServerStandIn.RepoRoot, "stubs", "ldap", "start.sh")}\" {Port} \"{Dir}\" \"{ldif}\"") { UseShellExecute = false });
            if (!StandIn.WaitFor(slapd, Port)) throw new InvalidOperationException("slapd did not start on port " + Port);
        }

        // an AD-like user entry: objectClass user with ipPhone and mail
        public static string User(string name, string ipPhone, string mail) =>
            $"dn: cn={name},{Suffix}\nobjectClass: user\ncn: {name}\nsn: {name}\ndisplayName: {name}\nmail: {mail}\nipPhone: {ipPhone}\n" +
            $"objectCategory: CN=Person,CN=Schema,CN=Configuration,{Suffix}\n\n";

        public void Dispose()
        {
            try { slapd.Kill(); slapd.WaitForExit(10000); } catch (InvalidOperationException) { }
            try { Directory.Delete(Dir, true); } catch (IOException) { }
        }
    }
}
