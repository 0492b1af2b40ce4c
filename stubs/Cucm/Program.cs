// Stand-in for Cisco Unified CM: AXL (/axl/), RisPort, PerfmonPort and CDRonDemand over HTTPS on 127.0.0.1, answered from a small data file.
// usage: dotnet Cucm.dll <datafile> [port]   (8443 unless given: AXLClass fixes that port)
// The data file (JSON with // comments): "logins" {user: password} for Basic authentication; "version" for getCCMVersion;
// "tables" {name: {"columns": [...], "rows": [[...]]}}: CUCM tables loaded into an in-memory SQLite database that
// executeSQLQuery/executeSQLUpdate/ExecuteCCMSQLStatement run on and getPhone/getLine/updateLine/listCallManager read and change;
// "registrations" [{name, ip, status, httpd, node}] for SelectCmDevice; "perfmon" {"Object(instance)\\Counter": value}; "cdrfiles" [names].
// A login gets JSESSIONIDSSO and JSESSIONID cookies; a cookie this run did not issue is answered "Failure: Invalid session".
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Xml;
using System.Xml.Linq;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

static class Program
{
    static readonly XNamespace Env = "http://schemas.xmlsoap.org/soap/envelope/";
    static readonly XNamespace Xsi = "http://www.w3.org/2001/XMLSchema-instance";
    static readonly XNamespace Enc = "http://schemas.xmlsoap.org/soap/encoding/";
    static readonly XNamespace Ast = "http://schemas.cisco.com/ast/soap/";
    static readonly object Gate = new object();
    static readonly HashSet<string> Sessions = new HashSet<string>();
    static readonly Dictionary<string, List<string>> PerfSessions = new Dictionary<string, List<string>>();
    static JsonElement Data;
    static SqliteConnection Db;

    static void Main(string[] args)
    {
        if (args.Length < 1) { Console.Error.WriteLine("usage: Cucm <datafile> [port]"); Environment.Exit(2); }
        Data = JsonDocument.Parse(File.ReadAllText(args[0]), new JsonDocumentOptions { CommentHandling = JsonCommentHandling.Skip }).RootElement;
        int port = args.Length > 1 ? int.Parse(args[1]) : 8443;
        Db = new SqliteConnection("Data Source=:memory:");
        Db.Open();
        const string newPkid = "(lower(hex(randomblob(4)) || '-' || hex(randomblob(2)) || '-' || hex(randomblob(2)) || '-' || hex(randomblob(2)) || '-' || hex(randomblob(6))))";
        foreach (JsonProperty table in Data.GetProperty("tables").EnumerateObject())
        {
            string[] cols = table.Value.GetProperty("columns").EnumerateArray().Select(c => c.GetString()).ToArray();
            Update($"create table {table.Name} ({string.Join(", ", cols.Select(c => c == "pkid" ? "pkid text default " + newPkid : c))})");
            foreach (JsonElement row in table.Value.GetProperty("rows").EnumerateArray())
                Update($"insert into {table.Name} ({string.Join(", ", cols)}) values ({string.Join(", ", cols.Select((c, i) => "@p" + i))})",
                    row.EnumerateArray().Select(v => v.ValueKind == JsonValueKind.Number ? v.GetInt64() : (object)v.GetString()).ToArray());
        }

        using RSA rsa = RSA.Create(2048);
        var request = new CertificateRequest("CN=127.0.0.1", rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        using X509Certificate2 self = request.CreateSelfSigned(DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddYears(1));
        X509Certificate2 cert = X509CertificateLoader.LoadPkcs12(self.Export(X509ContentType.Pfx), null);
        WebApplicationBuilder builder = WebApplication.CreateSlimBuilder();
        builder.Logging.ClearProviders();
        builder.WebHost.ConfigureKestrel(k => k.Listen(IPAddress.Loopback, port, l => l.UseHttps(cert)));
        WebApplication app = builder.Build();
        app.Run(Handle);
        app.Start();
        Console.WriteLine($"CUCM stand-in on https://127.0.0.1:{port}/ (axl, RisPort, PerfmonPort, CDRonDemand)");
        app.WaitForShutdown();
    }

    static async Task Handle(HttpContext ctx)
    {
        string body = await new StreamReader(ctx.Request.Body).ReadToEndAsync();
        int status = 200;
        string reply = "";
        lock (Gate)
        {
            List<string> ids = Regex.Matches(ctx.Request.Headers.Cookie.ToString(), @"JSESSIONID(?:SSO)?=([^;,\s]+)").Select(m => m.Groups[1].Value).ToList();
            string auth = ctx.Request.Headers.Authorization.ToString();
            if (ids.Any(id => !Sessions.Contains(id)))
                // CUCM answers a stale session with this text in a 200 answer; AXLClass then forgets its cookies
                reply = Fault("Failure: Invalid session");
            else if (auth.Length > 0 ? !LoginOk(auth) : ids.Count == 0)
            {
                status = 401;
                ctx.Response.Headers.WWWAuthenticate = "Basic realm=\"Cisco Unified CM\"";
            }
            else
            {
                if (ids.Count == 0)
                {
                    string sso = Guid.NewGuid().ToString("N").ToUpperInvariant(), sid = Guid.NewGuid().ToString("N").ToUpperInvariant();
                    Sessions.Add(sso);
                    Sessions.Add(sid);
                    ctx.Response.Headers.Append("Set-Cookie", $"JSESSIONIDSSO={sso}; Path=/; Secure; HttpOnly");
                    ctx.Response.Headers.Append("Set-Cookie", $"JSESSIONID={sid}; Path=/{ctx.Request.Path.Value.Split('/')[1]}; Secure; HttpOnly");
                }
                (status, reply) = Answer(ctx.Request.Path.Value, body);
            }
        }
        ctx.Response.StatusCode = status;
        ctx.Response.ContentType = "text/xml; charset=utf-8";
        await ctx.Response.WriteAsync(reply);
    }

    static bool LoginOk(string auth)
    {
        if (!auth.StartsWith("Basic ")) return false;
        string[] up = Encoding.UTF8.GetString(Convert.FromBase64String(auth.Substring(6))).Split(':', 2);
        return up.Length == 2 && Data.GetProperty("logins").TryGetProperty(up[0], out JsonElement pw) && pw.GetString() == up[1];
    }

    static (int, string) Answer(string path, string body)
    {
        Func<XElement, XElement> service = path.TrimEnd('/').ToLowerInvariant() switch
        {
            "/axl" => Axl,
            "/realtimeservice/services/risport" => RisPort,
            "/perfmonservice/services/perfmonport" => Perfmon,
            "/cdrondemandservice/services/cdrondemand" => Cdr,
            _ => null
        };
        if (service == null) return (404, Fault("No service at " + path));
        try
        {
            return (200, Envelope(service(XDocument.Parse(body).Root.Element(Env + "Body").Elements().First())));
        }
        catch (Exception e)
        {
            Console.Error.WriteLine(e.Message);
            return (500, Fault(e.Message));
        }
    }

    // AXL: the answer's shapes follow the request's API version (before 8.0: uuid attributes, "line index", routePartition, enduser/userId)
    static XElement Axl(XElement op)
    {
        XNamespace ns = op.Name.Namespace;
        bool old = int.Parse(Regex.Match(ns.NamespaceName, @"(\d+)\.\d+$").Groups[1].Value) < 8;
        var ret = new XElement("return");
        switch (op.Name.LocalName)
        {
            case "executeSQLQuery":
                List<object[]> rows = Sql(op.Element("sql").Value, out string[] cols);
                ret.Add(rows.Select(r => new XElement("row", cols.Select((c, i) => new XElement(XmlConvert.EncodeLocalName(c.ToLowerInvariant()), Text(r[i]))))));
                break;
            case "executeSQLUpdate":
                ret.Add(new XElement("rowsUpdated", Update(op.Element("sql").Value)));
                break;
            case "getPhone":
                ret.Add(Phone((string)op.Element("name") ?? (string)op.Element("phoneName"), old));
                break;
            case "getLine":
                ret.Add(Line(LineId(op), old));
                break;
            case "updateLine":
                string id = LineId(op);
                string dest = (string)op.Element("callForwardAll")?.Element("destination");
                if (dest != null && Update("update callforwarddynamic set cfadestination = @p1 where fknumplan = @p0", id, dest) == 0)
                    Update("insert into callforwarddynamic (fknumplan, cfadestination) values (@p0, @p1)", id, dest);
                ret.Add(Uuid(id).Value);
                break;
            case "getCCMVersion":
                ret.Add(new XElement("componentVersion", new XElement("version", Data.GetProperty("version").GetString())));
                break;
            case "listCallManager":
                string like = (string)op.Element("searchCriteria")?.Element("name") ?? "%";
                ret.Add(Sql("select c.pkid, c.name, c.description, p.pkid, p.name from callmanager c join processnode p on p.pkid = c.fkprocessnode where c.name like @p0 order by c.name", like)
                    .Select(c => new XElement("callManager", Uuid(c[0]), new XElement("name", c[1]), new XElement("description", Text(c[2])), new XElement("processNodeName", Uuid(c[3]), c[4]))));
                break;
            default:
                throw NotServed(op);
        }
        return new XElement(ns + (op.Name.LocalName + "Response"), new XAttribute(XNamespace.Xmlns + "axl", ns), ret);
    }

    static XElement Phone(string name, bool old)
    {
        object[] d = Sql("select d.pkid, d.name, d.description, e.userid from device d left join enduser e on e.pkid = d.fkenduser where d.name = @p0", name).FirstOrDefault()
            ?? throw new KeyNotFoundException("Item not valid: The specified Device " + name + " was not found");
        List<object[]> lines = Sql("select m.pkid, m.numplanindex, m.label, m.labelascii, m.display, n.pkid, n.dnorpattern, rp.pkid, rp.name from devicenumplanmap m " +
            "join numplan n on n.pkid = m.fknumplan left join routepartition rp on rp.pkid = n.fkroutepartition where m.fkdevice = @p0 order by m.numplanindex", d[0]);
        return new XElement(old ? "device" : "phone", Uuid(d[0]), new XElement("name", d[1]), new XElement("description", Text(d[2])),
            old ? new XElement("enduser", new XElement("userId", Text(d[3]))) : new XElement("ownerUserName", Text(d[3])),
            new XElement("lines", lines.Select(l => old
                ? new XElement("line", new XAttribute("index", l[1]), Uuid(l[0]), new XElement("label", Text(l[2])), new XElement("asciiLabel", Text(l[3])),
                    new XElement("display", Text(l[4])), new XElement("dirn", Uuid(l[5])))
                : new XElement("line", Uuid(l[0]), new XElement("index", l[1]), new XElement("label", Text(l[2])), new XElement("asciiLabel", Text(l[3])),
                    new XElement("display", Text(l[4])), new XElement("dirn", Uuid(l[5]), new XElement("pattern", l[6]),
                        new XElement("routePartitionName", l[7] is DBNull ? null : Uuid(l[7]), Text(l[8])))))));
    }

    static string LineId(XElement op)
    {
        string uuid = (string)op.Element("uuid");
        object id = uuid != null
            ? Sql("select pkid from numplan where pkid = @p0", uuid.Trim('{', '}').ToLowerInvariant()).FirstOrDefault()?[0]
            : Sql("select n.pkid from numplan n left join routepartition rp on rp.pkid = n.fkroutepartition where n.dnorpattern = @p0 and coalesce(rp.name, '') = @p1",
                (string)op.Element("pattern"), (string)op.Element("routePartitionName") ?? "").FirstOrDefault()?[0];
        return id as string ?? throw new KeyNotFoundException("Item not valid: The specified Line was not found");
    }

    static XElement Line(string id, bool old)
    {
        object[] n = Sql("select n.pkid, n.dnorpattern, n.description, n.alertingname, rp.pkid, rp.name, cfd.cfadestination from numplan n " +
            "left join routepartition rp on rp.pkid = n.fkroutepartition left join callforwarddynamic cfd on cfd.fknumplan = n.pkid where n.pkid = @p0", id).First();
        var cfa = new XElement("callForwardAll", new XElement("destination", Text(n[6])));
        return old
            ? new XElement("directoryNumber", Uuid(n[0]), new XElement("pattern", n[1]), new XElement("description", Text(n[2])),
                n[4] is DBNull ? null : new XElement("routePartition", Uuid(n[4])), new XElement("alertingName", Text(n[3])), cfa)
            : new XElement("line", Uuid(n[0]), new XElement("pattern", n[1]), new XElement("description", Text(n[2])),
                new XElement("routePartitionName", n[4] is DBNull ? null : Uuid(n[4]), Text(n[5])), new XElement("alertingName", Text(n[3])), cfa);
    }

    // RisPort (rpc/encoded answers, as the old RisPort service gives them)
    static XElement RisPort(XElement op)
    {
        var answer = new XElement(Ast + (op.Name.LocalName + "Response"), new XAttribute(XNamespace.Xmlns + "ns1", Ast), new XAttribute(Env + "encodingStyle", Enc));
        switch (op.Name.LocalName)
        {
            case "ExecuteCCMSQLStatement":
                List<object[]> rows = Sql(op.Element("ExecuteSQLInputData").Value, out string[] cols);
                List<XElement> items = rows.SelectMany(r => cols.Select((c, i) => new XElement("item", Type("ns1:ColumnValueType"),
                    Typed("Name", "xsd:string", c.ToLowerInvariant()), Typed("Value", "xsd:string", Text(r[i]))))).ToList();
                answer.Add(new XElement("ExcuteSQLOutputData", ArrayOf("ns1:ColumnValueType", items.Count), items));
                return answer;
            case "SelectCmDevice":
                answer.Add(SelectCmDevice(op.Element("CmSelectionCriteria")), Typed("StateInfo", "xsd:string", ""));
                return answer;
            default:
                throw NotServed(op);
        }
    }

    static XElement SelectCmDevice(XElement criteria)
    {
        string by = (string)criteria.Element("SelectBy") ?? "Name", status = (string)criteria.Element("Status") ?? "Any", cls = (string)criteria.Element("Class") ?? "Any";
        List<Regex> wanted = (criteria.Element("SelectItems")?.Descendants("Item") ?? Enumerable.Empty<XElement>())
            .Select(i => new Regex("^" + Regex.Escape(i.Value).Replace("\\*", ".*") + "$", RegexOptions.IgnoreCase)).ToList();
        var found = new List<(string Node, XElement Device)>();
        foreach (JsonElement reg in Data.GetProperty("registrations").EnumerateArray())
        {
            string name = reg.GetProperty("name").GetString(), ip = reg.GetProperty("ip").GetString(), regStatus = reg.GetProperty("status").GetString();
            object[] d = Sql("select d.description, d.tkclass, d.tkmodel, d.tkproduct, n.dnorpattern from device d left join devicenumplanmap m on m.fkdevice = d.pkid and m.numplanindex = 1 " +
                "left join numplan n on n.pkid = m.fknumplan where d.name = @p0", name).FirstOrDefault();
            if (d == null) continue;
            string devClass = Convert.ToInt64(d[1]) == 1 ? "Phone" : "Other", dn = Text(d[4]);
            string key = by == "DirNumber" ? dn : by.StartsWith("IP", StringComparison.OrdinalIgnoreCase) ? ip : name;
            if ((wanted.Count > 0 && !wanted.Any(w => w.IsMatch(key))) || (status != "Any" && !status.Equals(regStatus, StringComparison.OrdinalIgnoreCase)) || (cls != "Any" && cls != devClass))
                continue;
            found.Add((reg.GetProperty("node").GetString(), new XElement("item", Type("ns1:CmDevice"), Typed("Name", "xsd:string", name), Typed("IpAddress", "xsd:string", ip),
                Typed("DirNumber", "xsd:string", dn + "-" + regStatus), Typed("Class", "ns1:DeviceClass", devClass), Typed("Model", "xsd:unsignedInt", Text(d[2])),
                Typed("Product", "xsd:unsignedInt", Text(d[3])), Typed("Httpd", "ns1:CmDevHttpd", reg.GetProperty("httpd").GetString()),
                Typed("Status", "ns1:CmDevRegStat", regStatus), Typed("Description", "xsd:string", Text(d[0])),
                Typed("TimeStamp", "xsd:unsignedInt", DateTimeOffset.UtcNow.ToUnixTimeSeconds()))));
        }
        found = found.Take((int?)criteria.Element("MaxReturnedDevices") ?? 200).ToList();
        List<XElement> nodes = found.GroupBy(f => f.Node).Select(g => new XElement("item", Type("ns1:CmNode"), Typed("ReturnCode", "ns1:RisReturnCode", "Ok"),
            Typed("Name", "xsd:string", g.Key), Typed("NoChange", "xsd:boolean", "false"),
            new XElement("CmDevices", ArrayOf("ns1:CmDevice", g.Count()), g.Select(f => f.Device)))).ToList();
        return new XElement("SelectCmDeviceResult", Type("ns1:SelectCmDeviceResult"), Typed("TotalDevicesFound", "xsd:unsignedInt", found.Count),
            new XElement("CmNodes", ArrayOf("ns1:CmNode", nodes.Count), nodes));
    }

    // PerfmonPort: sessions hold counter names "\\host\Object(instance)\Counter"; values come from the data file
    static XElement Perfmon(XElement op)
    {
        var answer = new XElement(Ast + (op.Name.LocalName + "Response"), new XAttribute(XNamespace.Xmlns + "ns1", Ast), new XAttribute(Env + "encodingStyle", Enc));
        string handle = (string)op.Element("SessionHandle");
        List<string> counters = null;
        if (handle != null && !PerfSessions.TryGetValue(handle, out counters)) throw new KeyNotFoundException("Invalid session handle " + handle);
        JsonElement values = Data.GetProperty("perfmon");
        switch (op.Name.LocalName)
        {
            case "PerfmonOpenSession":
                handle = "{" + Guid.NewGuid().ToString().ToUpperInvariant() + "}";
                PerfSessions[handle] = new List<string>();
                answer.Add(Typed("SessionHandle", "ns1:SessionHandleType", handle));
                break;
            case "PerfmonAddCounter":
                foreach (string name in op.Element("ArrayOfCounter").Elements("Counter").Select(c => (string)c.Element("Name")))
                {
                    if (!values.TryGetProperty(CounterPath(name), out _)) throw new KeyNotFoundException("Counter not found: " + name);
                    counters.Add(name);
                }
                break;
            case "PerfmonCollectSessionData":
                answer.Add(new XElement("ArrayOfCounterInfo", new XAttribute(XNamespace.Xmlns + "ns2", Ast), ArrayOf("ns2:CounterInfoType", counters.Count),
                    counters.Select(n => new XElement("item", Type("ns2:CounterInfoType"), Typed("Name", "ns2:CounterNameType", n),
                        Typed("Value", "xsd:long", values.GetProperty(CounterPath(n)).GetInt64()), Typed("CStatus", "xsd:unsignedInt", 1)))));
                break;
            case "PerfmonCloseSession":
                PerfSessions.Remove(handle);
                break;
            default:
                throw NotServed(op);
        }
        return answer;
    }

    static string CounterPath(string name) => Regex.Replace(name ?? "", @"^\\\\[^\\]*\\", "");

    // CDRonDemand: the file names whose time (yyyyMMddHHmm, fourth part of the name) lies between in0 and in1
    static XElement Cdr(XElement op)
    {
        if (op.Name.LocalName != "get_file_list") throw NotServed(op);
        string from = (string)op.Element("in0"), to = (string)op.Element("in1");
        IEnumerable<string> files = Data.GetProperty("cdrfiles").EnumerateArray().Select(f => f.GetString())
            .Where(f => string.CompareOrdinal(f.Split('_')[3], from) >= 0 && string.CompareOrdinal(f.Split('_')[3], to) <= 0);
        return new XElement(Ast + "get_file_listResponse", new XAttribute(XNamespace.Xmlns + "ns1", Ast), new XElement("return", files.Select(f => new XElement("item", f))));
    }

    static List<object[]> Sql(string sql, params object[] args) => Sql(sql, out _, args);

    static List<object[]> Sql(string sql, out string[] cols, params object[] args)
    {
        using SqliteCommand cmd = Command(sql, args);
        using SqliteDataReader r = cmd.ExecuteReader();
        cols = Enumerable.Range(0, r.FieldCount).Select(r.GetName).ToArray();
        var rows = new List<object[]>();
        while (r.Read())
        {
            var row = new object[r.FieldCount];
            r.GetValues(row);
            rows.Add(row);
        }
        return rows;
    }

    static int Update(string sql, params object[] args)
    {
        using SqliteCommand cmd = Command(sql, args);
        return cmd.ExecuteNonQuery();
    }

    static SqliteCommand Command(string sql, object[] args)
    {
        SqliteCommand cmd = Db.CreateCommand();
        cmd.CommandText = sql;
        for (int i = 0; i < args.Length; i++) cmd.Parameters.AddWithValue("@p" + i, args[i] ?? DBNull.Value);
        return cmd;
    }

    static string Text(object v) => v is DBNull || v == null ? "" : Convert.ToString(v, CultureInfo.InvariantCulture);
    static XAttribute Uuid(object pkid) => new XAttribute("uuid", "{" + pkid.ToString().ToUpperInvariant() + "}");
    static XAttribute Type(string type) => new XAttribute(Xsi + "type", type);
    static XElement Typed(string name, string type, object value) => new XElement(name, Type(type), value);
    static object[] ArrayOf(string type, int count) => new object[] { new XAttribute(Enc + "arrayType", type + "[" + count + "]"), Type("soapenc:Array") };
    static Exception NotServed(XElement op) => new NotSupportedException(op.Name.LocalName + " is not served by the CUCM stand-in");

    static string Fault(string message) => Envelope(new XElement(Env + "Fault", new XElement("faultcode", "soapenv:Server"), new XElement("faultstring", message)));

    // compact, and empty elements as <x/> (AXLClass looks for "}\"/>")
    static string Envelope(XElement content) =>
        new XElement(Env + "Envelope", new XAttribute(XNamespace.Xmlns + "soapenv", Env), new XAttribute(XNamespace.Xmlns + "xsi", Xsi),
            new XAttribute(XNamespace.Xmlns + "xsd", "http://www.w3.org/2001/XMLSchema"), new XAttribute(XNamespace.Xmlns + "soapenc", Enc),
            new XElement(Env + "Body", content)).ToString(SaveOptions.DisableFormatting).Replace(" />", "/>");
}
