// Stand-in for the Dynamics CRM server: answers the Web API (OData v4) queries that lib/BridgeCrm sends, over HTTP on 127.0.0.1,
// from a data file, for the account of its credentials (Basic; DOMAIN\user or user).
// usage: Crm <port> <datafile>; the file (JSON, read again for every request):
// { "credentials": { "user": "...", "domain": "...", "password": "..." }, "pageSize": 5000,
//   "contacts": [ { "contactid": "...", "fullname": "...", "telephone1": "...", ... any contact attribute } ],
//   "accounts": [ { "name": "...", "_primarycontactid_value": "<a contactid>", ... any account attribute } ] }
// GET /<org>/api/data/v9.0/contacts?$filter=startswith(fullname,'A') (accounts: startswith(name,'A')) answers the rows whose attribute
// starts with the text (ignoring case), pageSize rows a page with @odata.nextLink to the next; with Prefer odata.include-annotations
// an account's primary contact gets its formatted value (the contact's full name).
using System;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

static class Program
{
    static int Main(string[] args)
    {
        if (args.Length < 2) { Console.Error.WriteLine("usage: Crm <port> <datafile>"); return 2; }
        var listener = new HttpListener();
        listener.Prefixes.Add($"http://127.0.0.1:{args[0]}/");
        listener.Start();
        Console.WriteLine($"CRM stand-in on http://127.0.0.1:{args[0]}/<org>/api/data/v9.0/");
        while (true)
        {
            HttpListenerContext ctx = listener.GetContext();
            try { Handle(ctx, JsonNode.Parse(System.IO.File.ReadAllText(args[1]))); }
            catch (Exception e) { Console.Error.WriteLine(e); ctx.Response.StatusCode = 500; }
            finally { ctx.Response.Close(); }
        }
    }

    static void Handle(HttpListenerContext ctx, JsonNode data)
    {
        if (!Authorized(ctx.Request.Headers["Authorization"], data["credentials"]))
        {
            ctx.Response.StatusCode = 401;
            ctx.Response.AddHeader("WWW-Authenticate", "Basic realm=\"CRM\"");
            return;
        }
        Match entity = Regex.Match(ctx.Request.Url.AbsolutePath, @"/api/data/v[0-9.]+/(contacts|accounts)$");
        Match filter = Regex.Match(ctx.Request.QueryString["$filter"] ?? "", @"^startswith\((\w+),'((?:[^']|'')*)'\)$");
        if (!entity.Success || !filter.Success)
        {
            ctx.Response.StatusCode = 400;
            Write(ctx, new JsonObject { ["error"] = new JsonObject { ["message"] = "The query is not supported: " + ctx.Request.Url.PathAndQuery } });
            return;
        }
        string attribute = filter.Groups[1].Value, text = filter.Groups[2].Value.Replace("''", "'");
        var rows = data[entity.Groups[1].Value].AsArray().Select(r => r.AsObject())
            .Where(r => ((string)r[attribute] ?? "").StartsWith(text, StringComparison.OrdinalIgnoreCase)).ToList();
        int pageSize = (int?)data["pageSize"] ?? 5000, skip = int.Parse(ctx.Request.QueryString["$skiptoken"] ?? "0");
        var page = new JsonArray();
        foreach (JsonObject row in rows.Skip(skip).Take(pageSize))
        {
            var copy = JsonNode.Parse(row.ToJsonString()).AsObject();
            string contactId = (string)row["_primarycontactid_value"];
            if (contactId != null && (ctx.Request.Headers["Prefer"] ?? "").Contains("odata.include-annotations"))
            {
                copy["_primarycontactid_value@OData.Community.Display.V1.FormattedValue"] = (string)data["contacts"].AsArray()
                    .FirstOrDefault(c => (string)c["contactid"] == contactId)?["fullname"];
            }
            page.Add(copy);
        }
        var answer = new JsonObject { ["value"] = page };
        if (skip + pageSize < rows.Count)
        {
            answer["@odata.nextLink"] = ctx.Request.Url.GetLeftPart(UriPartial.Path) + "?$filter=" + Uri.EscapeDataString(filter.Value) + "&$skiptoken=" + (skip + pageSize);
        }
        Write(ctx, answer);
    }

    static bool Authorized(string header, JsonNode credentials)
    {
        if (header == null || !header.StartsWith("Basic ")) return false;
        string pair = Encoding.UTF8.GetString(Convert.FromBase64String(header.Substring(6)));
        int colon = pair.IndexOf(':');
        if (colon < 0) return false;
        string user = pair.Substring(0, colon), domain = (string)credentials["domain"] ?? "";
        return (string.Equals(user, (string)credentials["user"], StringComparison.OrdinalIgnoreCase)
                || string.Equals(user, domain + "\\" + credentials["user"], StringComparison.OrdinalIgnoreCase))
            && pair.Substring(colon + 1) == (string)credentials["password"];
    }

    static void Write(HttpListenerContext ctx, JsonObject json)
    {
        byte[] body = Encoding.UTF8.GetBytes(json.ToJsonString());
        ctx.Response.ContentType = "application/json; odata.metadata=minimal";
        ctx.Response.OutputStream.Write(body, 0, body.Length);
    }
}
